/*
 * Exposes the kid-control global settings: the enable flag, HTTPS filtering, traffic scope, parent
 * email, alerts, block page, email reports and override. LocalConfig.MyKidsJsonDB chooses between
 * two stores. In JSON-DB mode the constructor deserializes the stored text into
 * _myKidsGlobalSettings, and each accessor reads or replaces that object's fields. Otherwise each
 * accessor parses the JSON text in _data, reads or writes one path under "GlobalSettings", and
 * stores the re-serialized text back into _data. Read failures are logged and fall back to false,
 * empty or default values instead of throwing. GenerateDefault is static and writes a default
 * settings document to disk without any instance.
 */
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.WebFiltering;
using System;

namespace Jalvivik.ObjectModule.MyKids
{
    public class myKidsGlobalSettingsPolicyPacket : xmlBaseCommon
    {
        public myKidsGlobalSettingsPolicyPacket(string packet)
        {
            // Loads the stored text for this packet's subtype into _data. In the raw mode every
            // accessor parses it afresh on each call.
            GetPacket(packet);
            _data=GetStored(subtype);
            if (LocalConfig.MyKidsJsonDB)
            {
                _myKidsGlobalSettings = NewtonsoftHelper.DeserializeObject<MyKidsGlobalSettings>(_data);
                // Missing or unreadable text gives a fresh settings object. A null or empty parent
                // email is set to "", so the getter starts out returning an empty string rather
                // than null.
                if (_myKidsGlobalSettings == null)
                {
                    _myKidsGlobalSettings = new MyKidsGlobalSettings();
                }
                if (String.IsNullOrEmpty(_myKidsGlobalSettings.parentEmailAccount))
                {
                    _myKidsGlobalSettings.parentEmailAccount = "";
                }
            }
            else
            {
                // In the raw mode the getter gives null only when the ParentEmailAccount key is
                // absent or JSON null; a parse failure or missing GlobalSettings object gives "".
                // In the null case an empty string is written into the document, while empty _data
                // is left as it is.
                if (!String.IsNullOrEmpty(_data) && this.ParentEmailAccount == null)
                {
                    this.ParentEmailAccount = string.Empty;
                }
            }
        }

        public string ToJson()
        {
            return base.ToJson();
        }

        /// <summary>
        /// This constructor fills the object only in JSON-DB mode.
        /// </summary>
        public MyKidsGlobalSettings GetMyKidsGlobalSettings()
        {
            return _myKidsGlobalSettings;
        }
        public bool IsEnabled 
        {
            
            get
            {
                // The raw document stores the flag as an integer: 0 reads as false and any other
                // value as true. A parse error or missing path is logged and reads as false.
                if (LocalConfig.MyKidsJsonDB)
                {
                    return this._myKidsGlobalSettings.isEnabled;
                }
                try
                {
                    var result = JObject.Parse(_data);
                    return (int)result["GlobalSettings"]["IsEnabled"] == 0 ? false : true;
                }
                catch (Exception ex)
                {
                    Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
                }
                return false;
            }
            set
            {
                // The setter writes 1 or 0. If parsing or the path lookup fails, _data keeps its
                // old text and the error is only logged.
                if (LocalConfig.MyKidsJsonDB)
                {
                    this._myKidsGlobalSettings.isEnabled = value;
                }
                else
                {
                    try
                    {
                        var result = JObject.Parse(_data);
                        result["GlobalSettings"]["IsEnabled"] = value == false ? 0 : 1;
                        _data = result.ToString();
                    }
                    catch (Exception ex)
                    {
                        Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
                    }
                }
            }
        }

