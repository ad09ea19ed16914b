/*
 * Gathers diagnostic data into a randomly named temporary folder under the configured target
 * folder, zips that folder into a timestamped LogPackage archive beside it, and then deletes the
 * temporary folder. Start runs the stages in a fixed order: configured files and binaries,
 * quarantine file count, system information, registry exports through reg.exe, running processes
 * with CPU sampling, service status, driver and file version details, and event logs. Between
 * stages it polls the BackgroundWorker's cancellation flag; on cancel it removes the temporary
 * folder and any archive and raises OnWorkCancelled. Several stages append rows to the same
 * Files.csv, whose path is held in a field set by Start. Most stages catch and log their own
 * errors so the run can go on, and each stage raises start and end progress events.
 */
using Microsoft.Win32;
using Jalvivik.Common;
using static Jalvivik.Common.Marshaling;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Jalvivik.LogCollection
{
    /// <summary>
    /// Start depends on an instance built with the settings constructor, because every collection
    /// stage reads _settings.
    /// </summary>
    public class Collector
    {
        /// <summary>
        /// Read by every stage. Its special folders are resolved once, in the constructor, before
        /// Start uses any path.
        /// </summary>
        readonly CollectorSettings _settings;

        /// <summary>
        /// Set at the beginning of each Start run from includeDbs. When true, CollectFilesFrom
        /// leaves out files whose extension is .db, compared case-insensitively.
        /// </summary>
        bool ignoreDatabases = false;

        /// <summary>
        /// Every event is raised with the null-conditional form, so having no subscribers is
        /// allowed. Handlers run synchronously on the thread that calls Start.
        /// </summary>
        public event OnWorkCompletedEventHandler OnWorkCompleted;
        public event OnWorkCancelledEventHandler OnWorkCancelled;
        public event OnStartCollectingFilesEventHandler OnStartCollectingFiles;
        public event OnEndCollectingFilesEventHandler OnEndCollectingFiles;
        public event OnStartExportingRegistryEntriesEventHandler OnStartExportingRegistryEntries;
        public event OnEndExportingRegistryEntriesEventHandler OnEndExportingRegistryEntries;
        public event OnStartCollectingRunningProcessesEventHandler OnStartCollectingRunningProcesses;
        public event OnEndCollectingRunningProcessesEventHandler OnEndCollectingRunningProcesses;
        public event OnStartCollectingServiceStatusEventHandler OnStartCollectingServiceStatus;
        public event OnEndCollectingServiceStatusEventHandler OnEndCollectingServiceStatus;
        public event OnStartCompressionEventHandler OnStartCompression;
        public event OnEndCompressionEventHandler OnEndCompression;
        public event OnDeletingTempFolderEventHandler OnDeletingTempFolder;
        /// <summary>
        /// Both delegate types used for these two events take only the sender, so handlers for
        /// either receive no path.
        /// </summary>
        public event OnEndCollectingWindowsLogsEventHandler OnStartCollectingWindowsLogs;
        public event OnStartCollectingWindowsLogsEventHandler OnEndCollectingWindowsLogs;

        /// <summary>
        /// Name of the archive for the current run. Start clears it at the beginning and sets it
        /// only just before compression. If cancellation comes earlier, HandleWorkerCancellation
        /// builds a path with an empty name, and File.Exists finds no archive to delete.
        /// </summary>
        string _filename;

        /// <summary>
        /// Full path of Files.csv in the current temporary folder. Start writes its header, then
        /// SaveExeFilesInformation appends rows from the folder scan, the driver list and the
        /// file-info list.
        /// </summary>
        string exeFilesInformationPath;

        /// <summary>
        /// ResolveSpecialFolders runs here, once per instance, so the folder paths are already
        /// resolved when Start reads them.
        /// </summary>
        public Collector(CollectorSettings settings)
        {
            _settings = settings;
            _settings.ResolveSpecialFolders();
            this.Worker = null;

        }


        /// <summary>
        /// Leaves _settings null. GetSystemInformation never reads settings and treats a null
        /// Worker as not cancelled, so it still works on such an instance; Start does not.
        /// </summary>
        public Collector()
        {
        }
        public string ZipFilePath
        {
            get;
            set;
        }


        public bool SilentMode
        {
            get;
            set;
        }

        /// <summary>
        /// Start replaces this with its worker argument. When it is null, cancellation can never be
        /// detected.
        /// </summary>
        public BackgroundWorker Worker { get; set; }

        public bool CollectPersonalInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Values follow the Windows event log export API: the path argument names either a channel
        /// or a log file, and the third flag lets the export tolerate query errors.
        /// </summary>
        [Flags]
        enum EventExportLogFlags : int
        {
            ChannelPath = 0x1,
            LogFilePath = 0x2,
            TolerateQueryErrors = 0x1000
        };

        /// <summary>
        /// Native export entry point of the Windows event log API. SetLastError lets a caller read
        /// the Win32 error code after the call returns false.
        /// </summary>
        [DllImport("wevtapi.dll", EntryPoint = "EvtExportLog", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool EvtExportLog(
            IntPtr sessionHandle,
            string path,
            string query,
            string targetPath,
            [MarshalAs(UnmanagedType.I4)] EventExportLogFlags flags);

        /// <summary>
        /// Runs the whole collection synchronously on the calling thread. All stages share one try
        /// block, so an exception escaping a stage skips every later stage but still leads on to
        /// compression of whatever was gathered. Compression sits outside that try, so an archive
        /// error propagates to the caller. In that case the temporary folder is left in place and
        /// OnWorkCompleted is not raised.
        /// </summary>
        public void Start(BackgroundWorker worker = null, bool includeDbs = false)
        {
            ignoreDatabases = !includeDbs;
            // Reset so that a cancellation before compression does not delete an archive left over
            // from an earlier run of this instance.
            _filename = null;

            // Returns a new random subfolder of the target folder, so each run collects into its
            // own folder.
            var destFolder = GetDestinationFolder();

            Logger.Instance.Trace(string.Format("destination folder is {0}", destFolder));
            this.Worker = worker;

            try
            {
                Directory.CreateDirectory(destFolder);
                // The header goes in before any stage appends rows. If writing it fails, the error
                // is only logged; a later AppendAllLines then creates the file without a header.
                exeFilesInformationPath = Path.Combine(destFolder, "Files.csv");

                try
                {
                    File.AppendAllLines(exeFilesInformationPath, new[]
                    {
                        "File Path,File Version,Issued To"
                    });
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.Message);
                }

                // Goes first and can take the longest. It polls for cancellation itself and
                // returns early, leaving partial copies that the check below discards.
                CollectFiles(destFolder);

                // Has no cancellation check before it, but it checks the flag on entry.
                WriteQuarantineFilesCount(destFolder);


                // Each check like this one deletes the temporary folder, raises OnWorkCancelled
                // and returns before compression, so a cancelled run leaves no output behind.
                if (WorkerCancelled())
                {
                    HandleWorkerCancellation(destFolder);
                    return;
                }

                SaveSystemInformation(destFolder);


                if (WorkerCancelled())
                {
                    HandleWorkerCancellation(destFolder);
                    return;
                }

                CollectRegistries(destFolder);


                if (WorkerCancelled())
                {
                    HandleWorkerCancellation(destFolder);
                    return;
                }

                CollectRunningProcesses(destFolder);


                if (WorkerCancelled())
                {
                    HandleWorkerCancellation(destFolder);
                    return;
                }

                CollectServiceStatus(destFolder);


                if (WorkerCancelled())
                {
                    HandleWorkerCancellation(destFolder);
                    return;
                }

                // Takes no folder argument because its rows go into the shared Files.csv.
                SaveDriverInformation();


                if (WorkerCancelled())
                {
                    HandleWorkerCancellation(destFolder);
                    return;
                }


                // Also appends to Files.csv, after the driver rows.
                SaveFileInformation();
                if (WorkerCancelled())
                {
                    HandleWorkerCancellation(destFolder);
                    return;
                }
                // The last stage. It has no cancellation check of its own, so a cancel during the
                // export is noticed only by the check after the try block.
                CollectWindowsLogs2(destFolder);
            }
            catch (Exception ex)
            {
                // Only exceptions that escape a stage reach here. The run then continues to
                // compression with the data already collected.
                Logger.Instance.Error(ex.Message);
            }

            if (WorkerCancelled())
            {
                HandleWorkerCancellation(destFolder);
                return;
            }
            // The timestamp has one-second resolution, so two runs in the same second produce the
            // same name; CompressFolder deletes the older archive first.
            var time = DateTime.Now.ToString("yyyy_MM_dd__HH_mm_ss");
            _filename = "LogPackage_" + time + ".zip";
            // The archive goes in the target folder, beside the temporary folder rather than
            // inside it, so CreateFromDirectory never packs its own output.
            var zipArchivePath = Path.Combine(_settings.CollectorTargetFolder, _filename);
            CompressFolder(destFolder, zipArchivePath);

            if (WorkerCancelled())
            {
                HandleWorkerCancellation(destFolder);
                return;
            }
            // The temporary folder is removed only after the archive has been written from it.
            DeleteTempFolder(destFolder);
        
            // Reports the folder and the file name separately; together they give the archive
            // path.
            OnWorkCompleted?.Invoke(this, _settings.CollectorTargetFolder, _filename);
        }

        /// <summary>
        /// Passes folder.Path both as the configuration and as the starting root. CollectFilesFrom
        /// compares the two to tell the configured top level apart from recursive levels. Each
        /// configured folder is mirrored into its own TargetFolderName subfolder.
        /// </summary>
        private void CollectFiles(string destFolder)
        {
            foreach (var folder in _settings.Folders)
            {

                if (WorkerCancelled())
                {
                    return;
                }
                var target = Path.Combine(destFolder, folder.TargetFolderName);
                
                CollectFilesFrom(folder, folder.Path, target);
            }
        }

        /// <summary>
        /// Each dictionary entry maps a registry path (Key) to an output file name (Value) inside
        /// the Registries folder. Both lists write into that one folder.
        /// </summary>
        private void CollectRegistries(string destFolder)
        {
            var regFolder = Path.Combine(destFolder, "Registries");
            Directory.CreateDirectory(regFolder);



            if (_settings.Registries != null)
            {
                foreach (var r in _settings.Registries)
                {
                    
                    if (WorkerCancelled())
                    {
                        return;
                    }

                    var destFile = Path.Combine(regFolder, r.Value);
                    ExportRegistryPath(r.Key, destFile);
                }
            }

            // The 64-bit list is used only on a 64-bit operating system. On 32-bit systems it is
            // ignored even when configured.
            if (Environment.Is64BitOperatingSystem && _settings.Registries64Bit != null)
            {
                foreach (var r in _settings.Registries64Bit)
                {
                    if (WorkerCancelled())
                    {
                        return;
                    }

                 
                    var destFile = Path.Combine(regFolder, r.Value);
                    ExportRegistryPath(r.Key, destFile);
                }
            }
        }

        /// <summary>
        /// Writes two CSV files with the same columns: processes.csv for every process, and
        /// tdprocesses.csv only for processes whose names appear in OwnedProcesses. Rows are
        /// collected in memory and appended after the loop. A cancel mid-loop therefore returns
        /// with only the headers written and without the end event.
        /// </summary>
        private void CollectRunningProcesses(string destFolder)
        {
            string tdpocesses = Path.Combine(destFolder, "tdprocesses.csv");
            string processesPath = Path.Combine(destFolder, "processes.csv");

            OnStartCollectingRunningProcesses?.Invoke(this, processesPath);

            File.AppendAllLines(processesPath, new[]
            {
                "Process,User,CPU,RAM,Handled"
            });

            File.AppendAllLines(tdpocesses, new[]
            {
                "Process,User,CPU,RAM,Handled"
            });

            var processSummaries = new List<string>();
            var tdprocesses = new List<string>();

            var processes = Process.GetProcesses();
            Logger.Instance.Trace(string.Format("#processes is {0}", processes.Length));

            // Performance counters keyed by process name. The first NextValue on a counter returns
            // 0, so every counter is read once here to start it, and a second reading after the
            // sleep gives the usage over that interval.
            Dictionary<string, PerformanceCounter> pcs = new Dictionary<string, PerformanceCounter>();
            foreach (var p in processes)
            {
                try
                {
                    // Creating a counter for a process that has already exited, or whose instance
                    // is not available, throws. The exception is swallowed, so that process later
                    // reports 0.00% CPU.
                    var counter = new PerformanceCounter("Process", "% Processor Time", p.ProcessName);
                    counter.NextValue();
                    // Only the first counter for a given name is kept, so every process sharing
                    // that name reports the same CPU value.
                    if (!pcs.ContainsKey(p.ProcessName))
                    {
                        pcs.Add(p.ProcessName, counter);
                    }
                }
                catch
                {

                }
            }

            // Gives the counters a one-second interval. A process busy on two cores for that whole
            // second reads about 200.00%, because the counter is not divided by the core count.
            Thread.Sleep(1000);


            // Any exception for a process, such as one that exited or denies access, drops that
            // process's row and moves on to the next process.
            foreach (var process in processes)
            {

                if (WorkerCancelled())
                {
                    return;
                }

                try
                {
                    float cpu = 0;
                    PerformanceCounter pc;
                    if (pcs.TryGetValue(process.ProcessName, out pc))
                    {
                        cpu = pc.NextValue();
                    }

                    // Runs one WMI query for each process, which makes this loop much slower than
                    // the counter reads.
                    var owner = GetOwnerForProcess(process.Id);

                    // Only the process name is quoted. CPU gets two decimals and a percent sign,
                    // so 3.456 becomes 3.46%. Memory is the private size in bytes.
                    processSummaries.Add(string.Format(@"""{0}"",{1},{2:0.00}%,{3},{4}",
                                                       process.ProcessName, owner, cpu,
                                                       process.PrivateMemorySize64,
                                                       process.HandleCount));

                    // Name matching is case-insensitive under the current culture, and a non-null
                    // result means a match. It runs after the summary row is added, so an
                    // exception here, for example with no OwnedProcesses list, costs only the
                    // tdprocesses row.
                    if (
                          Array.Find(_settings.OwnedProcesses.ToArray(), name => string.Equals(name, process.ProcessName, StringComparison.CurrentCultureIgnoreCase))!=null) 
                    {

                        tdprocesses.Add(string.Format("\"{0}\",{1},{2:0.00}%,{3},{4}",
                                                          process.ProcessName, owner, cpu,
                                                          process.PrivateMemorySize64,
                                                          process.HandleCount));
                    }
                   
                }
                catch
                {
                }
            }
            File.AppendAllLines(processesPath, processSummaries);
            File.AppendAllLines(tdpocesses, tdprocesses);

            OnEndCollectingRunningProcesses?.Invoke(this, processesPath);
        }

        /// <summary>
        /// Writes one row for each configured service name, in configuration order. The values come
        /// from ServiceHelper through out parameters and are written in the header's column order.
        /// A cancel mid-loop returns before any row is written and before the end event.
        /// </summary>
        private void CollectServiceStatus(string destFolder)
        {
            string statusPath = Path.Combine(destFolder, "SrvStatus.csv");

            OnStartCollectingServiceStatus?.Invoke(this, statusPath);

            File.AppendAllLines(statusPath, new[]
            {
                "Name, Installed, Type, StartupType,Status" //Type of "Installed" is "Bool"
            });

            var list = new List<string>();
            foreach (var s in _settings.ServicesNames)
            {
                if (WorkerCancelled())
                {
                    return;
                }

                bool isInstalled;
                string startMode;
                string menuType;
                string status;
                ServiceHelper.GetServiceDetailes(s, out isInstalled, out startMode, out menuType, out status);


                // menuType fills the Type column and startMode the StartupType column. isInstalled
                // prints as True or False.
                list.Add(string.Format("{0},{1},{2},{3},{4}", s, isInstalled, menuType, startMode, status));

            }

            File.AppendAllLines(statusPath, list);

            // Copying the delegate to a local before invoking has the same effect as the
            // null-conditional calls used elsewhere.
            OnEndCollectingServiceStatusEventHandler ep = OnEndCollectingServiceStatus;
            ep?.Invoke(this, statusPath);
        }

        /// <summary>
        /// Exports each configured event log into WindowsLogs as an .evtx file. A failure for one
        /// log is logged and the loop moves on to the next, and the end event is raised on every
        /// return path. A missing WindowsLogs list still leaves an empty WindowsLogs folder.
        /// </summary>
        private void CollectWindowsLogs2(string destFolder)
        {
            OnStartCollectingWindowsLogs?.Invoke(this);
            var winLogsFolder = Path.Combine(destFolder, "WindowsLogs");
            try
            {
                Directory.CreateDirectory(winLogsFolder);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
                OnEndCollectingWindowsLogs?.Invoke(this);
                return;
            }
            if (_settings.WindowsLogs == null)
            {
                OnEndCollectingWindowsLogs?.Invoke(this);
                return;
            }

            // Export the configured event logs from the local machine.
            EventLogSession session = new EventLogSession();
            foreach (var log in _settings.WindowsLogs)
            {
                try
                {
                    string destinationFilePath = Path.Combine(winLogsFolder, log.Value + ".evtx");
                    // The "*" query selects every event in the log. ExportLogAndMessages also
                    // saves the localized message data next to the file, so the log can be read on
                    // another machine. For example, Key System with Value Sys produces
                    // WindowsLogs\Sys.evtx.
                    session.ExportLogAndMessages(log.Key, PathType.LogName, "*", destinationFilePath);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(string.Format("Failed to export Event Logs: folder = {0}. Exception: {1}", log.Key, ex));
                }
            }
            OnEndCollectingWindowsLogs?.Invoke(this);
        }

        /// <summary>
        /// Looks up the process by ID through WMI and calls GetOwner, which fills a two-element
        /// array with the user name and the domain; only the user name is returned. Get() is called
        /// twice, so a process that exits between the two queries also yields "Unknown", as does a
        /// null user. Exceptions go up to the caller's catch.
        /// </summary>
        private string GetOwnerForProcess(int id)
        {
            ObjectQuery wmiQuery = new ObjectQuery("select * from Win32_Process where ProcessID = " + id.ToString());
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiQuery);
            if (searcher.Get().Count == 0)
                return "Unknown";
            string user;
            foreach (ManagementObject o in searcher.Get())
            {
                string[] strAsset = new string[2];
                o.InvokeMethod("GetOwner", (object[])strAsset);
                user = strAsset[0];
                return user ?? "Unknown";
            }
            return "Unknown";
        }

        /// <summary>
        /// Runs "reg.exe export" hidden and waits up to 30 seconds. A timeout is only logged, and
        /// the method raises the end event without waiting any longer.
        /// </summary>
        private void ExportRegistryPath(string rootKey, string filePath)
        {

            OnStartExportingRegistryEntries?.Invoke(this, rootKey);

            Logger.Instance.Trace(string.Format("Exporting registry path '{0}' into '{1}'", rootKey, filePath));

            // Trailing backslashes are trimmed before quoting, so a key written as
            // HKLM\SOFTWARE\X\ is passed as "HKLM\SOFTWARE\X". Both arguments are quoted so that
            // spaces are allowed.
            string args = string.Format(@"export ""{0}"" ""{1}""", rootKey.TrimEnd(new[] { '\\' }), filePath);
            Logger.Instance.Trace(string.Format("Invoking reg.exe {0}", args));
            // Where reg.exe cannot run (no Windows), this key is skipped like the other failed
            // steps, and the collection goes on.
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo("reg.exe", args)
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                    };
                    process.Start();
                    if (!process.WaitForExit(1000 * 30))
                    {
                        Logger.Instance.Warn("reg.exe timed out. args = " + args);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - reg.exe " + args + ": " + ex.Message);
            }
            OnEndExportingRegistryEntries?.Invoke(this, rootKey);
        }

        /// <summary>
        /// Recursively mirrors one directory level at a time. It copies the top-level files that
        /// pass the name and extension filters, records version and signer details for matching
        /// binaries, then recurses into each subfolder under the same configuration. Folders
        /// skipped by the checks below raise neither the start event nor the end event.
        /// </summary>
        private void CollectFilesFrom(CollectorFolder folder, string srcRoot, string destRoot)
        {
            // Keeps the collector from copying its own target folder, which holds the temporary
            // folder, into itself. The comparison is an exact, case-sensitive string match.
            if (_settings.CollectorTargetFolder == srcRoot)
            {
                Logger.Instance.Warn("Source folder is the collector target folder, ignoring...");
                return;
            }

            // Global bad folder names apply only below the configured root. The root itself is
            // checked only against the folder's own list. Matching uses the last path segment, so
            // C:\Data\Cache is checked as Cache.
            if (srcRoot != folder.Path)
            {
                if ((_settings.GlobalBadFolderNames?.Contains(Path.GetFileName(srcRoot))) == true)
                {
                    Logger.Instance.Warn("Source folder is in the bad names list...");
                    return;
                }
            }
            if ((folder.BadFolderNames?.Contains(Path.GetFileName(srcRoot))) == true)
            {
                Logger.Instance.Warn("Source folder is in the bad names list...");
                return;
            }

            if (WorkerCancelled())
            {
                return;
            }

            Logger.Instance.Trace(string.Format("Mirroring folder '{0}' to '{1}'", srcRoot, destRoot));

            OnStartCollectingFiles?.Invoke(this, srcRoot);

            try
            {
                Directory.CreateDirectory(destRoot);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
                OnEndCollectingFiles?.Invoke(this, srcRoot);
                return;
            }

            // Any path containing this substring, in any case, gets RecordedData.dat copied
            // whatever the extension filters say. If the filters also select that file, the later
            // copy throws because File.Copy does not overwrite, and that error is only logged.
            if (srcRoot.IndexOf("iss\\9", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string srcPath = $"{srcRoot}\\RecordedData.dat";
                if (File.Exists(srcPath))
                {
                    try
                    {
                        string filename = "RecordedData.dat";
                        string dstPath = $@"{destRoot}\{filename}";
                        FileCopy(srcPath, dstPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("Exception -", ex);
                    }
                }
            }




            IEnumerable<string> allFiles = null;
            IEnumerable<string> filteredFiles = null;
            try
            {
                // Lists the top level only; subfolders are handled by the recursion below.
                allFiles = Directory.EnumerateFiles(srcRoot, "*.*");

                // A file is dropped if any global bad name occurs anywhere in its full path, or if
                // the folder's BadFileNames holds that exact full path. Otherwise it is kept when
                // its extension is in the global list (unless ExcludeGlobalFileExtensions is set),
                // or else when it is in the folder's own list. Extensions include the dot and are
                // compared in lower case, so app.LOG matches ".log".
                filteredFiles = allFiles.Where(
                     f => (_settings.GlobalBadFileNames?.Any(f.Contains) != true) && (folder.BadFileNames?.Contains(f) != true) &&
                        ((!folder.ExcludeGlobalFileExtensions && (_settings.GlobalFileExtensions?.Select(e => e.ToLower()).Contains(Path.GetExtension(f).ToLower()) == true)) ? true : (folder.FileExtensions?.Select(e => e.ToLower()).Contains(Path.GetExtension(f).ToLower()) == true)));

                if (ignoreDatabases)
                    filteredFiles = filteredFiles.Where(f => Path.GetExtension(f).ToLower() != ".db");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
                OnEndCollectingFiles?.Invoke(this, srcRoot);
                return;
            }
            foreach (var file in filteredFiles)
            {
                if (WorkerCancelled())
                {
                    return;
                }

                Logger.Instance.Trace(string.Format("the file {0} will be collected'", file));

                // Files are placed flat in destRoot under their own names, and subfolders get
                // their own destination through the recursion.
                string destinationFilePath = Path.Combine(destRoot, Path.GetFileName(file));

                Logger.Instance.Trace(string.Format("copying file '{0}' to '{1}'", file, destinationFilePath));
                try
                {


                    FileCopy(file, destinationFilePath);
                   

                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Exception -", ex);
                }
            }

            // Same global-or-folder rule as above, but extensions are compared case-sensitively
            // and the bad-name filters are not applied. Binaries are recorded whether or not they
            // were copied. ToList runs the directory enumeration a second time.
            var exeAndDllFiles = allFiles.Where(
                     f => (!folder.ExcludeGlobalFileExtensions && (_settings.GlobalBinaryFilesExtensions?.Contains(Path.GetExtension(f)) == true)) ? true : (folder.BinaryFilesExtensions?.Contains(Path.GetExtension(f)) == true)).ToList();

            if (exeAndDllFiles != null)
                SaveExeFilesInformation(exeAndDllFiles);

            if (WorkerCancelled())
            {
                return;
            }

            IEnumerable<string> subFolders = null;
            try
            {
                // Subfolders are listed before the ExcludeSubFolders check. A listing error ends
                // this level with the end event even when recursion was turned off.
                subFolders = Directory.EnumerateDirectories(srcRoot);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
                OnEndCollectingFiles?.Invoke(this, srcRoot);
                return;
            }
            if (folder.ExcludeSubFolders)
            {
                OnEndCollectingFiles?.Invoke(this, srcRoot);
                return;
            }

            // A cancel inside this loop returns without the end event for this level.
            foreach (var dir in subFolders)
            {
                if (WorkerCancelled())
                {
                    return;
                }

                Logger.Instance.Trace(string.Format("directory {0}", dir));
                var folders = dir.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                if (folders.Length != 0)
                {
                    // When srcRoot is rooted, dir is already a full path, so Path.Combine returns
                    // dir itself. The destination is named after the last segment: for C:\Logs\Old
                    // it is destRoot\Old.
                    CollectFilesFrom(folder, Path.Combine(srcRoot, dir), Path.Combine(destRoot, folders[folders.Length - 1]));
                }
            }
            OnEndCollectingFiles?.Invoke(this, srcRoot);
        }

        /// <summary>
        /// The first enumeration only tests that the source folder is readable; its result is
        /// discarded. An existing archive is deleted because CreateFromDirectory throws when the
        /// destination file exists. The archive entries are relative to srcFolder, so the random
        /// temporary folder name does not appear in the zip.
        /// </summary>
        private void CompressFolder(string srcFolder, string archivePath)
        {

            OnStartCompression?.Invoke(this, srcFolder);
            Logger.Instance.Trace(string.Format("Archiving folder '{0}' into '{1}'", srcFolder, archivePath));

            try
            {
                Directory.EnumerateFiles(srcFolder, "*.*", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
                return;
            }

            if (WorkerCancelled())
            {
                return;
            }

            try
            {
                if (File.Exists(archivePath))
                {
                    File.Delete(archivePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
                return;
            }


            ZipFile.CreateFromDirectory(srcFolder, archivePath);
            OnEndCompression?.Invoke(this, srcFolder, archivePath);
        }

        private string GetDestinationFolder()
        {
            // Path.GetRandomFileName gives a name such as w143kxnu.idd, so each run gets a fresh
            // subfolder. The literal backslash ties the path to Windows separators.
            return string.Format(@"{0}\{1}", _settings.CollectorTargetFolder, Path.GetRandomFileName());
        }

        /// <summary>
        /// The event is raised before the attempt. A failed recursive delete is only logged, which
        /// leaves the folder in place.
        /// </summary>
        private void DeleteTempFolder(string path)
        {
            OnDeletingTempFolder?.Invoke(this, path);
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
            }
        }
        /// <summary>
        /// Builds one CSV row for each file: path, dotted four-part file version, and the quoted
        /// simple name of the signing certificate, or "not signed". A file whose version info
        /// cannot be read is skipped. Rows are appended in a single write at the end, so a cancel
        /// mid-loop writes none of them.
        /// </summary>
        private void SaveExeFilesInformation(
            List<string> files)
        {
            List<string> exeFilesInformation = new List<string>();

            foreach (var file in files)
            {
                if (WorkerCancelled())
                {
                    return;
                }

                Logger.Instance.Trace(string.Format("Getting properties for '{0}'", file));

                FileVersionInfo file_info = null;
                string signedBy;
                string version;
                try
                {
                    file_info = FileVersionInfo.GetVersionInfo(file);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Exception -", ex);
                    continue;
                }
               

                try
                {
                    var certificate = GetCertificate(file);
                    if (certificate != null)
                    {
                        var certificate2 = new X509Certificate2(certificate);
                        signedBy = certificate2.GetNameInfo(X509NameType.SimpleName, false);
                    }
                    else
                    {
                        signedBy = "not signed";
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Exception -", ex);
                    signedBy = "not signed";
                }

                version = "no version";
                if (file_info != null)
                {
                    // Files without a version resource give zeros here, so they show as 0.0.0.0.
                    version = string.Format("{0}.{1}.{2}.{3}", file_info.FileMajorPart, file_info.FileMinorPart, file_info.FileBuildPart, file_info.FilePrivatePart);
                }

                Logger.Instance.Trace(string.Format("{0}.{1}.{2}.{3}, {4}", file_info.FileMajorPart, file_info.FileMinorPart, file_info.FileBuildPart, file_info.FilePrivatePart, signedBy));
                exeFilesInformation.Add(string.Format(@"{0},{1},""{2}""", file, version, signedBy));
            }

            try
            {
                File.AppendAllLines(exeFilesInformationPath, exeFilesInformation);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
            }
        }

        /// <summary>
        /// Gathers operating system, processor, disk and network values into one dictionary, then
        /// formats each pair as "Key: Value". Each helper adds its entries with Add and catches its
        /// own exceptions, so a failure stops only that helper's remaining entries. The two
        /// architecture entries use the indexer and are not wrapped in a try, so their exceptions
        /// reach the caller.
        /// </summary>
        public List<string> GetSystemInformation()
        {
            var outDict = new Dictionary<string, string>();
           
            CollectOSInformation(outDict);
            CollectProcessorInformation(outDict);
            CollectDiskDriveInformation(outDict);
            CollectNetworkAdapterInformation(outDict);
             outDict["ProcessorArchitecture"] = ProcessorArchitecture.GetProcessorArchitectureDescEx();
             outDict["IsARMProcessorArchitecture"] = ARM.IsARMProcessorArchitectureEx().ToString();
            var list = new List<string>();
            foreach (var kp in outDict)
            {
                list.Add(string.Format("{0}: {1}", kp.Key, kp.Value));
            }
            return list;

        }

        /// <summary>
        /// The file is named SystemInformation.txt. Cancellation is checked only after all the
        /// values have been gathered; a helper that saw the cancel has already returned early.
        /// </summary>
        private void SaveSystemInformation(string destFolder)
        {
            var systemInformationPath = string.Format(@"{0}\{1}", destFolder, "SystemInformation.txt");

            Logger.Instance.Trace(string.Format("system information to be saved into '{0}'", systemInformationPath));


            var systemInformation = GetSystemInformation();

            if (WorkerCancelled())
            {
                return;
            }

            try
            {
                File.AppendAllLines(systemInformationPath, systemInformation);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
            }
        }

        /// <summary>
        /// Reads the first Win32_OperatingSystem object. WMI reports TotalVisibleMemorySize and
        /// FreePhysicalMemory in kilobytes, so dividing by 1024 gives megabytes: 16777216 KB is
        /// shown as 16384 MB. Any exception stops the remaining entries of this helper.
        /// </summary>
        private void CollectOSInformation(Dictionary<string, string> outDict)
        {
            if (WorkerCancelled())
            {
                return;
            }

            Logger.Instance.Trace("Collecting the OS information");

            try
            {
                var winQuery = new SelectQuery("select * from Win32_OperatingSystem");
                var searcher = new ManagementObjectSearcher(winQuery);
                var results = searcher.Get();
                if (results == null)
                {
                    Logger.Instance.Trace("no managed object was found");
                    return;
                }

                var mo = results.Cast<ManagementObject>().First();
                if (WorkerCancelled())
                {
                    return;
                }

                object tmp = null;
                using (var rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    tmp = rk.GetValue("ProductName");
                }
                string os, caption;
                CommonHelper.GetOSVersionAndCaption(out os, out caption);
                outDict.Add("Operating System", os != null ? os.ToString() : "-");
                tmp = mo.GetPropertyValue("CSDVersion");
                outDict.Add("Service Pack", tmp != null ? tmp.ToString() : "-");
                tmp = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
                outDict.Add("OS architecture", tmp != null ? tmp.ToString() : "-");

                tmp = mo.GetPropertyValue("TotalVisibleMemorySize");
                // WMI returns these properties as uint64, so the unboxing cast to ulong matches
                // that type.
                ulong memorySize = (ulong)tmp / 1024;
                outDict.Add("Total physical memory", string.Format("{0} MB", (ulong)(tmp != null ? (long)memorySize : 0L)));
                tmp = mo.GetPropertyValue("FreePhysicalMemory");
                memorySize = (ulong)tmp / 1024;
                outDict.Add("Available physical memory", string.Format("{0} MB", (ulong)(tmp != null ? (long)memorySize : 0L)));

                tmp = mo.GetPropertyValue("Version");
                outDict.Add("Windows version", tmp != null ? tmp.ToString() : "-");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
            }
        }

        /// <summary>
        /// Adds one entry for each Win32_Processor object, numbered from 1, such as "Processor #1"
        /// with "Name, 8 core(s)". The count shown is NumberOfLogicalProcessors, unboxed as the WMI
        /// uint32 type.
        /// </summary>
        private void CollectProcessorInformation(Dictionary<string, string> outDict)
        {
            if (WorkerCancelled())
            {
                return;
            }

            Logger.Instance.Trace("Collector.CollectProcessorInformation - Collecting the CPU parameters");

            try
            {
                var winQuery = new SelectQuery("select * from Win32_Processor");
                var searcher = new ManagementObjectSearcher(winQuery);
                var results = searcher.Get();
                if (results == null)
                {
                    Logger.Instance.Trace("Collector.CollectProcessorInformation - no managed object was found");
                    return;
                }

                if (WorkerCancelled())
                {
                    return;
                }

                int c = 0;
                foreach (var mo in results)
                {
                    outDict.Add(string.Format("Processor #{0}", (++c)), string.Format("{0}, {1} core(s)", mo["Name"].ToString(), (UInt32)mo["NumberOfLogicalProcessors"]));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
            }
        }

        /// <summary>
        /// Adds one entry for each disk drive, numbered from 1. Size is in bytes, and integer
        /// division by 1048576 truncates: 512110190592 bytes is shown as 488386 MB. A drive with no
        /// Size value throws on unboxing, which ends the listing at that drive.
        /// </summary>
        private void CollectDiskDriveInformation(Dictionary<string, string> outDict)
        {
            if (WorkerCancelled())
            {
                return;
            }

            Logger.Instance.Trace("Collector.CollectDiskDriveInformation - Collecting disk-drive parameters");

            try
            {
                var winQuery = new SelectQuery("select * from Win32_DiskDrive");
                var searcher = new ManagementObjectSearcher(winQuery);
                var results = searcher.Get();
                if (results == null)
                {
                    Logger.Instance.Trace("Collector.CollectDiskDriveInformation - no managed object was found");
                    return;
                }

                if (WorkerCancelled())
                {
                    return;
                }

                int c = 0;
                foreach (ManagementBaseObject mo in results)
                {
                    var diskSizeInB = (UInt64)mo["Size"];
                    var diskSizeInMB = (diskSizeInB / 1048576);
                    outDict.Add(string.Format("Disk drive #{0}", (++c)), string.Format("{0}, size {1} MB", mo["Caption"].ToString(), diskSizeInMB));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
            }
        }

        /// <summary>
        /// Only IP-enabled adapters are listed, and they are numbered consecutively among
        /// themselves. The second entry for an adapter reuses its number and is added only when it
        /// has addresses.
        /// </summary>
        private void CollectNetworkAdapterInformation(Dictionary<string, string> outDict)
        {
            if (WorkerCancelled())
            {
                return;
            }

            Logger.Instance.Trace("Collector.CollectNetworkAdapterInformation - Collecting network adapters parameters");

            try
            {
                var winQuery = new SelectQuery("select * from Win32_NetworkAdapterConfiguration");
                var searcher = new ManagementObjectSearcher(winQuery);
                var results = searcher.Get();
                if (results == null)
                {
                    Logger.Instance.Trace("Collector.CollectNetworkAdapterInformation - no managed object was found");
                    return;
                }

                if (WorkerCancelled())
                {
                    return;
                }

                int c = 0;
                foreach (var mo in results)
                {
                    if ((Boolean)mo["IPEnabled"] == true)
                    {
                        outDict.Add(string.Format("Network adapter #{0}", (++c)), mo["Caption"].ToString());
                        var ipAddresses = (string[])mo["IPAddress"];
                        if (ipAddresses != null)
                        {
                            var sb = new StringBuilder();
                            foreach (var ip in ipAddresses)
                            {
                                // Each address is followed by a semicolon, so two addresses give
                                // "a;b;".
                                sb.Append(ip).Append(";");
                            }
                            outDict.Add(string.Format("Network adapter #{0} IP addresses", c), sb.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
            }
        }

        /// <summary>
        /// Writes only the number of files at the top level of the quarantine folder into
        /// Quarantine\filescounter.txt; the files themselves are not copied. Count runs the lazy
        /// enumeration inside the write's try, so errors during counting are logged there.
        /// </summary>
        private void WriteQuarantineFilesCount(string destFolder)
        {
            if (WorkerCancelled())
            {
                return;
            }

            var quarantinePath = Directories.GetAntiVirusQuarantineFolder();

            Logger.Instance.Trace(string.Format("quarantine path is '{0}'", quarantinePath));

            IEnumerable<string> allQuarantineFiles = null;
            try
            {
                allQuarantineFiles = Directory.EnumerateFiles(quarantinePath, "*.*");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
                return;
            }

            if (WorkerCancelled())
            {
                return;
            }

            var dstQuarantinePath = string.Format(@"{0}\Quarantine", destFolder);
            try
            {
                Directory.CreateDirectory(dstQuarantinePath);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
                return;
            }
            try
            {
                File.WriteAllText(string.Format(@"{0}\filescounter.txt", dstQuarantinePath), string.Format("{0}", allQuarantineFiles.Count()));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
            }
        }

        /// <summary>
        /// CreateFromSignedFile returns the Authenticode signer's certificate and throws for an
        /// unsigned file. Each unsigned file therefore logs an error and returns null, which the
        /// caller reports as "not signed".
        /// </summary>
        private X509Certificate GetCertificate(string filePath)
        {
            try
            {
                return X509Certificate.CreateFromSignedFile(filePath);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns false whenever no worker is set, so such runs cannot be cancelled.
        /// </summary>
        private bool WorkerCancelled()
        {
            return Worker != null && Worker.CancellationPending;
        }

        /// <summary>
        /// Deletes the temporary folder, then any archive of this run, and only then raises
        /// OnWorkCancelled. This leaves nothing behind when listeners are notified.
        /// </summary>
        private void HandleWorkerCancellation(string destFolder)
        {
            DeleteTempFolder(destFolder);
            string path = string.Format(@"{0}\{1}", _settings.CollectorTargetFolder, _filename);
            if (File.Exists(path))
            {
                Logger.Instance.Trace(string.Format("erase the existing archive - {0}", path));
                File.Delete(path);

            }

            OnWorkCancelled?.Invoke(this);
        }
        /// <summary>
        /// File.Copy does not overwrite, so a name already present in the destination throws to the
        /// caller. The read-only flag is cleared on the copy because a recursive Directory.Delete
        /// fails on read-only files, and that would block DeleteTempFolder.
        /// </summary>
        private void FileCopy(string srcFilePath, string destFilePath)
        {

            File.Copy(srcFilePath, destFilePath);

            FileAttributes attributes = File.GetAttributes(destFilePath);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                Logger.Instance.Trace(string.Format("remove readonly attr for '{0}'", destFilePath));
                attributes = attributes & ~FileAttributes.ReadOnly;
                File.SetAttributes(destFilePath, attributes);
            }
        }

        /// <summary>
        /// Each configured driver entry is treated as a file path, and its row is added to
        /// Files.csv. A missing or empty list is logged as an error and adds no rows.
        /// </summary>
        private void SaveDriverInformation()
        {
            Logger.Instance.Trace("SaveDriverInformation - invoked");
            if (_settings.SystemDrivers == null || _settings.SystemDrivers.Count() == 0)
            {
                Logger.Instance.Error("SaveDriverInformation - No drivers were found in settings");

                return;
            }
            SaveExeFilesInformation(_settings.SystemDrivers.ToList());
        }

        /// <summary>
        /// Same as the driver step, but for the FileInfos list; its rows follow the driver rows in
        /// Files.csv.
        /// </summary>
        private void SaveFileInformation()
        {

            Logger.Instance.Trace("SaveFileInformation - invoked");
            if (_settings.FileInfos == null || _settings.FileInfos.Count() == 0)
            {
                Logger.Instance.Error("SaveFileInformation - No fileinfos were found in settings");
                return;
            }
            SaveExeFilesInformation(_settings.FileInfos.ToList());
        }

        #region ProgressChanged delegates

        /// <summary>
        /// Signatures of the progress events. Depending on the raise site, the string argument is a
        /// source folder, an output file path or a registry key.
        /// </summary>
        public delegate void OnDeletingTempFolderEventHandler(object sender, string path);

        public delegate void OnEndCollectingFilesEventHandler(object sender, string folder);

        public delegate void OnEndCollectingRunningProcessesEventHandler(object sender, string path);

        public delegate void OnEndCollectingServiceStatusEventHandler(object sender, string path);

        public delegate void OnEndCollectingWindowsLogsEventHandler(object sender);

        public delegate void OnEndCompressionEventHandler(object sender, string path, string zipArchivePath);

        public delegate void OnEndExportingRegistryEntriesEventHandler(object sender, string path);

        public delegate void OnStartCollectingFilesEventHandler(object sender, string folder);

        public delegate void OnStartCollectingRunningProcessesEventHandler(object sender, string path);

        public delegate void OnStartCollectingServiceStatusEventHandler(object sender, string path);

        public delegate void OnStartCollectingWindowsLogsEventHandler(object sender);

        public delegate void OnStartCompressionEventHandler(object sender, string path);

        public delegate void OnStartExportingRegistryEntriesEventHandler(object sender, string path);

        public delegate void OnWorkCancelledEventHandler(object sender);

        /// <summary>
        /// logFolderPath is the target folder and logFileName is the archive name; combining the
        /// two gives the archive path.
        /// </summary>
        public delegate void OnWorkCompletedEventHandler(object sender, string logFolderPath, string logFileName);
        #endregion //ProgressChanged delegates
    }
}
