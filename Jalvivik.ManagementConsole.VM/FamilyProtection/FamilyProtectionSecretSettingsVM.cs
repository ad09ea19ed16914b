/*
 * Shows and stores one hidden policy switch, which controls whether all traffic is scanned.
 * PrepareToShow reads it from the policy packet. Apply reads the packet again, changes only that
 * flag and writes the packet back, and AfterSave then hides the page. Cancel hides the page
 * without writing anything.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.MyKids;
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// The hidden settings the overview offers after five clicks on its header: whether all
    /// traffic is scanned, not only the browsers'.
    /// </summary>
    public class FamilyProtectionSecretSettingsVM : BaseVM
    {
        private bool _chkScanAllTraffic_Checked;
        public bool chkScanAllTraffic_Checked { get => _chkScanAllTraffic_Checked; set => SetValue(ref _chkScanAllTraffic_Checked, value); }

        public ICommand btnApply_Click { get; set; }
        public ICommand btnCancel_Click { get; set; }

        public FamilyProtectionSecretSettingsVM(BaseVM parent, ViewMode viewMode) : base(parent, viewMode)
        {
            btnApply_Click = new RelayCommand(() => Save());
            btnCancel_Click = new RelayCommand(() => Hide());
        }

        public override void PrepareToShow()
        {
            myKidsGlobalSettingsPolicyPacket settings = new FamilyProtectionDataAccess().GetPolicies();
            if (settings == null) throw new Exception("FamilyProtectionDataAccess.GetPolicies returned null");
            chkScanAllTraffic_Checked = settings.ScanAllTraffic;
        }

        public override void PrepareToSave()
        {
            FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();
            myKidsGlobalSettingsPolicyPacket settings = da.GetPolicies();
            if (settings == null) throw new Exception("FamilyProtectionDataAccess.GetPolicies returned null");
            // Only ScanAllTraffic changes on the freshly read packet, so every other policy field
            // is written back as it is stored.
            settings.ScanAllTraffic = chkScanAllTraffic_Checked;
            da.SetPolicies(settings);
        }

        public override void AfterSave()
        {
            Hide();
        }
    }
}
