using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using Jalvivik.Common;
using Jalvivik.Common.Brands;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;


namespace Jalvivik.ObjectModule
{
	/// <summary>
	/// Some randomized constants for controlcenter. The goal is not to keep adding hard coded constants to controlcenter code. All hardcoded stuff should be limited to localconfig.
	/// </summary>
	public sealed class LocalConfig
	{
		#region Construction and Singleton

		/// <summary>
		/// One lock guards every lazily cached value below, so each registry value is read at most
		/// once even under concurrent calls.
		/// </summary>
		private static readonly object _locker = new object();
		/// <summary>
		/// Created when the type is first used. The private constructor keeps this the only
		/// instance.
		/// </summary>
		private static readonly LocalConfig instance = new LocalConfig();

		/// <summary>
		/// The constructor is empty, so building the singleton reads nothing from the registry.
		/// Each value is read on its first use.
		/// </summary>
		private LocalConfig()
		{
		}

		/// <summary>
		/// Every caller shares this one instance, so each cached value below is read once per
		/// process.
		/// </summary>
		public static LocalConfig Instance
		{
			get
			{
				return instance;
			}
		}

		#endregion // Construction and Singleton

		#region Private variables
		/// <summary>
		/// Null means "not read yet". The first call fills the value and later calls return the
		/// cached one, so registry changes after that are not seen for the life of the process.
		/// </summary>
		private bool? _debugEnv;
		/// <summary>
		/// This field is not nullable and is not a cache. While it is false,
		/// SaveTelemetryEventsToDisk reads the registry on every call.
		/// </summary>
		private bool _SaveTelemetryEventsToDisk;
		/// <summary>
		/// _isAVBuild and _betaBuild both come from the same "B4" value, but each is matched by its
		/// own rule and cached separately.
		/// </summary>
		private bool? _isAVBuild;
		private bool? _betaBuild;
		private bool? _debugProductUpgrade;
		private bool? _debugPkgUpgrade;
		private bool? _forceBackupOutOfQuota;
		private bool? _externalPropFile;
		private bool? _dynamicFeatures;
		/// <summary>
		/// This stays null until IsSMBProduct runs with the SMB logic enabled. After that it holds
		/// one entry per ProductType name, indexed by the enum value.
		/// </summary>
		private bool[] _smbProducts;
		/// <summary>
		/// While this is true, IsSMBProduct returns false without touching the registry.
		/// </summary>
		private bool _DisableSMBLogic = true;
		#endregion // end Private variables

        #region key variables
        /// <summary>
        /// These are instance fields, so they are reached through Instance. The first two start
        /// false and SupportWiFiDetectorNotifications starts true.
        /// </summary>
        public bool SupportWifiDetectorEnableProtectionIPM;
        public bool PoliciesTrackerDialog;
        public bool SupportWiFiDetectorNotifications = true;

        /// <summary>
        /// These static flags are public and writable and are not read from the registry. A change
        /// made by any code is seen by every later reader, and nothing here locks them.
        /// </summary>
        public static bool Fix_PSMQ_Report = true;
        // Default to autoCorrect action == Alert User for Tuneup Scan if this entry does not exist. will be sent to us by TuneupSA for /openwindow
        private static bool _tuneupDefaultActionScan = true;
        /// <summary>
        /// This is to decide if we should use CAv hardcoded channel details;namely the public list
        /// </summary>
        public static bool wsaMode = !Brands.IsBrand(Brands.NordeVik);
        public static bool EnabelProtctionIPMSchedular = false;
        public static bool ShowAutoTicketSubmissionButton = false;
        public static bool SchedularStartupTypeSupported = false;
        public static bool DisableWSCIntegration = true;
        public static bool DisableSetupCompetitorsCheck = true;
        public static bool MyKidsJsonDB = true;
        public static bool SupportUserDashbaord = false;
        public static bool SupportRefreshSubscriptionWTPIPM = false;
        public static bool DisableMyKidsEmailReports = true;
        public static bool DisableTuneupEmailReports = true;
        public static bool DisableAVScanProgress = true;
        public static bool DisableURLBreakdownReport = true;
        public static bool SimplifiedSAMileroIntegrarion = true;
        public static bool AccountPageSupportKeycodePage = false;
        public static bool ConsoleToRunOptimizationScan = false;
        public static bool DisableInternalRenewIPM = true;

