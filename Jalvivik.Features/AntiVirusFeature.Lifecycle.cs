/*
 * Runs the antivirus feature's start, stop, suspend and resume steps, plus the Secure Now repair
 * routine and the one-time setup that start needs. OnStart sets the product and feature identity,
 * starts the real-time service if it is installed but stopped, starts the WSC sub-feature and
 * creates the default scheduled tasks. It then caches the custom scans and reads the privacy state
 * in the background. Secure Now takes one remediation list from IsSecured and works through it in
 * a fixed order, reporting progress through a SecureNowPacket. Between steps it checks _stopped,
 * which OnStop sets first, and it blocks on _secureNowEvent while an update or scan runs. Suspend
 * and resume only signal global named events.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.AppsMgr;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using static Jalvivik.ObjectModule.Protocol;
using RemediationCommand = Jalvivik.ObjectModule.Net.RemediationCommand;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.TODO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.Features
{
    public partial class AntiVirusFeature : BaseFeature
    {
        /// <summary>
        /// Creates the daily ROI scheduled task only when no task with its ID exists, so repeated
        /// starts don't add duplicates. It then returns that task's JSON as stored by
        /// TaskSchedularSetting, whether the task is new or already existed. Any exception is
        /// logged and gives an empty string. OnStart ignores the return value.
        /// </summary>
        private string _createDefaultROIScheduledTask()
        {
            try
            {
                if (!TaskSchedularSetting.IsTaskExists(Schedular.AVROIReportScheduledID))
                {
                    // Create default scan : Custom,Advance settings,Performance,logging,and Quarantian
                    AVTaskSchedularSetting _aVTaskSchedularSetting = new AVTaskSchedularSetting(AVScanner.ODType, AVScanner.SubTypeROIScheduledTask, AVScanner.AVPoliciesChannelID);

                    // The task name is the literal prefix "ROI" joined directly, with no space, to
                    // the localized scheduled-scan string.
                    var name = "ROI" + ResourceMgr.Instance.GetValue("JID_ScheduledScan");
                    // The extra settings dictionary holds IgnoreOnEmptyData with the value "True",
                    // which is how bool.ToString capitalizes it.
                    _aVTaskSchedularSetting.CreateTask(true, name, Schedular.AVROIReportScheduledID, Protection.On, TaskScheduleType.Daily, TaskVisibilityType.LaunchedMinimized, 1, 9, 0,false,false,false, new Dictionary<string, string>() { { "IgnoreOnEmptyData",true.ToString()} });
                }

                // Read back by the same ID, so the caller gets the stored form even when creation
                // was skipped.
                return TaskSchedularSetting.GetTaskJsonByID(Schedular.AVROIReportScheduledID);
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"{_featureType} GetROIPolicy Error:{e.Message}");
            }
            // Reached only when an exception was caught above.
            return string.Empty;
        }

        /// <summary>
        /// We have to exclude svchost.exe from the camera and microphone detection
        /// to prevent the detector from kicking in every boot
        /// </summary>
        private void _createCamMicExclusions()
        {
            try
            {
                // Seeds the apps database only when its file is absent, so an existing exclusion
                // list is never overwritten. If svchost.exe is missing, nothing is written and the
                // next start tries again.
                if (!File.Exists(AppsMgr.dbPath))
                {
                    string svchostPath = Path.Combine(Environment.SystemDirectory, "svchost.exe");
                    if (File.Exists(svchostPath))
                    {
                        var applist = new List<AppExcludeItem>();
                        // This is the only entry in the seeded list. Both the path and the logo
                        // path are lowercased, and the Camera and Mic capability flags are
                        // combined into one value.
                        applist.Add(new AppExcludeItem
                        {
                            Path = svchostPath.ToLower(),
                            LogoPath = svchostPath.ToLower(),
                            Type = AppType.DesktopApp,
                            PublisherdID = "",
                            PublisherdName = "",
                            CamSelected = true,
                            MicSelected = true,
                            Hidden = true,
                            ExpirationTime = -1,
                            Capabilities = AppCapability.Mic | AppCapability.Camera,
                            DisplayName = "Host Process for Windows Services",
                        });
                        var json = NewtonsoftHelper.SerializesObject(applist);
                        // WriteAllText would overwrite an existing file, but the existence check
                        // above means it only ever creates one here.
                        File.WriteAllText(AppsMgr.dbPath, json);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"{_featureType} CreateCamNicExclusions Error:{e.Message}", true);
            }
        }

        /// <summary>
        /// Delegates to the shared scan check, rooted at the antivirus registry key.
        /// </summary>
        protected bool IsScanSecured()
        {
            return _isScanSecured(GlobalVar.AntiVirusRootKey);
        }

        /// <summary>
        /// Secure now thread only called from IntCmdHandler. which make it aligning with other features
        /// we run it as a thread here to avoid blocking the Int channel.
        /// </summary>
        /// <returns>boolean to indicates if the call succeeded</returns>
        private bool _secureNowThreadFunc()
        {
            string channelID = AVScanner.SecureNowChannelID;
            // If a run is already marked as in progress, the call returns true at once and does no
            // work, so the caller treats it as success.
            if (SecureNowProperties.FixAllRunning)
            {
                Logger.Instance.Warn("AntiVirus SecureNow is already running.");
                return true;
            }

            SecureNowPacket snp = null;
            try
            {
                // Set inside the try so that the finally clears it on every exit: the early
                // returns, the thrown null-channel error and the normal end.
                SecureNowProperties.FixAllRunning = true;
                Logger.Instance.Warn("AntiVirus SecureNow - Starting FixNow task...");
                // Created once, not signaled, and then reused by every later run. Reset is called
                // before each wait.
                if (_secureNowEvent == null)
                {
                    _secureNowEvent = new AutoResetEvent(false);
                }

                // The exception is caught by this method's own catch, so a null channel ends with
                // false, not with a thrown error.
                if (channelID == null)
                {
                    Logger.Instance.Error("AntiVirus SecureNow - NULL channel ID");
                    throw new ArgumentNullException("ChannelID cannot be null.");
                }
                snp = new SecureNowPacket(channelID.ToString(), _featureType);
                // A single status snapshot drives every step below. For example, the activation
                // step uses the list as it was before Install ran, not a fresh one.
                FeatureStatus featureStatus = IsSecured();

                // Each _stopped check ends the run the same way as a normal finish: it reports a
                // status change and returns true. Steps already done are not undone.
                if (_stopped)
                {
                    _onSecureStatusChange("_secureNowThreadFunc", false, false, false);
                    Logger.Instance.Warn("AntiVirus SecureNow - FixNow task completed.");
                    return true;
                }

                // Renew excludes every other remediation. It only reports a non-fatal failure with
                // the renew message and skips straight to the final status change.
                if (featureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.Renew).Any())
                {
                    Logger.Instance.Warn($"{_featureType} SecureNow - Renew Remediation Command");
                    snp.NotifyRemediationFailed("JID_FixNowRenewSubscription", RemediationCommand.Renew, false);
                }
                else
                {
                    if (_stopped)
                    {
                        _onSecureStatusChange("_secureNowThreadFunc", false, false, false);
                        Logger.Instance.Warn("AntiVirus SecureNow - FixNow task completed.");
                        return true;
                    }

                    // Install unregisters and then re-registers AMRT.EXE, each with a 20000 limit,
                    // and then starts the hosting services. Progress is reported as 0, 50 and 75.
                    if (featureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.Install).Any())
                    {
                        snp.NotifyRemediationRunning(jidMsg: "JID_FixNowInstallScanner", progress: "0", command: RemediationCommand.Install);
                        //Reregistre 
                        ProcessHelper.ExecuteProcess(Path.Combine(Directories.GetAntiVirusFolder(), "AMRT.EXE"), "/Unregserver", 20000);
                        //Reregistre 
                        snp.NotifyRemediationRunning(jidMsg: "JID_FixNowInstallScanner", progress: "50", command: RemediationCommand.Install);
                        ProcessHelper.ExecuteProcess(Path.Combine(Directories.GetAntiVirusFolder(), "AMRT.EXE"), "/Regserver", 20000);
                        //Installed it okay
                        ServiceHelper.StartServices(_hostingServices);
                        snp.NotifyRemediationRunning(jidMsg: "JID_FixNowInstallScanner", progress: "75", command: RemediationCommand.Install);
                        // If the services are not both installed and running, a fatal failure is
                        // reported and the run ends here, so no later remediation is tried.
                        if (ServiceHelper.AreInstalled(_hostingServices) && ServiceHelper.AreRunning(_hostingServices))
                            snp.NotifyRemediationCompleted(jidMsg: "JID_FixNowScannerServiceFixed", command: RemediationCommand.Install);
                        else
                        {
                            Logger.Instance.Error($"Cannot fix since service is not installed");
                            snp.NotifyRemediationFailed(jidMsg: "JID_FixNowScannerInstallServiceFailed", command: RemediationCommand.Install, fatalError: true);
                            _onSecureStatusChange("_secureNowThreadFunc", false, false, false);
                            Logger.Instance.Warn("AntiVirus SecureNow - FixNow task completed.");
                            return true;
                        }
                    }

                    if (_stopped)
                    {
                        _onSecureStatusChange("_secureNowThreadFunc", false, false, false);
                        Logger.Instance.Warn("AntiVirus SecureNow - FixNow task completed.");
                        return true;
                    }

                    // The RebootNow command is handled by starting the hosting services, with no
                    // reboot. A failure here is reported but does not stop the later steps.
                    if (featureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.RebootNow).Any())
                    {
                        Logger.Instance.Trace("AntiVirus SecureNow - Starting the service...");
                        snp.NotifyRemediationRunning(jidMsg: "JID_FixNowStartScanner", progress: "0", command: RemediationCommand.RebootNow);
                        if (ServiceHelper.StartServices(_hostingServices) && ServiceHelper.AreRunning(_hostingServices))
                        {
                            snp.NotifyRemediationCompleted(jidMsg: "JID_FixNowAvSrvRunningNow", command: RemediationCommand.RebootNow);
                        }
                        else
                        {
                            snp.NotifyRemediationFailed(jidMsg: "JID_FixNowFaildStartAvSrv", RemediationCommand.RebootNow);
                        }
                    }

                    if (_stopped)
                    {
                        _onSecureStatusChange("_secureNowThreadFunc", false, false, false);
                        Logger.Instance.Warn("AntiVirus SecureNow - FixNow task completed.");
                        return true;
                    }

                    if (featureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.ActivateAVComponent).Any() ||
                        featureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.Activate).Any())
                    {
                        // Records which of the two commands is present. When both are present,
                        // ActivateAVComponent is used and reported.
                        bool activateAVComp = featureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.ActivateAVComponent).Any();

                        // Only for plain Activate: a separate AVC feature instance is turned on
                        // when its status is a snooze, and left alone otherwise.
                        if (!activateAVComp)
                        {
                            AntiVirusAVCFeature avcFeature = new AntiVirusAVCFeature();
                            avcFeature._featureType = FeatureType.AVCFeature;
                            if (Protection.IsSnooze(avcFeature.GetProtectionStatus()))
                            {
                                Logger.Instance.Trace("AntiVirus SecureNow - Will Turn AVC since its only under snooze.");
                                avcFeature.SetProtectionStatus(Protection.On);
                            }
                        }

                        string resourceIDForEntitlement = string.Empty;
                        // The entitlement check runs only for ActivateAVComponent, because the &&
                        // stops early when activateAVComp is false. For example, a list holding
                        // only Activate skips the check and goes straight to turning protection
                        // on. When the check fails, the failure message is the resource ID that
                        // IsEntitled filled in.
                        if ( (activateAVComp && !IsEntitled($"{_productType}:{_featureType}_SecureNow", out resourceIDForEntitlement)))
                        {
                            snp.NotifyRemediationFailed(jidMsg: resourceIDForEntitlement,command: activateAVComp ? RemediationCommand.ActivateAVComponent : RemediationCommand.Activate, fatalError: false);
                        }
                        else
                        {
                            Logger.Instance.Trace("AntiVirus SecureNow - Turnning protection ON.");
                            snp.NotifyRemediationRunning(jidMsg: "JID_FixNowTurnProtIsOn", progress: "0", command: activateAVComp ? RemediationCommand.ActivateAVComponent : RemediationCommand.Activate);
                            SetProtectionStatus(Protection.On);
                            // Reads the status back, so success is judged by the resulting state
                            // and not by the setter.
                            if (GetProtectionStatus() == Protection.On)
                            {
                                snp.NotifyRemediationCompleted(jidMsg: "JID_FixNowTurnProtIsOn", command: activateAVComp ? RemediationCommand.ActivateAVComponent : RemediationCommand.Activate);
                            }
                            else
                            {
                                snp.NotifyRemediationFailed("JID_FixNowProtOnFailed", activateAVComp ? RemediationCommand.ActivateAVComponent : RemediationCommand.Activate, false);
                            }
                        }
                    }

                    if (_stopped)
                    {
                        _onSecureStatusChange("_secureNowThreadFunc", false, false, false);
                        Logger.Instance.Warn("AntiVirus SecureNow - FixNow task completed.");
                        return true;
                    }

                    // Runs after activation, so a list that holds both Activate and Deactivate
                    // ends with protection off.
                    if (featureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.Deactivate).Any())
                    {
                        Logger.Instance.Trace("AntiVirus SecureNow - Turnning protection OFF.");
                        snp.NotifyRemediationRunning(jidMsg: "JID_FixNowProtIsOff", progress: "50", command: RemediationCommand.Deactivate);
                        SetProtectionStatus(Protection.Off);
                        if (GetProtectionStatus() == Protection.Off)
                        {
                            snp.NotifyRemediationCompleted(jidMsg: "JID_FixNowProtIsOff", command: RemediationCommand.Deactivate);
                        }
                        else
                        {
                            snp.NotifyRemediationFailed(jidMsg: "JID_FixNowProtOffFail", command: RemediationCommand.Deactivate);
                        }
                    }

                    if (_stopped)
                    {
                        _onSecureStatusChange("_secureNowThreadFunc", false, false, false);
                        Logger.Instance.Warn("AntiVirus SecureNow - FixNow task completed.");
                        return true;
                    }

                    if (featureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.Update).Any())
                    {
                        Logger.Instance.Trace("AntiVirus SecureNow - Updating signatures now...");
                        // The event is reset before UpdateNow so that an earlier signal cannot
                        // release the wait. WaitOne has no timeout, so this thread blocks until
                        // other code signals _secureNowEvent.
                        _secureNowEvent.Reset();
                        this.UpdateNow(channelID.ToString(), manualUpdate: false);
                        _secureNowEvent.WaitOne();
                        Logger.Instance.Trace("AntiVirus SecureNow - Updating signatures completed");
                    }

                    if (_stopped)
                    {
                        _onSecureStatusChange("_secureNowThreadFunc", false, false, false);
                        Logger.Instance.Warn("AntiVirus SecureNow - FixNow task completed.");
                        return true;
                    }

                    if (featureStatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.Scan).Any())
                    {
                        Logger.Instance.Trace("AntiVirus SecureNow - Attempting to run Full Scan ...");
                        // Polls once a second while the named initializing event is active,
                        // reporting 1% each time. Stopping the feature ends the loop, and then no
                        // scan is started or waited on.
                        while (!_stopped)
                        {
                            // The loop also ends as soon as the named event is not active,
                            // including on the first pass, so no 1% progress is sent at all.
                            if (!Events.IsActive("Global\\AMRT_INITILIAZING_EVENT"))
                                break;
                            Thread.Sleep(1000);
                            snp.NotifyRemediationRunning(jidMsg: "JID_Engineinitializing", progress: "1", command: RemediationCommand.Scan);
                        }
                        Logger.Instance.Trace("AntiVirus SecureNow - Full Scan : Waiting for AMRT_INITILIAZING_EVENT completd.");
                        // The scan is always requested in full-scan mode on the Secure Now
                        // channel.
                        var avScanRequestPacket = new AVScanRequestPacket(channelID);
                        avScanRequestPacket.SetFullScanMode();
                        _secureNowEvent.Reset();
                        // The wait happens only when ScanNow reports that it started. A false
                        // result, or a stop request, skips the wait so the thread cannot block
                        // forever.
                        if (!_stopped && this.ScanNow(channelID.ToString(),
                                    avScanRequestPacket.ToJson()))
                        {
                            Logger.Instance.Trace("AntiVirus SecureNow - Will wait for Full Scan to compelte.");
                            _secureNowEvent.WaitOne();
                            Logger.Instance.Trace("AntiVirus SecureNow - Full Scan completed.");
                        }
                        else
                        {
                            Logger.Instance.Error("AntiVirus SecureNow - Will not wait for Full Scan to complete.");
                        }
                    }
                }

                // Normal completion, reached after the Renew branch or after every remediation
                // step.
                _onSecureStatusChange("_secureNowThreadFunc", false, false, false);
                Logger.Instance.Warn("AntiVirus SecureNow - FixNow task completed.");
                return true;
            }
            catch (Exception e)
            {
                // After logging, the finally clears the running flag and the method returns false.
                Logger.Instance.Error("Error - " + e.Message);
            }
            finally
            {
                SecureNowProperties.FixAllRunning = false;
            }

            return false;
        }

        //Added to support storing actions in Command line scans acts
        public GenericPacket IsCommandLinePacket(string channelID)
        {
            // Returns the packet stored for the channel, or null when none is stored, because
            // TryGetValue writes the default on a miss. It locks on this, the same lock OnStop
            // takes to clear the dictionary.
            GenericPacket cmdLinePacket = null;
            lock (this)
            {
                _commandLineScanner.TryGetValue(channelID, out cmdLinePacket);
            }
            return cmdLinePacket;
        }

        #region BaseFeature Overrides

        public override bool OnStart(object privateData = null)
        {
            // The two hosting services used by the Install and RebootNow remediations. A JSON copy
            // is kept alongside the list.
            _hostingServices = new List<string> { "AMRT", "WRSVC" };
            _hostingServicesSerialized = NewtonsoftHelper.SerializesObject(_hostingServices);

            //New class default constructor, internally sets up the environment as well.
            AVRebootRequiredMgr = new Common.AVFeature.AVRebootRequiredMgr(this);

            // Identity is set before _roiReport is built from it and before any later log line
            // uses _featureType.
            _productType = ProductType.SuiteProduct;
            _featureType = FeatureType.AntiVirusFeature;
            _entitlementComp = EntitlementComp.AM;

            _isWin10 = CommonHelper.IsWindows10OrHigher();
            _roiReport = new ROIReport(_productType, _featureType);

            // AMRT is started only when it is installed but not running. If it is not installed,
            // it is left alone.
            if (ServiceHelper.IsInstalled(serviceName: "AMRT") && !ServiceHelper.IsRunning(serviceName: "AMRT"))
            {
                Logger.Instance.Warn("Real time service started by the Control Center service.");
                ServiceHelper.StartService(serviceName: "AMRT");
            }

            _wscSubFeature = new WscSubFeature();
            _wscSubFeature.OnStart(null);

            //get scan fix intervals only on startup        
            _scanFixIntervalDays = AVScanner.ScanFixIntervalDays;
            _updateFixIntervalDays = AVScanner.UpdateFixIntervalDays;
            _recommendedscheduledScanIntervalDays = AVScanner.RecommendedScheduledScanIntervalDays;
            _createDefaultScheduledTask();
            _createSchedualedScanTaskConfig(); //Create or update AVNS try for multi create scan task
            _notifyScannerWithLicStatus();
            // Its returned JSON is discarded here; only the side effect of creating the task is
            // needed.
            _createDefaultROIScheduledTask();

            //Solves the problem with multi create scan task
            _storedCustomScanTasks = GetCustomScansPacket();

            if (TODO.EnableCamMicDetector)
            {
                //On Intel Windows platform, to avoid showing the NIC detection every time right after or before the boot
                _createCamMicExclusions();
            }

            // The privacy check runs on a background task, so OnStart does not wait for it. Until
            // the task ends, _privacyEnabledBefore keeps its earlier value, and the write is made
            // under the same lock as other shared state.
            Task.Factory.StartNew(() =>
            {
                bool privacyStatus = _isPrivacyEnabled();

                lock (this)
                {
                    _privacyEnabledBefore = privacyStatus;
                }
            });

            // Returns true on every path. None of the setup steps above can make start fail.
            return true;
        }

        public override bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            //Pleas keep this in the begining, it is used in the base and would stop the relevant threads
            _stopped = true;
            // Clears the stored command-line scans and stops ScanActionMgr under the same lock
            // that IsCommandLinePacket uses.
            lock (this)
            {
                _commandLineScanner?.Clear();
                ScanActionMgr.Stop();
            }
            StopSnooze(5);
            // The snooze thread is added to the caller's thread list, so the caller deals with it
            // after OnStop returns.
            threads.Add(_snoozeThread);
            return true;
        }

        public override bool OnEarlyResume()
        {
            // No early-resume work is needed, so this always reports success.
            return true;
        }

        public override bool OnResume()
        {
            Logger.Instance.Warn("The Antivirus feature is Resumming...");
            Events.SignalNamedEvent("Global\\PGA_REQ_RESUME");
            // Both the PGA and AMRT resume events are signaled, but only the AMRT result decides
            // the return value.
            var resultAMRT = Events.SignalNamedEvent("Global\\AMRT_REQ_RESUME");
            // Tells the WSC sub-feature that the status may have changed after resume.
            _wscSubFeature.NotifyStatusChange("AntiVirusFeature.OnResume");

            return resultAMRT;
        }

        public override bool OnSuspend()
        {
            Logger.Instance.Warn("The Antivirus feature is Suspending...");
            Events.SignalNamedEvent("Global\\PGA_REQ_SUSPEND");
            // As on resume, the PGA signal's result is ignored and the AMRT signal decides
            // success.
            return Events.SignalNamedEvent("Global\\AMRT_REQ_SUSPEND");
        }

        #endregion
    }
}
