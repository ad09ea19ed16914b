/*
 * Central string keys for UI elements that a restriction policy can name, grouped by product area.
 * Each value is a view-model class name, a dot, and an element name with a prefix such as vm, btn,
 * Btn or pnl. The fields are static strings, not constants, so they are read at run time and can
 * be reassigned.
 */
namespace Jalvivik.ObjectModule.UIPolicy
{
    public static class RestrictionElementName
    {
        public static class AntiMalware
        {
            // Security Tab:
            public static string SecuritySettingsPagePrivacySettingsTab = @"SecuritySettingsPageVM.vmPrivacySettingsTab";
            public static string SecuritySettingsPageWebProtectionTab = @"SecuritySettingsPageVM.vmWebProtectionTab";
            public static string SecuritySettingsPageApplicationExclusionsTab = @"SecuritySettingsPageVM.vmApplicationExclusionsTab";
            /// <summary>
            /// Save buttons here use the btn prefix while apply buttons use Btn, so keys differ in
            /// the case of their prefix.
            /// </summary>
            public static string ThreatSettingsSaveButton = @"ThreatSettingsVM.btnSave";
            public static string SnoozeSnoozeButton = @"SnoozeVM.btnSnooze";
            public static string WebProtectionFireWallSettingsPanel = @"WebProtectionVM.pnlFireWallSettings";

            // MainWindow
            public static string HomePageSecureNowButton = @"SecureNowStatusVM.btnSecureNow";

            // ThreatSettings Window:
            public static string ThreatSettingsUnsnoozeButton = @"ThreatSettingsVM.btnUnsnooze";
            public static string ThreatExclusionSaveThreatExclusionRecordsButton = @"ThreatExclusionVM.btnSaveThreatExclusionRecords";
            public static string ApplicationExclusionsApplyButton = @"ApplicationExclusionsVM.BtnApply";
            public static string PrivacySettingsApplyButton = @"PrivacySettingsVM.BtnApply";
            /// <summary>
            /// The field says privacy exclusions, but the value names CamMikeExclusionsVM; the
            /// value, not the field name, identifies the element.
            /// </summary>
            public static string PrivacyExclusionsApplyButton = @"CamMikeExclusionsVM.BtnApply";
            public static string WebProtectionApplyButton = @"WebProtectionVM.BtnApply";
            public static string WebProtectionAdsBlockerSettingsPanel = @"WebProtectionVM.pnlAdsBlockerSettings";
            public static string ScheduleScanApplyButton = @"ScheduleVM.BtnApply";
            public static string SecurityScheduleReportsApplyButton = @"SecurityScheduleReportsVM.BtnApply";
            
            //Quaranitne Page
            public static string QuarantinRestoreButton= @"QuarantineVM.BtnRestore";
            public static string QuarantineDeleteButton = @"QuarantineVM.BtnDelete";

            //scan progress:
            public static string ScanPauseButton = @"ScanPageVM.pnlPause";

            //manual scan progress:
            public static string ScanViewerScanPauseButton = @"RequestedScanPageVM.pnlPause";
        }

        public static class Devices
        {
            /// <summary>
            /// Devices keys cover the page on MainWindowVM and its apply and delete buttons,
            /// written btnApply and BtnDelete with different case.
            /// </summary>
            public static string MainWindowDevicesPage = @"MainWindowVM.vmDevicesPage";
            public static string DevicesPageApplyButton = @"DevicesPageVM.btnApply";
            public static string DevicesPageDeleteButton = @"DevicesPageVM.BtnDelete";
        }

        public static class Settings
        {
            public static string SettingsPageConsoleTab = @"SettingsPageVM.vmConsoleTab";
            public static string ConsoleSettingsSaveButton = @"ConsoleSettingsVM.btnSave";
            public static string SettingsPageUpdatesTab = @"SettingsPageVM.vmUpdatesTab";
            /// <summary>
            /// These CheckBox keys name pnl panel elements of ConsoleSettingsVM, and
            /// SupportUserDashboard maps to pnlHomePageQuickActions.
            /// </summary>
            public static string ConsoleSettingsRestrictAccessToAMCheckBox = @"ConsoleSettingsVM.pnlRestrictAccessToAM";
            public static string ConsoleSettingsRestrictAccessToDevicesCheckBox = @"ConsoleSettingsVM.pnlRestrictAccessToDevices";
            public static string ConsoleSettingsSupportUserDashboardCheckBox = @"ConsoleSettingsVM.pnlHomePageQuickActions";
            public static string ConsoleSettingsSupportQuarantineGroupViewCheckBox = @"ConsoleSettingsVM.pnlQuarantineGroupView";
        }

        public static class Backup
        {
            /// <summary>
            /// Backup keys name BackupPageVM sections with the vm prefix.
            /// </summary>
            public static string BackupPageSettings = @"BackupPageVM.vmSettings";
            public static string BackupPageReports = @"BackupPageVM.vmReports";
            public static string BackupPageSchedule = @"BackupPageVM.vmSchedule";
        }

        public static class VPN
        {
            public static string VpnWifiProtectionReports = @"VpnWifiProtectionVM.vmReports";
        }
    }
}
