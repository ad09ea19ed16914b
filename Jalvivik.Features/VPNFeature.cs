/*
 * Connects the host's feature framework to a separately installed VPN app through the static
 * VPNManager, and runs an optional Wi-Fi detector for "Wi-Fi protection". OnStart loads or creates
 * the settings JSON file and checks that the app and its IPC libraries exist. It then starts
 * VPNManager with three callbacks and records environment facts that later checks use. Settings
 * and trusted networks are stored as JSON files under the VPN folder and exchanged as packets
 * through GetPolicies and SetPolicies. After OnStart, SetPolicies is the only code that replaces
 * the in-memory settings packet, so location callbacks and SetProtectionStatus clone it and route
 * the changes through it. GetStatistics, OnSchedulerNotify and ScanNowSync poll and drive the VPN
 * status, with shared fields guarded by lock(this) and the detector handles by _wifiObjectLocker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Jalvivik.Common;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.VPN;
using static Jalvivik.Common.Marshaling;
using Constants = Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.Features;

public class VPNFeature : BaseFeature
{
	/// <summary>
	/// OnStart sets this true only when the VPN app and its IPC libraries are both found. If they
	/// are missing at startup, GetStatistics later uses the false value to start VPNManager once,
	/// after the app appears, and then sets it true itself.
	/// </summary>
	private bool _vpnManageStartFunctionInvoked;

	/// <summary>
	/// Set under the lock at the very end of a successful OnStart. OnSchedulerNotify returns
	/// immediately while it is false, so timer ticks that arrive during startup, or after a failed
	/// start, do nothing.
	/// </summary>
	private bool _onStartCompleted;

	/// <summary>
	/// Result of the .NET Framework 4.8 check made once in OnStart. It is published in the overview
	/// data as the netFrameworkMeet attribute.
	/// </summary>
	private bool _netFramework4_8_Installed;

	/// <summary>
	/// Null until SetPolicies first receives a settings policy, which seeds it from the current
	/// packet. After that it holds the Wi-Fi protection flag as it was before each update, so
	/// off-to-on and on-to-off changes can be told apart.
	/// </summary>
	private bool? _wifiProtectionEnabledBefore;

	/// <summary>
	/// Whether the Windows WLAN service is installed, checked once in OnStart.
	/// WifiDetectorFeatureConditionsMet requires it, so a machine without the service never starts
	/// the Wi-Fi detector.
	/// </summary>
	private bool _WlanSvcInstalled;

	/// <summary>
	/// Set when StartWifiDetector returns a zero handle. ControlWifiDetector only tries a start
	/// while this is false, so once a start has failed no retry is made and the flag stays true. It
	/// also suppresses the enable-protection warning in GetWarnings.
	/// </summary>
	private bool _wifiInitFailed;

	/// <summary>
	/// Set only on the OnStart path just before VPNManager.Start. OnStop calls VPNManager.Stop only
	/// when this is true. The deferred start in GetStatistics does not set it.
	/// </summary>
	private bool _vpnManagerStartInvoked;

	/// <summary>
	/// Limits the installed-app check in GetStatistics to once per minute. Because it starts at
	/// construction time, the first such check happens in the first GetStatistics call made a
	/// minute or more after the feature was created.
	/// </summary>
	private DateTime _lastVPNInstalledCheckTime = DateTime.Now;

	/// <summary>
	/// Number of one-minute ticks on which missing location assets were requested. The &lt;= 4 test
	/// in OnSchedulerNotify allows requests while it is 0 through 4, which is five ticks in all.
	/// </summary>
	private int _locationsRetrievedCount;

	/// <summary>
	/// True while a connect attempt is in progress and the UI may offer to cancel it. ScanNowSync
	/// sets it, and GetStatistics clears it whenever the status is not Connecting.
	/// </summary>
	private bool _showCancelConnectionButton;

	/// <summary>
	/// Makes SDKTypes__OnVPNReadyForFirstTime submit the active Wi-Fi connections request at most
	/// once per feature instance.
	/// </summary>
	private bool _requestWifiConnectinosOnVPNStatusChangeDone;

	/// <summary>
	/// Windows 24H2-or-later flag set in OnStart. It gates the location-services check, the
	/// location warning and the registry monitor.
	/// </summary>
	private bool _win24H2OrAbove;

	/// <summary>
	/// Path of TrustedNetworks.json under the VPN Databases folder. It stays empty until OnStart
	/// assigns it.
	/// </summary>
	private string _vpnDBPath = "";

	/// <summary>
	/// Path of Settings.json under the same folder. OnStart reads it or creates it, and SetPolicies
	/// overwrites it with every settings policy.
	/// </summary>
	private string _vpnSettingsPath = "";

	/// <summary>
	/// Current VPN settings, including the WIFIDetectorEnabled flag and the location lists.
	/// SetPolicies replaces it as a whole under lock(this), and readers take the same lock.
	/// </summary>
	private Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket _vpnSettingsPolicyPacket = new Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket();

	/// <summary>
	/// Static message shown in the overview, starting with empty text and severity None. It changes
	/// only through the MessageToShow setter.
	/// </summary>
	private static ReportLineEx _messageToShow = new ReportLineEx
	{
		Text = "",
		Severity = ReportSeverity.None
	};

	/// <summary>
	/// JSON form of _messageToShow, kept in step by the setter so each statistics poll can return
	/// it without serializing again.
	/// </summary>
	private static string _messageToShowJson = Jalvivik.Common.NewtonsoftHelper.SerializesObject(_messageToShow);

	/// <summary>
	/// Lock object that guards the native detector handles _wifiDetector and _lanDetector,
	/// separately from lock(this).
	/// </summary>
	private object _wifiObjectLocker = new object();

	/// <summary>
	/// Native Wi-Fi detector handle from NetDetector. Zero means not running. It is changed only
	/// under _wifiObjectLocker.
	/// </summary>
	private nint _wifiDetector = IntPtr.Zero;

	/// <summary>
	/// Native LAN detector handle. OnStop stops it and zeroes it when it is non-zero.
	/// </summary>
	private nint _lanDetector = IntPtr.Zero;

	/// <summary>
	/// Static last reported status. GetStatistics uses it to log changes and to notice the
	/// NotInstalled-to-installed transition.
	/// </summary>
	private static VPNStatus _lastVpnStatus = VPNStatus.Unknown;

	/// <summary>
	/// JSON of an empty Location, computed once. It is sent in the overview for the connected and
	/// connecting locations whenever the status does not match.
	/// </summary>
	private string _emptyLocation = Jalvivik.Common.NewtonsoftHelper.SerializesObject(new Jalvivik.ObjectModule.VPN.Location());

	/// <summary>
	/// Watches the Windows location-consent registry value. It is created only on 24H2 or later and
	/// is null otherwise, which OnStop checks.
	/// </summary>
	private MonitorRegistry _monitorRegistry;

	/// <summary>
	/// Makes the license-expired logout and disconnect in OnSchedulerNotify run only once per
	/// feature instance.
	/// </summary>
	private bool _onExpiredDisconnctedDone;

	public bool NetFramework4_8_Installed
	{
		get
		{
			lock (this)
			{
				return _netFramework4_8_Installed;
			}
		}
	}

	/// <summary>
	/// Returns a separate string instance made under the same lock as the setter, so a reader never
	/// sees a half-updated pair.
	/// </summary>
	public string MessageToShowJson
	{
		get
		{
			lock (this)
			{
				return string.Copy(_messageToShowJson);
			}
		}
	}

	/// <summary>
	/// Write-only. A null value is ignored. The message is re-serialized only when the text or
	/// severity differs, and the stored object is deserialized back from that JSON, so it never
	/// shares an instance with the caller's object.
	/// </summary>
	public ReportLineEx MessageToShow
	{
		set
		{
			if (value == null)
			{
				return;
			}
			lock (this)
			{
				if (_messageToShow.Text != value.Text || _messageToShow.Severity != value.Severity)
				{
					_messageToShowJson = Jalvivik.Common.NewtonsoftHelper.SerializesObject(value);
					_messageToShow = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<ReportLineEx>(_messageToShowJson);
				}
			}
		}
	}

	public bool ShowCancelConnectionButton
	{
		get
		{
			lock (this)
			{
				return _showCancelConnectionButton;
			}
		}
		set
		{
			lock (this)
			{
				_showCancelConnectionButton = value;
			}
		}
	}

	/// <summary>
	/// Adds VPNHelper.ResolveAssembly to AppDomain.AssemblyResolve, which the runtime raises when
	/// normal probing cannot load an assembly. Each construction adds one more subscription.
	/// </summary>
	private static void _registerToResolveEventHandler()
	{
		AppDomain.CurrentDomain.AssemblyResolve += VPNHelper.ResolveAssembly;
	}

	public VPNFeature()
	{
		_registerToResolveEventHandler();
	}

	/// <summary>
	/// Ensures the user is logged into the VPN app. It starts the app headless ("noUI", 5) if
	/// needed, refreshes the status, and returns true at once if already logged in. Otherwise it
	/// checks entitlement and then logs in. Each failing step logs and returns false, so a false
	/// result does not say which step failed except through the log.
	/// </summary>
	public bool LoginVPN()
	{
		if (!VPNManager.IsRunning && !VPNManager.Run("noUI", 5))
		{
			Logger.Instance.Warn($"{_featureType} LoginVPN: Run VPN failed.");
			return false;
		}
		if (!VPNManager.GetCurrentStatus())
		{
			Logger.Instance.Warn($"{_featureType} LoginVPN: GetCurrentStatus failed.");
			return false;
		}
		if (VPNManager.IsUserLogged)
		{
			Logger.Instance.Trace($"{_featureType} LoginVPN: User is already logged.");
			return true;
		}
		string reason;
		if (!IsEntitled("", out reason))
		{
			Logger.Instance.Error($"{_featureType} LoginVPN: Not Entitled, err:{reason}");
			return false;
		}
		string loginError;
		if (!VPNManager.Login(out loginError))
		{
			Logger.Instance.Error($"{_featureType} LoginVPN: Login failed, err:{loginError}");
			return false;
		}
		Logger.Instance.Trace($"{_featureType} LoginVPN: Login Succeeded.");
		return true;
	}

	/// <summary>
	/// Cancelling is allowed only from the Connecting status, read fresh from GetCurrentStatus. The
	/// cancel itself runs on a task registered with AddIPCTask so OnStop can collect it through
	/// GetIPCTasks. A true result means the cancel was started, not that it finished.
	/// </summary>
	public bool CancelVPNConnectAttempt()
	{
		if (!VPNManager.GetCurrentStatus())
		{
			Logger.Instance.Error($"{_featureType} CancelVPNConnectAttempt: GetCurrentStatus failed.");
			return false;
		}
		if (VPNManager.VpnStatus != VPNStatus.Connecting)
		{
			Logger.Instance.Error($"{_featureType} CancelVPNConnectAttempt: VPN is not in Connecting status, current status:{VPNManager.VpnStatus}");
			return false;
		}
		Task task = new Task(delegate
		{
			VPNManager.CancelVPNConnectAttempt();
		});
		task.Start();
		Thread.Sleep(25);
		VPNManager.AddIPCTask(task);
		Logger.Instance.Trace($"{_featureType} CancelVPNConnectAttempt: Disconnect completed");
		return true;
	}

	/// <summary>
	/// Fetches the recommended location in the background and, only when it differs, pushes a
	/// settings update through SetPolicies. The method returns true once the task is started, and
	/// false only if starting it throws. The task's result is not reported back.
	/// </summary>
	public bool OnNewConnectionRefreshRecommendedLocation()
	{
		Logger.Instance.Trace($"{_featureType} OnNewConnectionRefreshRecommendedLocation invoked.");
		try
		{
			Task task = new Task(delegate
			{
				if (VPNManager.FetchRecommendedLocation())
				{
					Jalvivik.ObjectModule.VPN.Location location = new Jalvivik.ObjectModule.VPN.Location();
					// The SDK's recommended location fields are read under VpnManagerLocker so the
					// four values come from one consistent snapshot.
					lock (VPNManager.VpnManagerLocker)
					{
						location = new Jalvivik.ObjectModule.VPN.Location
						{
							Slug = VPNManager.SDKTypes._recommendedLocation.CountrySlug,
							CountryName = VPNManager.SDKTypes._recommendedLocation.Country.Name,
							CityName = VPNManager.SDKTypes._recommendedLocation.City.Name,
							CityID = VPNManager.SDKTypes._recommendedLocation.City.Id
						};
					}
					lock (this)
					{
						// The location counts as changed when any one of slug, country name, city
						// name or city ID differs from the current settings packet.
						if (_vpnSettingsPolicyPacket.RecommendedLocation.Slug != location.Slug || _vpnSettingsPolicyPacket.RecommendedLocation.CountryName != location.CountryName || _vpnSettingsPolicyPacket.RecommendedLocation.CityName != location.CityName || _vpnSettingsPolicyPacket.RecommendedLocation.CityID != location.CityID)
						{
							Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket settingsPacket = new Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket();
							lock (this)
							{
								// The settings packet is cloned through its JSON form, so the live
								// packet is untouched until SetPolicies swaps in the new one and
								// also writes Settings.json.
								settingsPacket = new Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket(((Jalvivik.ObjectModule.GenericPacket)_vpnSettingsPolicyPacket.Clone()).ToJson());
								settingsPacket.RecommendedLocation = location;
							}
							Logger.Instance.Trace($"{_featureType} OnNewConnectionRefreshRecommendedLocation - Calling SetPolicies with new recommendedLocation:{Jalvivik.Common.NewtonsoftHelper.SerializesObject(location)}");
							SetPolicies(new List<string> { settingsPacket.ToJson() });
						}
					}
				}
			});
			task.Start();
			Thread.Sleep(50);
			VPNManager.AddIPCTask(task);
		}
		catch (Exception ex)
		{
			Logger.Instance.Error($"{_featureType} OnNewConnectionRefreshRecommendedLocation Error:{ex.Message}", true);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Builds the trusted-networks policy packet. It reads TrustedNetworks.json, clears every
	/// curentllyConnected flag, and sets the flag on entries whose ID is among the active Wi-Fi
	/// connections. It then sorts the entries newest storeTime first and adds the network
	/// categories. For example, if file entries A (storeTime 1) and B (storeTime 3) exist and the
	/// active IDs are ["B"], the result is B (connected) followed by A.
	/// </summary>
	private string _getTrustedNetworks()
	{
		GenericPacket genericPacket = new GenericPacket();
		genericPacket.Set(Constants.VPN.Type, Constants.VPN.SubTypeTrustedNetworks, Constants.VPN.VPNPoliciesChannelID);
		try
		{
			string networksJson = string.Empty;
			// If the file is missing or cannot be read, networksJson stays empty and the else
			// branch stores an empty JSON list.
			if (File.Exists(_vpnDBPath))
			{
				try
				{
					networksJson = File.ReadAllText(_vpnDBPath);
				}
				catch
				{
				}
			}
			if (!string.IsNullOrEmpty(networksJson))
			{
				try
				{
					// If parsing or any later step throws, the inner catch leaves networksJson
					// holding the raw file text, and that text is stored unchanged.
					List<TrustedNetworkItem> networks = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<TrustedNetworkItem>>(networksJson);
					foreach (TrustedNetworkItem item in networks)
					{
						item.curentllyConnected = false;
					}
					bool protectionEnabled = false;
					lock (this)
					{
						protectionEnabled = _vpnSettingsPolicyPacket.WIFIDetectorEnabled;
					}
					// With protection on but the detector query failing, the list keeps all flags
					// false, the same result as the !protectionEnabled branch.
					if (protectionEnabled && NetDetector.GetActiveWifiConnectionsEx(out var connections))
					{
						if (!string.IsNullOrEmpty(connections))
						{
							List<string> ids = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<string>>(connections);
							if (ids?.Count > 0)
							{
								List<TrustedNetworkItem> connectedNetworks = (from x in networks
									where ids.Where((string y) => y == x.ID).Any()
									select x).ToList();
								if (connectedNetworks?.Count > 0)
								{
									foreach (TrustedNetworkItem connectedNetwork in connectedNetworks)
									{
										Logger.Instance.Trace("_getTrustedNetworks - Network ID:" + connectedNetwork.ID + " is currentlly connected.");
										connectedNetwork.curentllyConnected = true;
									}
								}
							}
						}
					}
					else if (!protectionEnabled)
					{
						networks.ForEach(delegate(TrustedNetworkItem x)
						{
							x.curentllyConnected = false;
						});
					}
					networks = (from x in networks
						orderby x.storeTime descending
						select x).ToList();
					networksJson = Jalvivik.Common.NewtonsoftHelper.SerializesObject(networks);
				}
				catch
				{
				}
				// The trusted networks are stored under the SubTypeTrustedNetworks key of the same
				// packet.
				genericPacket.Store(Constants.VPN.SubTypeTrustedNetworks, networksJson);
			}
			else
			{
				genericPacket.Store(Constants.VPN.SubTypeTrustedNetworks, Jalvivik.Common.NewtonsoftHelper.SerializesObject(new List<TrustedNetworkItem>()));
			}
			// Network categories are added in both branches, even when no trusted networks are
			// stored.
			Dictionary<NetworkCategoryType, string> networkCategories = VPNHelper.GetNetworkCategories();
			genericPacket.Store(Constants.VPN.SubTypeNetworkCategories, Jalvivik.Common.NewtonsoftHelper.SerializesObject(networkCategories));
		}
		catch (Exception ex)
		{
			// Any outer failure is logged, and whatever was stored so far is still returned as the
			// packet JSON.
			Logger.Instance.Error("_getTrustedNetworks Error:" + ex.Message, true);
		}
		return genericPacket.ToJson();
	}

	/// <summary>
	/// Overwrites TrustedNetworks.json with the given content as is, without parsing it. It returns
	/// false only when the write throws.
	/// </summary>
	private bool _setTrustedNetworks(string content)
	{
		try
		{
			File.WriteAllText(_vpnDBPath, content);
			return true;
		}
		catch (Exception ex)
		{
			Logger.Instance.Error("_setTrustedNetworks Error:" + ex.Message, true);
		}
		return false;
	}

	/// <summary>
	/// Combines entitlement, VPNHelper.VPNConnectDisconnectConditionMet for the current status, and
	/// the WLAN service flag. It then requires WIFIDetectorEnabled to be true, or false when
	/// forProtectionDisabledIPM is set, which GetWarnings uses to detect an eligible machine with
	/// protection off. The "by" string only labels the log line, and LogResult false writes at
	/// LogTag._NULL.
	/// </summary>
	public bool WifiDetectorFeatureConditionsMet(string by, bool forProtectionDisabledIPM = false, bool LogResult = true)
	{
		bool flag = IsEntitled($"{_productType}:{_featureType}_WifiDetectorFeatureConditionsMet", out var _);
		bool flag2 = flag && VPNHelper.VPNConnectDisconnectConditionMet(VPNManager.VpnStatus) && _WlanSvcInstalled;
		lock (this)
		{
			flag2 = ((!forProtectionDisabledIPM) ? (flag2 && _vpnSettingsPolicyPacket.WIFIDetectorEnabled) : (flag2 && !_vpnSettingsPolicyPacket.WIFIDetectorEnabled));
		}
		// flag3 is fixed at true, so the returned value equals flag2.
		bool flag3 = true;
		LogTag tag = (LogResult ? ((flag2 & flag3) ? LogTag.Trace : LogTag.Warning) : LogTag._NULL);
		Logger.Instance.Write(tag, $"VPNFeature WifiDetectorFeatureConditionsMet {by} , Final Result: {((flag2 & flag3) ? "Yes" : "No")}, Conditions: isEntitled:{flag}, VPNManager.Installed:{VPNManager.Installed}, VPNManager.VpnStatus:{VPNManager.VpnStatus}, _vpnSettingsPolicyPacket.WIFIDetectorEnabled:{_vpnSettingsPolicyPacket.WIFIDetectorEnabled}, _WlanSvcInstalled:{_WlanSvcInstalled}, c1:{flag2}, c2:{flag3}");
		return flag2 & flag3;
	}

	/// <summary>
	/// Makes the Wi-Fi detector match the current conditions. A running detector is stopped when
	/// the conditions fail. A stopped one is started when they hold and no earlier start failed.
	/// The conditions are evaluated before taking _wifiObjectLocker, so the state can change
	/// between the check and the start or stop.
	/// </summary>
	private void ControlWifiDetector(string by)
	{
		bool conditionsMet = WifiDetectorFeatureConditionsMet("ControlWifiDetector-" + by);
		lock (_wifiObjectLocker)
		{
			if (_wifiDetector != IntPtr.Zero)
			{
				if (!conditionsMet)
				{
					Logger.Instance.Warn("VPNFeature " + by + " - Will stop the Wi-Fi Detector.");
					NetDetector.StopWifiDetector(_wifiDetector);
					_wifiDetector = IntPtr.Zero;
				}
			}
			else if (!_wifiInitFailed && conditionsMet)
			{
				Logger.Instance.Warn("VPNFeature " + by + " - Will start the Wi-Fi Detector.");
				_wifiDetector = NetDetector.StartWifiDetector();
				_wifiInitFailed = _wifiDetector == IntPtr.Zero;
			}
		}
	}

	/// <summary>
	/// While the disconnect runs, ForcedVpnStatus makes GetStatistics report Cancelling. After a
	/// status refresh it is reset to Unknown so real statuses show again. The result is the outcome
	/// of VPNManager.Disconnect.
	/// </summary>
	public override bool CancelScanNow(string channelid)
	{
		VPNManager.ForcedVpnStatus = VPNStatus.Cancelling;
		EventsMgr2.PushProductEvent(_productType, EventComponentID.EventComponentIDIPM, EventFeatureID.VPN, VPNEvent.UserClickedDisConnectButton.ToString());
		bool result = VPNManager.Disconnect();
		VPNManager.GetCurrentStatus();
		VPNManager.ForcedVpnStatus = VPNStatus.Unknown;
		return result;
	}

	public override List<string> GetFullReport(string data)
	{
		return Jalvivik.DAL.VPNDal.GetFullReport(data);
	}

	/// <summary>
	/// A null request list returns both policies, trusted networks first and then settings.
	/// Otherwise only the named subtypes are returned, and an empty request list gives an empty
	/// result.
	/// </summary>
	public override List<string> GetPolicies(List<string> requestedPolicies)
	{
		List<string> list = new List<string>();
		lock (this)
		{
			if (requestedPolicies == null || requestedPolicies.Contains(Constants.VPN.SubTypeTrustedNetworks))
			{
				list.Add(_getTrustedNetworks());
			}
			if (requestedPolicies == null || requestedPolicies.Contains(Constants.VPN.SubTypeVPNSettings))
			{
				list.Add(_vpnSettingsPolicyPacket.ToJson());
			}
		}
		return list;
	}

	public override string GetProtectionStatus()
	{
		lock (this)
		{
			// Protection status reflects only the WIFIDetectorEnabled setting, not whether the VPN
			// is connected.
			return _vpnSettingsPolicyPacket.WIFIDetectorEnabled ? global::Jalvivik.ObjectModule.Protection.On : global::Jalvivik.ObjectModule.Protection.Off;
		}
	}

	/// <summary>
	/// Only the Device type is answered. Any other type gets a default FeatureStatistics. The
	/// method resolves an effective status from the installed check, the async status refresh,
	/// ForcedVpnStatus and the init-pipe flag. It picks a message (expiration, NotReady or none)
	/// and publishes it all as one JSON dictionary in OverviewData. Exceptions are logged, and
	/// whatever was filled so far is returned.
	/// </summary>
	public override FeatureStatistics GetStatistics(string type, string data)
	{
		FeatureStatistics featureStatistics = new FeatureStatistics();
		try
		{
			if (type == GlobalVar.Device)
			{
				featureStatistics.Type = FeatureType.VPNFeature;
				featureStatistics.LastUpdateTime = DateTime.MinValue;
				featureStatistics.LastSecureTime = DateTime.MinValue;
				featureStatistics.Status = IsSecured();
				featureStatistics.OverviewData = new List<string>();
				// A disabled feature is reported as secured under UnknownFeature, with empty
				// overview data.
				if (IsDisabled())
				{
					featureStatistics.Status = new FeatureStatus(secured: true, FeatureType.UnknownFeature);
					return featureStatistics;
				}
				bool showCancelButton = false;
				VPNStatus vPNStatus = VPNManager.VpnStatus;
				bool checkVpn = false;
				lock (this)
				{
					TimeSpan timeSpan = DateTime.Now - _lastVPNInstalledCheckTime;
					// The assignment inside the condition records whether a minute has passed and,
					// if so, restarts the one-minute window. Only one caller per minute does the
					// installed check.
					if (checkVpn = timeSpan.TotalMinutes >= 1.0)
					{
						_lastVPNInstalledCheckTime = DateTime.Now;
					}
				}
				bool statusResolved = false;
				if (checkVpn)
				{
					// The app counts as installed only if both the app and its IPC libraries are
					// present. If either is missing, the shared status is forced to NotInstalled
					// and later checks are skipped.
					bool vpnAppInstalled = CommonHelper.IsBrandPureVPNInstalled() && CommonHelper.IsBrandPureVPNIPCLibrariesAvailable(logIt: true);
					if (!vpnAppInstalled)
					{
						vPNStatus = (VPNManager.VpnStatus = VPNStatus.NotInstalled);
						statusResolved = true;
					}
					else
					{
						lock (this)
						{
							// When the app appears after a startup that did not start VPNManager,
							// VPNManager is started once. The status is set to NotReady meanwhile,
							// and the flag set here keeps it from happening twice.
							if (_lastVpnStatus == VPNStatus.NotInstalled && vpnAppInstalled && !_vpnManageStartFunctionInvoked)
							{
								Logger.Instance.Warn($"{_featureType} GetStatistics - VpnStatus changed from NotInstalled to installed and VpnManager.Start() was not invoked when service started, will invoke it now (just once)...");
								_vpnManageStartFunctionInvoked = true;
								VPNManager.RegisterToResolveEventHandler();
								vPNStatus = (VPNManager.VpnStatus = VPNStatus.NotReady);
								new Task(delegate
								{
									try
									{
										// The 5-second delay runs on the background task, so the
										// statistics call is not held up by VPNManager.Start.
										Thread.Sleep(5000);
										Logger.Instance.Warn($"{_featureType} GetStatistics - Invoking VPNManager.Start() now...");
										VPNManager.Start(SDKTypes__LocationModelsRetrieved, SDKTypes__IPCInitializationCompleted, SDKTypes__OnVPNReadyForFirstTime);
									}
									catch (Exception ex)
									{
										Logger.Instance.Error($"{_featureType} GetStatistics - VPNManager.Start Error:{ex.Message}", ex, true);
									}
								}).Start();
								Thread.Sleep(100);
								statusResolved = true;
							}
						}
					}
				}
				if (!statusResolved)
				{
					// A status refresh is requested with a 1000 ms timeout unless the status is
					// one VPNHelper treats as bad. Its errors are ignored, and the value used
					// below is still the one read earlier.
					if (!VPNHelper.IsBadVPNStatus(vPNStatus))
					{
						try
						{
							VPNManager.GetCurrentStatusAsync(1000.0);
						}
						catch
						{
						}
					}
					// A forced status from CancelScanNow or ScanNowSync overrides the reported
					// status while that operation runs.
					if (VPNManager.ForcedVpnStatus != VPNStatus.Unknown)
					{
						vPNStatus = VPNManager.ForcedVpnStatus;
					}
					if (vPNStatus == VPNStatus.Connecting)
					{
						showCancelButton = ShowCancelConnectionButton;
					}
					else
					{
						ShowCancelConnectionButton = false;
					}
					ReportLineEx reportLineEx = new ReportLineEx();
					// The expiration message wins when the license is close enough to expiry. Zero
					// or fewer days gives an expired notification at High severity, and more days
					// give a near-expiration one at Medium. For example, with days = 5 the Medium
					// near-expiration text is used.
					if (Jalvivik.Gateway.Entitlement.EntitlementMgr.GetDaysToExpiration(_productType, _entitlementComp, out var days, out var sufficientlyClose) && sufficientlyClose)
					{
						ReportLineNotificationCenter reportLineNotificationCenter = null;
						if (days <= 0)
						{
							reportLineEx.Severity = ReportSeverity.High;
							reportLineNotificationCenter = NotificationBuilder.Subscription.GetExpiredNotification(_productType, _featureType, days);
						}
						else
						{
							reportLineEx.Severity = ReportSeverity.Medium;
							reportLineNotificationCenter = NotificationBuilder.Subscription.GetNearExpirationNotification(_productType, _featureType, days);
						}
						if (reportLineNotificationCenter != null)
						{
							// A period is added to the title only when it does not already end
							// with one, and then a space and the body text follow.
							reportLineEx.Text = (reportLineNotificationCenter.Title.EndsWith(".") ? reportLineNotificationCenter.Title : (reportLineNotificationCenter.Title + ".")) + " " + reportLineNotificationCenter.Text;
						}
					}
					else if (vPNStatus == VPNStatus.NotReady)
					{
						reportLineEx = new ReportLineEx
						{
							Severity = ReportSeverity.Low,
							Text = ResourceMgr.Instance.GetStringValue("JID_VPNIsNotReady")
						};
						// The Severity set in the initializer is overwritten here, so a NotReady
						// message ends up at Medium.
						reportLineEx.Severity = ReportSeverity.Medium;
					}
					else
					{
						reportLineEx.Text = "";
						reportLineEx.Severity = ReportSeverity.None;
					}
					// This applies when a near-expiration message (days > 0, Medium) was chosen
					// while the status is NotReady. In that case the not-ready text replaces the
					// expiration text. For example, with days = 5 and status NotReady, the
					// not-ready message is shown.
					if (days > 0 && sufficientlyClose && reportLineEx.Severity == ReportSeverity.Medium && vPNStatus == VPNStatus.NotReady)
					{
						reportLineEx = new ReportLineEx
						{
							Severity = ReportSeverity.Medium,
							Text = ResourceMgr.Instance.GetStringValue("JID_VPNIsNotReady")
						};
						reportLineEx.Severity = ReportSeverity.Medium;
					}
					MessageToShow = reportLineEx;
					// While the pipe is being initialized because of a user login, the UI is shown
					// Initializing with no message, overriding the message just set.
					if (VPNManager._initPipeInProgressDueToUserLogin)
					{
						vPNStatus = VPNStatus.Initializing;
						MessageToShow = new ReportLineEx
						{
							Text = "",
							Severity = ReportSeverity.None
						};
					}
				}
				lock (this)
				{
					// _lastVpnStatus also feeds the NotInstalled-to-installed check above, so it
					// must record every reported status, including forced ones.
					if (_lastVpnStatus != vPNStatus)
					{
						Logger.Instance.Trace($"{_featureType} GetStatistics - VPN Status changed from {_lastVpnStatus} to {vPNStatus}, _initPipeInProgressDueToUserLogin:{VPNManager._initPipeInProgressDueToUserLogin}");
						_lastVpnStatus = vPNStatus;
					}
				}
				// The connection start time is sent only when Connected, otherwise the
				// GlobalVar.VPNTimeNotReady ticks are sent. The connected and connecting locations
				// are sent only in their matching status, otherwise the empty location JSON is
				// sent.
				featureStatistics.OverviewData = new List<string>
				{
					Jalvivik.Common.NewtonsoftHelper.SerializesObject(new Dictionary<string, string>
					{
						{
							GlobalVar.OverviewPagesAttributes.VPN.netFrameworkMeet,
							NetFramework4_8_Installed.ToString() ?? ""
						},
						{
							GlobalVar.OverviewPagesAttributes.VPN.vpnStatus,
							vPNStatus.ToString() ?? ""
						},
						{
							GlobalVar.OverviewPagesAttributes.VPN.connectionStartTimeTicks,
							(vPNStatus != VPNStatus.Connected) ? GlobalVar.VPNTimeNotReady.Ticks.ToString() : (VPNManager.VpnConnectionTime.Ticks.ToString() ?? "")
						},
						{
							GlobalVar.OverviewPagesAttributes.VPN.connectedLocation,
							(vPNStatus != VPNStatus.Connected) ? _emptyLocation : (Jalvivik.Common.NewtonsoftHelper.SerializesObject(VPNManager.ConnectedLocation) ?? "")
						},
						{
							GlobalVar.OverviewPagesAttributes.VPN.connectingToLocation,
							(vPNStatus != VPNStatus.Connecting) ? _emptyLocation : (Jalvivik.Common.NewtonsoftHelper.SerializesObject(VPNManager.ConnectingToLocation) ?? "")
						},
						{
							GlobalVar.OverviewPagesAttributes.VPN.messageToShow,
							MessageToShowJson
						},
						{
							GlobalVar.OverviewPagesAttributes.VPN.showCancelConnectionButton,
							$"{showCancelButton}"
						}
					})
				};
			}
		}
		catch (Exception ex)
		{
			Logger.Instance.Error("Error - " + ex.Message, ex, true);
		}
		return featureStatistics;
	}

	public override List<string> IsAlerted()
	{
		return null;
	}

	/// <summary>
	/// Returns null when there is nothing to warn about. If the app is not installed, the
	/// not-installed warning is returned. Otherwise, when notifications are enabled, at most one
	/// warning is added: enable protection when the machine is eligible but protection is off, or
	/// else the location-services warning on 24H2 or later. Exceptions from these checks are
	/// swallowed.
	/// </summary>
	public override List<ReportLineNotificationCenter> GetWarnings()
	{
		List<ReportLineNotificationCenter> list = null;
		if (!IsInstalled())
		{
			if (list == null)
			{
				list = new List<ReportLineNotificationCenter>();
			}
			list.Add(NotificationBuilder.FeatureWarning.GetNotInstalledWarningNotification(_productType, _featureType));
		}
		else
		{
			if (!LocalConfig.Instance.SupportWiFiDetectorNotifications)
			{
				return list;
			}
			bool? locationServicesEnabled = true;
			// Location services are checked only on Windows 24H2 and later. On older builds
			// locationServicesEnabled stays true, so the location warning never fires.
			if (_win24H2OrAbove)
			{
				locationServicesEnabled = CommonHelper.IsLocationServicesEnabled(logIt: false);
			}
			try
			{
				// The enable-protection warning is skipped after a failed detector start, since
				// turning protection on would not start the detector.
				if (WifiDetectorFeatureConditionsMet($"{_featureType}-GetWarnings ForEnableProtectionNotification", forProtectionDisabledIPM: true, LogResult: false) && GetProtectionStatus() == Jalvivik.ObjectModule.Protection.Off)
				{
					if (!_wifiInitFailed)
					{
						if (list == null)
						{
							list = new List<ReportLineNotificationCenter>();
						}
						list.Add(NotificationBuilder.FeatureWarning.GetEnableProtectionWarningNotification(_productType, _featureType, ""));
					}
				}
				else if (WifiDetectorFeatureConditionsMet($"{_featureType}-GetWarnings For24H2EnableLocationServicesNotitication", LogResult: false) && _win24H2OrAbove && locationServicesEnabled.HasValue && !locationServicesEnabled.Value)
				{
					if (list == null)
					{
						list = new List<ReportLineNotificationCenter>();
					}
					// This warning passes the Windows location settings command, so acting on it
					// opens location settings rather than enabling protection.
					list.Add(NotificationBuilder.FeatureWarning.GetEnableProtectionWarningNotification(_productType, _featureType, GlobalVar.MicrosoftSettingsCommand.Location));
				}
			}
			catch
			{
			}
		}
		return list;
	}

	public override List<ReportLineNotificationCenter> GetTips()
	{
		return null;
	}

	public override bool IsEntitled(string data, out string reason)
	{
		return _isEntitled(data, out reason);
	}

	public override bool IsInstalled()
	{
		return VPNManager.Installed;
	}

	/// <summary>
	/// Secured means only that the VPN is currently Connected.
	/// </summary>
	public override FeatureStatus IsSecured()
	{
		return new FeatureStatus(_featureType)
		{
			IsSecured = (VPNManager.VpnStatus == VPNStatus.Connected)
		};
	}

	public override bool OnEarlyResume()
	{
		return true;
	}

	public override bool OnEntitlementStatusChange()
	{
		return true;
	}

	public override bool OnResume()
	{
		return true;
	}

	/// <summary>
	/// Timer handler that runs only after OnStart completed and while the status is not bad. Each
	/// minute it re-requests missing location assets (up to five times), refreshes the status, and
	/// once disconnects and logs out after the license expires. It also runs VPNManager.CleanHouse.
	/// Every five minutes it moves a stuck Initializing status to NotReady. Errors are logged,
	/// never thrown.
	/// </summary>
	public override void OnSchedulerNotify(RunTaskArgs args)
	{
		try
		{
			lock (this)
			{
				if (!_onStartCompleted)
				{
					return;
				}
			}
			if (VPNHelper.IsBadVPNStatus(VPNManager.VpnStatus))
			{
				return;
			}
			bool requestLocations = false;
			if (args.CBType == CBType.ONE_MIN_TIMER && VPNManager.IsRunning)
			{
				// Location requests stop after five tries or once VPNManager reports the location
				// models were refreshed.
				if (_locationsRetrievedCount <= 4 && !VPNManager.LocationModelsRefreshed)
				{
					_locationsRetrievedCount++;
					requestLocations = true;
				}
				if (VPNManager.LocationModelsReady)
				{
					VPNManager.GetCurrentStatusAsync(1000.0);
				}
				// Expiry is checked against the suite product's entitlement. The flag is set
				// before the task starts, so a slow task is not queued a second time.
				if (Jalvivik.Gateway.Entitlement.EntitlementMgr.IsExpired(ProductType.SuiteProduct, _entitlementComp) && !_onExpiredDisconnctedDone)
				{
					_onExpiredDisconnctedDone = true;
					Task task = new Task(delegate
					{
						// Logout runs before the connect-state checks, and then a connecting
						// attempt is cancelled or an established connection is dropped.
						if (VPNManager.IsUserLogged)
						{
							Logger.Instance.Fatal($"{_featureType} OnSchedulerNotify - License expired and user is logged on, logging out the user.");
							VPNManager.Logout();
						}
						if (VPNManager.VpnStatus == VPNStatus.Connecting)
						{
							Logger.Instance.Fatal($"{_featureType} OnSchedulerNotify - License expired and VPN is connecting, disabling the connection attempt.");
							VPNManager.CancelVPNConnectAttempt();
						}
						else if (VPNManager.VpnStatus == VPNStatus.Connected)
						{
							Logger.Instance.Fatal($"{_featureType} OnSchedulerNotify - License expired and VPN is connected, disconnecting the VPN.");
							VPNManager.Disconnect();
						}
					});
					task.Start();
					Thread.Sleep(50);
					VPNManager.AddIPCTask(task);
				}
			}
			else if (args.CBType == CBType.FIVE_MINS_TIMER && VPNManager.IsRunning && !VPNManager.LocationModelsReady && VPNManager.VpnStatus == VPNStatus.Initializing)
			{
				Logger.Instance.Fatal($"{_featureType} OnSchedulerNotify - {args.CBType} and Locations are not ready and VPN Status is Initializing, setting VPN Status to NotReady", true);
				VPNManager.VpnStatus = VPNStatus.NotReady;
			}
			if (!_stopped && requestLocations)
			{
				bool needCountries;
				bool needCities;
				bool needRecommendedLocation;
				// The three retrieved flags are read together under VpnManagerLocker so they form
				// one snapshot.
				lock (VPNManager.VpnManagerLocker)
				{
					needCountries = !VPNManager.SDKTypes._countiresRetrieved;
					needCities = !VPNManager.SDKTypes._citiesRetrieved;
					needRecommendedLocation = !VPNManager.SDKTypes._recommendedLocationRetrieved;
				}
				if (VPNManager.LocationModelsReady)
				{
					Logger.Instance.Warn($"{_featureType} OnSchedulerNotify - {args.CBType}, Following assets are still not refreshed: needCountries:{needCountries}, needCities:{needCities}, needRecommendedLocation:{needRecommendedLocation}.");
				}
				else
				{
					Logger.Instance.Warn($"{_featureType} OnSchedulerNotify - {args.CBType}, VPN is still not ready, Following assets are still not ready: needCountries:{needCountries}, needCities:{needCities}, needRecommendedLocation:{needRecommendedLocation}.");
				}
				// Each missing asset gets its own command object identified by a fixed string. If
				// nothing is missing, no task is created.
				List<VPNManager.SessionContextObject> list = new List<VPNManager.SessionContextObject>();
				if (needCountries)
				{
					list.Add(new VPNManager.SessionContextObject("fdaf2c24-fcfb-49a1-8f56-ab78247845f6"));
				}
				if (needCities)
				{
					list.Add(new VPNManager.SessionContextObject("a3154fa6-3f98-4ccb-b0e7-bed98c6e31e3"));
				}
				if (needRecommendedLocation)
				{
					list.Add(new VPNManager.SessionContextObject("0f9c0b3d-4e31-409b-a3cc-e669d8a10810"));
				}
				if (list.Count > 0)
				{
					Task commandsTask = new Task(delegate
					{
						// The commands are executed and then disposed on the same background task.
						// The task is registered with AddIPCTask so OnStop can wait for it.
						VPNManager.ExecuteCommands(list);
						VPNManager.Dispose(list);
					});
					commandsTask.Start();
					Thread.Sleep(50);
					VPNManager.AddIPCTask(commandsTask);
				}
			}
			// VPNManager.CleanHouse runs on every one-minute tick after OnStart, whether or not
			// locations were requested.
			if (!_stopped && args.CBType == CBType.ONE_MIN_TIMER)
			{
				VPNManager.CleanHouse();
			}
		}
		catch (Exception ex)
		{
			Logger.Instance.Error($"{_featureType} OnSchedulerNotify - Error:{ex.Message}", ex);
		}
	}

	/// <summary>
	/// Sends a high-priority OnSettingsChangeRequest packet on a new GUID channel to the
	/// control-center high queue. It returns whether the write succeeded.
	/// </summary>
	public override bool OnSettingsChange()
	{
		GenericPacket genericPacket = new GenericPacket(Constants.VPN.Type, Constants.Generic.OnSettingsChangeRequest, Guid.NewGuid().ToString())
		{
			Priority = Constants.Priority.High
		};
		bool sent = genericPacket.WriteOnceW(Constants.SMQueues.ControlCenterHighQueueName, Constants.SMQueues.ControlCenterHighQueueSizeBytes, genericPacket.channelid);
		if (!sent)
		{
			Logger.Instance.Error($"{_featureType} OnSettingsChange - Failed to send command to the scanner.");
		}
		return sent;
	}

	/// <summary>
	/// Sets the feature identity and resolves the file paths. It loads Settings.json, or creates it
	/// from defaults, and checks for the VPN app and its IPC libraries. When both are present it
	/// starts VPNManager with the three callbacks. It then records the WLAN service and .NET facts,
	/// starts the 24H2 registry monitor, and marks startup complete. Any exception leaves the
	/// status NotReady, is logged and shown through VPNPipeTracker, and returns false.
	/// </summary>
	public override bool OnStart(object privateData = null)
	{
		try
		{
			_featureType = FeatureType.VPNFeature;
			_productType = ProductType.SuiteProduct;
			_entitlementComp = EntitlementComp.VPN;
			_win24H2OrAbove = OperatingSystemBuilds.Is24H2OrHigher();
			if (_win24H2OrAbove)
			{
				CommonHelper.IsLocationServicesEnabled(logIt: true);
			}
			_hostingServices = new List<string> { GlobalVar.BRAND_NAME + "Service" };
			_vpnDBPath = Path.Combine(Directories.GetVPNFolder(), "Databases", "TrustedNetworks.json");
			_vpnSettingsPath = Path.Combine(Directories.GetVPNFolder(), "Databases", "Settings.json");
			if (File.Exists(_vpnSettingsPath))
			{
				// An existing settings file is the initial source of the in-memory settings
				// packet.
				_vpnSettingsPolicyPacket = new Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket(File.ReadAllText(_vpnSettingsPath));
			}
			else
			{
				// With no settings file, the folder is created and the default packet is written,
				// so later reads and SetPolicies writes find the file.
				Directory.CreateDirectory(Path.GetDirectoryName(_vpnSettingsPath));
				File.WriteAllText(_vpnSettingsPath, _vpnSettingsPolicyPacket.ToJson());
			}
			_vpnManageStartFunctionInvoked = true;
			if (!CommonHelper.IsBrandPureVPNInstalled())
			{
				Logger.Instance.Fatal("VPNFeature OnStart - VPN is not installed.");
				VPNManager.VpnStatus = VPNStatus.NotInstalled;
				_vpnManageStartFunctionInvoked = false;
			}
			// The IPC library check runs only if the app check passed, so a missing app logs only
			// the first message.
			if (_vpnManageStartFunctionInvoked && !CommonHelper.IsBrandPureVPNIPCLibrariesAvailable())
			{
				Logger.Instance.Fatal("VPNFeature OnStart - IPC libraries are not available.");
				VPNManager.VpnStatus = VPNStatus.NotInstalled;
				_vpnManageStartFunctionInvoked = false;
			}
			if (_vpnManageStartFunctionInvoked)
			{
				Logger.Instance.Trace("VPNFeature OnStart - Invoking VPNManager.Start now...");
				_vpnManagerStartInvoked = true;
				bool startFailed = false;
				// A FileNotFoundException or DllNotFoundException gets one retry after 5 seconds.
				// If the retry throws, the outer catch handles it and OnStart returns false. Other
				// exceptions go straight to the outer catch.
				try
				{
					VPNManager.Start(SDKTypes__LocationModelsRetrieved, SDKTypes__IPCInitializationCompleted, SDKTypes__OnVPNReadyForFirstTime);
				}
				catch (FileNotFoundException ex)
				{
					startFailed = true;
					Logger.Instance.Error("VPNFeature OnStart - VPNManager.Start File Not Found Error:" + ex.Message, ex, true);
				}
				catch (DllNotFoundException ex)
				{
					startFailed = true;
					Logger.Instance.Error("VPNFeature OnStart - VPNManager.Start Dll Not Found Error:" + ex.Message, ex, true);
				}
				if (startFailed)
				{
					Logger.Instance.Warn("VPNFeature OnStart - Will retry VPNManager.Start after 5 seconds...");
					Thread.Sleep(5000);
					VPNManager.Start(SDKTypes__LocationModelsRetrieved, SDKTypes__IPCInitializationCompleted, SDKTypes__OnVPNReadyForFirstTime);
				}
				Logger.Instance.Trace("VPNFeature OnStart - VPNManager.Start completed...");
			}
			else
			{
				Logger.Instance.Error($"VPNFeature OnStart - Will not invoke VPNManager.Start since :{VPNManager.VpnStatus}, _vpnManagerinvokedOnStart:{_vpnManageStartFunctionInvoked}");
			}
			_WlanSvcInstalled = ServiceHelper.IsInstalled("WlanSvc");
			_netFramework4_8_Installed = Jalvivik.Common.Marshaling.IsDotNetFrameWorkOrHigherInstalled(GlobalVar.DotNETFramework_4_8);
			if (_win24H2OrAbove)
			{
				_monitorRegistry = new MonitorRegistry();
				_monitorRegistry._onRegKeyHasChanged += MonitorRegistry__onRegKeyHasChanged;
				// The Windows location consent value is watched. Each change re-raises the
				// secure-status change, so GetWarnings can show or clear the location warning.
				_monitorRegistry.Start(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\location", "Value");
			}
			lock (this)
			{
				_onStartCompleted = true;
			}
			return true;
		}
		catch (Exception ex)
		{
			VPNManager.VpnStatus = VPNStatus.NotReady;
			Logger.Instance.Fatal("VPNFeature OnStart - Error:" + ex.Message, ex, true);
			VPNHelper.VPNPipeTracker.ShowNow("VPNFeature OnStart - Error:" + ex.Message);
		}
		return false;
	}

	/// <summary>
	/// Once VPNManager reports IPC initialization, the Wi-Fi detector is brought in line with the
	/// current conditions.
	/// </summary>
	private void SDKTypes__IPCInitializationCompleted()
	{
		Logger.Instance.Warn("VPNFeature SDKTypes__IPCInitializationCompleted - invoked");
		ControlWifiDetector("SDKTypes__IPCInitializationCompleted");
	}

	/// <summary>
	/// When the VPN becomes ready while Disconnected and protection conditions hold, the active
	/// Wi-Fi connections are submitted once on a background task.
	/// </summary>
	private void SDKTypes__OnVPNReadyForFirstTime()
	{
		Logger.Instance.Warn("VPNFeature SDKTypes__OnVPNReadyForFirstTime - invoked");
		bool requestConnections = false;
		if (VPNManager.VpnStatus == VPNStatus.Disconnected && WifiDetectorFeatureConditionsMet("SDKTypes__OnVPNReadyForFirstTime"))
		{
			lock (this)
			{
				requestConnections = !_requestWifiConnectinosOnVPNStatusChangeDone;
				_requestWifiConnectinosOnVPNStatusChangeDone = true;
			}
		}
		if (requestConnections)
		{
			new Task(delegate
			{
				NetDetector.SubmitActiveWifiConnectionsEx("SDKTypes__NeedToCheckWifiConnections");
			}).Start();
		}
	}

	/// <summary>
	/// Receives the country, city and recommended location models from VPNManager. It stores them
	/// in a cloned settings packet through SetPolicies, marks in the registry and on VPNManager
	/// that locations are stored in the settings file, refreshes the status and adjusts the Wi-Fi
	/// detector. Empty or null results raise an exception, which is logged, and no settings change
	/// is made.
	/// </summary>
	private void SDKTypes__LocationModelsRetrieved()
	{
		try
		{
			Logger.Instance.Warn("VPNFeature SDKTypes__LocationModelsRetrieved - invoked");
			VPNManager.GetLocations(out var items, out var recommendedLocation);
			if (items == null || items.Count == 0 || recommendedLocation == null)
			{
				throw new Exception("countryCitiesItems or recommendedLocation are null");
			}
			Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket settingsPacket = new Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket();
			lock (this)
			{
				settingsPacket = new Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket(((Jalvivik.ObjectModule.GenericPacket)_vpnSettingsPolicyPacket.Clone()).ToJson());
				settingsPacket.CountriesCities = items;
				settingsPacket.RecommendedLocation = recommendedLocation;
				Logger.Instance.Trace($"{_featureType} SDKTypes__LocationModelsRetrieved - VPN status before calling SetPolicies:{VPNManager.VpnStatus}");
			}
			SetPolicies(new List<string> { settingsPacket.ToJson() });
			Logger.Instance.Trace($"{_featureType} SDKTypes__LocationModelsRetrieved - VPN status after calling SetPolicies:{VPNManager.VpnStatus}");
			// The registry DWORD and the VPNManager flag are set only after SetPolicies has
			// written the locations to the settings file.
			RegHelper.SetDwordValue(GlobalVar.VPNRootKey, GlobalVar.LocationsStoredInSettingsFileRegVal, 1);
			VPNManager.LocationServicesStoredInSettingsFile = true;
			// If the first status refresh fails, the code waits 10 seconds, retries once and
			// adjusts the detector. The call below then adjusts it again either way.
			if (!VPNManager.GetCurrentStatus())
			{
				Thread.Sleep(10000);
				VPNManager.GetCurrentStatus();
				ControlWifiDetector("SDKTypes__LocationModelsRetrieved");
			}
			Logger.Instance.Trace($"{_featureType} SDKTypes__LocationModelsRetrieved - VPN status after calling VPNManager.GetCurrentStatus:{VPNManager.VpnStatus}");
			ControlWifiDetector("SDKTypes__LocationModelsRetrieved");
		}
		catch (Exception ex)
		{
			Logger.Instance.Error($"{_featureType} SDKTypes__LocationModelsRetrieved - Error:{ex.Message}", true);
		}
	}

	/// <summary>
	/// Any change to the watched location consent value is reported as a secure-status change of
	/// this feature.
	/// </summary>
	private void MonitorRegistry__onRegKeyHasChanged(string regKey, string regValue)
	{
		_onSecureStatusChange(ToString());
	}

	/// <summary>
	/// Marks the feature stopped so scheduler work is skipped. It unhooks and stops the registry
	/// monitor, adding its task to the caller's list, and stops VPNManager if OnStart started it.
	/// It then stops both native detectors under their lock. Finally it hands any outstanding IPC
	/// tasks to the caller so they can be awaited.
	/// </summary>
	public override bool OnStop(List<Thread> threads, List<Task> tasks)
	{
		_stopped = true;
		if (_monitorRegistry != null)
		{
			_monitorRegistry._onRegKeyHasChanged -= MonitorRegistry__onRegKeyHasChanged;
			Task task = _monitorRegistry.Stop();
			if (task != null)
			{
				tasks.Add(task);
			}
		}
		if (_vpnManagerStartInvoked)
		{
			VPNManager.Stop();
		}
		lock (_wifiObjectLocker)
		{
			if (_wifiDetector != IntPtr.Zero)
			{
				Logger.Instance.Warn("VPNFeature OnStop - Will stop the Wi-Fi Detector.");
				NetDetector.StopWifiDetector(_wifiDetector);
				_wifiDetector = IntPtr.Zero;
			}
			if (_lanDetector != IntPtr.Zero)
			{
				Logger.Instance.Warn("VPNFeature OnStop - Will stop the Lan Detector.");
				NetDetector.StopLanDetector(_lanDetector);
				_lanDetector = IntPtr.Zero;
			}
		}
		VPNManager.GetIPCTasks(tasks);
		return true;
	}

	public override bool OnSuspend()
	{
		return true;
	}

	/// <summary>
	/// Runs the connect synchronously and sends the outcome to the control center as a
	/// VPNScanResponsePacket on the given channel. The packet carries the report text on failure.
	/// The return value is only whether that send succeeded, not whether the VPN connected.
	/// </summary>
	public override bool ScanNow(string channelid, string data)
	{
		ReportLineEx reportLineEx = ScanNowSync(channelid, data);
		VPNScanResponsePacket responsePacket = ((!reportLineEx.ResultOk) ? new VPNScanResponsePacket(channelid, reportLineEx.Text) : new VPNScanResponsePacket(channelid));
		bool sent = responsePacket.WriteOnceW(Constants.SMQueues.ControlCenterHighQueueName, Constants.SMQueues.ControlCenterHighQueueSizeBytes, channelid);
		if (!sent)
		{
			Logger.Instance.Error($"{_featureType} ScanNow - Failed to send response packet:{responsePacket.ToJson()} to the CC, channelid:{channelid}");
			responsePacket = new VPNScanResponsePacket(ResourceMgr.Instance.GetStringValue("JID_ScannerCommunicationError"));
			return sent;
		}
		Logger.Instance.Trace($"{_featureType} ScanNow - channelid:{channelid}, Response packet:{responsePacket.ToJson()}, was successfully sent to the CC.");
		return sent;
	}

	/// <summary>
	/// Connects to the location in the request packet. ForcedVpnStatus is Connecting for the whole
	/// attempt. Checks run in order: data, channel, packet fields, installed, ready, entitled, app
	/// running, status readable, logged in, then Connect. The first failure fills responsePacket
	/// with its message. Success in the report is then judged only by whether the refreshed status
	/// is Connected.
	/// </summary>
	public override ReportLineEx ScanNowSync(string channelid, string data)
	{
		ReportLineEx reportLineEx = new ReportLineEx();
		VPNScanRequestPacket requestPacket = null;
		VPNScanResponsePacket responsePacket = null;
		string reason = string.Empty;
		try
		{
			VPNManager.ForcedVpnStatus = VPNStatus.Connecting;
			Logger.Instance.Trace($"{_featureType} ScanNowSync - channelid:{channelid}, data:{data}");
			if (string.IsNullOrEmpty(data))
			{
				Logger.Instance.Error($"{_featureType} ScanNowSync - IsNullOrEmpty data, channelid:{channelid}");
				responsePacket = new VPNScanResponsePacket(channelid, ResourceMgr.Instance.GetStringValue("JID_InternalErrorContactSupport"));
			}
			else if (string.IsNullOrEmpty(channelid))
			{
				Logger.Instance.Error($"{_featureType} ScanNowSync - IsNullOrEmpty channelid, channelid:{channelid}");
				responsePacket = new VPNScanResponsePacket(channelid, ResourceMgr.Instance.GetStringValue("JID_InternalErrorContactSupport"));
			}
			else
			{
				requestPacket = new VPNScanRequestPacket(data);
				if (string.IsNullOrEmpty(requestPacket.channelid) || string.IsNullOrEmpty(requestPacket.type) || string.IsNullOrEmpty(requestPacket.subtype))
				{
					Logger.Instance.Error($"{_featureType} ScanNowSync - Invalid arguments, channelid:{channelid}");
					responsePacket = new VPNScanResponsePacket(channelid, ResourceMgr.Instance.GetStringValue("JID_InternalErrorContactSupport"));
				}
				else
				{
					// The target location is published before the checks, so the overview can show
					// it while connecting. It is cleared below unless the attempt is still
					// connecting.
					VPNManager.ConnectingToLocation = requestPacket.Location;
					if (!VPNManager.Installed)
					{
						Logger.Instance.Error($"{_featureType} ScanNowSync - The VPN is not installed, channelid:{channelid}");
						responsePacket = new VPNScanResponsePacket(channelid, ResourceMgr.Instance.GetStringValue("JID_VPNIsNotInstalled"));
					}
					else if (VPNManager.VpnStatus == VPNStatus.NotReady || VPNManager.VpnStatus == VPNStatus.Initializing)
					{
						Logger.Instance.Error($"{_featureType} ScanNowSync - The VPN is not ready, channelid:{channelid}");
						responsePacket = new VPNScanResponsePacket(channelid, ResourceMgr.Instance.GetStringValue("JID_VPNIsNotReady"));
					}
					else if (!IsEntitled($"{_productType}:{_featureType}_ScanNowSync", out reason))
					{
						Logger.Instance.Error($"{_featureType} ScanNowSync - Not Entitled:{reason}, channelid:{channelid}");
						responsePacket = new VPNScanResponsePacket(channelid, reason)
						{
							NotEntitled = true
						};
					}
					else
					{
						// IPM-triggered connects are reported as a LiveActions event. The name is
						// built from the enum name by replacing its first underscore with the
						// feature type and the next one with "EnableProtection". User-triggered
						// connects are reported as a connect-button click.
						if (requestPacket.ScanRequestedBy == global::Jalvivik.ObjectModule.Protocol.RequestedByIPMAction)
						{
							string value = CommonHelper.ReplaceFirst(MessagesEvent.FeatureEnableProtection.ToString(), "_", _featureType.ToString());
							value = CommonHelper.ReplaceFirst(value, "_", "EnableProtection");
							EventsMgr2.PushProductEvent(_productType, EventComponentID.EventComponentIDIPM, EventFeatureID.LiveActions, value);
						}
						else
						{
							EventsMgr2.PushProductEvent(_productType, EventComponentID.EventComponentIDIPM, EventFeatureID.VPN, VPNEvent.UserClickedConnectButton.ToString());
						}
						if (!VPNManager.IsRunning && !VPNManager.Run("noUI", 5))
						{
							Logger.Instance.Error($"{_featureType} ScanNowSync - Run VPN app failed.");
							responsePacket = new VPNScanResponsePacket(channelid, ResourceMgr.Instance.GetStringValue("JID_VPNIsNotRunning"));
						}
						else
						{
							reason = "";
							if (!VPNManager.GetCurrentStatus())
							{
								Logger.Instance.Error($"{_featureType} ScanNowSync - VPNManager.GetCurrentStatus failed.");
								responsePacket = new VPNScanResponsePacket(channelid, ResourceMgr.Instance.GetStringValue("JID_InternalErrorContactSupport"));
							}
							else
							{
								// A status other than Disconnected is only logged. The code still
								// proceeds to login and connect.
								if (!VPNManager.IsIPCVPNStatus(VPNStatus.Disconnected, out var criticalReason))
								{
									Logger.Instance.Warn($"{_featureType} ScanNowSync - VPN status is:{criticalReason}, expected to be Disconnected, assuming the VPN is connecting/connected now, IsUserLogged:{VPNManager.IsUserLogged}", true);
								}
								// Login is attempted only when the user is not already logged in.
								// An empty login error falls back to the resource string for a
								// failed login.
								if (!VPNManager.IsUserLogged && !VPNManager.Login(out reason))
								{
									Logger.Instance.Error($"{_featureType} ScanNowSync - Login failed.");
									reason = (string.IsNullOrEmpty(reason) ? ResourceMgr.Instance.GetStringValue("JID_VPNLoginFailed") : reason);
									responsePacket = new VPNScanResponsePacket(channelid, reason);
								}
								else if (!VPNManager.Connect(requestPacket.Location, out reason))
								{
									Logger.Instance.Error($"{_featureType} ScanNowSync - Connect failed.");
									reason = (string.IsNullOrEmpty(reason) ? ResourceMgr.Instance.GetStringValue("JID_VPNConnectionFailed") : reason);
									responsePacket = new VPNScanResponsePacket(channelid, reason);
								}
								else
								{
									responsePacket = new VPNScanResponsePacket(channelid);
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			Logger.Instance.Error($"{_featureType} ScanNowSync - Exception, Error:{ex.Message}", true);
			responsePacket = new VPNScanResponsePacket(channelid, ResourceMgr.Instance.GetStringValue("JID_InternalErrorContactSupport"));
		}
		// The forced status is cleared only after the real status has been refreshed, so
		// GetStatistics never sees Unknown in between.
		bool result = VPNManager.GetCurrentStatus();
		VPNManager.ForcedVpnStatus = VPNStatus.Unknown;
		if (VPNManager.VpnStatus == VPNStatus.Connected)
		{
			ShowCancelConnectionButton = false;
			VPNManager.ConnectingToLocation = null;
			reportLineEx.ResultOk = true;
			reportLineEx.Severity = ReportSeverity.Normal;
			try
			{
				// requestPacket is null when validation failed before it was parsed. The
				// empty catch then swallows the resulting exception.
				if (requestPacket.ScanRequestedBy == global::Jalvivik.ObjectModule.Protocol.RequestedByIPMAction)
				{
					// A connect requested by an IPM action also sends a VPNConnectedFromIPM
					// packet, carrying the current time_t and true, on the request's channel.
					GenericPacket genericPacket = new GenericPacket(Constants.VPN.Type, Constants.VPN.SubTypeVPNConnectedFromIPM, requestPacket.channelid)
					{
						Priority = Constants.Priority.High
					};
					genericPacket.AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
					genericPacket.AddBooleanValue("Val", val: true);
					genericPacket.WriteOnceW(Constants.SMQueues.ControlCenterHighQueueName, Constants.SMQueues.ControlCenterHighQueueSizeBytes, requestPacket.channelid);
				}
			}
			catch
			{
			}
		}
		else
		{
			// A still-Connecting status with a successful refresh keeps the target location and
			// enables the cancel button. Any other non-connected outcome clears both.
			if (result && VPNManager.VpnStatus == VPNStatus.Connecting)
			{
				ShowCancelConnectionButton = true;
			}
			else
			{
				ShowCancelConnectionButton = false;
				VPNManager.ConnectingToLocation = null;
			}
			reportLineEx.ResultOk = false;
			reportLineEx.Severity = ReportSeverity.High;
			// The failure text is the first error message recorded, or else the generic
			// connection-failed string.
			if (responsePacket != null && !string.IsNullOrEmpty(responsePacket.ErrorMessage))
			{
				reportLineEx.Text = responsePacket.ErrorMessage;
			}
			else
			{
				reportLineEx.Text = ResourceMgr.Instance.GetStringValue("JID_VPNConnectionFailed");
			}
		}
		return reportLineEx;
	}

	public override bool SecureNow()
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Applies each policy string in order under lock(this). A trusted-networks policy emits a
	/// removed-network packet for each ID that disappeared and then overwrites the file. A settings
	/// policy replaces the in-memory packet, writes Settings.json, and records protection on/off
	/// events and alerter state. Other subtypes are skipped. After the lock it adjusts the
	/// detector, asks for active Wi-Fi connections when protection was just turned on, and notifies
	/// the control center of trusted-network changes. It returns true for any non-null list.
	/// </summary>
	public override bool SetPolicies(List<string> policies)
	{
		if (policies == null)
		{
			Logger.Instance.Error("Null VPN policies.");
			return false;
		}
		GenericPacket genericPacket = new GenericPacket();
		bool trustedNetworksSaved = false;
		bool protectionTurnedOn = false;
		bool settingsChanged = false;
		lock (this)
		{
			foreach (string policy in policies)
			{
				// The same GenericPacket instance is reused and reloaded from each policy string.
				genericPacket.GetPacket(policy);
				if (genericPacket.subtype == Constants.VPN.SubTypeTrustedNetworks)
				{
					try
					{
						if (File.Exists(_vpnDBPath))
						{
							string stored = genericPacket.GetStored(genericPacket.subtype);
							string existingJson = File.ReadAllText(_vpnDBPath);
							if (!string.IsNullOrEmpty(existingJson))
							{
								List<TrustedNetworkItem> existItems = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<TrustedNetworkItem>>(existingJson);
								List<TrustedNetworkItem> newItems = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<TrustedNetworkItem>>(stored);
								// Removed networks are existing entries whose ID is absent from
								// the new list. For example, existing IDs {A, B} and new IDs {B,
								// C} yield A.
								List<TrustedNetworkItem> removedNetworks = (from x in existItems
									where !(from y in newItems
										where y.ID == x.ID
										select y).Any()
									select x).ToList();
								if (removedNetworks != null && removedNetworks.Count > 0)
								{
									foreach (TrustedNetworkItem item in removedNetworks)
									{
										GenericPacket removedPacket = new GenericPacket(Constants.VPN.Type, Constants.VPN.SubTypeRemovedFromTrustedNetworks, Guid.NewGuid().ToString())
										{
											Priority = Constants.Priority.High
										};
										removedPacket.AddValue("AdapaterName", item.ssid);
										removedPacket.AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
										removedPacket.AddBooleanValue("Val", val: true);
										removedPacket.WriteOnceW(Constants.SMQueues.ControlCenterHighQueueName, Constants.SMQueues.ControlCenterHighQueueSizeBytes, removedPacket.channelid);
										// Each removed-network packet is written separately, 50 ms
										// apart, while lock(this) is still held.
										Thread.Sleep(50);
									}
								}
							}
						}
					}
					catch
					{
					}
					// The new list is saved even if reading or comparing the old file failed,
					// since that block's errors are swallowed.
					trustedNetworksSaved = _setTrustedNetworks(genericPacket.GetStored(genericPacket.subtype));
					continue;
				}
				if (genericPacket.subtype != Constants.VPN.SubTypeVPNSettings)
				{
					continue;
				}
				// On the first settings policy, the prior state comes from the packet loaded in
				// OnStart.
				if (!_wifiProtectionEnabledBefore.HasValue)
				{
					_wifiProtectionEnabledBefore = _vpnSettingsPolicyPacket.WIFIDetectorEnabled;
				}
				_vpnSettingsPolicyPacket = new Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket(policy);
				// The raw policy string is written as received, so the file holds exactly what the
				// caller sent.
				File.WriteAllText(_vpnSettingsPath, policy);
				settingsChanged = true;
				// Only an explicit false-to-true transition sets protectionTurnedOn, and that is what
				// triggers the fresh Wi-Fi connection request after the lock is released.
				if (_wifiProtectionEnabledBefore == false && _vpnSettingsPolicyPacket.WIFIDetectorEnabled == true)
				{
					protectionTurnedOn = true;
					EventsMgr2.PushProductEvent(_productType, EventComponentID.EventComponentIDIPM, EventFeatureID.VPN, VPNEvent.UserClickedEnableWifiProtection.ToString());
				}
				else if (_wifiProtectionEnabledBefore == true && _vpnSettingsPolicyPacket.WIFIDetectorEnabled == false)
				{
					EventsMgr2.PushProductEvent(_productType, EventComponentID.EventComponentIDIPM, EventFeatureID.VPN, VPNEvent.UserClickedDisableWifiProtection.ToString());
				}
				_wifiProtectionEnabledBefore = _vpnSettingsPolicyPacket.WIFIDetectorEnabled;
				// The protection alerter is updated on every settings policy, not only on
				// transitions.
				if (_vpnSettingsPolicyPacket.WIFIDetectorEnabled)
				{
					ProtectionStatusAlerter.SetProtectionEnabled(_featureType);
				}
				else
				{
					ProtectionStatusAlerter.SetProtectionDisabled(_featureType);
				}
			}
		}
		// The detector is adjusted after the lock is released. ControlWifiDetector itself takes
		// lock(this) inside WifiDetectorFeatureConditionsMet and uses its own detector lock.
		if (settingsChanged)
		{
			ControlWifiDetector("SetPolicies");
		}
		// Active Wi-Fi connections are requested only when protection just turned on, the status
		// is neither bad nor Connected, and all detector conditions hold.
		if (protectionTurnedOn && !VPNHelper.IsBadVPNStatus(VPNManager.VpnStatus) && VPNManager.VpnStatus != VPNStatus.Connected && WifiDetectorFeatureConditionsMet("SetPolicies"))
		{
			Logger.Instance.Trace($"{_featureType}-SetPolicies : Protection changed from Off to On, will request current active wifi connections...");
			new Task(delegate
			{
				NetDetector.SubmitActiveWifiConnectionsEx("SetPoliciesOffToOn");
			}).Start();
		}
		if (trustedNetworksSaved)
		{
			OnSettingsChange();
		}
		// Every call ends with a secure-status change notification, even when no policy matched a
		// known subtype.
		_onSecureStatusChange(ToString());
		return true;
	}

	/// <summary>
	/// Reads the current settings through GetPolicies and sets WIFIDetectorEnabled to true only for
	/// the exact Protection.On string. Any other value turns it off. It then applies the change
	/// through SetPolicies. Failures are logged and return false.
	/// </summary>
	public override bool SetProtectionStatus(string status)
	{
		try
		{
			List<string> list = GetPolicies(new List<string> { Constants.VPN.SubTypeVPNSettings });
			if (list == null || list.Count == 0)
			{
				throw new Exception("Failed invoke the GetPolicies command.");
			}
			Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket settingsPacket = new Jalvivik.ObjectModule.VPN.VPNSettingsPolicyPacket(list.ElementAt(0));
			settingsPacket.WIFIDetectorEnabled = status == global::Jalvivik.ObjectModule.Protection.On;
			bool policiesSet = SetPolicies(new List<string> { settingsPacket.ToJson() });
			if (!policiesSet)
			{
				throw new Exception("Failed to SetPolicies.");
			}
			return policiesSet;
		}
		catch (Exception ex)
		{
			Logger.Instance.Error($"{_featureType}_SetProtectionStatus Error - {ex.Message}");
		}
		return false;
	}

	/// <summary>
	/// The VPN is the brand's VPN app, installed and updated on its own: the feature connects,
	/// disconnects and reports through VPNManager and has no install, update, quarantine or
	/// per-detection report here; its only report is the connections' full report.
	/// </summary>
	public override string GetDescription()
	{
		return GlobalVar.BRAND_NAME_NO_SPACES + "-VPNFeature";
	}

	public override string GetProperties(bool refresh)
	{
		return string.Empty;
	}

	public override string GetSecuredProtectionStatus()
	{
		// The secured protection status reported here is always Off.
		return global::Jalvivik.ObjectModule.Protection.Off;
	}

	public override DateTime GetLastSecureTime()
	{
		return DateTime.MinValue;
	}

	public override DateTime GetLastUpdateTime()
	{
		return DateTime.MinValue;
	}

	public override bool IsUpToDate()
	{
		return true;
	}

	public override object GetTelemetryStatistics(string type, string data)
	{
		return null;
	}

	public override bool Snooze(int millsecondsTimeout)
	{
		return false;
	}

	public override bool Install(string channelid, out string errorMsg)
	{
		errorMsg = string.Empty;
		throw new NotSupportedException();
	}

	public override bool UnInstall()
	{
		throw new NotSupportedException();
	}

	public override bool Configure(string data)
	{
		throw new NotSupportedException();
	}

	public override bool ExecuteRemediationCommand(string channelid, RemediationCommand command)
	{
		throw new NotSupportedException();
	}

	public override bool SetScanActions(string channelid, string data)
	{
		throw new NotSupportedException();
	}

	public override bool SuspendScanNow(string channelid)
	{
		throw new NotSupportedException();
	}

	public override bool ResumeScanNow(string channelid)
	{
		throw new NotSupportedException();
	}

	public override bool UpdateNow(string channelid, bool manualUpdate)
	{
		throw new NotSupportedException();
	}

	public override bool CancelUpdateNow(string channelid)
	{
		throw new NotSupportedException();
	}

	public override List<string> GetHistoryRecords(string data)
	{
		throw new NotSupportedException();
	}

	public override List<string> GetScanReport(string channelid)
	{
		throw new NotSupportedException();
	}

	public override List<string> GetScanDetectionReport(string detectionID, string caller)
	{
		throw new NotSupportedException();
	}

	public override List<string> GetQuickReport(string data)
	{
		throw new NotSupportedException();
	}

	public override List<string> GetInSecuredItems(string data)
	{
		throw new NotSupportedException();
	}

	public override bool DeleteInSecuredItems(List<string> ids, string data)
	{
		throw new NotSupportedException();
	}

	public override bool RestoreInSecuredItems(List<string> ids, string data)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Logon, unlock, logoff and lock are all forwarded unchanged to VPNManager.OnSessionChange.
	/// Other reasons are only logged, and nothing is forwarded while the app is not installed.
	/// </summary>
	public override void OnSessionChange(SessionChangeDescription changeDescription)
	{
		try
		{
			Logger.Instance.Trace($"{_featureType} OnSessionChange invoked, changeDescription:{changeDescription.Reason}, sessionID:{changeDescription.SessionId}");
			if (!IsInstalled())
			{
				Logger.Instance.Warn($"{_featureType} OnSessionChange - The feature is not installed, skipping user logon processing.");
			}
			else if (changeDescription.Reason == SessionChangeReason.SessionLogon || changeDescription.Reason == SessionChangeReason.SessionUnlock)
			{
				VPNManager.OnSessionChange(changeDescription);
			}
			else if (changeDescription.Reason == SessionChangeReason.SessionLogoff || changeDescription.Reason == SessionChangeReason.SessionLock)
			{
				VPNManager.OnSessionChange(changeDescription);
			}
		}
		catch (Exception ex)
		{
			Logger.Instance.Error($"{_featureType} OnSessionChange - Error:{ex.Message}", ex);
		}
	}
}
