/*
 * Hosts the security settings tabs: the constructor creates the four tab view models with this
 * page as their parent and hands the same instances to a ViewSelectorVM. The IsSelected override
 * makes the threat settings tab appear when the page is selected while no view has been chosen
 * yet.
 */
using System;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Settings;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class SecuritySettingsPageVM : BaseVM, IDisposable
    {
        #region Members

        public ThreatSettingsVM vmThreatSettingsTab { get; set; }
        public ThreatExclusionVM vmThreatExclusionTab { get; set; }
        public WebProtectionVM vmWebProtectionTab { get; set; }
        public PrivacySettingsVM vmPrivacySettingsTab { get; set; }

        private ViewSelectorVM _viewSelector;
        public ViewSelectorVM ViewSelector
        {
            get { return _viewSelector; }
            set { if (value != _viewSelector) { _viewSelector = value; NotifyPropertyChanged("ViewSelector"); } }
        }

        #endregion

        #region Methods

        public SecuritySettingsPageVM(BaseVM parent) : base(parent)
        {
            this.vmThreatSettingsTab = new ThreatSettingsVM(this);
            this.vmThreatExclusionTab = new ThreatExclusionVM(this);
            this.vmWebProtectionTab = new WebProtectionVM(this);
            this.vmPrivacySettingsTab = new PrivacySettingsVM(this);
            // The tabs are created first because the selector receives these exact instances; no
            // data object is passed.
            ViewSelector = new ViewSelectorVM(this, data: null, vmThreatSettingsTab, vmThreatExclusionTab, vmWebProtectionTab, vmPrivacySettingsTab);
        }

        public override bool IsSelected
        {
            get { return base.IsSelected;}
            set
            {
                if (value)
                {
                    // In this case the tab's Show is called and base.IsSelected is left unchanged.
                    // Deselecting, or selecting once a view is chosen, goes straight to the base
                    // setter.
                    if (ViewSelector.SelectedView == null)
                    {
                        this.vmThreatSettingsTab.Show();
                        return;
                    }
                }

                base.IsSelected = value;
            }
        }

        #endregion

        #region Overrides

        void IDisposable.Dispose() { }

        #endregion
    }
}
