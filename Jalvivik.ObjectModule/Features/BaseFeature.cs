/*
 * Shared base for product features: subclasses supply the abstract lifecycle, scan, update and
 * report members, and this class holds the common machinery that calls back into them.
 * ExecuteActions takes a list of user-requested threat actions and runs one quarantine, delete,
 * exclusion, rescan, remediation or reboot operation on the stored detection packets. It returns
 * response lines and records each handled item in that detection's history. Exclusion and WSA
 * settings requests go to the scanner over a queue, and their replies are matched through the
 * static _asyncManager by a fresh GUID channel ID. The status helpers compare registry timestamps
 * with day intervals and cache the last secure and entitlement state under lock(this), and a
 * background thread implements snooze. The install helpers download and run an installer, with at
 * most one install per product/feature key tracked in DownloadsManager.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using Jalvivik.Common;
using Jalvivik.DAL;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.AppsMgr;
using Jalvivik.ObjectModule.Entitlement;
using System.ServiceProcess;
using static Jalvivik.Gateway.CheckProductUpdate;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Packets.AVPackets;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.IO;
using Jalvivik.ObjectModule.WSA;
using Jalvivik.ObjectModule.Packets.AVPackets.Reports;
using static Jalvivik.Common.GlobalVar;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using Jalvivik.ObjectModule.NotificationCenter;

namespace Jalvivik.ObjectModule.Features
{
    public abstract class BaseFeature : IBaseFeature, IBaseProduct
    {
        /// <summary>
        /// Read once when the instance is built; a missing registry value gives 0 cast to
        /// BackupSDKType. SDKServiceName and InstallBackupFeature's WaitIfRunning both branch on
        /// it, so a registry change is seen only by instances created afterwards.
        /// </summary>
        protected BackupSDKType _backupSDKType = (BackupSDKType)RegHelper.GetDwordValue(GlobalVar.BackupRootKey,
                                                    GlobalVar.SDKTypeRegKey,
                                                    0u);
        /// <summary>
        /// While left at Unknown, _isEntitled grants entitlement without asking EntitlementMgr and
        /// returns an empty reason.
        /// </summary>
        public EntitlementComp _entitlementComp = EntitlementComp.Unknown;
        protected bool _stopped;
        public bool _disabled;
        protected bool _pendingReboot;

        /// <summary>
        /// Combined with _featureType to form downloaderKey. Also selects which update check
        /// _updateNow calls and which notifications _getStatsCommon builds.
        /// </summary>
        public ProductType _productType;
        /// <summary>
        /// ExecuteActions accepts only the antivirus-family values and throws NotSupportedException
        /// for any other.
        /// </summary>
        public FeatureType _featureType;

        protected const int _serviceTimeoutSeconds = 20;

        /// <summary>
        /// Days allowed since the last scan before _isScanSecured reports not secured;
        /// GlobalVar.SecureIntervalFactorDays is added on top of this value.
        /// </summary>
        protected double _scanFixIntervalDays = 7;
        /// <summary>
        /// Days allowed since the last update, or since install when none is recorded, before
        /// _isLastUpdateSecured reports not secured; no extra factor is added here.
        /// </summary>
        protected double _updateFixIntervalDays = 7;
        protected double _recommendedscheduledScanIntervalDays = 7;
        protected bool _outdatedScanSupportForTuneupVulnerabilityScanOnly = true; // from some generation only scheduled scans support tuneup & vuln
        protected bool _supportStartServiceRemediation = true;
        public List<string> _hostingServices = new List<string>();
        /// <summary>
        /// Passed unchanged into the StartService error notification that _getStatsCommon builds.
        /// </summary>
        public string _hostingServicesSerialized = "";
        /// <summary>
        /// Starts as a FeatureStatus built with true. _onSecureStatusChange compares each new
        /// IsSecured result against it and stores a copy when they differ.
        /// </summary>
        FeatureStatus _LastSecureStat = new FeatureStatus(true);

        /// <summary>
        /// Last entitlement record seen by _isEntitlementStatusChanged. It is replaced by a clone
        /// on every successful read, whether or not anything changed.
        /// </summary>
        EntitlementFeature _LastEntitlementStat = new EntitlementFeature();


        /// <summary>
        /// While its Running flag is set, _isScanSecured reports secured for scan and antivirus
        /// feature types. GetSecureNowProperties hands out clones, not this instance.
        /// </summary>
        public SecureNowProperties SecureNowProperties = new SecureNowProperties(FeatureType.UnknownFeature);
        protected AutoResetEvent _secureNowEvent = null;

        /// <summary>
        /// Background thread that holds the Snooze protection status. It is created by StartSnooze,
        /// and StartSnooze and StopSnooze handle it under _snoozeLocker together with
        /// _snoozeTimemilliSeconds.
        /// </summary>
        protected Thread _snoozeThread = null;
        /// <summary>
        /// Signalled by StartSnooze and StopSnooze to end the current snooze wait early. Being
        /// auto-reset, one Set releases one wait.
        /// </summary>
        AutoResetEvent _snoozeEvent = new AutoResetEvent(false);
        private readonly object _snoozeLocker = new object();
        private int _snoozeTimemilliSeconds;
        protected object wsaGetSetSettingsLocker = new object();
        protected TimeSpan wsaSettingsTimeSpan = new TimeSpan(0, 0, 15);
        /// <summary>
        /// Static, so every feature instance shares one table of pending replies keyed by channel
        /// ID. The callers here use new GUIDs as channel IDs so their entries do not clash.
        /// </summary>
        public static AsyncDataManager _asyncManager = new AsyncDataManager();

        /// <summary>
        /// Members each concrete feature must supply, and the shared code below calls several of
        /// them. ExecuteActions uses DeleteInSecuredItems, RestoreInSecuredItems and ScanNow, and
        /// _onSecureStatusChange uses IsSecured. _getStatsCommon uses GetWarnings, and the snooze
        /// thread uses GetProtectionStatus and SetProtectionStatus.
        /// </summary>
        public abstract bool OnStart(object privateData = null);
        public abstract bool OnStop(List<Thread> threads, List<Task> tasks);
        public abstract bool OnEarlyResume();
        public abstract bool OnResume();
        public abstract bool OnSuspend();
        public abstract void OnSchedulerNotify(RunTaskArgs args);
        public abstract bool OnEntitlementStatusChange();
        public abstract bool OnSettingsChange();
        public abstract bool IsInstalled();
        public abstract bool IsEntitled(string data, out string reason);
        public abstract string GetDescription();
        public abstract bool Install(string channelid, out string errorMsg);
        public abstract bool UnInstall();
        public abstract bool Configure(string data);
        public abstract string GetProperties(bool refresh);
        public abstract bool ExecuteRemediationCommand(string channelid, RemediationCommand command);
        public abstract string GetProtectionStatus();
        public abstract string GetSecuredProtectionStatus();
        public abstract bool Snooze(int millsecondsTimeout);
        public abstract bool SetProtectionStatus(string status);
        public abstract bool IsUpToDate();
        public abstract FeatureStatus IsSecured();
        public abstract List<string> IsAlerted();
        public abstract List<ReportLineNotificationCenter> GetWarnings();
        public abstract List<ReportLineNotificationCenter> GetTips();
        public abstract bool SecureNow();
        public abstract DateTime GetLastSecureTime();
        public abstract DateTime GetLastUpdateTime();
        public abstract List<string> GetPolicies(List<string> requestedPolicies);
        public abstract bool SetPolicies(List<string> policies);
        public abstract bool ScanNow(string channelid, string data);
        public abstract ReportLineEx ScanNowSync(string channelid, string data);
        public abstract bool SetScanActions(string channelid, string data);
        public abstract bool CancelScanNow(string channelid);
        public abstract bool SuspendScanNow(string channelid);
        public abstract bool ResumeScanNow(string channelid);
        public abstract bool UpdateNow(string channelid, bool manualUpdate);
        public abstract bool CancelUpdateNow(string channelid);
        public abstract List<string> GetHistoryRecords(string data);
        public abstract List<string> GetScanReport(string channelid);
        public abstract List<string> GetScanDetectionReport(string detectionID, string caller);
        public abstract List<string> GetQuickReport(string data);
        public abstract List<string> GetFullReport(string data);
        public abstract FeatureStatistics GetStatistics(string type, string data);
        public abstract object GetTelemetryStatistics(string type, string data);
        public abstract List<string> GetInSecuredItems(string data);
        public abstract bool DeleteInSecuredItems(List<string> ids, string data);
        public abstract bool RestoreInSecuredItems(List<string> ids, string data);
        public abstract void OnSessionChange(SessionChangeDescription changeDescription);


        #region ExecuteActions

        /// <summary>
        /// Loads the stored detection packets for the requested actions and splits them into
        /// packets the user selected and packets not selected. Actions of type HistoryReports are
        /// left out of the lookup. Each detection ID appears at most once in either output, keeping
        /// the first stored packet. On an exception the error is logged and the outputs keep
        /// whatever was assigned before the failure.
        /// </summary>
        private void _getMatchedDetectionPackets(
            List<RequestActionItem> actions,
            bool verifyItemExists,
            out List<AVMalwareDetectPacket> selectedPackets,
            out List<AVMalwareDetectPacket> notSelectedPackets)

        {
            bool fast = true;
            // Both outputs are created before any lookup, so callers can read their counts even
            // when the lookup throws.
            selectedPackets = new List<AVMalwareDetectPacket>();
            notSelectedPackets = new List<AVMalwareDetectPacket>();
            var dbPackets = new List<AVMalwareDetectPacket>();

            try
            {
                if (fast)
                {
                    // One database round trip fetches all requested detection IDs at once; a
                    // requested ID with no stored packet simply produces nothing in either list.
                    dbPackets = AntiVirusDAL.GetDetectionPacketsByDetectionIDs<AVMalwareDetectPacket>(actions.Where(x => x.Action != RequestedAction.HistoryReports)
                        .Select(x => x.DetectionID).ToList());
                    // The Selected flag on each request decides which output a matching packet
                    // joins. A detection ID that is requested both selected and not selected ends
                    // up in both lists.
                    var selectedPacketsActions = actions.Where(x => x.Selected).ToList();
                    var SelectedPacketsNoActions = actions.Where(x => !x.Selected)?.ToList();

                    // Find corresponding packets in dbPackets
                    selectedPackets = dbPackets.Where(x => selectedPacketsActions.Any(y => y.DetectionID == x.DetectionID)).ToList();
                    notSelectedPackets = dbPackets.Where(x => SelectedPacketsNoActions.Any(y => y.DetectionID == x.DetectionID)).ToList();

                    // handle pending issuses (Two entries with the same DetectionID)
                    selectedPackets = selectedPackets.GroupBy(p => p.DetectionID)
                   .Select(g => g.First())
                   .ToList();

                    // Deduplicates by DetectionID, as is done for the selected list. If the store
                    // returns two packets for one ID, only the first in query order survives, so
                    // each detection is acted on and recorded once.
                    notSelectedPackets = notSelectedPackets.GroupBy(p => p.DetectionID)
                   .Select(g => g.First())
                   .ToList();
                }
                else
                {
                    foreach (var action in actions)
                    {
                        if (action.Action == RequestedAction.HistoryReports)
                            continue;

                        var packet = AntiVirusDAL.GetDetectionPacketByDetectionID(action.ScanID, action.DetectionID, "");
                        if (packet == null)
                        {
                            Logger.Instance.Error("_getMatchedDetectionPackets - Packet not found, DetectionID:" + action.DetectionID);
                            continue;
                        }

                        dbPackets.Add(packet);
                        if (action.Selected)
                            selectedPackets.Add(packet);
                        else
                            notSelectedPackets.Add(packet);
                    }
                }

                // Applied when the action type requires it
                // (RequestActionItem.ShouldCheckIfItemExists). Packets whose item is flagged as no
                // longer valid are dropped from both lists, so later 'no more items' checks count
                // only items still present.
                if (verifyItemExists)
                {
                    selectedPackets.RemoveAll(x => x.ItemStillValid == false);
                    notSelectedPackets.RemoveAll(x => x.ItemStillValid == false);
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_getMatchedDetectionPackets - Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Appends one history entry per packet and sends the updated packet to the database store.
        /// Text that begins with JID_ is looked up as a resource key; any other text is stored
        /// verbatim. All packets of one call share dtNow. After every 100th packet the loop pauses
        /// 250 ms, so 250 packets cause two pauses, after the 100th and after the 200th.
        /// </summary>
        private void _addUserHistoryDBRecords(List<AVMalwareDetectPacket> packets, DateTime dtNow, string resourceID, RequestedAction action)
        {
            int offset = 0;
            foreach (var packet in packets)
            {
                //Write to AVModuleDB
                var userActionsHistory = packet.UserActionsHistory;
                userActionsHistory.Add(new ActionHistoryItem() { Time = dtNow, Text = resourceID.StartsWith("JID_") ? ResourceMgr.Instance.GetValue(resourceID) : resourceID, ActionTaken = action });
                // The list is assigned back through the property before the packet is serialised
                // below. The new history entry reaches the database only through that ToJson call,
                // together with any other flags the caller changed on the packet.
                packet.UserActionsHistory = userActionsHistory;

                // The update request is marked as user-applied and stored under this feature's
                // type, with 'ExecuteActions' as the caller name and 250 as the last argument of
                // DatabaseStore.
                var newPacket = new GenericPacket(Protocol.Database.Type, Protocol.Database.SubTypeUpdateDetectionPacket, packet.channelid);
                newPacket.AddValue(Protocol.Database.DetectionPacketKey, packet.ToJson());
                newPacket.AddBooleanValue(Protocol.Database.UserAppliedActionKey, true);
                NetHelper.DatabaseStore(_featureType, "ExecuteActions", newPacket.ToJson(), 250);

                if (++offset % 100 == 0)
                    Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Runs the user's requested action on the matching detections and returns the lines to
        /// show. Only the first action's Action value picks the operation; every action contributes
        /// its detection ID and Selected flag. A null or empty list returns one high-severity
        /// internal-error line. An exception inside the operation is logged and ends it, and the
        /// lines gathered so far are returned; a reboot flagged earlier still runs after the catch.
        /// </summary>
        public List<ResponseActionItem> ExecuteActions(List<RequestActionItem> actions)
        {
            // Detection packets exist only for these antivirus-family features, so any other
            // feature type throws before any work is done.
            if (_featureType != FeatureType.AntiVirusFeature &&
                _featureType != FeatureType.AVCFeature &&
                _featureType != FeatureType.AntiSpywareMalware)
                throw new NotSupportedException();

            var response = new List<ResponseActionItem>();

            if (actions == null || actions.Count == 0)
            {
                Logger.Instance.Error("AntivirusFeature ExecuteActions - actions is null or empty");
                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_InternalError"), Severity = ReportSeverity.High } });
                return response;
            }

            bool rebootRequired = false;
            // Captured once in UTC so that every history entry written by this call carries the
            // same time.
            DateTime dtNow = DateTime.Now.ToUniversalTime();

            List<AVMalwareDetectPacket> packets, notMatchedPackets;
            // Whether stale items are filtered out is decided from the first action alone, as is
            // the dispatch below.
            _getMatchedDetectionPackets(actions, RequestActionItem.ShouldCheckIfItemExists(actions.ElementAt(0).Action), out packets, out notMatchedPackets);
            var action = actions.ElementAt(0);

            Logger.Instance.Trace(String.Format("AntivirusFeature ExecuteActions - There are {0} packets (notSelectedPackets:{1}) to handle for action:{2}", packets.Count, notMatchedPackets.Count, action.Text));
            try
            {
                #region OpenQuarantine
                // Opening a console page (quarantine, exclusions or reports) needs no packets.
                // These branches only launch the page and answer with a normal-severity line.
                if (action.Action == RequestedAction.QuarantineManager)
                {
                    ManagementConsoleServices.ShowQuarantinePage();
                    response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_OpeningTheQuarantine"), Severity = ReportSeverity.Normal } });
                }

                #endregion OpenQuarantine

                #region Quarantine
                else if (action.Action == RequestedAction.Quarantine)
                {
                    // A Quarantine request is refused here with a high-severity 'not supported'
                    // line; no packet is touched.
                    response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_OperationNotSuiteTypeSupported"), Severity = ReportSeverity.High } });
                }
                #endregion Quarantine

                #region DeleteQuarantineItem
                else if (action.Action == RequestedAction.DeleteFromQuarantine)
                {
                    // An empty list here means the items were filtered out or never found. A
                    // medium-severity 'nothing left' line is returned instead of any per-item
                    // work.
                    if (packets.Count == 0)
                        response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_NoMoreItemsToDelete"), Severity = ReportSeverity.Medium } });
                    else
                    {
                        List<string> notDeletedItems = new List<string>();
                        List<AVMalwareDetectPacket> succeeded = new List<AVMalwareDetectPacket>();
                        // Each quarantine ID is sent in its own request with a two-minute wait, so
                        // one failure does not stop the rest. Each success gets its own line, and
                        // failures are collected by path for one summary line.
                        foreach (var packet in packets)
                        {
                            GenericPacket requestPacket = new GenericPacket();
                            requestPacket.AddIntValue("WaitMinutes", 2);
                            // Only a true result counts as removed. Quarantined is cleared on the
                            // in-memory packet and reaches the database through the history update
                            // written afterwards.
                            if (DeleteInSecuredItems(new List<string>() { packet.QuarantineID }, requestPacket.ToJson()))
                            {
                                packet.Quarantined = false;
                                succeeded.Add(packet);
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FileDeleteFromQuarantine"), Severity = ReportSeverity.Normal } });
                            }
                            else
                                notDeletedItems.Add(packet.ItemPath);
                        }

                        if (notDeletedItems.Count > 0)
                        {
                            Logger.Instance.Error(String.Format("AntivirusFeature ExecuteActions - {0} Delete file from Quarantine operations failed", notDeletedItems.Count));
                            // One failure gets the singular message and two or more get the plural
                            // one; the failed paths go in the tooltip, one per line.
                            response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = notDeletedItems.Count == 1 ? ResourceMgr.Instance.GetValue("JID_FailedDeleteFromQuarantine") : ResourceMgr.Instance.GetValue("JID_FailedDeleteSomwFilesFromQuarantine"), ToolTip = string.Join("\r\n", notDeletedItems), Severity = ReportSeverity.High } });
                        }
                        else
                        {
                            // Reached only when nothing failed. Singular or plural wording follows
                            // the number of packets attempted.
                            response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = packets.Count == 1 ? ResourceMgr.Instance.GetValue("JID_ActionPerformedSuccessfully") : ResourceMgr.Instance.GetValue("JID_ActionsPerformedSuccessfully"), Severity = ReportSeverity.Normal } });
                        }

                        if (succeeded.Count > 0)
                        {
                            Logger.Instance.Trace(String.Format("AntivirusFeature ExecuteActions - {0} Delete file from Quarantine operations succeeded", succeeded.Count));
                            // History is written only for items whose removal succeeded.
                            _addUserHistoryDBRecords(succeeded, dtNow, "JID_DeleteFromQuarantine", RequestedAction.DeleteFromQuarantine);
                        }
                    }
                }
                #endregion DeleteQuarantineItem

                #region RestoreQuarantineItem
                else if (action.Action == RequestedAction.Restore)
                {
                    // Follows the same per-item pattern as the delete branch: each quarantine ID
                    // is restored separately with a two-minute wait, failed paths are collected,
                    // and one summary line is added. This branch has no empty-list check, so zero
                    // packets produce only the plural 'performed successfully' line.
                    List<string> notRestoredItems = new List<string>();
                    List<AVMalwareDetectPacket> succeeded = new List<AVMalwareDetectPacket>();
                    foreach (var packet in packets)
                    {
                        GenericPacket requestPacket = new GenericPacket();
                        requestPacket.AddIntValue("WaitMinutes", 2);
                        if (RestoreInSecuredItems(new List<string>() { packet.QuarantineID }, requestPacket.ToJson()))
                        {
                            packet.Quarantined = false;
                            succeeded.Add(packet);
                            response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FileRestoreFromQuarantine"), Severity = ReportSeverity.Normal } });
                        }
                        else
                            notRestoredItems.Add(packet.ItemPath);
                    }

                    if (notRestoredItems.Count > 0)
                    {
                        Logger.Instance.Error(String.Format("AntivirusFeature ExecuteActions - {0} Restore From Quarantine operations failed", notRestoredItems.Count));
                        response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = notRestoredItems.Count == 1 ? ResourceMgr.Instance.GetValue("JID_FailedRestoreFromQuarantine") : ResourceMgr.Instance.GetValue("JID_FailedRestoreSomeFilesFromQuarantine"), ToolTip = string.Join("\r\n", notRestoredItems), Severity = ReportSeverity.High } });
                    }
                    else
                    {
                        response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = packets.Count == 1 ? ResourceMgr.Instance.GetValue("JID_ActionPerformedSuccessfully") : ResourceMgr.Instance.GetValue("JID_ActionsPerformedSuccessfully"), Severity = ReportSeverity.Normal } });
                    }

                    if (succeeded.Count > 0)
                    {
                        Logger.Instance.Trace(String.Format("AntivirusFeature ExecuteActions - {0} Restore From Quarantine operations succeeded", succeeded.Count));
                        _addUserHistoryDBRecords(succeeded, dtNow, "JID_RestoreFromQuarantine", RequestedAction.Restore);
                    }
                }
                #endregion RestoreQuarantineItem

                #region RestoreAndExcludeQuarantineItem
                else if (action.Action == RequestedAction.RestoreAndExclude)
                {
                    // With no packets left, this branch answers with a medium-severity 'no more
                    // items to exclude' line and does nothing else.
                    if (packets.Count == 0)
                        response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_NoMoreItemsToExclude"), Severity = ReportSeverity.Medium } });
                    else
                    {
                        List<string> notExcludedItems = new List<string>();
                        List<string> notRestoredItems = new List<string>();
                        List<AVMalwareDetectPacket> excludedAndRestoredSuccPackets = new List<AVMalwareDetectPacket>();
                        List<AVMalwareDetectPacket> restoredSuccPackets = new List<AVMalwareDetectPacket>();

                        foreach (var packet in packets)
                        {
                            GenericPacket requestPacket = new GenericPacket();
                            requestPacket.AddBooleanValue(Protocol.AVScanner.OnRestoreExcludeTemporary, true);
                            requestPacket.AddIntValue("WaitMinutes", 2);
                            bool restoreRes = RestoreInSecuredItems(new List<string>() { packet.QuarantineID }, requestPacket.ToJson());
                            bool excludeReq = false;
                            if (excludeReq && restoreRes)
                            {
                                packet.Quarantined = false;
                                excludedAndRestoredSuccPackets.Add(packet);
                                restoredSuccPackets.Add(packet);
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FileExcludedAndRestored"), Severity = ReportSeverity.Normal } });
                            }
                            else if (excludeReq && !restoreRes)
                            {
                                notRestoredItems.Add(packet.ItemPath);
                                excludedAndRestoredSuccPackets.Add(packet);
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FileExcludedFromScanning"), Severity = ReportSeverity.Normal } });
                            }
                            else if (restoreRes && !excludeReq)
                            {
                                notExcludedItems.Add(packet.ItemPath);
                                restoredSuccPackets.Add(packet);
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FileRestoreFromQuarantine"), Severity = ReportSeverity.Normal } });
                            }
                            else // not excluded & not restored
                            {
                                notExcludedItems.Add(packet.ItemPath);
                                notRestoredItems.Add(packet.ItemPath);
                            }
                        }

                        // The summary line depends on which kinds of failure were collected: both
                        // kinds, exclusion only, restore only, or none.
                        if (notExcludedItems.Count > 0 && notRestoredItems.Count > 0)
                        {
                            Logger.Instance.Error(String.Format("AntivirusFeature ExecuteActions - {0} Exclude operations failed and {1} Restore from Quarantine operation failed", notExcludedItems.Count, notRestoredItems.Count));
                            var item = new List<string>();
                            item.AddRange(notExcludedItems);
                            item.AddRange(notRestoredItems);
                            response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FailedToExcludeAndRestoreFromQuarantine"), ToolTip = string.Join("\r\n", item), Severity = ReportSeverity.High } });
                        }
                        else if (notExcludedItems.Count > 0)
                        {
                            Logger.Instance.Error(String.Format("AntivirusFeature ExecuteActions - {0} Exclude operations failed", excludedAndRestoredSuccPackets.Count));
                            response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FileExcludedFailed") + ":" + string.Join("\r\n", notExcludedItems), Severity = ReportSeverity.High } });
                        }
                        else if (notRestoredItems.Count > 0)
                        {
                            Logger.Instance.Error(String.Format("AntivirusFeature ExecuteActions - {0} Restore from Quarantine operations failed", excludedAndRestoredSuccPackets.Count));
                            response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FailedRestoreFromQuarantine"), ToolTip = string.Join("\r\n", notRestoredItems), Severity = ReportSeverity.High } });
                        }
                        else
                        {
                            response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = packets.Count == 1 ? ResourceMgr.Instance.GetValue("JID_ActionPerformedSuccessfully") : ResourceMgr.Instance.GetValue("JID_ActionsPerformedSuccessfully"), Severity = ReportSeverity.Normal } });
                        }

                        if (excludedAndRestoredSuccPackets.Count > 0)
                        {
                            Logger.Instance.Trace(String.Format("AntivirusFeature ExecuteActions - {0} Exclude operations succeeded", excludedAndRestoredSuccPackets.Count));
                            _addUserHistoryDBRecords(excludedAndRestoredSuccPackets, dtNow, "JID_ExcludeFromScanning", RequestedAction.Exclude);
                        }

                        if (restoredSuccPackets.Count > 0)
                        {
                            Logger.Instance.Trace(String.Format("AntivirusFeature ExecuteActions - {0} Restore from Quarantine operations succeeded", excludedAndRestoredSuccPackets.Count));
                            _addUserHistoryDBRecords(restoredSuccPackets, dtNow, "JID_RestoreFromQuarantine", RequestedAction.Restore);
                        }
                    }
                }
                #endregion RestoreAndExcludeQuarantineItem

                #region DeleteFile
                else if (action.Action == RequestedAction.Delete)
                {
                    if (packets.Count == 0)
                        response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_NoMoreItemsToDelete"), Severity = ReportSeverity.Medium } });
                    else
                    {
                        // Each failure keeps its item path together with its reason text. Failures
                        // are reported one line per item, not as one summary.
                        List<KeyValuePair<string, string>> notDeletedItems = new List<KeyValuePair<string, string>>();
                        List<AVMalwareDetectPacket> deletedSucceeded = new List<AVMalwareDetectPacket>();

                        foreach (var packet in packets)
                        {
                            try
                            {
                                // Deletes through the native helper, which receives both the
                                // recorded item path and the resolved final path; the returned
                                // code selects the outcome below.
                                int retVal = Marshaling._DeleteFileByHandle(packet.ItemPath, packet.ObjectFinalPath);
                                if (retVal == ErrorCodes._errorSuccess)
                                {
                                    // An immediate delete resets RebootRequired, and a delete that
                                    // waits for a reboot sets it. ObjectActions marks the item
                                    // deleted in both cases, and these values reach the database
                                    // through the history update.
                                    packet.RebootRequired = false;
                                    packet.Quarantined = false; // was deleted
                                    packet.ObjectActions = AVUtils.ObjectActionFlags.objectActionDeleted;
                                    deletedSucceeded.Add(packet);
                                    response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FileDeletedSuccessfully"), Severity = ReportSeverity.Normal } });
                                }
                                else if (retVal == ErrorCodes._errorSuccessRebootRequired)
                                {
                                    // A deletion scheduled for the next reboot still counts as a
                                    // success and is written to history, but it shows a
                                    // high-severity reboot line.
                                    packet.RebootRequired = true;
                                    packet.Quarantined = false; // was deleted
                                    packet.ObjectActions = AVUtils.ObjectActionFlags.objectActionDeleted;
                                    deletedSucceeded.Add(packet);
                                    response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_RebootToDeleteFile"), Severity = ReportSeverity.High } });
                                }
                                else if (retVal == ErrorCodes._generalError)
                                {
                                    // _generalError uses the same 'file missing' message as the
                                    // fallback for codes not listed here.
                                    notDeletedItems.Add(new KeyValuePair<string, string>(packet.ItemPath, ResourceMgr.Instance.GetValue("JID_FailedToDeleteFileMissing")));
                                }
                                else if (retVal == ErrorCodes._error_BAD_ARGUMENTS)
                                {
                                    notDeletedItems.Add(new KeyValuePair<string, string>(packet.ItemPath, ResourceMgr.Instance.GetValue("JID_CantDeleteFileInvalidArgs")));
                                }
                                else if (retVal == ErrorCodes._errorFileNotFound)
                                {
                                    notDeletedItems.Add(new KeyValuePair<string, string>(packet.ItemPath, ResourceMgr.Instance.GetValue("JID_FileDoesNotExistAnyMore")));
                                }
                                else if (retVal == ErrorCodes._error_ERROR_OPERATION_ABORTED)
                                {
                                    notDeletedItems.Add(new KeyValuePair<string, string>(packet.ItemPath, ResourceMgr.Instance.GetValue("JID_FileIsChangedShurtcut")));
                                }
                                else if (retVal == ErrorCodes._error_ERROR_ACCESS_DENIED)
                                {
                                    notDeletedItems.Add(new KeyValuePair<string, string>(packet.ItemPath, ResourceMgr.Instance.GetValue("JID_FailedToDeleteFileAccessDenied")));
                                }
                                else
                                {
                                    notDeletedItems.Add(new KeyValuePair<string, string>(packet.ItemPath, ResourceMgr.Instance.GetValue("JID_FailedToDeleteFileMissing")));
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception for one file is recorded against that file, and the
                                // loop continues with the next file.
                                notDeletedItems.Add(new KeyValuePair<string, string>(packet.ItemPath, ResourceMgr.Instance.GetValue("JID_Failed") + "-" + ex.Message));
                            }
                        }

                        if (notDeletedItems.Count > 0)
                        {
                            Logger.Instance.Error(String.Format("AntivirusFeature ExecuteActions - {0} Delete file operations failed", notDeletedItems.Count));
                            // Each failure becomes its own high-severity line in the form path,
                            // dash, reason.
                            foreach (var item in notDeletedItems)
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = item.Key + "-" + item.Value, Severity = ReportSeverity.High } }); // already provides info here
                        }
                        else
                            response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = packets.Count == 1 ? ResourceMgr.Instance.GetValue("JID_ActionPerformedSuccessfully") : ResourceMgr.Instance.GetValue("JID_ActionsPerformedSuccessfully"), Severity = ReportSeverity.Normal } });

                        if (deletedSucceeded.Count > 0)
                        {
                            Logger.Instance.Trace(String.Format("AntivirusFeature ExecuteActions - {0} Delete file operations succeeded", deletedSucceeded.Count));
                            _addUserHistoryDBRecords(deletedSucceeded, dtNow, "JID_DeleteTheFile", RequestedAction.Delete);
                        }
                    }
                }
                #endregion DeleteFile

                #region Rescan
                else if (action.Action == RequestedAction.ReScan)
                {
                    bool fastReSan = true;
                    if (packets.Count == 0)
                        response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_NoMoreItemsToScan"), Severity = ReportSeverity.Medium } });
                    else
                    {
                        // Builds a shell-mode scan request over the detected item paths, tagged as
                        // a user rescan and identified by a new GUID.
                        Guid guidScanReq = Guid.NewGuid();
                        AVScanRequestPacket scanjobPacket = new AVScanRequestPacket(guidScanReq.ToString());

                        scanjobPacket.SetShellScanMode();
                        scanjobPacket.SetScanPaths(packets.Select(x => x.ItemPath).ToList());
                        scanjobPacket.ScanRequestedBy = Protocol.RequestedByUserActionReScan;
                        // Keeps the rescan tied to the first scan of a chain. If the concluded
                        // scan for action.ScanID already names a SourceScanID, that value is
                        // passed on; otherwise action.ScanID is used. Rescanning scan B whose
                        // source is A yields A, and rescanning A also yields A.
                        var concludeScanPacket = AntiVirusDAL.GetConcludeScanPacketByScanID(action.ScanID);
                        string sourceScanID = concludeScanPacket.GetValue("SourceScanID", "");
                        scanjobPacket.AddValue("SourceScanID", string.IsNullOrEmpty(sourceScanID) ? action.ScanID : sourceScanID);
                        scanjobPacket.ScanName = ResourceMgr.Instance.GetValue("JID_ReScanning");
                        // The request is saved encrypted to a file in the temp data folder. The
                        // packet carries that file path and the encrypted flag as well as its own
                        // content.
                        string savedFeatureFile = Path.Combine(Directories.GetStoredDataTempFolder(), "scanModeshellScan_Rescan_" + Guid.NewGuid().ToString() + ".json");
                        scanjobPacket.Save(savedFeatureFile, true);
                        scanjobPacket.AddValue(Protocol.ReservedSavedPacketFilePath, savedFeatureFile);
                        scanjobPacket.AddBooleanValue(Protocol.ReservedContentEncrypted, true);

                        if (fastReSan)
                        {
                            Logger.Instance.Trace(String.Format("AntivirusFeature ExecuteActions - {0} packet(s) with Rescan action requested to be executed by the console", packets.Count));
                            _addUserHistoryDBRecords(packets, dtNow, "JID_RescanTheFile", RequestedAction.ReScan);
                            // The scan packet is returned in RequestExecutePacket for the caller
                            // to run. History is recorded when the packet is handed back, before
                            // any scan result exists.
                            response.Add(new ResponseActionItem() { RequestExecutePacket = scanjobPacket.ToJson() });
                        }
                        else
                        {
                            if (ScanNow(scanjobPacket.channelid, scanjobPacket.ToJson()))
                            {
                                Logger.Instance.Trace(String.Format("AntivirusFeature ExecuteActions - {0} packet(s) with ScanNow request succeeded", packets.Count));
                                _addUserHistoryDBRecords(packets, dtNow, "JID_RescanTheFile", RequestedAction.ReScan);
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_RescanIsRunning"), Severity = ReportSeverity.Normal } });
                            }
                            else
                            {
                                Logger.Instance.Error(String.Format("AntivirusFeature ExecuteActions - {0} with ScanNow request failed", packets.Count));
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FailedToRescan"), Severity = ReportSeverity.High } });
                            }

                        }
                    }
                }
                #endregion Rescan

                #region OpenExcludeList
                else if (action.Action == RequestedAction.ExclusionManager)
                {
                    ManagementConsoleServices.ShowThreatExclusion();
                    response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_OpenningExclusion"), Severity = ReportSeverity.Normal } });
                }
                #endregion OpenExclusions

                #region CleanInfection
                else if (action.Action == RequestedAction.Remediate)
                {
                    bool fastReSan = true;
                    if (packets.Count == 0)
                        response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_NoMoreThreatsToRemediate"), Severity = ReportSeverity.Medium } });
                    else
                    {
                        // Built the same way as the rescan request, except that it lists detection
                        // IDs to remediate instead of paths and its file goes to the saved-packets
                        // folder.
                        Guid guidScanReq = Guid.NewGuid();
                        AVScanRequestPacket scanjobPacket = new AVScanRequestPacket(guidScanReq.ToString());
                        scanjobPacket.SetShellScanMode();
                        scanjobPacket.SetRemediateIDs(packets.Select(x => x.DetectionID).ToList());
                        scanjobPacket.ScanRequestedBy = Protocol.RequestedByUserActionReScan;
                        var concludeScanPacket = AntiVirusDAL.GetConcludeScanPacketByScanID(action.ScanID);
                        string sourceScanID = concludeScanPacket.GetValue("SourceScanID", "");
                        scanjobPacket.AddValue("SourceScanID", string.IsNullOrEmpty(sourceScanID) ? action.ScanID : sourceScanID);
                        scanjobPacket.ScanName = ResourceMgr.Instance.GetValue("JID_RemediateSelectedThreats");

                        string savedFeatureFile = Path.Combine(Directories.GetSavedPacketsFolder(), string.Format("scanModeshellScan_RemediateScan_{0}.json", Guid.NewGuid()));
                        scanjobPacket.Save(savedFeatureFile, true);
                        scanjobPacket.AddValue(Protocol.ReservedSavedPacketFilePath, savedFeatureFile);
                        scanjobPacket.AddBooleanValue(Protocol.ReservedContentEncrypted, true);

                        if (fastReSan)
                        {
                            Logger.Instance.Trace(String.Format("AntivirusFeature ExecuteActions - {0} packet(s) with REMEDIATE action requested to be executed by the console", packets.Count));
                            _addUserHistoryDBRecords(packets, dtNow, "JID_RemediateThreat", RequestedAction.Remediate);
                            response.Add(new ResponseActionItem() { RequestExecutePacket = scanjobPacket.ToJson() });
                        }
                        else
                        {
                            if (ScanNow(scanjobPacket.channelid, scanjobPacket.ToJson()))
                            {
                                Logger.Instance.Trace(String.Format("AntivirusFeature ExecuteActions - {0} packet(s) with REMEDIATE ScanNow request succeeded", packets.Count));
                                _addUserHistoryDBRecords(packets, dtNow, "JID_RemediateThreat", RequestedAction.Remediate);
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_RemediationScanIsRunning"), Severity = ReportSeverity.Normal } });
                            }
                            else
                            {
                                Logger.Instance.Error(String.Format("AntivirusFeature ExecuteActions - {0} with REMEDIATE ScanNow request failed", packets.Count));
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_RemediationScanFailed"), Severity = ReportSeverity.High } });
                            }
                        }
                    }
                }
                #endregion CleanInfection

                #region Exclude
                else if (action.Action == RequestedAction.Exclude)
                {
                    if (packets.Count == 0)
                        response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_NoMoreItemsToExclude"), Severity = ReportSeverity.Medium } });
                    else
                    {
                        // exclusionsFailedCount stays 0 on the application-control path, which
                        // never contacts the scanner.
                        bool ret = false;
                        uint exclusionsFailedCount = 0;
                        // Only the first packet's scan mode is checked. When it is application
                        // control, only the first packet's AppItem is reported, as one camera or
                        // microphone user action, and the other packets are not reported.
                        if (packets.ElementAt(0).ScanMode == AVUtils.ScanMode.scanModeApplicationControl)
                        {
                            // An AppItem that cannot be read leaves ret false, so the exclusion is
                            // reported as failed.
                            var appItem = NewtonsoftHelper.DeserializeObject<AppItem>(packets.ElementAt(0).GetValue("AppItem", ""), true, false);
                            if (appItem != null)
                            {
                                // A single pre-selected Exclude choice is sent as the user's
                                // answer. A Capabilities value of Camera selects the camera event,
                                // and any other value selects the microphone event.
                                var item = new UIItem() { Text = "", Data = "-1", Selected = true, ID = ActionID.Exclude };
                                var camMicMsg = new Messages.Types.CamMicIPM(packets.ElementAt(0).ToJson());
                                camMicMsg.UIItems = new List<UIItem>() { item };
                                ret = MessagesMgr.ReportUserActionsV2(new InProductMessageV2()
                                {
                                    EventType = (appItem.Capabilities == AppCapability.Camera) ? (EventType.CameraDetection) : (EventType.MicrophoneDetection),
                                    FeatureType = FeatureType.AntiVirusFeature,
                                    PrivateData = camMicMsg.ToJson()
                                });
                            }
                        }
                        else
                        {
                            // Every other scan mode excludes each packet by file path in one
                            // scanner request and waits up to two minutes for the reply.
                            var exclusionItems = new List<CDLPExcludeItem>();
                            foreach (var item in packets)
                            {
                                exclusionItems.Add(new CDLPExcludeItem() { path = item.ItemPath, itemType = WSAExcludeItemType.excludeTypeFilePath });
                            }
                            // The true argument is sent to the scanner as the ByReportExclude
                            // flag.
                            ret = _addExcludedItems("'ExecuteActions'", exclusionItems, true, new TimeSpan(0, 2, 0), out exclusionsFailedCount);
                        }

                        if (ret)
                        {
                            response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = packets.Count == 1 ? ResourceMgr.Instance.GetValue("JID_ActionPerformedSuccessfully") : ResourceMgr.Instance.GetValue("JID_ActionsPerformedSuccessfully"), Severity = ReportSeverity.Normal } });
                            // History is written for every packet on both outcomes; the failure
                            // path below records the failure text instead.
                            _addUserHistoryDBRecords(packets, dtNow, "JID_ExcludeFromScanning", RequestedAction.Exclude);
                        }
                        else
                        {
                            Logger.Instance.Error(String.Format("AntivirusFeature ExecuteActions - {0} Exclude operations failed, exclusionsFailedCount:{1}", packets.Count, exclusionsFailedCount));
                            if (packets.Count == 1)
                            {
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FileExcludedFailed"), Severity = ReportSeverity.High } });
                            }
                            else
                            {
                                response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_FailedExcludeSelectedItems"), Severity = ReportSeverity.High } });
                            }
                            _addUserHistoryDBRecords(packets, dtNow, "JID_FileExcludedFailed", RequestedAction.Exclude);
                        }
                    }

                }
                #endregion Exclude

                #region Reboot
                else if (action.Action == RequestedAction.Reboot)
                {
                    // Only sets the reboot flag; the restart itself runs after the try block, so
                    // it still happens if writing history throws.
                    rebootRequired = true;

                    _addUserHistoryDBRecords(packets, dtNow, "JID_Reboot", RequestedAction.Reboot);
                    // The 60 in this message matches the 60 passed to CommonHelper.Restart below.
                    response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetTokendStringValue("JID_RebootingInXSeconds", new List<string>() { "60" }), Severity = ReportSeverity.Normal } });
                }

                #endregion Reboot

                #region OpenReports
                else if (action.Action == RequestedAction.HistoryReports)
                {
                    ManagementConsoleServices.ShowAVHistoryReportPage();
                    response.Add(new ResponseActionItem() { ReportLine = new ReportLine() { Text = ResourceMgr.Instance.GetValue("JID_OpeningReports"), Severity = ReportSeverity.Normal } });
                }
                #endregion CMD_ShowAVHistoryReportPage

                #region Extra nop
                else
                {
                    // An action type not handled above is serialised into the exception. The catch
                    // below logs it, and the response list returned stays empty.
                    throw new Exception("Unsupported Action:" + NewtonsoftHelper.SerializesObject(action));
                }
                #endregion Extra

            }
            catch (Exception ex)
            {
                // The whole action list is serialised into the error log, so the log shows what
                // was requested even though only the first action chose the operation.
                Logger.Instance.Error("AntiVirusFeature ExecuteActions - Failed to execute requested action:" + NewtonsoftHelper.SerializesObject(actions) + ", Error - " + ex.Message);
            }


            if (rebootRequired)
            {
                // Marks the reboot as in progress in the common database before requesting a
                // restart with 60 as its argument.
                CommonDAL.RebootInProgress = true;
                CommonHelper.Restart(60);
            }

            return response;

        }

        #endregion ExecuteActions

        #region InstallSDK
        /// <summary>
        /// Key under which DownloadsManager tracks this feature's download and install; product
        /// value X and feature value Y give "X_Y". _Install and BaseFeatureCancelDownload both rely
        /// on this same format.
        /// </summary>
        string downloaderKey
        {
            get { return string.Format("{0}_{1}", _productType, _featureType); }
        }
        /// <summary>
        /// Cancels the download registered under this instance's downloaderKey and returns
        /// DownloadsManager.Cancel's result.
        /// </summary>
        protected bool BaseFeatureCancelDownload(ProductType productType, FeatureType featureType)
        {
            return DownloadsManager.Cancel(downloaderKey);
        }


        /// <summary>
        /// InfraScale selects one service name. Every other SDK type, including the 0 default read
        /// from the registry, selects the other.
        /// </summary>
        protected string SDKServiceName
        {
            get { return _backupSDKType == BackupSDKType.InfraScale ? GlobalVar.SOSOFFLINESRVNAME : GlobalVar.MileroSRVNAME; }
        }




        /// <summary>
        /// Raised by _onSecureStatusChange outside its lock, with a copy of the new status as the
        /// payload.
        /// </summary>
        public event secureStatusChanged _onSecureStatusChangeEvent;

        public FeatureStatus LastSecureStat
        {
            get { return _LastSecureStat; }
            set { _LastSecureStat = value; }
        }


        /// <summary>
        /// Gets the current status from IsSecured. When it differs from LastSecureStat, or force is
        /// set, a copy is stored, and unless silent is set the event is raised with a second copy.
        /// IsSecured runs before lock(this) is taken, so the lock covers only the compare and swap.
        /// Returns whether a change was recorded; an exception is logged and the value reached so
        /// far is returned.
        /// </summary>
        public bool _onSecureStatusChange(string sender, bool silent = false, bool force = false, bool requestConsoleRefreshNow = false)
        {
            bool bChanged = false;
            try
            {
                FeatureStatus args = null;

                FeatureStatus isSecured = IsSecured();
                lock (this)
                {
                    // force records a change even when HasChanged finds none. A silent call still
                    // updates the cached status but raises no event.
                    bChanged = LastSecureStat.HasChanged(isSecured) || force;
                    if (bChanged)
                    {
                        LastSecureStat?.Clear();
                        LastSecureStat = new FeatureStatus(isSecured);
                        if (!silent)
                            args = new FeatureStatus(LastSecureStat);
                    }
                }
                if (bChanged && !silent && args != null && _onSecureStatusChangeEvent != null)
                {
                    // Only the event payload carries the console refresh request; the cached
                    // status does not.
                    args.RequestConsoleRefreshNow = requestConsoleRefreshNow;
                    _onSecureStatusChangeEvent(sender, args);
                    // The payload is cleared once the handlers return, so a handler that needs the
                    // data later has to copy it.
                    args?.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_onSecureStatusChange Error - " + ex.Message);
            }

            return bChanged;
        }

        public bool Stopped()
        {
            return _stopped;
        }

        /// <summary>
        /// Compares EntitlementMgr's current record for comp with the previous record and reports
        /// whether it changed. Unknown, or a null record, returns false and leaves the stored
        /// record as it was. The stored record is replaced on every successful read, so two calls
        /// with no change between them report a change at most once. The finally block logs at
        /// trace level when changed and at debug otherwise; an exception is logged and gives false.
        /// </summary>
        public bool _isEntitlementStatusChanged(EntitlementComp comp)
        {
            bool bChanged = false;

            try
            {
                //MSP tenant
                if (comp == EntitlementComp.Unknown)
                    return false;

                var entitlementStat = EntitlementMgr.GetFeature(_productType, comp, "_onEntitlementStatusChange", false);
                if (entitlementStat == null)
                    return false;

                lock (this)
                {
                    // Equals decides whether anything changed; the warning log shows both records
                    // serialised.
                    bChanged = !entitlementStat.Equals(_LastEntitlementStat);

                    if (bChanged)
                        Logger.Instance.Warn(String.Format("_onEntitlementStatusChanged from {0} to {1}", NewtonsoftHelper.SerializesObject(_LastEntitlementStat), NewtonsoftHelper.SerializesObject(entitlementStat)));
                    _LastEntitlementStat = (EntitlementFeature)entitlementStat.Clone();
                }

                return bChanged;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_onEntitlementStatusChanged Error - " + ex.Message);
            }

            finally
            {
                if (bChanged)
                    Logger.Instance.Trace(
                   String.Format("_onEntitlementStatusChanged for '{0}' - Changed: '{1}'",
                   comp.ToString() ?? "NullOrEmpty", bChanged));
                else
                    Logger.Instance.Debug(
                    String.Format("_onEntitlementStatusChanged for '{0}' - Changed: '{1}'",
                    comp.ToString() ?? "NullOrEmpty", bChanged));
            }


            return false;
        }

        /// <summary>
        /// Logs one warning per remediation entry when the status lists any, and otherwise a single
        /// debug 'secured' line; a null status logs nothing.
        /// </summary>
        protected void LogIT(Type type, FeatureStatus status)
        {
            if (status == null)
                return;

            if (status.RemediationList.Count > 0)
            {
                foreach (var item in status.RemediationList)
                {
                    Logger.Instance.Warn(string.Format("   IsSecured - NO: '{0}' : '{1}' - '{2}'", type, item.Key, item.Value.Text));
                }
            }
            else
            {
                Logger.Instance.Debug(string.Format("   IsSecured - YES: '{0}'", type.ToString()));
            }
        }

        public AutoResetEvent SecureNowEvent
        {
            get { return _secureNowEvent; }
            set { _secureNowEvent = value; }
        }

        /// <summary>
        /// Body of the snooze thread. It remembers the current protection status, switches to
        /// Snooze, and then waits until the timeout passes or _snoozeEvent is signalled. The old
        /// status is put back only if the status is still Snooze, so a status set elsewhere during
        /// the snooze is kept.
        /// </summary>
        void _snoozeThreadFunc()
        {
            string currentStatus = GetProtectionStatus();
            SetProtectionStatus(Protection.Snooze);
            _snoozeEvent.WaitOne(_snoozeTimemilliSeconds);
            if (GetProtectionStatus() == Protection.Snooze) // make sure we weren't interupted by user SetProtectionStatus
                SetProtectionStatus(currentStatus);
        }
        /// <summary>
        /// Returns true when there is no snooze thread or it ended within the timeout, and false
        /// when it is still running or Join throws.
        /// </summary>
        bool _waitSnoozeThread(int millsecondsTimeout)
        {

            try
            {
                if (_snoozeThread == null)
                    return true;

                _snoozeThread.Join(millsecondsTimeout);
                return !_snoozeThread.IsAlive;
            }
            catch (Exception)
            {
            }

            return false;
        }




        /// <summary>
        /// Returns a clone so callers cannot change the live SecureNowProperties.
        /// </summary>
        public SecureNowProperties GetSecureNowProperties()
        {
            return SecureNowProperties.Clone();
        }
        /// <summary>
        /// Ends any running snooze first by signalling it and waiting up to two seconds, then
        /// starts a new background snooze thread for the given time. A value of zero only ends the
        /// current snooze. Runs under _snoozeLocker, which StopSnooze also takes. Returns true
        /// unless an exception is thrown and does not report whether the old thread ended.
        /// </summary>
        protected bool StartSnooze(int millsecondsTimeout)
        {
            try
            {
                lock (_snoozeLocker)
                {
                    if (_snoozeThread != null && _snoozeThread.IsAlive)
                    {
                        _snoozeEvent.Set();
                        _waitSnoozeThread(2000);
                    }

                    if (millsecondsTimeout != 0)
                    {
                        // The thread reads this field when it starts waiting, so the field is set
                        // before Start.
                        _snoozeTimemilliSeconds = millsecondsTimeout;
                        _snoozeThread = new Thread(_snoozeThreadFunc);
                        _snoozeThread.IsBackground = true;
                        _snoozeThread.Start();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - ", ex);
                return false;
            }
        }

        /// <summary>
        /// Signals a running snooze thread to end and waits up to the given time for it, under the
        /// same lock as StartSnooze. The previous status is restored on the snooze thread itself.
        /// Returns true even if the thread is still alive after the wait.
        /// </summary>
        protected bool StopSnooze(int millsecondsTimeout)
        {
            try
            {
                lock (_snoozeLocker)
                {
                    if (_snoozeThread != null && _snoozeThread.IsAlive)
                    {
                        _snoozeEvent.Set();
                        _waitSnoozeThread(millsecondsTimeout);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("StopSnooze - " + ex.Message);
            }

            return false;
        }


        /// <summary>
        /// Passes the data to the shared _asyncManager under the given channel ID.
        /// </summary>
        public bool AsyncMgrAdd(string channelID, string data, bool ready)
        {
           return (bool)_asyncManager?.Add(channelID, data, ready);
        }



        /// <summary>
        /// Returns the tooltip only if it loads, is enabled, and no more than DurationInDays days
        /// have passed since the feature's install time; otherwise returns null. With a 7-day
        /// tooltip, an install 3.5 days ago returns it and an install 8 days ago returns null. A
        /// missing install time reads as tick 0 (year 1), so its age is huge and null is returned.
        /// </summary>
        protected ToolTipPacket.ToolTip _getToolTip(ToolTipPacket.ToolTipID id, string featureRegKey)
        {
            try
            {
                var tooltip = ToolTipPacket.ToolTip.Load(id);
                if (tooltip != null && tooltip.Enabled)
                {
                    DateTime installTime = _getInstallTime(featureRegKey);

                    if ((DateTime.Now.ToLocalTime() - installTime).TotalDays <= tooltip.DurationInDays)
                    {
                        Logger.Instance.Trace(
                            string.Format("_getToolTip for id:{0}, featureRegKey:{1} is valid, Remaining days:{2}",
                            id, featureRegKey, (DateTime.Now.ToLocalTime() - installTime).TotalDays));
                        return tooltip;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("_getToolTip {0} Error {1}", id, ex.Message));
            }

            return null;

        }

        /// <summary>
        /// Stores the enabled flag as the inverse of dontShowNextTime, so asking not to show it
        /// again disables the tooltip.
        /// </summary>
        protected bool _updateToolTip(ToolTipPacket.ToolTipID id, bool dontShowNextTime)
        {
           return  ToolTipPacket.ToolTip.Update(id, !dontShowNextTime);
            
        }


        /// <summary>
        /// The registry value is read as DateTime ticks. A missing value gives tick 0, which equals
        /// DateTime.MinValue.
        /// </summary>
        protected DateTime _getInstallTime(string featureRegKey)
        {
            return new DateTime(RegHelper.GetLongValue(featureRegKey, GlobalVar.InstallTimeRegVal, 0));
        }
        /// <summary>
        /// Tuneup and vulnerability roots use the later of the last scan and last clean times. The
        /// standalone backup product uses its own scan value, and every other case uses the last
        /// scan value. All values are ticks; 0 means never and maps to DateTime.MinValue, and so
        /// does an exception.
        /// </summary>
        protected DateTime _getLastSecureTime(string featureRegKey)
        {
            try
            {
                long lResult = 0;

                if (featureRegKey == GlobalVar.TuneupRootKey || featureRegKey == GlobalVar.VulnerabilityRootKey)
                {
                    lResult = Math.Max(RegHelper.GetLongValue(featureRegKey, GlobalVar.LastScanTimeRegVal, 0),
                                   RegHelper.GetLongValue(featureRegKey, GlobalVar.LastCleanTimeRegVal, 0));
                }
                else if (_productType == ProductType.BackupStandAloneProduct)
                {
                    lResult = RegHelper.GetLongValue(featureRegKey, GlobalVar.LastSAScanTimeRegVal, 0);
                }
                else
                {
                    lResult = RegHelper.GetLongValue(featureRegKey, GlobalVar.LastScanTimeRegVal, 0);
                }

                return lResult == 0 ? DateTime.MinValue : new DateTime(lResult);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_getLastSecureTime Exception - ", ex);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Secured means the last secure time, or the install time when the feature was never
        /// secured, is less than _scanFixIntervalDays plus GlobalVar.SecureIntervalFactorDays days
        /// old. Two early exits report secured: when the uptime requirement for the key is not met,
        /// and when a secure-now run is in progress for scan and antivirus feature types. An
        /// exception reports not secured.
        /// </summary>
        protected bool _isScanSecured(string featureRegKey)
        {
            try
            {
                //tuneup container scenario - hide secure period if continer is off
                if (!CommonHelper.IsUpTimeSatisfies(featureRegKey))
                    return true;

                if (_featureType == FeatureType.Scan || _featureType == FeatureType.ScheduledScan || _featureType == FeatureType.AntiVirusFeature || _featureType == FeatureType.AVCFeature)
                {
                    if (SecureNowProperties.Running)
                        return true;
                }


                var lastSecureTime = _getLastSecureTime(featureRegKey);


                //the product hasn't been secured yet
                if (lastSecureTime == DateTime.MinValue)
                    lastSecureTime = _getInstallTime(featureRegKey);


                // Example with the field's initial 7 days plus a factor F: a scan 6 days ago
                // counts as secured whenever 6 < 7 + F. An age exactly equal to 7 + F counts as
                // not secured, because the test is >=.
                return !((DateTime.Now.ToLocalTime() - lastSecureTime).TotalDays >= _scanFixIntervalDays + GlobalVar.SecureIntervalFactorDays);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_isScanSecured Exception - ", ex);
            }
            return false;
        }

        /// <summary>
        /// Unlike the scan times, this value is read as a Windows file time, not as ticks; 0 means
        /// never.
        /// </summary>
        protected DateTime _getLastUpdateTime(string featureRegKey)
        {
            long val = RegHelper.GetLongValue(featureRegKey, GlobalVar.LastUpdateTimeRegVal, 0);
            return (val == 0) ? DateTime.MinValue : DateTime.FromFileTime(val);
        }

        /// <summary>
        /// Works like _isScanSecured but has no secure-now shortcut and no extra factor. With 7
        /// days, an update 6.9 days ago is secured and one exactly 7 days ago is not. The install
        /// time stands in when no update was recorded, and an exception gives false.
        /// </summary>
        protected bool _isLastUpdateSecured(string featureRegKey)
        {
            try
            {
                //tuneup container scenario - hide secure period if continer is off
                if (!CommonHelper.IsUpTimeSatisfies(featureRegKey))
                    return true;

                var lastUpdateTime = _getLastUpdateTime(featureRegKey);

                //the product hasn't been updated yet
                if (lastUpdateTime == DateTime.MinValue)
                    lastUpdateTime = _getInstallTime(featureRegKey);

                return !((DateTime.Now.ToLocalTime() - lastUpdateTime).TotalDays >= _updateFixIntervalDays);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_isUpdateSecured for:" + featureRegKey + " , Exception - ", ex);
            }
            return false;
        }




        /// <summary>
        /// Reads up to 100 stored product update events (the count is passed as the string "100").
        /// From each display message it keeps the text between the first and last single quote.
        /// Messages with no quote, or whose first quote is the first character, are skipped.
        /// </summary>
        protected List<string> _getProductUpdateHistoryRecords(ProductType productType, string data)
        {
            var retList = new List<string>();

            try
            {
                List<string> list = ProductDAL.GetProductUpdateHistoryEvents("100");
                GenericPacket packet = null;
                foreach (string item in list)
                {
                    packet = new GenericPacket(item);
                    string displayText = packet.DisplayMessage;
                    int index = displayText.IndexOf("'");
                    int lastIndex = displayText.LastIndexOf("'");
                    if (index > 0 && lastIndex > 0)
                    {
                        try
                        {
                            // The kept text starts at the first quote and stops before the last
                            // quote. For "Updated 'v2' ok" the first quote is at 8 and the last at
                            // 11, so the text kept is "'v2". A single quote gives equal indexes
                            // and adds an empty string.
                            retList.Add(displayText.Substring(index, lastIndex - index));
                        }
                        catch { }
                    }

                    packet.Reset();
                    packet = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("_getProductUpdateHistoryRecords,{0} Error - ", productType) + ex.Message);
            }

            return retList;
        }


        /// <summary>
        /// Checks for a product update for this product type and reports progress and the outcome
        /// as updater packets on the channel. Suite, standalone tuneup and standalone backup
        /// products each use their own check, and any other type returns false. When an update is
        /// available the updater installs it: synchronously for the scheduler channel and on a
        /// separate task otherwise. Returns true for every handled outcome, including 'up to date'
        /// and a failed check; only an unsupported type or an exception gives false.
        /// </summary>
        protected bool _updateNow(string channelid)
        {
            try
            {
                string ChannelID = string.Copy(channelid);
                UpdateCheckResponse2 response2 = null;

                bool bIgnoreHistory = false; // bIgnoreHistory - for schedulerID we check periodically without notifications, if there is an update available we will popup notifications...

                UpdaterPacket updaterPacket = new UpdaterPacket();
                updaterPacket.SendProgressPacket(Protocol.Updater.SubTypeProductUpdate, channelid, ResourceMgr.Instance.GetValue("JID_ConnectingToServer"), "0");

                System.Threading.Thread.Sleep(1500);

                if (_productType == ProductType.SuiteProduct)
                    response2 = CheckProductUpdate.GetProductUpdateResponse2();
                else if (_productType == ProductType.TuneupStandAloneProduct)
                    response2 = CheckProductUpdate.GetSATuneProductUpdateResponse2();
                else if (_productType == ProductType.BackupStandAloneProduct)
                    response2 = CheckProductUpdate.GetSABackupProductUpdateResponse2();
                else
                {
                    Logger.Instance.Error(String.Format("BaseFeature _updateNow - Unsupported _productType:{0}", _productType)); // not impossible...
                    return false;
                }

                // A null response is reported to the channel as 'up to date' and counts as
                // handled.
                if (response2 == null)
                {
                    Logger.Instance.Error("BaseFeature _updateNow - response2 is null, Can happen when the machine is pending reboot");
                    updaterPacket.SendCompletedPacket(Protocol.Updater.SubTypeProductUpdate, ChannelID, ResourceMgr.Instance.GetStringValue("JID_ProductUpToDate", ""), false, "");
                    return true;
                }



                bool success = true;
                DateTime lastCheckUpdateDate = DateTime.Now.ToLocalTime(); // will be discarded in a ClientEventCenter restart

                // When no success is recorded yet, the value is seeded with the current time, so a
                // failing first check is not treated as a day-old failure.
                long lastSuccessfulUpdate = RegHelper.GetLongValue(GlobalVar.SchedulerRootKey, GlobalVar.LastSuccessfulUpdate, -1);
                if (lastSuccessfulUpdate == -1)
                {
                    lastSuccessfulUpdate = lastCheckUpdateDate.Ticks;
                    RegHelper.SetLongValue(GlobalVar.SchedulerRootKey, GlobalVar.LastSuccessfulUpdate, lastCheckUpdateDate.Ticks);
                }

                // A failed check is escalated only when the last success is at least 24 hours old.
                // With the last success 30 hours ago, success becomes false and the call ends with
                // an error packet; 10 hours ago it ends with the 'up to date' packet instead.
                if (response2.IsSuccess)
                {
                    RegHelper.SetLongValue(GlobalVar.SchedulerRootKey, GlobalVar.LastSuccessfulUpdate, lastCheckUpdateDate.Ticks);
                }
                else if (((lastCheckUpdateDate - new DateTime(lastSuccessfulUpdate)).TotalHours >= 24))
                {
                    success = false;
                }


                string returnMessage = "";
                if (response2.IsUpdateAvailable)
                {
                    // don't change UI if its's a background task (schedulerID) !!!
                    if (ChannelID != Protocol.Schedular.SchedularChannelID)
                    {
                        // Scheduler runs (SchedularChannelID) never send UI progress; other
                        // channels get an 'initializing' line only for the antivirus and tuneup
                        // features.
                        if (_featureType == FeatureType.AntiVirusFeature || _featureType == FeatureType.TuneupFeature)
                            updaterPacket.SendProgressPacket(Protocol.Updater.SubTypeProductUpdate, channelid, ResourceMgr.Instance.GetStringValue("JID_Initializing", ""), "0");
                    }



                    if (bIgnoreHistory && response2.ShouldWaitForUserPickTime())
                    {
                        DateTime userPickHour = response2.GetUpdatePickedTime();
                        if (userPickHour != DateTime.MinValue)
                        {
                            string sFutureTimeDesc = OMCommon.FutureTimeDesc(userPickHour, false);
                            if (!string.IsNullOrEmpty(sFutureTimeDesc))
                            {
                                returnMessage = ResourceMgr.Instance.GetTokendStringValue("JID_UpdateIsScheduledInHours", new List<string>() { response2.DisplayName, sFutureTimeDesc });
                            }
                            else
                            {
                                returnMessage = ResourceMgr.Instance.GetTokendStringValue("JID_UpdateIsScheduled", new List<string>() { response2.DisplayName });
                            }
                        }
                    }
                    else if (!bIgnoreHistory || !response2.UserPickTimeIsNow())
                    {

                        if (bIgnoreHistory && response2.UserPickUpdateTime) // should the user setect time
                        {
                            if (CommonHelper.IsWindows10OrHigher() && Marshaling.IsDotNetFrameWorkOrHigherInstalled(GlobalVar.DotNETFramework_4_6_2)) // if for some reasone.net install was delayed
                            {
                                CheckProductUpdate.AskUserToPickUpdateTime(response2, _featureType, _productType,
                                     ProcessHelper.GetNumberOfRunningInstances(Path.GetFileNameWithoutExtension(GlobalVar.MangementConsoleName)) > 0 && (ChannelID != Protocol.Schedular.SchedularChannelID));

                                returnMessage = ResourceMgr.Instance.GetTokendStringValue("JID_UpdateIsAvailable", new List<string>() { response2.DisplayName });
                            }
                            else
                            {
                                Logger.Instance.Warn("_dateNow - IsWebView2PreRequisitesMet = false");
                                response2.SetUserUpdatePickTime(-1);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(returnMessage))
                    {
                        if (ChannelID != Protocol.Schedular.SchedularChannelID)
                        {
                            updaterPacket.SendCompletedPacket(Protocol.Updater.SubTypeProductUpdate, ChannelID, returnMessage, false, response2.Readme);
                        }
                        return true;
                    }
                    else // continue as planned...
                    {
                        if (bIgnoreHistory)
                        {
                            var list = MessagesMgr.GetMessagesByEventTypeV2(EventType.AskUpdateTime);
                            foreach (var item in list) // close date pick messages if exist...
                            {
                                try
                                {
                                    Process.GetProcessById(item.IPMProcessID).Kill();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Instance.Error(string.Format("_updateNow Error - Kill process{0} Error ", item.IPMProcessID) + ex.Message);
                                }
                                MessagesMgr.DeleteMessageV2(item.ID);
                            }
                        }

                        // Scheduler runs wait for UpdateNow2 and return its result. Interactive
                        // runs start it on a task and return true at once.
                        if (ChannelID == Protocol.Schedular.SchedularChannelID)
                        {
                            return ((Updater)UpdaterMgr.Instance).UpdateNow2(_productType, ChannelID, response2);
                        }
                        else
                        {
                            // The task is created and then started separately; nothing here awaits
                            // it or observes its exceptions.
                            var progressTask = new Task(() =>
                            {
                                ((Updater)UpdaterMgr.Instance).UpdateNow2(_productType, ChannelID, response2);
                            });

                            progressTask.Start();
                            return true;
                        }
                    }
                }


                // The error packet goes only to non-scheduler channels and only for the antivirus
                // and tuneup features. Every other outcome, including a failed check whose last
                // success is less than 24 hours old, sends 'up to date'.
                if (!response2.IsSuccess && !success)
                {
                    if (ChannelID != Protocol.Schedular.SchedularChannelID)
                    {
                        if (_featureType == FeatureType.AntiVirusFeature || _featureType == FeatureType.TuneupFeature)
                            updaterPacket.SendErrorPacket(Protocol.Updater.SubTypeProductUpdate, ChannelID, ResourceMgr.Instance.GetStringValue("JID_UpdateFailedCheckConnection", ""));
                    }
                }
                else
                {
                    updaterPacket.SendCompletedPacket(Protocol.Updater.SubTypeProductUpdate, ChannelID, ResourceMgr.Instance.GetStringValue("JID_ProductUpToDate", ""), false, ""); // update lastcheck always when the result is ProductUpToDate
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_updateNow Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// An Unknown component needs no subscription check and is always entitled, with an empty
        /// reason. Otherwise EntitlementMgr decides, and a null data argument is sent as
        /// "Anonymous". On a refusal, the manager's reason key is turned into display text, looked
        /// up with an empty default.
        /// </summary>
        protected bool _isEntitled(string data, out string reason)
        {
            reason = string.Empty;
            string EntitlementMgrReason = string.Empty;
            if (_entitlementComp == EntitlementComp.Unknown) // true for trial && Tuneup , others with no Subscription Dependency
                return true;

            var ret = EntitlementMgr.IsEntitled(_productType, _entitlementComp, data ?? "Anonymous", false, out EntitlementMgrReason);
            if (!ret)
                reason = ResourceMgr.Instance.GetStringValue(EntitlementMgrReason, "");

            return ret;
        }


        /// <summary>
        /// Read as ticks from the given key; 0 means never and maps to DateTime.MinValue.
        /// </summary>
        protected DateTime GetLastOnDEmandScanTime(string featureReg)
        {
            var result = RegHelper.GetLongValue(featureReg, GlobalVar.LastOnDemandScanTimeRegVal, 0);
            return result == 0 ? DateTime.MinValue : new DateTime(result);
        }

        /// <summary>
        /// Builds the notification lines for a feature's statistics. When the status is not
        /// secured, each remediation becomes a line: Renew gives an expired notice at zero or fewer
        /// days left and a near-expiration notice otherwise. StartService and StatusNotification
        /// each add one line and stop the loop, Worked is skipped, and any other command adds an
        /// error line. Warnings are used only when this produces nothing, and titles are then
        /// folded into the text. An exception is logged and whatever was built is returned.
        /// </summary>
        protected List<ReportLineNotificationCenter> _getStatsCommon(FeatureStatistics featureStat)
        {
            List<ReportLineNotificationCenter> results = new List<ReportLineNotificationCenter>();

            try
            {
                // A secured status skips straight to the warnings.
                if (!featureStat.Status.IsSecured)
                {
                    foreach (var remediation in featureStat.Status.RemediationList)
                    {
                        if (remediation.Key == RemediationCommand.Renew)
                        {
                            if(featureStat.Status.DaysToExpiration <= 0)
                                results.Add(NotificationBuilder.Subscription.GetExpiredNotification(_productType,_featureType, featureStat.Status.DaysToExpiration));
                            else
                                results.Add(NotificationBuilder.Subscription.GetNearExpirationNotification(_productType, _featureType, featureStat.Status.DaysToExpiration));
                        } 
                        else if(remediation.Key == RemediationCommand.StartService)
                        {
                            // Only the StartService notification carries the serialised list of
                            // hosting services.
                            results.Add(NotificationBuilder.FeatureError.GetErrorNotification(_productType, _featureType, remediation.Key, -1, _hostingServicesSerialized));
                            break;
                        }
                        else if (remediation.Key == RemediationCommand.StatusNotification)
                        {
                            results.Add(NotificationBuilder.FeatureError.GetErrorNotification(_productType, _featureType, remediation.Key, -1, ""));
                            break;
                        }
                        else if (remediation.Key != RemediationCommand.Worked)
                        {
                            results.Add(NotificationBuilder.FeatureError.GetErrorNotification(_productType, _featureType, remediation.Key, -1, ""));
                        }
                    }
                }

                if (results.Count == 0)
                {
                    results = GetWarnings();

                    // RemoveRange(1, Count - 1) keeps only the first warning, so three warnings
                    // become one.
                    if (results?.Count > 0) // currently leave 1 item per state
                        results.RemoveRange(1, results.Count - 1);
                }

                // prepend title to text, easier than changing every client code
                if (results?.Count > 0)
                {
                    foreach (var item in results)
                    {
                        // The title and text are joined with a CRLF, and a period is added only
                        // when the title lacks one. "Expired" becomes "Expired." followed by the
                        // text, while "Expired." is used as it is.
                        if (!string.IsNullOrEmpty(item.Title))
                            item.Text = item.Title + (item.Title.EndsWith(".") ? "" : ".") + "\r\n" + item.Text;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(String.Format("_getStatsCommon Error:{0}, featureType:{1}", ex.Message, _featureType));
            }

            return results;
        }

        /// <summary>
        /// Asks the scanner to add the given exclusions and waits on a fresh channel for its reply.
        /// The item list travels in an encrypted file whose path the packet carries, and the inline
        /// dump is replaced by an empty JSON array. Returns true only if the queue write succeeds,
        /// a reply arrives within waitTimeSpan, and any reply packet present reports Succeeded.
        /// exclusionsFailedCount comes from the reply and otherwise stays 0. The channel entry is
        /// removed from the shared manager on every path.
        /// </summary>
        protected bool _addExcludedItems(string by, List<CDLPExcludeItem> cdlpExcludeItems, bool byReportExclude, TimeSpan waitTimeSpan, out uint exclusionsFailedCount)
        {
            bool ret = false;
            exclusionsFailedCount = 0;
            GenericPacket packet = null;
            try
            {
                // A null list throws into the catch, which logs the error and returns false.
                if (cdlpExcludeItems == null)
                    throw new Exception("cdlpExcludeItems cannot be null");

                Logger.Instance.Trace(String.Format("AntivirusFeature _addExcludedItems {0} - There are {1} items to exclude.", by, cdlpExcludeItems));

                packet = new GenericPacket(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeAddExcludeRequest, Guid.NewGuid().ToString());
                packet.AddValue(Protocol.AVScanner.ExcludeDump, NewtonsoftHelper.SerializesObject(cdlpExcludeItems));
                packet.AddBooleanValue("ByReportExclude", byReportExclude);

                // to avoid MSMQ limitations, save as file and give AVScanner a file path
                string savedFeatureFile = Path.Combine(Directories.GetSavedPacketsFolder(), string.Format("addExcludedItems_RemediateScan_{0}.json", Guid.NewGuid()));
                // The file is saved with the full list before the dump is replaced, so the file
                // holds the items and the queued packet stays small.
                packet.Save(savedFeatureFile, true);
                packet.AddValue(Protocol.AVScanner.ExcludeDump, "[]");
                packet.AddValue(Protocol.ReservedSavedPacketFilePath, savedFeatureFile);
                packet.AddBooleanValue(Protocol.ReservedContentEncrypted, true);

                // The pending-reply entry is created before the queue write, so it already exists
                // when a reply for this channel comes back.
                var asyncData = new AsyncData(packet.channelid);
                _asyncManager.Create(asyncData);

                ret = packet.WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, packet.channelid);

                Logger.Instance.Trace(String.Format("AntivirusFeature _addExcludedItems {0} - WriteOnceW result for AddExcludedItems request:{1}", by, ret));
                if (ret)
                {
                    Logger.Instance.Trace(String.Format("AntivirusFeature _addExcludedItems {0} - Waiting for AddExcludedItems result from the scanner...", by));
                    // Wait returns false on timeout; ret then stays false and no reply is read.
                    ret = asyncData.Wait(waitTimeSpan);
                    Logger.Instance.Trace(String.Format("AntivirusFeature _addExcludedItems {0} - AddExcludedItems result from the scanner:{1}", by, ret));
                    if (ret)
                    {
                        // The entry is fetched from the shared manager again by channel ID, and
                        // only its first data item is parsed as the reply.
                        asyncData = _asyncManager.TryGetValue(packet.channelid);
                        if (asyncData?.ListData?.Count > 0)
                        {
                            var responsePacket = new GenericPacket(asyncData?.ListData.ElementAt(0));
                            ret = responsePacket.Result == Protocol.Result.Succeeded;
                            exclusionsFailedCount = (uint)responsePacket.GetIntValue("ExclusionsFailedCount", 0);
                            Logger.Instance.Trace(String.Format("AntivirusFeature _addExcludedItems {0} - AddExcludedItems API result from the scanner: 'exclusionsFailedCount':{1}", by, exclusionsFailedCount));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("AntivirusFeature _addExcludedItems " + by + " - Error:" + ex.Message);
            }

            // Runs whether or not an exception occurred, so the shared manager does not keep
            // entries for abandoned channels.
            if (packet != null)
            {
                _asyncManager?.Remove(packet.channelid);
            }
            return ret;
        }

        /// <summary>
        /// Requests the scanner's current WSA settings and waits up to waitTimeSpan for the reply
        /// on a new channel. Unlike the add and set calls, it still reads any reply data present
        /// after a timed-out wait. Returns the settings parsed from the reply's dump when the reply
        /// reports Succeeded and the dump is not empty; otherwise returns null. The elapsed time is
        /// logged and the channel entry is removed on every path.
        /// </summary>
        protected WSASettings _getWSASettings(string by, TimeSpan waitTimeSpan)
        {
            WSASettings wsaSettings = null;

            // The packet is built before the try, so the final removal and timing log can always
            // use its channel ID.
            GenericPacket packet = new GenericPacket(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeGetSettingsRequest, Guid.NewGuid().ToString());
            var dtStart = DateTime.Now;
            try
            {
                Logger.Instance.Trace("_getWSASettings invoked by - " + by);

                var asyncData = new AsyncData(packet.channelid);
                _asyncManager.Create(asyncData);


                bool written = packet.WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, packet.channelid);

                if (written)
                {
                    Logger.Instance.Trace("_getWSASettings " + by + " - channelid:" + packet.channelid + ", Waiting for response...");
                    if (!asyncData.Wait(waitTimeSpan))
                    {
                        Logger.Instance.Error("_getWSASettings " + by + " - channelid:" + packet.channelid + ", wait failed.");
                    }

                    asyncData = _asyncManager.TryGetValue(packet.channelid);

                    if (asyncData?.ListData?.Count > 0)
                    {
                        var responsePacket = GenericPacket.GetPacketEx(asyncData.ListData.ElementAt(0), false);
                        Logger.Instance.Debug("_getWSASettings " + by + " - channelid:" + responsePacket.channelid + ", recieved response, result:" + responsePacket.Result);
                        if (responsePacket.Result == Protocol.Result.Succeeded)
                        {
                            string json = responsePacket.GetValue(Protocol.AVScanner.SettingsDump, "");
                            // A separate copy is parsed only for logging. Its proxy is replaced by
                            // GetLogProxy's version before the copy is written to the trace.
                            var wsaSettingsLog = NewtonsoftHelper.DeserializeObject<WSASettings>(Encoding.UTF8.GetBytes(json), true, true);
                            wsaSettingsLog.proxy = wsaSettingsLog.proxy.GetLogProxy();
                            Logger.Instance.Trace("_getWSASettings " + by + " recieved:" + NewtonsoftHelper.SerializesObject(wsaSettingsLog));
                            if (!string.IsNullOrEmpty(json))
                            {
                                wsaSettings = NewtonsoftHelper.DeserializeObject<WSASettings>(json, true, false);
                            }
                        }
                        else
                        {
                            Logger.Instance.Error("_getWSASettings " + by + " - Scanner returned error:" + responsePacket.Result);
                        }
                    }
                }
                else
                {
                    Logger.Instance.Error("_getWSASettings " + by + " - Failed to send packet , channelid:" + packet.channelid);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_getWSASettings " + by + " - Error:" + ex.Message);
            }

            if (packet != null)
            {
                _asyncManager.Remove(packet.channelid);
            }

            var dtEnd = DateTime.Now;

            Logger.Instance.Trace($"_getWSASettings {by} - channelid:{packet.channelid}, Completed, Lasted:{(dtEnd - dtStart).TotalMilliseconds} Millisecond.");

            return wsaSettings; // wsa settings are public...
        }


        /// <summary>
        /// Sends new WSA settings to the scanner and waits for its answer, in the same way as
        /// _addExcludedItems. The settings go in an encrypted file, the inline dump becomes an
        /// empty array, a pending entry is created before the queue write, and the entry is removed
        /// at the end. Returns true only for a successful write, a reply in time, and a Succeeded
        /// result when reply data is present. Null settings are logged and give false.
        /// </summary>
        protected bool _setWSASettings(string by, WSASettings settings, TimeSpan waitTimeSpan)
        {
            bool ret = false;
            GenericPacket packet = new GenericPacket(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeSetSettingsRequest, Guid.NewGuid().ToString());
            var dtStart = DateTime.Now;
            try
            {
                if (settings == null)
                    throw new Exception("json cannot be null");

                string json = NewtonsoftHelper.SerializesObject(settings);
                // The log copy is parsed back from the JSON and its proxy passed through
                // GetLogProxy, so the trace shows that form while the JSON sent keeps the original
                // proxy.
                var wsaSettingsLog = NewtonsoftHelper.DeserializeObject<WSASettings>(Encoding.UTF8.GetBytes(json), true, true);
                wsaSettingsLog.proxy = wsaSettingsLog.proxy.GetLogProxy();

                Logger.Instance.Trace("_setWSASettings invoked by:" + by + " - Settings:" + NewtonsoftHelper.SerializesObject(wsaSettingsLog));

                packet.AddValue(Protocol.AVScanner.SettingsDump, json);

                // to avoid MSMQ limitations, save as file and give AVScanner a file path
                string savedFeatureFile = Path.Combine(Directories.GetSavedPacketsFolder(), string.Format("setWSASettings_{0}.json", Guid.NewGuid()));
                // As in _addExcludedItems, the file is saved with the real settings before the
                // inline dump is replaced by an empty array.
                packet.Save(savedFeatureFile, true);
                packet.AddValue(Protocol.AVScanner.SettingsDump, "[]");
                packet.AddValue(Protocol.ReservedSavedPacketFilePath, savedFeatureFile);
                packet.AddBooleanValue(Protocol.ReservedContentEncrypted, true);

                var asyncData = new AsyncData(packet.channelid);
                _asyncManager.Create(asyncData);


                ret = packet.WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, packet.channelid);

                Logger.Instance.Trace(String.Format("_setWSASettings {0} - WriteOnceW result for SetSettings request:{1}", by, ret));
                if (ret)
                {
                    Logger.Instance.Trace("_setWSASettings " + by + " - Waiting for SetSettings API result from the scanner...");
                    ret = asyncData.Wait(waitTimeSpan);
                    Logger.Instance.Trace(String.Format("_setWSASettings {0} - SetSettings API result from the scanner:{1}", by, ret));
                    if (ret)
                    {
                        asyncData = _asyncManager.TryGetValue(packet.channelid);
                        if (asyncData?.ListData?.Count > 0)
                        {
                            var responsePacket = new GenericPacket(asyncData?.ListData.ElementAt(0));
                            ret = responsePacket.Result == Protocol.Result.Succeeded;
                            Logger.Instance.Trace("_setWSASettings " + by + " - SetSettings API result from the scanner: " + responsePacket.Result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_setWSASettings " + by + " - Error:" + ex.Message);
            }

            if (packet != null)
            {
                _asyncManager?.Remove(packet.channelid);
            }

            var dtEnd = DateTime.Now;
            Logger.Instance.Trace($"_setWSASettings {by} - channelid:{packet.channelid}, Completed, Lasted:{(dtEnd - dtStart).TotalMilliseconds} Millisecond.");

            return ret;
        }

        /// <summary>
        /// Installs the backup component through _Install and reports progress on the requester's
        /// channel. A backup or restore response packet is built from the request and marked
        /// Running and Pending. Each installer callback message is copied into it and written to
        /// the high-priority control-center queue when the packet has a channel ID. On failure,
        /// error holds the last progress message or a generic download-failure text.
        /// </summary>
        public bool InstallBackupFeature(string requestPacket, FeatureType featureType, out string error)
        {
            error = "";
            bool bSucceeded = false;
            try
            {
                Logger.Instance.Trace(string.Format("InstallBackupFeature invoked, featureType:{0}", featureType));

                FeatureInstallPacket installInfo = new FeatureInstallPacket();

                // hardcode to temporaty url if it was not was passed by user properties
                installInfo.URLs = new List<string>() { "https://downloads.example/consumer/apps/current/Milero/temp/MileroSetup.exe" };
                string regUID = "YOUR_REG_UID";
                string homeServer = "home.site9.milero.com";
                // The target is the brand folder under Program Files. The installer log goes to a
                // Milero folder under the logger root, which is created here when missing; a
                // failure to create it is ignored.
                string targetFolder = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles%"), GlobalVar.OVERALL_BRAND_NAME_NO_SPACES);
                string logPath = Path.Combine(Directories.GetLoggerRootFolder(), "Milero");
                try
                {
                    if (!Directory.Exists(logPath))
                        Directory.CreateDirectory(logPath);
                }
                catch { }

                // The installer arguments pass the registration ID, home server, target folder and
                // log path, with the path values wrapped in GlobalVar._slash, and request a silent
                // run.
                installInfo.InstallerArgs = "/reguid=" + regUID + " /homeserver=" + homeServer + " /targetinstallfolder=" + GlobalVar._slash + targetFolder + GlobalVar._slash + " /logfile=" + GlobalVar._slash + logPath + GlobalVar._slash + " /silent";

                installInfo.FeatureName = "Backup";
                // Only the Milero SDK type waits for an install already in progress; for other SDK
                // types, _Install returns at once when an install is already running.
                installInfo.WaitIfRunning = (_backupSDKType == BackupSDKType.Milero);
                installInfo.RunAsLoggedUser = true;


                GenericPacket response = null;
                // Backup feature types get a backup response that carries the request's backup
                // type; any other feature type is handled as a restore request.
                if (featureType == FeatureType.BackupFeature || featureType == FeatureType.BackupSAFeature)
                {
                    BackupRequestPacket backupReq = new BackupRequestPacket();
                    backupReq.GetPacket(requestPacket);

                    var backupResponse = new BackupResponsePacket(backupReq, "");
                    backupResponse.BackupType = backupReq.BackupType;
                    backupResponse.Status = Protocol.Status.Running;
                    backupResponse.Result = Protocol.Result.Pending;
                    // GetPacketEx turns the typed response into a GenericPacket whose
                    // DisplayMessage the callback can overwrite.
                    response = GenericPacket.GetPacketEx(backupResponse.ToJson(), false);
                }
                else
                {
                    GenericPacket restoreReq = new RestoreResponsePacket();
                    restoreReq.GetPacket(requestPacket);

                    var restoreResponse = new RestoreResponsePacket(restoreReq);
                    restoreResponse.Status = Protocol.Status.Running;
                    restoreResponse.Result = Protocol.Result.Pending;
                    response = GenericPacket.GetPacketEx(restoreResponse.ToJson(), false);
                }

                bool retVal;
                int exitCode;
                // The callback only updates and resends the response packet; when the packet has
                // no channel ID, the messages are dropped.
                bSucceeded = _Install(installInfo.ToJson(), out retVal, out exitCode, (FeatureInstallCallBackItem callback) =>
                {
                    if (!string.IsNullOrEmpty(response.channelid))
                    {
                        response.DisplayMessage = callback.Message;
                        response.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, response.channelid);
                    }
                });

                if (bSucceeded == false)
                {

                    Logger.Instance.Error(string.Format("InstallBackupFeature: Failed to download or install the backup feature, response.DisplayMessage:{0}, InstallerReturnCode:{1}, InstallerExitCode:{2}", response.DisplayMessage, retVal, exitCode));
                    if (!string.IsNullOrEmpty(response.DisplayMessage))
                    {
                        error = response.DisplayMessage;
                    }
                    else
                    {
                        error = ResourceMgr.Instance.GetStringValue("JID_FailedDownloadingBackupFeature", "");
                    }
                }
                else
                {
                    Logger.Instance.Trace(String.Format("InstallBackupFeature: Install RetValue:{0}, Install ExitCode:{1}", retVal, exitCode));
                    // A zero exit code together with a true installer return value sends the
                    // success message to the channel; any other combination fills error with both
                    // values.
                    if (exitCode == 0 && retVal != false)
                    {
                        bSucceeded = true;
                        if (!string.IsNullOrEmpty(response.channelid))
                        {
                            response.DisplayMessage = ResourceMgr.Instance.GetValue("JID_InstallationSucceeded");
                            response.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, response.channelid);
                            // Holds the caller for five seconds after the success message is
                            // queued.
                            Thread.Sleep(5000);
                        }
                    }
                    else
                    {
                        error = ResourceMgr.Instance.GetTokendStringValue("JID_InstallFailedErrNum", new List<string>() { retVal + "", exitCode + "" });
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("InstallBackupFeature Error:" + ex.Message);
            }

            return bSucceeded;
        }
        #endregion InstallSDK
        public bool IsDisabled()
        {
            return _disabled;
        }

        public void OnControllerReady()
        {
        }


        /// <summary>
        /// Install a feature in 2 steps
        /// First download
        /// Then Install
        /// </summary>
        /// <returns>true installation succeeded</returns>

        bool _Install(string data, out bool retCode, out int exitCode, Action<FeatureInstallCallBackItem> CallBack)
        {
            // Downloads the installer named in the request to a temp file, runs it, and reports
            // progress through CallBack. Only one install per downloaderKey runs at a time. A
            // second caller gets the running install's last message and either returns true at
            // once, or with WaitIfRunning waits for it and succeeds only on a true return value
            // and exit code 0. A failed download through a proxy is retried once without the
            // proxy. The temp file and the DownloadsManager entry are removed at the end.
            retCode = false;
            // int.MaxValue means the installer never ran, so a caller testing for exitCode == 0
            // sees a failure when the download failed.
            exitCode = int.MaxValue;

            bool bSucceeded = false;
            Downloader downloader = null;
            FeatureInstallPacket installInfo = null;
            bool exceptionThrown = false;
            bool abortInstall = false;
            string msiPath = "";
            EventWaitHandle waitHandle = null;
            try
            {
                // CallBack is required because every status report, including the error reports,
                // goes through it.
                if (CallBack == null)
                    throw new Exception("CallBack cannot be null");

                installInfo = FeatureInstallPacket.GetPacketEx(data);
                Logger.Instance.Warn(string.Format("{0}_{1} Install - Invoked with:{2}", _productType, _featureType, data));

                waitHandle = null;


                // GetCopy tells whether another call is already registered under this key; that
                // install's handle is then read under downloaderLocker.
                if (DownloadsManager.GetCopy(downloaderKey))
                {
                    lock (DownloadsManager.downloaderLocker)
                    {
                        waitHandle = DownloadsManager.downloaders[downloaderKey].eventResetEvent;
                    }
                }

                // A handle here means another caller is in the middle of an install under this
                // key.
                if (waitHandle != null) // if null create a new Downloader
                {
                    Logger.Instance.Warn(string.Format("{0}_{1} Install - Another install instance is already running.", _productType, _featureType));
                    CallBack.Invoke(new FeatureInstallCallBackItem() { Message = DownloadsManager.downloaders[downloaderKey].lastMessage });
                    if (installInfo.WaitIfRunning)
                    {
                        Logger.Instance.Warn(string.Format("{0}_{1} Install - Waiting for the other install instance to complete...", _productType, _featureType));

                        // Wait for the other caller to complete Instaling, the other thread is responsible for removinfg from DownloadsManager in finally
                        waitHandle.WaitOne();

                        // Read flags of the completed Install process
                        lock (DownloadsManager.downloaderLocker)
                        {
                            retCode = DownloadsManager.downloaders[downloaderKey].installerReturnCode;
                            exitCode = DownloadsManager.downloaders[downloaderKey].installerExitCode;
                        }
                        Logger.Instance.Warn(string.Format("{0}_{1} Install - The other downloading instance completed with retCode:{2}, exitCode:{3}", _productType, _featureType, retCode, exitCode));

                        DownloadsManager.Remove(downloaderKey, false);
                        return (retCode && exitCode == 0);    // retCode == true - probebly means instalation succeeded & then we can update/scan
                    }

                    // Without WaitIfRunning the second caller returns success without waiting for
                    // the running install's outcome.
                    return true;
                }

                Logger.Instance.Trace(string.Format("{0}_{1} Install - FeatureName:{2}, url:{3}, installArgs:{4}, RunAsLoggedUser:{5}", _productType, _featureType, installInfo.FeatureName, NewtonsoftHelper.SerializesObject(installInfo.URLs), installInfo.InstallerArgs, installInfo.RunAsLoggedUser));

                // These request checks throw into the catch, which reports a download-failed
                // message containing the exception text.
                if (installInfo.URLs?.Count == 0)
                    throw new Exception("URLs cannot be empty or null");

                if (string.IsNullOrEmpty(installInfo.InstallerArgs))
                    throw new Exception("Install args cannot be empty or null");

                if (string.IsNullOrEmpty(installInfo.FeatureName))
                    throw new Exception("Feature name cannot be empty or null");

                // Only the first URL is used.
                var url = installInfo.URLs.ElementAt(0);

                // A random file name in the temp folder keeps concurrent or leftover downloads
                // from colliding.
                msiPath = Path.Combine(Path.GetTempPath(), GlobalVar.BRAND_NAME_NO_SPACES + "_BackupFeature_" + Path.GetRandomFileName() + ".exe");
                Logger.Instance.Trace(string.Format("{0}_{1} Install - trgFilePath:{2}", _productType, _featureType, msiPath));

                // Registering the downloader under the key is what lets later callers see this
                // install as running. The downloader is created with the WSA proxy, if any.
                lock (DownloadsManager.downloaderLocker)
                {
                    DownloadsManager.downloaders[downloaderKey] = new DownloadsManager.DownloaderObject() { lastMessage = ResourceMgr.Instance.GetValue("JID_FeatureInstallInProgress"), downloader = new Downloader() { WebProxy = ProxyHelper.GetWSAProxy() } };
                    downloader = DownloadsManager.downloaders[downloaderKey].downloader;

                    if (downloader.WebProxy != null)
                    {
                        Logger.Instance.Warn(string.Format("{0}_{1} Install - Proxy is enabled", _productType, _featureType));
                    }

                }

                // Progress is shown in whole megabytes by integer division: 5,500,000 of
                // 12,000,000 bytes shows as 5 of 11.
                downloader._downloadProgressChanged += (object sender, DownloadProgressChangedEventArgs e) =>
                {

                    try
                    {
                        string message = ResourceMgr.Instance.GetTokendStringValue("JID_DownloaderProgressMsg", new List<string>() { (e.BytesReceived / 1024 / 1024).ToString(), (e.TotalBytesToReceive / 1024 / 1024).ToString() });
                        CallBack.Invoke(new FeatureInstallCallBackItem() { Message = message });
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("_Install - Download callback error:" + ex.Message);
                    }
                };



                // First download the file
                bool succ = downloader.Download(url, msiPath, false);
                if (!succ)
                {
                    Logger.Instance.Error(string.Format("{0}_{1} Install - Failed downloading:{2} ,trg file path:{3}, CancledByCaller:{4}", _productType, _featureType, url, msiPath, downloader.CancledByCaller));

                    // The partial file is deleted before any retry.
                    try { File.Delete(msiPath); } catch { } // delete file on failure

                    // A cancellation by the caller ends the attempt with a 'cancelled' message and
                    // no retry.
                    if (downloader.CancledByCaller) // the only case when we can't override
                    {
                        CallBack.Invoke(new FeatureInstallCallBackItem() { Message = ResourceMgr.Instance.GetValue("JID_DownloadCancled") });
                        abortInstall = true;
                    }
                    else if (downloader.WebProxy != null) // try one more time, without the proxy
                    {
                        // A failure through a proxy gets one more attempt without the proxy after
                        // a five-second pause, writing to the same temp path.
                        Logger.Instance.Warn(string.Format("{0}_{1} Install - Proxy is enabled, will attempt downloading without a proxy...", _productType, _featureType));
                        downloader.WebProxy = null;
                        CallBack.Invoke(new FeatureInstallCallBackItem() { Message = ResourceMgr.Instance.GetValue("JID_DownloadFailedNoProxy") });
                        Thread.Sleep(5000);
                        if (!downloader.Download(url, msiPath, true))
                        {
                            Logger.Instance.Error(string.Format("{0}_{1} Install - Downloading without a proxy failed.", _productType, _featureType));
                            abortInstall = true;
                        }
                        else
                        {
                            bSucceeded = true;
                            Logger.Instance.Warn(string.Format("{0}_{1} Install - Downloading without a proxy succedded.", _productType, _featureType));
                        }

                    }
                    else // no proxy mode
                        abortInstall = true;
                }
                else
                {
                    bSucceeded = true;
                }

            }
            catch (Exception ex)
            {
                // exceptionThrown prevents the generic 'check connection' message later, because
                // this catch has already reported the error text.
                exceptionThrown = true;
                Logger.Instance.Error(string.Format("{0}_{1} Install - Error:{2}", _productType, _featureType, ex.Message));
                CallBack.Invoke(new FeatureInstallCallBackItem() { Message = ResourceMgr.Instance.GetTokendStringValue("JID_DownloadFailedErrStr", new List<string>() { ex.Message }) });
            }

            // A cancellation noticed after the download stops the installer from running and turns
            // the result into false.
            if (!abortInstall && downloader.CancledByCaller)
            {
                Logger.Instance.Warn(string.Format("{0}_{1} Install - Download cancled by user.", _productType, _featureType));
                CallBack.Invoke(new FeatureInstallCallBackItem() { Message = ResourceMgr.Instance.GetValue("JID_DownloadCancled") });
                bSucceeded = false;
            }
            else if (!abortInstall)
            {
                try
                {

                    // Then install it
                    if (bSucceeded != true)
                    {
                        if (!exceptionThrown)
                        {
                            CallBack.Invoke(new FeatureInstallCallBackItem() { Message = ResourceMgr.Instance.GetValue("JID_DownloadFailedCheckConnection") });
                        }
                    }
                    else
                    {

                        // While the installer runs, a task posts an 'installing' message every 500
                        // ms until this key's eventResetEvent is signalled.
                        waitHandle = null;

                        lock (DownloadsManager.downloaderLocker)
                        {
                            waitHandle = DownloadsManager.downloaders[downloaderKey].eventResetEvent;
                            DownloadsManager.downloaders[downloaderKey].task = new Task(() =>
                            {
                                const int timeoutMs = 500;
                                int ticks = 0, roll = 0;

                                while (!waitHandle.WaitOne(timeoutMs))
                                {
                                    // roll cycles through 1, 2, 3 and 0, so the message shows one,
                                    // two, three and then no dots, repeating.
                                    roll = ++ticks % 4;
                                    string message = ResourceMgr.Instance.GetTokendStringValue("JID_InstallingFeatureMsg", new List<string>() { string.Concat(Enumerable.Repeat(".", roll)) });
                                    CallBack.Invoke(new FeatureInstallCallBackItem() { Message = message });
                                }

                                Logger.Instance.Trace(string.Format("{0}_{1} Install - Installer progress thread completed.", _productType, _featureType));
                            });
                            DownloadsManager.downloaders[downloaderKey].task.Start();
                        }

                        Logger.Instance.Trace(string.Format("{0}_{1} Install - Running {2} with args:{3}...", _productType, _featureType, msiPath, installInfo.InstallerArgs));
                        // With RunAsLoggedUser, the quoted installer path and its arguments go
                        // through the privileged helper; otherwise the process helper runs the
                        // installer directly. Both return the exit code through their out
                        // parameter.
                        if (installInfo.RunAsLoggedUser)
                        {
                            retCode = ProcessHelper.ExecutePrivilegedProcess("\"" + msiPath + "\" " + installInfo.InstallerArgs, -1, out exitCode, true, 0);
                        }
                        else
                        {
                            retCode = ProcessHelper.ExecuteProcess(msiPath, installInfo.InstallerArgs, out exitCode);
                        }


                        Logger.Instance.Trace(string.Format("{0}_{1} Install - Running completed, retCode:{2}, exitCode:{3}", _productType, _featureType, retCode, exitCode));

                        // The codes are stored in the shared entry so that a waiting second caller
                        // can read them after the handle is signalled.
                        lock (DownloadsManager.downloaderLocker)
                        {
                            DownloadsManager.downloaders[downloaderKey].installerExitCode = exitCode;
                            DownloadsManager.downloaders[downloaderKey].installerReturnCode = retCode;
                        }

                        CallBack.Invoke(new FeatureInstallCallBackItem() { InstallerExitCode = exitCode, InstallerReturnCode = bSucceeded });


                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(string.Format("{0}_{1} Install - Error:{2}", _productType, _featureType, ex.Message));
                    CallBack.Invoke(new FeatureInstallCallBackItem() { Message = ResourceMgr.Instance.GetTokendStringValue("JID_InstallFailedErrStr", new List<string>() { ex.Message }) });
                    // An exception while running the installer is reported through CallBack and
                    // makes the result false.
                    bSucceeded = false;
                }
            }

            // Runs after success, failure or cancellation, and is followed by deleting the temp
            // installer file. Callers that found another install running returned earlier and
            // never reach this point.
            DownloadsManager.Remove(downloaderKey, true);
            if (!string.IsNullOrEmpty(msiPath))
            {
                try { File.Delete(msiPath); } catch { } // delete file on failure
            }

            return bSucceeded;

            // retCode & exitCode are to note the specific installation errors passed to installerResult
            // bSucceeded & DownloadPath is to valdiate download or installation exceptions are respectively thrown...
        }
    }
}
