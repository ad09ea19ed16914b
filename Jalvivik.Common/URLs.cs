/*
 * Builds the cloud addresses by appending a relative path to one base address, so a change to the
 * CloudBaseUrl setting moves all of them together. The base is read again on each access through
 * Directories.GetSetting, and GetSlashed makes sure it ends in '/' so that At can join paths
 * without adding a separator. InviteURL and RequestMessageURL put caller values into the path and
 * query, escaping the text ones with Uri.EscapeDataString. The HardCodedURLs key constants are
 * lookup names, not paths, and never pass through At.
 */
using System;

namespace Jalvivik.Common
{
    /// <summary>
    /// The cloud's addresses, all under one base: the setting "CloudBaseUrl" (the exe's appSettings
    /// or the environment variable JALVIVIK_CloudBaseUrl), http://127.0.0.1:8085/ by default.
    /// </summary>
    public static class URLs
    {
        public const string DefaultCloudBaseUrl = "http://127.0.0.1:8085/";

        public static string CloudBaseUrl => GetSlashed(Directories.GetSetting("CloudBaseUrl") ?? DefaultCloudBaseUrl);

        /// <summary>
        /// This is plain concatenation, so a path must not start with '/' or the result holds "//"
        /// right after the base.
        /// </summary>
        private static string At(string path) => CloudBaseUrl + path;

        /// <summary>The address with a trailing '/'.</summary>
        public static string GetSlashed(string url)
        {
            return string.IsNullOrEmpty(url) || url.EndsWith("/") ? url : url + "/";
        }

        #region Keys of a packet's HardCodedURLs
        public const string AppleAppStoreMobileAppDownloadKey = "AppleAppStoreMobileAppDownload";
        public const string GooglePlayStoreMobileAppDownloadKey = "GooglePlayStoreMobileAppDownload";
        public const string ScamPageKindOfThingsToScanKey = "ScamPageKindOfThingsToScan";
        #endregion

        #region Service
        public static string HeartBeatURL => At("heartbeat");
        public static string Auth => At("auth");
        public static string smb2FactorAuthUrl => At("auth/2fa");
        public static string NodeByIDUrl => At("nodes");
        public static string Devices => At("devices");
        public static string DevicesGet => At("devices/get");
        public static string DevicesSendEmail => At("devices/sendemail");
        public static string DeviceSoftDeleteURL => At("devices/delete");
        public static string Messages => At("messages");
        public static string getCommandsURL => At("commands");
        public static string RequestConfigURL => At("config");
        public static string consumerEventsJWT => At("events");
        public static string smbEventsUrl => At("smbevents");
        public static string smbTelemetryUrl => At("telemetry");
        public static string IPProviderURL => At("geo");
        /// <summary>
        /// Each access builds a new one-element array from the current base.
        /// </summary>
        public static string[] GeotLocationProviders => new[] { At("ip") };
        public static string SuiteUpdateCheckUrl => At("update/suite");
        public static string SATuneupUpdateCheckUrl => At("update/satuneup");
        public static string SABackupUpdateCheckUrl => At("update/sabackup");
        public static string Backup => At("backup");
        public static string DeactivateURL => At("deactivate");
        public static string VulnerabilityAppList => At("vulnerability/applist");
        public static string AccountManagementServiceUrl => At("backup/AccountManagementService.asmx");
        public static string EntityMonitoringServiceUrl => At("backup/EntityMonitoringService.asmx");
        public static string MileroGetStateFeedUrl => At("backup/milero/state");
        /// <summary>
        /// The trailing '/' lets a caller append a file name directly.
        /// </summary>
        public static string Assests => At("assets/");
        public static string Assests2 => At("assets2/");

        public static string InviteURL(string email, string productId)
        {
            return At($"devices/invite?email={Uri.EscapeDataString(email ?? "")}&productId={Uri.EscapeDataString(productId ?? "")}");
        }

        public static string RequestMessageURL(string productId, string messageType, string screenHeight, string screenWidth)
        {
            // productId is escaped as a path segment and messageType as a query value. The screen
            // sizes are inserted as given.
            return At($"messages/request/{Uri.EscapeDataString(productId ?? "")}?type={Uri.EscapeDataString(messageType ?? "")}&screenHeight={screenHeight}&screenWidth={screenWidth}");
        }
        #endregion

        #region Pages opened for the user
        public static string MyAccountUrl => At("account");
        public static string MyAccountMileroLoginURL => At("account/milero");
        public static string ForgotMyPassword => At("account/forgotpassword");
        public static string MileroPortalURL => At("milero");
        public static string PasswordManagerURL => At("passwordmanager");
        public static string IdentityProtectionURL => At("identityprotection");
        public static string remoteLogoUrl => At("site");
        public static string remoteLogo => At("assets/logo.png");

        public static string GetAuthPortalUrl()
        {
            return At("authportal");
        }

        public static string supportUACArticle(string langCode)
        {
            // langCode is inserted as given, so "en" gives "<base>support/en/uac".
            return At($"support/{langCode}/uac");
        }
        #endregion
    }
}
