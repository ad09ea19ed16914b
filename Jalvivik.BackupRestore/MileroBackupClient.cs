/*
 * Connects the product's backup feature to an external backup agent that is reached through a COM
 * object and an HTTP state feed. OnStart starts the shared backup server and opens a high and a
 * low control-center queue as the server endpoint, and OnStop closes them again. GetStatistics
 * reads the first JSON line of the state feed and flattens its fields into string keys. ScanNow
 * hands the policy to _backupNow and relays its callbacks as response packets: start and progress
 * packets go to the low queue, and results go to the high queue. _backupNow marks the policy's
 * selected paths as checked in the agent. At the same time, a background task follows the feed and
 * turns its fields into one shared progress contract, which it passes to the OnStart, OnProgress
 * and OnComplete callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel.Channels;
using System.Runtime.Serialization.Json;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.BackupRestore
{
    public class MileroBackupClient : IBaseBackupClient, Jalvivik.ObjectModule.IBaseProduct
    {
        /// <summary>
        /// Set to true by OnSuspend and back to false by OnResume and OnEarlyResume; these are its
        /// only writes.
        /// </summary>
        private bool _suspend;
        private bool _isPaused;
        /// <summary>
        /// Low-priority queue. ScanNow writes the start packet, every progress packet and the
        /// finalizing replay to it. OnStart creates it as the server endpoint and OnStop closes it.
        /// </summary>
        private SMIPC _ipcLowClient;
        /// <summary>
        /// High-priority queue. It carries only the packets written from ScanNow's OnComplete
        /// callback, which are the error packet or the final running packet and the completion
        /// packet that follows it.
        /// </summary>
        private SMIPC _ipcHighClient;
        /// <summary>
        /// Set to true by OnComplete when the local config forces the over-quota case or the agent
        /// reports the over-quota state. No member here sets it back to false, so once it is set,
        /// every later completion packet from this instance carries true.
        /// </summary>
        private bool accountOutOfQuota;
        /// <summary>
        /// Set from OnStart's privateData. A SuiteProduct selects BackupFeature in the packets and
        /// any other value selects BackupSAFeature. It is also passed to every product event pushed
        /// from OnComplete.
        /// </summary>
        private ProductType _productType;
        /// <summary>
        /// Read from the registry once, when the instance is created. GetStatistics always reports
        /// its integer value under the "backupSDKType" key.
        /// </summary>
        private readonly BackupSDKType _backupSDKType = (BackupSDKType)RegHelper.GetDwordValue(GlobalVar.BackupRootKey, GlobalVar.SDKTypeRegKey);

        // Added to log only 100 errors to the logs
        private int _errorsLogged;

        /// <summary>
        /// ScanNow raises this before each run, passing this object's ToString text as sender. If a
        /// handler sets cancel to true, the run ends with JID_BackupAborted before the agent is
        /// touched.
        /// </summary>
        public event onBeforeBackup _onBeforeBackup;

        /// <summary>
        /// Returns true only when the server start and both queue creations succeed. All three
        /// calls run before their results are combined, so a failed server start still leaves both
        /// queues created.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            try
            {
                // A non-null privateData is cast straight to ProductType, so a value of any other
                // type throws and makes OnStart log the error and return false. A null value
                // leaves _productType at its default.
                if (!(privateData == null))
                    _productType = (ProductType)privateData;
                // New IPC objects replace any left in the fields by an earlier start. The queues
                // are only usable after the Create2 calls below.
                _ipcLowClient = new SMIPC();
                _ipcHighClient = new SMIPC();
                var serverStarted = BackupServer.Instance.OnStart();
                var highQueueCreated = _ipcHighClient.Create2(SMIPC.Endpoint.Server,
                    Jalvivik.ObjectModule.Protocol.SMQueues.ControlCenterHighQueueName,
                    Jalvivik.ObjectModule.Protocol.SMQueues.ControlCenterHighQueueSizeBytes);
                var lowQueueCreated = _ipcLowClient.Create2(SMIPC.Endpoint.Server,
                    Jalvivik.ObjectModule.Protocol.SMQueues.ControlCenterLowQueueName,
                    Jalvivik.ObjectModule.Protocol.SMQueues.ControlCenterLowQueueSizeBytes);
                return serverStarted && highQueueCreated && lowQueueCreated;
            }
            catch (Exception ex)
            {
                // Only the message is logged. Any queue object created before the throw stays in
                // its field, and OnStop still closes it.
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Always returns true. The null-conditional closes cover the case where OnStart never ran
        /// or threw before creating the queues.
        /// </summary>
        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            BackupServer.Instance.OnStop(threads, tasks);
            _ipcHighClient?.Close();
            _ipcLowClient?.Close();
            return true;
        }

        /// <summary>
        /// An early resume is handled the same way as a normal resume and only clears the suspend
        /// flag.
        /// </summary>
        public bool OnEarlyResume()
        {
            return OnResume();
        }

        public bool OnResume()
        {
            _suspend = false;
            return true;
        }

        /// <summary>
        /// Only records the suspend flag; no running backup or feed request is stopped here.
        /// </summary>
        public bool OnSuspend()
        {
            _suspend = true;
            return true;
        }

        /// <summary>
        /// Scheduler notifications are ignored by this client.
        /// </summary>
        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        /// <summary>
        /// Makes a blocking GET to the state feed and returns after the first line that starts with
        /// "{". Lines before it are skipped, and if the stream ends without such a line, only
        /// "installed" is set. Every path, including the catch, returns the same dictionary object,
        /// so the finally block adds "backupSDKType" to whatever the caller gets.
        /// </summary>
        public Dictionary<string, string> GetStatistics()
        {
            var dictionary = new Dictionary<string, string>();
            try
            {
                // Passes false, so running is not checked. The bool is stored as text:
                // string.Format turns it into "True" or "False".
                var sdkReady = IsSDKReady(false);
                dictionary["installed"] = string.Format("{0}", sdkReady);
                if (sdkReady)
                {
                    var mutex = new Mutex();
                    HttpClient httpClient = new HttpClient();
                    // The request and its reading mirror the feed task in _backupNow, but here
                    // only one JSON line is consumed.
                    var request = (HttpWebRequest)WebRequest.Create(URLs.MileroGetStateFeedUrl);
                    request.KeepAlive = true;
                    request.Method = "GET";
                    // The timeout is in milliseconds, so a silent feed is given 240 seconds before
                    // GetResponse throws into the catch below.
                    request.Timeout = 240000;
                    request.ContentType = "application/x-www-form-urlencoded";
                    // HttpWebRequest throws a WebException for an error status. That lands in the
                    // catch, which counts it toward the error-logging limit and returns the
                    // dictionary with only "installed" and the SDK type.
                    HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();
                    var statusCode = httpResponse.StatusCode;
                    using (var responseStream = httpResponse.GetResponseStream())
                    {
                        // leaveOpen keeps the response stream open when the reader is disposed;
                        // the outer using block closes it.
                        StreamReader reader = new StreamReader(responseStream, Encoding.UTF8, true, 1024, leaveOpen: true);
                        if (reader == null)
                        {
                            Console.WriteLine("reader is null");
                        }
                        using (reader)
                        {


                            // Read lines from the stream
                            while (!reader.EndOfStream)
                            {
                                // Lines that do not start with "{" are skipped without a wait. A
                                // line that starts with "{" but is not valid JSON makes
                                // JObject.Parse throw, and the catch then returns what was
                                // gathered so far.
                                var line = reader.ReadLine();
                                // If the line is a JSON object, process it
                                if (line != null && line.StartsWith(@"{"))
                                {

                                    // Iterate over JSON fields
                                    foreach (var property in JObject.Parse(line))
                                    {
                                        // Each field is handled between WaitOne and ReleaseMutex
                                        // on a mutex local to this call.
                                        mutex.WaitOne();
                                        switch (property.Key)
                                        {
                                            case "ScheduleInfo":
                                                var scheduleInfo = NewtonsoftHelper.DeserializeObject<ScheduleInfo>(property.Value.ToString());
                                                // The raw ScheduleInfo JSON is stored only when it
                                                // deserializes, is not of the Daily type, and has
                                                // both a finish hour and a finish minute. In every
                                                // other case no "scheduleInfo" key is added.
                                                if (scheduleInfo == null || scheduleInfo.ScheduleType == (int)BackupScheduleType.Daily || string.IsNullOrEmpty(scheduleInfo.FinishHour) || string.IsNullOrEmpty(scheduleInfo.FinishMinute))
                                                    break;
                                                dictionary["scheduleInfo"] = property.Value.ToString();
                                                break;
                                            case "ServiceState":
                                                if (property.Value == null)
                                                    break;
                                                // The integer value is mapped to its Service_State
                                                // name. An integer with no name gives null, so
                                                // "serviceStat" is stored as null and none of the
                                                // flag comparisons below match.
                                                var propertyValue = Enum.GetName(typeof(MileroService.Service_State), (int)property.Value);
                                                Console.WriteLine("serviceStat: " + propertyValue);
                                                dictionary["serviceStat"] = propertyValue;
                                                // Each flag key is only ever set to "true"; a
                                                // missing key means "not in that state". For
                                                // example, Service_State_Initial_Backup sets
                                                // "serviceStat" and "backupIsRunning" and nothing
                                                // else.
                                                if (propertyValue == "Service_State_Idle" || propertyValue == "Service_State_Sleeping")
                                                    dictionary["backupIsIdle"] = "true";
                                                if (propertyValue == "Service_State_Restoring")
                                                    dictionary["restoreIsRunning"] = "true";
                                                if (propertyValue == "Service_State_Alert_Restore_Paused")
                                                    dictionary["restoreIsPaused"] = "true";
                                                if (propertyValue == "Service_State_Backing_Up" || propertyValue == "Service_State_Initial_Backup")
                                                    dictionary["backupIsRunning"] = "true";
                                                if (propertyValue == "Service_State_Scanning")
                                                    dictionary["scanningIsRunning"] = "true";
                                                if (propertyValue == "Service_State_Alert_Paused")
                                                    dictionary["serviceIsPaused"] = "true";
                                                if (propertyValue == "Service_State_Alert_Account_Over_Quota")
                                                    dictionary["accountOverQuota"] = "true";
                                                break;
                                            case "BackedUpSize":
                                                // BackedUpSize is stored as the feed's own text.
                                                // Unlike OverQuotaSize, Quota and TotalBackupSize,
                                                // it is not passed through ToBytes.
                                                if (!(property.Value == null || string.IsNullOrEmpty(property.Value.ToString())))
                                                {
                                                    Console.WriteLine("backedUpSize: " + property.Value);
                                                    dictionary["backedUpSize"] = property.Value.ToString();
                                                }
                                                break;
                                            case "PendingCount":
                                                if (property.Value == null)
                                                    break;
                                                // The value goes through a long cast, so a field
                                                // whose value cannot convert to long throws and ends
                                                // the read in the catch.
                                                Console.WriteLine((object)("filesWaitingForBackup: " + (long)property.Value));
                                                dictionary["filesWaitingForBackup"] = ((long)property.Value).ToString();
                                                break;
                                            case "PausedMinutes":
                                                // Zero or negative pauses add no keys, so
                                                // "pausedMinutes" appears only while a pause is in
                                                // effect.
                                                if (property.Value == null || (int)property.Value <= 0)
                                                    break;
                                                Console.WriteLine((object)("PausedMinutes: " + (int)property.Value));
                                                dictionary["pausedMinutes"] = ((int)property.Value).ToString();
                                                // TimeSpan.Days counts only whole days, so the
                                                // remainder is dropped. For example, 3000 minutes is
                                                // 2 days and 2 hours and gives "2", and 1439 minutes
                                                // gives "0".
                                                dictionary["backupWillResumeInXDays"] = TimeSpan.FromMinutes((double)property.Value).Days.ToString();
                                                break;
                                            case "QuotaUsagePct":
                                                if (property.Value == null)
                                                    break;
                                                Console.WriteLine((object)("quotaUsagePct: " + (int)property.Value));
                                                dictionary["quotaUsagePct"] = ((int)property.Value).ToString();
                                                // The comparison is strict: 80 sets only
                                                // "quotaUsagePct", while 81 also sets "nearQuota".
                                                if ((int)property.Value > 80)
                                                {
                                                    dictionary["nearQuota"] = "true";
                                                    break;
                                                }
                                                break;
                                            case "OverQuotaSize":
                                                if (property.Value == null || string.IsNullOrEmpty(property.Value.ToString()))
                                                    break;
                                                // The text is converted by the ToBytes helper, and
                                                // the converted number is what gets stored.
                                                Console.WriteLine((object)("overQuotaSize: " + MileroHelpers.ToBytes(property.Value.ToString())));
                                                dictionary["overQuotaSize"] = MileroHelpers.ToBytes(property.Value.ToString()).ToString();
                                                break;
                                            case "BackedUpCount":
                                                if (property.Value == null || string.IsNullOrEmpty(property.Value.ToString()))
                                                    break;
                                                Console.WriteLine("backedUpCount: " + property.Value);
                                                dictionary["backedUpCount"] = property.Value.ToString();
                                                break;
                                            case "PendingCountOfNewlyAddedFiles":
                                                if (property.Value == null)
                                                    break;
                                                Console.WriteLine((object)("pendingCountOfNewlyAddedFiles - " + (long) property.Value));
                                                // Stored as the token's text, whereas PendingCount
                                                // is stored after a long cast.
                                                dictionary["pendingCountOfNewlyAddedFiles"] = property.Value.ToString();
                                                break;
                                            case "BackupState":
                                                if (property.Value == null)
                                                    break;
                                                // The name comes from Backup_State in the same way
                                                // ServiceState uses Service_State. An unnamed value
                                                // is stored as null.
                                                var str1 = Enum.GetName(typeof(MileroService.Backup_State), (int)property.Value);
                                                Console.WriteLine("backupState - " + str1);
                                                dictionary["backupState"] = str1;
                                                break;
                                            case "IsReady":
                                                if (property.Value == null)
                                                    break;
                                                Console.WriteLine((object)("isReady - " + (bool)property.Value));
                                                dictionary["isReady"] = ((bool)property.Value).ToString();
                                                break;
                                            case "RestorePausedMinutes":
                                                // Follows the PausedMinutes rules. For example, 1440
                                                // minutes gives "restoreWillResumeInXDays" as "1",
                                                // and 0 adds no keys.
                                                if (property.Value == null || (int)property.Value <= 0)
                                                    break;
                                                Console.WriteLine((object)("restorePausedMinutes: " + (int)property.Value));
                                                dictionary["restorePausedMinutes"] = ((int)property.Value).ToString();
                                                dictionary["restoreWillResumeInXDays"] = TimeSpan.FromMinutes((double)property.Value).Days.ToString();
                                                break;
                                            case "RestorePctComplete":
                                                // A restore at 0% adds no key, so the key appears
                                                // only once progress is positive.
                                                if (property.Value == null || (int)property.Value <= 0)
                                                    break;
                                                Console.WriteLine((object)("restorePctComplete: " + (int)property.Value));
                                                dictionary["restorePctComplete"] = ((int)property.Value).ToString();
                                                break;
                                            case "Quota":
                                                if (property.Value == null || string.IsNullOrEmpty(property.Value.ToString()))
                                                    break;
                                                Console.WriteLine((object)("accountSize: " + MileroHelpers.ToBytes(property.Value.ToString())));
                                                dictionary["accountSize"] = MileroHelpers.ToBytes(property.Value.ToString()).ToString();
                                                break;
                                            case "TotalBackupSize":
                                                if (property.Value == null || string.IsNullOrEmpty(property.Value.ToString()))
                                                    break;
                                                Console.WriteLine((object)("usedSpace: " + MileroHelpers.ToBytes(property.Value.ToString())));
                                                dictionary["usedSpace"] = MileroHelpers.ToBytes(property.Value.ToString()).ToString();
                                                // This sets accountSize only when the "Quota" case has
                                                // not set it earlier in the same line. If "Quota" comes
                                                // later in the line, the quota value replaces it, so
                                                // the quota wins whatever the field order.
                                                if (!dictionary.ContainsKey("accountSize"))
                                                {
                                                    dictionary["accountSize"] = "1099511627776";
                                                    Console.WriteLine((object)("accountSize: " + "1099511627776"));
                                                }
                                                break;
                                            case "RestorePendingCount":
                                                if (property.Value == null)
                                                    break;
                                                Console.WriteLine((object)("restorePendingCount: " + (long)property.Value));
                                                dictionary["restorePendingCount"] = ((long)property.Value).ToString();
                                                break;
                                        }
                                        mutex.ReleaseMutex();
                                    }
                                    // Only the first JSON line is used. Returning here leaves the
                                    // rest of the stream unread, and the using blocks close the
                                    // reader and the response stream.
                                    return dictionary;
                                }
                            }
                        }
                    }
                }
                // Reached when the SDK is not ready or the stream ended without a JSON line.
                return dictionary;
            }
            catch (Exception ex)
            {
                // The count is kept for the instance's lifetime and never reset here. The 101st
                // and later failures are still counted, but they are no longer logged.
                _errorsLogged++;
                if (_errorsLogged <= 100)
                    Logger.Instance.Error(string.Format("Milero backup client Error:{0}, log count#:{1}", (object)ex.Message, (object)_errorsLogged));
                return dictionary;
            }
            finally
            {
                try
                {
                    // This runs after the return value has been chosen. Because the value is this
                    // same dictionary object, the key added here still reaches the caller. The
                    // inner try ensures a failure here cannot replace the returned result with an
                    // exception.
                    if (!dictionary.ContainsKey("backupSDKType"))
                        dictionary["backupSDKType"] = ((int)_backupSDKType).ToString();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// With the default argument, callers also ask whether the agent is running. GetStatistics
        /// passes false.
        /// </summary>
        public bool IsSDKReady(bool checkIfRunning = true)
        {
            return CommonHelper.IsBrandMileroInstalled(checkIfRunning);
        }

        /// <summary>
        /// Static form that needs no instance and reports only "installed". It makes no feed
        /// request and adds no SDK type key.
        /// </summary>
        public static Dictionary<string, string> sGetStatistics()
        {
            return new Dictionary<string, string>()
            {
                ["installed"] = string.Format("{0}", CommonHelper.IsBrandMileroInstalled(false))
            };
        }

        /// <summary>
        /// Runs one backup through _backupNow and relays its callbacks as response packets on the
        /// request's channel. Returns true only when OnComplete reported a completed backup and no
        /// error code was produced. jidErr carries a resource key naming the failure.
        /// </summary>
        public bool ScanNow(BackupPolicy policy, BackupRequestPacket request, out string jidErr)
        {
            var OutOfQuotaFlag = this.accountOutOfQuota;
            var isPausedFlag = this._isPaused;
            // Holds the JSON of the latest packet written by OnProgress or OnComplete. After
            // _backupNow returns, it feeds the finalizing replay, and on success it is also
            // embedded in the completion packet.
            string lastProgressPacket = string.Empty;
            BackupResponsePacket response = null;
            BackupResponsePacket progressResponse = null;
            // The elapsed seconds, truncated to an int, go into every packet. For example, 12.9
            // seconds is sent as 12.
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            bool bRes = false;
            jidErr = string.Empty;

            try
            {
                // A null policy is rejected before the before-backup event, so handlers never see
                // a run that cannot start.
                if (policy == null)
                {
                    Logger.Instance.Error("Backup ScanNow: Policy cannot be null.");
                    jidErr = "JID_InternalError";
                    return false;
                }

                if (this._onBeforeBackup != null)
                {
                    var cancel = false;
                    // The handler must assign cancel because it is an out parameter. Only a true
                    // value stops the run.
                    this._onBeforeBackup(this.ToString(), out cancel);
                    if (cancel)
                    {
                        jidErr = "JID_BackupAborted";
                        return false;
                    }
                }


                // Start Backup
                this._backupNow(policy, out jidErr,
                    OnStart: (Onstart) =>
                    {
                        // The feed task raises OnStart each time it opens a feed request, so it
                        // can fire more than once per run. The packet is created on first use and
                        // then shared with OnProgress, which overwrites it.
                        if (progressResponse == null)
                            progressResponse = new BackupResponsePacket();

                        // All counts and sizes are zero, and the message is the localized text for
                        // checking modified files.
                        progressResponse.SetRunning(Jalvivik.ObjectModule.Protocol.Backup.SubTypeBackupResponse,
                            (_productType == ProductType.SuiteProduct ? FeatureType.BackupFeature : FeatureType.BackupSAFeature),
                            0,
                            0,
                            0,
                            0,
                            0,
                            Onstart.BackupSet.ToString(),
                            0,
                            ResourceMgr.Instance.GetStringValue("JID_BackupCheckingForModifiedFiles", ""),
                            0,
                            request.channelid,
                            request.BackupType,
                            (int)stopwatch.Elapsed.TotalSeconds, false);

                        // Start packets go to the low queue, like progress packets. In this
                        // method, only OnComplete writes to the high queue.
                        this._ipcLowClient.WriteW(request.channelid, progressResponse.ToJson());
                    },
                    OnProgress: (OnProgress) =>
                    {
                        // The feed task raises this only while the backup state is Transfering and
                        // a file name has arrived, and it can raise it once for each field of a
                        // feed line. The contract it receives is the same object every time.
                        if (progressResponse == null)
                            progressResponse = new BackupResponsePacket();

                        Logger.Instance.Debug("Backup ScanNow: BackupState: " + OnProgress.BackupState.ToString());

                        // The status text joins the current file name and its percentage. For
                        // example, a file "a.doc" at 40 percent shows as "a.doc...40%".
                        progressResponse.SetRunning(Jalvivik.ObjectModule.Protocol.Backup.SubTypeBackupResponse,
                            (_productType == ProductType.SuiteProduct ? FeatureType.BackupFeature : FeatureType.BackupSAFeature),
                            OnProgress.Uploaded.Count,
                            OnProgress.BackupSet.Count,
                            OnProgress.BackupSet.SizeBytes,
                            OnProgress.Uploaded.SizeBytes,
                            OnProgress.Unchanged.Count,
                            OnProgress.BackupState.ToString(),
                            OnProgress.PercentCompleted,
                            $"{OnProgress.FileState.Name}...{OnProgress.FileState.CompletedPercent}%",
                            OnProgress.Failed.Count,
                            request.channelid,
                            request.BackupType,
                            (int)stopwatch.Elapsed.TotalSeconds, false);

                        // ScanNow's own thread reads lastProgressPacket after _backupNow returns,
                        // while this callback runs on the feed task's thread-pool thread.
                        lock (this)
                        {
                            lastProgressPacket = progressResponse.ToJson();
                        }

                        // The JSON stored for the finalizing replay is the same text sent on the
                        // low queue.
                        this._ipcLowClient.WriteW(request.channelid, lastProgressPacket);
                    },
                    OnComplete: (OnComplete) =>
                    {
                        // There are three outcomes: a locally forced over-quota, an agent state
                        // above Alert_Restore_Paused, which is reported as a failure, and a normal
                        // completion. Only the normal completion sets bRes to true.
                        if (response == null)
                            response = new BackupResponsePacket();

                        // The forced case changes the contract's state, pushes the out-of-quota
                        // event and sets the flag. It writes no packet here and leaves bRes false,
                        // so ScanNow returns false.
                        if (LocalConfig.Instance.ForceOutOfQuota())
                        {
                            OnComplete.Service_State = MileroService.Service_State.Service_State_Alert_Account_Over_Quota;
                            EventsMgr2.PushProductEvent(this._productType, EventComponentID.Milero,
                                EventFeatureID.BackupRestore, BackupRestoreEvent.OutOfQuota.ToString());
                            accountOutOfQuota = true;
                        }
                        else if (OnComplete.Service_State > MileroService.Service_State.Service_State_Alert_Restore_Paused)
                        {
                            // This branch is chosen by the enum's numeric order. Only the
                            // over-quota state also pushes the event and sets the flag; any other
                            // state above Alert_Restore_Paused is still logged and reported as a
                            // failure.
                            if (OnComplete.Service_State ==
                                MileroService.Service_State.Service_State_Alert_Account_Over_Quota)
                            {
                                EventsMgr2.PushProductEvent(this._productType, EventComponentID.Milero,
                                    EventFeatureID.BackupRestore,
                                    BackupRestoreEvent.OutOfQuota.ToString());
                                this.accountOutOfQuota = true;
                            }

                            Logger.Instance.Trace("RunBackup - Error: " + OnComplete.Service_State);

                            // The failure packet always carries the fixed "Account Out of quota."
                            // message with success set to false, whichever of these states was
                            // reported.
                            response.SetCompleted(Jalvivik.ObjectModule.Protocol.Backup.SubTypeBackupResponse,
                                request.channelid,
                                request.ScanFeatureType,
                                request.BackupType, false, false, "Account Out of quota.", accountOutOfQuota, string.Empty);

                            this._ipcHighClient.WriteW(request.channelid, response.ToJson());
                            bRes = false;
                            stopwatch.Stop();
                        }
                        else
                        {
                            // Reached when the state is at or below Alert_Restore_Paused. The log
                            // records the same counts that the packets below carry.
                            Logger.Instance.Trace("RunBackup - Completed: \n" +
                                                  $"completed.Progress.Uploaded.Count: {OnComplete.Uploaded.Count}\n" +
                                                  $"completed.Progress.BackupSet.Count: {OnComplete.BackupSet.Count}\n" +
                                                  $"completed.Progress.BackupSet.SizeBytes: {OnComplete.BackupSet.SizeBytes}\n" +
                                                  $"completed.Progress.Uploaded.SizeBytes: {OnComplete.Uploaded.SizeBytes}\n" +
                                                  $"completed.Progress.Unchanged.Count: {OnComplete.Unchanged.Count}\n" +
                                                  $"completed.State: {OnComplete.BackupState.ToString()}\n" +
                                                  $"completed.ProgressPercentage: {OnComplete.PercentCompleted}\n" +
                                                  $"completed.Progress.Failed.Count: {OnComplete.Failed.Count}\n" +
                                                  $"stopwatch.Elapsed.TotalSeconds: {stopwatch.Elapsed.TotalSeconds}\n"
                            );


                            // One last running packet is sent with the localized completed-files
                            // text. Its placeholder receives the uploaded count, so 3 uploaded
                            // files fill {0} with 3.
                            response.SetRunning(Jalvivik.ObjectModule.Protocol.Backup.SubTypeBackupResponse,
                                (_productType == ProductType.SuiteProduct ? FeatureType.BackupFeature : FeatureType.BackupSAFeature),
                                OnComplete.Uploaded.Count,
                                OnComplete.BackupSet.Count,
                                OnComplete.BackupSet.SizeBytes,
                                OnComplete.Uploaded.SizeBytes,
                                OnComplete.Unchanged.Count,
                                OnComplete.BackupState.ToString(),
                                OnComplete.PercentCompleted,
                                string.Format(ResourceMgr.Instance.GetStringValue("JID_BackupOfFileCompleted", ""),
                                    OnComplete.Uploaded.Count), OnComplete.Failed.Count,
                                request.channelid,
                                request.BackupType,
                                (int)stopwatch.Elapsed.TotalSeconds, false);

                            // Kept under the same lock as OnProgress so that the finalizing replay
                            // starts from this final packet.
                            lock (this)
                            {
                                lastProgressPacket = response.ToJson();
                            }

                            // The running packet and then the completion packet go to the high
                            // queue in this order, so the receiver sees final counts before the
                            // end of the session.
                            this._ipcHighClient.WriteW(request.channelid, lastProgressPacket);
                            Logger.Instance.Trace("RunBackup - will send complete packet...");
                            if (response == null)
                                response = new BackupResponsePacket();
                            // The completion packet reports success and carries the out-of-quota
                            // flag. It also embeds the JSON of the running packet just sent.
                            response.SetCompleted(Jalvivik.ObjectModule.Protocol.Backup.SubTypeBackupResponse,
                                request.channelid,
                                request.ScanFeatureType,
                                request.BackupType, true, false,
                                ResourceMgr.Instance.GetStringValue("JID_BackupSessionCompleted", ""),
                                accountOutOfQuota, lastProgressPacket);

                            this._ipcHighClient.WriteW(request.channelid, response.ToJson());
                            // This is the only place that sets bRes to true.
                            bRes = true;
                        }

                        stopwatch.Stop();
                    });

                // _backupNow returns once its feed task has ended, after OnComplete or with
                // jidErr set when the feed failed. If no progress has arrived, lastProgressPacket
                // is empty and the finalizing loop is skipped.
                stopwatch.Stop();
                // By this point _backupNow has returned and its callbacks have run. The replay
                // below only smooths the progress display.
                Logger.Instance.Trace("RunBackup - will chase progress...");
                
                // Any failure while replaying progress is swallowed, so it never changes the
                // result already decided by OnComplete.
                try
                {
                    // The replay runs only when at least one progress or final packet was
                    // recorded. A forced over-quota or failed run with no progress sends nothing
                    // here.
                    if (string.IsNullOrEmpty(lastProgressPacket) == false)
                    {
                        var lastpacket = new BackupResponsePacket();
                        lastpacket.GetPacket(lastProgressPacket);
                        // The replayed packets keep the last counts but show the localized
                        // finalizing text.
                        lastpacket.DisplayMessage = ResourceMgr.Instance.GetStringValue("JID_FinalizingBackup", "");
                        Random rnd = new Random();

                        // The counter starts from the packet's Progress value, or from 100 when
                        // that value is missing, and writes one packet for each value up to 100.
                        // For example, 97 sends 97, 98, 99 and 100, and a value above 100 sends
                        // nothing.
                        for (var counter = lastpacket.GetIntValue(Jalvivik.ObjectModule.Protocol.Progress.Type, 100);
                            counter <= 100;
                            counter++)
                        {
                            lastpacket.AddIntValue(Jalvivik.ObjectModule.Protocol.Progress.Type, counter);
                            this._ipcLowClient.WriteW(request.channelid, lastpacket.ToJson());
                            // Random.Next excludes its upper bound, so each pause lasts 0 to 249
                            // ms, and the replay of four packets takes under a second.
                            Thread.Sleep(rnd.Next(0, 250));
                        }
                    }
                }
                catch (Exception)
                {
                    // do nothing
                }

            }
            catch (Exception ex)
            {
                // An error code already set by _backupNow or earlier is kept. Only an unset code
                // becomes JID_InternalError.
                if (string.IsNullOrEmpty(jidErr))
                    jidErr = "JID_InternalError";
                Logger.Instance.Error("BackupClient ScanNow Error - " + ex.Message);
            }
            finally
            {
                // Cleared here, after the replay has used it.
                lastProgressPacket = string.Empty;
            }

            // Success needs both a true bRes, which OnComplete sets only for a completed
            // backup, and an empty error code.
            return bRes && string.IsNullOrEmpty(jidErr);
        }

        /// <summary>
        /// The cancel parameter is an out parameter, so every handler must assign it. ScanNow
        /// checks it once, after the event returns.
        /// </summary>
        public delegate void onBeforeBackup(object sender, out bool cancel);

        /// <summary>
        /// The agent backs the marked items up on its own schedule and its COM object offers no way to
        /// stop a running backup, so a cancel cannot be passed on.
        /// </summary>
        public bool CancelScanNow(string channelid)
        {
            // Always returns false, so callers see that no cancel took place.
            Logger.Instance.Warn("Milero CancelScanNow - the agent offers no cancel; its backup goes on. channel: " + channelid);
            return false;
        }

        /// <summary>
        /// The agent takes the machine's proxy settings itself; its COM object has none to set.
        /// </summary>
        public void SetProxySettings()
        {
            Logger.Instance.Trace("Milero SetProxySettings - the agent uses the system proxy settings, nothing to set.");
        }


        /// <summary>
        /// Reads a DWORD with a default of 0 and reports whether it is non-zero. A failed read is
        /// logged and gives false.
        /// </summary>
        public bool _subscriptionExpirationTimeRegExist()
        {
            try
            {
                // A missing value reads as the default 0, so absent and zero both give false.
                var dwordValue = RegHelper.GetDwordValue("SOFTWARE\\Milero\\MileroService", "Config.SubscriptionExpirationTime", 0U);
                return dwordValue != 0U;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception in _subscriptionExpirationTimeRegExist - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates the agent's COM object, runs the same SystemProperty step as _backupNow, and
        /// queries IsBackupNeeded. The result is the queried flag when these calls succeed, and
        /// false when one of them throws.
        /// </summary>
        public bool _isBackupNeeded()
        {
            try
            {
                var objectForIunknown = (MileroService.MileroService1)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("36471C67-6A93-4434-92CC-4C614CD06666")));
                objectForIunknown.SystemProperty = (objectForIunknown.SystemProperty * 1067U ^ 4255352636U) & uint.MaxValue;
                var backupNeeded = Convert.ToBoolean(objectForIunknown.IsBackupNeeded);
                Console.WriteLine("IsBackupNeeded - " + backupNeeded.ToString());
                return backupNeeded;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in _isBackupNeeded - " + ex.Message);
                Logger.Instance.Error("Exception in _isBackupNeeded - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts a background task that follows the agent's state feed and raises OnStart,
        /// OnProgress and OnComplete. It then marks the policy's selected files and folders as
        /// checked in the agent and waits for the task to end before returning. The callbacks run
        /// on the task's thread-pool thread; a failure of the task sets jidErr.
        /// </summary>
        public void _backupNow(BackupPolicy policy, out string jidErr, Action<MileroBackupJobProgressContract> OnStart = null, Action<MileroBackupJobProgressContract> OnProgress = null, Action<MileroBackupJobProgressContract> OnComplete = null)
        {
            // The out parameter is assigned first, so every return path, including the early one
            // for a null policy, leaves it set.
            jidErr = string.Empty;
            // Shared with the feed task. It is cancelled on the over-quota path inside the task
            // and in the catch below, which stops the task's reconnect loop at its next check.
            var cancelTokenSource = new CancellationTokenSource();
            var token = cancelTokenSource.Token;
            try
            {
                // Creating the COM object or the SystemProperty step can throw. Either lands in
                // the catch with JID_InternalError before any feed task starts.
                MileroService.IMileroService1 objectForIunknown = (MileroService.MileroService1)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("36471C67-6A93-4434-92CC-4C614CD06666")));
                objectForIunknown.SystemProperty = (objectForIunknown.SystemProperty * 1067U ^ 4255352636U) & uint.MaxValue;
                // Held while each feed field is applied and the backup state is checked. It is
                // released before the completion check, so OnComplete runs without it except on
                // the over-quota path, which releases it first.
                var state_lock = new Mutex();

                HttpClient httpClient = new HttpClient();

                // A single contract object is mutated and passed to every callback. A callback
                // that keeps data must copy it, and ScanNow does this by serializing the contract
                // to JSON at once.
                var backupJobProgressContract = new MileroBackupJobProgressContract()
                {
                    Uploaded = new MileroCountAndSizeContract()
                    {
                        Count = 0,
                        SizeBytes = 0
                    },
                    Modified = new MileroCountAndSizeContract()
                    {
                        Count = 0,
                        SizeBytes = 0
                    },
                    Failed = new MileroCountAndSizeContract()
                    {
                        Count = 0,
                        SizeBytes = 0
                    },
                    Unchanged = new MileroCountAndSizeContract()
                    {
                        Count = 0,
                        SizeBytes = 0
                    },
                    Pending = 0,
                    PendingCountOfNewlyAddedFiles = 0
                };

                // Becomes the Uploaded object once a non-zero BackedUpSize arrives. From then on,
                // Uploaded and this object are the same instance, so BackedUpCount writes land in
                // it too.
                var totalCountAndSizeContract = new MileroCountAndSizeContract();
                // This check comes after the COM object is created and its SystemProperty step
                // runs, so those happen even for a null policy. The method then returns before any
                // feed task starts.
                if (policy == null)
                {
                    jidErr = "JID_InternalError";
                    return;
                }

                // Passing the token means a token cancelled before the task starts leaves it
                // cancelled without running. Inside, the loop opens a new feed request each time a
                // stream ends, until OnComplete returns or the token is cancelled.
                var feedTask = Task.Run(() =>
                {
                    while (!token.IsCancellationRequested)
                    {
                        // A new request is built on every pass of the loop, so each reconnect is a
                        // fresh GET with the 240-second timeout.
                        var request = (HttpWebRequest)WebRequest.Create(URLs.MileroGetStateFeedUrl);
                        request.KeepAlive = true;
                        request.Method = "GET";
                        request.Timeout = 240000;
                        request.ContentType = "application/x-www-form-urlencoded";

                        // Each reconnect resets only the state and the backup set. Uploaded,
                        // Pending and the other totals carry over from the previous stream.
                        backupJobProgressContract.BackupState = MileroService.Backup_State.Backup_State_Starting;
                        backupJobProgressContract.BackupSet = new MileroCountAndSizeContract()
                        {
                            Count = 0,
                            SizeBytes = 0
                        };
                        // OnStart runs before the response arrives, so a start packet is sent even
                        // when GetResponse then fails.
                        OnStart?.Invoke(backupJobProgressContract);

                        // A failed request faults the task. feedTask.Wait in the caller then
                        // throws an AggregateException, which the catch below turns into
                        // JID_InternalError.
                        var response = (HttpWebResponse)request.GetResponse();
                        var statusCode = response.StatusCode;

                        using (var responseStream = response.GetResponseStream())
                        {
                            // leaveOpen keeps the response stream open until its own using block
                            // ends, after the reader has been disposed.
                            StreamReader reader = new StreamReader(responseStream,
                                Encoding.UTF8, true, 1024,
                                leaveOpen: true);
                            if (reader == null)
                            {
                                Console.WriteLine("reader is null");
                            }

                            using (reader)
                            {
                                // Read lines from the stream
                                while (!reader.EndOfStream)
                                {
                                    // Non-JSON lines cause a 100 ms pause before the next read.
                                    // JSON lines are handled field by field without any pause.
                                    var line = reader.ReadLine();

                                    // If the line is a JSON object, process it
                                    if (line != null && line.StartsWith(@"{"))
                                    {
                                        var contents_JObject = JObject.Parse(line);
                                        var nextPacket = contents_JObject.ToObject<JToken>();

                                        // Iterate over JSON fields
                                        foreach (var property in contents_JObject)
                                        {
                                            // Each field is applied and the state checked under
                                            // the mutex. This happens once per field, not once per
                                            // line, so a single line can raise OnProgress several
                                            // times.
                                            state_lock.WaitOne();
                                            switch (property.Key)
                                            {
                                                case "ServiceState":
                                                    // The state is stored as its integer cast whether or
                                                    // not it has a name. The name is used only to spot
                                                    // the over-quota state.
                                                    var serviceStateString = Enum.GetName(typeof(MileroService.Service_State), (int)property.Value);
                                                    Console.WriteLine($"Service_State: {serviceStateString}");
                                                    backupJobProgressContract.Service_State =
                                                        (MileroService.Service_State)(int)property.Value;
                                                    // The mutex must be released before leaving, because
                                                    // it is held at this point. Returning here ends the
                                                    // feed task after calling OnComplete.
                                                    if (serviceStateString.Equals("Service_State_Alert_Account_Over_Quota"))
                                                    {
                                                        state_lock.ReleaseMutex();
                                                        OnComplete?.Invoke(backupJobProgressContract);
                                                        cancelTokenSource.Cancel();
                                                        cancelTokenSource.Dispose();
                                                        return;
                                                    }

                                                    break;

                                                case "BackedUpSize":
                                                    // The field is skipped when it is empty, when there
                                                    // is no OnProgress callback, or when it converts to
                                                    // 0 bytes. In those cases Uploaded keeps its
                                                    // previous object and size.
                                                    if (string.IsNullOrEmpty(property.Value.ToString()) ||
                                                        OnProgress == null ||
                                                        MileroHelpers.ToBytes(property.Value.ToString()) == 0)
                                                        break;
                                                    Console.WriteLine(
                                                        $"BackedUpSize - {property.Value.ToString()}");
                                                    // The count is carried over from the previous
                                                    // Uploaded. For example, Uploaded at 12 files and a
                                                    // BackedUpSize converting to 5000 gives Uploaded 12
                                                    // files and 5000 bytes.
                                                    totalCountAndSizeContract.SizeBytes =
                                                        MileroHelpers.ToBytes(property.Value.ToString());
                                                    totalCountAndSizeContract.Count =
                                                        backupJobProgressContract.Uploaded.Count;
                                                    backupJobProgressContract.Uploaded = totalCountAndSizeContract;
                                                    break;

                                                case "PercentComplete":
                                                    if (property.Value == null)
                                                        break;
                                                    Console.WriteLine(
                                                        $"PercentComplete - {property.Value.ToString()}");
                                                    // Percent signs are trimmed from both ends before
                                                    // parsing, so "45%" gives 45. Text that int.Parse
                                                    // rejects, such as "45.5%", throws and faults the
                                                    // feed task.
                                                    backupJobProgressContract.PercentCompleted =
                                                        int.Parse(property.Value.ToString()
                                                            .Trim(new char[] { '%' }));
                                                    break;

                                                case "TotalBackupSize":
                                                    // Total is replaced by a new object with only the
                                                    // size set, so its count stays at the default.
                                                    backupJobProgressContract.Total =
                                                        new MileroCountAndSizeContract()
                                                        {
                                                            SizeBytes = MileroHelpers.ToBytes(property.Value
                                                                .ToString())
                                                        };

                                                    break;

                                                case "ThisFileBackedUpStats":

                                                    // The nested object must carry ThisFileFilename and
                                                    // ThisFilePercentComplete, and the percentage must
                                                    // parse as an integer.
                                                    backupJobProgressContract.FileState = new FileStateContract()
                                                    {
                                                        Name = property.Value["ThisFileFilename"].ToString(),
                                                        CompletedPercent =
                                                            int.Parse(property.Value["ThisFilePercentComplete"]
                                                                .ToString())
                                                    };
                                                    break;

                                                case "PendingCount":
                                                    if (property.Value == null)
                                                        break;
                                                    // Pending is 0 at the start and is later used by the
                                                    // completion check, which needs it back at 0.
                                                    backupJobProgressContract.Pending = (long)property.Value;
                                                    break;

                                                case "PendingCountOfNewlyAddedFiles":
                                                    if (property.Value == null)
                                                        break;
                                                    Console.WriteLine(
                                                        $"PendingCountOfNewlyAddedFiles - {(long)property.Value}");
                                                    // Keeps the largest value seen so far, across
                                                    // reconnects as well, because the contract is never
                                                    // reset. For example, 5 and then 3 leaves 5.
                                                    backupJobProgressContract.PendingCountOfNewlyAddedFiles =
                                                        backupJobProgressContract.PendingCountOfNewlyAddedFiles >
                                                        (long)property.Value
                                                            ? backupJobProgressContract.PendingCountOfNewlyAddedFiles
                                                            : (long)property.Value;
                                                    break;

                                                case "BackupState":
                                                    // The integer is cast straight to Backup_State. The
                                                    // state switch below then picks the progress path
                                                    // only for Transfering.
                                                    backupJobProgressContract.BackupState =
                                                        (MileroService.Backup_State)(int)property.Value;
                                                    break;
                                                case "BackedUpCount":
                                                    if (property.Value == null || OnProgress == null)
                                                        break;
                                                    // Writes into whichever object Uploaded currently
                                                    // is, which is the shared totals object once a size
                                                    // has been seen.
                                                    backupJobProgressContract.Uploaded.Count = (long)property.Value;
                                                    break;
                                                case "IsReady":
                                                default:
                                                    break;
                                            }

                                            // The state is checked after every field, so progress
                                            // reflects the fields applied up to that point within
                                            // the line.
                                            switch (backupJobProgressContract.BackupState)
                                            {
                                                case MileroService.Backup_State.Backup_State_Transfering:
                                                    if (backupJobProgressContract.FileState == null ||
                                                        backupJobProgressContract.FileState.Name.Equals(""))
                                                        break;
                                                    // Unchanged is computed as uploaded minus changed
                                                    // pending, where changed pending is Pending minus
                                                    // the newly added count. For example, Uploaded 10,
                                                    // Pending 7 and new files 3 give 10 - (7 - 3) = 6.
                                                    backupJobProgressContract.Unchanged.Count =
                                                        (backupJobProgressContract.Uploaded.Count -
                                                         (backupJobProgressContract.Pending -
                                                          backupJobProgressContract.PendingCountOfNewlyAddedFiles)).Value;
                                                    Console.WriteLine(
                                                        $"Unchanged Files - {backupJobProgressContract.Unchanged.Count}");
                                                    // A missing OnProgress callback is allowed here;
                                                    // BackedUpSize and BackedUpCount were already
                                                    // skipped for that case.
                                                    OnProgress?.Invoke(backupJobProgressContract);
                                                    break;

                                                case MileroService.Backup_State.Backup_State_Stopped:
                                                    Console.WriteLine("Backup_State_Stopped");
                                                    break;
                                                case MileroService.Backup_State.Backup_State_Sleeping:
                                                    break;
                                                case MileroService.Backup_State.Backup_State_Starting:
                                                    break;
                                                default:
                                                    Console.WriteLine("Backup_State_default");
                                                    break;
                                            }

                                            // Released before the completion check so that
                                            // OnComplete can run without the mutex held.
                                            state_lock.ReleaseMutex();

                                            // The run is complete when progress is 100, nothing is
                                            // pending, and the service state is neither
                                            // Initial_Backup nor Undefined. Because the check
                                            // follows each field, fields later in the same line
                                            // are not read.
                                            if (backupJobProgressContract.PercentCompleted.Equals(100) &&
                                                backupJobProgressContract.Pending == 0 &&
                                                !backupJobProgressContract.Service_State.Equals(MileroService
                                                    .Service_State.Service_State_Initial_Backup) &&
                                                !backupJobProgressContract.Service_State.Equals(
                                                    MileroService.Service_State.Service_State_Undefined))
                                            {
                                                // Because Pending is 0 here, the formula adds the
                                                // newly added count. For example, Uploaded 10 and
                                                // new files 3 give Unchanged 13.
                                                backupJobProgressContract.Unchanged.Count =
                                                    (backupJobProgressContract.Uploaded.Count -
                                                     (backupJobProgressContract.Pending -
                                                      backupJobProgressContract.PendingCountOfNewlyAddedFiles)).Value;
                                                Console.WriteLine(
                                                    $"Unchanged Files - {backupJobProgressContract.Unchanged.Count}");
                                                // With Pending at 0, Changed is minus the newly
                                                // added count. With 3 new files, Changed is -3.
                                                backupJobProgressContract.Changed =
                                                    backupJobProgressContract.Pending -
                                                    backupJobProgressContract.PendingCountOfNewlyAddedFiles;
                                                // In the example, Unchanged 13 is at least Uploaded
                                                // 10, so Uploaded becomes |-3| = 3. With no new
                                                // files, Unchanged equals Uploaded, the test still
                                                // holds, and Uploaded becomes 0.
                                                if (backupJobProgressContract.Unchanged.Count >=
                                                    backupJobProgressContract.Uploaded.Count)
                                                {
                                                    Console.WriteLine($"Uploaded Files - {backupJobProgressContract.Uploaded.Count}");
                                                    backupJobProgressContract.Uploaded.Count = Math.Abs((long)backupJobProgressContract.Changed);
                                                }

                                                
                                                // OnComplete gets the finished contract once.
                                                // ScanNow's callback then decides between its
                                                // success and failure paths from Service_State.
                                                OnComplete?.Invoke(backupJobProgressContract);
                                                Console.WriteLine("OnComplete called!");
                                                return;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Waits briefly before reading the next line when the line
                                        // was not a JSON object.
                                        Thread.Sleep(100);
                                    }
                                }

                                // Check if the reader has reached the end of the stream
                                if (reader.EndOfStream)
                                {
                                    // When the stream ends, the outer loop opens a new feed
                                    // request unless the token has been cancelled.
                                    Console.WriteLine("reader is at endofstream. Exiting thread");
                                }
                            }
                        }
                    }
                }, token);


                // The marking runs on the calling thread while the feed task is already reading,
                // so the feed may report states before every path is marked.
                foreach (var fileItem in policy.Files.Where(x => x.Selected))
                {
                    try
                    {
                        // Each selected path is set through the COM indexer with Checked as both
                        // index and value. A failure for one path is logged and the rest continue.
                        var selectedType = MileroService.Backup_Simple.Backup_Simple_Checked;
                        objectForIunknown[fileItem.Path, selectedType] = selectedType;
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"BackupClient _backupNow exception during file item add for {fileItem} - " + ex.Message);
                    }
                }

                // Folders are marked after all files, with the same per-item error handling.
                foreach (var folderItem in policy.Folders.Where(x => x.Selected))
                {
                    try
                    {
                        var selectedType = MileroService.Backup_Simple.Backup_Simple_Checked;
                        objectForIunknown[folderItem.Path, selectedType] = selectedType;
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"BackupClient _backupNow exception during folder item add for {folderItem} - " +
                                              ex.Message);
                    }
                }

                // This wait holds until the feed task has ended, so ScanNow reports the backup's
                // end. A feed that failed throws here and lands in the catch below.
                feedTask.Wait();
            }
            catch (Exception ex)
            {
                // Only an unset error code becomes JID_InternalError; a code set before the
                // failure is kept.
                if (string.IsNullOrEmpty(jidErr))
                    jidErr = "JID_InternalError";
                Logger.Instance.Error($"BackupClient _backupNow Error - " +
                                      ex.Message);
                // Cancelling stops a feed loop that may still be reconnecting. Errors from the
                // cancel or the dispose are ignored so that the catch itself cannot throw.
                if (cancelTokenSource != null)
                {
                    try
                    {
                        cancelTokenSource?.Cancel();
                        cancelTokenSource?.Dispose();
                        cancelTokenSource = null;
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                }
            }
        }
    }
}
