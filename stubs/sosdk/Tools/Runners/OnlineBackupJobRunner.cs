// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry):
// SOS.SDK.Tools.Runners.OnlineBackupJobRunner. Runs one online backup of the chosen folders and files into
// the local store (see SOS.SDK.Classes.LocalBackupStore): a file whose size and last-write time match its
// newest stored version is unchanged, any other is stored as a new version. Run blocks until the job ends.
using SOS.SDK.Classes;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup;
using SOS.SDK.Tools.Creators;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SOS.SDK.Tools.Runners
{
    public class OnlineBackupJobRunner
    {
        private readonly IInfrascaleClient _client;
        private readonly Action<OnlineBackupJobSessionContract> _started;
        private readonly Action<OnlineBackupJobSessionContract> _progress;
        private readonly Action<JobEventsContract> _events;
        private readonly Action<OnlineBackupJobSessionContract> _completed;

        public OnlineBackupJobRunner(IInfrascaleClient client, Action<OnlineBackupJobSessionContract> started, Action<OnlineBackupJobSessionContract> progress, Action<JobEventsContract> events, Action<OnlineBackupJobSessionContract> completed)
        {
            _client = client;
            _started = started;
            _progress = progress;
            _events = events;
            _completed = completed;
        }

        public void Run(IdentityContract identity, OnlineBackupSettingsContractCreator settings, TimeSpan timeout)
        {
            if (!_client.IsConnected)
            {
                _client.Connect();
            }
            var login = LocalBackupStore.LoginOf(identity);
            var jobId = Guid.NewGuid().ToString();
            var events = new List<JobEventContract>();
            var progress = new BackupJobProgressContract
            {
                BackupSet = new CountAndSizeContract(),
                Total = new CountAndSizeContract(),
                Uploaded = new CountAndSizeContract(),
                Modified = new CountAndSizeContract(),
                Unchanged = new CountAndSizeContract(),
                Failed = new CountAndSizeContract(),
                FileStates = new FileStateContract[0]
            };
            var session = new OnlineBackupJobSessionContract { JobId = jobId, State = SessionStateContract.New, BackupState = BackupStatesContract.Preparing, Progress = progress };
            var cancel = LocalBackupStore.StartJob(jobId, login, true, CancellationToken.None);
            try
            {
                if (timeout != Timeout.InfiniteTimeSpan)
                {
                    cancel.CancelAfter(timeout);
                }
                JobCallbacks.Raise(_started, session);

                var files = Collect(settings, events, progress.Failed);
                progress.BackupSet.Count = files.Count;
                progress.BackupSet.SizeBytes = files.Sum(x => x.Length);
                var latest = LocalBackupStore.Latest(login).ToDictionary(x => x.OriginalPath, StringComparer.Ordinal);
                var nextFileId = latest.Count == 0 ? 1 : LocalBackupStore.ReadIndex(login).Max(x => x.FileId) + 1;
                session.State = SessionStateContract.InProgress;
                session.BackupState = BackupStatesContract.InProgress;

                foreach (var file in files)
                {
                    if (cancel.IsCancellationRequested)
                    {
                        break;
                    }
                    var state = new FileStateContract { Name = file.FullName, TotalSizeBytes = file.Length };
                    LocalBackupStore.StoredVersion previous;
                    latest.TryGetValue(file.FullName, out previous);
                    try
                    {
                        if (previous != null && previous.SizeBytes == file.Length && previous.SourceWriteTicks == file.LastWriteTimeUtc.Ticks)
                        {
                            Add(progress.Unchanged, file.Length);
                            state.Status = "Unchanged";
                        }
                        else
                        {
                            var stored = LocalBackupStore.Store(login, file, previous, nextFileId);
                            if (previous == null)
                            {
                                nextFileId++;
                            }
                            latest[file.FullName] = stored;
                            Add(progress.Uploaded, file.Length);
                            if (previous != null)
                            {
                                Add(progress.Modified, file.Length);
                            }
                            state.Status = "Uploaded";
                        }
                        state.CompletedSizeBytes = file.Length;
                    }
                    catch (IOException ex) when (LocalBackupStore.IsDiskFull(ex))
                    {
                        session.FaultReason = BackupFaultReasonResultContract.OutOfQuota;
                        session.ErrorMessage = "The backup store is full: " + ex.Message;
                        events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Error, session.ErrorMessage));
                        break;
                    }
                    catch (Exception ex)
                    {
                        Add(progress.Failed, file.Length);
                        state.Status = "Failed";
                        events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Error, "Cannot back up " + file.FullName + ": " + ex.Message));
                    }
                    Add(progress.Total, file.Length);
                    progress.FileStates = new[] { state };
                    session.ProgressPercentage = JobCallbacks.Percentage(progress.Total.SizeBytes, progress.BackupSet.SizeBytes, progress.Total.Count, progress.BackupSet.Count);
                    JobCallbacks.Raise(_progress, session);
                    JobCallbacks.RaiseEvents(_events, jobId, session.State, session.ProgressPercentage, events);
                }

                if (session.FaultReason != BackupFaultReasonResultContract.None)
                {
                    session.State = SessionStateContract.Failure;
                }
                else if (cancel.IsCancellationRequested)
                {
                    session.State = SessionStateContract.Canceled;
                    session.BackupState = BackupStatesContract.Canceled;
                    events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Warning, "The backup was cancelled."));
                }
                else
                {
                    session.State = SessionStateContract.Completed;
                    session.BackupState = BackupStatesContract.Completed;
                    session.ProgressPercentage = 100;
                    events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Information,
                        string.Format("Backup completed: {0} stored, {1} unchanged, {2} failed.", progress.Uploaded.Count, progress.Unchanged.Count, progress.Failed.Count)));
                }
            }
            catch (Exception ex)
            {
                session.State = SessionStateContract.Failure;
                session.FaultReason = BackupFaultReasonResultContract.JobFailed;
                session.ErrorMessage = ex.Message;
                events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Error, "The backup failed: " + ex.Message));
            }
            finally
            {
                LocalBackupStore.EndJob(jobId);
            }
            progress.FileStates = new FileStateContract[0];
            JobCallbacks.RaiseEvents(_events, jobId, session.State, session.ProgressPercentage, events);
            JobCallbacks.Raise(_completed, session);
        }

        /// <summary>
        /// The files of the chosen folders (with subfolders) and the chosen files, each once; what cannot be
        /// read counts as failed.
        /// </summary>
        private static List<FileInfo> Collect(OnlineBackupSettingsContractCreator settings, List<JobEventContract> events, CountAndSizeContract failed)
        {
            var result = new Dictionary<string, FileInfo>(StringComparer.Ordinal);
            foreach (var dir in settings.Dirs)
            {
                try
                {
                    foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        var file = new FileInfo(path);
                        result[file.FullName] = file;
                    }
                }
                catch (Exception ex)
                {
                    failed.Count++;
                    events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Error, "Cannot read folder " + dir + ": " + ex.Message));
                }
            }
            foreach (var path in settings.Files)
            {
                var file = new FileInfo(path);
                if (file.Exists)
                {
                    result[file.FullName] = file;
                }
                else
                {
                    failed.Count++;
                    events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Error, "File not found: " + path));
                }
            }
            return result.Values.ToList();
        }

        private static void Add(CountAndSizeContract counter, long size)
        {
            counter.Count++;
            counter.SizeBytes += size;
        }
    }
}
