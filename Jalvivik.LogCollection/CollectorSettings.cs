/*
 * Holds the settings for one log collection run: folders to copy with their filters, registry keys
 * each mapped to an output text file, and process names, service names, drivers and file paths.
 * GetDefault builds a preset instance whose paths still contain %SpecialFolder% names and brace
 * tokens. ResolveSpecialFolders must run before the paths are used; it rewrites the settings in
 * place through the private per-string overload. That overload reads the install directory from
 * the registry through RegHelper, and GetExeNamesFromFolder swaps the {installDir} entry in
 * OwnedProcesses for the names of executables found under that directory.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.Common;

namespace Jalvivik.LogCollection
{
    /// <summary>
    /// One source folder to collect. Its own extension and name lists sit beside the global lists
    /// in CollectorSettings, and its Path is rewritten in place by
    /// CollectorSettings.ResolveSpecialFolders.
    /// </summary>
    [Serializable]
    public class CollectorFolder
    {
        public string Path { get; set; }

        public string TargetFolderName { get; set; }

        public IEnumerable<string> FileExtensions { get; set; }

        public IEnumerable<string> BinaryFilesExtensions { get; set; }

        public IEnumerable<string> BadFileNames { get; set; }

        public IEnumerable<string> BadFolderNames { get; set; }

        public bool ExcludeSubFolders { get; set; }

        public bool ExcludeGlobalFileExtensions { get; set; }
    }

    [Serializable]
    public class CollectorSettings
    {
        /// <summary>
        /// Tokens are matched by string.Replace, which is exact and case-sensitive, so settings
        /// text must spell each token exactly as written here, including case.
        /// </summary>
        private static readonly string TOKEN_INSTALLDIR = "{installDir}";
        private static readonly string TOKEN_BRAND_NAME = "{BRAND}";
        private static readonly string TOKEN_BRAND_NAME_NO_SPACES = "{BRAND_NAME_NO_SPACES}";
        private static readonly string TOKEN_TEMP = "{TEMP}";
        private static readonly string TOKEN_VPNAPPLAUNCH = "{VPNAppLauch}";

        public string CollectorTargetFolder { get; set; }

        public IEnumerable<string> GlobalBadFolderNames { get; set; }

        public IEnumerable<string> GlobalBadFileNames { get; set; }

        public IEnumerable<string> GlobalFileExtensions { get; set; }

        public IEnumerable<string> GlobalBinaryFilesExtensions { get; set; }

        /// <summary>
        /// A field, not a property. ResolveSpecialFolders loops over it without a null check, so it
        /// must be non-null before that call.
        /// </summary>
        public IEnumerable<CollectorFolder> Folders;

        /// <summary>
        /// Keys are registry paths and values are output file names. The 64-bit map below reuses
        /// some of these file names for its Wow6432Node keys.
        /// </summary>
        public IDictionary<string, string> Registries { get; set; }

        public IDictionary<string, string> Registries64Bit { get; set; }

        public IEnumerable<string> OwnedProcesses { get; set; }

        public IEnumerable<string> ServicesNames { get; set; }

        public IDictionary<string, string> WindowsLogs { get; set; }

        /// <summary>
        /// May be null: ResolveSpecialFolders uses ?. here and leaves a null list as null.
        /// </summary>
        public IEnumerable<string> FileInfos;

        public IEnumerable<string> SystemDrivers { get; set; }

        /// <summary>
        /// Returns a new instance on each call. GlobalBadFileNames, WindowsLogs, FileInfos and
        /// SystemDrivers stay null, and no default OwnedProcesses entry is {installDir}, so the
        /// process expansion in ResolveSpecialFolders does nothing for these defaults.
        /// </summary>
        public static CollectorSettings GetDefault()
        {
            return new CollectorSettings
            {
                CollectorTargetFolder = @"%CommonApplicationData%\TotalDefenseTng\Collector",

                GlobalFileExtensions = new List<string> { ".txt", ".log", ".xml", ".config", ".json", ".db" },

                GlobalBinaryFilesExtensions = new List<string> { ".exe", ".dll" },

                GlobalBadFolderNames = new List<string> { "My Restores", "TEMP" },

                Folders = new List<CollectorFolder>
                {
                    new CollectorFolder
                    {
                        // %CommonApplicationData% matches the
                        // Environment.SpecialFolder.CommonApplicationData enum name, which is how
                        // the resolver finds it. A name that matches no enum member stays in the
                        // path unchanged.
                        Path = @"%CommonApplicationData%\TotalDefenseTng",
                        TargetFolderName = "NordeVik",
                        FileExtensions = new List<string> { ".gz" }
                    },
                    new CollectorFolder
                    {
                        Path = @"%CommonApplicationData%\NordeVik Online Backup",
                        TargetFolderName = "SOS",
                    },
                    new CollectorFolder
                    {
						Path = @"%CommonApplicationData%\Online Backup and Recovery Manager",
						TargetFolderName = "SOSRecovery",
                    },
                    new CollectorFolder
                    {
                        Path = @"%CommonApplicationData%\PCPitStop",
                        TargetFolderName = "PitStop",
                    },
                    new CollectorFolder
                    {
                        Path = TOKEN_INSTALLDIR,
                        TargetFolderName = "InstallDir",
                    },
                },

                Registries = new Dictionary<string, string>
                {
                    { @"HKEY_CURRENT_USER\Software\CA\", "HKCU_Software_CA.txt"},
                    { @"HKEY_CURRENT_USER\Software\NordeVik\", "HKCU_Software_NordeVik.txt"},
                    { @"HKEY_CURRENT_USER\Software\EvbeRex\", "HKCU_Software_EvbeRex.txt"},
                    { @"HKEY_LOCAL_MACHINE\Software\CA\", "HKLM_Software_CA.txt"},
                    { @"HKEY_LOCAL_MACHINE\Software\EvbeRex\", "HKLM_Software_EvbeRex.txt"},
                    { @"HKEY_LOCAL_MACHINE\Software\NordeVik\", "HKLM_Software_NordeVik.txt"},
                    { @"HKEY_LOCAL_MACHINE\Software\CyvaVex\", "HKLM_Software_CyvaVex.txt"},
                    { @"HKEY_LOCAL_MACHINE\Software\SOS\", "HKLM_Software_SOS.txt"},
                    { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\services\gzsvc\", "HKLM_SYSTEM_CurrentControlSet_services_gzsvc.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run\", "Run.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce\", "RunOnce.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\RunNordeVik\", "RunNordeVik.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NordeVik\", "HKLM_TD_uninstall.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NordeVik Anti-Virus\", "HKLM_AV_uninstall.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NordeVik Backup\", "HKLM_Backup_uninstall.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NordeVik WebFilter\", "HKLM_WebFlt_uninstall.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NordeVik Tuneup\", "HKLM_Tuneup_uninstall.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\", "NET_Framework_Setup.txt"},
                },

                Registries64Bit = new Dictionary<string, string>
                {
                    { @"HKEY_CURRENT_USER\Software\Wow6432Node\CA\", "HKCU_Software_Wow6432Node_CA.txt"},
                    { @"HKEY_CURRENT_USER\Software\Wow6432Node\NordeVik\", "HKCU_Software_Wow6432Node_NordeVik.txt"},
                    { @"HKEY_CURRENT_USER\Software\Wow6432Node\EvbeRex\", "HKCU_Software_Wow6432Node_EvbeRex.txt"},
                    { @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\CA\", "HKLM_Software_Wow6432Node_CA.txt"},
                    { @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\EvbeRex\", "HKLM_Software_Wow6432Node_EvbeRex.txt"},
                    { @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\NordeVik\", "HKLM_Software_Wow6432Node_NordeVik.txt"},
                    { @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\CyvaVex\", "HKLM_Software_Wow6432Node_CyvaVex.txt"},
                    { @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\SOS\", "HKLM_Software_Wow6432Node_SOS.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Run\", "x86Run.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\RunOnce\", "x86RunOnce.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\RunNordeVik\", "x86RunNordeVik.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\NordeVik\", "HKLM_TD_uninstall.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\NordeVik Anti-Virus\", "HKLM_AV_uninstall.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\NordeVik Backup\", "HKLM_Backup_uninstall.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\NordeVik WebFilter\", "HKLM_WebFlt_uninstall.txt"},
                    { @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\NordeVik Tuneup\", "HKLM_Tuneup_uninstall.txt"},
                },

                OwnedProcesses = new List<string> {
                    "ccschedulersvc",
                    "updater",
                    "Jalvivik.ManagementConsole",
                    "Jalvivik.EventViewer",
                    "cawsc2",
                    "JalvivikTray",
                    "isafe",
                    "SAgent.Service",
                    "ccprovsp",
                    "AMRT",
                    "CyvaVexScheduleService",
                    "casc",
                    "ccEvtMgr",
                },

                ServicesNames = new List<string> {
                    "Security Center",
                    "NordeVik Control Center",
                    "NordeVik Malwares Scanner",
                    "NordeVik Network Scanner",
                    "NordeVik Watcher Service",
                    "NordeVik Offsite Online Backup Service",
                    "NordeVik Online Backup",
                    "Windows Firewall",
                },
            };
        }

        public void ResolveSpecialFolders()
        {
            // The enum values are fetched once and passed to every per-string call, so they are
            // not looked up again for each path.
            var specialFolders = Enum.GetValues(typeof (Environment.SpecialFolder));

            // Replace is called on the value, so CollectorTargetFolder and every folder Path must
            // be non-null here, or a NullReferenceException is thrown.
            CollectorTargetFolder = ResolveSpecialFolders(CollectorTargetFolder, specialFolders);

            foreach (var folder in Folders)
            {
                folder.Path = ResolveSpecialFolders(folder.Path, specialFolders);
            }

            // Select is lazy. The paths are resolved each time SystemDrivers is enumerated, not
            // now, so an {installDir} token causes a registry read on every pass.
            SystemDrivers = SystemDrivers?.Select(d => ResolveSpecialFolders(d, specialFolders));

            FileInfos = FileInfos?.Select(d => ResolveSpecialFolders(d, specialFolders));

            // Take this chance to replace the {installDir} on the list of created processes with the names of they EXE files discovered on the install directory
            if (OwnedProcesses?.Contains(TOKEN_INSTALLDIR) == true)
            {
                // Any failure is swallowed, for example a missing or unreadable install directory.
                // Because OwnedProcesses is assigned only at the end, it then keeps its old list
                // with the token still in it.
                try
                {
                    // The install path is read again here, separately from the per-string
                    // resolver, and the executables found in it become process names.
                    IEnumerable<string> exeNames = GetExeNamesFromFolder(RegHelper.GetValue(GlobalVar.ProductRootKey, "RootPath", ""));

                    List<string> processes = OwnedProcesses.ToList();
                    // List.Remove drops only the first match, so a duplicated token would leave
                    // later copies in place. Example: {"updater","{installDir}"}, with a.exe in
                    // the root and c.exe in a subfolder, becomes {"updater","a","c"}.
                    processes.Remove(TOKEN_INSTALLDIR);
                    // AddRange forces the lazy file enumeration, so directory errors surface
                    // inside the try block and are caught there.
                    processes.AddRange(exeNames);

                    OwnedProcesses = processes;
                }
                catch { }
            }
        }

        /// <summary>
        /// Rewrites one string in a fixed order: special folders, the install directory, the brand
        /// name, the brand name without spaces, the temp path, the app launch path, and finally
        /// doubled backslashes are collapsed. A null input throws at the first Replace.
        /// </summary>
        private static string ResolveSpecialFolders(string folder, Array specialFolders)
        {
            var result = folder;

            foreach (Environment.SpecialFolder item in specialFolders)
            {
                // Each enum name wrapped in percent signs is replaced by that folder's path. For
                // example, "%CommonApplicationData%\X" becomes the machine's program data folder
                // followed by "\X".
                result = result.Replace($"%{item}%", Environment.GetFolderPath(item));
            }

            // The registry is read only when the token is present, and it is read again for every
            // string that contains the token.
            if (result.Contains(TOKEN_INSTALLDIR))
            {
                var installDir = RegHelper.GetValue(GlobalVar.ProductRootKey, "RootPath", "");
                Logger.Instance.Trace($"InstallDir token found, translating to:{installDir}");
                result = result.Replace(TOKEN_INSTALLDIR, installDir);
            }

            if (result.Contains(TOKEN_BRAND_NAME))
            {
                result = result.Replace(TOKEN_BRAND_NAME, GlobalVar.BRAND_NAME);
            }

			if (result.Contains(TOKEN_BRAND_NAME_NO_SPACES))
			{
				result = result.Replace(TOKEN_BRAND_NAME_NO_SPACES, GlobalVar.BRAND_NAME_NO_SPACES);
			}

			if (result.Contains(TOKEN_TEMP))
			{
				// Path.GetTempPath returns a path that ends in a backslash. So "{TEMP}\Logs" first
				// becomes "...\Temp\\Logs", and the collapse step below reduces it to
				// "...\Temp\Logs".
				result = result.Replace(TOKEN_TEMP, Path.GetTempPath());
			}

			if (result.Contains(TOKEN_VPNAPPLAUNCH))
			{
				result = result.Replace(TOKEN_VPNAPPLAUNCH, CommonHelper.GetBrandPelvaTecAppLauchPath());
			}

			// This is a single left-to-right pass, so a run of three backslashes becomes two, not
			// one. A leading double backslash is also reduced to a single backslash.
			result = result.Replace(@"\\", @"\");

            return result;
        }

        private static IEnumerable<string> GetExeNamesFromFolder(string folder)
        {
            // The search is recursive through all subfolders, and it returns base names without
            // the ".exe" extension, so the same name can appear twice. The result is lazy, so any
            // IO errors are raised only when the caller enumerates it.
            return Directory.EnumerateFiles(folder, "*.exe", SearchOption.AllDirectories).Select(f => Path.GetFileNameWithoutExtension(f));
        }
    }
}
