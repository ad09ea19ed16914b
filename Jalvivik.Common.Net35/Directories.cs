using System;
using System.Configuration;
using System.IO;

namespace Jalvivik.Common.Net35
{
    /// <summary>
    /// The suite's folders. The install folder is where the running exe lies unless the setting
    /// "InstallFolder" names another; the data folder (logs, stored data, databases) is
    /// ProgramData\Jalvivik on Windows and &lt;install folder&gt;\ProgramData elsewhere unless the
    /// setting "DataFolder" names another. A setting is read from the environment variable
    /// JALVIVIK_&lt;name&gt;, else from the exe's appSettings. Jalvivik.Common.Directories derives from this class.
    /// </summary>
    public class Directories
    {
        /// <summary>
        /// An environment value wins over appSettings, and an empty one counts as unset. %VAR%
        /// references in the result are expanded. Null means neither source gave a value.
        /// </summary>
        public static string GetSetting(string name)
        {
            string value = Environment.GetEnvironmentVariable("JALVIVIK_" + name);
            if (string.IsNullOrEmpty(value))
            {
                try
                {
                    value = ConfigurationManager.AppSettings[name];
                }
                catch (Exception)
                {
                    // no config file
                }
            }

            return string.IsNullOrEmpty(value) ? null : Environment.ExpandEnvironmentVariables(value);
        }

        public static string GetSuiteInstallFolder()
        {
            // BaseDirectory ends with a separator. Trimming it gives a folder path without one, in
            // the same form as the setting.
            return GetSetting("InstallFolder") ?? AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static string GetProductDataRootFolder(bool create = false)
        {
            // Win32NT covers every NT-based Windows. Any other platform keeps its data under the
            // install folder.
            string folder = GetSetting("DataFolder") ?? (Environment.OSVersion.Platform == PlatformID.Win32NT
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GlobalVar.ProgramDataFolder)
                : Path.Combine(GetSuiteInstallFolder(), "ProgramData"));
            // Only the root is created here. The StoredData and Logs getters never create their
            // folders.
            return create ? CreateFolder(folder) : folder;
        }

        protected static string CreateFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            return folder;
        }

        public static string GetStoredDataFolder()
        {
            return Path.Combine(GetProductDataRootFolder(), "StoredData");
        }

        public static string GetLoggerRootFolder()
        {
            return Path.Combine(GetProductDataRootFolder(), "Logs");
        }

        public static string GetStoredDataLogFolder()
        {
            return Path.Combine(GetStoredDataFolder(), "Logs");
        }
    }
}
