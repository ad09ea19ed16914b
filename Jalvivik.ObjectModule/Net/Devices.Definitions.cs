/*
 * Data-contract enums for device and feature kinds used in WCF calls, plus the device Status and
 * DeviceAction enums in a second namespace, Jalvivik.ObjectModule.Devices. DataContractSerializer
 * writes each DeviceType and FeatureType member by its name. Renaming a member therefore changes
 * what goes on the wire, while reordering changes only the integer values seen by code that casts.
 * IDevicesService takes DeviceType and IFeaturesService takes FeatureType as parameters.
 */
using Jalvivik.ObjectModule.Entitlement;
using System.Runtime.Serialization;

namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// Unknown is 0 and All is 4; WinOptimize through ThinPlus continue at 5 to 8.
    /// </summary>
    [DataContract(Name = "DeviceType")]
    public enum DeviceType
    {
        [EnumMember]
        Unknown,
        [EnumMember] PCSecure,
        [EnumMember] Mac,
        [EnumMember] Android,
        [EnumMember]
        All,
        // Device kinds the cloud names for the stand-alone products and thin clients.
        [EnumMember] WinOptimize,
        [EnumMember] SuperProtect,
        [EnumMember] Thin,
        [EnumMember] ThinPlus
    }

    /// <summary>
    /// A value whose member lacks [EnumMember] cannot be serialized under a data contract, so any
    /// member added here needs the attribute, as every current member has.
    /// </summary>
    [DataContract(Name = "FeatureType")]
    public enum FeatureType
    {
        /// <summary>
        /// UnknownFeature is 0, so a FeatureType left at its default serializes as UnknownFeature.
        /// </summary>
        [EnumMember]
        UnknownFeature,
        [EnumMember]
        ProductSuiteFeature,
        [EnumMember]
        AntiVirusFeature,
        [EnumMember]
        AVCFeature,
        [EnumMember]
        ApplicationControlFeature,
        [EnumMember]
        IDTheftFeature,
        [EnumMember]
        MalwarePluginFeature,
        [EnumMember]
        myKidsFeature,
        [EnumMember]
        PrivateWindowsFirewallFeature,
        [EnumMember]
        PublicWindowsFirewallFeature,
        [EnumMember]
        DomainWindowsFirewallFeature,
        [EnumMember]
        TuneupFeature,
        [EnumMember]
        VulnerabilityFeature,
        [EnumMember]
        BackupFeature,
        [EnumMember]
        VulnerabilitySAFeature,
        [EnumMember]
        TuneupSAFeature,
        [EnumMember]
        BackupSAFeature,
        [EnumMember]
        RestoreFeature,
        [EnumMember]
        RestoreSAFeature,
        [EnumMember]
        ProductTuneupFeature,
        [EnumMember]
        ProductBackupFeature,
        [EnumMember]
        VPNFeature,
        [EnumMember]
        PasswordManagerFeature,
        [EnumMember]
        IdentityManagerFeature,
        [EnumMember]
        DeviceFeature,
        [EnumMember]
        MySubscription,
        [EnumMember]
        UserDashboard,
        /// <summary>
        /// PrivacyShield is 27, the last of the members declared one attribute per line.
        /// </summary>
        [EnumMember]
        PrivacyShield,
        // The members below are named by the screens, scanners and messages that use them; each
        // stands for a meaning that the members above do not cover.
        [EnumMember] AFD,
        /// <summary>
        /// AFD, just above, is 28 and Account is 29; the list ends with atp_inspections at 123, so
        /// a member inserted anywhere in this block shifts every later number.
        /// </summary>
        [EnumMember] Account,
        [EnumMember] AdvancedFirewall,
        [EnumMember] AntiPhishing,
        [EnumMember] AntiSpam,
        [EnumMember] AntiSpywareMalware,
        [EnumMember] Anti_Ransomware,
        [EnumMember] Apps,
        [EnumMember] AppsMgr,
        [EnumMember] AutoUpdater,
        [EnumMember] BASE,
        [EnumMember] BackupService,
        [EnumMember] DataBackup360,
        [EnumMember] DataGuard,
        [EnumMember] DataGuardService,
        [EnumMember] DataMngmt360,
        [EnumMember] DeactivateFireWall,
        [EnumMember] DeactivatePrevention,
        [EnumMember] DetectionResponse,
        [EnumMember] DevicesList,
        [EnumMember] Duplicates,
        [EnumMember] ETSScam,
        [EnumMember] EmptyTile,
        [EnumMember] EncryptorPreferences,
        [EnumMember] EncyptorTuneup,
        [EnumMember] EncyptorVulnerability,
        [EnumMember] FEATURE_TUNEUP_STAGING,
        [EnumMember] FEATURE_VULNERABILITY_STAGING,
        [EnumMember] FT_ANTIMALWARE,
        [EnumMember] FT_ANTIPHISHING,
        [EnumMember] FT_ANTISPAM,
        [EnumMember] FT_DEVICE_SCAN,
        [EnumMember] FT_FILEWRITER_FILTER,
        [EnumMember] FT_FIREWALL,
        [EnumMember] FT_PATCH,
        [EnumMember] FT_QUARANTINE,
        [EnumMember] FT_REGISTRY_FILTER,
        [EnumMember] FT_SIDE_RAIL,
        [EnumMember] FT_ScamDetector,
        [EnumMember] FT_TOOLTIP_SETTING,
        [EnumMember] FT_USERWATCH,
        [EnumMember] FileFolderAccessControl,
        [EnumMember] FileSync,
        [EnumMember] FireWallFeature,
        [EnumMember] IMPS,
        [EnumMember] Infrastructure,
        [EnumMember] License,
        [EnumMember] List,
        [EnumMember] LockDownUtil,
        [EnumMember] MacUninstall,
        [EnumMember] ManualScanScheduler,
        [EnumMember] MobileSecurity,
        [EnumMember] Monitoring,
        [EnumMember] NetworkBackup,
        [EnumMember] ObjectAccess,
        [EnumMember] OptimizerPro,
        [EnumMember] Overview,
        [EnumMember] PasswordPro,
        [EnumMember] Patch_Management,
        [EnumMember] PerformanceService,
        [EnumMember] PrivacyProtection,
        [EnumMember] Protect,
        [EnumMember] QuickActions,
        [EnumMember] ReportManager,
        [EnumMember] Researcher,
        [EnumMember] RestoreSharedFolder,
        [EnumMember] Scam,
        [EnumMember] Scan,
        [EnumMember] ScheduledScan,
        [EnumMember] SecureNow,
        [EnumMember] SecureWebBrowser,
        [EnumMember] SelfDefense,
        [EnumMember] Services,
        [EnumMember] SoftwareUpdater,
        [EnumMember] StandAloneBackupNow,
        [EnumMember] StandAloneCustomScan,
        [EnumMember] StandAloneFullScan,
        [EnumMember] StandAloneNormalScan,
        [EnumMember] SuiteBackupNow,
        [EnumMember] SuiteCustomScan,
        [EnumMember] SuiteFullScan,
        [EnumMember] SuiteNormalScan,
        [EnumMember] TrackersBlocker,
        [EnumMember] USG,
        [EnumMember] UnassignedNodeFeature,
        [EnumMember] Uninstaller,
        [EnumMember] VCP,
        [EnumMember] VM,
        [EnumMember] VTSService,
        [EnumMember] WPL,
        [EnumMember] WTP,
        [EnumMember] WebSafety,
        [EnumMember] WebSecurity,
        [EnumMember] WindowsUpdate100,
        [EnumMember] WscIntegrationSubFeature,
        [EnumMember] atp_inspections
    }
}

namespace Jalvivik.ObjectModule.Devices
{
    /// <summary>
    /// Status and DeviceAction are marked [System.Serializable] rather than being data contracts;
    /// NotSet is 0, so an unset Status reads as NotSet.
    /// </summary>
    [System.Serializable]
    public enum Status
    {
        NotSet,
        Protected,
        NotProtected,
        UnResponsive
    }

    /// <summary>
    /// None is 0 and SoftDelete is 1; IDevicesService also exposes a SoftDelete operation.
    /// </summary>
    [System.Serializable]
    public enum DeviceAction
    {
        None,
        SoftDelete
    }
}
