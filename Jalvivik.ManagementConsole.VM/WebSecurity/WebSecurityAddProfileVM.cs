/*
 * Drives the form that adds a web security profile. PrepareToShow builds a new model each time,
 * with the Windows accounts headed by an all-profiles entry, the first avatar and the adult age
 * group, and clears the already-exists flag. PrepareToSave reads users and rules again and sets
 * that flag when the chosen SID already has a profile. Otherwise it creates the user, writes users
 * and rules back and shows the overview. Cancel returns to the overview without writing.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.MyKids;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    /// <summary>
    /// Adds a web security profile for a Windows account (or all profiles) with a picture; the
    /// new profile gets the default site rules of the adult age group.
    /// </summary>
    public class WebSecurityAddProfileVM : BaseVM
    {
        private bool _pnlAlreadyExists_Value;

        public List<ProfileModel> lstProfiles { get; set; }
        public ICommand btnApply_Click { get; set; }
        public ICommand btnCancel_Click { get; set; }
        public ICommand btnSelectProfile_Click { get; set; }

        public WebSecurityAddProfileVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            btnApply_Click = new WebSecurityAddProfileApplyCommand(this);
            btnCancel_Click = new WebSecurityAddProfileCancelCommand(this);
            // The parameter is the picked avatar's path; this needs PrepareToShow to have set
            // Model first.
            btnSelectProfile_Click = new RelayCommand<string>(source => (Model as WebSecurityProfileSettingsModel).imgProfileImage_Source = source);

            var assetsFolder = Directories.GetAssetsFolder();
            // The first of these six paths is the default picture that PrepareToShow selects.
            lstProfiles = new[] { "avatar-adult-male.png", "avatar-adult-female.png", "avatar-teen-male.png", "avatar-teen-female.png", "avatar-kid-male.png", "avatar-kid-female.png" }
                .Select(f => new ProfileModel() { Source = Path.Combine(assetsFolder, f) }).ToList();
        }

        /// <summary>
        /// Shown when the chosen account already has a profile; Apply then saves nothing.
        /// </summary>
        public bool pnlAlreadyExists_Value
        {
            get { return _pnlAlreadyExists_Value; }
            set { if (value != _pnlAlreadyExists_Value) { _pnlAlreadyExists_Value = value; NotifyPropertyChanged(nameof(pnlAlreadyExists_Value)); } }
        }

        public override void PrepareToShow()
        {
            // Cleared on each show so a warning from an earlier attempt does not carry over.
            pnlAlreadyExists_Value = false;

            // A null account list counts as empty, which leaves only the all-profiles entry.
            var accounts = new FamilyProtectionDataAccess().GetWindowsAccounts() ?? new List<ObjectModule.WindowsAccounts.WindowsMember>();
            var windowsAccounts = accounts
                .Select(a => new WindowsMember
                {
                    DisplayName = a.Name,
                    SID = a.SID,
                    Disabled = a.Status == ObjectModule.WindowsAccounts.WindowsMemberStatus.Disabled
                })
                .ToList();
            // Inserted at index 0 so that it is the default selection.
            windowsAccounts.Insert(0, new WindowsMember { DisplayName = "* " + Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES") + " *", SID = MyKidsUserInfo.MYKIDS_ALLUSERS_ID });

            // A fresh model on each show drops earlier edits.
            Model = new WebSecurityProfileSettingsModel()
            {
                imgProfileImage_Source = lstProfiles.First().Source,
                comboAgeGroup_SelectedValue = (int)eMyKidsUserCategory.eMyKidsUserCategory_Adult,
                comboWindowsAccount_Items = windowsAccounts,
                comboWindowsAccount_SelectedValue = windowsAccounts.First()
            };
        }

        internal void Apply()
        {
            Save();
        }

        /// <summary>
        /// Creates the profile unless its account already has one, then returns to the overview.
        /// </summary>
        public override void PrepareToSave()
        {
            var model = Model as WebSecurityProfileSettingsModel;
            var account = model.comboWindowsAccount_SelectedValue;

            var fpda = new FamilyProtectionDataAccess();
            var users = fpda.GetUsers();
            var rules = fpda.GetUserRules();
            // Throwing here stops the save before anything is written.
            if (users == null || rules == null)
                throw new Exception("FamilyProtectionDataAccess returned no users or rules");

            // A profile matches when its WindowsUsername equals the chosen SID; for example,
            // adding all profiles a second time shows the warning and creates nothing.
            pnlAlreadyExists_Value = users.GetKidsListCollection().Any(k => k.WindowsUsername == account.SID);
            if (pnlAlreadyExists_Value)
                return;

            var user = new MyKidsUserInfo()
            {
                WindowsUsername = account.SID,
                IsWindowsUser = true,
                Name = account.SID == MyKidsUserInfo.MYKIDS_ALLUSERS_ID ? Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES") : account.DisplayName,
                Category = (eMyKidsUserCategory)model.comboAgeGroup_SelectedValue,
                UserImage = model.imgProfileImage_Source
            };

            var manager = new MyKidsManager(users, rules, fpda.GetDefaults());
            // Users and rules are written, and the overview shown, only when CreateUser reports
            // success; otherwise the form stays open.
            if (manager.CreateUser(user, -1))
            {
                fpda.SetUsers(users, rules);
                (Parent as WebSecurityPageVM)?.vmOverview.Show(true);
            }
        }

        /// <summary>
        /// Nothing happens when the parent is not a WebSecurityPageVM.
        /// </summary>
        internal void Cancel()
        {
            (Parent as WebSecurityPageVM)?.vmOverview.Show(true);
        }
    }
}
