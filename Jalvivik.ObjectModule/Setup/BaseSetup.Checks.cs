/*
 * Checks whether setup may proceed and returns SetupResult objects that carry the dialog's title,
 * text, buttons and error code for each outcome. The install-folder check returns one result and
 * rewrites the shared _targetInstallFolder field with its environment-expanded form. The
 * special-case and prerequisite checks return a dictionary keyed by every supported language code,
 * and every entry is given the same outcome with its own translated text. The prerequisite checks
 * run in a fixed order, and the first failure stops the later ones. The _unsupportedOSWarnned
 * field carries state between calls, so the outdated-OS warning blocks only the first pass on an
 * instance.
 */
using Microsoft.Win32;
using Jalvivik.Common;
using Jalvivik.Common.Brands;
using static Jalvivik.Common.Marshaling;
using Jalvivik.Gateway;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using static Jalvivik.ObjectModule.SetupHelper;
using Jalvivik.ObjectModule.TODO;
using Jalvivik.Setup;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.ServiceProcess;

namespace Jalvivik.ObjectModule.Setup
{
    public abstract partial class BaseSetup : IBaseSetup, IDisposable
    {
        /// <summary>
        /// Rejects unusable install folders in order: the Windows folder, the product common root,
        /// TEMP, malformed or unrooted paths, bad or removable drives, recycle-bin paths and
        /// network paths. For installs it then tests write access. Each rejection is a soft fail,
        /// so the user is offered a retry and asked to pick another folder.
        /// </summary>
        protected SetupResult _onValidateInstallDirectory()
        {
            // Only one result is built, for the placeholder language, unlike the per-language
            // dictionaries of the other two checks.
            SetupResult setupResult = _getSetupResult(GlobalVar.LangCodePlaceholder);
            try
            {
                Logger.Instance.Trace("_onValidateInstallDirectory - Invoked , _targetInstallFolder = " + _targetInstallFolder);
                // Starts as a failure; only the final branch, reached after every check passes,
                // sets it back to true.
                setupResult.ResultOk = false;
                string str = string.Empty;
                try
                {
                    // Expands %NAME% forms, e.g. "%ProgramFiles%\App" becomes the real Program
                    // Files path plus "\App". The field is overwritten, so all later checks and
                    // callers see the expanded path. If expansion throws, the field keeps its raw
                    // text.
                    str = Environment.ExpandEnvironmentVariables(_targetInstallFolder);
                    _targetInstallFolder = str ?? _targetInstallFolder;
                }
                catch (Exception)
                {
                    str = null;
                }
                // The checks compare lower-cased text by prefix. Any path whose text begins with
                // the Windows folder path matches, including a sibling folder whose name extends
                // it. The first match in this chain wins, so a path that fits several rules gets
                // only one message.
                if (_targetInstallFolder.ToLower().StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower()))
                {
                    setupResult.ErrorTitle = ResourceMgr.Instance.GetValue("");
                    setupResult.AddDescription(ResourceMgr.Instance.GetValue("JID_CannotBeInstalledWindows"), true);
                    setupResult.SoftFail = true;
                }
                else if (_targetInstallFolder.ToLower().StartsWith(Directories.GetProductCommonRootFolder().ToLower()))
                {
                    setupResult.ErrorTitle = ResourceMgr.Instance.GetValue("JID_InvalidInstallDirectory");
                    setupResult.AddDescription(ResourceMgr.Instance.GetValue("JID_CannotBeInstalledFolder"), true);
                    setupResult.SoftFail = true;
                }
                else if (_targetInstallFolder.ToLower().StartsWith(Environment.GetEnvironmentVariable("TEMP").ToLower()))
                {
                    setupResult.ErrorTitle = ResourceMgr.Instance.GetValue("JID_InvalidInstallDirectory");
                    setupResult.AddDescription(ResourceMgr.Instance.GetValue("JID_CannotBeInstalledTemp"), true);
                    setupResult.SoftFail = true;
                }
                else
                {
                    // Set by any failing stage below; each later stage runs only while it stays
                    // false, so a folder never collects two rejection messages.
                    bool invalidFolder = false;
                    try
                    {
                        // Used only as a syntax check: GetFullPath throws on malformed paths and
                        // its return value is dropped. A relative path such as "App\Bin" passes
                        // that call but is turned into an exception here, so both cases reach the
                        // same catch, which appends the exception message to the description.
                        Path.GetFullPath(_targetInstallFolder);
                        if (!Path.IsPathRooted(_targetInstallFolder))
                        {
                            throw new ArgumentException(ResourceMgr.Instance.GetValue("JID_PathNotRooted"));
                        }
                    }
                    catch (Exception exception)
                    {
                        setupResult.ErrorTitle = ResourceMgr.Instance.GetValue("JID_InvalidInstallDirectory");
                        setupResult.AddDescription(ResourceMgr.Instance.GetStringValue("JID_ErrorFollowedByMsg", "") + " '" + exception.Message + "'", true);
                        setupResult.SoftFail = true;
                        invalidFolder = true;
                    }
                    if (!invalidFolder)
                    {
                        try
                        {
                            DirectoryInfo directoryInfo = new DirectoryInfo(_targetInstallFolder);
                            DriveInfo driveInfo = new DriveInfo(directoryInfo.Root.ToString());
                            // Catches drive-relative forms. For "C:App", IsPathRooted is true and
                            // the resolved root is "C:\", but the text "c:app" does not start with
                            // "c:\", so the folder is rejected. For "C:\App" it starts with "c:\"
                            // and passes.
                            bool rootDriveSlashed = _targetInstallFolder.ToLower().StartsWith(directoryInfo.Root.ToString().ToLower());
                            bool isFolderContainsRecycleBin = Jalvivik.Common.RecycleBin.isFolderContainsRecycleBin(_targetInstallFolder);
                            Logger.Instance.Trace(string.Format("_onValidateInstallDirectory: driveType: {0}, recycleBin:{1}, rootDriveSlashed:{2}", driveInfo.DriveType.ToString(), isFolderContainsRecycleBin, rootDriveSlashed));
                            // NoRootDirectory means the drive letter maps to no volume. Paths
                            // inside a recycle bin and drive-relative paths get the same generic
                            // folder message.
                            if ((driveInfo.DriveType == DriveType.NoRootDirectory) || isFolderContainsRecycleBin || !rootDriveSlashed)
                            {
                                setupResult.ErrorTitle = ResourceMgr.Instance.GetValue("JID_InvalidInstallDirectory");
                                setupResult.AddDescription(ResourceMgr.Instance.GetValue("JID_CannotBeInstalledFolder"), true);
                                setupResult.SoftFail = true;
                                invalidFolder = true;
                            }
                            else if ((driveInfo.DriveType == DriveType.CDRom) || (driveInfo.DriveType == DriveType.Removable))
                            {
                                setupResult.ErrorTitle = ResourceMgr.Instance.GetValue("JID_InvalidInstallDirectory");
                                setupResult.AddDescription(string.Format(ResourceMgr.Instance.GetValue("JID_CannotBeInstalledRemovableDrive"), driveInfo.DriveType.ToString()), true);
                                setupResult.SoftFail = true;
                                invalidFolder = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (!invalidFolder)
                    {
                        if (DirectoryHelper.IsNetworkPath(_targetInstallFolder))
                        {
                            setupResult.ErrorTitle = ResourceMgr.Instance.GetValue("JID_InvalidInstallDirectory");
                            setupResult.AddDescription(ResourceMgr.Instance.GetValue("JID_CannotBeInstalledNetwork"), true);
                            setupResult.SoftFail = true;
                        }
                        else
                        {
                            // Only a fresh install probes write access. Upgrades and other setup
                            // types pass once the earlier checks succeed.
                            if (_setupType == SetupType.Install)
                            {
                                bool folderCreated = false;
                                // A new GUID file name keeps the probe file from overwriting or
                                // colliding with an existing file.
                                string path = Path.Combine(_targetInstallFolder, Guid.NewGuid().ToString());
                                bool noWriteAccess = false;
                                try
                                {
                                    try
                                    {
                                        // A missing folder is created so it can be probed, and the
                                        // flag below lets the cleanup remove it again, so
                                        // validation leaves no new folder behind.
                                        if (!Directory.Exists(_targetInstallFolder))
                                        {
                                            Directory.CreateDirectory(_targetInstallFolder);
                                            folderCreated = true;
                                        }
                                        File.WriteAllText(path, "test permission");
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        // Only an access-denied error marks the folder as
                                        // unwritable. Other failures, such as I/O errors, are
                                        // ignored and the folder is still accepted.
                                        noWriteAccess = true;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    // Runs whether or not the write succeeded. File.Delete does
                                    // not throw when the file does not exist.
                                    File.Delete(path);
                                }
                                catch (Exception)
                                {
                                }
                                if (folderCreated)
                                {
                                    try
                                    {
                                        // The non-recursive delete removes only the leaf folder,
                                        // and only while it is empty. Parent folders that
                                        // CreateDirectory made along the way stay in place.
                                        Directory.Delete(_targetInstallFolder, false);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                if (noWriteAccess)
                                {
                                    setupResult.ErrorTitle = ResourceMgr.Instance.GetValue("JID_InvalidInstallDirectory");
                                    setupResult.AddDescription(string.Format(ResourceMgr.Instance.GetValue("JID_CannotGainWriteAccessToInstFolder"), _targetInstallFolder), true);
                                    setupResult.SoftFail = true;
                                    invalidFolder = true;
                                }
                            }
                            // Reached after the network check, and for installs after the write
                            // probe, so ResultOk becomes true only when no stage flagged the
                            // folder.
                            if (!invalidFolder)
                            {
                                setupResult.ResultOk = true;
                            }
                        }
                    }
                }
            }
            catch (Exception exception2)
            {
                Logger.Instance.Error("Error - " + exception2.Message, false);
                // Any unexpected exception replaces the partly built result with a generic
                // unknown-error result for the placeholder language.
                setupResult = SetupResult.GetUnknownError(_setupType, false, exception2, GlobalVar.LangCodePlaceholder);
            }
            // Adds the select-another-folder line after any earlier description and enables retry,
            // so the user can correct the folder instead of closing.
            if (setupResult.SoftFail)
            {
                setupResult.AddDescription(ResourceMgr.Instance.GetValue("JID_SelectOtherFolder"), true);
                setupResult.ShowRetryButton = true;
            }
            if (setupResult.ResultOk)
            {
                Logger.Instance.Trace("_onValidateInstallDirectory - Ok");
            }
            else
            {
                // Every failure path, soft or not, offers Close as the primary button and writes
                // the result to the log.
                setupResult.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
                setupResult?.LogIT("_onValidateInstallDirectory");
            }
            return setupResult;
        }

        /// <summary>
        /// When the setup arguments lack the showLaterInstallWrnDlg switch, this returns the
        /// default per-language results for the setup's language. When the switch is present, it
        /// builds a warning for every supported language about updating two products, with a
        /// Continue button.
        /// </summary>
        protected Dictionary<string, SetupResult> _onCheckSpecialCases()
        {
            if (!SetupArgs.Contains<string[]>(SetupArgs.showLaterInstallWrnDlg, this._args))
            {
                return _getSetupResults(_setupProperties.Lang);
            }

            Logger.Instance.Warn("_onCheckSpecialCases - Special cases of installing two products.");
            Dictionary<string, SetupResult> retDict = new Dictionary<string, SetupResult>();
            List<string> langCodes = LangHelper.GetSupportedLangugeCodes();
            try
            {
                foreach (string lang in langCodes)
                {
                    retDict[lang] = _getSetupResult(lang);
                }
                // Every entry is marked not OK but also flagged IgnoreError, so the result is a
                // warning to show and not a hard stop.
                foreach (string lang in langCodes)
                {
                    retDict[lang].ResultOk = false;
                    retDict[lang].IgnoreError = true;
                }

                foreach (string lang in langCodes)
                {
                    retDict[lang].ErrorTitle = ResourceMgr.Instance.GetValue(lang, "JID_UpdaterDescription");
                    retDict[lang].SoftFail = true;

                    string translationFmt = ResourceMgr.Instance.GetValue(lang, "JID_UpdatingTwoProducts");
                    // Two fixed product names are each passed twice, so a translation may use
                    // placeholders {0} to {3} in any order. A translation that uses a higher index
                    // makes string.Format throw, and that lands in the catch below.
                    string message = string.Format(translationFmt, 
                        "PC Tune-up",
                        "Internet Security Suite",
                        "PC Tune-up",
                        "Internet Security Suite"
                        );

                    // The message is added under the placeholder language code, not under lang,
                    // even though its text was formatted from lang's translation.
                    retDict[lang].AddDisplayMessage(GlobalVar.LangCodePlaceholder, message, null);
                    retDict[lang].PrimaryButtonName = ResourceMgr.Instance.GetValue(lang, "JID_ButtonContinue");
                    retDict[lang].ErrorCode = GlobalVar.ErrorCodes._error_ERROR_BAD_ENVIRONMENT;
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error("Error _onCheckSpecialCases - " + exception.Message);
                // A failure anywhere replaces every language's entry, including ones already
                // filled, with an unknown error coded as aborted.
                foreach (string lang in langCodes)
                {
                    retDict[lang] = SetupResult.GetUnknownError(_setupType, false, exception, lang);
                    retDict[lang].ErrorCode = GlobalVar.ErrorCodes._error_ERROR_OPERATION_ABORTED;
                }
            }
            return retDict;
        }


        /// <summary>
        /// Runs the suite prerequisites in a fixed order: processor architecture, minimum OS,
        /// outdated-OS warning, administrator rights, pending reboot, the installed core package
        /// version, then brand-only conflict checks. Each check runs only while checkFailed is
        /// false, so only the first failure's text reaches the results. All languages share one
        /// outcome.
        /// </summary>
        protected Dictionary<string, SetupResult> _onSuiteCheckPreRequisites()
        {
            Dictionary<string, SetupResult> retDict = new Dictionary<string, SetupResult>();
            List<string> langCodes = LangHelper.GetSupportedLangugeCodes();
            try
            {
                Logger.Instance.Trace("_onSuiteCheckPreRequisites - Invoked , _targetInstallFolder = " + _targetInstallFolder);
                bool checkFailed = false;
                // init default values to be faliure
                foreach (string lang in langCodes)
                {
                    // Every language gets its own result object first, so the loops below can fill
                    // translated text for each key.
                    retDict[lang] = _getSetupResult(lang);
                }
                foreach (string lang in langCodes)
                {
                    retDict[lang].ResultOk = false;
                }

                Logger.Instance.Trace("_onSuiteCheckPreRequisites - Checking if ARM Processor Architecture...");
                // Decides whether setup would run under emulation. On a non-ARM machine it never
                // does. On ARM it does unless the ARM64 switch is on and this binary is compiled
                // for ARM64. For example, ARM with the switch off is treated as emulated and
                // fails. ARM with the switch on and an ARM64 build passes.
                var isARMMachine = Jalvivik.Common.Marshaling.ARM.IsARMProcessorArchitectureEx();
                Logger.Instance.Trace(string.Format("_onSuiteCheckPreRequisites - ARM Processor Architecture:{0}", isARMMachine));
                bool IsEmulatedOS = isARMMachine;
                if (Jalvivik.ObjectModule.TODO.TODO.ARM64TweaksEnabled & isARMMachine)
                {
                    bool compiledAsARM64 = Jalvivik.Common.Marshaling.ARM.IsCompiledAsARM64Ex();
                    Logger.Instance.Trace(string.Format("_onSuiteCheckPreRequisites - compiledAsARM64:{0}", compiledAsARM64));
                    IsEmulatedOS = !compiledAsARM64;
                }
                if (IsEmulatedOS)
                {
                    // cannot install ARM compiled software on ARM, due to emulation prevention
                    Gateway.Events2.EventsMgr2.SubmitSetupEvent(EventComponentID.Setup, SetupTypeToEventFeatureID(), SetupEvent.ARMProcessorNotSupported.ToString(), SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag), _setupProperties.Lang, false, false, -1);

                    foreach (string lang in langCodes)
                    {
                        retDict[lang].ErrorTitle = ResourceMgr.Instance.GetValue(lang, "JID_UnsupportedProcessorArchitecture");
                        retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_ARMProcessorArchitectureError"), true);
                        retDict[lang].PrimaryButtonName = ResourceMgr.Instance.GetValue(lang, "JID_ButtonClose");
                        retDict[lang].ErrorCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_PACKAGE_VERSION;
                        // Turns off soft fail and retry, since retrying cannot change the
                        // processor.
                        retDict[lang].SoftFail = false;
                        retDict[lang].ShowRetryButton = false;
                    }
                    checkFailed = true;
                }

                // The minimum-OS check is a hard stop with a Close button and the old-Windows
                // error code.
                if (!checkFailed && !OSHelper.IsWindows7OrGreater())
                {
                    Logger.Instance.Error("_onSuiteCheckPreRequisites - OS < Windows 7, Aborting installation.");

                    foreach (string lang in langCodes)
                    {
                        retDict[lang].ErrorTitle = ResourceMgr.Instance.GetValue(lang, "JID_UnsupportedOS");
                        retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_Win7AndAbove"), true);
                        retDict[lang].PrimaryButtonName = ResourceMgr.Instance.GetValue(lang, "JID_ButtonClose");
                        retDict[lang].ErrorCode = GlobalVar.ErrorCodes._error_ERROR_OLD_WIN_VERSION;
                    }
                    checkFailed = true;
                }

                if (!checkFailed)
                {
                    bool isWin81OrGreater = OSHelper.IsWindows81OrGreater();
                    // Below Windows 8.1, a retryable warning is shown only once per instance. The
                    // flag is set when the warning is produced, so the next call after Retry
                    // passes this check. Quiet setups skip the warning without setting the flag or
                    // failing.
                    if (!_unsupportedOSWarnned && (!isWin81OrGreater))
                    {
                        Logger.Instance.Warn("_onSuiteCheckPreRequisites - Windows 7 or windows 8, showing warnning message about not supported suite.");

                        if (!SetupArgs.IsQuietSetup<string[]>(_args))
                        {
                            foreach (string lang in langCodes)
                            {
                                retDict[lang].ErrorTitle = ResourceMgr.Instance.GetValue(lang, "JID_UnsupportedOS");
                                retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_OutdatedOSSupportWarn"), true);
                                retDict[lang].PrimaryButtonName = ResourceMgr.Instance.GetValue(lang, "JID_ButtonClose");
                                retDict[lang].ErrorCode = GlobalVar.ErrorCodes._error_ERROR_OLD_WIN_VERSION;
                                retDict[lang].SoftFail = true;
                                retDict[lang].ShowRetryButton = true;
                            }
                            _unsupportedOSWarnned = true;
                            checkFailed = true;
                        }
                    }
                }

                // Without administrator rights, the description depends on the setup type:
                // install, uninstall and upgrade each have their own text, and every other type
                // gets the manage text, followed by a verify-admin line.
                if (!checkFailed && !CommonHelper.IsAdministrator(false))
                {
                    foreach (string lang in langCodes)
                    {
                        retDict[lang].ErrorTitle = ResourceMgr.Instance.GetValue(lang, "JID_InsufficientPrivileges");
                        if (this._setupType == SetupType.Install)
                        {
                            retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_NoPrivilegesInstall"), true);
                        }
                        else if (this._setupType == SetupType.Uninstall)
                        {
                            retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_NoPrivilegesUnInstall"), true);
                        }
                        else if (this._setupType == SetupType.Upgrade)
                        {
                            retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_NoPrivilegesUpgrade"), true);
                        }
                        else
                        {
                            retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_NoPrivilegesManage"), true);
                        }
                        retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_VerifyAdmin"), true);
                        retDict[lang].PrimaryButtonName = ResourceMgr.Instance.GetValue(lang, "JID_ButtonClose");
                        retDict[lang].ErrorCode = GlobalVar.ErrorCodes._error_ERROR_ELEVATION_REQUIRED;
                    }
                    checkFailed = true;
                }

                // A pending-reboot flag is first deleted, and the state is checked again. Setup
                // fails only if a reboot is still pending after that, for example when another
                // source keeps it set. The user then gets a reboot button with Continue.
                if (!checkFailed && PendingRebootFlag.IsPending(false))
                {
                    PendingRebootFlag.Delete(true, "_onSuiteCheckPreRequisites");
                    if (PendingRebootFlag.IsPending(false))
                    {
                        foreach (string lang in langCodes)
                        {
                            retDict[lang].ErrorTitle = ResourceMgr.Instance.GetValue(lang, "JID_InstallPendingReboot");
                            retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_PendingInstallReboot"), true);
                            retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_SetupAutoResume"), true);
                            retDict[lang].ShowRebootButton = true;
                            retDict[lang].PrimaryButtonName = ResourceMgr.Instance.GetValue(lang, "JID_ButtonContinue");
                            retDict[lang].ErrorCode = GlobalVar.ErrorCodes._error_ERROR_FAIL_NOACTION_REBOOT;
                        }
                        checkFailed = true;
                    }
                }

                // Applies only to this one suite tag, and is skipped when the arguments ask to
                // bypass the already-installed check.
                if (!checkFailed && (!SetupArgs.NoAlreadyInstalledCheck<string[]>(_args)) && (_setupProperties.SuiteTag == SuiteTypeTag.UpRiseRTPlusTune))
                {
                    UninstallPkgItem coreUninstallPkgItem = UninstallMgr.GetCorePkgUninstallPkgItem();
                    // An Unknown install type means the core package is not installed, so there is
                    // nothing to conflict with.
                    if (coreUninstallPkgItem.Installtype != InstalledType.Unknown)
                    {
                        Version currVer = new Version(CommonHelper.GetFileVersion(CommonHelper.GetSelfName()));
                        // Fails when this executable is at or above the threshold version and the
                        // installed core is below it. For example, with a threshold of 5.0,
                        // running 5.1 over an installed 4.9 matches. A malformed version string
                        // makes the Version constructor throw, and the outer catch turns that into
                        // an unknown error.
                        if ((currVer >= new Version(GlobalVar.CDLPMinorVersion)) && (new Version(coreUninstallPkgItem.Version) < new Version(GlobalVar.CDLPMinorVersion)))
                        {
                            Logger.Instance.Warn(string.Format("_onSuiteCheckPreRequisites - This is CDLP on TOP TD scenario, current ver:{0}, installed version:{1}", currVer, coreUninstallPkgItem.Version));

                            List<string> productNamesToUninstall = new List<string>();
                            UninstallPkgItem avUninstallPkgItem = UninstallMgr.GetAntiVirusUninstallPkgItem();
                            // Names the installed antivirus product for the user. It falls back to
                            // the core package's name, then to the hard-coded company name when
                            // both are empty.
                            if (avUninstallPkgItem.Installtype != InstalledType.Unknown)
                            {
                                if (!string.IsNullOrEmpty(avUninstallPkgItem.ProductName))
                                {
                                    productNamesToUninstall.Add(avUninstallPkgItem.ProductName);
                                }
                                else if (!string.IsNullOrEmpty(coreUninstallPkgItem.ProductName))
                                {
                                    productNamesToUninstall.Add(coreUninstallPkgItem.ProductName);
                                }
                                else
                                {
                                    productNamesToUninstall.Add(GlobalVar.HardCodedNordeVikCompanyName);
                                }
                            }

                            UninstallPkgItem tsaUninstallPkgItem = UninstallMgr.GetTuneupSAUninstallPkgItem();
                            // The tune-up package is listed by its own name, or by the company
                            // name plus a fixed suffix.
                            if (tsaUninstallPkgItem.Installtype != InstalledType.Unknown)
                            {
                                if (!string.IsNullOrEmpty(tsaUninstallPkgItem.ProductName))
                                {
                                    productNamesToUninstall.Add(tsaUninstallPkgItem.ProductName);
                                }
                                else
                                {
                                    productNamesToUninstall.Add(GlobalVar.HardCodedNordeVikCompanyName + " PC Tune-Up");
                                }
                            }
                            // If neither package is installed, no text is added but checkFailed is
                            // still set below. The result stays a failure with no description, and
                            // the error-code step at the end gives it the bad-environment code.
                            if (productNamesToUninstall?.Count > 0)
                            {
                                foreach (string lang in langCodes)
                                {
                                    retDict[lang].ErrorTitle = ResourceMgr.Instance.GetValue(lang, "JID_ConflictedAfotwareDetected");
                                    retDict[lang].AddBullets(productNamesToUninstall);
                                    retDict[lang].AddDescription(ResourceMgr.Instance.GetStringValue("JID_UninstallSoftwareRequiredUsingWPF", ""), true);
                                    retDict[lang].AddEmptyLine();
                                    retDict[lang].AddEmptyLine();
                                    // Asks the dialog to add a link to the system's add/remove
                                    // programs page, where the listed products can be removed.
                                    retDict[lang].AppendAddRemoveLink = true;
                                    retDict[lang].ShowRebootButton = false;
                                    retDict[lang].PrimaryButtonName = ResourceMgr.Instance.GetValue(lang, "JID_ButtonClose");
                                }
                            }
                            checkFailed = true;
                        }
                    }
                }

                // The remaining conflict checks apply only to this one brand.
                if (!checkFailed && Jalvivik.Common.Brands.Brands.IsBrand(Jalvivik.Common.Brands.Brands.NordeVik))
                {
                    if ((!SetupArgs.NoAlreadyInstalledCheck<string[]>(_args)) && (_setupProperties.SuiteTag == SuiteTypeTag.UpRiseTDPcAccelRT))
                    {
                        // Force users to uninstall existing Unlimited or Ultimate products before installing standalone stuff
                        if (SuiteTypeMgr.Instance.HasUnlimited || SuiteTypeMgr.Instance.HasUltimate)
                        {
                            Logger.Instance.Error("_onSuiteCheckPreRequisites - Installing SA Tuneup when Unlimited or Ultimate are already installed is forbidden.");
                            foreach (string lang in langCodes)
                            {
                                retDict[lang].ErrorTitle = ResourceMgr.Instance.GetValue(lang, "JID_SoftwareConflict");
                                string retMsg = string.Format(ResourceMgr.Instance.GetValue(lang, "JID_TuneupUnlUltConflict"), SuiteTypeMgr.Instance.GetSuiteTypeDescription(), SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag));
                                retDict[lang].AddDescription(retMsg, true);
                                retDict[lang].ShowRebootButton = false;
                                retDict[lang].PrimaryButtonName = ResourceMgr.Instance.GetValue(lang, "JID_ButtonClose");
                            }
                            checkFailed = true;
                        }
                    }

                    if (!checkFailed && !SetupArgs.NoAlreadyInstalledCheck<string[]>(_args))
                    {
                        // Mixing is allowed only at matching versions: installing a suite over a
                        // stand-alone product, or a stand-alone product over an antivirus or
                        // suite. A conflict is raised only when this executable's file version
                        // differs from the installed control center's. If either version is empty,
                        // the check passes.
                        if ((SuiteTypeMgr.Instance.IsSuiteProduct(_setupProperties.SuiteTag) && SuiteTypeMgr.Instance.HasStandAloneProduct) ||
                            (SuiteTypeMgr.Instance.IsStandAloneProduct(_setupProperties.SuiteTag) && SuiteTypeMgr.Instance.HasAntivirusOrSuite))
                        {
                            string selfVer = CommonHelper.GetFileVersion(CommonHelper.GetSelfName());
                            string ccVersion = CommonHelper.GetFileVersion(System.IO.Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.ControlCenterName));
                            if (!string.IsNullOrEmpty(selfVer) && !string.IsNullOrEmpty(ccVersion) && (new Version(selfVer) != new Version(ccVersion)))
                            {
                                Logger.Instance.Warn(string.Format("_onSuiteCheckPreRequisites - Software Conflict Condition: {0} && {1} || {2} && {3}",
                                    SuiteTypeMgr.Instance.IsSuiteProduct(_setupProperties.SuiteTag), SuiteTypeMgr.Instance.HasStandAloneProduct,
                                    SuiteTypeMgr.Instance.IsStandAloneProduct(_setupProperties.SuiteTag), SuiteTypeMgr.Instance.HasAntivirusOrSuite));
                                Logger.Instance.Warn("_onSuiteCheckPreRequisites - Software Conflict, selfVer:" + selfVer + " != ccVersion:" + ccVersion);

                                foreach (string lang in langCodes)
                                {
                                    retDict[lang].ErrorTitle = ResourceMgr.Instance.GetValue(lang, "JID_SoftwareConflict");
                                    string productName = string.Empty;
                                    // The installed product named in the message is the
                                    // stand-alone one when a suite is being installed, and the
                                    // installed suite otherwise. The fixed "_Unknown_" text is
                                    // used when no description is found.
                                    if (SuiteTypeMgr.Instance.IsSuiteProduct(_setupProperties.SuiteTag) && SuiteTypeMgr.Instance.HasStandAloneProduct)
                                    {
                                        productName = SuiteTypeMgr.Instance.GetInstalledStandAloneProductDescription;
                                    }
                                    else
                                    {
                                        productName = SuiteTypeMgr.Instance.GetInstalledSuiteDescription;
                                    }
                                    if (string.IsNullOrEmpty(productName))
                                    {
                                        productName = "_Unknown_";
                                    }
                                    string retMsg = string.Format(ResourceMgr.Instance.GetValue(lang, "JID_SoftwareNotCompatible"),
                                        productName,
                                        ccVersion,
                                        SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag),
                                        selfVer);
                                    retDict[lang].AddDescription(retMsg, true);
                                    retDict[lang].AddDescription(ResourceMgr.Instance.GetValue(lang, "JID_SupportObtainProducts"), true);
                                    retDict[lang].ShowRebootButton = false;
                                    retDict[lang].PrimaryButtonName = ResourceMgr.Instance.GetValue(lang, "JID_ButtonClose");
                                }
                                checkFailed = true;
                            }
                        }
                    }
                }

                // ResultOk is set to true for all languages only when no check failed.
                if (!checkFailed)
                {
                    foreach (string lang in langCodes)
                    {
                        retDict[lang].ResultOk = true;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error("_onSuiteCheckPreRequisites Error:" + exception.Message, true);
                // An exception replaces every language's entry with an unknown error, dropping
                // anything filled before it.
                foreach (string lang in langCodes)
                {
                    retDict[lang] = SetupResult.GetUnknownError(_setupType, false, exception, lang);
                }
            }

            // The first language stands for all, since every entry shares one outcome. This
            // requires a non-empty language list; ElementAt would throw outside the try if it were
            // empty.
            if(retDict[langCodes.ElementAt(0)].ResultOk)
            {
                Logger.Instance.Trace("_onSuiteCheckPreRequisites - Ok");
            }
            else
            {
                foreach (KeyValuePair<string, SetupResult> item in retDict)
                {
                    item.Value?.LogIT("_onSuiteCheckPreRequisites:" + item.Key);
                }
                // we must check condition of error not only inside loop - because return value may be erased from previous loop error.
                if (retDict[langCodes.ElementAt(0)].ErrorCode == GlobalVar.ErrorCodes._errorSuccess)
                {
                    // Failures that set no error code, such as the conflict checks, still carry
                    // the success code at this point. They are given the bad-environment code so
                    // callers never see a failed result with a success code.
                    foreach (string lang in langCodes)
                    {
                        retDict[lang].ErrorCode = GlobalVar.ErrorCodes._error_ERROR_BAD_ENVIRONMENT;
                    }
                }
            }
            return retDict;
        }
    }
}
