/*
 * Keeps a per-product JSON file of notifications grouped into severity buckets, and builds the
 * lists and titles the UI shows for the High, Medium and Normal levels. The three snapshot
 * builders pass the caller's live reports to _processNotifications. It merges them with the cached
 * bucket for that level, drops dismissed or expired IDs, keeps the earliest known Time per ID and
 * orders the result. Save, Update and the Delete methods each load the file, edit the buckets in
 * memory and write the whole file back; Save and Update trim it through RestrictQueueSize first.
 * Every method that writes the file holds the one static _locker, which also guards the in-memory
 * first-time dictionary, and Save and Update file Tooltip items under the Normal bucket.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.DynamicFeatures;
using Jalvivik.ObjectModule.Entitlement;
using static Jalvivik.Common.Marshaling;
using Jalvivik.ObjectModule.CloudEvents;

namespace Jalvivik.ObjectModule.NotificationCenter
{
    /// <summary>
    /// Handles cached notifications-
    /// Detects duplications.
    /// Save/Load notifications from local cache.
    /// Builts snapshot of current notifications to be shown in UI.
    /// Valid notifications are kept in cache until they are dismissed.
    /// When invalid and dismissed, notification is cleaned from cache.
    /// Only _maxAVNotifications notifications that are RestrictedByQueueSize are kept in cache.
    /// </summary>
    public class NotificationCenter
    {
        // Singleton
        private static readonly NotificationCenter instance = new NotificationCenter();
        /// <summary>
        /// Cap used by RestrictQueueSize: at most 15 RestrictedByQueueSize items survive a save,
        /// and a whole cache of 30 or more items is cut back to its newest 15.
        /// </summary>
        private static readonly int _maxAVNotifications = 15;
        /// <summary>
        /// Earliest Time seen in this process for each notification ID that is not yet in the
        /// cached bucket. It is static, so it is shared by every product type, and it is only read
        /// or changed while _locker is held.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _dicMemoryNotificationFirtTime = new Dictionary<string, DateTime>();
        /// <summary>
        /// Serializes every load-modify-write of the notification files and every access to
        /// _dicMemoryNotificationFirtTime, so two saves cannot interleave and lose each other's
        /// changes.
        /// </summary>
        private static object _locker = new object();
        /// <summary>
        /// Separate from _locker so GetNotificationFilePath can be called while _locker is already
        /// held, without nesting on the same lock.
        /// </summary>
        private static object _lockerDicFilePath = new object();
        /// <summary>
        /// Memoized file path per product type, filled on first request by GetNotificationFilePath.
        /// </summary>
        static Dictionary<ProductType, string> _dicFilePath = new Dictionary<ProductType, string>();

        /// <summary>
        /// The private constructor together with the static field means Instance is the only
        /// object, but all state lives in static fields anyway.
        /// </summary>
        private NotificationCenter() { }
        public static NotificationCenter Instance
        {
            get { return instance; }
        }
        /// <summary>
        /// Reads the product's cache file without taking any lock, so callers that need a
        /// consistent read-modify-write must already hold _locker. A missing file, a read or parse
        /// exception, or a null parse result all yield a new empty snapshot, so callers can use
        /// .notifications without null checks on the result itself.
        /// </summary>
        private NotificationCenterSnapshotBySeverity _load(ProductType productType)
        {
            NotificationCenterSnapshotBySeverity snapshot = new NotificationCenterSnapshotBySeverity();

            try
            {
                // The path is resolved twice, but both calls hit the memoized entry after the
                // first lookup.
                if (File.Exists(this.GetNotificationFilePath(productType)))
                {
                    snapshot = NewtonsoftHelper.DeserializeObject<NotificationCenterSnapshotBySeverity>(File.ReadAllText(this.GetNotificationFilePath(productType)), true);
                    // Null here means the text parsed to nothing, so an empty snapshot replaces
                    // it; the next write then overwrites the file with valid content.
                    if (snapshot == null)
                    {
                        Logger.Instance.Warn("NotificationCenter _load Error, received null, corrupted json file? will fallback to an empty cached file.", true);
                        return new NotificationCenterSnapshotBySeverity();
                    }
                }
            }
            catch (Exception ex)
            {
                // If deserialization throws, snapshot still holds the empty object created above,
                // so the error case also returns an empty cache.
                Logger.Instance.Error("NotificationCenter _load Error - " + ex.Message);
            }

            return snapshot;
        }

        /// <summary>
        /// Validate notification expiration time excluing notifications with MaxValue
        /// </summary>
        private bool Expired(DateTime dtNow, DateTime dtExpirationTime)
        {
            // DateTime.MaxValue marks a notification that never expires. Example: expiration 12:00
            // and now 12:00 counts as expired because the test is inclusive; expiration MaxValue
            // is never expired whatever the time.
            return (dtExpirationTime != DateTime.MaxValue) && (dtNow >= dtExpirationTime);
        }



        /// <summary>
        /// Builds the list for one severity from the caller's live reports plus the cached bucket
        /// of that severity. The caller's list is changed in place: matching IDs are removed and
        /// cached items are appended. Any exception is logged and whatever has been added to the
        /// snapshot so far is returned, so callers always get a non-null result. Callers hold
        /// _locker because the method reads and writes _dicMemoryNotificationFirtTime.
        /// </summary>
        private NotificationCenterSnapshot _processNotifications(ProductType productType, ReportSeverity severity, List<ReportLineNotificationCenter> reports)
        {
            NotificationCenterSnapshot snapshot = new NotificationCenterSnapshot();
            NotificationCenterSnapshotBySeverity cachedSnapshot = new NotificationCenterSnapshotBySeverity();
            ReportLineNotificationCenter oldItem = null;
            try
            {
                // Throwing here only lands in the catch below, which logs it and returns the empty
                // snapshot.
                if (reports == null)
                    throw new ArgumentNullException("features cannot be null");
                // Only the bucket for the requested severity is merged; other buckets are read
                // later just for the Renew and WTP IPM check.
                cachedSnapshot = this._load(productType);
                //
                // Valid cache items merging, removing dismissed/expired or that are new with least precedence.
                // 
                if (cachedSnapshot.notifications.ContainsKey(severity))
                {
                    // One timestamp is captured so every expiry test in this pass compares against
                    // the same instant.
                    DateTime dtNow = DateTime.Now;

                    // remove old dismissed items from actual cache and from new report
                    // old dismissed items can be then:
                    // - removed from new report/live report
                    // - removed from cached report
                    List<ReportLineNotificationCenter> itemsToBeRemoved = cachedSnapshot.notifications[severity].reportLinesNotifications.Where(x => x.Dismissed).ToList();
                    // Dismissed and expired cached items are collected together because a live
                    // report with either ID must not reappear.
                    itemsToBeRemoved.AddRange(cachedSnapshot.notifications[severity].reportLinesNotifications.Where(x => this.Expired(dtNow, x.ExpirationTime)).ToList());
                    // An item that is both dismissed and expired would otherwise appear twice in
                    // the list.
                    itemsToBeRemoved = itemsToBeRemoved.Distinct().ToList();

                    // Removes live reports by ID, not by object. Example: cache holds ID "A"
                    // dismissed, live list is A, B; after this the live list is just B.
                    reports.RemoveAll(x => itemsToBeRemoved.Where(y => y.ID == x.ID).Any());

                    // Get new ones that are not expired -not valid and not dismissed from previous session-, and merge.
                    List<ReportLineNotificationCenter> newReports;
                    // Cached items that are neither dismissed nor expired are appended after the
                    // live ones, unless a live report with the same ID is already present.
                    newReports = cachedSnapshot.notifications[severity].reportLinesNotifications.Where(x => !x.Dismissed && !this.Expired(dtNow, x.ExpirationTime) && !reports.Any(r => r.ID == x.ID)).ToList();
                    // Cached items still valid and not already in the live list are appended, so a
                    // live report always wins over the cached copy with the same ID.
                    if (newReports != null && newReports.Count > 0)
                        reports.AddRange(newReports);
                }

                // When the local setting is on and a live report asks to Renew, all Renew reports
                // are dropped if any cached bucket, of any severity, holds a transactional,
                // undismissed WTP IPM notification. Only cached items are checked for the WTP IPM,
                // not the live ones.
                if (LocalConfig.DisableInternalRenewIPM && reports.Where(x => x.RemediationCommand == RemediationCommand.Renew).Any())
                {
                    foreach (ReportSeverity value in Enum.GetValues(typeof(ReportSeverity)))
                    {
                        if (cachedSnapshot.notifications.ContainsKey(value))
                        {
                            // The loop can match in several buckets, but after the first RemoveAll
                            // later calls remove nothing, so the warning is logged at most once
                            // with a non-zero count.
                            if (cachedSnapshot.notifications[value].reportLinesNotifications.Where(x => NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(x) && x.Transactional && !x.Dismissed).Any())
                            {
                                int removed = reports.RemoveAll(x => x.RemediationCommand == RemediationCommand.Renew);
                                if (removed > 0)
                                {
                                    Logger.Instance.Warn(string.Format("NotificationCenter _processNotifications: {0} RENEW internal product notification(s) were removed because there is Transactional WTP IPM to show.", removed));
                                }
                            }
                        }
                    }
                }

                //
                // Storing current dismissed status/restricted queue-size status
                //
                foreach (ReportLineNotificationCenter report in reports)
                {
                    //
                    // High IPMs -which are pointed by GetErrorsSnapshot as severities to build- will be counted/stored as restricted by queue size.
                    // Virus scan severities -which are pointed by GetErrorsSnapshot as severities to build- will be counted/stored as restricted by queue size.
                    //
                    if (severity == ReportSeverity.High
                        &&
                        (
                        report.RemediationCommand == RemediationCommand.Scan
                        || (report.FeatureType == FeatureType.MalwarePluginFeature && report.RemediationCommand == RemediationCommand.InstallUpgrade)
                        || ((report.FeatureType == FeatureType.DomainWindowsFirewallFeature || report.FeatureType == FeatureType.PrivateWindowsFirewallFeature || report.FeatureType == FeatureType.PublicWindowsFirewallFeature) && report.RemediationCommand == RemediationCommand.InstallUpgrade)
                        ))
                        continue;

                    // For a report also present in the cached bucket, the earlier of the two times
                    // is kept, so the display order does not move when a notification is reported
                    // again. Example: cached 10:00, live 10:05 gives 10:00.
                    if (cachedSnapshot.notifications.ContainsKey(severity))
                    {
                        oldItem = cachedSnapshot.notifications[severity].reportLinesNotifications.Where(x => x.ID == report.ID).FirstOrDefault();
                        if (oldItem != null)
                        {
                            // Keep original time.
                            report.Time = oldItem.Time < report.Time ? oldItem.Time : report.Time;
                        }
                    }

                    // Every item placed in the snapshot is marked undismissed, since dismissed IDs
                    // were already filtered out above.
                    report.Dismissed = false;
                    snapshot.reportLinesNotifications.Add(report);
                }

                // Time adjustment, dismiss flags and ordering run only when something survived the
                // merge; an empty snapshot is returned as is.
                if (snapshot.reportLinesNotifications.Count > 0)
                {
                    //
                    // Add in-memory present times if exist/new.
                    //
                    try
                    {
                        foreach (ReportLineNotificationCenter report in snapshot.reportLinesNotifications)
                        {                          //
                                                   // If notification is not new, set old present time.
                                                   //
                            if (cachedSnapshot.notifications.ContainsKey(severity)
                                && cachedSnapshot.notifications[severity].reportLinesNotifications.Where(x => x.ID == report.ID).Any())
                            { }
                            else
                            //
                            // Add or get shared memory present time. A notification has a unique present time withing the process that is using it/the first time the notification is used.
                            //
                            {
                                // Reports new to the cache share one time per ID across calls in
                                // this process. The first call records its Time, and later calls
                                // keep the earlier of the recorded and current Time. Example:
                                // first seen 09:00 and now reported as 09:30 gives 09:00, so
                                // repeated snapshots do not reshuffle a new item.
                                if (_dicMemoryNotificationFirtTime.ContainsKey(report.ID))
                                {
                                    // this item already existed in dictionary-from memory-, present time
                                    // was already add so there is no need to get last one, however, if the time is lower- release used but old?- 
                                    // will be this one instead. Time comes from cache or from the current being process notification
                                    report.Time = _dicMemoryNotificationFirtTime[report.ID] < report.Time ? _dicMemoryNotificationFirtTime[report.ID] : report.Time;
                                }
                                else
                                {
                                    // add time we are using now
                                    _dicMemoryNotificationFirtTime[report.ID] = report.Time;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here is logged and the remaining steps still run, so dismiss
                        // flags and ordering are still applied.
                        Logger.Instance.Error("NotificationCenter _processNotifications _dicMemoryNotificationFirtTime management Error - " + ex.Message);
                    }

                    //
                    // Set dismiss support : notifications other than High, are always dismissable (others than WTP IPM)
                    //
                    snapshot.reportLinesNotifications.ForEach(x => x.SupportDismiss = severity == ReportSeverity.High ? false : (NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(x) ? x.SupportDismiss : true));
                    //
                    // Sort
                    //
                    snapshot.reportLinesNotifications = snapshot.reportLinesNotifications.OrderByDescending(x => x.Time).ToList();
                    //
                    // "Move" WTP IPM Not Installed to first location.
                    //
                    List<ReportLineNotificationCenter> notInstalled = snapshot.reportLinesNotifications.Where(x => x.RemediationCommand == RemediationCommand.InstallService).ToList();// HOOTQMDR-1162
                    // InstallService items are moved to the front in the same newest-first order
                    // the sort gave them; RemoveAll by ID then InsertRange keeps one copy of each.
                    if (notInstalled != null && notInstalled.Count > 0)
                    {
                        //remove from list
                        snapshot.reportLinesNotifications.RemoveAll(x => notInstalled.Where(y => y.ID == x.ID).Any());
                        //insert to indext 0
                        snapshot.reportLinesNotifications.InsertRange(0, notInstalled);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotificationCenter _processNotifications Error - " + ex.Message);
            }

            // Callers get either the built snapshot or, after an exception, whatever it held at
            // that moment.
            return snapshot;
        }
        /// <summary>
        /// Removes stored times when notifications are no linger presented.
        /// </summary>
        /// <param name="snapshot"></param>
        public void AssignNotificationsTime(NotificationCenterSnapshot snapshot)
        {
            // Prunes the in-memory first-time dictionary to the IDs in the given snapshot, so an
            // ID that leaves the UI and later returns is treated as new and gets a fresh time.
            try
            {
                lock (_locker)
                {
                    // The list of keys to drop is materialized first because entries cannot be
                    // removed from a Dictionary while it is being enumerated.
                    List<KeyValuePair<string, DateTime>> removeFrom_dicMemoryNotificationFirtTime = _dicMemoryNotificationFirtTime.Where(x => !snapshot.reportLinesNotifications.Where(y => y.ID == x.Key).Any()).ToList();
                    if (removeFrom_dicMemoryNotificationFirtTime != null && removeFrom_dicMemoryNotificationFirtTime.Count > 0)
                        removeFrom_dicMemoryNotificationFirtTime.ForEach(x => _dicMemoryNotificationFirtTime.Remove(x.Key));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotificationCenter AssignNotificationsTime Error - " + ex.Message);
            }

        }
        /// <summary>
        /// Local notification cache Path by product.
        /// </summary>
        /// <param name="productType"></param>
        /// <returns></returns>
        public string GetNotificationFilePath(ProductType productType)
        {
            // Double lookup is safe because both the check and the insert happen under
            // _lockerDicFilePath.
            lock (_lockerDicFilePath)
            {
                if (_dicFilePath.ContainsKey(productType))
                    return _dicFilePath[productType];

                // The file always sits in the product's database folder under the fixed name
                // Notifications.json.
                _dicFilePath[productType] = System.IO.Path.Combine(OMCommon.ProductTypeDatabaseFolder(productType),
               "Notifications.json");
                return _dicFilePath[productType];
            }
        }
        /// <summary>
        /// This should retrieve error items from cache and queue, dedup items.
        /// </summary>
        /// <param name="reports"></param>
        /// <returns></returns>
        public NotificationCenterSnapshot GetErrorsSnapshot(ProductType productType, List<ReportLineNotificationCenter> reports)
        {
            // Builds the High list, then picks a title and subtitle for it; title and subtitle are
            // left unset when the list is empty.
            NotificationCenterSnapshot snapshot = new NotificationCenterSnapshot();
            lock (_locker)
            {
                // Only the merge runs under _locker; the resource lookups below run outside it.
                snapshot = this._processNotifications(productType, ReportSeverity.High, reports);
            }
            snapshot.severity = ReportSeverity.High;
            // The subtitle chain is ordered: Uninstall wins over Renew, then the single-item or
            // generic fallback, then the single WTP IPM blanking, then the trailing period.
            if (snapshot.reportLinesNotifications.Count > 0)
            {
                bool uninstallFound = snapshot.reportLinesNotifications.Where(x => x.RemediationCommand == RemediationCommand.Uninstall).Any();
                bool renewFound = snapshot.reportLinesNotifications.Where(x => x.RemediationCommand == RemediationCommand.Renew).Any();
                // Title
                snapshot.title = ResourceMgr.Instance.GetValue("JID_WARNING");

                // - HOOTQMDR-938 brand-specific change
                // default to empty, will use notification title only when one item only
                snapshot.subTitle = "";
                // Any Uninstall item selects the installation-failure text regardless of how many
                // items there are.
                if (uninstallFound)
                {
                    snapshot.subTitle = ResourceMgr.Instance.GetStringValue("JID_InstallationFailure", "");
                }
                else if (renewFound)
                {
                    // PrivateData is taken from the first item in the sorted list, whatever its
                    // command. Example: "0" or "-3" selects the subscription-expired text; "5", an
                    // empty value or non-numeric text leaves the subtitle empty for the fallback
                    // below.
                    string paramData = snapshot.reportLinesNotifications.Select(x => x.PrivateData).FirstOrDefault();// renew WTP IPM messages have private data with number of remaining days
                    int remainingDays;
                    if (!string.IsNullOrEmpty(paramData) && int.TryParse(paramData, out remainingDays))
                    {
                        if (remainingDays <= 0)
                        {
                            snapshot.subTitle = ResourceMgr.Instance.GetStringValue("JID_SubscriptionExpiredAtRisk", "");
                        }
                    }
                }

                // Fallback: a single item shows its own Title, several items show the generic
                // at-risk text.
                if (string.IsNullOrEmpty(snapshot.subTitle))
                {
                    snapshot.subTitle =
                         (snapshot.reportLinesNotifications.Count == 1) ? snapshot.reportLinesNotifications[0].Title :
                         ResourceMgr.Instance.GetStringValue("JID_YouAreAtRisk", "");
                }

                // A lone WTP IPM item overrides every earlier choice with an empty subtitle.
                if (snapshot.reportLinesNotifications.Count == 1 && NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(snapshot.reportLinesNotifications[0]))
                {
                    //WTP IPM needs no subtitle in summary, disturbs drawing, readded if we need it later
                    snapshot.subTitle = "";
                }

                // An empty subtitle stays empty; otherwise a period is appended once, so "At risk"
                // becomes "At risk." and "At risk." is unchanged.
                if (!string.IsNullOrEmpty(snapshot.subTitle) && !snapshot.subTitle.EndsWith(".")) snapshot.subTitle += "."; // adding "."

            }
            return snapshot;
        }
        /// <summary>
        /// This should retrieve error items from cache and queue, dedup items.
        /// </summary>
        /// <param name="reports"></param>
        /// <returns></returns>
        public NotificationCenterSnapshot GetWarnningsSnapshot(ProductType productType, List<ReportLineNotificationCenter> reports)
        {
            // Same flow as GetErrorsSnapshot for the Medium level, with no Uninstall or Renew
            // cases.
            NotificationCenterSnapshot snapshot = new NotificationCenterSnapshot();
            lock (_locker)
            {
                snapshot = this._processNotifications(productType, ReportSeverity.Medium, reports);
            }
            snapshot.severity = ReportSeverity.Medium;
            if (snapshot.reportLinesNotifications.Count > 0)
            {
                // Titles
                snapshot.title = ResourceMgr.Instance.GetValue("JID_AttensionNeededTitle");

                // A single AntiVirus item whose ExtraData equals the ThreatDetected name gets the
                // dedicated threat text instead of its own Title.
                if (snapshot.reportLinesNotifications.Count == 1 &&
                    snapshot.reportLinesNotifications[0].FeatureType == FeatureType.AntiVirusFeature &&
                    !string.IsNullOrEmpty(snapshot.reportLinesNotifications[0].ExtraData) &&
                    snapshot.reportLinesNotifications[0].ExtraData == NotificationExtraData.ThreatDetected.ToString())
                {
                    //HOOTQMDR-506 Special subtitle for threat detected notification
                    snapshot.subTitle = ResourceMgr.Instance.GetStringValue("JID_ThreatDetected2", "");
                }
                else
                {

                    // Otherwise one item shows its own Title and several show the generic
                    // attention text.
                    snapshot.subTitle =
                                                        (snapshot.reportLinesNotifications.Count == 1) ?
                                                        snapshot.reportLinesNotifications[0].Title
                                                        :
                                                        ResourceMgr.Instance.GetStringValue("JID_SomeIssuesRequireAttension", "");
                }

                // As in the High case, a lone WTP IPM item ends with an empty subtitle.
                if (snapshot.reportLinesNotifications.Count == 1 && NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(snapshot.reportLinesNotifications[0]))
                {
                    //WTP IPM needs no subtitle in summary, disturbs drawing, readded if we need it later
                    snapshot.subTitle = "";
                }
                if (!string.IsNullOrEmpty(snapshot.subTitle) && !snapshot.subTitle.EndsWith(".")) snapshot.subTitle += "."; // adding "."
            }
            return snapshot;
        }
        public NotificationCenterSnapshot GetTipsSnapshot(ProductType productType, List<ReportLineNotificationCenter> reports)
        {
            // Normal level uses fixed protected and recommendations texts, whatever the items are;
            // they are set only when the list is non-empty.
            NotificationCenterSnapshot snapshot = new NotificationCenterSnapshot();
            lock (_locker)
            {
                snapshot = this._processNotifications(productType, ReportSeverity.Normal, reports);
            }
            snapshot.severity = ReportSeverity.Normal;
            if (snapshot.reportLinesNotifications.Count > 0)
            {
                // Titles
                snapshot.title = ResourceMgr.Instance.GetStringValue("JID_YouAre_Protected", "");
                // GetStringValue is given an empty default, which the IsNullOrEmpty guard then
                // leaves without a period.
                snapshot.subTitle = ResourceMgr.Instance.GetStringValue("JID_WeHaveRecommendationsForYou", "");
                if (!String.IsNullOrEmpty(snapshot.subTitle) && !snapshot.subTitle.EndsWith(".")) snapshot.subTitle += "."; // adding "."
            }
            return snapshot;
        }
        public NotificationCenterSnapshot GetYouAreSecuredSnapshot(ProductType productType)
        {
            // Builds the all-clear snapshot from resources only; it neither reads the cache nor
            // takes _locker.
            NotificationCenterSnapshot snapshot = new NotificationCenterSnapshot();

            // Titles
            if (productType != ProductType.TuneupStandAloneProduct)
            {
                snapshot.title = ResourceMgr.Instance.GetStringValue("JID_YouAre_Protected", "");
                snapshot.subTitle = ResourceMgr.Instance.GetStringValue("JID_DeviceProtrctedFromThreats", "");
            }
            else
            {
                snapshot.title = ResourceMgr.Instance.GetStringValue("JID_YouAre_Optimized", "");
                snapshot.subTitle = ResourceMgr.Instance.GetStringValue("JID_DeviceIsOptimized", "");
            }
            // Same period rule as the other builders, applied to whichever subtitle the product
            // branch chose.
            if (!String.IsNullOrEmpty(snapshot.subTitle) && !snapshot.subTitle.EndsWith(".")) snapshot.subTitle += "."; // adding "."


            snapshot.severity = ReportSeverity.Normal;
            // The new snapshot receives no reports here, so this block only acts if
            // NotificationCenterSnapshot starts with entries of its own.
            if (snapshot.reportLinesNotifications.Count > 0)
            {
                snapshot.reportLinesNotifications.ForEach(x => x.SupportDismiss = true);
                // Sort
                snapshot.reportLinesNotifications = snapshot.reportLinesNotifications.OrderByDescending(x => x.Time).ToList();
            }
            return snapshot;
        }
        /// <summary>
        /// Persists dismissals from a UI snapshot and cleans the cache buckets the snapshot
        /// touches. The file is written only when something changed or the cache was empty. Returns
        /// true after any completed pass, even with no write, and false only when an exception was
        /// caught.
        /// </summary>
        public bool Save(ProductType productType, NotificationCenterSnapshot notifications, bool shouldUpdatePresentTime = false)
        {
            bool cachedJsonChanged = false;
            try
            {
                lock (_locker)
                {
                    // Get stored notifications
                    NotificationCenterSnapshotBySeverity cachedNotifications = _load(productType);
                    // An empty cache counts as changed, so a first save always creates the file.
                    cachedJsonChanged = cachedNotifications.notifications.Count() == 0;

                    DateTime dtNow = DateTime.Now;
                    //
                    // Store dismissed items in their severity bucket of the cache.
                    //
                    List<ReportLineNotificationCenter> removedItems = notifications.reportLinesNotifications.Where(x => x.Dismissed).ToList();
                    // Dismissed items are upserted by ID into their bucket, replacing any older
                    // copy, so the dismissal survives restarts and _processNotifications can
                    // filter it.
                    if (removedItems != null && removedItems.Count > 0)
                    {
                        foreach (ReportLineNotificationCenter item in removedItems)
                        {
                            cachedJsonChanged = true;// assuming there are dismissed items to save

                            //
                            // Tooltip items are kept in the Normal bucket.
                            //
                            ReportSeverity itemSeverity = item.Severity == ReportSeverity.Tooltip ? ReportSeverity.Normal : item.Severity;
                            // Tooltip items were mapped to Normal just above, so they land in the
                            // Normal bucket.
                            if (cachedNotifications.notifications.ContainsKey(itemSeverity))
                            {
                                cachedNotifications.notifications[itemSeverity].reportLinesNotifications.RemoveAll(x => x.ID == item.ID);
                                cachedNotifications.notifications[itemSeverity].reportLinesNotifications.Add(item);
                            }
                            else
                            {
                                // The new bucket starts as a JSON round-trip copy of every
                                // dismissed item in this call, not only the current one, and is
                                // detached from the caller's objects. Later items of the same
                                // severity then go through the RemoveAll and Add branch.
                                cachedNotifications.notifications.Add(itemSeverity, new NotificationCenterSnapshot()
                                {
                                    severity = itemSeverity,
                                    title = notifications.title,
                                    subTitle = notifications.subTitle,
                                    reportLinesNotifications = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<ReportLineNotificationCenter>>(
                                    Jalvivik.Common.NewtonsoftHelper.SerializesObject(removedItems), true)
                                });
                            }

                        }
                    }
                    // Cleanup is limited to the severities present in the snapshot, with Tooltip
                    // folded into Normal; buckets of other severities are left as they are.
                    List<ReportSeverity> HSC = notifications.reportLinesNotifications.Select(x => x.Severity == ReportSeverity.Tooltip ? ReportSeverity.Normal : x.Severity).Distinct().ToList();
                    foreach (ReportSeverity severity in HSC)
                    {
                        if (cachedNotifications.notifications.ContainsKey(severity))
                        {
                            //
                            // Validates expired notifications per severity bucket
                            //
                            int removedCount = cachedNotifications.notifications[severity].reportLinesNotifications.RemoveAll(x => this.Expired(dtNow, x.ExpirationTime));
                            cachedJsonChanged = cachedJsonChanged || removedCount > 0;
                            //
                            // Validates dismissed notifications per severity bucket.
                            //
                            removedCount = cachedNotifications.notifications[severity].reportLinesNotifications.RemoveAll(x => x.Dismissed && x.DeletableFromCacheWhenDismissed);
                            // Each removal pass feeds the change flag, so a single removed item is
                            // enough to force a write.
                            cachedJsonChanged = cachedJsonChanged || removedCount > 0;
                            //
                            // Remove bucket if empty for this severity
                            //
                            if (cachedNotifications.notifications[severity].reportLinesNotifications.Count == 0)
                            {
                                // An emptied bucket is removed and forces a write, so no empty
                                // severity keys remain for those severities.
                                cachedNotifications.notifications.Remove(severity);
                                cachedJsonChanged = true;
                            }
                        }
                    }

                    // Present-time stamping only touches cached items in the snapshot's severities
                    // that still have the MinValue default.
                    if (shouldUpdatePresentTime)
                    {
                        foreach (ReportSeverity severity in HSC)
                        {
                            if (cachedNotifications.notifications.ContainsKey(severity))
                            {
                                try
                                {
                                    //
                                    // Validate if there are notification not counted as presented.
                                    // Cache is also used for review, many application can save clients may differ between initial notification open
                                    // and when are in review. In the later, notification cache json may not include new nootifications certain cloud data has not been update -notifications
                                    // may include permissions/other data changing triggering new notifications-, and not report updates are sent.
                                    //
                                    List<ReportLineNotificationCenter> notPresentedItems = cachedNotifications.notifications[severity].reportLinesNotifications.Where(x => x.PresentTime == DateTime.MinValue).ToList();
                                    if (notPresentedItems != null && notPresentedItems.Count > 0)
                                    {
                                        Logger.Instance.Trace(string.Format("NotificationCenter Save - There are {0} notifications with PresentTime not set, will update to now...", notPresentedItems.Count));
                                        cachedJsonChanged = true;// update present time (necessary for accurated KPIs, notifications with 0-0-0 will not report when presented to customer)
                                        foreach (ReportLineNotificationCenter item in notPresentedItems)
                                        {
                                            item.PresentTime = dtNow;
                                            if (NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(item))
                                            {
                                                Logger.Instance.Trace(string.Format("NotificationCenter Save -Sending WSA {0} Event:{1}, Campaign_id:{2}", WSAEventLocation.UI, EventAction.Presented, ReportLineNotificationCenter.GetIDFromNotificationID(item.ID)));
                                                WSABridgeAPIs.SendIPMInteractionEvent(ReportLineNotificationCenter.GetIDFromNotificationID(item.ID), WSAEventLocation.UI.ToString(), CommonHelper.DateTimeToTimeT(dtNow), item.Transactional, EventAction.Presented.ToString(), true);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure while stamping one severity is logged and the loop
                                    // moves on; the change flag may already be set, so the write
                                    // can still happen.
                                    Logger.Instance.Fatal("NotificationCenter Save - Update PresentTime Error - " + ex.Message);
                                }
                            }
                        }

                    }

                    // Size limits run only on the write path, so an unchanged cache is neither
                    // trimmed nor rewritten.
                    if (cachedJsonChanged)
                    {
                        RestrictQueueSize(cachedNotifications, true);
                        System.IO.File.WriteAllText(this.GetNotificationFilePath(productType), Jalvivik.Common.NewtonsoftHelper.SerializesObject(cachedNotifications));
                    }

                    return true;
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotificationCenter Save Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Trims the cache in place, in two passes; the caller then writes it. Pass one keeps the
        /// newest 15 RestrictedByQueueSize items. Pass two, when the flag is set, looks at every
        /// item and, once there are 30 or more, keeps the newest 15. Items are removed by ID from
        /// the bucket of their own severity, Tooltip folded into Normal. Errors are logged and
        /// swallowed, so a failed trim never stops a save.
        /// </summary>
        private void RestrictQueueSize(NotificationCenterSnapshotBySeverity cachedNotifications, bool restrictNotRestricted)
        {
            ReportSeverity severity = ReportSeverity.Invalid;
            try
            {
                // Collects candidates across all buckets; reused as the removal list in both
                // passes.
                List<ReportLineNotificationCenter> allRestrictedQueueSizeCountReports = new List<ReportLineNotificationCenter>();

                // Only used in the log messages; it counts every item, restricted or not.
                int totalReports = 0;
                foreach (KeyValuePair<ReportSeverity, NotificationCenterSnapshot> item in cachedNotifications.notifications)
                {
                    // Tooltip reports are kept in the Normal bucket, so a Tooltip key, which only
                    // an older cache file holds, adds the Normal bucket a second time.
                    severity = item.Key == ReportSeverity.Tooltip ? ReportSeverity.Normal : item.Key;
                    // The key always exists for a non-Tooltip key. For a Tooltip key it depends on
                    // a Normal bucket being present.
                    if (cachedNotifications.notifications.ContainsKey(severity))
                    {
                        totalReports += cachedNotifications.notifications[severity].reportLinesNotifications.Count;
                        allRestrictedQueueSizeCountReports.AddRange(cachedNotifications.notifications[severity].reportLinesNotifications.Where(x => x.RestrictedByQueueSize).ToList());
                    }
                }
                // Null entries are dropped so the sort and ID comparisons below cannot hit a null
                // item.
                allRestrictedQueueSizeCountReports.RemoveAll(x => x == null);// HOOTQMDR-613 seen in QL just in case

                // Example: 18 restricted items sorted newest first; RemoveRange drops the first 15
                // from the list, leaving the 3 oldest, which are then deleted from their buckets.
                if (allRestrictedQueueSizeCountReports.Count > _maxAVNotifications)
                {
                    //
                    // More items restricted by queue size than allowed: keep the newest ones and remove the rest.
                    //
                    try
                    {
                        // order by time
                        allRestrictedQueueSizeCountReports = allRestrictedQueueSizeCountReports.OrderByDescending(x => x.Time).ToList();
                        allRestrictedQueueSizeCountReports.RemoveRange(0, _maxAVNotifications);
                        //
                        // Remove items from all severity buckets
                        //
                        foreach (ReportSeverity sev in allRestrictedQueueSizeCountReports.Select(x => x.Severity == ReportSeverity.Tooltip ? ReportSeverity.Normal : x.Severity).Distinct().ToList())
                        {
                            if (cachedNotifications.notifications.ContainsKey(sev))
                            {
                                // Matching is by ID, so every entry with that ID in the bucket
                                // goes, not just the one collected.
                                cachedNotifications.notifications[sev].reportLinesNotifications.RemoveAll(x => allRestrictedQueueSizeCountReports.Where(y => y.ID == x.ID).Any());
                            }
                        }
                        Logger.Instance.Warn(string.Format("NotificationCenter RestrictQueueSize: Notification queue size is:{0}, it exceedes max queue size:{1}, itemsRemoved item(s) were deleted from queue.", totalReports, _maxAVNotifications));
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("NotificationCenter RestrictQueueSize: Error in cleanning exceeded items, error:" + ex.Message);
                        // The rethrown exception is caught by the outer catch of this method,
                        // logged again and swallowed.
                        throw ex;
                    }
                }
                //
                // Limit the whole queue as well, regardless of RestrictedByQueueSize.
                //
                if (restrictNotRestricted)
                {
                    // Second pass rebuilds the candidate list from all items, whether restricted
                    // or not.
                    allRestrictedQueueSizeCountReports.Clear();
                    totalReports = 0;
                    foreach (KeyValuePair<ReportSeverity, NotificationCenterSnapshot> item in cachedNotifications.notifications)
                    {
                        // Each severity bucket
                        severity = item.Key == ReportSeverity.Tooltip ? ReportSeverity.Normal : item.Key;
                        if (cachedNotifications.notifications.ContainsKey(severity))
                        {
                            totalReports += cachedNotifications.notifications[severity].reportLinesNotifications.Count;
                            allRestrictedQueueSizeCountReports.AddRange(cachedNotifications.notifications[severity].reportLinesNotifications.ToList());
                        }
                    }
                    allRestrictedQueueSizeCountReports.RemoveAll(x => x == null);// HOOTQMDR-613 seen in QL just in case
                    // The threshold is 30 while the number kept is 15. Example: 29 items stay as
                    // they are; 30 items sorted newest first lose the 15 oldest; 40 items lose 25.
                    if (allRestrictedQueueSizeCountReports.Count >= 2 * _maxAVNotifications)
                    {
                        Logger.Instance.Warn(string.Format("NotificationCenter RestrictQueueSize: Notification queue now only includes notifications with RestrictedByQueueSize items, queue size is:{0}, it exceedes max queue size:{1}.",
                            totalReports, _maxAVNotifications));
                        // order by time
                        allRestrictedQueueSizeCountReports = allRestrictedQueueSizeCountReports.OrderByDescending(x => x.Time).ToList();
                        // After this the list holds only the items to delete, which is the count
                        // logged below.
                        allRestrictedQueueSizeCountReports.RemoveRange(0, _maxAVNotifications);
                        //
                        // Remove items from all severity buckets
                        //
                        foreach (ReportSeverity sev in allRestrictedQueueSizeCountReports.Select(x => x.Severity == ReportSeverity.Tooltip ? ReportSeverity.Normal : x.Severity).Distinct().ToList())
                        {
                            if (cachedNotifications.notifications.ContainsKey(sev))
                            {
                                cachedNotifications.notifications[sev].reportLinesNotifications.RemoveAll(x => allRestrictedQueueSizeCountReports.Where(y => y.ID == x.ID).Any());
                            }
                        }
                        Logger.Instance.Warn(string.Format("NotificationCenter RestrictQueueSize: Notification queue size after cleanning up RestrictedByQueueSize notifications: is:{0}",
                            allRestrictedQueueSizeCountReports.Count));
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotificationCenter RestrictQueueSize Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Adds or replaces one report in its product's cache and always writes the file on
        /// success. With the flag set, every cached WTP IPM notification is removed first, so at
        /// most the new one remains if it is itself a WTP IPM. Returns false only after a caught
        /// exception.
        /// </summary>
        public bool Update(ReportLineNotificationCenter report, bool deleteCurrentWTPNotifications = false)
        {


            bool cachedJsonChanged = false;
            int removedDuplicatesCount = 0;
            int removedWTPNotificationsCount = 0;
            ReportSeverity severity = ReportSeverity.Invalid;
            try
            {
                lock (_locker)
                {
                    // The product type is taken from the report itself, so the report decides
                    // which file is changed.
                    NotificationCenterSnapshotBySeverity cachedNotifications = _load(report.ProductType);

                    //
                    // Remove previous notification duplications for exactly same report -not based on severity-only since
                    // notification can be received in different severities, only the latest is relevant.
                    // Remove also other WTP notifications as only one should be cached at the same time (only one is displayed per session).
                    //
                    foreach (KeyValuePair<ReportSeverity, NotificationCenterSnapshot> item in cachedNotifications.notifications)
                    {
                        severity = item.Key == ReportSeverity.Tooltip ? ReportSeverity.Normal : item.Key;
                        if (cachedNotifications.notifications.ContainsKey(severity))
                        {
                            // Same-ID copies are removed from every bucket, so a notification
                            // whose severity changed does not stay in its old bucket.
                            removedDuplicatesCount += item.Value.reportLinesNotifications.RemoveAll(x => x.ID == report.ID);
                            cachedJsonChanged = cachedJsonChanged || removedDuplicatesCount > 0;
                            if (deleteCurrentWTPNotifications)
                            {
                                // Removal runs before the Add below, so the new report is never
                                // removed by this step.
                                removedWTPNotificationsCount += item.Value.reportLinesNotifications.RemoveAll(x => NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(x));
                                cachedJsonChanged = cachedJsonChanged || removedWTPNotificationsCount > 0;
                            }

                        }
                    }

                    // As in Save, Tooltip is folded into Normal; a missing bucket is created empty
                    // before the add.
                    severity = report.Severity == ReportSeverity.Tooltip ? ReportSeverity.Normal : report.Severity;
                    if (!cachedNotifications.notifications.ContainsKey(severity))
                    {
                        // As in Save, Tooltip reports are kept in the Normal bucket.
                        cachedNotifications.notifications[severity] = new NotificationCenterSnapshot();
                    }

                    // The report object is stored as given, so the caller's instance is what gets
                    // serialized.
                    cachedNotifications.notifications[severity].reportLinesNotifications.Add(report);

                    // order by time
                    cachedNotifications.notifications[severity].reportLinesNotifications.OrderByDescending(x => x.Time).ToList();
                    //
                    // Remove items if there are more than _maxAVNotifications in queue
                    //
                    RestrictQueueSize(cachedNotifications, true);
                    // Trimming runs before this log and the write, so a report just added can
                    // itself be trimmed if it is among the oldest.
                    Logger.Instance.Trace(string.Format("NotificationCenter Update: New notification was added: {0}-{1}-{2}:{3}, existing notifications with same ID deleted count:{4}, Existing WTP IPM notifications deleted count:{5}",
                        report.ID, report.ProductType, report.FeatureType, report.Text, removedDuplicatesCount, removedWTPNotificationsCount));
                    //
                    // Save cache json file
                    //
                    System.IO.File.WriteAllText(this.GetNotificationFilePath(report.ProductType), Jalvivik.Common.NewtonsoftHelper.SerializesObject(cachedNotifications));

                    // Reached only after the write succeeded; a file or serialization error goes
                    // to the catch and returns false.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Fatal("NotificationCenter Update Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Removes every cached WTP IPM notification flagged as a cloud Renew message from all
        /// buckets. The file is written only when something was removed, and the return value says
        /// whether anything was.
        /// </summary>
        public bool DeleteRenewWTPNotificationsFromCache(ProductType productType)
        {
            int removedWTPNotificationsCount = 0;
            try
            {
                lock (_locker)
                {
                    NotificationCenterSnapshotBySeverity cachedNotifications = _load(productType);

                    foreach (KeyValuePair<ReportSeverity, NotificationCenterSnapshot> item in cachedNotifications.notifications)
                    {
                        if (item.Value != null && item.Value.reportLinesNotifications != null)
                        {
                            // Unlike most methods, null buckets and null lists are skipped, so a
                            // partial cache file does not throw here.
                            removedWTPNotificationsCount += item.Value.reportLinesNotifications.RemoveAll(x => NotificationBuilder.WTPIPMMessages.isWTPIPMNotification(x)
                            && x.IsCloudRenewMessage);
                        }
                    }
                    // Nothing removed means no write, so the file's modified time stays as it was.
                    if (removedWTPNotificationsCount > 0)
                    {
                        System.IO.File.WriteAllText(this.GetNotificationFilePath(productType), Jalvivik.Common.NewtonsoftHelper.SerializesObject(cachedNotifications));
                    }
                    Logger.Instance.Write(removedWTPNotificationsCount > 0 ? LogTag.Cached : LogTag.Trace,
                        string.Format("NotificationCenter DeleteRenewWTPNotificationsFromCache: {0} Renew notification(s) were deleted.",
                        removedWTPNotificationsCount));

                    // The outcome is logged under the Cached tag when something was removed and
                    // Trace otherwise.
                    return removedWTPNotificationsCount > 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Fatal("NotificationCenter DeleteRenewWTPNotificationsFromCache Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Removes every entry with the given ID from all buckets of one product's cache, whatever
        /// its severity or dismissed state. Writes and returns true only when at least one entry
        /// was removed.
        /// </summary>
        public bool DeleteNotificationFromCache(ProductType productType, string notificationID)
        {
            int removedWTPNotificationsCount = 0;
            try
            {
                lock (_locker)
                {
                    Logger.Instance.Trace("NotificationCenter DeleteNotificationFromCache - Request to delete notification id:" + notificationID);
                    NotificationCenterSnapshotBySeverity cachedNotifications = _load(productType);
                    int removed = 0;
                    foreach (KeyValuePair<ReportSeverity, NotificationCenterSnapshot> item in cachedNotifications.notifications)
                    {
                        if (item.Value != null)
                        {
                            // Counts per bucket are logged individually, and the total decides the
                            // write and the return value.
                            removed = item.Value.reportLinesNotifications.RemoveAll(x => x.ID == notificationID);
                            if (removed > 0) Logger.Instance.Trace(string.Format("NotificationCenter DeleteNotificationFromCache - ProductType:{0}, {1} notifications with ID:{2} were removed.", productType, removed, notificationID));
                            removedWTPNotificationsCount += removed;
                        }
                    }
                    // Same write-only-on-change rule as the other delete methods.
                    if (removedWTPNotificationsCount > 0)
                    {
                        System.IO.File.WriteAllText(this.GetNotificationFilePath(productType), Jalvivik.Common.NewtonsoftHelper.SerializesObject(cachedNotifications));
                    }
                    Logger.Instance.Write(removedWTPNotificationsCount > 0 ? LogTag.Cached : LogTag.Info,
                        string.Format("NotificationCenter DeleteNotificationFromCache: {0} notification(s) with ID:{1} were deleted.",
                        removedWTPNotificationsCount, notificationID));

                    // False covers both "ID not found" and, through the catch, a failed load or
                    // write.
                    return removedWTPNotificationsCount > 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Fatal("NotificationCenter DeleteNotificationFromCache Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// For each product in FeaturesMgr.ProductsCollection, drops RebootNow notifications whose
        /// Time is earlier than the DateTime from CommonHelper.GetUpTime, and rewrites that
        /// product's file when any were dropped.
        /// </summary>
        public bool DeletePendingReboot()
        {
            NotificationCenterSnapshotBySeverity cachedNotifications = null;
            int removed = 0;
            bool removedWTPNotificationsCount = false;
            try
            {
                // get uptime
                DateTime upTime = CommonHelper.GetUpTime();

                // The uptime value is read once before the lock and used for every product.
                lock (_locker)
                {
                    // iterate through products
                    foreach (Jalvivik.ObjectModule.Net.ProductType type in FeaturesMgr.ProductsCollection)
                    {
                        // The flag and counter are reset per product, so each product's file is
                        // written only for its own removals.
                        removedWTPNotificationsCount = false;// n per products
                        removed = 0;

                        cachedNotifications = _load(type);

                        foreach (ReportSeverity value in Enum.GetValues(typeof(ReportSeverity)))
                        {
                            if (cachedNotifications.notifications.ContainsKey(value))
                            {
                                // Only enum values that exist as bucket keys are checked; a
                                // Tooltip bucket, if present, is covered because Tooltip is one of
                                // the enum values.
                                removed = cachedNotifications.notifications[value].reportLinesNotifications.RemoveAll(x => x.RemediationCommand == RemediationCommand.RebootNow && x.Time < upTime);
                                if (removed > 0)
                                {
                                    removedWTPNotificationsCount = true;
                                    Logger.Instance.Warn(string.Format("NotificationCenter DeletePendingReboot - ProductType:{0}, {1} notifications with severity:{2} were removed.",
                                        type, removed, value), true);
                                }
                            }
                        }

                        // Products with no removed reboot items are not rewritten.
                        if (removedWTPNotificationsCount)
                        {
                            Logger.Instance.Trace(string.Format("NotificationCenter DeletePendingReboot: ProductType:{0}, Reboot notifications were deleted after up time, saving cache.", type));
                            File.WriteAllText(this.GetNotificationFilePath(type), Jalvivik.Common.NewtonsoftHelper.SerializesObject(cachedNotifications));
                        }
                    }
                }
                // The flag returned is the one left by the loop over products.
                return removedWTPNotificationsCount;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotificationCenter DeletePendingReboot Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Update subscription refresh title upon each grace/subscription message update/entitlement update.
        /// </summary>
        /// <param name="productType"></param>
        /// <param name="featureType"></param>
        /// <param name="entFeature"></param>
        /// <returns>true if subscription refresh notification was found and updated. all levels checked</returns>
        public bool UpdateRefreshSubscriptionTitle(ProductType productType, FeatureType featureType, EntitlementFeature entFeature)
        {
            // Set only when a cached title actually changes; it decides both the write and the
            // return value.
            bool cachedJsonChanged = false;
            try
            {
                lock (_locker)
                {
                    // The null check throws inside the try, so the caller gets false and a Fatal
                    // log rather than an exception.
                    if (entFeature == null)
                        throw new Exception("Entitlement feature is null");
                    NotificationCenterSnapshotBySeverity cachedNotifications = _load(productType);

                    foreach (KeyValuePair<ReportSeverity, NotificationCenterSnapshot> item in cachedNotifications.notifications)
                    {
                        // Each severity bucket
                        if (item.Value != null)
                        {
                            // Only the first undismissed RefreshSubscription entry in each bucket
                            // is refreshed; dismissed copies keep their old title.
                            ReportLineNotificationCenter existing = item.Value.reportLinesNotifications.Where(x => x.ID == NotificationBuilder.NotificationID.RefreshSubscription && !x.Dismissed).FirstOrDefault();
                            if (existing != null)
                            {
                                // The replacement is built with the existing entry's severity so
                                // the new title matches the level it is shown at; only Title is
                                // copied over, all other cached fields stay.
                                ReportLineNotificationCenter newVersion = NotificationBuilder.WTPIPMMessages.GetRefreshSubscriptionNotification(productType, featureType, false, existing.Severity, entFeature);
                                // A null rebuild or an identical title is not a change, so an
                                // unchanged cache is not rewritten.
                                if (newVersion != null && newVersion.Title != existing.Title)
                                {
                                    Logger.Instance.Write(LogTag.Cached, "NotificationCenter UpdateRefreshSubscriptionTitle: Refresh Subscription Title was updated from:" + existing.Title + " to:" + newVersion.Title);
                                    existing.Title = newVersion.Title;
                                    cachedJsonChanged = true;
                                }
                            }
                        }
                    }
                    // One write covers titles updated in any number of buckets.
                    if (cachedJsonChanged)
                    {
                        System.IO.File.WriteAllText(this.GetNotificationFilePath(productType), Jalvivik.Common.NewtonsoftHelper.SerializesObject(cachedNotifications));
                        Logger.Instance.Write(LogTag.Cached, "NotificationCenter UpdateRefreshSubscriptionTitle: Yes, Refresh Subscription Title was updated.");
                    }
                }
                // True means at least one title changed and the file write did not throw.
                return cachedJsonChanged;
            }
            catch (Exception ex)
            {
                Logger.Instance.Fatal("NotificationCenter UpdateRefreshSubscriptionTitle Error - " + ex.Message);
            }

            return false;
        }


        /// <summary>
        /// returns cached notifications, copy. if completly new cached will be empty.
        /// </summary>
        /// <returns></returns>
        public NotificationCenterSnapshotBySeverity GetStoredNotificationsSnapshotCopy(ProductType productType)
        {
            // Each call parses the file again into new objects, so changes to the result never
            // reach the file unless passed back through a save.
            NotificationCenterSnapshotBySeverity cachedNotifications = new NotificationCenterSnapshotBySeverity();
            try
            {
                // Runs without _locker, so it can read while another thread is between load and
                // write.
                cachedNotifications = _load(productType);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotificationCenter GetStoredNotificationsSnapshotCopy Error - " + ex.Message);
            }

            return cachedNotifications;
        }
        /// <summary>
        /// Validate notification is in cache by id.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool IsDismissed(ProductType productType, string id, bool _defaultOnError)
        {
            // Returns true when any bucket holds an entry with the ID, whatever that entry's
            // Dismissed flag. The caller's default is returned only when an exception occurs.
            try
            {
                lock (_locker)
                {
                    NotificationCenterSnapshotBySeverity cachedNotifications = _load(productType);
                    // Iterating enum values rather than dictionary keys reaches every bucket whose
                    // key is a defined ReportSeverity.
                    foreach (ReportSeverity severity in Enum.GetValues(typeof(ReportSeverity)))
                    {
                        // Each severity bucket
                        if (cachedNotifications.notifications.ContainsKey(severity))
                        {
                            // The first matching bucket ends the search; later buckets are not
                            // checked.
                            if (cachedNotifications.notifications[severity].reportLinesNotifications.Where(x => x.ID == id).Any())
                            {
                                Logger.Instance.Warn(string.Format("NotificationCenter IsDismissed - ProductType:{0}, id:{1}, is dismiised.", productType, id));
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotificationCenter IsDismissed Error - " + ex.Message);
            }
            // Reached only from the catch; a normal miss returns false above.
            return _defaultOnError;
        }
        /// <summary>
        /// Gets cached notification by id.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ReportLineNotificationCenter GetNotification(ProductType productType, string id)
        {
            // Searches buckets in enum order and returns a JSON round-trip copy of the first entry
            // with the ID, or null when no bucket has it or an error occurs.
            try
            {
                lock (_locker)
                {
                    NotificationCenterSnapshotBySeverity cachedNotifications = _load(productType);
                    foreach (ReportSeverity severity in Enum.GetValues(typeof(ReportSeverity)))
                    {
                        // Each severity bucket
                        if (cachedNotifications.notifications.ContainsKey(severity))
                        {
                            ReportLineNotificationCenter foundItem = cachedNotifications.notifications[severity].reportLinesNotifications.Where(x => x.ID == id).FirstOrDefault();
                            // The copy means a caller can change the returned object without
                            // affecting any cached instance.
                            if (foundItem != null)
                            {
                                Logger.Instance.Warn(string.Format("NotificationCenter GetNotification - ProductType:{0}, id:{1}, was found in cache with severity:{2}, returning notification.", productType, id, foundItem.Severity));
                                // always return a copy!!!!!
                                return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<ReportLineNotificationCenter>(Jalvivik.Common.NewtonsoftHelper.SerializesObject(foundItem), true);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotificationCenter GetNotification Error - " + ex.Message);
            }
            // Null covers both a missing ID and a caught exception; callers cannot tell the two
            // apart from the result.
            return null;
        }


    }
}
