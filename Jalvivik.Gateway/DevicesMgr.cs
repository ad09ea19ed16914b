/*
 * Manages the local device record and the cloud device list. Load gathers OS and product facts
 * into static fields and restores the local device from a JSON file, creating a default one when
 * the file is absent or empty. Update stamps fresh statistics, entitlement, banners and those
 * cached facts onto the local device, then hands off to Save. Save writes the file and, when asked
 * and cloud devices are enabled, posts it in a background task whose successful reply goes to
 * Sync, which replaces the in-memory device. Server replies are turned into Device objects by
 * _getSingleDevice, which Parse, ParseSingleDevice and Sync all use, and one static lock guards
 * the local device and the cached facts.
 */
#region NameSpaces

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Devices;
using Jalvivik.ObjectModule.Web;
using System.ComponentModel;

#endregion

namespace Jalvivik.Gateway
{
    /// <summary>
    /// Holds only static state and methods, so every caller shares the same local device and cached
    /// environment facts.
    /// </summary>
    public class DevicesMgr
    {
        #region Privates

        /// <summary>
        /// Guards _localDevice and the cached environment fields; Load, Update, Save, Sync and
        /// GetLocalDevice take it, and Update calls Save after releasing it, so the file write
        /// happens under a separate acquisition.
        /// </summary>
        static object _locker = new object();
        /// <summary>
        /// File names of the avatar images found in the assets folder, each mapped to an empty
        /// string; Load fills it.
        /// </summary>
        static Dictionary<string, string> _avatars = new Dictionary<string, string>();
        /// <summary>
        /// Persistent copy of the local device as UTF-8 JSON; Load reads or creates it and every
        /// Save overwrites it.
        /// </summary>
        static string _statFilePath = Path.Combine(Directories.GetDatabasesFolder(), "device.json");
        /// <summary>
        /// The in-memory local device; Load and Sync replace it with a freshly deserialized object,
        /// while Update edits its fields in place.
        /// </summary>
        static Device _localDevice = null;
        /// <summary>
        /// Environment and product facts captured by Load and copied onto the local device by every
        /// Update; they stay empty until Load runs.
        /// </summary>
        static string _osName = string.Empty;
        static string _osVersion = string.Empty;
        static string _osPlatform = string.Empty;
        static string _osLang = string.Empty;
        static string _productLang = string.Empty;
        static string _suiteTypes = string.Empty;
        static string _buildNumber = string.Empty;
        static string _dotNetVersion = string.Empty;
        static string _productName = string.Empty;
        /// <summary>
        /// Age limit in days passed to the overview stats of non-local devices; Load replaces the
        /// default 90 with the UnresponsiveDeviceIntervalDays app setting when that setting is
        /// present and numeric.
        /// </summary>
        static double _unresponsiveDeviceIntervalDays = 90; //default: 90 days

        #endregion

        #region Privates Methods