        /// <summary>
        /// Fixed threshold in days; it is not read from the registry.
        /// </summary>
        public static int EntitlementDaysToExpirationErrorNotificationSeverity
        {
            get
            {
                return 5;
            }
        }

        /// <summary>
        /// This is also a fixed number of days and is not read from the registry. It changes only
        /// with a rebuild, like the 5-day threshold above.
        /// </summary>
        public static int EntitlementDaysToExpirationMatchWtpConditionForRenewalIPM
        {
            get
            {
                return 30;
            }
        }

		/// <summary>
		/// This nested class initializes its statics separately from LocalConfig's. A change to
		/// wsaMode made before Connectivity is first touched is carried into RequestConfigUpdateOn,
		/// but a later change is not.
		/// </summary>
		public static class Connectivity
		{
			public static bool DevicesOn = Brands.IsBrand(Brands.NordeVik);
			public static bool MessagesOn = Brands.IsBrand(Brands.NordeVik);
			public static bool CommandsOn = Brands.IsBrand(Brands.NordeVik);
			public static bool EntitlementOn = Brands.IsBrand(Brands.NordeVik);
			/// <summary>
			/// Taken from wsaMode when Connectivity is first initialized, so with the default
			/// wsaMode it is true only for the NordeVik brand, the same as the four flags above.
			/// </summary>
			public static bool RequestConfigUpdateOn = !wsaMode;
		}
		#endregion // end key variables
		#region Public methods

		/// <summary>
		/// Used by help.xaml to produce a WaterMark (to replace About watermark), for internal builds
		/// </summary>
		/// <returns></returns>
		public string GetWaterMark()
		{
			// DebugEnv is checked first, so a build with both set shows "Dev Build".
			if (DebugEnv)
				return "Dev Build";
            // GlobalVar.bDevBuild is not cached here, unlike DebugEnv.
            if (GlobalVar.bDevBuild)
                return "Dev Events";
			return "";
		}

		/// <summary>
		/// Sets the custom filter.
		/// </summary>
		/// <returns></returns>
		public bool SetCustomFilter()
		{
			return true;
		}

