/*
 * Holds the values for the family protection settings page: the feature and SSL scanning switches,
 * the override access duration and the mode after an override, and the email label text. Each
 * setter stores the value and raises a change notification named after its property only when the
 * new value differs.
 */
using Jalvivik.ObjectModule;
using Jalvivik.ManagementConsole.Net;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    public class FamilyProtectionSettingsModel : BaseModel
    {
        private bool _chkFamilyProtection_Checked;
        public bool chkFamilyProtection_Checked { get { return _chkFamilyProtection_Checked; } set { if (value != _chkFamilyProtection_Checked) { _chkFamilyProtection_Checked = value; NotifyPropertyChanged("chkFamilyProtection_Checked"); } } }

        private bool _chkSSLScanning_Checked;
        public bool chkSSLScanning_Checked { get { return _chkSSLScanning_Checked; } set { if (value != _chkSSLScanning_Checked) { _chkSSLScanning_Checked = value; NotifyPropertyChanged("chkSSLScanning_Checked"); } } }

        private int _comboOverrideAccessDuration_Value;
        public int comboOverrideAccessDuration_Value { get { return _comboOverrideAccessDuration_Value; } set { if (value != _comboOverrideAccessDuration_Value) { _comboOverrideAccessDuration_Value = value; NotifyPropertyChanged("comboOverrideAccessDuration_Value"); } } }

        private string _comboAfterOverrideAccessMode_Value;
        public string comboAfterOverrideAccessMode_Value { get { return _comboAfterOverrideAccessMode_Value; } set { if (value != _comboAfterOverrideAccessMode_Value) { _comboAfterOverrideAccessMode_Value = value; NotifyPropertyChanged("comboAfterOverrideAccessMode_Value"); } } }

        private string _lblEmail_Text;
        public string lblEmail_Text { get { return _lblEmail_Text; } set { if (value != _lblEmail_Text) { _lblEmail_Text = value; NotifyPropertyChanged("lblEmail_Text"); } } }

        /// <summary>
        /// The empty constructor leaves both flags false, the duration 0 and all three strings null
        /// until they are assigned.
        /// </summary>
        public FamilyProtectionSettingsModel()
        {
        }
    }
}
