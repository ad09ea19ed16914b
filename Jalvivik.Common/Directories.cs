/*
 * Builds the suite's folder paths: install-side folders hang off GetSuiteInstallFolder and
 * data-side ones off GetProductDataRootFolder or GetStoredDataFolder, both from the base class.
 * The getters only combine paths and touch nothing on disk; GetProductTemptFolder(true),
 * GetStoredDataTempFileName and Init create folders through CreateFolder. Init is the one place
 * that builds the whole data tree, so a folder left out of its list exists only once some caller
 * creates it.
 */
using System;
using System.IO;

namespace Jalvivik.Common
{
    /// <summary>
    /// The suite's folders: binaries under the install folder, data under the data folder (see
    /// Jalvivik.Common.Net35.Directories, which holds the roots and the log folders).
    /// </summary>
    public class Directories : Net35.Directories
    {
        #region Install folder
        /// <summary>The installed product's folder, as its installer records it; empty when nothing is installed.</summary>
        public static string GetRootInstallFolder()
        {
            // Reads the installer's InstallLocation under the product's uninstall key; a missing
            // key or value yields the empty default.
            return RegHelper.GetValue(GlobalVar.PRODUCT_UNINSTALL_ROOT_KEY, GlobalVar.InstallLocationRegKey, string.Empty);
        }

        /// <summary>
        /// Each install getter only appends a fixed name, e.g. a suite folder C:\S gives
        /// C:\S\AntiVirus; nothing checks that the folder exists or that the product is installed.
        /// </summary>
        public static string GetAntiVirusFolder() => Path.Combine(GetSuiteInstallFolder(), "AntiVirus");
        public static string GetBackupFolder() => Path.Combine(GetSuiteInstallFolder(), "Backup");
        public static string GetSOSBackupFolder() => Path.Combine(GetSuiteInstallFolder(), "SOS");
        public static string GetTuneupFolder() => Path.Combine(GetSuiteInstallFolder(), "Tuneup");
        public static string GetVPNFolder() => Path.Combine(GetSuiteInstallFolder(), "VPN");
        public static string GetWebFilterFolder() => Path.Combine(GetSuiteInstallFolder(), "WebFilter");
        public static string GetMalwarePluginFolder() => Path.Combine(GetSuiteInstallFolder(), "MalwarePlugin");
        public static string GetIDTheftPluginFolder() => Path.Combine(GetSuiteInstallFolder(), "IDTheft");
        public static string GetMyKidsPluginFolder() => Path.Combine(GetSuiteInstallFolder(), "MyKids");
        public static string GetWebrootInstallFolder() => Path.Combine(GetSuiteInstallFolder(), "Webroot");
        public static string GetPitStopSDKFolder() => Path.Combine(GetSuiteInstallFolder(), "PitStop");
        #endregion

        #region Data folder
        /// <summary>
        /// Both aliases return the data root itself, not a subfolder.
        /// </summary>
        public static string GetProductCommonRootFolder() => GetProductDataRootFolder();
        public static string GetLegacyStoredDataFolder() => GetProductDataRootFolder();
        public static string GetConfigFolder() => Path.Combine(GetProductDataRootFolder(), "Config");
        public static string GetAssetsFolder() => Path.Combine(GetProductDataRootFolder(), "Assets");
        public static string GetDatabasesFolder() => Path.Combine(GetProductDataRootFolder(), "Databases");
        public static string GetAntiVirusDataBaseFolder() => Path.Combine(GetDatabasesFolder(), "AntiVirus");
        /// <summary>
        /// Nested three deep: root\Databases\AntiVirus\Quarantine.
        /// </summary>
        public static string GetAntiVirusQuarantineFolder() => Path.Combine(GetAntiVirusDataBaseFolder(), "Quarantine");
        public static string GetBackupDatabaseFolder() => Path.Combine(GetDatabasesFolder(), "Backup");
        public static string GetTuneupDatabaseFolder() => Path.Combine(GetDatabasesFolder(), "Tuneup");
        public static string GetMyKidsPluginDatabaseFolder() => Path.Combine(GetDatabasesFolder(), "MyKids");
        public static string GetAutoTestsResultFolder() => Path.Combine(GetProductDataRootFolder(), "AutoTests");
        /// <summary>
        /// Temp under the stored-data folder, distinct from GetProductTemptFolder, which is Temp
        /// directly under the data root.
        /// </summary>
        public static string GetStoredDataTempFolder() => Path.Combine(GetStoredDataFolder(), "Temp");
        public static string GetSavedPacketsFolder() => Path.Combine(GetStoredDataFolder(), "SavedPackets");
        public static string GetEventViewerQueueFolder() => Path.Combine(GetProductDataRootFolder(), "Queues", "EventViewer");
        /// <summary>The queue a console watches: named after its exe, as the service's clients write to it (ExManagementConsoleServices.StartClients).</summary>
        public static string GetServerWatcherQueueFolder() => Path.Combine(GetProductDataRootFolder(), "Queues", Path.GetFileNameWithoutExtension(CommonHelper.GetSelfName()));

