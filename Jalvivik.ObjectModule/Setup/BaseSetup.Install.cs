using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.Setup;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// The state the other BaseSetup pieces share, and the steps of the wizard they leave to the
    /// base: settings from the welcome page, the newer-version check, the check for installed
    /// versions of the product, the install of the packages and the continued setup after a
    /// reboot.
    /// </summary>
    public abstract partial class BaseSetup : IBaseSetup, IDisposable
    {
        #region Shared state

        //Arguments of this run, copied by _onStart.
        protected string[] _args = new string[] { };
        //Arguments added to the continued setup that runs after a reboot.
        protected string _extraArgs = string.Empty;
        //Folder of the running setup (its Assets, Externals and Packages folders).
        protected string _currLocation = string.Empty;
        protected string _targetInstallFolder = string.Empty;
        protected SetupType _setupType = SetupType.None;
        protected int _lastErrorCode = GlobalVar.ErrorCodes._errorSuccess;
        //Settings file (<edition>.<brand>.instprop.json) in the stored data folder.
        protected string _settFile = string.Empty;
        protected string _baseTmpFolder = string.Empty;
        //Consoles that were closed by the setup, relaunched when it completes.
        protected List<string> _runningConsoles = new List<string>();
        protected bool _wsaForcelaunchApp = false;
        //Install managers of the extracted packages, keyed by package display name.
        protected Dictionary<string, InstallMgr> _pkgList = new Dictionary<string, InstallMgr>();
        //Set when a continued setup completes, so the folder it ran from is cleaned.
        protected bool _shouldClean = false;
        protected string _setupMessengerShutdownEventID = string.Empty;
        //Start mode of the Program Compatibility Assistant service when the setup stopped it.
        protected string _ProgramCompatibilityAssistantSrvStartMode = string.Empty;
        //Upper bound in ms of the random wait between two progress ticks while uninstalling.
        protected int _progressUninstallDelay = 1000;

        /// <summary>
        /// Null until the welcome page sends a BackupProductData value that parses as a bool.
        /// </summary>
        private bool? _backupProductDataSelected;
        private bool _restoreProductData = false;
        private string _activationCode = string.Empty;

        /// <summary>
        /// Keep the product data on uninstall: the user's choice, else the default the welcome
        /// page offers (consumer editions keep it).
        /// </summary>
        protected bool _backupProductData
        {
            // No choice from the welcome page (null) falls back to the edition: IsSMB true gives
            // false, IsSMB false gives true, and with no properties loaded the product data is
            // kept.
            get { return _backupProductDataSelected ?? !(_setupProperties?.IsSMB ?? false); }
        }

        #endregion

        #region Settings

        /// <summary>
        /// Applies the choices of the welcome page: install folder, desktop shortcut, restore or
        /// keep product data, activation code and proxy. The folder is checked before anything is
        /// stored; a bad folder returns the soft-fail result of _onValidateInstallDirectory.
        /// </summary>
        public virtual SetupResult OnSetSettings(List<KeyValuePair<string, string>> settings)
        {
            SetupResult res = _getSetupResult(true, _setupProperties.Lang);
            try
            {
                Logger.Instance.Trace("OnSetSettings - Invoked, count:" + (settings?.Count ?? 0));
                if (settings == null)
                {
                    return res;
                }

                foreach (KeyValuePair<string, string> item in settings)
                {
                    if (item.Key == SetupHelper.TargetInstallDirectory)
                    {
                        // An empty value keeps the folder already set.
                        if (string.IsNullOrEmpty(item.Value))
                        {
                            continue;
                        }
                        // The folder is aligned before it is validated, so the check and the
                        // stored setting see the same path.
                        _targetInstallFolder = _alignInstallDirectory(item.Value);
                        SetupResult folderRes = _onValidateInstallDirectory();
                        // A rejected folder returns at once. Settings later in the list are not
                        // applied.
                        if (!folderRes.ResultOk)
                        {
                            return folderRes;
                        }
                        _storeSettings(SetupHelper.TargetInstallDirectory, _targetInstallFolder);
                    }
                    else if (item.Key == SetupHelper.CreateDesktopShurtcut)
                    {
                        bool shortcut;
                        // A value that does not parse keeps the previous choice, and that previous
                        // choice is still stored.
                        if (bool.TryParse(item.Value, out shortcut))
                        {
                            _createDesktopShurtcut = shortcut;
                        }
                        _storeSettings(SetupHelper.CreateDesktopShurtcut, _createDesktopShurtcut.ToString());
                    }
                    else if (item.Key == SetupHelper.RestoreProductData)
                    {
                        bool restore;
                        if (bool.TryParse(item.Value, out restore))
                        {
                            _restoreProductData = restore;
                        }
                        _storeSettings(SetupHelper.RestoreProductData, _restoreProductData.ToString());
                    }
                    else if (item.Key == SetupHelper.BackupProductData)
                    {
                        // Unlike the other choices, this one is kept only in memory and not
                        // written to the settings file.
                        bool keep;
                        if (bool.TryParse(item.Value, out keep))
                        {
                            _backupProductDataSelected = keep;
                        }
                    }
                    else if (item.Key == SetupHelper.ProxySettings)
                    {
                        // An empty value keeps the proxy already set.
                        if (!string.IsNullOrEmpty(item.Value))
                        {
                            _wsaProxy = NewtonsoftHelper.DeserializeObject<ProxySettingsWSA>(item.Value);
                        }
                    }
                    else if (string.Compare(item.Key, SetupHelper.ActivationCode, true) == 0 || string.Compare(item.Key, SetupArgs.ActivationCode, true) == 0)
                    {
                        // The code is only taken here; it is checked by the licence server when
                        // the product is installed with it (InstallWSA), never here.
                        _activationCode = (item.Value ?? "").Replace("-", "").Replace(" ", "").Trim();
                    }
                }

                // The activation code is mandatory where the welcome page asks for it.
                if (_setupType == SetupType.Install && _setupProperties.Brand == Jalvivik.Common.Brands.Brands.Belnetia && string.IsNullOrEmpty(_activationCode))
                {
                    res = _getSetupResult(false, _setupProperties.Lang);
                    res.ErrorTitle = ResourceMgr.Instance.GetValue("JID_InvalidActivationCode");
                    res.AddDescription(ResourceMgr.Instance.GetStringValue("JID_MissingActivationCode"), true);
                    res.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
                    res.SoftFail = true;
                    res.ShowRetryButton = true;
                    res.ErrorCode = GlobalVar.ErrorCodes._error_BAD_ARGUMENTS;
                }
            }
            catch (Exception ex)
            {
                // Settings applied before the exception stay in effect.
                Logger.Instance.Error("OnSetSettings Error - " + ex.Message);
                res = SetupResult.GetUnknownError(_setupType, false, ex);
            }

            return res;
        }

        /// <summary>
        /// SetupMgr.Get has already stored the new language and built this object for it; the
        /// engine's own texts (error titles, progress messages) are loaded in that language here.
        /// </summary>
        public void onLangugeChange(string langCode)
        {
            try
            {
                Logger.Instance.Trace("onLangugeChange - Invoked, lang:" + langCode);
                // An empty code leaves the current language in place.
                if (!string.IsNullOrEmpty(langCode))
                {
                    _setupProperties.Lang = langCode;
                    ResourceMgr.Instance.AddSetupResource(langCode);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("onLangugeChange Error - " + ex.Message);
            }
        }

        #endregion

        #region Newer version

        /// <summary>
        /// Asks the update service whether a newer setup than this one exists. ResultOk true means
        /// a newer setup was downloaded and started with the same arguments, so this run stops;
        /// false means this setup goes on.
        /// </summary>
        protected SetupResult _onCheckNewerVersion(Action<SetupCallBackItem> CallBack)
        {
            // Starts as not OK, so every path that does not launch a newer setup lets this run go
            // on.
            SetupResult res = _getSetupResult(false, _setupProperties.Lang);
            SetupCallBackItem progress = new SetupCallBackItem();
            try
            {
                Logger.Instance.Trace("_onCheckNewerVersion - Invoked.");
                progress.Progress = "0";
                progress.Status = Status.Running;
                progress.Result = Result.Pending;
                progress.DisMsg = ResourceMgr.Instance.GetValue("JID_CheckingForUpdates");
                CallBack?.Invoke(progress);

                string self = CommonHelper.GetSelfName();
                Dictionary<string, string> versions = new Dictionary<string, string>();
                // The running file is sent with its own version, keyed by file name only.
                versions.Add(Path.GetFileName(self), CommonHelper.GetFileVersion(self));

                var response = Jalvivik.Gateway.CheckProductUpdate.GetInstallUpdateUrl(_setupProperties.SuiteTag, _setupProperties.Lang, versions);
                if (response == null || string.IsNullOrEmpty(response.URL))
                {
                    Logger.Instance.Trace("_onCheckNewerVersion - No newer setup.");
                }
                else
                {
                    Logger.Instance.Warn("_onCheckNewerVersion - Newer setup at:" + response.URL);
                    // Falls back to the system temp folder when no working folder has been set.
                    string folder = string.IsNullOrEmpty(_baseTmpFolder) ? Path.GetTempPath() : _baseTmpFolder;
                    Directory.CreateDirectory(folder);
                    string newSetup = Path.Combine(folder, Path.GetFileName(self));
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(response.URL, newSetup);
                    }

                    if (File.Exists(newSetup))
                    {
                        // The newer setup must not check again, or the two could start each other.
                        string args = string.Join(" ", (_args ?? new string[] { }).Select(a => a.Contains(" ") ? "\"" + a + (a.EndsWith("\\") ? "\\" : string.Empty) + "\"" : a)) + " " + SetupArgs.noInstallUpgradeCheck;
                        if (ProcessHelper.ExecuteProcess(newSetup, args, 0, ProcessWindowStyle.Normal))
                        {
                            // Set only when the newer setup was actually started.
                            _newerVersionDownloaded = true;
                            res.ResultOk = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed check never stops the install of this version.
                Logger.Instance.Error("_onCheckNewerVersion Error - " + ex.Message);
                res.ResultOk = false;
            }

            // The final tick is sent on every path. Failed here means this setup goes on, not that
            // the install failed.
            progress.Progress = "100";
            progress.Status = Status.Completed;
            progress.Result = res.ResultOk ? Result.Succeeded : Result.Failed;
            CallBack?.Invoke(progress);
            return res;
        }

        #endregion

        #region Installed versions

        /// <summary>
        /// Built anew on every call, so each check sees the current state of the four items.
        /// </summary>
        private List<UninstallPkgItem> _installedPkgItems()
        {
            return new List<UninstallPkgItem>
            {
                UninstallMgr.GetCorePkgUninstallPkgItem(),
                UninstallMgr.GetAntiVirusUninstallPkgItem(),
                UninstallMgr.GetTuneupSAUninstallPkgItem(),
                UninstallMgr.GetBackupSAUninstallPkgItem(),
            };
        }

        /// <summary>
        /// Looks for installed versions of the product. data holds the installed items to remove;
        /// installedType says whether they are older or the same version (removable after the
        /// user agrees) or newer (a downgrade, which fails). ResultOk false with no data means the
        /// check itself failed.
        /// </summary>
        protected SetupResult _onCheckCompetitors(Action<SetupCallBackItem> CallBack, out List<object> data, out InstalledType installedType)
        {
            SetupResult res = _getSetupResult(true, _setupProperties.Lang);
            data = new List<object>();
            installedType = InstalledType.None;
            try
            {
                Logger.Instance.Trace("_onCheckCompetitors - Invoked.");
                SetupCallBackItem progress = new SetupCallBackItem() { Progress = "0", Status = Status.Running, Result = Result.Pending };
                CallBack?.Invoke(progress);

                List<string> names = new List<string>();
                foreach (UninstallPkgItem item in _installedPkgItems())
                {
                    // An item with several flags is counted once, checked in the order newer,
                    // older, same.
                    if (item.Installtype.HasFlag(InstalledType.NewerVersion))
                    {
                        installedType |= InstalledType.NewerVersion;
                    }
                    else if (item.Installtype.HasFlag(InstalledType.OlderVersion))
                    {
                        installedType |= InstalledType.OlderVersion;
                    }
                    else if (item.Installtype.HasFlag(InstalledType.SameVersion))
                    {
                        installedType |= InstalledType.SameVersion;
                    }
                    else
                    {
                        // Items with none of the three flags are not installed and are left out of
                        // data and the names.
                        continue;
                    }
                    data.Add(item);
                    // Falls back to the package name when the item has no product name.
                    names.Add(string.IsNullOrEmpty(item.ProductName) ? item.PkgName.ToString() : item.ProductName);
                }

                // A newer item outranks older or same ones. When one is present the whole result
                // is the newer-version error, even though data also holds the older items.
                if (installedType.HasFlag(InstalledType.NewerVersion))
                {
                    res.ErrorTitle = ResourceMgr.Instance.GetValue("JID_NewerVersionInstalled");
                    res.AddBullets(names);
                    res.AddDescription(ResourceMgr.Instance.GetValue("JID_UninstallSoftwareRequiredUsingWPF"), true);
                    res.AppendAddRemoveLink = true;
                    res.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
                    res.ErrorCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_PACKAGE_VERSION;
                }
                else if (data.Count > 0)
                {
                    res.ErrorTitle = ResourceMgr.Instance.GetValue("JID_ConflictedAfotwareDetected");
                    res.AddBullets(names);
                }

                progress.Progress = "100";
                progress.Status = Status.Completed;
                progress.Result = Result.Succeeded;
                CallBack?.Invoke(progress);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_onCheckCompetitors Error - " + ex.Message);
                res = SetupResult.GetUnknownError(_setupType, false, ex);
                // Null data tells a failed check apart from a check that found nothing, which
                // returns an empty list.
                data = null;
            }

            return res;
        }

        /// <summary>
        /// Removes the items _onCheckCompetitors found, with their own uninstallers. ResultOk false
        /// when one of them could not be removed; after a removal the result asks for the reboot.
        /// </summary>
        protected SetupResult _onUninstallCompetitors(List<object> data, Action<SetupCallBackItem> CallBack)
        {
            SetupResult res = _getSetupResult(true, _setupProperties.Lang);
            try
            {
                // Null data is treated as empty. Entries that are not UninstallPkgItem, including
                // nulls, are dropped.
                List<UninstallPkgItem> items = (data ?? new List<object>()).OfType<UninstallPkgItem>().ToList();
                Logger.Instance.Trace("_onUninstallCompetitors - Invoked, items:" + items.Count);
                SetupCallBackItem progress = new SetupCallBackItem() { Progress = "0", Status = Status.Running, Result = Result.Pending };
                progress.DisMsg = ResourceMgr.Instance.GetValue("JID_UninstallingOlderVersion");
                CallBack?.Invoke(progress);

                // With nothing to remove the result stays OK and asks for no reboot.
                if (items.Count > 0 && !UninstallMgr.UninstallPkgs(items))
                {
                    res.ResultOk = false;
                    res.ErrorTitle = ResourceMgr.Instance.GetValue("JID_ConflictedAfotwareDetected");
                    res.AddDescription(ResourceMgr.Instance.GetStringValue("JID_UninstallSoftwareRequiredUsingWPF", ""), true);
                    res.AppendAddRemoveLink = true;
                    res.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
                    res.ErrorCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
                }
                else if (items.Count > 0)
                {
                    // The install goes on after the reboot, in the continued setup.
                    res.ShowRebootButton = true;
                    res.ErrorTitle = ResourceMgr.Instance.GetValue("JID_RebootToComplete");
                    res.AddDescription(ResourceMgr.Instance.GetValue("JID_SetupAutoResume"), true);
                    res.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_Reboot");
                    res.RebootIgnoredPrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
                }

                progress.Progress = "100";
                progress.Status = Status.Completed;
                progress.Result = res.ResultOk ? Result.Succeeded : Result.Failed;
                CallBack?.Invoke(progress);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_onUninstallCompetitors Error - " + ex.Message);
                res = SetupResult.GetUnknownError(_setupType, false, ex);
            }

            return res;
        }

        #endregion

        #region Install

        /// <summary>
        /// Installs the product: the Belnetia brand through InstallWSA with the activation code
        /// (the licence server decides; a refused code fails the install), then every package
        /// under Packages is extracted, given the settings and run. The progress bar follows the
        /// package sizes.
        /// </summary>
        protected SetupResult _onPerformInstallAction(Action<SetupCallBackItem> CallBack)
        {
            SetupResult res = _getSetupResult(true, _setupProperties.Lang);
            SetupCallBackItem progress = new SetupCallBackItem();
            try
            {
                Logger.Instance.Trace("_onPerformInstallAction - Invoked, target:" + _targetInstallFolder);
                progress.Progress = "0";
                progress.Status = Status.Running;
                progress.Result = Result.Pending;
                progress.ErrMsg = "";
                progress.DisTitle = ResourceMgr.Instance.GetValue("JID_DontTurnOffComputer");
                progress.DisMsg = ResourceMgr.Instance.GetValue("JID_PerformActionInstallTitle");
                CallBack?.Invoke(progress);

                // _checkFreeDiskSpacEx is only called to build the result shown when the first
                // check fails.
                if (!_checkFreeDiskSpace(_targetInstallFolder, SetupTypeToRequiredFreeDiskSpace()))
                {
                    res = _checkFreeDiskSpacEx(_targetInstallFolder, SetupTypeToRequiredFreeDiskSpace());
                    res.ErrorCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
                    return _endInstall(res, progress, CallBack);
                }

                if (_setupProperties.Brand == Jalvivik.Common.Brands.Brands.Belnetia && !SetupArgs.CDLP.SkipWSASetup(_args))
                {
                    // Without the welcome page (quiet runs) the code comes from the arguments.
                    if (string.IsNullOrEmpty(_activationCode))
                    {
                        // A missing argument leaves an empty code, which still goes to InstallWSA.
                        _activationCode = SetupArgs.GetArgValue(_args, SetupArgs.ActivationCode) ?? string.Empty;
                    }
                    Dictionary<string, string> wsaOut;
                    CDLPSetup.WSASetupRetCode wsaRet = InstallWSA(_activationCode, _wsaProxy, out wsaOut);
                    Logger.Instance.Trace("_onPerformInstallAction - InstallWSA returned:" + wsaRet);
                    // Any return other than SUCCESS is shown as an invalid activation code.
                    if (wsaRet != CDLPSetup.WSASetupRetCode.SUCCESS)
                    {
                        res.ResultOk = false;
                        res.ErrorTitle = ResourceMgr.Instance.GetValue("JID_InvalidActivationCode");
                        res.AddDescription(ResourceMgr.Instance.GetValue("JID_InstallFailed"), true);
                        res.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
                        res.ErrorCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_PACKAGE_REJECTED;
                        return _endInstall(res, progress, CallBack);
                    }
                    // Stored only after InstallWSA accepted it.
                    StoreActivationCode(_productType, _activationCode);
                }

                string pkgFolder = Path.Combine(_currLocation, "Packages");
                // Sorted by full path, and a missing Packages folder means no packages.
                List<string> pkgs = Directory.Exists(pkgFolder) ? Directory.GetFiles(pkgFolder, "*.exe").OrderBy(x => x).ToList() : new List<string>();
                Logger.Instance.Trace(string.Format("_onPerformInstallAction - {0} packages under {1}", pkgs.Count, pkgFolder));

                foreach (string pkg in pkgs)
                {
                    InstallMgr mgr = new InstallMgr(_baseTmpFolder, pkg, _setupProperties.Lang, _setupProperties.SuiteTag);
                    // Keyed by display name, so a later package with the same name replaces the
                    // earlier one and only one of them runs.
                    _pkgList[mgr.PackageDisplayName] = mgr;
                }

                // Extract every package first, so the sizes are known before any is run.
                foreach (InstallMgr mgr in _pkgList.Values)
                {
                    // A failed extraction throws, and the catch below turns it into
                    // install-failed.
                    if (!mgr.ExtractIT(string.Format("-y -o{0}{1}{0}", GlobalVar._slash, mgr.DestPackageFolder)))
                    {
                        throw new Exception("Extraction failed: " + mgr.DestPackageFileName);
                    }
                    // Sizes are weighted by each package's factor. For example, 200 MB with a
                    // factor of 1.5 counts as 300 MB of the whole.
                    _overAllSizeBytes += (long)(mgr.GetPackageSizeBytes() * mgr.PackageFactorSize);
                }

                string version = CommonHelper.GetFileVersion(CommonHelper.GetSelfName());
                string id = _getStoredSetting(SetupHelper.ProductID);
                // An ID already stored is reused. Otherwise the imported node ID is used, or a new
                // GUID. It is stored before any package runs, so a later run keeps it.
                if (string.IsNullOrEmpty(id))
                {
                    id = _getImportedNodeID() ?? Guid.NewGuid().ToString();
                    _storeSettings(SetupHelper.ProductID, id);
                }

                foreach (InstallMgr mgr in _pkgList.Values)
                {
                    if (!mgr.SetSettings(true, id, _targetInstallFolder, _setupProperties.Lang, Environment.OSVersion.VersionString, _createDesktopShurtcut, _restoreProductData, version, Jalvivik.ObjectModule.Common.OMCommon.ExternSetupPropeortyFilePath(), _setupProperties))
                    {
                        throw new Exception("Settings failed: " + mgr.DestPackageFileName);
                    }

                    // Zero when the whole is zero, which keeps the progress sums from dividing by
                    // zero.
                    long share = _overAllSizeBytes > 0 ? (long)(mgr.GetPackageSizeBytes() * mgr.PackageFactorSize) : 0;
                    int exitCode = _runPackage(mgr, progress, CallBack, share);
                    // After the package the whole share counts as done, whatever step the bar
                    // reached.
                    _overAllProgress += share;

                    // Reboot-required counts as success. The remaining packages still run and the
                    // reboot is offered at the end.
                    if (exitCode == GlobalVar.ErrorCodes._errorSuccessRebootRequired)
                    {
                        _rebootRequired = true;
                    }
                    else if (exitCode != GlobalVar.ErrorCodes._errorSuccess)
                    {
                        res.ResultOk = false;
                        res.ErrorTitle = ResourceMgr.Instance.GetValue("JID_InstallFailed");
                        res.AddDescription(string.Format("{0} ({1})", mgr.PackageDisplayName, exitCode), true);
                        res.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
                        res.ErrorCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
                        break;
                    }
                }

                // A continued setup that succeeded marks its folder for cleaning.
                if (res.ResultOk && _isContinuesUpgradeSetup)
                {
                    _shouldClean = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_onPerformInstallAction Error - " + ex.Message);
                res = SetupResult.GetUnknownError(_setupType, false, ex);
                res.ErrorCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
            }

            // Every path, including the early returns, ends in _endInstall, so the result is
            // stored and the final tick is sent.
            return _endInstall(res, progress, CallBack);
        }

        /// <summary>
        /// Runs one package on a worker while the bar moves on, within the package's share of the
        /// whole size, at random steps of up to _progressInstallDelay ms. A first run that could
        /// not move the package file aside (-4) is tried once more a minute later.
        /// </summary>
        private int _runPackage(InstallMgr mgr, SetupCallBackItem progress, Action<SetupCallBackItem> CallBack, long share)
        {
            int exitCode = -1;
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                string errMsg = string.Empty;
                // The for loop's attempt is one variable shared by every iteration, so it is
                // copied here to give the worker the number of this attempt.
                int at = attempt;
                using (ManualResetEvent done = new ManualResetEvent(false))
                {
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        // An exception inside RunIT is mapped to -4, the same code that causes a
                        // second attempt, so a package that throws is also tried once more.
                        try { exitCode = mgr.RunIT(_args, out errMsg, at); }
                        catch (Exception ex) { errMsg = ex.Message; exitCode = -4; }
                        finally { try { done.Set(); } catch (ObjectDisposedException) { } }
                    });

                    Random rnd = new Random();
                    long step = 0;
                    // The loop only ends once the worker has set done, so the event is disposed
                    // after the signal. exitCode and errMsg are read only after that point.
                    while (!done.WaitOne(rnd.Next(_progressChaseDelay, _progressInstallDelay)))
                    {
                        // Within its share the bar stops at 95%, until the package is done.
                        step = Math.Min(step + Math.Max(share / 100, 1), share * 95 / 100);
                        // Progress is the completed packages plus this package's step, out of the
                        // whole. For example, with a whole of 4000, 1000 done and a step of 500,
                        // the bar shows 37.
                        long p = _overAllSizeBytes > 0 ? (_overAllProgress + step) * 100 / _overAllSizeBytes : 0;
                        // Held below 100 while running, so 100 is only ever sent by _endInstall.
                        progress.Progress = Math.Min(p, 99).ToString();
                        progress.DisMsg = mgr.PackageDisplayName;
                        CallBack?.Invoke(progress);
                    }
                }

                Logger.Instance.Trace(string.Format("_runPackage - {0}, attempt:{1}, exit code:{2}, {3}", mgr.PackageDisplayName, attempt, exitCode, errMsg));
                // Only -4 on the first attempt is retried. Any other code, or a second -4, is
                // final.
                if (exitCode != -4 || attempt == 2)
                {
                    progress.ErrMsg = errMsg;
                    break;
                }
                // The wait blocks the install for a full minute before the second attempt.
                Thread.Sleep(60 * 1000);
            }

            return exitCode;
        }

        private SetupResult _endInstall(SetupResult res, SetupCallBackItem progress, Action<SetupCallBackItem> CallBack)
        {
            // The reboot button is only offered for a successful install.
            if (res.ResultOk && _rebootRequired)
            {
                res.ShowRebootButton = true;
                res.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_Reboot");
                res.RebootIgnoredPrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
            }
            else if (res.ResultOk)
            {
                res.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonFinish");
            }
            // Kept so later steps can read the outcome of the install.
            _performActionResult = res;

            // 100 is sent even on failure, and Result carries the outcome.
            progress.Progress = "100";
            progress.Status = Status.Completed;
            progress.Result = res.ResultOk ? Result.Succeeded : Result.Failed;
            CallBack?.Invoke(progress);
            Logger.Instance.Trace("_onPerformInstallAction - Completed, ResultOk:" + res.ResultOk);
            return res;
        }

        #endregion

        #region Continued setup

        /// <summary>
        /// install true: the continued install (SetupHelper.ContinuesInstall) runs this setup
        /// again after the reboot, with its arguments, _extraArgs and executedByRunRegistry handed
        /// over in an args file. install false: the continued install is removed. _onStart removes
        /// it on every start as well.
        /// </summary>
        protected SetupResult _onRequestContinuesSetup(bool install)
        {
            SetupResult res = _getSetupResult(true, _setupProperties.Lang);
            try
            {
                Logger.Instance.Trace(string.Format("_onRequestContinuesSetup - Invoked, install:{0}, done:{1}", install, _continuesSetupDone));
                if (install)
                {
                    // executedByRunRegistry is removed here and appended once at the end, so it
                    // appears exactly once however many continued runs follow one another.
                    string args = string.Join(" ", (_args ?? new string[] { }).Where(a => a != SetupArgs.executedByRunRegistry).Select(a => a.Contains(" ") ? GlobalVar._slash + a + GlobalVar._slash : a));
                    if (!string.IsNullOrEmpty(_extraArgs))
                    {
                        args += " " + _extraArgs;
                    }
                    string argsFile = SetupHelper.ContinuesInstall.SaveArgsFile(args + " " + SetupArgs.executedByRunRegistry);
                    // Success needs both a saved args file and the created continued install. If
                    // either fails, nothing points to this setup after the reboot.
                    res.ResultOk = !string.IsNullOrEmpty(argsFile) &&
                        SetupHelper.ContinuesInstall.Create(CommonHelper.GetSelfName(), SetupArgs.argsFilePath + " " + GlobalVar._slash + argsFile + GlobalVar._slash);
                    _continuesSetupDone = res.ResultOk;
                    Logger.Instance.Trace("_onRequestContinuesSetup - args file:" + argsFile + ", result:" + res.ResultOk);
                }
                else
                {
                    // Removing is done even when no continued install was created.
                    SetupHelper.ContinuesInstall.Delete();
                    _continuesSetupDone = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_onRequestContinuesSetup Error - " + ex.Message);
                res = SetupResult.GetUnknownError(_setupType, false, ex);
            }

            // A failure without its own code gets install-failed, so callers never see a failed
            // result carrying the success code.
            if (!res.ResultOk && res.ErrorCode == GlobalVar.ErrorCodes._errorSuccess)
            {
                res.ErrorCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
            }
            return res;
        }

        #endregion
    }
}
