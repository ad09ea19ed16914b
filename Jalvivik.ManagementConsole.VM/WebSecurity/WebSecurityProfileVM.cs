/*
 * Holds one kid's profile page and its three child views (reports, settings and site filters) in a
 * ViewSelectorVM. Show records which kid is being edited, and the child views read that state when
 * they prepare themselves.
 */
using Jalvivik.ManagementConsole.VM.Controls;

namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    public class WebSecurityProfileVM : BaseVM
    {
        #region "Private propertyes"

        private ViewSelectorVM _viewSelector;

        private string _lblProfileNameMessage_Text;

        /// <summary>
        /// used to save user to edit in this class
        /// </summary>
        public int _userToEdit = 0;                 //ID of the selected kid

        /// <summary>
        /// used to save user to edit SID in this class
        /// </summary>
        public string _userToEditSID;

        #endregion

        #region "Properties"
        public WebSecurityProfileSettingsVM vmSettings { get; set; }

        public WebSecurityProfileReportsVM vmReports { get; set; }

        public WebSecuritySiteFiltersVM vmSiteFilters { get; set; }



        public string lblProfileNameMessage_Text
        {
            get
            {
                return _lblProfileNameMessage_Text;
            }
            set
            {
                if (value != _lblProfileNameMessage_Text)
                {
                    _lblProfileNameMessage_Text = value;
                    NotifyPropertyChanged("lblProfileNameMessage_Text");
                }
            }
        }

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

        #endregion

        #region "Constructor"

        public WebSecurityProfileVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            vmSettings = new WebSecurityProfileSettingsVM(this);
            vmReports = new WebSecurityProfileReportsVM(this);
            vmSiteFilters = new WebSecuritySiteFiltersVM(this);

            // Child view order is reports, settings, then site filters. The same instances stay in
            // use for every profile that is shown.
            ViewSelector = new ViewSelectorVM(this, null, new BaseVM[] { vmReports, vmSettings, vmSiteFilters });

        }
        #endregion

        #region "Methods"

        /// <summary>
        /// Selecting the page while no child view is selected opens the reports view instead of
        /// setting base.IsSelected. Deselecting, or selecting with a view already chosen, goes
        /// straight to the base.
        /// </summary>
        public override bool IsSelected
        {
            get { return base.IsSelected; }
            set
            {
                if (value == true && ViewSelector.SelectedView == null)
                {
                    vmReports.Show(true, null);
                }
                else
                {
                    base.IsSelected = value;
                }
            }
        }

        /// <summary>
        /// The id and SID are stored before showing, because
        /// WebSecurityProfileSettingsVM.PrepareToShow reads _userToEdit from here. The title is the
        /// localized profile message formatted with the name.
        /// </summary>
        public void Show(int id, string name, string sID)
        {
            _userToEdit = id;
            _userToEditSID = sID;

            lblProfileNameMessage_Text = Resx("JID_MCD_TITLE_PROFILE", name);
            Show(true, null);
        }
        #endregion
    }

}
