/*
 * Collects the strings that parts of this program share to label, route and store packets: header
 * key names, type and subtype texts, channel and schedule IDs written as upper-case GUID text,
 * shared-memory queue names with their byte sizes, and Windows event names. Nested static classes
 * group the values by feature, and code reads them as Protocol.Group.Field. Only two members hold
 * logic. IsSecureNowChannel tests a channel ID against the six SecureNowChannelID fields, and
 * Updater.IsVisiblePacket reads the boolean stored under the Val key of a GenericPacket. Some
 * groups reuse the same text, such as "KeepAlive", so a subtype is only distinct when it is read
 * together with its type or channel.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Reflection.Emit;
using Jalvivik.ObjectModule;
using System.CodeDom;

namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// The fields are public static, not const. Callers therefore read the value from this class at
    /// run time, and the value is not copied into their own assembly at compile time. Each text is
    /// set when the class is first initialised.
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// Returns true only when channelID equals one of the six SecureNowChannelID strings:
        /// AVScanner, Tuneup, Backup, Restore, WindowsFirewall and ControlCenter. String == is
        /// ordinal and case-sensitive. A null or empty argument therefore gives false. The right
        /// GUID in lower case, such as the text Guid.ToString() produces, also gives false, while
        /// the upper-case text stored here gives true.
        /// </summary>
        public static bool IsSecureNowChannel(string channelID)
        {
            // Inside Protocol these simple names bind to the nested classes declared below. A new
            // group with its own SecureNowChannelID is not counted until it is added to this
            // chain.
            if (channelID == AVScanner.SecureNowChannelID || channelID == Tuneup.SecureNowChannelID ||
                channelID == Backup.SecureNowChannelID || channelID == Restore.SecureNowChannelID ||
                channelID == WindowsFirewall.SecureNowChannelID || channelID == ControlCenter.SecureNowChannelID)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The text of AddOnPolicyPacketFlag is "AddOnPolicyPacket", without the "Flag" suffix.
        /// Code that matches on the text must use the shorter form.
        /// </summary>
        public static string AddOnPolicyPacketFlag = "AddOnPolicyPacket";
        public static string RemediationCommand = "RemediationCommand";
        public static string RebootRequired = "RebootRequired";

        /// <summary>
        /// Val is the key that Updater.IsVisiblePacket passes to GetBooleanValue. Changing its text
        /// changes which entry that method reads.
        /// </summary>
        public static string PacketShortID = "PacketShortID";
        public static string Val = "Val";
        public static string UpdateDescription = "UpdateDescription";
        public static string LastError = "LastError";

        public static string ProductType = "ProductType";
        public static string NotEntitled = "NotEntitled";

        public static string SenderEvent = "SenderEvent";
        public static string ToolTip = "ToolTip";

        public static string Counter = "Counter";

        /// <summary>
        /// Thirteen RequestedBy texts. Each equals its field name except
        /// RequestedByUserActionRemediation, whose text ends in "Scan". RequestedByShellSchedular
        /// keeps the spelling "Schedular" in its text, so text matching must use it exactly.
        /// </summary>
        public static string RequestedByManagementConsole = "RequestedByManagementConsole";
        public static string RequestedByQuarantineManager = "RequestedByQuarantineManager";
        public static string RequestedByShellExtension = "RequestedByShellExtension";
        public static string RequestedByRemovableDriveScanner = "RequestedByRemovableDriveScanner";
        public static string RequestedByShellSchedular = "RequestedByShellSchedular";
        public static string RequestedByAutoStartMonitor = "RequestedByAutoStartMonitor";
        public static string RequestedByCustomScan = "RequestedByCustomScan";
        public static string RequestedByUserActionReScan = "RequestedByUserActionReScan";
        public static string RequestedByUserActionRemediation = "RequestedByUserActionRemediationScan";
        public static string RequestedByROIReporter = "RequestedByROIReporter";
        public static string RequestedByAutoQuickScan = "RequestedByAutoQuickScan";
        public static string RequestedBySetupLauncher = "RequestedBySetupLauncher";
        public static string RequestedByIPMAction = "RequestedByIPMAction";

        /// <summary>
        /// These two texts carry the "_{Reserved}_" prefix, which no other string in this class
        /// has. They cannot collide with any other name declared here.
        /// </summary>
        public static string ReservedSavedPacketFilePath = "_{Reserved}_SavedPacketFilePath";
        public static string ReservedContentEncrypted = "_{Reserved}_ContentEncrypted";

        public static string SubTypeDisplaySettingPolicy = "SubTypeDisplaySettingPolicy";

        /// <summary>
        /// SubTypeRequestShowYourSelf, SubTypeRequestShowYourSelf2 and
        /// ControlCenter.SubTypeShowYourSelf have three different texts. Any comparison on text
        /// treats them as three separate subtypes.
        /// </summary>
        public static string SubTypeRequestShowYourSelf = "RequestShowYourSelf";

        public static string SubTypeRequestShowYourSelf2 = "RequestShowYourSelf2";

        public static string DevBuildToastMsg = "DevBuildToastMsg";
        public static string DevBuildToastID = "DevBuildToastID";

        /// <summary>
        /// Each of the three texts is its field name without the "SubStatus" prefix, for example
        /// "ActionNeeded".
        /// </summary>
        public static class WSCSubStatus
        {
            public static string SubStatusNoAction     = "NoAction";
            public static string SubStatusRecommended  = "Recommended";
            public static string SubStatusActionNeeded = "ActionNeeded";

        }

        /// <summary>
        /// The sizes are in bytes, built from multiples of 1024: 20 * 1024 = 20480, 10 * 1024 =
        /// 10240 and 1024 * 1024 = 1048576. A queue's name and its size are separate fields, linked
        /// only by their field names.
        /// </summary>
        public static class SMQueues
        {
            public static string ControlCenterHighQueueName = "CntrlCtrShrMemHighQueue";
            public static string ControlCenterLowQueueName = "CntrlCtrShrMemLowQueue";
            /// <summary>
            /// The Control Center low queue, at 1048576 bytes, is 51.2 times the 20480-byte high
            /// queue. It is the only queue here above 20480 bytes.
            /// </summary>
            public static uint ControlCenterHighQueueSizeBytes = 20 * 1024;
            public static uint ControlCenterLowQueueSizeBytes = 1024 * 1024;

            public static string UpdaterHighQueueName = "UpdaterShrMemHighQueue";
            public static string UpdaterLowQueueName = "UpdaterShrMemLowQueue";
            /// <summary>
            /// Both Updater queues share this one size of 20480 bytes. Unlike Control Center, there
            /// is no separate size for high and low.
            /// </summary>
            public static uint UpdaterQueueSizeBytes = 20 * 1024;

            public static string InstallerQueueName = "InstallerShrMemQueue";
            public static uint InstallerQueueSizeBytes = 20 * 1024;

            public static string ODListenerQueueName = "ODShrMemQueue";
            public static uint ODListenerQueueSizeBytes = 20 * 1024;

            public static string AMRTCmdListenerQueueName = "AMRTCmdShrMemQueue";
            public static uint AMRTCmdListenerQueueSizeBytes = 20 * 1024;

            /// <summary>
            /// The NetFilter and ProgramAccess queue texts end in "QueueName" instead of
            /// "ShrMemQueue". Their size is 10240 bytes, half the 20480 used by the Installer, OD
            /// and AMRTCmd queues.
            /// </summary>
            public static string NetFilterListenerQueueName = "NetFilterQueueName";
            public static uint NetFilterListenerQueueSizeBytes = 10 * 1024;

            public static string ProgramAccessListenerQueueName = "ProgramAccessQueueName";
            public static uint ProgramAccessListenerQueueSizeBytes = 10 * 1024;
        }

        /// <summary>
        /// Status and Result each have a Type text that names the group, plus their values. Both
        /// groups have a "Pending" value with the same text, so the string "Pending" alone does not
        /// show which group it belongs to.
        /// </summary>
        public static class Status
        {
            public static string Type = "Status";
            public static string Running = "Running";
            public static string Pending = "Pending";
            public static string Completed = "Completed";
        }

        public static class Result
        {
            public static string Type = "Result";
            public static string Pending = "Pending";
            public static string Succeeded = "Succeeded";
            public static string Failed = "Failed";
            public static string ErrorMsg = "ErrorMsg";
            public static string DisplayMsg = "DisplayMsg";
        }

        /// <summary>
        /// The Priority values are lower case, unlike most texts in this class. An ordinal
        /// comparison against "Low" or "High" does not match them.
        /// </summary>
        public static class Priority
        {
            public static string Type = "Priority";
            public static string Low = "low";
            public static string High = "high";
        }
        public static class Progress
        {
            public static string Type = "Progress";
        }

        /// <summary>
        /// Key names for the three header entries. The groups below supply Type texts, SubType
        /// texts and GUID channel texts of the matching kinds.
        /// </summary>
        public static class Header
        {
            public static string Type = "Type";
            public static string SubType = "SubType";
            public static string ChannelID = "ChannelID";
        }
        
        public static class Updater
        {
            /// <summary>
            /// Returns false for a null packet: packet?. skips the call and yields null, and ??
            /// turns that into false. For a non-null packet it returns GetBooleanValue for the
            /// "Val" key, with false passed as the second argument.
            /// </summary>
            public static bool IsVisiblePacket(Jalvivik.ObjectModule.GenericPacket packet)
            {
                return packet?.GetBooleanValue(Protocol.Val, false) ?? false;
            }

            public static string Type = "Updater";

            /// <summary>
            /// The two cancel texts put "Cancel" first, for example "CancelAVSigUpdateRequest",
            /// while the field names put it after "SubType". Match on the text, not on a form
            /// guessed from the name.
            /// </summary>
            public static string SubTypeAVSigUpdateRequest = "AVSigUpdateRequest";
            public static string SubTypeAVSigUpdateCancelRequest = "CancelAVSigUpdateRequest";
            public static string SubTypeProductUpdateCancelRequest = "CancelProductUpdateRequest";

            public static string SubTypeFullAvPkg = "FullAvPkg";
            public static string SubTypeAVSigUpdate = "AVSigUpdate";
            public static string SubTypeATCSigUpdate = "ATCSigUpdate";
            public static string SubTypePreInstallUpdate = "PreInstallUpdate";
            public static string SubTypeInstallUpdate = "InstallUpdate";
            public static string SubTypeProductUpdate = "ProductUpdate";
            public static string SubTypeProductUpdateImport = "ProductUpdateImport";
            /// <summary>
            /// "KeepAlive" is also the SubTypeKeepAlive text in AVScanner, Backup, Restore, Tuneup
            /// and ControlCenter. The subtype alone does not tell these groups apart.
            /// </summary>
            public static string SubTypeKeepAlive = "KeepAlive";
            public static string SubTypeIsEntitledRequest = "IsEntitledRequest";
        }

        /// <summary>
        /// AVScanner has no single Type field. It has five scanner type texts, from PGAType to
        /// ODType, and several GUID channel texts, one for each message stream: policies, service
        /// status, app control, SecureNow, AVC updates, remote scans, initial quick scan and
        /// settings-change responses.
        /// </summary>
        public static class AVScanner
        {
            public static string PGAType = "ProgramAccessScanner";
            public static string RTType = "RealTimeAVScanner";
            public static string DSType = "DownloadScanner";
            public static string PrivacyType = "PrivacyScanner";
            public static string ODType = "ODAVScanner";

            /// <summary>
            /// The text of SubTypeScanedItemPacket is "ScannedItemPacket", and the text of
            /// SubTypeQuarantineResponse is "QuarantinerResponse". Code that matches on text must
            /// use these exact spellings, not the field names.
            /// </summary>
            public static string SubTypeScanedItemPacket = "ScannedItemPacket";
            public static string SubTypeConcludeScanPacket = "ConcludeScanPacket";
            /// <summary>
            /// "MalwareDetectPacket" is also the text of NetFilter.SubTypeMalwareDetectPacket.
            /// </summary>
            public static string SubTypeMalwareDetectPacket = "MalwareDetectPacket";
            public static string SubTypeScannerResponse = "ScannerResponse";
            public static string SubTypeQuarantineResponse = "QuarantinerResponse";
            public static string QuarantineRequestResponse = "QuarantineRequestResponse";
            public static string SubTypeKeepAlive = "KeepAlive";
            public static string USBPlugScan = "USBPlugScan";
            public static string ScannedFolderLable = "ScannedFolderLable";

            public static string SubTypeRebootRequiredPacket = "RebootRequiredPacket";

            public static string ServiceStatusChannelID = "6D2148C1-815A-4A53-8ECF-7F0E79CDEB64";
            /// <summary>
            /// This text is "ServiceStatus", while NetFilter.SubTypeServiceStatus is
            /// "SubTypeServiceStatus". The two status subtypes are not interchangeable.
            /// </summary>
            public static string SubTypeServiceStatus = "ServiceStatus";
            /// <summary>
            /// Unlike SubTypeServiceStatus just above, this text keeps the "SubType" prefix of its
            /// field name.
            /// </summary>
            public static string SubTypeWSCServiceIsReady = "SubTypeWSCServiceIsReady";

            public static string AVPoliciesChannelID = "C5E658D8-6595-4E09-9D21-F382D7725E8A";
            public static string SubTypeScannerPolicy = "ScannerPolicy";
            public static string SettingsDump = "SettingsDump";
            public static string ExcludeDump = "ExcludeDump";
            public static string SubTypeAVCPolicy = "SubTypeAVCPolicy";
            public static string SubTypeAVCAllowList = "SubTypeAVCAllowList";
            public static string SubTypeAVCDenyList = "SubTypeAVCDenyList";
            public static string SubTypeAVCUpdatedItems = "SubTypeAVCUpdatedItems";
            public static string SubTypeAVCDeletedItems = "SubTypeAVCDeletedItems";

            public static string SubTypeExcludedDirectories = "ExcludedDirectories";
            public static string SubTypeExcludedCamMicDetector = "ExcludedCamMicDetector";
            public static string SubTypeSystemAppsSnapshot = "SubTypeSystemAppsSnapshot";
            public static string SubTypeExcludedFiles = "ExcludedFiles";
            public static string SubTypeExcludedExtensions = "ExcludedExtensions";

            public static string SubTypeFullScanScheduledTask = "SubTypeFullScanScheduledTask";
            public static string SubTypeCustomScanScheduledTask = "SubTypeCustomScanScheduledTask";

            public static string SubTypeCustomScanSnapshot = "SubTypeCustomScanSnapshot";

            /// <summary>
            /// These intervals are in days. The two fix intervals are double, so fractions such as
            /// 0.5 can be stored; the recommended schedule interval is int. Backup and Tuneup
            /// declare their own ScanFixIntervalDays, also 30. Those are separate fields, so
            /// changing this one leaves them unchanged.
            /// </summary>
            public static double UpdateFixIntervalDays = 2;
            public static double ScanFixIntervalDays = 30;
            public static int RecommendedScheduledScanIntervalDays = 7;

            public static string AppControlPoliciesChannelID = "358C8571-B47E-4375-87A2-AAA24C36F535";
            /// <summary>
            /// The app-control subtype texts drop the "SubType" prefix, for example
            /// "AppContrlAllowedList", and they keep the short form "Contrl".
            /// </summary>
            public static string SubTypeAppContrlGlobalSett = "AppContrlGlobalSett";
            public static string SubTypeAppContrlAllowedList = "AppContrlAllowedList";
            public static string SubTypeAppContrlDeniedList = "AppContrlDeniedList";

            /// <summary>
            /// The exclude and settings sets each have two request texts and one response text. In
            /// both sets all three texts keep the "SubType" prefix.
            /// </summary>
            public static string SubTypeAddExcludeRequest = "SubTypeAddExcludeRequest";
            public static string SubTypeGetExcludeRequest = "SubTypeGetExcludeRequest";
            public static string SubTypeExcludeResponse = "SubTypeExcludeResponse";

            public static string SubTypeSetSettingsRequest= "SubTypeSetSettingsRequest";
            public static string SubTypeGetSettingsRequest = "SubTypeGetSettingsRequest";
            public static string SubTypeSettingsResponse = "SubTypeSettingsResponse";

            /// <summary>
            /// One of the six IDs that Protocol.IsSecureNowChannel checks.
            /// </summary>
            public static string SecureNowChannelID = "4236EFA5-517D-4DDA-811F-583233C79211";
            public static string AVCUpdateChannelID = "773AABC5-5EBB-44AD-B0B9-FA462C547AE9";
            public static string RemoteScanChannelID = "599EE467-5C12-4F68-BED3-A0B086EFDB4C";
            public static string RemovableDriveScanDescription = "RemovableDriveScanDescription";

            public static string SubTypeROIScheduledTask = "SubTypeROIScheduledTask";

            public static string InitialQuickScanV2ChannelID = "4F0CF53C-6441-4347-B14C-AC4CD593A619";

            public static string RequestVeryLowScanCPULoad = "RequestVeryLowScanCPULoad";
            public static string OnRestoreExcludeTemporary = "OnRestoreExcludeTemporary";

            public static string SettingsChangeResponseChannelID = "5EBF4F64-CC75-4A98-8F59-AA1550F53E8E";

            public static string SubTypeReportRunningScans = "SubTypeReportRunningScans";

            /// <summary>
            /// Nested one level deeper, so code reads it as Protocol.AVScanner.WTPIPM. The text of
            /// campaign_id is in snake case, unlike the other texts in this class.
            /// </summary>
            public static class WTPIPM
            {
                public static string SubTypeShowWTPIPM = "SubTypeShowWTPIPM";

                public static string IPMData = "IPMData";

                public static string SubTypeDeleteWTPIPM = "SubTypeDeleteWTPIPM";

                public static string campaign_id = "campaign_id";
            }
        }
        
        /// <summary>
        /// Backup holds four GUID channel texts: backup requests, SecureNow, backup policies and
        /// MileroInstallChannelID. It also has its own ScanFixIntervalDays of 30, which is
        /// independent of AVScanner's.
        /// </summary>
        public static class Backup
        {
            public static string Type = "Backup";
            public static string SubTypeBackupRequest = "SubTypeBackupRequest";
            public static string BackupRequestChannelID = "3FD35B55-096C-427B-A9E6-5CB5F3A16E5D";
            public static string SubTypeBackupResponse = "SubTypeBackupResponse";
            public static string SubTypeBackupScheduler = "SubTypeBackupScheduler";
            public static string SubTypeBackupDashboardUrl = "SubTypeBackupDashboardUrl";
            public static string SubTypeKeepAlive = "KeepAlive";
            public static double ScanFixIntervalDays = 30; 

            public static string BackupAddToPolicyRequest = "BackupAddToPolicyRequest";
            public static string SecureNowChannelID = "F396764D-8473-4CE2-ABBD-0E6A6D33F131";
            
            public static string SubTypeBackupPolicy = "SubTypeBackupPolicy";
            public static string BackupPoliciesChannelID = "85DB0F4E-3E45-4867-A79F-819C0A4D9685";
            
            public static string MileroInstallChannelID = "1591834A-A24A-449A-9989-2B4E862BB907";
        }

        /// <summary>
        /// Restore has request and response subtypes, a request channel, a SecureNow channel and a
        /// policy channel, but no scheduler or dashboard subtype.
        /// </summary>
        public static class Restore
        {
            public static string Type = "Restore";
            public static string SubTypeRestoreRequest = "SubTypeRestoreRequest";
            public static string RestoreRequestChannelID = "761CE41E-6014-483A-9382-1859E3F5ED31";
            public static string SubTypeRestoreResponse = "SubTypeRestoreResponse";
            public static string SubTypeKeepAlive = "KeepAlive";
            public static string SecureNowChannelID = "04A95278-A7F9-437E-B7BF-409D3838E4C3";
            public static string SubTypeRestorePolicy = "SubTypeRestorePolicy";
            public static string RestorePoliciesChannelID = "6C0C5C73-99A8-42CD-8856-716BAB52CA9D";
        }

        /// <summary>
        /// NetFilter has no Type field. Its MyKidsType text, "MyKidsType", differs from
        /// MyKids.Type, "MyKids", so the two cannot stand in for each other.
        /// </summary>
        public static class NetFilter
        {
            public static string ServiceType = "ServiceType";
            public static string MalPlgType = "MalPlgType";
            public static string MyKidsType = "MyKidsType";

            public static string SubTypeMalwareDetectPacket = "MalwareDetectPacket";
            public static string SubTypeServiceStatus = "SubTypeServiceStatus";

            public static string ResponseEmailAlertGenerated = "ResponseEmailAlertGenerated";

            public static string AddSiteRequest = "AddSiteRequest";
            public static string AddExcludedDomain = "AddExcludedDomain";

            public static string ExportExcludedDomainsTable = "ExportExcludedDomainsTable";
        }

        public static class Tuneup
        {
            public static string Type = "Tuneup";
            // A tune-up result is stored under its scan mode's name (DatabaseQueue), which the reports read.
            public static string TuneupScan = nameof(ObjectModule.Tuneup.TuneupScanMode.Scan);
            /// <summary>
            /// nameof yields only the final identifier, so TuneupScan is "Scan" and TuneupClean is
            /// "Clean". Renaming those members changes these texts when the code is next compiled.
            /// </summary>
            public static string TuneupClean = nameof(ObjectModule.Tuneup.TuneupScanMode.Clean);
            public static string subTypeVulnerabilityScan = "VulnerabilityScan";
            public static string subTypeVulnerabilityClean = "VulnerabilityClean";

            /// <summary>
            /// "ScanRequest" also appears in VPN, and "ScannerResponse" appears in VPN and
            /// AVScanner. A Tuneup response is distinct from those only together with its type or
            /// channel.
            /// </summary>
            public static string SubTypeScanRequest = "ScanRequest";
            public static string SubTypeScannerResponse = "ScannerResponse";
            public static string SubTypeScannerCommand = "SubTypeScannerCommand";
            public static string SubTypeKeepAlive = "KeepAlive";
            public static string SubTypeTuneupPolicy = "SubTypeTuneupPolicy";
            public static string SubTypeTuneupScheduler = "SubTypeTuneupScheduler";
            public static string SubTypeVulnerabilityPolicy = "SubTypeVulnerabilityPolicy";
            public static string SubTypeVulnerabilityScheduler = "SubTypeVulnerabilityScheduler";
            public static string SubTypeGetPCMaticToken = "SubTypeGetPCMaticToken";
            public static string SubTypeReleasePCMaticToken = "SubTypeReleasePCMaticToken";
            public static double ScanFixIntervalDays = 30;

            /// <summary>
            /// Tuneup has three GUID channel texts: scan-now, SecureNow and policies. Tuneup
            /// schedule IDs live in Schedular, not here.
            /// </summary>
            public static string ScanNowChannelID = "9414370A-73B4-4255-ADAD-33FBD8E2B7A6";
            public static string SecureNowChannelID = "AA1A9E65-3C98-466B-AD9F-4B4BD2E4A440";
            public static string TuneupPoliciesChannelID = "325CE30E-11CB-4222-8272-FBDDC2A08834";
        }
        public static class WSA
        {
            // Windows Security Agent
            public static string WSAReturnedMessageID = "WSAReturnedMessageID";
            public static string WSAOperationReturnedValue = "WSAOperationReturnedValue";
            

        }

        /// <summary>
        /// Of the six key fields, only DetectionPacketKey keeps "Key" in its text. The other five
        /// drop it, for example DetectionIDsKey has the text "DetectionIDs".
        /// </summary>
        public static class Database
        {
            public static string Type = "Database";
            public static string SubTypeSupressRebootRequired = "SubTypeSupressRebootRequired";
            public static string SubTypeUpdatePacketsWithScannerAction = "SubTypeUpdatePacketsWithScannerAction";
            public static string SubTypeUpdatePacketsWithUserAction = "SubTypeUpdatePacketsWithUserAction";
            public static string SubTypeUpdateDetectionPacket= "SubTypeUpdateDetectionPacket";
            public static string DetectionPacketKey = "DetectionPacketKey";
            public static string DetectionIDsKey = "DetectionIDs";
            public static string ActionHistoryItemKey = "ActionHistoryItem";
            public static string FeatureTypeKey = "FeatureType";
            public static string QuarantinedKey = "Quarantined";
            public static string UserAppliedActionKey = "UserAppliedAction";
        }

        /// <summary>
        /// SubTypeArgs has the text "Args", and SubTypePrivateData has the text "privateData" in
        /// lower camel case. Neither follows the "SubType" prefix that its field name suggests.
        /// </summary>
        public static class Generic
        {
            public static string Type = "Generic";
            public static string SubTypeArgs = "Args";
            public static string SubTypeExtraArgs = "SubTypeExtraArgs";
            public static string SubTypePrivateData = "privateData";
            public static string SubTypeRequestAppsSnapshot = "SubTypeRequestAppsSnapshot";
            public static string SubTypeResponseAppsSnapshot = "SubTypeResponseAppsSnapshot";
            public static string OnSettingsChangeRequest = "OnSettingsChangeRequest";
            public static string OnSettingsChangeResponse = "OnSettingsChangeResponse";
            public static string SubTypeRequestSecurityStatusChange = "SubTypeRequestSecurityStatusChange";
        }

        /// <summary>
        /// Every MyKids subtype text starts with "MyKids". CleanLogsID and the MyKids entry in
        /// Schedular are separate GUID texts from MyKidsPoliciesChannelID.
        /// </summary>
        public static class MyKids
        {
            public static string Type = "MyKids";
            public static string MyKidsPoliciesChannelID = "A32D570D-D720-44E7-B5F9-2CDD59203BEF";
            public static string SubTypeGlobalSett = "MyKidsGlobalSett";
            public static string SubTypeCategoriesMap = "MyKidsCategoriesMap";
            public static string SubTypeUsers = "MyKidsUsers";
            public static string SubTypeUserRules = "MyKidsUserRules";
            public static string SubTypeWindowsAccounts = "MyKidsWindowsAccounts";
            public static string SubTypeScheduledTask = "MyKidsScheduledTask";

            public static string CleanLogsID = "E5B27477-ECFE-4888-AF89-9D53EC628E0E";
        }

        public static class WindowsFirewall
        {
            /// <summary>
            /// This class holds only this ID, one of the six that IsSecureNowChannel checks.
            /// </summary>
            public static string SecureNowChannelID = "82C8BD28-2AE3-4248-9C23-6404020E9AD2";
        }

        /// <summary>
        /// The subtype texts in this group take mixed forms. Some keep "SubType", such as
        /// "SubTypeScanAction"; some drop it, such as "NotificationsSetting". SubTypMCSettings is
        /// spelt "SubTyp" in both its name and its text.
        /// </summary>
        public static class ControlCenter
        {
            public static string Type = "ControlCenter";
            public static string SubTypeIsEntitledResponse = "IsEntitledResponse";
            public static string SubTypeNotificationsSetting = "NotificationsSetting";
            public static string SubTypeProxySetting = "ProxySetting";
            public static string SubTypeUpdateSchedulerSettings = "UpdateSchedulerSettings";
            public static string SubTypMCSettings = "SubTypMCSettings";
            public static string SubTypeSupportPagePolicy = "SupportPagePolicy";
            public static string SubTypeAccountPagePolicy = "SubTypeAccountPagePolicy";
            public static string SubTypeProperties = "Properties";
            public static string SubTypeValue = "Value";
            public static string SubTypeImportCloudPolicy = "ImportCloudPolicy";
            public static string ScamScanRequest = "ScamScanRequest";

            public static string IsEntitledValue = "IsEntitled";
            public static string SubTypeKeepAlive = "KeepAlive";
            public static string SubTypeFixNowResponse = "FixNowResponse";
            public static string SubTypeNotificationsSnapshot = "SubTypeNotificationsSnapshot";
            public static string SubTypeNotificationsSnapshotRequestedByMangementConsole = "SubTypeNotificationsSnapshotRequestedByMangementConsole";

            /// <summary>
            /// The text "ScanRequestPacket" differs from the field name AVScanRequest, and from the
            /// "ScanRequest" text used by Tuneup and VPN.
            /// </summary>
            public static string AVScanRequest = "ScanRequestPacket";
            public static string SuspendScanRequest = "SuspendScanRequest";
            public static string ResumeScanRequest = "ResumeScanRequest";
            public static string StopScanRequest = "StopScanRequest";

            public static string QuarantineRequest = "QuarantineRequest";

            public static string AMEntitlementStatus = "AMEntitlementStatus";
            public static string MyKidsEntitlementStatus = "MyKidsEntitlementStatus";
            public static string NotificationLevel = "NotificationLevel";

            public static string UpdaterStatus = "UpdaterStatus";
            /// <summary>
            /// The texts here can be shorter than the field names: UpdaterIntervalMinutes is
            /// "UpdaterIntervalMin", and further down IsSMB is "SMB" and ViewerAppID is "AppID".
            /// </summary>
            public static string UpdaterIntervalMinutes = "UpdaterIntervalMin";
            public static string LicenseInfoReport = "LicenseInfoReport";
            public static string BannerReport = "BannerReport";
            public static string IsActivated = "IsActivated";

            public static string IsSMB = "SMB";
            public static string RoleBasedAccessRights = "RoleBasedAccessRights";
            public static string IsPendingReboot = "IsPendingReboot";

            public static string LocalDeviceAVReport = "LocalDeviceAVReport";
            public static string LocalDeviceBackupReport = "LocalDeviceBackupReport";
            public static string LocalDeviceTuneupReport = "LocalDeviceTuneupReport";

            public static string ConfigUpdateChanged = "ConfigUpdateChanged";

            public static string InitialQuickScanDone = "InitialQuickScanDone";

            public static string ControlCenterSettingsChannelID = "580A8CA1-7971-4E7F-840D-0E97B872B8CC";

            public static string ViewerAppID = "AppID";

            public static string SecureNowChannelID = "CEB2B8E3-845D-415C-AD0E-CDEAE52144B9";
            public static string SubTypeWindowsSecurityCenterCommand = "WindowsSecurityCenterCommand";

            public static string EventViewerMsgRequest = "EventViewerMsgRequest";

            public static string SubTypeScanAction = "SubTypeScanAction";
            public static string SubTypeImportProductUpdate = "SubTypeImportProductUpdate";
            public static string SubTypeToolTip = "SubTypeToolTip";
            public static string SubTypeOperation = "SubTypeOperation";
            public static string SubTypeCommandsCurrentInterval = "SubTypeCommandsCurrentInterval";
            public static string SubTypeDeliverQueuedEvents = "SubTypeDeliverQueuedEvents";
            public static string SubTypeShowYourSelf= "SubTypeShowYourSelf";
            public static string SubTypeFeatureInstall = "SubTypeFeatureInstall";
            public static string SubTypeWSAUpgrade = "SubTypeWSAUpgrade";
            public static string SubTypeTakeEntitlementResponse = "SubTypeTakeEntitlementResponse";
            public static string SubTypeControlCenterStarted = "SubTypeControlCenterStarted";
        }

        public static class MalwarePlugin
        {
            public static string Type = "MalwarePlugin";
            public static string MalwarePluginChannelID = "DE7A23C9-1E52-4325-97FA-1E7B732B7FD7";
            /// <summary>
            /// This text, "MyKidsGlobalSett", equals MyKids.SubTypeGlobalSett. A check on the
            /// subtype alone matches both groups, while their Type texts, "MalwarePlugin" and
            /// "MyKids", differ.
            /// </summary>
            public static string SubTypeGlobalSett = "MyKidsGlobalSett";
            public static string SubTypeExcludeList = "SubTypeExcludeList";
        }

        public static class Schedular
        {
            /// <summary>
            /// GUID texts, one for each scheduled entry. Tuneup, Vulnerability and Backup each have
            /// a second SA entry with its own ID.
            /// </summary>
            public static string AVSFullScanScheduledID = "7B637F5F-42B1-4A07-AA83-897A3E182054";
            public static string AVSCustomScanScheduledID = "910C6F2E-2BC1-4A71-894F-69E4FF5597B8";
            public static string MyKidsScheduledID = "E6F00DE0-1C50-41A1-BFF4-E84AAE877764";
            public static string TuneupScheduledID = "BFB8B412-0CA3-4583-B19A-AAB8027638D2";
            public static string TuneupSAScheduledID = "ACED3607-4CA5-4121-A48F-D0622AD982A5";
            public static string VulnerabilityScheduledID = "4C0A5BED-C4B1-4CA0-8ACE-38CFE897A59D";
            public static string VulnerabilitySAScheduledID = "8617D645-7B98-42E0-BA6A-B91EE64D9D2D";
            public static string BackupScheduledID = "D92929C3-8C71-41E7-B110-73171A4B487E";
            public static string BackupSAScheduledID = "4B8EC825-EACC-49AD-B17F-90094F2288A1";
            public static string AVEnableProtectionIPMScheduledID = "D7DF521F-1AC7-45DB-903B-D7C710CE6194";
            public static string MalPlgEnableProtectionIPMScheduledID = "9B9E32DF-B550-4C79-828B-2C6CD8EBA57D";
            public static string VPNEnableProtectionIPMScheduledID = "7E09684A-8EE0-4EB4-807E-C447B8FF4050";
            public static string AVROIReportScheduledID = "BA45073C-CC42-4422-BA0E-B66FACDF1595";

            public static string SchedularChannelID = "8C3CE978-269F-44B8-B12D-78C6C3279B58";

            // For Schedular Service, AV InstallerPackage, and Service Based procces for Scheduled UnInstall action
            public static string SCHEDULAR_CHANGED_EVENT = "Global\\SCHEDULAR_CHANGED_EVENT";
            /// <summary>
            /// In C# source "\\" is one backslash, so each event name starts with Global\. That
            /// prefix puts a named Windows kernel object in the global namespace, where processes
            /// in any session can open it.
            /// </summary>
            public static string LAUNCH_UNINSTALLER_EVENT = "Global\\LAUNCH_UNINSTALLER_EVENT";
            /// <summary>
            /// Success and failure are two separate named events, not one event with a result
            /// value.
            /// </summary>
            public static string LAUNCH_UNINSTALLER_EVENT_SUCCESS_RESPONSE = "Global\\LAUNCH_UNINSTALLER_EVENT_SUCCESS_RESPONSE";
            public static string LAUNCH_UNINSTALLER_EVENT_FAILED_RESPONSE = "Global\\LAUNCH_UNINSTALLER_EVENT_FAILED_RESPONSE";
            /// <summary>
            /// The text keeps the extra P of "DISABLEP". Any process that opens this event must use
            /// this exact name.
            /// </summary>
            public static string DISABLEP_PROTECTION_EVENT = "Global\\DISABLEP_PROTECTION_EVENT";
            public static string ENABLE_PROTECTION_EVENT = "Global\\ENABLE_PROTECTION_EVENT";
        }

        public static class CommandScanner
        {
            public static string IsCommandScanner = "CommandScanner";
            public static string OutputFilePath = "OutputFilePath";
        }

        public static class ShellScanner
        {
            public static string Type = "ShellScanner";
        }

        public static class GenericNotification
        {
            public static string Type = "GenericNotification";
            public static string SubTypeNotify = "SubTypeNotify";
            /// <summary>
            /// The text "SubTypewebFltEventsReported" has a lower-case w. An ordinal comparison
            /// with a capitalised form fails.
            /// </summary>
            public static string SubTypewebFltEventsReported = "SubTypewebFltEventsReported";
            public static string IconType = "IconType";
            public static string MalwareDetectIDReported = "MalwareDetectIDReported";
            public static string WebFltEventIDsReported = "WebFltEventIDsReported";
        }

        public static class UserInterface
        {
            public static string Type = "UserInterface";
        }

        public static class Scam
        {
            public static string Type = "Scam";
            /// <summary>
            /// The four response texts are distinct from one another. Each is its field name
            /// without the "SubType" prefix.
            /// </summary>
            public static string SubTypeSafeScanResponse = "SafeScanResponse";
            public static string SubTypePotentialScamScanResponse = "PotentialScamScanResponse";
            public static string SubTypeScamScanResponse = "ScamScanResponse";
            public static string SubTypeUnknownScanResponse = "UnknownScanResponse";
        }

        public static class VPN
        {
            public static string Type = "VPN";
            public static string VPNPoliciesChannelID = "0DEF672E-0466-4D58-8471-25B405977786";

            public static string SubTypeDetectionEvent = "SubTypeDetectionEvent";
            public static string SubTypeVPNConnectedFromIPM = "SubTypeVPNConnectedFromIPM";
            public static string SubTypeVPNAddedToTrustedFromIPM = "SubTypeVPNAddedToTrustedFromIPM";
            public static string SubTypeRemovedFromTrustedNetworks = "SubTypeRemovedFromTrustedNetworks";
            public static string SubTypeTrustedNetworks = "SubTypeTrustedNetworks";
            public static string SubTypeNetworkCategories = "SubTypeNetworkCategories";
            public static string SubTypeVPNSettings = "SubTypeVPNSettings";
            /// <summary>
            /// These two texts match Tuneup's "ScanRequest" and "ScannerResponse". Only the type or
            /// channel separates VPN scan traffic from Tuneup's.
            /// </summary>
            public static string SubTypeScanRequest = "ScanRequest";
            public static string SubTypeScannerResponse = "ScannerResponse";
            public static string SubTypeDisconnectEvent = "SubTypeDisconnectEvent";

            /// <summary>
            /// The three DetectionIgnored texts each keep the full field name, including the
            /// "SubType" prefix.
            /// </summary>
            public static string SubTypeDetectionIgnoredVPNAlreadyConnected = "SubTypeDetectionIgnoredVPNAlreadyConnected";
            public static string SubTypeDetectionIgnoredTrustedNetwork = "SubTypeDetectionIgnoredTrustedNetwork";
            public static string SubTypeDetectionIgnoredLocationServicesRequired = "SubTypeDetectionIgnoredLocationServicesRequired";
        }
    }

}