        /// <summary>The folder of a suite's product data (e.g. the info.json of its kept data).</summary>
        public static string GetProductDataFolder(string suiteText)
        {
            // A null suiteText becomes empty, which Path.Combine skips, so the result is
            // root\ProductData itself.
            return Path.Combine(GetProductDataRootFolder(), "ProductData", suiteText ?? string.Empty);
        }

        public static string GetProductTemptFolder(bool create = false)
        {
            string folder = Path.Combine(GetProductDataRootFolder(), "Temp");
            // With create set, the result is CreateFolder's return value, given after the folder
            // is made.
            return create ? CreateFolder(folder) : folder;
        }

        /// <summary>A new file name in the stored-data temp folder, e.g. "&lt;guid&gt;_Scam.png".</summary>
        public static string GetStoredDataTempFileName(string suffix, string extension)
        {
            // Creates the temp folder on every call and joins a 32-digit hex GUID (format N, no
            // hyphens) with suffix and extension as given, so the extension must carry its dot:
            // "_Scam" and ".png" give "<guid>_Scam.png".
            return Path.Combine(CreateFolder(GetStoredDataTempFolder()), Guid.NewGuid().ToString("N") + suffix + extension);
        }

        /// <summary>The language folder name (e.g. "en") that the product under regRoot is installed with.</summary>
        public static string GetLangugeFolderSuffix(string regRoot)
        {
            string lang = RegHelper.GetValue(regRoot, GlobalVar.LangRegVal, "");
            // A missing or empty Lang value falls back to LangHelper.DefaultLang.
            return string.IsNullOrEmpty(lang) ? LangHelper.DefaultLang : lang;
        }
        #endregion

        /// <summary>
        /// Creates the data folders. A failure is logged, and thrown again when throwOnError is set.
        /// </summary>
        public static void Init(bool throwOnError = true)
        {
            // One try wraps the whole loop, so the first folder that fails stops the creation of
            // every folder after it.
            try
            {
                // Parents come before their children, e.g. the stored-data folder before its Temp
                // and SavedPackets; the list also reaches Backup\Databases under the install
                // folder.
                foreach (var folder in new[]
                {
                    GetProductDataRootFolder(), GetStoredDataFolder(), GetStoredDataTempFolder(), GetSavedPacketsFolder(),
                    GetLoggerRootFolder(), GetStoredDataLogFolder(), GetConfigFolder(), Path.Combine(GetConfigFolder(), "Common"), GetAssetsFolder(), GetDatabasesFolder(),
                    GetAntiVirusDataBaseFolder(), GetAntiVirusQuarantineFolder(), GetBackupDatabaseFolder(), Path.Combine(GetBackupFolder(), "Databases"),
                    GetTuneupDatabaseFolder(), GetMyKidsPluginDatabaseFolder(), GetEventViewerQueueFolder(),
                    GetServerWatcherQueueFolder(), GetProductTemptFolder()
                })
                {
                    CreateFolder(folder);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                if (throwOnError)
                {
                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }
            }
        }
    }
}
