/*
 * Restores quarantined items, runs remediation commands and builds the alert and warning lists for
 * the antivirus feature. A restore registers a fresh async channel and writes one or more
 * quarantine request packets to the listener queue, waiting on that channel after each write. Its
 * finally block gathers the quarantine ids from successful responses, stores a restore action
 * record in the database and removes the channel. Remediation commands switch on the command
 * value: they change protection status and a registry flag, ask the management console to update,
 * show details or renew, and always notify the WSC sub-feature afterwards. Warnings read the
 * pending reboot count under a lock on the instance and refresh the notification only when that
 * count has changed since the last call.
 */
using IPC;
using IPC.Client.Lib;
using Jalvivik.Common;
using Jalvivik.DAL;
using Jalvivik.Features.Common;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.AppsMgr;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule.Packets.AVPackets;
using Jalvivik.ObjectModule.Packets.AVPackets.Reports;
using static Jalvivik.ObjectModule.Protocol;
using RemediationCommand = Jalvivik.ObjectModule.Net.RemediationCommand;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.TODO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.CloudEvents;
using static Jalvivik.ObjectModule.AVUtils;
using Jalvivik.ObjectModule.Common;
using static Jalvivik.Common.RegHelper;
using System.Diagnostics;
using Task = System.Threading.Tasks.Task;
using System.Threading.Tasks;
using Jalvivik.Features.Common.AVFeature;
using static Jalvivik.Common.Marshaling;
using static Jalvivik.ObjectModule.TaskSchedular.TaskSchedularUtils;
using System.Security.Cryptography;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using Jalvivik.ObjectModule.WSA;
using System.Security.AccessControl;
using System.Security.Principal;
using Jalvivik.ObjectModule.Packets;

namespace Jalvivik.Features
{
    public partial class AntiVirusFeature : BaseFeature
    {
        private Dictionary<string, List<string>> _avcAssets = new Dictionary<string, List<string>>();

        private readonly Dictionary<string, GenericPacket> _commandLineScanner = new Dictionary<string, GenericPacket>();

        protected static string _primaryHostingService = "AMRT"; //RealTime will be presented as a root under this process

        private bool _privayFeatureSupported = CommonHelper.PrivacyFeatureSupported;

        private bool _b5MinInitialLearnningScanKicked = true;

        private TaskSchedularCustomScanSettings<AVTaskSchedularSetting> _storedCustomScanTasks = new TaskSchedularCustomScanSettings<AVTaskSchedularSetting>();

        //Locker
        private object _realTimeLocker = new object();

        // Hold the background running scan list
        private List<RunningScanData> _runningScansData = new List<RunningScanData>();

