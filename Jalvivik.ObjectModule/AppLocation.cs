/*
 * Finds the install folders of browsers, Acrobat and Office, and lists programs started at sign-in
 * or registered as services, from the registry and the special folders. List readers go through
 * _readValues or _readSubKeyValues, which pass each raw command line to _add. _add reduces it with
 * ExecutablePath and keeps it when it is non-empty and, with existingOnly, present on disk. Folder
 * lookups go through _appPathFolder or _existingFolder. A missing key or folder, or a caught
 * exception, gives an empty string or list. Failures are logged as warnings, so an unreadable Run
 * key or Startup folder does not stop the others.
 */
using Jalvivik.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// Where well-known applications and auto-started programs live on this machine, read from the
    /// registry and the special folders. A location that cannot be found gives an empty string.
    /// </summary>
    public static class AppLocation
    {
        /// <summary>
        /// A program named by a registry value: the key, the value name and the program path.
        /// </summary>
        public class RegsitryItem
        {
            /// <summary>
            /// The full key path, starting with the hive name from RegistryKey.Name, such as
            /// HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run.
            /// </summary>
            public string Key;
            /// <summary>
            /// The value name for Run and RunOnce entries; for subkey lists it is the fixed value
            /// read, "" (default) or "ImagePath".
            /// </summary>
            public string Name;
            /// <summary>
            /// The executable resolved by ExecutablePath, not the raw command line with its
            /// arguments.
            /// </summary>
            public string AppPath;
        }

        /// <summary>
        /// App Paths and Services are read only under HKEY_LOCAL_MACHINE; Run and RunOnce are read
        /// under both the machine and the current user.
        /// </summary>
        private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        #region Applications
        /// <summary>
        /// Tries the Reader executable first and falls back to Acrobat; either way the result is a
        /// folder, not a file.
        /// </summary>
        public static string AdobeAcrobatPath()
        {
            string path = _appPathFolder("AcroRd32.exe");
            return !string.IsNullOrEmpty(path) ? path : _appPathFolder("Acrobat.exe");
        }

        /// <summary>
        /// The folder of the Office application registered under the ProgID (e.g. "Word.Application").
        /// </summary>
        public static string OfficeApplicationPaths(string progID)
        {
            try
            {
                // progKey is null when the ProgID is not registered, and the null-conditional read
                // then gives an empty clsid.
                using (RegistryKey progKey = Registry.ClassesRoot.OpenSubKey(progID + @"\CLSID"))
                {
                    string clsid = progKey?.GetValue("") as string;
                    if (string.IsNullOrEmpty(clsid))
                    {
                        return string.Empty;
                    }
                    using (RegistryKey serverKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\LocalServer32"))
                    {
                        // LocalServer32's default value is a command line, for example
                        // "\"C:\Apps\Word\WINWORD.EXE\" /Automation", which becomes the file
                        // C:\Apps\Word\WINWORD.EXE and then the folder C:\Apps\Word.
                        return _folderOf(ExecutablePath(serverKey?.GetValue("") as string));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn($"AppLocation OfficeApplicationPaths {progID} - {ex.Message}");
            }
            return string.Empty;
        }

        public static string MSEdgePath()
        {
            // Only checks that this fixed folder exists; no registry entry or executable is looked
            // up.
            return _existingFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SystemApps", "Microsoft.MicrosoftEdge_8wekyb3d8bbwe"));
        }

        public static string MSEdgeChromiumPath()
        {
            return _existingFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application"));
        }

        public static string MSEdgeWebViewPath()
        {
            return _existingFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application"));
        }

        public static string ChromePath()
        {
            return _appPathFolder("chrome.exe");
        }

        public static string IExplorerPath()
        {
            string path = _appPathFolder("IEXPLORE.EXE");
            // When App Paths has no entry, falls back to the Internet Explorer folder under
            // Program Files, if it exists.
            return !string.IsNullOrEmpty(path) ? path : _existingFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Internet Explorer"));
        }

        public static string FireFoxPath()
        {
            return _appPathFolder("firefox.exe");
        }

        public static string OperaPath()
        {
            string path = _appPathFolder("opera.exe");
            return !string.IsNullOrEmpty(path) ? path : _existingFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Opera"));
        }
        #endregion

        #region Auto-started programs
        /// <summary>
        /// The files in the user's and the common Startup folders.
        /// </summary>
        public static List<string> GetStartupApps()
        {
            List<string> apps = new List<string>();
            // The per-user folder is read first, so its files come before the common ones in the
            // result.
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
            {
                try
                {
                    string path = Environment.GetFolderPath(folder);
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                    {
                        // Lists only the folder's top level, with full paths; shortcuts are
                        // returned as they are, not resolved to their targets.
                        apps.AddRange(Directory.GetFiles(path));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warn($"AppLocation GetStartupApps {folder} - {ex.Message}");
                }
            }
            return apps;
        }

        /// <summary>
        /// The programs of the Run and RunOnce keys of the machine and the user. With existingOnly,
        /// only programs whose file exists.
        /// </summary>
        public static List<RegsitryItem> GetRunRunOnceApps(bool existingOnly)
        {
            // Four reads in this order: machine Run, machine RunOnce, user Run, user RunOnce. A
            // program listed in more than one key appears once for each.
            List<RegsitryItem> items = new List<RegsitryItem>();
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (string key in new[] { RunKey, RunOnceKey })
                {
                    _readValues(root, key, existingOnly, items);
                }
            }
            return items;
        }

        /// <summary>
        /// The programs registered under App Paths (each subkey's default value).
        /// </summary>
        public static List<RegsitryItem> GetAppPaths(bool existingOnly)
        {
            return _readSubKeyValues(AppPathsKey, "", existingOnly);
        }

        /// <summary>
        /// The image of every service (ImagePath of each service key).
        /// </summary>
        public static List<RegsitryItem> GetServicesImagePath(bool existingOnly)
        {
            // Services whose key has no ImagePath give a null command line, and _add drops them.
            return _readSubKeyValues(ServicesKey, "ImagePath", existingOnly);
        }
        #endregion

        /// <summary>
        /// The program of a command line: the quoted part, or the text up to ".exe", with
        /// environment variables and the \SystemRoot\ and \??\ prefixes resolved.
        /// </summary>
        public static string ExecutablePath(string commandLine)
        {
            // Null, empty or blank input gives an empty string, which every caller treats as not
            // found.
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return string.Empty;
            }
            // Variables are expanded before the quote and ".exe" search. For example,
            // "%SystemRoot%\system32\svchost.exe -k netsvcs" becomes
            // "C:\Windows\system32\svchost.exe -k netsvcs" and is then cut to
            // "C:\Windows\system32\svchost.exe".
            string path = Environment.ExpandEnvironmentVariables(commandLine.Trim());
            if (path.StartsWith("\""))
            {
                int end = path.IndexOf('"', 1);
                // With a closing quote, the text between the quotes is kept; without one,
                // everything after the opening quote is kept.
                path = end > 0 ? path.Substring(1, end - 1) : path.Substring(1);
            }
            else
            {
                // Takes the first ".exe", ignoring case. A command line with no ".exe", such as a
                // driver's .sys path, stays whole, arguments included.
                int exe = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (exe > 0)
                {
                    path = path.Substring(0, exe + 4);
                }
            }
            if (path.StartsWith(@"\??\"))
            {
                // Drops the four-character \??\ prefix that native paths in service entries carry,
                // leaving a path such as C:\....
                path = path.Substring(4);
            }
            if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            {
                // "\SystemRoot\" is 12 characters long, so "\SystemRoot\System32\drivers\a.sys"
                // becomes the Windows folder combined with "System32\drivers\a.sys".
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), path.Substring(12));
            }
            else if (path.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
            {
                // A path relative to the Windows folder, as some service images are written, is
                // rooted there.
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), path);
            }
            return path;
        }

        private static void _readValues(RegistryKey root, string key, bool existingOnly, List<RegsitryItem> items)
        {
            try
            {
                // The key is opened read-only; a missing key gives null and nothing is added.
                using (RegistryKey regKey = root.OpenSubKey(key))
                {
                    if (regKey == null)
                    {
                        return;
                    }
                    foreach (string name in regKey.GetValueNames())
                    {
                        // Values that are not strings, such as DWORDs, give null here and are
                        // dropped by _add.
                        _add(items, root.Name + "\\" + key, name, regKey.GetValue(name) as string, existingOnly);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn($"AppLocation read {key} - {ex.Message}");
            }
        }

        private static List<RegsitryItem> _readSubKeyValues(string key, string valueName, bool existingOnly)
        {
            List<RegsitryItem> items = new List<RegsitryItem>();
            // One try covers the whole loop, so an exception on one subkey ends the list there
            // while keeping the items already added.
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (regKey == null)
                    {
                        return items;
                    }
                    foreach (string subKeyName in regKey.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = regKey.OpenSubKey(subKeyName))
                        {
                            // subKey can be null if the subkey disappeared after it was listed;
                            // its null value is then dropped by _add.
                            _add(items, regKey.Name + "\\" + subKeyName, valueName, subKey?.GetValue(valueName) as string, existingOnly);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn($"AppLocation read {key} - {ex.Message}");
            }
            return items;
        }

        private static void _add(List<RegsitryItem> items, string key, string name, string commandLine, bool existingOnly)
        {
            string path = ExecutablePath(commandLine);
            // File.Exists is false for a folder or an inaccessible path, so with existingOnly
            // those entries are left out as well.
            if (string.IsNullOrEmpty(path) || (existingOnly && !File.Exists(path)))
            {
                return;
            }
            items.Add(new RegsitryItem() { Key = key, Name = name, AppPath = path });
        }

        private static string _appPathFolder(string exeName)
        {
            try
            {
                // Only the machine's App Paths entry for the executable name is read; the default
                // value there is the executable's full path.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(AppPathsKey + "\\" + exeName))
                {
                    return _folderOf(ExecutablePath(regKey?.GetValue("") as string));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn($"AppLocation {exeName} - {ex.Message}");
            }
            return string.Empty;
        }

        private static string _folderOf(string filePath)
        {
            // GetDirectoryName gives null for a root path, which is mapped to an empty string.
            return string.IsNullOrEmpty(filePath) ? string.Empty : (Path.GetDirectoryName(filePath) ?? string.Empty);
        }

        private static string _existingFolder(string path)
        {
            // Returns the given folder itself when it exists, otherwise an empty string.
            return Directory.Exists(path) ? path : string.Empty;
        }
    }
}
