/*
 * Holds shared state and helpers for setup flows, which derived classes drive through the abstract
 * On... steps. The helpers close and relaunch the product's consoles and trays, ask a listener
 * process to disable self protection through a named-event handshake, and stop the product's
 * services and processes, setting _rebootRequired when something will not stop. Other helpers
 * build SetupResult objects for a language, check free disk space, pick the required disk space by
 * brand, import a node ID from a file that is deleted after reading, and work out the default
 * install directory. ShutdownConsoles returns the console paths it closed, so a caller can
 * relaunch them later.
 */
using Jalvivik.Common.Brands;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Events2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceModel;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using static Jalvivik.ObjectModule.Protocol;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using System.Text;
using System.Threading;

namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// Setup interface class.
    /// </summary>
    public abstract partial class BaseSetup : IBaseSetup, IDisposable
    {
        protected EventWaitHandle _setupRunningEvent;
        /// <summary>
        /// Set by ShutdownProduct when services fail to stop or processes survive every kill round;
        /// nothing in this code clears it once it is set.
        /// </summary>
        protected bool _rebootRequired = false;
        protected bool _continuesSetupDone = false;

        protected ProductType _productType = ProductType.UnknownProduct;
        /// <summary>
        /// Supplies the brand, suite tag and language read by the disk-space, event, result and
        /// install-directory helpers, so it must be assigned before those helpers run.
        /// </summary>
        protected SetupProperties _setupProperties;

        protected bool _isContinuesUpgradeSetup = false;
        protected bool _createDesktopShurtcut = true;

        protected long _overAllSizeBytes = 0;
        protected long _overAllProgress = 0;
        protected bool _error;

        protected const int _progressChaseDelay = 15;
        protected const int _progressInstallDelay = 2000;

        protected SetupResult _performActionResult;

        protected bool _autoActivateFalledbackToManualKeyInsertation = false;

        protected bool _bShouldCleanPreInstalledWSA = false;

        //laterInstall info
        protected SetupHelper.LaterInstall _laterInstall;

        //wsa proxy info
        protected ProxySettingsWSA _wsaProxy;
        protected bool _newerVersionDownloaded;

        protected string _getSetupMessengerPath()
        {
            // Resolves the messenger executable next to this process's own executable by taking
            // the directory of GetSelfName and appending MessengerName.
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Jalvivik.Common.CommonHelper.GetSelfName()), Jalvivik.Common.GlobalVar.MessengerName);
        }

        public SetupProperties SetupProperties
        { get { return this._setupProperties; } }

        //Disable Self Protect.
        protected bool DisableSelfProtect()
        {
            // Stays false if anything throws; otherwise it ends as the send result, or as the wait
            // result when an event was created.
            bool ret = false;

            try
            {
                // A fresh GUID makes the event name unique per call, so a signal left from an
                // earlier request cannot satisfy this wait; the Global\ prefix places it in the
                // session-wide kernel namespace.
                String strEvent = string.Format("Global\\LogCollectDisableSelfProtect_{0}", Guid.NewGuid());

                OperationPacket op = new OperationPacket(OperationPacket.OperationID.DisableSelfProtect);

                EventWaitHandle eventHandle = Jalvivik.Common.Events.CreateNamedEvent(strEvent);
                // If the event could not be created, the packet goes out without a NamedEvent
                // value and no wait follows, so success then means only that the write worked.
                if (null != eventHandle)
                {
                    op.AddValue("NamedEvent", strEvent);
                }

                //Execute Action.
                ret = op.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, op.channelid);
                Logger.Instance.Trace(string.Format("DisableSelfProtect - WriteOnceW sendRet:{0}", ret));

                // The wait succeeds only if some process sets the named event within 5000 ms; a
                // timeout turns the return value into false even though the send worked.
                if (ret && (null != eventHandle))
                {
                    Logger.Instance.Trace("DisableSelfProtect - waiting on event:" + strEvent);
                    ret = eventHandle.WaitOne(5000);
                    Logger.Instance.Trace(string.Format("DisableSelfProtect - Wait ret:{0}", ret));
                }

                // Errors from closing the handle are swallowed so they cannot override ret.
                if (null != eventHandle)
                {
                    try
                    {
                        if (null != eventHandle)
                            eventHandle.Close();
                        eventHandle?.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("DisableSelfProtect Error - " + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// The by argument only labels log lines. Counts the running instances of the three
        /// consoles, asks each running one to shut down by launching its installed executable
        /// hidden with the shutdown argument, then waits 250 ms.
        /// </summary>
        protected List<string> ShutdownConsoles(string by)
        {
            // Returned to the caller as the list of consoles to relaunch; an exception part way
            // through returns whatever was added before it, and nothing is logged.
            List<string> listRelaunch = new List<string>();
            try
            {
                int iCountMgmtConsole = Jalvivik.Common.CommonHelper.GetNumberOfRunningInstances(GlobalVar.MangementConsoleName);
                int iCountBackupConsole = Jalvivik.Common.CommonHelper.GetNumberOfRunningInstances(GlobalVar.MangementConsoleExeBackupName);
                int iCountTuneUpConsole = Jalvivik.Common.CommonHelper.GetNumberOfRunningInstances(GlobalVar.MangementConsoleExeTuneupName);
                int iTotalConsoles = iCountMgmtConsole + iCountBackupConsole + iCountTuneUpConsole;

                Logger.Instance.Trace(string.Format("ShutdownConsoles by {0}- There are {1} running instances of MC...", by, iTotalConsoles));
                if (iTotalConsoles > 0)
                {
                    Logger.Instance.Warn("ShutdownConsoles by " + by + " - About to close UI..");

                    // Each console name is added once however many instances run; for example, two
                    // management consoles and one backup console give a list of two paths.
                    if (iCountMgmtConsole > 0)
                        listRelaunch.Add(System.IO.Path.Combine(Jalvivik.Common.Directories.GetSuiteInstallFolder(), Jalvivik.Common.GlobalVar.MangementConsoleName));
                    if (iCountBackupConsole > 0)
                        listRelaunch.Add(System.IO.Path.Combine(Jalvivik.Common.Directories.GetSuiteInstallFolder(), Jalvivik.Common.GlobalVar.MangementConsoleExeBackupName));
                    if (iCountTuneUpConsole > 0)
                        listRelaunch.Add(System.IO.Path.Combine(Jalvivik.Common.Directories.GetSuiteInstallFolder(), Jalvivik.Common.GlobalVar.MangementConsoleExeTuneupName));

                    listRelaunch.ForEach(x => Jalvivik.Common.ProcessHelper.ExecuteProcess(x, Jalvivik.Common.ManagementConsoleServices.shutdownArg, 0, ProcessWindowStyle.Hidden));

                    // Gives the consoles 250 ms to react before returning; nothing confirms that
                    // they actually exited.
                    Thread.Sleep(250);
                    Logger.Instance.Warn("ShutdownConsoles by " + by + " - Completed.");
                }
            }
            catch
            {
            }

            return listRelaunch;
        }

        /// <summary>
        /// Returns true only when a launch call reports success. When bCheckCCReady is set, the
        /// console is launched only after the Control Center answers a Ping for the console's
        /// feature.
        /// </summary>
        protected bool StartConsole(string by, string console, string args, bool bCheckCCReady)
        {
            bool bOpInvoked = false;
            bool bCCIsReady = false;

            try
            {
                Logger.Instance.Trace(string.Format("{0} - StartConsole invoked, console:{1}, args:{2}, bCheckCCReady:{3}", by, console, args, bCheckCCReady));

                if (bCheckCCReady)
                {
                    // The feature comes from the first console name found in the path, tested in
                    // the order management, tune-up, backup. A path matching none leaves
                    // UnknownFeature, which skips the ping loop and so blocks the launch.
                    FeatureType featuretype = FeatureType.UnknownFeature;

                    if (console.Contains(Jalvivik.Common.GlobalVar.MangementConsoleName))
                        featuretype = FeatureType.ProductSuiteFeature;
                    else if (console.Contains(Jalvivik.Common.GlobalVar.MangementConsoleExeTuneupName))
                        featuretype = FeatureType.TuneupFeature;
                    else if (console.Contains(Jalvivik.Common.GlobalVar.MangementConsoleExeBackupName))
                        featuretype = FeatureType.ProductBackupFeature;

                    Logger.Instance.Error(string.Format("{0} - Checking if the Control Center is ready, featureType:{1}", by, featuretype));

                    if (featuretype != FeatureType.UnknownFeature)
                    {
                        // Up to 10 attempts. A successful Ping breaks out before the 1000 ms
                        // sleep, while each failure or exception is logged with its attempt index
                        // and then followed by the sleep, so a Control Center that never answers
                        // costs about 10 seconds.
                        for (int i = 0; i < 10; i++)
                        {
                            try
                            {
                                //IMPORTANT!:The pcp param in the CProcessAuthenticationBehavior ctor is used by the FeaturesService to ask in certain situations if the client is not authenticated. Currently not used as all the features methods are not protected.
                                using (ChannelFactory<IFeaturesService> cf = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"), new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                                {
                                    // Added before CreateChannel, because endpoint behaviors take
                                    // effect on channels created after they are added.
                                    cf.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                                    IFeaturesService svc = cf.CreateChannel();
                                    if (svc != null)
                                    {
                                        // A false Ping is turned into an exception so that it
                                        // shares the logging and retry path of transport errors.
                                        bCCIsReady = svc.Ping(featuretype);
                                        if (!bCCIsReady)
                                            throw new Exception(by + " - Failed invoke the 'Ping' command to the CC.");
                                        else
                                            break;
                                    }
                                    else
                                        throw new Exception(by + "- Failed creating Features channel to the CC.");
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error(string.Format("{0} - {1}, attempt#{2}", by, ex.Message, i));
                            }
                            Thread.Sleep(1000);
                        }
                    }
                }

                // Logged at Info level only when the Control Center answered; when no check was
                // requested the flag is false, so an Error-level line is written even though the
                // launch goes ahead.
                Logger.Instance.Write(bCCIsReady ? LogTag.Info : LogTag.Error, string.Format("{0} - bCheckCCReady:{1}, Control Center is ready:{2}", by, bCheckCCReady, bCCIsReady));
                // Reached when the check was requested and every attempt failed or the feature was
                // unknown; no launch happens in that case.
                if (bCheckCCReady && !bCCIsReady)
                {
                    Logger.Instance.Error(string.Format("{0} - Starting console:Will not launch console, bCheckCCReady:{1}, bCCIsReady:{2}", by, bCheckCCReady, bCCIsReady));
                    return false;
                }
                Logger.Instance.Trace(by + " - Starting console:" + console);

                // A SYSTEM caller, detected by the lowercased user name, starts the console
                // through the logged-on user's session rather than directly.
                if (System.Environment.UserName.ToLower() == "system")
                {
                    Logger.Instance.Trace(by + " - Exeucting " + console + " by ExecuteAsLoggedUser");
                    int currentSessionId;
                    // Passes -1 as the final argument, unlike StartTrays, which passes an explorer
                    // process ID there.
                    bOpInvoked = Jalvivik.Common.ProcessHelper.ExecuteAsLoggedUser(console, args, 0, out currentSessionId, true, 0, CancellationToken.None, -1);
                }
                else
                {
                    Logger.Instance.Trace(by + " - exeucting " + console + " by Marshaling.ExecuteUnElevatedProcess");
                    try
                    {
                        // A non-SYSTEM caller tries an unelevated launch first; a false result or
                        // an exception falls back to a plain ExecuteProcess.
                        bOpInvoked = Jalvivik.Common.Marshaling.ExecuteUnElevatedProcessEx(console, args);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(by + " - Error exeucting " + console + ", Error-" + ex.Message);
                        bOpInvoked = false;
                    }

                    // The fallback's result is not stored, so the method still returns false after
                    // this call even if the process started.
                    if (!bOpInvoked)
                        Jalvivik.Common.ProcessHelper.ExecuteProcess(console, args);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("StartConsole Error: " + ex.Message, true); bOpInvoked = false;
            }

            return bOpInvoked;
        }

        /// <summary>
        /// Launches the tray with /onlogon and returns true whenever no exception escapes; the
        /// launch helpers' own results are not checked.
        /// </summary>
        protected bool StartTrays(string by)
        {
            Logger.Instance.Trace(by + " - Running trays now.");

            try
            {
                string trayPath = GlobalVar._slash + System.IO.Path.Combine(Jalvivik.Common.Directories.GetSuiteInstallFolder(), GlobalVar.TrayBinName) + GlobalVar._slash;
                string trayParams = "/onlogon";

                // One launch is made per explorer process, each passing that process's Id to
                // ExecuteAsLoggedUser; with no explorer running, the SYSTEM branch launches
                // nothing yet still returns true.
                var explorers = System.Diagnostics.Process.GetProcessesByName("explorer").Distinct().ToArray();
                if (System.Environment.UserName.ToLower() == "system")
                {
                    Logger.Instance.Trace(by + " - Exeucting " + trayPath + ", " + trayParams + " ExecuteAsLoggedUser");

                    foreach (var exp in explorers)
                    {
                        int currentSessionId;
                        // As SYSTEM the tray is not started directly: the uninstall executable is
                        // run in the user's context with /CreateUnElevateProcess followed by the
                        // tray path and parameters.
                        Jalvivik.Common.ProcessHelper.ExecuteAsLoggedUser(System.IO.Path.Combine(Jalvivik.Common.Directories.GetSuiteInstallFolder(), GlobalVar.UninstallExeName), "/CreateUnElevateProcess /" + trayPath + " /" + trayParams
                            , 0, out currentSessionId, false, 5, CancellationToken.None, exp.Id);
                    }
                }
                else
                {
                    Logger.Instance.Trace(by + " - Exeucting " + trayPath + "," + trayParams + " by Marshaling.ExecuteUnElevatedProcess");
                    bool bOpInvoked = false;
                    try
                    {
                        bOpInvoked = Jalvivik.Common.Marshaling.ExecuteUnElevatedProcessEx(trayPath, trayParams);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(by + " - Error exeucting " + trayPath + "," + trayParams + ", Error-" + ex.Message);
                    }

                    // If the unelevated launch failed or threw, the tray is started with a plain
                    // process launch instead.
                    if (!bOpInvoked)
                        Jalvivik.Common.ProcessHelper.ExecuteProcess(trayPath, trayParams);
                }

                return true;
            }
            catch (Exception ex)
            { Logger.Instance.Error(string.Format("{0} - Error running trays:{1}, Error:{2}", by, ex, ex.Message)); }

            return false;
        }

        /// <summary>
        /// Closes the consoles, stops the services and kills every running process whose executable
        /// lies under the root install folder, retrying the kills. Returns false only on an
        /// unexpected exception; partial failure is reported through _rebootRequired.
        /// </summary>
        private bool ShutdownProduct()
        {
            try
            {
                Logger.Instance.Trace("ShutdownProduct - WSAUpgradeMark - Shutting down consoles");

                //Shutdown Consoles, including hardcore close.
                if (this._runningConsoles.Count == 0)
                    this._runningConsoles = ShutdownConsoles(SetupType.WSAUpdate.ToString() + "-OnTop");
                else
                    ShutdownConsoles(SetupType.WSAUpdate.ToString() + "-OnTop");

                //Stop Product Services
                Logger.Instance.Trace("ShutdownProduct - WSAUpgradeMark - Stopping product services...");
                // StopProductServices is given 180; if it reports failure, the method carries on
                // anyway and only flags a reboot.
                if (!Jalvivik.Common.ServiceHelper.StopProductServices(180))
                {
                    Logger.Instance.Warn("ShutdownProduct - WSAUpgradeMark - Reboot is required because not all services were closed.");
                    _rebootRequired = true;
                }
                Logger.Instance.Trace("ShutdownProduct - WSAUpgradeMark - Stopping product services completed");

                //Kill Product Processes
                string pp = Jalvivik.Common.Directories.GetRootInstallFolder();
                List<string> processNames = null;

                // Every .exe anywhere under the install tree supplies a candidate process name, so
                // matching is by file name without extension; for example, bin\svc.exe and
                // tools\svc.exe both become svc.
                processNames = Directory.GetFiles(pp, "*.exe", SearchOption.AllDirectories).ToList<string>();
                for (int i = 0; i < processNames.Count(); i++)
                {
                    processNames[i] = Path.GetFileNameWithoutExtension(processNames[i]);
                }
                // Names with no running process are dropped here; a process that exits before the
                // later lookup simply yields no IDs.
                processNames.RemoveAll(x => Process.GetProcessesByName(x).Length == 0);//Remove processes which are not running.

                // Serializing the list for the log is wrapped so that a serializer failure cannot
                // stop the shutdown.
                try { Logger.Instance.Trace(string.Format("ShutdownProduct - WSAUpgradeMark - There are {0} process names to kill:{1}", processNames.Count, NewtonsoftHelper.SerializesObject(processNames))); }
                catch { }

                List<Int32> listPids = new List<Int32>();
                Process[] ProcessToKill = null;

                foreach (string p in processNames)
                {
                    ProcessToKill = Process.GetProcessesByName(p);
                    if (ProcessToKill != null && ProcessToKill.Count<Process>() > 0)
                    {
                        foreach (Process pro in ProcessToKill)
                        {
                            Logger.Instance.Trace(string.Format("ShutdownProduct - WSAUpgradeMark - Process:{0}, ID:{1} should be killed.", p, pro.Id));
                            listPids.Add(pro.Id);
                        }

                    }
                }
                // Distinct removes PIDs listed twice when two files share one name, as in the svc
                // example, since each copy of the name returned the same processes.
                listPids = listPids.Distinct().ToList();

                Logger.Instance.Trace(string.Format("ShutdownProduct - WSAUpgradeMark - There are {0} process IDs to kill.", listPids.Count));

                List<int> badIDs = new List<int>();
                // Lowercased once so that the prefix test below ignores case. With pp equal to
                // c:\program files\x, a process at C:\Program Files\X\bin\svc.exe stays a
                // candidate, while another svc.exe outside that folder is excluded.
                pp = pp.ToLower();

                foreach (int pid in listPids)
                {
                    try
                    {
                        // WMI supplies each PID's full executable path. A failed query, or a null
                        // path whose ToString throws, excludes the PID; a PID whose query returns
                        // no row is kept.
                        using (ManagementObjectSearcher Sear = new ManagementObjectSearcher(string.Format("select ExecutablePath from Win32_Process where ProcessId='{0}'", pid)))
                            foreach (ManagementObject obj in Sear.Get())
                            {
                                if (!obj["ExecutablePath"].ToString().ToLower().StartsWith(pp))
                                {
                                    badIDs.Add(pid);
                                    Logger.Instance.Warn("ShutdownProduct - WSAUpgradeMark - " + obj["ExecutablePath"].ToString() + " is not our product process, ignored.");
                                }
                            }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(string.Format("ShutdownProduct - WSAUpgradeMark - Failed to get the 'ExecutablePath' of process id:{0}, Error:{1}, Reboot is required because of that.", pid, ex.Message), true);
                        badIDs.Add(pid);
                    }
                }

                //Remove Bad Ids from Killing candidate
                listPids.RemoveAll(x => badIDs.Contains(x));

                // The running setup process is never killed, even when it was started from inside
                // the install folder.
                try { listPids.Remove(Process.GetCurrentProcess().Id); } catch { }

                Logger.Instance.Trace(string.Format("ShutdownProduct - WSAUpgradeMark - There are {0} process IDs to kill after removing bad ids.", listPids.Count));

                // Up to 5 kill rounds. Each round retries only the PIDs that failed in the
                // previous one, with a 5000 ms pause between rounds.
                for (int m = 0; m < 5; m++)
                {
                    badIDs.Clear();
                    foreach (int pid in listPids)
                    {
                        try
                        {
                            Logger.Instance.Warn(string.Format("ShutdownProduct - WSAUpgradeMark - Killing process {0} now...", pid));
                            Process.GetProcessById(pid).Kill();
                            Thread.Sleep(50);
                        }
                        catch (ArgumentException ex)
                        { Logger.Instance.Warn(string.Format("ShutdownProduct - WSAUpgradeMark - Failed to kill process id:{0} because it is seems to be running anymore, Error:{1}", pid, ex.Message), true); }
                        catch (Exception ex)
                        {
                            // An ArgumentException, caught above, counts as the process having
                            // already exited and is not retried. Any other failure is retried only
                            // if the process name can still be read, which shows the process still
                            // exists.
                            string procName = "";
                            try { procName = Process.GetProcessById(pid).ProcessName; } catch { }
                            Logger.Instance.Error(string.Format("ShutdownProduct - WSAUpgradeMark - Failed to kill process id:{0}, Name:{1}, Error:{2}", pid, procName, ex.Message), true);

                            if (!string.IsNullOrEmpty(procName))
                            {
                                Logger.Instance.Error(string.Format("ShutdownProduct - WSAUpgradeMark - Process ID:{0} was added as a bad process", pid));
                                badIDs.Add(pid);
                            }
                        }
                    }

                    if (badIDs.Count() == 0)
                    {
                        Logger.Instance.Trace("ShutdownProduct - WSAUpgradeMark - All processes were killed successfully.");
                        break;
                    }
                    else
                    {
                        Logger.Instance.Warn(string.Format("ShutdownProduct - WSAUpgradeMark - There are {0} we could not kill, attempt#{1}", badIDs.Count, m));

                        // The next round works only on the failures; for example, 8 PIDs with 2
                        // failures leave a list of 2 for round two.
                        listPids = new List<Int32>(badIDs);
                        Thread.Sleep(5000);
                    }
                }

                // badIDs holds the failures of the last round that ran; if round five still fails,
                // those processes stay alive and a reboot is flagged.
                if (badIDs.Count() > 0)
                {
                    Logger.Instance.Warn(string.Format("ShutdownProduct - WSAUpgradeMark - We could not kill {0} processes,  Reboot is required because of that.", badIDs.Count));
                    _rebootRequired = true;
                }

                return true;
            }
            catch (Exception ex)
            { Logger.Instance.Warn("ShutdownProduct - WSAUpgradeMark - Error:" + ex.Message); }

            return false;
        }

        /// <summary>
        /// Steps that each concrete setup implements; this class supplies only the shared state and
        /// helpers they use.
        /// </summary>
        public abstract Dictionary<string, SetupResult> OnCheckPreRequisites();
        public abstract SetupResult OnUninstallCompetitors(List<object> data, Action<SetupCallBackItem> CallBack);
        public abstract SetupResult OnCheckCompetitors(Action<SetupCallBackItem> CallBack, out List<object> data, out InstalledType installedType);
        public abstract SetupResult OnCheckNewerVersion(Action<SetupCallBackItem> CallBack);
        public abstract SetupResult OnComplete(bool rebootingNow, bool launchApp);
        public abstract SetupResult OnPerformAction(Action<SetupCallBackItem> CallBack);
        public abstract SetupResult OnStart(string[] args, out SetupAssests setupAssests);
        public abstract Dictionary<string, SetupResult> OnCheckSpecialCases();
        public abstract SetupResult onRequestContinuesSetup(bool install);

        private bool _disposed = false;

        //Enums translation.
        protected Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID SetupTypeToEventFeatureID()
        {
            // Install and WSAUpdate both report as Install, Upgrade reports as ContentUpdate, and
            // every other setup type reports as Unknown.
            if (_setupType == SetupType.Install)
                return Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.Install;
            else if (_setupType == SetupType.Upgrade)
                return Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.ContentUpdate;
            else if (_setupType == SetupType.WSAUpdate)
                return Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.Install;
            else
                return Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.Unknown;
        }

        /// <summary>
        /// The result depends on the brand and, for the NordeVik and BraviFen brands, on the suite
        /// tag; _setupType is not read.
        /// </summary>
        protected long SetupTypeToRequiredFreeDiskSpace()
        {
            try
            {
                if (_setupProperties.Brand == Brands.Belnetia)
                    return 629145600;
                else if (_setupProperties.Brand == Brands.NordeVik || _setupProperties.Brand == Brands.BraviFen)
                {
                    if (_setupProperties.SuiteTag == SuiteTypeTag.ISS || _setupProperties.SuiteTag == SuiteTypeTag.OnlineBackup || _setupProperties.SuiteTag == SuiteTypeTag.WARP || _setupProperties.SuiteTag == SuiteTypeTag.MacSpecific)
                        return 209715200;
                    else
                        return 314572800;
                }
                else
                {
                    // Unknown brands, and any exception such as unset setup properties, fall back
                    // to the largest value this method returns.
                    Logger.Instance.Error("SetupTypeToRequiredFreeDiskSpace - Unsupported brand:" + _setupProperties.Brand, true);
                    return 1073741824;
                }
            }
            catch (Exception ex)
            { Logger.Instance.Error("SetupTypeToRequiredFreeDiskSpace - Error:" + ex.Message, true); }

            return 1073741824;
        }

        // Utility Methods
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing, because _disposed is set after the first one.
            if (!this._disposed)
            {
                ///<summary>
                ///disposing is strange param - so the base class knows it is called via the Dispose and not the destructor
                /// That way we can release only our reources - the unmanaged are released by .NET
                ///</summary>
                Logger.Instance.Warn("Base Setup Dispose invoked.");

                if (disposing)
                {
                    // release our managed resources 
                    this._pkgList.Clear();
                }
            }

            this._disposed = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            // SuppressFinalize tells the runtime not to run a finalizer for this object, since
            // cleanup has already run.
            GC.SuppressFinalize(this);
        }

        protected string GetUpdateAction()
        {
            return Jalvivik.Common.SupportArticles.v13tov14(this._setupProperties.Lang);
        }

        public string _getFriendllyUninstaller()
        {
            // The folder is chosen by OS bitness, not process bitness: on 64-bit Windows the
            // result is _currLocation combined with Externals\x64\setup.exe, even when called from
            // a 32-bit process.
            string setupPath = Environment.Is64BitOperatingSystem ? @"Externals\x64\setup.exe" : @"Externals\x86\setup.exe";
            string res = System.IO.Path.Combine(this._currLocation, setupPath);
            Logger.Instance.Trace(string.Format("OnUninstallCompetitors - This is a Friendly competitor , will use uninstaller from: " + res));
            return res;
        }

        protected bool StoreActivationCode(ProductType productType, string activationKey)
        {
            try
            {
                // An empty or null key throws into the catch below, so the method logs and returns
                // false without touching the registry.
                if (string.IsNullOrEmpty(activationKey))
                    throw new ArgumentException("Activation cannot be empty or null.");

                string uninstalKey = Jalvivik.ObjectModule.Common.OMCommon.ProductTypeToUninstallKey(productType);
                // A product type with no uninstall-key mapping gives an empty key and a false
                // result; otherwise the registry helper's result is returned.
                if (!string.IsNullOrEmpty(uninstalKey))
                {
                    return Jalvivik.Common.RegHelper.SetValue(uninstalKey, Jalvivik.Common.GlobalVar.ActivationCodeRegKey, activationKey);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("StoreActivationCode Error - {0}, productType:{1}", ex.Message, productType));
            }

            return false;
        }

        /// <summary>
        /// Builds a result with its error title for an explicit setup type. If the constructor
        /// throws, null is returned; if only the title lookup throws, the result is returned
        /// without a title.
        /// </summary>
        protected SetupResult _getSetupResult(SetupType type, string langCode = "")
        {
            SetupResult res = null;
            try
            {
                res = new SetupResult(langCode);
                res.ErrorTitle = SetupResult.GetSetupErrorTitle(type, langCode);
            }
            catch (Exception ex)
            { Logger.Instance.Error("_getSetupResult Error - " + ex.Message); }

            return res;
        }

        protected Dictionary<string, SetupResult> _getSetupResults(string langCode)
        {
            Dictionary<string, SetupResult> result = new Dictionary<string, SetupResult>();
            // The single entry is keyed by the language code, so a null code throws from the
            // dictionary indexer, and nothing here catches it.
            result[langCode] = _getSetupResult(langCode);
            return result;
        }

        /// <summary>
        /// Works like the typed overload but takes the title from the current _setupType.
        /// </summary>
        protected SetupResult _getSetupResult(string langCode = "")
        {
            SetupResult res = null;
            try
            {
                res = new SetupResult(langCode);
                res.ErrorTitle = SetupResult.GetSetupErrorTitle(this._setupType, langCode);
            }
            catch (Exception ex)
            { Logger.Instance.Error("_getSetupResult Error - " + ex.Message); }

            return res;
        }

        protected SetupResult _getSetupResult(bool ok, string langCode = "")
        {
            var res = _getSetupResult(langCode);
            res.ResultOk = ok;
            return res;
        }

        protected bool _checkFreeDiskSpace(string folder, long desiredDiskSpace)
        {
            try
            {
                // Free space is read for the root of the folder's path, so any folder on the same
                // volume gives the same figure.
                long freeDiskSpaceBytes = Jalvivik.Common.DirectoryHelper.GetTotalFreeSpace(System.IO.Path.GetPathRoot(folder));
                Logger.Instance.Trace(string.Format("_checkFreeDiskSpace - folder: {0} , FreeDiskSpaceBytes {1}", folder, freeDiskSpaceBytes));

                // A shortage is reported only for a real value below the target: 100 MB free
                // against 300 MB desired fails, while a helper result of -1 passes against any
                // desired size.
                if ((freeDiskSpaceBytes != -1) && (freeDiskSpaceBytes < desiredDiskSpace))
                {
                    Logger.Instance.Error(string.Format("_checkFreeDiskSpace - Not enough free disk space , folder: {0} , FreeDiskSpaceBytes {1}", folder, freeDiskSpaceBytes));
                    return false;
                }
            }
            catch (Exception ex)
            { Logger.Instance.Error("_checkFreeDiskSpace Error - " + ex.Message); }
            // Exceptions also end here, so any failure to measure the disk counts as enough space.
            return true;
        }

        protected SetupResult _checkFreeDiskSpacEx(string folder, long desiredDiskSpace)
        {
            // Starts from a default result for the current setup type and changes it only when
            // space is short.
            SetupResult res = this._getSetupResult();

            if (!_checkFreeDiskSpace(folder, desiredDiskSpace))
            {
                res.ErrorTitle = ResourceMgr.Instance.GetStringValue("JID_NotEnoughDiskSpace");

                string strRequiredDiskSpace;
                // If the size cannot be formatted, the message uses the fixed required-space
                // string instead of the tokenized one.
                try { strRequiredDiskSpace = Jalvivik.Common.DirectoryHelper.BytesToUnitDescription(desiredDiskSpace); } catch { strRequiredDiskSpace = ""; }

                if (!string.IsNullOrEmpty(strRequiredDiskSpace))
                    strRequiredDiskSpace = ResourceMgr.Instance.GetTokendStringValue("JID_RequiredDiskSpaceDynamic2", new List<string>() { strRequiredDiskSpace });
                else
                    strRequiredDiskSpace = ResourceMgr.Instance.GetStringValue("JID_RequiredDiskSpace2");

                res.AddDescription(strRequiredDiskSpace);
                res.AddDescription(ResourceMgr.Instance.GetStringValue("JID_FreeDiskSpace2"));
                // The shortage is flagged as a soft failure with ShowRetryButton set, and the
                // primary button is relabeled Close.
                res.ResultOk = false;
                res.SoftFail = true;
                res.ShowRetryButton = true;
                res.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
            }

            return res;
        }

        protected string _getImportedNodeID()
        {
            StringBuilder sb = null;
            string sbPath = string.Empty;

            try
            {
                // The file is read from the legacy stored-data folder and deleted in finally
                // whether or not the import succeeds, so a later call normally finds nothing.
                sbPath = Path.Combine(Jalvivik.Common.Directories.GetLegacyStoredDataFolder(), "nodeid.txt");

                if (!File.Exists(sbPath))
                {
                    Logger.Instance.Trace("_getImportedNodeID - no file to import.");
                    return null;
                }

                sb = new StringBuilder(1024);
                // Reads key ID from section NODE in INI format into a 1024-character buffer; a
                // missing key gives the empty default and so takes the zero-length path.
                Jalvivik.Common.Marshaling.GetPrivateProfileString("NODE", "ID", string.Empty, sb, 1024, sbPath);

                if (sb.Length == 0)
                {
                    Logger.Instance.Warn("_getImportedNodeID - imported with zero length.");
                    return null;
                }

                Logger.Instance.Trace(string.Format("_getImportedNodeID - {0} imported.", sb));

                // Only the text before the first '|' is parsed; for
                // 1b4e28ba-2fa1-11d2-883f-0016d3cca427|extra, the result is that GUID in lowercase
                // hyphenated form.
                string[] sbs = sb.ToString().Split(new char[] { '|' });
                if (sbs == null || sbs.Count() == 0)
                    return null;

                Guid id;
                try
                {
                    id = Guid.Parse(sbs[0]);

                    Logger.Instance.Trace(String.Format("_getImportedNodeID Imported - {0}", id.ToString()));
                    // Success and failure each submit a stream event whose name carries the
                    // imported value, with the suite description and language from the setup
                    // properties.
                    EventsMgr2.SubmitStreamEvent(EventComponentID.Setup, SetupTypeToEventFeatureID(), SetupEvent.ImportNodeID_ + id.ToString() + "-Success", Jalvivik.Common.SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag), _setupProperties.Lang, Jalvivik.Common.GlobalVar.Hours.OneMonth, false);
                    return id.ToString();
                }
                catch (Exception ex)
                {
                    EventsMgr2.SubmitStreamEvent(EventComponentID.Setup, SetupTypeToEventFeatureID(), SetupEvent.ImportNodeID_ + sb.ToString() + "-Failed", Jalvivik.Common.SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag), _setupProperties.Lang, Jalvivik.Common.GlobalVar.Hours.OneMonth, false);
                    Logger.Instance.Warn(string.Format("_getImportedNodeID - {0} is not a valid GUID, {1}, Error - {2}", sbs[0], sb, ex.Message));
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_getImportedNodeID Error - " + ex.Message);
                return null;
            }
            finally
            {
                // Deleting the file and clearing the buffer swallow their own errors, so they
                // cannot replace the return value.
                try { File.Delete(sbPath); } catch { }
                try { sb?.Clear(); sb = null; } catch { }
            }
        }

        /// <summary>
        /// Prefers the current root install folder, then the stored target setting, then
        /// %ProgramFiles% plus the brand folder. For non-NordeVik brands, the company folder is
        /// appended unless the path already names the company.
        /// </summary>
        private string _getDefaultInstallDirectory()
        {
            string privateInstallFolder = Jalvivik.Common.Directories.GetRootInstallFolder();
            if (string.IsNullOrEmpty(privateInstallFolder))
            {
                privateInstallFolder = _getStoredSetting(SetupHelper.TargetInstallDirectory);
            }

            string returnValue = "";
            // The brand test ignores case, and only NordeVik skips the company-folder step below.
            if (_setupProperties.Brand.ToLower() == Jalvivik.Common.Brands.Brands.NordeVik.ToLower())
            {
                returnValue = (!string.IsNullOrEmpty(privateInstallFolder) ? privateInstallFolder : System.IO.Path.Combine(System.Environment.ExpandEnvironmentVariables("%ProgramFiles%"), Jalvivik.Common.GlobalVar.BRAND_NAME_NO_SPACES));
            }
            else
            {
                returnValue = (!string.IsNullOrEmpty(privateInstallFolder) ? privateInstallFolder : System.IO.Path.Combine(System.Environment.ExpandEnvironmentVariables("%ProgramFiles%"), Jalvivik.Common.GlobalVar.OVERALL_BRAND_NAME_NO_SPACES));

                // The company-name test ignores case and accepts either the spaced or the unspaced
                // name, so a stored path that already contains it is not extended again.
                if (!returnValue.ToLower().Contains(Jalvivik.Common.GlobalVar.HardCodedNordeVikCompanyName.ToLower())
                    && !returnValue.ToLower().Contains(Jalvivik.Common.GlobalVar.HardCodedNordeVikCompanyNameNoSpaces.ToLower()))
                {
                    returnValue = System.IO.Path.Combine(returnValue, Jalvivik.Common.GlobalVar.HardCodedNordeVikCompanyNameNoSpaces);
                }
            }
            // EndsWith here is case-sensitive; a path ending in IntallFolderSuffix has exactly
            // that many trailing characters cut, so X followed by the suffix becomes X.
            if (returnValue.EndsWith(Jalvivik.Common.GlobalVar.IntallFolderSuffix))
            {
                returnValue = returnValue.Substring(0, returnValue.Length - Jalvivik.Common.GlobalVar.IntallFolderSuffix.Length);
            }

            return returnValue;
        }

        private bool _unsupportedOSWarnned;
    }
}