        /// <summary>
        /// Returns true only when every packet write and every wait succeeds; a null or empty list,
        /// a failed write, a timed-out wait or any exception gives false. Chunks that were already
        /// restored before a failure are still recorded in the database by the finally block.
        /// </summary>
        public override bool RestoreInSecuredItems(List<string> ids, string data)
        {
            // A new channel id per call ties the responses to this restore; the async manager
            // entry, every packet written and the final cleanup all use this key.
            var asyncChannelId = Guid.NewGuid().ToString();
            AVQuarantineRequestPacket qmReqPacket = null;
            var chunkedIds = new List<string>();
            AsyncData asyncData = null;
            try
            {
                Logger.Instance.Trace("Requested - RestoreInSecuredItems started.");

                // The exception is caught by this method's own catch, so callers get false. The
                // finally block then finds asyncData still null and stores nothing.
                if (ids == null || ids.Count() == 0)
                {
                    throw new ArgumentException("AVFeature RestoreInSecuredItems - Null or empty list.");
                }

                // The event is pushed before anything is sent, so it is recorded even when the
                // restore later fails.
                EventsMgr2.PushProductEvent(_productType, EventComponentID.Endpoint, EventFeatureID.Security, Jalvivik.ObjectModule.CloudEvents.Events.SecurityEvent.UserRestoredFromQuarantine.ToString(), false);

                // Determine the number of PACKETS to send
                int numOfPackets = ids.Count()/_maxItemsInQurantinePacket;
                // Handle the remainders
                if (numOfPackets*_maxItemsInQurantinePacket < ids.Count())
                {
                    // Rounds the division up, e.g. with 250 ids and 100 items per packet, 250/100
                    // gives 2, and 2*100 < 250 raises it to 3.
                    numOfPackets ++;
                }

                int packetsSent = 0;

                Logger.Instance.Trace($"AVFeature RestoreInSecuredItems : Count {ids.Count().ToString()}, numOfPackets {numOfPackets.ToString()}");
                var ret = true;

                // Init Async data.
                asyncData = new AsyncData(asyncChannelId);
                // Registered before the first write; the finally block removes it by the same
                // channel id.
                _asyncManager.Create(asyncData);

                // Prep our packet for the requests
                qmReqPacket = new AVQuarantineRequestPacket(AVQuarantineRequestPacket.QMRequestType.Restore, asyncChannelId); // If IDs are too many, send them in smaller chunks.
                var onRestoreExcludeTemporary = false;
                var waitMinutes = 15;
                // Without data the defaults stand: no temporary exclusion on restore, and a 15
                // minute wait for each packet.
                if (data != null)
                {
                    var packet = new GenericPacket(data);
                    onRestoreExcludeTemporary = packet.GetBooleanValue(Protocol.AVScanner.OnRestoreExcludeTemporary, false);
                    // The wait applies to each chunk separately, so a chunked restore can block
                    // for up to numOfPackets times this many minutes.
                    waitMinutes = packet.GetIntValue("WaitMinutes", 15);
                }

                // RestoreAll == ".", Any file
                if (ids.Count == 1 && ids.Contains(GlobalVar._any_))
                {
                    // Only a list holding exactly the single any-item marker takes this path; a
                    // list containing the marker among other ids is chunked like ordinary ids.
                    qmReqPacket.SetRestoreAllItems();
                    qmReqPacket.OnRestoreExcludeTemporary = onRestoreExcludeTemporary;

                    // ret is still true here, so the &= leaves exactly this write's result.
                    ret &= qmReqPacket.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, asyncChannelId);
                    if(!ret)
                    {
                        Logger.Instance.Error("RestoreInSecuredItems - Failed to send packet to the CC.", false);
                        return false;
                    }
                    
                    // A restore-all request sends one packet and waits once, whatever numOfPackets
                    // was computed.
                    ret = asyncData.Wait(new TimeSpan(0, waitMinutes, 0));
                    if(!ret)
                    {
                        Logger.Instance.Error("RestoreInSecuredItems - Failed waiting on Async data , channelID = " + asyncChannelId, false);
                        return false;
                    }
                    else
                    {
                        return ret;
                    }
                }
                else
                {
                    var start = 0;
                    var end = 0;
                    // Chunk the requests to the CC and wait on each response prior
                    for (int ii = 0; ii < numOfPackets; ii++)
                    {
                        // clear our request packet and channel id
                        qmReqPacket.ResetVals(false);
                        // Cleared on each pass so the packet carries only the current slice.
                        chunkedIds.Clear();

                        // Update restore exclude state
                        qmReqPacket.OnRestoreExcludeTemporary = onRestoreExcludeTemporary;

                        // calc the dindex into our idList
                        start = ii*_maxItemsInQurantinePacket;
                        // With 250 ids and 100 per packet, pass ii=2 gives start 200 and end
                        // min(249, 299) = 249, so GetRange takes the last 50 ids.
                        end = Math.Min(ids.Count() - 1, ((ii+1)*_maxItemsInQurantinePacket) - 1);
                        chunkedIds.AddRange(ids.GetRange(start, (end - start) + 1));

                        qmReqPacket.SetIDsToManage(AVQuarantineRequestPacket.QMRequestType.Restore, chunkedIds);

                        // We will not do verifications, the CC will send standalone response for each and every item in the request.
                        ret &= qmReqPacket.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, asyncChannelId);
                        // A failed write stops the loop at once; later chunks are never sent.
                        if(!ret)
                        {
                            Logger.Instance.Error("RestoreInSecuredItems - Failed to send packet to the CC.", false);
                            return false;
                        }
                        Logger.Instance.Trace($"RestoreInSecuredItems Submitted {chunkedIds.Count().ToString()} RestoreInSecuredItems, waiting...");
                        // The same asyncData object is waited on after every chunk rather than a
                        // new one per chunk.
                        ret = asyncData.Wait(new TimeSpan(0, waitMinutes, 0));
                        if(!ret)
                        {
                            Logger.Instance.Error("RestoreInSecuredItems - Failed waiting on Async data , channelID = " + asyncChannelId, false);
                            return false;
                        }
                        else
                        {
                            Logger.Instance.Trace($"RestoreInSecuredItems: Restore chunked files Succeeded.");
                        }
                    }
                }
                
