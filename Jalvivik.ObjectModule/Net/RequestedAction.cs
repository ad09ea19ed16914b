using System.Runtime.Serialization;

namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// An action the user asks for on a detection (Delete ... Remediate) or a page the report
    /// offers to open (the *Manager members and HistoryReports; see
    /// RequestActionItem.IsManagementAction).
    /// </summary>
    [DataContract(Name = "RequestedAction")]
    public enum RequestedAction
    {
        /// <summary>
        /// No member has an explicit value, so the numbers follow declaration order and the default
        /// value is Delete. Add new members only at the end so existing numbers stay the same.
        /// </summary>
        [EnumMember] Delete,
        [EnumMember] Quarantine,
        [EnumMember] Exclude,
        [EnumMember] Restore,
        [EnumMember] RestoreAndExclude,
        [EnumMember] DeleteFromQuarantine,
        [EnumMember] ReScan,
        [EnumMember] Remediate,
        [EnumMember] Reboot,
        [EnumMember] ExclusionManager,
        [EnumMember] PrivacyExclusionManager,
        [EnumMember] QuarantineManager,
        [EnumMember] HistoryReports
    }
}
