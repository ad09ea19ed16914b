/*
 * Exposes device management over WCF as one shared instance that takes concurrent calls, so no
 * per-call state is kept in fields. Delete, invite and update first record a management-console
 * product event, then forward to the gateway device manager and return its success flag. Reads
 * forward to the same manager and turn its raw response into JSON, with an empty string meaning no
 * result.
 */
using Jalvivik.Common;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Events;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.ControlCenter.Net
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class DevicesService : IDevicesService, IBaseProduct
    {
        public bool SoftDelete(ProductType productType, string nodeid)
        {
            // The event is pushed before the delete runs, so it is recorded even when the gateway
            // reports failure.
            EventsMgr2.PushProductEvent(productType, EventComponentID.ManagementConsole, EventFeatureID.Devices, DevicesEvent.UserDeletedDevice.ToString());

            return Jalvivik.Gateway.DevicesMgr.SoftDelete(nodeid);
        }

        public bool Invite(ProductType productType, string emailAddress, Jalvivik.ObjectModule.Net.DeviceType deviceType)
        {
            // The event name replaces the underscore in the enum name with the device type's name,
            // so each kind of invited device gets its own event.
            EventsMgr2.PushProductEvent(productType, EventComponentID.ManagementConsole, EventFeatureID.Devices, DevicesEvent.UserInvitedDevice_.ToString().Replace("_", deviceType.ToString()));

            return Jalvivik.Gateway.DevicesMgr.Invite(productType, emailAddress, deviceType);
        }

        public string GetLocalDevice(bool refresh)
        {
            return Jalvivik.Gateway.DevicesMgr.GetLocalDevice(refresh);
        }

        public string List(string nodeID, DeviceType deviceType, bool includeDetails, int pageSize, int pageNumber)
        {
            string json = string.Empty;

            var response = Jalvivik.Gateway.DevicesMgr.List(nodeID, deviceType, includeDetails, pageSize, pageNumber);

            // A null or empty gateway response leaves json as the empty string, as does a parse
            // that yields null.
            if (!(string.IsNullOrEmpty(response)))
            {
                var devices = Jalvivik.Gateway.DevicesMgr.Parse(response, false);

                if (devices != null)
                {
                    json = NewtonsoftHelper.SerializesObject(devices);
                    // Clearing happens after serialization, so the returned JSON still holds every
                    // device.
                    devices.Clear();
                }
            }
            return json;
        }

        public string Get(string nodeId, string deviceId)
        {
            string json = string.Empty;
            var response = Jalvivik.Gateway.DevicesMgr.Get(nodeId, deviceId);

            // Unlike List, a response flagged as failed yields the empty string even if it carries
            // a body.
            if (response.IsSuccess && !(string.IsNullOrEmpty(response.Response)))
            {
                var device = Jalvivik.Gateway.DevicesMgr.ParseSingleDevice(response.Response);

                if (device != null)
                {
                    json = NewtonsoftHelper.SerializesObject(device);
                }
            }

            return json;
        }


        public bool Update(ProductType productType, string nodeId, string deviceId, string data)
        {
			// When the build has cloud devices switched off, the request is refused before any
			// event is pushed or data is posted.
			if (!LocalConfig.Connectivity.DevicesOn)
            {
                Logger.Instance.Warn($@"Devices Service Update - Request denied since cloud devices is not supported in this build.");
                return false;
            }

            EventsMgr2.PushProductEvent(productType, EventComponentID.ManagementConsole, EventFeatureID.Devices, DevicesEvent.UserUpdatedDevice.ToString());
            var result = Jalvivik.Gateway.DevicesMgr.Post(nodeId, deviceId, data);

            // Local sync runs only when the update succeeded and targets this product's own node;
            // IDs are compared case-insensitively, so "ABC" matches "abc".
            if (result.IsSuccess && (nodeId.ToLower() == GlobalVar.ProductID.ToLower()))
            {
                DevicesMgr.Sync(result);
            }

            return result.IsSuccess;
        }


        #region IBaseProduct Members

        /// <summary>
        /// Each lifecycle hook returns true without doing anything, so this service needs no work
        /// on start, resume, suspend or stop.
        /// </summary>
        public bool OnEarlyResume()
        {
            return true;
        }

        public bool OnResume()
        {
            return true; ;
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
            return ;
        }

        public bool OnStart(object privateData=null)
        {
            return true;
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            return true;
        }

        public bool OnSuspend()
        {
            return true;
        }

        #endregion

    }
}
