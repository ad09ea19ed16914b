/*
 * Edits the global family protection settings through a FamilyProtectionSettingsModel built from
 * the policy packet. The override type goes to the combo as its enum name and is parsed back when
 * saving. Saving reads the packet again, so fields this page does not show keep their stored
 * values. Cancel calls Refresh.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.MyKids;
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Global family protection settings: the protection switch, HTTPS scanning, how long and on
    /// what (URL or domain) a parent's override lasts, and the parent's email shown.
    /// </summary>
    public class FamilyProtectionSettingsVM : BaseVM
    {
        public ICommand btnApply_Click { get; set; }
        public ICommand btnCancel_Click { get; set; }

        public FamilyProtectionSettingsVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            btnApply_Click = new RelayCommand(() => Save());
            btnCancel_Click = new RelayCommand(() => Refresh());
        }

        public override void PrepareToShow()
        {
            // Model is cleared before the read, so if the read throws, no model is left from an
            // earlier showing.
            Model = null;
            myKidsGlobalSettingsPolicyPacket settings = new FamilyProtectionDataAccess().GetPolicies();
            if (settings == null) throw new Exception("FamilyProtectionDataAccess.GetPolicies returned null");

            MyKidsOverrideSettings overrideSettings = settings.GetOverrideSettings();
            Model = new FamilyProtectionSettingsModel()
            {
                chkFamilyProtection_Checked = settings.IsEnabled,
                chkSSLScanning_Checked = settings.IsSSLEnabled,
                comboOverrideAccessDuration_Value = overrideSettings.OverrideTime,
                comboAfterOverrideAccessMode_Value = overrideSettings.OverrideType.ToString(),
                lblEmail_Text = settings.ParentEmailAccount
            };
        }

        /// <summary>
        /// The policy is read again so that fields this page does not show keep their stored
        /// values.
        /// </summary>
        public override void PrepareToSave()
        {
            FamilyProtectionSettingsModel model = Model as FamilyProtectionSettingsModel;
            FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();
            myKidsGlobalSettingsPolicyPacket settings = da.GetPolicies();
            if (settings == null) throw new Exception("FamilyProtectionDataAccess.GetPolicies returned null");

            settings.IsEnabled = model.chkFamilyProtection_Checked;
            settings.IsSSLEnabled = model.chkSSLScanning_Checked;

            MyKidsOverrideSettings overrideSettings = settings.GetOverrideSettings();
            overrideSettings.OverrideTime = model.comboOverrideAccessDuration_Value;
            eMyKidsOverrideType overrideType;
            // If the combo text is not an eMyKidsOverrideType name, the stored type is kept, while
            // the override duration is still written.
            if (Enum.TryParse(model.comboAfterOverrideAccessMode_Value, out overrideType))
            {
                overrideSettings.OverrideType = overrideType;
            }
            // The edited override settings are set back on the packet before the packet is
            // written.
            settings.SetOverrideSettings(overrideSettings);

            da.SetPolicies(settings);
        }
    }
}
