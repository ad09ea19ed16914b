/*
 * Runs as a product plug-in that lets a local UI browse backed-up items and restore them through
 * the backup SDK service reached over a local named pipe. OnStart starts the backup server,
 * creates two shared-memory IPC server queues and refreshes recovery info in the background;
 * OnStop closes them. _getRecoveryItems signs in, lists recovery items for a path and returns them
 * as a JSON RestoreItem tree. RunRestore turns a policy into a recovery job, blocks until it ends,
 * and sends progress packets on the low queue and completion packets on the high queue, both
 * addressed by channel ID. The instance fields carry state across calls: the cached account
 * status, an auth token that is replaced when sign-in fails, the running job's id used by
 * CancelRestore, and a suspend flag that mutes progress packets. OnStart must run before
 * RunRestore, because the queues RunRestore writes to are created there.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using Jalvivik.Common.Protocol;
using Jalvivik.Gateway;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Restore;
using SOS.SDK;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;
using SOS.SDK.Tools;
using SOS.SDK.Tools.Runners;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using RestoreItem = Jalvivik.ObjectModule.Restore.RestoreItem;
using RestorePolicy = Jalvivik.ObjectModule.Restore.RestorePolicy;

namespace Jalvivik.BackupRestore
{
    public class RestoreClient : IBaseProduct
    {
        /// <summary>
        /// Behaves exactly like OnResume: it clears the suspend flag and reports success.
        /// </summary>
        public bool OnEarlyResume() => OnResume();

        public bool OnResume()
        {
            // Clearing the flag lets RunRestore's progress callback resume sending per-file
            // packets on the low queue.
            _suspend = false;
            return true;
        }

        /// <summary>
        /// Scheduler notifications are ignored by this product.
        /// </summary>
        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        public bool OnStart(object privateData = null)
        {
            try
            {
                // The resolve handler is registered before the backup server and IPC objects are
                // created, so assembly loads those calls trigger can go through it.
                AppDomain.CurrentDomain.AssemblyResolve += BackupRestoreCommon.MyResolveEventHandler;
                // RunRestore sends progress and event packets on the low queue and completion
                // packets on the high queue.
                _ipcLowClient = new SMIPC();
                _ipcHighClient = new SMIPC();
                var brstarted = BackupServer.Instance.OnStart();
                // Both queues are created as the server endpoint, each with its own fixed name and
                // byte size.
                var ccstarted = _ipcHighClient.Create2(SMIPC.Endpoint.Server, Jalvivik.ObjectModule.Protocol.SMQueues.ControlCenterHighQueueName, Jalvivik.ObjectModule.Protocol.SMQueues.ControlCenterHighQueueSizeBytes);
                var cclstarted = _ipcLowClient.Create2(SMIPC.Endpoint.Server, Jalvivik.ObjectModule.Protocol.SMQueues.ControlCenterLowQueueName, Jalvivik.ObjectModule.Protocol.SMQueues.ControlCenterLowQueueSizeBytes);
                // Fire-and-forget: the refresh is not awaited, so OnStart's result does not depend
                // on it, and its errors are only logged inside _refreshRecoveryItems.
                Task.Factory.StartNew(() =>  _refreshRecoveryItems());
                // All three starts must succeed; if the backup server fails to start, the queues
                // are still created but false is returned.
                return brstarted && ccstarted && cclstarted;
            }
            catch (Exception ex)
            {
                // Any exception is logged and falls through to return false; IPC objects assigned
                // before the throw stay in their fields, so OnStop can still close them.
                Logger.Instance.Error($"Error - {ex.Message}", false);
            }

            return false;
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            // The null-conditional closes cover the case where OnStart threw before creating a
            // queue; the method returns true whatever happens.
            BackupServer.Instance.OnStop(threads, tasks);
            _ipcHighClient?.Close();
            _ipcLowClient?.Close();
            return true;
        }

        public bool OnSuspend()
        {
            // While the flag is set, the progress callback in RunRestore skips per-file packets,
            // but completion packets are still sent.
            _suspend = true;
            return true;
        }

        /// <summary>
        /// Converts UI restore items to SDK contracts in input order. Folders become a plain
        /// RecoveryItemContract carrying only the path, and files become RecoveryFileContract
        /// carrying the chosen version. Files without a FileVersion are dropped. Example: a folder,
        /// a file with a version and a file without one give two contracts.
        /// </summary>
        public RecoveryItemContract[] _RestoreItemsToRecoveryItemContractArray(RestoreItem[] restoreItemArray)
        {
            var recoveryItemsContract = new List<RecoveryItemContract>();
            foreach (var item in restoreItemArray)
            {
                if (item.IsFolder.Equals(false))
                {
                    if (item.FileVersion != null)
                        recoveryItemsContract.Add(new RecoveryFileContract
                        {
                            Path = item.Path
                            ,
                            FileVersion = new SOS.SDK.Contracts.DataContracts.Jobs.Recovery.FileVersionContract {CreatedAt = item.FileVersion.CreatedAt,DeltaId = item.FileVersion.DeltaId,FileId = item.FileVersion.FileId,SizeBytes = item.FileVersion.SizeBytes}
                        });
                }
                else
                {
                    recoveryItemsContract.Add(new RecoveryItemContract
                    {
                        Path = item.Path
                    });
                }
            }
            return recoveryItemsContract.ToArray();
        }

        /// <summary>
        /// Signs in to the SDK service and runs a job that refreshes recovery info there, waiting
        /// up to ten minutes. It is called in the background from OnStart and synchronously from
        /// _getRecoveryItems when the root is requested; every error is caught and logged.
        /// </summary>
        public void _refreshRecoveryItems()
        {
            try
            {
                // The account status is fetched once and cached in the field; if it is still null,
                // the method returns quietly without refreshing.
                if (_accountStatus == null)
                {
                    _accountStatus = BackupRestoreMgr.GetAccountStatus();
                }

                if (_accountStatus == null)
                {
                    return;
                }
                // A new SDK client is created on each call.
                IInfrascaleClient client = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);

                // The cached token is tried first. If it yields no identity, one new token from
                // Login is stored in the field and sign-in is retried once, so _getRecoveryItems
                // can reuse the new token.
                var identity = BackupServer.Instance.SignInWithServerAuthToken(client, _accountStatus.Result.Username,_authtoken);
                if (identity == null)
                {
                    _authtoken = BackupRestoreMgr.Login();
                    Logger.Instance.Trace("_refreshRecoveryItems - got new authtoken");
                    identity = BackupServer.Instance.SignInWithServerAuthToken(client, _accountStatus.Result.Username, _authtoken);
                }

                if (identity == null)
                {
                    // This exception is caught just below and only logged.
                    throw new Exception("identity is null, Failed to SignInWithServerAuthToken.");
                }
                var runner = new RefreshRecoveryInfoJobRunner(client);
                // A new default CancellationToken can never be cancelled, so the caller blocks
                // until the job ends or the ten-minute limit passes.
                runner.Run(identity, TimeSpan.FromMinutes(10), new CancellationToken());
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"_refreshRecoveryItems Error - {ex.Message}", false);
            }
        }

        /// <summary>
        /// Returns a JSON list of RestoreItem trees for a path. "*" refreshes and then lists path
        /// "" (checked before the empty test). Null or empty refreshes and then lists the machine
        /// name. Any other value is listed as given, with no refresh. Items are assigned only after
        /// a successful response, so on any exception an empty list is serialized.
        /// </summary>
        public string _getRecoveryItems(string requestedPath)
        {
            var path = string.Empty;
            var items = new List<RestoreItem>();
            try
            {
                if (_accountStatus == null)
                {
                    _accountStatus = BackupRestoreMgr.GetAccountStatus();
                }

                IInfrascaleClient isdk = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);
                // Uses the same retry-once token scheme as _refreshRecoveryItems; if the second
                // sign-in also fails, no exception is thrown here and the request is sent with
                // whatever identity resulted.
                var identity = BackupServer.Instance.SignInWithServerAuthToken(isdk, _accountStatus.Result.Username, _authtoken);
                GetRecoveryItemsResponse response = new GetRecoveryItemsResponse();
               
                //resolving authtoken problem. On the first time responsible for saving the authtoken.
                if (identity == null)
                {
                    _authtoken = BackupRestoreMgr.Login();
                    Logger.Instance.Trace("_getRecoveryItems - got new authtoken");
                    identity = BackupServer.Instance.SignInWithServerAuthToken(isdk, _accountStatus.Result.Username, _authtoken);
                }

                if (requestedPath != null && requestedPath.Equals("*"))
                {
                    // The refresh runs synchronously, so a root listing can wait up to the refresh
                    // job's ten-minute limit before the items are fetched.
                    _refreshRecoveryItems();
                    path = "";
                }


                else if (string.IsNullOrEmpty(requestedPath))
                {
                    _refreshRecoveryItems();
                    // The machine name is used as the top-level path, which matches the prefix
                    // that TraverseRestorItems strips from display names.
                    path = Environment.MachineName;
                }

            
                else
                {
                    path = requestedPath;

                }  


                // LoadVersions is set so that file entries carry the FileVersion data that
                // TraverseRestorItems copies.
                response = isdk.GetRecoveryItems(new GetRecoveryItemsRequest
                {
                    Identity = identity,
                    Path = path, 
                    LoadVersions = true 
                });

                // An empty Items array leaves the list empty; an exception from a null Items is
                // caught below and also gives an empty list.
                if (response != null && response.Items.Length != 0)
                {
                    items = TraverseRestorItems(response.Items);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"_getRecoveryItems Error - {ex.Message}", false);
            }
            // Serialization is outside the try, so it runs on success and on failure.
            return NewtonsoftHelper.SerializesObject(items);
        }

        /// <summary>
        /// Recursively converts SDK contracts to RestoreItem. Directories recurse into their
        /// Children, keeping null as null, and take size and count from FilesInfo. Files copy their
        /// version and report a count of 0. Contracts of any other type are skipped. DisplayName
        /// removes every occurrence of the machine name followed by a backslash, e.g. "HOST\C\Docs"
        /// on machine HOST becomes "C\Docs".
        /// </summary>
        public List<RestoreItem> TraverseRestorItems(RecoveryItemContract[] recoveryDirectoryContractItems)
        {
            var list = new List<RestoreItem>();
            foreach (var item in recoveryDirectoryContractItems)
            {
                if (item is RecoveryDirectoryContract)
                {


                    // A folder's FilesSize and FilesCount are the totals reported in the
                    // directory's FilesInfo, not sums computed here.
                    list.Add(new RestoreItem
                    {
                        Children = ((RecoveryDirectoryContract) item).Children != null ? TraverseRestorItems(((RecoveryDirectoryContract) item).Children) : null,
                        Path = item.Path,
                        IsFolder = true,
                        DisplayName = item.Path.Replace(Environment.MachineName + "\\",""),
                        FilesSize = ((RecoveryDirectoryContract) item).FilesInfo.SizeBytes,
                        FilesCount = ((RecoveryDirectoryContract) item).FilesInfo.Count
                    });

                }

                if (item is RecoveryFileContract)
                {
                    // A file's FilesSize is the size of its listed version, and FileVersion is
                    // copied field by field into the object-module type.
                    list.Add(new RestoreItem
                    {

                        Children = null,
                        Path = item.Path,
                        IsFolder = false,
                        DisplayName = item.Path.Replace(Environment.MachineName + "\\", ""),
                        FilesSize = ((RecoveryFileContract)item).FileVersion.SizeBytes,
                        FilesCount = 0,
                        FileVersion = new Jalvivik.ObjectModule.Restore.FileVersionContract()
                        {
                            CreatedAt = ((RecoveryFileContract) item).FileVersion.CreatedAt,
                            SizeBytes = ((RecoveryFileContract)item).FileVersion.SizeBytes,
                            FileId = ((RecoveryFileContract) item).FileVersion.FileId,
                            DeltaId = ((RecoveryFileContract)item).FileVersion.DeltaId
                        }
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Cancels the job whose id the started callback in RunRestore stored in _JobId. A fresh
        /// token is obtained by Login on every call; the cached _authtoken is not used. Errors are
        /// logged and not rethrown.
        /// </summary>
        public void CancelRestore(string channelID)
        {
            try
            {
                IInfrascaleClient client = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);
                IdentityContract identity;
                var authtoken = BackupRestoreMgr.Login();
                if (_accountStatus == null)
                {
                    _accountStatus = BackupRestoreMgr.GetAccountStatus();
                }
                // SignIn returns its own client, which replaces the one created above.
                client = BackupRestoreCommon.SignIn(_accountStatus.Result.Username, authtoken, out identity);

                // Returns early only when the client is not connected and no identity was
                // obtained.
                if (!client.IsConnected && identity == null)
                {
                    Logger.Instance.Error("Restore CancelRestore: Failed to get client");
                    return;
                }

                CancelJobRequest request = new CancelJobRequest
                {
                    Identity = identity,
                    JobId = _JobId
                    
                };

                
                // After a successful cancel, the running job reports the Cancelled state through
                // RunRestore's callbacks, which send the cancel packets.
                client.CancelJob(request);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Restore CancelRestore Error - {ex.Message}", false);
            }
        }

        /// <summary>
        /// Runs one restore synchronously and returns success, with a resource key in jidErr when
        /// it fails. It logs in, signs in, builds the job request and lets _onBeforeRestore veto
        /// it. It then runs the job with no timeout while four callbacks stream packets to
        /// channelID. All the callbacks share the locals response, bRes and lastRestorePacket, and
        /// reuse one packet object.
        /// </summary>
        public bool RunRestore(RestorePolicy policy, string channelID, out string jidErr, SecureNowProperties secureNowProperties = null)
        {
            IInfrascaleClient client = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);
            IdentityContract identity = null;
            RestoreResponsePacket response = null;
            // Each packet carries the elapsed whole seconds; terminal states stop the watch.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            var bRes=false;
            // Holds the JSON of the newest progress or completion packet; it is attached to the
            // final SetCompleted packet.
            var lastRestorePacket = string.Empty;
            var cancel = false;
            jidErr=string.Empty;
            try
            {
                //Check here if backup policy is null 
                if (policy == null)
                {
                    Logger.Instance.Error("Restore ScanNow: Failed to GetBackupPolicies");
                    jidErr = "JID_InternalError";
                    goto CleanUp;
                }

                // Each restore gets a fresh token; the shared _authtoken field is not changed.
                var authtoken = BackupRestoreMgr.Login();
                if (string.IsNullOrEmpty(authtoken))
                {
                    Logger.Instance.Error("Restore ScanNow: Failed to get authtoken from server");
                    jidErr = "JID_AuthenticationFailed";
                    goto CleanUp;
                }
                if (_accountStatus == null)
                {
                    _accountStatus = BackupRestoreMgr.GetAccountStatus();
                }

                identity = BackupServer.Instance.SignInWithServerAuthToken(client, _accountStatus.Result.Username, authtoken);
                if (!client.IsConnected && identity == null)
                {
                    Logger.Instance.Error("Restore ScanNow: Failed to get client");
                    jidErr = "JID_SDKConnectionError";
                    goto CleanUp;
                }

                RunRecoveryJobRequest request = new RunRecoveryJobRequest
                {
                    Identity = identity,
                    IncludePath = policy.IncludePath,
                    RestoreDestination = policy.RestoreDestination,
                    ConflictResolution = (ConflictResolutionContract)(byte)policy.ConflictResolution,
                    Items = _RestoreItemsToRecoveryItemContractArray(policy.Items)
                };

                // For a multicast event, each handler's out value overwrites the previous one, so
                // only the last handler's cancel decides.
                if (_onBeforeRestore != null) 
                {
                    _onBeforeRestore("RestoreClient.RunRestore", out cancel);
                    if (cancel)
                    {
                        jidErr = "JID_RestoreAborted";
                        goto CleanUp;
                    }


                }
                // Callbacks in order: job started, progress update, event batch, completed. The
                // last argument is passed as null.
                var runner = new RecoveryJobRunner(client,
                    started =>
                    {
                        Console.WriteLine("Recovery Job {0} is Started", started.JobId);
                        // Stored in the field so CancelRestore can target this job.
                        _JobId = started.JobId;
                    },
                    progress =>
                    {
                        switch (progress.State)
                        {
                            // Faulted or Cancelled progress sends a completion packet on the high
                            // queue and sets bRes to true; the completed callback, if it follows,
                            // sets bRes again.
                            case SessionStateContract.Faulted:
                                if (response == null)
                                    response = new RestoreResponsePacket();
                                response.SetCompleted(Jalvivik.ObjectModule.Protocol.Restore.SubTypeRestoreResponse, channelID, false,
                                    $"Restore Failed.", string.Empty);
                                _ipcHighClient.WriteW(channelID, response.ToJson());
                                bRes = true;
                                stopwatch.Stop();
                                break;

                            case SessionStateContract.Cancelled:
                                if (response == null)
                                    response = new RestoreResponsePacket();
                                response.SetCompleted(Jalvivik.ObjectModule.Protocol.Restore.SubTypeRestoreResponse, channelID, false,
                                    $"Restore Cancelled.", string.Empty);
                                _ipcHighClient.WriteW(channelID, response.ToJson());
                                if (secureNowProperties != null)
                                    secureNowProperties.Cancled = true;
                                bRes = true;
                                stopwatch.Stop();
                                break;
                            // Running and Pausing are handled alike: console output first, then
                            // per-file packets unless suspended.
                            case SessionStateContract.Running:
                            case SessionStateContract.Pausing:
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
                                if (response == null)
                                    response = new RestoreResponsePacket();
                                // While suspended, the console output still happens but no packet
                                // is sent.
                                if (!_suspend)
                                {
                                    long completedFiles = 0;
                                    long remainingFiles = 0;
                                    long totalSize = 0;
                                    long completedSize = 0;
                                    long totalFailed = 0;
                                    // Each counter is read in its own try, so a missing sub-object
                                    // zeroes only that value. remainingFiles receives the total
                                    // count.
                                    try
                                    {
                                        completedFiles = progress.Progress.Completed.Count;
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    try
                                    {
                                     
                                        remainingFiles= progress.Progress.Total.Count;
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    try
                                    {

                                    
                                    totalSize = progress.Progress.Total.SizeBytes;
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    try
                                    {
                                    
                                    completedSize = progress.Progress.Completed.SizeBytes;
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    try
                                    {
                                    
                                    totalFailed = progress.Progress.Failed.Count;
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    // One packet is sent per file state, identical except for the
                                    // file name; e.g. three states give three low-queue packets,
                                    // and the last is kept in lastRestorePacket. No file states
                                    // means no packet for this update.
                                    if (progress?.Progress?.FileStates != null)
                                    {
                                        foreach (var fileState in progress?.Progress?.FileStates)
                                        {
                                            response.SetRunning(Jalvivik.ObjectModule.Protocol.Restore.SubTypeRestoreResponse, completedFiles,
                                                remainingFiles, 
                                                totalSize,
                                                completedSize,
                                                progress.State.ToString(),
                                                (int) progress.ProgressPercentage,
                                                fileState.Name ?? "",
                                                totalFailed,
                                                channelID, (int) stopwatch.Elapsed.TotalSeconds);
                                            lastRestorePacket = response.ToJson();

                                            _ipcLowClient.WriteW(channelID, lastRestorePacket);
                                        }
                                    }
                                }
                                break;
                            }

                            default:
                                // A state other than the four handled ones throws
                                // ArgumentOutOfRangeException inside the callback.
                                throw new ArgumentOutOfRangeException();
                        }
                    },
                    events =>
                    {
                        Console.WriteLine("JobID: {0}", events.JobId);
                        Console.WriteLine("\tEvents:");
                        // Events whose message contains "@" or "ost" are skipped; each remaining
                        // event is sent as its own low-queue packet with zeroed counts and the
                        // trailing flag set to true.
                        foreach (var ev in events.Events
                            .Where(e => !e.Message.Contains("@"))
                            .Where(e => !e.Message.Contains("ost")))
                        {
                            Console.WriteLine("\t{0}: [{1}] {2}", ev.EventTime, ev.MessageType, ev.Message);
                            if (response == null)
                                response = new RestoreResponsePacket();
                            response.SetRunning(Jalvivik.ObjectModule.Protocol.Restore.SubTypeRestoreResponse,
                                0, 0,
                                0,
                                0,
                                events.State.ToString(),
                                (int) events.ProgressPercentage, ev.Message, 0,
                                channelID, (int) stopwatch.Elapsed.TotalSeconds, true);

                            _ipcLowClient.WriteW(channelID, response.ToJson());
                        }
                    },
                    completed =>
                    {
                        // Runs when the job reaches a terminal state. Faulted and Cancelled set
                        // bRes to false and send a completion packet with the reason. Any other
                        // state sends the final counters on the high queue.
                        if (response == null)
                            response = new RestoreResponsePacket();

                        if (completed.State == SessionStateContract.Faulted)
                        {
                            response.SetCompleted(Jalvivik.ObjectModule.Protocol.Restore.SubTypeRestoreResponse, channelID, false,
                                $"Restore Completed with error: {completed.ErrorMessage}.", string.Empty);
                            _ipcHighClient.WriteW(channelID, response.ToJson());
                            bRes = false;
                            stopwatch.Stop();
                        }
                        else if (completed.State == SessionStateContract.Cancelled)
                        {
                            response.SetCompleted(Jalvivik.ObjectModule.Protocol.Restore.SubTypeRestoreResponse, channelID, false,
                                $"Restore Cancelled.", string.Empty);
                            _ipcHighClient.WriteW(channelID, response.ToJson());
                            if (secureNowProperties != null)
                                secureNowProperties.Cancled = true;
                            bRes = false;
                            stopwatch.Stop();
                        }
                        else
                        {
                            if (response == null)
                                response = new RestoreResponsePacket();

                            long completedFiles = 0;
                            long remainingFiles = 0;
                            long totalSize = 0;
                            long completedSize = 0;
                            long totalFailed = 0;

                            // As in the progress callback, each counter is read separately and
                            // defaults to 0 when its sub-object is missing.
                            try
                            {
                                completedFiles = completed.Progress.Completed.Count;
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                remainingFiles = completed.Progress.Total.Count;
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                totalSize = completed.Progress.Total.SizeBytes;
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                completedSize = completed.Progress.Completed.SizeBytes;
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                totalFailed = completed.Progress.Failed.Count;
                            }
                            catch (Exception)
                            {
                            }

                            // The resource string is formatted with the completed file count as
                            // its first argument.
                            var ms = string.Format(ResourceMgr.Instance.GetStringValue("JID_RestoreFileCountCompleted", ""), completedFiles.ToString());

                            response.SetRunning(Jalvivik.ObjectModule.Protocol.Restore.SubTypeRestoreResponse,
                                completedFiles, remainingFiles,
                                totalSize,
                                completedSize,
                                completed.State.ToString(),
                                (int) completed.ProgressPercentage, ms,
                                totalFailed,
                                channelID, (int) stopwatch.Elapsed.TotalSeconds);

                            lastRestorePacket = response.ToJson();

                            // Unlike progress packets, this summary goes on the high queue. _JobId
                            // is cleared only on this path, so a later CancelRestore has no job to
                            // target.
                            _ipcHighClient.WriteW(channelID, lastRestorePacket);
                            bRes = true;
                            _JobId=string.Empty;
                                stopwatch.Stop();
                            
                        }
                    }, null);

                // An infinite timeout with an uncancellable token means this call returns only
                // when the runner finishes.
                runner.Run(request, Timeout.InfiniteTimeSpan, new CancellationToken());

                // After Run returns, one more completion packet is always sent with bRes and the
                // last packet attached. After a Faulted or Cancelled callback, the channel
                // therefore receives two completion packets.
                if (response == null)
                    response = new RestoreResponsePacket();
                response.SetCompleted(Jalvivik.ObjectModule.Protocol.Restore.SubTypeRestoreResponse, channelID, bRes,
                    ResourceMgr.Instance.GetStringValue("JID_RestoreSessionCompleted", ""), lastRestorePacket);
                _ipcHighClient.WriteW(channelID, response.ToJson());

                // Target of the early-exit jumps; it sits inside the try, so those exits still
                // pass through finally.
                CleanUp:;
            }
            catch (Exception ex)
            {
                // A key set before the exception is kept; otherwise the generic internal-error key
                // is reported.
                if (string.IsNullOrEmpty(jidErr))
                    jidErr = "JID_InternalError";
                Logger.Instance.Error($"RunRestore Error - {ex.Message}", false);
            }
            finally
            {
                // Clears only the local variable; it has no effect on the result.
                lastRestorePacket = string.Empty;
                
                
            }

            // Returns true only when no JID error was set and bRes is true, which is the state the
            // callbacks reported: false after a Faulted or Cancelled completion.
            return bRes && string.IsNullOrEmpty(jidErr);
        }
        

        #region memebers

        /// <summary>
        /// Written by OnSuspend and OnResume and read inside the progress callback, which runs on
        /// whatever thread the runner uses.
        /// </summary>
        private bool _suspend = false;
        private SMIPC _ipcLowClient = null;
        private SMIPC _ipcHighClient = null;
        /// <summary>
        /// Starts empty. When sign-in with it yields no identity, a token from Login replaces it;
        /// _refreshRecoveryItems and _getRecoveryItems share it.
        /// </summary>
        private string _authtoken = string.Empty;
        

        #endregion
        #region Event
        /// <summary>
        /// Raised only in RunRestore before the job starts; a handler that sets cancel makes the
        /// restore fail with the aborted key.
        /// </summary>
        public delegate void onBeforeRestore(object sender, out bool cancel);
        public event onBeforeRestore _onBeforeRestore;
        #endregion

        /// <summary>
        /// Filled from GetAccountStatus the first time a method finds it null and reused
        /// afterwards; nothing here clears it.
        /// </summary>
        private BackupRestoreMgr.AccountStatus _accountStatus;

        /// <summary>
        /// Set by the started callback, cleared after a successful completion and read by
        /// CancelRestore; one field holds only the most recent job's id.
        /// </summary>
        private string _JobId;
    }
}
