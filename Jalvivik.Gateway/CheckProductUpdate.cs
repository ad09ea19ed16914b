/*
 * Asks a remote update service whether a newer build of a product or installer exists, and keeps
 * track of when the user chose to defer an update. The product-specific entry points gather the
 * file name and version of each key installed binary that exists, plus the product language from
 * the registry, and pass them to IsUpdateAvailable. IsUpdateAvailable adds OS, brand, entitlement
 * and location attributes, posts the request as JSON, and retries without the proxy if the post
 * fails and a proxy is configured. The JSON "result" object is then loaded into an
 * UpdateCheckResponse2 attribute dictionary. Typed properties on that object read the dictionary,
 * and registry entries named per DisplayName hold the user's chosen update time, which
 * AskUserToPickUpdateTime offers through an in-product message.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway.GeoLocation;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Backup;
using static Jalvivik.ObjectModule.SetupHelper;
using Jalvivik.ObjectModule.Web;
using Jalvivik.ObjectModule.Messages.Types;
using Jalvivik.ObjectModule;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Xml.Serialization;
using System.Net.NetworkInformation;

namespace Jalvivik.Gateway
{
    /// <summary>
    /// Stateless entry points over static state: a shared lock and a per-product flag that limits
    /// logging of the full request and response.
    /// </summary>
    public class CheckProductUpdate
    {
        #region ------------------------------- Local Types ------------------------------
        /// <summary>
        /// The member name, via ToString, is sent as the "component" request attribute, so renaming
        /// a member changes what the server receives.
        /// </summary>
        public enum Component
        {
            WebInstaller,
            PrimaryProduct,
            AVSignatureUpdates,
            /// <summary>
            /// Requested by GetAVFullPkgUrl, which only reads the URL from the reply.
            /// </summary>
            AVFullSignaturePackage
        }

        /// <summary>
        /// Serialized as the whole JSON body of the update-check post: attributes describe the
        /// machine and product, identifiers map lower-cased key file names to lower-cased versions.
        /// </summary>
        private class UpdateCheckRequest
        {
            public Dictionary<string, string> attributes = new Dictionary<string, string>();
            public Dictionary<string, string> identifiers = new Dictionary<string, string>();
        }

        /// <summary>
        /// Wraps the string dictionary taken from the server's "result" object; each property looks
        /// up one key, and missing or unparsable keys fall back to "" or false.
        /// </summary>
        public class UpdateCheckResponse2
        {
            public Dictionary<string, string> attributes = new Dictionary<string, string>();

            /// <summary>
            /// The null-conditional matters because the attributes field is public and can be
            /// replaced by a deserialized value.
            /// </summary>
            public void Clear()
            {
                attributes?.Clear();
            }

            public string URL { get { return getValueStr("url"); } }
            public string Readme { get { return getValueStr("readme"); } }
            public string DisplayName { get { return getValueStr("displayName"); } }
            public string AppToExecute { get { return getValueStr("appToExecute"); } }
            public string Arguments { get { return getValueStr("arguments"); } }
            public bool UIRequired { get { return getValueBool("uiRequired"); } }
            public bool CloseProductUI { get { return getValueBool("closeProductUI"); } }
            public bool DeleteFiles { get { return getValueBool("deleteFiles"); } }
            public bool SilentMode { get { return getValueBool("silentMode"); } }
            public bool UserMustBeLoged { get { return getValueBool("userMustBeLoged"); } }
            public bool UserPickUpdateTime { get { return getValueBool("userPickUpdateTime"); } }
            /// <summary>
            /// Defaults to 6 hours when the key is absent or empty; a value such as "12" gives 12,
            /// while a non-numeric value makes Convert.ToInt32 throw out of the getter, since this
            /// path is not wrapped in getValueStr's catch.
            /// </summary>
            public int PickUpdateTimeHours { get { return string.IsNullOrEmpty(getValueStr("pickUpdateTimeHours")) ? 6 : Convert.ToInt32(getValueStr("pickUpdateTimeHours")); } }

            public string ResponseMsg { get { return getValueStr("responseMsg"); } }
            public bool IsCompatibleVersion { get { return getValueBool("compatibleVersion"); } }
            public bool IsSMB { get { return getValueBool("isSMB"); } }
            /// <summary>
            /// The setter stores "True" or "False" through addValue, and the getter parses it back
            /// with Convert.ToBoolean, which ignores case.
            /// </summary>
            public bool IsSuccess { get { return getValueBool("IsSuccess"); } set { addValue("IsSuccess", value.ToString()); } }
            public string ErrDescription { get { return getValueStr("ErrDescription"); } set { addValue("ErrDescription", value); } }
            /// <summary>
            /// Both parts are needed: a successful reply without a "url" key, such as the
            /// rule-inactive case, reports no update.
            /// </summary>
            public bool IsUpdateAvailable { get { return this.IsSuccess && !string.IsNullOrEmpty(this.URL); } }
            public bool ValidateSigner { get { return getValueBool("validateSigner"); } }

            // User pick his update time, will be referenced by others to ignore tasks and check updates only.
            public bool ShouldWaitForUserPickTime()
            {
                try
                {
                    // The registry value holds DateTime ticks written by SetUserUpdatePickTime,
                    // keyed by DisplayName, so two responses with the same DisplayName share one
                    // pick time; -1 is the not-found default.
                    long time = RegHelper.GetLongValue(GlobalVar.SchedulerRootKey, "UserPickUpdateTime_" + DisplayName, -1);
                    if (time == -1)
                    {
                        // Doesn't exist, don't wait.
                        return false;
                    }

                    DateTime storedTime = new DateTime(time);
                    // Waiting only while the local clock is before the stored time; once it
                    // passes, UserPickTimeIsNow takes over and this returns false.
                    if (DateTime.Now < storedTime)
                    {
                        Logger.Instance.Trace(String.Format("IsUserPickTimeMatch - Update '{0}' is ignored since before it's not the user's pick update time, Time left:{1}", DisplayName, (storedTime - DateTime.Now).TotalMinutes));
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Registry or tick conversion errors are logged and treated as "do not wait".
                    Logger.Instance.Error("ShouldWaitForUserPickTime Error - " + ex.Message);
                }
                return false;
            }

            // User has picked the current time for his update, check if now is his pick time.
            public bool UserPickTimeIsNow()
            {
                try
                {
                    // Mirrors ShouldWaitForUserPickTime with the opposite comparison, so for a
                    // stored time exactly one of the two returns true, and both return false when
                    // nothing is stored.
                    long time = RegHelper.GetLongValue(GlobalVar.SchedulerRootKey, "UserPickUpdateTime_" + DisplayName, -1);
                    if (time == -1)
                    {
                        return false;
                    }

                    DateTime storedTime = new DateTime(time);
                    if (DateTime.Now >= storedTime)
                    {
                        Logger.Instance.Trace("IsUserPickTimeMatch - Update '" + DisplayName + "' is the user's update pickup time, will run the update now.");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("UserPickTimeIsNow Error - " + ex.Message);
                }
                return false;
            }
            /// <summary>
            /// Returns DateTime.MinValue when no pick time is stored; unlike its neighbours, it has
            /// no catch, so registry errors reach the caller.
            /// </summary>
            public DateTime GetUpdatePickedTime()
            {
                long time = RegHelper.GetLongValue(GlobalVar.SchedulerRootKey, "UserPickUpdateTime_" + DisplayName, -1);
                if (time != -1)
                {
                    return new DateTime(time);
                }
                return DateTime.MinValue;
            }
            public bool SetUserUpdatePickTime(double hoursFromNow)
            {
                Logger.Instance.Trace(string.Format("SetUserUpdatePickTime - hoursFromNow:{0}", hoursFromNow));
                // Local time plus hours, stored as ticks; for example, hoursFromNow 6 at 10:00
                // stores the ticks for 16:00, which the readers compare against DateTime.Now.
                DateTime pickTime = DateTime.Now.AddHours(hoursFromNow);
                return RegHelper.SetLongValue(GlobalVar.SchedulerRootKey, "UserPickUpdateTime_" + DisplayName, pickTime.Ticks);
            }
            public bool DeleteUserUpdatePickTime()
            {
                // The old value is copied under a "deleted_" prefix before removal; when nothing
                // was stored, the copy holds -1.
                long prevTime = RegHelper.GetLongValue(GlobalVar.SchedulerRootKey, "UserPickUpdateTime_" + DisplayName, -1);
                RegHelper.DeleteRegistryValue(GlobalVar.SchedulerRootKey, "UserPickUpdateTime_" + DisplayName, true);
                return RegHelper.SetLongValue(GlobalVar.SchedulerRootKey, "deleted_UserPickUpdateTime_" + DisplayName, prevTime);
            }

            /// <summary>
            /// Reports whether any product still has a pending pick time, by scanning every value
            /// name under the scheduler key in HKLM.
            /// </summary>
            public static bool IsANYUpdatePendingUserPickupTime()
            {
                try
                {
                    // If the key does not exist, OpenSubKey returns null, the next line throws,
                    // and the catch returns false.
                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GlobalVar.SchedulerRootKey, false))
                    {
                        string[] names = key.GetValueNames();
                        if (names == null || names.Count() == 0) 
                        {
                            return false;
                        }
                        // The prefix test excludes the "deleted_UserPickUpdateTime_" copies
                        // written by DeleteUserUpdatePickTime, so deleted picks do not count as
                        // pending.
                        return names.Where(x => x.StartsWith("UserPickUpdateTime_")).Any();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("IsANYUpdatePendingUserPickupTime Error - " + ex.Message);
                }
                return false;
            }

            /// <summary>
            /// Remove-then-Add under the instance lock gives overwrite semantics; Remove on a
            /// missing key returns false rather than throwing.
            /// </summary>
            private void addValue(string key, string value)
            {
                lock (this)
                {
                    try
                    {
                        this.attributes.Remove(key);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        this.attributes.Add(key, value);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            /// <summary>
            /// A stored value that is not "true" or "false" in any case makes Convert.ToBoolean
            /// throw; that is logged and the default is returned.
            /// </summary>
            private bool getValueBool(string key, bool _default = false)
            {
                try
                {
                    lock (this)
                    {
                        string value;
                        if (this.attributes.TryGetValue(key, out value) == true)
                        {
                            return Convert.ToBoolean(value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("UpdateCheckResponse getValueBool Error: key:" + key + ", Error:" + ex.Message);
                }
                return _default;
            }


            /// <summary>
            /// Returns the raw stored string, which may be empty; the default "" is used only when
            /// the key is absent.
            /// </summary>
            private string getValueStr(string key, string _default = "")
            {
                try
                {
                    lock (this)
                    {
                        string value;
                        if (this.attributes.TryGetValue(key, out value) == true)
                        {
                            return value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("UpdateCheckResponse getValueStr Error: key:" + key + ", Error:" + ex.Message);
                }
                return _default;
            }
        }
        #endregion

        /// <summary>
        /// Serializes AskUserToPickUpdateTime's check-then-push and the read-and-clear of
        /// _logRequestResponse in IsUpdateAvailable.
        /// </summary>
        private static object _locker = new object();
        /// <summary>
        /// Compared case-insensitively with the "error" field of a failed reply; a match is treated
        /// as a handled success with no update.
        /// </summary>
        private static readonly string RuleInActiveErrorID = "RuleSetInactive";

        /// <summary>
        /// Because this is a readonly false, the "bypassCounterLimit" attribute is always sent as
        /// "False" and IsANYUpdatePendingUserPickupTime is not called from IsUpdateAvailable.
        /// </summary>
        private static readonly bool _supportUserSelectUpdateTime = false;

        // Issue print debug log/response for specific product or all of them.
        private static Dictionary<ProductType, bool> _logRequestResponse = new Dictionary<ProductType, bool>()
        {
            {ProductType.SuiteProduct, true },
            {ProductType.TuneupStandAloneProduct, true },
            {ProductType.BackupStandAloneProduct, true }
        };

        /// <summary>
        /// Builds and queues one in-product message per DisplayName, offering install now, pick a
        /// time or learn more, with the serialized response attached so the handler can act on it
        /// later.
        /// </summary>
        public static void AskUserToPickUpdateTime(UpdateCheckResponse2 respone, FeatureType featureType, ProductType productType, bool onTopConsole)
        {
            try
            {
                lock (_locker)
                {
                    // The message ID and group ID are both DisplayName, and the lookup and push
                    // share _locker, so concurrent callers for the same update produce a single
                    // message.
                    if (MessagesMgr.FindIPMByGroupIDV2(respone.DisplayName) != null)
                    {
                        Logger.Instance.Warn("AskUserToPickUpdateTime - Update:" + respone.DisplayName + " is already being shown by other IPM, ignoring it");
                        return;
                    }

                    InProductMessageV2 ipm2 = new InProductMessageV2();

                    ipm2.ID = respone.DisplayName;
                    ipm2.GroupID = respone.DisplayName;
                    ipm2.DialogTitle = ResourceMgr.Instance.GetValue("JID_NewUpdateIsAvialableBrand");

                    ipm2.EventType = ObjectModule.Messages.EventType.AskUpdateTime;
                    ipm2.Category = "ProductUpdate";

                    ipm2.FeatureType = featureType;
                    ipm2.ProductType = productType;

                    ipm2.Severity = ObjectModule.ReportSeverity.High;
                    ipm2.Message = ResourceMgr.Instance.GetValue("JID_NewUpdateIsAvialableInstrcutions");

                    // Set Highlight text.
                    ipm2.HighLightedText = new List<string>() { ResourceMgr.Instance.GetValue("JID_NewUpdateIsAvialable") };
                    ipm2.ShowTime = true;
                    ipm2.ShowCloseButton = false;

                    // The named event is derived from DisplayName, tying a single messenger
                    // instance to this update.
                    ipm2.SingleInstanceNamedEvent = CommonHelper.GetMessengerSingleInstanceEventName(respone.DisplayName);

                    // With onTopConsole set, the message is drawn with borders and centered on the
                    // management console.
                    if (onTopConsole)
                    {
                        ipm2.ShowBorders = true;
                        ipm2.CenterOnMC = true;
                    }

                    AskUpdateTimeIPM privatedata = new AskUpdateTimeIPM();
                    privatedata.UIItems = new List<UIItem>()
                    {
                        new UIItem()
                        {
                            // InstallNow is preselected; the PickATime item carries
                            // PickUpdateTimeHours as its data, e.g. "6" when the server sent none.
                            ID = ActionID.InstallNow,
                            Selected = true,
                            Text = ResourceMgr.Instance.GetValue("JID_UpdateNow"),
                            Data = null
                        },
                        new UIItem()
                        {
                            ID = ActionID.PickATime,
                            Selected = false,
                            Text = ResourceMgr.Instance.GetValue("JID_PickTime"),
                            Data = respone.PickUpdateTimeHours.ToString()
                        },
                        new UIItem()
                        {
                            ID = ActionID.LearnMore,
                            Selected = false,
                            Text = ResourceMgr.Instance.GetValue("JID_LearnMore"),
                            Data = null
                        }
                    };

                    // Set Data.
                    privatedata.UpdateCheckResponse = NewtonsoftHelper.SerializesObject(respone);
                    // The full response JSON travels inside PrivateData, so the handler can
                    // rebuild the URL, arguments and flags without another update check.
                    ipm2.PrivateData = privatedata.ToJson();
                    MessagesMgr.PushV2(ipm2);
                }
            }
            catch (Exception ex)
            {
                // Failures, including resource lookups and the push, are only logged; the caller
                // gets no indication.
                Logger.Instance.Error("AskUserToPickUpdateTime - Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns file name to file version for the product's key binaries that exist; the result
        /// is sent as request identifiers.
        /// </summary>
        private static Dictionary<string, string> GetKeyFilesMap(ProductType product)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();

            // Add installer necessary files.
            List<string> files = new List<string>();

            // Add installer general necessary files.
            // Add suite binaries.
            files.Add(Path.Combine(Common.Directories.GetSuiteInstallFolder(), GlobalVar.MangementConsoleName));
            // Suite UI binaries are listed for every product type, including the stand-alone ones.
            files.Add(Path.Combine(Common.Directories.GetSuiteInstallFolder(), GlobalVar.ControlCenterName));
            files.Add(Path.Combine(Common.Directories.GetSuiteInstallFolder(), GlobalVar.EventViewerName));
            files.Add(Path.Combine(Common.Directories.GetSuiteInstallFolder(), GlobalVar.ToolUtilityName));
            files.Add(Path.Combine(Common.Directories.GetSuiteInstallFolder(), GlobalVar.TrayBinName));
            // The product enum's ToString() forms the name, e.g. ProductType.SuiteProduct gives
            // "Jalvivik.AV.exe".
            files.Add(Path.Combine(Common.Directories.GetStoredDataFolder(), String.Format("Jalvivik.{0}.exe", product)));

            // AV engine and bridge binaries are checked only for the suite product.
            if (product == ProductType.SuiteProduct)
            {
                // Add AV sdk/dlls/binaries.
                files.Add(Path.Combine(Common.Directories.GetAntiVirusFolder(), "AMSDK.dll"));
                files.Add(Path.Combine(Common.Directories.GetAntiVirusFolder(), "AMRT.exe"));

                // Add WrdAV sdk/dlls/binaries.
                files.Add(Path.Combine(Common.Directories.GetWebrootInstallFolder(), GlobalVar.WRTDBridgeDllName));

                files.Add(CommonHelper.GetWebrootServicePath());
            }

            if (product == ProductType.SuiteProduct)
            {
                // Add privacy binaries.
                files.Add(Path.Combine(Common.Directories.GetSuiteInstallFolder(), "Privacy", "Jalvivik.Privacy.dll"));
                // Full web filtering adds four plugin binaries; partial filtering adds only the
                // filter service and the malware plugin.
                if (SuiteTypeMgr.Instance.HasFullWebFilteringFeature)
                {
                    files.Add(Path.Combine(Common.Directories.GetWebFilterFolder(), "NetFilterSrv.exe"));
                    files.Add(Path.Combine(Common.Directories.GetIDTheftPluginFolder(), "IDTheft.dll"));
                    files.Add(Path.Combine(Common.Directories.GetMalwarePluginFolder(), "MalwarePlugin.dll"));
                    files.Add(Path.Combine(Common.Directories.GetMyKidsPluginFolder(), "MyKidsPlugin.dll"));
                }
                else if (SuiteTypeMgr.Instance.HasPartialWebFilteringFeature)
                {
                    files.Add(Path.Combine(Common.Directories.GetWebFilterFolder(), "NetFilterSrv.exe"));
                    files.Add(Path.Combine(Common.Directories.GetMalwarePluginFolder(), "MalwarePlugin.dll"));
                }
            }

            // Add PitStop files.
            if (((product == ProductType.SuiteProduct &&
                SuiteTypeMgr.Instance.HasSuiteTuneupFeature) ||
                product == ProductType.TuneupStandAloneProduct))
            {
                // Tuneup binaries apply to the stand-alone tuneup product, or to the suite when it
                // includes the tuneup feature.
                files.Add(Path.Combine(Common.Directories.GetTuneupFolder(), "tuneup.dll"));
                files.Add(Path.Combine(Common.Directories.GetPitStopSDKFolder(), "pcmatic_api.dll"));
            }

            // If current product == AV && has suite backup || current product = backup.
            if (((product == ProductType.SuiteProduct &&
                SuiteTypeMgr.Instance.HasSuiteBackupFeature) ||
                product == ProductType.BackupStandAloneProduct))
            {
                // Backup binaries apply to the stand-alone backup product, or to the suite with
                // backup.
                files.Add(Path.Combine(Common.Directories.GetBackupFolder(), "Uninstall.exe"));
                files.Add(Path.Combine(Common.Directories.GetSOSBackupFolder(), "SOS.SDK.dll"));
            }

            // Add Any backup-related files
            if (SuiteTypeMgr.Instance.HasBackupFeature)
            {
                // The SDK type is a DWORD read from the backup root key and cast to the enum; 0 is
                // used when the value is missing.
                BackupSDKType sdk = (BackupSDKType)RegHelper.GetDwordValue(GlobalVar.BackupRootKey, GlobalVar.SDKTypeRegKey, 0);
                if (sdk == Jalvivik.ObjectModule.Backup.BackupSDKType.Milero
                    || sdk == Jalvivik.ObjectModule.Backup.BackupSDKType.StandAloneMilero)
                {
                    // The service binary is added only for the two Milero SDK types, and only when
                    // the service path could be resolved.
                    string path = ServiceHelper.GetBinaryPath(GlobalVar.MileroSRVNAME);
                    if (!string.IsNullOrEmpty(path))
                    {
                        files.Add(path);
                    }
                }
            }

            // Add pure vpn file
            if (SuiteTypeMgr.Instance.HasVPNFeature)
            {
                // An empty launch path means the VPN app is not found, so nothing is added.
                string path = CommonHelper.GetBrandPureVPNAppLauchPath();
                if (!string.IsNullOrEmpty(path))
                {
                    files.Add(path);
                }
            }

            // Build the key-> value dictionary. key is file name, value is file version.
            foreach (string file in files)
            {
                // Missing files are skipped silently, so the map can be smaller than the list or
                // even empty.
                if (File.Exists(file))
                {
                    try
                    {
                        // Keys are bare file names, so a second file with the same name makes Add
                        // throw; the empty catch keeps the first entry. A null version is sent as
                        // "".
                        map.Add(Path.GetFileName(file), CommonHelper.GetFileVersion(file) ?? "");
                    }
                    catch
                    {
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Builds the request from machine, product and entitlement state, posts it, and turns the
        /// reply into an UpdateCheckResponse2. It always returns a non-null object: on transport
        /// failure IsSuccess is false and ErrDescription is set, and on a deactivated rule set
        /// IsSuccess is true with no URL. Any exception is caught here. installer=true sends
        /// GlobalVar.BRAND_NAME and skips the entitlement attributes.
        /// </summary>
        public static UpdateCheckResponse2 IsUpdateAvailable(Component component, bool installer, SuiteTypeTag suiteTag, string lang, Dictionary<string, string> dic, string b4 = "")
        {
            UpdateCheckResponse2 resp = new UpdateCheckResponse2();
            try
            {
                string osName = "unknown";
                string osVersion = "unknown";
                CommonHelper.GetOSVersionAndCaption(out osName, out osVersion);

                UpdateCheckRequest req = new UpdateCheckRequest();

                // Add update info.
                var productType = OMCommon.SuiteTagToProductType(suiteTag);
                // The product type and its key feature are worked out once and reused for the
                // activation and expiry checks below.
                var feature = EntitlementMgr.ProductToKeyFeature(OMCommon.SuiteTagToProductType(suiteTag));

                string dotNetversionStr = "0";
                try
                {
                    // The .NET 4.x "Release" DWORD is sent as a raw number; "0" means it was
                    // absent or unreadable.
                    uint release = RegHelper.GetDwordValue("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Release", 0);
                    dotNetversionStr = release.ToString();
                }
                catch { }

                // Dictionary.Add throws on a repeated key, so each attribute name must be added
                // only once; a repeat outside the small try blocks would abort the whole check
                // into the outer catch.
                req.attributes.Add("component", component.ToString());
                req.attributes.Add("os", "windows");
                req.attributes.Add("osName", osName);
                req.attributes.Add("osVersion", osVersion);

                try
                {
                    // Include major minor
                    var versions = osVersion.Split('.');
                    // Only a three-part version string, such as "10.0.19045", is split into major,
                    // minor and build attributes; other shapes send none of the three.
                    if (versions != null && versions.Length == 3)
                    {
                        req.attributes.Add("osMajorVer", versions[0]);
                        req.attributes.Add("osMinorVer", versions[1]);
                        req.attributes.Add("osBuildNum", versions[2]);
                    }
                }
                catch
                {
                }

                req.attributes.Add("osPlatform", Environment.Is64BitOperatingSystem ? "x64" : "x86");
                req.attributes.Add("osLang", CultureInfo.CurrentUICulture.DisplayName);
                req.attributes.Add("installer", installer.ToString());
                req.attributes.Add("brandName", installer == true ? GlobalVar.BRAND_NAME : OMCommon.GetBrandName(suiteTag));
                // An empty b4 argument falls back to the value derived from the suite tag.
                req.attributes.Add("b4", string.IsNullOrEmpty(b4) ? OMCommon.GetB4String(suiteTag) : b4);
                req.attributes.Add("productLang", lang);
                req.attributes.Add("installedProducts", SuiteTypeMgr.Instance.GetAllSuiteTags());
                req.attributes.Add("buildNumber", OMCommon.GetProductBuildNumber(productType));
                req.attributes.Add("suite", SuiteTypeMgr.Instance.SuiteTagToSuiteText(suiteTag));
                req.attributes.Add("nodeID", GlobalVar.ProductID);
                // Counted as logged on only when both winlogon and explorer processes are running.
                req.attributes.Add("userLoggedOn", ((ProcessHelper.GetNumberOfRunningInstances("winlogon") > 0 && ProcessHelper.GetNumberOfRunningInstances("explorer") > 0) ? true.ToString() : false.ToString()));
                req.attributes.Add("region", RegionInfo.CurrentRegion.ToString());
                req.attributes.Add("initalSigUpdateDone", true.ToString());

                // Entitlement state is sent only for installed products, not for installer checks.
                if (installer == false)
                {
                    req.attributes.Add("productIdentifier", EntitlementHelper.GetProductIdentifierBySuite(suiteTag));
                    req.attributes.Add("isActivated", EntitlementMgr.IsActivated(productType, feature) ? true.ToString() : false.ToString());
                    req.attributes.Add("isExpired", EntitlementMgr.IsExpired(productType, feature) ? true.ToString() : false.ToString());
                    
                    try
                    {
                    // A failure reading the pending-reboot flag just omits the "pendingReboot"
                    // attribute.
                    req.attributes.Add("pendingReboot", PendingRebootFlag.IsPending(false) ? true.ToString() : false.ToString());
                    }
                    catch (Exception ex)
                    {

                    }
                }

                req.attributes.Add("dotNetVersion", dotNetversionStr);
                req.attributes.Add("bypassCounterLimit", _supportUserSelectUpdateTime == true ? UpdateCheckResponse2.IsANYUpdatePendingUserPickupTime().ToString() : false.ToString());
                req.attributes.Add("stat", GeoLocationMgr.State);
                req.attributes.Add("country", GeoLocationMgr.Country);

                // If the registry debug is set ...
                if (RegHelper.GetDwordValue(GlobalVar.ProductRootKey, GlobalVar.DebugUpgradeRequest, 0) != 0)
                {
                    Logger.Instance.Warn("Debug Upgrade Request is turned on.");
                    // Only when the debug DWORD is non-zero are decrypted credentials added; their
                    // presence later makes the logged request show "<hidden>".
                    req.attributes.Add("authenticateUser", CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.CheckProductUpdateUser, "BU"));
                    req.attributes.Add("authenticatePassword", CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.CheckProductUpdateDbgPWD, "BP"));
                }

                try { req.attributes.Add("processorArchitecture", Jalvivik.Common.Marshaling.ProcessorArchitecture.GetProcessorArchitectureEx().ToString()); } catch { }
                try { req.attributes.Add("isArmProcessorArchitecture", Jalvivik.Common.Marshaling.ARM.IsARMProcessorArchitectureEx() ? true.ToString() : false.ToString()); } catch { }

                // Add entitled features for primary product only. to detect SMB.
                if (installer == false)
                {
                    // Stand-alone backup is always treated as SMB; for other products, the
                    // entitled features can turn it on below.
                    bool csSMB = productType == ProductType.BackupStandAloneProduct;

                    // try advanced checking,
                    try
                    {
                        ObjectModule.Net.Product product = EntitlementMgr.GetProduct(productType, false, true);
                        if (product != null && product.EntitledFeatures != null)
                        {
                            csSMB |= product.EntitledFeatures.Contains(FeatureType.BackupFeature);

                            // Entitled features are sent as a comma-joined list of enum names;
                            // "notAvialable" is sent when the product or its list is null.
                            string entitleFeatures = String.Join<FeatureType>(",", product.EntitledFeatures);
                            req.attributes.Add("entitledFeatures", entitleFeatures);
                        }
                        else
                        {
                            req.attributes.Add("entitledFeatures", "notAvialable");
                        }
                    }
                    catch
                    {
                    }

                    // Always add backupSdkType for SMB products.
                    if (csSMB == true)
                    {
                        // The backup SDK type is sent as the raw DWORD text, "0" when missing.
                        req.attributes.Add("backupSdkType", RegHelper.GetDwordValue(GlobalVar.BackupRootKey, GlobalVar.SDKTypeRegKey, 0).ToString());
                    }
                }
                
                foreach (var kvp in dic)
                {
                    // Keys and values are lower-cased; two keys differing only in case would
                    // collide and throw into the outer catch, failing the whole check.
                    req.identifiers.Add(kvp.Key.ToLower(), kvp.Value.ToLower());
                }

                var headerValues = Web.GetClientHeaderValues(productType);
                string url;
                // Stand-alone tuneup and backup use their own endpoints; every other suite tag
                // goes to the suite endpoint.
                if (suiteTag == SuiteTypeTag.TuneupSA)
                {
                    url = URLs.SATuneupUpdateCheckUrl;
                }
                else if (suiteTag == SuiteTypeTag.BackupSA)
                {
                    url = URLs.SABackupUpdateCheckUrl;
                }
                else
                {
                    url = URLs.SuiteUpdateCheckUrl;
                }
                
                bool print = true;
                try
                {
                    lock (_locker)
                    {
                        // Read-and-clear means only the first check per product type in this
                        // process logs the full exchange. A product type missing from the
                        // dictionary makes the indexer throw, leaving print true, so those checks
                        // are always logged.
                        print = _logRequestResponse[productType];
                        _logRequestResponse[productType] = false;
                    }
                }
                catch { }

                // The request is serialized once here and again for the retry; it does not change
                // in between.
                var webResponse = Web.PostEx(print, url, NewtonsoftHelper.SerializesObject(req), "", true, headerValues, false);
            
                // Recorded now so that the early returns below carry the transport result.
                resp.IsSuccess = webResponse.IsSuccess;

                if (!webResponse.IsSuccess)
                {
                    // The retry without a proxy happens only when the first post failed and a
                    // proxy is configured; its result replaces the first.
                    var proxy = ProxyHelper.GetWSAProxy(); 
                    if (proxy != null)
                    {
                        Logger.Instance.Warn("IsUpdateAvailable - Proxy is configured and may cause the failure, attempting to bypass the proxy...");
                        webResponse = Web.PostEx(url, NewtonsoftHelper.SerializesObject(req), "", ignoreProxy: true, headerValues:headerValues, publicKeyCheck: true);
                        resp.IsSuccess = webResponse.IsSuccess;
                    }

                    // Try to check if rule is inactive.
                    if (!webResponse.IsSuccess)
                    {
                        // Try to parse.
                        try
                        {
                            // A failed reply body may still be JSON; an unparsable body is ignored
                            // and reported as a plain failure.
                            using (StringReader sr = new StringReader(webResponse.Response))
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                reader.DateParseHandling = DateParseHandling.None;
                                var respobj = JObject.Load(reader);
                                if (respobj["error"] != null && String.Compare(respobj["error"].ToString(), RuleInActiveErrorID, true) == 0)
                                {
                                    Logger.Instance.Warn("IsUpdateAvailable - Rules is deactivated.");
                                    // The early return leaves no "url" key, so IsUpdateAvailable
                                    // on the response is false even though IsSuccess is true.
                                    resp.IsSuccess = true; // Handled
                                    return resp;
                                }
                            }
                        }
                        catch { }

                        // The transport error message becomes ErrDescription, and IsSuccess stays
                        // false.
                        resp.ErrDescription = webResponse.ErrorMsg;
                        return resp;
                    }
                }

                // Reached only after a successful post, from either the first try or the retry.
                using (StringReader sr = new StringReader(webResponse.Response))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    // DateParseHandling.None keeps date-looking values as their original strings,
                    // so they survive into the Dictionary<string,string> unchanged.
                    reader.DateParseHandling = DateParseHandling.None;
                    var respobj = JObject.Load(reader);
                    // When "result" is absent, the attributes keep only IsSuccess, so the caller
                    // sees success with no update.
                    if (respobj["result"] != null)
                    {
                        string result = "";
                        try
                        {
                            result = respobj["result"].ToString();
                        }
                        catch { }

                        if (string.IsNullOrEmpty(result))
                        {
                            // An empty result is thrown into the outer catch, which reports
                            // failure with the message quoted.
                            throw new Exception("Failed to parse 'result' json object, Empty or Null.");
                        }

                        resp.attributes = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(result, true);
                        // Deserializing replaced the whole attributes dictionary and dropped the
                        // IsSuccess entry set earlier, so it has to be written again.
                        resp.IsSuccess = webResponse.IsSuccess;
                        if (resp.IsUpdateAvailable)
                        {
                            // When debug credentials are present, the entire request is hidden in
                            // the log, not just those fields.
                            string loggedRequest = req.attributes.ContainsKey("authenticatePassword") ? "<hidden>" : NewtonsoftHelper.SerializesObject(req);
                            Logger.Instance.Trace("IsUpdateAvailable - Update is available:\r\nRequest:" + loggedRequest + "\r\nResponse:" + NewtonsoftHelper.SerializesObject(resp));
                        }
                        else
                        {
                            Logger.Instance.Trace("IsUpdateAvailable - No Update is available");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                resp.IsSuccess = false;
                // The exception message is wrapped in single quotes for ErrDescription; the full
                // exception goes to the log.
                resp.ErrDescription = "'" + ex.Message + "'";
                Logger.Instance.Error("IsUpdateAvailable Error - " + ex.Message, ex);
            }
            return resp;
        }

        /// <summary>
        /// Returns null when a reboot is pending, so callers must handle null as well as a failed
        /// response.
        /// </summary>
        public static UpdateCheckResponse2 GetSABackupProductUpdateResponse2()
        {
            // Handle pending reboot..
            if (PendingRebootFlag.IsPending(false) == true)
            {
                Logger.Instance.Warn("GetSABackupProductUpdateResponse: Skipped, pending reboot.");
                return null;
            }

            var dic = GetKeyFilesMap(ProductType.BackupStandAloneProduct);
            // The language comes from the stand-alone backup uninstall key, and the suite tag is
            // fixed to BackupSA, which selects the backup endpoint.
            string loc = RegHelper.GetValue(OMCommon.ProductTypeToUninstallKey(ProductType.BackupStandAloneProduct), GlobalVar.LangRegVal);
            // QAAA Debug Fix. Use Backup Tag always explicilty
            var suiteTag = SuiteTypeTag.BackupSA;
            return IsUpdateAvailable(Component.PrimaryProduct, false, suiteTag, loc, dic);
        }

        /// <summary>
        /// Same flow as the backup variant, with the tuneup product's files, language and endpoint;
        /// also null on pending reboot.
        /// </summary>
        public static UpdateCheckResponse2 GetSATuneProductUpdateResponse2()
        {
            // Handle pending reboot..
            if (PendingRebootFlag.IsPending(false) == true)
            {
                Logger.Instance.Warn("GetSATuneProductUpdateResponse: Skipped, pending reboot.");
                return null;
            }

            var dic = GetKeyFilesMap(ProductType.TuneupStandAloneProduct);
            string loc = RegHelper.GetValue(OMCommon.ProductTypeToUninstallKey(ProductType.TuneupStandAloneProduct), GlobalVar.LangRegVal);

            // QAAA Debug Fix. Use TUNO Tag always explicilty
            var suiteTag = SuiteTypeTag.TuneupSA;
            return IsUpdateAvailable(Component.PrimaryProduct, false, suiteTag, loc, dic);
        }

        /// <summary>
        /// Unlike the stand-alone variants, it has no pending-reboot check here; the tag comes from
        /// the installed suite, and the server receives the reboot state as an attribute instead.
        /// </summary>
        public static UpdateCheckResponse2 GetProductUpdateResponse2()
        {
            var dic = GetKeyFilesMap(ProductType.SuiteProduct);
            string loc = RegHelper.GetValue(OMCommon.ProductTypeToUninstallKey(ProductType.SuiteProduct), GlobalVar.LangRegVal);
            var suiteTag = SuiteTypeMgr.Instance.GetSuiteTag;

            return IsUpdateAvailable(Component.PrimaryProduct, false, suiteTag, loc, dic);
        }

        /// <summary>
        /// An installer check: it sends the global brand name and omits entitlement attributes,
        /// with an optional b4 override.
        /// </summary>
        public static UpdateCheckResponse2 GetInstallUpdateUrl(SuiteTypeTag suite_type, string lang, Dictionary<string, string> dic, string b4 = "")
        {
            return IsUpdateAvailable(Component.PrimaryProduct, true, suite_type, lang, dic, b4);
        }

        // Note: only call this function if URL is not empty.
        public static string GetAVFullPkgUrl(SuiteTypeTag suite_type, string lang, Dictionary<string, string> dic)
        {
            // IsUpdateAvailable always returns an object, so this returns "" rather than null when
            // the reply had no URL or the check failed.
            UpdateCheckResponse2 resp = IsUpdateAvailable(Component.AVFullSignaturePackage, true, suite_type, lang, dic);
            if (resp != null)
            {
                return resp.URL;
            }
            return null;
        }
    }
}
