/*
 * Loads the profile statistics each time the view is shown and keeps them sorted by user ID. It
 * exposes three commands that lead to the parent WebSecurityPageVM's other views: one opens the
 * add-profile view, and one opens a single profile with its user ID, name and SID. The delete
 * command is a WebSecurityOverviewDeleteCommand built on this view model. DeleteProfile reloads
 * users and rules, removes the user through MyKidsManager, saves both only when that succeeds, and
 * then refreshes.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.MyKids;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    /// <summary>
    /// Lists the web security profiles with their allowed and blocked site counts, and opens,
    /// adds or deletes a profile.
    /// </summary>
    public class WebSecurityOverviewVM : BaseVM
    {
        private List<MyKidsDashboardReport> _lstProfiles;

        public ICommand btnAddProfile_Click { get; set; }
        public ICommand btnShowProfile_Click { get; set; }
        public ICommand btnDelete_Click { get; set; }

        public WebSecurityOverviewVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            // The parent is cast with "as", so a parent that is not a WebSecurityPageVM gives null
            // here and throws when the command runs.
            btnAddProfile_Click = new RelayCommand(() => (Parent as WebSecurityPageVM).vmAddProfile.Show(true));
            btnShowProfile_Click = new RelayCommand<MyKidsDashboardReport>(ShowProfile);
            btnDelete_Click = new WebSecurityOverviewDeleteCommand(this);
        }

        public List<MyKidsDashboardReport> lstProfiles
        {
            get { return _lstProfiles; }
            set { if (value != _lstProfiles) { _lstProfiles = value; NotifyPropertyChanged(nameof(lstProfiles)); } }
        }

        public override void PrepareToShow()
        {
            var reports = new FamilyProtectionDataAccess().GetStatistics();
            if (reports == null)
                throw new Exception("FamilyProtectionDataAccess.GetStatistics returned null");

            // ToList always makes a new list, so the setter's reference check passes and the bound
            // list is told to reload on every show.
            lstProfiles = reports.OrderBy(r => r.UserID).ToList();
        }

        private void ShowProfile(MyKidsDashboardReport profile)
        {
            // A null parameter does nothing.
            if (profile != null)
                (Parent as WebSecurityPageVM).vmProfile.Show(profile.UserID, profile.Name, profile.SID);
        }

        /// <summary>
        /// Removes the profile and its rule, saves both collections and reloads the list.
        /// </summary>
        internal void DeleteProfile(int userID)
        {
            var fpda = new FamilyProtectionDataAccess();
            var users = fpda.GetUsers();
            var rules = fpda.GetUserRules();
            if (users == null || rules == null)
                throw new Exception("FamilyProtectionDataAccess returned no users or rules");

            var manager = new MyKidsManager(users, rules, fpda.GetDefaults());
            // When DeleteUser returns false, nothing is written back.
            if (manager.DeleteUser(userID))
                fpda.SetUsers(users, rules);

            Refresh();
        }
    }
}
