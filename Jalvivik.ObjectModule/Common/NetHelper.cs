/*
 * Sends one feature's packet over a local named pipe to a service that stores it in a database,
 * and returns whether that worked. Each call builds and disposes its own ChannelFactory with a
 * named binding configuration and a process-authentication endpoint behavior. A failed channel
 * creation or a false reply is logged and returns false. Exceptions from the call itself are not
 * caught here and reach the caller.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;



namespace Jalvivik.ObjectModule.Common
{
    public class NetHelper
    {
        public static Boolean DatabaseStore(FeatureType feature, String sender, String packet, int timeoutMillSeconds)
        {            
                using (ChannelFactory<IFeaturesService> cf = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"), new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    // The behavior is added before CreateChannel so it is part of the endpoint
                    // when the factory opens.
                    cf.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    IFeaturesService channel = cf.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("NetHelper: Failed creating Features channel.", false);
                        return false;
                    }

                    // The timeout is passed to the service unchanged.
                    if (!channel.DatabaseStore(feature, sender, packet, timeoutMillSeconds))
                    {
                        Logger.Instance.Error("NetHelper: Failed invoke the RestoreInSecuredItems command.", false);
                        return false;
                    }

                    Logger.Instance.Trace("NetHelper: the command was successfully invoked");
                }
            

            return true;
        }

    }
}
