/*
 * Holds the scanner policy as string-keyed sections (scanSettings, shields, privacy, uiSettings,
 * heuristics) inside one static WSASettings object that every instance shares. The nested section
 * classes carry no data of their own. Each of their properties goes through the static _getVal and
 * _setVal helpers, which pick the section dictionary by name, supply a default for an absent key
 * and log instead of throwing. GetPacket replaces the shared settings with the payload stored in
 * an incoming packet, and ToJson stores the current settings before the base class serializes.
 * Setting SettingsSliderMode to Recommended overwrites a fixed group of values through
 * SetRecommended.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.WSA;
using System;
using System.Collections.Generic;
using System.IO;

namespace Jalvivik.ObjectModule
{
    public class AVScannerPolicyPacketCDLP : GenericPacket
    {
        /// <summary>
        /// Typed view over the "scanSettings" section of the shared static store; every instance
        /// reads and writes the same dictionary, so a change made through one packet is seen
        /// through all of them.
        /// </summary>
        public class ScanSettings
        {
            public bool RealTimeShieldsEnabled
            {
                get
                {
                    return _getVal<bool>(EnbleRealTimeStr, "scanSettings", true);
                }
                set
                {
                    _setVal(EnbleRealTimeStr, "scanSettings", value);
                }
            }

            public bool EnableRemovableDriveScan
            {
                get
                {
                    return _getVal<bool>(EnableRemovableDriveScanStr, "scanSettings", true);
                }
                set
                {
                    _setVal(EnableRemovableDriveScanStr, "scanSettings", value);
                }
            }
            /// <summary>
            /// Written as a plain int so that _getVal&lt;Int32&gt; can read it back. An absent key
            /// gives 1, and the stored integer is cast to ScanDetectionAction as is, so a stored 7
            /// becomes enum value 7 whether or not a member has that value.
            /// </summary>
            public AVUtils.ScanDetectionAction DetectAction
            {
                get
                {
                    return (AVUtils.ScanDetectionAction)_getVal<Int32>(DetectionActionStr, "scanSettings",
                        1);
                }
                set
                {
                    _setVal(DetectionActionStr, "scanSettings", (int)value);
                }
            }

            /// <summary>
            /// An absent key falls back to 4 weeks, the same value SetRecommended writes, so the
            /// fallback and the recommended value agree.
            /// </summary>
            public Int32 QuarantineExpirationWeeks
            {
                get
                {
                    return _getVal<Int32>("quarantineExpirationWeeks", "scanSettings",
                        4);
                }
                set
                {
                    _setVal("quarantineExpirationWeeks", "scanSettings", value);
                }
            }

            public bool ScanArchivedFiles
            {
                get
                {
                    return _getVal<bool>("scanArchivedFiles", "scanSettings", true);
                }
                set
                {
                    _setVal("scanArchivedFiles", "scanSettings", value);
                }
            }

            public bool DetectPotentiallyUnwantedApps
            {
                get
                {
                    return _getVal<bool>("detectPotentiallyUnwantedApps", "scanSettings", true);
                }
                set
                {
                    _setVal("detectPotentiallyUnwantedApps", "scanSettings", value);
                }
            }

            public bool AllowFilesSubmissionForThreatResearch
            {
                get
                {
                    return _getVal<bool>("allowFilesSubmissionForResearch", "scanSettings", true);
                }
                set
                {
                    _setVal("allowFilesSubmissionForResearch", "scanSettings", value);
                }
            }
        }

        /// <summary>
        /// Forwards to the "shields" section of the static store, so creating more instances adds
        /// no separate state.
        /// </summary>
        public class Shields
        {
            public bool CheckFilesForThreatsWhenChanged
            {
                get
                {
                    return _getVal<bool>("checkFilesForThreatsWhenChanged", "shields",
                        true);
                }
                set
                {
                    _setVal("checkFilesForThreatsWhenChanged", "shields", value);
                }
            }
            public bool PreventModifyHOSTsFile
            {
                get
                {
                    return _getVal<bool>("preventModifyHOSTsFile", "shields", true);
                }
                set
                {
                    _setVal("preventModifyHOSTsFile", "shields", value);
                }
            }
        }

        /// <summary>
        /// A single flag under EnablePrivacyStr in the "privacy" section; it reads as true when the
        /// key is absent.
        /// </summary>
        public class Privacy
        {
            public bool Enabled
            {
                get
                {
                    return _getVal<bool>(EnablePrivacyStr, "privacy", true);
                }
                set
                {
                    _setVal(EnablePrivacyStr, "privacy", value);
                }
            }
        }

        /// <summary>
        /// The key is the generic "enabled" (HeuristicsStr). It stays apart from keys in other
        /// sections only because it lives in the "heuristics" section.
        /// </summary>
        public class Heuristics
        {
            public bool Enabled
            {
                get
                {
                    return _getVal<bool>(HeuristicsStr, "heuristics", true);
                }
                set
                {
                    _setVal(HeuristicsStr, "heuristics", value);
                }
            }
        }

        /// <summary>
        /// Key names used by the section properties and the slider. They are public static and not
        /// readonly, so reassigning one changes which entry every property reads and writes from
        /// then on.
        /// </summary>
        public static string EnbleRealTimeStr = "enableRealTime";
        public static string EnableRemovableDriveScanStr = "enableRemovableDriveScan";
        public static string DetectionActionStr = "detectionAction";
        public static string SettingsSliderModeStr = "settingsSliderMode";
        public static string HeuristicsStr = "enabled";
        public static string EnablePrivacyStr = "enablePrivacy";
        /// <summary>
        /// The one settings store behind every instance and every nested section object. It is
        /// created when the type is initialized and replaced only by GetPacket or the WSASettings
        /// setter.
        /// </summary>
        static WSASettings _wsaSettings = new WSASettings();

        public ScanSettings scanSettings = new ScanSettings();
        public Shields shields = new Shields();
        public Privacy privacy = new Privacy();
        public Heuristics heuristics = new Heuristics();
        /// <summary>
        /// Exposes the static store, so an assignment through any instance swaps the settings for
        /// all instances.
        /// </summary>
        public WSASettings WSASettings
        {
            get { return _wsaSettings; }
            set { _wsaSettings = value; }
        }
        /// <summary>
        /// Tags the packet with the scanner object type, the policy subtype and the policy channel.
        /// It does not reset _wsaSettings, so a new instance starts with whatever the shared store
        /// already holds.
        /// </summary>
        public AVScannerPolicyPacketCDLP()
        {
            base.Set(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeScannerPolicy, Protocol.AVScanner.AVPoliciesChannelID);
        }
        /// <summary>
        /// Parses the envelope first and, only if that succeeds, replaces the shared store with the
        /// payload stored under the policy subtype. An empty or missing payload leaves the previous
        /// settings in place, so the return value reports only the envelope parse.
        /// </summary>
        public bool GetPacket(string json)
        {
            bool ret = base.GetPacket(json);
            if (ret)
            {
                string stored = base.GetStored(Protocol.AVScanner.SubTypeScannerPolicy);
                if (!string.IsNullOrEmpty(stored))
                {
                    _wsaSettings = NewtonsoftHelper.DeserializeObject<WSASettings>(stored, true, false);
                }
            }
            return ret;
        }
        /// <summary>
        /// Store has to run before base.ToJson so that the output carries the current settings;
        /// each call serializes the shared store again.
        /// </summary>
        public string ToJson()
        {
            base.Store(Protocol.AVScanner.SubTypeScannerPolicy, NewtonsoftHelper.SerializesObject(_wsaSettings));
            return base.ToJson();
        }
        
        /// <summary>
        /// Any unsupported type or section is logged and returns defaultVal.
        /// </summary>
        static T _getVal<T>(string key, string section, T defaultVal = default(T))
        {
            try
            {
                // An empty key is turned into an exception so that it reaches the shared catch,
                // which logs it and returns defaultVal.
                if (string.IsNullOrEmpty(key))
                {
                    throw new Exception("Key cannot be null.");
                }
                object val = null;
                // Each section is checked with ContainsKey before the cast and lookup, so an
                // absent key returns defaultVal without logging. Only a failing cast or lookup
                // reaches the catch.
                if (section == "scanSettings")
                {
                    if (!_wsaSettings.scanSettings.ContainsKey(key))
                    {
                        return defaultVal;
                    }
                    val = ((Dictionary<string, object>)_wsaSettings.scanSettings)[key];
                }//scanSettings
                else if (section == "shields")
                {
                    if (!_wsaSettings.shields.ContainsKey(key))
                    {
                        return defaultVal;
                    }
                    val = ((Dictionary<string, object>)_wsaSettings.shields)[key];
                }//shields
                else if (section == "privacy")
                {
                    if (!_wsaSettings.privacy.ContainsKey(key))
                    {
                        return defaultVal;
                    }
                    val = ((Dictionary<string, object>)_wsaSettings.privacy)[key];
                }//privacy
                else if (section == "uiSettings")
                {
                    if (!_wsaSettings.uiSettings.ContainsKey(key))
                    {
                        return defaultVal;
                    }
                    val = ((Dictionary<string, object>)_wsaSettings.uiSettings)[key];
                }//uiSettings
                else if (section == "heuristics")
                {
                    if (!_wsaSettings.heuristics.ContainsKey(key))
                    {
                        return defaultVal;
                    }
                    val = ((Dictionary<string, object>)_wsaSettings.heuristics)[key];
                }//heuristics
                else
                {
                    throw new Exception("Unsupported section:" + section);
                }
                // Only bool, int and string are converted. Convert accepts other boxed numeric or
                // text forms, so a stored long 2 or string "2" both read as int 2, and "True"
                // reads as true. A key that is present with a null value gives 0 or false rather
                // than defaultVal. A value Convert cannot handle, such as "abc" for int, is logged
                // and falls back to defaultVal.
                if (typeof(T) == typeof(bool) || typeof(T) == typeof(int) || typeof(T) == typeof(string))
                {
                    if (typeof(T) == typeof(int))
                    {
                        return (T)(object)Convert.ToInt32(val);
                    }
                    else if (typeof(T) == typeof(bool))
                    {
                        return (T)(object)Convert.ToBoolean(val);
                    }
                    else if (typeof(T) == typeof(string))
                    {
                        return (T)(object)Convert.ToString(val);
                    }
                    else
                    {
                        throw new Exception("Unsupported field type.");
                    }
                }
                // Any other T, for example double, ends up here and yields defaultVal after
                // logging.
                throw new Exception("Type not supported.");
            }
            catch (Exception e)
            {
                Logger.Instance.Error(string.Format("AVScannerPolicyPacketCDLP _getVal Error, Type:{0}, key:{1}, Error:{2}", typeof(T), string.IsNullOrEmpty(key) ? "" : key, e.Message), true);
            }
            return defaultVal;
        }
        /// <summary>
        /// Failures are only logged and never thrown.
        /// </summary>
        static void _setVal<T>(string key, string section, T value)
        {
            try
            {
                // Any existing entry is removed before the new boxed T is written, so the stored
                // object has the caller's type. The enum properties pass int so that the int
                // getters read the value back.
                if (section == "scanSettings")
                {
                    if (_wsaSettings.scanSettings.ContainsKey(key))
                    {
                        _wsaSettings.scanSettings.Remove(key);
                    }
                    ((Dictionary<string, object>)_wsaSettings.scanSettings)[key] = value;
                }//scanSettings
                else if (section == "shields")
                {
                    if (_wsaSettings.shields.ContainsKey(key))
                    {
                        _wsaSettings.shields.Remove(key);
                    }
                    ((Dictionary<string, object>)_wsaSettings.shields)[key] = value;
                }//shields
                else if (section == "privacy")
                {
                    if (_wsaSettings.privacy.ContainsKey(key))
                    {
                        _wsaSettings.privacy.Remove(key);
                    }
                    ((Dictionary<string, object>)_wsaSettings.privacy)[key] = value;
                }//privacy
                else if (section == "uiSettings")
                {
                    if (_wsaSettings.uiSettings.ContainsKey(key))
                    {
                        _wsaSettings.uiSettings.Remove(key);
                    }
                    ((Dictionary<string, object>)_wsaSettings.uiSettings)[key] = value;
                }//uiSettings
                else if (section == "heuristics")
                {
                    if (_wsaSettings.heuristics.ContainsKey(key))
                    {
                        _wsaSettings.heuristics.Remove(key);
                    }
                    ((Dictionary<string, object>)_wsaSettings.heuristics)[key] = value;
                }//heuristics
                else
                {
                    // An unknown section name writes nothing and is only logged, so every section
                    // is left unchanged.
                    throw new Exception("Unsupported section:" + section);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(string.Format("AVScannerPolicyPacketCDLP _setVal Error, Type:{0}, key:{1}, Error:{2}",
                    typeof(T), string.IsNullOrEmpty(key) ? "" : key, e.Message), true);
            }
        }

        private void SetRecommended()
        {
            scanSettings.DetectAction = AVUtils.ScanDetectionAction.DetectionActionRemediate;
            scanSettings.EnableRemovableDriveScan = true;
            scanSettings.QuarantineExpirationWeeks = 4;
            scanSettings.ScanArchivedFiles = true;
            scanSettings.DetectPotentiallyUnwantedApps = true;
            scanSettings.AllowFilesSubmissionForThreatResearch = true;
            shields.CheckFilesForThreatsWhenChanged = true;
            shields.PreventModifyHOSTsFile = true;
            heuristics.Enabled = true;
            privacy.Enabled = TODO.TODO.EnableCamMicDetector;
            // These four keys go straight into the browser-extensions setting of the store,
            // bypassing _setVal and its catch, so an exception here reaches the caller.
            WSASettings.webShieldBrowserExtensionsSetting["enableBrowserExtensions"] = true;
            WSASettings.webShieldBrowserExtensionsSetting["blockMaliciousWebSites"] = true;
            WSASettings.webShieldBrowserExtensionsSetting["enableRealTimeAntPhishing"] = true;
            WSASettings.webShieldBrowserExtensionsSetting["showSafetySearchEnginesRating"] = true;
        }

        /// <summary>
        /// Writes WSADefaultSettings.json into the antivirus database folder only when the file is
        /// missing, and returns true whether or not a file was written; false means an exception
        /// was logged. The new packet shares the static store, so setting Recommended here also
        /// changes the live settings of every other instance, and the file holds those shared
        /// settings after the overrides.
        /// </summary>
        public static bool GenerateDefault()
        {
            try
            {
                var defaultTemplatePath = Path.Combine(Directories.GetAntiVirusDataBaseFolder(), "WSADefaultSettings.json");
                if (!File.Exists(defaultTemplatePath))
                {
                    AVScannerPolicyPacketCDLP policyPacket = new AVScannerPolicyPacketCDLP();
                    policyPacket.SettingsSliderMode = Common.SettingsSliderMode.Recommended;
                    File.WriteAllText(defaultTemplatePath, NewtonsoftHelper.SerializesObject(policyPacket.WSASettings));
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("AVScannerPolicyPacketCDLP GenerateDefault Error:" + e.Message, true);
            }
            return false;
        }

        /// <summary>
        /// Stored as an int in "uiSettings"; an absent key gives 1, cast to the enum. Setting
        /// Recommended also runs SetRecommended, while any other mode only records the mode and
        /// changes no other value.
        /// </summary>
        public Jalvivik.ObjectModule.Common.SettingsSliderMode SettingsSliderMode
        {
            get
            {
                Int32 curVal = _getVal(SettingsSliderModeStr, "uiSettings", 1);
                return (Common.SettingsSliderMode)curVal;
            }
            set
            {
                _setVal(SettingsSliderModeStr, "uiSettings", (int)value);
                if (value == Common.SettingsSliderMode.Recommended)
                {
                    SetRecommended();
                }
            }
        }
    }
}
