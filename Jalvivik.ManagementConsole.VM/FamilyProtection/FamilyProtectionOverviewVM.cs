/*
 * Runs the family protection overview page. It chooses which panels to show from the account's
 * sign-in state and the global enabled flag. When signed in, it loads per-child statistics into a
 * paged grid of profile cards; otherwise it fills the grid with placeholder cards. PrepareToShow
 * is the main path: it resets the panels, reads policies and users through
 * FamilyProtectionDataAccess, and then takes either the signed-in branch or the signed-out branch.
 * Card and toolbar commands call back into Edit, Delete, Add, MarkForDelete, CancelDelete, SignIn
 * and EnableProtection, and most data changes end with Refresh. A hidden settings button appears
 * after five header clicks, but only when there is at least one report and protection is enabled.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.Common;
using System;
using System.Windows.Input;
using Jalvivik.ManagementConsole.Net;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Jalvivik.ObjectModule.MyKids;
using System.Linq;
using System.IO;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.WindowsAccounts;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule;
using System.Collections.Generic;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Owns three modal child view models (add profile, profile detail, secret settings) and the
    /// commands bound to the overview view. The profile cards it builds receive this object's edit,
    /// delete and mark commands.
    /// </summary>
    public class FamilyProtectionOverviewVM : BaseVM
    {
        /// <summary>
        /// Number of profile cards on one page. It is also the size of the placeholder grid shown
        /// when signed out, and a short page is padded up to it.
        /// </summary>
        public const int PAGE_SIZE = 6;
        /// <summary>
        /// One-based page number. A changed value calls Refresh before raising the notification.
        /// GetProfilesDA lowers it to the page count when it is past the last page, and that
        /// assignment runs Refresh again from inside the load.
        /// </summary>
        public int pagerKids_CurrentPage
        {
            get
            {
                return _pagerKids_CurrentPage;
            }
            set
            {
                if (value != _pagerKids_CurrentPage)
                {
                    _pagerKids_CurrentPage = value;
                    Refresh();
                    NotifyPropertyChanged("pagerKids_CurrentPage");
                }
            }
        }
        private bool _pnlSignedOut_Visible = false;
        private bool _pnlSignInPassword_Visible = false;
        /// <summary>
        /// Set through LoggedIn and cleared when PrepareToShow finds a usable account. It is only
        /// read on the signed-out path, to show the inactivity panel.
        /// </summary>
        private bool _inactive = false;
        private bool _pnlSignedIn_Visible = false;
        private bool _pnlSignedInProtectionON = false;
        private bool _pnlSignedInProtectionON_NoProfiles = false;
        private bool _pnlSignedInProtectionOFF = false;
        private bool _pnlInactivity_Visible = false;
        private bool _pnlIncorrectPassword_Visible = false;
        private int _pagerKids_CurrentPage;
        private string _lblIncorrectPassword_Text;
        private bool _btnLogin_Enabled;
        private bool _chkFeatureEnabled_Checked = false;

        //secret feature settings
        private bool _btnSecretSettings_visible = false;
        /// <summary>
        /// Set only by ShowSettingsButton and reset to false by InitializePage.
        /// </summary>
        public bool btnSecretSettings_visible { 
            get => _btnSecretSettings_visible; 
            set
            {
                if (value != _btnSecretSettings_visible)
                {
                    _btnSecretSettings_visible = value;
                    NotifyPropertyChanged("btnSecretSettings_visible");
                }
            }
        }

        public bool pnlSignedOut_Visible
        {
            get
            {
                return _pnlSignedOut_Visible;
            }
            set
            {
                if (value != _pnlSignedOut_Visible)
                {
                    _pnlSignedOut_Visible = value;
                    NotifyPropertyChanged("pnlSignedOut_Visible");
                }
            }
        }
        public bool pnlSignInPassword_Visible
        {
            get
            {
                return _pnlSignInPassword_Visible;
            }
            set
            {
                if (value != _pnlSignInPassword_Visible)
                {
                    _pnlSignInPassword_Visible = value;
                    NotifyPropertyChanged("pnlSignInPassword_Visible");
                }
            }
        }
        public bool pnlSignedIn_Visible
        {
            get
            {
                return _pnlSignedIn_Visible;
            }
            set
            {
                if (value != _pnlSignedIn_Visible)
                {
                    _pnlSignedIn_Visible = value;
                    NotifyPropertyChanged("pnlSignedIn_Visible");
                }
            }
        }
        public bool pnlSignedInProtectionON
        {
            get
            {
                return _pnlSignedInProtectionON;
            }
            set
            {
                if (value != _pnlSignedInProtectionON)
                {
                    _pnlSignedInProtectionON = value;
                    NotifyPropertyChanged("pnlSignedInProtectionON");
                }
            }
        }
        public bool pnlSignedInProtectionON_NoProfiles
        {
            get
            {
                return _pnlSignedInProtectionON_NoProfiles;
            }
            set
            {
                if (value != _pnlSignedInProtectionON_NoProfiles)
                {
                    _pnlSignedInProtectionON_NoProfiles = value;
                    NotifyPropertyChanged("pnlSignedInProtectionON_NoProfiles");
                }
            }
        }
        public bool pnlSignedInProtectionOFF
        {
            get
            {
                return _pnlSignedInProtectionOFF;
            }
            set
            {
                if (value != _pnlSignedInProtectionOFF)
                {
                    _pnlSignedInProtectionOFF = value;
                    NotifyPropertyChanged("pnlSignedInProtectionOFF");
                }
            }
        }
        public bool pnlInactivity_Visible
        {
            get
            {
                return _pnlInactivity_Visible;
            }
            set
            {
                if (value != _pnlInactivity_Visible)
                {
                    _pnlInactivity_Visible = value;
                    NotifyPropertyChanged("pnlInactivity_Visible");
                }
            }
        }
        public bool pnlIncorrectPassword_Visible
        {
            get
            {
                return _pnlIncorrectPassword_Visible;
            }
            set
            {
                if (value != _pnlIncorrectPassword_Visible)
                {
                    _pnlIncorrectPassword_Visible = value;
                    NotifyPropertyChanged("pnlIncorrectPassword_Visible");
                }
            }
        }
        public string lblIncorrectPassword_Text
        {
            get
            {
                return _lblIncorrectPassword_Text;
            }
            set
            {
                if (value != _lblIncorrectPassword_Text)
                {
                    _lblIncorrectPassword_Text = value;
                    NotifyPropertyChanged("lblIncorrectPassword_Text");
                }
            }
        }
        public bool btnLogin_Enabled
        {
            get
            {
                return _btnLogin_Enabled;
            }
            set
            {
                if (value != _btnLogin_Enabled)
                {
                    _btnLogin_Enabled = value;
                    NotifyPropertyChanged("btnLogin_Enabled");
                }
            }
        }
        public bool chkFeatureEnabled_Checked
        {
            get
            {
                return _chkFeatureEnabled_Checked;
            }
            set
            {
                if (value != _chkFeatureEnabled_Checked)
                {
                    _chkFeatureEnabled_Checked = value;
                    NotifyPropertyChanged("chkFeatureEnabled_Checked");
                }
            }
        }
        /// <summary>
        /// Created once in the constructor and reused each time the matching modal is shown.
        /// </summary>
        public FamilyProtectionAddProfileVM vmAddProfile { get; set; }
        public FamilyProtectionProfileVM vmProfile { get; set; }
        public FamilyProtectionSecretSettingsVM vmSecretSettings { get; set; }
        private readonly ICommand _btnSignIn_Click;
        private readonly ICommand _btnEdit_Click;
        private readonly ICommand _btnDelete_Click;
        private readonly ICommand _btnAdd_Click;
        private readonly ICommand _btnMarkForDelete_Click;
        private readonly ICommand _btnCancelDelete_Click;
        private readonly ICommand _btnEnable_Click;
        private readonly ICommand _btnSecretSettings_Clicked;

        public ICommand btnSignIn_Click
        {
            get
            {
                return _btnSignIn_Click;
            }
        }
        public ICommand btnEdit_Click
        {
            get
            {
                return _btnEdit_Click;
            }
        }
        public ICommand btnDelete_Click
        {
            get
            {
                return _btnDelete_Click;
            }
        }
        public ICommand btnAdd_Click
        {
            get
            {
                return _btnAdd_Click;
            }
        }
        public ICommand btnMarkForDelete_Click
        {
            get
            {
                return _btnMarkForDelete_Click;
            }
        }
        public ICommand btnCancelDelete_Click
        {
            get
            {
                return _btnCancelDelete_Click;
            }
        }
        public ICommand btnEnable_Click
        {
            get
            {
                return _btnEnable_Click;
            }
        }
        public ICommand btnSecretSettings_Clicked
        {
            get
            {
                return _btnSecretSettings_Clicked;
            }
        }
        /// <summary>
        /// The child modals are created before the page number is set. That assignment changes the
        /// field from its default 0, so it calls Refresh here, before the command fields below have
        /// been assigned.
        /// </summary>
        public FamilyProtectionOverviewVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            vmAddProfile = new FamilyProtectionAddProfileVM(this, ViewMode.Modal);
            vmProfile = new FamilyProtectionProfileVM(this, ViewMode.Modal);
            vmSecretSettings = new FamilyProtectionSecretSettingsVM(this, ViewMode.Modal);
            pagerKids_CurrentPage = 1;
            _btnSignIn_Click = new FamilyProtectionOverviewSignInCommand(this);
            _btnEdit_Click = new FamilyProtectionOverviewEditCommand(this);
            _btnDelete_Click = new FamilyProtectionOverviewDeleteCommand(this);
            _btnAdd_Click = new FamilyProtectionOverviewAddCommand(this);
            _btnMarkForDelete_Click = new FamilyProtectionOverviewMarkForDeleteCommand(this);
            _btnCancelDelete_Click = new FamilyProtectionOverviewCancelDeleteCommand(this);
            // Passes the Boolean command parameter straight to EnableProtection, so the bound
            // checkbox state chooses between enabling and disabling.
            _btnEnable_Click = new RelayCommand<Boolean>(EnableProtection, null);
            _btnSecretSettings_Clicked = new RelayCommand(SecretSettingsExecute);
        }

        void SecretSettingsExecute()
        {
            vmSecretSettings.Show(true);
        }

        /// <summary>
        /// The page view model calls this with (true, true) from its timer handler and with (false,
        /// false) when the page hides. The second form clears the inactivity flag without
        /// reloading.
        /// </summary>
        public void LoggedIn(bool bInactivity = false, bool bForceRefresh = true)
        {
            _inactive = bInactivity;
            if (bForceRefresh)
            {
                Refresh();
            }
        }
        private bool _seeReports = false;
        /// <summary>
        /// A "Reports" parameter sets a one-shot flag that SeeReports reads after the profiles
        /// load. Any other parameter leaves the flag as it was, and the normal show path then runs.
        /// </summary>
        public override void PrepareToShowExt(object param)
        {
            if (param as string == "Reports")
            {
                _seeReports = true;
            }
            PrepareToShow();
        }
        /// <summary>
        /// Opens the profile detail directly only when the current list has exactly one card with a
        /// non-empty ID, since placeholder cards carry no ID. First is that real card because
        /// GetProfilesDA puts real cards before the padding. The flag is cleared in both cases, so
        /// it acts once per request.
        /// </summary>
        private void SeeReports()
        {
            if (_seeReports)
            {
                FamilyProtectionOverviewModel m = Model as FamilyProtectionOverviewModel;
                // With a null model or list the count is null, which is not equal to 1, so nothing
                // opens.
                if ((m?.lstProfiles?.Count(p => !string.IsNullOrEmpty(p.ID)))==1)
                {
                    var prof = m.lstProfiles.First();
                    vmProfile.Show(Int32.Parse(prof.ID), prof.lblName_Text,prof.SID);
                }
                _seeReports = false;
            }
        }

        /// <summary>
        /// Resets the header click counter and hides the hidden settings button each time the page
        /// is initialized, then sends a page-visit event for the parental control feature.
        /// </summary>
        public override void InitializePage()
        {
            cntHeaderClicked = 0;
            btnSecretSettings_visible = false;

            var da = new FeaturesDataAccess();
            da.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.ParantelControl,
                ParantelControlEvent.UserVisitedOverViewPage.ToString());
        }
        /// <summary>
        /// Panels are reset first, and the protection panels are set from the stored policies
        /// before the account check. They are therefore set on both the signed-in and the
        /// signed-out path.
        /// </summary>
        public override void PrepareToShow()
        {
            InitializeUI();

            FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();
            myKidsGlobalSettingsPolicyPacket globalsetings = da.GetPolicies();
            myKidsUserCollectionPolicyPacket usersPacket = da.GetUsers();

            pnlSignedInProtectionON = globalsetings.IsEnabled;
            chkFeatureEnabled_Checked = globalsetings.IsEnabled;
            pnlSignedInProtectionOFF = !globalsetings.IsEnabled;
            // The no-profiles panel needs protection to be on and the kids list to be empty. For
            // example, enabled with 0 kids shows it, and disabled with 0 kids does not.
            pnlSignedInProtectionON_NoProfiles = pnlSignedInProtectionON && usersPacket.GetKidsListCollection().Count == 0;

            // Because && binds tighter than ||, the data is loaded when the account is
            // authenticated or when IsWSA is true, even with a null account.
            AccountInfo a = InteractivityVM.Instance.AccountInfo;

            //Only if the account is authenticated or this is WSA then we can load data from da
            if (a != null && a.Authenticated || InteractivityVM.Instance.IsWSA)
            {
                _inactive = false;
                (ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM).LoggedIn();
                this.GetProfilesDA();
                pnlSignedOut_Visible = false;
                pnlSignedIn_Visible = true;
                // Must run after GetProfilesDA, because it reads the card list that GetProfilesDA
                // has just placed in Model.
                SeeReports();
            }
            else  //otherwise hide things and do not load data
            {
                (ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM).LoggedOut();
                pnlSignedOut_Visible = true;
                pnlSignedIn_Visible = false;
                // InitializeUI has already hidden this panel, so it only appears when LoggedIn
                // recorded inactivity.
                if (_inactive)
                {
                    pnlInactivity_Visible = true;
                }
                if (a != null && a.Authenticated)
                {
                    pnlSignInPassword_Visible = true;
                }
                else
                {
                    pnlSignInPassword_Visible = false;
                }
                // Replaces any previous model, so no profile data stays on screen after signing
                // out.
                ShowEmptyProfiles();
            }
        }
        /// <summary>
        /// When enabling with no kid profiles, it first creates one group profile named by the
        /// all-profiles resource whose Windows username is "*", saves it and refreshes. In every
        /// case it then writes the enabled flag and refreshes again. Any null packet stops it with
        /// an exception before anything is saved.
        /// </summary>
        private void EnableProtection(Boolean bEnable)
        {
            FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();

            if (bEnable)
            {
                myKidsUserCollectionPolicyPacket usersPacket = da.GetUsers();
                if (usersPacket == null) throw new Exception("FamilyProtectionDataAccess.usersPacket returned null");
                if (usersPacket.GetKidsListCollection().Count == 0)
                {
                    myKidsUserCollectionPolicyPacket upolicy = da.GetUsers();
                    if (upolicy == null) throw new Exception("FamilyProtectionDataAccess.usersPacket returned null");
                    // The rules packet and the defaults are read so the manager can give the new
                    // profile its default rules.
                    myKidsRulesCollectionPolicyPacket rpolicy = da.GetUserRules();
                    if (rpolicy == null) throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null");
                    myKidsCategoriesMapPacket defaultsPolicy = da.GetDefaults();
                    String userBlueImage = Path.Combine(Common.Directories.GetAssetsFolder(), "avatar-default.png");

                    MyKidsManager manager = new MyKidsManager(upolicy, rpolicy, defaultsPolicy);
                    if (manager.CreateUser(new MyKidsUserInfo()
                    {
                        UserID = -1,
                        Category = eMyKidsUserCategory.MYKIDS_USER_MEMBER,
                        Name = Resx("JID_MCD_LABEL_FAMILY_PROTECTION_ALL_PROFILES"),
                        IsWindowsUser = true,
                        Type = eMyKidsUserType.MYKIDS_GROUP,
                        WindowsUsername = "*",
                        UserImage = userBlueImage
                    }, -1)) // -1: the new profile takes its age group's default rules
                    {
                        da.SetUsers(upolicy, rpolicy); //save DB changes during CreateUser
                        Refresh();
                    }
                    // Purge runs whether or not CreateUser succeeded.
                    manager.Purge();
                }
            }

            myKidsGlobalSettingsPolicyPacket globalsetings = da.GetPolicies();
            if (globalsetings == null) throw new Exception("FamilyProtectionDataAccess.GetPolicies returned null");

            // The flag is written after the profile is created, so a failure while creating the
            // profile leaves protection in its previous state.
            globalsetings.IsEnabled = bEnable;
            da.SetPolicies(globalsetings);
            Refresh();
        }

        /// <summary>
        /// First hides the inactivity and error panels. With no authenticated account, it hands off
        /// to the main window login and stops. Otherwise it checks the typed password on a
        /// background Task; on success it calls Refresh, and on failure it shows the error panel.
        /// </summary>
        internal void SignIn()
        {
            pnlInactivity_Visible = false;
            pnlIncorrectPassword_Visible = false;

            AccountInfo ai = InteractivityVM.Instance.AccountInfo;
            if (ai == null || !ai.Authenticated)
            {
                (ViewNavigation.MainWindow.NVM as MainWindowVM).Login(string.Empty, EventFeatureID.ParantelControl);
                return;
            }

            var task = new Task(() =>
            {
                // Progress is shown and the login button disabled on the worker thread; the
                // continuation below undoes both.
                WaitingForProgress = true;
                btnLogin_Enabled = false;
                FamilyProtectionOverviewModel m = Model as FamilyProtectionOverviewModel;

                // Three outcomes: an empty password gives the empty-password message; a null
                // result from Login gives the unknown-error message; an unauthenticated result
                // shows that result's own Error text.
                if (String.IsNullOrEmpty(m.txtPassword_Value))
                {
                    pnlIncorrectPassword_Visible = true;
                    lblIncorrectPassword_Text = Resx("JID_MC_ERROR_PASSWORD_EMPTY"); // "Please enter a password.";
                }
                else
                {
                    // Sends the last used account username together with the typed password.
                    AccountInfo ai2 = new AccountDataAccess().Login(ExManagementConsoleServices.ProductType,
                        GlobalVar.ProductID, EventFeatureID.EV_FEATURE_ALERTS_SETTINGS,
                        InteractivityVM.Instance.LastAccountUsername, m.txtPassword_Value);

                    if (ai2 != null && ai2.Authenticated)
                    {
                        Refresh();
                    }
                    else if (ai2 == null)
                    {
                        pnlIncorrectPassword_Visible = true;
                        lblIncorrectPassword_Text = Resx("JID_MC_ERROR_UNKNOWN"); // "An unknown error ocured during communication.";
                    }
                    else
                    {
                        pnlIncorrectPassword_Visible = true;
                        lblIncorrectPassword_Text = ai2.Error;
                    }
                }
            });

            // ContinueWith without options also runs when the task faults, so the button and
            // progress state are restored after an exception too.
            task.ContinueWith(t =>
            {
                btnLogin_Enabled = true;
                WaitingForProgress = false;
            });

            task.Start();
        }

        /// <summary>
        /// Card IDs are stored as strings, so the int is compared as text. First throws
        /// InvalidOperationException when no card on the current page matches.
        /// </summary>
        internal void Edit(int param)
        {
            FamilyProtectionOverviewModel m = Model as FamilyProtectionOverviewModel;
            var prof = m.lstProfiles.First(k => k.ID == param.ToString());
            vmProfile.Show(param, prof.lblName_Text, prof.SID);
        }

        /// <summary>
        /// The delete work, the "Deleting..." label and a completion callback that calls Refresh
        /// are passed to ShowProgress. The work deletes the user through the manager, saves both
        /// packets, and then purges the manager.
        /// </summary>
        internal void Delete(int param)
        {
            ShowProgress(() =>
            {
                FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();
                myKidsUserCollectionPolicyPacket usersPacket = da.GetUsers();
                if (usersPacket == null) throw new Exception("FamilyProtectionDataAccess.usersPacket returned null");
                myKidsRulesCollectionPolicyPacket rulesPacket = da.GetUserRules();
                if (rulesPacket == null) throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null");

                MyKidsManager manager = new MyKidsManager(usersPacket, rulesPacket, da.GetDefaults());
                manager.DeleteUser(param);
                da.SetUsers(usersPacket, rulesPacket);
                manager.Purge();
            },
                "Deleting...",
                () =>
                {
                    Refresh();
                });
        }

        internal void Add()
        {
            vmAddProfile.Show(true);
        }

        /// <summary>
        /// Clears the mark on every card first, so at most one card is marked for deletion at a
        /// time.
        /// </summary>
        internal void MarkForDelete(int param)
        {
            FamilyProtectionOverviewModel m = Model as FamilyProtectionOverviewModel;
            foreach (FamilyProtectionProfileModel itr in m.lstProfiles)
            {
                itr.MarkForDelete = false;
            }
            var prof = m.lstProfiles.First(k => k.ID == param.ToString());
            prof.MarkForDelete = true;
        }
        /// <summary>
        /// Clears only the chosen card's mark, using the same string ID lookup as Edit.
        /// </summary>
        internal void CancelDelete(int param)
        {
            FamilyProtectionOverviewModel m = Model as FamilyProtectionOverviewModel;
            var prof = m.lstProfiles.First(k => k.ID == param.ToString());
            prof.MarkForDelete = false;
        }
        /// <summary>
        /// Does not touch pnlSignedIn_Visible or the protection panels; PrepareToShow sets those
        /// right after this call.
        /// </summary>
        private void InitializeUI()
        {
            pnlIncorrectPassword_Visible = false;
            pnlSignedOut_Visible = false;
            pnlSignInPassword_Visible = false;
            pnlInactivity_Visible = false;
            pnlSignedInProtectionON_NoProfiles = false;
            btnLogin_Enabled = true;
        }
        /// <summary>
        /// Counts every statistics report, including reports with UserID 0 that GetProfilesDA
        /// leaves out of the cards.
        /// </summary>
        int cntKids; //kids profile counter for btnSecretSettings_visible conditional check
        /// <summary>
        /// Builds a new model each time. It pages the statistics reports, turns the current page
        /// into cards carrying this object's commands, pads the page to PAGE_SIZE with
        /// placeholders, and then updates the visibility of the hidden settings button.
        /// </summary>
        private void GetProfilesDA()
        {
            FamilyProtectionOverviewModel m = new FamilyProtectionOverviewModel();

            int pageSize = PAGE_SIZE;
            List<MyKidsDashboardReport> reports
                = new FamilyProtectionDataAccess().GetStatistics();

            cntKids = reports.Count;
            // Page count uses ceiling division. For example, 13 reports give (13 + 5) / 6 = 3
            // pages and 12 give 2. The pager panel shows only when there is more than one page.
            m.pagerKids_TotalPages = (reports.Count + pageSize - 1) / pageSize;

            if (pagerKids_CurrentPage > m.pagerKids_TotalPages)
            {
                pagerKids_CurrentPage = m.pagerKids_TotalPages;
            }

            // Converts the one-based page number to a zero-based index for Skip. Page 2 with size
            // 6 skips 6 reports.
            int page = pagerKids_CurrentPage - 1;

            m.pnlPager_visible = m.pagerKids_TotalPages > 1;

            // Reports with UserID 0 are filtered out before paging, but the page count above
            // includes them.
            List<FamilyProtectionProfileModel> lstMP = reports
                .Where(k => k.UserID != 0)
                .Skip(page * pageSize).Take(pageSize)
                .Select(k => new FamilyProtectionProfileModel()
                {
                    IsViewing = true,
                    imgProfileImage_Source = Common.FileCache.GetCachedPath(k.ImageURL),
                    ID = k.UserID.ToString(),
                    lblName_Text = k.Name,
                    lblWebSitesBlocked_Count = Resx("JID_MC_DATAPOINT_WEBSITES_BLOCKED_PH1", (int)k.BlockedSites),
                    imgOK_Visible = k.BlockedSites == 0,                            
                    imgWarning_Visible = k.BlockedSites != 0,
                    btnEdit_Click = btnEdit_Click,
                    btnDelete_Click = btnDelete_Click,
                    btnMarkForDelete_Click = btnMarkForDelete_Click,
                    btnCancelDelete_Click = btnCancelDelete_Click,
                    IsDisabled = k.AccountStatus == WindowsMemberStatus.Disabled,
                    IsMissing = k.AccountStatus == WindowsMemberStatus.Missing,
                    SID = k.SID
                })
                .ToList();

            // Pads the list with a single placeholder instance repeated. For example, 4 cards get
            // 2 references to the same empty model; a full page gets none.
            lstMP.AddRange(Enumerable.Repeat(new FamilyProtectionProfileModel() { IsEmpty = true }, pageSize - lstMP.Count));
            m.lstProfiles = new ObservableCollection<FamilyProtectionProfileModel>(lstMP);
            Model = m;

            // Runs after cntKids is updated, so the button reflects the report count just loaded.
            ShowSettingsButton();
        }
        /// <summary>
        /// Fills the grid with PAGE_SIZE references to one placeholder instance; this model has no
        /// pager values.
        /// </summary>
        private void ShowEmptyProfiles()
        {
            FamilyProtectionOverviewModel m = new FamilyProtectionOverviewModel()
            {
                lstProfiles = new ObservableCollection<FamilyProtectionProfileModel>(Enumerable.Repeat(new FamilyProtectionProfileModel() { IsEmpty = true }, PAGE_SIZE).ToList())
            };
            Model = m;
        }

        int cntHeaderClicked; //clicked on menu header counter 
        /// <summary>
        /// The counter stops at 5, so once reached, each later click keeps the button condition
        /// true until InitializePage resets the counter.
        /// </summary>
        public override void HeaderClicked()
        {
            if (cntHeaderClicked < 5) //5 times is enough
            {
                cntHeaderClicked++;
            }
            ShowSettingsButton();
        }

        void ShowSettingsButton()
        {
            // Needs all three conditions: five header clicks, at least one statistics report from
            // the last load, and protection enabled.
            btnSecretSettings_visible = cntHeaderClicked == 5 && cntKids > 0 && chkFeatureEnabled_Checked;
        }
    }
}