        public bool IsSSLEnabled
        {

            get
            {
                // SSL filtering counts as enabled when the ProtocolFilterType_None flag is absent
                // from the HTTPS filter type. Other flags in that value play no part in the test.
                if (LocalConfig.MyKidsJsonDB)
                {
                    return (this._myKidsGlobalSettings.httpsFilterType & PluginProtocolFilterType.ProtocolFilterType_None) == PluginProtocolFilterType.ProtocolFilterType_None ? false : true ;
                }
                try
                {
                    var result = JObject.Parse(_data);
                    return ((int)result["GlobalSettings"]["HTTPSFilterType"] & (int)PluginProtocolFilterType.ProtocolFilterType_None) == (int)PluginProtocolFilterType.ProtocolFilterType_None ? false : true;
                }
                catch (Exception ex)
                {
                    Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
                }
                return false;
            }
            set
            {
                // Only the None bit changes: true clears it and false sets it, and the other HTTPS
                // filter flags keep their values. For example, turning SSL off on a filter holding
                // AllApplications leaves AllApplications plus None, and turning it back on
                // restores AllApplications alone.
                if (LocalConfig.MyKidsJsonDB)
                {
                    int filter = (int)_myKidsGlobalSettings.httpsFilterType;
                    if (value)
                    {
                        filter &= ~(int)PluginProtocolFilterType.ProtocolFilterType_None;
                    }
                    else
                    {
                        filter |= (int)PluginProtocolFilterType.ProtocolFilterType_None;
                    }
                    _myKidsGlobalSettings.httpsFilterType = (PluginProtocolFilterType)filter;
                }
                else
                {
                    try
                    {
                        // Same bit toggle, applied to the integer stored under HTTPSFilterType. A
                        // missing entry makes the int cast throw, so nothing is written and _data
                        // stays unchanged.
                        var result = JObject.Parse(_data);
                        int filter = (int)result["GlobalSettings"]["HTTPSFilterType"];
                        if (value)
                        {
                            filter &= ~(int)PluginProtocolFilterType.ProtocolFilterType_None;
                        }
                        else
                        {
                            filter |= (int)PluginProtocolFilterType.ProtocolFilterType_None;
                        }
                        result["GlobalSettings"]["HTTPSFilterType"] = filter;
                        _data = result.ToString();
                    }
                    catch (Exception ex)
                    {
                        Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
                    }
                }
            }
        }


        public bool ScanAllTraffic
        {
            get
            {
                
                    // True when either the HTTP or the HTTPS filter type includes AllApplications.
                    // The raw-document mode has no branch for this, so there the getter reads
                    // false and the setter changes nothing.
                    if (LocalConfig.MyKidsJsonDB)
                    {
                        return ((_myKidsGlobalSettings.httpFilterType & PluginProtocolFilterType.ProtocolFilterType_AllApplications) == PluginProtocolFilterType.ProtocolFilterType_AllApplications ||
                             (_myKidsGlobalSettings.httpsFilterType & PluginProtocolFilterType.ProtocolFilterType_AllApplications) == PluginProtocolFilterType.ProtocolFilterType_AllApplications);
                    }
                    else
                    {
                        return false;
                    }
                
            }
            set
            {
                if (LocalConfig.MyKidsJsonDB)
                {
                    // Writing overwrites both filter types, keeping only the None bit of the HTTPS
                    // filter that IsSSLEnabled relies on.
                    PluginProtocolFilterType sslNone = this._myKidsGlobalSettings.httpsFilterType & PluginProtocolFilterType.ProtocolFilterType_None;
                    // Example: with SSL off (None bit set) and value false, HTTP becomes
                    // BrowserProcesses and HTTPS becomes BrowserProcesses plus None, so
                    // IsSSLEnabled still reads false.
                    this._myKidsGlobalSettings.httpFilterType = value?(PluginProtocolFilterType.ProtocolFilterType_AllApplications):(PluginProtocolFilterType.ProtocolFilterType_BrowserProcesses);
                    this._myKidsGlobalSettings.httpsFilterType = this._myKidsGlobalSettings.httpFilterType | sslNone;
                }
            }
        }

