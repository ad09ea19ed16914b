/*
 * Loads and saves the Wi-Fi detector flag of the VPN settings policy. PrepareToShow reads the
 * current policy packet from FeaturesDataAccess and wraps its flag in a new VPNSettingsModel.
 * PrepareToSave reads the packet again, overwrites only that flag with the model's value and sends
 * the whole packet back as one JSON policy, so the packet's other fields keep their stored values.
 * Cancel reloads through Refresh, and Save goes through the base Save.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.Net;
using System.Collections.Generic;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.VPN
{
    public class VPNSettingsVM : BaseVM
    {
        public ICommand btnCancel_Click { get; set; }
        public ICommand btnSave_Click { get; set; }

        public VPNSettingsVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            this.btnCancel_Click = new RelayCommand(() => { Refresh(); });
            this.btnSave_Click = new RelayCommand(() => { Save(); });
        }

        public override void PrepareToShow()
        {
            Model = null;

            FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
            Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket vpnSettingsPacket = featuresDataAccess.GetVPNSettingsPolicyPacket(FeatureType.VPNFeature);

            Model = new VPNSettingsModel()
            {
                chkWifiDetector_Checked = vpnSettingsPacket.WIFIDetectorEnabled,
            };
        }

        public override void PrepareToSave()
        {
            // Expects Model to be the VPNSettingsModel built in PrepareToShow, since its checkbox
            // value is read below.
            VPNSettingsModel model = Model as VPNSettingsModel;
            FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();

            Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket vpnSettingsPacket = featuresDataAccess.GetVPNSettingsPolicyPacket(FeatureType.VPNFeature);
            vpnSettingsPacket.WIFIDetectorEnabled = model.chkWifiDetector_Checked;

            featuresDataAccess.SetPolicies(FeatureType.VPNFeature, new List<string>() { vpnSettingsPacket.ToJson() }  );
        }        
    }
}
