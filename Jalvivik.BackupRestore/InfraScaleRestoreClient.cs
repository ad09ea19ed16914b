/*
 * Connects to the local SDK over a named pipe to list recovery items and run recovery jobs, and
 * relays job progress as JSON packets over two IPC queues. OnStart must run first: it starts the
 * backup server, opens the high and low queues that the ScanNow handlers write to, and launches a
 * background refresh of recovery info. GetRecoveryItems signs in, may refresh, and turns the SDK's
 * directory tree into RestoreItems through TraverseRestorItems, while ScanNow maps the chosen
 * items back with _RestoreItemsToRecoveryItemContractArray and blocks while the job runs. Instance
 * state ties the calls together: the cached account status and token, the _suspend flag set by
 * OnSuspend and OnResume, and the job id that the ScanNow handlers store for CancelScanNow.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using Jalvivik.Gateway;
using static Jalvivik.Gateway.BackupRestoreMgr;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Restore;
using SOS.SDK;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;
using SOS.SDK.Tools.Runners;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.BackupRestore
{
    /// <summary>
    /// The product lifecycle (OnStart, OnSuspend, OnResume, OnStop) and the restore operations
    /// share one instance, so the queues opened at start are the ones every restore writes to.
    /// </summary>
    public class InfraScaleRestoreClient : IBaseRestoreClient, IBaseProduct
    {
        /// <summary>
        /// Only the New/InProgress branch of ScanNow's state handler reads this flag. Failure,
        /// cancel and final packets go out regardless of it.
        /// </summary>
        private bool _suspend = false;
        /// <summary>
        /// Server end of the low-priority queue, which receives per-file progress and job-event
        /// packets. It stays null until OnStart runs.
        /// </summary>
        private SMIPC _ipcLowClient = null;
        /// <summary>
        /// Server end of the high-priority queue, which receives the failure, cancel, final-state
        /// and session-completed packets of each restore.
        /// </summary>
        private SMIPC _ipcHighClient = null;
        /// <summary>
        /// Fetched lazily by whichever method first needs it and never cleared, so later calls keep
        /// using the first non-null status. Only Result.Username is read from it.
        /// </summary>
        private AccountStatus _accountStatus = null;
        /// <summary>
        /// Starts empty and is replaced by BackupRestoreMgr.Login only when a sign-in in
        /// _refreshRecoveryItems or GetRecoveryItems returns no identity. ScanNow and CancelScanNow
        /// keep their login tokens in locals and leave this field unchanged.
        /// </summary>
        private string _authtoken = String.Empty;
        /// <summary>
        /// Written by the job-start handler in ScanNow and cleared after a successful run.
        /// CancelScanNow sends whatever value it holds at that moment.
        /// </summary>
        private string _JobId = string.Empty;
        private ProductType _productType;
        /// <summary>
        /// Every subscriber writes the same cancel variable in turn, so with several handlers the
        /// value left by the last one invoked decides the veto.
        /// </summary>
        public delegate void onBeforeRestore(object sender, out bool cancel);
        public event onBeforeRestore _onBeforeRestore;

        public InfraScaleRestoreClient() { }

        /// <summary>
        /// Early resume does the same as a normal resume: it only clears the suspend flag.
        /// </summary>
        public bool OnEarlyResume()
        {
            return OnResume();
        }

        /// <summary>
        /// A job that kept running while suspended sends progress packets again at its next state
        /// update. Updates skipped during the suspension are not replayed.
        /// </summary>
        public bool OnResume()
        {
            _suspend = false;
            return true;
        }

        public void OnSchedulerNotify(RunTaskArgs args) { }

        /// <summary>
        /// Steps run in a fixed order: product type, assembly resolver, IPC objects, backup server,
        /// high queue, low queue, then the background refresh. An exception at any step skips the
        /// steps after it and returns false.
        /// </summary>
        public bool OnStart(Object privateData = null)
        {
            try
            {
                // A null privateData leaves _productType at its default enum value.
                if (privateData != null)
                {
                    // privateData must be a boxed ProductType. Any other type throws, which is
                    // logged and makes OnStart return false.
                    _productType = (ProductType)privateData;
                }

                // This is registered before any SDK type is used, so the dependent assemblies can
                // be resolved.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(BackupRestoreCommon.MyResolveEventHandler);
                _ipcLowClient = new SMIPC();
                _ipcHighClient = new SMIPC();
                // A false result here does not stop the queues from being created. It only makes
                // the final return false.
                var bBackupServerStatus = BackupServer.Instance.OnStart();
                // Both queues are opened as the server endpoint with no receive callback, and this
                // class only writes to them through WriteW.
                var bIPCHighClientQueueStatus = _ipcHighClient.Create2(
              SMIPC.Endpoint.Server,
              SMQueues.ControlCenterHighQueueName,
              SMQueues.ControlCenterHighQueueSizeBytes,
              (SMIPC.Callback2)null);
                var bIPCLowClientQueueStatus = _ipcLowClient.Create2(
              SMIPC.Endpoint.Server,
              SMQueues.ControlCenterLowQueueName,
              SMQueues.ControlCenterLowQueueSizeBytes,
              (SMIPC.Callback2)null);
                // The refresh runs in the background so that startup does not wait up to ten
                // minutes for it.
                Task.Factory.StartNew(() => { _refreshRecoveryItems(); });
                // The non-short-circuit & combines all three results, and all three must be true
                // to succeed.
                return (bBackupServerStatus & bIPCHighClientQueueStatus & bIPCLowClientQueueStatus);
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error - {e.Message}");
            }
            return false;
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            // The thread and task lists are handed to the backup server as given. The refresh task
            // started in OnStart is not added to them.
            BackupServer.Instance.OnStop(threads, tasks);
            // The null-conditional calls allow stopping after an OnStart that failed before the
            // queues were created.
            _ipcHighClient?.Close();
            _ipcLowClient?.Close();
            return true;
        }

        /// <summary>
        /// A ScanNow that is already running is not interrupted. Only its progress packets pause
        /// until OnResume.
        /// </summary>
        public bool OnSuspend()
        {
            _suspend = true;
            return true;
        }

        /// <summary>
        /// Converts client items into SDK request contracts in input order. Example: [folder
        /// PC\Docs, file PC\a.txt with a version, file PC\b.txt without one] gives two contracts, a
        /// plain RecoveryItemContract for Docs and a RecoveryFileContract for a.txt carrying its
        /// CreatedAt, DeltaId, FileId and SizeBytes. Folders go out as the base contract without
        /// their children. A null array throws on the foreach, which ScanNow turns into
        /// JID_InternalError.
        /// </summary>
        public SOS.SDK.Contracts.DataContracts.Jobs.Recovery.RecoveryItemContract[] _RestoreItemsToRecoveryItemContractArray(Jalvivik.ObjectModule.Restore.RestoreItem[] restoreItemArray)
        {
            List<RecoveryItemContract> recoveryItems = new List<RecoveryItemContract>();
            foreach (var item in restoreItemArray)
            {
                // Files without a FileVersion are dropped from the request. Folders carry only
                // their path.
                if (item.IsFolder.Equals(false)) //File
                {
                    if (item.FileVersion != null)
                        recoveryItems.Add(new RecoveryFileContract()
                        {
                            Path = item.Path,
                            FileVersion = new SOS.SDK.Contracts.DataContracts.Jobs.Recovery.FileVersionContract()
                            {
                                CreatedAt = item.FileVersion.CreatedAt,
                                DeltaId = item.FileVersion.DeltaId,
                                FileId = item.FileVersion.FileId,
                                SizeBytes = item.FileVersion.SizeBytes
                            }
                        });
                }
                else //Folder
                {
                    recoveryItems.Add(new RecoveryItemContract() { Path = item.Path });
                }
            }

            return recoveryItems.ToArray();
        }

        /// <summary>
        /// Signs in to the local SDK and runs a refresh job, blocking on the runner's Run call. It
        /// is called in the background from OnStart and inline from GetRecoveryItems. Every
        /// failure, including the throw below, is logged and swallowed, so callers cannot tell
        /// whether the refresh happened.
        /// </summary>
        public void _refreshRecoveryItems()
        {
            try
            {
                // The account status is fetched once and then cached for the life of this
                // instance. If the fetch gives null, the refresh does nothing.
                if (_accountStatus == null)
                {
                    _accountStatus = BackupRestoreMgr.GetAccountStatus();
                }

                if (_accountStatus == null)
                {
                    return;
                }

                //starting local SDK
                IInfrascaleClient client = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);
                // On first use _authtoken is still empty, and a null identity for it leads to the
                // Login retry below.
                var identity = BackupServer.Instance.SignInWithServerAuthToken(client, _accountStatus.Result.Username, _authtoken);
                // The cached token is tried first. If sign-in fails, a fresh token is fetched by
                // login and tried once more, and a second failure throws.
                if (identity == null)
                {
                    _authtoken = BackupRestoreMgr.Login();
                    Logger.Instance.Trace("_refreshRecoveryItems - got new authtoken.");
                    identity = BackupServer.Instance.SignInWithServerAuthToken(client, _accountStatus.Result.Username, _authtoken);
                }
                // This throw lands in the catch below, so it is only logged.
                if (identity == null) { throw new Exception("identity is null, Failed to SignInWithServerAuthToken."); }

                Action<RefreshRecoveryInfoJobSessionContract> ProgressUpdateCallback = null;
                Action<RefreshRecoveryInfoJobSessionContract> CompletedCallback = null;
                Action<JobEventsContract> EventsCallback = null;
                Action<RefreshRecoveryInfoJobSessionContract> StartedCallback = null;
                // The runner receives the callbacks by position, and passing null for all four
                // keeps the refresh silent.
                var runner = new RefreshRecoveryInfoJobRunner(client, StartedCallback, CompletedCallback, EventsCallback, ProgressUpdateCallback);
                // The refresh waits up to ten minutes. All of its callbacks are null, so no
                // progress is reported.
                runner.Run(identity, TimeSpan.FromMinutes(10), default(CancellationToken));
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"_refreshRecoveryItems Error - {e.Message}");
            }
        }

        /// <summary>
        /// Returns the listing as a JSON array of RestoreItem trees. Unlike _refreshRecoveryItems,
        /// this method does not stop when the account status is still null: reading Result then
        /// throws, the error is logged, and the caller gets the empty list.
        /// </summary>
        public String GetRecoveryItems(string requestedPath)
        {
            String path = String.Empty;

            List<RestoreItem> restoreItems = new List<RestoreItem>();

            try
            {
                if (_accountStatus == null)
                {
                    _accountStatus = BackupRestoreMgr.GetAccountStatus();
                }

                //starting local SDK
                IInfrascaleClient client = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);
                var identity = BackupServer.Instance.SignInWithServerAuthToken(client, _accountStatus.Result.Username, _authtoken);
                GetRecoveryItemsResponse getRecoveryItemsResponse = new GetRecoveryItemsResponse();

                if (identity == null)
                {
                    _authtoken = BackupRestoreMgr.Login();
                    Logger.Instance.Trace("_getRecoveryItems - got new authtoken.");
                    identity = BackupServer.Instance.SignInWithServerAuthToken(client, _accountStatus.Result.Username, _authtoken);
                }

                // "*" refreshes and then lists from the root path "". Null or empty refreshes and
                // then lists the machine-name folder. Any other value is listed as given, without
                // a refresh.
                if (requestedPath != null && requestedPath.Equals("*"))
                {
                    // This refresh signs in separately with its own client and may replace
                    // _authtoken. The identity obtained above is still the one used for the
                    // listing.
                    _refreshRecoveryItems();
                    path = ""; ;
                }
                else if (string.IsNullOrEmpty(requestedPath))
                {
                    _refreshRecoveryItems();
                    path = System.Environment.MachineName;
                }
                else
                {
                    path = requestedPath;
                }

                // LoadVersions is set because TraverseRestorItems copies each file's FileVersion,
                // and _RestoreItemsToRecoveryItemContractArray later drops files whose FileVersion
                // is null.
                var getRecoveryItemsRequest = new GetRecoveryItemsRequest { Identity = identity, Path = path, LoadVersions = true };

                // A response whose Items is null makes the Length check throw, which also ends in
                // the empty list.
                getRecoveryItemsResponse = client.GetRecoveryItems(getRecoveryItemsRequest);
                // An empty or null response gives "[]". Errors are logged and also give the items
                // built so far, which is an empty list.
                if (getRecoveryItemsResponse != null && getRecoveryItemsResponse.Items.Length != 0)
                    restoreItems = TraverseRestorItems(getRecoveryItemsResponse.Items);
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"_getRecoveryItems Error - {e.Message}");
            }

            // restoreItems is replaced in a single assignment, so the output is either the whole
            // converted tree or the empty list, never a partial tree.
            return NewtonsoftHelper.SerializesObject(restoreItems);

        }

        /// <summary>
        /// Converts SDK contracts into RestoreItems depth first, recursing into each directory's
        /// Children. A null Children stays null rather than becoming an empty list, and contracts
        /// that are neither directory nor file contracts are skipped. DisplayName removes every
        /// occurrence of the machine name followed by a backslash: on machine PC, PC\Docs\a.txt
        /// shows as Docs\a.txt, while the root PC has no backslash and keeps its name.
        /// </summary>
        public List<RestoreItem> TraverseRestorItems(RecoveryItemContract[] recoveryDirectoryContractItems)
        {
            var restoreItems = new List<RestoreItem>();

            foreach (var item in recoveryDirectoryContractItems)
            {

                if (item is RecoveryDirectoryContract)
                {
                    // A directory without FilesInfo, or a file without FileVersion, makes this
                    // conversion throw NullReferenceException, and GetRecoveryItems then returns
                    // the empty list.
                    restoreItems.Add(new RestoreItem()
                    {
                        Children = (item as RecoveryDirectoryContract).Children != null ? TraverseRestorItems((item as RecoveryDirectoryContract).Children) : null,
                        Path = item.Path,
                        IsFolder = true,
                        DisplayName = item.Path.Replace(System.Environment.MachineName + "\\", ""),
                        FilesSize = (item as RecoveryDirectoryContract).FilesInfo.SizeBytes,
                        FilesCount = (item as RecoveryDirectoryContract).FilesInfo.Count
                    });
                }
                // Files report FilesCount 0 and their version's SizeBytes as FilesSize, while
                // directories take both numbers from FilesInfo.
                if (item is RecoveryFileContract)
                {
                    restoreItems.Add(new RestoreItem()
                    {
                        Children = null,
                        Path = item.Path,
                        IsFolder = false,
                        DisplayName = item.Path.Replace(System.Environment.MachineName + "\\", ""),
                        FilesSize = (item as RecoveryFileContract).FileVersion.SizeBytes,
                        FilesCount = 0,
                        FileVersion = new Jalvivik.ObjectModule.Restore.FileVersionContract() { CreatedAt = (item as RecoveryFileContract).FileVersion.CreatedAt, SizeBytes = (item as RecoveryFileContract).FileVersion.SizeBytes, FileId = (item as RecoveryFileContract).FileVersion.FileId, DeltaId = (item as RecoveryFileContract).FileVersion.DeltaId }
                    });
                }
            }

            return restoreItems;
        }

        /// <summary>
        /// Logs in fresh, signs in through BackupRestoreCommon.SignIn, and asks the SDK to cancel
        /// the job whose id the ScanNow start handler stored. If no job has reported its id yet, or
        /// the last run succeeded, the request goes out with an empty JobId.
        /// </summary>
        public bool CancelScanNow(string channelID)
        {
            try
            {
                IInfrascaleClient client = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);
                IdentityContract identity;
                string authtoken = BackupRestoreMgr.Login();

                if (_accountStatus == null)
                {
                    _accountStatus = BackupRestoreMgr.GetAccountStatus();
                }

                // SignIn returns the client to use, replacing the one built above, and hands back
                // the identity through its out parameter.
                client = BackupRestoreCommon.SignIn(_accountStatus.Result.Username,authtoken,out identity);


                if (!client.IsConnected && identity == null)
                {
                    Logger.Instance.Error("Restore CancelRestore: Failed to get client");
                    return false;
                }

                var CancelJobRequest = new CancelJobRequest
                {
                    Identity = identity,
                    JobId = _JobId
                };

                // The result of CancelJob is not inspected. ScanNow's handlers send the Canceled
                // packets if the job then stops in that state.
                client.CancelJob(CancelJobRequest);               


            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Restore CancelRestore Error - {e.Message}");
            }

            // This returns true even when CancelJob throws. It returns false only when sign-in
            // gives neither a connection nor an identity.
            return true;
        }

        /// <summary>
        /// Runs one restore from policy and blocks until the job runner returns. Early exits set
        /// jidErr and return false before any job starts: a null policy gives JID_InternalError, an
        /// empty login token JID_AuthenticationFailed, no connection and no identity
        /// JID_SDKConnectionError, and a veto JID_RestoreAborted. All handlers share one
        /// RestoreResponsePacket and serialize it with ToJson just before each WriteW, so later Set
        /// calls never alter text that was already sent.
        /// </summary>
        public bool ScanNow(RestorePolicy policy, RestoreRequestPacket request, out string jidErr)
        {
            jidErr = String.Empty;

            //starting local SDK

            IInfrascaleClient client = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);

            IdentityContract identity = null;

            // Created lazily by whichever handler or step first needs it, then reused for every
            // packet of this run.
            RestoreResponsePacket response = null;
            // Each packet carries the elapsed time truncated to whole seconds, so 95.7 seconds is
            // sent as 95. The failure, cancel and final-state handlers stop it.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            var bRes = false;
            // Updated on each per-file packet and by the final-state handler, so the text attached
            // to the session-completed packet is whichever one was built last.
            string lastRestorePacket = String.Empty;
            // Set by the Canceled branch of the state handler and overwritten by the veto
            // handler's out parameter.
            bool jobCancled = false;

            try
            {
                // This is the runner's second constructor argument. It stores the job id in _JobId
                // so that CancelScanNow can target this job.
                Action<RecoveryJobSessionContract> ProgressUpdateCallback = started => { Console.WriteLine("Recovery Job {0} is Started", started.JobId); _JobId = started.JobId; };
                // Reacts to each state update. Failure and Canceled send a completion packet on
                // the high queue, and New and InProgress send per-file running packets on the low
                // queue. A cancel reported here is sent with success false, while the final-state
                // handler reports the same state with true.
                Action<RecoveryJobSessionContract> CompletedCallback = progress =>
                {
                    switch (progress.State)
                    {
                        case SessionStateContract.Failure:

                            {
                                if (response == null) { response = new RestoreResponsePacket(); }
                                else
                                {
                                }

                                // Failure here sends a fixed text. The final-state handler may
                                // send its own Failure packet with the SDK's error message.
                                response.SetCompleted(Protocol.Restore.SubTypeRestoreResponse, request.channelid, request.ScanFeatureType, false, "Restore Failed.", String.Empty);
                                _ipcHighClient.WriteW(request.channelid, response.ToJson());

                                stopwatch.Stop();
                                break;

                            }
                        case SessionStateContract.Canceled:

                            {
                                if (response == null) { response = new RestoreResponsePacket(); }
                                else
                                {
                                }

                                response.SetCompleted(Protocol.Restore.SubTypeRestoreResponse, request.channelid, request.ScanFeatureType, false, "Restore Cancelled.", String.Empty);
                                _ipcHighClient.WriteW(request.channelid, response.ToJson());
                                jobCancled = true;
                                stopwatch.Stop();
                                break;
                            }
                        default:
                            // Any state not listed here throws inside the callback.
                            throw new ArgumentOutOfRangeException();
                        case SessionStateContract.InProgress:
                        case SessionStateContract.New:
                            {
                                Console.WriteLine("Recovery Job " + progress.JobId + " In progress....");
                                Console.WriteLine("State: " + progress.State.ToString());

                                Console.WriteLine($"Progress: {progress.ProgressPercentage}");
                                Console.WriteLine($"CompletedCount: {progress.Progress.Completed?.Count}");
                                Console.WriteLine($"CompletedSizeBytes: {progress.Progress.Completed?.SizeBytes}");
                                Console.WriteLine($"FaildCount: {progress.Progress.Failed?.Count}");
                                Console.WriteLine($"FaildSize: {progress.Progress.Failed?.SizeBytes}");
                                Console.WriteLine($"InProgressCount: {progress.Progress.InProgress?.Count}");
                                Console.WriteLine($"InProgressSizeBytes: {progress.Progress.InProgress?.SizeBytes}");
                                Console.WriteLine($"TotalCount: {progress.Progress.Total?.Count}");
                                Console.WriteLine($"TotalSizeBytes: {progress.Progress.Total?.SizeBytes}");
                                {
                                    if (response == null) { response = new RestoreResponsePacket(); }
                                    else
                                    {
                                    }

                                    // While suspended, progress packets are skipped, but the final
                                    // result is still sent.
                                    if (!_suspend)
                                    {
                                        // Each counter is read in its own try block. A missing
                                        // Completed, Total or Failed section leaves only that
                                        // value at 0 and does not drop the whole update.
                                        long FileCount = 0, TotalCount = 0, TotalSize = 0, CompletedSize = 0, FailedFileCount = 0;

                                        try
                                        {
                                            FileCount = progress.Progress.Completed.Count;
                                        }
                                        catch (Exception) { }
                                        try
                                        {
                                            TotalCount = progress.Progress.Total.Count;
                                        }
                                        catch (Exception) { }
                                        try
                                        {
                                            TotalSize = progress.Progress.Total.SizeBytes;
                                        }
                                        catch (Exception) { }
                                        try
                                        {
                                            CompletedSize = progress.Progress.Completed.SizeBytes;
                                        }
                                        catch (Exception) { }

                                        try
                                        {
                                            FailedFileCount = progress.Progress.Failed.Count;
                                        }
                                        catch (Exception) { }

                                        // One low-priority packet goes out per file state, each
                                        // with the same counters and that file's name. An empty
                                        // FileStates list sends no packet for this update.
                                        foreach (var fileState in progress?.Progress?.FileStates)
                                        {
                                            // Example: Completed {Count 3, SizeBytes 300}, Total
                                            // {Count 10, SizeBytes 1000}, Failed {Count 1} and
                                            // ProgressPercentage 30.6 send 3, 10, 1000, 300,
                                            // percentage 30 (the int cast truncates) and failed
                                            // count 1 in every file packet of this update.
                                            response.SetRunning(Protocol.Restore.SubTypeRestoreResponse, request.ScanFeatureType, FileCount, TotalCount, TotalSize, CompletedSize, progress.State.ToString(), (int)progress.ProgressPercentage, fileState.Name ?? "", FailedFileCount, request.channelid, (int)stopwatch.Elapsed.TotalSeconds, false);
                                            // Overwritten per file, so after the loop
                                            // lastRestorePacket holds the packet of the last file
                                            // state.
                                            lastRestorePacket = response.ToJson(); _ipcLowClient.WriteW(request.channelid, lastRestorePacket);
                                        }
                                    }
                                }

                                break;
                            }
                    }
                };
                // Each event that passes the filter becomes one low-queue packet carrying that
                // event's message together with the job's overall state and percentage. Contains
                // compares ordinally and case-sensitively, so a message "Cost" is filtered out
                // while "COST" is sent.
                Action<JobEventsContract> EventsCallback = events =>
                {
                    Console.WriteLine("JobID: {0}", events.JobId);
                    Console.WriteLine("\tEvents:");

                    IEnumerable<JobEventContract> matchingEvents;
                    // Events whose message contains "@" or "ost" are neither printed nor
                    // forwarded.
                    matchingEvents = events.Events.Where(e => !e.Message.Contains("@")).Where(e => !e.Message.Contains("ost"));
                    foreach (var e in matchingEvents)
                    {
                        Console.WriteLine("\t{0}: [{1}] {2}", e.EventTime, e.MessageType, e.Message);
                        {

                            if (response == null) { response = new RestoreResponsePacket(); }
                            else
                            {
                            }

                            // Event packets carry zero counters and pass true as the last
                            // argument, which sets them apart from progress packets.
                            response.SetRunning(Protocol.Restore.SubTypeRestoreResponse, request.ScanFeatureType, 0, 0, 0, 0, events.State.ToString(), (int)events.ProgressPercentage, e.Message, 0, request.channelid, (int)stopwatch.Elapsed.TotalSeconds, true);
                            _ipcLowClient.WriteW(request.channelid, response.ToJson());
                        }
                    }
                };
                // This handler reports the final state. Failure sends false with the error
                // message, and Canceled sends true. Any other state sends the completed file count
                // on the high queue.
                Action<RecoveryJobSessionContract> StartedCallback = completed =>
                {
                    if (response == null) { response = new RestoreResponsePacket(); }
                    else
                    {
                    }

                    if (completed.State == SessionStateContract.Failure)
                    {
                        response.SetCompleted(Protocol.Restore.SubTypeRestoreResponse, request.channelid, request.ScanFeatureType, false, $"Restore Completed with error: {completed.ErrorMessage}.", String.Empty);
                        _ipcHighClient.WriteW(request.channelid, response.ToJson());
                        bRes = false;
                        stopwatch.Stop();
                        return;
                    }

                    if (completed.State == SessionStateContract.Canceled)
                    {
                        response.SetCompleted(Protocol.Restore.SubTypeRestoreResponse, request.channelid, request.ScanFeatureType, true, "Restore Cancelled.", String.Empty);
                        _ipcHighClient.WriteW(request.channelid, response.ToJson());
                        bRes = true;
                        stopwatch.Stop();
                        return;
                    }


                    if (response == null) { response = new RestoreResponsePacket(); }
                    else
                    {
                    }
                    long FileCount = 0, TotalCount = 0, TotalSize = 0, CompletedSize = 0, FailedFileCount = 0;

                    try
                    {
                        FileCount = completed.Progress.Completed.Count;
                    }
                    catch (Exception) { }
                    try
                    {
                        TotalCount = completed.Progress.Total.Count;
                    }
                    catch (Exception) { }
                    try
                    {
                        TotalSize = completed.Progress.Total.SizeBytes;
                    }
                    catch (Exception) { }
                    try
                    {
                        CompletedSize = completed.Progress.Completed.SizeBytes;
                    }
                    catch (Exception) { }

                    try
                    {
                        FailedFileCount = completed.Progress.Failed.Count;
                    }
                    catch (Exception) { }

                    // The resource text is used as a format string, and the completed file count
                    // fills its {0} placeholder, so 12 restored files put "12" there.
                    var message = string.Format(Jalvivik.ObjectModule.ResourceMgr.Instance.GetStringValue("JID_RestoreFileCountCompleted", ""), FileCount.ToString());
                    response.SetRunning(Protocol.Restore.SubTypeRestoreResponse, request.ScanFeatureType, FileCount, TotalCount, TotalSize, CompletedSize, completed.State.ToString(), (int)completed.ProgressPercentage, message, FailedFileCount, request.channelid, (int)stopwatch.Elapsed.TotalSeconds, false);
                    lastRestorePacket = response.ToJson(); _ipcHighClient.WriteW(request.channelid, lastRestorePacket);
                    bRes = true;

                    // After a successful run the job id is cleared, so a later CancelScanNow sends
                    // an empty job id.
                    _JobId = String.Empty;

                    stopwatch.Stop();
                };


                // Checked after the handlers are built but before any login or SDK call.
                if (policy == null)
                {
                    Logger.Instance.Error("Restore ScanNow: Failed to GetBackupPolicies");
                    jidErr = "JID_InternalError";
                    return false;
                }

                // If token is expired obtain a new one
                var authtoken = BackupRestoreMgr.Login();
                if (string.IsNullOrEmpty(authtoken))
                {
                    Logger.Instance.Error("Restore ScanNow: Failed to get authtoken from server");
                    jidErr = "JID_AuthenticationFailed";
                    return false;
                }

                if (_accountStatus == null)
                {
                    _accountStatus = BackupRestoreMgr.GetAccountStatus();
                }


                // A null _accountStatus makes this line throw, which the catch reports as
                // JID_InternalError.
                identity = BackupServer.Instance.SignInWithServerAuthToken(client, _accountStatus.Result.Username, authtoken);

                // This check fails only when the client is disconnected and there is also no
                // identity.
                if (!client.IsConnected && identity == null)
                {
                    Logger.Instance.Error("Restore ScanNow: Failed to get client");
                    jidErr = "JID_SDKConnectionError";

                    return false;
                }

                // ConflictResolution is converted by number through a byte, so both enums must
                // keep the same numbering: a policy value of 2 becomes the SDK member whose value
                // is 2.
                var runRestoreJobRequest = new RunRecoveryJobRequest
                {
                    Identity = identity,
                    IncludePath = policy.IncludePath,
                    RestoreDestination = policy.RestoreDestination,
                    ConflictResolution = (ConflictResolutionContract)((byte)policy.ConflictResolution),
                    Items = _RestoreItemsToRecoveryItemContractArray(policy.Items),


                };

                if (_onBeforeRestore != null)
                {
                    // A subscriber can veto the run by setting cancel to true. The veto returns
                    // JID_RestoreAborted before any job starts.
                    _onBeforeRestore("RestoreClient.RunRestore", out jobCancled);

                    if (jobCancled)
                    {
                        jidErr = "JID_RestoreAborted";
                        return false;
                    }
                }

                // Handlers are matched to the runner's parameters by position, not by their local
                // names, so reordering these arguments changes which handler stores the job id and
                // which one reports the final state.
                var runner = new RecoveryJobRunner(client, ProgressUpdateCallback, CompletedCallback, EventsCallback, StartedCallback);
                // This call blocks until the job ends. It has no timeout and no cancellation
                // token, so stopping the job goes through CancelScanNow, which uses the job id
                // stored in _JobId.
                runner.Run(runRestoreJobRequest, Timeout.InfiniteTimeSpan, default(CancellationToken));

                if (response == null) { response = new RestoreResponsePacket(); }
                else
                {
                }
                // After Run returns, a completion packet always goes to the high queue with the
                // last running packet's JSON attached. That text is empty if no progress packet
                // was built.
                response.SetCompleted(Protocol.Restore.SubTypeRestoreResponse, request.channelid, request.ScanFeatureType, bRes, Jalvivik.ObjectModule.ResourceMgr.Instance.GetStringValue("JID_RestoreSessionCompleted", ""), lastRestorePacket);
                _ipcHighClient.WriteW(request.channelid, response.ToJson());



            }
            catch (Exception e)
            {
                if (string.IsNullOrEmpty(jidErr))
                {
                    jidErr = "JID_InternalError";
                }

                Logger.Instance.Error("RunRestore Error - " + e.Message);
            }
            finally
            {
                lastRestorePacket = String.Empty;
            }

            // The result is true only when the completion callback set bRes (a Failure leaves it
            // false) and no jidErr code was set. An exception sets jidErr to JID_InternalError
            // unless a more specific code was already there.
            return (bRes && string.IsNullOrEmpty(jidErr));
        }

        /// <summary>
        /// Reports whether a fresh client can connect to the local SDK pipe. The result is true
        /// only when Connect returns without throwing and IsConnected is then true. The client, if
        /// it was created, is disconnected again in finally, so nothing stays open after the check.
        /// </summary>
        public bool IsSDKReady()
        {
            var exitcode = false;
            IInfrascaleClient client = null;
            try
            {
                client = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);
                client.Connect();

                if (client.IsConnected)
                    exitcode = true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"isSOSLocalSDKReady Error - {e.Message}");
            }
            finally
            {
                try
                {
                    // Errors from Disconnect are swallowed so that the readiness result is still
                    // traced and returned.
                    client?.Disconnect();
                }
                catch (Exception)
                {
                }
                Logger.Instance.Trace($"isSOSLocalSDKReady: {exitcode}");
            }
            return exitcode;
        }

        public void SetProxySettings()
        {
        }
    }
}
