/*
 * Drives the VPN overview page. A polling loop reads a key/value attribute snapshot for the VPN
 * feature and turns the reported status into panel visibility flags, location labels, warning and
 * error lines, and a connection clock. The command handlers send connect, disconnect, cancel and
 * launch requests back through FeaturesDataAccess. PrepareToShow starts a System.Threading.Timer
 * that calls GetVPNOverviewFromDA at the configured interval, and PrepareToHide stops it together
 * with the one-second clock timer, so both callbacks run on thread-pool threads. Most redraw work
 * happens only when the polled status differs from _currentVpnStatus, and connect and disconnect
 * set that field ahead of the service so the page shows an interim state at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.ObjectModule.SupportPageCDLP;
using Jalvivik.ObjectModule.VPN;

namespace Jalvivik.ManagementConsole.VM.VPN
{
	/// <summary>
	/// Holds all bindable state for the page; each property raises its change notification only
	/// when the stored value actually changes.
	/// </summary>
	public class VPNOverviewVM : BaseVM
    {        
        #region properties
        private bool _pnlInstalled_Visible;
        /// <summary>
        /// Mirrors whether the polled status is anything other than Uninstalled;
        /// GetVPNOverviewFromDA keeps pnlNotInstalled_Visible as its opposite.
        /// </summary>
        public bool pnlInstalled_Visible
        {
            get { return _pnlInstalled_Visible; }
            set
            {
                if (_pnlInstalled_Visible != value)
                {
                    _pnlInstalled_Visible = value;
                    NotifyPropertyChanged("pnlInstalled_Visible");
                }
            }
        }

        private bool _pnlNotInstalled_Visible;
        public bool pnlNotInstalled_Visible
        {
            get { return _pnlNotInstalled_Visible; }
            set
            {
                if (_pnlNotInstalled_Visible != value)
                {
                    _pnlNotInstalled_Visible = value;
                    NotifyPropertyChanged("pnlNotInstalled_Visible");
                }
            }
        }

        private string _btnMyAccount_Param;
		/// <summary>
		/// Filled from the account page policy the first time the not-installed panel appears, and
		/// passed as the argument of btnMyAccount_Click.
		/// </summary>
		public string BtnMyAccount_Param
        {
            get { return _btnMyAccount_Param; }
            set
            {
                if (value != _btnMyAccount_Param)
                {
                    _btnMyAccount_Param = value;
                    NotifyPropertyChanged("BtnMyAccount_Param");
                }
            }
        }
        public ICommand btnMyAccount_Click { get; set; }
        public ICommand btnLaunchVPN_Click { get; set; }


        private bool _pnlStatusConnecting_Visible;
        public bool pnlStatusConnecting_Visible
        {
            get { return _pnlStatusConnecting_Visible; }
            set
            {
                if (_pnlStatusConnecting_Visible != value)
                {
                    _pnlStatusConnecting_Visible = value;
                    NotifyPropertyChanged("pnlStatusConnecting_Visible");
                }
            }
        }

        private bool _pnlStatusConnected_Visible;
        public bool pnlStatusConnected_Visible
        {
            get { return _pnlStatusConnected_Visible; }
            set
            {
                if (_pnlStatusConnected_Visible != value)
                {
                    _pnlStatusConnected_Visible = value;
                    NotifyPropertyChanged("pnlStatusConnected_Visible");
                }
            }
        }

        private bool _pnlStatusDisconnecting_Visible;
        public bool pnlStatusDisconnecting_Visible
        {
            get { return _pnlStatusDisconnecting_Visible; }
            set
            {
                if (_pnlStatusDisconnecting_Visible != value)
                {
                    _pnlStatusDisconnecting_Visible = value;
                    NotifyPropertyChanged("pnlStatusDisconnecting_Visible");
                }
            }
        }

        private bool _pnlStatusDisconnected_Visible;
        public bool pnlStatusDisconnected_Visible
        {
            get { return _pnlStatusDisconnected_Visible; }
            set
            {
                if (_pnlStatusDisconnected_Visible != value)
                {
                    _pnlStatusDisconnected_Visible = value;
                    NotifyPropertyChanged("pnlStatusDisconnected_Visible");
                }
            }
        }

        private bool _pnlStatusInitializing_Visible;
        public bool pnlStatusInitializing_Visible
        {
            get { return _pnlStatusInitializing_Visible; }
            set
            {
                if (_pnlStatusInitializing_Visible != value)
                {
                    _pnlStatusInitializing_Visible = value;
                    NotifyPropertyChanged("pnlStatusInitializing_Visible");
                }
            }
        }

        private bool _pnlStatusError_Visible;
        public bool pnlStatusError_Visible
        {
            get { return _pnlStatusError_Visible; }
            set
            {
                if (_pnlStatusError_Visible != value)
                {
                    _pnlStatusError_Visible = value;
                    NotifyPropertyChanged("pnlStatusError_Visible");
                    // The warning getter depends on this flag, so bindings to the warning panel
                    // are refreshed too; showing the error panel hides any warning.
                    NotifyPropertyChanged("pnlStatusWarning_Visible");
                }
            }
        }

        private bool _pnlStatusWarning_Visible;
        public bool pnlStatusWarning_Visible
		{
            // The stored warning flag is masked by the error flag: stored true with the error
            // shown reads false, and it reads true again as soon as the error panel is hidden.
            get { return _pnlStatusWarning_Visible && !pnlStatusError_Visible; }
            set
            {
                if (_pnlStatusWarning_Visible != value)
                {
                    _pnlStatusWarning_Visible = value;
                    NotifyPropertyChanged("pnlStatusWarning_Visible");
                }
            }
        }


        /// <summary>
        /// Hidden while a connect or disconnect request is in flight, and set back by DrawStatus on
        /// the next drawn status or by the background task when the request fails.
        /// </summary>
        private bool _btnConnect_Visible;
		public bool btnConnect_Visible
        {
            get { return _btnConnect_Visible; }
            set
            {
                if (_btnConnect_Visible != value)
                {
                    _btnConnect_Visible = value;
                    NotifyPropertyChanged("btnConnect_Visible");
                }
            }
        }
        public ICommand btnConnect_Click { get; set; }

        public ICommand btnDisconnect_Click { get; set; }

        public ICommand btnConnectOther_Click { get; set; }


        /// <summary>
        /// Error line for the error panel; a failed connect and the InternalError state set it, and
        /// CheckError and DrawInterimStatus clear it.
        /// </summary>
        private ReportInfoLine _reportError;
        public ReportInfoLine reportError
        {
            get { return _reportError; }
            set
            {
                if (value != _reportError)
                {
                    _reportError = value;
                    NotifyPropertyChanged("reportError");
                }
            }
        }

        private ReportInfoLine _reportWarning;
        public ReportInfoLine reportWarning
        {
            get { return _reportWarning; }
            set
            {
                if (value != _reportWarning)
                {
                    _reportWarning = value;
                    NotifyPropertyChanged("reportWarning");
                }
            }
        }

        /// <summary>
        /// Uses the formatted resource with the location label when the recommended location has a
        /// non-empty label, otherwise the plain resource; RecommendedLocation's setter raises the
        /// change for this property.
        /// </summary>
        public string btnConnect_Text
        {
            get 
            {
                if (!String.IsNullOrEmpty(RecommendedLocation?.lblLocation_Text))
                    return Resx("JID_MC_LABEL_VPN_CONNECT_F", RecommendedLocation.lblLocation_Text);
                else
                    return Resx("JID_MC_LABEL_VPN_CONNECT");
            }
        }

        /// <summary>
        /// Same pattern for the connected location; the ConnectedLocation setter raises the change
        /// for this text.
        /// </summary>
        public string btnConnected_Text
		{
            get
            {
                if (!String.IsNullOrEmpty(ConnectedLocation?.lblLocation_Text))
                    return Resx("JID_MC_LABEL_VPN_CONNECTED_F", ConnectedLocation.lblLocation_Text);
                else
                    return Resx("JID_MC_LABEL_VPN_CONNECTED");
            }
        }

        /// <summary>
        /// Same pattern for the location being connected to; the ConnectingLocation setter raises
        /// the change for this text.
        /// </summary>
        public string btnConnecting_Text
        {
            get
            {
                if (!String.IsNullOrEmpty(ConnectingLocation?.lblLocation_Text))
                    return Resx("JID_MC_LABEL_VPN_CONNECTING_F", ConnectingLocation?.lblLocation_Text);
                else
                    return Resx("JID_MC_LABEL_VPN_CONNECTING");
            }
        }

        private bool _txtSearch_Enabled;
		public bool txtSearch_Enabled
        {
            get { return _txtSearch_Enabled; }
            set
            {
                if (_txtSearch_Enabled != value)
                {
                    _txtSearch_Enabled = value;
                    NotifyPropertyChanged("txtSearch_Enabled");
                }
            }
        }

        private string _txtSearch_Text;
        public string txtSearch_Text
        {
            get { return _txtSearch_Text; }
            set
            {
                if (_txtSearch_Text != value)
                {
                    _txtSearch_Text = value;
                    NotifyPropertyChanged("txtSearch_Text");
                    // Every real change refilters listLocations; code that must clear the text
                    // without refiltering writes _txtSearch_Text and notifies by hand, as
                    // InitializePage and SelectCountryExecute do.
                    UpdateSearch();
                }
            }
        }

        /// <summary>
        /// Built from the settings policy whenever the page is ready to connect; btnConnect_Click
        /// can execute only while this is non-null.
        /// </summary>
        private VPNLocationModel _recommendedLocation;
        public VPNLocationModel RecommendedLocation
        {
            get { return _recommendedLocation; }
            set
            {
                if (_recommendedLocation != value)
                {
                    _recommendedLocation = value;
                    NotifyPropertyChanged("RecommendedLocation");
                    NotifyPropertyChanged("btnConnect_Text");
                }
            }
        }


        private VPNLocationModel _connectedLocation;
        public VPNLocationModel ConnectedLocation
        {
            get { return _connectedLocation; }
            set
            {
                if (_connectedLocation != value)
                {
                    _connectedLocation = value;
                    NotifyPropertyChanged("ConnectedLocation");
                    NotifyPropertyChanged("btnConnected_Text");
                }
            }
        }


        /// <summary>
        /// Set locally by ConnectExecute before the request is sent, and replaced from the polled
        /// attributes only when the status changes to Connecting.
        /// </summary>
        private VPNLocationModel _connectingLocation;
        public VPNLocationModel ConnectingLocation
        {
            get { return _connectingLocation; }
            set
            {
                if (_connectingLocation != value)
                {
                    _connectingLocation = value;
                    NotifyPropertyChanged("ConnectingLocation");
                    NotifyPropertyChanged("btnConnecting_Text");
                }
            }
        }


        /// <summary>
        /// The picker's current rows: all countries, a search result of countries followed by
        /// cities, or the cities of one selected country.
        /// </summary>
        private List<VPNLocationModel> _listLocations;
        public List<VPNLocationModel> listLocations
        {
            get { return _listLocations; }
            set
            {
                if (_listLocations != value)
                {
                    _listLocations = value;
                    NotifyPropertyChanged("listLocations");
                }
            }
        }

        private List<VPNLocationModel> _listLocationsByCountry;
        public List<VPNLocationModel> listLocationsByCountry
        {
            get { return _listLocationsByCountry; }
            set
            {
                if (_listLocationsByCountry != value)
                {
                    _listLocationsByCountry = value;
                    NotifyPropertyChanged("listLocationsByCountry");
                }
            }
        }

        private List<VPNLocationModel> _listCountries;
        public List<VPNLocationModel> listCountries
        {
            get { return _listCountries; }
            set
            {
                if (_listCountries != value)
                {
                    _listCountries = value;
                    NotifyPropertyChanged("listCountries");
                }
            }
        }


        public ICommand btnSelectCountry_Click { get; set; }
        public ICommand btnBackToCountries_Click { get; set; }
      


        private string _lblClock_Text;
		public string lblClock_Text
        {
            get { return _lblClock_Text; }
            set
            {
                if (_lblClock_Text != value)
                {
                    _lblClock_Text = value;
                    NotifyPropertyChanged("lblClock_Text");
                }
            }
        }

        private bool _lblClock_Visible;
		public bool lblClock_Visible
        {
            get { return _lblClock_Visible; }
            set
            {
                if (_lblClock_Visible != value)
                {
                    _lblClock_Visible = value;
                    NotifyPropertyChanged("lblClock_Visible");
                }
            }
        }

        /// <summary>
        /// _refreshTimer polls the service while the page is shown; _clockTimer ticks the
        /// connection clock once a second while connected with a known start time. Each is disposed
        /// and nulled before it is recreated.
        /// </summary>
        private Timer _refreshTimer;
        private Timer _clockTimer;
        /// <summary>
        /// URL of the how-to page, read from the settings policy when the connection or connected
        /// panel is drawn; until then it is null and btnHowToUse_Click does nothing.
        /// </summary>
        private string _howToUse;
        public ICommand btnHowToUse_Click { get; set; }

        private bool _btnCancelConnection_Visible;
        public bool btnCancelConnection_Visible
        {
            get { return _btnCancelConnection_Visible; }
            set
            {
                if (_btnCancelConnection_Visible != value)
                {
                    _btnCancelConnection_Visible = value;
                    NotifyPropertyChanged("btnCancelConnection_Visible");
                }
            }
        }

        /// <summary>
        /// Turned off when a cancel is sent so it can't be repeated, and turned back on by a new
        /// connect or by a change to Connecting status.
        /// </summary>
        private bool _btnCancelConnection_Enabled;
        public bool btnCancelConnection_Enabled
        {
            get { return _btnCancelConnection_Enabled; }
            set
            {
                if (_btnCancelConnection_Enabled != value)
                {
                    _btnCancelConnection_Enabled = value;
                    NotifyPropertyChanged("btnCancelConnection_Enabled");
                }
            }
        }
        public ICommand btnCancelConnection_Click { get; set; }
        #endregion

        /// <summary>
        /// Poll interval in milliseconds, read from app settings in InitializePage and never below
        /// 1000.
        /// </summary>
        private int _sampleMiliseconds = 0;
        /// <summary>
        /// Country list with nested cities from the settings policy; it stays null until
        /// ShowConnectionPanel runs, and search and country selection read it.
        /// </summary>
        private List<CountryCitiesItem> _countriesCities;
        /// <summary>
        /// Last status the page has drawn; each polled status is compared with it so that redraw
        /// work runs only on a change.
        /// </summary>
        private VPNStatus _currentVpnStatus;

        /// <summary>
        /// Last status from _errorStates that CheckError has seen, used to tell a fresh error state
        /// from a repeated one.
        /// </summary>
        private VPNStatus _lastErrorVpnStatus;
        /// <summary>
        /// Statuses that CheckError treats as error states.
        /// </summary>
        private readonly VPNStatus[] _errorStates = new VPNStatus[]
        {
            VPNStatus.Unknown,
            VPNStatus.NotAllowed,
            VPNStatus.NotLicensed,
            VPNStatus.InternalError
        };

        /// <summary>
        /// Connection start time decoded from ticks, or the VPNTimeNotReady marker while it is
        /// unknown; the clock is shown only when this holds a real time.
        /// </summary>
        private DateTime _dtStart;

        /// <summary>
        /// Wires each button command. Connect needs a recommended location, and the commands that
        /// take a location need a non-null argument before they can execute.
        /// </summary>
        public VPNOverviewVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            btnLaunchVPN_Click = new RelayCommand(LaunchVPNExecute);
            btnMyAccount_Click = new RelayCommand<string>(VisitMyAccountExecute);
            btnConnect_Click = new RelayCommand(() => ConnectExecute(RecommendedLocation), () => RecommendedLocation != null);
            btnConnectOther_Click = new RelayCommand<VPNLocationModel>(ConnectOtherExecute, (location) => location != null);
            btnDisconnect_Click = new RelayCommand(DisconnectExecute);
            btnCancelConnection_Click = new RelayCommand(CancelConnectionExecute);
            btnSelectCountry_Click = new RelayCommand<VPNLocationModel>(SelectCountryExecute, (country) => country != null);
            btnBackToCountries_Click = new RelayCommand(BackToCountriesExecute);
            btnHowToUse_Click = new RelayCommand(HowToUseExecute);
        }

        #region commands execution

		/// <summary>
		/// Asks the VPN feature to open its main window, with the loading message shown while the
		/// request runs.
		/// </summary>
		private void LaunchVPNExecute()
        {
			ShowProgress(() =>
			{
				FeaturesDataAccess da = new FeaturesDataAccess();
				OperationPacket op = new OperationPacket();
				op.operarionID = OperationPacket.OperationID.LaunchVPNMainWindow;
				da.ExecuteOperation(FeatureType.VPNFeature, op.ToJson());
			}, Resx("JID_MC_MSG_LOADING_VPN"));
        }
        /// <summary>
        /// Always reports the button-press event first. A parameter recognised as the get-URLs
        /// operation fetches the URLs and opens the logged-in one only if GetUrls succeeds; any
        /// other parameter is handed to the shared interactivity action handler.
        /// </summary>
        private void VisitMyAccountExecute(string param)
        {
            FeaturesDataAccess da = new FeaturesDataAccess();
            da.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.VPN, global::Jalvivik.ObjectModule.CloudEvents.Events.VPNEvent.GraphTrafficButtonPressed.ToString());

            if (FeaturesServiceExtensions.IsGetUrlsOperation(param))
            {
                ShowProgress(() =>
                {
                    FeaturesDataAccess dataAccess = new FeaturesDataAccess();
                    string loggedInWithCaptchaUrl;
                    string loggedOutUrl;
                    if (dataAccess.GetUrls(out loggedOutUrl, out loggedInWithCaptchaUrl))
                        global::Jalvivik.Common.CommonHelper.OpenURLAsLoggedUser(loggedInWithCaptchaUrl);
                }, Resx("JID_MC_MSG_LOADING"));
            }
            else
            {
                InteractivityVM.Instance.PerformAction(param);
            }
        }

		/// <summary>
		/// Resets every field to the not-yet-polled state before the page is shown, reads the poll
		/// rate and sends the page-visit event.
		/// </summary>
		public override void InitializePage()
        {
            _sampleMiliseconds = 0;
            try
            {
                // TryParse leaves 0 when the setting is missing or not a number, and the catch
                // keeps the same 0 if reading the configuration itself throws.
                int.TryParse(ConfigurationManager.AppSettings["VPNSampleRateMilliSeconds"], out _sampleMiliseconds);
            }
            catch
            { }

            // Clamps the interval to at least one second: a missing setting or 250 becomes 1000,
            // while 5000 stays 5000.
            _sampleMiliseconds = Math.Max(_sampleMiliseconds, 1000);

            FeaturesDataAccess da = new FeaturesDataAccess();
            da.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.VPN, global::Jalvivik.ObjectModule.CloudEvents.Events.VPNEvent.UserVisitedOverViewPage.ToString());

            pnlInstalled_Visible = false;
            pnlNotInstalled_Visible = false;
            btnConnect_Visible = true;
            reportError = null;
            reportWarning = null;

            _dtStart = GlobalVar.VPNTimeNotReady;
            lblClock_Text = "00:00:00";
            lblClock_Visible = false;
            _currentVpnStatus = VPNStatus.Unknown;
            _lastErrorVpnStatus = VPNStatus.Unknown;

            // Backing fields are written directly because the property setter would run
            // UpdateSearch, which calls ShowCountries while _countriesCities is still null and
            // would throw.
            _txtSearch_Enabled = true;
            _txtSearch_Text = string.Empty;

            _howToUse = null;
            _countriesCities = null;

            // Clearing the locations also raises the change notifications for the three button
            // texts, so they fall back to their plain resources.
            ConnectingLocation = null;
            ConnectedLocation = null;
            RecommendedLocation = null;
            HideStatusPanels();
        }
        /// <summary>
        /// Restarts polling. It disposes any previous timer so two pollers never run at once, polls
        /// once synchronously so the page is filled before it appears, then starts a timer whose
        /// first tick and period are both _sampleMiliseconds.
        /// </summary>
        public override void PrepareToShow()
        {
            if (_refreshTimer != null)
            {
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }

            GetVPNOverviewFromDA();

            _refreshTimer = new Timer(new TimerCallback((state) =>
            {
                GetVPNOverviewFromDA();
            }), null, _sampleMiliseconds, _sampleMiliseconds);
        }

        /// <summary>
        /// Reads the status on demand and, when it is ReadyToConnect, refreshes only the
        /// recommended location from the settings policy; no panel or clock is redrawn here.
        /// </summary>
        public void RefreshStatusChanged()
        {
            FeaturesDataAccess da = new FeaturesDataAccess();
            var res = da.GetOverviewData(FeatureType.VPNFeature);
            if(res == null)
            {
                Logger.Instance.Error("Recieved null from OverviewData");
                return;
            }
            string resString = string.Join(", ", res.Select(kv => kv.Key + "=" + kv.Value));
            Logger.Instance.Trace("OverviewData attributes: " + resString);
            VPNStatus status = VPNStatus.Unknown;
            try
            {
                // A missing key or a value that is not a VPNStatus name throws and is swallowed,
                // leaving Unknown, which skips the refresh.
                status = (VPNStatus)Enum.Parse(typeof(VPNStatus), res[GlobalVar.OverviewPagesAttributes.VPN.vpnStatus]);
            }
            catch { }

            if(status == VPNStatus.ReadyToConnect)
            {
                VPNSettingsPolicyPacket vpnSettings = da.GetVPNSettingsPolicyPacket(FeatureType.VPNFeature);
                RecommendedLocation = new VPNLocationModel()
                {
                    IsCity = true,
                    ShowFullName = true,
                    Slug = vpnSettings.RecommendedLocation.Slug,
                    City = vpnSettings.RecommendedLocation.CityName,
                    CityID = vpnSettings.RecommendedLocation.CityID,
                    Country = vpnSettings.RecommendedLocation.CountryName
                };
            }

        }

        /// <summary>
        /// One poll cycle, run once by PrepareToShow and then on every timer tick. Any exception
        /// inside is caught and logged at the end, so a failing poll does not escape into the timer
        /// callback.
        /// </summary>
        private void GetVPNOverviewFromDA()
        {
            try
            {
                FeaturesDataAccess da = new FeaturesDataAccess();
                var res = da.GetOverviewData(FeatureType.VPNFeature);
                if(res == null)
                {
                    Logger.Instance.Error("Recieved null from OverviewData");
                    return;
                }

                string resString = string.Join(", ", res.Select(kv => kv.Key + "=" + kv.Value));
                // The attribute dump goes to trace level on development builds and to debug level
                // otherwise.
                if (GlobalVar.bDevBuild)
                    Logger.Instance.Trace("OverviewData attributes: " + resString);
                else
                    Logger.Instance.Debug("OverviewData attributes: " + resString);
                VPNStatus status = VPNStatus.Unknown;
                try
                {
                    status = (VPNStatus)Enum.Parse(typeof(VPNStatus), res[GlobalVar.OverviewPagesAttributes.VPN.vpnStatus]);
                }
                catch { }

                // An unresolved status leaves the whole page as it was instead of drawing an error
                // state.
                if (status == VPNStatus.Unknown)
                {
                    Logger.Instance.Error("Failed to resolve status: " + resString);
                    return;
                }

                // Any status other than Uninstalled counts as installed; it selects the installed
                // panel and the parent's settings visibility.
                bool boolStatus = (!(status == VPNStatus.Uninstalled));
                if (_currentVpnStatus != status)
                {
                    Logger.Instance.Warn($"VPN Status changed from:{_currentVpnStatus} to:{status}");
                }

                (Parent as VPN.VPNPageVM).ShowSettings(boolStatus);
                


                // The account link is fetched only on the transition into the not-installed panel,
                // not on every poll while that panel stays shown.
                if (!pnlNotInstalled_Visible && !boolStatus)
                {
                    pnlNotInstalled_Visible = !boolStatus;
                    pnlInstalled_Visible = boolStatus;

                    AccountPageCDLPPacket packet = da.GetPolicies<AccountPageCDLPPacket>(ExManagementConsoleServices.GetProductFeature(), Protocol.ControlCenter.SubTypeAccountPagePolicy);
                    BtnMyAccount_Param = packet.AccountPage.ManageSubscriptionOnline.URL;
                }
                else
                {
                    pnlNotInstalled_Visible = !boolStatus;
                    pnlInstalled_Visible = boolStatus;
                }

                // Everything below runs only while installed. The status-change block runs once
                // per distinct status; the later blocks run on every poll.
                if (pnlInstalled_Visible)
                {
                    // new status do the logic
                    if (_currentVpnStatus != status)
                    {
                        try
                        {
                            // The start time is reread on every status change, and a missing or
                            // unparsable value stores the not-ready marker.
                            _dtStart = new DateTime(Int64.Parse(res[GlobalVar.OverviewPagesAttributes.VPN.connectionStartTimeTicks]));
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error($"Failed to resolve connection time:{ex}, Attributes = {resString}");
                            _dtStart = GlobalVar.VPNTimeNotReady;
                        }

                        // message
                        ReportLineEx info = null;
                        try
                        {
                            // The message attribute is JSON; when it is absent or invalid the
                            // message stays null and no warning is shown.
                            info = NewtonsoftHelper.DeserializeObject<ReportLineEx>(res[GlobalVar.OverviewPagesAttributes.VPN.messageToShow], true);
                        }
                        catch
                        {
                            Logger.Instance.Trace("No message to show: " + resString);
                        }
                        // connected
                        if (status == VPNStatus.Connected)
                        {
                            try
                            {
                                // If this parse fails, ConnectedLocation keeps its previous value
                                // and the connected text keeps showing it.
                                Location loc = NewtonsoftHelper.DeserializeObject<Location>(res[GlobalVar.OverviewPagesAttributes.VPN.connectedLocation], true);
                                ConnectedLocation = new VPNLocationModel()
                                {
                                    IsCity = true,
                                    ShowFullName = true,
                                    Slug =  loc.Slug,
                                    CityID = loc.CityID,
                                    City = loc.CityName,
                                    Country = loc.CountryName
                                };
                            }
                            catch(Exception ex)
                            {
                                Logger.Instance.Error($"Failed to get connected location: {ex}, Attributes = {resString}");
                            }

                        }
                        // connecting
                        if (status == VPNStatus.Connecting)
                        {
                            // Re-enables cancel whenever the service newly reports Connecting.
                            btnCancelConnection_Enabled = true;
                            try
                            {
                                Location loc = NewtonsoftHelper.DeserializeObject<Location>(res[GlobalVar.OverviewPagesAttributes.VPN.connectingToLocation], true);
                                ConnectingLocation = new VPNLocationModel()
                                {
                                    IsCity = true,
                                    ShowFullName = true,
                                    Slug = loc.Slug,
                                    CityID = loc.CityID,
                                    City = loc.CityName,
                                    Country = loc.CountryName
                                };
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error($"Failed to get connecting location: {ex}, Attributes = {resString}");
                            }
                        }

                        // messages 
                        pnlStatusWarning_Visible = !string.IsNullOrEmpty(info?.Text);
                        // The warning shows only for a message with non-empty text; otherwise the
                        // warning line is cleared.
                        reportWarning = string.IsNullOrEmpty(info?.Text) ? null : ReportInfoLine.ReportInfoFrom(info, null, false, true);




                        // The new status must be stored before DrawStatus, which switches on
                        // _currentVpnStatus; storing it afterwards would draw the previous status.
                        _currentVpnStatus = status;
                        DrawStatus();
                    }

                    // cancel connection button
                    if (status == VPNStatus.Connecting)
                    {
                        // Read on every poll while connecting; a missing or unparsable flag hides
                        // the cancel button, so "True" shows it and an absent key hides it.
                        bool show = false;
                        try
                        {
                            show = bool.Parse(res[GlobalVar.OverviewPagesAttributes.VPN.showCancelConnectionButton]);
                        }
                        catch
                        {
                        }
                        btnCancelConnection_Visible = show;
                    }

                    // connected time
                    if (_currentVpnStatus == status &&
                        status == VPNStatus.Connected &&
                        _dtStart == GlobalVar.VPNTimeNotReady)
                    {
                        // Retries the start time on each poll while the status stays Connected
                        // with no time yet, because the time may arrive after the status does;
                        // once it is valid, ShowConnectedPanel starts the clock.
                        try
                        {
                            _dtStart = new DateTime(Int64.Parse(res[GlobalVar.OverviewPagesAttributes.VPN.connectionStartTimeTicks]));
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error($"Failed to resolve connection time:{ex}, Attributes = {resString}");
                            _dtStart = GlobalVar.VPNTimeNotReady;
                        }

                        if (_dtStart != GlobalVar.VPNTimeNotReady)
                        {
                            ShowConnectedPanel();
                        }
                    }

                    // not allowed message
                    if (!pnlStatusWarning_Visible &&
                        _currentVpnStatus == status &&
                        status == VPNStatus.NotAllowed)
                    {
                        // message
                        ReportLineEx info = null;
                        // While the status stays NotAllowed and no warning is shown, the message
                        // is retried on each poll so a message that arrives later still appears.
                        try
                        {
                            info = NewtonsoftHelper.DeserializeObject<ReportLineEx>(res[GlobalVar.OverviewPagesAttributes.VPN.messageToShow], true);
                        }
                        catch
                        {
                            Logger.Instance.Trace("No message to show: " + resString);
                        }

                        // messages 
                        pnlStatusWarning_Visible = !string.IsNullOrEmpty(info?.Text);
                        reportWarning = string.IsNullOrEmpty(info?.Text) ? null : ReportInfoLine.ReportInfoFrom(info, null, false, true);
                    }
                }
                
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Unknown error: " + ex?.ToString());
            }
        }
        /// <summary>
        /// Clears the five state panels; the error and warning panels are left to CheckError and
        /// the message logic.
        /// </summary>
        private void HideStatusPanels()
        {
            pnlStatusConnecting_Visible = false;
            pnlStatusConnected_Visible = false;
            pnlStatusDisconnecting_Visible = false;
            pnlStatusDisconnected_Visible = false;

            pnlStatusInitializing_Visible = false;
        }

        /// <summary>
        /// Redraws the state panels for _currentVpnStatus. The clock timer is stopped first and
        /// restarted only by the Connected case, so the clock does not keep ticking in other
        /// states. CheckError runs before the switch so that an error the switch sets for
        /// InternalError is not cleared afterwards.
        /// </summary>
        private void DrawStatus()
        {
            if(_clockTimer != null)
            {
                _clockTimer.Dispose();
                _clockTimer = null;
            }

            btnConnect_Visible = true;

            CheckError();

            HideStatusPanels();

            switch (_currentVpnStatus)
            {
                case VPNStatus.Unknown:
                    pnlStatusError_Visible = true;
                    break;
                case VPNStatus.Connecting:
                    pnlStatusConnecting_Visible = true;
                    break;
                case VPNStatus.Connected:
                    pnlStatusConnected_Visible = true;
                    ShowConnectedPanel();
                    break;
                case VPNStatus.Disconnecting:

                    pnlStatusDisconnecting_Visible = true;
                    break;
                // Besides the panel, this also rebuilds the recommended location and the country
                // list from the settings policy.
                case VPNStatus.ReadyToConnect:
                    pnlStatusDisconnected_Visible = true;
                    ShowConnectionPanel();
                    break;

                // Unlike the other error states, this one supplies its own high-severity message.
                case VPNStatus.InternalError:
                    pnlStatusError_Visible = true;
                    reportError = new ReportInfoLine()
                    {
                        Severity = "High",
                        lblPreHighlighted_Text = Resx("JID_MC_MSG_VPN_INTERNAL_ERROR")
                    };
                    break;
                case VPNStatus.DurationExceeded:
                    pnlStatusInitializing_Visible = true;
                    break;
                case VPNStatus.Uninstalled:
                    // Uninstalled and NotAllowed draw no state panel; the not-installed panel and
                    // the polled warning message are what show for them.
                    break;
                case VPNStatus.NotAllowed:
                    break;
                default:
                    pnlStatusError_Visible = true;
                    break;

            }
        }

        /// <summary>
        /// Shows Connecting or Disconnecting immediately after a button press, ahead of the
        /// service. Because _currentVpnStatus now holds that value, a poll reporting the same
        /// status counts as no change: after connect, polls returning Connecting skip the
        /// status-change block and only the cancel-button logic runs until the service reports
        /// Connected.
        /// </summary>
        private void DrawInterimStatus(bool connecting)
        {
            reportError = null;
            pnlStatusError_Visible = false;
            _currentVpnStatus = connecting ? VPNStatus.Connecting : VPNStatus.Disconnecting;
            DrawStatus();
        }
        /// <summary>
        /// Manages the shared error panel. On entering an error state different from the last one,
        /// the old error line is dropped and the panel hidden; on re-entering the same error state,
        /// the panel shows again if a line is still held. For example, NotAllowed after
        /// InternalError clears the line, while any non-error state just hides the panel and keeps
        /// the line.
        /// </summary>
        private void CheckError()
        {
            if (_errorStates.Contains(_currentVpnStatus))
            {
                if(_lastErrorVpnStatus != _currentVpnStatus)
                {
                    _lastErrorVpnStatus = _currentVpnStatus;
                    reportError = null;
                    pnlStatusError_Visible = false;
                }
                else if (reportError != null)
                {
                    pnlStatusError_Visible = true;
                }
            }
            else
            {
                pnlStatusError_Visible = false;
            }
        }
        /// <summary>
        /// Called when ready to connect: loads the settings policy, sets the recommended location
        /// and how-to URL, and resets the picker to the full country list.
        /// </summary>
        public void ShowConnectionPanel()
        {
            FeaturesDataAccess da = new FeaturesDataAccess();
            VPNSettingsPolicyPacket vpnSettings = da.GetVPNSettingsPolicyPacket(FeatureType.VPNFeature);
            _howToUse = vpnSettings.HowDoIUseTheVPNUrl;
            RecommendedLocation = new VPNLocationModel()
            {
                IsCity = true,
                ShowFullName = true,
                Slug = vpnSettings.RecommendedLocation.Slug,
                City = vpnSettings.RecommendedLocation.CityName,
                CityID = vpnSettings.RecommendedLocation.CityID,
                Country = vpnSettings.RecommendedLocation.CountryName
            };

            _countriesCities = vpnSettings.CountriesCities;
            ShowCountries();
        }
        /// <summary>
        /// Country rows use CityID -1 and IsCity false to mark them as countries; search is
        /// re-enabled and its text cleared. Setting the text through the property reruns
        /// UpdateSearch only if it was non-empty, which calls back here once; the second time the
        /// text is already empty and the setter does nothing.
        /// </summary>
        private void ShowCountries()
        {
            listLocations = _countriesCities.Select(c => new VPNLocationModel()
            {
                IsCity = false,
                Slug = c.Slug,
                CityID = -1,
                Country = c.CountryName
            }).ToList();
            txtSearch_Enabled = true;
            txtSearch_Text = "";
        }

        /// <summary>
        /// Only an exactly empty string restores the country list. Otherwise matching is a
        /// case-insensitive substring test on country names and on each country's city names, with
        /// matching countries listed before matching cities; a text matching two countries and
        /// three cities yields five rows, countries first.
        /// </summary>
        private void UpdateSearch()
        {
            if (txtSearch_Text == string.Empty)
            {
                ShowCountries();
                return;
            }

            List<VPNLocationModel> list = new List<VPNLocationModel>();
            var countryList =  _countriesCities
                .Where(c => c.CountryName.ToLower().Contains(txtSearch_Text.ToLower()))
                .Select(c => new VPNLocationModel()
                {
                    IsCity = false,
                    Slug = c.Slug,
                    CityID = -1,
                    Country = c.CountryName
                })
                .ToList();

            var cityList = listLocations = _countriesCities.SelectMany(cc =>
                        cc.CityNames.Where(c => c.CityName.ToLower().Contains(txtSearch_Text.ToLower()))
                        .Select(city => new VPNLocationModel()
                        {
                            IsCity = true,
                            Slug = city.Slug,
                            City = city.CityName,
                            CityID = city.CityID,
                            Country = city.CountryName
                        })).ToList();


            list.AddRange(countryList);
            list.AddRange(cityList);

            listLocations = list;

        }


        /// <summary>
        /// Draws the extras for the connected state: reloads the how-to URL and restarts the clock.
        /// Without a known start time the clock stays hidden; otherwise it updates at once and then
        /// every second from a timer with no initial delay.
        /// </summary>
        private void ShowConnectedPanel()
        {
            FeaturesDataAccess da = new FeaturesDataAccess();
            VPNSettingsPolicyPacket vpnSettings = da.GetVPNSettingsPolicyPacket(FeatureType.VPNFeature);
            _howToUse = vpnSettings.HowDoIUseTheVPNUrl;

            if (_clockTimer != null)
            {
                _clockTimer.Dispose();
                _clockTimer = null;
            }

            if (_dtStart == GlobalVar.VPNTimeNotReady)
            {
                lblClock_Visible = false;
            }
            else
            {
                UpdateClock();
                _clockTimer = new Timer(new TimerCallback((state) =>
                {
                    UpdateClock();
                }), null, 0, 1000);
            }
        }
        /// <summary>
        /// Elapsed time runs from _dtStart to the local current time; any failure hides the label
        /// instead of showing a value.
        /// </summary>
        private void UpdateClock()
        {
            try
            {
                double seconds = (DateTime.Now - _dtStart).TotalSeconds;
                lblClock_Text = GetTimeDisplay(seconds);
                lblClock_Visible = true;
            }
            catch
            {
                lblClock_Visible = false;
            }
        }

        /// <summary>
        /// Stops polling and the clock while the page is hidden; PrepareToShow starts polling
        /// again.
        /// </summary>
        public override void PrepareToHide()
        {
            if (_refreshTimer != null)
            {
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }
            if (_clockTimer != null)
            {
                _clockTimer.Dispose();
                _clockTimer = null;
            }
        }

        /// <summary>
        /// Replaces the picker with the cities of the first country whose slug matches, tagging
        /// each with the clicked country's name. If no country matches, First throws and the catch
        /// keeps the current list. The search text is cleared through the backing field so
        /// UpdateSearch does not swap the city list back to countries, and search stays disabled
        /// until BackToCountriesExecute.
        /// </summary>
        private void SelectCountryExecute(VPNLocationModel country)
        {
            try
            {
                listLocations = _countriesCities.First(l => l.Slug == country.Slug).CityNames.Select(
                    cc => new VPNLocationModel()
                    {
                        IsCity = true,
                        Slug = cc.Slug,
                        CityID = cc.CityID,
                        City = cc.CityName,
                        Country = country.Country
                    })
                    .ToList();

                _txtSearch_Text = "";
                NotifyPropertyChanged("txtSearch_Text");
                txtSearch_Enabled = false;
            }
            catch
            {

            }

        }


        private void ConnectOtherExecute(VPNLocationModel location)
        {
            ConnectExecute(location);
        }


        /// <summary>
        /// Copies the chosen location into ConnectingLocation, shows the interim Connecting state,
        /// and hides the connect and cancel buttons before sending the request on a background
        /// task. A country choice is sent with CityID -1 and no city name. When the service returns
        /// a failed result, the connect button and an error line are shown; success is left for the
        /// poll to pick up.
        /// </summary>
        private void ConnectExecute(VPNLocationModel location)
        {
            btnCancelConnection_Enabled = true;
            btnCancelConnection_Visible = false;
            ConnectingLocation = new VPNLocationModel()
            {
                IsCity = true,
                ShowFullName = true,
                Slug = location.Slug,
                CityID = location.CityID,
                City = location.City,
                Country = location.Country
            };
            DrawInterimStatus(true);
            btnConnect_Visible = false;

            Task.Run(() =>
            {
                FeaturesDataAccess bp = new FeaturesDataAccess();

                string guid = Guid.NewGuid().ToString();
                VPNScanRequestPacket vpnScanRequestPacket = new VPNScanRequestPacket(Protocol.RequestedByManagementConsole, guid);
                vpnScanRequestPacket.Location = new Location()
                {
                    Slug = location.Slug,
                    CityID = location.IsCity ? location.CityID : -1,
                    CityName = location.IsCity ? location.City : null,
                    CountryName = location.Country
                };

                ReportLineEx reportLineEx = bp.ScanNowSync(FeatureType.VPNFeature, guid, vpnScanRequestPacket.ToJson());
                if (!reportLineEx.ResultOk)
                {
                    btnConnect_Visible = true;
                    reportError = ReportInfoLine.ReportInfoFrom(reportLineEx, null, false, true);
                    pnlStatusError_Visible = true;
                }
            });
        }

        /// <summary>
        /// Disables the button first so a cancel is sent at most once per attempt, then sends the
        /// cancel operation to the VPN feature.
        /// </summary>
        private void CancelConnectionExecute()
        {
            btnCancelConnection_Enabled = false;
            FeaturesDataAccess da = new FeaturesDataAccess();
            OperationPacket op = new OperationPacket();
            op.operarionID = OperationPacket.OperationID.CancelVPNConnectAttempt;
            da.ExecuteOperation(FeatureType.VPNFeature, op.ToJson());
        }
        /// <summary>
        /// Shows Disconnecting at once, then asks the service to stop on a background task; when
        /// that call returns false, the connect button is shown again.
        /// </summary>
        private void DisconnectExecute()
        {
            DrawInterimStatus(false);
            btnConnect_Visible = false;
            Task.Run(() =>
            {
                FeaturesDataAccess bp = new FeaturesDataAccess();
                if (!bp.CancelScanNow(FeatureType.VPNFeature, Guid.NewGuid().ToString()))
                {
                    btnConnect_Visible = true;
                }

            });
        }
        #endregion

        #region help methods
        /// <summary>
        /// Rounds to whole seconds and formats hours:minutes:seconds using total hours, so hours
        /// can exceed 23: 3725.4 gives 01:02:05 and 90000 gives 25:00:00.
        /// </summary>
        private string GetTimeDisplay(double seconds)
        {
            int totalSeconds = Convert.ToInt32(seconds);
            TimeSpan timeSpan = new TimeSpan(0, 0, totalSeconds);
            return String.Format("{0:00}:{1:00}:{2:00}", (int)timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds);
        }
        #endregion

         /// <summary>
         /// Returns the picker from a country's city list to all countries and re-enables search.
         /// </summary>
         void BackToCountriesExecute()
        {
            ShowCountries();
        }

        /// <summary>
        /// Does nothing until a settings policy has supplied the URL.
        /// </summary>
        void HowToUseExecute()
        {
            if (_howToUse == null)
                return;

            CommonHelper.OpenURLAsLoggedUser(_howToUse);
        }


    }
}
