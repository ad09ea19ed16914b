/*
 * Runs one backup feature on top of BaseFeature and picks its behaviour from _backupSDKType.
 * InfraScale gets a backup client, starts the backup server, and creates a default policy and
 * scheduled task. Milero gets only a client and a cache refresh, and every other type starts
 * nothing and sends scan requests to a launched UI. A backup request enters through ScanNow, which
 * is called by callers, the scheduler or SecureNow. ScanNow claims _currentChannelID under the
 * instance lock and hands the job to _scanNow on a task; _scanNow reports progress to the
 * control-center queue, releases the claim at its Exit label and schedules cache refreshes.
 * OnStart must come first because it sets the client, task ID, registry name and restore feature
 * that later calls read, and OnStop sets _stopped so that the background loops end.
 */
using Jalvivik.BackupRestore;
using Jalvivik.Common;
using Jalvivik.DAL;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule.Packets.NotificationCenter;
using Jalvivik.ObjectModule.TaskSchedular;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using static Jalvivik.Common.ServiceHelper;

namespace Jalvivik.Features
{
    public class BackupBase : BaseFeature
    {
        #region ANCHOR - Data Memebers
        /// <summary>
        /// Empty while no backup job runs. ScanNow checks it and sets it inside one lock (this)
        /// block, so only one job runs at a time. _scanNow clears it at Exit, and OnStop cancels
        /// the client scan only while it is non-empty.
        /// </summary>
        string _currentChannelID = string.Empty;
        AutoResetEvent backupCompletedEvent = new AutoResetEvent(false);
        BackupAccountProperties backupAccountProperties = new BackupAccountProperties();
        string _lastScanStatsCachedFile = string.Empty;
        /// <summary>
        /// Starts as a new ROI so that GetStatistics can read filesuploaded and bytesuploaded
        /// before the first refresh. Each refresh replaces the whole reference and never merges
        /// into it.
        /// </summary>
        ROI _cachedROI = new ROI();
        /// <summary>
        /// Quick-report lines from the last successful refresh. They are compared in order with
        /// SequenceEqual, so the same lines in a different order count as a change.
        /// </summary>
        List<string> _cachedOverview = new List<string>();
        /// <summary>
        /// Statistics held for the StandAloneMilero updater. They are read and written only through
        /// SAMileroCachedOverView, which copies the dictionary both ways.
        /// </summary>
        Dictionary<string, string> _saMileroCachedOverview = new Dictionary<string, string>();
        /// <summary>
        /// The task that runs _scanNow for the current job. OnStop hands it to the caller's task
        /// list so that shutdown can wait for it.
        /// </summary>
        Task _scanTask;
        /// <summary>
        /// Set to true once the cloud has been asked for the last backup time, or once a local time
        /// was found. Later refreshes then skip the cloud query, including after a failed or empty
        /// cloud answer.
        /// </summary>
        bool _lastBacktimeRestored;

        #endregion ANCHOR - Data Memebers

        #region ANCHOR - Properties
        /// <summary>
        /// The getter and setter only swap the reference under lock (this). The ROI object itself
        /// is shared with callers. This lock uses the same monitor as GetPolicies, SetPolicies,
        /// ScanNow and OnStop, so an access waits while any of them holds it.
        /// </summary>
        public Jalvivik.ObjectModule.Backup.ROI CachedROI
        {
            get
            {
                lock (this)
                {
                    return _cachedROI;
                }
            }
            set
            {
                lock (this)
                {
                    _cachedROI = value;
                }
            }
        }

        /// <summary>
        /// Returns the stored list itself, not a copy. GetStatistics puts this same instance into
        /// OverviewCommonData.QuickReport, and a refresh replaces the reference rather than editing
        /// the list.
        /// </summary>
        public List<string> CachedOverView
        {
            get
            {
                lock (this)
                {
                    return _cachedOverview;
                }
            }
            set
            {
                lock (this)
                {
                    _cachedOverview = value;
                }
            }
        }


        /// <summary>
        /// Both accessors copy the dictionary. A caller that changes a returned dictionary does not
        /// change the cache, and a stored value is not affected when the caller later changes its
        /// source.
        /// </summary>
        public Dictionary<string, string> SAMileroCachedOverView
        {
            get
            {
                lock (this)
                {

                    // The copy is made inside the lock, so a reader never sees a dictionary that
                    // the setter is still building.
                    return new Dictionary<string, string>(_saMileroCachedOverview);
                }
            }
            set
            {
                lock (this)
                {
                    _saMileroCachedOverview = new Dictionary<string, string>(value);
                }
            }
        }

        /// <summary>
        /// Counts cache refreshes that came back without an overview or without an ROI.
        /// int.MaxValue is a sentinel meaning both were obtained once, and it stops all further
        /// counting. OnSchedulerNotify retries the refresh only while this value is 1 to 3.
        /// </summary>
        int _overviewPageAttempts;
        public int OverviewPageAttempts
        {
            get
            {
                lock (this)
                {
                    return _overviewPageAttempts;
                }
            }
            set
            {
                lock (this)
                {
                    _overviewPageAttempts = value;
                }
            }
        }

        /// <summary>
        /// Name of the registry value under GlobalVar.BackupRootKey that holds the last backup time
        /// as ticks. OnStart chooses it by feature type, and the cache refresh writes it when it
        /// restores the time from the cloud.
        /// </summary>
        public string LastBackTimeRegKeyName
        {
            get
            {
                return _lastBackTimeRegKeyName;
            }
            set
            {
                _lastBackTimeRegKeyName = value;
            }
        }

        //---------------------------------
        BackupRestore.IBaseBackupClient _backupClient;

        /// <summary>
        /// The cache refresh runs only for InfraScale and sdk_Milero. For every other SDK type
        /// this does nothing.
        /// </summary>
        void _updateCache(string by, int millisecondsTimeout = 60000)
        {

            // The StandAloneMilero branch does nothing, and types other than the three named here
            // also fall through with no effect.
            if (_backupSDKType == BackupSDKType.StandAloneMilero)
            {
            }
            else if (_backupSDKType == BackupSDKType.Milero || _backupSDKType == BackupSDKType.InfraScale)
            {
                // millisecondsTimeout is a delay before the fetch, not a limit on it. For example,
                // OnStart passes 0 so the fetch happens at once, change handlers pass 1000, and
                // _scanNow queues two refreshes at 60000 and 360000, one and six minutes after a
                // job.
                _updateInfraScaleCache(by, millisecondsTimeout);
            }
        }

        /// <summary>
        /// Worker that reloads client statistics each time _saMileroEvent is set. It raises a
        /// status change when the set of entries differs in either direction, meaning added,
        /// removed or changed values. OnStop sets the event and _stopped to end the loop.
        /// </summary>
        void ____saMileroCacheUpdater()
        {
            // A second call returns at once because the event already exists, so only one updater
            // task is ever started per instance.
            if (_saMileroEvent != null) return;
            _saMileroEvent = new AutoResetEvent(false);

            _saMileroTask = new Task(() =>
            {
                try
                {
                    Logger.Instance.Trace($"_saMileroCacheUpdater - Started.");
                    Dictionary<string, string> stats = null;
                    while (!_stopped)
                    {

                        // Blocks until another caller sets the event. Because it is an
                        // AutoResetEvent, several Set calls made before the wait wake the loop
                        // only once.
                        _saMileroEvent.WaitOne();

                        // Checked again after waking, because OnStop sets the event only to
                        // release this wait. Without this check the loop would fetch statistics
                        // during shutdown.
                        if (_stopped) break;

                        stats = _backupClient?.GetStatistics();

                        // Except on KeyValuePair entries compares key and value together, so both
                        // directions are needed. For example, if the cache is {a:1} and stats are
                        // {a:2}, the first check yields (a,2); if the cache is {a:1,b:1} and stats
                        // are {a:1}, only the second check yields (b,1).
                        var diff1 = stats.Except(this.SAMileroCachedOverView).Any();
                        var diff2 = this.SAMileroCachedOverView.Except(stats).Any();

                        // Stored before the status change is raised, so whatever
                        // _onSecureStatusChange reads already holds the new statistics.
                        this.SAMileroCachedOverView = stats;

                        if (diff1 || diff2)
                        {
                            _onSecureStatusChange("_saMileroCacheUpdater", false, true);
                        }
                    }

                    Logger.Instance.Trace($"_saMileroCacheUpdater - Completed.");

                }
                catch (Exception)
                {
                }

            });
            _saMileroTask.Start();

        }

