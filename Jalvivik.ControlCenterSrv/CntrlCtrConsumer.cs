/*
 * Dispatches control-center event packets to the controller's services, handling one event at a
 * time. Each call parses the event data into the inherited reused packet while holding a lock on
 * the instance. It rejects packets whose type is not the control-center type, then picks a branch
 * by subtype, or last by secure-now channel. It hands the data to a feature service, the event
 * viewer, the scheduler or the client callback queue. Slower work such as entitlement parsing and
 * queued-event delivery runs on started tasks, which can finish after the lock is released.
 */
using System;
using System.Threading.Tasks;

using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Entitlement;

using Jalvivik.Common;
using Jalvivik.Gateway.Entitlement;

namespace Jalvivik.ControlCenterSrv
{
    public class CntrlCtrConsumer : EventConsumerBase
    {
        // Set() stores the Controller; the consumers use it as such.
        protected new Controller _object => (Controller)base._object;

        public override void OnNewEvent(EventItem eventItem)
        {
            try
            {
                // The packet is a single object reused for every event, so the lock stops two
                // events from resetting and parsing it at the same time.
                lock (this)
                {
                    _genericPacket.Reset();
                    _genericPacket.GetPacket(eventItem._data);

                    if (false == _genericPacket.IsTypeOf(Protocol.ControlCenter.Type))
                    {
                        Logger.Instance.Error("Invalid packet type : " + _genericPacket.type, false);
                        return;
                    }

                    // An upgrade request is only logged, and processing of the event stops here.
                    if (_genericPacket.IsSubTypeOf(Protocol.ControlCenter.SubTypeWSAUpgrade))
                    {
                        Logger.Instance.Warn("WSAUpgradeMark - WSA is requesting to unload the WRTD.dll, upgrade mode.", false);
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(Protocol.Generic.SubTypeRequestSecurityStatusChange))
                    {
                        Logger.Instance.Trace("CntrlCtrConsumer - Recieved a request to refresh security status.");
                        // Reports a secured status and asks for a console refresh now; no values
                        // are read from the packet.
                        _object._featureWcfService.Feature__onSecureStatusChange(
                            "CntrlCtrConsumer.SubTypeRequestSecurityStatusChange", 
                            new FeatureStatus { IsSecured = true, RequestConsoleRefreshNow = true});
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(Protocol.ControlCenter.SubTypeImportProductUpdate))
                    {
                        Logger.Instance.Trace("SubTypeImportProductUpdate type : " + _genericPacket.type);
                        Jalvivik.Common.UpdaterMgr.Instance.ImportUpdaterExports();
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(Protocol.ControlCenter.SubTypeOperation))
                    {
                        // Parses the data again as an operation packet to get its ID; only the two
                        // upload IDs are handled and returned inside this block.
                        OperationPacket op = new OperationPacket();
                        op.GetPacket(eventItem._data);

                        if (op.operarionID == OperationPacket.OperationID.GetFileToUploadRequest ||
                            op.operarionID == OperationPacket.OperationID.UploadFileManual)
                        {
                            Logger.Instance.Trace(string.Format("CntrlCtrConsumer - Recieved {0} operation result, channelid:{1}, response:{2}", op.operarionID, op.channelid, eventItem._data));
                            // The inner test narrows the outer one: a file-to-upload request is
                            // always queued, while a manual upload is queued only when automated
                            // tests are enabled; both cases return.
                            if ( op.operarionID == OperationPacket.OperationID.GetFileToUploadRequest ||
                                (AutoTestsMgr.Enabled == true && op.operarionID == OperationPacket.OperationID.UploadFileManual))
                            {
                                _object._featureWcfService.AsyncMgrAdd(eventItem._channelid, eventItem._data, true);
                            } 
                            return;
                        }
                    }

                    if (_genericPacket.IsSubTypeOf(Protocol.ControlCenter.SubTypeTakeEntitlementResponse))
                    {
                        // A response is processed only when the packet is saved and points to a
                        // file; any other response ends at the return below with no action.
                        if (_genericPacket.IsSavedPacket)
                        {
                            Logger.Instance.Trace("CntrlCtrConsumer - This is saved packet:" + _genericPacket.GetValue(Protocol.ReservedSavedPacketFilePath, ""));
                            // The encryption flag defaults to false when the key is absent; the
                            // file is deleted right after loading and a failed delete is ignored.
                            GenericPacket savedPacket = GenericPacket.Load(_genericPacket.GetValue(Protocol.ReservedSavedPacketFilePath, ""),  _genericPacket.GetBooleanValue(Protocol.ReservedContentEncrypted, false), true);
                            try {System.IO.File.Delete(savedPacket.GetValue(Protocol.ReservedSavedPacketFilePath, "")); } 
                            catch {}

                            if (savedPacket != null)
                            {
                                string entitlementResponse = string.Copy(savedPacket.GetValue("EntitlementResponse", ""));
                                if (!string.IsNullOrEmpty(entitlementResponse))
                                {
                                    // Parsing runs on its own task, so the lock is released before
                                    // it finishes, and any exception it throws is not caught by
                                    // the catch below.
                                    Task tsk = new Task(() => {
                                        Jalvivik.Gateway.Entitlement.EntitlementMgr.ParseCDLPEntitlementResponse(ProductType.SuiteProduct, entitlementResponse, true, false);
                                        // Drops the captured string once parsing is done.
                                        entitlementResponse = null;
                                    });

                                    tsk.Start();
                                }
                                else
                                    Logger.Instance.Fatal("CntrlCtrConsumer - Received an empty entitlement response", true);
                            }
                        }

                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(Protocol.ControlCenter.ConfigUpdateChanged))
                    {
                        _object._featureWcfService.OnSettingsChange();
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(Protocol.ControlCenter.EventViewerMsgRequest))
                    {
                        _object._eventViewer.Push(GenericNotification.BuildEventViewerRequest(eventItem._data), "");
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(Protocol.ControlCenter.SubTypeDeliverQueuedEvents))
                    {
                        // Read before the task starts, because the next event may reset the shared
                        // packet while the task is still running.
                        string namedEvent = _genericPacket.GetValue("NamedEvent", "");
                        Task tsk = new Task(() => {
                            Logger.Instance.Warn("CntrlCtrConsumer - Received request to deliver queued events, named events:" + namedEvent);
                            // Malware events are delivered before product events, and the named
                            // event is signalled only after both, so the waiter is released once
                            // delivery is complete.
                            _object.DeliverMalwareQueuedEvents();
                            _object.DeliverProductQueuedEvents();

                            if (!string.IsNullOrEmpty(namedEvent))
                            {
                                Logger.Instance.Warn("CntrlCtrConsumer : Notifying " + namedEvent + " event that operation completed.");
                                Events.SignalNamedEvent(namedEvent);
                            }
                        });

                        tsk.Start();
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(Protocol.ControlCenter.SubTypeOperation))
                    {
                        // Only operation IDs other than the two upload IDs reach this call, since
                        // those returned earlier; for example, any other operation runs
                        // ExecuteOperation with its feature type and the raw data.
                        OperationPacket op = new OperationPacket(eventItem._data);
                        _object._featureWcfService.ExecuteOperation(op.FeatureType, eventItem._data);
                    }
                    else if (_genericPacket.IsSubTypeOf(Protocol.ControlCenter.SubTypeCommandsCurrentInterval))
                    {
                        // Sets the interval used to fetch server commands; 300 is used when
                        // currentInterval is missing.
                        _object._taskScheduler.ServerCommandsGetInterval = _genericPacket.GetLongValue("currentInterval", 300L);
                        return;
                    }
                    else if (Protocol.IsSecureNowChannel(_genericPacket.channelid))
                    {
                        // Secure-now packets are forwarded only when the security-token client has
                        // subscribed to that channel; otherwise they are dropped without logging.
                        if (_object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, Protocol.ControlCenter.SecureNowChannelID))
                        {
                            // The channel ID is overwritten so the pushed packet carries the same
                            // ID the subscription was checked against.
                            _genericPacket.channelid = Protocol.ControlCenter.SecureNowChannelID;
                            ((QueueBase)_object._clientCallbacksWcfService).Push(_genericPacket.ToJson(), _genericPacket.Priority);
                        }
                    }
                    else
                        Logger.Instance.Error("CntrlCtrConsumer - Check why this packet submiited to this consumer: " + eventItem._data);
                }
            }
            catch (Exception ex)
            {
                // The null check on the data keeps this log line working when the event has no
                // data.
                Logger.Instance.Error(String.Format("CntrlCtrConsumer Error - {0}, data:{1}", ex.Message, eventItem._data ?? "Empty"));
            }
        }
    }
}
