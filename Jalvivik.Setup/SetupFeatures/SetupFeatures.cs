/*
 * Two setup flows are built on BaseSetup: MajorUpgradeCU does an in-place major upgrade, and
 * SuiteInstall forwards each setup stage to a base-class helper. MajorUpgradeCU removes the
 * current installation on a worker thread while the calling thread sends simulated progress to a
 * callback. The two threads share a manual-reset event, the progress item, the result object and
 * the counter list. The worker signals the event in its finally block, and that ends the progress
 * loop. Counter names are built from ContentUpdateEvent names plus a version prefix and are
 * submitted once, at the end. SuiteInstall stores each stage's error code in _lastErrorCode and
 * hides the reboot button for quiet setups.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Setup;
using Jalvivik.Gateway.Events2;
using System.IO;
using static Jalvivik.ObjectModule.CloudEvents.Events;

namespace Jalvivik.Setup.SetupFeatures
{

    #region MajorUpgradeCU

    /// <summary>
    /// In this upgrade flow the check stages return default or not-ok results without doing any
    /// checking, OnPerformAction does all the work, and the returned result is always successful
    /// and asks for a reboot.
    /// </summary>
    public class MajorUpgradeCU : BaseSetup
    {
        /// <summary>
        /// Prefix placed into counter names. It stays at this default if the constructor cannot
        /// parse the version, and OnStart can replace it with a forced value.
        /// </summary>
        private string _counterPreffix = "vXto?";

        public MajorUpgradeCU(SuiteTypeTag suiteType, string lang, SetupProperties setupProperties)
        {
            _setupProperties = setupProperties.Clone();

            try
            {
                string version = CommonHelper.GetFileVersion(CommonHelper.GetSelfName());
                version = version.Substring(0, version.IndexOf("."));
                _counterPreffix = $"vXto{version}"; //for counters that will start from: vXto19_v19.33.01.023, counter item will be replaced by actual start...
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"MajorUpgradeCU Error - {ex.Message}");
            }
        }


        public override SetupResult OnStart(string[] args, out SetupAssests setupAssests)
        {
            SetupResult res = _onStart(SetupType.MajorUpgradeCU, args, out setupAssests);

            // Runs after _onStart. A null or empty forced counter keeps the version-based prefix.
            string forcedCounter = SetupArgs.GetForcedCounter(_args);

            _counterPreffix = string.IsNullOrEmpty(forcedCounter) ? _counterPreffix : forcedCounter;

            return res;
        }

        public override Dictionary<string, SetupResult> OnCheckSpecialCases()
        {
            Logger.Instance.Trace("OnCheckSpecialCases - Invoked.");

            // Both check stages return the default results for the current language and do no
            // checking of their own.
            return _getSetupResults(_setupProperties.Lang);
        }

        public override Dictionary<string, SetupResult> OnCheckPreRequisites()
        {
            Logger.Instance.Trace("OnCheckPreRequisites - Invoked.");

            return _getSetupResults(_setupProperties.Lang);
        }

        public override SetupResult OnCheckCompetitors(Action<SetupCallBackItem> CallBack, out List<Object> data, out InstalledType installedType)
        {
            Logger.Instance.Trace("OnCheckCompetitors - Invoked.");
            data = null; installedType = InstalledType.None;

            // No competitor search is made. The result is always not-ok, with null data and
            // InstalledType.None.
            SetupResult res = _getSetupResult("");
            res.ResultOk = false;

            return res;
        }


        public override SetupResult OnUninstallCompetitors(List<Object> data, Action<SetupCallBackItem> CallBack)
        {
            Logger.Instance.Trace("OnUninstallCompetitors - Invoked.");

            return _getSetupResult("");
        }

        public override SetupResult OnCheckNewerVersion(Action<SetupCallBackItem> CallBack)
        {
            Logger.Instance.Trace("OnCheckNewerVersion - Invoked.");

            SetupResult res = _getSetupResult("");
            // Always reports ResultOk false without looking up any version.
            res.ResultOk = false;

            return res;
        }

        /// <summary>
        /// Queues the removal on the thread pool, then loops on the calling thread sending progress
        /// until the worker signals progressEvent, and then runs the bar to 100. After that it
        /// submits the counters and returns a result forced to ResultOk true with reboot settings.
        /// The real outcome survives only in the counters and logs.
        /// </summary>
        public override SetupResult OnPerformAction(Action<SetupCallBackItem> CallBack)
        {
            SetupResult res = _getSetupResult("");
            SetupCallBackItem progress = new SetupCallBackItem();

            // Manual-reset, so once the worker sets it, every later wait returns at once,
            // including the WaitOne in the catch block.
            EventWaitHandle progressEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            List<string> counters = new List<string>();
            // Records whether the worker was queued, so the catch block waits for it only when it
            // can still signal the event.
            bool workerQueued = false;

            try
            {
                Logger.Instance.Trace("OnPerformAction - Invoked");
                // Counters collected here and in the worker are submitted together after the work
                // ends.
                counters.Add(ContentUpdateEvent.uninstallUpdaterMsi.ToString().Replace("_", _counterPreffix));

                progress.Progress = "0";
                progress.Result = Result.Pending;
                progress.Status = Status.Running;
                progress.ErrMsg = "";
                progress.DisTitle = ResourceMgr.Instance.GetValue("JID_DontTurnOffComputer");
                progress.DisMsg = ResourceMgr.Instance.GetValue("JID_UpgradingProduct");
                // The first callback shows 0% with a pending result before any work starts.
                CallBack(progress);

                Logger.Instance.Warn("Upgrade - Progress delay time: " + _progressUninstallDelay);

                //Invoke setup update process on another thread...
                ThreadPool.QueueUserWorkItem((threadState) =>
                {
                    try
                    {
                        Logger.Instance.Warn("Upgrade thread is running...");
                        // Set before any step, so a reboot is required even when a later step
                        // throws.
                        _rebootRequired = true;

                        Logger.Instance.Trace(string.Format("Removing '{0}' from '{1}'...", SetupArgs.upgrade, _args));
                        // Drops the upgrade switch from the stored args. For an on-top setup it
                        // also drops the WSA upgrade switch, and the null check covers a null
                        // result from ReplaceArg.
                        _args = ArgsHelper.ReplaceArg(_args, SetupArgs.upgrade, null);

                        if (_args != null && SetupArgs.IsOnTopSetup(_args))
                        {
                            Logger.Instance.Trace(string.Format("Removing '{0}' from '{1}'...", SetupArgs.CDLP.WSAUpgrade, _args));

                            _args = ArgsHelper.ReplaceArg(_args, SetupArgs.CDLP.WSAUpgrade, null);
                        }
                        Logger.Instance.Trace(string.Format("After Removing '{0} and maybe {1}', _args:'{2}'", SetupArgs.upgrade, SetupArgs.CDLP.WSAUpgrade, _args));


                        _extraArgs = $"{SetupArgs.continuesUpgrade} {SetupArgs.welcometitle} JID_WelcomeForcedTitle {SetupArgs.noAnyCheck} {SetupArgs.forcedLang} {_setupProperties.Lang}";
                        // The extra switches carry continuation, the forced welcome title key,
                        // skipping of checks and the current language.
                        _extraArgs = ArgsHelper.ProcessArgs(_extraArgs);

                        string legacyIP = "";

                        // Settings migration runs only when _settFile is missing. The brand-less
                        // consumer.instprop.json is tried first, and if it does not exist the next
                        // block falls back to instprop.json in the same folder.
                        if (!File.Exists(_settFile))
                        {
                            Logger.Instance.Warn($"OnPerformAction - Setting file {_settFile} is missing, will try to read settings from legacy file, without brand-name");

                            var locationWithoutBn = Path.Combine(Directories.GetStoredDataFolder(), "consumer.instprop.json");

                            if (File.Exists(locationWithoutBn))
                            {
                                legacyIP = locationWithoutBn;
                            }
                        }

                        if (!File.Exists(_settFile))
                        {
                            Logger.Instance.Warn($"OnPerformAction - Setting file {_settFile} is missing, will try to read settings from legacy file.");

                            // Keeps the brand-less path when it was found, otherwise tries
                            // instprop.json.
                            legacyIP = string.IsNullOrEmpty(legacyIP) ? Path.Combine(Directories.GetStoredDataFolder(), "instprop.json") : legacyIP;

                            if (File.Exists(legacyIP))
                            {
                                Logger.Instance.Warn($"OnPerformAction - Legacy setting file {legacyIP} exists !");

                                BaseSettings lsett = new BaseSettings(false);

                                // Only non-empty values among the install directory, desktop
                                // shortcut flag and product ID are copied into the current
                                // settings. lsett is closed before any of them is stored.
                                if (lsett.Load(legacyIP))
                                {
                                    var tid = lsett.GetStringValue(SetupHelper.TargetInstallDirectory, "");
                                    var cds = lsett.GetStringValue(SetupHelper.CreateDesktopShurtcut, "");
                                    var pid = lsett.GetStringValue(SetupHelper.ProductID, "");

                                    lsett.Close();

                                    Logger.Instance.Warn("OnPerformAction - Legacy stored values: TargetInstallDirectory:" + tid + ", CreateDesktopShurtcut:" + cds + ", ProductID:" + pid);

                                    if (!string.IsNullOrEmpty(tid))
                                    {
                                        _storeSettings(SetupHelper.TargetInstallDirectory, tid);
                                    }

                                    if (!string.IsNullOrEmpty(cds))
                                    {
                                        _storeSettings(SetupHelper.CreateDesktopShurtcut, cds);
                                    }

                                    if (!string.IsNullOrEmpty(pid))
                                    {
                                        _storeSettings(SetupHelper.ProductID, pid);
                                    }

                                    Thread.Sleep(1200);

                                    try
                                    {
                                        // Renaming to .Obsolete keeps the legacy file out of later
                                        // migrations, since both lookups test exact file names. A
                                        // failed rename is ignored.
                                        File.Move(legacyIP, legacyIP + ".Obsolete");
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                Logger.Instance.Error($"OnPerformAction - Legacy setting file {legacyIP} does not exist.");
                            }
                        }

                        // If a legacy installer service resolves to a binary path, that binary is
                        // run with /U and a 180-second timeout (180 * 1000 ms). An empty path
                        // skips the step.
                        string installerSPA = ServiceHelper.GetBinaryPath(GlobalVar.SrvPrioirtyMark + "Total Defense Installer");

                        if (!string.IsNullOrEmpty(installerSPA))
                        {
                            Logger.Instance.Warn($"OnPerformAction - uninstalling legacy installer service from:{installerSPA}...");

                            //uninstall legacy installer service...
                            ProcessHelper.ExecuteProcess(installerSPA, "/U", 180 * 1000, System.Diagnostics.ProcessWindowStyle.Hidden);
                        }

                        // The uninstaller is chosen by the bitness of the operating system, not of
                        // the process, under the Externals folder of the current location.
                        string uninstallAppPath = Path.Combine(_currLocation,
                                                        (Environment.Is64BitOperatingSystem ? "Externals\\x64\\Uninstall.exe" : "Externals\\x86\\Uninstall.exe"));

                        if (File.Exists(uninstallAppPath))
                        {
                            //Backup product data now:
                            Logger.Instance.Trace("OnPerformAction - Backing up product data now...");
                            // Product data is backed up first, by the packaged uninstaller from
                            // UninstallMgr rather than uninstallAppPath, using the global backup
                            // timeout.
                            ProcessHelper.ExecuteProcess(UninstallMgr.GetPackagedUninstaller(), "/BackupProductData", GlobalVar.BackupProductDataTimeoutMS, System.Diagnostics.ProcessWindowStyle.Hidden);
                            Logger.Instance.Trace("OnPerformAction - Backing up product data completed");

                            //Call uninstall app...
                            string args = "-cleanup -repair -keepproductdata";

                            // The uninstall runs with the cleanup, repair and keep-product-data
                            // switches. For a WSA upgrade setup, the lower-cased WSA upgrade
                            // switch is appended after a dash.
                            if (SetupArgs.CDLP.IsWSAUpgradeSetup(_args))
                            {
                                args += $" -{SetupArgs.CDLP.WSAUpgrade.ToLower()}";
                            }

                            Logger.Instance.Trace($"OnPerformAction - Invoking {uninstallAppPath} with:{args}...");

                            // Passes -1 as the timeout, unlike the fixed timeouts of the two
                            // earlier calls.
                            ProcessHelper.ExecuteProcess(uninstallAppPath, args, -1, System.Diagnostics.ProcessWindowStyle.Hidden);

                            Logger.Instance.Trace($"OnPerformAction - Invoking {uninstallAppPath} with:{args} completed");
                        }
                        else
                        {
                            res.ResultOk = false;
                            Logger.Instance.Error($"OnPerformAction - {uninstallAppPath} is missing.");
                            // A missing uninstaller fails the worker. The throw lands in the catch
                            // below, which records an error counter.
                            throw new Exception($"Uninstall file is missing:{uninstallAppPath}");
                        }

                        Logger.Instance.Warn("OnPerformAction - upgrade thread completed.");
                    }
                    catch (Exception ex)
                    {
                        res.ResultOk = false;
                        // The ContentUpdateEvent name's underscores are filled in turn by the
                        // prefix and the exception message, so the error text becomes part of the
                        // counter name.
                        counters.Add(ContentUpdateEvent._UninstallError_.ToString().ReplaceFirst("_", _counterPreffix).ReplaceFirst("_", ex.Message));
                    }
                    finally
                    {
                        // The finally block marks a pending reboot and signals progressEvent on
                        // success and failure alike. That signal is what ends the waiting loop on
                        // the calling thread.
                        SetupHelper.PendingRebootFlag.Set("OnPerformUninstallAction");
                        progressEvent?.Set();
                    }
                });
                workerQueued = true;

                Logger.Instance.Trace("OnPerformAction - Waiting for upgrade to complete...");

                // c is the displayed percentage. It starts at 1, so the first tick shows 2.
                long c = 1;
                Random rnd = new Random();
                int delay = _progressUninstallDelay;
                int minDelay = 300;
                // From here each wait uses the install delay, read under lock on every pass; the
                // value logged earlier was the uninstall delay. rnd.Next(300, delay) throws if the
                // delay is below 300, which sends control to the catch block.
                _progressUninstallDelay = _progressInstallDelay;
                int maxProgressUsage = 95;

                while (true)
                {
                    lock (this)
                    {
                        delay = _progressUninstallDelay;

                        // Once c reaches 50 the upper bound becomes 4000 ms and the bar slows.
                        // With an install delay of 1000 ms, ticks up to 50% wait 300–999 ms each,
                        // and later ones 300–3999 ms.
                        if (c >= 50)
                        {
                            delay = 4 * 1000;
                        }
                    }

                    // WaitAny returns 0 only when the worker has signalled. On a timeout it
                    // returns WaitHandle.WaitTimeout and the bar advances.
                    if (WaitHandle.WaitAny(new WaitHandle[] { progressEvent }, rnd.Next(minDelay, delay)) == 0)
                        break;

                    lock (this)
                    {
                        // Progress climbs by one per timeout and holds at 95 until the worker
                        // finishes.
                        c = Math.Min(c = c + 1, maxProgressUsage);
                        progress.Progress = c.ToString();
                        progress.DisMsg = ResourceMgr.Instance.GetValue("JID_UpgradingProduct");
                        CallBack(progress);
                    }
                }

                Logger.Instance.Trace($"OnPerformAction -Will now chase {c}% to 100%...");

                // After the worker is done, the bar steps from c to 100 with pauses of 100–499 ms.
                // From 95 that means six more callbacks.
                for (long p = c; p <= 100; p++)
                {
                    progress.Progress = p.ToString();
                    CallBack(progress);

                    Thread.Sleep(rnd.Next(100, 500));
                }

                Logger.Instance.Trace("OnPerformAction - Upgrade completed.");
            }
            catch (Exception ex)
            {
                // An exception after queuing first waits for the worker to finish. This stops the
                // worker from changing res and counters afterwards and lets it set the event
                // before the event is disposed.
                if (workerQueued)
                {
                    progressEvent.WaitOne();
                }
                Logger.Instance.Error("OnPerformAction Error - " + ex.Message);
                // The unknown-error result replaces res, but it is still forced to ResultOk true
                // further down.
                res = SetupResult.GetUnknownError(_setupType, false, ex);
                counters.Add(ContentUpdateEvent._UninstallOverallError_.ToString().ReplaceFirst("_", _counterPreffix).ReplaceFirst("_", ex.Message));
            }

            try
            {
                // Failures in Close, Dispose and Updater cleanup are swallowed, so the
                // continuation request and event submission always run.
                progressEvent?.Close();
            }
            catch (Exception) { }

            try
            {
                progressEvent?.Dispose();
            }
            catch (Exception) { }

            try
            {
                Jalvivik.Common.Updater.Cleanup();
            }
            catch { }

            Logger.Instance.Trace("OnPerformAction -Will now invoke onRequestContinuesSetup...");
            // The result of the continuation request is discarded.
            onRequestContinuesSetup(true); //will ignore real install, as upgrade is due to take place...

            //we are calling our own EventsMgr.SubmitSetupEvents as we need a custom setupscenario, the custom setupscanrio should not be  used elsewhere.
            counters.Add(ContentUpdateEvent.uninstallUpdaterEx.ToString().ReplaceFirst("_", _counterPreffix).ReplaceFirst("_", $"{res.ResultOk}"));

            // The uninstallUpdaterEx counter records the real ResultOk before it is forced to
            // true. All counters go in one submission, together with the suite description and
            // language.
            EventsMgr2.SubmitSetupEvents(EventComponentID.MSA, EventFeatureID.Install, counters, SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag), _setupProperties.Lang, false, false, -1);

            Thread.Sleep(1100);

            Logger.Instance.Trace($"OnPerformAction - Forcing Result Ok, Current value:{res.ResultOk}");

            _performActionResult = res;
            // From here the returned result always reports success and is also stored in
            // _performActionResult. Failures show only in the counters and logs.
            _performActionResult.ResultOk = res.ResultOk = true;

            // Automatic reboot is off. The user gets a Reboot button, a one-hour timeout of 3600
            // seconds, and a Close button name for when the reboot is ignored.
            res.RebootProperties.enabled = false;
            res.RebootProperties.allowUserToCancel = false;
            res.RebootProperties.allowUserToModify = true;
            res.RebootProperties.message = ResourceMgr.Instance.GetValue("JID_WillAutoResumeAfterReboot");
            res.RebootProperties.userCancelMessage = ResourceMgr.Instance.GetValue("JID_RebootToComplete");
            res.RebootProperties.timeoutInSeconds = 3600; //1 hour...

            res.ShowRebootButton = true;
            res.NeedsContinuesSetup = false;
            res.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_Reboot");
            res.RebootIgnoredPrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");

            progress.DisMsg = ResourceMgr.Instance.GetValue("JID_RebootToCompeleteTheUpdate");
            progress.DisTitle = ResourceMgr.Instance.GetValue("JID_LetsContinue") + ":";

            // The last callback marks the stage completed and succeeded, whatever the worker's
            // outcome.
            progress.Status = Status.Completed;
            progress.Result = Result.Succeeded;
            CallBack(progress);

            Logger.Instance.Trace("OnPerformAction - Completed.");

            return res;
        }

        /// <summary>
        /// Stores the error code from the base completion and hides the reboot button for quiet
        /// setups.
        /// </summary>
        public override SetupResult OnComplete(bool rebootingNow, bool launchApp)
        {
            SetupResult res = _onComplete(rebootingNow, launchApp);
            _lastErrorCode = res.ErrorCode;

            if (SetupArgs.IsQuietSetup(_args))
            {
                res.ShowRebootButton = false;
            }

            Logger.Instance.Trace($"OnComplete - LastErrorCode:{_lastErrorCode}");

            return res;
        }

        /// <summary>
        /// Forwards the request without recording an error code or changing the reboot button.
        /// </summary>
        public override SetupResult onRequestContinuesSetup(bool install)
        {
            return _onRequestContinuesSetup(install);
        }
    }

    #endregion

    #region Install / Uninstall

    /// <summary>
    /// In this install flow every stage calls the matching BaseSetup helper, stores its ErrorCode
    /// in _lastErrorCode, and clears ShowRebootButton when the args mark a quiet setup.
    /// </summary>
    public class SuiteInstall : BaseSetup
    {

        public SuiteInstall(SuiteTypeTag suiteType, string lang, SetupProperties setupProperties)
        {
            _setupProperties = setupProperties.Clone();
        }

        public override SetupResult OnStart(string[] args, out SetupAssests setupAssests)
        {
            SetupResult res = _onStart(SetupType.Install, args, out setupAssests);

            _lastErrorCode = res.ErrorCode;

            if (SetupArgs.IsQuietSetup(_args))
            {
                res.ShowRebootButton = false;
            }

            Logger.Instance.Trace($"OnStart - LastErrorCode:{_lastErrorCode}");

            return res;
        }

        public override Dictionary<string, SetupResult> OnCheckSpecialCases()
        {
            Dictionary<string, SetupResult> results = _onCheckSpecialCases();

            foreach (var item in results)
            {
                // _lastErrorCode ends up as the code of the last entry enumerated, and an empty
                // dictionary leaves it unchanged. For quiet setups every entry has its reboot
                // button hidden.
                _lastErrorCode = item.Value.ErrorCode;

                if (SetupArgs.IsQuietSetup(_args))
                {
                    item.Value.ShowRebootButton = false;
                }
            }

            Logger.Instance.Trace($"OnCheckSpecialCases - LastErrorCode:{_lastErrorCode}");

            return results;
        }
        public override Dictionary<string, SetupResult> OnCheckPreRequisites()
        {
            // Uses the suite-specific prerequisite check. _lastErrorCode follows the same
            // last-entry rule as the special-case check.
            Dictionary<string, SetupResult> results = _onSuiteCheckPreRequisites();

            foreach (var item in results)
            {
                _lastErrorCode = item.Value.ErrorCode;

                if (SetupArgs.IsQuietSetup(_args))
                {
                    item.Value.ShowRebootButton = false;
                }
            }

            Logger.Instance.Trace($"OnCheckPreRequisites - LastErrorCode:{_lastErrorCode}");

            return results;
        }

        public override SetupResult OnCheckCompetitors(Action<SetupCallBackItem> CallBack, out List<Object> data, out InstalledType installedType)
        {
            // The out values are set before the call; the helper's own out values then replace
            // them.
            data = null; installedType = InstalledType.None;
            SetupResult res = _onCheckCompetitors(CallBack, out data, out installedType);

            _lastErrorCode = res.ErrorCode;

            if (SetupArgs.IsQuietSetup(_args))
            {
                res.ShowRebootButton = false;
            }

            Logger.Instance.Trace($"OnCheckCompetitors - LastErrorCode:{_lastErrorCode}");

            return res;
        }

        public override SetupResult OnUninstallCompetitors(List<Object> data, Action<SetupCallBackItem> CallBack)
        {
            // Unlike the other stages, this one writes no trace line for the error code.
            SetupResult res = _onUninstallCompetitors(data, CallBack);
            _lastErrorCode = res.ErrorCode;

            if (SetupArgs.IsQuietSetup(_args))
            {
                res.ShowRebootButton = false;
            }

            return res;
        }

        public override SetupResult OnCheckNewerVersion(Action<SetupCallBackItem> CallBack)
        {
            SetupResult res = _onCheckNewerVersion(CallBack);
            _lastErrorCode = res.ErrorCode;

            if (SetupArgs.IsQuietSetup(_args))
            {
                res.ShowRebootButton = false;
            }

            Logger.Instance.Trace($"OnCheckNewerVersion - LastErrorCode:{_lastErrorCode}");

            return res;
        }

        public override SetupResult OnPerformAction(Action<SetupCallBackItem> CallBack)
        {
            // The install work and its progress callbacks all happen inside
            // _onPerformInstallAction.
            SetupResult res = _onPerformInstallAction(CallBack);
            _lastErrorCode = res.ErrorCode;

            if (SetupArgs.IsQuietSetup(_args))
            {
                res.ShowRebootButton = false;
            }

            Logger.Instance.Trace($"OnPerformAction - LastErrorCode:{_lastErrorCode}");

            return res;
        }

        public override SetupResult OnComplete(bool rebootingNow, bool launchApp)
        {
            SetupResult res = _onComplete(rebootingNow, launchApp);
            _lastErrorCode = res.ErrorCode;

            if (SetupArgs.IsQuietSetup(_args))
            {
                res.ShowRebootButton = false;
            }

            Logger.Instance.Trace($"OnComplete - LastErrorCode:{_lastErrorCode}");

            return res;
        }

        public override SetupResult onRequestContinuesSetup(bool install)
        {
            SetupResult res = _onRequestContinuesSetup(install);
            _lastErrorCode = res.ErrorCode;

            if (SetupArgs.IsQuietSetup(_args))
            {
                res.ShowRebootButton = false;
            }

            Logger.Instance.Trace($"onRequestContinuesSetup - LastErrorCode:{_lastErrorCode}");

            return res;
        }
    }

    #endregion

}