        /// <summary>
        /// Each call starts its own delayed task. Calls that overlap, for example from
        /// OnSettingsChange and after a scan, run side by side. They share state only through the
        /// locked cache properties, OverviewPageAttempts and _lastBacktimeRestored.
        /// </summary>
        void _updateInfraScaleCache(string by, int millisecondsTimeout = 60000)
        {

            // The token source is local and is cancelled only after the task body has run. The
            // wait below therefore always lasts the full timeout, and the IsCancellationRequested
            // checks matter only as part of the _stopped exits.
            var cancelATTokenSource = new CancellationTokenSource();
            CancellationToken cancelToken = cancelATTokenSource.Token;

            new Task(() =>
            {
                try
                {
                    // to avoid hitting the portal at the same time we are hitting it in SecureStatus

                    {
                        List<string> currentOverview = null;
                        ROI currentROI = null;

                        bool changed = false;

                        // Waits with the caller's delay before touching the portal. With 0 the
                        // fetch starts immediately.
                        cancelToken.WaitHandle.WaitOne(millisecondsTimeout);

                        if (!_stopped && !cancelToken.IsCancellationRequested)
                        {

                            // Both flags start false. changed tracks whether the overview or the
                            // ROI differs from the cache, and report also covers a restored last
                            // backup time.
                            bool report = changed = false;

                            // GetQuickReport returns null only when the account status call
                            // returned null. An empty list, which comes back when the product was
                            // never activated, is still stored and compared. For example, a cached
                            // ["x"] against a new [] counts as changed.
                            currentOverview = GetQuickReport(QuickReportFilter.millennialdays.ToString());


                            if (currentOverview != null)
                            {
                                changed |= !CachedOverView.SequenceEqual((IEnumerable<string>)currentOverview);
                                CachedOverView = currentOverview;
                            }

                            // Each such check lets OnStop end a refresh between the slow portal
                            // calls, without waiting for the rest of the body.
                            if (_stopped || cancelToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // The ROI is always stored when it is not null, but it is compared
                            // only if the overview did not already change, because one difference
                            // is enough to report.
                            currentROI = BackupServer.Instance.getROI(_productType);
                            if (currentROI != null)
                            {
                                if (!changed)
                                {
                                    changed |= !currentROI.IsEqual(CachedROI);
                                }
                                CachedROI = currentROI;
                            }

                            if (changed)
                            {
                                report = true;
                            }

                            // Trace: first refresh with a null overview gives 1; OnSchedulerNotify
                            // then retries at 1, 2 and 3; a fourth failure gives 4 and ends the
                            // timer retries. Once both overview and ROI are non-null, the value
                            // becomes int.MaxValue and stays there.
                            if (OverviewPageAttempts != int.MaxValue)
                            {
                                if (currentOverview == null || currentROI == null)
                                    OverviewPageAttempts++;

                                if (currentOverview != null && currentROI != null)
                                    OverviewPageAttempts = int.MaxValue;
                            }


                            if (_stopped || cancelToken.IsCancellationRequested)
                            {
                                return;
                            }


                            // Restores the last backup time from the cloud at most once per
                            // instance. This applies only when the local registry value yields
                            // DateTime.MinValue, meaning no time is stored.
                            if (!_lastBacktimeRestored)
                            {
                                var reason = string.Empty;
                                // refresh lastbackup time only if we still did not retrieve from cloud and the local last time we found is empty.
                                if (GetLastSecureTime() == DateTime.MinValue)
                                {
                                    // If not entitled, _lastBacktimeRestored stays false, so a
                                    // later refresh tries again once entitlement is granted.
                                    if (IsEntitled(null, out reason))
                                    {
                                        // Set before the cloud call, so an empty result or a
                                        // thrown exception is not retried on later refreshes.
                                        _lastBacktimeRestored = true;

                                        var lastScan = BackupServer.Instance.GetLastBackupTimeFromCloud();
                                        if (lastScan != null && lastScan.HasValue)
                                        {
                                            // Checked again because a backup that finished during
                                            // the cloud call may already have written a local
                                            // time, and that newer value must not be overwritten.
                                            if (GetLastSecureTime() == DateTime.MinValue)
                                            {
                                                Logger.Instance.Warn($"Last backup time retrieved from cloud : {lastScan.Value}", false);

                                                // Stored as ticks. A zero-tick result is written
                                                // too, but it does not trigger a status change.
                                                RegHelper.SetLongValue(GlobalVar.BackupRootKey, LastBackTimeRegKeyName, lastScan.Value.Ticks);
                                                if (lastScan.Value.Ticks != 0)
                                                {
                                                    report = true;
                                                }
                                            }

                                        }
                                    }
                                }
                                else
                                {
                                    // A local time already exists, so the cloud is never asked.
                                    _lastBacktimeRestored = true;
                                }
                            }

                            if (_stopped || cancelToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // The status change carries the caller's label, for example
                            // "ScanNow.Delayed" or "OnSchedulerNotify-2".
                            if (report)
                            {
                                _onSecureStatusChange(by, false, true);
                            }

                        }
                    }

                }
                catch (Exception)
                { }


                // Cancel and Dispose each have their own try, so a failure in Cancel still lets
                // Dispose run.
                try
                {
                    cancelATTokenSource?.Cancel();
                }
                catch (Exception)
                {
                }
                try
                {
                    cancelATTokenSource?.Dispose();
                }
                catch (Exception)
                {
                }


            }, cancelToken).Start();

        }
        #endregion ANCHOR - Properties

        #region ANCHOR - Methods - Public
        /// <summary>
        /// The cancel work runs on a background task, so the method returns true as soon as that
        /// task is queued. The real outcome only reaches the log.
        /// </summary>
        public override bool CancelScanNow(string channelid)
        {
            bool bRes = false;
            try
            {
                Logger.Instance.Trace($"CancelScanNow requested for {channelid}");

                new Task(() =>
                {

                    try
                    {
                        // Pending downloads are cancelled first, whether or not a scan client
                        // exists.
                        BaseFeatureCancelDownload(_productType, _featureType);

                        // SecureNowProperties.Cancled acts as a one-shot flag.
                        // _backupClient__onBeforeBackup and _scanNow read it before a scan starts,
                        // and _scanNow copies it into the failure response as Aborted. A second
                        // cancel while it is set does not reach the client and takes the logging
                        // branch below.
                        if (_backupClient != null && !SecureNowProperties.Cancled)
                        {
                            SecureNowProperties.Cancled = true;
                            _backupClient.CancelScanNow(channelid);
                            bRes = true;
                        }
                        else
                        {
                            Logger.Instance.Error("CancelScanNow - unable to get handle to _backupclient", false);
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("CancelScanNow Error - " + e.Message, false);
                    }
                }).Start();


                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message, false);
                bRes = false;
            }
            return bRes;
        }

        public override bool CancelUpdateNow(string channelid)
        {
            throw new NotImplementedException();
        }

        public override bool Configure(string data)
        {
            throw new NotImplementedException();
        }

        public override string GetProperties(bool refresh)
        {
            // The refresh flag is passed to the backup server, and the properties it returns are
            // serialized to JSON.
            return SerializationHelper.ToJsonDocument(BackupServer.Instance.GetBackupAccountProperties(refresh));
        }

        public override string GetDescription()
        {
            return GlobalVar.BRAND_NAME_NO_SPACES + "-BackupFeature";
        }

        /// <summary>
        /// Returns a new empty list for any input.
        /// </summary>
        public override List<string> GetFullReport(string data)
        {
            var list = new List<string>();
            return list;
        }

        /// <summary>
        /// Only totalsperday and historylog are handled. Any other type, and any exception, gives
        /// an empty list. sdk_MileroNG is not supported and also gives an empty list.
        /// </summary>
        public override List<string> GetHistoryRecords(string data)
        {
            // The Summary report comes from BackupRestoreDAL for Milero and from the backup server
            // for the other types. The server call uses the filter's LastDays and the local
            // machine name.
            var list = new List<string>();

            var filter = NewtonsoftHelper.DeserializeObject<BackupReportFilter>(data, true);
            if (filter.DesiredReport == BackupReportType.Summary)
            {

                try
                {
                    if (_backupSDKType == BackupSDKType.StandAloneMilero)
                    {
                        Logger.Instance.Error($"GetHistoryRecords - Doesn't support {_backupSDKType}", true);
                        return list;
                    }
                    else if (_backupSDKType == BackupSDKType.Milero)
                    {
                        // Milero summary reports come from the local data layer, not from the
                        // backup server.
                        var xxx = BackupRestoreDAL.GetSummaryReport(filter);
                        list.Add(xxx);
                        return list;
                    }

                    // Reached for SDK types other than the two Milero ones. The report then
                    // comes from the backup server for this machine.
                    list.Add(BackupServer.Instance.GetHistoryTotalsPerDay(_productType, filter.LastDays, Environment.MachineName));
                    return list;
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("GetHistoryRecords Error - " + e.Message, false);
                }
            }
            else if (filter.DesiredReport == BackupReportType.History)
            {

                try
                {
                    if (_backupSDKType == BackupSDKType.StandAloneMilero)
                    {
                        Logger.Instance.Error($"GetHistoryRecords - Doesn't support {_backupSDKType}", true);
                        return list;
                    }
                    else if (_backupSDKType == BackupSDKType.Milero)
                    {
                        // Milero history is read locally, like the Milero summary above.
                        var xxx = BackupRestoreDAL.GetHistoryReport(filter);
                        list.Add(xxx);
                        return list;
                    }

                    // Same server path as the summary, but it returns the history report for
                    // filter.LastDays days on this machine.
                    list.Add(BackupServer.Instance.GetHistoryReport(_productType, filter.LastDays, Environment.MachineName));
                    return list;

                }
                catch (Exception e)
                {
                    Logger.Instance.Error("GetHistoryRecords Error - " + e.Message, false);
                }
            }


            // Reached for any other DesiredReport value and after a logged exception in either
            // branch.
            return new List<string>();
        }

        public override List<string> GetScanReport(string channelid)
        {
            throw new NotImplementedException();
        }

        public override List<string> GetInSecuredItems(string data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Set in OnStart to the suite or stand-alone backup task ID. Default task creation and
        /// GetPolicies read it.
        /// </summary>
        string _schedularTaskID = "";
        /// <summary>
        /// Mirrors whether the backup scheduled task is on. SetPolicies compares it with an
        /// incoming scheduler policy to decide whether a status change is needed.
        /// </summary>
        bool _scheduledTaskTurnedOn = false;
        string _lastBackTimeRegKeyName = "";
        /// <summary>
        /// Null until the first scheduler policy arrives in SetPolicies, and after that the last
        /// Protection value seen. The transition between old and new values chooses which scheduler
        /// event is pushed.
        /// </summary>
        string _schedularEnabledBefore;

        public override DateTime GetLastSecureTime()
        {
            // Reads the time stored under GlobalVar.BackupRootKey through the base helper. The
            // cache refresh treats DateTime.MinValue as no time stored.
            return _getLastSecureTime(GlobalVar.BackupRootKey);
        }

        public override DateTime GetLastUpdateTime()
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// A null request returns the backup policy and the scheduler task but not the dashboard
        /// URL, which is added only when asked for by name. For example, null gives [policy,
        /// scheduler], and [DashboardUrl] gives [url].
        /// </summary>
        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            var policies = new List<string>();

            // Holding the instance lock keeps this read from overlapping SetPolicies or the
            // default policy copy in _createDefaultBackupPolicy.
            lock (this)
            {
                if (requestedPolicies == null || requestedPolicies.Contains(Protocol.Backup.SubTypeBackupPolicy))
                {
                    var packet = new GenericPacket(Protocol.Backup.Type, Protocol.Backup.SubTypeBackupPolicy, Protocol.Backup.BackupPoliciesChannelID);
                    packet.Store(Protocol.Backup.SubTypeBackupPolicy, BackupPolicyPacket.LoadPolicy(_productType));
                    policies.Add(packet.ToJson());
                }

                if (requestedPolicies == null || requestedPolicies.Contains(Protocol.Backup.SubTypeBackupScheduler))
                {
                    policies.Add(TaskSchedularSetting.GetTaskJsonByID(_schedularTaskID));
                }

                if (requestedPolicies != null && requestedPolicies.Contains(Protocol.Backup.SubTypeBackupDashboardUrl))
                {
                    if (_backupSDKType == BackupSDKType.StandAloneMilero)
                    {
                        // StandAloneMilero uses the configured portal URL. Other types ask
                        // BackupRestoreMgr for the account's dashboard URL.
                        policies.Add(URLs.MileroPortalURL);
                    }
                    else
                    {
                        policies.Add(BackupRestoreMgr.GetAccountDashboardUrl());
                    }
                }

            }
            return policies;
        }

        /// <summary>
        /// Entries are matched by subtype, and unknown subtypes are skipped. The results of policy
        /// and scheduler saves are ANDed into all, so one failed save makes the method return false
        /// while the remaining entries are still processed. An empty list returns true with no side
        /// effects.
        /// </summary>
        public override bool SetPolicies(List<string> policies)
        {
            var all = true;

            bool changed = false;

            lock (this)
            {
                foreach (var policy in policies)
                {
                    if (GenericPacket.IsSubType(policy, Protocol.ControlCenter.SubTypeNotificationsSnapshot))
                    {
                        var packet = new NotificationCenterPacket(policy);
                        Jalvivik.ObjectModule.NotificationCenter.NotificationCenter.Instance.Save(_productType, packet.NotificationCenterSnapshot);
                        // A notification snapshot is saved and the entry is skipped, so it never
                        // counts towards the return value.
                        continue;
                    }

                    if (GenericPacket.IsSubType(policy, Protocol.Backup.SubTypeBackupPolicy))
                    {
                        all &= BackupPolicyPacket.SavePolicy(_productType, GenericPacket.GetStored(Protocol.Backup.SubTypeBackupPolicy, policy));
                    }

                    if (GenericPacket.IsSubType(policy, Protocol.Backup.SubTypeBackupScheduler))
                    {
                        var scheduler = new TaskSchedularSetting(Protocol.Backup.Type, Protocol.Backup.SubTypeBackupScheduler, Protocol.Backup.BackupPoliciesChannelID);
                        scheduler.GetPacket(policy);

                        // Marks a change only when the scheduler's on or off state flips. A policy
                        // that keeps the same state but edits times does not raise a status
                        // change.
                        if (_scheduledTaskTurnedOn != (scheduler.Enabled == Protection.On ? true : false))
                        {
                            changed = true;
                        }

                        _scheduledTaskTurnedOn = scheduler.Enabled == Protection.On ? true : false;

                        try
                        {
                            // The first scheduler policy seeds the baseline from the stored task,
                            // so this call can already detect a transition. Trace: stored Off with
                            // an incoming On pushes UserEnabledSchedular; stored On with an
                            // incoming Off pushes UserDisabledSchedular; equal values push
                            // nothing.
                            if (_schedularEnabledBefore == null)
                            {
                                _schedularEnabledBefore = TaskSchedularSetting.IsEnabled(scheduler.TaskID);
                            }

                            var currentStatus = scheduler.Enabled;

                            if (_schedularEnabledBefore == Protection.Off && currentStatus == Protection.On)
                            {
                                EventsMgr2.PushProductEvent(_productType, Jalvivik.ObjectModule.CloudEvents.Events.EventComponentID.fGatewayService, Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.BackupRestore, Jalvivik.ObjectModule.CloudEvents.Events.BackupRestoreEvent.UserEnabledSchedular.ToString());
                            }
                            if (_schedularEnabledBefore == Protection.On && currentStatus == Protection.Off)
                            {
                                EventsMgr2.PushProductEvent(_productType, Jalvivik.ObjectModule.CloudEvents.Events.EventComponentID.fGatewayService, Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.BackupRestore, Jalvivik.ObjectModule.CloudEvents.Events.BackupRestoreEvent.UserDisabledSchedular.ToString());
                            }
                            // The baseline moves to the incoming state before the save below, even
                            // if that save then fails.
                            _schedularEnabledBefore = currentStatus;
                        }
                        catch
                        { }

                        // The scheduler is saved even when event handling threw, because the catch
                        // above only wraps the event pushes.
                        all &= scheduler.Save(scheduler.TaskID, true);
                    }

                }
            }

            // Raised after the lock is released, once for the whole batch, no matter how many
            // scheduler entries toggled.
            if (changed)
            {
                _onSecureStatusChange("BackupFeature SetPolicies");
            }

            return all;
        }

        public override string GetProtectionStatus()
        {
            throw new NotImplementedException();
        }

        public override string GetSecuredProtectionStatus()
        {
            // Returns Protection.Off for every call.
            return Protection.Off;
        }

        /// <summary>
        /// Only the millennialdays filter does work. It has three outcomes: an empty list when the
        /// product was never activated, null when the account status is null, and otherwise one
        /// serialized AccountStatus with total and used bytes. The cache refresh counts a null
        /// result as a failed attempt.
        /// </summary>
        public override List<string> GetQuickReport(string data)
        {

            if (data == QuickReportFilter.millennialdays.ToString())
            {

                var reason = string.Empty;


                var ret = new List<string>();

                if (!EntitlementMgr.WasEverActivated(_productType))
                {
                    Logger.Instance.Warn("Backup GetQuickReport not activated.", false);
                    return ret;
                }


                BackupRestoreMgr.AccountStatus status = new BackupRestoreMgr.AccountStatus();
                AccountStatus stats = new AccountStatus();
                try
                {

                    status = BackupRestoreMgr.GetAccountStatus();
                    // A null status returns null rather than an empty list, which lets
                    // _updateInfraScaleCache tell a failed fetch from a product that is not
                    // activated.
                    if (status == null)
                    {
                        return null;
                    }
                    stats.AccountSize = status.Result.TotalSpaceBytes;
                    stats.UsedSpace = status.Result.UsedSpaceBytes;

                    Logger.Instance.Trace($"GetQuickReport - AccountStats: AccountSize: {stats.AccountSize} UsedSpace: {stats.UsedSpace}");

                    ret.Add(NewtonsoftHelper.SerializesObject(stats));
                    return ret;

                }
                catch (Exception e)
                {
                    Logger.Instance.Error("GetQuickReport Error - " + e.Message, false);
                }

                // Reached after a logged exception. The caller gets the still-empty list, which
                // the cache refresh treats as a valid, empty overview.
                return ret;
            }
            else
            {
                return new List<string>();
            }

        }

        /// <summary>
        /// Fills statistics only when type equals GlobalVar.Device, and any other type returns an
        /// empty FeatureStatistics. A thrown exception is logged, and the partly filled result is
        /// returned.
        /// </summary>
        public override FeatureStatistics GetStatistics(string type, string data)
        {
            var result = new FeatureStatistics();
            try
            {
                if (type == GlobalVar.Device)
                {
                    result.Type = _featureType;
                    result.LastUpdateTime = DateTime.MinValue;
                    result.LastSecureTime = CommonHelper.GetFeatureActionTimeInUTC(GetLastSecureTime());
                    result.Status = IsSecured();


                    // A disabled feature overrides the status set just above with a FeatureStatus
                    // built from FeatureType.UnknownFeature, and it returns before any overview or
                    // ROI is added.
                    if (IsDisabled())
                    {
                        result.Status = new FeatureStatus(true, FeatureType.UnknownFeature);
                        return result;
                    }

                    // Both sdk_MileroNG branches return only client statistics. Restore data
                    // and ROI are left empty.
                    if (_backupSDKType == BackupSDKType.StandAloneMilero && LocalConfig.SimplifiedSAMileroIntegrarion)
                    {
                        // Reads statistics through the static MileroBackupClient helper, so this
                        // branch does not depend on _backupClient having been created.
                        var additionalActions = Jalvivik.BackupRestore.MileroBackupClient.sGetStatistics();

                        var obj1 = new Jalvivik.ObjectModule.Backup.OverviewCommonData
                        {
                            QuickReport = new List<string>(),
                            BackupJobRunning = string.Empty,
                            RestoreJobRunning = string.Empty,
                            LastRestoreTime = DateTime.MaxValue,
                            AdditionalActions = new Dictionary<string, string>(additionalActions)
                        };

                        // Overview data is always a one-element list holding the serialized
                        // OverviewCommonData.
                        result.OverviewData = new List<string> { NewtonsoftHelper.SerializesObject(obj1) };
                        return result;
                    }


                    if (_backupSDKType == BackupSDKType.StandAloneMilero)
                    {
                        // Reads statistics from _backupClient. The result is copied into a new
                        // Dictionary for AdditionalActions.
                        var additionalActions = _backupClient?.GetStatistics();
                        var obj1 = new Jalvivik.ObjectModule.Backup.OverviewCommonData
                        {
                            QuickReport = new List<string>(),
                            BackupJobRunning = string.Empty,
                            RestoreJobRunning = string.Empty,
                            LastRestoreTime = DateTime.MaxValue,
                            AdditionalActions = new Dictionary<string, string>(additionalActions)
                        };

                        result.OverviewData = new List<string> { NewtonsoftHelper.SerializesObject(obj1) };
                        return result;
                    }

                    // Storage location for restore

                    var restoreDstPath = new Dictionary<string, string>();
                    // Only the first policy string from the restore feature is read. Its
                    // destination is offered only if that folder exists at the time of this call.
                    var restorePolicies = _restoreFeature.GetPolicies(new List<string>());
                    if (restorePolicies?.Count > 0)
                    {
                        var restorePolicy = NewtonsoftHelper.DeserializeObject<Jalvivik.ObjectModule.Restore.RestorePolicy>(restorePolicies.ElementAt(0), true);
                        if (!string.IsNullOrEmpty(restorePolicy?.RestoreDestination))
                        {
                            if (Directory.Exists(restorePolicy?.RestoreDestination))
                            {
                                // The key showLastRestoreButton carries the restore folder path.
                                // It is absent when no destination is set or the folder is
                                // missing.
                                restoreDstPath.Add("showLastRestoreButton", restorePolicy.RestoreDestination);
                            }
                        }
                    }


                    // QuickReport is the cached list instance itself. LastRestoreTime comes from
                    // the restore feature's GetLastSecureTime.
                    var obj = new Jalvivik.ObjectModule.Backup.OverviewCommonData
                    {
                        QuickReport = CachedOverView,
                        BackupJobRunning = this.SecureNowProperties.Msg,
                        RestoreJobRunning = _restoreFeature?.SecureNowProperties.Msg,
                        LastRestoreTime = _restoreFeature.GetLastSecureTime(),
                        AdditionalActions = new Dictionary<string, string>(restoreDstPath)
                    };

                    result.OverviewData = new List<string> { NewtonsoftHelper.SerializesObject(obj) };

                    // cached roi
                    var roi = CachedROI;
                    // The ROI is sent as a two-string list. For example, 12 files and 3456 bytes
                    // give ["12","3456"].
                    result.ROI = NewtonsoftHelper.SerializesObject(new List<string> { roi.filesuploaded.ToString(), roi.bytesuploaded.ToString() });

                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message, false);
            }

            return result;
        }

        public override object GetTelemetryStatistics(string type, string data)
        {
            return null;
        }

        /// <summary>
        /// Runs three checks in order, and the first failure sets reason to a localized string and
        /// returns false. An exception returns false with an empty reason.
        /// </summary>
        public override bool IsEntitled(string data, out string reason)
        {
            var error = string.Empty;

            reason = string.Empty;
            try
            {
                // check suite supports backup

                if ((_productType == ProductType.SuiteProduct && !SuiteTypeMgr.Instance.HasSuiteBackupFeature) ||
                    (_productType == ProductType.BackupStandAloneProduct && !SuiteTypeMgr.Instance.HasStandAloneBackup)
                    )
                {
                    // Rejects the suite product when its suite type lacks backup, and the
                    // stand-alone product when its suite type lacks stand-alone backup.
                    Logger.Instance.Error("Backup Not Entitled : Suite type not supported.", false);
                    reason = ResourceMgr.Instance.GetStringValue("JID_NotEntitled");
                    return false;
                }

                // A null data argument is sent as "Anonymous". The error key returned by
                // EntitlementMgr is then resolved through ResourceMgr to become the reason.
                if (!EntitlementMgr.IsEntitled(_productType, _entitlementComp, data == null ? "Anonymous" : data, false, out error))
                {
                    Logger.Instance.Error("Backup Not Entitled : " + error, false);
                    reason = ResourceMgr.Instance.GetStringValue(error);
                    return false;
                }

                // Being entitled is not enough. The component must also be activated before a
                // backup is allowed.
                if (!EntitlementMgr.IsActivated(_productType, _entitlementComp))
                {
                    Logger.Instance.Error("Backup Not Entitled : IsActivated = false is not allowed.", false);
                    reason = ResourceMgr.Instance.GetStringValue("JID_EntActivateToBackup");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message, false);
            }
            return false;
        }



        public override bool OnEntitlementStatusChange()
        {
            // Triggers a cache refresh after one second. For types other than InfraScale and
            // Milero this does nothing.
            _updateCache("OnEntitlementStatusChange", 1000);
            return true;
        }

        public override bool OnSettingsChange()
        {
            _updateCache("OnEntitlementStatusChange", 1000);
            return true;
        }

        /// <summary>
        /// Returns false whenever no client was created, which is the case for every SDK type
        /// except InfraScale and Milero.
        /// </summary>
        public override bool IsInstalled()
        {
            // check in sdk
            if (_backupClient == null)
                return false;
            // Otherwise the answer comes from the client's own SDK readiness check.
            return _backupClient.IsSDKReady(true);
        }

        /// <summary>
        /// Adds the Renew remediation only when the expiration lookup succeeds, the alert flag is
        /// set, and the days left are at or below the configured threshold. GetWarnings covers the
        /// days above that threshold. For example, with a threshold of 3, 2 days gives Renew here
        /// and 10 days gives a near-expiration warning there.
        /// </summary>
        public override FeatureStatus IsSecured()
        {
            var status = new FeatureStatus(_featureType);
            try
            {
                status.SecureNowIsRunning = this.SecureNowProperties.Running;

                int daysToExpiration;
                bool alerted;
                if (EntitlementMgr.GetDaysToExpiration(_productType, _entitlementComp, out daysToExpiration, out alerted) &&
                    alerted && daysToExpiration <= LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity)
                {
                    Logger.Instance.Warn($"{_featureType}.IsSecured - Will set remediation with 'renew' since license has expired or near expiration, days to expiration:{daysToExpiration}, alerted:{alerted}", false);
                    status.Add(RemediationCommand.Renew);
                    status.DaysToExpiration = daysToExpiration;
                }

            }
            catch (Exception e)
            {
                Logger.Instance.Error("Exception - ", e, false);
            }

            // Called after the try block, so it also runs when the lookup threw.
            status.Distinct();

            LogIT(GetType(), status);
            return status;
        }

        public override bool IsUpToDate()
        {
            throw new NotImplementedException();
        }


        public override bool DeleteInSecuredItems(List<string> IDs, string data)
        {
            throw new NotSupportedException();
        }

        public override bool RestoreInSecuredItems(List<string> IDs, string data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs one SecureNow pass on the caller's thread. If FixAllRunning is already set, the
        /// call returns true at once instead of starting a second pass.
        /// </summary>
        bool _secureNowThreadFunc()
        {
            var channelid = Protocol.Backup.SecureNowChannelID;

            if (this.SecureNowProperties.FixAllRunning)
            {
                Logger.Instance.Warn("Backup SecureNow is already running.", false);
                return true;
            }

            SecureNowPacket response = null;
            try
            {
                this.SecureNowProperties.FixAllRunning = true;

                if (_secureNowEvent == null)
                {
                    _secureNowEvent = new AutoResetEvent(false);
                }
                // Clears any leftover signal, so the wait below waits for this job and not for an
                // earlier one.
                _secureNowEvent.Reset();

                Logger.Instance.Warn("Backup SecureNow - Starting FixNow task...", false);

                if (channelid == null)
                {
                    Logger.Instance.Error("Backup SecureNow - NULL channel ID", false);
                    throw new ArgumentNullException("ChannelID cannot be null.");
                }

                response = new SecureNowPacket(channelid.ToString(), _featureType);

                var secureStatus = IsSecured();

                // Renew takes precedence. An expiring license is reported as a failed remediation,
                // and no backup is started.
                if (secureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.Renew).Any())
                {
                    Logger.Instance.Warn($"{_featureType} SecureNow - Renew Remediation Command", false);
                    response.NotifyRemediationFailed("JID_FixNowRenewSubscription", RemediationCommand.Renew, false);
                }
                else if (secureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.needbackup).Any())
                {
                    Logger.Instance.Trace("Backup SecureNow - Attempting to run Scan ...");

                    // Only the backup policy subtype is requested. GetBackupProperties then turns
                    // that one packet into backup properties for the request.
                    var policies = GetPolicies(new List<string> { Protocol.Backup.SubTypeBackupPolicy });
                    if (policies == null)
                    {
                        Logger.Instance.Error("Backup.OnSchedulerNotify - Failed to retrieve backup policies.", false);
                        response.NotifyRemediationFailed("JID_FixNowInternalError", RemediationCommand.needbackup, false);
                    }
                    else
                    {

                        var policy = BackupPolicyPacket.GetBackupProperties(policies);

                        var request = new BackupRequestPacket(channelid);
                        request.SetBackupPolicies(policy);
                        request.BackupType = BackupType.ON_DEMAND;

                        // Started on the SecureNow channel as an on-demand backup. ScanNow and
                        // _scanNow set _secureNowEvent for that channel when they report an error,
                        // which releases the wait below.
                        if (ScanNow(channelid, request.ToJson()))
                        {
                            Logger.Instance.Trace("Backup SecureNow - Will wait for backup to compelte.");
                            // A timeout of -1 means the wait has no time limit.
                            _secureNowEvent.WaitOne(-1);
                            Logger.Instance.Trace("Backup SecureNow - backup completed.");
                        }
                        else
                        {
                            Logger.Instance.Error("Backup SecureNow - Will not wait for backup to complete.", false);
                        }
                    }
                }

                // The status change is raised whichever remediation branch ran, including when
                // none did.
                _onSecureStatusChange("BackupFeature SecureNow");

                Logger.Instance.Warn("Backup SecureNow - FixNow task completed.", false);

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message, false);

            }
            finally
            {
                // Cleared in finally, so an exception cannot leave FixAllRunning set and block
                // later SecureNow calls.
                this.SecureNowProperties.FixAllRunning = false;
            }
            return false;
        }

