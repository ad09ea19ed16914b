/*
 * Connects the management console to a device service hosted at a local named-pipe address.
 * DevicesDataAccess forwards each call through a fresh ChannelFactory with
 * CProcessAuthenticationBehavior attached, logs failures, reports exceptions through its static
 * Error event and returns null or false instead of throwing. DevicesDataAccessExtensions adds two
 * wrappers: one fills in the console's product type for invitations, the other turns the local
 * device's raw string into a DevicePacket and forces a refresh on the first qualifying call in the
 * process.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.ManagementConsole.Net
{
    public static class DevicesDataAccessExtensions
    {
        public static bool Invite(this DevicesDataAccess service, string emailAddress, DeviceType deviceType)
        {
            // Supplies ExManagementConsoleServices.ProductType so callers give only the address
            // and device type; failure handling is that of the instance Invite method.
            return service.Invite(ExManagementConsoleServices.ProductType, emailAddress, deviceType);
        }

        /// <summary>
        /// Static, so it is shared by every DevicesDataAccess instance; it stays true until the
        /// first GetLocalDevicePacket call that does not set bAvoidRefresh.
        /// </summary>
        private static bool _isInit = true;

        /// <summary>
        /// Return the device packet information for the current device.
        /// </summary>
        /// <param name="bAvoidRefresh">In some cases we should get device information without refresh</param>
        public static DevicePacket GetLocalDevicePacket(this DevicesDataAccess service, bool refresh = false, bool bAvoidRefresh = false)
        {
            try
            {
                string res;
                // Example: a first call with bAvoidRefresh true uses the caller's refresh and
                // leaves the flag set; a later call without it still forces GetLocalDevice(true)
                // and clears the flag; calls after that use refresh as given.
                if (_isInit)
                {
                    if (bAvoidRefresh == false)
                    {
                        // Cleared before the call, so even if this request fails the forced
                        // refresh is not tried again.
                        _isInit = false;
                        Logger.Instance.Trace("Calling 'GetLocalDevice' with refresh");
                        res = service.GetLocalDevice(true);
                        Logger.Instance.Trace("Received response from 'GetLocalDevice' with refresh");
                    }
                    else
                    {
                        res = service.GetLocalDevice(refresh);
                    }
                }
                else
                {
                    res = service.GetLocalDevice(refresh);
                }
                // Null or empty replies give null without building a packet; GetLocalDevice has
                // already logged the empty case.
                if (string.IsNullOrEmpty(res))
                    return null;
                return new DevicePacket(res);
            }
            catch (Exception e)
            {
                // GetLocalDevice catches its own pipe errors and returns null, so exceptions here
                // come from outside that call, such as building the DevicePacket; the Error event
                // is still raised through the instance.
                Logger.Instance.Error("FeaturesDataAccess.GetPropertiesPacket(ext) - Exception - ", e);
                service.RaiseError();
                return null;
            }
        }
    }

    /// <summary>
    /// Error is static, so a handler attached once hears exceptions from every instance; it is a
    /// separate event from AccountDataAccess.Error.
    /// </summary>
    public class DevicesDataAccess : IDevicesService, ObjectModule.IBaseProduct
    {
        /// <summary>
        /// this function raised when exception
        /// </summary>
        public static event EventHandler Error;

        #region IDevicesService

        /// <summary>
        /// Returns the service's reply unchanged: an empty or null reply is logged as a failure but
        /// still returned, while an exception returns null and raises Error.
        /// </summary>
        public string Get(string nodeId, string deviceId)
        {
            try
            {
                // The binding configuration name and pipe address must match where the device
                // service is hosted; only the service path differs from the account client.
                using (var factory = new ChannelFactory<IDevicesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/DevicesService")))
                {
                    // Added before CreateChannel opens the factory, after which behaviors are no
                    // longer applied.
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = factory.CreateChannel();
                    string res = channel.Get(nodeId, deviceId);
                    if (string.IsNullOrEmpty(res))
                    {
                        Logger.Instance.Error("Failed invoke the 'Devices Get' command.");
                    }
                    return res;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Devices Get Error – " + ex.ToString());
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// Paging and detail arguments are forwarded unchecked; the same empty-reply logging and
        /// null-on-exception rule as Get applies.
        /// </summary>
        public string List(string nodeID, DeviceType deviceType, bool includeDetails, int pageSize, int pageNumber)
        {
            try
            {
                using (var factory = new ChannelFactory<IDevicesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/DevicesService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = factory.CreateChannel();
                    string res = channel.List(nodeID, deviceType, includeDetails, pageSize, pageNumber);
                    if (string.IsNullOrEmpty(res))
                    {
                        Logger.Instance.Error("Failed invoke the 'Devices List' command.");
                    }
                    return res;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                RaiseError();
                return null;
            }
        }

        public bool OnEarlyResume()
        {
            throw new NotImplementedException();
        }

        public bool OnResume()
        {
            throw new NotImplementedException();
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
            throw new NotImplementedException();
        }

        public bool OnStart(object privateData = null)
        {
            throw new NotImplementedException();
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            throw new NotImplementedException();
        }

        public bool OnSuspend()
        {
            throw new NotImplementedException();
        }

        public bool Update(
            ProductType productType, string nodeId, string deviceId, string data)
        {
            try
            {
                using (var factory = new ChannelFactory<IDevicesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/DevicesService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = factory.CreateChannel();
                    // The data is passed as an opaque string; a false from the service and a
                    // caught exception both return false, and only the exception raises Error.
                    return channel.Update(productType, nodeId, deviceId, data);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Public so the extension methods can report their own failures on the same static event.
        /// </summary>
        public void RaiseError() => Error?.Invoke(this, null);

        #endregion IDevicesService

        #region Local Device

        /// <summary>
        /// Called by GetLocalDevicePacket; refresh is passed to the service as given.
        /// </summary>
        public string GetLocalDevice(bool refresh)
        {
            try
            {
                using (var factory = new ChannelFactory<IDevicesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/DevicesService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = factory.CreateChannel();
                    string res = channel.GetLocalDevice(refresh);
                    if (string.IsNullOrEmpty(res))
                    {
                        Logger.Instance.Error("Failed invoke the 'GetLocalDevice' command.");
                    }
                    return res;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                RaiseError();
                return null;
            }
        }

        public bool Invite(ProductType productType, string emailAddress, DeviceType deviceType)
        {
            try
            {
                using (var factory = new ChannelFactory<IDevicesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/DevicesService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = factory.CreateChannel();
                    return channel.Invite(productType, emailAddress, deviceType);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Same pattern as Invite: the boolean comes straight from the service unless an exception
        /// occurs, which gives false and raises Error.
        /// </summary>
        public bool SoftDelete(ProductType productType, string nodeid)
        {
            try
            {
                using (var factory = new ChannelFactory<IDevicesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/DevicesService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = factory.CreateChannel();
                    return channel.SoftDelete(productType, nodeid);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                RaiseError();
                return false;
            }
        }

        #endregion Local Device
    }
}
