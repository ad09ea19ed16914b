/*
 * Holds the Wi-Fi detector checkbox state for the VPN settings page, raising a change notification
 * on every assignment, even when the value is unchanged.
 */
using Jalvivik.ObjectModule.VPN;

namespace Jalvivik.ManagementConsole.VM.VPN
{
    public class VPNSettingsModel : BaseModel
    {
        private bool _chkWifiDetector_Checked;
        public bool chkWifiDetector_Checked
        {
            get { return _chkWifiDetector_Checked; }
            set
            {
                _chkWifiDetector_Checked = value;
                NotifyPropertyChanged("chkWifiDetector_Checked");
            }
        }
    }
}
