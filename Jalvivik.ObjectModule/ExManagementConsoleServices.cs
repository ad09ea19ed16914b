/*
 * Lets several console executables pass commands to each other through folder-based queues.
 * ExManagementConsoleServices works out which product the running executable is by comparing its
 * lowercased file name with known names, and maps features to match. It runs one server watcher
 * whose callback parses each packet's argument string into an ArgCmdType and raises it through a
 * static event. It also keeps one client queue per product and writes packets to the queue of a
 * product whose process is running. StartClients must run before NotifyConsole, and
 * NotifyConsoleOnce wraps that start, send and stop. FoldersWatcherMgr keeps one client queue per
 * session of a named application and writes text to all of those sessions or to one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using System.Threading;
using System.ServiceProcess;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvivik.ObjectModule
{
    public class ExManagementConsoleServices : ManagementConsoleServices
    {
        /// <summary>
        /// Worked out again on every read, checking the executable names in a fixed order. The
        /// three suite executables give SuiteProduct and the backup and tuneup executables give
        /// their stand-alone types. The backup scan viewer is decided by its command line, then by
        /// SuiteTypeMgr. Any other name gives UnknownProduct.
        /// </summary>
        public static ProductType ProductType
        {
            get
            {
                if (IsSelfName(GlobalVar.MangementConsoleName))
                {
                    return ProductType.SuiteProduct;
                }
                else if (IsSelfName(GlobalVar.ScanViewerName))
                {
                    return ProductType.SuiteProduct;
                }
                else if (IsSelfName(GlobalVar.ReporterConsoleName))
                {
                    return ProductType.SuiteProduct;
                }
                else if (IsSelfName(GlobalVar.MangementConsoleExeBackupName))
                {
                    return ProductType.BackupStandAloneProduct;
                }
                else if (IsSelfName(GlobalVar.BackupScanViewerName))
                {
                    // check for command line first
                    var args = Environment.GetCommandLineArgs();
                    if (args != null)
                    {
                        // Contains needs an exact whole-argument match, so a command line such as
                        // "viewer.exe BackupFeature C:\r.dat" selects the suite. BackupFeature is
                        // tested first, so it wins when both tokens are present.
                        if (args.Contains(FeatureType.BackupFeature.ToString()))
                        {
                            Logger.Instance.Trace("ExManagementConsoleServices ProductType: This is suite backup viewer.");
                            return ProductType.SuiteProduct;
                        }
                        if (args.Contains(FeatureType.BackupSAFeature.ToString()))
                        {
                            Logger.Instance.Trace("ExManagementConsoleServices ProductType: This is SA backup viewer.");
                            return ProductType.BackupStandAloneProduct;
                        }
                    }

                    // if args returned in error, check for suite backup feature
                    if (SuiteTypeMgr.Instance.HasSuiteBackupFeature)
                    {
                        return ProductType.SuiteProduct;
                    }
                    else
                    {
                        return ProductType.BackupStandAloneProduct;
                    }
                }
                else if (IsSelfName(GlobalVar.MangementConsoleExeTuneupName))
                {
                    return ProductType.TuneupStandAloneProduct;
                }
                else
                {
                    return ProductType.UnknownProduct;
                }
            }
        }

        /// <summary>
        /// Only the argument is lowercased here; _selfFileName was lowercased when it was set, so
        /// the comparison ignores case. name must not be null, because ToLower is called on it.
        /// </summary>
        public static bool IsSelfName(string name)
        {
            return _selfFileName == name.ToLower();
        }

        /// <summary>
        /// UnknownProduct and any unlisted value fall back to the suite feature, so callers always
        /// get a product feature.
        /// </summary>
        public static FeatureType GetProductFeature()
        {
            switch (ProductType)
            {
                case ProductType.UnknownProduct:
                    return FeatureType.ProductSuiteFeature;
                case ProductType.SuiteProduct:
                    return FeatureType.ProductSuiteFeature;
                case ProductType.BackupStandAloneProduct:
                    return FeatureType.ProductBackupFeature;
                case ProductType.TuneupStandAloneProduct:
                    return FeatureType.ProductTuneupFeature;
                default:
                    return FeatureType.ProductSuiteFeature;
            }
        }

        /// <summary>
        /// Turns a generic feature into the one this executable serves. Suite executables pass it
        /// through, and the backup and tuneup executables swap in their stand-alone variants. The
        /// backup scan viewer returns the feature named on its command line, ignoring the input.
        /// Any other executable gets UnknownFeature, unlike GetProductFeature, which falls back to
        /// the suite.
        /// </summary>
        public static FeatureType GetFeatureType(FeatureType featureType)
        {
            if (IsSelfName(GlobalVar.MangementConsoleName) ||
                IsSelfName(GlobalVar.ScanViewerName) ||
                IsSelfName(GlobalVar.ReporterConsoleName))
            {
                //this is a suite product return the same feature type
                return featureType;
            }
            else if (IsSelfName(GlobalVar.MangementConsoleExeBackupName))
            {
                //back specifc parted of the product
                if (featureType == FeatureType.BackupFeature)
                {
                    //in case this is a stand alone product of backup
                    return FeatureType.BackupSAFeature;
                }
                else if (featureType == FeatureType.RestoreFeature)
                {
                    // Features other than Backup and Restore are returned unchanged for the
                    // stand-alone backup executable.
                    return FeatureType.RestoreSAFeature;
                }

                return featureType;
            }
            else if (IsSelfName(GlobalVar.BackupScanViewerName))
            {
                // check for command line first
                var args = Environment.GetCommandLineArgs();
                if (args != null)
                {
                    if (args.Contains(FeatureType.BackupFeature.ToString()))
                    {
                        Logger.Instance.Trace(string.Format("ExManagementConsoleServices GetFeatureType for {0} is {1}", featureType, FeatureType.BackupFeature));
                        return FeatureType.BackupFeature;
                    }
                    if (args.Contains(FeatureType.BackupSAFeature.ToString()))
                    {
                        Logger.Instance.Trace(string.Format("ExManagementConsoleServices GetFeatureType for {0} is {1}", featureType, FeatureType.BackupSAFeature));
                        return FeatureType.BackupSAFeature;
                    }
                }

                // The switch only logs; the input is returned unchanged whether or not it is one
                // of the two backup features.
                switch (featureType)
                {
                    case FeatureType.BackupFeature:
                    case FeatureType.BackupSAFeature:
                        // supported features
                        break;
                    default:
                        Logger.Instance.Error(string.Format("ExManagementConsoleServices GetFeatureType for {0} is not supported.", featureType), true);
                        break;
                }

                return featureType;
            }
            else if (IsSelfName(GlobalVar.MangementConsoleExeTuneupName))
            {
                //tuneup specific part of the product
                if (featureType == FeatureType.TuneupFeature)
                {
                    //in case this is a stand alone product of tuneup
                    return FeatureType.TuneupSAFeature;
                }
                else if (featureType == FeatureType.VulnerabilityFeature)
                {
                    // The tuneup executable maps only TuneupFeature and VulnerabilityFeature;
                    // other features pass through at the next return.
                    return FeatureType.VulnerabilitySAFeature;
                }
                return featureType;
            }

            return FeatureType.UnknownFeature;

        }

        /// <summary>
        /// Gives the product's executable name without its extension, for example "name.exe"
        /// becomes "name". NotifyConsole uses it as the process name to count, and it matches the
        /// last folder of each client queue built in StartClients. UnknownProduct leaves exeName
        /// empty, so the result is an empty string.
        /// </summary>
        public static string ProductToQueueName(ProductType type)
        {
            string exeName = string.Empty;
            try
            {
                bool isScanViewer = CommonHelper.IsScanViewerInstance;
                if (type == ProductType.SuiteProduct)
                {
                    exeName = GlobalVar.MangementConsoleName;
                }
                else if (type == ProductType.BackupStandAloneProduct)
                {
                    exeName = GlobalVar.MangementConsoleExeBackupName;
                }
                else if (type == ProductType.TuneupStandAloneProduct)
                {
                    exeName = GlobalVar.MangementConsoleExeTuneupName;
                }

                return System.IO.Path.GetFileNameWithoutExtension(exeName);
            }
            catch (Exception) {}
            return exeName;
        }

        /// <summary>
        /// Returns the static client watcher for the product. It is null for UnknownProduct, before
        /// StartClients and after StopClients; NotifyConsole calls Write on it, so a null result
        /// ends in that method's catch and a false return.
        /// </summary>
        public static FolderWatcher ProductToClient(ProductType type)
        {
            try
            {
                bool isScanViewer = CommonHelper.IsScanViewerInstance;
                if (type == ProductType.SuiteProduct)
                {
                    return _fwSuiteClient;
                }
                else if (type == ProductType.BackupStandAloneProduct)
                {
                    return _fwBackupClient;
                }
                else if (type == ProductType.TuneupStandAloneProduct)
                {
                    return _fwTuneupClient;
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// A second call returns true at once while _watcher is set, without starting anything.
        /// </summary>
        public static bool StartServerWatcher()
        {
            if (_watcher != null)
            {
                return true;
            }

            _watcher = new FolderWatcher(WatcherType.WatcherTypeServer, Directories.GetServerWatcherQueueFolder());
            // The handler is attached before OnStart, so it is in place when the watcher starts
            // delivering packets.
            _watcher._folderWatchHandler += _watcher__folderWatchHandler;
            return _watcher.OnStart(null);
        }

        /// <summary>
        /// Creates and starts a client for each product that has none, under the common root's
        /// Queues folder in a subfolder named after that product's executable without extension.
        /// Clients that already exist are not started again and count as successful. The result is
        /// true only if every newly started client reported success.
        /// </summary>
        public static bool StartClients()
        {
            bool isScanViewer = CommonHelper.IsScanViewerInstance;
            bool bResult = true;
            bool bResultSuiteClient = true;
            bool bResultBackupClient = true;
            bool bResultTuneupClient = true;

            if (_fwSuiteClient == null)
            {
                _fwSuiteClient = new FolderWatcher(WatcherType.WatcherTypeClient, Path.Combine(Directories.GetProductCommonRootFolder(), "Queues",
                      Path.GetFileNameWithoutExtension(GlobalVar.MangementConsoleName)));
                bResultSuiteClient = _fwSuiteClient.OnStart(null);
            }

            if (_fwBackupClient == null)
            {
                _fwBackupClient = new FolderWatcher(WatcherType.WatcherTypeClient, Path.Combine(Directories.GetProductCommonRootFolder(), "Queues",
                     Path.GetFileNameWithoutExtension(GlobalVar.MangementConsoleExeBackupName)));
                bResultBackupClient = _fwBackupClient.OnStart(null);
            }

            if (_fwTuneupClient == null)
            {
                _fwTuneupClient = new FolderWatcher(WatcherType.WatcherTypeClient, Path.Combine(Directories.GetProductCommonRootFolder(), "Queues",
                     Path.GetFileNameWithoutExtension(GlobalVar.MangementConsoleExeTuneupName)));
                bResultTuneupClient = _fwTuneupClient.OnStart(null);
            }
            // bResult starts true, so this is just the AND of the three results, each of which was
            // already computed above.
            bResult &= bResultSuiteClient & bResultBackupClient & bResultTuneupClient;

            return bResult;
        }

        /// <summary>
        /// Stops and drops each client, so ProductToClient returns null until StartClients runs
        /// again. It always returns true.
        /// </summary>
        public static bool StopClients()
        {

            if (_fwSuiteClient != null)
            {
                _fwSuiteClient.OnStop(null, null);
                _fwSuiteClient = null;
            }

            if (_fwBackupClient != null)
            {
                _fwBackupClient.OnStop(null, null);
                _fwBackupClient = null;
            }

            if (_fwTuneupClient != null)
            {
                _fwTuneupClient.OnStop(null, null);
                _fwTuneupClient = null;
            }

            return true;
        }

       
        /// <summary>
        /// The command passed to subscribers of the event; Unknown is what they receive when no
        /// parser matches the arguments.
        /// </summary>
        public enum ArgCmdType
        {
            ShowSnooze,
            ShowAVScanReport,
            OpenMinimized,
            RefreshSecurityStatus,
            RenewNow,
            UpdateAVSigNow,
            OnSecCenterStart,
            OnSecCenterResume,
            LaunchMaximized,
            ShowReportMessages,
            ShowApplicationExclusions,
            ShutDownConsole,
            ShowAVROI,
            ShowSecurityScheduleReport,
            ShowPrivacyExclusions,
            ShowHome,
            UpdateProductNow,
            ShowVulnerabilityReport,
            ShowPerformanceReport,
            PerformAVQuickScan,
            ShowQuarantinePage,
            ShowThreatExclusions,
            ShowSubscriptionPage,
            ShowAVHistoryReportPage,
            AutoTestMode,
            ShowVPNSettings,
            RequestPerformScan,
            RequestPerformBackup,
            Unknown
        }

        /// <summary>
        /// data carries the message picked by the parser (empty unless one set it); extraArgs is
        /// null when the packet has no extra arguments.
        /// </summary>
        public delegate void ExManagementConsoleServicesHandler(ArgCmdType cmdType, string data, string[] extraArgs = null);
        /// <summary>
        /// Static, so every subscriber across the process gets each parsed command; they are
        /// invoked inside _locker.
        /// </summary>
        public static event ExManagementConsoleServicesHandler _exManagementConsoleServicesHandler = null;

        /// <summary>
        /// Called by the server watcher for each packet and by ExecuteArgs directly; the priority
        /// is not used. The whole parse and the call to subscribers run under _locker, so two
        /// packets are never dispatched at once, and a slow subscriber holds up the next packet.
        /// </summary>
        private static void _watcher__folderWatchHandler(string priority, string data)
        {
            try
            {
                lock (_locker)
                {
                    // Without subscribers the packet is not even parsed, so any command that
                    // arrives then is dropped.
                    if (_exManagementConsoleServicesHandler == null)
                    {
                        return;
                    }

                    GenericPacket received = new GenericPacket(data);
                    if (_exManagementConsoleServicesHandler != null)
                    {
                        ArgCmdType cmdType = ArgCmdType.Unknown;
                        // Split on single spaces, so "BackupFeature C:\My Files\r.dat" becomes
                        // three items, which RequestedScan joins back into the path. An empty or
                        // missing value gives one empty item.
                        string[] args = received.GetValue(Protocol.Generic.SubTypeArgs, "").Split(' ');
                        string[] extraArgsArr = null;
                        try
                        {
                            // A missing or empty value leaves extraArgsArr null, and an error
                            // while reading it is ignored so the main arguments are still handled.
                            string extraArgs = received.GetValue(Protocol.Generic.SubTypeExtraArgs, "");
                            if (!string.IsNullOrEmpty(extraArgs))
                            {
                                extraArgsArr = extraArgs.Split(' ');
                            }

                        }
                        catch (Exception) { }

                        String subTypeMessage = string.Empty;

                        // The first parser that matches wins, so this order sets precedence, and
                        // RequestedScan comes last so that feature and file arguments are only
                        // taken when nothing above matches. The ternary below gives
                        // RequestPerformBackup when the first argument is BackupFeature or
                        // BackupSAFeature, and RequestPerformScan for any other feature.
                        if (ShowSnooze(args))
                        {
                            cmdType = ArgCmdType.ShowSnooze;
                        }
                        else if (ShowAVScanReport(args, out subTypeMessage))
                        {
                            cmdType = ArgCmdType.ShowAVScanReport;
                        }
                        else if (ShowVulnerabilityReport(args, out subTypeMessage))
                        {
                            cmdType = ArgCmdType.ShowVulnerabilityReport;
                        }
                        else if (ShowPerformanceReport(args, out subTypeMessage))
                        {
                            cmdType = ArgCmdType.ShowPerformanceReport;
                        }
                        else if (ShowQuarantinePage(args))
                        {
                            cmdType = ArgCmdType.ShowQuarantinePage;
                        }
                        else if (PerformAVQuickScan(args))
                        {
                            cmdType = ArgCmdType.PerformAVQuickScan;
                        }
                        else if (OpenMinimized(args))
                        {
                            cmdType = ArgCmdType.OpenMinimized;
                        }
                        else if (SecureStatusChanged(args))
                        {
                            cmdType = ArgCmdType.RefreshSecurityStatus;
                        }
                        else if (Renew(args))
                        {
                            cmdType = ArgCmdType.RenewNow;
                        }
                        else if (UpdateAVSigNow(args))
                        {
                            cmdType = ArgCmdType.UpdateAVSigNow;
                        }
                        else if (UpdateProductNow(args))
                        {
                            cmdType = ArgCmdType.UpdateProductNow;
                        }
                        else if (OnSecCenterStart(args))
                        {
                            cmdType = ArgCmdType.OnSecCenterStart;
                        }
                        else if (LaunchMaximized(args))
                        {
                            cmdType = ArgCmdType.LaunchMaximized;
                        }
                        else if (ShowReportMessages(args))
                        {
                            //data is Json String of list of messages
                            subTypeMessage = received.GetValue(Protocol.Generic.SubTypePrivateData, "");
                            cmdType = ArgCmdType.ShowReportMessages;
                        }
                        else if (ShowApplicationExclusions(args))
                        {
                            cmdType = ArgCmdType.ShowApplicationExclusions;
                        }
                        else if (ShutdownConsole(args))
                        {
                            cmdType = ArgCmdType.ShutDownConsole;
                        }
                        else if (OnSecCenterResume(args))
                        {
                            cmdType = ArgCmdType.OnSecCenterResume;
                        }
                        else if (ShowAVROIReport(args))
                        {
                            cmdType = ArgCmdType.ShowAVROI;
                        }
                        else if (ShowSecurityScheduleReport(args))
                        {
                            cmdType = ArgCmdType.ShowSecurityScheduleReport;
                        }
                        else if (ShowPrivacyExclusion(args))
                        {
                            cmdType = ArgCmdType.ShowPrivacyExclusions;
                        }
                        else if (ShowThreatExclusions(args))
                        {
                            cmdType = ArgCmdType.ShowThreatExclusions;
                        }
                        else if (ShowHome(args))
                        {
                            cmdType = ArgCmdType.ShowHome;
                        }
                        else if (ShowSubscription(args))
                        {
                            cmdType = ArgCmdType.ShowSubscriptionPage;
                        }
                        else if (ShowAVHistoryReportsPage(args))
                        {
                            cmdType = ArgCmdType.ShowAVHistoryReportPage;
                        }
                        else if (AutoTestMode(args))
                        {
                            cmdType = ArgCmdType.AutoTestMode;
                        }
                        else if (ShowVPNSettingsCommand(args))
                        {
                            cmdType = ArgCmdType.ShowVPNSettings;
                        }
                        else if (RequestedScan(args, out subTypeMessage))
                        {
                            // The scan viewers' arguments: the feature and the request file the service wrote.
                            cmdType = args[0] == FeatureType.BackupFeature.ToString() || args[0] == FeatureType.BackupSAFeature.ToString()
                                ? ArgCmdType.RequestPerformBackup : ArgCmdType.RequestPerformScan;
                        }

                        else
                        {
                            // The subscribers are still called afterwards, with Unknown and the
                            // current message.
                            Logger.Instance.Error("ExManagementConsoleServices: unsupported args:" + received.GetValue(Protocol.Generic.SubTypeArgs, ""));
                        }
                        Logger.Instance.Trace("ExManagementConsoleServices: Execute command: " + cmdType.ToString());
                        // Runs for every packet that got this far, including Unknown. An exception
                        // thrown by a subscriber lands in the outer catch and skips the Reset
                        // below.
                        _exManagementConsoleServicesHandler(cmdType, subTypeMessage, extraArgsArr);
                    }

                    received.Reset();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing or from subscribers stop here and are only logged, so
                // the caller never sees them.
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Runs this instance's own arguments through the same parse as those a second instance
        /// forwards through the queue.
        /// </summary>
        public static void ExecuteArgs(string[] args, string[] extraArgs)
        {
            // Builds the same kind of packet that NotifyConsole writes to a queue, so local and
            // forwarded arguments go through one parse.
            GenericPacket packet = new GenericPacket(Protocol.Generic.Type, Protocol.Generic.SubTypeArgs, Guid.NewGuid().ToString());
            packet.AddValue(Protocol.Generic.SubTypeArgs, string.Join(" ", args));
            // extraArgs must not be null, as string.Join throws on a null array. An empty array
            // gives an empty value, which the handler reads as no extra arguments.
            packet.AddValue(Protocol.Generic.SubTypeExtraArgs, string.Join(" ", extraArgs));
            // Runs synchronously on the calling thread, under the same lock as packets from the
            // watcher.
            _watcher__folderWatchHandler(Protocol.Priority.High, packet.ToJson());
        }

        /// <summary>
        /// "&lt;feature&gt; &lt;file&gt;": the request a feature's ScanNow saved encrypted for the scan
        /// viewer (the rest of the arguments is the path, which may hold spaces). data is the
        /// request packet; the file is deleted once read.
        /// </summary>
        private static bool RequestedScan(string[] args, out string data)
        {
            data = string.Empty;
            // The path is joined before the length check, so a single argument gives an empty
            // path. For example, ["TuneupFeature", "C:\My", "Files\r.dat"] gives "C:\My
            // Files\r.dat".
            string path = string.Join(" ", args.Skip(1));
            // Enum.TryParse is case-sensitive here and also accepts numeric strings. The parsed
            // feature is used only to accept the arguments; the caller reads args[0] to choose the
            // command.
            if (args.Length < 2 || !Enum.TryParse(args[0], out FeatureType feature) || !File.Exists(path))
            {
                return false;
            }

            // If loading gives null, data becomes empty but the method still returns true, so the
            // command is raised without a request.
            data = GenericPacket.Load(path, true)?.ToJson() ?? string.Empty;
            return true;
        }

        /// <summary>
        /// The server queue that receives commands for this process; it is null until
        /// StartServerWatcher and after StopServerWatcher.
        /// </summary>
        private static FolderWatcher _watcher = null;

        /// <summary>
        /// One client queue per product, shared by all callers; StartClients fills them,
        /// StopClients clears them and ProductToClient picks among them.
        /// </summary>
        private static FolderWatcher _fwSuiteClient = null;
        private static FolderWatcher _fwBackupClient = null;
        private static FolderWatcher _fwTuneupClient = null;
        
        /// <summary>
        /// OnStop fills the two lists with the threads and tasks still running. Each started thread
        /// gets up to 500 ms to finish, and then all tasks together get 500 ms. For example, three
        /// threads can mean up to 2 seconds of waiting in all. The method always returns true.
        /// </summary>
        public static bool StopServerWatcher()
        {
            if (_watcher == null)
            {
                return true;
            }

            List<Thread> td = new List<Thread>();
            var activeTasks = new List<Task>();
            _watcher.OnStop(td, activeTasks);
            foreach (Thread t in td)
            {
                // Join throws ThreadStateException on a thread that was never started, so those
                // are skipped.
                if (t != null && t.ThreadState != ThreadState.Unstarted)
                {
                    t.Join(500);
                }
            }

            try
            {
                // WaitAll throws AggregateException when a task faulted or was cancelled; that is
                // ignored so the watcher is still cleared.
                Task.WaitAll(activeTasks.ToArray(), 500);
            }
            catch (Exception) { }

            _watcher = null;

            return true;
        }

        /// <summary>
        /// Serializes packet dispatch in _watcher__folderWatchHandler.
        /// </summary>
        private static object _locker = new object();
        /// <summary>
        /// The lowercased file name of the running executable, without its directory, read once
        /// when the type is first used and compared by IsSelfName.
        /// </summary>
        private static string _selfFileName = Path.GetFileName(CommonHelper.GetSelfName().ToLower());
        

        /// <summary>
        /// Sends to every product listed in ProductsCollection, subject to the installed-product
        /// checks in the overload it calls.
        /// </summary>
        public static bool NotifyConsoles(string[] args, string data = null)
        {
            return NotifyConsole(DynamicFeatures.FeaturesMgr.ProductsCollection, args, data);
        }

        /// <summary>
        /// A product is skipped when SuiteTypeMgr reports it missing, and skipped products do not
        /// affect the result. An empty list gives true and a null list gives false. The compound
        /// &amp;= always evaluates its right side, so every product is tried even after one fails.
        /// </summary>
        public static bool NotifyConsole(List<ProductType> productTypes, string[] args, string data = null)
        {
            if (productTypes != null)
            {
                bool bResult = true;
                foreach (ProductType pType in productTypes)
                {
                    if (pType == ProductType.SuiteProduct && !(SuiteTypeMgr.Instance.HasAntivirusOrSuite))
                    {
                        continue;
                    }

                    if (pType == ProductType.BackupStandAloneProduct && !(SuiteTypeMgr.Instance.HasStandAloneBackup))
                    {
                        continue;
                    }

                    if (pType == ProductType.TuneupStandAloneProduct && !(SuiteTypeMgr.Instance.HasStandAloneTuneup))
                    {
                        continue;
                    }

                    bResult &= NotifyConsole(pType, args, data);                    
                }

                return bResult;
            }
            
            return false;
        }

        /// <summary>
        /// Opens the client queues, sends one packet and closes the queues in finally. StopClients
        /// clears the shared static clients, so this also closes clients that another caller
        /// opened. If any one client fails to start, nothing is sent.
        /// </summary>
        public static bool NotifyConsoleOnce(ProductType productType, string[] args, string data = null, string[] extraArgs = null)
        {
            try
            {
                if (StartClients())
                {
                   return NotifyConsole(productType, args, data, extraArgs);
                }               
            }
            finally
            {
                StopClients();
            }

            return false;
        }

        /// <summary>
        /// Returns false without writing when no process named by the product's queue name is
        /// running. Otherwise it writes a packet with a new GUID and the space-joined arguments,
        /// with UTF-8 encoding and high priority. The receiver splits on spaces, so an argument
        /// that contains a space arrives as several tokens.
        /// </summary>
        public static bool NotifyConsole(ProductType productType, string[] args, string data = null, string[] extraArgs = null)
        {
            try
            {
                if (ProcessHelper.GetNumberOfRunningInstances(ProductToQueueName(productType)) == 0)
                {                    
                   return false;
                }
                GenericPacket packet = new GenericPacket();
                packet.Set(Protocol.Generic.Type, Protocol.Generic.SubTypeArgs, Guid.NewGuid().ToString());
                packet.AddValue(Protocol.Generic.SubTypeArgs, string.Join(" ", args));
                // Extra arguments and private data are added only when present; the receiver reads
                // a missing value as empty.
                if (extraArgs != null && extraArgs.Length > 0)
                {
                    packet.AddValue(Protocol.Generic.SubTypeExtraArgs, string.Join(" ", extraArgs));
                }

                if (data != null)
                {
                    packet.AddValue(Protocol.Generic.SubTypePrivateData, data);
                }

                string jsonRequest = packet.ToJson();
                Logger.Instance.Trace(string.Format("NotifyConsole now - productType:{0}, packet:{1}", productType, jsonRequest));
                return ProductToClient(productType).Write(jsonRequest, Protocol.Priority.High, System.Text.Encoding.UTF8, true);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotifyConsole Error - " + ex.Message);
            }

            return false;
        }
    }

    /// <summary>
    /// Keeps one client queue per session in which the named application runs, and writes to them
    /// after refreshing that set.
    /// </summary>
    public class FoldersWatcherMgr
    {
        /// <summary>
        /// baseFolder is a prefix; a session id is appended to it with no separator. For example,
        /// "C:\Q\srv" and session 2 give "C:\Q\srv2".
        /// </summary>
        public FoldersWatcherMgr(string identifierApplication, string baseFolder)
        {
            _folder = baseFolder;
            _sessionIdentifierApp = identifierApplication;
        }

        /// <summary>
        /// Builds the server folder the same way as the client folders, from baseFolder plus the
        /// current process's session id, so a client created by Write for that session writes where
        /// this server reads. It returns the started server, or null if starting fails or throws.
        /// </summary>
        public static FolderWatcher CreateServer(string baseFolder, FolderWatcher.FolderWatchHandler handler)
        {
            bool bResult = true;
            string folder = string.Empty;
            try
            {
                int sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                folder = baseFolder + sessionId.ToString();
                FolderWatcher server = new FolderWatcher(WatcherType.WatcherTypeServer, folder);
                server._folderWatchHandler += handler;
                bResult &= server.OnStart(null);

                if (bResult)
                {
                    Logger.Instance.Trace(string.Format("FolderWatchersMgr CreateServer created successfully queue:{0} for sessionID:{1}", folder, sessionId));
                    return server;
                }
                else
                {
                    Logger.Instance.Error(string.Format("FolderWatchersMgr Failed to create server queue:{0} for sessionID:{1}", folder, sessionId));
                    // On failure the handler is detached before the method returns null.
                    server._folderWatchHandler -= handler;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FolderWatchersMgr CreateServer, baseFolder:" + folder + ", Error - " + ex.Message);
            }

            return null;
        }

        private string _folder = string.Empty;
        /// <summary>
        /// The constructor always overwrites this default.
        /// </summary>
        private string _sessionIdentifierApp = "explorer";
        /// <summary>
        /// Maps a session id to the client queue for that session; it is only changed under
        /// lock(this).
        /// </summary>
        private Dictionary<int, FolderWatcher> _clients = new Dictionary<int, FolderWatcher>();
        /// <summary>
        /// Brings the client set in line with the sessions running the application, then writes.
        /// sessionID -1 writes to every client; any other value writes only to that session's
        /// client, and nothing is written if that session has no client. For example, with clients
        /// {1, 2} and current sessions {2, 3}, client 1 is stopped and removed, client 3 is
        /// created, and both 2 and 3 are written to.
        /// </summary>
        public bool Write(string text, string priority, System.Text.Encoding encoding, int sessionID = -1, bool flush = true)
        {
            bool bResult = true;
            try
            {
                // The same lock as ResetClientChannels, so a reset cannot clear _clients while the
                // set is being refreshed or written.
                lock (this)
                {
                    // refresh clients
                    int[] ids = ProcessHelper.GetAppSessionsIDs(_sessionIdentifierApp, true);
                    // Both key lists are copied with ToList when these queries are built, so the
                    // loops below can remove from and add to _clients while the queries run.
                    var newIds = ids.Except(_clients.Keys.ToList());
                    var idsNotValid = _clients.Keys.ToList().Except(ids);
                    foreach (var id in idsNotValid)
                    {
                        try
                        {
                            _clients[id].OnStop(null, null);
                        }
                        catch (Exception) { }

                        try
                        {
                            _clients.Remove(id);
                        }
                        catch (Exception) { }

                        Logger.Instance.Warn(string.Format("FolderWatchersMgr Write - Invalid session '{0}' has been cleaned.", id));
                    }

                    foreach (int id in newIds)
                    {
                        FolderWatcher fw = new FolderWatcher(WatcherType.WatcherTypeClient, _folder + id.ToString());
                        // The check reads the accumulated bResult, so after one failed start the
                        // later new sessions in this pass are not added; they count as new again
                        // on the next Write.
                        bResult &= fw.OnStart(null);
                        if (bResult)
                        {
                            _clients.Add(id, fw);
                            Logger.Instance.Trace(string.Format("FolderWatchersMgr Write - successfully created queue for sessionID:{0}", id));
                        }
                        else
                        {
                            Logger.Instance.Error(string.Format("FolderWatchersMgr Write - Failed creating queue for sessionID:{0}", id));
                        }
                    }

                    var updateClients = sessionID == -1 ? _clients : _clients.Where(x => x.Key == sessionID).ToDictionary(x => x.Key, x => x.Value);
                    foreach (KeyValuePair<int, FolderWatcher> client in updateClients)
                    {
                        // Every client is written to even after one fails; the result is true only
                        // if all writes and all starts in this call succeeded.
                        bResult &= client.Value.Write(text, priority, encoding, flush);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception makes the whole call return false, even if some clients were
                // already written to.
                Logger.Instance.Error("FolderWatchersMgr Write " + text + " to base flder:" + _folder + " Error - " + ex.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Stops and forgets every client, so the next Write creates them again for the sessions it
        /// finds. If an OnStop throws, the method returns false and _clients is not cleared.
        /// </summary>
        public bool ResetClientChannels()
        {
            try
            {
                lock (this)
                {
                    Logger.Instance.Warn(string.Format("FolderWatchersMgr ResetClientChannels  - Reseting {0} channles.", _clients.Count()));
                    foreach (var client in _clients)
                    {
                        client.Value.OnStop(null, null);
                    }
                    _clients.Clear();
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FolderWatchersMgr ResetClientChannels Error - " + ex.Message);
            }

            return false;
        }

    }
}
