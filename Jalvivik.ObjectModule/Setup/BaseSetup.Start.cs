/*
 * Prepares a setup run before any install, update or uninstall work starts. It records the
 * arguments and setup type on the instance and refreshes Common.dll beside the executable. It
 * clears marker files and registry values, sends telemetry events, validates the setup properties,
 * and then fills a SetupAssests object with the texts, logos, progress messages and options the
 * setup screens show. Control branches on the setup type twice: once early for the support page
 * and first events, and once late for the screen content, with an inner branch per suite tag and
 * brand. The fields it sets, such as _args, _setupType, _isContinuesUpgradeSetup, _productType and
 * _targetInstallFolder, belong to the partial class and are shared with its other members. An
 * exception inside the main block is turned into an error SetupResult instead of escaping, and a
 * final step retries building the support page when it still has no general help URL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Jalvivik.Common;
using System.Management;
using System.Threading;
using System.Reflection;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SMB;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using Jalvivik.ObjectModule.SupportPageCDLP;
using Jalvivik.ObjectModule.SMB.Policies;
using System.ServiceProcess;
using Wmi = System.Management;
using Jalvivik.Common.Brands;
using Jalvivik.Gateway.Events2;
using Jalvivik.Setup.SetupFeatures;
using System.Linq;
using Jalvivik.ObjectModule.Common;

namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// Code that can be used across both setups.
    /// </summary>
    public abstract partial class BaseSetup : IBaseSetup, IDisposable
    {


        /// <summary>
        /// Builds the startup state for one setup run and returns its result. _setupProperties must
        /// already hold the suite tag, language and brand, because every branch reads them and
        /// validation rejects an invalid suite tag or empty language. The result comes from
        /// _getSetupResult for the given type and is replaced only when the main try block throws.
        /// setupAssests is assigned before that block, so callers receive the object even on
        /// failure, filled only up to the step that threw.
        /// </summary>
        protected SetupResult _onStart(SetupType type, string[] args, out SetupAssests setupAssests, Action<SetupCallBackItem> upgradeCheckCallback = null)
        {
            // This default result is returned unchanged when the try block runs to its end; only
            // the catch block swaps it for an unknown-error result, so the success path never
            // touches this variable again.
            SetupResult result = _getSetupResult(type);
            // Created outside the try so the out parameter is assigned on every path, including
            // early exceptions. The launch-app properties object is created here too, because
            // later steps set its fields directly without checking it for null.
            setupAssests = new SetupAssests();
            setupAssests.SetLaunchAppProperties = new SetLaunchAppProperties();

            try
            {
                Logger.Instance.Trace("OnStart - Invoked:");
                // Initialised at the start of the run so that the later AutoTestsMgr.Enabled
                // check, which removes the previous result file, reads the state set up here.
                AutoTestsMgr.Init();

                ProcessHelper.LogActiveSessions("localhost");

                // _args receives its own copy of the caller's array, so later changes to that
                // array do not reach the setup logic. When args is null, _args keeps whatever
                // value it already had. The string.Join calls on _args further down throw if it is
                // still null, and that exception is handled by the catch block.
                if (args != null)
                {
                    _args = new string[args.Length];
                    args.CopyTo(_args, 0);
                }

                // The event name ends with an underscore and the upper-cased setup type. For
                // SetupType.Install the suffix is _INSTALL and for SetupType.Update it is _UPDATE,
                // so runs of different setup types get different event names.
                _setupRunningEvent = Events.CreateNamedEvent(GlobalVar.SETUP_RUNNING_EVENT + "_" + type.ToString().ToUpper());
                // From here on the method reads _setupType rather than the type parameter, and the
                // branches below compare against this field.
                _setupType = type;
                // Cleanup of a WSA product that was already installed is requested only when all
                // three conditions hold. The arguments must mark the install as made by WSA, the
                // run must not be an OnTop setup, and the arguments must not ask to skip WSA
                // setup. For example, an OnTop run that is also marked as installed by WSA leaves
                // the flag false.
                _bShouldCleanPreInstalledWSA = SetupArgs.CDLP.InstalledByWSA(_args) && !SetupArgs.IsOnTopSetup(_args) && !SetupArgs.CDLP.SkipWSASetup(_args);
                Logger.Instance.Trace(string.Format("OnStart - _bShouldCleanPreInstalledWSA:{0}", _bShouldCleanPreInstalledWSA));

                // Applied before the event submissions, support page loading and other calls
                // further down.
                CommonHelper.SetTLSProperties();

                // The events manager is started here, ahead of the SubmitSetupEvent,
                // SubmitSetupEvents and SubmitStreamEvent calls made later in this method.
                EventsMgr2.OnStart(null);
                // Targets the Common.dll that sits in the same folder as the running executable,
                // as reported by CommonHelper.GetSelfName.
                var path = Path.Combine(Path.GetDirectoryName(CommonHelper.GetSelfName()), "Common.dll");
                // The delete is attempted first, and any exception from it is swallowed. If the
                // file is locked or cannot be removed, it stays in place and the copy below is
                // skipped. The short sleep comes before the existence check that follows.
                try
                {
                    File.Delete(path);
                    System.Threading.Thread.Sleep(100);
                }
                catch { }

                // Copying happens only when no Common.dll is present after the delete attempt. The
                // source is chosen by CommonHelper.Is64BitOperatingSystem. For example, with the
                // executable in folder D on a 64-bit system, D\Externals\x64\Common.dll is copied
                // to D\Common.dll; otherwise the x86 build is used.
                if (!File.Exists(path))
                {
                    string commonDLLPath = "";

                    if (CommonHelper.Is64BitOperatingSystem())
                    {
                        commonDLLPath = Path.Combine(Path.GetDirectoryName(CommonHelper.GetSelfName()), "Externals\\x64\\Common.dll");
                    }
                    else
                    {
                        commonDLLPath = Path.Combine(Path.GetDirectoryName(CommonHelper.GetSelfName()), "Externals\\x86\\Common.dll");
                    }

                    Logger.Instance.Trace("OnStart - Copying " + commonDLLPath + " to " + path);
                    try
                    {
                        // The copy overwrites any file already at the target. A failure is logged
                        // as fatal but is caught here, so startup continues without the copied
                        // file.
                        File.Copy(commonDLLPath, path, true);
                        System.Threading.Thread.Sleep(100);
                        Logger.Instance.Trace("OnStart - Copy succeeded");
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Fatal("OnStart - Copy failed, Error:" + ex.Message);
                    }
                }


                // For an OnTop setup, _wsaForcelaunchApp is cleared, which makes the Install
                // branch show and preselect the launch-app option. A pending reboot flag is only
                // reported as an error event and does not stop the run. This check must run before
                // the flag is deleted further down, because OnTop runs are also treated as
                // continues-upgrade runs, and that path deletes the flag.
                if (SetupArgs.IsOnTopSetup(args))
                {
                    _wsaForcelaunchApp = false;
                    if (SetupHelper.PendingRebootFlag.IsPending())
                    {
                        Logger.Instance.Fatal("OnStart - OnTop running when during pending reboot situation.");
                        // The final -1 and the two false values are passed through to the event
                        // submission as given. The suite description and language come from
                        // _setupProperties, so it must already be populated at this point.
                        EventsMgr2.SubmitSetupEvent(EventComponentID.Setup, SetupTypeToEventFeatureID(), SetupEvent.ERR_INSTALL_UPGRADE.ToString(), SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag), _setupProperties.Lang, false, false, -1);
                    }
                }

                Logger.Instance.Trace(string.Format("OnStart - autoActivate:{0}", SetupArgs.CDLP.IsAutoActivate(_args)));



                // _currLocation is the folder of the executing assembly. Every logo path below is
                // built from it under an Assets subfolder, whereas the Common.dll refresh above
                // used the folder returned by CommonHelper.GetSelfName.
                _currLocation = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;
                setupAssests.CompanyLogoPath = Path.Combine(_currLocation, "Assets", "HeaderLogoSetup.png");


                // First branch on setup type, for the support page and early side effects. Update
                // and Uninstall load the support page through SupportPagePolicy for the product
                // type mapped from the suite tag. Install builds it from the SMB flag and
                // language. Any other type gets a support page with an empty language.
                if (_setupType == SetupType.Update)
                {
                    setupAssests.SupportPage = SupportPagePolicy.Load(OMCommon.SuiteTagToProductType(_setupProperties.SuiteTag));
                    // The consoles shut down here are kept in _runningConsoles, so the class can
                    // use that state after the update. Only Update runs do this.
                    _runningConsoles = ShutdownConsoles(SetupType.Update.ToString());

                }
                else if (_setupType == SetupType.Install)
                {
                    setupAssests.SupportPage = new SupportPage(_setupProperties.IsSMB, _setupProperties.Lang);


                    // Collects the Install events to send in a single call. An auto-activate run
                    // whose activation code is also expired sends both events. A run matching
                    // neither condition sends nothing.
                    List<string> myEvents = new List<string>();
                    if (SetupArgs.CDLP.IsAutoActivate(_args))
                    {
                        myEvents.Add(SetupEvent.SetupPackageWithEmbeddedKey.ToString());
                    }

                    if (SetupArgs.CDLP.IsWRActivationCodeExpired(_args))
                    {
                        myEvents.Add(SetupEvent.SetupPackageWithEmbeddedKeyExpired.ToString());
                    }

                    if (myEvents.Count > 0)
                    {
                        EventsMgr2.SubmitSetupEvents(EventComponentID.Setup, SetupTypeToEventFeatureID(), myEvents, SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag), _setupProperties.Lang, false, false, -1);
                    }
                }
                else if (_setupType == SetupType.Uninstall)
                {
                    setupAssests.SupportPage = SupportPagePolicy.Load(OMCommon.SuiteTagToProductType(_setupProperties.SuiteTag));
                }
                else
                {
                    setupAssests.SupportPage = new SupportPage(_setupProperties.IsSMB, "");
                }

                // This trace joins _args, so a null _args makes string.Join throw at this point,
                // and the catch block turns that into an error result.
                Logger.Instance.Trace(String.Format("type:{0}, args:{1}, suiteType:{2}, lang:{3}", _setupType, string.Join(",", _args), _setupProperties.SuiteTag, _setupProperties.Lang));

                // The product temp folder is looked up here and stored for the other members of
                // the class; the true argument is passed straight through.
                _baseTmpFolder = Directories.GetProductTemptFolder(true);
                // The settings file name depends on the SMB flag and the brand with all spaces
                // removed. For example, an SMB run with brand "Acme Pro" gives
                // smb.AcmePro.instprop.json in the stored-data folder, and a non-SMB run gives
                // consumer.AcmePro.instprop.json.
                _settFile = Path.Combine(Directories.GetStoredDataFolder(),
                            ((_setupProperties.IsSMB) ? "smb." + _setupProperties.Brand.Replace(" ", "") + ".instprop.json" : "consumer." + _setupProperties.Brand.Replace(" ", "") + ".instprop.json"));
                // Wrapped on its own so that an exception from building or checking the external
                // property file path affects only this log line and not the setup run.
                try
                {
                    Logger.Instance.Trace(string.Format("extern setup property file exists:{0}, _settFile:{1}", File.Exists(OMCommon.ExternSetupPropeortyFilePath()), _settFile));
                }
                catch (Exception) { }



                // The continues-install marker is removed at every start, before the
                // continues-upgrade state is worked out from the arguments below.
                SetupHelper.ContinuesInstall.Delete();
                if (SetupArgs.Contains(SetupArgs.MicrosoftStore, _args))
                {
                    Logger.Instance.Trace("OnStart - This is Microsoft Store installation.");
                }

                // Starts from the argument flag; an OnTop setup then sets it to true whatever the
                // arguments say.
                _isContinuesUpgradeSetup = SetupArgs.IsContinuesUpgradeSetup(_args);

                // An OnTop run counts as a continues upgrade and needs an existing installation.
                // The uninstall helper is created with the Ultimate tag only to list the installed
                // packages. If no package has a known install type, including the case where
                // nothing is installed, the exception carries the localised "no product features"
                // text and the catch block turns it into an error result.
                if (SetupArgs.IsOnTopSetup(args))
                {
                    Logger.Instance.Trace("OnStart - WSAUpgradeMark - This is WSA Upgrade (OnTop) setup, checking if product is installed.");

                    _isContinuesUpgradeSetup = true;
                    var suiteUninstall = new SuiteUninstall(new SetupProperties()
                    {
                        SuiteTag = SuiteTypeTag.Ultimate
                    });
                    var installedPackages = suiteUninstall.GetAllInstalledPackages();
                    if (!installedPackages.Any(x => x.Installtype != InstalledType.Unknown))
                    {
                        throw new Exception(ResourceMgr.Instance.GetStringValue("JID_NoProductFeaturesInstalled"));
                    }
                }

                Logger.Instance.Trace(string.Format("OnStart - _isContinuesUpgradeSetup:{0} based on {1}", _isContinuesUpgradeSetup, string.Join(",", _args)));

                // Only continues-upgrade runs that carry a forced counter argument report that the
                // upgrade resumed; without a counter, or for a fresh install, nothing is sent.
                if (_isContinuesUpgradeSetup)
                {
                    if (!string.IsNullOrEmpty(SetupArgs.GetForcedCounter(_args)))
                    {
                        // The user tag is case-insensitive. A process running as "SYSTEM" reports
                        // "system", and any other account reports "user". With a forced counter of
                        // 3 the event text becomes "3-InstallUpgradeResumed:system".
                        string sUser = System.Environment.UserName.ToLower() == "system" ? "system" : "user";
                        EventsMgr2.SubmitStreamEvent(EventComponentID.Setup,
                                                                    SetupTypeToEventFeatureID(),
                                                                    SetupArgs.GetForcedCounter(_args) + "-InstallUpgradeResumed:" + sUser,
                                                                    SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag),
                                                                    _setupProperties.Lang,
                                                                    GlobalVar.Hours.ThreeMonths,
                                                                    true);
                    }

                }



                //Setup Auto Test events, it should be always seted.
                if (AutoTestsMgr.Enabled)
                {
                    // Removes the result file left by an earlier automated-test run for this setup
                    // type and suite tag. A missing or locked file is ignored.
                    try
                    {
                        File.Delete(AutoTestsMgr.SetupResultFilePath(_setupType, _setupProperties.SuiteTag));
                    }
                    catch (Exception) { }
                }

                //DE95699 - Conflicting approach might leave resdiual sensor code in registry.
                RegHelper.DeleteRegistryValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "TDCU10TO11", true);

                // The pending reboot flag is cleared only for continues-upgrade runs, including
                // OnTop runs. This happens after the OnTop pending-reboot check above has already
                // read the flag and reported on it.
                if (_isContinuesUpgradeSetup)
                {
                    SetupHelper.PendingRebootFlag.Delete();
                }

                // Validation comes after the side effects above. An invalid setup type, suite tag
                // or empty language still leaves Common.dll refreshed, markers deleted and events
                // sent, and the ArgumentException thrown here reaches the catch block as an error
                // result.
                if (_setupType == SetupType.None)
                    throw new ArgumentException(ResourceMgr.Instance.GetStringValue("JID_InvalidSetupType"));

                if (_setupProperties.SuiteTag == SuiteTypeTag.Invalid)
                    throw new ArgumentException(ResourceMgr.Instance.GetStringValue("JID_InvalidPropertiesSuiteType"));

                if (string.IsNullOrEmpty(_setupProperties.Lang))
                    throw new ArgumentException(ResourceMgr.Instance.GetStringValue("JID_InvalidPropertiesLang"));



                // A new, empty progress list; each branch below appends the messages the progress
                // screen cycles through, in the order added.
                setupAssests.ProgressMsgs = new List<KeyValuePair<string, string>>();
                setupAssests.SetupType = _setupType;

                //Check if ActCode is provided in interactive mode and the mandatory parameters are not provided.
                if (!SetupArgs.Contains(SetupArgs.noAnyCheck, _args) && SetupArgs.Contains(SetupArgs.forceActCodeArg, _args) && string.IsNullOrEmpty(SetupArgs.GetArgValue(_args, SetupArgs.ActivationCode)))
                {
                    string strErrorMessage = ResourceMgr.Instance.GetStringValue("JID_MissingActivationCode");
                    try
                    {
                        // The message is formatted with the executable's file name. If formatting
                        // throws, the unformatted resource text is kept and the ArgumentException
                        // is still raised.
                        strErrorMessage = string.Format(strErrorMessage, Path.GetFileName(CommonHelper.GetSelfName()));
                    }
                    catch (Exception) { }
                    throw new ArgumentException(strErrorMessage);
                }

                // Defaults for the launch-app option: hidden and unselected. Install runs may turn
                // it on, and the standalone Tuneup and Backup installs force it to selected.
                setupAssests.SetLaunchAppProperties.selected = false;
                setupAssests.SetLaunchAppProperties.show = false;
                setupAssests.SetLaunchAppProperties.text = ResourceMgr.Instance.GetStringValue("JID_OnCompleteLaunchAppTip");

                // The product name shown on screen is the suite description for the current suite
                // tag.
                setupAssests.ProductName = SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(_setupProperties.SuiteTag);
                setupAssests.SelectedLang = _setupProperties.Lang;

                // Second branch on setup type, for screen content. Update shows no
                // desktop-shortcut, restore-data or EULA options. It reloads the support page
                // through the policy, as the first branch did, and uses the update texts.
                if (_setupType == SetupType.Update)
                {
                    setupAssests.SetLaunchAppProperties.show = false;
                    setupAssests.SupportPage = SupportPagePolicy.Load(OMCommon.SuiteTagToProductType(_setupProperties.SuiteTag));
                    setupAssests.ShowCreateDeskstopShurtcut = false;
                    setupAssests.CreateDeskstopShurtcutSelected = false;
                    setupAssests.RestoreProductData = false;
                    setupAssests.RestoreProductDataSelected = false;
                    setupAssests.WelcomeMsgKey = ResourceMgr.Instance.GetValue("JID_UpdateWelcomeMsgKey");
                    setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UpdateOnCompleteMessage");
                    setupAssests.OnCompleteRebootMessage = ResourceMgr.Instance.GetValue("JID_UpgradeOnCompleteRebootMessage");
                    setupAssests.PerformActionTitle = ResourceMgr.Instance.GetValue("JID_UpdatePerformActionTitle");
                    setupAssests.CompanyLogoPath = Path.Combine(_currLocation, "Assets", "HeaderLogoSetup.png");
                    setupAssests.EulaPath = string.Empty;
                    // Six progress messages, all under the same update key, are added in a fixed
                    // order, before any suite-specific handling.
                    setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetStringValue("JID_UpdateProgressKey"), ResourceMgr.Instance.GetStringValue("JID_UpdateProgressValueSecure")));
                    setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetStringValue("JID_UpdateProgressKey"), ResourceMgr.Instance.GetStringValue("JID_UpdateProgressValueAdvancedThreat")));
                    setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetStringValue("JID_UpdateProgressKey"), ResourceMgr.Instance.GetStringValue("JID_UpdateProgressValueEasyInterface")));
                    setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetStringValue("JID_UpdateProgressKey"), ResourceMgr.Instance.GetStringValue("JID_UpdateProgressValuePhishingProtect")));
                    setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetStringValue("JID_UpdateProgressKey"), ResourceMgr.Instance.GetStringValue("JID_UpdateProgressValueNewDeviceManagement")));
                    setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetStringValue("JID_UpdateProgressKey"), ResourceMgr.Instance.GetStringValue("JID_UpdateProgressValueUsability")));

                    // The title and the what's-new link are set only when an antivirus or suite
                    // product is installed. Otherwise the title and link are left as they were and
                    // the skip is logged as a warning.
                    if (SuiteTypeMgr.Instance.HasAntivirusOrSuite)
                    {
                        Logger.Instance.Trace("OnStart - Has Antivirus Or Suite installed, will show the what's new link");
                        setupAssests.Title = ResourceMgr.Instance.GetStringValue("JID_UpdateTitleFree");
                        setupAssests.TitleLinkText = ResourceMgr.Instance.GetStringValue("JID_UpdateTitleLinkText");
                        setupAssests.TitleLinkAction = GetUpdateAction();
                    }
                    else
                        Logger.Instance.Warn("OnStart - Has No Antivirus Or Suite installed, will NOT show the what's new link");

                    setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetStringValue("JID_InstallCrticalUpdate");

                    // Per suite tag, an update sets the product type and an empty target folder.
                    // The brand tested here switches the header and footer logos to a shared pair,
                    // while other brands get the logos for the suite. The standalone Tuneup and
                    // Backup tags have no brand switch, and each has its own completion message.
                    if (_setupProperties.SuiteTag == SuiteTypeTag.AntiVirus)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = string.Empty;
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-av.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-av.png");
                        }
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerAV");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.ISS || _setupProperties.SuiteTag == SuiteTypeTag.InternetSecurity_SA)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = string.Empty;
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-isp.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-isp.png");
                        }
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerAV");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.Premium || _setupProperties.SuiteTag == SuiteTypeTag.Premium_SA)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = string.Empty;
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-premium.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-premium.png");
                        }
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerAV");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.Unlimited)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = string.Empty;
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-unlimited.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-unlimited.png");
                        }
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerAV");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.Ultimate)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = string.Empty;
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-ultimate.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-ultimate.png");
                        }
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerAV");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.TuneupSA)
                    {
                        _productType = ProductType.TuneupStandAloneProduct;
                        _targetInstallFolder = string.Empty;
                        setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-pctuneup.png");
                        setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-pctuneup.png");
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerTuneup");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.BackupSA)
                    {
                        _productType = ProductType.BackupStandAloneProduct;
                        _targetInstallFolder = string.Empty;
                        setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-backup.png");
                        setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-backup.png");
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerBackup");
                    }
                    else
                    {
                        // For any other suite tag, _productType and _targetInstallFolder keep
                        // whatever values the fields already had, and the support page below is
                        // built from that product type.
                        Logger.Instance.Error("OnStart - Unsupported suitetype: " + _setupProperties.SuiteTag.ToString());
                    }
                    // The product support page is built from the _productType chosen above; null
                    // and true are passed through unchanged.
                    setupAssests.SupportPageCDLP = ProductSupportHelper.BuildTheSupportPage(_productType, null, true);
                }
                else if (_setupType == SetupType.Install)
                {
                    // Runs the updater cleanup before the install screens are prepared; any
                    // exception it throws is ignored.
                    try
                    {
                        Jalvivik.Common.Updater.Cleanup();
                    }
                    catch { }

                    // The language list gives each supported language its key and the localised
                    // display text of its resource value; the current language is passed to the
                    // lookup.
                    foreach (KeyValuePair<string, string> languge in LangHelper.GetSupportedLanguges(_setupProperties.Lang))
                    {
                        setupAssests.SupportedLanguges.Add(new KeyValuePair<string, string>(languge.Key, ResourceMgr.Instance.GetStringValue(languge.Value)));
                    }

                    // For the brand tested here, the activation-code and proxy fields are shown
                    // and the language drop-down and custom settings are hidden. For every other
                    // brand, the language drop-down and custom settings are shown.
                    if (_setupProperties.Brand == Brands.Belnetia)
                    {
                        setupAssests.ShowActivationCode = setupAssests.ShowProxyConfig = true;
                        setupAssests.ShowLangSelectionDropDown = false;
                        setupAssests.ShowCustomSettings = false;

                    }
                    else
                    {
                        setupAssests.ShowLangSelectionDropDown = true;
                        setupAssests.ShowLangSelectionDropDown = setupAssests.ShowCustomSettings = true;

                    }

                    // The launch-app option is shown and preselected unless _wsaForcelaunchApp is
                    // set; an OnTop run cleared that flag at the start, so it always reaches this
                    // step with the option shown.
                    if (!_wsaForcelaunchApp)
                    {
                        setupAssests.SetLaunchAppProperties.show = true;
                        setupAssests.SetLaunchAppProperties.selected = true;
                    }

                    // The forced welcome title argument holds a resource key, which is resolved to
                    // its text here. When the argument is empty, title stays empty and each suite
                    // branch falls back to its own installer title.
                    string title = string.IsNullOrEmpty(SetupArgs.GetForcedWelcomeTitle(_args)) ? string.Empty : ResourceMgr.Instance.GetValue(SetupArgs.GetForcedWelcomeTitle(_args));
                    setupAssests.SupportPage = new SupportPage(_setupProperties.IsSMB, _setupProperties.Lang);
                    setupAssests.ShowCreateDeskstopShurtcut = true;
                    setupAssests.CreateDeskstopShurtcutSelected = true;
                    setupAssests.WelcomeMsgKey = ResourceMgr.Instance.GetValue("JID_WelcomeInstallMsgKey");
                    // A continues-upgrade run swaps the install completion and reboot messages for
                    // the update versions; a fresh install keeps the install texts.
                    setupAssests.OnCompleteMessage = !_isContinuesUpgradeSetup ? ResourceMgr.Instance.GetValue("JID_OnCompleteInstallMsg2") : ResourceMgr.Instance.GetStringValue("JID_OnCompleteUpdateMsg");
                    setupAssests.OnCompleteRebootMessage = !_isContinuesUpgradeSetup ? ResourceMgr.Instance.GetValue("JID_OnCompleteInstallRebootMsg") : ResourceMgr.Instance.GetValue("JID_UpdateOnCompleteRebootMessage");
                    setupAssests.PerformActionTitle = ResourceMgr.Instance.GetValue("JID_PerformActionInstallTitle");
                    setupAssests.CompanyLogoPath = Path.Combine(_currLocation, "Assets", "HeaderLogoSetup.png");
                    Logger.Instance.Trace("OnStart - Retrieving the EULA URL - Start");
                    // The EULA link comes from the product support helper, and its URL is logged
                    // so the value used can be checked in the log.
                    SupportPageCDLP.FeatureSupportProperties eulaURL = ProductSupportHelper.EULA;
                    setupAssests.EulaPath = eulaURL.URL;
                    Logger.Instance.Trace("OnStart - Retrieving the EULA URL - End, url:" + eulaURL.URL);
                    // For a continues upgrade, the what's-new link appears when the suite tag is a
                    // suite product or the later-install argument has a value. For example, an
                    // update of the standalone Backup product with no later-install value shows no
                    // link.
                    if (_isContinuesUpgradeSetup)
                    {
                        bool isSuiteProduct = SuiteTypeMgr.Instance.IsSuiteProduct(_setupProperties.SuiteTag);

                        bool isLater = !string.IsNullOrEmpty(SetupArgs.GetArgValue(_args, SetupArgs.laterInstall));

                        if (isSuiteProduct || isLater)
                        {
                            Logger.Instance.Trace(string.Format("OnStart - will show the what's new link because: IsSuiteProduct:{0}, Is later install:{1}", isSuiteProduct, isLater));
                            setupAssests.TitleLinkText = ResourceMgr.Instance.GetStringValue("JID_UpdateTitleLinkText");
                            setupAssests.TitleLinkAction = GetUpdateAction();
                        }
                        else
                        {
                            Logger.Instance.Warn(string.Format("OnStart - will NOT show the what's new link because: IsSuiteProduct:{0}, Is later install:{1}", isSuiteProduct, isLater));
                        }
                    }

                    // Per suite tag, an install sets the product type, the default install
                    // directory, the brand-dependent logos, the title (a forced title wins over
                    // the default) and the welcome text. It then adds progress messages that match
                    // the features of the suite.
                    if (_setupProperties.SuiteTag == SuiteTypeTag.AntiVirus)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = _getDefaultInstallDirectory();
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-av.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-av.png");
                        }

                        // The antivirus install shows three antivirus messages followed by the
                        // support message; the other suites reuse these keys and add
                        // feature-specific ones before the support message.
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeySupport"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueSupport")));

                        setupAssests.Title = !string.IsNullOrEmpty(title) ? title : ResourceMgr.Instance.GetValue("JID_AVInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_AVWelcomeInstallMsgValue");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.ISS || _setupProperties.SuiteTag == SuiteTypeTag.InternetSecurity_SA)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = _getDefaultInstallDirectory();
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-isp.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-isp.png");
                        }
                        setupAssests.Title = !string.IsNullOrEmpty(title) ? title : ResourceMgr.Instance.GetValue("JID_ISSInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_ISSWelcomeInstallMsgValue");
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyFamilyProtect1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueFamilyProtect1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeySupport"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueSupport")));
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.Premium || _setupProperties.SuiteTag == SuiteTypeTag.Premium_SA)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = _getDefaultInstallDirectory();
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-premium.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-premium.png");
                        }
                        setupAssests.Title = !string.IsNullOrEmpty(title) ? title : ResourceMgr.Instance.GetValue("JID_PremiumInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_PremiumWelcomeInstallMsgValue");
                        // Premium adds the three backup messages and the family-protection message
                        // between the antivirus and support messages.
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyFamilyProtect1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueFamilyProtect1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeySupport"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueSupport")));
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.Unlimited)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = _getDefaultInstallDirectory();
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-unlimited.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-unlimited.png");
                        }
                        setupAssests.Title = !string.IsNullOrEmpty(title) ? title : ResourceMgr.Instance.GetValue("JID_UnlimitedInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_UnlimitedWelcomeInstallMsgValue");
                        // Unlimited shows the longest list: antivirus, Tuneup, backup and
                        // family-protection messages, then the support message.
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyTuneup1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueTuneup1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyTuneup2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueTuneup2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyTuneup3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueTuneup3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyFamilyProtect1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueFamilyProtect1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeySupport"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueSupport")));
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.Ultimate)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = _getDefaultInstallDirectory();
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-ultimate.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-ultimate.png");
                        }

                        setupAssests.Title = !string.IsNullOrEmpty(title) ? title : ResourceMgr.Instance.GetValue("JID_UltimateInstallerTitle2");
                        // For a WSA-to-WTP upgrade that is not running quietly, the title is
                        // replaced with a fixed English sentence built from the brand name,
                        // overriding both the forced title and the default title.
                        if (SetupArgs.CDLP.IsWSAUpgradeToWTPSetup(_args) && !SetupArgs.IsQuietSetup(_args))
                        {
                            Logger.Instance.Trace("OnStart - WSAToWTPUpgradeMark - Changing title to upgrade message.");
                            setupAssests.Title = "We are upgrading your " + GlobalVar.BRAND_NAME + " SecureAnywhere product...";
                        }
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_UltimateWelcomeInstallMsgValue2");
                        }
                        else
                        {
                            setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_UltimateWelcomeInstallMsgValue");
                        }
                        // The auto-activation error screen gets the account login URL and the
                        // general support e-mail, each used for both the link target and its
                        // displayed name.
                        setupAssests.AutoActivationErrorProperties.MyAccountURL = setupAssests.AutoActivationErrorProperties.MyAccountName = URLs.MyAccountMileroLoginURL;
                        setupAssests.AutoActivationErrorProperties.Email = setupAssests.AutoActivationErrorProperties.EmailName = GlobalVar.GENERAL_SUPPORT_EMAIL;

                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyAV3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueAV3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyTuneup1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueTuneup1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyTuneup2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueTuneup2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyTuneup3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueTuneup3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyFamilyProtect1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueFamilyProtect1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeySupport"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueSupport")));

                        setupAssests.ProgressMsgs.Clear();

                        // When no forced title was given and this is an OnTop run, the update
                        // title is used and the title link text and action are set to empty
                        // strings, so no what's-new link is offered.
                        if (string.IsNullOrEmpty(title) && SetupArgs.IsOnTopSetup(_args))
                        {
                            List<KeyValuePair<string, string>> obj = new List<KeyValuePair<string, string>>();
                            setupAssests.Title = ResourceMgr.Instance.GetStringValue("JID_UpdateTitleFree");
                            setupAssests.TitleLinkText = "";
                            setupAssests.TitleLinkAction = "";

                            foreach (KeyValuePair<string, string> item in setupAssests.ProgressMsgs)
                            {
                                obj.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_UpdateProgressKey"), item.Value));
                            }

                            setupAssests.ProgressMsgs = new List<KeyValuePair<string, string>>(obj);
                        }

                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.TuneupSA)
                    {
                        // Standalone Tuneup and Backup installs force the launch-app option to
                        // selected. The option is still shown only if the earlier
                        // _wsaForcelaunchApp check turned it on.
                        setupAssests.SetLaunchAppProperties.selected = true;
                        _productType = ProductType.TuneupStandAloneProduct;
                        _targetInstallFolder = _getDefaultInstallDirectory();
                        setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-pctuneup.png");
                        setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-pctuneup.png");
                        setupAssests.Title = !string.IsNullOrEmpty(title) ? title : ResourceMgr.Instance.GetValue("JID_TuneupInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_TuneupSAWelcomeInstallMsgValue");
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyTuneup1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueTuneup1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyTuneup2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueTuneup2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyTuneup3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueTuneup3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeySupport"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueSupport")));
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.BackupSA)
                    {
                        setupAssests.SetLaunchAppProperties.selected = true;
                        _productType = ProductType.BackupStandAloneProduct;
                        _targetInstallFolder = _getDefaultInstallDirectory();
                        setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-backup.png");
                        setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-backup.png");
                        setupAssests.Title = !string.IsNullOrEmpty(title) ? title : ResourceMgr.Instance.GetValue("JID_BackupInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_BackupSAWelcomeInstallMsgValue");
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup1"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup1")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup2"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup2")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeyBackup3"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueBackup3")));
                        setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeySupport"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueSupport")));
                    }
                    else
                    {
                        // An unsupported suite tag leaves the progress list empty and keeps the
                        // earlier _productType and _targetInstallFolder values, which then flow
                        // into the installation directory and support page below.
                        Logger.Instance.Error("OnStart - Unsupported suitetype: " + _setupProperties.SuiteTag.ToString());
                    }


                    // The directory offered on screen is the _targetInstallFolder chosen by the
                    // suite branch above.
                    setupAssests.InstallationDirectory = _targetInstallFolder;
                    // Restoring product data is offered only for non-SMB products. It is offered
                    // when a backup exists for the suite. Without one, it is offered when a suite
                    // product is being installed over an installed suite of the same brand,
                    // compared case-insensitively. It is also offered when TuneupSA is installed
                    // over a standalone Tuneup. For example, installing Premium over a suite of
                    // another brand leaves it off.
                    setupAssests.RestoreProductData = !_setupProperties.IsSMB;
                    if (setupAssests.RestoreProductData)
                    {
                        setupAssests.RestoreProductData = CommonHelper.ProductBackupExists(SuiteTypeMgr.Instance.SuiteTagToSuiteText(_setupProperties.SuiteTag));
                        if (!setupAssests.RestoreProductData)
                        {
                            if (SuiteTypeMgr.Instance.IsSuiteProduct(_setupProperties.SuiteTag))
                            {
                                if (SuiteTypeMgr.Instance.GetSuiteTag != SuiteTypeTag.Invalid)
                                {
                                    Logger.Instance.Trace($"OnStart - Suite already installed:{ SuiteTypeMgr.Instance.GetSuiteTag}");
                                    // A brand mismatch between the installed suite and this setup
                                    // keeps restore disabled; matching brands enable it for the
                                    // on-top install.
                                    if (string.Compare(OMCommon.GetBrandName(SuiteTypeMgr.Instance.GetSuiteTag), _setupProperties.Brand, true) != 0)
                                    {
                                        Logger.Instance.Warn("OnStart - Will not support restore product data, mixed brands, installed:'" + OMCommon.GetBrandName(SuiteTypeMgr.Instance.GetSuiteTag) + "', install:'" + _setupProperties.Brand + "'");
                                    }
                                    else
                                    {
                                        Logger.Instance.Warn("OnStart - Will support restore product data for on-top scenario");
                                        setupAssests.RestoreProductData = true;
                                    }
                                }
                            }
                            else if (SuiteTypeMgr.Instance.HasStandAloneTuneup)
                            {
                                Logger.Instance.Trace($"OnStart - StandAlone Tuneup already installed:{ SuiteTypeMgr.Instance.GetSuiteTag}");
                                if (_setupProperties.SuiteTag != SuiteTypeTag.TuneupSA)
                                {
                                    Logger.Instance.Warn($"OnStart - Will not support restore product data, mixed suites, installed:{SuiteTypeTag.TuneupSA}, install:{_setupProperties.SuiteTag}");
                                }
                                else
                                {
                                    Logger.Instance.Warn("OnStart - Will support restore product data for on-top scenario");
                                    setupAssests.RestoreProductData = true;
                                }
                            }
                        }
                    }
                    else
                        Logger.Instance.Warn("OnStart - Restore is not supported for SMB product");
                    // The restore decision is saved with _storeSettings under the
                    // SetupHelper.RestoreProductData key, as the text of the boolean, "True" or
                    // "False".
                    Logger.Instance.Warn("OnStart - Saving the value of RestoreProductData:" + SetupHelper.RestoreProductData);
                    _storeSettings(SetupHelper.RestoreProductData, setupAssests.RestoreProductData.ToString());

                    // When restore is offered it is preselected, and its tooltip describes the
                    // backup; otherwise the option is unselected and has an empty tooltip.
                    if (setupAssests.RestoreProductData)
                    {
                        setupAssests.RestoreProductDataSelected = true;
                        setupAssests.ProductDataToolTip = GetBackupDescription();
                    }
                    else
                    {
                        setupAssests.RestoreProductDataSelected = false;
                        setupAssests.ProductDataToolTip = string.Empty;
                    }


                    // The support page is built for the product type chosen by the suite branch,
                    // as in the other setup types.
                    setupAssests.SupportPageCDLP = ProductSupportHelper.BuildTheSupportPage(_productType, null, true);
                    Logger.Instance.Trace(String.Format(" setupAssests.RestoreProductData:{0}, setupAssests.RestoreProductDataSelected:{1}, setupAssests.ProductDataToolTip:{2}", setupAssests.RestoreProductData, setupAssests.RestoreProductDataSelected, setupAssests.ProductDataToolTip));
                }
                else if (_setupType == SetupType.Uninstall)
                {
                    // Uninstall asks the user to confirm and does not offer a desktop shortcut,
                    // restore data or a EULA. For non-SMB products, backing up product data is
                    // offered and preselected.
                    setupAssests.SetupVerification.Enabled = true;
                    setupAssests.SetupVerification.Title = ResourceMgr.Instance.GetStringValue("JID_UninstallVerificationTitle");
                    setupAssests.SetupVerification.Message = ResourceMgr.Instance.GetStringValue("JID_JID_UninstallVerificationMsg");
                    setupAssests.SetLaunchAppProperties.show = false;
                    setupAssests.SupportPage = SupportPagePolicy.Load(OMCommon.SuiteTagToProductType(_setupProperties.SuiteTag));
                    setupAssests.ShowCreateDeskstopShurtcut = false;
                    setupAssests.CreateDeskstopShurtcutSelected = false;
                    setupAssests.RestoreProductData = false;
                    setupAssests.RestoreProductDataSelected = false;
                    setupAssests.WelcomeMsgKey = ResourceMgr.Instance.GetValue("JID_WelcomeUnInstallMsgKey");
                    setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_OnCompleteUnInstallMsg");
                    setupAssests.OnCompleteRebootMessage = ResourceMgr.Instance.GetValue("JID_OnCompleteUnInstallRebootMsg");
                    setupAssests.PerformActionTitle = ResourceMgr.Instance.GetValue("JID_PerformActionUnInstallTitle");
                    setupAssests.CompanyLogoPath = Path.Combine(_currLocation, "Assets", "HeaderLogoSetup.png");
                    setupAssests.EulaPath = string.Empty;
                    setupAssests.BackupProductData = !_setupProperties.IsSMB;
                    setupAssests.BackupProductDataSelected = setupAssests.BackupProductData;
                    // Uninstall starts with the support message as its only progress entry. Each
                    // suite branch below keeps it, except Ultimate, which clears the list.
                    setupAssests.ProgressMsgs.Add(new KeyValuePair<string, string>(ResourceMgr.Instance.GetValue("JID_InstallProgressKeySupport"), ResourceMgr.Instance.GetValue("JID_InstallProgressValueSupport")));

                    // Per suite tag, an uninstall sets the product type, an empty target folder,
                    // the brand-dependent logos and the uninstall texts. The standalone Tuneup and
                    // Backup products have their own completion messages instead of the shared
                    // one.
                    if (_setupProperties.SuiteTag == SuiteTypeTag.AntiVirus)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = string.Empty;
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-av.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-av.png");
                        }

                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerAV");
                        setupAssests.Title = ResourceMgr.Instance.GetValue("JID_AVUnInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_AVWelcomeUnInstallMsgValue");

                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.ISS || _setupProperties.SuiteTag == SuiteTypeTag.InternetSecurity_SA)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = string.Empty;
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-isp.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-isp.png");
                        }
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerAV");
                        setupAssests.Title = ResourceMgr.Instance.GetValue("JID_ISSUnInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_ISSWelcomeUnInstallMsgValue");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.Premium || _setupProperties.SuiteTag == SuiteTypeTag.Premium_SA)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = string.Empty;
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-premium.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-premium.png");
                        }
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerAV");
                        setupAssests.Title = ResourceMgr.Instance.GetValue("JID_PremiumUnInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_PremiumWelcomeUnInstallMsgValue");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.Unlimited)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = string.Empty;
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-unlimited.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-unlimited.png");
                        }

                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerAV");
                        setupAssests.Title = ResourceMgr.Instance.GetValue("JID_UnlimitedUnInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_UnlimitedWelcomeUnInstallMsgValue");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.Ultimate)
                    {
                        _productType = ProductType.SuiteProduct;
                        _targetInstallFolder = string.Empty;
                        if (_setupProperties.Brand == Brands.Belnetia)
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-secureanywhere.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-secureanywhere.png");
                        }
                        else
                        {
                            setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-ultimate.png");
                            setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-ultimate.png");
                        }

                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerAV");
                        setupAssests.Title = ResourceMgr.Instance.GetValue("JID_UltimateUnInstallerTitle2");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_UltimateWelcomeUnInstallMsgValue2");
                        setupAssests.ProgressMsgs.Clear();
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.TuneupSA)
                    {
                        _productType = ProductType.TuneupStandAloneProduct;
                        _targetInstallFolder = string.Empty;
                        setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-pctuneup.png");
                        setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-pctuneup.png");
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerTuneup");
                        setupAssests.Title = ResourceMgr.Instance.GetValue("JID_TuneupUnInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_TuneupSAWelcomeUnInstallMsgValue");
                    }
                    else if (_setupProperties.SuiteTag == SuiteTypeTag.BackupSA)
                    {
                        _productType = ProductType.BackupStandAloneProduct;
                        _targetInstallFolder = string.Empty;
                        setupAssests.ProductLogoHeaderPath = Path.Combine(_currLocation, "Assets", "logo-install-backup.png");
                        setupAssests.ProductLogoFooterPath = Path.Combine(_currLocation, "Assets", "logo-install-footer-backup.png");
                        setupAssests.OnCompleteMessage = ResourceMgr.Instance.GetValue("JID_UnInstallNoLongerBackup");
                        setupAssests.Title = ResourceMgr.Instance.GetValue("JID_BackupUnInstallerTitle");
                        setupAssests.WelcomeMsgValue = ResourceMgr.Instance.GetValue("JID_BackupSAWelcomeUnInstallMsgValue");
                    }
                    else
                    {
                        // An unsupported suite tag only logs an error here; the texts set before
                        // this branch stay, and the earlier _productType value is used for the
                        // support page.
                        Logger.Instance.Error("OnStart - Unsupported suitetype: " + _setupProperties.SuiteTag.ToString());
                    }

                    // Uninstall builds its support page the same way as Update and Install.
                    setupAssests.SupportPageCDLP = ProductSupportHelper.BuildTheSupportPage(_productType, null, true);
                }

                Logger.Instance.Trace("OnStart - Completed.");

            }
            catch (Exception ex)
            {
                // Any exception from the steps above is logged and becomes an unknown-error result
                // for the current setup type, carrying the exception. setupAssests keeps whatever
                // was filled in before the failure.
                Logger.Instance.Error("OnStart Error - " + ex.Message);
                result = SetupResult.GetUnknownError(_setupType, false, ex);
            }

            // This runs after both success and failure. If the support page still has no general
            // help URL, it is rebuilt, using the SuiteProduct type when _productType is unknown.
            // Any exception from the rebuild is ignored, so the page set earlier is kept.
            if (string.IsNullOrEmpty(setupAssests.SupportPageCDLP.GeneralHelp.URL))
            {
                try
                {
                    setupAssests.SupportPageCDLP = ProductSupportHelper.BuildTheSupportPage(_productType != Net.ProductType.UnknownProduct ? _productType : Net.ProductType.SuiteProduct, null, true);
                }
                catch { }
            }
            // The result is either the default for the setup type or the error result set in the
            // catch block; the fallback above never changes it.
            return result;
        }
    }
}
