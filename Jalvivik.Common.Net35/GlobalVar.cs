/*
 * Holds the suite's brand, binary, service and registry names and its process exit codes as
 * compile-time constants. Directories combines ProgramDataFolder with the common application data
 * folder to form the Windows data root. Because the values are const, callers in other assemblies
 * copy them in when they are built. A change reaches those callers only after they are rebuilt.
 */
namespace Jalvivik.Common.Net35
{
    /// <summary>
    /// The suite's names and codes that this assembly and its users (PreSetup) read.
    /// Jalvivik.Common.GlobalVar derives from this class and adds the rest, so each value is
    /// written once.
    /// </summary>
    public class GlobalVar
    {
        public const string BRAND_NAME = "Jalvivik";
        public const string BRAND_NAME_NO_SPACES = "Jalvivik";
        /// <summary>
        /// Follows BRAND_NAME_NO_SPACES, so renaming the brand also moves the Windows data folder
        /// that Directories.GetProductDataRootFolder builds, for example C:\ProgramData\Jalvivik.
        /// </summary>
        public const string ProgramDataFolder = BRAND_NAME_NO_SPACES;

        /// <summary>
        /// Holds one double-quote character.
        /// </summary>
        public const string _slash = "\"";

        #region Binaries
        public const string ControlCenterName = "Jalvivik.ControlCenterSrv.exe";
        public const string SetupAppName = "Jalvivik.Setup.exe";
        public const string PreSetupAppName = "Jalvivik.PreSetup.App.exe";
        public const string WebInstallerAppName = "Jalvivik.WebInstaller.exe";
        public const string UtilityAppName = "Jalvivik.Utility.exe";
        public const string INSTALLER_BIN_NAME = "Jalvivik.InstallSrv.exe";
        public const string EventViewerName = "Jalvivik.EventViewer.exe";
        public const string ScanViewerName = "Jalvivik.ScanViewer.exe";
        public const string BackupScanViewerName = "Jalvivik.BackupScanViewer.exe";
        #endregion

        #region Services
        /// <summary>
        /// Service names, which differ from the exe names in the Binaries region.
        /// </summary>
        public const string CNTLCTRS_SRV_NAME = "JalvivikControlCenterSrv";
        public const string INSTALLER_SRV_NAME = "JalvivikInstallSrv";
        public const string TDSupportSrvName = "JalvivikSupportSrv";
        #endregion

        #region Registry
        /// <summary>
        /// On Windows, each installed service has a subkey here named after the service, and that
        /// subkey holds its ImagePath value.
        /// </summary>
        public const string ServicesRootKey = @"SYSTEM\CurrentControlSet\Services";
        public const string CurrVersionRootKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
        public const string CompanyRunRegVal = BRAND_NAME_NO_SPACES;
        /// <summary>
        /// Evaluates to SOFTWARE\Microsoft\Windows\CurrentVersion\Jalvivik.
        /// </summary>
        public const string CompanyRunRootKey = CurrVersionRootKey + @"\" + CompanyRunRegVal;
        public const string InstallPathRegVal = "InstallPath";
        public const string ImagePathRegVal = "ImagePath";
        #endregion

        /// <summary>
        /// Process exit codes; the _error_ERROR_* values are the Windows / MSI codes of the same name.
        /// </summary>
        public class ErrorCodes
        {
            public const int _errorSuccess = 0;
            public const int _generalError = 1;
            public const int _errorFileNotFound = 2;
            public const int _error_ERROR_ACCESS_DENIED = 5;
            public const int _error_ERROR_BAD_ENVIRONMENT = 10;
            public const int _error_BAD_ARGUMENTS = 160;
            public const int _error_ERROR_FATAL_APP_EXIT = 713;
            public const int _error_ERROR_ELEVATION_REQUIRED = 740;
            public const int _error_ERROR_OPERATION_ABORTED = 995;
            public const int _errorServiceAlreadyRunning = 1056;
            public const int _error_ERROR_INSTALL_UI_FAILURE = 1621;
            public const int _error_ERROR_INSTALL_FAILED = 1603;
            public const int _error_ERROR_INSTALL_PACKAGE_VERSION = 1613;
            public const int _error_ERROR_INSTALL_PACKAGE_REJECTED = 1625;
            public const int _error_ERROR_FAIL_NOACTION_REBOOT = 350;
            public const int _error_ERROR_OLD_WIN_VERSION = 1150;
            /// <summary>
            /// Success that still needs a reboot, the same value as the MSI code 3010.
            /// </summary>
            public const int _errorSuccessRebootRequired = 3010;
            public const int RequestExecuteInstallerByCaller = 0x2000;
        }
    }
}
