/*
 * Builds the web security section from three child view models that all have this page as parent.
 * A view selector covers all three, and the top menu holds only the overview. The overview is the
 * landing page. Selecting the page while no child view is selected shows the overview instead of
 * only marking the page selected.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using System;

namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    /// <summary>
    /// Web security page: the profile overview, the add-profile page and one profile's pages
    /// (reports, settings, site filters).
    /// </summary>
    public class WebSecurityPageVM : BaseVM, IDisposable
    {
        private ViewSelectorVM _viewSelector;
        private ViewSelectorVM _topMenu;

        public WebSecurityOverviewVM vmOverview { get; set; }
        public WebSecurityAddProfileVM vmAddProfile { get; set; }
        public WebSecurityProfileVM vmProfile { get; set; }

        public WebSecurityPageVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            vmOverview = new WebSecurityOverviewVM(this);
            vmAddProfile = new WebSecurityAddProfileVM(this);
            vmProfile = new WebSecurityProfileVM(this);

            // Adding a profile and one profile's pages are reached from the overview only.
            ViewSelector = new ViewSelectorVM(this, null, vmOverview, vmAddProfile, vmProfile);
            // ViewSelector is passed in here, so it has to be assigned on the line before.
            TopMenu = new ViewSelectorVM(this, ViewSelector, vmOverview);
            LandingPage = vmOverview;
        }

        public ViewSelectorVM ViewSelector { get { return _viewSelector; } set { if (value != _viewSelector) { _viewSelector = value; NotifyPropertyChanged("ViewSelector"); } } }
        public ViewSelectorVM TopMenu { get { return _topMenu; } set { if (value != _topMenu) { _topMenu = value; NotifyPropertyChanged("TopMenu"); } } }

        public override bool IsSelected
        {
            get => base.IsSelected;
            set
            {
                // On this path selection is left to the overview's Show, and base.IsSelected is
                // not set directly.
                if (value && ViewSelector.SelectedView == null)
                    vmOverview.Show(true);
                else
                    base.IsSelected = value;
            }
        }

        public void Dispose()
        {
        }
    }
}