                Logger.Instance.Trace("Requested - RestoreInSecuredItems completed.");
                return ret;
            }
            catch (Exception e)
            {
                // Also reached for the empty-list argument error raised above.
                var errMsg = $"Error - {e.Message}";
                Logger.Instance.Error(errMsg, false);
                return false;
            }
            finally
            {
                try
                {
                    // asyncData is still null when the method threw before creating it, and then
                    // nothing is stored.
                    if(asyncData != null)
                    {
                        var detectionIds = new List<string>();
                        var qpacket = new AVQuarantineResponsePacket();

                        // One response packet object is reused for every entry, so Reset after
                        // each keeps ids from one response from leaking into the next.
                        foreach(var a in asyncData.ListData)
                        {
                            qpacket.GetPacket(a);
                            if(qpacket.Result == Protocol.Result.Succeeded)
                            {
                                detectionIds.AddRange(qpacket.GetQurantineIDs());
                            }
                            qpacket.Reset();
                        }
                        // Empty ids are dropped so only real quarantine ids are converted to
                        // detection ids.
                        detectionIds.RemoveAll(delegate(String x) 
                            { return string.IsNullOrEmpty(x); }
                        );
                        if(detectionIds?.Count() > 0)
                        {
                            // The detection id key is added only when the conversion finds ids,
                            // but the action history item and the quarantined flag are added in
                            // both cases.
                            var qDetectionIds = AntiVirusDAL.QurantineIDsToDetectionIDs(detectionIds);
                            var d = new GenericPacket(Database.Type, Database.SubTypeUpdatePacketsWithUserAction, Guid.NewGuid().ToString());
                            if (qDetectionIds.Count > 0)
                                d.AddValue(Database.DetectionIDsKey, NewtonsoftHelper.SerializesObject(qDetectionIds)); // Packet ids
                            d.AddValue(Database.ActionHistoryItemKey, NewtonsoftHelper.SerializesObject(new ActionHistoryItem
                                {
                                    Time = DateTime.Now.ToUniversalTime(),
                                    Text = ResourceMgr.Instance.GetValue("JID_RestoreFromQuarantine"),
                                    ActionTaken = RequestedAction.Restore
                                }));

                            d.AddBooleanValue(Database.QuarantinedKey, false); // Record as NOT quarantined
                            // 10 sec until considered failed.
                            NetHelper.DatabaseStore(_featureType, "RestoreInSecuredItems", d.ToJson(), 10000);
                        }
                    }
                }
                catch(Exception)
                {
                }

                // Runs on every return path, including the early returns and the exception path.
                _asyncManager?.Remove(asyncChannelId);
                qmReqPacket?.Reset();
                chunkedIds?.Clear();
            }            
        }

        /// <summary>
        /// Returns true for Disable, Enable and Details, and for Renew only in WSA mode; for Update
        /// it returns the console or UpdateNow result. The finally block notifies the WSC
        /// sub-feature after every command, including unsupported ones.
        /// </summary>
        public override bool ExecuteRemediationCommand(string channelid, RemediationCommand command)
        {
            Logger.Instance.Warn($"Accepted Remediation Command '{command.ToString()}' for channalID {channelid ?? "Null"}", false);
            bool bRet = false;

            try
            {
                switch (command)
                {
                    case RemediationCommand.Disable:
                        SetProtectionStatus(Protection.Off);
                        // The registry value is 1 after Disable and 0 after Enable, and it is
                        // written after the protection status changes.
                        RegHelper.SetDwordValue(GlobalVar.AntiVirusRootKey, GlobalVar.WSC_REM_DISABLE_VAL, 1);
                        return true;
                    case RemediationCommand.Enable:
                        SetProtectionStatus(Protection.On);
                        RegHelper.SetDwordValue(GlobalVar.AntiVirusRootKey, GlobalVar.WSC_REM_DISABLE_VAL, 0);

                        // A new AntiVirusAVCFeature instance is created here; it is switched on
                        // only when its status is a snooze, and any other status is left
                        // unchanged.
                        var AVCFeature = new AntiVirusAVCFeature();
                        if (Protection.IsSnooze(AVCFeature.GetProtectionStatus()))
                        {
                            Logger.Instance.Trace("ExecuteRemediationCommand.Enable - Will Turn AVC since its only under snooze.");
                            AVCFeature.SetProtectionStatus(Jalvivik.ObjectModule.Protection.On);
                        }

                        return true;
                    case RemediationCommand.Update:
                        // Since the tray cannot make sure it is running in the main (admin) session and as a result
                        // the admin only option of updating would not be available (we might have had a customer
                        // refusing using the UAC shield IPC to the EP to do the update.. .Run for all users.
                        bRet = ExManagementConsoleServices.NotifyConsole(new List<ProductType> { ProductType.SuiteProduct }, new[] { ManagementConsoleServices.updateAvSigNow });
                        if(!bRet)
                        { 
                            bRet = UpdateNow(channelid, false);
                        }
                        return bRet;
                    case RemediationCommand.Details:
                        ManagementConsoleServices.LaunchMaximized();
                        return true;
                    case RemediationCommand.Renew:
                        // In WSA mode the renew URL comes from the bridge with a 240000 ms
                        // timeout; whether or not a URL opens, this branch returns true.
                        if (LocalConfig.wsaMode)
                        {
                             // This function allows timeouts up to 25 secs, so pass in more than that.
                             string getURLsData;
                             var brc = WSABridgeAPIs.GetURLsBridge(out getURLsData, 240000);

                             if (brc == WSABridgeAPIs.WSABridgeRetCode.ResourcesTransferredOk && !string.IsNullOrEmpty(getURLsData))
                             {
                                 var devUrls = NewtonsoftHelper.DeserializeObject<GetURLs>(getURLsData);
                                 // The second argument is an empty string, and an empty result is
                                 // only logged.
                                 var url = GetURLsHelper.UIGetRenewURL(devUrls, string.Empty);

                                 if (!string.IsNullOrEmpty(url))
                                 {
                                     Logger.Instance.Trace($"ExecuteRemediationCommand.Renew - Opening renew url:{url}");
                                     CommonHelper.OpenURLAsLoggedUser(url);
                                 }
                                 else
                                 {
                                     Logger.Instance.Error($"ExecuteRemediationCommand.Renew - renew url is empty:{getURLsData}", false);
                                 }
                             }
                             else
                             {
                                 Logger.Instance.Error("ExecuteRemediationCommand.Renew - GetURLsBridge failed.", false);
                             }

                             return true;
                        }
                        else if (LocalConfig.Instance.IsSMBProduct(ProductType.SuiteProduct))
                        {
                            // SMB products show one low-severity report line, sent to the console
                            // as a serialized one-item list.
                            var r = new ObjectModule.ReportLine(
                                            ResourceMgr.Instance.GetStringValue("JID_BuisnessSecurityCenterRenew"),
                                            string.Empty, 
                                            ReportSeverity.Low,
                                            false);
                            var list = new List<ReportLine>{r};
                            ExManagementConsoleServices.NotifyConsole(new List<ProductType> { ProductType.SuiteProduct }, new[] { ManagementConsoleServices.showReportMessages }, NewtonsoftHelper.SerializesObject(list));
                        }
                        else
                        {
                            ManagementConsoleServices.ShowRenew();
                        }

                        // ExecuteRemediationCommand is also used by the notification center, so returning false.
                        return false;
                    // Accepted as a known command but takes no action here.
                    case RemediationCommand.RefreshNotificationCenter:
                        return false;
                    // Unknown commands are logged and return false; the finally block still sends
                    // the status notification.
                    default:
                        Logger.Instance.Warn($"AntiVirus feature is not supporting this invalid command: {command.ToString()}", false);
                        return false;
                }
            }
            finally
            {
                _wscSubFeature?.NotifyStatusChange($"{nameof(AntiVirusFeature)}.{nameof(ExecuteRemediationCommand)}");
            }
        }

        /// <summary>
        /// A count of 1 uses the singular resource key and a count above 1 the plural one, so zero
        /// or a negative count yields an empty list. On an exception the error is logged and the
        /// list built so far is returned.
        /// </summary>
        public override List<string> IsAlerted()
        {
            var lret = new List<string>();
            try
            {
                var count = AVRebootRequiredMgr.PendingRebootCount;

                if (count == 1)
                {
                    lret.Add(ResourceMgr.Instance.GetTokendStringValue("JID_DisinfectionMalwareReboot", new List<string>{count.ToString()}));

                }
                else if (count > 1)
                {
                    lret.Add(ResourceMgr.Instance.GetTokendStringValue("JID_DisinfectionMalwaresReboot", new List<string> { count.ToString() }));
                }	
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntiVirusFeature IsAlerted - Error:{e.Message}", false);
            }

            return lret;
        }

        /// <summary>
        /// Returns null when no warning applies, otherwise a list without null entries. The cached
        /// pending reboot count decides whether the existing reboot notification must be refreshed.
        /// </summary>
        public override List<ReportLineNotificationCenter> GetWarnings()
        {
            List<ReportLineNotificationCenter> warnings = null;

            var update = false;
            var pendingRebootCount = 0;
            // Compares the cached count with the manager's value and stores the new one in the
            // same lock, so two concurrent callers cannot both see the same change.
            lock (this)
            {
                if (_pendingRebootCount != AVRebootRequiredMgr.PendingRebootCount)
                {
                    update = true;
                }
                // Example: a cached 0 and a current 2 set update to true here; the next call with
                // 2 leaves update false.
                pendingRebootCount = _pendingRebootCount = AVRebootRequiredMgr.PendingRebootCount;
            }
            if (pendingRebootCount > 0)
            {
                string warningDescription;
                if (pendingRebootCount == 1)
                {
                    warningDescription = ResourceMgr.Instance.GetTokendStringValue("JID_TheDisinfectionMalwareReboot", new List<string> { pendingRebootCount.ToString() });
                }
                else
                {
                    warningDescription = ResourceMgr.Instance.GetTokendStringValue("JID_TheDisinfectionMalwaresReboot", new List<string> { pendingRebootCount.ToString() });

                }

                warnings = new List<ReportLineNotificationCenter>();
                var notify = NotificationBuilder.FeatureWarning.GetRebootRequiredWarningNotification(_productType, _featureType, warningDescription, pendingRebootCount);
                //if updated then update the notification.
                if(update)
                {
                    // Only an existing notification is refreshed on change; the notification is
                    // still added to the returned list on every call.
                    NotificationCenter.Instance.Update(notify);
                }

                warnings.Add(notify);
            }

            int expirationDays;
            bool isEntitled;
            // Near-expiration is shown only when the days query succeeds, the product is entitled,
            // and the days left exceed the configured error severity threshold.
            if (EntitlementMgr.GetDaysToExpiration(_productType, _entitlementComp, out expirationDays, out isEntitled) && isEntitled && expirationDays > LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity)
            {
                if (warnings == null)
                {
                    warnings = new List<ReportLineNotificationCenter>();
                }
                warnings.Add(NotificationBuilder.Subscription.GetNearExpirationNotification(_productType, _featureType, expirationDays));
            }

            // The outdated-scan warning is skipped whenever the scan support flag is set, even if
            // scans are not secured.
            if (!_outdatedScanSupportForTuneupVulnerabilityScanOnly && !IsScanSecured())
            {
                if (warnings == null)
                {
                    warnings = new List<ReportLineNotificationCenter>();
                }
                warnings.Add(NotificationBuilder.FeatureWarning.GetOutdatedScanWarnningNotification(
                                                    _productType, _featureType, _scanFixIntervalDays));
            }

            // If there is a problem with registering the Camera/Mic detector then notify the customer
            if (TODO.EnableCamMicDetector)
            {
                lock (this)
                {
                    // A null value means no earlier privacy state was recorded, and then no
                    // warning is added; only an explicit false adds one.
                    if (_privacyEnabledBefore != null && _privacyEnabledBefore == false)
                    {
                        if (warnings == null)
                        {
                            warnings = new List<ReportLineNotificationCenter>();
                        }
                        warnings.Add(NotificationBuilder.FeatureWarning.GetEnableProtectionWarningNotification(_productType, FeatureType.PrivacyShield));
                    }
                }
            }

            if (warnings != null)
            {
                // Builder results are added without checks, so null entries are removed here
                // before returning.
                warnings.RemoveAll(delegate (ReportLineNotificationCenter x) { return x == null; });
            }

            return warnings;
        }

        /// <summary>
        /// Returns null rather than an empty list.
        /// </summary>
        public override List<ReportLineNotificationCenter> GetTips()
        {
            // Anti-Virus is no longer generating tips for the Tips Area.
            // They will all be handled in MyPC.Ep
            return null;
        }

        /// <summary>
        /// Only logon and unlock reload the stored messages; the key joins the feature type with
        /// the reason, and the session id is passed as an unsigned value.
        /// </summary>
        public override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if ((changeDescription.Reason == SessionChangeReason.SessionLogon) || (changeDescription.Reason == SessionChangeReason.SessionUnlock))
            {
                // No no need to log the reason since it is already logged by the caller.
                ExLoadAndShowStoredIPMs($"{_featureType}-{changeDescription.Reason}", (uint)changeDescription.SessionId);
            }
               
        }
    }
}
