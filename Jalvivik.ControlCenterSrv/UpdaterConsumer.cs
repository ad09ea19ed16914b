/*
 * Routes updater packets that arrive as events to the control center's database queue, event
 * viewer, client callback subscribers and antivirus feature. OnNewEvent parses the raw event data
 * into the shared _genericPacket and rejects any packet whose type is not an updater type. It then
 * branches on subtype. Completed signature and product updates are recorded, keep-alives are
 * forwarded to subscribed clients, and a successful AV signature update can start an initial quick
 * scan on a background task. Entitlement requests get a reply on the updater queue. Two flags keep
 * state across events: one for a pending SecureNow session and one for the initial quick scan
 * kick.
 */
using System;
using System.Threading.Tasks;

using Jalvivik.Common;
using Jalvivik.Features;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using Jalvivik.Gateway.Entitlement;

namespace Jalvivik.ControlCenterSrv
{
    public class UpdaterConsumer : EventConsumerBase
    {
        // Set() stores the Controller; the consumers use it as such.
        protected new Controller _object => (Controller)base._object;

        /// <summary>
        /// Set to true before the background scan task starts, so a second successful update in the
        /// meantime does not start another task. The task then overwrites it with the result of
        /// ScanNow, so a false result lets a later successful update try again.
        /// </summary>
        private bool _initialQuickScanKicked;
        /// <summary>
        /// Becomes true once a packet on the AV scanner SecureNow channel arrives. It is cleared
        /// only in the completed AV signature branch, where it triggers the feature's
        /// SecureNowEvent.
        /// </summary>
        private bool _secureNowWaiting;

        public override void OnNewEvent(EventItem eventItem)
        {
            try
            {
                // The same packet object serves every event, so Reset runs before GetPacket fills
                // it with this event's data.
                _genericPacket.Reset();
                _genericPacket.GetPacket(eventItem._data);

                if (!_genericPacket.IsTypeOf(Protocol.Updater.Type))
                {
                    Logger.Instance.Error($"{nameof(UpdaterConsumer)} - Invalid packet type : " + _genericPacket.type);
                    return;
                }

                // Detect a SecureNow scan request even if the MSP sets otherchannelid. Used for SecureNow Event
                bool otherChannelIDPresent = !string.IsNullOrEmpty(_genericPacket.OtherChannelID);
                // The flag is only checked while it is false, so a later packet on another channel
                // cannot clear a pending SecureNow session.
                if (!_secureNowWaiting)
                {
                    _secureNowWaiting = (_genericPacket.channelid == Protocol.AVScanner.SecureNowChannelID);
                    if (_secureNowWaiting)
                        Logger.Instance.Warn($"{nameof(UpdaterConsumer)} - This is a SecureNow session.");
                }

                // ATC signature completions are only recorded, with no further action. Packets
                // that carry another channel id return without being stored.
                if ((_genericPacket.IsSubTypeOf(Protocol.Updater.SubTypeATCSigUpdate)) &&
                    (_genericPacket.Status == Protocol.Status.Completed))
                {
                    if (!otherChannelIDPresent)
                    {
                        _object._databaseQueue.Push(_genericPacket, "");
                        _object._eventViewer.Push(_genericPacket, "");
                    }
                    return;
                }

                // A keep-alive is tagged as an antivirus scan remediation and can be pushed twice:
                // once on its own channel and once remapped to the control center SecureNow
                // channel. Each push happens only if that channel has a subscriber.
                if (_genericPacket.subtype == Protocol.Updater.SubTypeKeepAlive)
                {
                    _genericPacket.FeatureType = FeatureType.AntiVirusFeature;
                    _genericPacket.RemediationCommand = RemediationCommand.Scan;
                    _genericPacket.RemediationTitle = RemediationUtils.GetRemediationTitle(RemediationCommand.Scan, FeatureType.AntiVirusFeature);

                    if (_object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, _genericPacket.channelid))
                    {
                        // If another channelID is present and channelID is SecureNow, ignore
                        if (!otherChannelIDPresent || (_genericPacket.channelid != Protocol.AVScanner.SecureNowChannelID))
                        {
                            // The push is skipped only when both conditions hold: another channel
                            // id is present and the channel is the AV scanner SecureNow one.
                            _object._clientCallbacksWcfService.Push(_genericPacket.ToJson(), _genericPacket.Priority);                            
                        }
                    }

                    // If no other channelID and channelID is not the Console's SecureNow one, then remap and send it again to have it shown in the Console
                    if (!otherChannelIDPresent && (_genericPacket.channelid != Protocol.ControlCenter.SecureNowChannelID))
                    {
                        if (_object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, Protocol.ControlCenter.SecureNowChannelID))
                        {
                            // This overwrites channelid on the shared packet after the first push
                            // has already gone out with the original channel.
                            _genericPacket.channelid = Protocol.ControlCenter.SecureNowChannelID;
                            _object._clientCallbacksWcfService.Push(_genericPacket.ToJson(), _genericPacket.Priority);
                        }
                    }
                    return;
                }

