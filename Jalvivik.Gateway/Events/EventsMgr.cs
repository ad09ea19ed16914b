/*
 * Reports security events and telemetry to remote HTTP endpoints, and keeps the shared state those
 * reports need in static fields guarded by one lock. Malware detections are posted at once on the
 * caller's thread. Queued malware events and web-filtering blocked items go through background
 * tasks that send them one by one or in chunks, and a task gives up once its channel's
 * consecutive-failure counter passes the threshold. Product, feature and entitlement data are
 * cached and later drained by SubmitTelemetryData, which puts back any item whose send failed.
 * OnStart, OnSuspend, OnResume and OnStop set the flags that every entry point and loop checks,
 * and two static events tell subscribers which items were delivered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common = Jalvivik.Common;
using AVUtils = Jalvivik.ObjectModule.AVUtils;
using Net = Jalvivik.ObjectModule.Net;
using MyKids = Jalvivik.ObjectModule.MyKids;
using SMB = Jalvivik.ObjectModule.SMB;
using SMBEvents = Jalvivik.ObjectModule.SMBEvents;
using Web = Jalvivik.ObjectModule.Web;
using WindowsAccounts = Jalvivik.ObjectModule.WindowsAccounts;

using Newtonsoft.Json.Linq;

namespace Jalvivik.Gateway.Events
{
    public class EventsMgr
    {
        /// <summary>
        /// Counts only 200 OK and 201 Created as success, so any other status, including other 2xx
        /// codes, is a failure and feeds the error counters. An exception while reading StatusCode
        /// also gives false.
        /// </summary>
        private static bool IsSuccess(Web. Web web)
        {
            try
            {
                return (web.StatusCode == HttpStatusCode.OK || web.StatusCode == HttpStatusCode.Created);
            }
            catch (Exception)
            { }

            return false;
        }

        /// <summary>
        /// Every send goes through here. A success is written as a trace, and a failure as an error
        /// carrying ErrorMsg and the status code. Exceptions are swallowed so that logging cannot
        /// break the submission flow that called it.
        /// </summary>
        private static void LogResult(Web.Web web, string caller)
        {
            try
            {
                if (IsSuccess(web))
                {
                    Common.Logger.Instance.Trace($"EventsMgr - {caller} reported successfully.");
                }
                else
                {
                    Common.Logger.Instance.Error($"EventsMgr - {caller} failed to report:{web.ErrorMsg}, statusCode:{web.StatusCode}");
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Raised by OnMalwareDetect only after a successful post. It passes the scan mode and scan
        /// id read from the event's own attributes, so a subscriber can tell which scan's detection
        /// was delivered.
        /// </summary>
        public delegate void onMalwareDetectEventReported(AVUtils.ScanMode scanMode, string id);
        public static event onMalwareDetectEventReported _onMalwareDetectEventReported = null;

        /// <summary>
        /// Raised once for each accepted web-filtering chunk, with the IDs of that chunk's history
        /// items. A chunk whose post failed raises nothing.
        /// </summary>
        public delegate void onWebFilteringReplicationReported(object sender, List<string> IDs);
        public static event onWebFilteringReplicationReported _onWebFilteringReplicationReported = null;

        /// <summary>
        /// Consecutive-failure limit shared by both event channels. The checks use '&gt;', so
        /// sending goes on while a counter is at 5 and stops once it reaches 6.
        /// </summary>
        private static readonly int _badEventThreshhold = 5;
        /// <summary>
        /// Set by OnStop and never cleared in this class. The two background loops check it between
        /// items.
        /// </summary>
        private static bool _stopped = false;
        /// <summary>
        /// Toggled by OnSuspend and OnResume. While it is true, entry points return true without
        /// sending, and running loops exit at their next check.
        /// </summary>
        private static bool _suspended = false;
        /// <summary>
        /// Set by OnStart from local config. When it is true, each payload is also written as a
        /// JSON file under _telemetryFolder, and errors from those writes are ignored.
        /// </summary>
        private static bool _saveToDisk = false;
        private static bool _reDeliverQueuedEventInProgress = false;

        /// <summary>
        /// Count of consecutive failed malware posts. A success resets it to 0, and so does the
        /// start of each redelivery cycle.
        /// </summary>
        private static int _malwareEventsErrorsCount = 0;
        /// <summary>
        /// Count of consecutive failed web-filtering chunk posts. A success resets it to 0, and so
        /// does the start of each submission cycle.
        /// </summary>
        private static int _webFltEventsErrorsCount = 0;

        /// <summary>
        /// One lock guards the counters, the in-progress flags, the cached telemetry, the policy
        /// and the task handles. It is exposed through Locker so that other code can synchronize
        /// with this class.
        /// </summary>
        private static object _locker = new object();

        /// <summary>
        /// Stays empty until OnStart turns on disk saving.
        /// </summary>
        private static string _telemetryFolder = string.Empty;

        /// <summary>
        /// Rebuilt from scratch on each SyncNodeInfoChange. Only a serialized copy of it is sent.
        /// </summary>
        private static SMBEvents.NodeInfo _nodeInfo = null;
        /// <summary>
        /// SubmitTelemetryData takes this value and sets it to null. It puts the value back only if
        /// the send fails and no newer value has arrived in the meantime.
        /// </summary>
        private static SMBEvents.EntitlementInfo _entitlementInfo = null;
        /// <summary>
        /// Replaced as a whole by OnProductsInfoChange and drained by SubmitTelemetryData.
        /// </summary>
        private static Dictionary<Net.ProductType, SMBEvents.ProductInfo> _productsInfo = new Dictionary<Net.ProductType, SMBEvents.ProductInfo>();
        /// <summary>
        /// Keyed by product name followed by feature name, so each pair keeps only its latest
        /// report until SubmitTelemetryData drains it.
        /// </summary>
        private static readonly Dictionary<string, SMBEvents.FeatureInfo> _featuresInfo = new Dictionary<string, SMBEvents.FeatureInfo>();

        /// <summary>
        /// Handles to the most recent background cycles, which OnStop gives to the shutdown code.
        /// Starting a new cycle overwrites the stored handle.
        /// </summary>
        private static Task _redeliverQueuedEventsTask = null;
        private static Task _replicteWebFilteringEventsTask = null;

        /// <summary>
        /// Must be assigned through PrivatePolicy before GetPolicyProperties or
        /// SubmitWebFltBlockedEvents reads it, since both go through this field.
        /// </summary>
        private static SMB.Policies.PrivatePolicy _privatePolicy = null;

        public static object Locker
        {
            get { return _locker; }
            set { _locker = value; }
        }

        public static int MalwareEventsErrorsCount
        {
            get
            {
                lock (Locker)
                {
                    return _malwareEventsErrorsCount;
                }
            }
            set
            {
                lock (Locker)
                {
                    _malwareEventsErrorsCount = value;
                }
            }
        }

        public static int WebFltEventsErrorsCount
        {
            get
            {
                lock (Locker)
                {
                    return _webFltEventsErrorsCount;
                }
            }
            set
            {
                lock (Locker)
                {
                    _webFltEventsErrorsCount = value;
                }
            }
        }

        public static bool RedeliverQueuedEventsInProgress
        {
            get
            {
                lock (Locker)
                {
                    return _reDeliverQueuedEventInProgress;
                }
            }

            set
            {
                lock (Locker)
                {
                    _reDeliverQueuedEventInProgress = value;
                }
            }
        }

        private static bool _webFltEventsSubmissionInProgress = false;
        public static bool WebFltEventsSubmissionInProgress
        {
            get
            {
                lock (Locker)
                {
                    return _webFltEventsSubmissionInProgress;
                }
            }

            set
            {
                lock (Locker)
                {
                    _webFltEventsSubmissionInProgress = value;
                }
            }
        }

        /// <summary>
        /// Clones on both get and set, so no caller ever shares the stored policy instance. Changes
        /// made to a returned copy have no effect here.
        /// </summary>
        public static SMB.Policies.PrivatePolicy PrivatePolicy
        {
            get
            {
                lock (Locker)
                {
                    return _privatePolicy.Clone();
                }
            }

            set
            {
                lock (Locker)
                {
                    _privatePolicy = value.Clone();
                }
            }
        }

        /// <summary>
        /// Each output starts as true and is ANDed with its policy flag, so it ends up equal to
        /// that flag. 'events' comes from webFltEventsEnabled. If reading fails, for example
        /// because no policy is set yet, malwares, events and telemetry become false while policies
        /// stays true.
        /// </summary>
        public static void GetPolicyProperties(out bool telemetry, out bool events, out bool malwares, out bool policies, Net.ProductType productType = Net.ProductType.UnknownProduct)
        {
            policies = malwares = events = telemetry = true;

            try
            {
                lock (Locker)
                {                    
                    telemetry = telemetry && _privatePolicy.TelemetryEnabled;
                    events = events && _privatePolicy.webFltEventsEnabled;
                    malwares = malwares && _privatePolicy.MalwareEnabled;

                    policies = policies && _privatePolicy.PoliciesEnabled;
                }
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("EventsMgr - GetPolicyProperties Error - " + ex.Message);
                malwares = events = telemetry = false;
            }
        }

        #region Deactivate
        /// <summary>
        /// Runs synchronously on the caller's thread. It upserts the product record with a single
        /// "removed": true attribute through a PATCH to Products/{id} and returns the call's own
        /// IsSuccess. On an exception it logs the error and returns false.
        /// </summary>
        public static bool Deactivate(Net.ProductType productType)
        {
            var removeItems = new Dictionary<string, object>();

            try
            {
                removeItems.Add("removed", true);
                var productInfo = new SMBEvents.ProductInfo(productType, new Dictionary<string, object>(removeItems));

                var webRet= Web.Web.PatchEx(Common.URLs.GetSlashed(Common.URLs.smbTelemetryUrl) + "Products/" + productInfo.data.id + "?upsert=true", Common.NewtonsoftHelper.SerializesObject(productInfo), string.Empty, false, Web.Web.GetClientHeaderValues());

                if (webRet.IsSuccess)
                {
                    Common.Logger.Instance.Warn(string.Format("EventsMgr - Deactivated {0} successfully.", productType));
                }
                else
                {
                    Common.Logger.Instance.Warn(string.Format("EventsMgr - Failed to Deactivate {0} , Error:{1}.", productType, webRet.ErrorMsg));
                }

                return webRet.IsSuccess;
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("EventsMgr - Deactivate Error - " + ex.Message);
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Returns true at once and does the work on a task that no field keeps a handle to, so a
        /// failed send shows up only in the log.
        /// </summary>
        public static bool SyncNodeInfoChange()
        {
            if (_suspended)
            {
                return true;
            } 

            var task = new Task(() => 
            {
                try {
                    SMBEvents.NodeInfo nodeInfo = null;
                    // The node info is regenerated under the lock. It is then copied through a
                    // JSON round trip so that the slow PATCH below runs outside the lock on a
                    // snapshot.
                    lock (Locker)
                    {
                        _nodeInfo = new SMBEvents.NodeInfo();
                        _nodeInfo.Generate();
                        nodeInfo = Common.NewtonsoftHelper.DeserializeObject<SMBEvents.NodeInfo>(Common.NewtonsoftHelper.SerializesObject(_nodeInfo), true, false);
                    }

                    LogResult(Web.Web.PatchEx(Common.URLs.GetSlashed(Common.URLs.smbTelemetryUrl) + "Machines/" + nodeInfo.data.id + "?upsert=true", Common.NewtonsoftHelper.SerializesObject(nodeInfo), string.Empty, false, Web.Web.GetClientHeaderValues()), "SyncNodeInfoChange");

                    // Overwrites nodeInfo.json each time, so the disk holds only the latest node
                    // snapshot.
                    if (_saveToDisk)
                    {
                        try
                        {
                            File.WriteAllBytes(Path.Combine(_telemetryFolder, "nodeInfo.json"), Encoding.UTF8.GetBytes(Common.NewtonsoftHelper.SerializesObject(nodeInfo)));
                        }
                        catch (Exception)
                        { }
                    }
                }
                catch (Exception ex)
                {
                    Common.Logger.Instance.Error("EventsMgr - SyncNodeInfoChange Task Error- " + ex.Message);
                }
            });

            task.Start();

            return true;
        }

        public static bool OnEntitlementInfoChange(Net.ProductType productType)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("EventsMgr - OnEntitlementInfoChange Error- " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Nothing is sent here; SubmitTelemetryData sends the cache later. The new dictionary is a
        /// fresh container that holds the caller's ProductInfo objects. While suspended, the update
        /// is dropped.
        /// </summary>
        public static bool OnProductsInfoChange(Dictionary<Net.ProductType, SMBEvents.ProductInfo> productsInfo)
        {
            try
            {
                lock (Locker)
                {
                    if (_suspended)
                    {
                        return true;
                    }

                    _productsInfo.Clear();

                    _productsInfo = new Dictionary<Net.ProductType, SMBEvents.ProductInfo>(productsInfo);

                    if (_saveToDisk)
                    {
                        object productName = string.Empty;
                        foreach (var entry in _productsInfo)
                        {
                            // The file name is built from the "name" attribute with its spaces
                            // removed. For example, "Endpoint Agent" gives
                            // productInfoEndpointAgent.json. If the attribute is missing,
                            // productName becomes null and the Replace call throws inside the
                            // inner try, so only that product's file is skipped.
                            entry.Value.data.attributes.TryGetValue("name", out productName);
                            try
                            {
                                File.WriteAllBytes(Path.Combine(_telemetryFolder, "productInfo" + ((string)productName).Replace(" ", "") + ".json"), Encoding.UTF8.GetBytes(Common.NewtonsoftHelper.SerializesObject(entry.Value)));
                            }
                            catch (Exception)
                            { }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("EventsMgr - OnProductsSecurityStatusChange Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Stores the report as the latest state for its product and feature pair and writes it to
        /// disk if enabled. Nothing is sent until SubmitTelemetryData runs.
        /// </summary>
        public static bool OnFeatureSecurityStatusChange(Net.ProductType productType, Net.FeatureType featureType, Dictionary<string, object> report)
        {
            try
            {
                lock (Locker)
                {
                    if (_suspended)
                    {
                        return true;
                    }
                
                    var data = new SMBEvents.FeatureInfo(productType, featureType, report);

                    // The key is the two enum names joined together. Remove followed by Add means
                    // a newer report for the same pair replaces the older one; Remove on a missing
                    // key just returns false.
                    string key = string.Format("{0}{1}", productType, featureType);
                    try
                    {
                        _featuresInfo.Remove(key);
                    }
                    catch (Exception)
                    { }

                    _featuresInfo.Add(key, data);

                    if (_saveToDisk)
                    {
                        try
                        {
                            File.WriteAllBytes(Path.Combine(_telemetryFolder, "featureInfo" + key + ".json"), Encoding.UTF8.GetBytes(Common.NewtonsoftHelper.SerializesObject(data)));
                        }
                        catch (Exception)
                        { }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("EventsMgr - OnFeatureSecurityStatusChange Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs on the caller's thread in this order: serialize the event, write the optional disk
        /// copy, check the threshold, post, update the counter, then raise the event. It returns
        /// false only when the channel is over the threshold or an exception occurs. A failed post
        /// still returns true after the counter is incremented.
        /// </summary>
        public static bool OnMalwareDetect(SMBEvents.MalwareDetect malwareDetect)
        {
            try
            {
                if (_suspended)
                {
                    return true;
                }

                string events = Common.NewtonsoftHelper.SerializesObject(malwareDetect);

                if (_saveToDisk)
                {
                    try
                    {
                        string badEventFile = Path.Combine(_telemetryFolder, "malwareDetectInfos_" + malwareDetect.data.id + ".json");

                        // The first file written for a detection id is kept, and later copies of
                        // the same id are not written.
                        if (!File.Exists(badEventFile))
                        {
                            try
                            {
                                File.WriteAllBytes(badEventFile, Encoding.UTF8.GetBytes(events));
                            }
                            catch (Exception)
                            { }
                        }
                    }
                    catch (Exception)
                    { }
                }

                // Example: after six consecutive failures the counter is 6, which is more than 5,
                // so the event is refused without being posted. Because no post happens, nothing
                // here resets the counter. Sending resumes only when something else sets it to 0,
                // such as the start of RedeliverQueuedEvents.
                if (MalwareEventsErrorsCount > _badEventThreshhold)
                {
                    Common.Logger.Instance.Error(string.Format("EventsMgr - OnMalwareDetect - Too many submit failures:{0}, events channel is not ok.", MalwareEventsErrorsCount));
                    return false;
                }

                Web.Web webRet = Web.Web.PostEx(Common.URLs.GetSlashed(Common.URLs.smbEventsUrl) + "malwareDetectionEvents", events, string.Empty, false, Web.Web.GetClientHeaderValues());
                LogResult(webRet, "OnMalwareDetect");
                if (!IsSuccess(webRet))
                {
                    MalwareEventsErrorsCount++;
                }
                else
                {
                    MalwareEventsErrorsCount = 0;

                    if (_onMalwareDetectEventReported != null)
                    {
                        object scanMode;
                        malwareDetect.data.attributes.TryGetValue("scanMode", out scanMode);
                        // Enum.Parse takes either a member name or a numeric string. If "scanMode"
                        // is missing, scanMode is null and ToString throws. The catch below then
                        // returns false even though the post itself succeeded.
                        AVUtils.ScanMode mode = (AVUtils.ScanMode)Enum.Parse(typeof(AVUtils.ScanMode), scanMode.ToString());

                        object id;
                        malwareDetect.data.attributes.TryGetValue("scanId", out id);

                        _onMalwareDetectEventReported(mode, (string)id);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("EventsMgr - OnMalwareDetect Error[2]- " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Passes stored malware events back through OnMalwareDetect on a background task, pausing
        /// 300 ms between them. It returns true as soon as the task starts. The caller's list is
        /// consumed, because it is cleared in the task's finally block.
        /// </summary>
        public static bool RedeliverQueuedEvents(List<string> events)
        {
            // An empty list, a suspended manager or a stopped manager all count as nothing to do
            // and return true.
            if (events?.Count == 0 || _suspended || _stopped)
            {
                Common.Logger.Instance.Trace(string.Format("EventsMgr - RedeliverQueuedEvents - Nothing to do, events?.Count:{0}, _suspended:{1}, _stopped:{2}",
                                                           events?.Count, _suspended, _stopped));
                return true;
            }

            // Only one redelivery cycle runs at a time. A call made while a cycle is running is
            // dropped rather than queued.
            if (RedeliverQueuedEventsInProgress)
            {
                Common.Logger.Instance.Warn("EventsMgr - RedeliverQueuedEvents - Ignored since previous re-deliver cycle is still in progress.");
                return true;
            }

            lock (_locker)
            {
                _redeliverQueuedEventsTask = new Task(() =>
                {
                    // One packet object is reused for every event and reset before each parse, so
                    // earlier values do not carry into the next event.
                    ObjectModule.GenericPacket packet = new ObjectModule.GenericPacket();
                    try
                    {
                        RedeliverQueuedEventsInProgress = true;

                        int redeliveredCount = 0;
                        // Starting from zero gives the channel a fresh chance even if earlier live
                        // detections had pushed it over the threshold.
                        MalwareEventsErrorsCount = 0;

                        foreach (var evt in events)
                        {
                            if (_suspended || _stopped)
                            {
                                break;
                            }

                            packet.Reset();
                            packet.GetPacket(evt);

                            OnMalwareDetect(new SMBEvents.MalwareDetect(packet));

                            // The loop stops before counting the event that pushed the counter
                            // past the threshold. Example: with failures on events 3 to 8, events
                            // 1 to 7 are counted as delivered and the loop stops at event 8, even
                            // though events 3 to 7 were not accepted.
                            if (MalwareEventsErrorsCount > _badEventThreshhold)
                            {
                                break;
                            }

                            redeliveredCount += 1;
                            if (_suspended || _stopped)
                            {
                                break;
                            }

                            // Pause a bit
                            Thread.Sleep(300);
                        }

                        // The return still runs the finally block, so the in-progress flag is
                        // cleared on every exit path.
                        Common.Logger.Instance.Warn(string.Format("EventsMgr - RedeliverQueuedEvents - '{0}' undelivered malware detected events were delivered", redeliveredCount));
                        return;
                    }
                    catch (Exception ex)
                    {
                        Common.Logger.Instance.Error("EventsMgr - RedeliverQueuedEvents internal Error - " + ex.Message);
                    }
                    finally
                    {
                        try
                        {
                            // Clears the caller's list, so events left undelivered by this cycle
                            // are not kept in it.
                            events?.Clear();
                            events = null;
                        }
                        catch (Exception)
                        { }
                        RedeliverQueuedEventsInProgress = false;
                    }
                });

                _redeliverQueuedEventsTask.Start();
            }

            return true;
        }

        /// <summary>
        /// Sends blocked-site history on a background task, one cycle at a time, in chunks sized by
        /// the policy. Each chunk is removed from the caller's list when it is taken, so on exit
        /// the list holds only the chunks that were never taken. A failed chunk is not retried.
        /// </summary>
        public static bool SubmitWebFltBlockedEvents(Net.ProductType productType, List<MyKids.HistoryItem> items)
        {
            if (items?.Count == 0 || _suspended || _stopped)
            {
                Common.Logger.Instance.Trace(string.Format("EventsMgr - SubmitWebFltBlockedEvents - Nothing to do, items?.Count:{0}, _suspended:{1}, _stopped:{2}",
                                                           items?.Count, _suspended, _stopped));

                return true;
            }

            if (WebFltEventsSubmissionInProgress)
            {
                Common.Logger.Instance.Warn("EventsMgr - SubmitWebFltBlockedEvents - Ignored since previous another cycle is still in progress.");
                return true;
            }

            lock (_locker)
            {
                _replicteWebFilteringEventsTask = new Task(() =>
                {
                    Dictionary<string, object> reportData = null;
                    List<Dictionary<string, object>> sites = null;

                    try
                    {
                        WebFltEventsSubmissionInProgress = true;
                        // The failure count restarts at zero for every cycle, so failures from an
                        // earlier cycle do not stop this one.
                        WebFltEventsErrorsCount = 0;

                        Common.Logger.Instance.Trace(string.Format("EventsMgr - SubmitWebFltBlockedEvents : Importing {0} events.", items.Count));
                        reportData = new Dictionary<string, object>();
                        sites = new List<Dictionary<string, object>>();

                        // A snapshot of the policy keeps the chunk size fixed for the whole cycle,
                        // even if the policy changes while the cycle runs.
                        SMB.Policies.PrivatePolicy privatePolicy = PrivatePolicy;

                        // A chunk size of 0 makes this division throw, which ends the cycle
                        // through the catch below before any item is sent.
                        int nChunks = items.Count() / privatePolicy.WebFltEventsChunkSize;
                        if (nChunks * privatePolicy.WebFltEventsChunkSize < items.Count())
                        {
                            nChunks += 1;
                        }

                        List<MyKids.HistoryItem> chunk = new List<MyKids.HistoryItem>();
                        while (items.Count > 0)
                        {
                            reportData.Clear();
                            sites.Clear();

                            // Takes the smaller of the chunk size and the number of items left.
                            // Example: 250 items with a chunk size of 100 go out as chunks of 100,
                            // 100 and 50.
                            int remainderWords = items.Count > privatePolicy.WebFltEventsChunkSize ? privatePolicy.WebFltEventsChunkSize : items.Count;

                            chunk = items.GetRange(0, remainderWords);
                            items.RemoveRange(0, remainderWords);

                            foreach (var hi in chunk)
                            {
                                // Leaving the task here still runs the finally block. Items of the
                                // current chunk have already been removed from the caller's list
                                // and are not sent.
                                if (_suspended || _stopped)
                                {
                                    return;
                                }

                                // A SID of "*" is resolved from the account name. When
                                // IsDomainAccount is "-1", the local lookup is tried first and
                                // then the domain lookup, and the flag is set to "0" or "1"
                                // according to which one found the account. If neither finds it,
                                // the SID stays "*" and the flag stays "-1". A flag of "0" uses
                                // only the local lookup, and any other flag uses only the domain
                                // lookup.
                                if (hi.SID == "*")
                                {
                                    if (hi.IsDomainAccount == "-1")
                                    {
                                        string tmpSid;
                                        tmpSid = WindowsAccounts.WindowsAccountsMgr.NameToSID(hi.WindowsAccount);

                                        if (!string.IsNullOrEmpty(tmpSid))
                                        {
                                            hi.IsDomainAccount = "0";
                                            hi.SID = tmpSid;
                                        }
                                        else
                                        {
                                            tmpSid = WindowsAccounts.WindowsDomainAccountsMgr.NameToSID(hi.WindowsAccount);
                                            if (!string.IsNullOrEmpty(tmpSid))
                                            {
                                                hi.IsDomainAccount = "1";
                                                hi.SID = tmpSid;
                                            }
                                        }
                                    }
                                    else if (hi.IsDomainAccount == "0")
                                    {
                                        hi.SID = WindowsAccounts.WindowsAccountsMgr.NameToSID(hi.WindowsAccount);
                                    }
                                    else
                                    {
                                        hi.SID = WindowsAccounts.WindowsDomainAccountsMgr.NameToSID(hi.WindowsAccount);
                                    }
                                }

                                // To_time is read as seconds since the Unix epoch and sent as a
                                // round-trip UTC string. isDomainAccount is true for every flag
                                // except "0", so an unresolved "-1" is reported as a domain
                                // account. A non-numeric To_time, Occurrences_Count or Reason
                                // throws and aborts the whole cycle.
                                sites.Add(new Dictionary<string, object>() {
                            { "time", Common.CommonHelper.GetRoundtripUTCTime(Common.CommonHelper.TimeTToDateTime(Convert.ToInt32(hi.To_time), false)) },
                            { "domain", hi.Domain },
                            { "isDomainAccount", hi.IsDomainAccount != "0" },
                            { "ruleName", hi.UserName },
                            { "accountName", hi.WindowsAccount },
                            { "sID", hi.SID },
                            { "occurrencesCount", Convert.ToInt32(hi.Occurrences_Count) },
                            { "reason", Convert.ToInt32(hi.Reason) },
                            { "groupCategory", hi.GroupCategory }
                        });
                            }      //foreach items      

                            if (_suspended || _stopped)
                            {
                                return;
                            }

                            reportData.Add("count", chunk.Count());
                            reportData.Add("sites", sites);
                            var evt = new SMBEvents.WebFilteringExportEvent(productType, reportData);

                            Web.Web webRet = Web.Web.PostEx(Common.URLs.GetSlashed(Common.URLs.smbEventsUrl) + "webFilteringEvents",
                                Common.NewtonsoftHelper.SerializesObject(evt), string.Empty, false, Web.Web.GetClientHeaderValues());

                            LogResult(webRet, "SubmitWebFltBlockedEvents");

                            // The disk copy is written whether or not the post succeeded.
                            if (_saveToDisk)
                            {
                                string badEventFile = Path.Combine(_telemetryFolder, "webFltEvent_" + evt.data.id + ".json");
                                try
                                {
                                    File.WriteAllBytes(badEventFile, Encoding.UTF8.GetBytes(Common.NewtonsoftHelper.SerializesObject(evt)));
                                }
                                catch (Exception)
                                { }
                            }
                            if (!IsSuccess(webRet))
                            {
                                // The increment happens before the comparison. On the sixth
                                // consecutive failure the count becomes 6, and the throw ends the
                                // cycle, leaving the untaken items in the caller's list.
                                if (++WebFltEventsErrorsCount > _badEventThreshhold)
                                {
                                    throw new Exception(string.Format("Too many submit failures:{0}, events channel is not ok.", WebFltEventsErrorsCount));
                                }
                            }
                            else
                            {
                                WebFltEventsErrorsCount = 0;

                                if (_onWebFilteringReplicationReported != null)
                                {
                                    // The IDs are copied into a new list, so subscribers do not
                                    // hold the chunk that is reused on the next pass.
                                    _onWebFilteringReplicationReported("EvetsMgr.ReplicteWebFilteringEvents",
                                        new List<string>(chunk.Select(x => x.ID).ToList()));
                                }
                            }
                        }      //while items.Count   
                    }
                    catch (Exception ex)
                    {
                        Common.Logger.Instance.Error("EventsMgr - SubmitWebFltBlockedEvents Task Error - " + ex.Message);
                    }
                    finally
                    {
                        // Clearing the flag here lets the next call start a new cycle, whether
                        // this one finished, returned early or threw.
                        WebFltEventsSubmissionInProgress = false;
                        reportData?.Clear();
                        sites?.Clear();            
                    } //finally
                    // Reached after a normal finish or a caught exception, but not after an early
                    // return for suspend or stop.
                    Common.Logger.Instance.Trace("EventsMgr - SubmitWebFltBlockedEvents completed.");    
                });

                _replicteWebFilteringEventsTask.Start();
            }

            return true;
        }

        /// <summary>
        /// Sends cached entitlement, product and feature data on a background task with no stored
        /// handle, and returns true once the task has started. Each section takes a deep copy of
        /// its cache and clears it under the lock, sends outside the lock, and puts back only the
        /// items that failed.
        /// </summary>
        public static bool SubmitTelemetryData()
        {
            try
            {
                if (_suspended)
                {
                    return true;
                }

                var task = new Task(() =>
                {
                    Common.Logger.Instance.Trace("EventsMgr - SubmitTelemetryData - Submitting telemetry data - started");
                    string url = Common.URLs.GetSlashed(Common.URLs.smbTelemetryUrl);
                    SMBEvents.EntitlementInfo entitlementInfo = null;
                    Dictionary<Net.ProductType, SMBEvents.ProductInfo> productsInfo;
                    Dictionary<string, SMBEvents.FeatureInfo> featuresInfo;
                    #region Entitlement Info
                    lock (_locker)
                    {
                        if (_entitlementInfo != null)
                        {
                            entitlementInfo = Common.NewtonsoftHelper.DeserializeObject<SMBEvents.EntitlementInfo>(Common.NewtonsoftHelper.SerializesObject(_entitlementInfo), true, false);
                            _entitlementInfo = null;
                        }
                    }

                    if (entitlementInfo != null)
                    {
                        var webRet = Web.Web.PatchEx(url + "Entitlements/" + entitlementInfo.data.id + "?upsert=true", Common.NewtonsoftHelper.SerializesObject(entitlementInfo), string.Empty, false, Web.Web.GetClientHeaderValues());
                        LogResult(webRet, "SubmitTelemetryData-Entitlement"); 
                        if (!IsSuccess(webRet))
                        {
                            lock (_locker)
                            {
                                // Restores the old value only if no newer entitlement arrived
                                // during the send, so a newer value is never overwritten.
                                if (_entitlementInfo == null)
                                {
                                    _entitlementInfo = Common.NewtonsoftHelper.DeserializeObject<SMBEvents.EntitlementInfo>(Common.NewtonsoftHelper.SerializesObject(entitlementInfo), true, false);
                                }
                            }
                        }
                    }
                    #endregion    
                    #region Products Info
                    productsInfo = null;
                    lock (_locker)
                    {
                        if (_productsInfo?.Count() > 0)
                        {
                            // The JSON round trip gives separate objects to send while the live
                            // cache is cleared, so updates that arrive during the sends go into an
                            // empty cache.
                            productsInfo = Common.NewtonsoftHelper.DeserializeObject<Dictionary<Net.ProductType, SMBEvents.ProductInfo>>(Common.NewtonsoftHelper.SerializesObject(_productsInfo), true, false);
                            _productsInfo.Clear();
                        }
                    }

                    if (productsInfo != null && productsInfo.Count() > 0)
                    {
                        foreach (var pi in productsInfo)
                        {
                            var webRet = Web.Web.PatchEx(url + "Products/" + pi.Value.data.id + "?upsert=true", Common.NewtonsoftHelper.SerializesObject(pi.Value), string.Empty, false, Web.Web.GetClientHeaderValues());
                            LogResult(webRet, "SubmitTelemetryData-ProductInfo");
                            if (!IsSuccess(webRet))
                            {
                                lock (_locker)
                                {
                                    // If OnProductsInfoChange stored a newer entry for this
                                    // product in the meantime, that entry wins and the failed copy
                                    // is dropped.
                                    if (!_productsInfo.ContainsKey(pi.Key))
                                    {
                                        _productsInfo.Add(pi.Key, pi.Value);
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                    #region FeaturesInfo
                    featuresInfo = null;
                    lock (_locker)
                    {
                        if (_featuresInfo?.Count() > 0)
                        {
                            featuresInfo = Common.NewtonsoftHelper.DeserializeObject<Dictionary<string, SMBEvents.FeatureInfo>>(Common.NewtonsoftHelper.SerializesObject(_featuresInfo), true, false);
                            _featuresInfo.Clear();
                        }
                    }
                    if (featuresInfo != null && featuresInfo.Count() > 0)
                    {
                        foreach (var fs in featuresInfo)
                        {
                            var webRet = Web.Web.PatchEx(url + "Features/" + fs.Value.data.id + "?upsert=true", Common.NewtonsoftHelper.SerializesObject(fs.Value), string.Empty, false, Web.Web.GetClientHeaderValues());
                            LogResult(webRet, "SubmitTelemetryData-FeatureInfo");
                            if (!IsSuccess(webRet))
                            {
                                lock (_locker)
                                {
                                    // Same rule as for products: a feature report that arrived
                                    // during the send is kept instead of the failed copy.
                                    if (!_featuresInfo.ContainsKey(fs.Key))
                                    {
                                        _featuresInfo.Add(fs.Key, fs.Value);
                                    }
                                }
                            }
                        }
                    }
                    #endregion

                    Common.Logger.Instance.Trace("EventsMgr - SubmitTelemetryData - Submitting telemetry data - completed");
                });
                task.Start();

                return true;
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("EventsMgr - SubmitTelemetryData Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Reads the disk-saving setting and, when it is on, creates the folder under the databases
        /// folder. If creating the folder fails, the error is ignored and later writes fail inside
        /// their own try blocks.
        /// </summary>
        public static bool OnStart(object privateData = null)
        {
            _saveToDisk = ObjectModule.LocalConfig.Instance.SaveTelemetryEventsToDisk();
            if (_saveToDisk)
            {
                _telemetryFolder = Path.Combine(Common.Directories.GetDatabasesFolder(), "Telementary");
                if (!Directory.Exists(_telemetryFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(_telemetryFolder);
                    }
                    catch (Exception)
                    { }
                }
            }

            return true;
        }

        /// <summary>
        /// Setting the flag makes both background loops exit at their next check. The two stored
        /// task handles are appended for the caller to wait on, and either handle is null if that
        /// kind of cycle never started.
        /// </summary>
        public static bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            _stopped = true;

            lock (Locker)
            {
                tasks.Add(_redeliverQueuedEventsTask);
                tasks.Add(_replicteWebFilteringEventsTask);
            }

            return true;
        }

        /// <summary>
        /// Clears the suspend flag, so later calls send again. Events dropped while suspended are
        /// not replayed.
        /// </summary>
        public static bool OnResume()
        {
            _suspended = false;
            return true;
        }

        /// <summary>
        /// Sends already in progress are not interrupted. The loops check the flag only between
        /// items and chunks.
        /// </summary>
        public static bool OnSuspend()
        {
            _suspended = true;
            return true;
        }
    }
}
