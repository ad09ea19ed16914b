/*
 * Edits one web-filtering profile. PrepareToShow loads the user and rule packets, fills the
 * combobox lists and builds a WebSecurityProfileSettingsModel. It subscribes to the model so that
 * every property change re-runs CheckIfAlreadyExistsOrNotFound, which drives the warning panels.
 * Apply checks the local or domain panel, whichever is visible, before calling Save. PrepareToSave
 * writes the edited user and the chosen rule back through FamilyProtectionDataAccess. The user id
 * comes from the parent page's profile view model, so that value must be set before PrepareToShow
 * runs, and PrepareToHide purges the packets and drops the model.
 */
using Jalvivik.ManagementConsole.VM.WebSecurity;
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM.Controls;
using System.IO;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule.WebFiltering;

namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    /// <summary>
    /// The local-user and domain-user panels are kept mutually exclusive by AddDomainExecute and
    /// SelectLocalExecute. Apply and PrepareToSave read whichever panel is visible to decide which
    /// fields count.
    /// </summary>
    public class WebSecurityProfileSettingsVM : BaseVM
    {
        #region "Private propertyes"

        /// <summary>
        /// Four commands are RelayCommands bound to methods of this class. Select profile, Apply
        /// and Cancel are the small command classes below, each holding a reference back to this
        /// view model.
        /// </summary>
        private readonly ICommand _btnSelectProfile_Click;
        private readonly ICommand _btnSelectLocal_Click;
        private readonly ICommand _btnAddDomain_Click;
        private readonly ICommand _btnApply_Click;
        private readonly ICommand _btnCancel_Click;
        private readonly ICommand _btnBack_Click;

        /// <summary>
        /// The six avatar choices built in the constructor. Selecting one passes its string to
        /// SelectProfile.
        /// </summary>
        private List<ProfileModel> _lstProfiles;

        /// <summary>
        /// Loaded in PrepareToShow. PrepareToSave reloads them only when they are null, and
        /// PrepareToHide purges them without nulling them.
        /// </summary>
        private myKidsUserCollectionPolicyPacket _usersPacket;
        private myKidsRulesCollectionPolicyPacket _rulesPacket;

        /// <summary>
        /// These eight flags drive the visibility of the view's panels. Each is reset in
        /// PrepareToShow, and the first four are recomputed on every model change.
        /// </summary>
        private bool _pnlAlreadyExists_Value;
        private bool _pnlWindowsUserNotFound_Value;
        private bool _pnlTemplateChanges_Visible;
        private bool _pnlProfileDisabled_Value;
        private bool _pnlLocalUser_IsVisible;
        private bool _pnlDomainUser_IsVisible;
        private bool _pnlDomainUserError_IsVisible;
        private bool _pnlDomainUserAlreadyExists_IsVisible;

        /// <summary>
        /// Id of the kid being edited, copied from the parent profile view model and matched
        /// against UserID in both PrepareToShow and PrepareToSave.
        /// </summary>
        private int _userToEdit;
        /// <summary>
        /// The user as loaded in PrepareToShow. Its WindowsUsername, Category and Name are the
        /// baseline that the checks compare against.
        /// </summary>
        private MyKidsUserInfo _originalUserInfo;
        /// <summary>
        /// Set only when the user's stored Windows SID was not among the machine accounts. It holds
        /// the synthetic entry added to the list and is compared by reference in
        /// CheckIfAlreadyExistsOrNotFound.
        /// </summary>
        private WindowsMember _missingAccount;

        #endregion

        #region "Properties"

        public List<ProfileModel> lstProfiles
        {
            get
            {
                return _lstProfiles;
            }
            set
            {
                if (value != _lstProfiles)
                {
                    _lstProfiles = value;
                    NotifyPropertyChanged("lstProfiles");
                }
            }
        }

        public bool pnlAlreadyExists_Value
        {
            get
            {
                return _pnlAlreadyExists_Value;
            }
            set
            {
                if (value != _pnlAlreadyExists_Value)
                {
                    _pnlAlreadyExists_Value = value;
                    NotifyPropertyChanged("pnlAlreadyExists_Value");
                }
            }
        }

        public bool pnlWindowsUserNotFound_Value
        {
            get
            {
                return _pnlWindowsUserNotFound_Value;
            }
            set
            {
                if (value != _pnlWindowsUserNotFound_Value)
                {
                    _pnlWindowsUserNotFound_Value = value;
                    NotifyPropertyChanged("pnlWindowsUserNotFound_Value");
                }
            }
        }

        public bool pnlTemplateChanges_Visible
        {
            get
            {
                return _pnlTemplateChanges_Visible;
            }
            set
            {
                if (value != _pnlTemplateChanges_Visible)
                {
                    _pnlTemplateChanges_Visible = value;
                    NotifyPropertyChanged("pnlTemplateChanges_Visible");
                }
            }
        }

        public bool pnlProfileDisabled_Value
        {
            get
            {
                return _pnlProfileDisabled_Value;
            }
            set
            {
                if (value != _pnlProfileDisabled_Value)
                {
                    _pnlProfileDisabled_Value = value;
                    NotifyPropertyChanged("pnlProfileDisabled_Value");
                }
            }
        }

        public bool pnlLocalUser_IsVisible
        {
            get
            {
                return _pnlLocalUser_IsVisible;
            }
            set
            {
                if (value != _pnlLocalUser_IsVisible)
                {
                    _pnlLocalUser_IsVisible = value;
                    NotifyPropertyChanged("pnlLocalUser_IsVisible");

                    // Showing the local panel asks the model to refresh from the local user.
                    // PrepareToShow sets this flag before it assigns the new Model, so the cast
                    // can yield null or the old model, and any exception is swallowed.
                    if (value == true)
                    {
                        try
                        {
                            (Model as WebSecurityProfileSettingsModel).Refresh2LettersFromLocalUser();
                        }
                        catch { }
                    }
                }
            }
        }

        public bool pnlDomainUser_IsVisible
        {
            get
            {
                return _pnlDomainUser_IsVisible;
            }
            set
            {
                if (value != _pnlDomainUser_IsVisible)
                {
                    _pnlDomainUser_IsVisible = value;
                    NotifyPropertyChanged("pnlDomainUser_IsVisible");

                    // Same pattern as the local panel, but refreshing from the domain user.
                    // AddDomainExecute sets this during PrepareToShow before a new Model exists,
                    // so failures are ignored.
                    if (value == true)
                    {
                        try
                        {
                            (Model as WebSecurityProfileSettingsModel).Refresh2LettersFromDomainUser();
                        }
                        catch { }
                    }
                }
            }
        }

        public bool pnlDomainUserError_IsVisible
        {
            get
            {
                return _pnlDomainUserError_IsVisible;
            }
            set
            {
                if (value != _pnlDomainUserError_IsVisible)
                {
                    _pnlDomainUserError_IsVisible = value;
                    NotifyPropertyChanged("pnlDomainUserError_IsVisible");
                }
            }
        }

        public bool pnlDomainUserAlreadyExists_IsVisible
        {
            get
            {
                return _pnlDomainUserAlreadyExists_IsVisible;
            }
            set
            {
                if (value != _pnlDomainUserAlreadyExists_IsVisible)
                {
                    _pnlDomainUserAlreadyExists_IsVisible = value;
                    NotifyPropertyChanged("pnlDomainUserAlreadyExists_IsVisible");
                }
            }
        }

        public ICommand btnSelectProfile_Click
        {
            get
            {
                return this._btnSelectProfile_Click;
            }
        }

        public ICommand btnApply_Click
        {
            get
            {
                return this._btnApply_Click;
            }
        }

        public ICommand btnCancel_Click
        {
            get
            {
                return this._btnCancel_Click;
            }
        }

        public ICommand btnAddDomain_Click
        {
            get
            {
                return this._btnAddDomain_Click;
            }
        }

        public ICommand btnSelectLocal_Click
        {
            get
            {
                return this._btnSelectLocal_Click;
            }
        }

        public ICommand btnBack_Click
        {
            get
            {
                return this._btnBack_Click;
            }
        }
        #endregion

        #region "Constructor"

        /// <summary>
        /// Starts in View mode and wires the commands. It only builds the avatar list; no data is
        /// loaded until PrepareToShow.
        /// </summary>
        public WebSecurityProfileSettingsVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            _btnAddDomain_Click = new RelayCommand(AddDomainExecute);
            _btnSelectLocal_Click = new RelayCommand(SelectLocalExecute);
            _btnSelectProfile_Click = new WebSecurityProfileSettingsSelectProfileCommand(this);
            _btnApply_Click = new WebSecurityProfileSettingsApplyCommand(this);
            _btnCancel_Click = new WebSecurityProfileSettingsCancelCommand(this);
            _btnBack_Click = new RelayCommand(GoBack);

            //Load Images
            var assetsFolder = Directories.GetAssetsFolder();
            // Six avatars (adult, teen and kid, male and female each), resolved as full paths
            // under the assets folder.
            lstProfiles = new List<ProfileModel>()
            {
                new ProfileModel() {Source = Path.Combine(assetsFolder, "avatar-adult-male.png")},
                new ProfileModel() {Source = Path.Combine(assetsFolder, "avatar-adult-female.png")},
                new ProfileModel() {Source = Path.Combine(assetsFolder, "avatar-teen-male.png")},
                new ProfileModel() {Source = Path.Combine(assetsFolder, "avatar-teen-female.png")},
                new ProfileModel() {Source = Path.Combine(assetsFolder, "avatar-kid-male.png")},
                new ProfileModel() {Source = Path.Combine(assetsFolder, "avatar-kid-female.png")},
            };
        }
        #endregion

        #region "Methods"
        /// <summary>
        /// Clears the cached state and panel flags first, so nothing from a previous profile leaks
        /// in. Local visible and domain hidden is the default; domain accounts switch panels
        /// further down.
        /// </summary>
        public override void PrepareToShow()
        {
            _originalUserInfo = null;
            _missingAccount = null;
            pnlWindowsUserNotFound_Value = false;
            pnlAlreadyExists_Value = false;
            pnlTemplateChanges_Visible = false;
            pnlProfileDisabled_Value = false;
            pnlLocalUser_IsVisible = true;
            pnlDomainUser_IsVisible = false;
            pnlDomainUserError_IsVisible = false;
            pnlDomainUserAlreadyExists_IsVisible = false;

            // Reads the id stored by WebSecurityProfileVM.Show on the page's profile view model.
            // The First query below throws if no kid has this id.
            _userToEdit = (ViewNavigation.MainWindow.vmWebSecurityPage.NVM as WebSecurityPageVM).vmProfile._userToEdit;

            // Get all users and rules from the PC
            FamilyProtectionDataAccess fpda = new FamilyProtectionDataAccess();

            // Each missing packet aborts the whole preparation with an exception rather than
            // showing an empty form.
            _usersPacket = fpda.GetUsers();
            if (_usersPacket == null)
                throw new Exception("FamilyProtectionDataAccess.usersPacket returned null");

            _rulesPacket = fpda.GetUserRules();
            if (_rulesPacket == null)
                throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null");

            // Get the user to edit
            MyKidsUserInfo user = _usersPacket.GetKidsListCollection().First(k => k.UserID == _userToEdit);

            // Prepare combobox to assign Other user
            var otherUsers = _usersPacket
                .GetKidsListCollection().Where(k => k.UserID != _userToEdit)
                .Select(k => new WindowsMember { DisplayName = k.Name, SID = k.UserID.ToString() })
                .ToList();
            // The "none" entry has a null SID, which both CheckIfAlreadyExistsOrNotFound and
            // PrepareToSave treat as "no other user chosen". The other entries carry the kid's
            // UserID as a string in SID, which PrepareToSave matches back with ToString.
            var none = new WindowsMember { DisplayName = Resx("JID_MCD_LABEL_FAMILY_PROTECTION_NONE"), SID = null };
            otherUsers.Insert(0, none);


            // Prepare combobox to user or assign
            var windowsAccounts = fpda.GetWindowsAccounts()
                .Select(a => new WindowsMember 
                { 
                    DisplayName = a.Name, 
                    SID = a.SID ,
                    Disabled = a.Status == Jalvivik.ObjectModule.WindowsAccounts.WindowsMemberStatus.Disabled
                })
                .ToList();

            // A leading entry with SID "*" stands for all profiles. Its display name is wrapped in
            // "* ... *", and PrepareToSave turns it back into the plain localized label.
            windowsAccounts.Insert(0, new WindowsMember { DisplayName = "* " + Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES") + " *", SID = "*" });

            // Remains null for domain users. The model then selects the first account, the "*"
            // entry, and the domain panel is shown instead.
            WindowsMember matchingWindowsMember = null;
            if (user.IsDomainAccount)
            {
                AddDomainExecute();
            }
            else
            {
                // Local users are matched by comparing the account SID with the stored
                // WindowsUsername.
                matchingWindowsMember = windowsAccounts.FirstOrDefault(m => m.SID == user.WindowsUsername);
                if (matchingWindowsMember == null)
                {
                    //We didnt found SID between windows accounts, adding information
                    matchingWindowsMember = new WindowsMember() { DisplayName = user.Name, SID = user.WindowsUsername };
                    // A stored name equal to the plain all-profiles label gets the same star
                    // decoration as the real "*" entry, so the two look alike in the list.
                    if (matchingWindowsMember.DisplayName == Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES"))
                    {
                        matchingWindowsMember.DisplayName = "* " + Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES") + " *";
                    }
                    // The synthetic entry goes to the top of the list and is remembered, so the
                    // view shows the "Windows user not found" panel while it stays selected.
                    windowsAccounts.Insert(0, matchingWindowsMember);
                    _missingAccount = matchingWindowsMember;
                }
            }

            // Initializing the model 
            Model = new WebSecurityProfileSettingsModel()
            {
                imgProfileImage_Source = user.UserImage,
                comboAgeGroup_SelectedValue = (int)user.Category,
                comboApplyOtherUser_Items = otherUsers,
                comboApplyOtherUser_SelectedValue = none,
                comboWindowsAccount_Items = windowsAccounts,
                comboWindowsAccount_SelectedValue = user.IsDomainAccount ? windowsAccounts.FirstOrDefault() : matchingWindowsMember,
                txtDomainUser_Text = user.IsDomainAccount ? user.Name : null
            };

            // Save the original userinfo for checking differences when apply changes
            _originalUserInfo = user;

            //Listen for property changes to change vm properties 
            Model.PropertyChanged += Model_PropertyChanged;
            // Model_PropertyChanged is attached to the new model only, since PrepareToHide
            // replaces Model with null. This first call sets the panels for the unchanged state.
            CheckIfAlreadyExistsOrNotFound();
        }

        /// <summary>
        /// When model propert changes revalidate if exists or not
        /// </summary>
        void Model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            CheckIfAlreadyExistsOrNotFound();
        }

        /// <summary>
        /// Recomputes the warning panels from the current model. Example: if the original
        /// WindowsUsername is A and the user picks account B, which another kid already uses, then
        /// pnlAlreadyExists_Value becomes true. Picking A again clears it, because the SID check is
        /// skipped. It assumes both combobox selections are non-null.
        /// </summary>
        private void CheckIfAlreadyExistsOrNotFound()
        {
            pnlWindowsUserNotFound_Value = false;
            pnlAlreadyExists_Value = false;
            pnlTemplateChanges_Visible = false;

            var model = Model as WebSecurityProfileSettingsModel;

            // If user or windows account SID has changed
            if (model.comboWindowsAccount_SelectedValue.SID != _originalUserInfo.WindowsUsername)
            {
                // Because the selected SID differs from this user's own, a match here means a
                // different profile already uses that account.
                var alreadyExists = _usersPacket.GetKidsListCollection()
                    .Any(k => k.WindowsUsername == (model.comboWindowsAccount_SelectedValue.SID));

                pnlAlreadyExists_Value = alreadyExists;
            }

            // If age group has changed
            if (model.comboAgeGroup_SelectedValue != (int)_originalUserInfo.Category
                || model.comboApplyOtherUser_SelectedValue.SID != null)
            {
                // An age-group change, or choosing another user to copy from, replaces the rule on
                // save (see PrepareToSave), so the template-change notice is shown.
                pnlTemplateChanges_Visible = true;
            }

            // If profile is disabled
            pnlProfileDisabled_Value = model.comboWindowsAccount_SelectedValue.Disabled;

            // Reference equality: only the synthetic entry built in PrepareToShow counts as not
            // found, even if a real account shares its SID.
            pnlWindowsUserNotFound_Value = _missingAccount != null && model.comboWindowsAccount_SelectedValue == _missingAccount;
        }

        /// <summary>
        /// Called by the select-profile command with the command parameter converted to a string.
        /// </summary>
        internal void SelectProfile(string source)
        {
            (Model as WebSecurityProfileSettingsModel).imgProfileImage_Source = source;
        }

        /// <summary>
        /// The local checks apply only while the local panel is visible. ValidateDomainUser returns
        /// at once in that case, so its flags are refreshed only in domain mode. Any failing flag
        /// stops the apply before Save.
        /// </summary>
        internal void Apply()
        {
            // Check Visible controls to validate by type, Local user or domain user

            if (pnlLocalUser_IsVisible)
            {
                // local user
                if (pnlAlreadyExists_Value || pnlWindowsUserNotFound_Value)
                {
                    return;
                }
            }

            ValidateDomainUser();
            if (pnlDomainUser_IsVisible)
            {
                // domain user
                if (pnlDomainUserError_IsVisible || pnlDomainUserAlreadyExists_IsVisible)
                {
                    return;
                }
            }

            Save();
        }

        internal void Cancel()
        {
            // Cancel discards the edits through the base Refresh; it does not touch the packets
            // directly.
            Refresh();
        }

        internal void AddDomainExecute()
        {
            // The domain flag is set first, so its setter runs the domain refresh before the local
            // panel is hidden.
            pnlDomainUser_IsVisible = true;
            pnlLocalUser_IsVisible = false;
        }

        internal void SelectLocalExecute()
        {
            pnlDomainUser_IsVisible = false;
            pnlLocalUser_IsVisible = true;
        }

        /// <summary>
        /// Rebuilds the edited user and its rule, then persists both packets only if MyKidsManager
        /// reports a change. Packets are reloaded only when null, so a save reuses the data loaded
        /// in PrepareToShow.
        /// </summary>
        public override void PrepareToSave()
        {
            var model = Model as WebSecurityProfileSettingsModel;

            // Set the packets. The packets are in Model.PrepareToShow SO WE MUST INITIALIZE IT.

            FamilyProtectionDataAccess fpda = new FamilyProtectionDataAccess();

            if (_usersPacket == null)
            {
                _usersPacket = fpda.GetUsers();
                if (_usersPacket == null)
                    throw new Exception("FamilyProtectionDataAccess.usersPacket returned null");
            }

            if (_rulesPacket == null)
            {
                _rulesPacket = fpda.GetUserRules();
                if (_rulesPacket == null)
                    throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null");
            }
            myKidsCategoriesMapPacket mcmp = fpda.GetDefaults();
            MyKidsManager manager = new MyKidsManager(_usersPacket, _rulesPacket, mcmp);

            // Get the user to edit
            MyKidsUserInfo user = _usersPacket.GetKidsListCollection().First(k => k.UserID == _userToEdit);
            // The rule comes from one of three cases: copied from another user, rebuilt from the
            // new age group's defaults, or the existing rule unchanged.
            MyKidsRule rule = null;
            // Get the other user if selected
            if (model.comboApplyOtherUser_SelectedValue.SID != null)
            {
                // The combobox SID is the other kid's UserID as a string, so it is compared
                // through ToString.
                MyKidsUserInfo otherUser = _usersPacket.GetKidsListCollection().First(k => k.UserID.ToString() == model.comboApplyOtherUser_SelectedValue.SID);
                // The other user's rule is cloned and reassigned to this user's id, so the source
                // profile's rule is left as it was.
                rule = _rulesPacket.GetRulesCollection()[otherUser.UserID]?.Clone();
                rule.UserID = user.UserID;
            }
            else if (model.comboAgeGroup_SelectedValue != (int)_originalUserInfo.Category) // If the user didn't select other user but the category has changed, create cms rule. 
            {
                // Example: changing the age group from teen to kid fetches the kid category
                // defaults and builds a fresh rule for the original user id.
                List<URLCategoryGroupItem> defaultCategories =
                    mcmp.GetDefaultCategories((eMyKidsUserCategory)(int)model.comboAgeGroup_SelectedValue);
                rule = manager.CreateDefaultRule(_originalUserInfo.UserID, defaultCategories);
            }
            else
            {
                // Get the kid rule, nothing change.
                rule = _rulesPacket.GetRulesListCollection().First(r => r.UserID == _userToEdit);
            }
            // Preapre the new user settings.

            if (pnlDomainUser_IsVisible == false && user.WindowsUsername != (model.comboWindowsAccount_SelectedValue.SID))
            {
                // IsDomainAccount is cleared only when the local panel picks a different account,
                // and set whenever the domain panel is visible. A local save that keeps the same
                // account leaves the flag as it was.
                user.IsDomainAccount = false;
            }
            if (pnlDomainUser_IsVisible == true)
                user.IsDomainAccount = true;

            // Domain users have no Windows SID stored. Their name is taken from the domain text
            // box instead.
            user.WindowsUsername = pnlDomainUser_IsVisible ? null : model.comboWindowsAccount_SelectedValue.SID;
            // For the "*" entry the stored name is the plain localized label without stars, which
            // is the value PrepareToShow checks for when it decorates a missing entry.
            user.Name = pnlDomainUser_IsVisible ? model.txtDomainUser_Text :
                                (model.comboWindowsAccount_SelectedValue.SID == "*" ? Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES") :
                                    model.comboWindowsAccount_SelectedValue.DisplayName);
            user.Category = (eMyKidsUserCategory)model.comboAgeGroup_SelectedValue;
            user.UserImage = model.imgProfileImage_Source;

            // Modify the user and save if needed
            if (manager.UpdateUser(user, rule))
            {
                // Both packets are written back together, and the template notice is hidden once
                // the new rule is in place.
                fpda.SetUsers(_usersPacket, _rulesPacket);
                pnlTemplateChanges_Visible = false;
            }
        }

        /// <summary>
        /// Only runs in domain mode. The format error is checked first, and if it is shown the
        /// duplicate check is skipped and its flag keeps its last value.
        /// </summary>
        private void ValidateDomainUser()
        {
            if (!pnlDomainUser_IsVisible) { return; }

            var model = (Model) as WebSecurityProfileSettingsModel;

            //Update form
            pnlDomainUserError_IsVisible = !model.IsValidDomainUser;
            if (pnlDomainUserError_IsVisible)
            { return; }

            // Case-insensitive duplicate check that ignores an unchanged name. Example: original
            // name kid1 and text KID2, with an existing kid named kid2, gives true; typing kid1
            // back gives false.
            pnlDomainUserAlreadyExists_IsVisible = model.txtDomainUser_Text != _originalUserInfo.Name &&
                                                        _usersPacket.GetKidsListCollection().Any(k => k.Name.ToLower() == model.txtDomainUser_Text.ToLower());
        }

        #endregion

        /// <summary>
        /// Purges both packets and drops the model. A later PrepareToShow reloads the packets and
        /// builds a new model.
        /// </summary>
        public override void PrepareToHide()
        {
            _usersPacket.Purge();
            _rulesPacket.Purge();
            Model = null;
        }

        /// <summary>
        /// Back navigation shows the page's overview view model, not a previous child view.
        /// </summary>
        private void GoBack()
        {
            (ViewNavigation.MainWindow.vmWebSecurityPage.NVM as WebSecurityPageVM).vmOverview.Show(true, null);
        }
    }

    #region "commands"

    /// <summary>
    /// Always executable and never raises CanExecuteChanged. It forwards the command parameter as a
    /// string to SelectProfile.
    /// </summary>
    public class WebSecurityProfileSettingsSelectProfileCommand : ICommand
    {

        private readonly WebSecurityProfileSettingsVM vm;

        public WebSecurityProfileSettingsSelectProfileCommand(WebSecurityProfileSettingsVM _obj)
        {
            vm = _obj;
        }

        #region ICommand Members

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.SelectProfile(parameter.ToString());
        }
        #endregion
    }

    /// <summary>
    /// Unlike the select and cancel commands, Apply goes through BaseCommand and does its work in
    /// the ExecuteWithAuthorization override.
    /// </summary>
    public class WebSecurityProfileSettingsApplyCommand : BaseCommand
    {
        private readonly WebSecurityProfileSettingsVM vm;

        public WebSecurityProfileSettingsApplyCommand(WebSecurityProfileSettingsVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.Apply();
        }
    }

    /// <summary>
    /// Always executable, with a no-op CanExecuteChanged. It only forwards to Cancel.
    /// </summary>
    public class WebSecurityProfileSettingsCancelCommand : ICommand
    {
        private readonly WebSecurityProfileSettingsVM vm;

        public WebSecurityProfileSettingsCancelCommand(WebSecurityProfileSettingsVM _obj)
        {
            vm = _obj;
        }

        #region ICommand Members

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.Cancel();
        }
        #endregion
    }

    #endregion

}