                if (_genericPacket.IsSubTypeOf(Protocol.Updater.SubTypeAVSigUpdate))
                {
                    // Packets that are not yet completed are ignored here; the branch still
                    // returns, so they never reach the error log.
                    if (_genericPacket.Status == Protocol.Status.Completed)
                    {
                        if (!otherChannelIDPresent)
                        {
                            _object._databaseQueue.Push(_genericPacket, "");
                            _object._eventViewer.Push(_genericPacket, "");
                        }

                        // Only a success with a non-empty SigVersion updates the WSC status. The
                        // initial quick scan check, however, runs on any success.
                        if (_genericPacket.Result == Protocol.Result.Succeeded)
                        {
                            AntiVirusFeature avFeature = (AntiVirusFeature)_object._featureWcfService.GetFeature(typeof(AntiVirusFeature));

                            string sigVersion = _genericPacket.GetValue("SigVersion", "");
                            if (!string.IsNullOrEmpty(sigVersion))
                            {
                                Logger.Instance.Trace($"{nameof(UpdaterConsumer)} - AV Signature successfully updated to version {sigVersion}");

                                avFeature.InitialUpdateRecoveriesCount = int.MaxValue; // never recover any more from failures
                                try
                                {
                                    // A failure to report the substatus is swallowed so that the
                                    // status change notification below still runs.
                                    avFeature?._wscSubFeature.NotifyUpdateSubstatus(nameof(UpdaterConsumer), Protocol.WSCSubStatus.SubStatusNoAction);
                                }
                                catch (Exception) { }
                                avFeature?._wscSubFeature.NotifyStatusChange($"{nameof(UpdaterConsumer)}.SigComplete");
                            }

                            // Example: on the first successful update, with no quick scan done yet
                            // and a feature present, the flag goes from false to true and the task
                            // starts. A second success arriving before ScanNow returns sees true
                            // and skips.
                            if (!CommonHelper.IsInitialQuickScanDone() && !_initialQuickScanKicked && (avFeature != null))
                            {
                                _initialQuickScanKicked = true;
                                // The task runs off the event thread so that waiting for the
                                // engine does not block OnNewEvent.
                                new System.Threading.Tasks.Task(() =>
                                {
                                    // Polls the global initializing event every 1.1 seconds until
                                    // it is no longer active, and stops early if the feature
                                    // stops.
                                    while (!avFeature.Stopped())
                                    {
                                        if (Events.IsActive("Global\\AMRT_INITILIAZING_EVENT"))
                                        {
                                            Logger.Instance.Trace($"{nameof(UpdaterConsumer)} - Initial quick scan, Engine is still initializing...");
                                            System.Threading.Thread.Sleep(1100);
                                        }
                                        else
                                            break;
                                    }
                                    if (avFeature.Stopped())
                                        return;
                                    // Kick Quick Scan after updating signature successfully
                                    Logger.Instance.Trace($"{nameof(UpdaterConsumer)} - Invoking Initial Quick Scan...");
                                    // The request is built with quick scan V2 mode and an auto
                                    // quick scan requester, then passed to ScanNow as JSON on the
                                    // initial quick scan channel.
                                    var scanRequest = new AVScanRequestPacket(Protocol.AVScanner.InitialQuickScanV2ChannelID);
                                    scanRequest.SetQuickScanV2Mode();
                                    scanRequest.ScanRequestedBy = Protocol.RequestedByAutoQuickScan;
                                    _initialQuickScanKicked = avFeature.ScanNow(Protocol.AVScanner.InitialQuickScanV2ChannelID, scanRequest.ToJson());
                                    Logger.Instance.Trace($"{nameof(UpdaterConsumer)} - Initial quick scan kicked successfully.");
                                }).Start(); // kick an initial quick scan after the first signatures update
                            }
                        }
                        // This check is needed to give a proper message for quick scan after really trying to update signatures
                        // though signatures are still not available even after this.
                        else if (_genericPacket.Result == Protocol.Result.Failed
                            && !CommonHelper.IsInitialQuickScanDone()
                            && _object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, Protocol.AVScanner.InitialQuickScanV2ChannelID))
                        {
                            // When the update fails before any initial quick scan, a response
                            // flagged as signatures-not-ready is written to the control center
                            // high queue. It carries a localized message and goes only to a
                            // subscriber on the initial quick scan channel.
                            new AVScanReqResponsePacket(Protocol.AVScanner.InitialQuickScanV2ChannelID,
                            ResourceMgr.Instance.GetStringValue("JID_InitialSignaturesNotReady", ""))
                            {
                                InitialSignaturesNotReady = true,
                                ScannerInitializing = false
                            }
                            .WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName,
                                        Protocol.SMQueues.ControlCenterHighQueueSizeBytes,
                                        Protocol.AVScanner.InitialQuickScanV2ChannelID);
                        }
                        // This runs for any completed AV signature update, whether it succeeded or
                        // failed, as long as no other channel id is present. The flag is cleared
                        // before the signal, so each SecureNow session is signaled at most once.
                        if (!otherChannelIDPresent && _secureNowWaiting)
                        {
                            // Signal the SecureNow Event
                            _secureNowWaiting = false;
                            System.Threading.Thread.Sleep(200); // enough time to unzip
                            ((AntiVirusFeature)_object._featureWcfService.GetFeature(typeof(AntiVirusFeature)))?.SecureNowEvent.Set();
                        }
                    }
                    return;
                }

                if (_genericPacket.IsSubTypeOf(Protocol.Updater.SubTypeProductUpdate))
                {
                    // Only completed product updates without another channel id are stored; all
                    // other product update packets are dropped silently.
                    if ((_genericPacket.Status == Protocol.Status.Completed) && !otherChannelIDPresent)
                    {
                        _object._databaseQueue.Push(_genericPacket, "");
                        _object._eventViewer.Push(_genericPacket, "");
                    }
                    return;
                }

                if (_genericPacket.IsSubTypeOf(Protocol.Updater.SubTypeProductUpdateImport))
                {
                    // Import packets are relabeled as product updates and stored regardless of
                    // status or other channel id. The uninstall display version is then refreshed.
                    _genericPacket.subtype = Protocol.Updater.SubTypeProductUpdate; 

                    _object._databaseQueue.Push(_genericPacket, "");

                    OMCommon.UpdateUninstallDisplayVersion();
                    return;
                }

                if (_genericPacket.IsSubTypeOf(Protocol.Updater.SubTypeIsEntitledRequest))
                {
                    Logger.Instance.Trace($"{nameof(UpdaterConsumer)} - Is Entitled Request");
                    // The response goes back on the request's channel through the updater high
                    // queue.
                    GenericPacket isEntitledResponse = new GenericPacket(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeIsEntitledResponse, _genericPacket.channelid);
                    string erroMsg = "";
                    // If the check fails, the response carries "0" plus a localized message,
                    // looked up using the key returned in erroMsg. Otherwise it carries "1" and no
                    // message.
                    if (!EntitlementMgr.IsEntitled(ProductType.SuiteProduct, EntitlementComp.AM, "UpdaterConsumer.UpdateSignatures", false, out erroMsg))
                    {
                        isEntitledResponse.AddValue(Protocol.ControlCenter.IsEntitledValue, "0");
                        isEntitledResponse.AddValue(Protocol.Result.ErrorMsg, ResourceMgr.Instance.GetStringValue(erroMsg, ""));  
                    } 
                    else
                        isEntitledResponse.AddValue(Protocol.ControlCenter.IsEntitledValue, "1");
                    // The logged result depends only on whether erroMsg is empty, not on the
                    // entitlement outcome.
                    Logger.Instance.Trace($"{nameof(UpdaterConsumer)} - Is Entitled result : " + (string.IsNullOrEmpty(erroMsg) ? "Ok" : erroMsg));
                    isEntitledResponse.WriteOnceW(Protocol.SMQueues.UpdaterHighQueueName, Protocol.SMQueues.UpdaterQueueSizeBytes, _genericPacket.channelid );
                    return;
                }

                // Only subtypes that match none of the branches above reach this error log.
                Logger.Instance.Error($"{nameof(UpdaterConsumer)} - Unhandled Packet : Type = {_genericPacket.type}, SubType = {_genericPacket.subtype}, ChannelID = {_genericPacket.channelid}");
            }
            catch (Exception exception)
            {
                // Any exception from parsing or handling is logged together with the raw event
                // data, and the event is dropped.
                Logger.Instance.Error($"{nameof(UpdaterConsumer)} Error - {exception.Message}, data:{(eventItem._data != null ? eventItem._data : "Empty")}");
            }
        }
    }
}
