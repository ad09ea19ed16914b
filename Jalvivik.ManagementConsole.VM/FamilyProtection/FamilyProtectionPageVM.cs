/*
 * Hosts the family protection section. It creates the overview, settings, alerts and schedule view
 * models, puts them in a view selector, and makes the overview the landing page. The overview
 * calls LoggedIn and LoggedOut to swap the top menu between the full set of views and an empty
 * menu. Header clicks and the hide step are passed on to the overview. The file also holds plain
 * data holders for category percentages, history entries and domain counts.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule;
using System;
using System.Timers;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    public class FamilyProtectionPageVM : BaseVM
    {
        public FamilyProtectionOverviewVM vmOverview { get; set; } = null;
        public FamilyProtectionSettingsVM vmSettings { get; set; } = null;
        public FamilyProtectionAlertsVM vmAlerts { get; set; } = null;

        public FamilyProtectionScheduleVM vmSchedule { get; set; } = null;

        private ViewSelectorVM _viewSelector = null;
        public ViewSelectorVM ViewSelector
        {
            get
            {
                return _viewSelector;
            }
            set
            {
                if (value != _viewSelector)
                {
                    _viewSelector = value;
                    NotifyPropertyChanged("ViewSelector");
                }
            }
        }

        private ViewSelectorVM _TopMenu = null;
        public ViewSelectorVM TopMenu
        {
            get
            {
                return _TopMenu;
            }
            set
            {
                if (value != _TopMenu)
                {
                    _TopMenu = value;
                    NotifyPropertyChanged("TopMenu");
                }
            }
        }

        /// <summary>
        /// Selecting the page before any view is chosen shows the overview instead of setting the
        /// base flag.
        /// </summary>
        public override bool IsSelected
        {
            get
            {
                return base.IsSelected;
            }

            set
            {
                //Set handler for the cases showing MyKids when user is logged in CL
                if (value == true && this.ViewSelector.SelectedView == null)
                {
                    vmOverview.Show(true);
                }
                else
                {
                    base.IsSelected = value;
                }
            }
        }
        public FamilyProtectionPageVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            vmOverview = new FamilyProtectionOverviewVM(this);
            vmSettings = new FamilyProtectionSettingsVM(this);
            vmAlerts = new FamilyProtectionAlertsVM(this);
            vmSchedule = new FamilyProtectionScheduleVM(this);

            // The view selector has no parent selector here, whereas LoggedIn builds the top menu
            // with this selector as its parent.
            ViewSelector = new ViewSelectorVM(this, null, vmOverview, vmSettings, vmAlerts, vmSchedule);

            LandingPage = vmOverview;
        }

        public void ActivityDetected()
        {
        }

        /// <summary>
        /// Marks the overview as inactive and reloads it, and shows it again only when this page is
        /// selected.
        /// </summary>
        private void _timerLoggedIn_Elapsed(object sender, ElapsedEventArgs e)
        {
            vmOverview.LoggedIn(true, true);
            if (IsSelected)
            {
                vmOverview.Show(true);
            }
        }

        public override void PrepareToShow()
        {
        }

        /// <summary>
        /// Under WSA the top menu is left as it is.
        /// </summary>
        public void LoggedIn()
        {
            if (InteractivityVM.Instance.IsWSA)
            {
                return;
            }
            TopMenu = new ViewSelectorVM(this, ViewSelector, vmOverview, vmSettings, vmAlerts, vmSchedule);
        }
        public void LoggedOut()
        {
            // Replaces the menu with one that has no views, so the signed-out page offers no
            // navigation.
            TopMenu = new ViewSelectorVM(this, null);
        }

        /// <summary>
        /// Clears the overview's inactivity flag without reloading.
        /// </summary>
        public override void PrepareToHide()
        {
            vmOverview.LoggedIn(false, false);
        }

        public override void HeaderClicked()
        {
            vmOverview.HeaderClicked(); //proxy to family protection overview page
        }
    }

    /// <summary>
    /// Holds a category's percentage both as display text and as a float.
    /// </summary>
    public class CategoryPercentage
    {
        public string Name { get; set; } = null;
        public string Name_t { get; set; } = null;
        public string Percentage { get; set; } = null;
        public float fPercentage { get; set; } = 0f;
    }

    public class FamilyProtectionHistoryItem
    {
        public int UserId { get; set; }
        public string Action { get; set; }
        public string Domain { get; set; }
        public string Category { get; set; }
        public string TimePrefix { get; set; }
        public string Time { get; set; }
        public string TimePostfix { get; set; }
        public string Reason { get; set; }

        /// <summary>
        /// Both flags default to false, so an entry marks neither state until one is set.
        /// </summary>
        public bool IsDenied { get; set; } = false;
        public bool IsAllowed { get; set; } = false;

        public string DomainDisplay { get; set; }
        public string CategoryDisplay { get; set; }
    }

    public class FamilyProtectionDomainByCount
    {
        public string Domain { get; set; } = null;
        public string Count { get; set; } = null;
    }
}
