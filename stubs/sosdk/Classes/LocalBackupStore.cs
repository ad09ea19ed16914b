// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): the agent's side.
// The real SDK talks over a named pipe to the local backup agent, which uploads to the vendor's servers.
// This stand-in does the agent's work in the calling process (which, once it connects, plays the agent's
// Windows service SOSOfflineBackupSrv, see Open) and keeps every account's files in a local
// folder, the store, named by the environment variable SOSSDK_STORE_FOLDER (default: <temp>/SosSdkStore).
// Layout: <store>/<login>/index.txt holds one line per stored version (FileId, DeltaId, stored-at ticks,
// size, source last-write ticks, original path, tab separated); <store>/<login>/data/<FileId>/<DeltaId>
// holds the bytes of that version. A file's recovery path is the machine name, then its original path
// without the drive colon, parts joined by '\' (C:\Docs\a.txt on PC1 -> PC1\C\Docs\a.txt).
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;
using SOS.SDK.Contracts.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace SOS.SDK.Classes
{
    internal static class LocalBackupStore
    {
        public const string StoreFolderVariable = "SOSSDK_STORE_FOLDER";

        /// <summary>
        /// The Windows service of the agent this library reaches.
        /// </summary>
        public const string AgentServiceName = "SOSOfflineBackupSrv";

        private const int DiskFullHResult = unchecked((int)0x80070070);

        private static readonly object _indexLock = new object();

        private static readonly ConcurrentDictionary<string, CredentialsContract> _sessions = new ConcurrentDictionary<string, CredentialsContract>();

        private static readonly ConcurrentDictionary<string, Job> _jobs = new ConcurrentDictionary<string, Job>();

        private static readonly ConcurrentDictionary<string, InternetSettingsContract> _internetSettings = new ConcurrentDictionary<string, InternetSettingsContract>();

        /// <summary>
        /// One stored version of a file.
        /// </summary>
        internal class StoredVersion
        {
            public long FileId;
            public long DeltaId;
            public DateTime CreatedAt;
            public long SizeBytes;
            public long SourceWriteTicks;
            public string OriginalPath;

            public string RecoveryPath
            {
                get { return ToRecoveryPath(OriginalPath); }
            }
        }

        /// <summary>
        /// A running job, so that it can be cancelled from another client instance.
        /// </summary>
        internal class Job
        {
            public string Login;
            public bool IsBackup;
            public CancellationTokenSource Cancel;
        }

        public static string StoreFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable(StoreFolderVariable);
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "SosSdkStore") : folder;
            }
        }

        /// <summary>
        /// The agent is reachable when its store folder exists or can be made. The process that opens it does the
        /// agent's work, so it plays the agent's Windows service from then on (its id in the service's file in
        /// Jalvivik.Common.ServiceHelper.GetPlayedServicesFolder(), which counts while the process lives).
        /// </summary>
        public static void Open()
        {
            try
            {
                Directory.CreateDirectory(StoreFolder);
            }
            catch (Exception ex)
            {
                throw new EndpointNotFoundException("The backup store " + StoreFolder + " cannot be opened: " + ex.Message, ex);
            }
            try
            {
                var played = Path.Combine(Jalvivik.Common.ServiceHelper.GetPlayedServicesFolder(), AgentServiceName);
                Directory.CreateDirectory(Path.GetDirectoryName(played));
                File.WriteAllText(played, Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Warn("SOS.SDK - cannot announce the agent's service: " + ex.Message);
            }
        }

        #region Sessions

        public static IdentityContract SignIn(CredentialsContract credentials)
        {
            if (credentials == null || string.IsNullOrEmpty(credentials.Login))
            {
                throw new NotSignedInException("No account login was given.");
            }
            if (string.IsNullOrEmpty(credentials.ServerAuthToken))
            {
                throw new NotSignedInException("No server authentication token was given for " + credentials.Login + ".");
            }
            var identity = new IdentityContract { Login = credentials.Login, SessionToken = Guid.NewGuid().ToString("N") };
            _sessions[identity.SessionToken] = new CredentialsContract { Login = credentials.Login, ServerAuthToken = credentials.ServerAuthToken };
            Directory.CreateDirectory(AccountFolder(credentials.Login));
            return identity;
        }

        public static void SignOut(IdentityContract identity)
        {
            LoginOf(identity);
            CredentialsContract removed;
            _sessions.TryRemove(identity.SessionToken, out removed);
        }

        public static void UpdateServerAuthToken(string login, string token)
        {
            foreach (var session in _sessions.Values.Where(x => x.Login == login))
            {
                session.ServerAuthToken = token;
            }
        }

        /// <summary>
        /// The login of a signed-in identity; throws when the identity is not signed in.
        /// </summary>
        public static string LoginOf(IdentityContract identity)
        {
            CredentialsContract session;
            if (identity == null || string.IsNullOrEmpty(identity.SessionToken) || !_sessions.TryGetValue(identity.SessionToken, out session))
            {
                throw new NotSignedInException("The identity is not signed in.");
            }
            return session.Login;
        }

        #endregion Sessions

        #region Settings

        public static InternetSettingsContract GetInternetSettings(string login)
        {
            InternetSettingsContract settings;
            return _internetSettings.TryGetValue(login, out settings) ? settings : new InternetSettingsContract();
        }

        public static void SetInternetSettings(string login, InternetSettingsContract settings)
        {
            if (_jobs.Values.Any(x => x.Login == login))
            {
                throw new FaultException<SOS.SDK.Contracts.Faults.ServiceIsBusy>(new SOS.SDK.Contracts.Faults.ServiceIsBusy(), "A backup or restore job is running.");
            }
            _internetSettings[login] = settings ?? new InternetSettingsContract();
        }

        #endregion Settings

        #region Jobs

        public static CancellationTokenSource StartJob(string jobId, string login, bool isBackup, CancellationToken outer)
        {
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(outer);
            _jobs[jobId] = new Job { Login = login, IsBackup = isBackup, Cancel = cancel };
            return cancel;
        }

        public static void EndJob(string jobId)
        {
            Job job;
            if (_jobs.TryRemove(jobId, out job))
            {
                job.Cancel.Dispose();
            }
        }

        /// <summary>
        /// Cancels the running jobs that match; returns how many were asked to stop.
        /// </summary>
        public static int CancelJobs(Func<string, Job, bool> match)
        {
            var count = 0;
            foreach (var pair in _jobs.ToArray())
            {
                if (match(pair.Key, pair.Value))
                {
                    try
                    {
                        pair.Value.Cancel.Cancel();
                        count++;
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
            return count;
        }

        #endregion Jobs

        #region Store

        public static string AccountFolder(string login)
        {
            var name = new string(login.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(StoreFolder, name);
        }

        public static string BlobPath(string login, StoredVersion version)
        {
            return Path.Combine(AccountFolder(login), "data", version.FileId.ToString(CultureInfo.InvariantCulture), version.DeltaId.ToString(CultureInfo.InvariantCulture));
        }

        public static string ToRecoveryPath(string originalPath)
        {
            var parts = originalPath.Replace(":", string.Empty).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return Environment.MachineName + "\\" + string.Join("\\", parts);
        }

        public static bool IsDiskFull(IOException ex)
        {
            return ex.HResult == DiskFullHResult;
        }

        /// <summary>
        /// Every stored version of the account, oldest first.
        /// </summary>
        public static List<StoredVersion> ReadIndex(string login)
        {
            var result = new List<StoredVersion>();
            var index = Path.Combine(AccountFolder(login), "index.txt");
            lock (_indexLock)
            {
                if (!File.Exists(index))
                {
                    return result;
                }
                foreach (var line in File.ReadAllLines(index))
                {
                    var parts = line.Split(new[] { '\t' }, 6);
                    if (parts.Length != 6)
                    {
                        continue;
                    }
                    result.Add(new StoredVersion
                    {
                        FileId = long.Parse(parts[0], CultureInfo.InvariantCulture),
                        DeltaId = long.Parse(parts[1], CultureInfo.InvariantCulture),
                        CreatedAt = new DateTime(long.Parse(parts[2], CultureInfo.InvariantCulture), DateTimeKind.Utc),
                        SizeBytes = long.Parse(parts[3], CultureInfo.InvariantCulture),
                        SourceWriteTicks = long.Parse(parts[4], CultureInfo.InvariantCulture),
                        OriginalPath = parts[5]
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// The newest version of every stored file.
        /// </summary>
        public static List<StoredVersion> Latest(string login)
        {
            return ReadIndex(login).GroupBy(x => x.FileId).Select(g => g.OrderBy(x => x.DeltaId).Last()).ToList();
        }

        /// <summary>
        /// Copies the file into the store as a new version of it.
        /// </summary>
        public static StoredVersion Store(string login, FileInfo source, StoredVersion previous, long newFileId)
        {
            var version = new StoredVersion
            {
                FileId = previous != null ? previous.FileId : newFileId,
                DeltaId = previous != null ? previous.DeltaId + 1 : 1,
                CreatedAt = DateTime.UtcNow,
                SizeBytes = source.Length,
                SourceWriteTicks = source.LastWriteTimeUtc.Ticks,
                OriginalPath = source.FullName
            };
            var blob = BlobPath(login, version);
            Directory.CreateDirectory(Path.GetDirectoryName(blob));
            var partial = blob + ".part";
            File.Copy(source.FullName, partial, true);
            if (File.Exists(blob))
            {
                File.Delete(blob);
            }
            File.Move(partial, blob);
            var line = string.Join("\t", new[]
            {
                version.FileId.ToString(CultureInfo.InvariantCulture),
                version.DeltaId.ToString(CultureInfo.InvariantCulture),
                version.CreatedAt.Ticks.ToString(CultureInfo.InvariantCulture),
                version.SizeBytes.ToString(CultureInfo.InvariantCulture),
                version.SourceWriteTicks.ToString(CultureInfo.InvariantCulture),
                version.OriginalPath
            });
            lock (_indexLock)
            {
                File.AppendAllText(Path.Combine(AccountFolder(login), "index.txt"), line + Environment.NewLine);
            }
            return version;
        }

        public static long UsedSpace(string login)
        {
            return ReadIndex(login).Sum(x => x.SizeBytes);
        }

        /// <summary>
        /// The items under a recovery path ("" for the top), folders with their whole content.
        /// </summary>
        public static RecoveryItemContract[] List(string login, string path, bool loadVersions)
        {
            var root = new Node { Path = string.Empty };
            foreach (var version in Latest(login))
            {
                var node = root;
                foreach (var part in version.RecoveryPath.Split('\\'))
                {
                    Node child;
                    if (!node.Children.TryGetValue(part, out child))
                    {
                        child = new Node { Path = node.Path.Length == 0 ? part : node.Path + "\\" + part };
                        node.Children.Add(part, child);
                    }
                    node = child;
                }
                node.Version = version;
            }

            var start = root;
            foreach (var part in (path ?? string.Empty).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!start.Children.TryGetValue(part, out start))
                {
                    return new RecoveryItemContract[0];
                }
            }
            if (start.Version != null)
            {
                return new[] { start.ToContract(loadVersions) };
            }
            return start.Children.Values.Select(x => x.ToContract(loadVersions)).ToArray();
        }

        private class Node
        {
            public string Path;
            public StoredVersion Version;
            public SortedDictionary<string, Node> Children = new SortedDictionary<string, Node>(StringComparer.Ordinal);

            public RecoveryItemContract ToContract(bool loadVersions)
            {
                if (Version != null)
                {
                    return new RecoveryFileContract
                    {
                        Path = Path,
                        FileVersion = loadVersions ? new FileVersionContract { CreatedAt = Version.CreatedAt, SizeBytes = Version.SizeBytes, FileId = Version.FileId, DeltaId = Version.DeltaId } : null
                    };
                }
                var files = Files().ToList();
                return new RecoveryDirectoryContract
                {
                    Path = Path,
                    Children = Children.Values.Select(x => x.ToContract(loadVersions)).ToArray(),
                    FilesInfo = new CountAndSizeContract { Count = files.Count, SizeBytes = files.Sum(x => x.SizeBytes) }
                };
            }

            private IEnumerable<StoredVersion> Files()
            {
                return Version != null ? new[] { Version } : Children.Values.SelectMany(x => x.Files());
            }
        }

        #endregion Store
    }
}
