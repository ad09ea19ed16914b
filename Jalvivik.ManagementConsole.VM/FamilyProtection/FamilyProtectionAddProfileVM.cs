/*
 * Lets a parent add a child profile for one Windows account, or for all accounts at once, choosing
 * a picture and an age group. The constructor builds the list of six bundled avatars from the
 * assets folder. PrepareToShow gives each showing a fresh settings model, so the profile-image
 * command depends on it having run first. PrepareToSave reads the users and rules and stops,
 * showing the warning panel, if the chosen account already has a profile. Otherwise MyKidsManager
 * creates the user, the users and rules are written back, and the page hides and refreshes its
 * parent.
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

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Adds a child profile for a Windows account (or for all accounts) with a picture and an age
    /// group; the new profile gets the age group's default rules.
    /// </summary>
    public class FamilyProtectionAddProfileVM : BaseVM
    {
        private bool _pnlAlreadyExists_Value;

        public List<ProfileModel> lstProfiles { get; set; }
        public ICommand btnApply_Click { get; set; }
        public ICommand btnCancel_Click { get; set; }
        public ICommand btnSelectProfile_Click { get; set; }

        /// <summary>
        /// Shown when the chosen account already has a profile; Apply then saves nothing.
        /// </summary>
        public bool pnlAlreadyExists_Value { get => _pnlAlreadyExists_Value; set => SetValue(ref _pnlAlreadyExists_Value, value); }

        public FamilyProtectionAddProfileVM(BaseVM parent, ViewMode viewMode) : base(parent, viewMode)
        {
            btnApply_Click = new RelayCommand(Apply);
            btnCancel_Click = new RelayCommand(Cancel);
            // The picked path goes straight into the settings model; before PrepareToShow has set
            // Model, the cast yields null and this assignment throws.
            btnSelectProfile_Click = new RelayCommand<string>(source => (Model as FamilyProtectionProfileSettingsModel).imgProfileImage_Source = source);

            string folder = Directories.GetAssetsFolder();
            // The order of this array sets the default picture, because PrepareToShow takes the
            // first entry (the adult male avatar).
            lstProfiles = new[] { "avatar-adult-male.png", "avatar-adult-female.png", "avatar-teen-male.png", "avatar-teen-female.png", "avatar-kid-male.png", "avatar-kid-female.png" }
                .Select(f => new ProfileModel() { Source = Path.Combine(folder, f) }).ToList();
        }

        public override void PrepareToShow()
        {
            // The warning from an earlier failed attempt is cleared each time the page is shown.
            pnlAlreadyExists_Value = false;

            // A null account list counts as no accounts, so the combo still offers the
            // all-accounts entry; an account's status maps only to the Disabled flag.
            var accounts = (new FamilyProtectionDataAccess().GetWindowsAccounts() ?? new List<ObjectModule.WindowsAccounts.WindowsMember>())
                .Select(a => new WindowsMember
                {
                    DisplayName = a.Name,
                    SID = a.SID,
                    Disabled = a.Status == ObjectModule.WindowsAccounts.WindowsMemberStatus.Disabled
                })
                .ToList();
            // The "*" entry makes the profile apply to every Windows account.
            accounts.Insert(0, new WindowsMember { DisplayName = "* " + Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES") + " *", SID = "*" });

            // The default selection is accounts.First(), which is the inserted "*" entry, so a new
            // profile covers all accounts unless the parent picks one.
            Model = new FamilyProtectionProfileSettingsModel()
            {
                imgProfileImage_Source = lstProfiles.First().Source,
                comboAgeGroup_SelectedValue = (int)eMyKidsUserCategory.eMyKidsUserCategory_Kid,
                comboWindowsAccount_Items = accounts,
                comboWindowsAccount_SelectedValue = accounts.First()
            };
        }

        internal void Apply()
        {
            Save();
        }

        /// <summary>
        /// Creates the profile unless its account already has one, then goes back to the
        /// refreshed overview.
        /// </summary>
        public override void PrepareToSave()
        {
            var model = Model as FamilyProtectionProfileSettingsModel;
            var account = model.comboWindowsAccount_SelectedValue;

            var da = new FamilyProtectionDataAccess();
            var users = da.GetUsers();
            if (users == null) throw new Exception("FamilyProtectionDataAccess.usersPacket returned null");
            var rules = da.GetUserRules();
            if (rules == null) throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null");

            // Kids are matched by WindowsUsername against the chosen SID, so a second "*" profile
            // is refused just like a second profile for the same account.
            pnlAlreadyExists_Value = users.GetKidsListCollection().Any(k => k.WindowsUsername == account.SID);
            if (pnlAlreadyExists_Value)
            {
                // Returning here leaves the page open with the panel shown and writes nothing.
                return;
            }

            var user = new MyKidsUserInfo()
            {
                UserID = -1,
                Category = (eMyKidsUserCategory)model.comboAgeGroup_SelectedValue,
                Name = account.SID == "*" ? Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES") : account.DisplayName,
                IsWindowsUser = true,
                WindowsUsername = account.SID,
                UserImage = model.imgProfileImage_Source
            };
            if (account.SID == "*")
            {
                // Only the all-accounts profile is typed as a group; other profiles keep the type
                // MyKidsUserInfo gives them by default.
                user.Type = eMyKidsUserType.MYKIDS_GROUP;
            }

            var manager = new MyKidsManager(users, rules, da.GetDefaults());
            // Users and rules are written back only when creation succeeds; on failure the page
            // stays open and nothing is stored.
            if (manager.CreateUser(user, -1))
            {
                da.SetUsers(users, rules);
                Cancel();
                Parent?.Refresh();
            }
            // Purge runs whether or not the creation succeeded.
            manager.Purge();
        }

        internal void Cancel()
        {
            Hide();
        }
    }
}