        public string ParentEmailAccount 
        {
            get
            {
                // JSON-DB mode returns the field as stored. The raw mode can return null for a
                // missing key, or "" when parsing fails or GlobalSettings is absent.
                if (LocalConfig.MyKidsJsonDB)
                {
                    return this._myKidsGlobalSettings.parentEmailAccount;
                }
                try
                {
                    var result = JObject.Parse(_data);
                    return ((string)result["GlobalSettings"]["ParentEmailAccount"]);
                }
                catch (Exception ex)
                {
                    Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
                }
                return string.Empty;
            }
            set
            {
                if (LocalConfig.MyKidsJsonDB)
                {
                    this._myKidsGlobalSettings.parentEmailAccount = value;
                }
                else
                {
                    try
                    {
                        var result = JObject.Parse(_data);
                        // A null value is stored as an empty string.
                        result["GlobalSettings"]["ParentEmailAccount"] = value ?? "";
                        _data = result.ToString();
                    }
                    catch (Exception ex)
                    {
                        Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
                    }
                }
            }
        }

        public MyKidsAlertsSettigns GetAlertSettings()
        {
            // In JSON-DB mode the stored sub-object is returned directly, without the raw-mode
            // parsing below.
            if(LocalConfig.MyKidsJsonDB)
            {
                return _myKidsGlobalSettings.alertSettings;
            }
            // Fields are read in order, and the first missing or non-integer entry throws. Fields
            // read before it keep their values; later ones stay at the new object's defaults. For
            // example, a document lacking BlockedAttempts yields the access, override and
            // admin-login counts, while blocked and tamper keep their defaults.
            MyKidsAlertsSettigns alerts = new MyKidsAlertsSettigns();
            try
            {
                var result = JObject.Parse(_data); 
                alerts.AccessAttempts = (int)result["GlobalSettings"]["AlertSettings"]["AccessAttempts"];
                alerts.OverrideAttempts = (int)result["GlobalSettings"]["AlertSettings"]["OverrideAttempts"];
                alerts.AdminLoginAttempts = (int)result["GlobalSettings"]["AlertSettings"]["AdminLoginAttempts"];
                alerts.BlockedAttempts = (int)result["GlobalSettings"]["AlertSettings"]["BlockedAttempts"];
                alerts.TamperAttempts = (int)result["GlobalSettings"]["AlertSettings"]["TamperAttempts"];
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return alerts;
        }
        public bool SetAlertSettings(MyKidsAlertsSettigns alerts)
        {
            // In JSON-DB mode the given object is stored as is, and the call reports success
            // without any check.
            if (LocalConfig.MyKidsJsonDB)
            {
                _myKidsGlobalSettings.alertSettings = alerts;
                return true;
            }
            try
            {
                // Values go into the parsed copy, and _data is replaced only after all five
                // assignments succeed. A failure partway leaves the stored text untouched. Success
                // here means the re-serialized text is non-empty.
                var result = JObject.Parse(_data);
                result["GlobalSettings"]["AlertSettings"]["AccessAttempts"] = alerts.AccessAttempts;
                result["GlobalSettings"]["AlertSettings"]["OverrideAttempts"] =alerts.OverrideAttempts;
                result["GlobalSettings"]["AlertSettings"]["AdminLoginAttempts"] = alerts.AdminLoginAttempts;
                result["GlobalSettings"]["AlertSettings"]["BlockedAttempts"] = alerts.BlockedAttempts;
                result["GlobalSettings"]["AlertSettings"]["TamperAttempts"] = alerts.TamperAttempts;
                _data = result.ToString();
                return String.IsNullOrEmpty(_data) ? false : true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }

        public MyKidsBlockSettings GetBlockSettings()
        {
            if (LocalConfig.MyKidsJsonDB)
            {
                return _myKidsGlobalSettings.blockSettings;
            }
            // A missing BlockPageURL key reads as null without throwing. An unreadable document or
            // a missing BlockSettings object leaves the new object's default and logs the error.
            MyKidsBlockSettings setings= new MyKidsBlockSettings();
            try
            {
                var result = JObject.Parse(_data);
                setings.BlockPageURL = (string)result["GlobalSettings"]["BlockSettings"]["BlockPageURL"];
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return setings;
        }
        public bool SetBlockSettings(MyKidsBlockSettings blockSettings)
        {
            if (LocalConfig.MyKidsJsonDB)
            {
                _myKidsGlobalSettings.blockSettings = blockSettings;
                return true;
            }
            try
            {
                // Same pattern as SetAlertSettings: _data is replaced only once the single
                // assignment succeeds.
                var result = JObject.Parse(_data);
                result["GlobalSettings"]["BlockSettings"]["BlockPageURL"] = blockSettings.BlockPageURL;
                _data = result.ToString();
                return String.IsNullOrEmpty(_data) ? false : true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }


        public MyKidsEmailReportsSettings GetEmailReportsSettings()
        {
            if (LocalConfig.MyKidsJsonDB)
            {
                return _myKidsGlobalSettings.reportSettings;
            }
            // Each field is read in turn, and a missing or mistyped entry stops the read, as in
            // GetAlertSettings.
            MyKidsEmailReportsSettings settings = new MyKidsEmailReportsSettings();
            try
            {
                var result = JObject.Parse(_data);
                // Integer flags map 0 to false and any other value to true. SendInterval and
                // ReportFormat are cast straight from stored integers, so an unknown number
                // becomes an unnamed enum value rather than an error.
                settings.SendReports = (int)result["GlobalSettings"]["ReportSettings"]["SendReports"] == 0? false:true;
                settings.SendDetailedReports = (int)result["GlobalSettings"]["ReportSettings"]["SendDetailedReports"] == 0 ? false : true;
                settings.DaysOfHistory = (int)result["GlobalSettings"]["ReportSettings"]["DaysOfHistory"];
                settings.SendInterval = (eMyKidsEmailReportsInterval)(int)result["GlobalSettings"]["ReportSettings"]["SendInterval"];
                settings.OnDayOfWeek = (int)result["GlobalSettings"]["ReportSettings"]["OnDayOfWeek"];
                settings.OnDayOfMonth = (int)result["GlobalSettings"]["ReportSettings"]["OnDayOfMonth"];
                settings.ReportFormat = (eMyKidsEmailReportsFormat)(int)result["GlobalSettings"]["ReportSettings"]["ReportFormat"];
                settings.ReportPassword = (string)result["GlobalSettings"]["ReportSettings"]["ReportPassword"];
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return settings;
        }

        public bool SetEmailReportsSettings(MyKidsEmailReportsSettings emailSettings)
        {
            if (LocalConfig.MyKidsJsonDB)
            {
                _myKidsGlobalSettings.reportSettings = emailSettings;
                return true;
            }
            try
            {
                // Booleans are written back as 1/0 and enums as their integer values, the form
                // GetEmailReportsSettings reads. _data changes only after all eight writes
                // succeed.
                var result = JObject.Parse(_data);
                result["GlobalSettings"]["ReportSettings"]["SendReports"] = (emailSettings.SendReports == false ? 0 : 1);
                result["GlobalSettings"]["ReportSettings"]["SendDetailedReports"] = (emailSettings.SendDetailedReports == false ? 0 : 1);
                result["GlobalSettings"]["ReportSettings"]["DaysOfHistory"] = emailSettings.DaysOfHistory;
                result["GlobalSettings"]["ReportSettings"]["SendInterval"] = (int)emailSettings.SendInterval;
                result["GlobalSettings"]["ReportSettings"]["OnDayOfWeek"] = emailSettings.OnDayOfWeek;
                result["GlobalSettings"]["ReportSettings"]["OnDayOfMonth"] = emailSettings.OnDayOfMonth;
                result["GlobalSettings"]["ReportSettings"]["ReportFormat"] = (int)emailSettings.ReportFormat;
                result["GlobalSettings"]["ReportSettings"]["ReportPassword"] = emailSettings.ReportPassword;
                _data = result.ToString();
                return String.IsNullOrEmpty(_data) ? false : true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }

        public MyKidsOverrideSettings GetOverrideSettings()
        {
            if (LocalConfig.MyKidsJsonDB)
            {
                return _myKidsGlobalSettings.overrideSettings;
            }
            // The override type is cast from its stored integer. If OverrideTime is missing,
            // neither field is filled.
            MyKidsOverrideSettings overrideSettings = new MyKidsOverrideSettings();
            try
            {
                var result = JObject.Parse(_data);
                overrideSettings.OverrideTime = (int)result["GlobalSettings"]["OverrideSettings"]["OverrideTime"];
                overrideSettings.OverrideType = (eMyKidsOverrideType)(int)result["GlobalSettings"]["OverrideSettings"]["OverrideType"];
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return overrideSettings;
        }

        public bool SetOverrideSettings(MyKidsOverrideSettings overrideSettings)
        {
            if (LocalConfig.MyKidsJsonDB)
            {
                _myKidsGlobalSettings.overrideSettings = overrideSettings;
                return true;
            }
            try
            {
                // Writes the time and the integer form of the type. _data is replaced only if both
                // assignments succeed.
                var result = JObject.Parse(_data);
                result["GlobalSettings"]["OverrideSettings"]["OverrideTime"] = overrideSettings.OverrideTime;
                result["GlobalSettings"]["OverrideSettings"]["OverrideType"] = (int)overrideSettings.OverrideType;
                _data = result.ToString();
                return String.IsNullOrEmpty(_data) ? false : true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }
        public static bool GenerateDefault(string version)
        {
            // Builds a default settings object and writes the same JSON text to the UIConfig and
            // EngineConfig GlobalSettings.json files under the config folder. If anything throws,
            // the method logs a fatal error and returns false. If the first write succeeds and the
            // second fails, the first file stays written.
            bool success = false;
            try
            {
                Logger.Instance.Trace($"myKidsGlobalSettingsPolicyPacket GenerateDefault invoked, version:{version}");
                MyKidsGlobalSettings gs = new MyKidsGlobalSettings();
               
                // All four sub-objects are created here, so every accessor in JSON-DB mode finds
                // them when this document is loaded.
                gs.reportSettings = new MyKidsEmailReportsSettings();
                gs.alertSettings = new MyKidsAlertsSettigns();
                gs.blockSettings = new MyKidsBlockSettings();
                gs.overrideSettings = new MyKidsOverrideSettings();

                // The given version string is stored in the document unchanged.
                gs.version = version;

                gs.reportSettings.SendReports = true;
                gs.reportSettings.SendDetailedReports = false;

                gs.reportSettings.ReportFormat = eMyKidsEmailReportsFormat.eMyKidsEmailReportsFormat_PlainText;

                // Reports go weekly, on day-of-week 1, covering seven days of history, in plain
                // text and not detailed.
                gs.reportSettings.OnDayOfWeek = 1;
                gs.reportSettings.DaysOfHistory = 7;
                gs.reportSettings.SendInterval = eMyKidsEmailReportsInterval.eMyKidsSendInterval_Weekly;

                gs.alertSettings.AccessAttempts = 0;
                gs.alertSettings.AdminLoginAttempts = 0;
                gs.alertSettings.BlockedAttempts = 0;
                gs.alertSettings.OverrideAttempts = 0;
                gs.alertSettings.TamperAttempts = 0;

                gs.alertSettings.AlertsIntervalMinutes = 20;

                gs.blockSettings.BlockPageURL = "http://somecompany.com";

                gs.overrideSettings.OverrideTime = 30;
                gs.overrideSettings.OverrideType = eMyKidsOverrideType.eMyKidsOverrideType_Domain;
                
                // File.WriteAllText needs the target folders to exist already and throws
                // otherwise, which lands in the catch below.
                string fname = System.IO.Path.Combine(Directories.GetConfigFolder(), @"Plugins\MyKids\UIConfig\GlobalSettings.json");
                string json = SerializationHelper.ToJsonDocument<MyKidsGlobalSettings>(gs);

                System.IO.File.WriteAllText(fname, json);
                System.IO.File.WriteAllText(System.IO.Path.Combine(Directories.GetConfigFolder(), @"Plugins\MyKids\EngineConfig\GlobalSettings.json"), json);
                success = true;
            }
            catch (Exception er)
            {
                Logger.Instance.Fatal($"myKidsGlobalSettingsPolicyPacket GenerateDefault Error:{er.Message}", true);
            }
            return success;
        }
    }
}
