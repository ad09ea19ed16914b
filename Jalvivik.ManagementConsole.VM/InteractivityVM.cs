/*
 * Holds the console's shared view-model state behind a lazily created singleton and routes launch
 * commands to pages of the main window. ExecuteCommand reads the command type and launch
 * arguments, calls ResolveApplicationState to pull a properties packet and settings from the
 * data-access layer when needed, and then shows a page through ViewNavigation.MainWindow.
 * SetApplicationState and PageWantsToShow share the ApplicationState field: once the state is not
 * OK, requests for pages other than the error, about and help pages are refused or sent to the
 * error page. Login and an idle timer manage the signed-in account. An auto-test mode drives the
 * pages through scripted scenarios with fixed sleeps.
 */
using System;
using System.Collections.Generic;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.DynamicFeatures;
using Jalvivik.Common;
using System.IO;
using System.Net;
using System.Linq;
using Jalvivik.ObjectModule;
using System.Diagnostics;
using Jalvivik.ManagementConsole.Net;
using System.Threading.Tasks;
using System.Threading;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.ManagementConsole.VM.FamilyProtection;
using System.Security.Policy;
using Jalvivik.ObjectModule.Packets.Policies;
using Jalvivik.ManagementConsole.VM.Settings;
using Jalvivik.ManagementConsole.VM.WebSecurity;
using Jalvivik.ManagementConsole.VM.Backup;
using Jalvivik.ManagementConsole.VM.VPN;
using Jalvivik.ManagementConsole.VM.Performance;
using Jalvivik.ManagementConsole.VM.Vulnerability;
using System.IO.Pipes;
using System.Security.Principal;
using Jalvivik.ObjectModule.Dashboards;
using Jalvivik.ObjectModule.UIPolicy;
using Jalvivik.ObjectModule.Packets.Common;
using System.Collections.ObjectModel;
using Jalvivik.ManagementConsole.VM.Shared;
using static Jalvivik.ObjectModule.Entitlement.EntitlementResponse;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Sealed, with a private constructor, so the only instance comes from Instance. Every member
    /// below therefore acts on one shared state for the whole console.
    /// </summary>
    public sealed class InteractivityVM
    {
        /// <summary>
        /// volatile, so a thread that sees a non-null reference outside the lock in Instance also
        /// sees a fully constructed object.
        /// </summary>
        private static volatile InteractivityVM instance;
        /// <summary>
        /// Lock object used only by Instance, so the null check and the construction act as one
        /// step.
        /// </summary>
        private static readonly object syncRoot = new Object();

        // Set True to disable/Set False to anable all tests 
        static bool DisableAllTests = false;
        /// <summary>
        /// Left-menu feature list, copied from the properties packet by ResolveApplicationState. A
        /// null or empty list makes that method report MissingFeatures.
        /// </summary>
        public List<FeatureType> DisplayFeatures = null;
        /// <summary>
        /// Home page feature list, copied from the same packet on each ResolveApplicationState that
        /// gets a packet.
        /// </summary>
        public List<FeatureType> HomePageDisplayFeatures = null;
        /// <summary>
        /// Title text that goes with UnsecuredFeatures, taken from the packet's unsecured-features
        /// section.
        /// </summary>
        public string UnsecuredTitle = null;
        /// <summary>
        /// Cache behind SOSDashboardURL. Login clears it on sign-out, so the next read fetches the
        /// address again.
        /// </summary>
        private string _sosUrl = null;
        /// <summary>
        /// Null unless the settings packet reports SupportUserDashboards as true. Refreshed by
        /// ResolveApplicationState and by UpdateDashboardItems.
        /// </summary>
        public List<DashboardItem> DashboardItems = null;

        /// <summary>
        /// Started by the constructor, so the session-to-SID lookup runs in the background while
        /// the console starts up. The SID getter waits on it.
        /// </summary>
        private Task<string> sidTask = null;
        /// <summary>
        /// Cached SID. It stays null or empty until the getter reads a non-empty result from
        /// sidTask.
        /// </summary>
        private string _sid = null;

        public Action<MainWindowVM> LoadMainWindow;
        /// <summary>
        /// UI element policy taken from the properties packet in ResolveApplicationState. It is
        /// null until then.
        /// </summary>
        public UIElementPolicy UIPolicies = null;

        #region Auto Test Config

        // Account
        bool DoScenario_Account = !DisableAllTests;

        // Support
        bool DoScenario_Support = !DisableAllTests;

        // Notifications & Proxy
        bool DoScenario_NotificationsAndProxy = !DisableAllTests;

        // AV
        bool DoScenario_AV = !DisableAllTests;

        // Performance
        bool DoScenario_Performance = !DisableAllTests;

        // Vulnerability
        bool DoScenario_Vulnerability = !DisableAllTests;

        // Identity Protection
        bool DoScenario_IdentityProtection = !DisableAllTests;

        // Password Manager
        bool DoScenario_PasswordManager = !DisableAllTests;

        // Backup
        bool DoScenario_Backup = !DisableAllTests;

        // Vpn
        bool DoScenario_Vpn = !DisableAllTests;

        // MyKids
        bool DoScenario_MyKids = !DisableAllTests;

        #endregion

        /// <summary>
        /// Backing field for Products. It is null until ResolveApplicationState assigns the
        /// packet's products, so IsSA and the auto-test scenarios that read Products.CurrentProduct
        /// need that call first. The DoScenario_* flags in the Auto Test Config region above all
        /// start as the negation of DisableAllTests. With DisableAllTests false, every scenario
        /// runs once AutoTest is reached.
        /// </summary>
        private Products _products = null;
        /// <summary>
        /// Written by SetApplicationState. PageWantsToShow reads it on every page request to decide
        /// whether that page may appear.
        /// </summary>
        public ApplicationState ApplicationState;
        /// <summary>
        /// Runs once, inside Instance. Starting the SID lookup before anything else lets it overlap
        /// the rest of construction and startup.
        /// </summary>
        private InteractivityVM()
        {
            // Created with new Task and started explicitly below. A task built this way does not
            // run until Start, so without that call the SID getter's Wait would block for good.
            sidTask = new Task<string>(() =>
            {
                // Converts the current process's session ID to a SID string through ProcessHelper.
                return ProcessHelper.SessionIDToSID(Process.GetCurrentProcess().SessionId); ;
            });
            sidTask.Start();

            // Created here so SetAuthorizationPolicies and Login can call into Authorization later
            // without a null check.
            Authorization = new AuthorizationVM();
            // Installs PageWantsToShow as the gate that BaseVM consults before a page shows. This
            // is how an error state blocks navigation or sends it to the error page.
            BaseVM.AllowToShowInterrupt = PageWantsToShow;

            // These are static events, so the handlers stay attached for the life of the process.
            // Only the features handler changes state, moving the application to Faulted.
            FeaturesDataAccess.Error += FeaturesDataAccess_Error;
            DevicesDataAccess.Error += DevicesDataAccess_Error;
            AccountDataAccess.Error += AccountDataAccess_Error;
        }

        /// <summary>
        /// Idle sign-out timeout in minutes. The initial 20 applies only until
        /// ResolveApplicationState replaces it with the settings value, or with 0 when no settings
        /// packet comes back.
        /// </summary>
        private double _timoutInMins = 20;
        /// <summary>
        /// Idle sign-out timer, or null when no countdown is configured. ActivityDetected restarts
        /// it and Login stops it on sign-out.
        /// </summary>
        private System.Timers.Timer _timerLoggedIn = null; 
        /// <summary>
        /// Restarts the idle sign-out countdown. A zero timeout creates no new timer and drops
        /// any earlier timer, so no countdown runs.
        /// </summary>
        private void StartLoggedInTimer()
        {
            // Any exception here is only logged, so a failure leaves whatever timer state had been
            // reached and the caller carries on.
            try
            {
                // Stopping the old timer first keeps it from firing after the new one below
                // replaces it.
                if (_timerLoggedIn != null && _timerLoggedIn.Enabled)
                {
                    _timerLoggedIn.Stop();
                }

                // System.Timers.Timer takes its interval in milliseconds, so minutes are
                // multiplied by 60 and then by 1000. The default 20 minutes gives 1,200,000 ms.
                double timoutInSecondsFinal = _timoutInMins * 60 * 1000;
                if (timoutInSecondsFinal != 0)
                {
                    _timerLoggedIn = new System.Timers.Timer(timoutInSecondsFinal);
                }
                else
                {
                    _timerLoggedIn = null;
                }

                if (_timerLoggedIn != null)
                {
                    // This adds the handler each time the method runs. Each run that reaches this
                    // point has just built a fresh timer, so it holds one subscription.
                    _timerLoggedIn.Elapsed += LoggedInTimer_Elapsed;
                    // AutoReset keeps its default, so the timer would fire again every interval.
                    // The Elapsed handler signs the user out, and Login then stops the timer.
                    _timerLoggedIn.Start();
                }
            }
            catch (Exception ex)
            {
                // Failures are traced, not rethrown, so callers such as Login and
                // ResolveApplicationState continue normally.
                Jalvivik.Common.Logger.Instance.Trace(
                    "Failed to get LoggedTimeoutInteval from configuration: " + ex.Message);
            }

        }

        /// <summary>
        /// Called on user activity to push the idle sign-out further away. It also forwards the
        /// activity to the family protection page when that page is selected.
        /// </summary>
        public void ActivityDetected()
        {
            // Stop followed by Start restarts the full interval. A stopped or null timer is left
            // alone, so activity never starts a countdown that sign-in did not start.
            if (_timerLoggedIn != null && _timerLoggedIn.Enabled)
            {
                _timerLoggedIn.Stop();
                _timerLoggedIn.Start();
            }

            // The cast uses as, so this relies on the family protection page's NVM being a
            // FamilyProtectionPageVM whenever that page is selected.
            if (ViewNavigation.MainWindow.vmFamilyProtectionPage.IsSelected == true)
            {
                (ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM).ActivityDetected();
            }
        }
        /// <summary>
        /// True when FeaturesMgr counts the current product as a stand-alone product. It reads
        /// _products.CurrentProduct, so Products must be set first.
        /// </summary>
        public bool IsSA
        {
            get
            {
                return FeaturesMgr.IsStandAloneProduct(_products.CurrentProduct);
            }
        }

        /// <summary>
        /// Created in the constructor. The policy lists from SetAuthorizationPolicies and the
        /// LoggedIn call from Login go to this object.
        /// </summary>
        public AuthorizationVM Authorization { get; set; }
        /// <summary>
        /// Rebuilt from scratch by every ResolveApplicationState that gets a packet. It maps each
        /// unsecured feature to the status that FeaturesDataAccess.IsSecured reports.
        /// </summary>
        public Dictionary<FeatureType, FeatureStatus> UnsecuredFeatures { get; set; }
        /// <summary>
        /// Copied as-is from the properties packet; null until the first resolve that gets a
        /// packet.
        /// </summary>
        public List<KeyValuePair<FeatureType, List<ReportLine>>> AlertedFeatures { get; set; } = null;
        /// <summary>
        /// SetApplicationState clears this in every error state.
        /// </summary>
        public ReportLine Banner { get; set; } = null;
        public List<ReportLine> LicenseInfo { get; set; } = null;
        public ObjectModule.SupportPageCDLP.AccountPageData LicenseInfoCDLP { get; set; } = null;
        /// <summary>
        /// Set by Login and null after sign-out. SetAuthorizationPolicies and
        /// ResolveApplicationState read its Authenticated flag.
        /// </summary>
        public AccountInfo AccountInfo { get; set; } = null;

        /// <summary>
        /// Account address for backup, fetched on first read. A null or empty result is not cached,
        /// so each read retries the fetch until a non-empty value arrives.
        /// </summary>
        public string SOSDashboardURL
        {
            get
            {
                if (String.IsNullOrEmpty(_sosUrl))
                {
                   // A new BackupDataAccess is made for each fetch; nothing else holds on to it.
                   string url =(new BackupDataAccess()).GetAccountURL();
                    _sosUrl = url;
                }
                return _sosUrl;
            }
        }

        /// <summary>
        /// Username passed to the last Login call, including null on sign-out.
        /// </summary>
        public string LastAccountUsername { get; set; } = null;
        /// <summary>
        /// Set to true only by an idle sign-out. Login resets it to false when an authenticated
        /// account signs in, and a user sign-out leaves it unchanged.
        /// </summary>
        public bool UserSignedOut { get; set; } = false;

        /// <summary>
        /// Logo paths from the properties packet. SetApplicationState nulls both in every error
        /// state.
        /// </summary>
        public string ProductImage { get; set; } = null;
        public string BrandImage { get; set; } = null;

        /// <summary>
        /// Assigned by ResolveApplicationState from the packet. The auto-test scenarios read
        /// CurrentProduct.EntitledFeatures through it.
        /// </summary>
        public Products Products
        {
            get
            {
                return _products;
            }
            set
            {
                // Assigns only when the new value differs by the type's inequality operator. No
                // change notification is raised either way.
                if (value != _products)
                {
                    _products = value;
                }
            }
        }

        /// <summary>
        /// Copied from the packet's DynamicFeaturesEnabled flag.
        /// </summary>
        public bool DynamicMenus { get; set; }
        public bool IsSMB { get; set; } = false;
        public string SuiteTypeDescription { get; set; } = null;
        /// <summary>
        /// These four flags are recomputed on each resolve. The stand-alone flags come from
        /// Products.IsInstalled and the suite flags from FeaturesMgr.HasSuiteFeature.
        /// </summary>
        public bool HasStandAloneTuneup { get; set; }
        public bool HasSuiteTuneupFeature { get; set; }
        public bool HasStandAloneBackup { get; set; }
        public bool HasSuiteBackupFeature { get; set; }
     
        /// <summary>
        /// Set to true by RequestPerformScan and RequestPerformBackup, and not reset anywhere in
        /// this class. While it is true, MainWindow_CanClose hands closing over to the scan or
        /// backup page, and SetApplicationState skips the menu rebuild for OK.
        /// </summary>
        public bool RequestedScanMode { get; set; } = false;
        /// <summary>
        /// Reassigned by every ExecuteCommand call that gets past the shutdown, scan and backup
        /// branches, and true only for ShowAVROI. Like RequestedScanMode, it stops
        /// SetApplicationState from rebuilding the menu on OK.
        /// </summary>
        public bool ROIMode { get; set; } = false;

        /// <summary>
        /// Last pending-reboot result read by ResolveApplicationState. A true value makes that
        /// method return early with RebootRequired.
        /// </summary>
        private bool _bPendingReboot = false;

        /// <summary>
        /// True when the packet reports the initial quick scan as not done.
        /// </summary>
        public bool InitialScanRequired { get; set; }
        /// <summary>
        /// Copied from the packet after the state is set, so code run by SetApplicationState still
        /// sees the previous value.
        /// </summary>
        public bool PrerequisitesReady { get; set; } = false;
        /// <summary>
        /// Copied from the packet's signature-update flag at the end of each resolve.
        /// </summary>
        public bool ShowSignatureUpdates { get; set; } = false;

        /// <summary>
        /// Copied from the packet's CEYearQuarter at the end of each resolve.
        /// </summary>
        public string CEYQ { get; set; } = null;

    /// <summary>
    /// Returns the session SID. The first use blocks until the background lookup started by the
    /// constructor finishes.
    /// </summary>
    public string SID
        {
            get
            {
                if (String.IsNullOrEmpty(_sid))
                {
                    if (sidTask != null)
                    {
                        // Wait blocks the caller until the task completes. After that it returns
                        // at once, so later reads that still find an empty result only re-read the
                        // task's Result.
                        sidTask.Wait();

                    }

                    // Any exception from reading Result is swallowed, leaving _sid as it was.
                    try
                    {
                        _sid = sidTask.Result;
                    }
                    catch
                    {
                    }                   
                }

                return _sid;
            }
        }

        /// <summary>
        /// Backup SDK kind, copied from the packet on each resolve.
        /// </summary>
        public Jalvivik.ObjectModule.Backup.BackupSDKType BackupSDK { get; set; }

        /// <summary>
        /// Copied from the packet's WSAMode on each resolve.
        /// </summary>
        public bool IsWSA { get; set; } = false;

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static InteractivityVM Instance
        {
            get
            {

                // The first check skips the lock on every call after construction. The second
                // check, inside the lock, stops two threads that both saw null from each building
                // an instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            // The constructor starts the SID task and subscribes to the static
                            // data-access events, so it must run only once.
                            instance = new InteractivityVM();
                        }
                    }
                }

                return instance;
            }
        }

        #region Auto Test

        /// <summary>
        /// Runs every enabled scenario in a fixed order on the calling thread. Each scenario is
        /// wrapped so that its exception is logged and the next one still runs. The whole run
        /// blocks for the scenarios' many sleeps, and it does nothing unless AutoTestsMgr.Enabled
        /// is true.
        /// </summary>
        void AutoTest()
        {
            // Reached from LoadFirstPage only when ExecuteCommand handles AutoTestMode.
            if (ObjectModule.AutoTestsMgr.Enabled == true )
            {
               
                #region Account
                // Every scenario block below has the same shape: check its flag, run the scenario,
                // and on failure log a warning and move on.
                if (DoScenario_Account == true)
                {
                    try
                    {
                        this.DoScenario_Account_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_Account_Run failed: " + ex.ToString());
                    }
                }
                #endregion

                #region Support
                if (DoScenario_Support == true)
                {
                    try
                    {
                        this.DoScenario_Support_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_Support_Run failed: " + ex.ToString());
                    }

                }
                #endregion

                #region Notifications & Proxy
                if (DoScenario_NotificationsAndProxy == true)
                {
                    try
                    {
                        this.DoScenario_NotificationsAndProxy_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_NotificationsAndProxy_Run failed: " + ex.ToString());
                    }

                }
                #endregion

                #region AV
                if (DoScenario_AV == true)
                {
                    try
                    {
                        this.DoScenario_AV_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_AV_Run failed: " + ex.ToString());
                    }

                }
                #endregion

                #region Performance
                if (DoScenario_Performance == true)
                {
                    try
                    {
                        this.DoScenario_Performance_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_Performance_Run failed: " + ex.ToString());
                    }

                }
                #endregion

                #region Vulnerability
                if (DoScenario_Vulnerability == true)
                {
                    try
                    {
                        this.DoScenario_Vulnerability_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_Vulnerability_Run failed: " + ex.ToString());
                    }

                }
                #endregion

                #region Identity Protection
                if (DoScenario_IdentityProtection == true)
                {
                    try
                    {
                        this.DoScenario_IdentityProtection_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_IdentityProtection_Run failed: " + ex.ToString());
                    }

                }
                #endregion

                #region Password Manager 
                if (DoScenario_PasswordManager == true)
                {
                    try
                    {
                        this.DoScenario_PasswordManager_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_PasswordManager_Run failed: " + ex.ToString());
                    }

                }
                #endregion

                #region Backup
                if (DoScenario_Backup == true)
                {
                    try
                    {
                        this.DoScenario_Backup_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_Backup_Run failed: " + ex.ToString());
                    }

                }
                #endregion

                #region Vpn
                if (DoScenario_Vpn == true)
                {
                    try
                    {
                        this.DoScenario_Vpn_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_Vpn_Run failed: " + ex.ToString());
                    }

                }
                #endregion

                #region MyKids
                if (DoScenario_MyKids == true)
                {
                    try
                    {
                        this.DoScenario_MyKids_Run();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("DoScenario_MyKids_Run failed: " + ex.ToString());
                    }

                }
                #endregion

                // Signals the management console event after all scenarios, whether they failed or
                // not, so whatever waits on it learns that the run has ended.
                AutoTestsMgr.SetEvent(AutoTestsMgr.ManagementConsoleEventID);
            }
        }


        /// <summary>
        /// Walks the home page menu, showing each BaseView entry and then its whole subtree through
        /// ShowAllChildren. The three-second pauses give each page time before its children are
        /// shown.
        /// </summary>
        void DoScenario_ShowAllRecursively_Run(int msInterval)
        {
            Thread.Sleep(3000);
            foreach (var menuItem in ViewNavigation.MainWindow.vmHomePage.Menu)
            {
                BaseView view = menuItem as BaseView;
                if (view != null)
                {
                    view.Show();
                    Thread.Sleep(3000);
                    ShowAllChildren(view.NVM, msInterval);
                }
            }
        }

        /// <summary>
        /// Depth-first walk over view models: shows the node, waits msInterval, then recurses into
        /// its Children. A tree of N nodes waits N times msInterval in all; for example, 12 nodes
        /// at 500 ms adds 6 seconds.
        /// </summary>
        void ShowAllChildren(BaseVM view, int msInterval)
        {
            view.Show(true);
            Thread.Sleep(msInterval);
            ObservableCollection<BaseVM> children = null;
            try
            {
                // Read by reflection. For a type without the property, GetProperty returns null
                // and the call throws, which the empty catch turns into a leaf. A property of
                // another type also yields null through as.
                children = view.GetType().GetProperty("Children").GetValue(view) as ObservableCollection<BaseVM>;
            }
            catch { }
            if (children != null)
            {
                foreach (var child in children)
                {
                    ShowAllChildren(child, msInterval);
                }
            }
        }



        /// <summary>
        /// Opens the account page, clicks the RenewNow license action, copies the key code, opens
        /// the account link and goes back home. If no line carries a RenewNow parameter,
        /// FirstOrDefault returns null and the next call throws into AutoTest's catch.
        /// </summary>
        void DoScenario_Account_Run()
        {
            AccountPageVM vmMyAccount = ViewNavigation.MainWindow.vmAccountPage.NVM as AccountPageVM;
            ViewNavigation.MainWindow.vmAccountPage.Show();
            Thread.Sleep(10000);
            // The match is by string form: each line's parameter ToString is compared with the
            // enum member's name.
            ReportInfoLine actionButton = vmMyAccount.LstLicenseInfoLines.FirstOrDefault(l => (l.btnAction_Parameter.ToString() == ButtonAction.RenewNow.ToString()));
            actionButton.btnAction_Click.Execute(actionButton.btnAction_Parameter);
            Thread.Sleep(10000);
            vmMyAccount.btnCopyCode_Click.Execute(vmMyAccount.KeyCode);
            Thread.Sleep(2000);
            vmMyAccount.btnMyAccount_Click.Execute(vmMyAccount.BtnMyAccount_Param);
            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);
        }

        /// <summary>
        /// Opens support, copies the key, opens each support link 50 ms apart, then the general
        /// help, terms and privacy links, and returns home.
        /// </summary>
        void DoScenario_Support_Run()
        {
            SupportPageCDLPVM vmSupport = ViewNavigation.MainWindow.vmSupportPage.NVM as SupportPageCDLPVM;
            ViewNavigation.MainWindow.vmSupportPage.Show();
            Thread.Sleep(3000);
            vmSupport.btnCopyCode_Click.Execute(vmSupport.KeyCode);
            Thread.Sleep(3000);
            foreach (var link in vmSupport.SupportLinks)
            {
                vmSupport.btnSupportLink_Click.Execute(link.Url);
                Thread.Sleep(50);
            }
            vmSupport.btnSupportLink_Click.Execute(vmSupport.GeneralHelpLink.Url);
            vmSupport.btnSupportLink_Click.Execute(vmSupport.TermsAndConsitionsLink.Url);
            vmSupport.btnSupportLink_Click.Execute(vmSupport.PrivacyPolicyLink.Url);           
            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);
        }

        /// <summary>
        /// Cycles the notification levels, then applies a test proxy and removes it. Visiting the
        /// notifications tab and coming back after each apply shows the proxy tab again.
        /// </summary>
        void DoScenario_NotificationsAndProxy_Run()
        {
            ViewNavigation.MainWindow.vmSettingsPage.Show();
            Thread.Sleep(10000);
            NotificationsSettingsVM vmNotification = (ViewNavigation.MainWindow.vmSettingsPage.NVM as SettingsPageVM).vmNotificationsTab;
            vmNotification.Show(true);
            Thread.Sleep(5000);
            // Each radio setter is followed by a one-second wait. The last one leaves the level at
            // All.
            vmNotification.radSettingsOff_Checked = true;
            Thread.Sleep(1000);
            vmNotification.radSettingsHigh_Checked = true;
            Thread.Sleep(1000);
            vmNotification.radSettingsAll_Checked = true;
            Thread.Sleep(1000);

            ProxySettingsVM vmProxy = (ViewNavigation.MainWindow.vmSettingsPage.NVM as SettingsPageVM).vmProxyTab;
            vmProxy.Show(true);
            Thread.Sleep(5000);
            // Add test proxy setting
            WSAProxyModel testProxyWithAuth = new WSAProxyModel()
            {
                lstProxtAuthentication_Value = ((int)ProxySettingsWSA.AuthenticationType.Basic).ToString(),
                lstProxtType_Value = ((int)ProxySettingsWSA.ProxyType.Http).ToString(),
                txtProxyHost_Text = "MyHost",
                txtProxyPort_Text = "123456789",
                txtProxyUsername_Text = AutoTestsMgr.proxyUser,
                txtProxyPassword_Text = AutoTestsMgr.proxyPWD
            };
            // The test model just built stores the enum choices as their integer values in string
            // form and takes its credentials from AutoTestsMgr. Assigning it replaces the tab's
            // model before Apply runs.
            vmProxy.Model = testProxyWithAuth;
            // Apply runs with a null parameter, as every apply button in these scenarios does.
            vmProxy.btnApply_Click.Execute(null);
            Thread.Sleep(10000);
            vmNotification.Show(true);
            Thread.Sleep(1000);
            vmProxy.Show(true);
            Thread.Sleep(10000);
            // Remove  test proxy
            WSAProxyModel testProxy = new WSAProxyModel()
            {
                lstProxtType_Value = ((int)ProxySettingsWSA.ProxyType.None).ToString()
            };
            // A model holding only the None proxy type removes the test proxy, so the scenario
            // ends with no proxy set.
            vmProxy.Model = testProxy;
            vmProxy.btnApply_Click.Execute(null);
            Thread.Sleep(10000);
            vmNotification.Show(true);
            Thread.Sleep(1000);
            vmProxy.Show(true);
            Thread.Sleep(10000);
            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);
        }

        /// <summary>
        /// Skipped when the product is not entitled to the antivirus feature. Each section has its
        /// own try, so a failing section is logged and the next one still runs. Only the final
        /// overview and home navigation sit outside those sections.
        /// </summary>
        void DoScenario_AV_Run()
        {
            #region Home Page

            // Reads Products.CurrentProduct, which ResolveApplicationState must already have set.
            // Every feature scenario below opens with a gate of the same shape.
            if (!this.Products.CurrentProduct.EntitledFeatures.Contains(FeatureType.AntiVirusFeature))
            {
                return;
            }

            SecurityPageVM vmSecurity = ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM;
            try
            {
                vmSecurity.vmOverviewPage.Show(true);
                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Home page failed: " + ex.ToString());
            }
            #endregion

            #region Settings Tab
            // Saves Custom and then Recommended ten times, leaving the page and coming back after
            // each save, so the section ends on Recommended.
            try
            {
                ThreatSettingsVM vmThreatSettings = vmSecurity.vmSecuritySettingsPage.vmThreatSettingsTab;
                vmThreatSettings.Show(true);
                Thread.Sleep(4000);

                for (int i = 0; i < 10; i++)
                {
                    vmThreatSettings.radSettingsCustom_Checked = true;
                    vmThreatSettings.btnSave.Command.Execute(null);
                    Thread.Sleep(3000);
                    vmSecurity.vmOverviewPage.Show(true);
                    Thread.Sleep(50);
                    vmThreatSettings.Show(true);
                    Thread.Sleep(3000);
                    vmThreatSettings.radSettingsRecommended_Checked = true;
                    vmThreatSettings.btnSave.Command.Execute(null);
                    Thread.Sleep(3000);
                    vmSecurity.vmOverviewPage.Show(true);
                    Thread.Sleep(50);
                    vmThreatSettings.Show(true);
                    Thread.Sleep(3000);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Settings page failed: " + ex.ToString());
            }
            #endregion

            #region Allow/Block Files Tab
            // Exercises the allow/block list. It adds fixed system paths and newly created test
            // files, removes them by path, then removes all, saving three times after each stage.
            try
            {
                vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.Show(true);
                Thread.Sleep(10000);
                // This first save comes before any edit, so it stores the list unchanged.
                vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnSaveThreatExclusionRecords.Command.Execute(null);
                Thread.Sleep(10000);

                // Add some exlusions that exists
                BaseVM.DispatchAction(() =>
                {
                    // List edits go through BaseVM.DispatchAction, each followed by a 500 ms
                    // pause.
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] { @"C:\windows\sysem32\xcopy.exe" });
                });
                Thread.Sleep(500);

                BaseVM.DispatchAction(() =>
                {
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] { @"C:\windows\sysem32\wscript.exe" });
                });
                Thread.Sleep(500);

                BaseVM.DispatchAction(() =>
                {
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] { @"C:\windows\sysem32\write.exe" });
                });
                Thread.Sleep(500);

                //Add some exlutions that do not exits
                string s_txt = "";
                // These locals are filled inside the dispatched actions and later used to find the
                // same entries for removal, so they must be set by the time those lookups run.
                string s_js = "";
                string s_cmd = "";

                BaseVM.DispatchAction(() =>
                {
                    // CreateTestFile gets a GUID-based name, so each run adds paths that no
                    // earlier run left in the list.
                    s_txt = CommonHelper.CreateTestFile(string.Format("{0}.txt", Guid.NewGuid()));
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] { s_txt });
                });
                Thread.Sleep(500);

                BaseVM.DispatchAction(() =>
                {
                    s_js  = CommonHelper.CreateTestFile(string.Format("{0}.js", Guid.NewGuid()));
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] {s_js });
                });
                Thread.Sleep(500);

                BaseVM.DispatchAction(() =>
                {
                    s_cmd = CommonHelper.CreateTestFile(string.Format("{0}.cmd", Guid.NewGuid()));
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] {s_cmd });
                });
                Thread.Sleep(500);

                // Save 
                for (int i = 0; i < 3; i++)
                {
                    // Saves the same list three times in a row, four seconds apart.
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnSaveThreatExclusionRecords.Command.Execute(null);
                    Thread.Sleep(4000);
                }

                // Add more 
                BaseVM.DispatchAction(() =>
                {
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] { @"C:\windows\sysem32\cmd.exe" });
                });
                Thread.Sleep(500);


                BaseVM.DispatchAction(() =>
                {
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] { @"C:\windows\sysem32\curl.exe" });
                });
                Thread.Sleep(500);

                BaseVM.DispatchAction(() =>
                {
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] { @"C:\windows\sysem32\winver.exe" });
                });
                Thread.Sleep(500);

                string s_ps1 = "";
                string s_ws = "";
                string s_wsf = "";

                BaseVM.DispatchAction(() =>
                {
                    s_ps1 = CommonHelper.CreateTestFile(string.Format("{0}.ps1", Guid.NewGuid()));
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] { s_ps1 });
                });
                Thread.Sleep(500);

                BaseVM.DispatchAction(() =>
                {
                    s_ws  = CommonHelper.CreateTestFile(string.Format("{0}.ws", Guid.NewGuid()));
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] {  s_ws });
                });
                Thread.Sleep(500);

                BaseVM.DispatchAction(() =>
                {
                    s_wsf = CommonHelper.CreateTestFile(string.Format("{0}.wsf", Guid.NewGuid()));
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.AddFromDrop(new string[] {  s_wsf });
                });
                Thread.Sleep(500);

                // Save 
                for (int i = 0; i < 3; i++)
                {
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnSaveThreatExclusionRecords.Command.Execute(null);
                    Thread.Sleep(4000);
                }

                // Remove 
                ThreatExclusionRecord r1 = vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.listThreatExclusions.FirstOrDefault((ThreatExclusionRecord r) => { return r.Path == @"C:\windows\sysem32\xcopy.exe"; });
                // Each removal first looks up the record by its exact path. A path that is not in
                // the list is skipped.
                if (r1 != null)
                {
                    BaseVM.DispatchAction(() =>
                    {
                        vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnRemovedThreatExclusionRecord_Click.Execute(r1);
                    });
                    Thread.Sleep(500);
                }

                ThreatExclusionRecord r2 = vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.listThreatExclusions.FirstOrDefault((ThreatExclusionRecord r) => { return r.Path == @"C:\windows\sysem32\wscript.exe"; });
                if (r2 != null)
                {
                    BaseVM.DispatchAction(() =>
                    {
                        vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnRemovedThreatExclusionRecord_Click.Execute(r2);
                    });
                    Thread.Sleep(500);
                }

                ThreatExclusionRecord r3 = vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.listThreatExclusions.FirstOrDefault((ThreatExclusionRecord r) => { return r.Path == @"C:\windows\sysem32\write.exe"; });
                if (r3 != null)
                {
                    BaseVM.DispatchAction(() =>
                    {
                        vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnRemovedThreatExclusionRecord_Click.Execute(r3);
                    });
                    Thread.Sleep(500);
                }

                // All five test-file records are looked up before any is removed, each by the path
                // its creation step stored.
                ThreatExclusionRecord r_txt = vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.listThreatExclusions.FirstOrDefault((ThreatExclusionRecord r) => { return r.Path == s_txt; });
                ThreatExclusionRecord r_js = vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.listThreatExclusions.FirstOrDefault((ThreatExclusionRecord r) => { return r.Path == s_js; });
                ThreatExclusionRecord r_cmd = vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.listThreatExclusions.FirstOrDefault((ThreatExclusionRecord r) => { return r.Path == s_cmd; });
                ThreatExclusionRecord r_wsf = vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.listThreatExclusions.FirstOrDefault((ThreatExclusionRecord r) => { return r.Path == s_wsf; });
                ThreatExclusionRecord r_ws = vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.listThreatExclusions.FirstOrDefault((ThreatExclusionRecord r) => { return r.Path == s_ws; });
                if (r_txt != null)
                {
                    BaseVM.DispatchAction(() =>
                    {
                        vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnRemovedThreatExclusionRecord_Click.Execute(r_txt);
                    });
                    Thread.Sleep(500);
                }
                if (r_js != null)
                {
                    BaseVM.DispatchAction(() =>
                    {
                        vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnRemovedThreatExclusionRecord_Click.Execute(r_js);
                    });
                    Thread.Sleep(500);
                }
                if (r_cmd != null)
                {
                    BaseVM.DispatchAction(() =>
                    {
                        vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnRemovedThreatExclusionRecord_Click.Execute(r_cmd);
                    });
                    Thread.Sleep(500);
                }
                if (r_wsf != null)
                {
                    BaseVM.DispatchAction(() =>
                    {
                        vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnRemovedThreatExclusionRecord_Click.Execute(r_wsf);
                    });
                    Thread.Sleep(500);
                }
                if (r_ws != null)
                {
                    BaseVM.DispatchAction(() =>
                    {
                        vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnRemovedThreatExclusionRecord_Click.Execute(r_ws);
                    });
                    Thread.Sleep(500);
                }

                // Save 
                for (int i = 0; i < 3; i++)
                {
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnSaveThreatExclusionRecords.Command.Execute(null);
                    Thread.Sleep(4000);
                }

                //RemoveAll
                BaseVM.DispatchAction(() =>
                {
                    // After the targeted removals, Remove All empties the list, and the saves
                    // below store that empty list.
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnRemoveAll_Click.Execute(null);
                });
                Thread.Sleep(500);

                // Save 
                for (int i = 0; i < 3; i++)
                {
                    vmSecurity.vmSecuritySettingsPage.vmThreatExclusionTab.btnSaveThreatExclusionRecords.Command.Execute(null);
                    Thread.Sleep(4000);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Allow/Block files page failed: " + ex.ToString());
            }
            #endregion

            #region Web threat Shield
            // Toggles web protection off and on, then the three network checkboxes, and then fills
            // and empties the exclusion list.
            try
            {
                WebProtectionVM vmWebThreatShield = vmSecurity.vmSecuritySettingsPage.vmWebProtectionTab;
                vmWebThreatShield.Show(true);
                Thread.Sleep(10000);

                // Turn on/off 
                for (int i = 0; i < 3; i++)
                {
                    // The tab's model is read, changed and assigned back before Apply, and read
                    // again after the page is reopened, so each apply works on what the page
                    // currently holds.
                    WebProtectionModel model = vmWebThreatShield.Model as WebProtectionModel;
                    model.ChkProtectionOn_Checked = false;
                    vmWebThreatShield.Model = model;
                    vmWebThreatShield.BtnApply.Command.Execute(null);
                    Thread.Sleep(5000);

                    vmSecurity.vmOverviewPage.Show(true);
                    Thread.Sleep(50);

                    vmWebThreatShield.Show(true);
                    Thread.Sleep(5000);

                    model = vmWebThreatShield.Model as WebProtectionModel;
                    model.ChkProtectionOn_Checked = true;
                    vmWebThreatShield.Model = model;
                    vmWebThreatShield.BtnApply.Command.Execute(null);
                    Thread.Sleep(5000);

                    vmSecurity.vmOverviewPage.Show(true);
                    Thread.Sleep(50);

                    vmWebThreatShield.Show(true);
                    Thread.Sleep(5000);
                }

                // Turn network checkbox on/off
                for (int i = 0; i < 3; i++)
                {
                    // The three network types are cleared together and then set together, so each
                    // pass ends with all three checked.
                    WebProtectionModel model = vmWebThreatShield.Model as WebProtectionModel;
                    model.ChkPrivateNetworkProtection_Checked = false;
                    model.ChkPublicNetworkProtection_Checked = false;
                    model.ChkDomainNetworkProtection_Checked = false;
                    vmWebThreatShield.Model = model;
                    vmWebThreatShield.BtnApply.Command.Execute(null);
                    Thread.Sleep(2000);

                    model = vmWebThreatShield.Model as WebProtectionModel;
                    model.ChkPrivateNetworkProtection_Checked = true;
                    model.ChkPublicNetworkProtection_Checked = true;
                    model.ChkDomainNetworkProtection_Checked = true;
                    vmWebThreatShield.Model = model;
                    vmWebThreatShield.BtnApply.Command.Execute(null);
                    Thread.Sleep(2000);

                }


                // Exclusions
                vmWebThreatShield.btnExclusions_Click.Execute(null);
                // Opens the exclusions panel and saves it once unchanged before any entries are
                // added.
                Thread.Sleep(5000);

                vmWebThreatShield.vmExclusions.btnSave.Execute(null);
                Thread.Sleep(5000);


                // Add domains  
                for (int i = 1; i <= 10; i++)
                {
                    // Builds the names Domain1.com to Domain10.com. The text is set first, and Add
                    // runs through the dispatcher after a 400 ms pause.
                    vmWebThreatShield.vmExclusions.txtToAdd_Text = "Domain" + i + ".com";
                    Thread.Sleep(400);
                    BaseVM.DispatchAction(() =>
                    {
                        vmWebThreatShield.vmExclusions.btnAdd.Execute(null);
                    });
                    Thread.Sleep(100);
                }

                for (int i = 0; i < 3; i++)
                {
                    vmWebThreatShield.vmExclusions.btnSave.Execute(null);
                    Thread.Sleep(2000);
                }


                //RemoveAll
                vmWebThreatShield.vmExclusions.btnRemoveAll.Execute(null);
                // Remove All followed by three saves leaves the exclusions empty.
                Thread.Sleep(500);

                for (int i = 0; i < 3; i++)
                {
                    vmWebThreatShield.vmExclusions.btnSave.Execute(null);
                    Thread.Sleep(2000);
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Web threat Shield page failed: " + ex.ToString());
            }
            #endregion

            #region Reports
            // Visits the history report for every content type and period: three types by six
            // periods gives 18 selections. The two summary types wait 3000 ms per selection, while
            // History waits that long for each scan-mode filter option instead.
            try
            {
                vmSecurity.vmHistoryPage.Show(true);
                Thread.Sleep(4000);
                int msInterval = 3000;
                string[] contentTypes = new string[] { "PieSummary", "Summary", "History" };
                string[] days = new string[] { "1", "3", "7", "30", "180", "0" };
                foreach (string type in contentTypes)
                {
                    vmSecurity.vmHistoryPage.lstContentType_Value = type;
                    foreach (string day in days)
                    {
                        vmSecurity.vmHistoryPage.lstDays_Value = day;
                        if (type == "History")
                        {
                            // For History, each scan-mode option is selected in turn for every
                            // period.
                            foreach (ScanModeModel option in vmSecurity.vmHistoryPage.lstHistoryScanModeFilter_Items)
                            {
                                vmSecurity.vmHistoryPage.lstHistoryScanModeFilter_Value = option;
                                Thread.Sleep(msInterval);
                            }
                        }
                        else
                        {
                            Thread.Sleep(msInterval);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Reports page failed: " + ex.ToString());
            }

            #endregion

            #region Quarantine
            // Shows quarantine and refreshes it three times, ten seconds apart.
            try
            {
                vmSecurity.vmQuarantinePage.Show(true);
                Thread.Sleep(10 * 1000);

                for (int i = 0; i < 3; i++)
                {
                    vmSecurity.vmQuarantinePage.btnRefresh_Click.Execute(null);
                    Thread.Sleep(10 * 1000);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Quarantine page failed: " + ex.ToString());
            }
            #endregion

            #region Scheduled Scans
            try
            {
                vmSecurity.vmSchedulePage.vmScheduleScan.Show(true);
                Thread.Sleep(3000);
                // Enables and disables the scan schedule three times, leaving it disabled. The
                // report schedule below is cycled the same way.
                for (int i = 0; i < 3; i++)
                {
                    vmSecurity.vmSchedulePage.vmScheduleScan.chkShcedularEnabled_Checked = true;
                    vmSecurity.vmSchedulePage.vmScheduleScan.BtnApply.Command.Execute(null);
                    Thread.Sleep(3000);
                    vmSecurity.vmOverviewPage.Show(true);
                    Thread.Sleep(50);
                    vmSecurity.vmSchedulePage.vmScheduleScan.Show(true);
                    Thread.Sleep(3000);
                    vmSecurity.vmSchedulePage.vmScheduleScan.chkShcedularEnabled_Checked = false;
                    vmSecurity.vmSchedulePage.vmScheduleScan.BtnApply.Command.Execute(null);
                    Thread.Sleep(3000);
                    vmSecurity.vmOverviewPage.Show(true);
                    Thread.Sleep(50);
                    vmSecurity.vmSchedulePage.vmScheduleScan.Show(true);
                    Thread.Sleep(3000);
                }

                vmSecurity.vmSchedulePage.vmScheduleReports.Show(true);
                Thread.Sleep(3000);

                for (int i = 0; i < 3; i++)
                {
                    vmSecurity.vmSchedulePage.vmScheduleReports.chkShcedularEnabled_Checked = true;
                    vmSecurity.vmSchedulePage.vmScheduleReports.BtnApply.Command.Execute(null);
                    Thread.Sleep(3000);
                    vmSecurity.vmOverviewPage.Show(true);
                    Thread.Sleep(50);
                    vmSecurity.vmSchedulePage.vmScheduleReports.Show(true);
                    Thread.Sleep(3000);
                    vmSecurity.vmSchedulePage.vmScheduleReports.chkShcedularEnabled_Checked = false;
                    vmSecurity.vmSchedulePage.vmScheduleReports.BtnApply.Command.Execute(null);
                    Thread.Sleep(3000);
                    vmSecurity.vmOverviewPage.Show(true);
                    Thread.Sleep(50);
                    vmSecurity.vmSchedulePage.vmScheduleReports.Show(true);
                    Thread.Sleep(3000);
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Schedule page failed: " + ex.ToString());
            }
            #endregion

            // Returns to the security overview and then home, so the next scenario starts from the
            // home page.
            vmSecurity.vmOverviewPage.Show(true);
            Thread.Sleep(4000);

            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);
        }

        /// <summary>
        /// Performance version of the AV scenario, gated on the tune-up entitlement: overview,
        /// settings toggled ten times, reports, and schedule toggled three times.
        /// </summary>
        void DoScenario_Performance_Run()
        {

            #region Performance
            if (!this.Products.CurrentProduct.EntitledFeatures.Contains(FeatureType.TuneupFeature))
            {
                return;
            }

            PerformancePageVM vmPerformance = ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM;
            try
            {
                vmPerformance.vmOverview.Show(true);
                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Home page failed: " + ex.ToString());
            }
            #endregion

            #region Settings Tab
            try
            {
                vmPerformance.vmSettings.Show(true);
                Thread.Sleep(4000);

                // Ends on Recommended, as the AV settings loop does.
                for (int i = 0; i < 10; i++)
                {
                    vmPerformance.vmSettings.radSettingsCustom_Checked = true;
                    vmPerformance.vmSettings.BtnSave_Click.Execute(null);
                    Thread.Sleep(3000);
                    vmPerformance.vmOverview.Show(true);
                    Thread.Sleep(50);
                    vmPerformance.vmSettings.Show(true);
                    Thread.Sleep(3000);
                    vmPerformance.vmSettings.radSettingsRecommended_Checked = true;
                    vmPerformance.vmSettings.BtnSave_Click.Execute(null);
                    Thread.Sleep(3000);
                    vmPerformance.vmOverview.Show(true);
                    Thread.Sleep(50);
                    vmPerformance.vmSettings.Show(true);
                    Thread.Sleep(3000);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Settings page failed: " + ex.ToString());
            }
            #endregion

            #region Reports
            try
            {
                vmPerformance.vmReports.Show(true);
                Thread.Sleep(3000);

                string[] contentTypes = new string[] { "Summary", "History" };
                string[] days = new string[] { "1", "3", "7", "31", "180", "0" }; // difference is 31/180
                foreach (string type in contentTypes)
                {
                    vmPerformance.vmReports.ContentType_Value = type;
                    foreach (string day in days)
                    {
                        // Only the period property that matches the current content type is set;
                        // the other keeps its value.
                        if (type == "Summary")
                            vmPerformance.vmReports.SelectedTimePeriod_Summary = day;
                        if (type == "History")
                            vmPerformance.vmReports.SelectedTimePeriod_History = day;
                        Thread.Sleep(3000);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Reports page failed: " + ex.ToString());
            }

            #endregion

            #region Schedule
            try
            {
                vmPerformance.vmSchedule.Show(true);
                Thread.Sleep(3000);

                for (int i = 0; i < 3; i++)
                {
                    // Reads the schedule model, flips ScheduleScan_Checked, assigns the model back
                    // and applies. Each pass ends with it unchecked.
                    ScheduelModel model = vmPerformance.vmSchedule.Model as ScheduelModel;
                    model.ScheduleScan_Checked = true;
                    vmPerformance.vmSchedule.Model = model;
                    vmPerformance.vmSchedule.BtnApply_Click.Execute(null);
                    Thread.Sleep(3000);
                    vmPerformance.vmOverview.Show(true);
                    Thread.Sleep(50);
                    vmPerformance.vmSchedule.Show(true);
                    Thread.Sleep(3000);

                    model = vmPerformance.vmSchedule.Model as ScheduelModel;
                    model.ScheduleScan_Checked = false;
                    vmPerformance.vmSchedule.Model = model;
                    vmPerformance.vmSchedule.BtnApply_Click.Execute(null);
                    Thread.Sleep(3000);
                    vmPerformance.vmOverview.Show(true);
                    Thread.Sleep(50);
                    vmPerformance.vmSchedule.Show(true);
                    Thread.Sleep(3000);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Schedule page failed: " + ex.ToString());
            }
            #endregion

            vmPerformance.vmOverview.Show(true);
            Thread.Sleep(4000);

            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);


        }

        /// <summary>
        /// Vulnerability version of the same flow, gated on its own entitlement. Its settings
        /// section only shows the tab.
        /// </summary>
        void DoScenario_Vulnerability_Run()
        {

            #region Vulnerability 
            if (!this.Products.CurrentProduct.EntitledFeatures.Contains(FeatureType.VulnerabilityFeature))
            {
                return;
            }

            VulnerabilityPageVM vmVulnerability = ViewNavigation.MainWindow.vmVulnerabilityPage.NVM as VulnerabilityPageVM;
            try
            {
                vmVulnerability.vmOverview.Show(true);
                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Home page failed: " + ex.ToString());
            }
            #endregion

            #region Settings Tab
            try
            {
                vmVulnerability.vmSettings.Show(true);
                Thread.Sleep(4000);

            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Settings page failed: " + ex.ToString());
            }
            #endregion

            #region Reports
            try
            {
                vmVulnerability.vmReports.Show(true);
                Thread.Sleep(3000);

                // Same report walk as the performance scenario: two content types by six periods
                // at 3000 ms each, about 36 seconds.
                string[] contentTypes = new string[] { "Summary", "History" };
                string[] days = new string[] { "1", "3", "7", "31", "180", "0" }; // difference is 31/180
                foreach (string type in contentTypes)
                {
                    vmVulnerability.vmReports.ContentType_Value = type;
                    foreach (string day in days)
                    {
                        if (type == "Summary")
                            vmVulnerability.vmReports.SelectedTimePeriod_Summary = day;
                        if (type == "History")
                            vmVulnerability.vmReports.SelectedTimePeriod_History = day;
                        Thread.Sleep(3000);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Reports page failed: " + ex.ToString());
            }

            #endregion

            #region Schedule
            try
            {
                vmVulnerability.vmSchedule.Show(true);
                Thread.Sleep(3000);

                // Three on/off schedule cycles, ending unchecked.
                for (int i = 0; i < 3; i++)
                {
                    ScheduelModel model = vmVulnerability.vmSchedule.Model as ScheduelModel;
                    model.ScheduleScan_Checked = true;
                    vmVulnerability.vmSchedule.Model = model;
                    vmVulnerability.vmSchedule.BtnApply_Click.Execute(null);
                    Thread.Sleep(3000);
                    vmVulnerability.vmOverview.Show(true);
                    Thread.Sleep(50);
                    vmVulnerability.vmSchedule.Show(true);
                    Thread.Sleep(3000);

                    model = vmVulnerability.vmSchedule.Model as ScheduelModel;
                    model.ScheduleScan_Checked = false;
                    vmVulnerability.vmSchedule.Model = model;
                    vmVulnerability.vmSchedule.BtnApply_Click.Execute(null);
                    Thread.Sleep(3000);
                    vmVulnerability.vmOverview.Show(true);
                    Thread.Sleep(50);
                    vmVulnerability.vmSchedule.Show(true);
                    Thread.Sleep(3000);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Schedule page failed: " + ex.ToString());
            }
            #endregion

            vmVulnerability.vmOverview.Show(true);
            Thread.Sleep(4000);

            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);
        }

        /// <summary>
        /// Opens the identity protection page, runs its account button with the page's own
        /// parameter, and returns home.
        /// </summary>
        void DoScenario_IdentityProtection_Run()
        {

            #region Identity Protection 
            if (!this.Products.CurrentProduct.EntitledFeatures.Contains(FeatureType.IdentityManagerFeature))
            {
                return;
            }

            IdentityProtectionPageVM vmIdentityProtection = ViewNavigation.MainWindow.vmIdentityProtectionPage.NVM as IdentityProtectionPageVM;
            vmIdentityProtection.Show(true);
            Thread.Sleep(10000);
            vmIdentityProtection.btnMyAccount_Click.Execute(vmIdentityProtection.BtnMyAccount_Param);

            Thread.Sleep(10000);
            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);
            #endregion
        }

        /// <summary>
        /// Same steps as the identity protection scenario, on the password manager page.
        /// </summary>
        void DoScenario_PasswordManager_Run()
        {
            #region Password Manager 
            if (!this.Products.CurrentProduct.EntitledFeatures.Contains(FeatureType.PasswordManagerFeature))
            {
                return;
            }

            PasswordManagerPageVM vmPasswordManager = ViewNavigation.MainWindow.vmPasswordManagerPage.NVM as PasswordManagerPageVM;
            vmPasswordManager.Show(true);
            Thread.Sleep(10000);
            vmPasswordManager.btnMyAccount_Click.Execute(vmPasswordManager.BtnMyAccount_Param);

            Thread.Sleep(10000);
            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);
            #endregion
        }

        /// <summary>
        /// Same steps on the backup overview page.
        /// </summary>
        void DoScenario_Backup_Run()
        {
            #region Backup 
            if (!this.Products.CurrentProduct.EntitledFeatures.Contains(FeatureType.BackupFeature))
            {
                return;
            }

            BackupPageVM vmBackup = ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM;
            vmBackup.vmOverview.Show(true);
            Thread.Sleep(10000);
            vmBackup.vmOverview.btnMyAccount_Click.Execute(vmBackup.vmOverview.BtnMyAccount_Param);

            Thread.Sleep(10000);
            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);
            #endregion

        }

        void DoScenario_Vpn_Run()
        {
            #region Vpn
            // The VPN scenario is gated on FeatureType.VPNFeature.
            if (!this.Products.CurrentProduct.EntitledFeatures.Contains(FeatureType.VPNFeature))
            {
                return;
            }

            // Same steps on the VPN overview page.
            VPNPageVM vmVpn = ViewNavigation.MainWindow.vmVpnPage.NVM as VPNPageVM;
            vmVpn.vmOverviewPage.Show(true);
            Thread.Sleep(10000);
            vmVpn.vmOverviewPage.btnMyAccount_Click.Execute(vmVpn.vmOverviewPage.BtnMyAccount_Param);

            Thread.Sleep(10000);
            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);
            #endregion
        }

        /// <summary>
        /// Family protection scenario, gated on its entitlement. It toggles the feature, opens the
        /// all-profiles profile and exercises its settings, reports, time limits and site filters,
        /// then disables the feature and returns home.
        /// </summary>
        void DoScenario_MyKids_Run()
        {
            #region MyKids
            if (!this.Products.CurrentProduct.EntitledFeatures.Contains(FeatureType.myKidsFeature))
            {
                return;
            }
            FamilyProtectionPageVM vmMyKids = ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM;
            try
            {
                // Test Enable/DIsable Feature
                vmMyKids.vmOverview.Show(true);
                Thread.Sleep(4000);
                // Five enable/disable pairs, each passing the new state as the command parameter.
                // The lines after the loop enable it once more, so the feature is on for the
                // profile sections that follow.
                for (int i = 0; i < 5; i++)
                {
                    vmMyKids.vmOverview.chkFeatureEnabled_Checked = true;
                    vmMyKids.vmOverview.btnEnable_Click.Execute(true);
                    Thread.Sleep(2000);

                    vmMyKids.vmOverview.chkFeatureEnabled_Checked = false;
                    vmMyKids.vmOverview.btnEnable_Click.Execute(false);
                    Thread.Sleep(2000);
                }

                vmMyKids.vmOverview.chkFeatureEnabled_Checked = true;
                vmMyKids.vmOverview.btnEnable_Click.Execute(true);
                Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Home page failed: " + ex.ToString());
            }
            #endregion

            #region All Profiles /All profiles
            try
            {
                // Open the 'All profiles' profile.
                FamilyProtectionProfileModel firstProfile1 = (vmMyKids.vmOverview.Model as FamilyProtectionOverviewModel)?.lstProfiles?.First(u => u.SID == "*");
                // First throws when no profile has SID "*". A null model or list makes
                // firstProfile1 null instead. Either case ends in this section's catch.
                firstProfile1.btnEdit_Click.Execute(firstProfile1.ID);
                Thread.Sleep(3000);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("'All profiles' page failed: " + ex.ToString());
            }
            #endregion

            #region All profiles - Settings page
            // Applies the profile settings five times without changing them.
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    vmMyKids.vmOverview.vmProfile.vmSettings.btnApply_Click.Execute(null);
                    Thread.Sleep(2000);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("'All profiles' settings page failed: " + ex.ToString());
            }
            #endregion

            #region All profiles - Reports
            try
            {
                vmMyKids.vmOverview.vmProfile.vmReports.Show(true);
                // Six content types by five periods gives 30 selections at 3000 ms each, about 90
                // seconds.
                string[] contentTypes = new string[] { "Summary", "TopAllowedSites", "TopBlockedSites", "AllowedSites", "BlockedSites", "History" };
                string[] days = new string[] { "1", "3", "7", "30", "180" };
                foreach (string type in contentTypes)
                {
                    vmMyKids.vmOverview.vmProfile.vmReports.lstContentType_Value = type;
                    foreach (string day in days)
                    {
                        vmMyKids.vmOverview.vmProfile.vmReports.lstDays_Value = day;
                        Thread.Sleep(3000);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("'All profiles' reports page failed: " + ex.ToString());
            }
            #endregion

            #region All profiles - Time limits page
            try
            {
                vmMyKids.vmOverview.vmProfile.vmTimeLimits.Show(true);
                Thread.Sleep(2000);

                // Test same state to test the same settings
                FamilyProtectionProfileTimeLimitsModel model = vmMyKids.vmOverview.vmProfile.vmTimeLimits.Model as FamilyProtectionProfileTimeLimitsModel;
                // Clears every period on Sunday, Tuesday and Thursday and applies that.
                model.Sunday.Morning = false;
                model.Sunday.Afternoon = false;
                model.Sunday.Evening = false;
                model.Sunday.Night = false;
                model.Tuesday.Morning = false;
                model.Tuesday.Afternoon = false;
                model.Tuesday.Evening = false;
                model.Tuesday.Night = false;
                model.Thursday.Morning = false;
                model.Thursday.Afternoon = false;
                model.Thursday.Evening = false;
                model.Thursday.Night = false;
                vmMyKids.vmOverview.vmProfile.vmTimeLimits.Model = model;
                vmMyKids.vmOverview.vmProfile.vmTimeLimits.btnApply_Click.Execute(null);
                Thread.Sleep(4000);

                // Sets all periods on the same three days back to true.
                model = vmMyKids.vmOverview.vmProfile.vmTimeLimits.Model as FamilyProtectionProfileTimeLimitsModel;
                model.Sunday.Morning = true;
                model.Sunday.Afternoon = true;
                model.Sunday.Evening = true;
                model.Sunday.Night = true;
                model.Tuesday.Morning = true;
                model.Tuesday.Afternoon = true;
                model.Tuesday.Evening = true;
                model.Tuesday.Night = true;
                model.Thursday.Morning = true;
                model.Thursday.Afternoon = true;
                model.Thursday.Evening = true;
                model.Thursday.Night = true;
                vmMyKids.vmOverview.vmProfile.vmTimeLimits.btnApply_Click.Execute(null);
                Thread.Sleep(4000);
                vmMyKids.vmOverview.vmProfile.vmTimeLimits.Model = model;

                // Sets all periods of all seven days and applies.
                model = vmMyKids.vmOverview.vmProfile.vmTimeLimits.Model as FamilyProtectionProfileTimeLimitsModel;
                model.Sunday.Morning = true;
                model.Sunday.Afternoon = true;
                model.Sunday.Evening = true;
                model.Sunday.Night = true;
                model.Monday.Morning = true;
                model.Monday.Afternoon = true;
                model.Monday.Evening = true;
                model.Monday.Night = true;
                model.Tuesday.Morning = true;
                model.Tuesday.Afternoon = true;
                model.Tuesday.Evening = true;
                model.Tuesday.Night = true;
                model.Wednesday.Morning = true;
                model.Wednesday.Afternoon = true;
                model.Wednesday.Evening = true;
                model.Wednesday.Night = true;
                model.Thursday.Morning = true;
                model.Thursday.Afternoon = true;
                model.Thursday.Evening = true;
                model.Thursday.Night = true;
                model.Friday.Morning = true;
                model.Friday.Afternoon = true;
                model.Friday.Evening = true;
                model.Friday.Night = true;
                model.Saturday.Morning = true;
                model.Saturday.Afternoon = true;
                model.Saturday.Evening = true;
                model.Saturday.Night = true;
                vmMyKids.vmOverview.vmProfile.vmTimeLimits.Model = model;
                vmMyKids.vmOverview.vmProfile.vmTimeLimits.btnApply_Click.Execute(null);
                Thread.Sleep(4000);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("'All profiles' time limits page failed: " + ex.ToString());
            }
            #endregion

            #region All profiles - Site filters
            try
            {
                vmMyKids.vmOverview.vmProfile.vmSiteFilters.Show(true);
                Thread.Sleep(4000);
                // Five unchanged applies before any edit.
                for (int i = 0; i < 5; i++)
                {
                    vmMyKids.vmOverview.vmProfile.vmSiteFilters.BtnApply_Click.Execute(null);
                    Thread.Sleep(2000);
                }
                
                // Looks up the category by its display name. When it is missing, the section logs
                // a warning and goes on.
                WebsiteCategory category = vmMyKids.vmOverview.vmProfile.vmSiteFilters.LstWebsiteCategories?.FirstOrDefault(c => c.Name == "Adult");
                if (category != null)
                {
                    category.IsEnabled = false;
                    vmMyKids.vmOverview.vmProfile.vmSiteFilters.BtnApply_Click.Execute(null);
                    Thread.Sleep(2000);
                    category.IsEnabled = true;
                    vmMyKids.vmOverview.vmProfile.vmSiteFilters.BtnApply_Click.Execute(null);
                    Thread.Sleep(2000);
                }
                else
                {
                    Logger.Instance.Warn("'All profiles' site filters page - could not find 'Adult' category ");
                }

                //Add websites
                vmMyKids.vmOverview.vmProfile.vmSiteFilters.ReplacePanelContent.Execute("Websites");
                // Switches the panel to the website list and applies it five times unchanged.
                Thread.Sleep(2000);
                for (int i = 0; i < 5; i++)
                {
                    vmMyKids.vmOverview.vmProfile.vmSiteFilters.BtnApply_Click.Execute(null);
                    Thread.Sleep(2000);
                }

                // Adds Domain1.com to Domain10.com, setting the URL text before each dispatched
                // Add.
                for (int i = 1; i <= 10; i++)
                {
                    vmMyKids.vmOverview.vmProfile.vmSiteFilters.NewWebsiteURL = "Domain" + i + ".com";
                    Thread.Sleep(400);
                    BaseVM.DispatchAction(() =>
                    {
                        vmMyKids.vmOverview.vmProfile.vmSiteFilters.BtnAddClick.Execute(null);
                    });
                    Thread.Sleep(100);
                }

                for (int i = 0; i < 3; i++)
                {
                    vmMyKids.vmOverview.vmProfile.vmSiteFilters.BtnApply_Click.Execute(null);
                    Thread.Sleep(2000);
                }


                //RemoveAll
                Website site = null;
                // The count is taken once, and each pass removes the current first entry, so a
                // list of n entries gets n removals.
                int count = vmMyKids.vmOverview.vmProfile.vmSiteFilters.LstSpecificWebsites.Count;
                for (int i = 0; i < count; i++)
                {
                    site = vmMyKids.vmOverview.vmProfile.vmSiteFilters.LstSpecificWebsites.FirstOrDefault();
                    if (site != null)
                    {
                        BaseVM.DispatchAction(() =>
                        {
                            vmMyKids.vmOverview.vmProfile.vmSiteFilters.BtnRemoveClick.Execute(site);
                        });
                        Thread.Sleep(500);
                    }
                }
                for (int i = 0; i < 3; i++)
                {
                    vmMyKids.vmOverview.vmProfile.vmSiteFilters.BtnApply_Click.Execute(null);
                    Thread.Sleep(2000);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("'All profiles' site filters page failed: " + ex.ToString());
            }
            #endregion

            // These closing steps sit outside any try in this method, so a failure here goes to
            // AutoTest's catch. The scenario ends with the feature disabled.
            vmMyKids.vmOverview.vmProfile.Hide();
            vmMyKids.vmOverview.Show(true);
            Thread.Sleep(4000);

            //Disable the feature and enable it back
            vmMyKids.vmOverview.chkFeatureEnabled_Checked = false;
            vmMyKids.vmOverview.btnEnable_Click.Execute(false);
            Thread.Sleep(2000);
            ViewNavigation.MainWindow.vmHomePage.Show();
            Thread.Sleep(4000);
        }

        #endregion 

        /// <summary>
        /// Shows the first page: the initial signature update panel when prerequisites are not
        /// ready, otherwise the home page. The window is forced topmost first. The completion
        /// callback focuses it, clears topmost and shows the home tooltip. Exceptions are logged,
        /// not rethrown.
        /// </summary>
        void LoadFirstPage(bool bPrerequisitesReady, bool autoTest = false)
        {
            try
            {
                (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;

                // The caller passes ResolveApplicationState's result, or true when that call was
                // skipped. False therefore means the packet reported prerequisites or the initial
                // quick scan as not done.
                if (bPrerequisitesReady == false)
                {
                    (ViewNavigation.MainWindow.vmSettingsPage.NVM as SettingsPageVM).vmUpdatesTab.vmUpdateNowPanel.ShowInitialSigUpdate(() =>
                    {
                        (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        (ViewNavigation.MainWindow.NVM as MainWindowVM).ShowTooltip(ToolTipPacket.ToolTipID.Home);
                    });
                }
                else
                {
                    ViewNavigation.MainWindow.vmHomePage.Show(null, () =>
                    {
                        (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        (ViewNavigation.MainWindow.NVM as MainWindowVM).ShowTooltip(ToolTipPacket.ToolTipID.Home);
                    });
                }

                // Auto-tests start after the first page has been asked to show, and they run on
                // this same thread.
                if (autoTest == true)
                {
                    AutoTest();

                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Interactivity.LoadFirstPage - Exception - ", ex);
            }
        }

        /// <summary>
        /// Handles a scan request from the command line. It sets requested-scan mode, resolves
        /// state, parses the packet from commandData and shows the requested scan page, starting
        /// the scan from the page's callback.
        /// </summary>
        public void RequestPerformScan(string commandData)
        {
            // Set before state is resolved, so SetApplicationState does not rebuild the side menu
            // for OK and closing the window is handed to the scan page.
            RequestedScanMode = true;

            // A false result is only logged; the scan page is still shown.
            if (!this.ResolveApplicationState())
            {
                Logger.Instance.Warn("RequestPerformScan - prerequesites not ready.");
            }

            AVScanRequestPacket scanRequestPacket = AVScanRequestPacket.GetRequestPacket(commandData, Protocol.RequestedByManagementConsole);

            bool needToMinimize = false;
            // Only the two quick scan modes can run minimized. Example: a QuickV2 request marked
            // Background logs a warning and, not being LaunchedMaximized, minimizes the window. A
            // QuickV2 request marked LaunchedMaximized, or a request for any other mode, keeps the
            // window up and topmost.
            if (scanRequestPacket.ScanMode == AVUtils.ScanMode.scanModeQuickV2 || scanRequestPacket.ScanMode == AVUtils.ScanMode.scanModeQuickV2Plus)
            {
                if (scanRequestPacket.VisibilityType == ObjectModule.Common.TaskVisibilityType.Background)
                {
                    Logger.Instance.Warn("AVScanReqPacket.VisibilityType = Background. Reverting to Minimized");
                }

                if (scanRequestPacket.VisibilityType != ObjectModule.Common.TaskVisibilityType.LaunchedMaximized)
                {
                    needToMinimize = true;
                }

            }
            else
            {
                needToMinimize = false;
            }

            if (needToMinimize == true)
            {
                (ViewNavigation.MainWindow.NVM as MainWindowVM).MinimizeMainWindow();
            }

            if (needToMinimize == false)
            {
                (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
            }

            // The callback starts the scan with an empty argument and no handler.
            ViewNavigation.MainWindow.vmHookScanPage.Show(scanRequestPacket, () =>
            {
                (ViewNavigation.MainWindow.vmHookScanPage.NVM as RequestedScanPageVM).StartScan("", null);

                if (needToMinimize == false)
                {
                    (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                    // Topmost is cleared two seconds later on a separate task, so the window stays
                    // topmost for that long after it is focused.
                    Task task = new Task(() =>
                    {
                        Thread.Sleep(2000);
                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                    });
                    task.Start();
                }
            });
        }

        /// <summary>
        /// Backup version of RequestPerformScan. It also enters requested-scan mode and resolves
        /// state before showing the requested backup page.
        /// </summary>
        public void RequestPerformBackup(string commandData)
        {
            RequestedScanMode = true;

            if (!this.ResolveApplicationState())
            {
                Logger.Instance.Warn("RequestPerformScan - prerequesites not ready.");
            }

            // Parses the backup request from commandData, with the console as the requester.
            BackupRequestPacket backupRequestPacket = BackupRequestPacket.GetRequestPacket(commandData, Protocol.RequestedByManagementConsole);

            bool needToMinimize = false;
            // Only on-demand backups can run minimized, under the same visibility rules as quick
            // scans.
            if (backupRequestPacket.BackupType == ObjectModule.Backup.BackupType.ON_DEMAND)
            {

                if (backupRequestPacket.VisibilityType == ObjectModule.Common.TaskVisibilityType.Background)
                {
                    Logger.Instance.Warn("BackupRequestPacket.VisibilityType = Background. Reverting to Minimized");
                }

                if (backupRequestPacket.VisibilityType != ObjectModule.Common.TaskVisibilityType.LaunchedMaximized)
                {
                    needToMinimize = true;
                }

            }
            else
            {
                needToMinimize = false;
            }

            if (needToMinimize == true)
            {
                (ViewNavigation.MainWindow.NVM as MainWindowVM).MinimizeMainWindow();
            }

            if (needToMinimize == false)
            {
                (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
            }

            // Unlike the scan path, topmost is cleared right after focusing, with no delay.
            ViewNavigation.MainWindow.vmHookBackup.Show(null, () =>
            {
                (ViewNavigation.MainWindow.vmHookBackup.NVM as RequestedBackupVM).StartBackup(backupRequestPacket);

                if (needToMinimize == false)
                {
                    (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                    (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                }
            });
        }


        /// <summary>
        /// Raised by ShutDownConsole commands and by RequestShutdown. With no subscribers, raising
        /// it does nothing.
        /// </summary>
        public event EventHandler Shutdown = null;

        /// <summary>
        /// Decides whether the main window may close now. Outside requested-scan mode it always
        /// allows closing. In that mode, while the scan or backup page is selected, it asks that
        /// page on a background task, returns false at once, and raises Shutdown later if the page
        /// agrees.
        /// </summary>
        public bool MainWindow_CanClose()
        {
            if (RequestedScanMode == false)
            {
                // The closing event is sent only for launches that ExecuteCommand counted as user
                // launches.
                if (_LaunchedByUser == true)
                {
                    FeaturesDataAccess fda = new FeaturesDataAccess();
                    fda.SendEvent(ExManagementConsoleServices.GetProductFeature(), ObjectModule.CloudEvents.Events.EventFeatureID.Pages, ObjectModule.CloudEvents.Events.ManagementConsoleEvent.UserClosedTheConsole.ToString());
                }

                return true;

            }

            if (ViewNavigation.MainWindow.vmHookScanPage.IsSelected == true)
            {
                Task.Run(() =>
                {
                    // Runs through Task.Run, so the caller gets its false answer without waiting
                    // for RequestClose.
                    if ((ViewNavigation.MainWindow.vmHookScanPage.NVM as RequestedScanPageVM).RequestClose() == true)
                    {
                        this.RequestShutdown();
                    }
                });

                return false;
            }

            if (ViewNavigation.MainWindow.vmHookBackup.IsSelected == true)
            {
                Task.Run(() =>
                {
                    if ((ViewNavigation.MainWindow.vmHookBackup.NVM as RequestedBackupVM).RequestClose() == true)
                    {
                        this.RequestShutdown();
                    }
                });

                return false;
            }

            // Requested-scan mode with neither page selected closes normally, without sending the
            // closing event.
            return true;
        }


        /// <summary>
        /// Set by ExecuteCommand when the launch came from the tray, a shortcut, the setup
        /// launcher, the run registry or a plain open. Read only by MainWindow_CanClose.
        /// </summary>
        bool _LaunchedByUser = false;
        /// <summary>
        /// Entry point for each launch command. Shutdown, scan and backup requests return early.
        /// Otherwise it records the launch source, resolves application state when needed, and
        /// shows the page the command names, falling back to the first page.
        /// </summary>
        public void ExecuteCommand(ExManagementConsoleServices.ArgCmdType? cmdType, string data, string[] extraArgs)
        {
            Logger.Instance.Trace("cmdType=" + cmdType + ". data=" + data);

            // Handled before any event sending or state work, so a shutdown request never loads
            // pages.
            if (cmdType == ExManagementConsoleServices.ArgCmdType.ShutDownConsole)
            {
                Shutdown?.Invoke(this, null);
                return;
            }

            // A scan viewer's request resolves the state itself, in requested-scan mode.
            if (cmdType == ExManagementConsoleServices.ArgCmdType.RequestPerformScan)
            {
                RequestPerformScan(data);
                return;
            }

            // Backup requests, like scan requests, leave the launch source and ROIMode untouched.
            if (cmdType == ExManagementConsoleServices.ArgCmdType.RequestPerformBackup)
            {
                RequestPerformBackup(data);
                return;
            }

            // Launch sources are checked in a fixed order, and only the first match sends its
            // event. A null extraArgs skips them all and leaves only the command-type check.
            if (extraArgs != null &&  extraArgs.Contains(ManagementConsoleServices.executedByTray))
            {
                FeaturesDataAccess fda = new FeaturesDataAccess();
                fda.SendEvent(ExManagementConsoleServices.GetProductFeature(), ObjectModule.CloudEvents.Events.EventFeatureID.Pages, ObjectModule.CloudEvents.Events.ManagementConsoleEvent.UserOpendedTheConsoleFromTray.ToString());
                _LaunchedByUser = true;
            }
            else if (extraArgs != null && extraArgs.Contains(ManagementConsoleServices.executedByShurtcut))
            {
                FeaturesDataAccess fda = new FeaturesDataAccess();
                fda.SendEvent(ExManagementConsoleServices.GetProductFeature(), ObjectModule.CloudEvents.Events.EventFeatureID.Pages, ObjectModule.CloudEvents.Events.ManagementConsoleEvent.UserOpendedTheConsoleFromShurtcut.ToString());
                _LaunchedByUser = true;

            }
            else if (extraArgs != null && extraArgs.Contains(ManagementConsoleServices.executedBySetupLauncher))
            {
                FeaturesDataAccess fda = new FeaturesDataAccess();
                fda.SendEvent(ExManagementConsoleServices.GetProductFeature(), ObjectModule.CloudEvents.Events.EventFeatureID.Pages, ObjectModule.CloudEvents.Events.ManagementConsoleEvent.UserOpendedTheConsoleFromSetupLauncher.ToString());
                _LaunchedByUser = true;

            }
            else if (extraArgs != null && extraArgs.Contains(Common.SetupArgs.executedByRunRegistry))
            {
                FeaturesDataAccess fda = new FeaturesDataAccess();
                fda.SendEvent(ExManagementConsoleServices.GetProductFeature(), ObjectModule.CloudEvents.Events.EventFeatureID.Pages, ObjectModule.CloudEvents.Events.ManagementConsoleEvent.ConsoleOpenedByRunOnceRegistry.ToString());
                _LaunchedByUser = true;

            }
            else if (cmdType == null
                || cmdType == ExManagementConsoleServices.ArgCmdType.Unknown
                || cmdType == ExManagementConsoleServices.ArgCmdType.RefreshSecurityStatus)
            {
                // When no launch argument matched, a missing, Unknown or RefreshSecurityStatus
                // command still counts as the user opening the console.
                FeaturesDataAccess fda = new FeaturesDataAccess();
                fda.SendEvent(ExManagementConsoleServices.GetProductFeature(), ObjectModule.CloudEvents.Events.EventFeatureID.Pages, ObjectModule.CloudEvents.Events.ManagementConsoleEvent.UserOpendedTheConsole.ToString());
                _LaunchedByUser = true;
            }


            // Defaults to true, so LoadFirstPage shows the home page when state was not resolved
            // on this call.
            bool readyFirstTime = true;
            // Reassigned on every call that reaches here, so ROI mode lasts only until the next
            // such command.
            ROIMode = cmdType == ExManagementConsoleServices.ArgCmdType.ShowAVROI;

            // State is resolved only on first load, RenewNow and LaunchMaximized. Other commands
            // reuse the state from earlier calls.
            bool firstLoad = extraArgs != null && extraArgs.Contains("FirstLoad");
            if (firstLoad == true || (cmdType != null && (cmdType.Value == ExManagementConsoleServices.ArgCmdType.RenewNow
                 || cmdType.Value == ExManagementConsoleServices.ArgCmdType.LaunchMaximized)))
            {
                readyFirstTime = this.ResolveApplicationState();

            }


            if (cmdType != null)
            {
                BaseView view;
                // Every case returns, so only a command with no case, or a null command, reaches
                // the LoadFirstPage call at the end.
                switch (cmdType)
                {
                    // Shows the scan page, starts a QuickV2 scan once it is shown, and clears
                    // topmost after focusing. Most show cases below follow the same pattern: set
                    // topmost, show, focus, clear topmost.
                    case ExManagementConsoleServices.ArgCmdType.PerformAVQuickScan:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage.ShowExt(null, () =>
                        {
                            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage.StartScan("QuickV2", null);
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });
                        return;

                    // data is passed to the report page as its show argument.
                    case ExManagementConsoleServices.ArgCmdType.ShowVulnerabilityReport:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmVulnerabilityPage.NVM as VulnerabilityPageVM).vmReports.ShowExt(data, () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });
                        return;

                    case ExManagementConsoleServices.ArgCmdType.ShowPerformanceReport:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM).vmReports.ShowExt(data, () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });
                        return;

                    // After the privacy tab shows, its exclusions button is run to open the
                    // exclusions panel.
                    case ExManagementConsoleServices.ArgCmdType.ShowPrivacyExclusions:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmSecuritySettingsPage.vmPrivacySettingsTab.ShowExt(null, () =>
                        {
                            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmSecuritySettingsPage.vmPrivacySettingsTab.btnExclusions_Click.Execute(null);
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });
                        return;

                    case ExManagementConsoleServices.ArgCmdType.ShowThreatExclusions:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmSecuritySettingsPage.vmThreatExclusionTab.ShowExt(null, () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });
                        return;

                    case ExManagementConsoleServices.ArgCmdType.ShowAVScanReport:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmHistoryPage.ShowExt(data, () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });
                        return;

                    // On first load, the first page is built before the window is minimized.
                    case ExManagementConsoleServices.ArgCmdType.OpenMinimized:

                        if (firstLoad == true)
                        {
                            this.LoadFirstPage(readyFirstTime);

                        }

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).MinimizeMainWindow();
                        return;

                    // Handles a relaunch of a running console. It refreshes the license alert and
                    // each listed page that is currently selected, then loads the first page only
                    // on first load.
                    case ExManagementConsoleServices.ArgCmdType.LaunchMaximized:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).vmLicenseAlert.Refresh();

                        if (ViewNavigation.MainWindow.vmHomePage.IsSelected == true)
                        {
                            ViewNavigation.MainWindow.vmHomePage.RefreshEx("RefreshSecurityStatus");
                        }

                        if (ViewNavigation.MainWindow.vmAboutPage.IsSelected == true)
                        {
                            ViewNavigation.MainWindow.vmAboutPage.Refresh();
                        }

                        if (ViewNavigation.MainWindow.vmSubscriptionPage.IsSelected == true)
                        {
                            ViewNavigation.MainWindow.vmSubscriptionPage.Refresh();
                        }

                        if ((ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM).vmOverview.IsSelected == true)
                        {
                            (ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM).vmOverview.Refresh();
                        }

                        if ((ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM).vmOverview.IsSelected == true)
                        {
                            (ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM).vmOverview.Refresh();
                        }

                        if ((ViewNavigation.MainWindow.vmVulnerabilityPage.NVM as VulnerabilityPageVM).vmOverview.IsSelected == true)
                        {
                            (ViewNavigation.MainWindow.vmVulnerabilityPage.NVM as VulnerabilityPageVM).vmOverview.Refresh();
                        }

                        if ((ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmOverview.IsSelected == true)
                        {
                            (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmOverview.Refresh();
                        }

                        if ((ViewNavigation.MainWindow.vmVpnPage.NVM as VPNPageVM).vmOverviewPage.IsSelected == true)
                        {
                            (ViewNavigation.MainWindow.vmVpnPage.NVM as VPNPageVM).vmOverviewPage.RefreshStatusChanged();
                        }

                        if ((ViewNavigation.MainWindow.vmWebSecurityPage.NVM as WebSecurityPageVM).vmOverview.IsSelected == true)
                        {
                            (ViewNavigation.MainWindow.vmWebSecurityPage.NVM as WebSecurityPageVM).vmOverview.Refresh();
                        }

                        if ((ViewNavigation.MainWindow.vmAccountPage.NVM as AccountPageVM).IsSelected == true)
                        {
                            (ViewNavigation.MainWindow.vmAccountPage.NVM as AccountPageVM).RefreshEx("RefreshSecurityStatus");
                        }

                        if ((ViewNavigation.MainWindow.vmVpnPage.NVM as VPNPageVM).vmWifiProtection.vmTrustedNetworks.IsSelected == true)
                        {
                            (ViewNavigation.MainWindow.vmVpnPage.NVM as VPNPageVM).vmWifiProtection.vmTrustedNetworks.Refresh();
                        }

                        if (firstLoad == true)
                        {
                            this.LoadFirstPage(readyFirstTime);
                        }

                        return;

                    // Startup command: always loads the first page with the resolved readiness.
                    case ExManagementConsoleServices.ArgCmdType.OnSecCenterStart:

                        this.LoadFirstPage(readyFirstTime);
                        return;

                    case ExManagementConsoleServices.ArgCmdType.UpdateAVSigNow:
                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmSettingsPage.NVM as SettingsPageVM).vmUpdatesTab.vmUpdateNowPanel.ShowExt(null, () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });
                        return;

                    case ExManagementConsoleServices.ArgCmdType.UpdateProductNow:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmSettingsPage.NVM as SettingsPageVM).vmUpdatesTab.vmUpdateNowPanel.ShowProductUpdateOnly(() =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });
                        
                        return;

                    // Reloads the first page only when nothing is selected or the error page is
                    // showing. It then refreshes the window and, if it is selected, the home page.
                    case ExManagementConsoleServices.ArgCmdType.RenewNow:

                        view = ViewNavigation.MainWindow.ViewSelector.SelectedView;
                        if (view == null || view == ViewNavigation.MainWindow.vmErrorPage)
                        {
                            this.LoadFirstPage(readyFirstTime);
                        }

                        ViewNavigation.MainWindow.Refresh();

                        if (ViewNavigation.MainWindow.vmHomePage.IsSelected == true)
                        {
                            ViewNavigation.MainWindow.vmHomePage.Refresh();
                        }

                        return;

                    // On first load, shows the first page. Otherwise it only brings the window
                    // forward by setting topmost around the focus call.
                    case ExManagementConsoleServices.ArgCmdType.RefreshSecurityStatus:

                        if (firstLoad == true)
                        {
                            this.LoadFirstPage(readyFirstTime);
                        }
                        else
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        }

                        return;

                    case ExManagementConsoleServices.ArgCmdType.Unknown:

                        this.LoadFirstPage(readyFirstTime);
                        return;

                    // data must be a JSON list of ReportLine. The lines are shown as a modal and
                    // the window is focused.
                    case ExManagementConsoleServices.ArgCmdType.ShowReportMessages:

                        List<ReportLine> lines = NewtonsoftHelper.DeserializeObject<List<ReportLine>>(data, true);
                        (ViewNavigation.MainWindow.NVM as MainWindowVM).ShowModal(lines);
                        (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                        return;

                    case ExManagementConsoleServices.ArgCmdType.ShowQuarantinePage:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmQuarantinePage.ShowExt(null, () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });
                        return;

                    case ExManagementConsoleServices.ArgCmdType.ShutDownConsole:

                        Shutdown?.Invoke(this, null);
                        return;

                    // Passes the resume on to ScanHelper.
                    case ExManagementConsoleServices.ArgCmdType.OnSecCenterResume:

                        this.Resume();
                        return;

                    // ExecuteCommand has already set ROIMode to true for this command.
                    case ExManagementConsoleServices.ArgCmdType.ShowAVROI:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmROI.NVM as ROIPageVM).ShowExt(null, () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });

                        return;

                    case ExManagementConsoleServices.ArgCmdType.ShowSecurityScheduleReport:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmSchedulePage.vmScheduleReports.ShowExt(null, () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });

                        return;

                    case ExManagementConsoleServices.ArgCmdType.ShowHome:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        ViewNavigation.MainWindow.vmHomePage.Show(null, () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });

                        return;

                    case ExManagementConsoleServices.ArgCmdType.ShowSubscriptionPage:

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        ViewNavigation.MainWindow.vmAccountPage.Show(null, () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;
                        });

                        return;

                    // Hides the scan page first when it is selected, then opens the history page
                    // with the "history" argument.
                    case ExManagementConsoleServices.ArgCmdType.ShowAVHistoryReportPage:

                        BaseVM scanPage = (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage;
                        if (scanPage.IsSelected)
                        {
                            scanPage.Hide();
                        }

                        (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = true;
                        (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmHistoryPage.ShowExt("history", () =>
                        {
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
                            (ViewNavigation.MainWindow.NVM as MainWindowVM).IsTopMost = false;

                        });

                        return;

                    // Loads the first page and then runs the auto-test scenarios on this thread.
                    case ExManagementConsoleServices.ArgCmdType.AutoTestMode:

                        this.LoadFirstPage(readyFirstTime, true);

                        return;

                }   // switch
            }

            // Reached for a null command or for one with no case above.
            this.LoadFirstPage(readyFirstTime);
        }

        /// <summary>
        /// Applies a sign-in or a sign-out to the console. A null info means sign-out, and bIdle
        /// tells an idle timeout from a user action. It stores the username and info, pushes them
        /// to the main window and the selected pages, then starts or stops the idle timer.
        /// </summary>
        public void Login(string username, AccountInfo info, bool bIdle = false)
        {

            if (info == null)
            {
                if (bIdle == true)
                {
                    Logger.Instance.Trace("Auto signed out.");
                }
                else
                {
                    Logger.Instance.Trace("User signed out.");
                }
            }

            LastAccountUsername = username;
            this.AccountInfo = info;
            (ViewNavigation.MainWindow.NVM as MainWindowVM).Login(info);

            // Each page is refreshed only when it is selected; pages not on screen are left as
            // they are.
            if (ViewNavigation.MainWindow.vmDevicesPage.IsSelected == true)
            {
                ViewNavigation.MainWindow.vmDevicesPage.Refresh();
            }

            if ((ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM).IsSelected == true)
            {
                (ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM).vmOverview.LoggedIn(false, true);
            }

            if ((ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmOverview.IsSelected == true)
            {
                (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmOverview.LoggedIn();
            }

            if ((ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmRestore.IsSelected == true)
            {
                (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmRestore.Refresh();
            }

            // A non-null but unauthenticated info is stored, but it starts no timer and does not
            // clear UserSignedOut.
            if (info != null && info.Authenticated == true)
            {
                Authorization.LoggedIn();
                StartLoggedInTimer();
                this.UserSignedOut = false;
            }

            if (info == null && bIdle == true)
            {
                this.UserSignedOut = true;
            }

            // After sign-out, the home page is shown, the idle timer is stopped, and the SOS URL
            // cache is dropped so the address is fetched again for the next account.
            if (info == null)
            {
                // actually loged out
                ViewNavigation.MainWindow.vmHomePage.Show();

                if (_timerLoggedIn != null) {
                    _timerLoggedIn.Stop();
                }               
                _sosUrl = null;
            }
        }

        /// <summary>
        /// Runs when the idle countdown ends. System.Timers.Timer raises Elapsed on a thread-pool
        /// thread unless a synchronizing object is set, and none is set here.
        /// </summary>
        private void LoggedInTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Signs out as an idle sign-out, which sets UserSignedOut and stops this timer before
            // it can fire again.
            this.Login(null, null, true);

            // Then tells the user why, with a single low-severity modal line.
            List<ReportLine> lines = new List<ReportLine>
                {
                     new ReportLine(BaseVM.Resx("JID_MC_MSG_SIGNED_OUT_INACTIVITY"), "", ReportSeverity.Low, false, "", "", false, false, true, "")
                };
            (ViewNavigation.MainWindow.NVM as MainWindowVM).ShowModal(lines);
        }

        /// <summary>
        /// Gate installed in BaseVM.AllowToShowInterrupt. It returns whether a page may show under
        /// the current ApplicationState.
        /// </summary>
        private bool PageWantsToShow(BaseVM vm)
        {
            Logger.Instance.Trace(vm.GetType().Name + " Wants to show...");

            // The main window and the license alert always show, whatever the state.
            if (vm is MainWindowVM || vm is LicenseAlertVM)
            {
                return true;
            }

            // In any state other than OK, only the error, about and help pages pass.
            if (this.ApplicationState != ApplicationState.OK && !(vm is ErrorPageVM) && !(vm is AboutPageVM) && !(vm is HelpPageVM))
            {
                // RebootRequired and Faulted send the request to the matching error page.
                // MissingFeatures and MissingProduct only refuse; SetApplicationState has already
                // shown their error page.
                if (this.ApplicationState == ApplicationState.RebootRequired)
                {
                    Logger.Instance.Trace("Showing 'PendingReboot' instead");
                    ViewNavigation.MainWindow.vmErrorPage.ShowPendingReboot();
                }

                if (this.ApplicationState == ApplicationState.Faulted)
                {
                    Logger.Instance.Trace("Showing 'Error page' instead");
                    ViewNavigation.MainWindow.vmErrorPage.Show();
                }

                return false;
            }

            Logger.Instance.Trace("Allowing " + vm.GetType().Name + " to show.");
            return true;
        }

        /// <summary>
        /// Device and account errors are subscribed to but have no effect.
        /// </summary>
        private void AccountDataAccess_Error(object sender, EventArgs e)
        {
        }

        private void DevicesDataAccess_Error(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Any features data-access error moves the application to Faulted, which signs the user
        /// out and shows the error page.
        /// </summary>
        private void FeaturesDataAccess_Error(object sender, EventArgs e)
        {
            Logger.Instance.Error("Data Access Error. sender = " + sender?.ToString());
            SetApplicationState(ApplicationState.Faulted);
        }

        /// <summary>
        /// Stores the new state and updates the window. The four error states refresh the window,
        /// sign out, clear the banner and logos, rebuild the side menu in its error form and show
        /// the matching error page. OK rebuilds the normal menu, except in requested-scan or ROI
        /// mode.
        /// </summary>
        private void SetApplicationState(ApplicationState newState)
        {
            Logger.Instance.Trace("Application state changed to: " + newState.ToString());
            // Assigned before anything else, so PageWantsToShow already sees the new state during
            // the calls below.
            this.ApplicationState = newState;

            if (this.ApplicationState == ApplicationState.Faulted
                || this.ApplicationState == ApplicationState.RebootRequired
                || this.ApplicationState == ApplicationState.MissingFeatures
                || this.ApplicationState == ApplicationState.MissingProduct)
            {
                ViewNavigation.MainWindow.Refresh();
                // This sign-out asks for the home page. The matching error page is requested after
                // it, so the error page is the last page asked for.
                this.Login(null, null);
                this.Banner = null;
                (ViewNavigation.MainWindow.NVM as MainWindowVM).vmLicenseAlert.Refresh();
                this.ProductImage = null;
                this.BrandImage = null;
                ViewNavigation.MainWindow.BuildSideMenu(true);

                if (this.ApplicationState == ApplicationState.Faulted)
                {
                    ViewNavigation.MainWindow.vmErrorPage.Show();
                }

                if (this.ApplicationState == ApplicationState.RebootRequired)
                {
                    ViewNavigation.MainWindow.vmErrorPage.ShowPendingReboot();
                }

                if (this.ApplicationState == ApplicationState.MissingFeatures)
                {
                    ViewNavigation.MainWindow.vmErrorPage.ShowMissingFeatures();
                }

                if (this.ApplicationState == ApplicationState.MissingProduct)
                {
                    ViewNavigation.MainWindow.vmErrorPage.ShowMissingProduct();
                }
            }
            else if (this.ApplicationState == ApplicationState.OK && RequestedScanMode == false && ROIMode == false)
            {
                ViewNavigation.MainWindow.BuildSideMenu(false);
                ViewNavigation.MainWindow.Refresh();
            }
        }

        /// <summary>
        /// Runs an action string. System actions go to MessagesDataAccess; otherwise it opens a
        /// URL, a folder or the mail client as the logged-in user, or logs an error.
        /// </summary>
        public void PerformAction(string param)
        {
            if (EntitlementAction.IsSystem(param))
            {
                MessagesDataAccess mda = new MessagesDataAccess();
                mda.ShowMessage(param);
                return;
            }


            // The prefix match ignores case, and any string starting with http, https included,
            // opens as a URL.
            if (param.ToLower().StartsWith("http"))
            {
                CommonHelper.OpenURLAsLoggedUser(param);                
            }
            else if (System.IO.Directory.Exists(param))
            {
                // An existing directory is checked before mailto, so a path that exists as a
                // folder opens as a folder.
                CommonHelper.OpenDirectoryAsLoggedUser(param);
            }
            else if (param.ToLower().StartsWith("mailto:"))
            {
                CommonHelper.OpenDefaultMailerAsLoggedUser(param);
            }
            else 
            {
                Logger.Instance.Error("Unrecognize command:" + param, true);
            }
            
        }

        /// <summary>
        /// Refreshes the console's state from a properties packet, which is fetched when none is
        /// passed, and returns whether prerequisites are ready. A pending reboot, a missing packet
        /// and any exception all set an error state and return true, so the caller takes the normal
        /// page path and PageWantsToShow then redirects.
        /// </summary>
        internal bool ResolveApplicationState(PropertiesPacket packet = null)
        {
            bool prerequesitesReady = false;

            try
            {
                // Checked before any packet fetch. A pending reboot returns at once and leaves
                // every other field as it was.
                _bPendingReboot = SetupHelper.PendingRebootFlag.IsPending(false);
                if (_bPendingReboot == true)
                {
                    SetApplicationState(ApplicationState.RebootRequired);
                    return true;
                }

                Logger.Instance.Trace("Gettings unsecured features.");
                FeaturesDataAccess fda = new FeaturesDataAccess();
                if (packet == null)
                {
                    // The packet is requested for this console's product type and process ID.
                    packet = fda.GetPropertiesPacket(ExManagementConsoleServices.ProductType, false, Process.GetCurrentProcess().Id);
                }

                if (packet == null)
                {
                    SetApplicationState(ApplicationState.Faulted);
                    Logger.Instance.Error("Failed to get properties packet.");
                    return true;
                }

                // From here on, packet fields are copied into the singleton. A null
                // UnSecuredFeatures section throws into the catch below and faults the state.
                List<FeatureType> unSecureFeatures = packet.UnSecuredFeatures.Features;
                this.UnsecuredTitle = packet.UnSecuredFeatures.Title;
                this.AlertedFeatures = packet.AlertedFeatures;
                this.DisplayFeatures = packet.LeftMenuBarDisplayFeatures;
                this.HomePageDisplayFeatures = packet.HomePageDisplayFeatures;
                this.Products = packet.Products;
                this.DynamicMenus = packet.DynamicFeaturesEnabled;

                // Only logged here. The state for a missing product is chosen further down, after
                // the remaining fields are copied.
                if (this.Products.CurrentProduct == null)
                {
                    Logger.Instance.Error("ResolveApplicationState Error – Current product is null/not installed, Products:" + NewtonsoftHelper.SerializesObject(this.Products), true);
                }

                bool productIsOk = this.Products.CurrentProduct != null;
                // Both counts must be non-zero. Example: a product with three entitled features
                // but an empty left-menu list fails this check and leads to MissingFeatures.
                bool featuresAreOk = (this.Products.CurrentProduct?.EntitledFeatures?.Count ?? 0) != 0 && (DisplayFeatures?.Count ?? 0) != 0;                   
                    

                // A new dictionary each time. Dictionary.Add throws on a feature listed twice,
                // which lands in the catch and faults the state.
                this.UnsecuredFeatures = new Dictionary<FeatureType, FeatureStatus>();
                foreach (FeatureType feature in unSecureFeatures)
                {
                    this.UnsecuredFeatures.Add(feature, fda.IsSecured(feature));
                }
            
                UIPolicies = packet.GetUIElementPolicy();
               
                this.ProductImage = packet.ProductLogoImagePath;
                this.BrandImage = packet.BrandLogoImagePath;
                this.BackupSDK = packet.BackupSDKType;
                this.IsWSA = packet.WSAMode;
                this.IsSMB = Products.CurrentProduct?.IsSmb ?? false;

                // Authorization is applied before the state is set, and it can itself sign the
                // user out when access is view-only.
                SetAuthorizationPolicies(packet.AccessRights);
                this.SuiteTypeDescription = Products.CurrentProduct?.Description ?? GlobalVar.OVERALL_BRAND_NAME;

                // Console settings are fetched on each resolve. A null result becomes a 0-minute
                // timeout and no dashboards.
                MCSettingsPacket settingsPacket = fda.GetPolicies<MCSettingsPacket>(ExManagementConsoleServices.GetProductFeature(), Protocol.ControlCenter.SubTypMCSettings);
                double timoutInMinsPrev = _timoutInMins;
                // Example: the previous value is 20, the new one is 30, and the idle timer is
                // running. The check below then restarts the timer with 1,800,000 ms.
                _timoutInMins = settingsPacket?.MCLoggedTimeoutIntevalMinutes ?? 0;
                // Restarts the countdown only when the value changed and a session timer is
                // running, or none runs for an earlier value of 0 while the user is signed in.
                // With a new value of 0, the running timer is stopped and dropped.
                if (timoutInMinsPrev != _timoutInMins && (_timerLoggedIn?.Enabled ?? AccountInfo?.Authenticated == true))
                {
                    this.StartLoggedInTimer();
                }

                HasStandAloneBackup = Products.IsInstalled(ProductType.BackupStandAloneProduct);
                HasStandAloneTuneup = Products.IsInstalled(ProductType.TuneupStandAloneProduct);
                HasSuiteBackupFeature = FeaturesMgr.HasSuiteFeature(Products, FeatureType.BackupFeature);
                HasSuiteTuneupFeature = FeaturesMgr.HasSuiteFeature(Products, FeatureType.TuneupFeature);

                // Dashboards are kept only when the settings explicitly support them.
                DashboardItems = settingsPacket?.SupportUserDashboards == true ? settingsPacket.DashboardItems : null;

                // MissingProduct is checked before MissingFeatures, so a null product never
                // reports missing features.
                if (!productIsOk)
                {
                    Logger.Instance.Error("ResolveApplicationState Error – Current product is null/not installed, Products:" + NewtonsoftHelper.SerializesObject(this.Products), true);
                    SetApplicationState(ApplicationState.MissingProduct);
                }
                else if (!featuresAreOk)
                {
                    Logger.Instance.Error("ResolveApplicationState Error – Current product has no features, Products:" + NewtonsoftHelper.SerializesObject(this.Products), true);
                    SetApplicationState(ApplicationState.MissingFeatures);
                }
                else
                {
                    SetApplicationState(ApplicationState.OK);
                }

                // These fields are set after SetApplicationState, so code run from that call still
                // sees the previous values.
                this.CEYQ = packet.CEYearQuarter;
                this.InitialScanRequired = packet.InitialQuickScanDone == false;
                this.PrerequisitesReady = packet.PrerequisitesReady;
                this.ShowSignatureUpdates = packet.ShowdAntiVirusSignatureUpdate;

                // Ready needs both flags. Example: PrerequisitesReady is true but the initial
                // quick scan is not done, so the method returns false and LoadFirstPage shows the
                // initial signature update panel.
                prerequesitesReady = packet.PrerequisitesReady && packet.InitialQuickScanDone;

            }
            catch (Exception ex)
            {
                this.SetApplicationState(ApplicationState.Faulted);
                Logger.Instance.Error("Error – " + ex);
                // After a fault the method still reports ready, so the home page path runs and
                // PageWantsToShow sends it to the error page.
                prerequesitesReady = true;
            }

            return prerequesitesReady;
        }

        /// <summary>
        /// Feature whose landing page the user opened last (the scam protection page reports it).
        /// </summary>
        public FeatureType LandingPageFeature { get; private set; }

        /// <summary>
        /// Stores the landing page feature and traces it.
        /// </summary>
        public void NotifyLandingPage(FeatureType feature)
        {
            Logger.Instance.Trace("Landing page: " + feature);
            LandingPageFeature = feature;
        }

        /// <summary>
        /// Refetches only the dashboard items, under the same rule as ResolveApplicationState, and
        /// leaves the idle timer alone.
        /// </summary>
        public void UpdateDashboardItems()
        {
            FeaturesDataAccess fda = new FeaturesDataAccess();
            MCSettingsPacket settingsPacket = fda.GetPolicies<MCSettingsPacket>(ExManagementConsoleServices.GetProductFeature(), Protocol.ControlCenter.SubTypMCSettings);
            DashboardItems = settingsPacket?.SupportUserDashboards == true ? settingsPacket.DashboardItems : null;
        }

        /// <summary>
        /// Passes a list of names to Authorization for AuthenticationRequired or ViewOnly; other
        /// rights pass no list. Sign-in stays allowed except under ViewOnly, and a change to
        /// view-only while signed in signs the user out with a message.
        /// </summary>
        void SetAuthorizationPolicies(Jalvivik.ObjectModule.RoleBased.RoleBased.AccessRight rights)
        {
            // Each name is a view-model or command name prefixed with View. or Command.; what a
            // listed name means is up to AuthorizationVM.
            if (rights == Jalvivik.ObjectModule.RoleBased.RoleBased.AccessRight.AuthenticationRequired)
            {
                this.Authorization.SetAuthorizationPolicies(new string[]{
                           "View.WebSecuritySettingsVM",
                           "View.WebSecurityAddProfileVM",
                           "View.WebSecurityProfileVM",
                           "Command.WebSecurityOverviewDeleteCommand",
                           "View.SecuritySettingsPageVM",
                           "View.ScheduleVM",
                           "Command.SnoozeCommand",
                           "View.NotificationsSettingsVM",
                           "View.ProxySettingsVM",
                           "Command.UpdateHistory_UpdateNowCommand",
                           "Command.SecureNowStatusSecureNowCommand"});
            }
            else if (rights == Jalvivik.ObjectModule.RoleBased.RoleBased.AccessRight.ViewOnly)
            {
                // The ViewOnly list names only commands, most of them apply or save actions.
                this.Authorization.SetAuthorizationPolicies(new string[]{
                          "Command.WebSecuritySettingsApplyCommand",
                           "Command.WebSecurityAddProfileApplyCommand",
                           "Command.WebSecurityProfileSettingsApplyCommand",
                           "Command.WebSecuritySiteFiltersApplyCommand",
                           "Command.WebSecurityOverviewDeleteCommand",
                           "Command.ThreatSettingsSaveCommand",
                           "Command.ThreatSettingsCustomSettingsSaveCommand",
                           "Command.SaveThreatExclusionRecordsCommand",
                           "Command.WebProtectionApplyCommand",
                           "Command.ApplicationExclusionsApplyCommand",
                           "Command.ScanScheduleApplyCommand",
                           "Command.SnoozeCommand",
                           "Command.NotificationSettingsLevelCommand",
                           "Command.ProxySettingsApplyCommand",
                           "Command.UpdateHistory_UpdateNowCommand",
                           "Command.SecureNowStatusSecureNowCommand"});
            }

            (ViewNavigation.MainWindow.NVM as MainWindowVM).vmLogin.AllowLogin = (rights != Jalvivik.ObjectModule.RoleBased.RoleBased.AccessRight.ViewOnly);
            (ViewNavigation.MainWindow.NVM as MainWindowVM).vmLogin.LoginPortal = true;

            // This sign-out runs Login as a user sign-out, so UserSignedOut is left unchanged.
            if (rights == Jalvivik.ObjectModule.RoleBased.RoleBased.AccessRight.ViewOnly && AccountInfo != null && AccountInfo.Authenticated == true)
            {
                this.Login(null, null);
                List<ReportLine> lines = new List<ReportLine>
                    {
                         new ReportLine(BaseVM.Resx("JID_MC_MSG_LOGOUT_REMOTE"), "", ReportSeverity.Low, false, "", "", false, false, true, "")
                    };
                (ViewNavigation.MainWindow.NVM as MainWindowVM).ShowModal(lines);
            }
        }

        /// <summary>
        /// Passes the resume request on to ScanHelper. OnSecCenterResume commands reach here.
        /// </summary>
        public void Resume()
        {
            ScanHelper.Resume();
        }

        /// <summary>
        /// Raises Shutdown. MainWindow_CanClose calls this once a scan or backup page agrees to
        /// close.
        /// </summary>
        public void RequestShutdown()
        {
            Shutdown?.Invoke(this, null);
        }
    }
}
