/*
 * Collects the suite's constants in a class derived from Net35.GlobalVar, so one name reaches both
 * sets. Most strings are built at compile time from BRAND_NAME and BRAND_NAME_NO_SPACES, so the
 * brand carries through registry keys, uninstall keys, event names and the installer service
 * description together. Only bDevBuild, ScamOverviewPageEnabled and VPNTimeNotReady are fields;
 * ProductType is read from ExManagementConsoleServices on each access, and IsUIComponent decides
 * from the running executable's name.
 */
using System;
using System.IO;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.Common
{
    /// <summary>
    /// The suite's constants: registry roots and values, binaries, services, named events, brand
    /// strings. The names that Jalvivik.Common.Net35 reads as well stand in its GlobalVar, from
    /// which this class derives.
    /// </summary>
    public class GlobalVar : Net35.GlobalVar
    {
        #region Brand
        /// <summary>
        /// These alias the base brand constants. As const values they are copied into every
        /// assembly that uses them at build time, so a changed brand reaches another assembly only
        /// when that assembly is rebuilt.
        /// </summary>
        public const string PRODUCT_NAME = BRAND_NAME;
        public const string OVERALL_BRAND_NAME = BRAND_NAME;
        public const string OVERALL_BRAND_NAME_NO_SPACES = BRAND_NAME_NO_SPACES;
        public const string OVERALL_BRAND_NAME_WITHSPACES = BRAND_NAME;
        public const string OVERALL_BRAND_SITE_URL = "http://127.0.0.1/";
        public const string HardCodedNordeVikCompanyName = "NordeVik";
        public const string HardCodedNordeVikCompanyNameNoSpaces = "NordeVik";
        public const string GENERAL_SUPPORT_EMAIL = "support@localhost";
        public const string GENERAL_HELP_URL = "http://127.0.0.1/help";
        public const string NoReplyEmailSender = "noreply@localhost";
        /// <summary>
        /// Begins with a backslash: joining it with Path.Combine would drop the path before it,
        /// since a segment starting with a backslash counts as rooted, so it fits plain
        /// concatenation.
        /// </summary>
        public const string IntallFolderSuffix = @"\" + BRAND_NAME_NO_SPACES;
        public const string ProductID = BRAND_NAME_NO_SPACES;
        public const string Dev_Build_String_Identifier = "DEV";
        public const string CDLPMinorVersion = "14.0";
        public const string ConfigTNGVersion = "1.0";
        /// <summary>
        /// The braces read as a format item, so text holding this token can't go through
        /// string.Format unescaped.
        /// </summary>
        public const string LangCodePlaceholder = "{LANG}";
        public const string _any_ = "*";
        public const string Device = "Device";
        public const string ManualSync = "ManualSync";
        public const string ReservedToken = "__";
        public const string WTPIMPNotificationMark = "WTPIPM";
        public const string SrvPrioirtyMark = "aaaa";
        public const string MALWARE_PLUGIN_MALWARENAME = "MalwarePlugin";
        public const string LocationServicesAccessIsRequiredIPMID = "LocationServicesAccessIsRequired";
        public const string ShowModalIPM = "ShowModalIPM";
        public const string ShowTrayIPM = "ShowTrayIPM";
        public const string ShowSingleInstanceTrayModalIPM = "ShowSingleInstanceTrayModalIPM";
        public const string TD_SECURITY_TOKEN = "JalvivikCallbacksSubscriber";
        /// <summary>
        /// Carries its leading dot, so it can be appended straight to a file name.
        /// </summary>
        public const string SchedulerJobExt = ".taskdb";

        /// <summary>Key material of CryptoHelper for the folder watcher's packet files (mixed with the machine key).</summary>
        public const string _pwd = "Jalvivik.FolderWatcher";
        /// <summary>
        /// This pair differs from the password and salt CryptoHelperOnce keys itself with, so the
        /// two helpers get different CreateW input.
        /// </summary>
        public const string _salt = "Jalvivik.FolderWatcher.Salt";

        /// <summary>
        /// Mutable statics, held per process and AppDomain, with no locking: a change made in one
        /// process is not seen by another.
        /// </summary>
        public static bool bDevBuild = false;
        public static bool ScamOverviewPageEnabled = true;
        #endregion

        #region Numbers
        public const int ROIPeriod = 30;
        public const int BackupOverviewOverLastXDays = 30;
        public const int SecureIntervalFactorDays = 2;
        public const int Max_Packet_List_Length = 500;
        public const int Max_Remediation_Packet_List_Length = 500;
        /// <summary>
        /// 10 × 60 × 1000 = 600000 ms, ten minutes.
        /// </summary>
        public const int BackupProductDataTimeoutMS = 10 * 60 * 1000;
        // .NET Framework release keys (registry value "Release").
        public const int DotNETFramework_4_6_2 = 394802;
        /// <summary>
        /// Release values grow with each framework release, so a check against one of these keys
        /// with &gt;= accepts that version and any later one.
        /// </summary>
        public const int DotNETFramework_4_8 = 528040;
        /// <summary>
        /// DateTime can't be const, hence static readonly; DateTime.MinValue equals
        /// default(DateTime), so an unset DateTime compares equal to this field.
        /// </summary>
        public static readonly DateTime VPNTimeNotReady = DateTime.MinValue;

        public static class Minutes
        {
            public const int OneHour = 60;
        }

        public static class Hours
        {
            /// <summary>
            /// 30 × 24 = 720 hours; ThreeMonths is 3 × 720 = 2160.
            /// </summary>
            public const int OneMonth = 30 * 24;
            public const int ThreeMonths = 3 * OneMonth;
        }
        #endregion

        #region Binaries
        public const string MangementConsoleName = "Jalvivik.ManagementConsole.exe";
        public const string MangementConsoleExeBackupName = "Jalvivik.ManagementConsole.Backup.exe";
        public const string MangementConsoleExeTuneupName = "Jalvivik.ManagementConsole.Tuneup.exe";
        public const string ReporterConsoleName = "Jalvivik.Reporter.exe";
        public const string MessengerName = "Jalvivik.Messanger.exe";
        public const string TrayBinName = "Jalvivik.Tray.exe";
        /// <summary>
        /// JalvivikUtilityName aliases the base UtilityAppName, and ToolUtilityName aliases
        /// JalvivikUtilityExName, so each of these file names has two constants.
        /// </summary>
        public const string JalvivikUtilityName = UtilityAppName;
        public const string JalvivikUtilityExName = "JalvivikUtilityEx.exe";
        public const string ToolUtilityName = JalvivikUtilityExName;
        public const string UninstallExeName = "Uninstall.exe";
        public const string WRTDBridgeDllName = "WRTDBridge.dll";
        public const string PureVPNAppName = "PureVPN.exe";
        /// <summary>
        /// Aliases the constant above; both give the same file name.
        /// </summary>
        public const string PelvaTecAppName = PureVPNAppName;
        public const string ExternalPropFile = "ExternalPropFile";
        #endregion

        #region Services
        /// <summary>
        /// Composed from the brand, so it follows a brand change.
        /// </summary>
        public const string INSTALLER_SRV_DESCRIPTION = BRAND_NAME + " Installer Service";
        public const string WATCHER_SRV_NAME = "JalvivikWatcherSrv";
        public const string MileroSRVNAME = "MileroBackupSrv";
        public const string SOSOFFLINESRVNAME = "SOSOfflineBackupSrv";
        /// <summary>
        /// The Windows service name of the Program Compatibility Assistant.
        /// </summary>
        public const string ProgramCompatibilityAssistantSrvName = "PcaSvc";
        #endregion

        #region Named events
        /// <summary>
        /// The Global\ prefix puts these events in the kernel's global namespace, where a service
        /// in session 0 and processes in user sessions open the same object. REQUEST_STOP_SERVICE
        /// holds a {0} slot to fill with string.Format.
        /// </summary>
        public const string REQUEST_STOP_SERVICE = "Global\\" + BRAND_NAME_NO_SPACES + "_REQUEST_STOP_{0}";
        public const string REQUEST_STOP_MESSENGER = "Global\\" + BRAND_NAME_NO_SPACES + "_REQUEST_STOP_MESSENGER";
        /// <summary>
        /// Names ending in an underscore are prefixes; the caller appends a suffix to finish the
        /// event name.
        /// </summary>
        public const string REQUEST_TERMINATE_EVENT_VIEWER = "Global\\" + BRAND_NAME_NO_SPACES + "_REQUEST_TERMINATE_EVENT_VIEWER_";
        public const string EVENT_VIEWER_READY_EVENT = "Global\\" + BRAND_NAME_NO_SPACES + "_EVENT_VIEWER_READY_";
        public const string EVENT_VIEWER_READY_EVENT_RESPONSE = "Global\\" + BRAND_NAME_NO_SPACES + "_EVENT_VIEWER_READY_RESPONSE_";
        public const string INSTALL_SRV_EXECUTENOW_EVENT = "Global\\" + BRAND_NAME_NO_SPACES + "_INSTALL_SRV_EXECUTENOW";
        public const string SETUP_RUNNING_EVENT = "Global\\" + BRAND_NAME_NO_SPACES + "_SETUP_RUNNING";
        public const string TRAY_LAUNCHEVIEWER_EVENT = "Global\\" + BRAND_NAME_NO_SPACES + "_TRAY_LAUNCHEVIEWER_";
        /// <summary>
        /// Without Global\, these names resolve in the session-local namespace of the process that
        /// opens them, so each user session gets its own set.
        /// </summary>
        public const string TRAY_PROTECTION_IS_DISABLED_EVENT = BRAND_NAME_NO_SPACES + "_TRAY_PROTECTION_IS_DISABLED";
        public const string TRAY_PROTECTION_IS_ENABLED_EVENT = BRAND_NAME_NO_SPACES + "_TRAY_PROTECTION_IS_ENABLED";
        public const string TRAY_SHOWATTENNEEDED_EVENT = BRAND_NAME_NO_SPACES + "_TRAY_SHOWATTENNEEDED";
        public const string TRAY_SHOWNOTSECURED_EVENT = BRAND_NAME_NO_SPACES + "_TRAY_SHOWNOTSECURED";
        public const string TRAY_SHOWSECURED_EVENT = BRAND_NAME_NO_SPACES + "_TRAY_SHOWSECURED";
        #endregion

        #region Registry keys
        /// <summary>
        /// Paths below a hive; the hive is picked where the key is opened. Subkeys are built by
        /// concatenation with a backslash, e.g. SOFTWARE\&lt;brand&gt;\AntiVirus\Exclusions\Files.
        /// </summary>
        public const string ProductRootKey = @"SOFTWARE\" + BRAND_NAME_NO_SPACES;
        public const string AntiVirusRootKey = ProductRootKey + @"\AntiVirus";
        public const string AntiVirusAVCRootKey = AntiVirusRootKey + @"\AVC";
        public const string AntiVirusScannerRootKey = AntiVirusRootKey + @"\Scanner";
        public const string AntiVirusExcludedDirectoryTree = AntiVirusRootKey + @"\Exclusions\Directories";
        public const string AntiVirusExcludedFilesTree = AntiVirusRootKey + @"\Exclusions\Files";
        public const string AntiVirusExcludedExtensionTree = AntiVirusRootKey + @"\Exclusions\Extensions";
        public const string SchedulerRootKey = ProductRootKey + @"\Scheduler";
        public const string BackupRootKey = ProductRootKey + @"\Backup";
        public const string RestoreRootKey = ProductRootKey + @"\Restore";
        public const string TuneupRootKey = ProductRootKey + @"\Tuneup";
        public const string TuneupSARootKey = ProductRootKey + @"\TuneupSA";
        public const string VulnerabilityRootKey = ProductRootKey + @"\Vulnerability";
        public const string VPNRootKey = ProductRootKey + @"\VPN";
        public const string MyKidsRootKey = ProductRootKey + @"\MyKids";
        public const string WebFilterRootKey = ProductRootKey + @"\WebFilter";
        public const string ScamRootKey = ProductRootKey + @"\Scam";
        public const string MalwarePluginRootKey = ProductRootKey + @"\MalwarePlugin";
        /// <summary>
        /// Both hang off CurrVersionRootKey from the base class.
        /// </summary>
        public const string RunRootKey = CurrVersionRootKey + @"\Run";
        public const string RunOnceRootKey = CurrVersionRootKey + @"\RunOnce";
        public const string SupportSrvRunRootKey = ProductRootKey + @"\SupportSrv\Run";
        /// <summary>
        /// Windows keeps boot-time pending file rename operations under this key.
        /// </summary>
        public const string PendingRebootRegKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        public const string AccessToLocationServicesIsRequiredIPMRegPath = "AccessToLocationServicesIsRequiredIPM";
        public const string SDKTypeRegKey = "SDKType";

        /// <summary>
        /// Ends in a backslash so product names join by concatenation: each PRODUCT_UNINSTALL key
        /// is Uninstall\ followed by the brand and an optional suffix.
        /// Directories.GetRootInstallFolder reads PRODUCT_UNINSTALL_ROOT_KEY.
        /// </summary>
        private const string UninstallRootKey = CurrVersionRootKey + @"\Uninstall\";
        public const string PRODUCT_UNINSTALL_ROOT_KEY = UninstallRootKey + BRAND_NAME_NO_SPACES;
        public const string PRODUCT_UNINSTALL_AM_KEY = UninstallRootKey + BRAND_NAME_NO_SPACES + "AM";
        public const string PRODUCT_UNINSTALL_BACKUP_KEY = UninstallRootKey + BRAND_NAME_NO_SPACES + "Backup";
        public const string PRODUCT_UNINSTALL_BACKUPSA_KEY = UninstallRootKey + BRAND_NAME_NO_SPACES + "BackupSA";
        public const string PRODUCT_UNINSTALL_TUNEUP_KEY = UninstallRootKey + BRAND_NAME_NO_SPACES + "Tuneup";
        public const string PRODUCT_UNINSTALL_TUNEUPSA_KEY = UninstallRootKey + BRAND_NAME_NO_SPACES + "TuneupSA";
        public const string PRODUCT_UNINSTALL_VPN_KEY = UninstallRootKey + BRAND_NAME_NO_SPACES + "VPN";
        public const string PRODUCT_UNINSTALL_WEBFLT_KEY = UninstallRootKey + BRAND_NAME_NO_SPACES + "WebFlt";
        #endregion

        #region Registry values
        /// <summary>
        /// Value names, not paths: each is read under some key at run time, as
        /// Directories.GetLangugeFolderSuffix reads LangRegVal under its regRoot.
        /// </summary>
        public const string ActivationCodeRegKey = "ActivationCode";
        public const string AutoTestIPMModalRegKeyName = "AutoTestIPMModal";
        public const string AutoTestIPMTrayRegKeyName = "AutoTestIPMTray";
        public const string AutoTestIPMUIRegKeyName = "AutoTestIPMUI";
        public const string AVCEnableRegVal = "AVCEnable";
        public const string BackupPolicyRegVal = "BackupPolicy";
        public const string BrandRegVal = "Brand";
        public const string BuildTypeRegVal = "BuildType";
        public const string ControlCenterPostInstallTasksCompleted = "PostInstallTasksCompleted";
        /// <summary>
        /// Unlike most value names, this one, like RunCoverupRegVal, carries the brand prefix.
        /// </summary>
        public const string CUUserLogonRegVal = BRAND_NAME_NO_SPACES + "UserLogon";
        public const string DebugPkgUpgrade = "DebugPkgUpgrade";
        public const string DebugProductUpgrade = "DebugProductUpgrade";
        public const string DebugUpgradeRequest = "DebugUpgradeRequest";
        public const string DisplayNameRegVal = "DisplayName";
        public const string DisplayVersionRegVal = "DisplayVersion";
        public const string DynamicFeatures = "DynamicFeatures";
        public const string EventsAggregationIntervalSecRegVal = "EventsAggregationIntervalSec";
        public const string EventViewerForceWPFToastsRegVal = "EventViewerForceWPFToasts";
        public const string EventViewerSessionIdentifierRegVal = "EventViewerSession";
        public const string IdleTimeDelta = "IdleTimeDelta";
        public const string InitialQuickScanDoneRegVal = "InitialQuickScanDone";
        public const string InstallLocationRegKey = "InstallLocation";
        public const string InstallTimeRegVal = "InstallTime";
        public const string LangRegVal = "Lang";
        public const string LastAlertTimeRegVal = "LastAlertTime";
        public const string LastCleanTimeRegVal = "LastCleanTime";
        public const string LastOnDemandScanTimeRegVal = "LastOnDemandScanTime";
        public const string LastSAScanTimeRegVal = "LastSAScanTime";
        public const string LastScanTimeRegVal = "LastScanTime";
        public const string LastSuccessfulUpdate = "LastSuccessfulUpdate";
        public const string LastUpdateTimeRegVal = "LastUpdateTime";
        public const string LocationsStoredInSettingsFileRegVal = "LocationsStoredInSettingsFile";
        public const string MileroWasPreInstalled = "MileroWasPreInstalled";
        public const string MyKidsFilterDisAccountRegVal = "FilterDisabledAccounts";
        public const string ProductIDRegVal = "ProductID";
        public const string ProtectUSBRegVal = "ProtectUSB";
        public const string RecordPacketsRegVal = "RecordPackets";
        public const string RunCoverupRegVal = BRAND_NAME_NO_SPACES + "Coverup";
        public const string SaveTelemetryEventsToDisk = "SaveTelemetryEventsToDisk";
        public const string ScamScanTimeOutSeconds = "ScanTimeOutSeconds";
        public const string SecurityStatRefreshInterval = "SecurityStatRefreshInterval";
        public const string SessionToken = "SessionToken";
        public const string SMBRegVal = "SMB";
        public const string UninstallStringRegKey = "UninstallString";
        public const string UpdaterIntervalMinRegVal = "UpdaterIntervalMin";
        public const string UpdaterOnOffRegVal = "UpdaterOnOff";
        public const string WSAToWTPUpgradeNeedsImportQuarantine = "WSAToWTPUpgradeNeedsImportQuarantine";
        public const string WSC_REM_DISABLE_VAL = "WSCRemDisable";
        public const string WTPShutdownInProgress = "WTPShutdownInProgress";
        public const string WTPUpgradeInProgress = "WTPUpgradeInProgress";
        #endregion

        public static class MicrosoftSettingsCommand
        {
            /// <summary>
            /// An ms-settings URI; launched through the shell it opens the location privacy page of
            /// Windows Settings.
            /// </summary>
            public const string Location = "ms-settings:privacy-location";
        }

        /// <summary>Keys of the overview pages' attribute dictionaries.</summary>
        public static class OverviewPagesAttributes
        {
            /// <summary>
            /// Each value matches its constant's name; the nested classes only group keys by page
            /// and do not keep two pages from sharing a value.
            /// </summary>
            public const string isSecured = "isSecured";
            public const string lastOnDemandScan = "lastOnDemandScan";
            public const string lastScheduledScan = "lastScheduledScan";
            public const string nextScheduledScan = "nextScheduledScan";
            public const string reportLineNotificationCenter = "reportLineNotificationCenter";
            public const string runningScansSnapshot = "runningScansSnapshot";

            public static class Security
            {
                public const string threatsHandledSoFar = "threatsHandledSoFar";
                public const string pendingRebootCount = "pendingRebootCount";
                public const string detectionAction = "detectionAction";
            }

            public static class Performance
            {
                public const string issuesDetected = "issuesDetected";
                public const string issuesFixed = "issuesFixed";
            }

            public static class Scam
            {
                public const string safeDetected = "safeDetected";
                public const string scamsDetected = "scamsDetected";
                public const string potentialScamsDetected = "potentialScamsDetected";
            }

            public static class VPN
            {
                public const string vpnStatus = "vpnStatus";
                public const string connectedLocation = "connectedLocation";
                public const string connectingToLocation = "connectingToLocation";
                public const string connectionStartTimeTicks = "connectionStartTimeTicks";
                public const string messageToShow = "messageToShow";
                public const string netFrameworkMeet = "netFrameworkMeet";
                public const string showCancelConnectionButton = "showCancelConnectionButton";
            }
        }

        /// <summary>
        /// Encoded values that are not in the tree: they stay empty (CryptoHelperOnce.DecryptEncodedWString
        /// returns its default for them).
        /// </summary>
        public static class Data
        {
            public const string BackupPWD = "";
            public const string BackupUser = "";
            public const string CheckProductUpdateDbgPWD = "";
            public const string CheckProductUpdateUser = "";
            public const string TDLinuxPWD = "";
            public const string TDLinuxUser = "";
            public const string TestAccountFirstName = "";
            public const string TestAccountLastName = "";
            public const string TestEmailAccount = "";
            public const string vpnP = "";
            public const string vpnU = "";
        }

        /// <summary>
        /// Read through on every access, never cached here.
        /// </summary>
        public static ProductType ProductType => ExManagementConsoleServices.ProductType;

        /// <summary>
        /// True in every process but the services (control center and installer service).
        /// </summary>
        public static bool IsUIComponent()
        {
            // GetFileName strips the folder so the check sees only the executable's name.
            string self = Path.GetFileName(CommonHelper.GetSelfName());
            // Case is ignored, and only ControlCenterName and INSTALLER_BIN_NAME from the base
            // class count as services; any other executable, including the tray, the console or a
            // test runner, is treated as UI.
            return !self.Equals(ControlCenterName, StringComparison.OrdinalIgnoreCase) &&
                   !self.Equals(INSTALLER_BIN_NAME, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The body is empty: a call only evaluates its argument and marks the parameter as used.
        /// </summary>
        public static void UNREFERENCED_PARAMETER(object parameter)
        {
        }
    }
}
