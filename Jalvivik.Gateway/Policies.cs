/*
 * Reads and writes the policy strings for a feature by calling a features service on the local
 * machine over a named pipe. Each call builds its own channel factory and disposes it afterwards.
 * No state is shared between calls. Errors are logged and returned as null or false rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Jalvivik.ObjectModule.Net;
using Jalvivik.Common;

namespace Jalvivik.Gateway
{
    public class Policies
    {
        /// <summary>
        /// The service's list is returned as is. Null means the call failed, so callers must not
        /// read it as an empty list.
        /// </summary>
        public static List<string> GetPolicies(FeatureType feature, List<string> requestedPolicies)
        {
            try
            {
                // The string names a binding configuration, so pipe settings are read from the
                // application config file.
                using (ChannelFactory<IFeaturesService> poChannel = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                                                                                                       new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    // This must happen before CreateChannel, which opens the factory and fixes the
                    // endpoint's behaviors.
                    poChannel.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    IFeaturesService poInstance = poChannel.CreateChannel();
                    return poInstance.GetPolicies(feature, requestedPolicies);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Jalvivik.Gateway.GetPolicies Error - " + ex.Message, false);
                return null;
            }
        }

        /// <summary>
        /// A false result does not say whether the service rejected the policies or the call itself
        /// failed.
        /// </summary>
        public static bool SetPolicies(FeatureType feature, List<string> policies)
        {
            try
            {
                using (ChannelFactory<IFeaturesService> poChannel = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                                                                                                       new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    poChannel.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    IFeaturesService poInstance = poChannel.CreateChannel();
                    return poInstance.SetPolicies(feature, policies);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Jalvivik.Gateway.SetPolicies Error - " + ex.Message, false);
                return false;
            }
        }
    }
}
