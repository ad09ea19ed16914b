using Jalvivik.ObjectModule.Entitlement;
using System.Runtime.Serialization;

namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// The data contract name fixes the wire name of the type, so renaming the C# enum does not
    /// change what clients see.
    /// </summary>
    [DataContract(Name = "DeviceType")]
    public enum DeviceType
    {
        /// <summary>
        /// Members serialize by name, not by number, so renaming a member breaks peers that still
        /// send the old name.
        /// </summary>
        [EnumMember]
        Unknown,
        [EnumMember] PC,
        [EnumMember] Mac,
        [EnumMember] Android,
        /// <summary>
        /// All is an ordinary member, not a flag combination; it is sent as its own value.
        /// </summary>
        [EnumMember]
        All
    }

    /// <summary>
    /// Removing or renaming a member breaks deserialization for peers that still send it, because
    /// members are matched by name.
    /// </summary>
    [DataContract(Name = "FeatureType")]
    public enum FeatureType
    {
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
        [EnumMember]
        PrivacyShield
    }
}

namespace Jalvivik.ObjectModule.Devices
{
    /// <summary>
    /// Marked serializable with no explicit values, so binary-serialized data depends on
    /// declaration order.
    /// </summary>
    [System.Serializable]
    public enum Status
    {
        NotSet,
        Protected,
        NotProtected,
        UnResponsive
    }

    [System.Serializable]
    public enum DeviceAction
    {
        None,
        SoftDelete
    }
}
