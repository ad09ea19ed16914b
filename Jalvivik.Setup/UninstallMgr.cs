/*
 * Finds which product packages are installed and runs their uninstallers. Each
 * Get…UninstallPkgItem call builds an UninstallPkgItem from a registry uninstall key and a key
 * file name. _getUninstallPkgItem reads the uninstall string, brand, display name and install
 * location, has _parseUninstallString set the arguments and command, and compares the key file's
 * version with this executable's. IsAnyInstalled checks a fixed set of such items, and
 * UninstallPkgs or UninstallPkgsEx pass a list of items to UninstallPkg, which launches each
 * command hidden. No state is kept between calls, so every lookup rereads the registry and disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Setup;
using static Jalvivik.ObjectModule.SetupHelper;

namespace Jalvivik.Setup
{
    /// <summary>
    /// Holder for one package's uninstall data. Every string starts empty, Installtype starts
    /// Unknown and PkgName starts Common until the constructor or _getUninstallPkgItem sets them.
    /// </summary>
    public class UninstallPkgItem
    {
        private PkgName _pkgName = PkgName.Common;
        private bool _primaryPkg = false;
        private InstalledType _installtype = InstalledType.Unknown;
        private string _uninstallCmd = string.Empty;
        private string _uninstallArgs = string.Empty;
        private string _brandName = string.Empty;
        private string _productName = string.Empty;
        private string _installPath = string.Empty;
        private string _uninstallString = string.Empty;
        private string _version = string.Empty;
        private string _keyFilePath = string.Empty;
        private string _uninstRegKeyID = string.Empty;
        /// <summary>
        /// Only the name, key id and key file are set here; _getUninstallPkgItem later replaces
        /// KeyFilePath with the full path under InstallPath.
        /// </summary>
        public UninstallPkgItem(PkgName name, string uninstRegKeyID, string keyfile)
        {
            UninstRegKeyID = uninstRegKeyID;
            KeyFilePath = keyfile;
            PkgName = name;
        }

        public string InstallPath
        {
            get { return _installPath; }
            set { _installPath = value; }
        }

        public InstalledType Installtype
        {
            get { return _installtype; }
            set { _installtype = value; }
        }

        public string UninstallString
        {
            get { return _uninstallString; }
            set { _uninstallString = value; }
        }

        public PkgName PkgName
        {
            get { return _pkgName; }
            set { _pkgName = value; }
        }
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
        public string KeyFilePath
        {
            get { return _keyFilePath; }
            set { _keyFilePath = value; }
        }
        public string UninstRegKeyID
        {
            get { return _uninstRegKeyID; }
            set { _uninstRegKeyID = value; }
        }
        public bool PrimaryPkg
        {
            get { return _primaryPkg; }
            set { _primaryPkg = value; }
        }
        public string UninstallArgs
        {
            get { return _uninstallArgs; }
            set { _uninstallArgs = value; }
        }
        /// <summary>
        /// Set by _parseUninstallString. When it is empty, UninstallPkg runs UninstallString
        /// directly instead.
        /// </summary>
        public string UninstallCmd
        {
            get { return _uninstallCmd; }
            set { _uninstallCmd = value; }
        }
        public string BrandName
        {
            get { return _brandName; }
            set { _brandName = value; }
        }
        public string ProductName
        {
            get { return _productName; }
            set { _productName = value; }
        }
    }

    public class UninstallMgr
    {
        public static string GetPackagedUninstaller()
        {
            // Builds the path Externals\x64 or Externals\x86 beside this executable, choosing by
            // the operating system's bitness rather than the current process's.
            return Path.Combine(Path.GetDirectoryName(CommonHelper.GetSelfName()), "Externals", (Environment.Is64BitOperatingSystem ? "x64" : "x86"), "uninstall.exe");
        }
        static void _parseUninstallString(UninstallPkgItem item)
        {
            if (item == null)
                return;
            // Both fields are reset first, so a failed parse never leaves values from an earlier
            // call on the item.
            item.UninstallCmd = item.UninstallArgs = string.Empty;
            int idx = 0;
            try
            {
                idx = item.UninstallString.IndexOf("/");
                // An index of 0, meaning the string starts with '/', counts the same as no
                // separator. A null UninstallString throws inside the try and leaves idx at 0, so
                // both cases end with empty arguments here.
                if (idx > 0)
                {
                    item.UninstallArgs = item.UninstallString.Substring(idx);
                }
                else
                    Logger.Instance.Warn($"_parseUninstallString : Seperator not found in: {item.UninstallString}");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception parsing args :" + ex.Message);
            }
            try
            {
                if (idx > 0)
                    item.UninstallCmd = item.UninstallString.Substring(0, idx - 1);//1 for space seperator
                else
                    item.UninstallCmd = item.UninstallString;
                item.UninstallCmd = item.UninstallCmd.Replace("\"", "");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception parsing cmd :" + ex.Message);
            }
            // UninstallPkg will run the packaged uninstaller with the arguments kept above or
            // defaulted below.
            item.UninstallCmd = GetPackagedUninstaller();
            // With no usable '/' the argument defaults to '/' plus the enum name, for example
            // /Backup for PkgName.Backup.
            if (string.IsNullOrEmpty(item.UninstallArgs))
                item.UninstallArgs = "/" + item.PkgName.ToString();
        }
        private static UninstallPkgItem _getUninstallPkgItem(PkgName name, string regKey, string keyfile)
        {
            // The ?? only guards the log text. A null keyfile still throws at ToLower below and is
            // caught, which returns the item with only its constructor values.
            Logger.Instance.Trace($"_getUninstallPkgItem Invoked - Name:{name.ToString()}, regKey:{regKey ?? "Empty"}, keyfile:{keyfile ?? "Empty"}");
            var uninsItem = new UninstallPkgItem(name, regKey, keyfile);
            try
            {
                // A case-insensitive match against the control center name marks the primary
                // package. GetCorePkgUninstallPkgItem passes exactly that name, so the core item
                // is primary.
                if (keyfile.ToLower() == GlobalVar.ControlCenterName.ToLower())
                {
                    uninsItem.PrimaryPkg = true;
                }
                uninsItem.UninstallString = RegHelper.GetValue(regKey, GlobalVar.UninstallStringRegKey, "");
                _parseUninstallString(uninsItem);
                uninsItem.PkgName = name;
                uninsItem.BrandName = RegHelper.GetValue(regKey, GlobalVar.BrandRegVal, "");
                // The display name read takes the brand value as its default.
                uninsItem.ProductName = RegHelper.GetValue(regKey, GlobalVar.DisplayNameRegVal, uninsItem.BrandName);
                uninsItem.InstallPath = RegHelper.GetValue(regKey, GlobalVar.InstallLocationRegKey, "");
                uninsItem.KeyFilePath = Path.Combine(uninsItem.InstallPath, keyfile);

                // A missing install location or key file reports the package as not installed,
                // leaving Installtype Unknown and Version empty.
                if (string.IsNullOrEmpty(uninsItem.InstallPath) || !File.Exists(uninsItem.KeyFilePath))
                {
                    Logger.Instance.Warn($"_getUninstallPkgItem - Item:{uninsItem.KeyFilePath} is not installed.");
                    uninsItem.Installtype = InstalledType.Unknown;
                    return uninsItem;
                }
                // curVer is the installed key file's version and newVer is the running
                // executable's. A version string that cannot be parsed throws into the catch
                // below, and the item is returned still marked Unknown.
                var curVer = new Version(CommonHelper.GetFileVersion(uninsItem.KeyFilePath, false));
                uninsItem.Version = curVer.ToString();
                var newVer = new Version(CommonHelper.GetFileVersion(CommonHelper.GetSelfName(), false));
                if (newVer == curVer)
                    uninsItem.Installtype |= InstalledType.SameVersion;
                else if (newVer > curVer)
                    uninsItem.Installtype |= InstalledType.OlderVersion;
                else
                    uninsItem.Installtype |= InstalledType.NewerVersion;
                // Unknown is the initial value, so it is cleared once a version comparison has
                // succeeded, and Installed is set (IsAnyInstalled reads it).
                uninsItem.Installtype = (uninsItem.Installtype & ~InstalledType.Unknown) | InstalledType.Installed;

                Logger.Instance.Trace($"_getUninstallPkgItem - SrcVer:{newVer.ToString()}, TrgFile:{uninsItem.KeyFilePath}, TrgVer:{curVer.ToString()}, InstallType:{uninsItem.Installtype.ToString()}");
                return uninsItem;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error- " + ex.Message);
            }
            return uninsItem;
        }

        /// <summary>
        /// Builds five items (core, antivirus, web filter, tuneup and backup), each rereading the
        /// registry and files, and returns true if any carries the Installed flag. The VPN item and
        /// the two SA items are not checked.
        /// </summary>
        public static bool IsAnyInstalled()
        {
            var corePkg = GetCorePkgUninstallPkgItem();
            var amPkg = GetAntiVirusUninstallPkgItem();
            var topkg = GetWebFltUninstallPkgItem();
            var tune = GetTuneupUninstallPkgItem();
            var backup = GetBackupUninstallPkgItem();
            return corePkg.Installtype.HasFlag(InstalledType.Installed)
                   || amPkg.Installtype.HasFlag(InstalledType.Installed)
                   || topkg.Installtype.HasFlag(InstalledType.Installed)
                   || tune.Installtype.HasFlag(InstalledType.Installed)
                   || backup.Installtype.HasFlag(InstalledType.Installed);
        }

        public static UninstallPkgItem GetCorePkgUninstallPkgItem()
        {
            return _getUninstallPkgItem(PkgName.Root, GlobalVar.PRODUCT_UNINSTALL_ROOT_KEY, GlobalVar.ControlCenterName);
        }

        public static UninstallPkgItem GetAntiVirusUninstallPkgItem()
        {
            return _getUninstallPkgItem(PkgName.AntiVirus, GlobalVar.PRODUCT_UNINSTALL_AM_KEY, "AMRT.EXE");
        }

        public static UninstallPkgItem GetWebFltUninstallPkgItem()
        {
            return _getUninstallPkgItem(PkgName.WebFlt, GlobalVar.PRODUCT_UNINSTALL_WEBFLT_KEY, "NetFilterSrv.exe");
        }
        public static UninstallPkgItem GetTuneupUninstallPkgItem()
        {
            return _getUninstallPkgItem(PkgName.Tuneup, GlobalVar.PRODUCT_UNINSTALL_TUNEUP_KEY, "Tuneup.dll");
        }
        public static UninstallPkgItem GetBackupUninstallPkgItem()
        {
            // Backup, VPN and BackupSA all probe a key file named Uninstall.exe and are told apart
            // only by their registry keys.
            return _getUninstallPkgItem(PkgName.Backup, GlobalVar.PRODUCT_UNINSTALL_BACKUP_KEY, "Uninstall.exe");
        }
        public static UninstallPkgItem GetVPNUninstallPkgItem()
        {
            return _getUninstallPkgItem(PkgName.VPN, GlobalVar.PRODUCT_UNINSTALL_VPN_KEY, "Uninstall.exe");
        }
        public static UninstallPkgItem GetBackupSAUninstallPkgItem()
        {
            return _getUninstallPkgItem(PkgName.BackupSA, GlobalVar.PRODUCT_UNINSTALL_BACKUPSA_KEY, "Uninstall.exe");
        }
        public static UninstallPkgItem GetTuneupSAUninstallPkgItem()
        {
            return _getUninstallPkgItem(PkgName.TuneupSA, GlobalVar.PRODUCT_UNINSTALL_TUNEUPSA_KEY, "Tuneup.dll");
        }
        /// <summary>
        /// Returns the result of ExecuteProcess, or false when an exception is caught. The finally
        /// block logs completion in both cases.
        /// </summary>
        public static bool UninstallPkg(UninstallPkgItem item)
        {
            try
            {
                Logger.Instance.Warn("Uninstalling : " + item.PkgName.ToString());
                // An empty UninstallCmd, as on an item built without _parseUninstallString, falls
                // back to running the whole UninstallString with no arguments.
                if (!string.IsNullOrEmpty(item.UninstallCmd))
                {
                    Logger.Instance.Warn($"Invoing : '{item.UninstallCmd}' - '{item.UninstallArgs}'");
                    return ProcessHelper.ExecuteProcess(item.UninstallCmd, item.UninstallArgs, -1, ProcessWindowStyle.Hidden);
                }
                else
                {
                    Logger.Instance.Warn($"Invoing : '{item.UninstallString}'");
                    return ProcessHelper.ExecuteProcess(item.UninstallString, "", -1, ProcessWindowStyle.Hidden);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            finally
            {
                Logger.Instance.Warn("Uninstall completed.");
            }
            return false;
        }
        public static bool UninstallPkgs(List<UninstallPkgItem> items)
        {
            // Runs in two passes. The first item flagged primary is uninstalled before all others,
            // then every non-primary item follows in list order, and the second pass skips all
            // primary items. Individual results are ignored and the method always returns true; a
            // null list throws at this logging call.
            Logger.Instance.Trace("Available packages to uninstall:");
            items.ForEach(pkg => Logger.Instance.Trace($"Package: name:{pkg.PkgName.ToString()}, Primary:{pkg.PrimaryPkg.ToString()}, Cmd:{pkg.UninstallCmd}, Args:{pkg.UninstallArgs}"));

            Logger.Instance.Trace("Uninstalling primary package now...");
            foreach (var item in items)
            {
                if (item.PrimaryPkg)
                {
                    Logger.Instance.Warn("Found the primary pkg.");
                    UninstallPkg(item);
                    break;
                }
            }

            Logger.Instance.Trace("Uninstalling remaining package(s) now...");
            foreach (var item in items)
            {
                if (!item.PrimaryPkg)
                {
                    UninstallPkg(item);
                }
            }
            return true;
        }
        /// <summary>
        /// Takes the same inputs as UninstallPkgs but runs each item in list order with no
        /// primary-first pass, ignoring results and always returning true.
        /// </summary>
        public static bool UninstallPkgsEx(List<UninstallPkgItem> items)
        {
            Logger.Instance.Trace("Available packages to uninstall:");
            items.ForEach(pkg => Logger.Instance.Trace($"Package: name:{pkg.PkgName.ToString()}, Primary:{pkg.PrimaryPkg.ToString()}, Cmd:{pkg.UninstallCmd}, Args:{pkg.UninstallArgs}"));
            items.ForEach(pkg =>
                      {
                          Logger.Instance.Trace($"Uninstalling...: name:{pkg.PkgName.ToString()}, Primary:{pkg.PrimaryPkg.ToString()}, Cmd:{pkg.UninstallCmd}, Args:{pkg.UninstallArgs}");
                          UninstallPkg(pkg);
                          Logger.Instance.Trace("Completed.");
                      });
            return true;
        }
    }
}
