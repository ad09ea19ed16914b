/*
 * Finishes a setup run: it puts back system state the run changed, removes packages and temporary
 * folders, reports the outcome as setup events, and may start or schedule the management console,
 * a VPN client, a messenger window or a deferred installer before returning the final SetupResult.
 * _onComplete reads many fields that earlier stages of the same BaseSetup instance filled in, such
 * as _performActionResult, _rebootRequired, _shouldClean, _laterInstall, _pkgList and
 * _setupRunningEvent, so it is meaningful only at the end of a run. Failures in the main cleanup
 * turn the result into an install failure, and the running event is closed in every case.
 * GetBackupDescription is separate: it reads a backup's info.json and builds a localized one-line
 * description of it.
 */
using Microsoft.Win32;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using static Jalvivik.ObjectModule.Packets.Common.ToolTipPacket;
using static Jalvivik.ObjectModule.SetupHelper;
using Jalvivik.Setup;


using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Jalvivik.Gateway.Events2;


namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// Abstract class
    /// </summary>
    public abstract partial class BaseSetup : IBaseSetup, IDisposable
    {
        /// <summary>
        /// rebootingNow means the machine restarts right away, so work that needs files or a user
        /// session is moved into RunOnce or Run registry commands; launchApp asks for the console
        /// to open afterwards. The result is written only in the catch block, in the error-code
        /// fallback after the try, and in the auto-test branch near the end, so everything inside
        /// the try sees the initial result.
        /// </summary>
        protected  SetupResult _onComplete(bool rebootingNow, bool launchApp)
        {
            // The result starts from _getSetupResult and is later returned as is unless one of the
            // failure paths below changes it.
            SetupResult r = _getSetupResult("");
  
            // This flag is kept because the store case later forces the console to open even when
            // launchApp is false.
            bool bIsMicrosoftStore = false;


            try
            {
                Logger.Instance.Trace($"OnComplete - Invoked, _rebootRequired:{_rebootRequired}, _shouldClean:{_shouldClean}, rebootingNow:{rebootingNow}" + 
                                                     $", launchApp:{launchApp}, _performActionResult.ResultOk:{_performActionResult?.ResultOk}" + 
                                                     $", IsUpgradeSetup:{SetupArgs.IsUpgradeSetup(_args)}, IsOnTopSetup:{SetupArgs.IsOnTopSetup(_args)}" + 
                                                     $", IsWSAUpgradeSetup:{SetupArgs.CDLP.IsWSAUpgradeSetup(_args)}" +
                                                     $", _wsaForcelaunchApp:{_wsaForcelaunchApp}");

                if(SetupArgs.Contains(SetupArgs.MicrosoftStore, _args))
                {
                    Logger.Instance.Trace("OnComplete - This is Microsoft Store installation.");
                    bIsMicrosoftStore = true;
                }
              
                // A non-empty saved start mode is the sign that setup stopped this service
                // earlier. The start mode is restored before the start request because Windows
                // cannot start a service whose start mode is still disabled.
                if (!String.IsNullOrEmpty(_ProgramCompatibilityAssistantSrvStartMode))
                {
                    Logger.Instance.Trace($"OnComplete - Program Compatibility Assistant Service was stopped by setup, starting it...");

                    ServiceHelper.SetServiceStartMode(GlobalVar.ProgramCompatibilityAssistantSrvName, _ProgramCompatibilityAssistantSrvStartMode);
                    ServiceHelper.StartService(GlobalVar.ProgramCompatibilityAssistantSrvName, 1, null);

                    Logger.Instance.Trace($"OnComplete - Program Compatibility Assistant Service: StartMode:{ServiceHelper.GetServiceStartMode(GlobalVar.ProgramCompatibilityAssistantSrvName)}, Status:{ServiceHelper.GetStatus(GlobalVar.ProgramCompatibilityAssistantSrvName)}");
                }


                // The warning-level logs on both sides of the cleanup mark its start and end in
                // the log even when the cleanup itself logs nothing.
                if (_bShouldCleanPreInstalledWSA)
                {
                    Logger.Instance.Warn($"OnComplete - CleanPreInstalledWSAAssets invoked...");

                    CleanPreInstalledWSAAssets("Invoked by OnComplete function.");

                    Logger.Instance.Warn($"OnComplete - CleanPreInstalledWSAAssets completed.");

                }

                // The event name is built from the ContinuesInstallStatus enum name by two
                // ReplaceFirst calls on "_": the first inserts the forced counter and the second
                // inserts ResultOk as "True" or "False", followed by "RebootRequired" when a
                // reboot is pending. The null check is needed because ResultOk is read directly.
                if((_performActionResult != null) && _isContinuesUpgradeSetup && !String.IsNullOrEmpty(SetupArgs.GetForcedCounter(_args)))
                {
                    string evnetName = ContentUpdateEvent.ContinuesInstallStatus.ToString();
                    evnetName = CommonHelper.ReplaceFirst(evnetName, "_", SetupArgs.GetForcedCounter(_args));
                    evnetName = CommonHelper.ReplaceFirst(evnetName, "_", _performActionResult.ResultOk.ToString() + (_rebootRequired ? "RebootRequired" : ""));

                    EventsMgr2.SubmitSetupEvent(EventComponentID.WRPM, EventFeatureID.Install, evnetName, SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag), _setupProperties.Lang, false, false, -1);
                }
            
                // For this setup type, a successful perform-action triggers removal of the
                // packager service binary, its folder and the two logon Run values. When
                // perform-action failed or never ran (null result), nothing is removed and only an
                // error is logged.
                if (_setupType == SetupType.Create4TasksForTheUAC)
                {
                    if (_performActionResult?.ResultOk ?? false)
                    {
                        string PackagerPath = ServiceHelper.GetBinaryPath("aaaaTDPackagerSrv");

                        if(!string.IsNullOrEmpty(PackagerPath))
                        {
                            // Every GlobalVar._slash character is stripped from the service binary
                            // path. This is the same delimiter used to wrap the command built for
                            // LaterInstall below, so the result can be passed to File.Delete and
                            // Path.GetDirectoryName.
                            PackagerPath = PackagerPath.Replace(GlobalVar._slash, "");

                            Logger.Instance.Trace($"OnComplete - unregsitering {PackagerPath}...");

                            // The binary unregisters itself first and its file is deleted
                            // afterwards. Delete failures are ignored so the remaining cleanup
                            // steps still run.
                            ProcessHelper.ExecuteProcess(PackagerPath, "/UnregServer", 300000, ProcessWindowStyle.Hidden);

                            try
                            {
                                File.Delete(PackagerPath);
                            }
                            catch (Exception) { }

                            string PackagerFolder = Path.GetDirectoryName(PackagerPath);

                            try
                            {
                                // Directory.Delete without the recursive flag removes the folder
                                // only when it is empty; otherwise the exception is swallowed.
                                Directory.Delete(PackagerFolder);
                            }
                            catch (Exception) { }
                        }

                        RegHelper.DeleteRegistryValue(GlobalVar.RunRootKey, GlobalVar.CUUserLogonRegVal, true);

                        RegHelper.DeleteRegistryValue(GlobalVar.SupportSrvRunRootKey, GlobalVar.CUUserLogonRegVal, true);
                    }
                    else
                    {
                        Logger.Instance.Error($"OnComplete - will not unregsiter C++ UAC bypass service since perform-action didn't seem to be called.");

                    }
                }


                // The what's-new tooltip is added only for continuous upgrades that are not on-top
                // installs and not the TuneupSA suite, and it stays for 30 days. Errors are logged
                // rather than rethrown, so a tooltip failure cannot turn the whole completion into
                // a failure.
                if (!SetupArgs.IsOnTopSetup(_args) && _isContinuesUpgradeSetup && (_setupProperties.SuiteTag != SuiteTypeTag.TuneupSA))
                {
                    try
                    {
                        Logger.Instance.Trace($"OnComplete - This is continues upgrade, creating what's new tool-tip");

                        ToolTip.Add(new ToolTip { ID = ToolTipID.UpgradeMessage, Enabled = true, DurationInDays = 30, Title = ResourceMgr.Instance.GetValue("JID_Tip") + ":", Message = ResourceMgr.Instance.GetValue("JID_UpgradeTipMessage"), ActionText = ResourceMgr.Instance.GetValue("JID_UpgradeTipActionText"), Action = GetUpdateAction(), ButtonName = ResourceMgr.Instance.GetValue("JID_UpgradeTipButtonText"), ShowDontShowNextTimeCheckBox = true, DontShowNextTimeCheckBoxName = ResourceMgr.Instance.GetValue("JID_DontShowMeAgain") }, true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"OnComplete - Error creatign tool-tip - " + ex.Message);
                    }
                }
                

                // install manager
                foreach (var pkg in _pkgList)
                {
                    pkg.Value.Stop(false); // make sure service is not running, e.g. then reboot is needed it will finish setup and service will start.
                }

                // Emptying the list after stopping means any later code that walks _pkgList in
                // this instance sees no packages.
                _pkgList.Clear();


                // An empty _baseTmpFolder means no base temp folder was recorded, so nothing is
                // deleted.
                if(!String.IsNullOrEmpty(_baseTmpFolder))
                {
                    DirectoryHelper.DeleteFolderDelayed(_baseTmpFolder);
                }             


                 // _shouldClean is set when using continues-setup to clean _tmpDownloadFolder
                if (_shouldClean && !SetupArgs.IsExecutedByMSI(_args))
                {
                    if (rebootingNow)
                    {
                        //We need to delete files in running directory after reboot - plant a command in runonce to clean folder after reboot

                        string CleanDeleteFolder, CleanDeleteParameteres;
                        string resName = "";

                        // GetDeleteFolderCommand fills both out values, which become the program
                        // and the arguments of a RunOnce entry that runs after the restart.
                        DirectoryHelper.GetDeleteFolderCommand(resName, out CleanDeleteFolder, out CleanDeleteParameteres);

                        Logger.Instance.Trace($"OnComplete - rebootingNow status, Will plant RunOnce clean command, command:" + CleanDeleteFolder + ", " + CleanDeleteParameteres);

                        RunOnce.Plant(CleanDeleteFolder, CleanDeleteParameteres);
                    }
                    else
                    {
                        Logger.Instance.Trace($"OnComplete - Will clean running folder.");

                        DirectoryHelper.DeleteFolderDelayed(""); // resource foler - will wait (3 more minutes) for all files to be un-locked;
                    }
                }


                // do not remove LaterInstall,  Start is handling it, for example when we fail donwload and do LaterInstall

                bool bIsLaterInstallAction = _laterInstall != null && _laterInstall._result && !rebootingNow && !_rebootRequired;


                // After a successful WSA-to-WTP upgrade, a DWORD of 1 is written under
                // AntiVirusRootKey to request an import quarantine scan. On failure the value is
                // left untouched and the outcome is logged at fatal level.
                if (SetupArgs.CDLP.IsWSAUpgradeToWTPSetup(_args))
                {
                    if (_performActionResult?.ResultOk ?? false)
                    {
                        Logger.Instance.Trace($"OnComplete - WSAToWTPUpgradeMark [ImportQuarantineScan] - Setting {GlobalVar.WSAToWTPUpgradeNeedsImportQuarantine} regsitry to request import scan.");

                        RegHelper.SetDwordValue(GlobalVar.AntiVirusRootKey, GlobalVar.WSAToWTPUpgradeNeedsImportQuarantine, 1);
                    }
                    else
                    {
                        Logger.Instance.Fatal($"OnComplete - WSAToWTPUpgradeMark [ImportQuarantineScan] - Will NOT set {GlobalVar.WSAToWTPUpgradeNeedsImportQuarantine} regsitry to request import scan since _performActionResult?.ResultOk:{_performActionResult?.ResultOk}");
                    }                    
                }


                // we are launching messager!
                if (SetupArgs.CDLP.IsWSAUpgradeToWTPSetup(_args) && SetupArgs.IsQuietSetup(_args))
                {
                    // signaled records whether an earlier messenger's shutdown event was actually
                    // set. That decides below whether to pause before launching a new messenger.
                    bool signaled = false;

                    if(!String.IsNullOrEmpty(_setupMessengerShutdownEventID))
                    {
                        signaled = Events.SignalNamedEvent(_setupMessengerShutdownEventID);

                        // The ID is cleared after use, so a second call cannot signal the same
                        // event again.
                        _setupMessengerShutdownEventID = "";
                    }
                    Logger.Instance.Trace($"OnComplete - WSAToWTPUpgradeMark - Launching the messenger with update complete message.");

                    string setupMessengerPath = _getSetupMessengerPath();

                    // These defaults are overwritten by the outcome branches below. Each branch
                    // chooses the message resource, the dialog switch, an optional subtitle
                    // resource and the severity.
                    string resID = "";
                    string progPath = "";
                    bool bToolTipAdded = false;
                    string titleExtra = "";
                    ReportSeverity severity = ReportSeverity.Low;
                    bool isError = false;

                    // There are three outcomes. Success with a reboot pending uses the reboot
                    // dialog with Low severity. Success without a reboot uses the message dialog
                    // with a congratulations subtitle and also tries to add a tooltip. Failure
                    // uses the message dialog with High severity and isError set, which later
                    // appends the support-contact switch.
                    if ((_performActionResult?.ResultOk ?? false))
                    {
                        if(_rebootRequired)
                        {
                            resID = "JID_WSAToWTPRebootRequiredIPM";
                            progPath = SetupArgs.showUpdateRebootDialog ?? "";
                            severity = ReportSeverity.Low;                      // to show RR action
                        }
                        else
                        {
                            resID = "JID_WSAToWTPSuccessIPM";

                            titleExtra = "JID_Congratulations";

                            progPath = SetupArgs.showMessageDialog ?? "";

                            Logger.Instance.Trace($"OnPerformAction - This is successfull WSATOWTPUpgrade, creating what's new tool-tip");

                            // When this tooltip is added, the messenger launch further down is
                            // skipped, because the tooltip already tells the user.
                            bToolTipAdded = ToolTip.Add(new ToolTip { ID = ToolTipID.UpgradeMessage, Enabled = true, DurationInDays = Int32.MaxValue, Title = ResourceMgr.Instance.GetValue("JID_Congratulations") + ":", Message = ResourceMgr.Instance.GetValue("JID_WSAToWTPSuccessToolTip"), ActionText = "", Action = "", ButtonName = ResourceMgr.Instance.GetValue("JID_UpgradeTipButtonText"), ShowDontShowNextTimeCheckBox = false, DontShowNextTimeCheckBoxName = ResourceMgr.Instance.GetValue("JID_DontShowMeAgain") }, true);
                        }
                    }
                    else
                    {
                        resID = "JID_WSAToWTPFailedIPM";

                        progPath = SetupArgs.showMessageDialog ?? "";


                        severity = ReportSeverity.High;
                        isError = true;
                    }

                    Logger.Instance.Trace($"OnComplete - WSAToWTPUpgradeMark - toolTipAdded:{bToolTipAdded}");

                    
                    
                    // r.ResultOk is still the initial value here, since nothing in the try block
                    // changes it. With no reboot pending, this forces the console launch further
                    // down even without launchApp, but that launch still needs a successful
                    // perform-action.
                    if(!_rebootRequired && r.ResultOk)
                    {
                        Logger.Instance.Trace($"OnComplete - WSAToWTPUpgradeMark - setting _wsaForcelaunchApp to {true}");

                        _wsaForcelaunchApp = true;
                    }

                    // The messenger is started in the logged-on user's session only when no
                    // tooltip was added. For example, a failed upgrade has an empty titleExtra and
                    // isError set, so the first call runs, with the message text wrapped in _slash
                    // delimiters, a 300 run-time limit, the forced language and High severity.
                    if (!bToolTipAdded)
                    {
                        if (signaled)
                        {
                            // The 50 ms pause happens only when a shutdown event was actually
                            // signaled above.
                            Thread.Sleep(50);
                        }

                        int exitCode;

                        // The branches differ only in two places: the subtitle switch plus the
                        // quoted titleExtra text is added when titleExtra is set, and the
                        // support-contact switch is appended when isError is true.
                        if (String.IsNullOrEmpty(titleExtra))
                        {
                            if (isError)
                            {
                                // error, will add support contact
                                ProcessHelper.ExecuteAsLoggedUserEx(setupMessengerPath, $"{progPath} {GlobalVar._slash}{ResourceMgr.Instance.GetStringValue(resID, "")}{GlobalVar._slash} {SetupArgs.noSingleInstacneCheck} {SetupArgs.noSlideAnimation} {SetupArgs.limitRunTimeSeconds} 300 {SetupArgs.forcedLang} {_setupProperties.Lang} {SetupArgs.ReportSeverity} {severity} {SetupArgs.appendSuportContact}", 0, out exitCode, true);
                            }
                            else
                            {
                                ProcessHelper.ExecuteAsLoggedUserEx(setupMessengerPath, $"{progPath} {GlobalVar._slash}{ResourceMgr.Instance.GetStringValue(resID, "")}{GlobalVar._slash} {SetupArgs.noSingleInstacneCheck} {SetupArgs.noSlideAnimation} {SetupArgs.limitRunTimeSeconds} 300 {SetupArgs.forcedLang} {_setupProperties.Lang} {SetupArgs.ReportSeverity} {severity}", 0, out exitCode, true);
                            }
                        }
                        else
                        {
                            if(isError)
                            {
                                ProcessHelper.ExecuteAsLoggedUserEx(setupMessengerPath, $"{progPath} {GlobalVar._slash}{ResourceMgr.Instance.GetStringValue(resID, "")}{GlobalVar._slash} {SetupArgs.messageDialogSubTitle}{GlobalVar._slash}{ResourceMgr.Instance.GetStringValue(titleExtra, "")}{GlobalVar._slash} {SetupArgs.noSingleInstacneCheck} {SetupArgs.noSlideAnimation} {SetupArgs.limitRunTimeSeconds} 300 {SetupArgs.forcedLang} {_setupProperties.Lang} {SetupArgs.ReportSeverity} {severity} {SetupArgs.appendSuportContact}", 0, out exitCode, true);
                            }
                            else
                            {
                                ProcessHelper.ExecuteAsLoggedUserEx(setupMessengerPath, $"{progPath} {GlobalVar._slash}{ResourceMgr.Instance.GetStringValue(resID, "")}{GlobalVar._slash} {SetupArgs.messageDialogSubTitle}{GlobalVar._slash}{ResourceMgr.Instance.GetStringValue(titleExtra, "")}{GlobalVar._slash} {SetupArgs.noSingleInstacneCheck} {SetupArgs.noSlideAnimation} {SetupArgs.limitRunTimeSeconds} 300 {SetupArgs.forcedLang} {_setupProperties.Lang} {SetupArgs.ReportSeverity} {severity}", 0, out exitCode, true);
                            }

                        }

                    }
                }
                else if (SetupArgs.CDLP.IsWSAUpgradeToWTPSetup(_args) && !SetupArgs.IsQuietSetup(_args))
                {
                    // upgrade, not silent WSAToWTPUpgradeMark, can inform the user via tooltip
                    if (_performActionResult?.ResultOk ?? false)
                    {
                        // In the non-quiet case, no messenger is launched; a successful upgrade is
                        // reported only through a tooltip that never expires (Int32.MaxValue
                        // days), and a failure adds nothing here.
                        Logger.Instance.Trace($"OnComplete - WSAToWTPUpgradeMark - his is successfull WSATOWTPUpgrade , not silent, creating tool-tip");

                        ToolTip.Add(new ToolTip { ID = ToolTipID.UpgradeMessage, Enabled = true, DurationInDays = Int32.MaxValue, Title = ResourceMgr.Instance.GetValue("JID_Congratulations") + ":", Message = ResourceMgr.Instance.GetValue("JID_WSAToWTPSuccessToolTip"), ActionText = "", Action = "", ButtonName = ResourceMgr.Instance.GetValue("JID_UpgradeTipButtonText"), ShowDontShowNextTimeCheckBox = false, DontShowNextTimeCheckBoxName = ResourceMgr.Instance.GetValue("JID_DontShowMeAgain") }, true);


                    }
    
                }
                

                try
                {

                    // The VPN log-level step is best effort, and any exception it throws is
                    // swallowed so that the later steps still run.
                    if(VPNInstallData.included && File.Exists(CommonHelper.GetBrandPureVPNAppLauchPath()))
                    {
                        // incase we are in the middle of VPN installation and we cancelled
                        CommonHelper.SetVPNLogLevel();
                    }
                }
                catch { }

                Logger.Instance.Trace($"OnComplete - [VPN] Conditions: _performActionResult:{_performActionResult?.ResultOk}, _rebootRequired:{_rebootRequired}, VPNInstallData.included:{VPNInstallData.included}, CommonHelper.IsBrandPureVPNInstalled:{CommonHelper.IsBrandPureVPNInstalled()}, Number of running instances:{ProcessHelper.GetNumberOfRunningInstances(Path.GetFileNameWithoutExtension(GlobalVar.PureVPNAppName))}");

                // The VPN app is started with the "noUI" argument only when perform-action
                // succeeded, no reboot is pending, the VPN was part of this install, it is
                // installed, and zero instances of its process are running. The zero-count check
                // prevents starting a second instance.
                if ((_performActionResult?.ResultOk ?? false) && !_rebootRequired && VPNInstallData.included && CommonHelper.IsBrandPureVPNInstalled() && (ProcessHelper.GetNumberOfRunningInstances(Path.GetFileNameWithoutExtension(GlobalVar.PureVPNAppName)) == 0))
                {
                    string path = CommonHelper.GetBrandPureVPNAppLauchPath();

                    Logger.Instance.Trace($"OnComplete - [VPN] , exeucting the VPN with the noUI arg, vpn Path:" + path);

                    Jalvivik.Common.Marshaling.WSACode.WRCreateProcessImpersonateInActiveSession(path, "noUI");
                }


                // bIsLaterInstallAction is true when a deferred install succeeded and no reboot is
                // involved. That installer is launched directly near the end of this method, so
                // the console is not opened in that case. Otherwise, any one of launchApp, the
                // store flag or _wsaForcelaunchApp is enough to open the console.
                if ((_performActionResult?.ResultOk ?? false) && !bIsLaterInstallAction)
                {
                    // WSA to WTP upgrade requested rebooot, on quite able to start consoel after revert
                    if(launchApp || bIsMicrosoftStore || _wsaForcelaunchApp)
                    {
                        string managementConsoleLocation = string.Empty;

                        // The console executable depends on the suite tag: TuneupSA and BackupSA
                        // have their own executables, and every other tag uses
                        // MangementConsoleName, all inside the suite install folder.
                        if (_setupProperties.SuiteTag == SuiteTypeTag.TuneupSA)
                        {
                            managementConsoleLocation = Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MangementConsoleExeTuneupName);
                        }
                        else if (_setupProperties.SuiteTag == SuiteTypeTag.BackupSA)
                        {
                            managementConsoleLocation = Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MangementConsoleExeBackupName);
                        }
                        else
                        {
                            managementConsoleLocation = Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MangementConsoleName);
                        }


                        // When a reboot is pending or happening, the console is registered in
                        // RunOnce with executedByRunRegistry so it opens after the restart.
                        // Otherwise it starts now with executedBySetupLauncher.
                        if (rebootingNow || _rebootRequired)
                        {
                            Logger.Instance.Trace($"OnComplete - {rebootingNow},{_rebootRequired} - set runonce command for {managementConsoleLocation}");

                            RunOnce.Plant(managementConsoleLocation, $"{ ManagementConsoleServices.launchMaximized } { SetupArgs.executedByRunRegistry}");
                        }
                        else
                        {
                            StartConsole("OnComplete", managementConsoleLocation, $"{ ManagementConsoleServices.launchMaximized } { ManagementConsoleServices.executedBySetupLauncher}", false);
                        }

                    }
                }

                

            }


            catch (Exception ex)
            {
                Logger.Instance.Error($"OnComplete Error - " + ex.Message);

                // Any exception in the cleanup above skips the remaining steps of the try block
                // and turns the run into an install failure. The events and later-install handling
                // below still run.
                r.ResultOk = false; 

                r.ErrorCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
            }
            finally
            {
                // Close and Dispose are wrapped separately, so a failure in one still lets the
                // other run. The field is then cleared so no later code reuses the handle.
                try
                {
                    _setupRunningEvent?.Close();
                }
                catch (Exception ex2) { }

                try
                {
                    _setupRunningEvent?.Dispose();
                }
                catch (Exception ex2) { }


                _setupRunningEvent = null;
            }




            // Only ErrorCode is replaced here; ResultOk keeps whatever value it already has.
            if (r.ErrorCode == GlobalVar.ErrorCodes._errorSuccess)
            {
                r.ErrorCode = _lastErrorCode; // if nothing was set, asume done. can happen on reboot
            }


            // The store marker is appended to the forced counter with an underscore only when a
            // counter exists. For example, counter "2" gives "2_MicrosotStoreInstall", and an
            // empty counter gives just "MicrosotStoreInstall".
            string sForcedCounter = SetupArgs.GetForcedCounter(_args);

            if (SetupArgs.Contains(SetupArgs.MicrosoftStore, _args))
            {
                if (sForcedCounter.Length > 0)
                    sForcedCounter += "_";
                sForcedCounter += SetupEvent.MicrosotStoreInstall.ToString();
            }



            // On-top and WSA-to-WTP runs report a single event named from two file versions and
            // the outcome, prefixed with OnTop_ or WSAToWTP_. A version that cannot be read stays
            // "NotSet", so a success with a reboot pending and neither version readable gives
            // "OnTop_vNotSet_vNotSet_SetupOkRebootRequired".
            if (SetupArgs.IsOnTopSetup(_args) || SetupArgs.CDLP.IsWSAUpgradeToWTPSetup(_args))
            {
                // if on-top - submit onto-top event                

                string wrtdVersion = "NotSet";
                try
                {
                    wrtdVersion = CommonHelper.GetFileVersion(Path.Combine(Directories.GetWebrootInstallFolder(), GlobalVar.WRTDBridgeDllName)); // should work, since the file is
                }
                catch { }


                string consoleVersion = "NotSet";
                try
                {
                    consoleVersion = CommonHelper.GetFileVersion(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.ControlCenterName)); // should work, since the file is
                }
                catch { }




                string eventName = "";

                // A null perform-action result is reported with the install-failed code, the same
                // as an explicit failure without a code of its own.
                if(_performActionResult != null)
                {
                    if (_performActionResult.ResultOk)
                    {
                        string rr = _rebootRequired ? SetupEvent.SetupOkRebootRequired.ToString() : SetupEvent.SetupOk.ToString();

                        eventName = $"v{wrtdVersion}_v{consoleVersion}_" + rr;
                    }
                    else
                    {
                        eventName = $"v{wrtdVersion}_v{consoleVersion}_{_performActionResult.ErrorCode}";
                    }
                }
                else
                {
                    eventName = $"v{wrtdVersion}_v{consoleVersion}_{GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED}";
                }

                if (SetupArgs.IsOnTopSetup(_args))
                {
                    eventName = "OnTop_" + eventName;
                }
                else
                {
                    eventName = "WSAToWTP_" + eventName;
                }


                EventsMgr2.SubmitSetupEvent(EventComponentID.WRPM, EventFeatureID.Install, eventName, SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag), _setupProperties.Lang, false, false, -1);
            }

            // The generic setup event is sent only for plain runs, meaning none of: newer version
            // downloaded, continuous upgrade, on-top, or WSA-to-WTP. A failure in this method
            // takes precedence over the perform-action outcome. When r succeeded and
            // perform-action never ran, the name stays empty and the counter is not appended.
            if (!_newerVersionDownloaded && !_isContinuesUpgradeSetup && !SetupArgs.IsOnTopSetup(_args) && !SetupArgs.CDLP.IsWSAUpgradeToWTPSetup(_args))
            {
                string event_Name = "";

                if (!r.ResultOk)
                {
                    event_Name = $"{SetupEvent.SetupFailedError_}{r.ErrorCode}";
                }
                else if (_performActionResult != null)
                {
                    if (!_performActionResult.ResultOk)
                    {
                        event_Name = $"{SetupEvent.SetupFailedError_}{_performActionResult.ErrorCode}";
                    }
                    else
                    {
                        event_Name = _rebootRequired ? SetupEvent.SetupOkRebootRequired.ToString() : SetupEvent.SetupOk.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(event_Name) && !string.IsNullOrEmpty(sForcedCounter))
                {
                    // For example, a perform-action that failed with code X under forced counter
                    // "2" gives "SetupFailedError_X_2".
                    event_Name = event_Name + $"_{sForcedCounter}";
                }



                EventsMgr2.SubmitSetupEvent(EventComponentID.WRPM, SetupTypeToEventFeatureID(), event_Name, SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag), _setupProperties.Lang, false, false, -1);
            }

            // A successful deferred install is launched now, or after the restart when one is
            // pending. In the restart case, its arguments are saved to a file, and a command made
            // of the quoted installer path, argsFilePath and the quoted file path is written to
            // RunCoverupRegVal under RunRootKey.
            if (_laterInstall != null && _laterInstall._result)
            {
                Logger.Instance.Trace($"OnComplete - LaterInstall, rebootingNow:{rebootingNow}, _rebootRequired:{_rebootRequired}, _continuesSetupDone:{_continuesSetupDone}");

                if (rebootingNow || _rebootRequired)
                {
                    string argsFile = ContinuesInstall.SaveArgsFile(_laterInstall._laterInstallArgs + " " + SetupArgs.showLaterInstallWrnDlg + " " + SetupArgs.executedByRunRegistry);

                    string command = GlobalVar._slash + _laterInstall._laterInstallCmd + GlobalVar._slash + " " + SetupArgs.argsFilePath + " " + GlobalVar._slash + argsFile + GlobalVar._slash; // will wait for reboot to launch setup

                    RegHelper.SetValue(GlobalVar.RunRootKey, GlobalVar.RunCoverupRegVal, command);

                    Logger.Instance.Trace($"OnComplete - LaterInstall - Planted Run registry command, key:{GlobalVar.RunRootKey}, value:{GlobalVar.RunCoverupRegVal}, content:{command}");
                }
                else
                {
                    Logger.Instance.Trace($"OnComplete - LaterInstall - ExecuteProcess");

                    // An immediate launch passes the arguments inline with the warning-dialog
                    // switch. Unlike the registry path, it does not add executedByRunRegistry.
                    ProcessHelper.ExecuteProcess(_laterInstall._laterInstallCmd, _laterInstall._laterInstallArgs + " " + SetupArgs.showLaterInstallWrnDlg, 0, ProcessWindowStyle.Normal);
                }
            }


            List<Task> pendingTask = null;

            // The events manager is stopped only after every event in this method has been
            // submitted; an event submitted after this line would come after the stop.
            EventsMgr2.OnStop((List<Thread>)null, pendingTask);


            // The forced test failure is applied after the events are sent, so telemetry reports
            // the real outcome while the returned and recorded result shows a failure.
            if (AutoTestsMgr.Enabled)
            {
                if (SetupArgs.IsBadTestPackage(_args))
                {
                    Logger.Instance.Error($"OnComplete - AutoTestsMgr.Enabled - Will deliberally fail the installer for test purposes.");

                    r.ResultOk = false;
                    r.ErrorCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
                }


                Logger.Instance.Warn("OnComplete - AutoTestsMgr.Enabled - Creating setup result file.");
                AutoTestsMgr.RecrodSetupResult(_setupType, _setupProperties.SuiteTag, NewtonsoftHelper.SerializesObject(r));
            }


            // Resources are released last because the tooltips, messenger arguments and console
            // steps above read strings from ResourceMgr.
            ResourceMgr.Instance.DeInit();

            ResourceMgr.Instance.DeInitResources();


            Logger.Instance.Trace("OnComplete - Completed");

            return r; // if finished, task in the wraper will be marked as complete
        }

        /// <summary>
        /// Reads info.json from the product data folder of the current suite and formats
        /// JID_BackupDescription with the suite description, the stored version and the backup
        /// date. The "time" value is a string number passed through Convert.ToInt32 and
        /// CommonHelper.TimeTToDateTime; a missing key yields 0, because Convert.ToInt32 of a null
        /// string returns 0. A missing file, or any parse or format exception, returns "" after
        /// logging.
        /// </summary>
        protected string GetBackupDescription()
        {

            try
            {
                string infoFilePath = Path.Combine(Directories.GetProductDataFolder(SuiteTypeMgr.Instance.SuiteTagToSuiteText(_setupProperties.SuiteTag)), "info.json");

                if (!File.Exists(infoFilePath))
                {
                    Logger.Instance.Warn($"file " + infoFilePath + " is missing, This is not always an error, can happen when installing on-top without existing backup data");

                    return "";
                }

                Dictionary<string, string> infoDic = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(infoFilePath));
                infoDic.TryGetValue("suiteText", out string suiteText);
                infoDic.TryGetValue("time", out string sBackupTime);
                infoDic.TryGetValue("version", out string version);

                SuiteTypeTag suiteTag = SuiteTypeMgr.Instance.SuiteTextToSuiteTag(suiteText);

                string suiteFullName = SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(suiteTag);

                DateTime backupTime = CommonHelper.TimeTToDateTime(Convert.ToInt32(sBackupTime));

                return string.Format(ResourceMgr.Instance.GetValue("JID_BackupDescription"), suiteFullName, version, backupTime.ToShortDateString());
            }
            catch(Exception ex)
            {
                Logger.Instance.Error($"GetBackupDescription Error - " + ex.Message, true);
            }


            return "";

        }
    }
}