		/// <summary>
		/// Gets a value indicating whether [debug env].
		/// </summary>
		/// <value>
		/// <c>true</c> if [debug env]; otherwise, <c>false</c>.
		/// </value>
		public bool DebugEnv
		{
			get
			{
				lock (_locker)
				{
					// Takes its value from the build string check the first time, then keeps it.
					if (!_debugEnv.HasValue)
						_debugEnv = OMCommon.IsBuild4ByString(SetupArgs.devBuild);
					return _debugEnv.Value;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether [tuneup default action scan].  Set by TuneupSA on /openwindow to see if AVSA should do a scan or not.
		/// </summary>
		/// <value>
		///   <c>true</c> if [tuneup default action scan]; otherwise, <c>false</c>.
		/// </value>
		public static bool TuneupDefaultActionScan
		{
			get
			{
				return _tuneupDefaultActionScan;
			}
			set
			{
				_tuneupDefaultActionScan = value;
			}
		}

		/// <summary>
		/// will call the Backup backend and ask for 20 free files instead of 50. will then ask for 30 files to test out of quota.
		/// </summary>
		/// <returns></returns>
		public bool ForceOutOfQuota()
		{
			// The lock covers both the read and the trace, so two first callers cannot both read
			// the registry and log.
			lock (_locker)
			{
				if (!_forceBackupOutOfQuota.HasValue)
				{
					// Any nonzero DWORD turns this on, and a missing value reads as 0 (off). The
					// value is cached and traced once.
					_forceBackupOutOfQuota = RegHelper.GetDwordValue(GlobalVar.BackupRootKey, "ForceOutOfQuota", 0) != 0;
					Logger.Instance.Trace(string.Format("LocalConfig - ForceOutOfQuota - {0}", _forceBackupOutOfQuota));
				}

				return _forceBackupOutOfQuota.Value;
			}
		}

		/// <summary>
		/// PostInstallTasksCompleted will be called by control center while going into main page. So we won't have to show the pop ups every time when CC get reopend after install.
		/// </summary>
		/// <returns></returns>
		public bool PostInstallTasksCompleted()
		{
			// Not cached: the registry is read on every call, so a prior
			// SetPostInstallTasksCompleted is seen at once.
			return (RegHelper.GetDwordValue(GlobalVar.ProductRootKey, GlobalVar.ControlCenterPostInstallTasksCompleted, 0) != 0);
		}

		/// <summary>
		/// PostInstallTasksCompleted will be called by control center while going into main page. So we won't have to show the pop ups every time when CC get reopend after install.
		/// </summary>
		/// <returns></returns>
		public bool SetPostInstallTasksCompleted()
		{
			// This writes 1, which PostInstallTasksCompleted reads as done. The result is whatever
			// RegHelper.SetDwordValue returns.
			return RegHelper.SetDwordValue(GlobalVar.ProductRootKey, GlobalVar.ControlCenterPostInstallTasksCompleted, 1);
		}

		/// <summary>
		/// IsAVTestsBuild
		/// </summary>
		/// <returns></returns>
		public bool IsAVTestsBuild()
		{
			lock (_locker)
			{
                if (!_isAVBuild.HasValue)
                {
                    // Case-insensitive substring match on the "B4" value, so "AVT" or "xavtx" both
                    // count. A missing value gives an empty string and false.
                    _isAVBuild = RegHelper.GetValue(GlobalVar.PRODUCT_UNINSTALL_AM_KEY, "B4", string.Empty).ToLower().Contains("avt") ? true : false;
                    Logger.Instance.Trace(string.Format("LocalConfig - IsAVTestsBuild - {0}", _isAVBuild));
                }
				return _isAVBuild.Value;
			}
		}

		// checks whether this is a beta build
		public bool IsAVBetaBuild()
		{
			lock (_locker)
			{
                if (!_betaBuild.HasValue)
                {
                    // Unlike IsAVTestsBuild, the whole value must equal "beta" (any case); "beta2"
                    // does not match.
                    _betaBuild = RegHelper.GetValue(GlobalVar.PRODUCT_UNINSTALL_AM_KEY, "B4", string.Empty).ToLower() == "beta" ? true : false;
                    Logger.Instance.Trace(string.Format("LocalConfig - IsAVBetaBuild - {0}", _betaBuild));
                }
				return _betaBuild.Value;
			}
		}

		// checks whether its has external prop file
		public bool IsExternalPropFile()
		{
			lock (_locker)
			{
                if (!_externalPropFile.HasValue)
                {
                    // Only the exact string "1" counts; "01" or " 1" read as false.
                    _externalPropFile = ((RegHelper.GetValue(GlobalVar.ProductRootKey, GlobalVar.ExternalPropFile, "") == "1") ? true : false);
                    Logger.Instance.Trace(string.Format("LocalConfig - IsExternalPropFile - {0}", _externalPropFile));
                }
				return _externalPropFile.Value;
			}
		}
		/// <summary>
		/// Check whether it has dynamic Features(for opting out features).
		/// </summary>
		public bool DynamicFeatures
		{
			get
			{
				lock (_locker)
				{
                    if (!_dynamicFeatures.HasValue)
                    {
                        // Defaults to 1, so a missing registry value means dynamic features are
                        // on; only an explicit 0 turns them off.
                        _dynamicFeatures = (RegHelper.GetDwordValue(GlobalVar.ProductRootKey, GlobalVar.DynamicFeatures, 1) != 0);
                        Logger.Instance.Trace(string.Format("LocalConfig - DynamicFeatures - {0}", _dynamicFeatures));
                    }
                    return _dynamicFeatures.Value;
				}
			}
        }

		//PRODUCT_DEBUG_UPGRADE

		public bool ShouldDebugProductUpgrade()
		{
			lock (_locker)
			{
                if (!_debugProductUpgrade.HasValue)
                {
                    // A missing value reads as 0, so product-upgrade debugging is off unless the
                    // DWORD is set nonzero.
                    _debugProductUpgrade = (RegHelper.GetDwordValue(GlobalVar.ProductRootKey, GlobalVar.DebugProductUpgrade, 0) != 0);
                    Logger.Instance.Trace(string.Format("LocalConfig - ShouldDebugProductUpgrade - {0}", _debugProductUpgrade));
                }
				return _debugProductUpgrade.Value;
			}
		}

		//PKG_DEBUG_UPGRADE
		public bool ShouldDebugPkgUpgrade()
		{
			lock (_locker)
			{
                if (!_debugPkgUpgrade.HasValue)
                {
                    // This follows the same rule as ShouldDebugProductUpgrade but uses its own
                    // registry value and its own cache.
                    _debugPkgUpgrade = (RegHelper.GetDwordValue(GlobalVar.ProductRootKey, GlobalVar.DebugPkgUpgrade, 0) != 0);
                    Logger.Instance.Trace(string.Format("LocalConfig - ShouldDebugPkgUpgrade - {0}", _debugPkgUpgrade));
                }
				return _debugPkgUpgrade.Value;
			}
		}

		/// <summary>
		/// The result depends only on DateTime.MinValue, so every call returns the same text.
		/// </summary>
		public string SMbEvent_Never_TimeValue()
		{
			// The roundtrip UTC text of DateTime.MinValue stands for "never".
			return CommonHelper.GetRoundtripUTCTime(DateTime.MinValue);
		}

		public bool IsSMBProduct(ProductType productType)
		{
			// This check runs before the lock, so the disabled path costs no locking and no
			// registry read.
			if (_DisableSMBLogic)
				return false;

			lock (_locker)
			{
				try
				{
					// The cache is filled once under the lock. After that, every product type is
					// answered from the array.
					if (_smbProducts == null)
					{
						// The array is sized by the enum's name count and indexed by the enum cast
						// to int, which holds only while the members run 0..N-1. An out-of-range
						// productType throws, and the exception is caught and turns into false.
						_smbProducts = new bool[Enum.GetNames(typeof(ProductType)).Length];

						// A missing value reads as 0, so each flag is false unless its uninstall
						// key holds a nonzero SMBRegVal.
						bool v1 = RegHelper.GetDwordValue(GlobalVar.PRODUCT_UNINSTALL_AM_KEY, GlobalVar.SMBRegVal, 0) != 0;
						bool v2 = RegHelper.GetDwordValue(GlobalVar.PRODUCT_UNINSTALL_TUNEUPSA_KEY, GlobalVar.SMBRegVal, 0) != 0;
						bool v3 = RegHelper.GetDwordValue(GlobalVar.PRODUCT_UNINSTALL_BACKUPSA_KEY, GlobalVar.SMBRegVal, 0) != 0;
						// The suite counts as SMB if any of the three uninstall keys carries the
						// flag.
						_smbProducts[(int)ProductType.SuiteProduct] = v1 || v2 || v3;
						// Each stand-alone product follows only its own key. Product types not set
						// here stay false, the array's default.
						_smbProducts[(int)ProductType.BackupStandAloneProduct] = v3;
						_smbProducts[(int)ProductType.TuneupStandAloneProduct] = v2;
						_smbProducts[(int)ProductType.AntivirusStandAloneProduct] = v1;

						// Every entry is logged once, when the cache is filled, including entries
						// left false.
						for (Int32 ctr = 0; ctr < Enum.GetNames(typeof(ProductType)).Length; ++ctr)
						{
							Logger.Instance.Trace(String.Format("LocalConfig - IsSMBProduct[{0}] - {1}", (ProductType)ctr, _smbProducts[ctr]));
						}
					}

					return _smbProducts[(int)productType];
				}
				catch (Exception err)
				{
					Logger.Instance.Error("IsSMBProduct Error - " + err.Message);
				}

				// This is reached only after an exception is caught above. The error is logged and
				// the product is treated as not SMB.
				return false;
			}
		}

		public bool SaveTelemetryEventsToDisk()
		{
			if (_SaveTelemetryEventsToDisk)
				return true;
			// Not cached: the registry is read on every call.
			return RegHelper.GetDwordValue(GlobalVar.ProductRootKey, GlobalVar.SaveTelemetryEventsToDisk, 0) != 0;
		}

		/// <summary>
		/// Determines whether this instance [can allow use of hard-coded login credentials].
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance [can allow use of hard-coded login credentials]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsHardCodedLoginAllowed()
		{
			// Allowed only on builds where DebugEnv is true.
			return DebugEnv;
		}

		/// <summary>
		/// Tests the email account.
		/// </summary>
		/// <returns></returns>
		public string TestEmailAccount()
		{
			if (DebugEnv)
			{
				// Only debug builds decrypt the stored value; other builds get an empty string.
				return CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.TestEmailAccount, "");
			}
			return string.Empty;
		}
		#endregion // Public methods
	}
}
