using Jalvivik.ManagementConsole.VM.Controls;

namespace Jalvivik.ManagementConsole.VM.VPN
{
    /// <summary>
    /// The Wi-Fi protection tab of the VPN page: the detector setting, the trusted networks and
    /// the Wi-Fi reports, each a view of its own selector. The VPN page shows it only while the
    /// VPN is installed.
    /// </summary>
    public class VpnWifiProtectionVM : BaseVM
    {
        public VPNSettingsVM vmSettings { get; set; }
        public VPNTrustedNetworksVM vmTrustedNetworks { get; set; }
        public VPNWifiReportsVM vmReports { get; set; }

        private ViewSelectorVM _viewSelector;
        public ViewSelectorVM ViewSelector
        {
            get { return _viewSelector; }
            set
            {
                if (value != _viewSelector)
                {
                    _viewSelector = value;
                    NotifyPropertyChanged("ViewSelector");
                }
            }
        }

        private ViewSelectorVM _topMenu;
        public ViewSelectorVM TopMenu
        {
            get { return _topMenu; }
            set
            {
                if (value != _topMenu)
                {
                    _topMenu = value;
                    NotifyPropertyChanged("TopMenu");
                }
            }
        }

        public VpnWifiProtectionVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            vmSettings = new VPNSettingsVM(this);
            vmTrustedNetworks = new VPNTrustedNetworksVM(this);
            vmReports = new VPNWifiReportsVM(this);

            // The selector is built first because TopMenu takes it as its shared selector.
            ViewSelector = new ViewSelectorVM(this, null);
            // The menu lists the three views in this order: settings, trusted networks, reports.
            TopMenu = new ViewSelectorVM(this, ViewSelector, vmSettings, vmTrustedNetworks, vmReports);

            // The settings view is the landing page.
            LandingPage = vmSettings;
        }

        /// <summary>
        /// Selecting the tab with no view shown opens the settings.
        /// </summary>
        public override bool IsSelected
        {
            get { return base.IsSelected; }
            set
            {
                // This branch leaves base.IsSelected unset; showing the settings view does the
                // selecting.
                if (value && ViewSelector.SelectedView == null)
                {
                    vmSettings.Show(true, null);
                }
                else
                {
                    // Deselecting, or selecting while a view is already shown, goes straight to
                    // the base setter.
                    base.IsSelected = value;
                }
            }
        }
    }
}
