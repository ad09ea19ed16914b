/*
 * Drives the uninstall of an installed suite through the setup hooks, where OnPerformAction does
 * the removal and the other hooks either delegate to base helpers or return stock results.
 * OnPerformAction picks the packages to remove from the suite tag, adds the core package, tags
 * them with extra arguments and hands them to a thread pool worker. While the worker optionally
 * backs up product data and runs the package uninstallers, the calling thread raises progress
 * through the callback until the worker signals an auto-reset event. Both threads share
 * _rebootRequired and _progressUninstallDelay, and the result is built only after that signal or
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Setup;
using static Jalvivik.ObjectModule.SetupHelper;

namespace Jalvivik.Setup.SetupFeatures
{
    /// <summary>
    /// Setup step for SetupType.Uninstall; every hook reads the object returned by Clone in the
    /// constructor rather than the instance the caller passed in.
    /// </summary>
    public class SuiteUninstall : BaseSetup
    {
        #region Methods

        #region Public Methods

        /// <summary>
        /// Builds the package list without uninstalling anything: the same six items for every
        /// suite tag, plus the VPN item for TotalPro and TotalPremium. Unlike the list in
        /// OnPerformAction, it holds no core package item and adds no /KeepWSA or /Repair
        /// arguments.
        /// </summary>
        public List<UninstallPkgItem> GetAllInstalledPackages()
        {
            var installedComp = new List<UninstallPkgItem>
            {
                UninstallMgr.GetAntiVirusUninstallPkgItem(),
                UninstallMgr.GetWebFltUninstallPkgItem(),
                UninstallMgr.GetTuneupUninstallPkgItem(),
                UninstallMgr.GetBackupUninstallPkgItem(),
                UninstallMgr.GetTuneupSAUninstallPkgItem(),
                UninstallMgr.GetBackupSAUninstallPkgItem(),
            };

            if ((_setupProperties.SuiteTag == SuiteTypeTag.TotalPro) || (_setupProperties.SuiteTag == SuiteTypeTag.TotalPremium))
            {
                installedComp.Add(UninstallMgr.GetVPNUninstallPkgItem());
            }

            return installedComp;
        }

        #endregion Public Methods

        #region CTor

        public SuiteUninstall(SetupProperties setupProperties)
        {
            _setupProperties = setupProperties.Clone();
        }

        #endregion CTor

        #endregion Methods

        #region ISetup Implements

        public override SetupResult OnStart(string[] args, out SetupAssests setupAssests)
        {
            return _onStart(SetupType.Uninstall, args, out setupAssests);
        }

        /// <summary>
        /// No uninstall-specific special cases are checked; the generic result set for the current
        /// language is returned.
        /// </summary>
        public override Dictionary<string, SetupResult> OnCheckSpecialCases()
        {
            Logger.Instance.Trace("OnCheckSpecialCases - Invoked.");
            return _getSetupResults(_setupProperties.Lang);
        }

        /// <summary>
        /// Same generic result set as OnCheckSpecialCases; no prerequisites are tested during
        /// uninstall.
        /// </summary>
        public override Dictionary<string, SetupResult> OnCheckPreRequisites()
        {
            Logger.Instance.Trace("OnCheckPreRequisites - Invoked.");
            return _getSetupResults(_setupProperties.Lang);
        }

        /// <summary>
        /// Competitor detection is not run when uninstalling: data stays null, installedType is
        /// None, and ResultOk is forced to false on an otherwise default result.
        /// </summary>
        public override SetupResult OnCheckCompetitors(Action<SetupCallBackItem> CallBack, out List<object> data, out InstalledType installedType)
        {
            Logger.Instance.Trace("OnCheckCompetitors - Invoked.");
            data = null;
            installedType = InstalledType.None;

            var setupResult = _getSetupResult(string.Empty);
            setupResult.ResultOk = false;
            return setupResult;
        }

        /// <summary>
        /// Nothing is removed here; data and CallBack are ignored and a default result is returned.
        /// </summary>
        public override SetupResult OnUninstallCompetitors(List<object> data, Action<SetupCallBackItem> CallBack)
        {
            Logger.Instance.Trace("OnUninstallCompetitors - Invoked.");
            return _getSetupResult(string.Empty);
        }

        /// <summary>
        /// No version comparison is made; like OnCheckCompetitors, it returns a default result with
        /// ResultOk set to false.
        /// </summary>
        public override SetupResult OnCheckNewerVersion(Action<SetupCallBackItem> CallBack)
        {
            Logger.Instance.Trace("OnCheckNewerVersion - Invoked.");
            var setupResult = _getSetupResult(string.Empty);
            setupResult.ResultOk = false;
            return setupResult;
        }

        /// <summary>
        /// Runs the uninstall and blocks until it ends, reporting progress through CallBack on the
        /// calling thread. It sends a 0% callback, stops self-protection, consoles and the watcher
        /// service, and builds and tags the package list. It then queues the worker, animates
        /// progress until the worker signals, waits for the data folder deletion and runs progress
        /// up to 99. Finally it sets reboot state, button names and the 100% and completion
        /// callbacks. An exception in the main steps becomes an unknown-error result, but the
        /// finishing steps still run.
        /// </summary>
        public override SetupResult OnPerformAction(Action<SetupCallBackItem> CallBack)
        {
            var setupResult = _getSetupResult(string.Empty);
            var callbackItem = new SetupCallBackItem();

            // Auto-reset and initially unsignaled; the worker sets it once after every package has
            // run, and WaitAny in the progress loop returns 0 when that happens.
            var progressEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

            var bSupportCuncurrentUninstall = false;
            try
            {
                Logger.Instance.Trace("OnPerformAction - Invoked");
                // The final callbacks choose failure or success from whether ErrMsg is still
                // empty, so it starts empty here.
                callbackItem.Progress = 0.ToString();
                callbackItem.Result = Result.Pending;
                callbackItem.Status = Status.Running;
                callbackItem.ErrMsg = string.Empty;
                callbackItem.DisTitle = ResourceMgr.Instance.GetValue("JID_UnInstallStatus");
                callbackItem.DisMsg = ResourceMgr.Instance.GetValue("JID_UnInstalling");
                CallBack(callbackItem);

                // Self-protection, open consoles and the watcher service are handled before any
                // package uninstaller starts; an exception from any of them skips the uninstall
                // and goes to the catch below.
                DisableSelfProtect();
                ShutdownConsoles($"{SetupType.Uninstall.ToString()}-OnPerformAction");
                ServiceHelper.StopService(GlobalVar.WATCHER_SRV_NAME);

                #region Assemble uninstallation packages

                // installedComp is what gets uninstalled; tuneupLast items are never uninstalled
                // here, only checked for whether another product is still installed.
                var installedComp = new List<UninstallPkgItem>();
                var tuneupLast = new List<UninstallPkgItem>();
                var bHaveOtherProductInstalled = false;

                // The suite tag picks the packages and the base progress delay in milliseconds.
                // For example, AvMw64 removes the antivirus and WebFlt packages and checks the
                // standalone tune-up and backup items, with 650 ms. A tag not listed adds nothing
                // here, so only the core package is removed and the delay keeps its earlier value.
                switch (_setupProperties.SuiteTag)
                {
                    case SuiteTypeTag.AvMw64:
                        installedComp.Add(UninstallMgr.GetAntiVirusUninstallPkgItem());
                        installedComp.Add(UninstallMgr.GetWebFltUninstallPkgItem());
                        tuneupLast.Add(UninstallMgr.GetTuneupSAUninstallPkgItem());
                        tuneupLast.Add(UninstallMgr.GetBackupSAUninstallPkgItem());
                        _progressUninstallDelay = 650;
                        break;

                    case SuiteTypeTag.Tp:
                    case SuiteTypeTag.TpDlp:
                    case SuiteTypeTag.Tm:
                    case SuiteTypeTag.TotalPro:
                    case SuiteTypeTag.TotalPremium:
                    case SuiteTypeTag.MaxSecurity:
                        installedComp.Add(UninstallMgr.GetAntiVirusUninstallPkgItem());
                        installedComp.Add(UninstallMgr.GetWebFltUninstallPkgItem());
                        installedComp.Add(UninstallMgr.GetTuneupUninstallPkgItem());
                        installedComp.Add(UninstallMgr.GetBackupUninstallPkgItem());
                        tuneupLast.Add(UninstallMgr.GetTuneupSAUninstallPkgItem());
                        tuneupLast.Add(UninstallMgr.GetBackupSAUninstallPkgItem());
                        if (_setupProperties.SuiteTag == SuiteTypeTag.TotalPro ||
                            _setupProperties.SuiteTag == SuiteTypeTag.TotalPremium)
                        {
                            installedComp.Add(UninstallMgr.GetVPNUninstallPkgItem());
                        }
                        _progressUninstallDelay = 1000;
                        break;

                    // Standalone tune-up removes only its own package and treats an installed
                    // antivirus item as another product, which later adds /Repair.
                    case SuiteTypeTag.TuneupSA:
                        installedComp.Add(UninstallMgr.GetTuneupSAUninstallPkgItem());
                        tuneupLast.Add(UninstallMgr.GetAntiVirusUninstallPkgItem());
                        _progressUninstallDelay = 500;
                        break;

                    // BackupSA leaves tuneupLast empty and sets bHaveOtherProductInstalled
                    // directly from the antivirus item's install type.
                    case SuiteTypeTag.BackupSA:
                        installedComp.Add(UninstallMgr.GetBackupSAUninstallPkgItem());
                        bHaveOtherProductInstalled =
                            UninstallMgr.GetAntiVirusUninstallPkgItem().Installtype != InstalledType.Unknown;
                        _progressUninstallDelay = 1000;
                        break;
                }

                // The core package is appended for every suite tag, so it is always the last item
                // in the list.
                installedComp.Add(UninstallMgr.GetCorePkgUninstallPkgItem());

                // With KeepWSA in the arguments, the first WSA item gets /KeepWSA, with a space
                // only when it already has arguments: empty becomes '/KeepWSA' and 'X' becomes 'X
                // /KeepWSA'. If there is no WSA item, nothing changes.
                if (SetupArgs.CDLP.KeepWSA(_args))
                {
                    var wsaUninstallationItem = installedComp.Where(x => x.PkgName == Jalvivik.ObjectModule.SetupHelper.PkgName.WSA).FirstOrDefault();

                    if (wsaUninstallationItem != null)
                    {
                        Logger.Instance.Warn("OnPerformAction - KeepWSA arg present, will not uninstall WSA.");

                        if (!String.IsNullOrEmpty(wsaUninstallationItem.UninstallArgs))
                        {
                            wsaUninstallationItem.UninstallArgs += " ";
                        }
                        wsaUninstallationItem.UninstallArgs += "/KeepWSA";
                    }
                }

                // Any tuneupLast item whose install type is not Unknown counts as another
                // installed product; the loop does not stop early, so each such item is logged.
                foreach (var item in tuneupLast)
                {
                    if (item.Installtype != InstalledType.Unknown)
                    {
                        bHaveOtherProductInstalled = true;
                        Logger.Instance.Warn(String.Format("OnPerformAction - other product '{0}'is also installed, deactivate should not be called",
                            item.PkgName));
                    }
                }

                // When another product stays installed, every item, core package included, gets
                // /Repair under the same separator rule, so '/KeepWSA' becomes '/KeepWSA /Repair'.
                if (bHaveOtherProductInstalled)
                {
                    installedComp.ForEach(x =>
                    {
                        x.UninstallArgs += (String.IsNullOrEmpty(x.UninstallArgs) ? "/Repair" : " /Repair");
                    });
                }

                // Logging only. Because args starts as a line break it is never empty, so each
                // package line is preceded by an extra blank line. Any failure here is swallowed
                // so logging cannot stop the uninstall.
                try
                {
                    var args = "\r\n";
                    foreach (var pkg in installedComp)
                    {
                        if (!String.IsNullOrEmpty(args))
                        { args += "\r\n"; }
                        args += String.Format("\t{0}-{1}", pkg.PkgName, pkg.UninstallArgs);

                    }
                    args += "\r\n";
                    Logger.Instance.Warn("Uninstall - Packages arguments:" + args);
                }
                catch { }

                #endregion Assemble uninstallation packages


                Logger.Instance.Warn("Uninstall - Progress delay time: " + this._progressUninstallDelay.ToString());

                //Kick off the actual uninstaller packages to do the uninstall.
                var th = ThreadPool.QueueUserWorkItem(state =>
                {
                    Logger.Instance.Warn("Uninstall thread is running...");

                    _rebootRequired = true; //Always assume successfull uninstall has been done.
                    // With _backupProductData set, the packaged uninstaller runs hidden, with a
                    // backup argument chosen by suite tag and GlobalVar.BackupProductDataTimeoutMS
                    // as its timeout, before any package is removed.
                    if (_backupProductData)
                    {
                        var bkArg = "/BackupProductData";

                        if (_setupProperties.SuiteTag == SuiteTypeTag.TuneupSA)
                        {
                            bkArg = "/BackupSATuneupData";
                        }
                        else if (_setupProperties.SuiteTag == SuiteTypeTag.BackupSA)
                        {
                            bkArg = "/BackupSABackupData";
                        }

                        Logger.Instance.Trace("Uninstall- Backing up product data :'" + bkArg +
                                              "' now...");

                        ProcessHelper.ExecuteProcess(UninstallMgr.GetPackagedUninstaller(), bkArg, GlobalVar.BackupProductDataTimeoutMS, ProcessWindowStyle.Hidden);

                        Logger.Instance.Trace("Uninstall - Backing up product data completed");
                    }


                    // Parallel path: every package except Watcher items runs in its own Task.
                    // After all of them finish, the Watcher items go through UninstallPkgsEx. Any
                    // exception is logged and the worker still signals completion.
                    if (bSupportCuncurrentUninstall)
                    {
                        try
                        {
                            Logger.Instance.Warn("Uninstall - Will use cuncurrent uninstall method...");
                            var cuncurrentInstalledComp = installedComp.Where(x => x.PkgName != Jalvivik.ObjectModule.SetupHelper.PkgName.Watcher).ToList();
                            var notCuncurrentInstalledComp = installedComp.Where(x => x.PkgName == Jalvivik.ObjectModule.SetupHelper.PkgName.Watcher).ToList();

                            try
                            {
                                Logger.Instance.Trace($"Uninstall - There are {cuncurrentInstalledComp?.Count} cuncurrent packages and {notCuncurrentInstalledComp?.Count} serial packages");
                            }
                            catch { }

                            #region Perform cuncurrent uninstall

                            if (cuncurrentInstalledComp != null && cuncurrentInstalledComp.Count > 0)
                            {
                                var tasks = new List<Task>();

                                foreach (var pkg in cuncurrentInstalledComp)
                                {
                                    var task = new Task(action: () =>
                                    {
                                        UninstallMgr.UninstallPkg(pkg);
                                    });
                                    tasks.Add(task);
                                    task.Start();
                                }

                                Logger.Instance.Trace($"Uninstall - Waiting for {tasks.Count} cuncurrent uninstall tasks to complete...");
                                var sw = Stopwatch.StartNew();
                                try
                                {
                                    // A timeout of -1 ms waits without limit. If a task throws,
                                    // WaitAll throws an AggregateException once all tasks end; it
                                    // is logged and the stopwatch is left running.
                                    Task.WaitAll(tasks.ToArray(), timeout: TimeSpan.FromMilliseconds(-1));
                                    sw.Stop();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Instance.Error("Uninstall - Task.WaitAll failed, error:" + ex.Message);
                                }

                                Logger.Instance.Trace($"Uninstall - {tasks.Count} cuncurrent uninstall tasks completed, uninstall time:{sw.ElapsedMilliseconds}");
                            }

                            #endregion Perform cuncurrent uninstall

                            #region Perform not cuncurrent uninstall

                            if (notCuncurrentInstalledComp != null && notCuncurrentInstalledComp.Count > 0)
                            {
                                Logger.Instance.Trace($"Uninstall - Waiting for {notCuncurrentInstalledComp.Count} serial uninstall tasks to complete...");
                                var sw = Stopwatch.StartNew();
                                UninstallMgr.UninstallPkgsEx(notCuncurrentInstalledComp);
                                sw.Stop();
                                Logger.Instance.Trace($"Uninstall - {notCuncurrentInstalledComp.Count} serial uninstall tasks to completed, uninstall time:{sw.ElapsedMilliseconds}");
                            }

                            #endregion Perform not cuncurrent uninstall

                            Logger.Instance.Warn("Uninstall - Cuncurrent uninstall completed.");
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error("Uninstall - bSupportCuncurrentUninstall failed, error:" + ex.Message);
                        }
                    }
                    else
                    {
                        // Default path: the whole list, core package last, goes to UninstallPkgsEx
                        // on this worker thread.
                        var sw = Stopwatch.StartNew();
                        UninstallMgr.UninstallPkgsEx(installedComp);
                        sw.Stop();
                        Logger.Instance.Trace($"Uninstall - Uninstall time:{sw.ElapsedMilliseconds}");
                    }

                    Logger.Instance.Warn("Uninstall thread completed.");

                    try
                    {
                        // If OnPerformAction has already closed the handle after an exception, the
                        // ObjectDisposedException from this Set is ignored.
                        progressEvent?.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                });

                Logger.Instance.Trace("OnPerformAction - Waiting for uninstall to complete...");
                #region Chase the progress, make a bit more nice
                // Progress starts at 1 and the loop keeps it at or below 95; only the final chase
                // goes higher.
                long progress = 1;
                var rndDelay = new Random();
                var progressDelay = this._progressUninstallDelay;

                // Without a backup, the product data root folder is deleted recursively in a task
                // running alongside the uninstall. An exception inside the task is not caught by
                // this try; it surfaces from Wait after the progress loop.
                Task deleteRootProductDataFolderTask = null;
                if (!_backupProductData)
                {
                    try
                    {
                        deleteRootProductDataFolderTask = new Task(() =>
                        {
                            Logger.Instance.Trace("OnPerformAction - Started deleting root product data folder...");
                            Directory.Delete(Directories.GetProductDataRootFolder(true), true);
                            Logger.Instance.Trace("OnPerformAction - Deleting root product data folder completed");
                        });
                        deleteRootProductDataFolderTask.Start();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("OnPerformAction - Deleting backup folders Error - " + ex.Message);
                    }
                }

                // Each pass waits for the worker's signal for a random 0 to progressDelay-1 ms;
                // WaitAny returns 0 on the signal and WaitHandle.WaitTimeout otherwise. With a
                // 1000 ms base, steps average about 500 ms until progress reaches 75, then about 2
                // s each under the 4000 ms delay.
                while (true)
                {
                    lock (this)
                    {
                        // Slowdown the progress increment while we are close to the end, because what is coming
                        // next is likely not fast.
                        progressDelay = this._progressUninstallDelay;
                        if (progress >= 75)
                        {
                            progressDelay = 4000;
                        }
                    }

                    if (WaitHandle.WaitAny(new[] { progressEvent }, rndDelay.Next(0, progressDelay)) == 0)
                    {
                        break;
                    }

                    lock (this)
                    {
                        // The increment happens before Math.Min, so at 95 progress stays 95 until
                        // the worker finishes.
                        progress = Math.Min(progress += 1, 95);
                        callbackItem.Progress = progress.ToString();
                        callbackItem.DisMsg = ResourceMgr.Instance.GetValue("JID_UnInstalling");
                        CallBack(callbackItem);
                    }
                }

                // Waits at most five minutes for the folder deletion; Wait returns false on
                // timeout and the method carries on either way. An exception from the task arrives
                // here wrapped in an AggregateException and is only logged.
                if (deleteRootProductDataFolderTask != null)
                {
                    try
                    {
                        Logger.Instance.Trace("OnPerformAction -Will now wait for product backup data folder deletion to complete...");

                        var waitRes = deleteRootProductDataFolderTask.Wait(new TimeSpan(hours: 0, minutes: 5, seconds: 0));
                        Logger.Instance.Trace($"OnPerformAction -product backup data folder deletion completed with {waitRes}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Trace("OnPerformAction - Waiting for product backup data folder deletion to complete ended with Error - " + ex.Message);
                    }
                }
                
                Logger.Instance.Trace("OnPerformAction -Will now chase progress.");
                // Counts from the current value to 99 in steps of one with 0 to 14 ms pauses; from
                // 40 that is 60 callbacks taking at most about 0.84 s.
                lock (this)
                {
                    for (var i = progress; i <= 99; i++)
                    {
                        callbackItem.Progress = i.ToString();
                        callbackItem.DisMsg = ResourceMgr.Instance.GetValue("JID_UnInstalling");
                        CallBack(callbackItem);
                        Thread.Sleep(millisecondsTimeout: rndDelay.Next(0, 15));
                    }
                }

                Logger.Instance.Trace("OnPerformAction - Chase completed.");

                #endregion Chase the progress, make a bit more nice
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("OnPerformAction Error - " + ex.Message);
                setupResult = SetupResult.GetUnknownError(_setupType, false, ex);
            }

            try
            {
                // Set again in case the loop ended through an exception, then the handle is
                // closed; a late Set from the worker finds a closed handle and is ignored there.
                progressEvent?.Set();
            }
            catch (Exception)
            {
            }

            try
            {
                //Close WaitHandle
                progressEvent?.Close();
            }
            catch (Exception)
            {
            }

            // The reboot button and the pending reboot flag are set whether or not the uninstall
            // succeeded.
            setupResult.ShowRebootButton = true;

            PendingRebootFlag.Set("OnPerformUninstallAction");

            // On success the button reads Continue when _rebootRequired is set, which the worker
            // does as soon as it starts, and Finish otherwise. On failure it reads Close and the
            // reboot requirement is cleared.
            if (setupResult.ResultOk)
            {
                Logger.Instance.Trace("OnPerformAction - Result Ok");

                setupResult.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonFinish");
                if (this._rebootRequired)
                {
                    setupResult.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonContinue");
                }
            }
            else
            {
                Logger.Instance.Error("OnPerformAction - Result Not Ok");

                setupResult.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
                _rebootRequired = false;
            }

            // Reports 100% with a message chosen by whether ErrMsg is empty, pauses 1.5 s, then
            // sends Completed status with a matching Succeeded or Failed result; errors here are
            // only logged.
            try
            {
                //Set progress to 100
                callbackItem.Progress = 100.ToString();

                if (!String.IsNullOrEmpty(callbackItem.ErrMsg))
                {
                    callbackItem.DisMsg = ResourceMgr.Instance.GetValue("JID_UNINSTALLFAILED");
                }
                else
                {
                    callbackItem.DisMsg = ResourceMgr.Instance.GetValue("JID_OPERATIONCOMPLETED");
                }

                CallBack(callbackItem);

                Thread.Sleep(1500);

                //Set completion flag 
                callbackItem.Status = Status.Completed;
                if (!String.IsNullOrEmpty(callbackItem.ErrMsg))
                {
                    callbackItem.Result = Result.Failed;
                }
                else
                {
                    callbackItem.Result = Result.Succeeded;
                }
                CallBack(callbackItem);
            }
            catch (Exception ex) { Logger.Instance.Error("OnPerformAction Error 2 - " + ex.Message); }

            // In auto-test mode, the serialized result is also recorded under the current setup
            // type and suite tag.
            if (AutoTestsMgr.Enabled)
            {
                Logger.Instance.Warn("OnComplete - AutoTestsMgr.Enabled - Creating setup result file.");
                AutoTestsMgr.RecrodSetupResult(_setupType, _setupProperties.SuiteTag, NewtonsoftHelper.SerializesObject(setupResult));
            }

            Logger.Instance.Trace("OnPerformAction - Completed.");

            return setupResult;
        }

        public override SetupResult OnComplete(bool rebootingNow, bool launchApp)
        {
            return _onComplete(rebootingNow, launchApp);
        }

        public override SetupResult onRequestContinuesSetup(bool install)
        {
            return _onRequestContinuesSetup(install);
        }

        #endregion ISetup Implements
    }
}
