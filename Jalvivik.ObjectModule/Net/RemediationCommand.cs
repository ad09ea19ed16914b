/*
 * Lists the fixes a warning can offer. WCF exchanges each one by its EnumMember name, while
 * packets store its number. No member sets a value, so the 51 members take 0 to 50 in declaration
 * order: Invalid is 0, Scan is 8 and needbackup is 50.
 */
using System.Runtime.Serialization;

namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// What a warning offers the user to fix it. Packets carry it as a number
    /// (GenericPacket.RemediationCommand), and a packet without one reads as Invalid.
    /// </summary>
    [DataContract(Name = "RemediationCommand")]
    public enum RemediationCommand
    {
        /// <summary>
        /// Being first gives Invalid the value 0, the number a packet's missing command maps to.
        /// </summary>
        [EnumMember] Invalid,
        [EnumMember] RebootNow,
        [EnumMember] Uninstall,
        [EnumMember] Disable,
        [EnumMember] Enable,
        [EnumMember] StopSnooze,
        [EnumMember] InstallService,
        [EnumMember] Renew,
        [EnumMember] Scan,
        [EnumMember] StartService,
        [EnumMember] Update,
        [EnumMember] Launch,
        [EnumMember] Activate,
        [EnumMember] ActivateAVComponent,
        [EnumMember] AvScanOutdated,
        [EnumMember] ContextAction,
        [EnumMember] Deactivate,
        [EnumMember] Details,
        [EnumMember] DisableSnooze,
        [EnumMember] Document,
        [EnumMember] EnableNotifications,
        [EnumMember] EnableTurnOnOff,
        [EnumMember] FeatureIsNotInstalled,
        [EnumMember] FeatureReInstall,
        [EnumMember] FixToggleFeature,
        [EnumMember] FullScan,
        [EnumMember] GoToAV,
        [EnumMember] GoToDescription,
        [EnumMember] Install,
        [EnumMember] InstallUpgrade,
        [EnumMember] LaunchCommonAlert,
        [EnumMember] MakeProtection,
        [EnumMember] OpenBehaviorHandle,
        [EnumMember] OpenStandaloneUI,
        [EnumMember] PerformQuickAction,
        [EnumMember] ProtectionServiceNotRunning,
        [EnumMember] RefreshEntitlement,
        [EnumMember] RefreshNotificationCenter,
        [EnumMember] ReinstallInbox,
        [EnumMember] SecureNowAndReinstall,
        [EnumMember] ShowAddRemovePrograms,
        [EnumMember] ShowMessage,
        [EnumMember] StatusNotification,
        [EnumMember] ToggleFeature,
        [EnumMember] TuneupNow,
        [EnumMember] Upgrade,
        [EnumMember] ViewScanReport,
        [EnumMember] WEBSHIELD_NEEDS_ENABLING,
        [EnumMember] WindowsFirewallProtectionWarning,
        [EnumMember] Worked,
        /// <summary>
        /// Putting a new member anywhere but after this one renumbers every member that follows, so
        /// numbers already held in packets would read as other commands. Renaming a member changes
        /// its WCF name.
        /// </summary>
        [EnumMember] needbackup
    }
}
