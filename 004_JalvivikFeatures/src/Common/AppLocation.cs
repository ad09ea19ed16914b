using Jalvivik.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalvivik.Features.Common
{
    /// <summary>
    /// Finds where applications live from what Windows records about them: the App Paths entries, the
    /// COM registration of Office's programs, the Run/RunOnce values, the startup folders and the
    /// services' image paths. Folder lookups give an empty string when the application is not there.
    /// </summary>
    public static class AppLocation
    {
        /// <summary>
        /// One application found in the registry: its entry name, the key it was read from and its file.
        /// </summary>
        public class RegsitryItem
        {
            public string Name { get; set; }
            public string RegKey { get; set; }
            public string AppPath { get; set; }
        }

        private const string _appPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
        private const string _runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string _runOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string _servicesKey = @"SYSTEM\CurrentControlSet\Services";

        /// <summary>
        /// The file a command line starts: e.g. "\"C:\\A B\\x.exe\" /s" gives C:\A B\x.exe, and
        /// \SystemRoot\ and \??\ prefixes of service image paths are resolved.
        /// </summary>
        private static string _fileFromCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return string.Empty;

            string cmd = Environment.ExpandEnvironmentVariables(command.Trim());

            if (cmd.StartsWith("\""))
            {
                int end = cmd.IndexOf('"', 1);
                cmd = end > 0 ? cmd.Substring(1, end - 1) : cmd.Trim('"');
            }
            else
            {
                int exe = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (exe > 0)
                    cmd = cmd.Substring(0, exe + 4);
                else if (cmd.Contains(' '))
                    cmd = cmd.Substring(0, cmd.IndexOf(' '));
            }

            if (cmd.StartsWith(@"\??\"))
                cmd = cmd.Substring(4);

            if (cmd.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), cmd.Substring(12));
            else if (cmd.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
                cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), cmd);

            return cmd;
        }

        private static string _folderOf(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                    return Path.GetDirectoryName(filePath);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"AppLocation - Error reading {filePath} - " + ex.Message);
            }

            return string.Empty;
        }

        private static string _getDefaultValue(RegistryKey root, string subKey)
        {
            try
            {
                using (var key = root.OpenSubKey(subKey))
                {
                    return key?.GetValue(string.Empty) as string ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"AppLocation - Error reading {subKey} - " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Folder of the program that App Paths registers under exeName (machine first, then user).
        /// </summary>
        private static string _appPathFolder(string exeName)
        {
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                string folder = _folderOf(_fileFromCommand(_getDefaultValue(root, Path.Combine(_appPathsKey, exeName))));
                if (!string.IsNullOrEmpty(folder))
                    return folder;
            }

            return string.Empty;
        }

        private static List<RegsitryItem> _getValues(RegistryKey root, string subKey, bool existingOnly)
        {
            var items = new List<RegsitryItem>();

            try
            {
                using (var key = root.OpenSubKey(subKey))
                {
                    if (key == null)
                        return items;

                    foreach (var name in key.GetValueNames())
                    {
                        string path = _fileFromCommand(key.GetValue(name) as string);
                        if (string.IsNullOrEmpty(path) || (existingOnly && !File.Exists(path)))
                            continue;

                        items.Add(new RegsitryItem { Name = name, RegKey = root.Name + "\\" + subKey, AppPath = path });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"AppLocation - Error reading {subKey} - " + ex.Message);
            }

            return items;
        }

        /// <summary>
        /// One item per subkey of root\subKey, with the file its valueName holds (the default value
        /// when valueName is empty).
        /// </summary>
        private static List<RegsitryItem> _getSubKeysValue(RegistryKey root, string subKey, string valueName, bool existingOnly)
        {
            var items = new List<RegsitryItem>();

            try
            {
                using (var key = root.OpenSubKey(subKey))
                {
                    if (key == null)
                        return items;

                    foreach (var name in key.GetSubKeyNames())
                    {
                        using (var sub = key.OpenSubKey(name))
                        {
                            string path = _fileFromCommand(sub?.GetValue(valueName) as string);
                            if (string.IsNullOrEmpty(path) || (existingOnly && !File.Exists(path)))
                                continue;

                            items.Add(new RegsitryItem { Name = name, RegKey = root.Name + "\\" + subKey + "\\" + name, AppPath = path });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"AppLocation - Error reading {subKey} - " + ex.Message);
            }

            return items;
        }

        public static string AdobeAcrobatPath()
        {
            string folder = _appPathFolder("Acrobat.exe");
            return string.IsNullOrEmpty(folder) ? _appPathFolder("AcroRd32.exe") : folder;
        }

        /// <summary>
        /// Folder of the Office program registered for progId (e.g. "Word.Application"): ProgID, then
        /// its CLSID's LocalServer32.
        /// </summary>
        public static string OfficeApplicationPaths(string progId)
        {
            string clsid = _getDefaultValue(Registry.ClassesRoot, progId + @"\CLSID");
            if (string.IsNullOrEmpty(clsid))
                return string.Empty;

            return _folderOf(_fileFromCommand(_getDefaultValue(Registry.ClassesRoot, @"CLSID\" + clsid + @"\LocalServer32")));
        }

        public static string MSEdgePath()
        {
            return _appPathFolder("MicrosoftEdge.exe");
        }

        public static string MSEdgeChromiumPath()
        {
            return _appPathFolder("msedge.exe");
        }

        public static string MSEdgeWebViewPath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\EdgeWebView\Application");
            return Directory.Exists(folder) ? folder : string.Empty;
        }

        public static string ChromePath()
        {
            return _appPathFolder("chrome.exe");
        }

        public static string IExplorerPath()
        {
            return _appPathFolder("IEXPLORE.EXE");
        }

        public static string FireFoxPath()
        {
            return _appPathFolder("firefox.exe");
        }

        public static string OperaPath()
        {
            return _appPathFolder("opera.exe");
        }

        /// <summary>
        /// The files in the user's and the common startup folders.
        /// </summary>
        public static List<string> GetStartupApps()
        {
            var apps = new List<string>();

            foreach (var folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
            {
                try
                {
                    string path = Environment.GetFolderPath(folder);
                    if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                        continue;

                    apps.AddRange(Directory.GetFiles(path).Where(f => !string.Equals(Path.GetFileName(f), "desktop.ini", StringComparison.OrdinalIgnoreCase)));
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error($"AppLocation GetStartupApps {folder} - Error - " + ex.Message);
                }
            }

            return apps;
        }

        /// <summary>
        /// The programs the Run and RunOnce keys (machine and user) start; existingOnly drops files
        /// that are not there.
        /// </summary>
        public static List<RegsitryItem> GetRunRunOnceApps(bool existingOnly)
        {
            var items = new List<RegsitryItem>();

            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                items.AddRange(_getValues(root, _runKey, existingOnly));
                items.AddRange(_getValues(root, _runOnceKey, existingOnly));
            }

            return items;
        }

        /// <summary>
        /// Every program App Paths registers (machine and user).
        /// </summary>
        public static List<RegsitryItem> GetAppPaths(bool existingOnly)
        {
            var items = new List<RegsitryItem>();

            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                items.AddRange(_getSubKeysValue(root, _appPathsKey, string.Empty, existingOnly));
            }

            return items;
        }

        /// <summary>
        /// The image file of every registered service.
        /// </summary>
        public static List<RegsitryItem> GetServicesImagePath(bool existingOnly)
        {
            return _getSubKeysValue(Registry.LocalMachine, _servicesKey, "ImagePath", existingOnly);
        }
    }
}
