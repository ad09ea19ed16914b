/*
 * Hosts one child user's profile pages: settings, reports, time limits and site filters. Each is
 * created with this object as its parent and registered with a ViewSelectorVM in that order. Show
 * records the user's ID and SID in public fields that the children read, for example the time
 * limits page in its PrepareToShow, so it has to run before any child page is shown.
 */
using Jalvivik.ManagementConsole.VM.Controls;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    public class FamilyProtectionProfileVM : BaseVM
    {
        public FamilyProtectionProfileSettingsVM        vmSettings      { get; set; }
        public FamilyProtectionProfileTimeLimitsVM      vmTimeLimits    { get; set; }
        public FamilyProtectionProfileReportsVM         vmReports       { get; set; }
        public FamilyProtectionSiteFiltersVM            vmSiteFilters { get; set; }

        private string _lblProfileNameMessage_Text;
        public string lblProfileNameMessage_Text { get { return _lblProfileNameMessage_Text; } set { if (value != _lblProfileNameMessage_Text) { _lblProfileNameMessage_Text = value; NotifyPropertyChanged("lblProfileNameMessage_Text"); } } }

        private Jalvivik.ManagementConsole.VM.Controls.ViewSelectorVM _viewSelector;
        public Jalvivik.ManagementConsole.VM.Controls.ViewSelectorVM ViewSelector { get { return _viewSelector; } set { if (_viewSelector != value) { _viewSelector = value; NotifyPropertyChanged("ViewSelector"); } } }

        public int      _userToEdit;
        public string   _userToEditSID;
        
        public FamilyProtectionProfileVM(BaseVM parent, ViewMode viewMode) : base(parent, viewMode)
        {
            vmSettings = new FamilyProtectionProfileSettingsVM(this);
            vmTimeLimits = new FamilyProtectionProfileTimeLimitsVM(this);
            vmReports = new FamilyProtectionProfileReportsVM(this);
            vmSiteFilters = new FamilyProtectionSiteFiltersVM(this);
            this.ViewSelector = new Jalvivik.ManagementConsole.VM.Controls.ViewSelectorVM(this, null, new BaseVM[] { vmSettings, vmReports, vmTimeLimits, vmSiteFilters });
        }

        public override bool IsSelected
        {
            get { return base.IsSelected; }
            set
            {
                // Selecting the profile while no child view is selected opens the reports page
                // instead of setting the base flag; every other value passes straight through.
                if(value && this.ViewSelector.SelectedView == null)
                    vmReports.Show(true, null); // by default
                else
                    base.IsSelected = value;
            }
        }
        /// <summary>
        /// The name only fills the title resource. The ID and SID are stored before Show(true,
        /// null) so that the children load the new user.
        /// </summary>
        public void Show(int id, string name, string sID)
        {
            _userToEdit = id;
            _userToEditSID = sID;
            lblProfileNameMessage_Text = BaseVM.Resx("JID_MCD_TITLE_PROFILE", name);
            this.Show(true, null);
        }
        /// <summary>
        /// Going back only hides this view and reports true.
        /// </summary>
        protected override bool NavigateBackOveride()
        {
            Hide();
            return true;
        }
    }
}
