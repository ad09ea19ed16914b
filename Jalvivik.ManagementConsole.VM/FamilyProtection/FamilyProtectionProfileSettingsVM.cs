/*
 * Drives the screen that edits one family-protection profile: its avatar, age group, linked
 * Windows account and, optionally, rules copied from another profile. PrepareToShow loads the user
 * and rule packets, builds the two account lists and the model, then hooks the model so every
 * property change reruns CheckIfAlreadyExistsOrNotFound, which sets the panel flags. Apply checks
 * those flags before saving. PrepareToSave picks the rule to store, writes the edited fields onto
 * the user and persists both packets if the manager accepts the update. PrepareToHide purges the
 * packets and drops the model, so PrepareToShow must run again before the next check or save.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.WindowsAccounts;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    public class FamilyProtectionProfileSettingsVM : BaseVM
    {
        private readonly ICommand _btnSelectProfile_Click;
        private readonly ICommand _btnApply_Click;
        private readonly ICommand _btnCancel_Click;
        private readonly ICommand _btnBack_Click;

        /// <summary>
        /// Avatar choices offered to the user; filled once in the constructor and not replaced
        /// elsewhere in this class.
        /// </summary>
        private List<ProfileModel> _lstProfiles;
        public List<ProfileModel> lstProfiles
        {
            get { return _lstProfiles; }
            set
            {
                if (value != _lstProfiles)
                {
                    _lstProfiles = value;
                    NotifyPropertyChanged("lstProfiles");
                }
            }
        }

        /// <summary>
        /// Loaded in PrepareToShow and read by the check and by PrepareToSave; PrepareToSave
        /// reloads either one only if it is null.
        /// </summary>
        private myKidsUserCollectionPolicyPacket _usersPacket = null;
        private myKidsRulesCollectionPolicyPacket _rulesPacket = null;

        /// <summary>
        /// Set when the chosen Windows account differs from the profile's original one and some
        /// profile already uses it; blocks Apply.
        /// </summary>
        private bool _pnlAlreadyExists_Value;
        public bool pnlAlreadyExists_Value
        {
            get { return _pnlAlreadyExists_Value; }
            set
            {
                if (value != _pnlAlreadyExists_Value)
                {
                    _pnlAlreadyExists_Value = value;
                    NotifyPropertyChanged("pnlAlreadyExists_Value");
                }
            }
        }

        /// <summary>
        /// Set when the selection is the placeholder built for a non-domain account missing from
        /// the local accounts; blocks Apply.
        /// </summary>
        private bool _pnlWindowsUserNotFound_Value;
        public bool pnlWindowsUserNotFound_Value
        {
            get { return _pnlWindowsUserNotFound_Value; }
            set
            {
                if (value != _pnlWindowsUserNotFound_Value)
                {
                    _pnlWindowsUserNotFound_Value = value;
                    NotifyPropertyChanged("pnlWindowsUserNotFound_Value");
                }
            }
        }

        /// <summary>
        /// Shown when saving would replace the profile's rules, that is when the age group changed
        /// or a profile to copy from is selected; cleared after a successful save.
        /// </summary>
        private bool _pnlTemplateChanges_Visible;
        public bool pnlTemplateChanges_Visible
        {
            get { return _pnlTemplateChanges_Visible; }
            set
            {
                if (value != _pnlTemplateChanges_Visible)
                {
                    _pnlTemplateChanges_Visible = value;
                    NotifyPropertyChanged("pnlTemplateChanges_Visible");
                }
            }
        }

        /// <summary>
        /// Mirrors the Disabled flag of the selected Windows account; unlike the two flags above,
        /// it does not stop Apply.
        /// </summary>
        private bool _pnlProfileDisabled_Value;
        public bool pnlProfileDisabled_Value
        {
            get { return _pnlProfileDisabled_Value; }
            set
            {
                if (value != _pnlProfileDisabled_Value)
                {
                    _pnlProfileDisabled_Value = value;
                    NotifyPropertyChanged("pnlProfileDisabled_Value");
                }
            }
        }

        /// <summary>
        /// Id of the profile being edited, copied from the parent view model in PrepareToShow.
        /// </summary>
        private int _userToEdit;
        /// <summary>
        /// The profile as loaded; the check and PrepareToSave compare the model against it.
        /// </summary>
        private MyKidsUserInfo _originalUserInfo = null;
        /// <summary>
        /// The entry synthesized in PrepareToShow, kept so the check can recognise it by identity;
        /// null when the account was found or is a domain account.
        /// </summary>
        private WindowsMember _missingAccount = null;

        public ICommand btnSelectProfile_Click { get { return _btnSelectProfile_Click; } }
        public ICommand btnApply_Click { get { return _btnApply_Click; } }
        public ICommand btnCancel_Click { get { return _btnCancel_Click; } }
        public ICommand btnBack_Click { get { return _btnBack_Click; } }

        /// <summary>
        /// The commands are created once and live as long as the view model; Back is a RelayCommand
        /// straight to GoBack.
        /// </summary>
        public FamilyProtectionProfileSettingsVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _btnSelectProfile_Click = new FamilyProtectionProfileSettingsSelectProfileCommand(this);
            _btnApply_Click = new FamilyProtectionProfileSettingsApplyCommand(this);
            _btnCancel_Click = new FamilyProtectionProfileSettingsCancelCommand(this);
            _btnBack_Click = new RelayCommand(GoBack);

            string folder = Common.Directories.GetAssetsFolder();

            // Six avatar images, each path joined onto the assets folder; SelectProfile later
            // stores the chosen source string in the model.
            this.lstProfiles = new List<ProfileModel>
            {
                new ProfileModel{Source = Path.Combine(folder, "avatar-adult-male.png")},
                new ProfileModel{Source = Path.Combine(folder, "avatar-adult-female.png")},
                new ProfileModel{Source = Path.Combine(folder, "avatar-teen-male.png")},
                new ProfileModel{Source = Path.Combine(folder, "avatar-teen-female.png")},
                new ProfileModel{Source = Path.Combine(folder, "avatar-kid-male.png")},
                new ProfileModel{Source = Path.Combine(folder, "avatar-kid-female.png")},
            };
        }

        public override void PrepareToShow()
        {
            // Clears state left from an earlier showing before anything is reloaded.
            _originalUserInfo = null;
            _missingAccount = null;

            pnlWindowsUserNotFound_Value = false;
            pnlAlreadyExists_Value = false;
            pnlTemplateChanges_Visible = false;
            pnlProfileDisabled_Value = false;

            // The parent must be a FamilyProtectionProfileVM; any other parent makes the as cast
            // yield null, and this read throws NullReferenceException.
            _userToEdit = (Parent as FamilyProtectionProfileVM)._userToEdit;

            FamilyProtectionDataAccess dataAccess = new FamilyProtectionDataAccess();
            this._usersPacket = dataAccess.GetUsers();
            if (this._usersPacket == null) { throw new Exception("FamilyProtectionDataAccess.usersPacket returned null"); }
            this._rulesPacket = dataAccess.GetUserRules();
            if (this._rulesPacket == null) { throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null"); }

            // First throws InvalidOperationException if no profile has the id being edited.
            MyKidsUserInfo user = _usersPacket.GetKidsListCollection().First(k => k.UserID == this._userToEdit);
            // Candidates for copying rules: every other profile, with its WindowsUsername in the
            // SID field, which PrepareToSave uses to find that profile again.
            var lstWindowsMembers = _usersPacket.GetKidsListCollection()
                .Where(k => !(k.UserID == _userToEdit))
                .Select(k => new WindowsMember
                {
                    DisplayName = k.Name,
                    SID = k.WindowsUsername
                })
                .ToList();
            // A null SID means "copy from nobody"; both the check and PrepareToSave test for it.
            var emptyRecord = new WindowsMember
            {
                DisplayName = Resx("JID_MCD_LABEL_FAMILY_PROTECTION_NONE"),
                SID = null
            };
            lstWindowsMembers.Insert(0, emptyRecord);
            // Local Windows accounts, flagged Disabled when their status says so.
            var lstOS = dataAccess.GetWindowsAccounts()
                .Select(a => new WindowsMember
                {
                    DisplayName = a.Name,
                    SID = a.SID,
                    Disabled = a.Status == WindowsMemberStatus.Disabled
                })
                .ToList();
            // Wildcard entry with SID "*" at the top; a profile stored with "*" as its
            // WindowsUsername matches it below.
            lstOS.Insert(0, new WindowsMember { DisplayName = "* " + Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES") + " *", SID = "*" });
            WindowsMember found = lstOS.FirstOrDefault(m => m.SID == user.WindowsUsername);
            if (found == null)
            { //Not actual windows account
                found = new WindowsMember
                {
                    DisplayName = user.Name,
                    SID = user.WindowsUsername
                };
                // A stored name equal to the plain all-profiles label gets the same asterisks as
                // the wildcard entry.
                if (found.DisplayName == Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES"))
                {
                    found.DisplayName = "* " + Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES") + " *";
                }
                // Inserted ahead of the wildcard, so the profile's current value is the first item
                // and is preselected below.
                lstOS.Insert(0, found);
                // Domain accounts are never among the local accounts listed here.
                if (!user.IsDomainAccount)
                    _missingAccount = found;
            }

            // Starts with the "none" record selected, so no rule copy is pending until the user
            // picks a profile.
            Model = new FamilyProtectionProfileSettingsModel
            {
                imgProfileImage_Source = user.UserImage,
                comboAgeGroup_SelectedValue = (int)user.Category,
                comboApplyOtherUser_Items = lstWindowsMembers,
                comboApplyOtherUser_SelectedValue = emptyRecord,
                comboWindowsAccount_Items = lstOS,
                comboWindowsAccount_SelectedValue = found
            };

            _originalUserInfo = user;

            // Subscribed only after the model is fully built, so the initial values do not trigger
            // checks; the explicit call below runs the first one.
            Model.PropertyChanged += Model_PropertyChanged;

            CheckIfAlreadyExistsOrNotFound();
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            CheckIfAlreadyExistsOrNotFound();
        }

        /// <summary>
        /// Recomputes every panel flag on each call. Example: original account "alice", selection
        /// "bob", and any profile stored with "bob" gives pnlAlreadyExists_Value true. Selecting
        /// "alice" again skips the lookup and leaves the flag false.
        /// </summary>
        private void CheckIfAlreadyExistsOrNotFound()
        {
            // Reset first so a flag raised by an earlier selection does not survive a change back.
            this.pnlWindowsUserNotFound_Value = false;
            this.pnlAlreadyExists_Value = false;
            this.pnlTemplateChanges_Visible = false;

            FamilyProtectionProfileSettingsModel fpm = Model as FamilyProtectionProfileSettingsModel;

            if (fpm.comboWindowsAccount_SelectedValue.SID != this._originalUserInfo.WindowsUsername)
            {
                bool alreadyExists = this._usersPacket.GetKidsListCollection().Any(k => k.WindowsUsername == fpm.comboWindowsAccount_SelectedValue.SID);
                this.pnlAlreadyExists_Value = alreadyExists;
            }

            if (fpm.comboAgeGroup_SelectedValue != (int)this._originalUserInfo.Category ||
                fpm.comboApplyOtherUser_SelectedValue.SID != null)
            {
                pnlTemplateChanges_Visible = true;
            }

            pnlProfileDisabled_Value = fpm.comboWindowsAccount_SelectedValue.Disabled;

            // Compared by identity with the stored placeholder, so only that exact entry counts as
            // not found.
            this.pnlWindowsUserNotFound_Value = _missingAccount != null && fpm.comboWindowsAccount_SelectedValue == _missingAccount;
        }

        internal void SelectProfile(string source)
        {
            (Model as FamilyProtectionProfileSettingsModel).imgProfileImage_Source = source;
        }

        /// <summary>
        /// Only the already-exists and not-found flags block saving; a disabled account or a
        /// pending template change does not.
        /// </summary>
        internal void Apply()
        {
            if( this.pnlAlreadyExists_Value ||
                this.pnlWindowsUserNotFound_Value) { return; }

            Save();
        }

        internal void Cancel()
        {
            Refresh();
        }

        /// <summary>
        /// Chooses the rule to store in priority order: copied from the selected profile, built
        /// from the defaults of a changed age group, or the profile's existing rule.
        /// </summary>
        public override void PrepareToSave()
        {
            FamilyProtectionProfileSettingsModel fpm = Model as FamilyProtectionProfileSettingsModel;

            FamilyProtectionDataAccess dataAccess = new FamilyProtectionDataAccess();
            // Packets are reused from PrepareToShow when present; otherwise they are reloaded with
            // the same null checks.
            if (this._usersPacket == null)
            {
                this._usersPacket = dataAccess.GetUsers();
                if (this._usersPacket == null) { throw new Exception("FamilyProtectionDataAccess.usersPacket returned null"); }
            }
            if (this._rulesPacket == null)
            {
                this._rulesPacket = dataAccess.GetUserRules();
                if (this._rulesPacket == null) { throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null"); }
            }
            myKidsCategoriesMapPacket defaults = dataAccess.GetDefaults();

            MyKidsManager mgr = new MyKidsManager(_usersPacket, _rulesPacket, defaults);

            // Throws InvalidOperationException if the edited profile is no longer in the packet.
            MyKidsUserInfo editUser = this._usersPacket.GetKidsListCollection().First(k => k.UserID == this._userToEdit);

            MyKidsRule newRule = null;

            if (fpm.comboApplyOtherUser_SelectedValue.SID != null)
            {
                // Finds the source profile by the WindowsUsername stored in the SID field when the
                // list was built.
                MyKidsUserInfo selectedUser = this._usersPacket.GetKidsListCollection().First(k => k.WindowsUsername == fpm.comboApplyOtherUser_SelectedValue.SID);
                // Looks up the source profile's rule by its UserID; the next line reassigns the
                // result to the edited profile.
                newRule = this._rulesPacket.GetRulesCollection()[selectedUser.UserID]?.Clone();
                newRule.UserID = editUser.UserID; //Apply user rulse of other user
            }
            else if (fpm.comboAgeGroup_SelectedValue != (int)this._originalUserInfo.Category)
            {
                //Apply default rules for group
                var categories = defaults.GetDefaultCategories((eMyKidsUserCategory)fpm.comboAgeGroup_SelectedValue);
                // The manager turns the default categories of the new age group into a fresh rule
                // for this profile.
                newRule = mgr.CreateDefaultRule(_originalUserInfo.UserID, categories);
            }
            else
            {
                //Otherwise, stick to the original rule
                newRule = this._rulesPacket.GetRulesListCollection().First(r => r.UserID == this._userToEdit);
            }

            // Fields are written only after the rule choice above, which compares against the
            // loaded category. Picking the wildcard stores "*" as the account and the asterisked
            // label as the name.
            editUser.WindowsUsername = fpm.comboWindowsAccount_SelectedValue.SID;
            editUser.Name = fpm.comboWindowsAccount_SelectedValue.DisplayName;
            editUser.Category = (eMyKidsUserCategory)fpm.comboAgeGroup_SelectedValue;
            editUser.UserImage = fpm.imgProfileImage_Source;

            // Both packets are written back only when the manager accepts the update; otherwise
            // nothing is persisted and the template panel stays as it was.
            if (mgr.UpdateUser(editUser, newRule))
            {
                dataAccess.SetUsers(this._usersPacket, this._rulesPacket);

                this.pnlTemplateChanges_Visible = false;
            }
        }

        /// <summary>
        /// Releases the packet contents and the model. CheckIfAlreadyExistsOrNotFound and
        /// SelectProfile need a model, so PrepareToShow must run before either is used again.
        /// </summary>
        public override void PrepareToHide()
        {
            //Deallocate
            this._usersPacket.Purge();
            this._rulesPacket.Purge();
            Model = null;
        }

        private void GoBack()
        {
            // Reaches the overview view model through the main window's family-protection page and
            // shows it.
            FamilyProtectionOverviewVM vm = (ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM).vmOverview;
            vm.Show(true, null);
        }
    }
}
