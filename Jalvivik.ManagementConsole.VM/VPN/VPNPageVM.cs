/*
 * Hosts the VPN page as a parent view model with two child pages, an overview and a Wi-Fi
 * protection page, both created in the constructor with this page as their parent. ViewSelector
 * tracks which child view is shown, and TopMenu is a second selector built over the same two
 * children and tied to ViewSelector. Selecting the page while no view is chosen shows the overview
 * instead of just marking the page selected. PrepareToShow hides the Wi-Fi protection page each
 * time the page is prepared.
 */
namespace Jalvivik.ManagementConsole.VM.VPN
{
    public class VPNPageVM : BaseVM
    {
        private VPNOverviewVM _OverviewPage;
        private VpnWifiProtectionVM _vmWifiProtection;

        private Jalvivik.ManagementConsole.VM.Controls.ViewSelectorVM _viewSelector;
        private Jalvivik.ManagementConsole.VM.Controls.ViewSelectorVM _TopMenu;

        public VPNOverviewVM vmOverviewPage
        {
            get { return _OverviewPage; }
            set { _OverviewPage = value; }
        }
        public VpnWifiProtectionVM vmWifiProtection
        {
            get { return _vmWifiProtection; }
            set { _vmWifiProtection = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="Jalvivik.ManagementConsole.VM.Controls.ViewSelectorVM"/>
        /// used to manage the view displayed in the VPN page.
        /// </summary>
        public Jalvivik.ManagementConsole.VM.Controls.ViewSelectorVM ViewSelector
        {
            get
            {
                return this._viewSelector;
            }

            set
            {
                // Raises the change notification only when a different instance is assigned.
                if (value != this._viewSelector)
                {
                    this._viewSelector = value;
                    this.NotifyPropertyChanged("ViewSelector");
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="Jalvivik.ManagementConsole.VM.Controls.ViewSelectorVM"/>
        /// used to manage the top menu of the VPN page.
        /// </summary>
        public Jalvivik.ManagementConsole.VM.Controls.ViewSelectorVM TopMenu
        {
            get
            {
                return this._TopMenu;
            }

            set
            {
                if (value != this._TopMenu)
                {
                    this._TopMenu = value;
                    this.NotifyPropertyChanged("TopMenu");
                }
            }
        }


        public VPNPageVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            vmOverviewPage = new VPNOverviewVM(this);
            vmWifiProtection = new VpnWifiProtectionVM(this);
            ViewSelector = new Controls.ViewSelectorVM(this, null);

            // TopMenu must be built after ViewSelector and both child pages, because it receives
            // them; building it earlier would hand it null references.
            TopMenu = new Controls.ViewSelectorVM(this, ViewSelector, new BaseVM[]
                {
                    vmOverviewPage,
                    vmWifiProtection
                });

        }

        public override bool IsSelected
        {
            set
            {
                // When selecting with no view chosen yet, the overview is shown and
                // base.IsSelected is not set directly in this branch; deselecting, or selecting
                // once a view exists, goes straight to the base setter.
                if (value && ViewSelector.SelectedView == null)
                {
                    this.vmOverviewPage.Show(true, null);
                }
                else
                {
                    base.IsSelected = value;
                }
            }

            get
            {
                return base.IsSelected;
            }
        }
    

        public override void PrepareToShow()
        {
            this.ShowSettings(false);
        }

        /// <summary>
        /// Changes only the visibility of the Wi-Fi protection child; the overview is left as it
        /// is.
        /// </summary>
        public void ShowSettings(bool show)
        {
            vmWifiProtection.IsVisible = show;
        }
    }
}
