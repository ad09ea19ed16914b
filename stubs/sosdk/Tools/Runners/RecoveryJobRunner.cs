// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry):
// SOS.SDK.Tools.Runners.RecoveryJobRunner. Restores items from the local store (see
// SOS.SDK.Classes.LocalBackupStore). A folder item restores the newest version of every file under it; a file
// item restores the version it names. With no destination a file goes back to its original path; with one,
// IncludePath keeps the original path under it (<dest>/C/Docs/a.txt), otherwise the item keeps only its own
// name and what is under it (<dest>/Docs/a.txt). Run blocks until the job ends.
using SOS.SDK.Classes;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;
using SOS.SDK.Contracts.DataContracts.Requests;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SOS.SDK.Tools.Runners
{
    public class RecoveryJobRunner
    {
        private readonly IInfrascaleClient _client;
        private readonly Action<RecoveryJobSessionContract> _started;
        private readonly Action<RecoveryJobSessionContract> _progress;
        private readonly Action<JobEventsContract> _events;
        private readonly Action<RecoveryJobSessionContract> _completed;

        public RecoveryJobRunner(IInfrascaleClient client, Action<RecoveryJobSessionContract> started, Action<RecoveryJobSessionContract> progress, Action<JobEventsContract> events, Action<RecoveryJobSessionContract> completed)
        {
            _client = client;
            _started = started;
            _progress = progress;
            _events = events;
            _completed = completed;
        }

        public void Run(RunRecoveryJobRequest request, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (!_client.IsConnected)
            {
                _client.Connect();
            }
            var login = LocalBackupStore.LoginOf(request.Identity);
            var jobId = Guid.NewGuid().ToString();
            var events = new List<JobEventContract>();
            var progress = new RecoveryJobProgressContract
            {
                Total = new CountAndSizeContract(),
                Completed = new CountAndSizeContract(),
                InProgress = new CountAndSizeContract(),
                Failed = new CountAndSizeContract(),
                FileStates = new FileStateContract[0]
            };
            var session = new RecoveryJobSessionContract { JobId = jobId, State = SessionStateContract.New, Progress = progress };
            var cancel = LocalBackupStore.StartJob(jobId, login, false, cancellationToken);
            try
            {
                if (timeout != Timeout.InfiniteTimeSpan)
                {
                    cancel.CancelAfter(timeout);
                }
                JobCallbacks.Raise(_started, session);

                var work = Plan(login, request, events);
                progress.Total.Count = work.Count;
                progress.Total.SizeBytes = work.Sum(x => x.Key.SizeBytes);
                session.State = SessionStateContract.InProgress;
                long done = 0, doneSize = 0;
                foreach (var pair in work)
                {
                    if (cancel.IsCancellationRequested)
                    {
                        break;
                    }
                    var version = pair.Key;
                    var state = new FileStateContract { Name = pair.Value, TotalSizeBytes = version.SizeBytes };
                    progress.InProgress.Count = 1;
                    progress.InProgress.SizeBytes = version.SizeBytes;
                    try
                    {
                        state.Status = Restore(login, version, pair.Value, request.ConflictResolution) ? "Restored" : "Skipped";
                        state.CompletedSizeBytes = version.SizeBytes;
                        progress.Completed.Count++;
                        progress.Completed.SizeBytes += version.SizeBytes;
                    }
                    catch (Exception ex)
                    {
                        state.Status = "Failed";
                        progress.Failed.Count++;
                        progress.Failed.SizeBytes += version.SizeBytes;
                        events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Error, "Cannot restore " + pair.Value + ": " + ex.Message));
                    }
                    done++;
                    doneSize += version.SizeBytes;
                    progress.InProgress.Count = 0;
                    progress.InProgress.SizeBytes = 0;
                    progress.FileStates = new[] { state };
                    session.ProgressPercentage = JobCallbacks.Percentage(doneSize, progress.Total.SizeBytes, done, progress.Total.Count);
                    JobCallbacks.Raise(_progress, session);
                    JobCallbacks.RaiseEvents(_events, jobId, session.State, session.ProgressPercentage, events);
                }

                if (cancel.IsCancellationRequested)
                {
                    session.State = SessionStateContract.Canceled;
                    events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Warning, "The restore was cancelled."));
                }
                else
                {
                    session.State = SessionStateContract.Completed;
                    session.ProgressPercentage = 100;
                    events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Information,
                        string.Format("Restore completed: {0} restored, {1} failed.", progress.Completed.Count, progress.Failed.Count)));
                }
            }
            catch (Exception ex)
            {
                session.State = SessionStateContract.Failure;
                session.ErrorMessage = ex.Message;
                events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Error, "The restore failed: " + ex.Message));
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
        /// Each stored version to restore, with the path it goes to.
        /// </summary>
        private static List<KeyValuePair<LocalBackupStore.StoredVersion, string>> Plan(string login, RunRecoveryJobRequest request, List<JobEventContract> events)
        {
            var all = LocalBackupStore.ReadIndex(login);
            var latest = LocalBackupStore.Latest(login);
            var result = new List<KeyValuePair<LocalBackupStore.StoredVersion, string>>();
            foreach (var item in request.Items ?? new RecoveryItemContract[0])
            {
                var itemPath = (item.Path ?? string.Empty).TrimEnd('\\');
                var file = item as RecoveryFileContract;
                var chosen = new List<LocalBackupStore.StoredVersion>();
                if (file != null && file.FileVersion != null)
                {
                    chosen.AddRange(all.Where(x => x.FileId == file.FileVersion.FileId && x.DeltaId == file.FileVersion.DeltaId));
                }
                else
                {
                    chosen.AddRange(latest.Where(x => itemPath.Length == 0
                        || x.RecoveryPath == itemPath
                        || x.RecoveryPath.StartsWith(itemPath + "\\", StringComparison.Ordinal)));
                }
                if (chosen.Count == 0)
                {
                    events.Add(JobCallbacks.Event(JobEventMessageTypeContract.Warning, "Nothing is stored under " + item.Path + "."));
                }
                var parentLength = itemPath.LastIndexOf('\\') + 1;
                foreach (var version in chosen)
                {
                    result.Add(new KeyValuePair<LocalBackupStore.StoredVersion, string>(version, Destination(version, request, parentLength)));
                }
            }
            return result;
        }

        private static string Destination(LocalBackupStore.StoredVersion version, RunRecoveryJobRequest request, int parentLength)
        {
            if (string.IsNullOrEmpty(request.RestoreDestination))
            {
                return version.OriginalPath;
            }
            var recoveryPath = version.RecoveryPath;
            var relative = request.IncludePath
                ? recoveryPath.Substring(recoveryPath.IndexOf('\\') + 1)
                : recoveryPath.Substring(Math.Min(parentLength, recoveryPath.Length));
            return Path.Combine(request.RestoreDestination, relative.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Writes one version to its path; false when an existing file was kept.
        /// </summary>
        private static bool Restore(string login, LocalBackupStore.StoredVersion version, string target, ConflictResolutionContract conflict)
        {
            if (File.Exists(target))
            {
                if (conflict == ConflictResolutionContract.Skip)
                {
                    return false;
                }
                if (conflict == ConflictResolutionContract.Rename)
                {
                    var folder = Path.GetDirectoryName(target);
                    var name = Path.GetFileNameWithoutExtension(target);
                    var extension = Path.GetExtension(target);
                    for (var i = 1; File.Exists(target); i++)
                    {
                        target = Path.Combine(folder, string.Format("{0} ({1}){2}", name, i, extension));
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(LocalBackupStore.BlobPath(login, version), target, true);
            File.SetLastWriteTimeUtc(target, new DateTime(version.SourceWriteTicks, DateTimeKind.Utc));
            return true;
        }
    }
}
