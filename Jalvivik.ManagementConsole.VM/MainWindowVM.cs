/*
 * Runs the console's main window: it owns one view model per page, the navigation selectors, and
 * the flags, lists and child view models behind the window's overlays (login, report modals,
 * tooltip, notices, watermark). The parameterless constructor creates every page and a
 * ViewSelector for pages reached outside the menus. BuildSideMenu then maps the feature lists held
 * by InteractivityVM.Instance to those pages to fill TopMenu, BottomMenu and the home page
 * dashboard, so it needs the pages that constructor creates. The Show methods set a panel's
 * content before its visibility flag, and window actions such as minimize, close and bring to
 * front leave the class only as events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Dashboards;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Settings;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.ManagementConsole.VM.VPN;
using Jalvivik.ManagementConsole.VM.Home;
using Jalvivik.ManagementConsole.VM.FamilyProtection;
using Jalvivik.ManagementConsole.VM.Performance;
using Jalvivik.ManagementConsole.VM.Vulnerability;
using Jalvivik.ManagementConsole.VM.Backup;
using Jalvivik.ManagementConsole.VM.WebSecurity;
using static Jalvivik.ObjectModule.CloudEvents.Events;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Acts as the BaseVM for the whole window; its IsSelected override sends a first selection to
    /// the home page when the selector has nothing selected yet.
    /// </summary>
    public class MainWindowVM : BaseVM ,IDisposable
    {
        #region Commands
        /// <summary>
        /// Each read-only command property wraps a readonly field assigned once in either
        /// constructor, so bindings never see it change; HeaderCommand below expects a string
        /// parameter such as Minimize or Close.
        /// </summary>
        public ICommand header_Click => _header_Click;
        public ICommand btnLoginClose => _btnLoginClose;
        public ICommand btnClosePopup_Click => _btnClosePopup_Click;
        public ICommand btnCloseATCReport_Click => _btnCloseATCReport_Click;
        public ICommand btnModalAction_Click => _btnModalAction_Click;

        public ICommand btnCloseReportV2_Click => _btnCloseReportV2_Click;

        /// <summary>
        /// Unlike the commands above, this one has a public setter; both constructors point it at
        /// HideHomePageNotifications.
        /// </summary>
        public ICommand btnClodeHomePageNotificationsPanel { get; set; }

        readonly ICommand _header_Click;
        readonly ICommand _btnLoginClose;
        readonly ICommand _btnClosePopup_Click;
        readonly ICommand _btnCloseATCReport_Click;
        readonly ICommand _btnModalAction_Click;
        readonly ICommand _btnCloseReportV2_Click;
        /// <summary>
        /// Backing field for vmReportV2. ShowReportV2 sets it, and hiding the panel leaves it in
        /// place, so CloseReportV2Execute can still call Hide on it.
        /// </summary>
        private BaseVM _vmReportV2;
        #endregion Commands

        #region Event
        /// <summary>
        /// Each event is raised with this view model as sender and does nothing when no handler is
        /// attached, because every raise in this class uses the null-conditional Invoke.
        /// </summary>
        public event EventHandler MinimizeWindow;
        public event EventHandler CloseWindow;
        public event EventHandler BringToFront;
        /// <summary>
        /// Carries an Action as its event data; ExecuteWindowAction only hands the action over and
        /// never runs it itself.
        /// </summary>
        public event EventHandler<Action> ExecuteAction;
        #endregion Event

        #region Child Views
        /// <summary>
        /// The parameterless constructor creates all of these. The BaseView constructor fills only
        /// vmLicenseAlert, vmLogin, vmMyAccount and vmToolTip and leaves the others null.
        /// </summary>
        public LicenseAlertVM vmLicenseAlert { get; set; }
        public SettingsPageVM vmSettingsPage { get; set; }
        public SecurityPageVM vmSecurityPage { get; set; }
        public VPNPageVM vmVpnPage { get; set; }
        public HomePageVM vmHomePage { get; set; }
        public DevicesPageVM vmDevicesPage { get; set; }
        public SecureNowPageVM vmSecureNowPage { get; set; }
        public HelpPageVM vmHelpPage { get; set; }
        public ErrorPageVM vmErrorPage { get; set; }
        public AboutPageVM vmAboutPage { get; set; }
        public LoginVM vmLogin { get; set; }
        public MyAccountVM vmMyAccount { get; set; }
        public FamilyProtectionPageVM vmFamilyProtectionPage { get; set; }
        public PerformancePageVM vmPerformancePage { get; set; }
        public VulnerabilityPageVM vmVulnerabilityPage { get; set; }
        public BackupPageVM vmBackupPage { get; set; }
        public WebSecurityPageVM vmWebSecurityPage { get; set; }
        /// <summary>
        /// Holds the scam protection page, which ViewModelFromFeatureImp returns for
        /// FT_ScamDetector.
        /// </summary>
        public ScamProtection.ScamProtectionPageVM vmScanProtectionPage { get; set; }
        public RequestedScanPageVM vmHookScanPage { get; set; }
        public RequestedBackupVM vmHookBackup { get; set; }
        public ROIPageVM vmROI { get; set; }
        public ToolTipVM vmToolTip { get; set; }
        public SubscriptionPageVM vmSubscriptionPage { get; set; }
        public SupportPageCDLPVM vmSupportPage { get; set; }
        public AccountPageVM vmAccountPage { get; set; }
        #endregion Child Views

        #region Main view properties
        /// <summary>
        /// Every setter in this region follows one pattern: it assigns and notifies only when the
        /// new value differs, so reassigning the current value raises no change notification.
        /// </summary>
        public BaseVM vmReportV2
        {
            get { return _vmReportV2; }
            set
            {
                if (value != _vmReportV2)
                {
                    _vmReportV2 = value;
                    NotifyPropertyChanged("vmReportV2");
                }
            }
        }
        private string _wndMain_Title;
        public string wndMain_Title
        {
            get { return _wndMain_Title; }
            set
            {
                if (value != _wndMain_Title)
                {
                    _wndMain_Title = value;
                    NotifyPropertyChanged("wndMain_Title");
                }
            }
        }

        /// <summary>
        /// The bound parameter type depends on the constructor: a BaseVM for the parameterless one,
        /// a BaseView for the other.
        /// </summary>
        public ICommand ShowLandingPageCmd { get; set; } 

        /// <summary>
        /// Selector for pages reached outside the side menus. Its SelectedView changes drive the
        /// license alert through ViewSelector_PropertyChanged, and BuildSideMenu passes it to every
        /// TopMenu and BottomMenu it builds.
        /// </summary>
        ViewSelectorVM _viewSelector;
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

        /// <summary>
        /// BuildSideMenu rebuilds this on every call: the home page plus the mapped display
        /// features, or no pages when the build is invalid.
        /// </summary>
        ViewSelectorVM _topMenu;
        public ViewSelectorVM TopMenu
        {
            get { return _topMenu; }
            set
            {
                if (value != _topMenu)
                {
                    _topMenu = value;
                    NotifyPropertyChanged("TopMenu");
                }
            }
        }

        /// <summary>
        /// BuildSideMenu also rebuilds this: subscription, settings and help pages normally, only
        /// help when the build is invalid.
        /// </summary>
        ViewSelectorVM _bottomMenu;
        public ViewSelectorVM BottomMenu
        {
            get { return _bottomMenu; }
            set
            {
                if (value != _bottomMenu)
                {
                    _bottomMenu = value;
                    NotifyPropertyChanged("BottomMenu");
                }
            }
        }

        /// <summary>
        /// Starts visible. Only SetTitle in ROI mode hides it in this class, and nothing here turns
        /// it back on.
        /// </summary>
        private bool _pnlTopStrip_Visible = true;
        public bool pnlTopStrip_Visible
        {
            get { return _pnlTopStrip_Visible; }
            set
            {
                if (value != _pnlTopStrip_Visible)
                {
                    _pnlTopStrip_Visible = value;
                    NotifyPropertyChanged("pnlTopStrip_Visible");
                }
            }
        }

        /// <summary>
        /// PrepareToShow gives this the same value as btnHelp_Visible, and SetTitle clears it in
        /// requested scan or ROI mode.
        /// </summary>
        bool _btnLogine_Visible;
        public bool btnLogine_Visible
        {
            get { return _btnLogine_Visible; }
            set
            {
                if (value != _btnLogine_Visible)
                {
                    _btnLogine_Visible = value;
                    NotifyPropertyChanged("btnLogine_Visible");
                }
            }
        }

        bool _btnHelp_Visible;
        public bool btnHelp_Visible
        {
            get { return _btnHelp_Visible; }
            set
            {
                if (value != _btnHelp_Visible)
                {
                    _btnHelp_Visible = value;
                    NotifyPropertyChanged("btnHelp_Visible");
                }
            }
        }

        /// <summary>
        /// The message-based Login sets this and only LoginClose clears it; ClosePopup and
        /// Login(AccountInfo) leave it unchanged.
        /// </summary>
        bool _pnlLogin_Visible = false;
        public bool pnlLogin_Visible
        {
            get { return _pnlLogin_Visible; }
            set
            {
                if (value != _pnlLogin_Visible)
                {
                    _pnlLogin_Visible = value;
                    NotifyPropertyChanged("pnlLogin_Visible");
                }
            }
        }

        bool _pnlLoggedIn_Visible;
        public bool pnlLoggedIn_Visible
        {
            get { return _pnlLoggedIn_Visible; }
            set
            {
                if (value != _pnlLoggedIn_Visible)
                {
                    _pnlLoggedIn_Visible = value;
                    NotifyPropertyChanged("pnlLoggedIn_Visible");
                }
            }
        }

        string _lblLoggedInMessage_Text;
        public string lblLoggedInMessage_Text
        {
            get { return _lblLoggedInMessage_Text; }
            set
            {
                if (value != _lblLoggedInMessage_Text)
                {
                    _lblLoggedInMessage_Text = value;
                    NotifyPropertyChanged("lblLoggedInMessage_Text");
                }
            }
        }

        string _imgSuiteType_Source;
        public string imgSuiteType_Source
        {
            get { return _imgSuiteType_Source; }
            set
            {
                if (value != _imgSuiteType_Source)
                {
                    _imgSuiteType_Source = value;
                    NotifyPropertyChanged("imgSuiteType_Source");
                }
            }
        }

        string _imgBrand_Source;
        public string imgBrand_Source
        {
            get { return _imgBrand_Source; }
            set
            {
                if (value != _imgBrand_Source)
                {
                    _imgBrand_Source = value;
                    NotifyPropertyChanged("imgBrand_Source");
                }
            }
        }

        /// <summary>
        /// Lines shown by the modal panel. List comparison here is by reference, so editing the
        /// same list in place raises no notification; ShowModal assigns a new list on each call, so
        /// each call notifies.
        /// </summary>
        List<ReportInfoLine> _lstModelLines;
        public List<ReportInfoLine> lstModelLines
        {
            get { return this._lstModelLines; }
            set
            {
                if (value != this._lstModelLines)
                {
                    this._lstModelLines = value;
                    this.NotifyPropertyChanged("lstModelLines");
                }
            }
        }

        /// <summary>
        /// ShowModal sets this and ClosePopup clears it.
        /// </summary>
        bool _pnlModal;
        public bool pnlModal
        {
            get => _pnlModal;
            set
            {
                if (value != _pnlModal)
                {
                    _pnlModal = value;
                    NotifyPropertyChanged("pnlModal");
                }
            }
        }

        /// <summary>
        /// ShowReportV2 sets the flag after a 100 ms delay and HideReportV2 clears it; the list
        /// field beside it is the backing store for lstModelLinesV2.
        /// </summary>
        bool _pnlReportV2_Visible;
        List<ReportInfoLine> _lstModelLinesV2;

        public bool pnlReportV2_Visible
        {
            get => _pnlReportV2_Visible;
            set
            {
                if (value != _pnlReportV2_Visible)
                {
                    _pnlReportV2_Visible = value;
                    NotifyPropertyChanged("pnlReportV2_Visible");
                }
            }
        }
        public List<ReportInfoLine> lstModelLinesV2
        {
            get { return _lstModelLinesV2; }
            set
            {
                if (value != _lstModelLinesV2)
                {
                    _lstModelLinesV2 = value;
                    NotifyPropertyChanged("lstModelLinesV2");
                }
            }
        }

        ReportInfoLine _headerModelLinesV2;
        public ReportInfoLine headerModelLinesV2
        {
            get { return _headerModelLinesV2; }
            set
            {
                if (value != _headerModelLinesV2)
                {
                    _headerModelLinesV2 = value;
                    NotifyPropertyChanged("headerModelLinesV2");
                }
            }
        }

        /// <summary>
        /// PrepareToShow hides the side menu in requested scan or ROI mode.
        /// </summary>
        bool _SideMenu_Visible = true;
        public bool SideMenu_Visible
        {
            get { return this._SideMenu_Visible; }
            set
            {
                if (value != this._SideMenu_Visible)
                {
                    this._SideMenu_Visible = value;
                    this.NotifyPropertyChanged("SideMenu_Visible");
                }
            }
        }


        /// <summary>
        /// Activate sets this to true, and a background task resets it to false about 500 ms later.
        /// </summary>
        private bool _isTopMost = false;
        public bool IsTopMost
        {
            get { return _isTopMost; }
            set
            {
                if (value != _isTopMost)
                {
                    _isTopMost = value;
                    NotifyPropertyChanged("IsTopMost");
                }
            }
        }

        /// <summary>
        /// Visibility of the ATC report panel; ShowATCReport fills the title and lines before
        /// setting it.
        /// </summary>
        bool _pnlATCReport;
        public bool pnlATCReport
        {
            get { return _pnlATCReport; }
            set
            {
                if (value != _pnlATCReport)
                {
                    _pnlATCReport = value;
                    NotifyPropertyChanged("pnlATCReport");
                }
            }
        }

        string _lblATCReportTitle;
        public string lblATCReportTitle
        {
            get { return _lblATCReportTitle; }
            set
            {
                if (value != _lblATCReportTitle)
                {
                    _lblATCReportTitle = value;
                    NotifyPropertyChanged("lblATCReportTitle");
                }
            }
        }

        List<ReportInfoLine> _lstATCReportLines;
        public List<ReportInfoLine> lstATCReportLines
        {
            get { return _lstATCReportLines; }
            set
            {
                if (value != _lstATCReportLines)
                {
                    _lstATCReportLines = value;
                    NotifyPropertyChanged("lstATCReportLines");
                }
            }
        }
        /// <summary>
        /// The CloseToolTip handler wired in both constructors clears this, and ShowTooltip sets it
        /// only after the tooltip view model accepts an id.
        /// </summary>
        bool _pnlToolTip_Visible;
        public bool pnlToolTip_Visible
        {
            get { return _pnlToolTip_Visible; }
            set
            {
                if (value != _pnlToolTip_Visible)
                {
                    _pnlToolTip_Visible = value;
                    NotifyPropertyChanged("pnlToolTip_Visible");
                }
            }
        }
        /// <summary>
        /// ShowViewModal sets viewModal before raising this flag, and HideViewModal sets viewModal
        /// to null before lowering it.
        /// </summary>
        bool _pnlViewModal_Visible;
        private BaseVM _viewModal;

        public bool pnlViewModal_Visible
        {
            get { return _pnlViewModal_Visible; }
            set
            {
                if (value != _pnlViewModal_Visible)
                {
                    _pnlViewModal_Visible = value;
                    NotifyPropertyChanged("pnlViewModal_Visible");
                }
            }
        }

        public BaseVM viewModal
        {
            get { return _viewModal; }
            set
            {
                if (value != _viewModal)
                {
                    _viewModal = value; NotifyPropertyChanged("viewModal");
                }
            }
        }
        /// <summary>
        /// PrepareToShow shows the watermark panel only when the watermark string is not empty.
        /// </summary>
        bool _pnlWaterMark_Visible;
        public bool pnlWaterMark_Visible
        {
            get { return this._pnlWaterMark_Visible; }
            set
            {
                if (value != this._pnlWaterMark_Visible)
                {
                    this._pnlWaterMark_Visible = value;
                    this.NotifyPropertyChanged("pnlWaterMark_Visible");
                }
            }
        }
        string _lblWaterMark_Text;
        public string lblWaterMark_Text
        {
            get { return this._lblWaterMark_Text; }
            set
            {
                if (value != this._lblWaterMark_Text)
                {
                    this._lblWaterMark_Text = value;
                    this.NotifyPropertyChanged("lblWaterMark_Text");
                }
            }
        }

        /// <summary>
        /// Filled from InteractivityVM.Instance.CEYQ each time PrepareToShow runs.
        /// </summary>
        private string _productText;
        public string ProductText
        {
            get { return this._productText; }
            set
            {
                if (value != this._productText)
                {
                    this._productText = value;
                    this.NotifyPropertyChanged("ProductText");
                }
            }
        }

        /// <summary>
        /// ShowHomePageNotifications and HideHomePageNotifications pair this flag with
        /// modelHomePageMessage; the latter sets the model to null when hiding.
        /// </summary>
        bool _pnlHomePageNotifications_Visible;
        public bool pnlHomePageNotifications_Visible
        {
            get { return _pnlHomePageNotifications_Visible; }
            set
            {
                if (value != _pnlHomePageNotifications_Visible)
                {
                    _pnlHomePageNotifications_Visible = value;
                    NotifyPropertyChanged("pnlHomePageNotifications_Visible");
                }
            }
        }

        HomePageMessageModel _modelHomePageMessage;
        public HomePageMessageModel modelHomePageMessage
        {
            get { return this._modelHomePageMessage; }
            set
            {
                if (value != this._modelHomePageMessage)
                {
                    this._modelHomePageMessage = value;
                    this.NotifyPropertyChanged("modelHomePageMessage");
                }
            }
        }

        /// <summary>
        /// SetTopMenu sets this: the top menu is hidden when the menu build is invalid.
        /// </summary>
        bool _menuTop_IsVisible;
        public bool menuTop_IsVisible
        {
            get { return _menuTop_IsVisible; }
            set
            {
                if (value != _menuTop_IsVisible)
                {
                    _menuTop_IsVisible = value;
                    NotifyPropertyChanged("menuTop_IsVisible");
                }
            }
        }



        #endregion Main view properties

        /// <summary>
        /// Builds every page view model before ViewSelector, because the selector takes them as
        /// arguments. The PropertyChanged handler is attached only after the selector exists, so
        /// the license alert reacts only to later selection changes.
        /// </summary>
        public MainWindowVM()
        {
            // The command parameter must be a BaseVM; any other value makes the as-cast null, and
            // the call to ShowLandingPage then throws a NullReferenceException.
            ShowLandingPageCmd = new RelayCommand<object>( theVM => (theVM as BaseVM).ShowLandingPage());
            SideMenu_Visible = true;


            //Child views
            vmHookScanPage = new RequestedScanPageVM(this, ViewMode.View);
            vmHookBackup = new RequestedBackupVM(this);
            vmLicenseAlert = new LicenseAlertVM(this);
            vmSettingsPage = new SettingsPageVM(this);
            vmSecurityPage = new SecurityPageVM(this);
            vmVpnPage = new VPNPageVM(this);
            vmHomePage = new HomePageVM(this);
            vmSecureNowPage = new SecureNowPageVM(this);
            vmDevicesPage = new DevicesPageVM(this);
            vmHelpPage = new HelpPageVM(this);
            vmErrorPage = new ErrorPageVM(this);
            vmAboutPage = new AboutPageVM(this);
            vmSubscriptionPage = new SubscriptionPageVM(this);
            vmSupportPage = new SupportPageCDLPVM(this);
            vmAccountPage = new AccountPageVM(this);
            vmLogin = new LoginVM(this);
            vmMyAccount = new MyAccountVM(this);
            vmFamilyProtectionPage = new FamilyProtectionPageVM(this);
            vmPerformancePage = new PerformancePageVM(this);
            vmVulnerabilityPage = new VulnerabilityPageVM(this);
            vmBackupPage = new BackupPageVM(this);
            vmWebSecurityPage = new WebSecurityPageVM(this);
            vmScanProtectionPage = new ScamProtection.ScamProtectionPageVM(this);
            vmROI = new ROIPageVM(this);
            vmToolTip = new ToolTipVM(this);
            // Hides the tooltip panel when the tooltip view model reports that it has closed.
            vmToolTip.CloseToolTip += (sender, e) => { pnlToolTip_Visible = false; };

            // This selector holds the ROI, requested scan and backup, secure now, error, about,
            // subscription, support and account pages. The home page is not among them; it enters
            // navigation through TopMenu.
            ViewSelector = new ViewSelectorVM(this, null, vmROI, vmHookScanPage, vmHookBackup, vmSecureNowPage, vmErrorPage, vmAboutPage, vmSubscriptionPage, vmSupportPage, vmAccountPage);
            ViewSelector.PropertyChanged += ViewSelector_PropertyChanged;

            //Commands
            this._header_Click = new MainWindowHeaderCommand(this);
            this._btnLoginClose = new MainWindowLoginCloseCommand(this);
            this._btnClosePopup_Click = new MainWindowClosePopupCommand(this);
            this._btnCloseATCReport_Click = new MainWindowCloseATCReportCommand(this);
            this._btnModalAction_Click = new MainWindowModalActionComand(this);
            this._btnCloseReportV2_Click = new MainWindowReportV2CloseCommand(this);
            // Runs HideHomePageNotifications, which also clears the notification model.
            btnClodeHomePageNotificationsPanel = new RelayCommand(() => HideHomePageNotifications());
        }

        /// <summary>
        /// Lighter constructor for a given view. It stores the view and creates only the
        /// account-related and tooltip view models plus the commands; ViewSelector stays null,
        /// which the IsSelected override checks before use.
        /// </summary>
        public MainWindowVM(BaseView view)
        {
            // Here the parameter must be a BaseView, and the landing page is shown through its NVM
            // view model.
            ShowLandingPageCmd = new RelayCommand<object>( theView => (theView as BaseView).NVM.ShowLandingPage());
            View = view;
            SideMenu_Visible = true;

            //Child views
            vmLicenseAlert = new LicenseAlertVM(this);
            vmLogin = new LoginVM(this);
            vmMyAccount = new MyAccountVM(this);
            vmToolTip = new ToolTipVM(this);
            vmToolTip.CloseToolTip += (sender, e) => { pnlToolTip_Visible = false; };

            //Commands
            this._header_Click = new MainWindowHeaderCommand(this);
            this._btnLoginClose = new MainWindowLoginCloseCommand(this);
            this._btnClosePopup_Click = new MainWindowClosePopupCommand(this);
            this._btnCloseATCReport_Click = new MainWindowCloseATCReportCommand(this);
            this._btnModalAction_Click = new MainWindowModalActionComand(this);
            this._btnCloseReportV2_Click = new MainWindowReportV2CloseCommand(this);
            btnClodeHomePageNotificationsPanel = new RelayCommand(() => HideHomePageNotifications());
        }

        /// <summary>
        /// Example: selecting the home page with ROI mode off shows the license alert. Selecting
        /// the subscription page, or any page in ROI mode, hides it. Selecting any other page shows
        /// it only when the current banner exists and is global.
        /// </summary>
        private void ViewSelector_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewSelectorVM.SelectedView))
            {
                // The subscription page and ROI mode always lead to Hide, whatever the banner
                // says.
                if(ViewSelector.SelectedView != vmSubscriptionPage && !InteractivityVM.Instance.ROIMode)
                {
                    if(ViewSelector.SelectedView == vmHomePage || (InteractivityVM.Instance.Banner != null && InteractivityVM.Instance.Banner.IsGlobal))
                    {
                        vmLicenseAlert.Show(true);
                    }
                    else
                    {
                        vmLicenseAlert.Hide();
                    }
                }
                else
                {
                    vmLicenseAlert.Hide();
                }
            }
        }

        public override bool IsSelected
        {
            get => base.IsSelected; 
            // Setting true while a ViewSelector exists but has no selected view shows the home
            // page instead, and base.IsSelected is not assigned on that path. Any other assignment
            // updates the base value and mirrors it onto View when one is set.
            set
            {
                if(value == true && ViewSelector != null && ViewSelector.SelectedView == null)
                {
                    vmHomePage?.Show(true);
                }
                else
                {
                    base.IsSelected = value; if (View != null) View.IsSelected = value;
               }
            }
        }

        /// <summary>
        /// Brings the window forward: it sets IsTopMost, raises BringToFront, then a task started
        /// on the default scheduler waits 500 ms and clears IsTopMost, so the window stays topmost
        /// only briefly.
        /// </summary>
        public void Activate()
        {
            this.IsTopMost = true;

            FocusMainWindow();

            Task task = new Task(new Action(() =>
            {
                System.Threading.Thread.Sleep(500);
                this.IsTopMost = false;
            }));
            task.Start();
        }

        /// <summary>
        /// Wraps the mapping and logs an error each time a feature has no page. BuildSideMenu looks
        /// up both feature lists, so an unmapped feature can be logged more than once per build.
        /// </summary>
        public BaseVM ViewModelFromFeature(FeatureType feature)
        {
            BaseVM returnValue = ViewModelFromFeatureImp(feature);

            if(returnValue == null)
            {
                Logger.Instance.Error(String.Format("The feature {0} does not have a UI attached to it and will be ignored", feature));
            }

            return returnValue;
        }

        /// <summary>
        /// Several features share one page: PerformanceService and SecureWebBrowser map to the
        /// performance page; VCP and VTSService to the vulnerability page;
        /// NetworkBackup, BackupService and Infrastructure to the backup page. The product's feature
        /// types, which the service's properties list, map as in MainWindowView. Unlisted features
        /// yield null.
        /// </summary>
        private BaseVM ViewModelFromFeatureImp(FeatureType feature )
        {
            BaseVM returnValue = null;
            // Cases that only break, such as AutoUpdater or PasswordPro, are listed but still
            // yield null, so ViewModelFromFeature logs them the same way as features with no case.
            switch (feature)
            {
                case FeatureType.AutoUpdater:
                    break;
                case FeatureType.ReportManager:
                    break;
                case FeatureType.SelfDefense:
                case FeatureType.AntiVirusFeature:
                    returnValue = vmSecurityPage;
                    break;
                case FeatureType.SecureNow:
                    break;
                case FeatureType.Monitoring:
                    break;
                case FeatureType.Uninstaller:
                    break;
                case FeatureType.LockDownUtil:
                    break;
                case FeatureType.DataGuard:
                // DataGuard and myKidsFeature share the family protection page, while
                // DataGuardService further down yields no page.
                case FeatureType.myKidsFeature:
                    returnValue = vmFamilyProtectionPage;
                    break;
                case FeatureType.FileFolderAccessControl:
                    break;
                case FeatureType.IMPS:
                    break;
                case FeatureType.WebSecurity:
                    returnValue = vmWebSecurityPage;
                    break;
                case FeatureType.FT_ScamDetector:
                    returnValue = vmScanProtectionPage;
                    break;
                case FeatureType.VCP:
                    returnValue = vmVulnerabilityPage;
                    break;
                case FeatureType.NetworkBackup:
                    returnValue = vmBackupPage;
                    break;
                case FeatureType.VTSService:
                case FeatureType.VulnerabilityFeature:
                case FeatureType.VulnerabilitySAFeature:
                    returnValue = vmVulnerabilityPage;
                    break;
                case FeatureType.PerformanceService:
                case FeatureType.TuneupFeature:
                case FeatureType.TuneupSAFeature:
                case FeatureType.ProductTuneupFeature:
                    returnValue = vmPerformancePage;
                    break;
                case FeatureType.BackupService:
                case FeatureType.BackupFeature:
                case FeatureType.BackupSAFeature:
                case FeatureType.ProductBackupFeature:
                    returnValue = vmBackupPage;
                    break;
                case FeatureType.PasswordPro:
                    break;
                case FeatureType.DataGuardService:
                    break;
                case FeatureType.SecureWebBrowser:
                    returnValue = vmPerformancePage;
                    break;
                case FeatureType.Infrastructure:
                    returnValue = vmBackupPage;
                    break;
                case FeatureType.DeviceFeature:
                    returnValue = vmDevicesPage;
                    break;
                // Because of this case the subscription page can appear in TopMenu as well as in
                // BottomMenu and ViewSelector.
                case FeatureType.MySubscription:
                    returnValue = vmSubscriptionPage;
                    break;

                case FeatureType.VPNFeature:
                    returnValue = vmVpnPage;
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Rebuilds navigation from InteractivityVM.Instance, setting the title first. When invalid
        /// is true, or DisplayFeatures is null, the top menu gets no pages and the bottom menu only
        /// help. Settings tabs are rebuilt in both cases.
        /// </summary>
        public void BuildSideMenu(bool invalid)
        {
            SetTitle();

            // Example: DisplayFeatures [AntiVirusFeature, AutoUpdater, VCP, VTSService] gives
            // [security, vulnerability, vulnerability]. AutoUpdater is logged and dropped, and
            // duplicates are not removed here.
            var tabVMs = (invalid ? null : InteractivityVM.Instance.DisplayFeatures?.Select(f => ViewModelFromFeature(f)).Where(v => v != null).ToList());
            if (tabVMs != null)
            {
                List<BaseVM> listVM = new List<BaseVM>();
                // The home page always heads the top menu, ahead of the mapped pages.
                listVM.Add(vmHomePage);
                listVM.AddRange(tabVMs);

                TopMenu = new ViewSelectorVM(this, ViewSelector, listVM.ToArray());

                BottomMenu = new ViewSelectorVM(this, ViewSelector, vmSubscriptionPage, vmSettingsPage, vmHelpPage);
            }
            else
            {
                TopMenu = new ViewSelectorVM(this, ViewSelector);
                BottomMenu = new ViewSelectorVM(this, ViewSelector, vmHelpPage);
            }
            this.vmSettingsPage.BuildTabs();

            // QuickActions entries are not pages: they are filtered out here and counted below as
            // dashboard slots instead.
            var dashboardVMs = (invalid ? null : InteractivityVM.Instance.HomePageDisplayFeatures?.Where(f => f != FeatureType.QuickActions).Select(f => (object)ViewModelFromFeature(f)).Where(v => v != null).ToList());
            List<object> listVMs = dashboardVMs;

            // Example: [WebSecurity, QuickActions, QuickActions, QuickActions] with two
            // DashboardItems gives numItems 3, so the slots hold the two configured items and then
            // one placeholder of UnassignedNodeFeature.
            int numItems = InteractivityVM.Instance.HomePageDisplayFeatures?.Count(f => f == FeatureType.QuickActions) ?? 0;
            List<DashboardItem> dashboardItems = new List<DashboardItem>();

            for (int i = 0; i < numItems; i++)
            {
                // When DashboardItems is null, comparing i with the null count is false, so every
                // slot becomes a placeholder.
                if (i < InteractivityVM.Instance.DashboardItems?.Count())
                {
                    dashboardItems.Add(InteractivityVM.Instance.DashboardItems[i]);
                }
                else
                {
                    dashboardItems.Add(new DashboardItem() { FeatureType = FeatureType.UnassignedNodeFeature });
                }
            }

            // Placeholders become quick action buttons with IsEmpty true. When listVMs is null,
            // because the build is invalid or HomePageDisplayFeatures is null, this step is
            // skipped and the home page menu is not rebuilt.
            listVMs?.AddRange(dashboardItems.Select(i => new QuickActionButtonVM() { Name = i.Name, Description = i.Description, Item = i, IsEmpty = i.FeatureType == FeatureType.UnassignedNodeFeature }).ToList());

            if (listVMs != null)
            {
                // Passes a fresh copy with the mapped pages first and the quick action buttons
                // after them.
                vmHomePage.BuildHomePageMenu(listVMs.Select(v => v).ToList());
            }
        }

        public void SetTopMenu(bool invalid)
        {
            menuTop_IsVisible = !invalid;
        }

        /// <summary>
        /// Requested scan mode is checked first, so it wins over ROI mode, and only ROI mode hides
        /// the top strip. In normal mode only the title changes; flags cleared earlier are not
        /// restored here.
        /// </summary>
        public void SetTitle()
        {
            if (InteractivityVM.Instance.RequestedScanMode)
            {
                this.wndMain_Title = BaseVM.Resx("JID_MC_WINDOWTITLE_SCANVIEWER");
                this.btnLogine_Visible = false;
            }
            else if (InteractivityVM.Instance.ROIMode)
            {
                this.pnlTopStrip_Visible = false;
                this.wndMain_Title = BaseVM.Resx("JID_MC_WINDOWTITLE_REPORTER");
                this.btnLogine_Visible = false;
            }
            else
            {
                this.wndMain_Title = InteractivityVM.Instance.SuiteTypeDescription;
            }
        }

        void IDisposable.Dispose()
        {
        }

        public void MinimizeMainWindow()
        {
            // Passes null as the event data, whereas HeaderCommand raises the same event with
            // EventArgs.Empty.
            MinimizeWindow?.Invoke(this, null);
        }

        public void CloseMainWindow()
        {
            CloseWindow?.Invoke(this, null);
        }

        public void FocusMainWindow()
        {
            BringToFront?.Invoke(this, null);
        }

        public void ExecuteWindowAction(Action action)
        {
            ExecuteAction?.Invoke(this, action);
        }

        public override void InitializePage()
        {
            base.InitializePage();
        }

        /// <summary>
        /// Rereads product, brand, state and watermark data each time the window is prepared.
        /// </summary>
        public override void PrepareToShow()
        {
            this.ProductText = InteractivityVM.Instance.CEYQ;
            this.imgSuiteType_Source = InteractivityVM.Instance.ProductImage;
            this.imgBrand_Source = InteractivityVM.Instance.BrandImage;
            // The help and login buttons share one value: shown only when ApplicationState is OK
            // and neither requested scan mode nor ROI mode is on.
            this.btnHelp_Visible = this.btnLogine_Visible = ((InteractivityVM.Instance.ApplicationState == Jalvivik.ManagementConsole.VM.ApplicationState.OK) && (!InteractivityVM.Instance.RequestedScanMode) && (!InteractivityVM.Instance.ROIMode));

            this.SideMenu_Visible = ((!InteractivityVM.Instance.RequestedScanMode) && (!InteractivityVM.Instance.ROIMode));

            // A null or empty watermark hides the panel; the text is assigned either way.
            string watermark = LocalConfig.Instance.GetWaterMark();
            this.pnlWaterMark_Visible = !String.IsNullOrEmpty(watermark);
            this.lblWaterMark_Text = watermark;
        }

        /// <summary>
        /// Handles an authentication result. Failure or null info hides the account view and the
        /// logged-in panel; success hides the login form. Neither path changes pnlLogin_Visible.
        /// </summary>
        public void Login(AccountInfo info)
        {
            if (info == null || !info.Authenticated)
            {
                vmMyAccount.Hide();
                this.pnlLoggedIn_Visible = false;
            }
            else
            {
                vmLogin.Hide(); // this is a login success, we do not longer need login form
                this.pnlLoggedIn_Visible = true;
            }
        }

        public void ActivityDetected()
        {
            InteractivityVM.Instance.ActivityDetected();
        }

        /// <summary>
        /// The report must not be null, because foreach over null throws. Lines for which
        /// ReportInfoFrom returns null are dropped, and each kept line is built with the modal
        /// action command.
        /// </summary>
        public void ShowModal(List<ReportLine> report)
        { 
            var lstRelatedReportsInfo = new List<ReportInfoLine>();
            foreach (var reportLine in report)
            {
                var relatedReport = ReportInfoLine.ReportInfoFrom(reportLine, btnModalAction_Click);
                if(relatedReport != null) 
                {
                    lstRelatedReportsInfo.Add(relatedReport);
                }
            }
            this.lstModelLines = lstRelatedReportsInfo;
            this.pnlModal = true;
        }


        /// <summary>
        /// Assigns the report view model at once but raises its panel only after a 100 ms wait on a
        /// thread-pool task, so the content is in place before the visibility flips.
        /// </summary>
        public void ShowReportV2(BaseVM reportVM)
        {
            vmReportV2 = reportVM;
            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(100);
                pnlReportV2_Visible = true;
            });
        }

        public void HideReportV2()
        {
            pnlReportV2_Visible = false;
        }

        /// <summary>
        /// Example: itemsCount 1 uses the single-item title resource, while 0 or 3 use the counted
        /// resource formatted with that number. itemsCount is independent of how many report lines
        /// survive.
        /// </summary>
        public void ShowATCReport(int itemsCount, List<ReportLine> report)
        {
            var lstRelatedReportsInfo = new List<ReportInfoLine>();
            foreach (var reportLine in report)
            {
                var relatedReport = ReportInfoLine.ReportInfoFrom(reportLine, btnModalAction_Click);
                if (relatedReport != null)
                {
                    lstRelatedReportsInfo.Add(relatedReport);
                }
            }
            lstATCReportLines = lstRelatedReportsInfo;
            lblATCReportTitle = (itemsCount == 1 ? BaseVM.Resx("JID_MC_TiTLE_ATC_REPORT_SIGNLE_ITEM") : BaseVM.Resx("JID_MC_TiTLE_ATC_REPORT", itemsCount));
            pnlATCReport = true;
        }

        /// <summary>
        /// Does nothing while the login view waits on progress. Otherwise it opens the login panel
        /// and shows either the account view, for an authenticated user, or the login form.
        /// </summary>
        public void Login(string message, EventFeatureID eventFeatureID = EventFeatureID.Unknown )
        {
            if(vmLogin.WaitingForProgress)
            {
                return;
            }

            this.pnlLogin_Visible = true;
            if(InteractivityVM.Instance.AccountInfo != null && InteractivityVM.Instance.AccountInfo.Authenticated)
            {
                this.vmMyAccount.Show();
                this.vmLogin.Hide();
            }
            else
            {
                // Example: Login("msg") hands the string alone to the form; with a known feature
                // ID the form receives a Tuple of the message and that ID.
                Object additional = (eventFeatureID == EventFeatureID.Unknown ? (Object)message : new Tuple<string, EventFeatureID>(message, eventFeatureID ));
                this.vmLogin.ShowExt(additional);
                // If the login form reports that login is not allowed, the decline is reported at
                // once; this is skipped when Authorization is null.
                if(!this.vmLogin.AllowLogin)
                {
                    InteractivityVM.Instance.Authorization?.DeclinedLogIn();
                }
                this.vmMyAccount.Hide();
            }
        }

        /// <summary>
        /// Opens the panel only when the tooltip view model accepts the id; a false result leaves
        /// the visibility untouched.
        /// </summary>
        public void ShowTooltip(ToolTipPacket.ToolTipID id)
        {
            if(!vmToolTip.ShowToolTip(id))
            {
                return;
            }
            this.pnlToolTip_Visible = true;
        }

        public void ShowViewModal(BaseVM vm)
        {
            viewModal = vm;
            pnlViewModal_Visible = true;
        }

        public void HideViewModal()
        {
            viewModal = null; 
            pnlViewModal_Visible = false;
        }

        public void ShowHomePageNotifications(HomePageMessageModel notifications)
        {
            modelHomePageMessage = notifications;
            pnlHomePageNotifications_Visible = true;
        }

        public void HideHomePageNotifications()
        {
            modelHomePageMessage = null;
            pnlHomePageNotifications_Visible = false;
        }

        #region Events hander

        /// <summary>
        /// Dispatches on the header button's string parameter; a non-string or unknown value
        /// matches no case and does nothing. The page cases go through ViewNavigation.MainWindow
        /// rather than this instance.
        /// </summary>
        internal void HeaderCommand(object param)
        {
            switch (param as string)
            {
                case "Minimize":
                    MinimizeWindow?.Invoke(this, EventArgs.Empty);
                    break;
                case "Close":
                    // The Close event is raised only when InteractivityVM allows the main window
                    // to close; otherwise the click is dropped.
                    if (InteractivityVM.Instance.MainWindow_CanClose())
                    {
                        CloseWindow?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                case "About":
                    ViewNavigation.MainWindow.vmAboutPage.Show();
                    break;
                case "Login":
                    Login(String.Empty);
                    break;
                case "Logout":
                    InteractivityVM.Instance.Login(null, null, false);
                    break;
                case "Home":
                    ViewNavigation.MainWindow.vmHomePage.Show();
                    break;
                case "Account":
                    ViewNavigation.MainWindow.vmAccountPage.Show();
                    break;
                case "Settings":
                    ViewNavigation.MainWindow.vmSettingsPage.Show();
                    break;
                case "Support":
                    ViewNavigation.MainWindow.vmSupportPage.Show();
                    break;
            }
        }


        /// <summary>
        /// Closing is ignored while the login form waits on progress, unless bForce is true. When
        /// it goes ahead, it hides the panel and both login views and then reports the declined
        /// login.
        /// </summary>
        internal void LoginClose(bool bForce = false)
        {
            if(vmLogin.WaitingForProgress && !bForce)
            {
                return;
            }
            this.pnlLogin_Visible = false;
            vmLogin.Hide();
            vmMyAccount.Hide();

            InteractivityVM.Instance.Authorization.DeclinedLogIn();
        }

        /// <summary>
        /// Hides the modal report panel and both login views but leaves pnlLogin_Visible as it was.
        /// </summary>
        internal void ClosePopup()
        {
            this.pnlModal = false;
            vmLogin.Hide();
            vmMyAccount.Hide();
        }

        internal void CloseATCReport()
        {
            this.pnlATCReport = false;
        }

        /// <summary>
        /// Hides the report view model itself rather than clearing pnlReportV2_Visible; a null
        /// vmReportV2 makes this a no-op.
        /// </summary>
        internal void CloseReportV2Execute()
        {
            vmReportV2?.Hide();
        }

        /// <summary>
        /// Forwards the action string unchanged to InteractivityVM.Instance.PerformAction.
        /// </summary>
        internal void ModalAction(string param)
        {
            InteractivityVM.Instance.PerformAction(param);
        }

        #endregion Events hander
    }
}