        /// <summary>
        /// If the task exists, only _scheduledTaskTurnedOn is read from it. Otherwise a weekly task
        /// is created in the Off state, which also leaves _scheduledTaskTurnedOn false.
        /// </summary>
        bool _createDefaultScheduledTask()
        {

            try
            {
                if (!TaskSchedularSetting.IsTaskExists(_schedularTaskID))
                {
                    _scheduledTaskTurnedOn = false;
                    var scheduler = new TaskSchedularSetting(Protocol.Backup.Type, Protocol.Backup.SubTypeBackupScheduler, Protocol.Backup.BackupPoliciesChannelID);
                    scheduler.CreateTask(true,
                        ResourceMgr.Instance.GetValue("JID_ScheduledScan"),
                        _schedularTaskID,
                        Protection.Off,
                        TaskScheduleType.Weekly,
                        TaskVisibilityType.LaunchedMaximized,
                        2, 6,
                        0, true, true
                        );
                }
                else
                {
                    // If the task cannot be read, _scheduledTaskTurnedOn keeps its previous value
                    // and the method still returns true.
                    var setting = TaskSchedularSetting.GetTaskByID(_schedularTaskID);
                    if (setting != null)
                    {
                        _scheduledTaskTurnedOn = setting.Enabled == Protection.On ? true : false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message, false);
            }
            return false;
        }

        /// <summary>
        /// Returns true at once. The policy file is created on a background task, and failures only
        /// reach the log.
        /// </summary>
        bool _createDefaultBackupPolicy()
        {
            new Task(() =>
            {
                try
                {

                    var path = BackupPolicyPacket.CreateDefaultBackupPolicy(_productType);
                    if (!String.IsNullOrEmpty(path))
                    {
                        lock (this)
                        {
                            // The overwrite flag is false, so an existing policy file makes
                            // File.Copy throw IOException. The catch logs it and the user's policy
                            // stays in place. The lock matches GetPolicies and SetPolicies.
                            File.Copy(path, BackupPolicyPacket.GetBackuPolicyFilePath(_productType), false);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("_createDefaultBackupPolicy Error - " + e.Message, false);
                }

            }).Start();

            return true;
        }

        /// <summary>
        /// Reads the backup policy and the backup scheduler task and writes each back through
        /// SetPolicies. The scheduler write can push scheduler events and raise a status change if
        /// the stored state differs from _scheduledTaskTurnedOn.
        /// </summary>
        void _demo()
        {

            try
            {
                var packet = BackupPolicyPacket.GetBackupProperties(this.GetPolicies(new List<string> { Protocol.Backup.SubTypeBackupPolicy }));
                if (packet != null)
                {
                    var json = BackupPolicyPacket.ToJson(packet);
                    this.SetPolicies(new List<string> { json });
                }

                var task = TaskSchedularSetting.GetTaskFromPolicies(this.GetPolicies(new List<string> { Protocol.Backup.SubTypeBackupScheduler }), Protocol.Schedular.BackupScheduledID);
                if (task != null)
                {
                    var json = task.ToJson();
                    this.SetPolicies(new List<string> { json });
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message, false);
            }
        }

        /// <summary>
        /// Performs one claimed backup job and writes progress and the final error to the
        /// control-center queue on request.channelid. Every outcome, whether success, error or
        /// exception, passes through the Exit label, which releases _currentChannelID and queues
        /// cache refreshes.
        /// </summary>
        void _scanNow(string requestJson)
        {
            var request = new BackupRequestPacket();
            BackupResponsePacket response = null;
            BackupPolicy policy = new BackupPolicy();
            string error = string.Empty;
            bool searchResult = false;

            Task task = null;
            // Owned by this call. It stops the keep-alive task at Exit and is disposed there.
            var cancelATTokenSource = new CancellationTokenSource();
            CancellationToken cancelToken = cancelATTokenSource.Token;
            string reason = string.Empty;

            try
            {
                // A packet that cannot be parsed exits before the keep-alive task starts, so Exit
                // skips the keep-alive cleanup.
                if (!request.GetPacket(requestJson))
                {
                    Logger.Instance.Error("Backup ScanNow: Failed to GetPacket", false);
                    error = "JID_InternalError";
                    goto Exit;
                }

                // keep alive
                task = new Task(() =>
                {
                    var packet = new GenericPacket(Protocol.Backup.Type, Protocol.Backup.SubTypeKeepAlive, request.channelid);
                    packet.AddValue("ScanFeatureType", _featureType.ToString());

                    // Sends a keep-alive packet tagged with the feature type every 30 seconds
                    // until Exit cancels the token. The cancelled wait handle also cuts the
                    // 30-second pause short.
                    while (!cancelToken.IsCancellationRequested)
                    {
                        packet.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);
                        cancelToken.WaitHandle.WaitOne(30 * 1000);
                    }
                }, cancelToken);
                task.Start();


                // The install is tried only for sdk_Milero. Any reason it returns aborts the
                // job and is reported as the failure text.
                if (_backupSDKType == BackupSDKType.Milero && !IsInstalled())
                {
                    // At this point error is always empty, so only a non-empty reason from the
                    // install ends the job, and it is then shown as the failure text.
                    InstallBackupFeature(requestJson, _featureType, out reason);
                    if (!string.IsNullOrEmpty(error) || !string.IsNullOrEmpty(reason))
                        goto Exit;
                }

                // The first progress packet shows a running, pending job with the
                // account-validation message.
                response = new BackupResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_ValidatingAccount"));
                response.BackupType = request.BackupType;
                response.Status = Protocol.Status.Running;
                response.Result = Protocol.Result.Pending;
                response.DisplayMessage = ResourceMgr.Instance.GetStringValue("JID_ValidatingAccount");


                policy = request.GetBackupPolicies();
                if (policy != null)
                {
                    // A header is set only when files plus folders number exactly one. If Files or
                    // Folders is null, the lifted sum is null and the test is false. For example,
                    // one file and zero folders give that file's path, and zero files and one
                    // folder give the folder's path.
                    if ((policy.Files?.Count() + policy.Folders?.Count) == 1)
                    {
                        try
                        {
                            response.ScanRequestedHeader = policy.Files?.Count() > 0 ? policy.Files.ElementAt(0).Path : policy.Folders.ElementAt(0).Path;
                        }
                        catch
                        { }
                        Logger.Instance.Trace("Backup ScanNow: ScanRequestedHeader:" + response.ScanRequestedHeader);
                    }
                }

                // Sent before the null policy check, so the caller sees the running state even for
                // a job that fails right after.
                response.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);

                if (policy == null)
                {
                    Logger.Instance.Error("Backup ScanNow: Failed to GetBackupPolicies", false);
                    error = "JID_InternalError";
                    goto Exit;
                }



                if (_backupClient == null)
                {
                    Logger.Instance.Error("Backup ScanNow: Failed to start the backupClient.", false);
                    error = "JID_FaildStartBackupClient";
                    goto Exit;
                }


                var filesFound = false;
                var foldersFound = false;
                try
                {
                    // A null list throws inside Any, and that is caught, so a missing list counts
                    // the same as having nothing selected.
                    filesFound = policy.Files.Any(x => x.Selected == true);
                }
                catch (Exception )
                {
                }

                try
                {
                    foldersFound = policy.Folders.Any(x => x.Selected == true);
                }
                catch (Exception )
                {
                }

                // Fails with JID_NoItemsToBackup unless at least one file or folder has Selected
                // set to true.
                if (!filesFound && !foldersFound)
                {
                    error = "JID_NoItemsToBackup";
                    goto Exit;
                }

                // ensure service is installed
                if (!ServiceHelper.IsInstalled(SDKServiceName))
                {
                    // The service must be installed here, because EnsureBackupService below is
                    // asked only to get it running.
                    Logger.Instance.Error("Backup ScanNow: SDK Service is not installed.", false);
                    error = "JID_ScannerIsNotInstalled";
                    goto Exit;
                }
                // ensure service is running
                if (!CommonHelper.EnsureBackupService("Backup ScanNow", SDKServiceName))
                {
                    Logger.Instance.Error("Backup ScanNow: SDK Service is not starting.", false);
                    error = "JID_FeatureSrvNotRunning";
                    goto Exit;
                }


                #region Ensure Kernel Init goes here

                // Polls the SDK up to 90 times with a 2-second sleep, so about three minutes plus
                // call time. Each miss sends a progress message with the attempt index 0 to 89. If
                // _stopped is set, the thrown exception lands in the catch below and reaches Exit
                // with no error key.
                var kernelInitReady = false;
                for (int i = 0; i < 90; i++)
                {
                    if (_stopped)
                    {
                        throw new Exception("The scanner is stopping");
                    }

                    if (_backupClient.IsSDKReady(true))
                    {
                        Logger.Instance.Trace("Backup ScanNow: SDK Service is now ready");
                        kernelInitReady = true;
                        break;
                    }

                    Logger.Instance.Warn($"Backup ScanNow: SDK Service is not ready, attempt #{i}", false);

                    response.DisplayMessage = ResourceMgr.Instance.GetTokendStringValue("JID_WaitingScannerToCompleteWithDots", new List<string> { i.ToString() });
                    response.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);
                    Thread.Sleep(2000);
                }

                if (!kernelInitReady)
                {
                    Logger.Instance.Error("Backup ScanNow: SDK core issue.", false);
                    error = "JID_ScannerCoreError";
                    goto Exit;
                }
                #endregion Ensure Kernel Init goes here


                // The reason from ValidateAccount becomes error. At Exit it is looked up as a
                // resource key, and when no resource matches, the text itself is shown.
                if (!BackupRestoreMgr.ValidateAccount(_productType, out reason))
                {
                    Logger.Instance.Trace("RunBackup - AuthenticationFailed");
                    error = reason;
                    goto Exit;
                }


                // A cancel requested during the checks above stops the job before the client scan
                // starts.
                if (SecureNowProperties.Cancled)
                {
                    error = "JID_BackupAborted";
                    goto Exit;
                }





                // The client may also set error. An empty error on failure is replaced with the
                // localized internal-error text.
                searchResult = _backupClient.ScanNow(policy, request, out error);
                if (!searchResult)
                {
                    Logger.Instance.Error("Backup ScanNow: Scan completed with errors.", false);
                    error = string.IsNullOrEmpty(error) ? ResourceMgr.Instance.GetStringValue("JID_InternalError") : error;
                    goto Exit;
                }

                // A stop that arrives while the scan runs turns a successful result into an abort,
                // so the failure response below is still sent.
                if (_stopped)
                {
                    Logger.Instance.Warn("Backup ScanNow: Aborted OnStop.", false);
                    searchResult = false;
                    error = "JID_ScanAborted";
                    goto Exit;
                }
                Logger.Instance.Trace("Backup ScanNow: Scan completed successfully.");


            }


            catch (Exception e)
            {
                Logger.Instance.Error("Backup ScanNow Error - " + e.Message, false);

            }

        // The claim is cleared under the same lock ScanNow uses. This happens before the failure
        // report, so a new ScanNow can start as soon as this point is passed.
        Exit:
            lock (this)
            {
                _currentChannelID = string.Empty;
                _currentScanReqeust = null;
            }

            // Cancels the keep-alive task, waits up to 5 seconds for it to finish, and then
            // disposes the token source. Each step has its own catch, so a failure in one does not
            // skip the next.
            if (task != null)
            {
                try
                {
                    cancelATTokenSource?.Cancel();
                }
                catch (Exception)
                {
                }

                try
                {
                    task.Wait(5000);
                }
                catch (Exception)
                {
                }

                try
                {
                    cancelATTokenSource?.Dispose();
                }
                catch (Exception)
                {
                }
                task = null;
            }

            // Trace: error "JID_NoItemsToBackup" is shown as its localized text, or as the raw key
            // if no resource exists. An empty error keeps any reason already set, and if that is
            // empty too, the localized internal-error text is used. Aborted reports whether a
            // cancel was requested.
            if (!searchResult && request != null)
            {

                if (!string.IsNullOrEmpty(error))
                {
                    reason = ResourceMgr.Instance.GetStringValue(error);
                    if (string.IsNullOrEmpty(reason))
                    {
                        reason = error;
                    }
                }
                else if (string.IsNullOrEmpty(reason))
                {
                    reason = ResourceMgr.Instance.GetStringValue("JID_InternalError");
                }

                response = new BackupResponsePacket(request, reason);
                response.BackupType = request.BackupType;
                response.Aborted = SecureNowProperties.Cancled;
                response.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);

                // Only the SecureNow channel has a waiter in _secureNowThreadFunc, so only that
                // channel is signalled.
                if (request.channelid == Protocol.Backup.SecureNowChannelID)
                {
                    try
                    {
                        _secureNowEvent?.Set();
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("Backup Signal Error - " + e.Message, false);
                    }
                }
            }

