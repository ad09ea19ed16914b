/*
 * Edits when the parent is alerted: six counts and an interval taken from the alert settings
 * inside the global policy packet. PrepareToShow copies the stored values into spin-box
 * properties, and a missing alert-settings object falls back to a new one with its default values.
 * Apply reads the policy packet again, overwrites only the alert settings and writes the whole
 * packet back, so the other policy fields keep their stored values. Cancel calls Refresh rather
 * than Hide.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.MyKids;
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// When the parent is alerted: after how many blocked-site, override, child-module, admin
    /// sign-in or tampering attempts, and at most one alert of a kind per interval.
    /// </summary>
    public class FamilyProtectionAlertsVM : BaseVM
    {
        private int _spnBlockedAttempts_Value;
        private int _spnOverrideAttempts_Value;
        private int _spnAccessAttempts_Value;
        private int _spnAdminLoginAttempts_Value;
        private int _spnTamperAttempts_Value;
        private int _spnAlertsIntervalMinutes_Value;

        public int spnBlockedAttempts_Value { get => _spnBlockedAttempts_Value; set => SetValue(ref _spnBlockedAttempts_Value, value); }
        public int spnOverrideAttempts_Value { get => _spnOverrideAttempts_Value; set => SetValue(ref _spnOverrideAttempts_Value, value); }
        public int spnAccessAttempts_Value { get => _spnAccessAttempts_Value; set => SetValue(ref _spnAccessAttempts_Value, value); }
        public int spnAdminLoginAttempts_Value { get => _spnAdminLoginAttempts_Value; set => SetValue(ref _spnAdminLoginAttempts_Value, value); }
        public int spnTamperAttempts_Value { get => _spnTamperAttempts_Value; set => SetValue(ref _spnTamperAttempts_Value, value); }
        public int spnAlertsIntervalMinutes_Value { get => _spnAlertsIntervalMinutes_Value; set => SetValue(ref _spnAlertsIntervalMinutes_Value, value); }

        public ICommand btnApply_Click { get; set; }
        public ICommand btnCancel_Click { get; set; }

        /// <summary>
        /// The page is built in View mode and has no view-mode parameter, unlike the add-profile
        /// page.
        /// </summary>
        public FamilyProtectionAlertsVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            btnApply_Click = new RelayCommand(() => Save());
            btnCancel_Click = new RelayCommand(() => Refresh());
        }

        public override void PrepareToShow()
        {
            myKidsGlobalSettingsPolicyPacket settings = new FamilyProtectionDataAccess().GetPolicies();
            // A missing policy packet stops the page with an exception, while missing alert
            // settings inside it only fall back to defaults.
            if (settings == null) throw new Exception("FamilyProtectionDataAccess.GetPolicies returned null");

            MyKidsAlertsSettigns alerts = settings.GetAlertSettings() ?? new MyKidsAlertsSettigns();
            spnBlockedAttempts_Value = alerts.BlockedAttempts;
            spnOverrideAttempts_Value = alerts.OverrideAttempts;
            spnAccessAttempts_Value = alerts.AccessAttempts;
            spnAdminLoginAttempts_Value = alerts.AdminLoginAttempts;
            spnTamperAttempts_Value = alerts.TamperAttempts;
            spnAlertsIntervalMinutes_Value = alerts.AlertsIntervalMinutes;
        }

        public override void PrepareToSave()
        {
            FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();
            // The packet is fetched fresh rather than kept from PrepareToShow, so the write starts
            // from the stored values of every field this page does not edit.
            myKidsGlobalSettingsPolicyPacket settings = da.GetPolicies();
            if (settings == null) throw new Exception("FamilyProtectionDataAccess.GetPolicies returned null");

            MyKidsAlertsSettigns alerts = settings.GetAlertSettings() ?? new MyKidsAlertsSettigns();
            alerts.BlockedAttempts = spnBlockedAttempts_Value;
            alerts.OverrideAttempts = spnOverrideAttempts_Value;
            alerts.AccessAttempts = spnAccessAttempts_Value;
            alerts.AdminLoginAttempts = spnAdminLoginAttempts_Value;
            alerts.TamperAttempts = spnTamperAttempts_Value;
            alerts.AlertsIntervalMinutes = spnAlertsIntervalMinutes_Value;
            // The settings must be set back, because alerts may be a new object that the packet
            // does not yet hold.
            settings.SetAlertSettings(alerts);

            da.SetPolicies(settings);
        }
    }
}