        /// <summary>
        /// Builds a Device from one server JSON object and returns null only when an error escapes
        /// the inner handlers. With localDevice true the device is marked not deletable and its
        /// overview stats get double.MaxValue instead of the configured interval.
        /// </summary>
        static Device _getSingleDevice(JObject joResponse, bool localDevice = false)
        {
            try
            {
                Device device = new Device();
                JEnumerable<JToken> details = JEnumerable<JToken>.Empty;
                // Details are read as Key/Value pairs; a bad pair is logged and skipped, and a
                // missing or malformed Details node leaves the device without details instead of
                // failing the whole parse.
                try
                {
                    if (joResponse["Details"] != null)
                    {
                        details = joResponse["Details"].Children();
                    }
                    if (details.Count() > 0)
                    {
                        foreach (JToken record in details)
                        {
                            try
                            {
                                device.AddDetail((string)record["Key"], (string)record["Value"]);
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error("DevicesMgr Details Parse Error - " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception) { }

                device.DeviceID = (string)joResponse["DeviceId"];
                device.Name = (string)joResponse["Name"];
                try
                {
                    // A missing or unrecognized DeviceType string makes Enum.Parse throw; the
                    // device is then kept as Unknown, which also skips the overview report below.
                    device.DeviceType = (DeviceType)Enum.Parse(typeof(DeviceType), (string)joResponse["DeviceType"]);
                }
                catch (Exception)
                {
                    Logger.Instance.Error(string.Format("DevicesMgr _getSingleDevice, unknown device, response:{0}", joResponse));
                    device.DeviceType = DeviceType.Unknown;
                }
                device.CreatedDate = CommonHelper.ConvertToLocalTimeStr((string)joResponse["CreatedDate"]);
                device.Status = (string)joResponse["Status"];
                device.ImageURL = (string)joResponse["ImageUrl"];
                // Starts as Protected; only the overview stats below can change it.
                device.Stat = Status.Protected;
                try
                {
                    device.LastSyncDate = (string)joResponse["LastSyncDate"];
                }
                catch { }
                // A missing sync date becomes the text of DateTime.MinValue, so the device always
                // carries a date string.
                if (string.IsNullOrEmpty(device.LastSyncDate))
                {
                    Logger.Instance.Warn(string.Format("DevicesMgr _getSingleDevice - LastSyncDate is empty, will set to {0}", DateTime.MinValue));
                    device.LastSyncDate = DateTime.MinValue.ToString();
                }
                device.Deletable = !localDevice;
                // Only PCSecure and SuperProtect devices get an overview report; other types leave
                // OverViewReport at whatever Device sets by default.
                if (device.DeviceType == DeviceType.PCSecure || device.DeviceType == DeviceType.SuperProtect)
                {
                    if (!string.IsNullOrEmpty(device.GetDetail("Statistics")))
                    {
                        Status status;
                        // The device is wrapped in a DevicePacket for the stats helper, which also
                        // reports the overall status through the out parameter.
                        device.OverViewReport = OverviewStatGate.GetDeviceOverviewStats(new DevicePacket(device), localDevice ? double.MaxValue : _unresponsiveDeviceIntervalDays, out status);
                        device.Stat = status;
                        // Blink is set only when some report line of some feature in some suite
                        // blinks; one blinking line in one suite is enough.
                        device.Blink = false;
                        //for each suite
                        if (device.OverViewReport.Where(x => x.Value.Where(y => y.Value.deviceReport.ReportLines.Where(z => z.Blink).Any()).Any()).Any())
                        {
                            device.Blink = true;
                        }
                    }
                    else
                    {
                        // A supported device without a Statistics detail still gets an empty,
                        // non-null report list.
                        device.OverViewReport = new List<KeyValuePair<SuiteTypeTag, Dictionary<FeatureType, OverviewItem>>>();
                    }
                }
                return device;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("DevicesMgr _getSingleDeviceEx Error - " + ex.Message);
            }
            return null;

        }

        /// <summary>
        /// Collects the optional current device followed by each parsed entry of Results, in server
        /// order. It returns null rather than an empty list when nothing was parsed, and Parse uses
        /// that null to leave its list untouched.
        /// </summary>
        static List<Device> _getDevices(JObject joResponse, bool includeLocalDevice)
        {
            List<Device> returnData = null;

            JEnumerable<JToken> details = JEnumerable<JToken>.Empty;

            try
            {
                #region LocalDevice
                try
                {
                    if (includeLocalDevice)
                    {
                        // The CurrentDevice node is parsed with the default localDevice flag; a
                        // missing or non-object node is swallowed so that Results is still read.
                        Device localDevice = _getSingleDevice((JObject)joResponse["CurrentDevice"]);
                        if (localDevice != null)
                        {
                            if (returnData == null)
                            {
                                returnData = new List<Device>();
                            }
                            returnData?.Add(localDevice);
                        }
                    }
                }
                catch (Exception) { }
                #endregion
                try
                {
                    // Without a Results node the method returns what it already has, which is
                    // either just the current device or null.
                    details = joResponse["Results"].Children();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warn("DevicesMgr _getDevices - No Results nodes - " + ex.Message);
                    return returnData;
                }
                if (details.Count() != 0)
                {
                    foreach (JToken record in details)
                    {
                        // Entries that fail to parse come back null and are dropped, so the list
                        // can be shorter than Results.
                        Device device = _getSingleDevice((JObject)record);
                        if (device != null)
                        {
                            if (returnData == null)
                            {
                                returnData = new List<Device>();
                            }
                            returnData?.Add(device);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("DevicesMgr _getDevices Error - " + ex.Message);
            }
            return returnData;
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Asks the server to soft-delete the device whose id is appended to the slashed delete
        /// URL. It returns false when cloud devices are disabled or on any exception, otherwise the
        /// request's success flag.
        /// </summary>
        public static bool SoftDelete(string nodeid)
        {
            try
            {
                Logger.Instance.Trace("DevicesMgr SoftDelete - Request to delete:" + nodeid);

                if (!Jalvivik.ObjectModule.LocalConfig.Connectivity.DevicesOn)
                {
                    Logger.Instance.Warn("DevicesMgr SoftDelete - Request denied since cloud devices is not supported in this build.");
                    return false;
                }


                Web returnData = Web.GetEx(URLs.GetSlashed(URLs.DeviceSoftDeleteURL) + nodeid, string.Empty, string.Empty, null);
                return returnData.IsSuccess;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("DevicesMgr SoftDelete Error - Error:" + ex.Message + " deleting:" + nodeid);
            }
            return false;
        }

        /// <summary>
        /// Sends an invitation by email for a device type, which is first mapped to a product
        /// identifier: PCSecure uses the caller's product type, WinOptimize the stand-alone tune-up
        /// product and SuperProtect the stand-alone backup product. Any other type, disabled cloud
        /// devices or an exception give false.
        /// </summary>
        public static bool Invite(ProductType productType, string emailAddress, DeviceType deviceType)
        {
            try
            {
                Logger.Instance.Trace(string.Format("DevicesMgr Invite - Request to invite {0}, {1}", emailAddress, deviceType));

                if (!Jalvivik.ObjectModule.LocalConfig.Connectivity.DevicesOn)
                {
                    Logger.Instance.Warn("DevicesMgr Invite - Request denied since cloud devices is not supported in this build.");
                    return false;
                }
                string productId = string.Empty;
                if (deviceType == DeviceType.PCSecure)
                {
                    productId = EntitlementHelper.GetProductIdentifier(productType);

                }
                else if (deviceType == DeviceType.WinOptimize)
                {
                    productId = EntitlementHelper.GetProductIdentifier(ProductType.TuneupStandAloneProduct);
                }
                else if (deviceType == DeviceType.SuperProtect)
                {
                    productId = EntitlementHelper.GetProductIdentifier(ProductType.BackupStandAloneProduct);
                }
                else
                {
                    Logger.Instance.Error(string.Format("DevicesMgr Invite - Unsupported Request to invite {0}, {1}", emailAddress, deviceType));
                    return false;
                }
                Web returnData = Web.GetEx(URLs.InviteURL(emailAddress, productId), string.Empty, string.Empty, null);
                return returnData.IsSuccess;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("DevicesMgr Invite {0}, {1} Error - ", emailAddress, deviceType) + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Rewrites every cached field and _localDevice under the lock. Returns true once the local
        /// device is loaded, and false if reading, writing or deserializing the file throws.
        /// </summary>
        public static bool Load()
        {
            string payload = string.Empty;
            try
            {
                lock (_locker)
                {
                    CommonHelper.GetOSVersionAndCaption(out _osName, out _osVersion);
                    _osPlatform = (Environment.Is64BitOperatingSystem ? "x64" : "x86");
                    _osLang = System.Globalization.CultureInfo.CurrentUICulture.DisplayName;
                    _productName = GlobalVar.PRODUCT_NAME;
                    _productLang = RegHelper.GetValue(GlobalVar.ProductRootKey, GlobalVar.LangRegVal, "");
                    _suiteTypes = SuiteTypeMgr.Instance.GetAllSuiteTags();
                    // .NET Framework 4 release number read from the registry and stored as decimal
                    // text, with 0 passed as the fallback when the value is absent.
                    _dotNetVersion = RegHelper.GetDwordValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 0).ToString();
                    try
                    {
                        // The build number comes from the first matching product in the order
                        // suite, stand-alone tune-up, stand-alone backup; when none matches or the
                        // result is empty, the file version of the control center file in the
                        // install folder is used.
                        if (SuiteTypeMgr.Instance.HasAntiVirusFeature)
                        {
                            _buildNumber = OMCommon.GetProductBuildNumber(ProductType.SuiteProduct);
                        }
                        else if (SuiteTypeMgr.Instance.HasStandAloneTuneup)
                        {
                            _buildNumber = OMCommon.GetProductBuildNumber(ProductType.TuneupStandAloneProduct);
                        }
                        else if (SuiteTypeMgr.Instance.HasStandAloneBackup)
                        {
                            _buildNumber = OMCommon.GetProductBuildNumber(ProductType.BackupStandAloneProduct);
                        }
                        if (string.IsNullOrEmpty(_buildNumber))
                        {
                            _buildNumber = CommonHelper.GetFileVersion(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.ControlCenterName), false);
                        }
                    }
                    catch (Exception) { }
                    try
                    {
                        // The ?? keeps the current value when the key is absent. A setting of "30"
                        // gives 30 days, while a non-numeric setting makes the conversion throw
                        // and leaves the previous value.
                        _unresponsiveDeviceIntervalDays = System.Convert.ToDouble(ConfigurationManager.AppSettings["UnresponsiveDeviceIntervalDays"] ?? (object)_unresponsiveDeviceIntervalDays);
                    }
                    catch { }
                    try
                    {
                        //add image for draw
                        _avatars = Directory.GetFiles(Directories.GetAssetsFolder(), "avatar*.png").ToDictionary(item => System.IO.Path.GetFileName(item), item => string.Empty);
                    }
                    catch (Exception) { }
                    if (File.Exists(_statFilePath))
                    {
                        payload = File.ReadAllText(_statFilePath, Encoding.UTF8);
                    }
                    // A missing or empty file yields a default local device: it is named after
                    // this machine, uses the product id as its device id and the not-found avatar,
                    // and gets current UTC dates. It is written to disk so the next Load finds it.
                    if (!File.Exists(_statFilePath) || string.IsNullOrEmpty(payload))
                    {
                        _localDevice = new Device();
                        //set defaults
                        _localDevice.Name = Environment.MachineName;
                        _localDevice.DeviceID = GlobalVar.ProductID;
                        _localDevice.DeviceType = DeviceType.PCSecure;
                        _localDevice.ImageURL = Path.Combine(Directories.GetAssetsFolder(), "avatar-notfound.png");
                        _localDevice.CreatedDate = DateTime.Now.ToUniversalTime().ToString();
                        _localDevice.Status = "Active";
                        _localDevice.LastSyncDate = DateTime.Now.ToUniversalTime().ToString();
                        _localDevice.Deletable = false;
                        payload = _localDevice.ToJson();
                        //save
                        File.WriteAllBytes(_statFilePath, Encoding.UTF8.GetBytes(payload));
                    }
                    // Both paths end by deserializing the JSON text, so the in-memory device
                    // matches what the file holds.
                    _localDevice = NewtonsoftHelper.DeserializeObject<Device>(payload);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("DevicesMgr Load Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Refreshes the local device with serialized statistics, entitlement and banners plus the
        /// facts cached by Load, then saves with detailsOnly true so an upload sends only details.
        /// A null dictionary clears the matching field. Whatever the outcome, the three
        /// dictionaries passed in are emptied in the finally block, so callers cannot rely on their
        /// contents afterwards.
        /// </summary>
        public static bool Update(Dictionary<FeatureType, FeatureStatistics> dicStatistics, Dictionary<EntitlementComp, EntitlementFeature> dicEntitlement, Dictionary<FeatureType, ReportLine> dicBanners, bool uploadCloud)
        {
            try
            {
                lock (_locker)
                {
                    //store device statistics
                    if (_localDevice != null)
                    {
                        // Fields are stored as JSON strings, so clearing the caller's dictionaries
                        // in the finally block does not affect what is saved.
                        _localDevice.Statistics = dicStatistics == null ? null : NewtonsoftHelper.SerializesObject(dicStatistics);
                        _localDevice.Entitlement = dicEntitlement == null ? null : NewtonsoftHelper.SerializesObject(dicEntitlement);
                        _localDevice.Banners = dicBanners == null ? null : NewtonsoftHelper.SerializesObject(dicBanners);
                        _localDevice.OSName = _osName;
                        _localDevice.OSVersion = _osVersion;
                        _localDevice.OSPlatform = _osPlatform;
                        _localDevice.OSLang = _osLang;
                        _localDevice.ProductName = _productName;
                        _localDevice.ProductLang = _productLang;
                        _localDevice.SuiteTypes = _suiteTypes;
                        _localDevice.BuildNumber = _buildNumber;
                        _localDevice.DotNetFrameworkVersion = _dotNetVersion;
                    }
                }
                // The result is Save's. Any upload Save starts runs after this returns, once the
                // dictionaries are already cleared, and it only uses the JSON already written.
                return Save(true, uploadCloud);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("DevicesMgr Update Error - " + ex.Message);
            }
            finally
            {
                try
                {
                    dicStatistics?.Clear();
                }
                catch (Exception) { }
                try
                {
                    dicEntitlement?.Clear();
                }
                catch (Exception) { }
                try
                {
                    dicBanners?.Clear();
                }
                catch (Exception) { }
            }

            return false;
        }

        /// <summary>
        /// Writes the local device to the JSON file. When upload is set and cloud devices are
        /// enabled, it also starts a background post of the same JSON. It returns true once the
        /// file is written, whatever happens to the upload.
        /// </summary>
        public static bool Save(bool detailsOnly, bool upload)
        {
            string payload = string.Empty;
            try
            {
                lock (_locker)
                {
                    //save
                    Device local = NewtonsoftHelper.DeserializeObject<Device>(NewtonsoftHelper.SerializesObject(_localDevice));
                    local.OverViewReport = null;
                    payload = local.ToJson();
                    File.WriteAllBytes(_statFilePath, Encoding.UTF8.GetBytes(payload));
                    Logger.Instance.Debug("DevicesMgr saved: " + payload);
                    Logger.Instance.Trace(string.Format("DevicesMgr saved, data length:{0}", payload.Length));
                }
                if (upload && Jalvivik.ObjectModule.LocalConfig.Connectivity.DevicesOn)
                {
                    // The task runs outside the lock and posts the payload captured above. On a
                    // successful post, the server reply goes to Sync, which swaps in the server's
                    // version of the local device. The task's outcome does not change this
                    // method's return value.
                    Task task = new Task(() =>
                    {
                        Web web = Post(GlobalVar.ProductID, _localDevice.DeviceID, payload, detailsOnly);
                        if (web.IsSuccess)
                        {
                            Sync(web);
                        }
                    });
                    task.Start();
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Fatal("DevicesMgr Save Error - " + ex.Message, ex);
            }
            return false;
        }

        /// <summary>
        /// Replaces the local device with the server's copy, taken from the given response or else
        /// fetched with the product id as node. It returns true when cloud devices are disabled, or
        /// when the fetch fails or the payload is empty, leaving the device unchanged; it returns
        /// false only when an exception is caught.
        /// </summary>
        public static bool Sync(Web web = null)
        {
            try
            {
                if (!Jalvivik.ObjectModule.LocalConfig.Connectivity.DevicesOn)
                {
                    Logger.Instance.Warn("DevicesMgr Sync - Request denied since cloud devices is not supported in this build.");
                    return true;
                }
                string payload = string.Empty;
                if (web != null)
                {
                    payload = web.Response;
                }
                else
                {
                    Web web1 = Get(GlobalVar.ProductID, GlobalVar.ProductID);
                    if (web1.IsSuccess)
                    {
                        payload = web1.Response;
                    }
                }
                if (!string.IsNullOrEmpty(payload))
                {
                    JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(new StringReader(payload));
                    // DateParseHandling.None keeps date fields as raw strings, so the string casts
                    // in _getSingleDevice see the server's text rather than a reformatted date.
                    reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                    JObject joResponse = Newtonsoft.Json.Linq.JObject.Load(reader);
                    // Parsed with the local-device flag, so it is marked not deletable and its
                    // overview stats get double.MaxValue as the interval.
                    Device device = _getSingleDevice((JObject)joResponse["Result"], true);
                    if (device != null)
                    {
                        lock (_locker)
                        {
                            // The swap happens under the lock; the old device and the parsed one
                            // are cleared, and the stored device is a JSON round trip of the
                            // parsed one, so it holds only what serializes.
                            _localDevice?.Clear();
                            _localDevice = NewtonsoftHelper.DeserializeObject<Device>(device.ToJson());
                            device?.Clear();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("DevicesMgr Sync Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the local device as JSON, optionally syncing with the server first; Sync runs
        /// before the lock is taken because it takes the lock itself.
        /// </summary>
        public static string GetLocalDevice(bool refresh)
        {
            if (refresh)
            {
                Sync();
            }
            lock (_locker)
            {
                return _localDevice.ToJson();
            }
        }

        /// <summary>
        /// Parses a single-device server reply whose Result node holds the device. An empty
        /// response, a reply that fails validation or any exception gives null, and the response
        /// text is logged.
        /// </summary>
        public static Device ParseSingleDevice(string response)
        {
            Device returnData = null;
            try
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new ArgumentException("DevicesMgr ParseSingleDevice : response cannot be null or empty.");
                }
                JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(new StringReader(response));
                reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                JObject joResponse = Newtonsoft.Json.Linq.JObject.Load(reader);
                if (!NewtonsoftHelper.ValidateIsSuccess(joResponse))
                {
                    Logger.Instance.Error("DevicesMgr ParseSingleDevice Error: " + response);
                    return null;
                }
                returnData = _getSingleDevice((JObject)joResponse["Result"]);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("DevicesMgr ParseSingleDevice Error - {0} , res: {1}", ex.Message, response ?? "NullOrEmpty"));

            }
            return returnData;
        }

        /// <summary>
        /// Parses a paged device-list reply. An empty or unparsable response returns null, while a
        /// reply that fails validation returns a Devices with IsSuccess false and the server's
        /// Error text when present.
        /// </summary>
        public static Devices Parse(string response, bool includeLocalDevice)
        {
            Devices returnData = new Devices();
            try
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new ArgumentException("DevicesMgr ParseServerResponse : response cannot be null or empty.");
                }
                JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(new StringReader(response));
                reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                JObject joResponse = Newtonsoft.Json.Linq.JObject.Load(reader);
                returnData.IsSuccess = NewtonsoftHelper.ValidateIsSuccess(joResponse);
                if (!returnData.IsSuccess)
                {
                    Logger.Instance.Error("DevicesMgr Parse Error: " + response);
                    try
                    {
                        returnData.Error = (string)joResponse["Error"];
                    }
                    catch (Exception) { }
                    return returnData;
                }
                // Each paging value falls back to 0 when it is missing or not an integer, and the
                // parse continues.
                try
                {
                    returnData.TotalResults = (int)joResponse["TotalResults"];
                }
                catch (Exception)
                {
                    Logger.Instance.Error("DevicesMgr ParseServerResponse : TotalResults is missing");
                    returnData.TotalResults = 0;
                }
                try
                {
                    returnData.PageNumber = (int)joResponse["PageNumber"];
                }
                catch (Exception)
                {
                    Logger.Instance.Error("DevicesMgr ParseServerResponse : PageNumber is missing");
                    returnData.PageNumber = 0;
                }
                try
                {
                    returnData.PageSize = (int)joResponse["PageSize"];
                }
                catch (Exception)
                {
                    Logger.Instance.Error("DevicesMgr ParseServerResponse : PageSize is missing");
                    returnData.PageSize = 0;
                }
                List<Device> list = _getDevices(joResponse, includeLocalDevice);
                // A null list means no devices were parsed, so DevicesList keeps whatever the
                // Devices constructor gave it.
                if (list == null)
                {
                    Logger.Instance.Trace("DevicesMgr ParseServerResponse parsed successfully.");
                    return returnData;
                }

                returnData.DevicesList?.Clear();
                // Copies the parsed devices into a new list, so the result does not share the list
                // built by _getDevices.
                returnData.DevicesList = new List<Device>(list);
                Logger.Instance.Trace("DevicesMgr ParseServerResponse parsed successfully.");
                return returnData;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("DevicesMgr Parse Error - {0} , res: {1}", ex.Message, response ?? "NullOrEmpty"));
            }
            return null;

        }

        /// <summary>
        /// Fetches one page of the device list for a node and returns the raw response text, or an
        /// empty string on an exception. Parameters are built as a query fragment passed apart from
        /// the URL: PCSecure, true, 10 and 2 give
        /// "&amp;deviceType=PCSecure&amp;includeDetails=True&amp;pageSize=10&amp;pageNumber=2&amp;requestorDetails=true",
        /// and DeviceType.All leaves out the type filter.
        /// </summary>
        public static string List(string nodeID, DeviceType deviceType, bool includeDetails, int pageSize, int pageNumber)
        {
            try
            {
                Logger.Instance.Trace("Devices invoked: List");
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}{1}", URLs.GetSlashed(URLs.Devices), nodeID);
                StringBuilder inParams = new StringBuilder();
                if (deviceType != DeviceType.All)
                {
                    inParams.Append("&deviceType=" + deviceType.ToString());
                }
                inParams.Append("&includeDetails=" + includeDetails.ToString());
                inParams.Append("&pageSize=" + pageSize.ToString());
                inParams.Append("&pageNumber=" + pageNumber.ToString());
                inParams.Append("&requestorDetails=true");
                string actualURL = sb.ToString();
                string adata = inParams.ToString();
                Web web = Web.GetEx(actualURL, adata, string.Empty, null);
                return web.Response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Devices List Error - " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Fetches one device record by appending the node id to the slashed get URL. It has no
        /// handler of its own, so exceptions reach the caller; Sync catches them.
        /// </summary>
        public static Web Get(string nodeId, string deviceId)
        {
            Logger.Instance.Trace("Devices invoked: Get");

            string actualURL = string.Format("{0}{1}", URLs.GetSlashed(URLs.DevicesGet), nodeId);
            Web web = Web.GetEx(actualURL, string.Empty, string.Empty, null);
            return web;
        }

        /// <summary>
        /// Turns saved device JSON into a post body with the device id and its details, then posts
        /// it to the devices URL. With detailsOnly the name and image URL are left null, and Status
        /// is always null. An exception yields a new, empty Web.
        /// </summary>
        public static Web Post(string nodeId, string deviceId, string data, bool detailsOnly = false)
        {
            try
            {
                Logger.Instance.Trace("Devices invoked: Post");
                Device device = NewtonsoftHelper.DeserializeObject<Device>(data);
                DevicePostData postData = new DevicePostData();
                postData.DeviceId = device.DeviceID;
                if (detailsOnly)
                {
                    postData.Name = null;
                    postData.ImageUrl = null;
                }
                else
                {
                    postData.Name = device.Name;
                    postData.ImageUrl = device.ImageURL;
                }
                postData.Status = null;
                postData.Details = device.Details.ToList<KeyValuePair<string, string>>();
                string jsonPayload = NewtonsoftHelper.SerializesObject(postData);
                Web web = Web.PostEx(URLs.Devices, jsonPayload, string.Empty, true, null);
                return web;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Devices Post Error - " + ex.Message);
            }
            return new Web();
        }

        #endregion
    }
}