            // update cached - to be used by systray
            _updateCache("ScanNow", 60000);
            // some times the customer hits the sever before we managed to report cause they run scan after restart
            _updateCache("ScanNow.Delayed", 360000);

            return;
        }

        /// <summary>
        /// A parsed copy of the running request. A rejected ScanNow uses its BackupType to say
        /// whether the busy job is on-demand or scheduled.
        /// </summary>
        BackupRequestPacket _currentScanReqeust;
        /// <summary>
        /// One-shot flag that lets OnSchedulerNotify change the service description only on its
        /// first InfraScale timer tick.
        /// </summary>
        bool _srvChanged;
        /// <summary>
        /// Validates a request, claims the single job slot and starts _scanNow on a task, then
        /// returns true without waiting for the backup. Requests that are rejected build a
        /// response, and at Exit that response is written to the queue, the SecureNow waiter is
        /// released, and the write result is returned.
        /// </summary>
        public override bool ScanNow(string channelid, string data)
        {
            BackupRequestPacket request = null;
            BackupResponsePacket response = null;

            try
            {
                string reason;

                // Milero will scan in UI -
                if (_backupSDKType == BackupSDKType.StandAloneMilero)
                {
                    // StandAloneMilero never parses the request. It checks entitlement, then
                    // returns whether the UI was launched, passing 30000 to RunMileroUI.
                    data = "";
                    if (!IsEntitled($"{_featureType}:ScanNowSync", out reason))
                    {
                        return false;
                    }

                    return CommonHelper.RunMileroUI(30000);
                }


                if (string.IsNullOrEmpty(data))
                {
                    Logger.Instance.Error("IsNullOrEmpty data.", false);
                    // request is still null here, so the error response is built from a null
                    // request packet.
                    response = new BackupResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                    goto Exit;
                }

                request = new BackupRequestPacket(channelid);
                if (!request.GetPacket(data))
                {
                    Logger.Instance.Error("Failed to GetPacket from: " + data, false);
                    response = new BackupResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                    goto Exit;
                }

                request.ScanFeatureType = _featureType;
                // This branch cannot be reached, because sdk_MileroNG already returned above.
                if (_backupSDKType == BackupSDKType.StandAloneMilero)
                {
                    Logger.Instance.Error($"{_backupSDKType} - Operation not supported", true);
                    response = new BackupResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                    goto Exit;
                }





                // Shell and shell-scheduler requests never claim the job slot. They are written to
                // an encrypted file, and a separate viewer process is launched with the feature
                // type and the file name wrapped in GlobalVar._slash. They return true unless the
                // file could not be saved.
                if (request.ScanRequestedBy == Protocol.RequestedByShellExtension ||
                    request.ScanRequestedBy == Protocol.RequestedByShellSchedular)
                {
                    Logger.Instance.Trace("BackupFeature ScanNow - This is Shell scan, launching console...");

                    // We dont want to run backup on top of another running backup
                    if (SecureNowProperties.Running)
                    {
                        // The busy check reads SecureNowProperties.Running, not _currentChannelID.
                        // The user is told through a control-center notification, and no error
                        // response is built.
                        GenericNotification.BuildControlCenterRequest(ResourceMgr.Instance.GetStringValue("JID_AnotherShellBackupInstanceRunning"), EventViewerIconType.Ok).WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, channelid);
                    }
                    else
                    {
                        var file = CommonHelper.SaveEncryptedFile(request.ToJson(), "RequestPerformScan");
                        if (!String.IsNullOrEmpty(file))
                        {
                            var param = _featureType.ToString() + " " + GlobalVar._slash + file + GlobalVar._slash;
                            int exitCode;
                            if (CommonHelper.IsAnyUserLogged())
                            {
                                // The viewer runs as the logged-in user, fire-and-forget. With no
                                // user logged in, it starts as a privileged process instead.
                                ProcessHelper.ExecuteAsLoggedUserEx(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.BackupScanViewerName), param, 0, out exitCode, fireAndForget: true);
                            }
                            else
                            {
                                Logger.Instance.Trace("BackupFeature ScanNow - No user is logged");
                                ProcessHelper.ExecutePrivilegedProcess("\"" + Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.BackupScanViewerName) + "\" " + param, 0, out exitCode);
                            }

                            Logger.Instance.Trace($"BackupFeature ScanNow - Processes:" + CommonHelper.GetProcessesInfo(false));
                        }
                        else
                        {
                            response = new BackupResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                        }
                    }
                    goto Exit;
                }

                // Tested after the shell branch, so shell requests are accepted even with an empty
                // channel ID.
                if (String.IsNullOrEmpty(channelid))
                {
                    Logger.Instance.Error("IsNullOrEmpty channelid.", false);
                    response = new BackupResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                    goto Exit;
                }

                reason = string.Empty;
                // The serialized request is passed as IsEntitled's data, and a rejection is marked
                // NotEntitled on the response.
                if (!IsEntitled(NewtonsoftHelper.SerializesObject(request), out reason))
                {
                    response = new BackupResponsePacket(request, reason);
                    response.NotEntitled = true;
                    goto Exit;
                }


                if (_pendingReboot)
                {
                    response = new BackupResponsePacket(request, ResourceMgr.Instance.GetValue("JID_FeatureIsPendingReboot"));
                    goto Exit;
                }

                lock (this)
                {
                    // The check and the claim share one lock block, so two concurrent requests
                    // cannot both start. For the SecureNow channel no error response is built, so
                    // the call leaves through Exit and returns true.
                    if (!String.IsNullOrEmpty(_currentChannelID))
                    {
                        Logger.Instance.Warn("Backup Scan Now - Another Backup job is already running: " + _currentChannelID, false);

                        if (channelid != Protocol.Backup.SecureNowChannelID)
                        {
                            response = new BackupResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_AnotherBackupSessionRunning"));
                            response.OtherChannelID = _currentChannelID;

                            if (_currentScanReqeust != null)
                            {
                                var type = (_currentScanReqeust.BackupType == BackupType.ON_DEMAND ? "JID_AnotherOnDemandBackupSessionRunning" : "JID_AnotherScheduledBackupSessionRunning");
                                response.ErrorMessage = ResourceMgr.Instance.GetStringValue(type);
                            }
                        }

                        goto Exit;
                    }

                    _currentChannelID = channelid;
                }

                // Parses data a second time into a separate object, so the stored copy does not
                // share state with the request passed to _scanNow.
                lock (this)
                {
                    _currentScanReqeust = new BackupRequestPacket(channelid);
                    _currentScanReqeust.GetPacket(data);
                }

                // The event depends on the request: IsShellScan gives a shell backup event,
                // otherwise SCHEDULED gives a scheduled event and anything else gives a
                // user-initiated event.
                EventsMgr2.PushProductEvent(_productType, Jalvivik.ObjectModule.CloudEvents.Events.EventComponentID.fGatewayService, Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.BackupRestore,
                    request.GetBooleanValue("IsShellScan", false) ?
                    Jalvivik.ObjectModule.CloudEvents.Events.BackupRestoreEvent.UserInitiatedShellBackup.ToString()
                    : (request.BackupType == BackupType.SCHEDULED ? Jalvivik.ObjectModule.CloudEvents.Events.BackupRestoreEvent.ScheduledScanInitiated : Jalvivik.ObjectModule.CloudEvents.Events.BackupRestoreEvent.UserInitiatedBackup).ToString());


                // Console UI backup
                _scanTask = new Task(() =>
                                {
                                    _scanNow(request.ToJson());
                                });

                // ScanNow returns before the backup runs. The outcome is reported only through the
                // queue packets written by _scanNow.
                _scanTask.Start();

            }
            catch (Exception e)
            {
                Logger.Instance.Error("Backup ScanNow Error - " + e.Message, false);
                return false;
            }


        Exit:
            if (response != null)
            {
                Logger.Instance.Error("Backup Scan Now Error - " + response.ErrorMessage, false);
                // The return value is the result of writing the error packet. A call that was
                // rejected but delivered therefore still returns true.
                var ret = response.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, channelid);

                if (channelid == Protocol.Backup.SecureNowChannelID)
                {
                    try
                    {
                        _secureNowEvent?.Set();
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("Backup Scan Now Signal Error - " + e.Message, false);
                    }
                }

                return ret;
            }

            return true;
        }
        /// <summary>
        /// Only StandAloneMilero is handled, and it launches the UI after an entitlement check.
        /// Every other SDK type returns a high-severity "not supported" line with ResultOk false.
        /// </summary>
        public override ReportLineEx ScanNowSync(string channelid, string data)
        {
            var result = new ReportLineEx();
            result.ResultOk = false;

            if (_backupSDKType == BackupSDKType.StandAloneMilero)
            {
                string reason;
                if (!IsEntitled($"{_featureType}:ScanNowSync", out reason))
                {
                    result.Text = reason;
                    result.Severity = ReportSeverity.High;
                }
                else
                {
                    result.ResultOk = Jalvivik.Common.CommonHelper.RunMileroUI(30000);
                    if (!result.ResultOk)
                    {
                        result.Text = ResourceMgr.Instance.GetStringValue("JID_FailedLaunchMilero");
                        result.Severity = ReportSeverity.High;
                    }

                }
            }
            else
            {
                result.Text = ResourceMgr.Instance.GetStringValue("JID_OperationNotSuiteTypeSupported");
                result.Severity = ReportSeverity.High;
            }

            return result;
        }

        public override bool SetScanActions(string channelid, string data)
        {
            throw new NotImplementedException();
        }

        public override bool SecureNow()
        {
            // Runs synchronously on the caller's thread and blocks until the SecureNow pass ends.
            return _secureNowThreadFunc();
        }

        public override bool SetProtectionStatus(string status)
        {
            throw new NotImplementedException();
        }

        public override bool Snooze(int millsecondsTimeout)
        {
            throw new NotImplementedException();
        }

        public override bool SuspendScanNow(string channelid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Installs only for the two Milero SDK types, and only when the SDK is not ready. It
        /// returns false if already installed or for other SDKs.
        /// </summary>
        public override bool Install(string channelid, out string errorMsg)
        {
            // errorMsg stays empty whenever no install is attempted, meaning for other SDK types
            // or when the SDK is already ready.
            errorMsg = "";

            if (_backupSDKType == BackupSDKType.Milero || _backupSDKType == BackupSDKType.StandAloneMilero)
            {
                if (!IsInstalled())
                {
                    // Check if milero was pre installed and is removed
                    if (RegHelper.GetDwordValue(GlobalVar.BackupRootKey, GlobalVar.MileroWasPreInstalled) != 0)
                    {
                        Logger.Instance.Warn($"{_featureType} Install : MileroWasPreInstalled is turned on => Milero was pre installed and later was uninstalled.", false);

                        RegHelper.SetDwordValue(GlobalVar.BackupRootKey, GlobalVar.MileroWasPreInstalled, 0);

                        RegHelper.SetDwordValue(GlobalVar.RestoreRootKey, GlobalVar.MileroWasPreInstalled, 0);
                    }

                    // A null channel ID is replaced with an empty string to build the install
                    // request.
                    var request = new BackupRequestPacket(channelid ?? "");
                    string reason;

                    if (!InstallBackupFeature(request.ToJson(), _featureType, out reason))
                    {
                        if (!string.IsNullOrEmpty(reason))
                        {
                            errorMsg = reason;
                        }
                        else
                        {
                            errorMsg = ResourceMgr.Instance.GetValue("JID_InternalError");
                        }
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        public override bool UnInstall()
        {
            throw new NotImplementedException();
        }

        public override bool UpdateNow(string channelid, bool manualUpdate)
        {
            throw new NotImplementedException();
        }

        public override bool ExecuteRemediationCommand(string channelid, RemediationCommand command)
        {
            throw new NotSupportedException();
        }

        public override List<string> GetScanDetectionReport(string detectionID, string caller)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Created by the StandAloneMilero updater and released by OnStop, which sets it and then
        /// closes it.
        /// </summary>
        AutoResetEvent _saMileroEvent;
        Task _saMileroTask;
        /// <summary>
        /// Null until the first five-minute tick in simplified StandAloneMilero mode, and after
        /// that the last result of the brand install check.
        /// </summary>
        bool? _saCDLPMileroInstalled = null;

        /// <summary>
        /// Handles two callbacks. The five-minute timer does one-time service description changes,
        /// overview retries and install-state polling. SendTaskScheduler turns the matching
        /// scheduled task into a SCHEDULED ScanNow request.
        /// </summary>
        public override void OnSchedulerNotify(RunTaskArgs args)
        {

            if (args.CBType == CBType.FIVE_MINS_TIMER)
            {
                if (_backupSDKType == BackupSDKType.InfraScale && !_srvChanged)
                {
                    // Set before ChangeDescription runs, so a failing call is not repeated on
                    // later ticks.
                    _srvChanged = true;
                    ChangeDescription("sagentservice", SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(SuiteTypeTag.BackupSA));
                }

                // ANCHOR - ON SCHEDULER NOTIFY - ON MULTIPLE METHODS


                if (args.CBType == CBType.FIVE_MINS_TIMER)
                {
                    if (_backupSDKType == BackupSDKType.InfraScale)
                    {
                        // Retries only after one to three failed refreshes. A count of 0 means no
                        // refresh has failed yet, and int.MaxValue means both overview and ROI
                        // have already been obtained.
                        if (OverviewPageAttempts != int.MaxValue && OverviewPageAttempts > 0 && OverviewPageAttempts < 4)
                        {
                            _updateCache("OnSchedulerNotify-" + OverviewPageAttempts.ToString(), 30000);
                        }
                    }
                    else if (_backupSDKType == BackupSDKType.StandAloneMilero)
                    {

                        // save a job 'milero installed' to cloud status, cloud only connects to backup policy on start. this will refresh that
                        _updateCache($"{CBType.FIVE_MINS_TIMER}", 0);

                        if (LocalConfig.SimplifiedSAMileroIntegrarion)
                        {
                            // The first tick always counts as a change, so the status is raised
                            // once with the initial value. After that, for example, a previous
                            // true and a current false give changed == true.
                            var changed = false;
                            if (_saCDLPMileroInstalled == null)
                            {
                                _saCDLPMileroInstalled = Jalvivik.Common.CommonHelper.IsBrandMileroInstalled(false);
                                changed = true;
                            }
                            else
                            {
                                changed = _saCDLPMileroInstalled.Value;
                                _saCDLPMileroInstalled = Jalvivik.Common.CommonHelper.IsBrandMileroInstalled(false);
                                changed = changed != _saCDLPMileroInstalled.Value;
                            }
                            if (changed)
                            {
                                _onSecureStatusChange($"BackupFeature OnSchedulerNotify - MileroStatusChangedInstalled:{_saCDLPMileroInstalled}", false, true, true);
                            }

                        }
                    }

                }
            }
            else if (args.CBType == CBType.SendTaskScheduler)
            {
                // Each feature answers only its own task ID: the suite backup task for
                // BackupFeature and the stand-alone task for BackupSAFeature.
                if ((args.Id == Protocol.Schedular.BackupScheduledID && _featureType == FeatureType.BackupFeature) ||
                    (args.Id == Protocol.Schedular.BackupSAScheduledID && _featureType == FeatureType.BackupSAFeature))
                {
                    try
                    {
                        if (LocalConfig.Instance.IsAVTestsBuild())
                        {
                            return;
                        }

                        string reason = string.Empty;
                        if (IsEntitled(null, out reason))
                        {
                            // Only the backup policy subtype is requested, and First below picks
                            // the entry with that subtype.
                            var policies = GetPolicies(new List<string> { Protocol.Backup.SubTypeBackupPolicy });
                            if (policies == null)
                            {
                                Logger.Instance.Error("Backup.OnSchedulerNotify - Failed to retrieve backup policies.", false);
                                return;
                            }

                            // First throws InvalidOperationException when no entry has the backup
                            // policy subtype. The catch below logs it, and the scheduled backup
                            // does not run.
                            var policy = NewtonsoftHelper.DeserializeObject<BackupPolicy>(GenericPacket.GetStored(Protocol.Backup.SubTypeBackupPolicy, policies.First(x => GenericPacket.IsSubType(x, Protocol.Backup.SubTypeBackupPolicy))), true);

                            var request = new BackupRequestPacket(Protocol.Backup.BackupRequestChannelID);

                            request.BackupType = BackupType.SCHEDULED;
                            request.TaskID = args.Id;

                            request.SetBackupPolicies(policy);

                            var sched = TaskSchedularSetting.GetTaskByID(args.Id);

                            // A task not launched maximized is marked as a shell-scheduler
                            // request, so ScanNow launches the viewer process instead of running
                            // the job in this service.
                            if(sched.VisibilityType!=TaskVisibilityType.LaunchedMaximized)
                            {
                                request.ScanRequestedBy = Protocol.RequestedByShellSchedular;
                                request.AddBooleanValue("IsShellSchedular", true);
                            }

                            request.VisibilityType = sched.VisibilityType;

                            // Always sent on BackupRequestChannelID. The return value is ignored,
                            // because results reach the caller through the queue.
                            ScanNow(Protocol.Backup.BackupRequestChannelID, request.ToJson());
                        }
                        else
                        {
                            Logger.Instance.Warn("Backup.OnSchedulerNotify - Rejected: " + reason, false);
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("Backup.OnSchedulerNotify Error - " + e.Message, false);
                    }


                }
            }
        }

        public override bool OnEarlyResume()
        {
            return OnResume();
        }

        public override bool OnResume()
        {

            // A missing client counts as success. Because && short-circuits, the backup server is
            // not resumed when the client's OnResume returns false.
            if ((_backupClient?.OnResume() ?? true) && BackupServer.Instance.OnResume())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called by the client before a backup starts, so a cancel requested through CancelScanNow
        /// stops the run at that point.
        /// </summary>
        void _backupClient__onBeforeBackup(object sender, out bool cancel)
        {
            cancel = SecureNowProperties.Cancled;
        }

        /// <summary>
        /// The restore feature passed to OnStart. GetStatistics reads its policies, job message and
        /// last restore time.
        /// </summary>
        BaseFeature _restoreFeature;

        public override bool OnStart(object privateData = null)
        {

            // privateData must be a BaseFeature. Any other non-null object makes the cast throw
            // InvalidCastException.
            _restoreFeature = (BaseFeature)privateData;


            // The task ID follows the product type, and the registry value name follows the
            // feature type.
            _schedularTaskID = _productType == ProductType.SuiteProduct ? Protocol.Schedular.BackupScheduledID : Protocol.Schedular.BackupSAScheduledID;
            LastBackTimeRegKeyName = _featureType == FeatureType.BackupFeature ? GlobalVar.LastScanTimeRegVal : GlobalVar.LastSAScanTimeRegVal;


            _scanFixIntervalDays = Protocol.Backup.ScanFixIntervalDays;


            // The Milero path returns early. It skips the client and server start and does not
            // create the default policy and schedule.
            if (_backupSDKType == BackupSDKType.InfraScale)
            {
                // Only this branch goes on to start the client and backup server and to create the
                // default policy and scheduled task.
                _backupClient = new InfraScaleBackupClient();
                ((InfraScaleBackupClient)_backupClient)._onBeforeBackup += _backupClient__onBeforeBackup;
            }
            else if (_backupSDKType == BackupSDKType.Milero)
            {
                _backupClient = new MileroBackupClient();
                ((MileroBackupClient)_backupClient)._onBeforeBackup += _backupClient__onBeforeBackup;

                // Milero queues an immediate cache refresh and returns, without calling the
                // client's OnStart.
                _updateCache("OnStart", 0);
                return true;
            }
            else
            {
                Logger.Instance.Trace($"BackupBase OnStart - Do nothing with _backupSDKType = {_backupSDKType}");
                return true;
            }

            // Reached only for InfraScale, after the client and its before-backup handler are set
            // up.
            _backupClient?.OnStart(_productType);
            BackupServer.Instance.OnStart();

            _createDefaultBackupPolicy();
            _createDefaultScheduledTask();

            // An immediate refresh fills the overview, ROI and last backup time soon after
            // startup.
            _updateCache("OnStart", 0);

            return true;
        }

        public override bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            try
            {
                // Set first, so the cache refresh, the updater loop and the SDK readiness poll in
                // _scanNow see the stop flag.
                _stopped = true;

                if (_saMileroEvent != null)
                {
                    try
                    {
                        // Set wakes the updater so it sees _stopped and leaves its loop. Close
                        // then releases the handle, and each call has its own catch.
                        _saMileroEvent.Set();
                    }
                    catch
                    {
                    }

                    try
                    {
                        _saMileroEvent.Close();
                    }
                    catch
                    {
                    }
                }

                // Adds _saMileroTask to the caller's task list so shutdown can wait on the
                // updater.
                tasks.Add(_saMileroTask);

                BaseFeatureCancelDownload(_productType, _featureType);

                // A running backup is cancelled through the client, and its task is handed to the
                // caller so shutdown can wait for it.
                if (!string.IsNullOrEmpty(_currentChannelID) && _scanTask != null)
                {
                    Logger.Instance.Warn("Backup OnStop - will stop running backup...", false);

                    if (_scanTask != null)
                    {
                        _backupClient?.CancelScanNow(_currentChannelID);
                        tasks?.Add(_scanTask);
                    }
                }

                lock (this)
                {
                    // Client and server stop inside the instance lock, so a ScanNow cannot claim
                    // the job slot while they stop.
                    _backupClient?.OnStop(threads, tasks);
                    BackupServer.Instance.OnStop(threads, tasks);
                }


            }
            catch (Exception e)
            {
                Logger.Instance.Error("Backup Stop Error - " + e.Message, false);
            }
            return true;
        }

        public override bool OnSuspend()
        {

            // The client suspends first, if one exists, and then the server. The method returns
            // true for every call.
            _backupClient?.OnSuspend();
            BackupServer.Instance.OnSuspend();

            return true;
        }

        public override bool ResumeScanNow(string channelid)
        {
            throw new NotImplementedException();
        }

        public override List<string> IsAlerted()
        {
            // Returns null for every call.
            return null;
        }

        public override List<ReportLineNotificationCenter> GetWarnings()
        {


            List<ReportLineNotificationCenter> ret = null;

            // ANCHOR - NEAR EXPIRATION NOTIFICATION
            int daysToExpiration;
            bool alerted;
            // Builds a near-expiration warning only when the lookup succeeds, the alert flag is
            // set, and the days left are above the threshold. IsSecured handles the days at or
            // below it, so each case is reported in exactly one place.
            if (EntitlementMgr.GetDaysToExpiration(_productType, _entitlementComp, out daysToExpiration, out alerted) &&
                alerted && daysToExpiration > LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity)
            {
                if (ret != null)
                {
                    ret = new List<ReportLineNotificationCenter>();
                }
                ret = new List<ReportLineNotificationCenter>(new ReportLineNotificationCenter[] { NotificationBuilder.Subscription.GetNearExpirationNotification(_productType, _featureType, daysToExpiration) });
            }


            if (ret != null)
            {
                // Drops a null entry in case the notification builder returned none. When no
                // warning applies, the method returns null rather than an empty list.
                ret.RemoveAll(x => x == null);

            }
            return ret;
        }

        public override List<ReportLineNotificationCenter> GetTips()
        {
            // Returns null for every call.
            return null;
        }

        #endregion ANCHOR - Methods - Public

        /// <summary>
        /// Session changes are ignored by this feature.
        /// </summary>
        public override void OnSessionChange(SessionChangeDescription changeDescription)
        {
        }
    }
}
