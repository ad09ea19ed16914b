/*
 * Runs on-demand online backups through a local backup SDK service reached over a named pipe, and
 * relays their progress to a control center over two IPC queues. OnStart must run first: it starts
 * the backup server and creates the high and low queues that every later packet is written to, and
 * OnStop closes them. ScanNow signs in with a server auth token, builds a selection from the
 * policy and runs a job whose started, progress, events and completed callbacks write JSON
 * packets: state changes and results go to the high queue, frequent progress to the low queue.
 * Pause state, cached account status and the out-of-quota flag live in fields that persist between
 * calls, and CancelScanNow, IsSDKReady and SetProxySettings each open their own pipe client for a
 * single request.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.Gateway;
using static Jalvivik.Gateway.BackupRestoreMgr;
using AccountStatus = Jalvivik.Gateway.BackupRestoreMgr.AccountStatus;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using SOS.SDK;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;
using SOS.SDK.Contracts.Exceptions;
using SOS.SDK.Tools.Creators;
using SOS.SDK.Tools.Runners;
// Protocol (imported static above) also has a ProductType (its key name); the enum is meant here.
using ProductType = Jalvivik.ObjectModule.Net.ProductType;

#endregion

namespace Jalvivik.BackupRestore
{
    /// <summary>
    /// Implements both the backup-client and product lifecycle interfaces, so one instance both
    /// serves start, stop, suspend and resume calls and runs backups that report over the queues it
    /// created.
    /// </summary>
    public class InfraScaleBackupClient : IBaseBackupClient, IBaseProduct
    {
        // Data members
        private bool _suspend;
        /// <summary>
        /// Set when a progress update reports the Paused state and cleared by the next InProgress
        /// update, which then sends a resumed packet instead of file progress; as a field it
        /// survives from one ScanNow call to the next.
        /// </summary>
        private bool _isPaused;
        /// <summary>
        /// Carries the frequent running packets (start, per-file progress, events, final progress
        /// run-up); stays null until OnStart creates it as a server endpoint.
        /// </summary>
        private SMIPC _ipcLowClient;
        /// <summary>
        /// Carries the less frequent state packets (queued, paused, resumed, cancelled, faulted,
        /// completed); stays null until OnStart creates it as a server endpoint.
        /// </summary>
        private SMIPC _ipcHighClient;
        /// <summary>
        /// Account status cache: ScanNow and CancelScanNow fetch it only while it is null and reuse
        /// it afterwards, and its Result.Username is the login used for sign-in and token refresh.
        /// </summary>
        public BackupRestoreMgr.AccountStatus _accountStatus;
        /// <summary>
        /// Set by the completed callback when the job faults with OutOfQuota; every completed
        /// packet this instance sends afterwards carries the value, and the code shown here never
        /// sets it back to false.
        /// </summary>
        private bool accountOutOfQuota;
        /// <summary>
        /// Chooses the feature type of running packets: SuiteProduct gives BackupFeature and any
        /// other value gives BackupSAFeature; it keeps the enum's default until OnStart receives a
        /// value.
        /// </summary>
        private ProductType _productType;

        /// <summary>
        /// Handlers cancel the pending backup by setting cancel to true; because it is an out
        /// parameter every handler has to assign it.
        /// </summary>
        public delegate void onBeforeBackup(object sender, out bool cancel);

        /// <summary>
        /// Raised once per ScanNow after the selection is built and before the job starts; with
        /// several handlers the out value seen afterwards is the one set by the last handler
        /// invoked.
        /// </summary>
        public event onBeforeBackup _onBeforeBackup;

        /// <summary>
        /// Returns true only when the backup server start and both queue creations all succeed; any
        /// exception is logged and turns into false.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            try
            {
                if (privateData != null)
                {
                    // A value that cannot be unboxed to ProductType throws here, and the catch
                    // below logs it and returns false before anything else is started.
                    _productType = (ProductType)privateData;
                }
                // Lets the runtime ask for assemblies it cannot find, such as the SDK; each call
                // to OnStart adds one more subscription to the handler.
                AppDomain.CurrentDomain.AssemblyResolve +=
                    BackupRestoreCommon.MyResolveEventHandler;

                _ipcLowClient = new SMIPC();
                _ipcHighClient = new SMIPC();
                // The server is started before the queues, and its result is combined with theirs
                // at the end rather than stopping the sequence early.
                var res = BackupServer.Instance.OnStart(null);
                // Both queues are created as the server side, with the names and byte sizes
                // defined in SMQueues.
                var ipcHighRes = _ipcHighClient.Create2(
                    SMIPC.Endpoint.Server,
                    SMQueues.ControlCenterHighQueueName,
                    SMQueues.ControlCenterHighQueueSizeBytes,
                    null
                );
                var ipcLowRes = _ipcLowClient.Create2(
                    SMIPC.Endpoint.Server,
                    SMQueues.ControlCenterLowQueueName,
                    SMQueues.ControlCenterLowQueueSizeBytes,
                    null
                );

                // All three steps have already run by this point, so a false from one of them
                // still leaves the others started and open for OnStop to close.
                return res && ipcHighRes && ipcLowRes;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Hands the caller's thread and task lists to the backup server and closes both queues;
        /// the null-conditional calls cover the case where OnStart never created them, and the
        /// result is true in every case.
        /// </summary>
        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            BackupServer.Instance.OnStop(threads, tasks);
            _ipcHighClient?.Close();
            _ipcLowClient?.Close();
            return true;
        }

        /// <summary>
        /// Early resume does exactly what a normal resume does.
        /// </summary>
        public bool OnEarlyResume()
        {
            return OnResume();
        }

        public bool OnResume()
        {
            // Clearing the flag lets ScanNow's started callback send its first running packet
            // again.
            _suspend = false;
            return true;
        }

        public bool OnSuspend()
        {
            // While set, only the started callback's initial packet is suppressed; progress, event
            // and completion packets are still written.
            _suspend = true;
            return true;
        }

        /// <summary>
        /// Scheduler notifications are accepted and ignored.
        /// </summary>
        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        public Dictionary<string, string> GetStatistics()
        {
            // A new empty dictionary is returned on every call, so callers get no statistics and
            // may modify the result freely.
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Signs in with the cached or freshly fetched account status and a new server token, then
        /// asks the SDK service to cancel the online backup belonging to that identity.
        /// </summary>
        public bool CancelScanNow(string channelid)
        {
            try
            {
                // This pipe client is replaced by the one returned from BackupRestoreCommon.SignIn
                // below.
                IInfrascaleClient client = new InfrascaleClient(
                    "net.pipe://localhost/SAgentOnlineBackupService/sdk",
                    true
                );
                IdentityContract identity;

                // A fresh server auth token is requested on every call; the cached account status
                // only supplies the username.
                var authtoken = BackupRestoreMgr.Login();

                // The account status is fetched only when nothing is cached yet, so the first
                // successful call fills the cache for later calls.
                _accountStatus = _accountStatus ?? BackupRestoreMgr.GetAccountStatus();

                // The signed-in client comes back as the return value and the identity through the
                // out parameter.
                client = BackupRestoreCommon.SignIn(
                    _accountStatus.Result.Username,
                    authtoken,
                    out identity
                );

                // The check fails only when the client is disconnected and the identity is missing
                // at the same time; either one on its own lets the cancel request go ahead.
                if (!client.IsConnected && identity == null)
                {
                    Logger.Instance.Error(
                        "Backup ScanNow: Failed to get client"
                    );
                    return false;
                }

                // The request carries only the identity, so it cancels whatever online backup the
                // service is running for that account.
                client.CancelOnlineBackup(
                    new CancelOnlineBackupRequest
                    {
                        Identity = identity
                    }
                );
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(
                    "BackupClient CancelBackup Error - " + e.Message
                );
            }
            // An exception is logged and the method still returns true, so the failed-client check
            // above is the only path that yields false.
            return true;
        }

        /// <summary>
        /// Opens a throwaway pipe client and reports the SDK as ready when Connect leaves it
        /// connected; any exception along the way counts as not ready.
        /// </summary>
        public bool IsSDKReady(bool checkIfRunning = true)
        {
            var sdkOK = false;
            IInfrascaleClient svcClient = null;

            try
            {
                svcClient = new InfrascaleClient(
                    "net.pipe://localhost/SAgentOnlineBackupService/sdk",
                    true
                );
                svcClient.Connect();

                if (svcClient.IsConnected)
                {
                    sdkOK = true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(
                    "isSOSLocalSDKReady Error - " + e.Message
                );
            }
            finally
            {
                // Errors from Disconnect are swallowed so they cannot replace the computed result,
                // and the trace records the outcome whether the check succeeded or not.
                try
                {
                    svcClient?.Disconnect();
                }
                catch (Exception)
                {
                    // ignored
                }

                Logger.Instance.Trace(
                    string.Format("isSOSLocalSDKReady: {0}", sdkOK)
                );
            }

            return sdkOK;
        }


        /// <summary>
        /// Runs one backup of the policy's selected folders and files, streams its progress over
        /// the queues and returns true only when bRes ends true and jidErr stays empty; jidErr
        /// names the resource key for the failure, for example JID_AuthenticationFailed when no
        /// token comes back, which makes the result false.
        /// </summary>
        public bool ScanNow(
            BackupPolicy policy,
            BackupRequestPacket request,
            out string jidErr
        )
        {
            IInfrascaleClient client = new InfrascaleClient(
                "net.pipe://localhost/SAgentOnlineBackupService/sdk",
                true
            );
            IdentityContract identity = null;
            // Three separate packets are kept: response for the completed callback and the final
            // packet, progressResponse for start and progress updates, and eventsResponse for
            // events; each one is created lazily by the callback that first needs it.
            var response = (BackupResponsePacket)null;
            var progressResponse = (BackupResponsePacket)null;
            var eventsResponse = (BackupResponsePacket)null;
            // Its elapsed seconds go into every running packet; it is stopped on pause, cancel or
            // completion and started again on resume.
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var bRes = false;
            jidErr = string.Empty;
            // Holds the JSON of the latest per-file or completion packet; it is attached to the
            // paused, cancelled and completed packets and is the starting point of the final
            // progress run-up.
            var lastProgressPacket = string.Empty;
            // Set when the job is cancelled, which skips the final progress run-up after Run.
            bool operationError = false;
            // Set when the job faults, so the result stays false even though the completed packet
            // is still sent afterwards.
            var backupFaulted = false;
            try
            {
                // A null policy stops the call at once with an internal-error key; the finally
                // block still runs.
                if (policy == null)
                {
                    Logger.Instance.Error(
                        "Backup ScanNow: Policy cannot be null."
                    );
                    jidErr = "JID_InternalError";
                    return false;
                }

                var authtoken = BackupRestoreMgr.Login();

                // With no token, jidErr is set and nothing else runs, so the method returns false.
                if (string.IsNullOrEmpty(authtoken))
                {
                    Logger.Instance.Error(
                        "Backup ScanNow: Failed to get authtoken from server"
                    );
                    jidErr = "JID_AuthenticationFailed";
                }
                else
                {
                    // The account status is fetched only when nothing is cached; a null result
                    // means sign-in cannot go ahead.
                    _accountStatus = _accountStatus ?? BackupRestoreMgr.GetAccountStatus();
                    if (_accountStatus == null)
                    {
                        Logger.Instance.Error("Error getting account status from the server");
                        jidErr = "JID_AuthenticationFailed";
                    }
                    else
                    {
                        client = new InfrascaleClient(
                            "net.pipe://localhost/SAgentOnlineBackupService/sdk",
                            true
                        );
                        client.Connect();
                        // Subscribing before sign-in means a token that expires during the job is
                        // handled; the handler logs in again, stores the new token in the captured
                        // authtoken local and pushes it to the client for the same username.
                        client.ServerAuthTokenExpired +=
                            (contract) =>
                            {
                                Logger.Instance.Trace(
                                    "ServerAuthTokenExpired event occoured - trying to sign-in again to refresh token"
                                );

                                // The refresh runs on a separate task, so the event handler
                                // returns immediately instead of waiting for the login round trip.
                                Task.Factory.StartNew(() =>
                                {
                                    authtoken = BackupRestoreMgr.Login();

                                    Logger.Instance.Trace(
                                        "ServerAuthTokenExpired event occoured - obtained a new Server auth token"
                                    );

                                    client.UpdateServerAuthToken(new UpdateServerAuthTokenRequest
                                    {
                                        AccountLogin = _accountStatus.Result.Username,
                                        NewServerAuthToken = authtoken
                                    });

                                    Logger.Instance.Trace(
                                        "ServerAuthTokenExpired event occoured - updated the client with new server auth token"
                                    );
                                });
                            };
                        // The sign-in uses the cached username and the token fetched above; only
                        // the Identity of the response is kept.
                        identity = client.SignIn(
                            new SignInRequest
                            {
                                Credentials = new CredentialsContract
                                {
                                    Login = _accountStatus.Result.Username,
                                    ServerAuthToken = authtoken
                                }
                            }
                        ).Identity;

                        if (identity == null)
                        {
                            Logger.Instance.Error(
                                "Error getting identity from SignInWithServerAuthToken() with Username: " +
                                _accountStatus.Result.Username
                            );
                        }

                        // Both an identity and a live connection are required before a job can be
                        // submitted.
                        if (identity == null || client == null || !client.IsConnected)
                        {
                            Logger.Instance.Error(
                                "Backup ScanNow: Failed to get client"
                            );
                            jidErr = "JID_SDKConnectionError";
                        }
                        else
                        {
                            // Collects the selected paths into the backup settings that are handed
                            // to the runner's Run call.
                            var settingsCreator = new OnlineBackupSettingsContractCreator();
                            // The following enumeration gets both folders and files
                            foreach (var i in policy.Folders.Where((x) => x.Selected))
                            {
                                settingsCreator.AddDir(i.Path);
                            }

                            // Selected files are added on top of the selected folders, so both end
                            // up in one selection.
                            foreach (var i in policy.Files.Where((x) => x.Selected))
                            {
                                settingsCreator.AddFile(i.Path);
                            }


                            // Subscribers get a last chance to veto the backup before any packet
                            // has been sent.
                            if (_onBeforeBackup != null)
                            {
                                var cancel = false;
                                // The sender is the result of ToString, which is not overridden
                                // here, so handlers receive the type's full name.
                                _onBeforeBackup(ToString(), out cancel);
                                if (cancel)
                                {
                                    jidErr = "JID_BackupAborted";
                                    return false;
                                }
                            }

                            // The runner is given four callbacks in this order: started, progress,
                            // events and completed; the code after Run reads the locals those
                            // callbacks set (bRes, operationError, backupFaulted,
                            // lastProgressPacket, response).
                            new OnlineBackupJobRunner(
                                client,
                                started =>
                                {
                                    // The packet is shared with the progress callback, so
                                    // whichever runs first creates it.
                                    if (progressResponse == null)
                                    {
                                        progressResponse = new BackupResponsePacket();
                                    }

                                    // While the client is suspended, the initial
                                    // checking-for-modified-files packet is not sent.
                                    if (!_suspend)
                                    {
                                        // All the count and size arguments are zero because the
                                        // job has only just started; only the state, the
                                        // percentage and the failed count come from the job.
                                        progressResponse.SetRunning(
                                            Backup.SubTypeBackupResponse,
                                            _productType == ProductType.SuiteProduct
                                                ? FeatureType.BackupFeature
                                                : FeatureType.BackupSAFeature,
                                            0,
                                            0,
                                            0,
                                            0,
                                            0,
                                            started.BackupState.ToString(),
                                            (int)started.ProgressPercentage,
                                            ResourceMgr.Instance.GetStringValue(
                                                "JID_BackupCheckingForModifiedFiles",
                                                ""
                                            ),
                                            started.Progress.Failed.Count,
                                            request.channelid,
                                            request.BackupType,
                                            (int)stopwatch.Elapsed.TotalSeconds,
                                            false
                                        );
                                        // The initial packet goes on the low queue together with
                                        // the rest of the running progress.
                                        _ipcLowClient.WriteW(request.channelid, progressResponse.ToJson());
                                    }
                                },
                                progress =>
                                {
                                    // The debug lines dump each counter of the update before any
                                    // packet is built.
                                    Logger.Instance.Debug("JobID: " + progress.JobId);

                                    Logger.Instance.Debug(
                                        $"\tJob state: {progress.BackupState}"
                                    );

                                    Logger.Instance.Debug(
                                        $"\tCompleted, %: {progress.ProgressPercentage}"
                                    );

                                    Logger.Instance.Debug(
                                        $"\tBackupSet Total: {CountAndSizeToString(progress.Progress.BackupSet)}"
                                    );

                                    Logger.Instance.Debug($"\tFailed: {CountAndSizeToString(progress.Progress.Failed)}");

                                    Logger.Instance.Debug(
                                        $"\tModified: {CountAndSizeToString(progress.Progress.Modified)}"
                                    );

                                    Logger.Instance.Debug(
                                        $"\tProcessed: {CountAndSizeToString(progress.Progress.Total)}"
                                    );

                                    Logger.Instance.Debug(
                                        $"\tUnchanged: {CountAndSizeToString(progress.Progress.Unchanged)}"
                                    );
                                    Logger.Instance.Debug(
                                        $"\tUploaded: {CountAndSizeToString(progress.Progress.Uploaded)}"
                                    );

                                    if (progressResponse == null)
                                    {
                                        progressResponse = new BackupResponsePacket();
                                    }

                                    Logger.Instance.Debug(
                                        "Backup ScanNow: BackupState: " + progress.BackupState.ToString()
                                    );
                                    // Decides what each update sends: Preparing, and InProgress
                                    // when not resuming, break out and go on to the per-file
                                    // packets; a resume, Paused and Canceled each send one
                                    // high-queue packet and return; any other state throws from
                                    // the callback.
                                    switch (progress.BackupState)
                                    {
                                        // Preparing sends a queued packet on the high queue and
                                        // then still falls through to the per-file packets below.
                                        case BackupStatesContract.Preparing:
                                            progressResponse.SetCompleted(
                                                Backup.SubTypeBackupResponse,
                                                request.channelid,
                                                request.ScanFeatureType,
                                                request.BackupType,
                                                false,
                                                false,
                                                ResourceMgr.Instance.GetStringValue(
                                                    "JID_BackupSessionQueued",
                                                    ""
                                                ),
                                                accountOutOfQuota,
                                                string.Empty
                                            );

                                            _ipcHighClient.WriteW(request.channelid, progressResponse.ToJson());
                                            break;
                                        case BackupStatesContract.InProgress:
                                            // The first InProgress update after a pause only
                                            // reports the resume; the per-file packets begin with
                                            // the next update.
                                            if (_isPaused)
                                            {
                                                progressResponse.SetCompleted(
                                                    Backup.SubTypeBackupResponse,
                                                    request.channelid,
                                                    request.ScanFeatureType,
                                                    request.BackupType,
                                                    false,
                                                    false,
                                                    ResourceMgr.Instance.GetStringValue(
                                                        "JID_BackupSessionResumed",
                                                        ""
                                                    ),
                                                    accountOutOfQuota,
                                                    lastProgressPacket
                                                );

                                                _ipcHighClient.WriteW(request.channelid, progressResponse.ToJson());
                                                _isPaused = false;
                                                // Start after Stop resumes the accumulated time, so
                                                // time spent paused is left out of the elapsed
                                                // seconds in later packets.
                                                stopwatch.Start();
                                                return;
                                            }

                                            break;
                                        // Pausing marks the session as paused, counts as success
                                        // for now, freezes the stopwatch and returns without
                                        // sending per-file packets.
                                        case BackupStatesContract.Paused:
                                            progressResponse.SetCompleted(
                                                Backup.SubTypeBackupResponse,
                                                request.channelid,
                                                request.ScanFeatureType,
                                                request.BackupType,
                                                false,
                                                false,
                                                ResourceMgr.Instance.GetStringValue(
                                                    "JID_BackupSessionPaused",
                                                    ""
                                                ),
                                                accountOutOfQuota,
                                                lastProgressPacket
                                            );
                                            _ipcHighClient.WriteW(request.channelid, progressResponse.ToJson());
                                            _isPaused = true;
                                            bRes = true;
                                            stopwatch.Stop();
                                            return;
                                        // Cancellation passes true as the cancelled argument, and
                                        // operationError makes the code after Run skip the final
                                        // progress run-up.
                                        case BackupStatesContract.Canceled:
                                            progressResponse.SetCompleted(
                                                Backup.SubTypeBackupResponse,
                                                request.channelid,
                                                request.ScanFeatureType,
                                                request.BackupType,
                                                false,
                                                true,
                                                ResourceMgr.Instance.GetStringValue(
                                                    "JID_BackupSessionCancelled",
                                                    ""
                                                ),
                                                accountOutOfQuota,
                                                lastProgressPacket
                                            );
                                            operationError = true;
                                            _ipcHighClient.WriteW(request.channelid, progressResponse.ToJson());
                                            bRes = true;
                                            stopwatch.Stop();
                                            return;
                                        default:
                                            // The states handled above are Preparing, InProgress,
                                            // Paused and Canceled; any other state reaching this
                                            // callback throws ArgumentOutOfRangeException.
                                            throw new ArgumentOutOfRangeException();
                                    }

                                    // Sends one low-queue packet per file state; each one is a
                                    // full snapshot of the job counters with that file's name and
                                    // percentage as the display message.
                                    foreach (var f in progress.Progress.FileStates)
                                    {
                                        // The float cast keeps the division from being done in
                                        // integers; for example 512 of 2048 bytes gives 0.25 × 100
                                        // = 25, and the int cast truncates, so 99.9 becomes 99.
                                        var percentDone = (int)((float)f.CompletedSizeBytes /
                                                                f.TotalSizeBytes * 100);
                                        progressResponse.SetRunning(
                                            Backup.SubTypeBackupResponse,
                                            _productType == ProductType.SuiteProduct
                                                ? FeatureType.BackupFeature
                                                : FeatureType.BackupSAFeature,
                                            progress.Progress.Uploaded.Count,
                                            progress.Progress.BackupSet.Count,
                                            progress.Progress.BackupSet.SizeBytes,
                                            progress.Progress.Uploaded.SizeBytes,
                                            progress.Progress.Unchanged.Count,
                                            progress.BackupState.ToString(),
                                            (int)progress.ProgressPercentage,
                                            $"{f.Name}...{percentDone}%",
                                            progress.Progress.Failed.Count,
                                            request.channelid,
                                            request.BackupType,
                                            (int)stopwatch.Elapsed.TotalSeconds,
                                            false
                                        );
                                        // Writes to lastProgressPacket happen under a lock on this
                                        // instance, because the completed callback and the code
                                        // after Run also read and replace it.
                                        lock (this)
                                        {
                                            lastProgressPacket = progressResponse.ToJson();
                                        }

                                        _ipcLowClient.WriteW(request.channelid, lastProgressPacket);
                                    }
                                }, events =>
                                {
                                    // Events are printed to the console as well as logged and
                                    // forwarded.
                                    Console.WriteLine("Events:");
                                    // Messages containing either substring are skipped completely:
                                    // they are neither logged nor sent over the queue.
                                    foreach (
                                        var evt in events.Events
                                            .Where(e => !e.Message.Contains("@"))
                                            .Where(e => !e.Message.Contains("ost"))
                                    )
                                    {
                                        Logger.Instance.Trace(
                                            $"{evt.EventTime}: [{evt.MessageType}] {evt.Message}"
                                        );
                                        Console.WriteLine(
                                            "{0}: [{1}] {2}",
                                            evt.EventTime,
                                            evt.MessageType,
                                            evt.Message
                                        );
                                        if (eventsResponse == null)
                                        {
                                            eventsResponse = new BackupResponsePacket();
                                        }

                                        // Each event becomes its own running packet with zero
                                        // counts, the event text as the display message and true
                                        // as the final flag, unlike the progress packets, which
                                        // pass false.
                                        eventsResponse.SetRunning(
                                            Backup.SubTypeBackupResponse,
                                            _productType == ProductType.SuiteProduct
                                                ? FeatureType.BackupFeature
                                                : FeatureType.BackupSAFeature,
                                            0,
                                            0,
                                            0,
                                            0,
                                            0,
                                            events.State.ToString(),
                                            (int)events.ProgressPercentage,
                                            evt.Message,
                                            0,
                                            request.channelid,
                                            request.BackupType,
                                            (int)stopwatch.Elapsed.TotalSeconds,
                                            true
                                        );
                                        _ipcLowClient.WriteW(request.channelid, eventsResponse.ToJson());
                                    }
                                }, completed =>
                                {
                                    // Handles three outcomes in order: a fault, then cancellation
                                    // without a fault, then normal completion.
                                    if (response == null)
                                    {
                                        response = new BackupResponsePacket();
                                    }

                                    // A local configuration switch can force the OutOfQuota fault,
                                    // so the quota path can be triggered without actually running
                                    // out of quota.
                                    if (LocalConfig.Instance.ForceOutOfQuota())
                                    {
                                        completed.FaultReason = BackupFaultReasonResultContract.OutOfQuota;
                                    }

                                    // Any fault value greater than zero is treated as a failure,
                                    // whatever the reported state is.
                                    if (completed.FaultReason > 0)
                                    {
                                        if (completed.FaultReason == BackupFaultReasonResultContract.OutOfQuota)
                                        {
                                            // Running out of quota also raises a product event and
                                            // sets the instance flag that later completed packets
                                            // carry.
                                            EventsMgr2.PushProductEvent(_productType, EventComponentID.BACKUP,
                                                EventFeatureID.CC_GENERAL, BackupRestoreEvent.OutOfQuota.ToString());
                                            accountOutOfQuota = true;
                                        }

                                        Logger.Instance.Trace(
                                            "RunBackup - Error: " + completed.FaultReason + " [" +
                                            completed.ErrorMessage + "]"
                                        );
                                        // The fault packet uses the job's error message, or an
                                        // empty string when there is none, and attaches no
                                        // progress packet.
                                        response.SetCompleted(
                                            Backup.SubTypeBackupResponse,
                                            request.channelid,
                                            request.ScanFeatureType,
                                            request.BackupType,
                                            false,
                                            false,
                                            completed.ErrorMessage ?? "",
                                            accountOutOfQuota,
                                            string.Empty
                                        );
                                        _ipcHighClient.WriteW(request.channelid, response.ToJson());
                                        // backupFaulted stops the final completed packet sent
                                        // after Run from turning the result back to true.
                                        bRes = false;
                                        backupFaulted = true;
                                        stopwatch.Stop();
                                    }
                                    else if (completed.BackupState == BackupStatesContract.Canceled)
                                    {
                                        Logger.Instance.Trace(
                                            "RunBackup - Backup cancelled"
                                        );
                                        operationError = true;
                                        response.SetCompleted(
                                            Backup.SubTypeBackupResponse,
                                            request.channelid,
                                            request.ScanFeatureType,
                                            request.BackupType,
                                            false,
                                            true,
                                            ResourceMgr.Instance.GetStringValue(
                                                "JID_BackupSessionCancelled",
                                                ""
                                            ),
                                            accountOutOfQuota,
                                            lastProgressPacket
                                        );
                                        _ipcHighClient.WriteW(request.channelid, response.ToJson());
                                        bRes = true;
                                        stopwatch.Stop();
                                    }
                                    else
                                    {
                                        // On success the final counters are logged first, so they
                                        // can be seen in the trace even if building the packet
                                        // fails.
                                        Logger.Instance.Trace(
                                            "RunBackup - Completed: \n" +
                                            $"completed.Progress.Uploaded.Count: {completed.Progress.Uploaded.Count}\n" +
                                            $"completed.Progress.BackupSet.Count: {completed.Progress.BackupSet.Count}\n" +
                                            $"completed.Progress.BackupSet.SizeBytes: {completed.Progress.BackupSet.SizeBytes}\n" +
                                            $"completed.Progress.Uploaded.SizeBytes: {completed.Progress.Uploaded.SizeBytes}\n" +
                                            $"completed.Progress.Unchanged.Count: {completed.Progress.Unchanged.Count}\n" +
                                            "completed.State: " + completed.State.ToString() + "\n" +
                                            $"completed.ProgressPercentage: {completed.ProgressPercentage}\n" +
                                            $"completed.Progress.Failed.Count: {completed.Progress.Failed.Count}\n" +
                                            $"stopwatch.Elapsed.TotalSeconds: {stopwatch.Elapsed.TotalSeconds}\n"
                                        );
                                        // The success packet is a running packet with the final
                                        // counts, and its message is the JID_BackupOfFileCompleted
                                        // resource formatted with the number of uploaded files.
                                        response.SetRunning(
                                            Backup.SubTypeBackupResponse,
                                            _productType == ProductType.SuiteProduct
                                                ? FeatureType.BackupFeature
                                                : FeatureType.BackupSAFeature,
                                            completed.Progress.Uploaded.Count,
                                            completed.Progress.BackupSet.Count,
                                            completed.Progress.BackupSet.SizeBytes,
                                            completed.Progress.Uploaded.SizeBytes,
                                            completed.Progress.Unchanged.Count,
                                            completed.State.ToString(),
                                            (int)completed.ProgressPercentage,
                                            string.Format(
                                                ResourceMgr.Instance.GetStringValue(
                                                    "JID_BackupOfFileCompleted",
                                                    ""
                                                ),
                                                completed.Progress.Uploaded.Count
                                            ),
                                            completed.Progress.Failed.Count,
                                            request.channelid,
                                            request.BackupType,
                                            (int)stopwatch.Elapsed.TotalSeconds,
                                            false
                                        );
                                        // Storing the success packet makes it both the attachment
                                        // of the final completed packet and the base of the
                                        // progress run-up.
                                        lock (this)
                                        {
                                            lastProgressPacket = response.ToJson();
                                        }

                                        // The success snapshot goes on the high queue because it
                                        // is a result, not a routine progress update.
                                        _ipcHighClient.WriteW(request.channelid, lastProgressPacket);
                                        bRes = true;
                                        stopwatch.Stop();
                                    }
                                }
                            ).Run(identity, settingsCreator, Timeout.InfiniteTimeSpan);
                            // The run-up is skipped after cancellation; faulted and successful
                            // jobs still get it as long as a progress packet was stored.
                            if (!operationError)
                            {
                                Logger.Instance.Trace(
                                    "RunBackup - will chase progress..."
                                );
                                try
                                {
                                    // Without a stored packet there is nothing to base the run-up
                                    // on, so it is skipped.
                                    if (!string.IsNullOrEmpty(lastProgressPacket))
                                    {
                                        var finalUploadProgress = new BackupResponsePacket();
                                        // The stored JSON is parsed into a new packet, and only
                                        // its display message is changed before it is sent again.
                                        finalUploadProgress.GetPacket(lastProgressPacket);
                                        finalUploadProgress.DisplayMessage =
                                            ResourceMgr.Instance.GetStringValue(
                                                "JID_FinalizingBackup"
                                            );
                                        // Counts from the packet's progress value (100 when the
                                        // value is absent) up to 100 inclusive; for example a last
                                        // value of 97 sends 97, 98, 99 and 100, four packets,
                                        // while a value above 100 sends none.
                                        var r = new Random();
                                        for (var progress = finalUploadProgress.GetIntValue(
                                            Progress.Type,
                                            100
                                        );
                                             progress <= 100;
                                             progress++)
                                        {
                                            finalUploadProgress.AddIntValue(
                                                Progress.Type,
                                                progress
                                            );


                                            _ipcLowClient.WriteW(
                                                request.channelid,
                                                finalUploadProgress.ToJson()
                                            );

                                            // Random.Next(0, 250) waits between 0 and 249 ms
                                            // between packets.
                                            Thread.Sleep(r.Next(0, 250));
                                        }
                                    }
                                }

                                catch (Exception)
                                {
                                    // ignore
                                }
                            }

                            // On this path the completed packet is sent after every finished run,
                            // whether it faulted, was cancelled or succeeded.
                            Logger.Instance.Trace(
                                "RunBackup - will send complete packet..."
                            );
                            // The completed packet passes true as the completed argument and
                            // attaches the last stored progress packet.
                            response.SetCompleted(
                                Backup.SubTypeBackupResponse,
                                request.channelid,
                                request.ScanFeatureType,
                                request.BackupType,
                                true,
                                false,
                                ResourceMgr.Instance.GetStringValue(
                                    "JID_BackupSessionCompleted",
                                    ""
                                ),
                                accountOutOfQuota,
                                lastProgressPacket
                            );
                            _ipcHighClient.WriteW(request.channelid, response.ToJson());
                            // The result is true unless a fault was reported, so cancelled and
                            // paused runs count as success here.
                            bRes = !backupFaulted;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A specific key set before the exception is kept; only when none was set does the
                // internal-error key apply.
                if (string.IsNullOrEmpty(jidErr))
                {
                    jidErr = "JID_InternalError";
                }
                Logger.Instance.Error(
                    "BackupClient ScanNow Error - " + e.Message
                );
            }
            finally
            {
                lastProgressPacket = string.Empty;
            }
            // Both conditions must hold: a faulted job gives false through bRes, and a cancelled
            // job gives true because bRes is true and no key was set.
            return bRes && string.IsNullOrEmpty(jidErr);
        }

        /// <summary>
        /// Formats a counter pair for the debug log, for example 3 files of 2048 bytes become "3
        /// (2048 bytes)".
        /// </summary>
        private string CountAndSizeToString(CountAndSizeContract countAndSize)
        {
            return string.Format(
                "{0} ({1} bytes)",
                countAndSize.Count,
                countAndSize.SizeBytes
            );
        }

        /// <summary>
        /// Compares simple assembly names, the text before the first comma; when the requested name
        /// matches any assembly this one references, SOS.SDK.dll is loaded from the backup folder,
        /// whichever reference matched.
        /// </summary>
        private Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            try
            {
                var path = "";
                foreach (var item in Assembly.GetExecutingAssembly().GetReferencedAssemblies())
                {
                    // A name without a comma makes IndexOf return -1, the Substring call throws,
                    // and the catch returns null.
                    if (item.FullName.Substring(0, item.FullName.IndexOf(",")) ==
                        args.Name.Substring(0, args.Name.IndexOf(",")))
                    {
                        path = Path.Combine(
                            Directories.GetSOSBackupFolder(),
                            "SOS.SDK.dll"
                        );
                        break;
                    }
                }
                // With no match the path stays empty, LoadFrom throws on it, and the handler logs
                // the error and returns null.
                return Assembly.LoadFrom(
                    path
                );
            }
            catch (Exception e)
            {
                Logger.Instance.Error(
                    "BackupClient MyResolveHandler Error - " + e.Message
                );
            }
            return null;
        }

        /// <summary>
        /// Static, so proxy updates are serialized across every instance of this class, not just
        /// within one.
        /// </summary>
        private static readonly object _setProxyLock = new object();

        /// <summary>
        /// Pushes the locally configured proxy to the SDK service, reads the stored settings back
        /// and logs them; every failure is logged rather than thrown, and the session is signed out
        /// at the end.
        /// </summary>
        public void SetProxySettings()
        {
            InfrascaleClient svcClient = null;
            SignInResponse identity = null;
            try
            {
                InternetSettingsContract internetSettings = null;
                // Every proxy field below is read through this object's getters.
                var proxySettings = new ProxySettings();

                svcClient = new InfrascaleClient(
                    "net.pipe://localhost/SAgentOnlineBackupService/sdk",
                    true
                );
                svcClient.Connect();
                if (svcClient.IsConnected)
                {
                    // Fetches a fresh account status and token on every call rather than using the
                    // cached _accountStatus.
                    identity = svcClient.SignIn(
                        new SignInRequest
                        {
                            Credentials = new CredentialsContract
                            {
                                Login = BackupRestoreMgr.GetAccountStatus().Result.Username,
                                ServerAuthToken = BackupRestoreMgr.Login()
                            }
                        }
                    );

                    // Only the authenticated branch sends a user and password; the other branch
                    // leaves both unset.
                    if (proxySettings.GetAuthenticated().Equals(true))
                    {
                        internetSettings = new InternetSettingsContract
                        {
                            ProxyEnable =
                                !(proxySettings.GetProxyType() == ProxySettings.ProxyType.None ||
                                  proxySettings.GetProxyType() == ProxySettings.ProxyType.Auto),
                            Address = proxySettings.GetServer(),
                            Port = ushort.Parse(proxySettings.GetPort().ToString()),
                            User = !string.IsNullOrEmpty(proxySettings.GetUserName())
                                ? proxySettings.GetUserName()
                                : null,
                            Password = !string.IsNullOrEmpty(proxySettings.GetPassword())
                                ? proxySettings.GetPassword()
                                : null
                        };
                    }
                    else
                    {
                        internetSettings = new InternetSettingsContract
                        {
                            ProxyEnable =
                                !(proxySettings.GetProxyType() == ProxySettings.ProxyType.None ||
                                  proxySettings.GetProxyType() == ProxySettings.ProxyType.Auto),
                            Address = proxySettings.GetServer(),
                            Port = ushort.Parse(proxySettings.GetPort().ToString())
                        };
                    }

                    // The lock covers the update and its read-back, so concurrent callers cannot
                    // interleave and log each other's values.
                    lock (_setProxyLock)
                    {
                        try
                        {
                            svcClient.SetInternetSettings(
                                new SetInternetSettingsRequest
                                {
                                    Identity = identity.Identity,
                                    InternetSettings = internetSettings
                                }
                            );
                        }
                        catch (FaultException<SOS.SDK.Contracts.Faults.ServiceIsBusy>)
                        {
                            // A busy service rejects the change while a job runs; the fault is
                            // turned into ServerTooBusyException with a readable message, which
                            // the outer catch then logs.
                            throw new ServerTooBusyException(
                                "Cannot set SOS proxy while a backup or restore job in progress. Please try again later.");
                        }
                        // The settings are read back from the service, so the log shows what the
                        // service actually stored rather than what was sent.
                        var response = svcClient.GetApplicationSettings(
                            new GetApplicationSettingsRequest
                            {
                                Identity = identity.Identity
                            }
                        );

                        // An enabled proxy is logged at warning level and a disabled one only at
                        // trace level.
                        if (internetSettings.ProxyEnable)
                        {
                            Logger.Instance.Warn(
                                "SetProxySettings - [Proxy Enabled !] -> successfully set proxt with server " +
                                response.InternetSettings.Address + ":" + response.InternetSettings.Port + " as user " +
                                response.InternetSettings.User
                            );
                        }
                        else
                        {
                            Logger.Instance.Trace(
                                "SetProxySettings - [Proxy Not Enabled] ->successfully set proxt with server " +
                                response.InternetSettings.Address + ":" + response.InternetSettings.Port + " as user " +
                                response.InternetSettings.User
                            );
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(
                    "SetProxySettings Error - " + e.Message
                );
            }
            finally
            {
                // Signs out the session opened above; if sign-in never returned a response,
                // reading identity.Identity throws and the empty catch swallows it.
                try
                {
                    svcClient?.SignOut(
                        new SignOutRequest
                        {
                            Identity = identity.Identity
                        }
                    );
                }
                catch
                {
                }
            }
        }
    }
}
