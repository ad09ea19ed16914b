/*
 * Routes antivirus scanner event packets to the right handling. OnNewEvent parses each event into
 * the shared _genericPacket while holding a lock on the instance. If the packet is a saved-packet
 * stub, it swaps in the stored copy, then branches on the packet's type and subtype. Some branches
 * only hand the packet to the antivirus feature's async manager, or start a background task, and
 * then return. Others record the packet in the database queue and event viewer, write scan times
 * to the registry, raise notifications or start a shutdown countdown. Packets flagged as service
 * packets are tagged with AV remediation data at the end and pushed to subscribed client channels.
 * Camera and microphone detections go to ConstructCamMicDetectObject, which queues them in a
 * static list so detections for the same app can be merged into one message.
 */
using Jalvivik.Common;
using Jalvivik.DAL;
using Jalvivik.EventManager;
using Jalvivik.Features;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.AppsMgr;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Messages.Types;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule.Packets;
using Jalvivik.ObjectModule.Packets.AVPackets;
using Jalvivik.ObjectModule.Packets.AVPackets.Reports;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Jalvivik.ObjectModule.AVUtils;
using static Jalvivik.ObjectModule.Protocol;
using RemediationCommand = Jalvivik.ObjectModule.Net.RemediationCommand;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using TaskSchedular = Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// Consumer for antivirus scanner packets. The inherited _genericPacket is one reusable parse
    /// buffer per instance, so every read or write of it happens inside the lock(this) taken by
    /// OnNewEvent. Background tasks started from here capture copies or clones instead of reading
    /// the buffer after the lock is released.
    /// </summary>
    public class AVScannerConsumer : EventConsumerBase
    {
        // Set() stores the Controller; the consumers use it as such.
        protected new Controller _object => (Controller)base._object;

        //shutdown right after scan completed
        private readonly static int _shutdownIntervalSec = 120;
        /// <summary>
        /// Starts as true and nothing in this class assigns it. While it stays true, the
        /// event-viewer push for conclude packets is skipped, and so is the logging and
        /// event-viewer push for scanner responses.
        /// </summary>
        private static bool disableShellScheduledScanEvents = true;
        /// <summary>
        /// Pairs the in-product message built for one camera or microphone detection with the
        /// control-center packet that carries that message serialized.
        /// </summary>
        class CamMicItem
        {
            public InProductMessageV2 IPM;
            public GenericPacket Packet;
        }
        /// <summary>
        /// Static list shared by all instances and all aggregation tasks, guarded by _camMicLocker.
        /// Entries are grouped by IPM.GroupID, which is the app path. A group is removed as a whole
        /// once one message for it has been pushed.
        /// </summary>
        private readonly static List<CamMicItem> _camMicAggregatedIPMs = new List<CamMicItem>();
        private readonly static object _camMicLocker = new object();
        /// <summary>
        /// -1 means the interval has not been read from configuration yet. The first detection
        /// reads it under _camMicLocker, and later detections reuse the stored value.
        /// </summary>
        private static double _camMicAggregationIntervalSeconds = -1;
        /// <summary>
        /// Per-instance flag. It is set when a packet arrives on the AVScanner SecureNow channel
        /// and stays set across later packets. It is cleared only when a completed full-scan
        /// conclude packet for a direct request is handled.
        /// </summary>
        private bool _secureNowWaiting = false;

        /// <summary>
        /// Handles one event end to end. Dispatch order matters: a subtype checked earlier wins.
        /// For example, SubTypeConcludeScanPacket gets a pre-step near the top and is then handled
        /// again in the main conclude branch. Exceptions are logged and swallowed, so the caller
        /// never sees a failure.
        /// </summary>
        public override void OnNewEvent(EventItem eventItem)
        {
            // Measures the whole call, including time spent waiting for the lock. The finally
            // block logs a warning when the total reaches 5000 ms or more.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Copied out of the packet early so the timing warning in finally can still name the
            // subtype after an exception.
            var SubType = String.Empty;
            try
            {
                // Serializes all handling on this instance because _genericPacket is shared. The
                // nested lock(this) blocks further down re-enter the same monitor, which is
                // reentrant, so they do not deadlock.
                lock (this)
                {
                    // Clears values left from the previous event before parsing, so keys missing
                    // from this packet read as their defaults instead of stale data.
                    _genericPacket.Reset();
                    _genericPacket.GetPacket(eventItem._data);
                    SubType = _genericPacket.subtype;

                    #region Saved packet 
                    // A saved packet only holds the path of a file containing the real packet. The
                    // file is loaded, decrypted when ReservedContentEncrypted is set, and written
                    // back into both eventItem._data and the parse buffer, because later branches
                    // re-parse eventItem._data. If Load returns null, the stub itself goes on
                    // through the dispatch.
                    if (_genericPacket.IsSavedPacket)
                    {
                        Logger.Instance.Trace("AVScannerConsumer - This is saved packet:" + _genericPacket.GetValue(Protocol.ReservedSavedPacketFilePath, ""));
                        GenericPacket packet = GenericPacket.Load(_genericPacket.GetValue(Protocol.ReservedSavedPacketFilePath, ""), _genericPacket.GetBooleanValue(Protocol.ReservedContentEncrypted, false), true);
                        if (packet != null)
                        {
                            eventItem._data = packet.ToJson();
                            _genericPacket.GetPacket(eventItem._data);
                        }
                    }
                    #endregion

                    // The as-cast yields null when the feature is missing or of another type.
                    // Branches that use avFeature without ?. then throw into the outer catch,
                    // which logs the error and drops the packet.
                    var avFeature = _object._featureWcfService.GetFeature(typeof(AntiVirusFeature)) as AntiVirusFeature;
                    // Exclude and settings responses are handed to the async manager as finished
                    // results, using the packet's re-serialized JSON. The early return keeps them
                    // away from the client push at the end.
                    if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeExcludeResponse))
                    {
                        avFeature.AsyncMgrAdd(eventItem._channelid, _genericPacket.ToJson(), true);
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeSettingsResponse))
                    {
                        avFeature.AsyncMgrAdd(eventItem._channelid, _genericPacket.ToJson(), true);
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeReportRunningScans))
                    {
                        // Replaces the feature's RunningScansData with a new list copied from the
                        // reply. The requester reads that property.
                        var packet = AVRunningScansPacket.GetPacketEx(eventItem._data);
                        var runningScans = packet.RunningScans;
                        avFeature.RunningScansData = new List<RunningScanData>(runningScans);//report back to the caller
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.WTPIPM.SubTypeShowWTPIPM))
                    {
                        // The JSON is read from the buffer before the task starts, so the task
                        // never touches _genericPacket after the lock is released. The task shows
                        // the message and then forces a security-status refresh.
                        var json = _genericPacket.GetValue(AVScanner.WTPIPM.IPMData, "");
                        Logger.Instance.Trace("AVScannerConsumer - Received SubTypeShowWTPIPM packet, IPMData:" + json);
                        new Task(() =>
                        {
                            WTPIPMNotificationMgr.Show(json);
                            avFeature?._onSecureStatusChange("AVScannerConsumer:SubTypeShowWTPIPM", force: true);
                        }).Start();
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.WTPIPM.SubTypeDeleteWTPIPM))
                    {
                        // The campaign id is read before the task starts, for the same reason. The
                        // task deletes the matching message, then forces a status refresh.
                        var campaign_id = _genericPacket.GetValue(AVScanner.WTPIPM.campaign_id, "");
                        Logger.Instance.Trace("AVScannerConsumer - Received SubTypeDeleteWTPIPM packet, campaign_id:" + campaign_id);
                        new Task(() =>
                        {
                            WTPIPMNotificationMgr.Delete(campaign_id);
                            avFeature?._onSecureStatusChange("AVScannerConsumer:SubTypeDeleteWTPIPM", force: true);
                        }).Start();
                        return;
                    }

                    // Set by branches whose packet must be tagged with AV remediation data and
                    // forwarded to client channels in the block at the end.
                    bool srvcPacket = false;

                    // First pass for conclude packets. It clears the stored task's
                    // RunningChannelID so a later SubTypeRequestShowYourSelf no longer finds a
                    // live viewer for that task. Hidden scans then stop here unless they run in
                    // unit-test mode, which skips notifications, registry and database work. Every
                    // other conclude packet continues to the main conclude branch below.
                    if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeConcludeScanPacket))
                    {
                        TaskSchedular.AVTaskSchedularSetting scanTaskSetting = null;
                        lock (this)
                        {
                            scanTaskSetting = avFeature.GetStoredTaskByTaskID(_genericPacket.GetValue("TaskID", ""), false);
                            if (scanTaskSetting != null)
                            {
                                Logger.Instance.Trace("AVScannerConsumer - Removing RunningChannelID:" + scanTaskSetting.RunningChannelID + " from TaskID:" + scanTaskSetting.TaskID);
                                scanTaskSetting.RunningChannelID = "";//clear the channel id
                            }
                        }

                        // Example: HiddenScan=true with ScanMode=unit test continues.
                        // HiddenScan=true with any other mode returns. HiddenScan missing reads as
                        // false and continues.
                        if (_genericPacket.GetBooleanValue("HiddenScan", false) && _genericPacket.GetIntValue("ScanMode", 0) != (int)ScanMode.scanModeUnitTest)
                        {
                            return;
                        }
                    }
                    else if (_genericPacket.IsSubTypeOf(SubTypeRequestShowYourSelf2))
                    {
                        // Version 2 uses the TaskID itself as the viewer's channel id. If that
                        // channel is subscribed, it is sent a high-priority ShowYourSelf packet.
                        // The request packet is then returned through the async manager with
                        // Result Succeeded, or Failed when no viewer was subscribed.
                        bool shown = false;
                        var avRequestToShowYourSelfTaskId = _genericPacket.GetValue("TaskID", "");
                        Logger.Instance.Trace("AVScannerConsumer - SubTypeRequestShowYourSelf2 Request to check if another scan viewer instance is already running on behalf TaskID:" + avRequestToShowYourSelfTaskId + "...");
                        {
                            if (_object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, avRequestToShowYourSelfTaskId))
                            {
                                Logger.Instance.Warn("AVScannerConsumer - SubTypeRequestShowYourSelf2, Yes, scan viewer instance is running on " +
                                    "channelID:" + avRequestToShowYourSelfTaskId + ", TaskID:" + avRequestToShowYourSelfTaskId + ", asking the console to show himself", false);
                                shown = true;
                                GenericPacket packetToBeRelayed = new GenericPacket(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeShowYourSelf, avRequestToShowYourSelfTaskId);
                                packetToBeRelayed.Priority = Priority.High;
                                _object._clientCallbacksWcfService.Push(packetToBeRelayed.ToJson(), packetToBeRelayed.Priority);
                            }
                            else
                            {
                                Logger.Instance.Error("AVScannerConsumer - SubTypeRequestShowYourSelf2, No, scan viewer instance is not running on " +
                                    "channelID:" + avRequestToShowYourSelfTaskId + ", TaskID:" + avRequestToShowYourSelfTaskId + ", asking the console to show himself", true);
                            }
                        }
                        _genericPacket.Result = shown ? Result.Succeeded : Result.Failed;
                        avFeature.AsyncMgrAdd(eventItem._channelid, _genericPacket.ToJson(), true);
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(SubTypeRequestShowYourSelf))
                    {
                        bool shown = false;
                        var avRequestToShowYourSelfTaskId = _genericPacket.GetValue("TaskID", "");
                        Logger.Instance.Trace("AVScannerConsumer - Request to check if another scan viewer instance is already running on behalf TaskID:" + avRequestToShowYourSelfTaskId + "...");
                        // Version 1 finds the viewer through the stored task's RunningChannelID,
                        // which the conclude pre-step clears. A missing task or an empty channel
                        // id leaves shown false, so the reply is Failed.
                        TaskSchedular.AVTaskSchedularSetting scanTaskSetting = null;
                        lock (this)
                        {
                            scanTaskSetting = avFeature.GetStoredTaskByTaskID(avRequestToShowYourSelfTaskId, true);
                        }
                        if (scanTaskSetting != null && !string.IsNullOrEmpty(scanTaskSetting.RunningChannelID))
                        {
                            if (_object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, scanTaskSetting.RunningChannelID))
                            {
                                Logger.Instance.Warn("AVScannerConsumer - Yes, scan viewer instance is running on " +
                                    "channelID:" + scanTaskSetting.RunningChannelID + ", TaskID:" + avRequestToShowYourSelfTaskId + ", asking the console to show himself", false);
                                shown = true;
                                GenericPacket packetToBeRelayed = new GenericPacket(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeShowYourSelf, scanTaskSetting.RunningChannelID);
                                packetToBeRelayed.Priority = Priority.High;
                                _object._clientCallbacksWcfService.Push(packetToBeRelayed.ToJson(), packetToBeRelayed.Priority);
                            }
                            else
                            {
                                Logger.Instance.Trace("AVScannerConsumer - No, scan viewer instance is not running on " +
                                    "channelID:" + scanTaskSetting.RunningChannelID + ", TaskID:" + avRequestToShowYourSelfTaskId + ", asking the console to show himself");
                            }
                        }
                        _genericPacket.Result = shown ? Result.Succeeded : Result.Failed;
                        avFeature.AsyncMgrAdd(eventItem._channelid, _genericPacket.ToJson(), true);
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(Generic.OnSettingsChangeResponse))
                    {
                        Logger.Instance.Trace("AVScannerConsumer - Received OnSettingsChangeResponse response");
                        // The original event data is passed on, not re-serialized. The completion
                        // flag comes from the packet status, so intermediate responses are added
                        // as not complete.
                        avFeature.AsyncMgrAdd(eventItem._channelid, eventItem._data, _genericPacket.Status == Status.Completed);
                        return;
                    }
                    else if (_genericPacket.IsSubTypeOf(Generic.SubTypeRequestAppsSnapshot))
                    {
                        Logger.Instance.Trace("AVScannerConsumer - This is SubTypeRequestAppsSnapshot");
                        // Works on a clone so the apps export gets its sid and notifyOnComplete
                        // values independent of the shared buffer.
                        GenericPacket packetClone = (GenericPacket)_genericPacket.Clone();
                        avFeature.ExportApps(packetClone.GetValue("sid", ""), packetClone.GetBooleanValue("notifyOnComplete", false));
                        return;
                    }


                    // A non-empty OtherChannelID marks an indirect request. toChannelID then names
                    // that other channel, and it is used for shutdown-action lookups. Example:
                    // OtherChannelID "" means a direct request, so toChannelID is the packet's own
                    // channelid.
                    var requestedChannelID = _genericPacket.OtherChannelID;//is it broadcast request packet?
                    bool isIndirectRequest = !string.IsNullOrEmpty(requestedChannelID);
                    var toChannelID = isIndirectRequest ? _genericPacket.OtherChannelID : _genericPacket.channelid;

                    #region in case of SecureNow wait, the other commad line commands such as 'SHNC' will not pop-up
                    // Latches when a packet arrives on the SecureNow channel; packets from other
                    // channels do not reset it. While it is latched, every non-conclude packet
                    // gets its ItemPath as DisplayMessage. eventItem._data is re-serialized so
                    // branches that re-parse or forward it carry the change.
                    if (!_secureNowWaiting)
                    {
                        _secureNowWaiting = _genericPacket.channelid == Protocol.AVScanner.SecureNowChannelID;
                        if (_secureNowWaiting) Logger.Instance.Warn("AVScannerConsumer - This is a SecureNow session.", false);
                    }
                    if (_secureNowWaiting)
                    {
                        if (!_genericPacket.IsSubTypeOf(AVScanner.SubTypeConcludeScanPacket))
                        {
                            _genericPacket.DisplayMessage = _genericPacket.GetValue("ItemPath", "");
                        }
                        //We cannot send this message back to the core because it is a result of ControlCenter request
                        eventItem._data = _genericPacket.ToJson();
                    }
                    #endregion

                    //Service packets always should send to screen and DB
                    if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeRebootRequiredPacket))
                    {
                        // Parses the detected-malware count with Convert.ToInt32. Example: "3"
                        // reports 3. An empty or non-numeric value throws, and that exception is
                        // swallowed without a report. The WSC substatus is still set to
                        // action-needed, and the packet is not forwarded.
                        try
                        {
                            var rebootRequired = _genericPacket.GetValue("MalwaresDetected", "");
                            var scanMode = _genericPacket.GetValue("ScanMode", "");
                            Logger.Instance.Warn("AVScannerConsumer - reboot required request for " + rebootRequired + " malwares(s) has been accepted from '" + scanMode.ScanModeAsText() + "'.", false);
                            try { avFeature?.AVRebootRequiredMgr.Report(Convert.ToInt32(rebootRequired)); } catch (Exception) { }
                            avFeature?._wscSubFeature.NotifyScanSubstatus("AVScannerConsumer-RebootRequired", WSCSubStatus.SubStatusActionNeeded);
                        }
                        catch (Exception) { }
                        return;
                    }
                    else if (_genericPacket.subtype == AVScanner.SubTypeKeepAlive)
                    {
                        // The raw event is pushed to its own channel only when that channel is
                        // subscribed. srvcPacket is then set, so the block at the end also pushes
                        // the tagged version.
                        if (_object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, _genericPacket.channelid))
                        {
                            _object._clientCallbacksWcfService.Push(eventItem._data, Priority.High);
                        }
                        srvcPacket = true;
                    }
                    else if (_genericPacket.IsTypeOf(AVScanner.PGAType))
                    {
                        // Detections from this packet type are recorded and notified here. They
                        // never set srvcPacket, so they are not forwarded to client channels.
                        if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeMalwareDetectPacket))
                        {
                            var malwareName = _genericPacket.GetValue("MalwareName", "");
                            var filePath = _genericPacket.GetValue("ItemPath", "");
                            var objectActionFlags = (ObjectActionFlags)_genericPacket.GetIntValue("ObjectActionFlags", (int)ObjectActionFlags.objectActionUnknown);

                            Logger.Instance.Warn($"AVScanner Consumer: ATC Malware Detect: " + filePath + ", " + malwareName + ", " + AVUtils.ObjectActionsAsText(objectActionFlags), false);

                            var detectPacket = new AVMalwareDetectPacket(_genericPacket.ToJson());
                            // Notifications are only for ransomware-store and storage watcher
                            // scans. With notifications off, nothing is shown. With level all,
                            // every such detection is shown. Any other level shows only detections
                            // whose item is still infected. The notification is built off the
                            // lock, on the parsed detectPacket.
                            if (detectPacket.ScanMode == ScanMode.scanModeRansomwareStoreWatcher || detectPacket.ScanMode == ScanMode.scanModeStorageWatcher)
                            {
                                string notificationsLevel = CommonHelper.GetNotificationsLevel();
                                if (notificationsLevel != NotificationsLevel.off)
                                {
                                    if (detectPacket.ItemStillInfected || notificationsLevel == NotificationsLevel.all)
                                    {
                                        new Task(() =>
                                        {
                                            var reportLineNotificationCenter = NotificationBuilder.ScanCompleted.GetRealTimeDetectionWarnNotification(
                                                ProductType.SuiteProduct, FeatureType.AntiVirusFeature, detectPacket);
                                            if (reportLineNotificationCenter != null)
                                            {
                                                NotificationCenter.Instance.Update(reportLineNotificationCenter);
                                                Logger.Instance.Trace("MalwareDetectPacket: Malware detected, Will refresh security status now, Scan mode:" + detectPacket.ScanMode + "...");  
                                                avFeature?._onSecureStatusChange("AVScannerConsumer:MalwareDetectPacket", force: true);
                                            }
                                        }).Start();
                                    }
                                }
                            }
                            // Stored in the database and event viewer whether or not a
                            // notification was shown.
                            _object._databaseQueue.Push(_genericPacket, "");
                            _object._eventViewer.Push(_genericPacket, "");
                            // A detection that needs a reboot is reported to the reboot manager,
                            // which swallows any failure. It also moves the WSC scan substatus to
                            // action-needed.
                            if (_genericPacket.RebootRequired)//CC-1152
                            {
                                try { avFeature?.AVRebootRequiredMgr.Report(new AVMalwareDetectPacket(eventItem._data)); } catch (Exception) { }
                                avFeature?._wscSubFeature.NotifyScanSubstatus("AVScannerConsumer-ATCMalwareDetect", WSCSubStatus.SubStatusActionNeeded);
                            }
                            // Automated-test recording skips indirect requests.
                            if (!isIndirectRequest && AutoTestsMgr.Enabled)
                            {
                                AutoTestsMgr.RecrodMalwareDetectionResult(detectPacket.ScanMode, eventItem._data);
                            }
                        }
                        else
                        {
                            // Other subtypes of this type are logged and dropped. srvcPacket stays
                            // false, so nothing is forwarded.
                            Logger.Instance.Error("Application Control unknown packet was ignored: Subtype = " + _genericPacket.subtype, false);
                        }
                    }
                    else if (_genericPacket.IsTypeOf(ShellScanner.Type))
                    {
                        // A shell scan request is retyped as a control-center packet with a fresh
                        // GUID channel, then handed to ScanNow. The shared buffer can be changed
                        // here because nothing later in this event reads it.
                        if (_genericPacket.IsSubTypeOf(Protocol.ControlCenter.AVScanRequest))
                        {
                            Logger.Instance.Trace("Shell Scan request packet accepted.");
                            var newChannelId = Guid.NewGuid().ToString();
                            _genericPacket.type = Protocol.ControlCenter.Type;
                            _genericPacket.channelid = newChannelId;
                            _object._featureWcfService.ScanNow(FeatureType.AntiVirusFeature, newChannelId, _genericPacket.ToJson());
                        }
                        else if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeExcludedDirectories))
                        {
                            Logger.Instance.Trace("Shell Exclude request packet accepted.");
                            // The cloned packet lets the task run after the lock is released. Only
                            // values whose key starts with "Item_" become exclusions. They are
                            // applied as an add-on AV policy and as an ATC-monitoring exclusion on
                            // the AVC feature. With no such items, nothing is changed and nothing
                            // is logged to the event viewer.
                            var packetClone = (GenericPacket)_genericPacket.Clone();
                            new Task(() =>
                            {
                                var items = packetClone.GetAllListValues().FindAll(item => item.Key.StartsWith("Item_"));
                                if (items != null && items.Count > 0)
                                {
                                    AVExcludeScanPacket excludePacket = new AVExcludeScanPacket();
                                    excludePacket.AddShellExtPacketListValues(items);
                                    excludePacket.AddBooleanValue(AddOnPolicyPacketFlag, true);
                                    _object._featureWcfService.SetPolicies(FeatureType.AntiVirusFeature, new List<string>(new string[] { excludePacket.ToJson() }));
                                    (_object._featureWcfService.GetFeature(typeof(AntiVirusAVCFeature)) as AntiVirusAVCFeature)?.ExcludeFromScan(excludePacket.Items, AVExcludeMask.att_EXCLUDE_ATC_MONITORING);
                                    _object._eventViewer.Push(packetClone);
                                    packetClone.Reset();
                                }
                            }).Start();
                        }
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeQuarantineResponse))
                    {
                        // Deleting expired quarantine items maps the quarantine ids to detection
                        // ids. It then stores a database update that adds a UTC "deleted" history
                        // entry to those detections. It returns before the async manager, so no
                        // requester is completed for this request type.
                        if (_genericPacket.GetIntValue("RequestType", 0) == (int)AVQuarantineRequestPacket.QMRequestType.DeleteExpired)
                        {
                            // The quarantine ids are read before the task starts, so the task does
                            // not touch the shared _genericPacket after the lock is released.
                            var quarantineIDsJson = _genericPacket.GetValue("QuarantineIDs", "");
                            new Task(() =>
                            {
                                var expiredQuarantineIDs = NewtonsoftHelper.DeserializeObject<List<string>>(quarantineIDsJson, true, false);
                                // An empty JSON value, or one that deserializes to null or to an
                                // empty list, ends the task without touching the database. No
                                // detection ids found also ends it.
                                if (expiredQuarantineIDs?.Count > 0)
                                {
                                    var detectionIDs = Jalvivik.DAL.AntiVirusDAL.QurantineIDsToDetectionIDs(expiredQuarantineIDs);
                                    if (detectionIDs.Count > 0)
                                    {
                                        var packetForDB = new GenericPacket(Protocol.Database.Type, Protocol.Database.SubTypeUpdatePacketsWithScannerAction, Guid.NewGuid().ToString());
                                        packetForDB.AddValue(Protocol.Database.DetectionIDsKey, NewtonsoftHelper.SerializesObject(detectionIDs));
                                        packetForDB.AddValue(Protocol.Database.ActionHistoryItemKey, NewtonsoftHelper.SerializesObject(
                                            new ActionHistoryItem() { Text = ResourceMgr.Instance.GetValue("JID_ExpiredQuarantneFileDeleted"), ActionTaken = RequestedAction.Delete, Time = DateTime.Now.ToUniversalTime() }));
                                        NetHelper.DatabaseStore(FeatureType.AntiVirusFeature, nameof(AVScannerConsumer), packetForDB.ToJson(), 0);
                                    }
                                }
                            }).Start();
                            return;
                        }
                        if (_genericPacket.Status == Status.Completed)
                        {
                            Logger.Instance.Trace("Quarantine 'Completed' Response for channeld: " + _genericPacket.channelid);
                        }
                        // Other quarantine responses go to the async manager. The completion flag
                        // comes from the packet status, so Running updates are passed on as not
                        // complete.
                        avFeature.AsyncMgrAdd(eventItem._channelid, eventItem._data, _genericPacket.Status == Status.Completed);
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.QuarantineRequestResponse))
                    {
                        if (_genericPacket.Status == Status.Completed)
                        {
                            Logger.Instance.Trace("Quarantine Requst Response for channeld:" + _genericPacket.channelid + " has been received, Result:" + _genericPacket.Result);
                        }
                        avFeature.AsyncMgrAdd(eventItem._channelid, eventItem._data, _genericPacket.Status == Status.Completed);
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeMalwareDetectPacket))
                    {
                        // Detections from the remaining packet types. Storage-watcher
                        // notifications follow the same level rules as above, and then the scan
                        // mode picks between the camera/microphone path and the normal recording
                        // path.
                        var malwareName = _genericPacket.GetValue("MalwareName", "");
                        var filePath = _genericPacket.GetValue("ItemPath", "");
                        ObjectActionFlags objectActionFlags = (ObjectActionFlags)_genericPacket.GetIntValue("ObjectActionFlags", (int)ObjectActionFlags.objectActionUnknown);

                        Logger.Instance.Warn($"AVScanner Consumer: Malware Detect: " + filePath + ", " + malwareName + ", " + AVUtils.ObjectActionsAsText(objectActionFlags), false);

                        var detectPacket = new AVMalwareDetectPacket(_genericPacket.ToJson());
                        if (detectPacket.ScanMode == ScanMode.scanModeRansomwareStoreWatcher || detectPacket.ScanMode == ScanMode.scanModeStorageWatcher)
                        {
                            string notificationsLevel = CommonHelper.GetNotificationsLevel();
                            if (notificationsLevel != NotificationsLevel.off)
                            {
                                if (detectPacket.ItemStillInfected || notificationsLevel == NotificationsLevel.all)
                                {
                                    new Task(() =>
                                    {
                                        var reportLineNotificationCenter = NotificationBuilder.ScanCompleted.GetRealTimeDetectionWarnNotification(
                                            ProductType.SuiteProduct, FeatureType.AntiVirusFeature, detectPacket);
                                        if (reportLineNotificationCenter != null)
                                        {
                                            NotificationCenter.Instance.Update(reportLineNotificationCenter);
                                            Logger.Instance.Trace("MalwareDetectPacket: Malware detected, Will refresh security status now, Scan mode:" + detectPacket.ScanMode + "...");
                                            avFeature?._onSecureStatusChange("AVScannerConsumer:MalwareDetectPacket", force: true);
                                        }
                                    }).Start();
                                }
                            }
                        }
                        // Firewall scan mode carries camera and microphone detections. When the
                        // notification level filters the packet out, it is stored with
                        // UserWasNotNotified=true and nothing is shown. Otherwise an entitled
                        // feature builds the aggregated message, and the database write happens
                        // later in the aggregation task. Both paths return, so these packets reach
                        // neither the event viewer nor client channels.
                        if (_genericPacket.GetIntValue("ScanMode", 0) == (int)ScanMode.scanModeFirewall)
                        {
                            if (CommonHelper.IsNotificationLevelMatch(_genericPacket.subtype, _genericPacket.Priority) == false)
                            {
                                _genericPacket.AddBooleanValue("UserWasNotNotified", true);
                                _object._databaseQueue.Push(_genericPacket, "");
                            }
                            else
                            {
                                if (avFeature != null)
                                {
                                    // The entitlement key is built from the feature's product and
                                    // feature types. On refusal the reason is logged and the
                                    // detection is dropped. A null avFeature drops it silently.
                                    if (avFeature.IsEntitled($"{avFeature._productType}:{avFeature._featureType}_WifiDetectorFeatureConditionsMet", out string reason))
                                    {
                                        ConstructCamMicDetectObject(eventItem);
                                    }
                                    else
                                    {
                                        Logger.Instance.Error("AVScannerConsumer - CamMic detection is ignored, feature is not entitled:" + reason, false);
                                    }
                                }
                            }
                            return;
                        }
                        // Ordinary detections go to the database and event viewer. The reboot
                        // manager only gets the detection for the RT and DS packet types, but
                        // every reboot-required detection sets the action-needed substatus.
                        _object._databaseQueue.Push(_genericPacket, "");
                        _object._eventViewer.Push(_genericPacket, "");
                        if (_genericPacket.RebootRequired)//CC-1152
                        {
                            if (_genericPacket.IsTypeOf(AVScanner.RTType) || _genericPacket.IsTypeOf(AVScanner.DSType))
                            {
                                try { avFeature?.AVRebootRequiredMgr.Report(new AVMalwareDetectPacket(eventItem._data)); } catch (Exception) { }
                            }
                            avFeature?._wscSubFeature.NotifyScanSubstatus("AVScannerConsumer-OnAccessMalwareDetect", WSCSubStatus.SubStatusActionNeeded);
                        }
                        srvcPacket = true;
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeServiceStatus))
                    {
                        // The status refresh runs on a background task, while the WSC notification
                        // runs inline. On "start", the scanners are re-told whether AM entitlement
                        // is unexpired, and SecureNow properties are cleared. "stop" only clears
                        // them, and any other value only refreshes.
                        Logger.Instance.Trace("AMRT Service status change:" + eventItem._data);
                        new Task(() =>
                        {
                            avFeature?._onSecureStatusChange("AVScannerConsumer:ServiceStatus");
                        }).Start();

                        avFeature?._wscSubFeature.NotifyStatusChange("AVScannerConsumer.Service");

                        if (_genericPacket.GetValue("Service", "") == "start")
                        {
                            var avmFeature = _object._featureWcfService.GetFeature(typeof(AntiVirusAVCFeature)) as AntiVirusAVCFeature;
                            new EntitlmentStatusPacket()?.NotifyAMScanner(!EntitlementMgr.IsExpired(ProductType.SuiteProduct, EntitlementComp.AM));
                            new EntitlmentStatusPacket()?.NotifyProgramAccessScanner(!EntitlementMgr.IsExpired(ProductType.SuiteProduct, EntitlementComp.AM));
                            avFeature?.SecureNowProperties.Clear();
                        }
                        else if (_genericPacket.GetValue("Service", "") == "stop")
                        {
                            avFeature?.SecureNowProperties.Clear();
                        }
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeWSCServiceIsReady))
                    {
                        // Resends the current status because WSC has just reported it is ready.
                        Logger.Instance.Trace("Windows Security Center has notified that its active now, sending up to date status to WSC.");
                        avFeature?._wscSubFeature.NotifyStatusChange("AVScannerConsumer.Service");
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeConcludeScanPacket))
                    {
                        Logger.Instance.Trace("ConcludeScanPacket - " + eventItem._data);
                        bool finalizeScan = false;
                        var concludeScanPacket = AVConcludeScanPacket.GetPacketEx(eventItem._data);
                        // An import-quarantine scan with zero detections is dropped entirely: no
                        // notification, registry, database or client push.
                        if (concludeScanPacket.IsImportQuarantineScan && concludeScanPacket.MalwaresDetected == 0)
                        {
                            Logger.Instance.Warn("[ImportQuarantineScan] - No malwares were reporting in the import scan, ignoring the packet", false);
                            return;
                        }
                        else
                        {
                            // A notification is raised for a successful scan with detections, or
                            // for any learning scan regardless of result, unless notifications are
                            // off. finalizeScan is set only when the builder returns a
                            // notification.
                            if ((_genericPacket.Result == Result.Succeeded && concludeScanPacket.MalwaresDetected > 0) ||
                                concludeScanPacket._ScanMode == ScanMode.scanModeLearningScan)
                            {
                                string notificationsLevel = CommonHelper.GetNotificationsLevel();
                                Logger.Instance.Trace($"AVScanner consumer - [Learnning scan] Learnning scan completed, MalwaresDetected:{concludeScanPacket.MalwaresDetected}, notificationLevel:{notificationsLevel}");

                                if (notificationsLevel != NotificationsLevel.off)
                                {
                                    var reportLineNotificationCenter = NotificationBuilder.ScanCompleted.GetOnDemandScanCompletedWarnNormalNotification(
                                        ProductType.SuiteProduct, FeatureType.AntiVirusFeature, concludeScanPacket);
                                    if (reportLineNotificationCenter != null)
                                    {
                                        NotificationCenter.Instance.Update(reportLineNotificationCenter);
                                        finalizeScan = true;
                                    }
                                }
                            }
                        }
                        // A successful learning scan records that the initial quick scan is done.
                        // On the initial quick-scan V2 channel with zero detections, the whole
                        // block below is skipped, including the database record. srvcPacket is
                        // already true, though, so the packet is still forwarded at the end.
                        bool ignoreNoMalwaresPrompt = false;
                        if (concludeScanPacket._ScanMode == ScanMode.scanModeLearningScan)
                        {
                            Logger.Instance.Trace("ConcludeScanPacket: This is Learning scan Conclude scan response");
                            if (_genericPacket.Result == Result.Succeeded)
                            {
                                RegHelper.SetDwordValue(GlobalVar.AntiVirusRootKey, GlobalVar.InitialQuickScanDoneRegVal, 1);
                                srvcPacket = true;
                                finalizeScan = true;
                                if (_genericPacket.channelid == Protocol.AVScanner.InitialQuickScanV2ChannelID && _genericPacket.GetIntValue("MalwaresDetected", 0) == 0)
                                {
                                    ignoreNoMalwaresPrompt = true;//ignore the 'No malwares..' prompt
                                }
                            }
                        }

                        if (!ignoreNoMalwaresPrompt)
                        {
                            // Successful quick and full scans store the current local time's ticks
                            // as the last scan time and request a status refresh.
                            if (concludeScanPacket._ScanMode == ScanMode.scanModeQuickScan || concludeScanPacket._ScanMode == ScanMode.scanModeFullScan)
                            {
                                if (_genericPacket.Result == Result.Succeeded)
                                {
                                    finalizeScan = true;
                                    RegHelper.SetLongValue(GlobalVar.AntiVirusRootKey, GlobalVar.LastScanTimeRegVal, DateTime.Now.ToLocalTime().Ticks);
                                }
                            }

                            // Every successful on-demand scan except an import-quarantine scan
                            // also stores the last on-demand scan time, as local ticks.
                            if (_genericPacket.Result == Result.Succeeded && concludeScanPacket._ScanMode.IsOnDemandType() && !concludeScanPacket.IsImportQuarantineScan)
                            {
                                finalizeScan = true;
                                RegHelper.SetLongValue(GlobalVar.AntiVirusRootKey, GlobalVar.LastOnDemandScanTimeRegVal, DateTime.Now.ToLocalTime().Ticks);
                            }

                            //SecureNow special treatment
                            if (concludeScanPacket._ScanMode == ScanMode.scanModeOptimization || concludeScanPacket._ScanMode == ScanMode.scanModeFullScan || concludeScanPacket._ScanMode == ScanMode.scanModeQuickScan)
                            {
                                // For direct requests of these three modes, SecureNow properties
                                // are cleared. Indirect requests keep them.
                                if (!isIndirectRequest)
                                {
                                    //if the scan was completed normally and it wasn't SecureNow - refresh the descritpion
                                    avFeature?.SecureNowProperties.Clear();
                                }
                            }

                            // When the channel belongs to a command-line scan request, the output
                            // file path is copied into the packet and the packet is marked as
                            // command-scanner. The database record and the forwarded copy then
                            // both carry them.
                            GenericPacket cmdLinePacket = avFeature?.IsCommandLinePacket(_genericPacket.channelid);
                            if (cmdLinePacket != null)
                            {
                                _genericPacket.AddValue(Protocol.CommandScanner.OutputFilePath, cmdLinePacket.GetValue(Protocol.CommandScanner.OutputFilePath, ""));
                                _genericPacket.AddBooleanValue(Protocol.CommandScanner.IsCommandScanner, true);
                            }
                            if (!disableShellScheduledScanEvents)
                            {
                                _object._eventViewer.Push(_genericPacket, "");
                            }
                            // The conclude packet is recorded in the database even when the
                            // event-viewer push above is disabled.
                            _object._databaseQueue.Push(_genericPacket, "");
                            srvcPacket = true;

                            #region SecureNow special treatment
                            // The SecureNow wait ends only on a completed full scan from a direct
                            // request. The flag is cleared before SecureNowEvent is signalled, so
                            // later packets stop getting DisplayMessage. The 200 ms sleep runs
                            // while the instance lock is still held.
                            if (concludeScanPacket._ScanMode == ScanMode.scanModeFullScan && _genericPacket.Status == Status.Completed)
                            {
                                if (!isIndirectRequest)
                                {
                                    if (_secureNowWaiting)
                                    {
                                        _secureNowWaiting = false;
                                        Thread.Sleep(200);
                                        avFeature?.SecureNowEvent.Set();
                                    }
                                }
                            }
                            #endregion

                            if (!isIndirectRequest && AutoTestsMgr.Enabled)
                            {
                                AutoTestsMgr.RecrodConcludeScanResult(concludeScanPacket._ScanMode, eventItem._data);
                            }

                            // Shutdown runs only after a successful scan whose channel has a
                            // shutdown-on-complete action. The resource message is formatted with
                            // the scan-mode text and 120. It is added to the packet as
                            // AutoShutdownMsg, and the messenger is started as the logged-on user
                            // with a dialog, countdown, 120-second run limit and cancel button.
                            if (_genericPacket.Result == Result.Succeeded && ScanActionMgr.IsShutdownWhenComplete(toChannelID))
                            {
                                Logger.Instance.Warn($"AVScannerConsumer ScanAction - will shutdown in {_shutdownIntervalSec} seconds..", false);
                                var shutdownMessage = ResourceMgr.Instance.GetStringValue("JID_ScanShutdownMsg", "");
                                var scanModeAsText = concludeScanPacket.ScanMode.ScanModeAsText();
                                int pid = 0;
                                string shutdownCounterMessage = string.Format(shutdownMessage, scanModeAsText, _shutdownIntervalSec.ToString());
                                _genericPacket.AddValue("AutoShutdownMsg", shutdownCounterMessage);
                                string args = $"{SetupArgs.showMessageDialog} {GlobalVar._slash}{shutdownCounterMessage}{GlobalVar._slash} {SetupArgs.showShutownCounter} {SetupArgs.limitRunTimeSeconds} {_shutdownIntervalSec} {SetupArgs.supportCancelButton}";
                                string messenger = Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName);
                                ProcessHelper.ExecuteAsLoggedUserEx(messenger, args, 0, out pid, true, 0, -1);
                            }

                            // Removes the channel's scan-action entry when no shutdown-on-complete
                            // action is set for it. The false argument keeps this lookup itself
                            // from removing the pair, as noted in the forwarding block.
                            if (!ScanActionMgr.IsShutdownWhenComplete(toChannelID, false))
                            {
                                ScanActionMgr.Remove(toChannelID);
                            }

                            // Logs how many detections still need manual cleanup, with the scan
                            // mode, channel and invoking process id.
                            if (_genericPacket.GetIntValue("ManualCleanupRequiredCount", 0) > 0)
                            {
                                Logger.Instance.Warn($"ConcludeScanPacket - Scan:{concludeScanPacket.ScanMode.ScanModeAsText()}, ChannelID:{_genericPacket.channelid}, invokerPID:{_genericPacket.InvokerPID} - {_genericPacket.GetIntValue("ManualCleanupRequiredCount", 0)} malwares(s) are pending manual cleanup.", false);
                                if (CommonHelper.IsNotificationLevelMatch(_genericPacket.subtype, _genericPacket.Priority))
                                {
                                    bool watsonQualify = false;
                                    try { watsonQualify = System.Diagnostics.Process.GetProcesses().Any(x => x.Id == _genericPacket.InvokerPID); } catch { }
                                }
                            }

                            // Example: a successful quick scan with no detections sets
                            // finalizeScan through the last-scan-time step, so the status is
                            // refreshed with force.
                            if (finalizeScan)
                            {
                                Logger.Instance.Trace("ConcludeScanPacket: Will refresh security status now, Scan mode:" + concludeScanPacket.ScanMode + "...");
                                avFeature?._onSecureStatusChange("AVScannerConsumer:ConcludeScanPacket", force: true);
                            }
                        }
                    }
                    else if (_genericPacket.IsSubTypeOf(AVScanner.SubTypeScannerResponse))
                    {
                        string errMsg = _genericPacket.ErrorMessage;
                        string result = _genericPacket.Result;
                        // For a removable-drive scan, the description is the resource text, a
                        // space, and the scanned drive label. It is added to the packet before it
                        // is forwarded.
                        if (_genericPacket.GetBooleanValue(AVScanner.USBPlugScan, false))
                        {
                            Logger.Instance.Trace("Scanner Response Packet: Removable drive scan response, drive:" + _genericPacket.GetValue(AVScanner.ScannedFolderLable, ""));
                            _genericPacket.AddValue(AVScanner.RemovableDriveScanDescription, ResourceMgr.Instance.GetStringValue("JID_RemovableDriveScanDesc", "") + " " + _genericPacket.GetValue(AVScanner.ScannedFolderLable, ""));
                        }

                        int scanMode = _genericPacket.GetIntValue("ScanMode", 0);

                        // Successful responses from direct requests refresh the security status.
                        // Failures and indirect requests skip the refresh but are still forwarded.
                        if (result == Result.Succeeded)
                        {
                            Logger.Instance.Write($"Scanner Response Packet : ChannelID = {_genericPacket.channelid} , result = {result} , ErrMsg = {errMsg}", LogLevel.Verbose, result == Result.Succeeded ? LogTag.Success : LogTag.Error);

                            if (!isIndirectRequest)
                            {
                                bool refreshIfNotification = false;
                                ScanStatus scanStatus = (ScanStatus)_genericPacket.GetIntValue("ScanStatus", 0);
                                if (scanStatus == ScanStatus.scanStatusPaused)
                                {
                                    var descPaused = ResourceMgr.Instance.GetStringValue("JID_ScanIsPaused", "");
                                }
                                else if (scanStatus == ScanStatus.scanStatusSnoozed)
                                {
                                    var descSuspended = ResourceMgr.Instance.GetStringValue("JID_ScanIsSuspended", "");
                                }
                                // The learning-scan-started notification is raised only when the
                                // console is not set to run the optimization scan, and only while
                                // the scan status is Running.
                                if (LocalConfig.ConsoleToRunOptimizationScan == false && scanMode == (int)ScanMode.scanModeLearningScan &&
                                    _genericPacket.Result == Result.Succeeded && scanStatus == ScanStatus.scanStatusRunning)
                                {
                                    string notificationsLevel = CommonHelper.GetNotificationsLevel();
                                    Logger.Instance.Trace($"AVScanner consumer - [Learnning scan] Learnning scan started, notificationLevel:{notificationsLevel}");
                                    if (notificationsLevel != NotificationsLevel.off)
                                    {
                                        var reportLineNotificationCenter = NotificationBuilder.ScanCompleted.GetOnDemandScanStarted(
                                                ProductType.SuiteProduct, FeatureType.AntiVirusFeature, ScanMode.scanModeLearningScan);
                                        if (reportLineNotificationCenter != null)
                                        {
                                            refreshIfNotification = NotificationCenter.Instance.Update(reportLineNotificationCenter);
                                        }
                                    }
                                }

                                // The forced refresh happens only when the notification center
                                // accepted the started notification. avFeature is used without ?.
                                // here, so a missing feature ends in the outer catch.
                                avFeature._onSecureStatusChange("AVScannerConsumer::" + avFeature.SecureNowProperties.Msg, force: refreshIfNotification);
                            }
                        }
                        // While the flag stays true, none of this logging, command-line tagging or
                        // event-viewer push runs, but the response is still forwarded through
                        // srvcPacket.
                        if (!disableShellScheduledScanEvents)
                        {
                            Deubg_LogShellScanEvents(_genericPacket, scanMode);
                            if (scanMode == (int)ScanMode.scanModeCommandLine)
                            {
                                GenericPacket cmdLinePacket = avFeature?.IsCommandLinePacket(_genericPacket.channelid);
                                if (cmdLinePacket != null)
                                {
                                    _genericPacket.AddValue(Protocol.CommandScanner.OutputFilePath, cmdLinePacket.GetValue(Protocol.CommandScanner.OutputFilePath, ""));
                                    _genericPacket.AddBooleanValue(Protocol.CommandScanner.IsCommandScanner, true);
                                }
                            }
                            _object._eventViewer.Push(_genericPacket, "");
                        }
                        srvcPacket = true;
                    }
                    else if (_genericPacket.IsTypeOf(AVScanner.ODType) && _genericPacket.IsSubTypeOf(AVScanner.SubTypeScanedItemPacket))
                    {
                        // Progress is written into SecureNowProperties unless scan progress is
                        // disabled or the scan is command-line. srvcPacket sends the item to its
                        // own channel, but the block at the end keeps it off the SecureNow mirror.
                        srvcPacket = true;
                        int scanMode = _genericPacket.GetIntValue("ScanMode", 0);
                        if (LocalConfig.DisableAVScanProgress == false && scanMode != (int)ScanMode.scanModeCommandLine)
                        {
                            avFeature.SecureNowProperties.Progress = _genericPacket.GetIntValue("Progress", 0);
                        }
                    }
                    else
                    {
                        // Anything not matched above is logged and neither stored nor forwarded.
                        Logger.Instance.Error($"Unhandled Packet : Type = {_genericPacket.type}, SubType = {_genericPacket.subtype}, ChannelID = {_genericPacket.channelid}", false);
                    }

                    if (srvcPacket)
                    {
                        // Every forwarded packet is tagged as an AV packet, with a go-to-AV
                        // remediation command and its title.
                        _genericPacket.FeatureType = FeatureType.AntiVirusFeature;
                        _genericPacket.RemediationCommand = RemediationCommand.GoToAV;
                        _genericPacket.RemediationTitle = RemediationUtils.GetRemediationTitle(RemediationCommand.GoToAV, FeatureType.AntiVirusFeature);
                        _genericPacket.IsShutdownWhenComplete = ScanActionMgr.IsShutdownWhenComplete(toChannelID, false);//set with false because we dont want to remove the otherChannelID keypair

                        // Pushed to the packet's own channel when that channel is subscribed. Only
                        // indirect requests on the AVScanner SecureNow channel are held back.
                        // Example: a direct packet on that channel is still pushed.
                        if (_object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, _genericPacket.channelid))
                        {
                            if (!isIndirectRequest || _genericPacket.channelid != Protocol.AVScanner.SecureNowChannelID)
                            {
                                _object._clientCallbacksWcfService.Push(_genericPacket.ToJson(), _genericPacket.Priority);
                            }
                        }

                        // Direct packets from other channels are mirrored to the control-center
                        // SecureNow channel when it is subscribed. Rewriting channelid is the last
                        // use of the buffer in this event, and the next event resets it.
                        if (!isIndirectRequest && _genericPacket.channelid != Protocol.ControlCenter.SecureNowChannelID)
                        {
                            if (_object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, Protocol.ControlCenter.SecureNowChannelID))
                            {
                                //we do not want to forward Scanitem packets because it overloads the network, only the 'Scaning' packets will do.
                                if (!_genericPacket.IsEventOf(AVScanner.ODType, AVScanner.SubTypeScanedItemPacket))
                                {
                                    _genericPacket.channelid = Protocol.ControlCenter.SecureNowChannelID;
                                    _object._clientCallbacksWcfService.Push(_genericPacket.ToJson(), _genericPacket.Priority);
                                }
                                else
                                {
                                    Logger.Instance.Warn("AVScannerConsumer: Packet ignored: type:" + _genericPacket.type + ", subType:" + _genericPacket.subtype, false);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Swallows every failure after logging it with the raw data. Whatever the failed
                // branch had not yet done, including the client push at the end, is skipped.
                Logger.Instance.Error($"AVScannerConsumer Error - {exc.Message}, data:{eventItem._data??"Empty"}", false);
            }
            finally
            {
                sw.Stop();
                // Only calls lasting at least 5 seconds are reported.
                if (sw.ElapsedMilliseconds >= 5000)
                {
                    Logger.Instance.Warn($"AVScannerConsumer {SubType}:'{SubType}' - Execution time: {sw.ElapsedMilliseconds} ms", false);
                }
            }
        }

        /// <summary>
        /// Builds a camera or microphone in-product message from the current buffer and queues it.
        /// A background task then waits up to the aggregation interval for other detections of the
        /// same app, and pushes one message per app. It must be called under the instance lock,
        /// because it reads _genericPacket before its task starts.
        /// </summary>
        private void ConstructCamMicDetectObject(EventItem eventItem)
        {
            InProductMessageV2 ipm;
            try
            {
                // If AppItem deserializes to null, reading app.Path throws into the catch below.
                // The detection is then only logged, and neither queued nor stored.
                var appItem = _genericPacket.GetValue("AppItem", "");
                var app = NewtonsoftHelper.DeserializeObject<AppItem>(appItem, true, false);
                var detectionID = AVMalwareDetectPacket.GetPacketEx(eventItem._data).DetectionID;
                Logger.Instance.Trace("AVScannerConsumer ConstructCamMicDetectObject - Recieved Cam/Mic detection IPM for App:" + appItem + ", detectionID:" + detectionID);
                //GC-392 - Only one cam/mic notification per app at the same time
                if (MessagesMgr.FindIPMByGroupIDV2(app.Path) != null)
                {
                    // An app that already has a message on screen is skipped, and this detection
                    // is not written to the database.
                    Logger.Instance.Warn("AVScannerConsumer ConstructCamMicDetectObject - App Path:" + app.Path + " is already being shown by other IPM, ignoring it", false);
                    return;
                }
                Logger.Instance.Trace("AVScannerConsumer ConstructCamMicDetectObject - Handling Cam/Mic detection IPM for App:" + NewtonsoftHelper.SerializesObject(app));

                #region Construct IPM
                // ID is the event's channel id and GroupID the app path. The aggregation below
                // groups queued entries by GroupID.
                ipm = new InProductMessageV2();
                ipm.ID = _genericPacket.channelid;
                ipm.GroupID = app.Path;
                ipm.DetectionID = detectionID;
                // Only a capability equal to Camera is shown as a camera detection. Every other
                // value gets the microphone title, type and category.
                if (app.Capabilities == AppCapability.Camera)
                {
                    ipm.DialogTitle = ResourceMgr.Instance.GetStringValue("JID_CAM_DETECT_EVENT", "");
                    ipm.EventType = EventType.CameraDetection;
                    ipm.Category = "CameraDetection";
                }
                else
                {
                    ipm.DialogTitle = ResourceMgr.Instance.GetStringValue("JID_MIC_DETECT_EVENT", "");
                    ipm.EventType = EventType.MicrophoneDetection;
                    ipm.Category = "MicrophoneDetection";
                }

                ipm.FeatureType = FeatureType.AntiVirusFeature;
                ipm.ProductType = ProductType.SuiteProduct;
                ipm.Severity = ReportSeverity.High;
                // Highlights the display name and the file name from the path. A path that
                // Path.GetFileName rejects is skipped without failing the message.
                if (!string.IsNullOrEmpty(app.DisplayName))
                {
                    ipm.HighLightedText.Add(app.DisplayName);
                }
                try
                {
                    if (!string.IsNullOrEmpty(app.Path))
                    {
                        ipm.HighLightedText.Add(Path.GetFileName(app.Path));
                    }
                }
                catch { }
                ipm.ShowTime = true;
                ipm.ShowCloseButton = true;
                // Private data built from the raw event. It offers one preselected Exclude action,
                // a link text and an OS privacy-settings action, and an OK button label.
                var msg = new CamMicIPM(eventItem._data);
                // The display name is the token substituted into the tokened resource strings for
                // the message and the exclude option.
                List<string> highlightedText = new List<string>() { app.DisplayName };
                if (app.Capabilities == AppCapability.Camera)
                {
                    ipm.Message = ResourceMgr.Instance.GetTokendStringValue("JID_CAM_USED_BY", highlightedText, "");
                    msg.UIItems = new List<UIItem>() { new UIItem() { ID = ActionID.Exclude, Selected = true, Text = ResourceMgr.Instance.GetTokendStringValue("JID_CAM_DONT_ALERT_ME2", highlightedText, ""), Data = "-2" } };
                    msg.VisitMessageAction = "ms-settings:privacy-webcam";
                    msg.VisitMessageText = ResourceMgr.Instance.GetStringValue("JID_VISIT_CAM_MSFT_PRIVACY_POLICY", "");
                }
                else
                {
                    ipm.Message = ResourceMgr.Instance.GetTokendStringValue("JID_MIC_USED_BY", highlightedText, "");
                    msg.UIItems = new List<UIItem>() { new UIItem() { ID = ActionID.Exclude, Selected = true, Text = ResourceMgr.Instance.GetTokendStringValue("JID_MIC_DONT_ALERT_ME2", highlightedText, ""), Data = "-2" } };
                    msg.VisitMessageAction = "ms-settings:privacy-microphone";
                    msg.VisitMessageText = ResourceMgr.Instance.GetStringValue("JID_VISIT_MIC_MSFT_PRIVACY_POLICY", "");
                }

                msg.VisitMessageHighLightedText = ResourceMgr.Instance.GetStringValue("JID_MSFT_PRIVACY_POLICY", "");
                msg.LeftButtonName = ResourceMgr.Instance.GetStringValue("JID_OK", "");

                // Serialized here, so changes to msg after this line would not reach the message.
                ipm.PrivateData = msg.ToJson();

                GenericPacket packet = new GenericPacket(Protocol.ControlCenter.Type, _genericPacket.subtype, _genericPacket.channelid) { Priority = Priority.High, UseIPM = true };
                packet.AddValue("IPM", NewtonsoftHelper.SerializesObject(ipm));
                #endregion

                // The entry is added before the aggregation task starts, so the task's first check
                // always finds at least this entry unless another task has already taken the
                // group.
                lock (_camMicLocker)
                {
                    _camMicAggregatedIPMs.Add(new CamMicItem() { IPM = ipm, Packet = packet });
                    if (_camMicAggregationIntervalSeconds == -1)
                    {
                        try
                        {
                            _camMicAggregationIntervalSeconds = Convert.ToDouble(ConfigurationManager.AppSettings["CamMicAggregationIntervalSeconds"]);
                        }
                        catch { _camMicAggregationIntervalSeconds = 4D; }
                    }
                }

                // One task per detection. It polls every 250 ms until the interval passes. If its
                // group has vanished, another task has already pushed it. If the group has more
                // than one entry, one message is pushed, preferring camera over microphone, and
                // the whole group is removed. Example: camera then microphone for the same app 1 s
                // apart within 4 s gives one camera message, with only the merging task's event
                // stored.
                new Task(() =>
                {
                    DateTime start = DateTime.Now;
                    //We may receive few cam/mic detection notifications in a few milliseconds, 
                    //check if theres another item with the same GroupID, if so add it to the aggregated list. 
                    //check for _camMicAggregationIntervalSeconds and if so send it to the messageMgr as it is
                    while ((DateTime.Now - start).TotalMilliseconds <= _camMicAggregationIntervalSeconds * 1000)
                    {
                        lock (_camMicLocker)
                        {
                            var aggregatedItems = _camMicAggregatedIPMs.FindAll(x => x.IPM.GroupID == ipm.GroupID).ToList();
                            if (aggregatedItems != null && aggregatedItems.Count() == 0)
                            {
                                // Returning here is how duplicate tasks for a merged group end
                                // without pushing again.
                                return;//ignore this item because some other thread already processed it.
                            }
                            if (aggregatedItems != null && aggregatedItems.Count() > 1)
                            {
                                var camMicItems = aggregatedItems.FindAll(x => x.IPM.EventType == EventType.CameraDetection || x.IPM.EventType == EventType.MicrophoneDetection);
                                if (camMicItems != null && camMicItems.Count() > 0)
                                {
                                    Logger.Instance.Warn($"AVScannerConsumer ConstructCamMicDetectObject - Aggregated {camMicItems.Count()} camera/microphone detections events for App Path:{ipm.GroupID}", false);
                                    if (camMicItems.Where(x => x.IPM.EventType == EventType.CameraDetection).Count() > 0)
                                    {
                                        MessagesMgr.PushV2(camMicItems.FirstOrDefault(x => x.IPM.EventType == EventType.CameraDetection).IPM);
                                    }
                                    else
                                    {
                                        MessagesMgr.PushV2(camMicItems.FirstOrDefault(x => x.IPM.EventType == EventType.MicrophoneDetection).IPM);
                                    }
                                    _object._databaseQueue.Push(GenericPacket.GetPacketEx(eventItem._data, false), "");
                                    _camMicAggregatedIPMs.RemoveAll(x => x.IPM.GroupID == ipm.GroupID);
                                    Logger.Instance.Warn($"AVScannerConsumer ConstructCamMicDetectObject - After Aggregation, there are {_camMicAggregatedIPMs.Count} IPMs in queue.", false);
                                    return;
                                }
                                // A group of several entries with no camera or microphone entry
                                // stops waiting early and falls through to the final push below.
                                break;
                            }
                        }
                        // Sleeps outside the lock so other detections can be queued and other
                        // tasks can check meanwhile.
                        Thread.Sleep(250);
                    }
                    // After the window, a group still queued is pushed with this task's own
                    // message. The event is stored in the database and the group is removed, so
                    // the other tasks of the group find nothing and return.
                    lock (_camMicLocker)
                    {
                        var aggregatedItems = _camMicAggregatedIPMs.FindAll(x => x.IPM.GroupID == ipm.GroupID).ToList();
                        if (aggregatedItems == null || aggregatedItems.Count() == 0)
                        {
                            Logger.Instance.Warn("AVScannerConsumer ConstructCamMicDetectObject - IPM for App Path:" + ipm.GroupID + " was already processed by other thread, ignoring it", false);
                            return;
                        }
                        Logger.Instance.Trace("AVScannerConsumer ConstructCamMicDetectObject - Pushing to messages camera detection for App Path:" + ipm.GroupID);
                        MessagesMgr.PushV2(ipm);
                        _object._databaseQueue.Push(GenericPacket.GetPacketEx(eventItem._data, false), "");
                        _camMicAggregatedIPMs.RemoveAll(x => x.IPM.GroupID == ipm.GroupID);
                        Logger.Instance.Warn($"AVScannerConsumer ConstructCamMicDetectObject - There are now {_camMicAggregatedIPMs.Count} IPMs in queue.", false);
                    }
                }).Start();
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("AVScannerConsumer ConstructCamMicDetectObject Error : " + exc.Message, false);
            }
        }

        /// <summary>
        /// Writes trace lines describing which buttons apply, for running or pending command-line
        /// and quick scans. Other modes and statuses log nothing. It is called only when
        /// disableShellScheduledScanEvents is false.
        /// </summary>
        private void Deubg_LogShellScanEvents(GenericPacket Packet, int scanMode)
        {
            if (Packet.Status == Status.Running)
            {
                if (scanMode == (int)ScanMode.scanModeCommandLine)
                {
                    Logger.Instance.Trace("Scanning now...Buttons : 'PAUSE | CANCEL'");
                }
                else if (scanMode == (int)ScanMode.scanModeQuickScan)
                {
                    Logger.Instance.Trace("Scheduled scan is running now...Buttons : 'PAUSE | CENCEL'");
                }
            }
            else if (Packet.Status == Status.Pending)
            {
                if (scanMode == (int)ScanMode.scanModeCommandLine)
                {
                    Logger.Instance.Trace("Scan is paused. Buttons : 'RESUME' | 'CANCEL'");
                }
                else if (scanMode == (int)ScanMode.scanModeQuickScan)
                {
                    Logger.Instance.Trace("Scheduled scan is paused : Buttons : 'RESUME' | 'CANCEL'");
                }
            }
        }
    }
}
