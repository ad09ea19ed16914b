/*
 * Builds, stores and reads a JSON security policy kept in one file in the antivirus database
 * folder, and turns policy text into flat settings for the scanner, application control, web
 * protection and the support page. GenerateDefault writes a built-in policy only when the file is
 * absent, Save replaces the file after moving the old one aside, and GetVersionID reads back the
 * top-level id and attributes.version. The Import methods take policy text from the caller rather
 * than the file, parse it, and fill out-parameters. They return false on a failed required read,
 * but out values set before the failure stay filled. A static lock orders writes and reads of the
 * file within this process.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.Common.Brands;
using Jalvivik.ObjectModule.ApplicationControl;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SMBPolicies;
using Jalvivik.ObjectModule.TaskSchedular;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jalvivik.ObjectModule.SMB.Policies
{
    /// <summary>
    /// Has no instance state; apart from the private default generator, every member is static and
    /// works on the shared file path and lock.
    /// </summary>
    public class SecurityPolicy
    {
        /// <summary>
        /// Resolved once when the type is first used, and shared by Save, GenerateDefault,
        /// GetVersionID and the default writer; because it is public and not readonly, assigning it
        /// elsewhere redirects all of them.
        /// </summary>
        public static string _filePath = System.IO.Path.Combine(Directories.GetAntiVirusDataBaseFolder(), "SecurityPolicy.json");
        /// <summary>
        /// Serializes file access among this class's own methods only; any other code or process
        /// writing the same file is not held back by it.
        /// </summary>
        private static readonly Object _locker = new Object();
        public SecurityPolicy() { }

        /// <summary>
        /// Writes the built-in policy to the shared path without taking the lock itself, so it
        /// expects GenerateDefault to hold the lock around it. Most leaf values are stored as
        /// strings such as "true" or "10"; the Import methods convert them back through
        /// Newtonsoft's explicit casts, which accept the string forms as well as native JSON
        /// numbers and booleans. Returns true after the write, or false after logging any
        /// exception.
        /// </summary>
        private bool _generateDefault()
        {
            try
            {
                //populate exclusion
                JObject j;
                // Each entry pairs a path with an integer "exclusions" value; ImportAMSettings
                // reads that value back through a string cast and Convert.ToInt32, so the 3 here
                // comes out as 3.
                JArray autoScanOnDemandExclusions = new JArray();
                j = new JObject {
                    {"path", "C:\\Program Files\\File1"},
                    {"exclusions", 3}
                };
                autoScanOnDemandExclusions.Add(j);

                j = new JObject {
                    {"path", "C:\\Program Files\\File2"},
                    {"exclusions", 5}
                };
                autoScanOnDemandExclusions.Add(j);

                // An md5 of 0 marks the hash as not yet known: ImportATCSettings replaces it with
                // a computed hash when the path exists, and otherwise keeps "0".
                JArray appControlExclusions = new JArray();

                j = new JObject {
                    {"path", "C:\\Program Files\\File3"},
                    {"md5", 0}
                };
                appControlExclusions.Add(j);

                j = new JObject {
                    {"path", "C:\\Program Files\\File4"},
                    {"md5", 0}
                };
                appControlExclusions.Add(j);


                //populate objects
                JObject sp = new JObject { { "id", "" }, { "type", effectivePolicyType.effectiveSecurityPolicies.ToString() } };
                // No "autoMaxNestLevel" or "AVCCleanPreExistingTraces" key is written, so
                // importing this default makes the importers take their fallbacks of 1 for both.
                sp.Add("attributes", new JObject {
                     { "version", "" },
                    // common
                    {
                        "common", new JObject  {
                             { "slider", ((int)AVScannerPolicyPacket.SliderVal.Recommended).ToString() },
                             { "maxArchivesNestedLevel", "10"},
                             { "allowUserShellExclude", "false" }
                        }
                    },
                    // AutoScan
                    {
                        "autoScan", new JObject  {
                             { "enabled", "true" },
                             { "scanArchives", "false" },
                             { "scanNetwork", "true" }
                        }
                    },
                    // AutoScanOnDemand
                    {
                        "onDemand", new JObject  {
                             { "scanNetwork", "true" },
                             { "scanArchives", "true" },
                             { "scanRootKit", "true" },
                             { "scanOneDriveFiles", "false" },
                             { "scanUsb", "true" },
                             { "onDemandScanCpuSlider", "0" },
                             { "scheduledScanCpuSlider", "0" },
                             { "onDemandScanCpuLoad", "0" },
                             { "scheduledScanCpuLoad", "0" }
                        }
                    },
                    // DownloadScanner
                    {
                        "downloadScanner", new JObject  {
                             { "enabled", "true" },
                             { "maxArchivesNestedLevel", "5" },
                             { "maxSizeBytes", "10485760" }
                        }
                    },
                    // Quarantine
                    {
                        "quarantine", new JObject            {
                             { "enabled", "true" },
                             { "expirationInWeeks", "2" }
                        }
                    },
                    // Action
                    {
                        "action", new JObject            {
                             { "detectAction", effectiveDefaults.ActionDetectAction.ToString() },
                             { "treatSuspiciousAsInfected", "false" }
                        }
                    },
                    // appcontrol
                    {
                        "appControl", new JObject            {
                             { "enabled", "true"},
                             { "slider", ((int)AVScannerPolicyPacket.SliderVal.Recommended).ToString() },
                             { "threshold", ((int)AVScannerPolicyPacket.AVCThresholdLevel.Recommended).ToString() },
                             { "cleanModifiedTraces", "true"},
                             { "cleanCreatedTraces", "true"},
                             { "performanceMode", "false"},
                             { "quarantine", "true"},
                             { "allowUserOverride", "false"}
                             }
                    },
                    // Web Protection
                    {
                        "webProtection", new JObject            {
                             { "urlScanEnabled", "true"},
                             { "urlScanSslEnabled", "true"},
                             { "firewallPrivateNetworkEnabled", "true"},
                             { "firewallPublicNetworkEnabled", "true"},
                             { "firewallDomainNetworkEnabled", "true"},
                             { "powerShellExploitEnabled", "true" }
                             }
                    },
                    // scheduler
                    {
                        "scheduler", new JObject            {
                             { "id", Protocol.Schedular.AVSFullScanScheduledID},
                             { "enabled", "true"},
                             { "interval", effectiveDefaults.TaskType.ToString()},
                             { "day", "1"},
                             { "hour", "8"},
                             { "minute", "0"},
                             { "doNotRunOnBatteryPower", "true"},
                             { "runOnNextDayIfSkipped", "true"}
                             }
                    }
                });
                // The exclusion arrays are attached after the attributes object exists, since they
                // are set through the "attributes" token that the line above adds.
                sp["attributes"]["autoScanOnDemandExclusions"] = autoScanOnDemandExclusions;
                sp["attributes"]["appControlExclusions"] = appControlExclusions;

                string jsonStr = sp.ToString();
                // The text is written as UTF-8 with no byte-order mark, overwriting any file
                // already at the path.
                System.IO.File.WriteAllBytes(_filePath, Encoding.UTF8.GetBytes(jsonStr));
                return true;
            }
            catch (Exception ex)
            {
                // Failures are only logged here; the caller learns of them through the false
                // return.
                Logger.Instance.Error("SecurityPolicy _generateDefault Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Takes the full policy text as given, with no parsing, and writes it as the new policy
        /// file under the lock, after first moving the current file aside.
        /// </summary>
        public static bool Save(string policy)
        {
            try
            {
                lock (_locker)
                {
                    try
                    {
                        // The old file is renamed with a tick count suffix so earlier policies
                        // pile up as separate history files rather than being overwritten. If the
                        // move fails, for example because no policy file exists yet, the error is
                        // ignored and the write still goes ahead.
                        System.IO.File.Move(_filePath, _filePath + ".history." + DateTime.Now.Ticks + ".json");
                    }
                    catch (Exception) { }
                    // Any failure in this write reaches the outer catch, which logs it and returns
                    // false.
                    System.IO.File.WriteAllBytes(_filePath, Encoding.UTF8.GetBytes(policy));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SecurityPolicy Save Error - " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the default policy only when no file exists, so it never overwrites a saved
        /// policy; calling it with a file already present is a no-op that returns true.
        /// </summary>
        public static bool GenerateDefault()
        {
            try
            {
                lock (_locker)
                {
                    // The existence check and the write sit inside one lock, so a Save running at
                    // the same time in this process cannot slip in between them.
                    if (!System.IO.File.Exists(_filePath))
                    {
                        SecurityPolicy sp = new SecurityPolicy();
                        if (sp == null)
                            throw new InvalidOperationException("Failed to allocate default security policy.");
                        return sp._generateDefault();
                    }
                }
                // Reached only when the file already existed, which counts as success.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SecurityPolicy GenerateDefault Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads just the top-level "id" and "attributes.version" from the stored file, returning
        /// false with both outs empty when the file is missing or cannot be parsed.
        /// </summary>
        public static bool GetVersionID(out string version, out string id)
        {
            version = string.Empty;
            id = string.Empty;
            try
            {
                // The existence check is done before the lock is taken, so only the read below is
                // serialized against Save.
                if (!System.IO.File.Exists(_filePath))
                {
                    Logger.Instance.Warn("SecurityPolicy GetVersion - File " + _filePath + " doesn't exist");
                    return false;
                }

                lock (_locker)
                {
                    // The whole file is read into memory under the lock, then parsed with dates
                    // left as plain strings so that date-like values are not converted.
                    StringReader sr = new StringReader(System.IO.File.ReadAllText(_filePath, Encoding.UTF8));
                    JsonTextReader reader = new JsonTextReader(sr);
                    reader.DateParseHandling = DateParseHandling.None;
                    var o = JObject.Load(reader);
                    // A missing "version" or "id" key yields null here instead of throwing; only a
                    // missing "attributes" object makes the read fail.
                    version = (String)o["attributes"]["version"];
                    id = (String)o["id"];
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SecurityPolicy GetVersion Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Parses anti-malware settings from policy text into named integer settings, a
        /// path-to-value exclusion map and a full-scan schedule. Booleans become 1 or 0. The
        /// required keys are read in order, so the first missing one aborts the import with false,
        /// leaving settings filled up to that point. Exclusion problems are logged and skipped, and
        /// do not fail the import.
        /// </summary>
        public static bool ImportAMSettings(string policyContent, out Dictionary<string, int> settings, out Dictionary<string, int> exceptions, out AVTaskSchedularSetting schedularSetting)
        {
            settings = new Dictionary<string, int>();
            exceptions = new Dictionary<string, int>();
            schedularSetting = null;

            try
            {
                // Empty or null text is rejected by throwing into the outer catch, so the method
                // logs it and returns false with empty outs.
                if (string.IsNullOrEmpty(policyContent))
                    throw new ArgumentNullException(nameof(policyContent) + " cannot be NULL.");

                StringReader sr = new StringReader(policyContent);
                JsonTextReader reader = new JsonTextReader(sr);
                reader.DateParseHandling = DateParseHandling.None;
                var o = JObject.Load(reader);

                // A missing key gives a null token, and the explicit int or bool cast then throws;
                // that ends the whole import unless a local try/catch like the one below wraps the
                // read.
                settings.Add("SliderMode", (int)o["attributes"]["common"]["slider"]);
                // Security policy is new format, hence checking null/not available condition
                try
                {
                    settings.Add("AutoMaxNestLevel", (int)o["attributes"]["common"]["autoMaxNestLevel"]);
                }
                catch (Exception)
                {
                    Logger.Instance.Warn("SecurityPolicy ImportAMSettings: AutoMaxNestLevel is missing from policy, will set default to true.");
                    // The fallback value 1 keeps the setting enabled for policies, including the
                    // built-in default, that were written without this key.
                    settings.Add("AutoMaxNestLevel", 1);
                }

                // Entries must be added in this fixed order with unique names, since
                // Dictionary.Add throws on a duplicate key and would abort the import.
                settings.Add("SetMaxNestedLevel", (int)o["attributes"]["common"]["maxArchivesNestedLevel"]);
                settings.Add("AllowUserShellExclude", (bool)o["attributes"]["common"]["allowUserShellExclude"] == true ? 1 : 0);
                settings.Add("EnableRT", (bool)o["attributes"]["autoScan"]["enabled"] == true ? 1 : 0);
                settings.Add("RealTimeScanArchives", (bool)o["attributes"]["autoScan"]["scanArchives"] == true ? 1 : 0);
                settings.Add("ProtectNetworkDrive", (bool)o["attributes"]["autoScan"]["scanNetwork"] == true ? 1 : 0);
                settings.Add("ODScanNetworkItems", (bool)o["attributes"]["onDemand"]["scanNetwork"] == true ? 1 : 0);
                settings.Add("ODScanArchives", (bool)o["attributes"]["onDemand"]["scanArchives"] == true ? 1 : 0);
                settings.Add("ScanRootkits", (bool)o["attributes"]["onDemand"]["scanRootKit"] == true ? 1 : 0);
                settings.Add("ScanCloudFiles", (bool)o["attributes"]["onDemand"]["scanOneDriveFiles"] == true ? 1 : 0);
                settings.Add("ProtectUSB", (bool)o["attributes"]["onDemand"]["scanUsb"] == true ? 1 : 0);

                //speedup
                settings.Add("SliderOnDemandScanDelay", (int)o["attributes"]["onDemand"]["onDemandScanCpuSlider"]);
                settings.Add("SliderScheduledScanDelay", (int)o["attributes"]["onDemand"]["scheduledScanCpuSlider"]);
                settings.Add("OnDemandDelay", (int)o["attributes"]["onDemand"]["onDemandScanCpuLoad"]);
                settings.Add("ScheduleDelay", (int)o["attributes"]["onDemand"]["scheduledScanCpuLoad"]);

                settings.Add("ProtectBrowsersDownloads", (bool)o["attributes"]["downloadScanner"]["enabled"] == true ? 1 : 0);
                settings.Add("ProtectBrowsersNestedLevel", (int)o["attributes"]["downloadScanner"]["maxArchivesNestedLevel"]);
                // The byte limit goes through an int cast, so values above Int32.MaxValue make the
                // cast throw and end the import; the default 10485760 fits.
                settings.Add("ProtectBrowsersMaxSizeBytes", (int)o["attributes"]["downloadScanner"]["maxSizeBytes"]);

                settings.Add("SetEnableQuarantine", (bool)o["attributes"]["quarantine"]["enabled"] == true ? 1 : 0);
                settings.Add("DeleteQuarantineOlderThan", (int)o["attributes"]["quarantine"]["expirationInWeeks"]);

                settings.Add("DetectionAction", (int)o["attributes"]["action"]["detectAction"]);
                settings.Add("CleanSuspicious", (bool)o["attributes"]["action"]["treatSuspiciousAsInfected"] == true ? 1 : 0);

                // Exclusion list
                try
                {
                    // A missing array gives null here, and the foreach below then throws into the
                    // catch at the end of this block, which skips all exclusions but lets the
                    // import go on.
                    JArray exclusionList = (JArray)o["attributes"]["autoScanOnDemandExclusions"];
                    string exclusionName = string.Empty;
                    string exclusionValue = string.Empty;
                    // Holds lower-cased paths only to spot duplicates that differ by case; the
                    // exceptions map itself keeps the path as written and compares
                    // case-sensitively.
                    Dictionary<string, int> caseInsensativeExclusions = new Dictionary<string, int>();
                    foreach (var x in exclusionList)
                    {
                        // Both fields are reset for each entry so that a value from an earlier
                        // entry cannot carry into one that lacks "path" or "exclusions".
                        exclusionName = exclusionValue = string.Empty;
                        foreach (var prop in x.Children<JProperty>())
                        {
                            if (prop.Name == "path")
                            {
                                exclusionName = (string)prop.Value;
                                // Only trailing separators are trimmed, so "C:\Program
                                // Files\File1\" and "C:\Program Files\File1" count as the same
                                // exclusion.
                                exclusionName = exclusionName.TrimEnd(System.IO.Path.DirectorySeparatorChar);
                            }
                            if (prop.Name == "exclusions")
                            {
                                exclusionValue = (string)prop.Value;
                            }
                        }
                        // Entries without a path or without a value are skipped without logging.
                        if (!string.IsNullOrEmpty(exclusionName) && !string.IsNullOrEmpty(exclusionValue))
                        {
                            try
                            {
                                // Example: after "C:\Data" has been taken, a later "c:\data\"
                                // trims and lower-cases to the same key, so it is logged and
                                // skipped and the first entry's value stays.
                                if (caseInsensativeExclusions.ContainsKey(exclusionName.ToLower()))
                                {
                                    Logger.Instance.Warn("SecurityPolicy ImportAMSettings autoScanOnDemandExclusions - item '" + exclusionName + "' already exists.");
                                    continue;
                                }
                                // The path is recorded before its value is converted, so even if
                                // the conversion below fails, a later entry with the same path is
                                // still treated as a duplicate.
                                caseInsensativeExclusions.Add(exclusionName.ToLower(), 0);
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.Error("SecurityPolicy ImportAMSettings autoScanOnDemandExclusions - caseinsensative Error :" + e.Message);
                            }
                            try
                            {
                                // The value read through the string cast is converted here; a
                                // non-numeric value throws and is logged, and only that entry is
                                // dropped.
                                exceptions.Add(exclusionName, Convert.ToInt32(exclusionValue));
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.Error("SecurityPolicy ImportAMSettings autoScanOnDemandExclusions Internal Error adding " + exclusionName.TrimEnd(System.IO.Path.DirectorySeparatorChar) + ", Error - " + e.Message);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The whole policy text goes into this log line along with the error.
                    Logger.Instance.Error("SecurityPolicy ImportAMSettings autoScanOnDemandExclusions Error, policyContent:" + policyContent + ", error:" + e.Message);
                }

                // Schedule settings
                schedularSetting = new AVTaskSchedularSetting(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeFullScanScheduledTask, Protocol.AVScanner.AVPoliciesChannelID);
                // Under the default policy this is reached with the exclusions filled; a failure
                // from here on still returns false, but by then the settings and exceptions outs
                // are already complete.
                schedularSetting.Enabled = ((bool)o["attributes"]["scheduler"]["enabled"] == true ? Protection.On : Protection.Off);
                try
                {
                    schedularSetting.TaskID = (String)o["attributes"]["scheduler"]["id"];
                }
                catch (Exception)
                {
                    //Older policy which doesn't have scheduler's ID
                }
                // A missing or empty id falls back to the standard full-scan task id, so policies
                // from before the id was added still map to the same scheduled task.
                schedularSetting.TaskID = string.IsNullOrEmpty(schedularSetting.TaskID) ? Protocol.Schedular.AVSFullScanScheduledID : schedularSetting.TaskID;

                // Enum.Parse needs the interval to match a TaskScheduleType member name or number
                // exactly; a missing or unknown value throws and fails the import.
                schedularSetting.Type = (TaskScheduleType)Enum.Parse(typeof(TaskScheduleType), (string)o["attributes"]["scheduler"]["interval"]);
                schedularSetting.Day = (int)o["attributes"]["scheduler"]["day"];
                schedularSetting.Hour = (int)o["attributes"]["scheduler"]["hour"];
                schedularSetting.Minute = (int)o["attributes"]["scheduler"]["minute"];
                schedularSetting.DoNotRunOnBatteryPower = (bool)o["attributes"]["scheduler"]["doNotRunOnBatteryPower"];
                try
                {
                    // Only this schedule flag is optional; if it is missing, the task runs on the
                    // next day by default.
                    schedularSetting.RunOnNextDayIfSkipped = (bool)o["attributes"]["scheduler"]["runOnNextDayIfSkipped"];
                }
                catch (Exception)
                {
                    schedularSetting.RunOnNextDayIfSkipped = true;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SecurityPolicy ImportAMSettings Error, policyContent:" + policyContent + ", error:" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Parses application-control settings into named integer flags and a list of allow-list
        /// items built from the exclusion array. As with the anti-malware import, a missing
        /// required flag fails the whole import, while problems in the optional flag or the
        /// exclusion array are logged without failing it.
        /// </summary>
        public static bool ImportATCSettings(string policyContent, out Dictionary<string, int> settings, out List<ApplicationItem> exceptions)
        {
            settings = new Dictionary<string, int>();
            exceptions = new List<ApplicationItem>();
            try
            {
                if (string.IsNullOrEmpty(policyContent))
                    throw new ArgumentNullException(nameof(policyContent) + " cannot be NULL.");

                StringReader sr = new StringReader(policyContent);
                JsonTextReader reader = new JsonTextReader(sr);
                reader.DateParseHandling = DateParseHandling.None;
                var o = JObject.Load(reader);

                // The slider and threshold are read through int casts, which accept both the
                // numeric strings that the default policy writes and plain JSON numbers.
                settings.Add("AVCEnable", (bool)o["attributes"]["appControl"]["enabled"] == true ? 1 : 0);
                settings.Add("SliderMode", (int)o["attributes"]["appControl"]["slider"]);
                settings.Add("AVCThreshold", (int)o["attributes"]["appControl"]["threshold"]);
                settings.Add("AVCCleanModifiedTraces", (bool)o["attributes"]["appControl"]["cleanModifiedTraces"] == true ? 1 : 0);
                // An exception here is only logged; the setting is then absent from the dictionary
                // instead of defaulted.
                try
                {
                    //now RT background clean pre-existing trace is configurable knob
                    if (o["attributes"]["appControl"]["AVCCleanPreExistingTraces"] == null)
                    {
                        //old policy does not have this. set it to default, RT background clean is legacy way of cleaning pre-existing traces.
                        settings.Add("AVCCleanPreExistingTraces", 1);
                    }
                    else
                    {
                        //we will honor backend policy for the same.
                        settings.Add("AVCCleanPreExistingTraces", (bool)o["attributes"]["appControl"]["AVCCleanPreExistingTraces"] == true ? 1 : 0);
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("SecurityPolicy AVCCleanPreExistingTraces handler exception, policyContent:" + policyContent + ", error:" + e.Message);
                }
                settings.Add("AVCCleanCreatedTraces", (bool)o["attributes"]["appControl"]["cleanCreatedTraces"] == true ? 1 : 0);
                settings.Add("AVCPerformanceMode", (bool)o["attributes"]["appControl"]["performanceMode"] == true ? 1 : 0);
                settings.Add("AVCEnableQuarantine", (bool)o["attributes"]["appControl"]["quarantine"] == true ? 1 : 0);

                //attributes/appControlExclusions array
                try
                {
                    // Exclusions are added in array order with no duplicate check, unlike the
                    // anti-malware exclusion map.
                    JArray exclusionList = (JArray)o["attributes"]["appControlExclusions"];
                    string exclusionName = string.Empty;
                    string exclusionValue = string.Empty;
                    foreach (var x in exclusionList)
                    {
                        // Reset for each entry so a missing "md5" cannot reuse the previous
                        // entry's hash.
                        exclusionName = exclusionValue = string.Empty;
                        foreach (var prop in x.Children<JProperty>())
                        {
                            if (prop.Name == "path")
                            {
                                exclusionName = (string)prop.Value;
                            }
                            if (prop.Name == "md5")
                            {
                                exclusionValue = (string)prop.Value;
                            }
                        }
                        if (!string.IsNullOrEmpty(exclusionName) && !string.IsNullOrEmpty(exclusionValue))
                        {
                            // Example: the default entry for "C:\Program Files\File3" has md5 0,
                            // read as "0"; if that file exists on this machine the hash is
                            // computed from it, and if not the item is still added with "0".
                            if (exclusionValue == "0")
                            {
                                if (System.IO.File.Exists(exclusionName))
                                {
                                    exclusionValue = CommonHelper.CalculateMD5(exclusionName);
                                }
                            }
                            // Each item goes to the allow list with the path and hash found above;
                            // the other constructor arguments are the same for every entry.
                            exceptions.Add(new ApplicationItem(-1, Group.AllowList, exclusionName, exclusionValue, 1, 1));
                        }
                    }
                }
                catch (Exception e)
                {
                    // Items added before the failing entry stay in the list, and the method still
                    // returns true.
                    Logger.Instance.Error("SecurityPolicy ImportATCSettings appControlExclusions Error, policyContent:" + policyContent + ", error:" + e.Message);
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SecurityPolicy ImportATCSettings Error, policyContent:" + policyContent + ", error:" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads the web-protection flags into separate out-parameters. Every flag starts as true,
        /// so a failed read leaves the flags not yet reached at that default while the ones already
        /// read keep the parsed values.
        /// </summary>
        public static bool ImportWebProtectionSettings(string policyContent,
            out bool urlScanEnabled,
            out bool urlScanSSLEnabled,
            out bool firewallPrivateNetworkEnabled,
            out bool firewallPublicNetworkEnabled,
            out bool firewallDomainNetworkEnabled,
            out bool firewallSettingExists,
            out bool powerShellExploitEnabled)
        {
            //Default setting is observed if there is an error
            urlScanEnabled = true;
            urlScanSSLEnabled = true;
            // Stays false unless all three firewall flags below parse.
            firewallSettingExists = false;
            firewallPrivateNetworkEnabled = true;
            firewallPublicNetworkEnabled = true;
            firewallDomainNetworkEnabled = true;
            powerShellExploitEnabled = true;
            try
            {
                if (string.IsNullOrEmpty(policyContent))
                    throw new ArgumentNullException(nameof(policyContent) + " cannot be NULL.");

                StringReader sr = new StringReader(policyContent);
                JsonTextReader reader = new JsonTextReader(sr);
                reader.DateParseHandling = DateParseHandling.None;
                var o = JObject.Load(reader);

                urlScanEnabled = (bool)o["attributes"]["webProtection"]["urlScanEnabled"];
                urlScanSSLEnabled = (bool)o["attributes"]["webProtection"]["urlScanSslEnabled"];
                // The three firewall flags are optional as a group; if one is missing, the flags
                // read before it keep their parsed values but the group is still marked absent.
                try
                {
                    firewallPrivateNetworkEnabled = (bool)o["attributes"]["webProtection"]["firewallPrivateNetworkEnabled"];
                    firewallPublicNetworkEnabled = (bool)o["attributes"]["webProtection"]["firewallPublicNetworkEnabled"];
                    firewallDomainNetworkEnabled = (bool)o["attributes"]["webProtection"]["firewallDomainNetworkEnabled"];
                    // Set only after the third flag parses, so callers can tell a policy carrying
                    // firewall settings from one that leaves them to the defaults.
                    firewallSettingExists = true;
                }
                catch (Exception e)
                {
                    Logger.Instance.Warn("SecurityPolicy ImportWebProtectionSettings Error, policyContent:" + policyContent + ", error:" + e.Message + ", Firewall settings does not seem to present.");
                    firewallSettingExists = false;
                }
                // Required: if it is missing, the method returns false even though the URL and
                // firewall values above have already been overwritten.
                powerShellExploitEnabled = (bool)o["attributes"]["webProtection"]["powerShellExploitEnabled"];

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SecurityPolicy ImportWebProtectionSettings Error, policyContent:" + policyContent + ", error:" + e.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Holds support contact details for display, filled from a built-in table chosen by brand,
    /// from a policy's "supportPage" object, or through the properties. Get exposes six of these
    /// fields as a string map.
    /// </summary>
    public class SupportPage
    {
        private string _lang;
        private string _description;
        private string _phone;
        private string _workingHours;
        private string _supportLink;
        private string _emailSupport;
        private string _logo;
        private string _tooltipLabel;
        private string _tooltipContent;
        private bool _showSubmitRequestButton;

        /// <summary>
        /// The argument is not read here; the fields depend only on the running brand and on _lang
        /// for the localized strings. Any exception is logged and leaves whichever fields were
        /// already set.
        /// </summary>
        private void _set(int isSMB)
        {
            try
            {
                bool setDefault = false;
                // The first brand check sets no fields itself and only requests the shared
                // defaults below.
                if (Brands.IsBrand(Brands.NordeVik))
                {
                    //default setting is observed for td
                    setDefault = true;
                }
                else if (Brands.IsBrand(Brands.BraviFen))
                {
                    _description = ResourceMgr.Instance.GetValue(_lang, "JID_ARSupportPageDescription");
                    _phone = "(555)010-0001";
                    _workingHours = string.Empty;
                    _supportLink = "https://support-a.example/support-team/";
                    _emailSupport = "support@support-a.example";
                    _logo = string.Empty;
                    _tooltipLabel = _tooltipContent = string.Empty;
                }
                else if (Brands.IsBrand(Brands.Belnetia))
                {
                    _description = ResourceMgr.Instance.GetValue("JID_BelnetiaSupportPageDescription");
                    _phone = "1-800-555-0102";
                    _workingHours = ResourceMgr.Instance.GetValue("JID_BelnetiaSupportPageWorkingHours");
                    _supportLink = "https://www.support-b.example/support/support-home";
                    _emailSupport = "TODO@TODO";
                    _logo = string.Empty;
                    _tooltipLabel = _tooltipContent = string.Empty;
                }
                else
                {
                    // An unknown brand is logged and then given the same defaults as the first
                    // brand.
                    Logger.Instance.Error("SupportPage _set Error - Unsupported brand:" + GlobalVar.BRAND_NAME, true);
                    setDefault = true;
                }
                // Shared by the first brand and by the unknown-brand case, so both show the same
                // contact details.
                if (setDefault)
                {
                    _description = ResourceMgr.Instance.GetValue(_lang, "JID_TDSupportPageDescription");
                    _phone = "1-555-010-0103";
                    _workingHours = ResourceMgr.Instance.GetValue(_lang, "JID_TDSupportPageWorkingHours");
                    _supportLink = "http://www.support-c.example/support.aspx";
                    _emailSupport = "support@support-c.example";
                    _logo = string.Empty;
                    _tooltipLabel = _tooltipContent = string.Empty;
                }
            }
            catch (Exception e)
            {
                // After this catch the object is still usable, but fields not yet assigned stay
                // null.
                Logger.Instance.Error("SupportPage _set Error - " + e.Message);
            }
        }

        /// <summary>
        /// Skips _set, so every contact field stays null until Set or the property setters fill it.
        /// </summary>
        public SupportPage()
        {
            _showSubmitRequestButton = LocalConfig.ShowAutoTicketSubmissionButton;
            _lang = "";
        }

        /// <summary>
        /// Stores the language before calling _set, since the localized description and working
        /// hours are looked up with it.
        /// </summary>
        public SupportPage(bool isSMB, string lang = "")
        {
            _showSubmitRequestButton = LocalConfig.ShowAutoTicketSubmissionButton;
            _lang = lang;
            _set(isSMB == true ? 1 : 0);
        }

        /// <summary>
        /// Does not assign _lang before _set, so the localized lookups use the field's default
        /// value.
        /// </summary>
        public SupportPage(int isSMB)
        {
            _showSubmitRequestButton = LocalConfig.ShowAutoTicketSubmissionButton;
            _set(isSMB);
        }

        /// <summary>
        /// Resolves the product type to the same 1 or 0 flag that the other constructors pass to
        /// _set.
        /// </summary>
        public SupportPage(ProductType productType)
        {
            _showSubmitRequestButton = LocalConfig.ShowAutoTicketSubmissionButton;
            _set(LocalConfig.Instance.IsSMBProduct(productType) == true ? 1 : 0);
        }

        /// <summary>
        /// Returns only the six contact fields, leaving out the tooltip values and the button flag;
        /// null field values are passed through as-is.
        /// </summary>
        public Dictionary<string, string> Get()
        {
            try
            {
                return new Dictionary<string, string> {
                {"description",Description},
                {"phone",Phone},
                {"workingHours",WorkingHours},
                {"supportLink",SupportLink},
                {"emailSupport",EmailSupport},
                {"logo",Logo}
                };
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SupportPage Get Error - " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Overwrites the contact fields with the "supportPage" object from policy text, leaving
        /// the tooltip fields and the button flag as they were. A missing "attributes" or
        /// "supportPage" object throws before any field changes and returns false; a missing key
        /// inside it sets that field to null.
        /// </summary>
        public bool Set(string policyContent)
        {
            try
            {
                if (String.IsNullOrEmpty(policyContent))
                    throw new ArgumentNullException(nameof(policyContent) + " cannot be NULL.");

                StringReader sr = new StringReader(policyContent);
                JsonTextReader reader = new JsonTextReader(sr);
                reader.DateParseHandling = DateParseHandling.None;
                var o = JObject.Load(reader);
                // The fields are assigned one by one, so a parse error partway through is the only
                // way to leave some of them updated and others not.
                Description = (String)o["attributes"]["supportPage"]["description"];
                Phone = (String)o["attributes"]["supportPage"]["phone"];
                WorkingHours = (String)o["attributes"]["supportPage"]["workingHours"];
                SupportLink = (String)o["attributes"]["supportPage"]["supportLink"];
                EmailSupport = (String)o["attributes"]["supportPage"]["emailSupport"];
                Logo = (String)o["attributes"]["supportPage"]["logo"];
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SupportPage Set Error - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Plain pass-through properties over the fields above; a setter changes exactly what Get
        /// and the UI read next, with no checks.
        /// </summary>
        public string Description { get => _description; set => _description = value; }
        public string Phone { get => _phone; set => _phone = value; }
        public string WorkingHours { get => _workingHours; set => _workingHours = value; }
        public string SupportLink { get => _supportLink; set => _supportLink = value; }
        public string EmailSupport { get => _emailSupport; set => _emailSupport = value; }
        public string Logo { get => _logo; set => _logo = value; }
        public string TooltipLabel { get => _tooltipLabel; set => _tooltipLabel = value; }
        public string TooltipContent { get => _tooltipContent; set => _tooltipContent = value; }
        public bool ShowSubmitRequestButton { get => _showSubmitRequestButton; set => _showSubmitRequestButton = value; }
    }
}
