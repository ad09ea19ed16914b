/*
 * Holds the settings for telemetry, malware events, web-filtering events, policy requests,
 * commands and geolocation, and keeps them as a JSON file in the config folder's Common directory.
 * Load is the usual entry point: under the shared lock it writes a default file from constructor
 * values when none exists, reads the text, and passes it to Import, which maps the attributes
 * sections onto a new instance. Save replaces the file with text supplied by the caller, after
 * moving the old file aside as a history copy. The static lock guards the file reads and writes in
 * Load, Save, GetVersionID and Clone, while Import and ArePoliciesEnabled only parse strings and
 * take no lock.
 */
using Jalvivik.Common;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule.SMB.Policies
{
    /// <summary>
    /// Instances are filled either by the constructor's defaults or by Import from the JSON layout
    /// that _generateDefault writes.
    /// </summary>
    public class PrivatePolicy
    {
        /// <summary>
        /// Only tests whether the file is present, without the lock and without parsing; Load
        /// creates the file when this is false.
        /// </summary>
        public static bool PolicyExists() => System.IO.File.Exists(_filePath);

        public bool TelemetryEnabled { get; set; }
        public long TelemetrySubmitIntervalMin { get; set; }
        public bool MalwareEnabled { get; set; }
        public long MalwaresResubmitIntervalMin { get; set; }
        public bool webFltEventsEnabled { get; set; }
        public long WebFltEventsReportDurationDays { get; set; }
        public long WebFltEventsSubmitIntervalMin { get; set; }
        public int WebFltEventsMaxItems { get; set; }
        public int WebFltEventsChunkSize { get; set; }
        public int EventsAggregationIntervalSec { get; set; }
        public bool PoliciesEnabled { get; set; }
        public long PoliciesRequestIntervalMin { get; set; }
        public bool CommandsEnabled { get; set; }
        /// <summary>
        /// Import logs an error-level message whenever this reads true from a policy.
        /// </summary>
        public bool TODO_NetworkActivitiesSnoozed { get; set; }
        public bool SubmitGeoLocation { get; set; }
        /// <summary>
        /// Filled only by Import, from a ';'-separated string; the default file takes its providers
        /// from URLs.GeotLocationProviders, not from this list.
        /// </summary>
        public List<string> GeoLocationProviders { get; set; }

        /// <summary>
        /// The defaults set here are also the fallback that Load and Import return on failure, and
        /// the values kept for the optional sections that Import cannot read.
        /// </summary>
        public PrivatePolicy(bool consumer)
        {
            TelemetryEnabled = true; //Default from API.
            // Intervals are in minutes, here five times GlobalVar.Minutes.OneHour.
            TelemetrySubmitIntervalMin = Jalvivik.Common.GlobalVar.Minutes.OneHour * 5;

            MalwareEnabled = true; //Default from API.
            MalwaresResubmitIntervalMin = Jalvivik.Common.GlobalVar.Minutes.OneHour * 3;

            // With consumer true, both web-filtering events and PoliciesEnabled start off; with
            // false, both start on.
            webFltEventsEnabled = !consumer;
            WebFltEventsSubmitIntervalMin = 60;
            WebFltEventsReportDurationDays = 14;
            WebFltEventsMaxItems = 180;
            WebFltEventsChunkSize = 20;

            EventsAggregationIntervalSec = 30; // Deafult from API

            PoliciesEnabled = !consumer;
            PoliciesRequestIntervalMin = Jalvivik.Common.GlobalVar.Minutes.OneHour * 7;

            // Commands start disabled whenever LocalConfig.wsaMode is set.
            CommandsEnabled = !Jalvivik.ObjectModule.LocalConfig.wsaMode; //Default from API.

            TODO_NetworkActivitiesSnoozed = false; //Default from API.

            SubmitGeoLocation = true;
            GeoLocationProviders = new List<string>();
        }

        /// <summary>
        /// Serializes the current property values into the same attributes layout that Import
        /// reads, with an empty id and version "1.0". It takes no lock itself, so the caller must
        /// hold _locker, as Load does. It logs and returns false on any failure.
        /// </summary>
        private bool _generateDefault()
        {
            string cloudSetting;
            try
            {
                JObject cloudPolicySetting = new JObject
                {
                    {"id", "" },
                    {"type", Jalvivik.ObjectModule.SMBPolicies.effectivePolicyType.effectivePrivatePolicies.ToString() }
                };

                JObject attributes = new JObject
                {
                    { "version", "1.0" }
                };

                {
                    // Values are stored as strings such as "True" or "300"; Import reads them back
                    // through explicit JToken casts, which convert such strings.
                    attributes.Add("telemetry", new JObject
                    {
                        { "enabled", TelemetryEnabled.ToString() },
                        { "submitIntervalMin", TelemetrySubmitIntervalMin.ToString() }
                    });

                    attributes.Add("malwareEvents", new JObject
                    {
                        { "enabled", MalwareEnabled.ToString() },
                        { "resubmitIntervalMin", MalwaresResubmitIntervalMin.ToString() }
                    });

                    attributes.Add("webFilteringEvents", new JObject
                    {
                        { "enabled", webFltEventsEnabled.ToString() },
                        { "submitIntervalMin", WebFltEventsSubmitIntervalMin.ToString() },
                        { "reportDurationDays", WebFltEventsReportDurationDays.ToString() },
                        { "maxItems", WebFltEventsMaxItems.ToString() },
                        { "chunkSize", WebFltEventsChunkSize.ToString() }

                    });

                    attributes.Add("webFilteringScanner", new JObject
                    {
                        { "eventsAggregationIntervalSec", EventsAggregationIntervalSec.ToString() }
                    });

                    attributes.Add("policies", new JObject
                    {
                        { "enabled", PoliciesEnabled.ToString() },
                        { "requestIntervalMin", PoliciesRequestIntervalMin.ToString() }
                    });

                    attributes.Add("commands", new JObject
                    {
                        { "enabled", CommandsEnabled.ToString() }
                    });

                    attributes.Add("privacy", new JObject
                    {
                        { "submitGeoLocation", SubmitGeoLocation.ToString()}
                    });

                    // Providers are joined with ';', so entries a and b become "a;b", which Import
                    // splits back into two items.
                    attributes.Add("common", new JObject
                    {
                        { "geoLocationProviders", string.Join(";", Jalvivik.Common.URLs.GeotLocationProviders) },
                        { "networkActivitiesSnoozed", TODO_NetworkActivitiesSnoozed.ToString() }
                    });

                    cloudPolicySetting.Add("attributes", attributes);

                    cloudSetting = cloudPolicySetting.ToString();
                    // Overwrites any existing file without the history copy that Save makes.
                    System.IO.File.WriteAllBytes(_filePath, System.Text.Encoding.UTF8.GetBytes(cloudSetting));
                }

                return true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("PrivatePolicy _generateDefault Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Parses a policy document into a new instance. Required sections are read first, then
        /// optional ones, and any failure in the required part discards the partly filled object.
        /// </summary>
        public static PrivatePolicy Import(string policyContent)
        {
            try
            {
                // Null or empty content throws into the outer catch, which logs it and returns
                // constructor defaults.
                if (string.IsNullOrEmpty(policyContent)) throw new ArgumentNullException("policyContent cannot be NULL.");

                JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(policyContent));
                // Keeps date-like strings as plain strings instead of converting them to dates.
                reader.DateParseHandling = DateParseHandling.None;
                JObject policy = JObject.Load(reader);

                // The constructor argument comes from LocalConfig and decides the values of any
                // fields that are not overwritten below.
                PrivatePolicy privatePolicy = new PrivatePolicy(!LocalConfig.Instance.IsSMBProduct(ProductType.UnknownProduct));
                {
                    // The telemetry, malwareEvents, webFilteringEvents, webFilteringScanner and
                    // policies sections are required: a missing key or a value that can't be
                    // converted throws, and Import returns defaults instead.
                    privatePolicy.TelemetryEnabled = (bool)policy["attributes"]["telemetry"]["enabled"];
                    privatePolicy.TelemetrySubmitIntervalMin = (long)policy["attributes"]["telemetry"]["submitIntervalMin"];

                    privatePolicy.MalwareEnabled = (bool)policy["attributes"]["malwareEvents"]["enabled"];
                    privatePolicy.MalwaresResubmitIntervalMin = (long)policy["attributes"]["malwareEvents"]["resubmitIntervalMin"];

                    privatePolicy.webFltEventsEnabled = (bool)policy["attributes"]["webFilteringEvents"]["enabled"];
                    privatePolicy.WebFltEventsReportDurationDays = (long)policy["attributes"]["webFilteringEvents"]["reportDurationDays"];
                    privatePolicy.WebFltEventsSubmitIntervalMin = (long)policy["attributes"]["webFilteringEvents"]["submitIntervalMin"];
                    privatePolicy.WebFltEventsMaxItems = (int)policy["attributes"]["webFilteringEvents"]["maxItems"];
                    privatePolicy.WebFltEventsChunkSize = (int)policy["attributes"]["webFilteringEvents"]["chunkSize"];

                    privatePolicy.EventsAggregationIntervalSec = (int)policy["attributes"]["webFilteringScanner"]["eventsAggregationIntervalSec"];

                    privatePolicy.PoliciesEnabled = (bool)policy["attributes"]["policies"]["enabled"];
                    privatePolicy.PoliciesRequestIntervalMin = (long)policy["attributes"]["policies"]["requestIntervalMin"];

                    // The commands, privacy and common sections are optional: a failure here keeps
                    // the constructor's value for that field.
                    try
                    {
                        privatePolicy.CommandsEnabled = (bool)policy["attributes"]["commands"]["enabled"];
                    }
                    catch { }
                    try
                    {
                        privatePolicy.SubmitGeoLocation = (bool)policy["attributes"]["privacy"]["submitGeoLocation"];
                    }
                    catch { }
                    try
                    {
                        // For example, "a;b" becomes [a, b], while an empty string yields a single
                        // empty entry.
                        privatePolicy.GeoLocationProviders = policy["attributes"]["common"]["geoLocationProviders"].ToString().Split(';').ToList();
                    }
                    catch { }
                    try
                    {
                        privatePolicy.TODO_NetworkActivitiesSnoozed = (bool)policy["attributes"]["common"]["networkActivitiesSnoozed"];
                    }
                    catch 
                    {
                        // Set explicitly to false, matching the constructor default.
                        privatePolicy.TODO_NetworkActivitiesSnoozed = false;
                    }
                    if (privatePolicy.TODO_NetworkActivitiesSnoozed)
                        Jalvivik.Common.Logger.Instance.Error("\r\n\r\nrivatePolicy Import : NetworkActivitiesSnoozed is True\r\n\r\n", true);
                }

                return privatePolicy;
            }
            catch (Exception ex)
            {
                // The log line includes the full policy text.
                Jalvivik.Common.Logger.Instance.Error("PrivatePolicy Import Error - policyContent:" + policyContent + ", " + ex.Message);
            }

            // These fresh defaults are returned only; they are not written to disk.
            return new PrivatePolicy(!LocalConfig.Instance.IsSMBProduct(ProductType.UnknownProduct));
        }

        /// <summary>
        /// Shared by GetVersionID, Load, Save and Clone, and static, so it serializes access across
        /// all instances.
        /// </summary>
        private static object _locker = new object();
        /// <summary>
        /// Computed once when the type is initialized.
        /// </summary>
        private static string _filePath = System.IO.Path.Combine(Jalvivik.Common.Directories.GetConfigFolder(), "Common", "PrivatePolicy.json");

        /// <summary>
        /// Reads the id and attributes.version from the file. Both out values stay empty when it
        /// returns false, which happens on a missing file (logged as a warning) or a parse error.
        /// If attributes exists but has no version key, version comes back null and the result is
        /// still true.
        /// </summary>
        public static bool GetVersionID(out string version, out string id)
        {
            version = string.Empty;
            id = string.Empty;
            try
            {
                // The existence check runs before the lock is taken.
                if (!System.IO.File.Exists(_filePath))
                {
                    Jalvivik.Common.Logger.Instance.Warn("PrivatePolicy GetVersion - File " + _filePath + " doesn't exist");
                    return false;
                }

                lock (_locker)
                {
                    JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(System.IO.File.ReadAllText(_filePath, Encoding.UTF8)));
                    reader.DateParseHandling = DateParseHandling.None;
                    JObject policy = JObject.Load(reader);

                    version = (string)policy["attributes"]["version"];
                    id = (string)policy["id"];
                }

                return true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("PrivatePolicy GetVersion Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns false both for a stored false and for any parse error or missing key, so the two
        /// cases look the same to callers.
        /// </summary>
        public static bool ArePoliciesEnabled(string policyContent)
        {
            try
            {
                if (string.IsNullOrEmpty(policyContent)) throw new ArgumentNullException("policyContent cannot be NULL.");

                JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(policyContent));
                reader.DateParseHandling = DateParseHandling.None;
                JObject policy = JObject.Load(reader);

                return (bool)policy["attributes"]["policies"]["enabled"];
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("PrivatePolicy PoliciesEnabled Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns the stored policy, creating the default file first when needed. On any error it
        /// falls back to constructor defaults.
        /// </summary>
        public static PrivatePolicy Load()
        {
            try
            {
                string privatePolicyContent = string.Empty;

                lock (_locker)
                {
                    // Because the check and the default write both happen under the lock, two Load
                    // calls cannot both find the file missing and write it at the same time.
                    if (!System.IO.File.Exists(_filePath))
                    {
                        PrivatePolicy privatePolicy = new PrivatePolicy(!LocalConfig.Instance.IsSMBProduct(ProductType.UnknownProduct));
                        if (privatePolicy == null) throw new InvalidOperationException("Failed to allocate provider policy.");
                        if (!privatePolicy._generateDefault()) throw new InvalidOperationException("Failed to generate default provider policy.");
                    }

                    // The text is read under the lock, but Import parses it after the lock is
                    // released.
                    privatePolicyContent = System.IO.File.ReadAllText(_filePath, Encoding.UTF8);
                }

                return Import(privatePolicyContent);
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("PrivatePolicy Load Error - " + ex.Message);
            }

            // These defaults are not persisted, so the next Load tries the file again.
            return new PrivatePolicy(!LocalConfig.Instance.IsSMBProduct(ProductType.UnknownProduct));
        }

        /// <summary>
        /// Stores the text exactly as given, without parsing it; Load and Import interpret it
        /// later.
        /// </summary>
        public static bool Save(string policy)
        {
            try
            {
                lock (_locker)
                {
                    // History
                    try { System.IO.File.Move(_filePath, string.Format("{0}.history.{1}.json", _filePath, DateTime.Now.Ticks)); } catch (Exception) { };

                    // The Move above renames the current file to "<path>.history.<ticks>.json"
                    // using local-time ticks. Its failures, such as having no file yet, are
                    // swallowed so this write still runs.
                    System.IO.File.WriteAllBytes(_filePath, System.Text.Encoding.UTF8.GetBytes(policy));
                }

                return true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("PrivatePolicy Save Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Copies the instance through a JSON serialize and deserialize round trip while holding
        /// the file lock. It returns null on failure, unlike Load and Import, which return
        /// defaults.
        /// </summary>
        public PrivatePolicy Clone()
        {
            try
            {
                lock (_locker)
                {
                    return NewtonsoftHelper.DeserializeObject<PrivatePolicy>(NewtonsoftHelper.SerializesObject(this), true, false);
                }
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("PrivatePolicy Clone Error - " + ex.Message);
            }

            return null;
        }
    }
}
