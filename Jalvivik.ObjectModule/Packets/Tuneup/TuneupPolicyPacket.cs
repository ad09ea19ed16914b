/*
 * Keeps tuneup and vulnerability scan policies as UTF-8 JSON files in the tuneup database folder,
 * with one pair of files for the suite product and another for every other product type. It also
 * moves policies in and out of generic packets. Create methods write a default policy only when
 * the file is missing, and Load methods return the raw text. Save methods write the caller's text
 * after comparing its scan mode with a process-wide cached one to build an activity ID. The static
 * Get methods pick the matching packet from a list of packet strings, and ToJson builds such a
 * packet; failures become false, empty or default results.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Tuneup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace Jalvivik.ObjectModule.Packets.Tuneup
{
    public class TuneupPolicyPacket : GenericPacket
    {
        #region Private Definitions

        /// <summary>
        /// One lock guards both cached scan modes; it covers the cache reads and updates in the
        /// Save methods but not their file writes.
        /// </summary>
        private static object _locker = new object();
        /// <summary>
        /// Last scan mode seen by SaveTuneupPolicy, as the enum's string; it is null until the
        /// first save seeds it from disk.
        /// </summary>
        private static string _tuneupScanModeBefore = null;
        private static string _vulnerabilityScanModeBefore = null;
        private static string _tuneupPolicyFilePath { get { return Path.Combine(Directories.GetTuneupDatabaseFolder(), @"TuneupPolicy.json"); } }
        private static string _saTuneupPolicyFilePath { get { return Path.Combine(Directories.GetTuneupDatabaseFolder(), @"SATuneupPolicy.json"); } }
        private static string _vulnerabilityPolicyFilePath { get { return Path.Combine(Directories.GetTuneupDatabaseFolder(), @"VulnerabilityPolicy.json"); } }
        private static string _saVulnerabilityPolicyFilePath { get { return Path.Combine(Directories.GetTuneupDatabaseFolder(), @"SAVulnerabilityPolicy.json"); } }

        /// <summary>
        /// Any product type other than SuiteProduct, including the backup standalone type, selects
        /// the SA file.
        /// </summary>
        private static string getTuneupPolicyFilePath(ProductType productType) => productType == ProductType.SuiteProduct ? _tuneupPolicyFilePath : _saTuneupPolicyFilePath;
        private static string getVulnerabilityPolicyFilePath(ProductType productType) => productType == ProductType.SuiteProduct ? _vulnerabilityPolicyFilePath : _saVulnerabilityPolicyFilePath;

        #endregion

        #region Public Functions
        public static bool CreateDefaultTuneupPolicy(ProductType productType)
        {
            try
            {
                var path = getTuneupPolicyFilePath(productType);
                // An existing file counts as success and is left as it is, so a default never
                // overwrites a saved policy.
                if (File.Exists(path)) return true;

                var policy = new TuneupPolicy();
                // The second argument is the only difference from
                // CreateDefaultVulnerabilityPolicy: false here, true there.
                policy.BuildDefaultPolicy(productType, false);
                File.WriteAllBytes(path, Encoding.UTF8.GetBytes(policy.SerializesObject()));
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }
        public static bool CreateDefaultVulnerabilityPolicy(ProductType productType)
        {
            try
            {
                var path = getVulnerabilityPolicyFilePath(productType);
                if (File.Exists(path)) return true;

                var policy = new TuneupPolicy();
                policy.BuildDefaultPolicy(productType, true);
                File.WriteAllBytes(path, Encoding.UTF8.GetBytes(policy.SerializesObject()));
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }
        public static string LoadTuneupPolicy(ProductType productType)
        {
            try
            {
                // A missing or unreadable file is logged and returns an empty string.
                return File.ReadAllText(getTuneupPolicyFilePath(productType), Encoding.UTF8);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return string.Empty;
        }
        public static string LoadVulnerabilityPolicy(ProductType productType)
        {
            try
            {
                return File.ReadAllText(getVulnerabilityPolicyFilePath(productType), Encoding.UTF8);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return string.Empty;
        }
        public static bool SaveTuneupPolicy(ProductType productType, string policy, out string activityID)
        {
            // Stays empty unless the scan mode changed, so an empty ID means no change was
            // recorded.
            activityID = "";
            try
            {
                var path = getTuneupPolicyFilePath(productType);
                lock (_locker)
                {
                    try
                    {
                        // Seeded once per process from the file on disk; errors here are swallowed
                        // and leave the cache null.
                        if (_tuneupScanModeBefore == null)
                        {
                            TuneupPolicy currPolicy = LoadTuneupPolicy(productType).DeserializeObject<TuneupPolicy>();
                            if (currPolicy != null)
                                _tuneupScanModeBefore = currPolicy.ScanMode.ToString();
                        }
                    }
                    catch (Exception e) { }
                }
                // Parsed outside the lock; if this throws, the outer catch returns false and the
                // file is not written.
                var newPolicy = policy.DeserializeObject<TuneupPolicy>();
                lock (_locker)
                {
                    try 
                    {
                        // Example with cached mode A and new mode B: each ReplaceFirst fills the
                        // first remaining underscore. UserChangedScanActionFrom_To_ becomes
                        // UserChangedScanActionFromATo_, then UserChangedScanActionFromAToB, and B
                        // is cached for the next save. Equal modes leave the ID empty.
                        if (_tuneupScanModeBefore != newPolicy.ScanMode.ToString())
                        {
                            activityID = PerformanceEvent.UserChangedScanActionFrom_To_.ToString();
                            activityID = activityID.ReplaceFirst("_", _tuneupScanModeBefore);
                            activityID = activityID.ReplaceFirst("_", newPolicy.ScanMode.ToString());
                            _tuneupScanModeBefore = newPolicy.ScanMode.ToString();
                        }
                    } 
                    catch (Exception e) { }
                }
                // The caller's original text is written, not a reserialized newPolicy.
                File.WriteAllBytes(path, Encoding.UTF8.GetBytes(policy));
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }
        public static bool SaveVulnerabilityPolicy(ProductType productType, string policy, out string activityID)
        {
            // Same flow as SaveTuneupPolicy, but against the vulnerability file, its own cached
            // mode and the VulnerabilityEvent name.
            activityID = "";
            try
            {
                var path = getVulnerabilityPolicyFilePath(productType);
                lock (_locker)
                {
                    try
                    {
                        if (_vulnerabilityScanModeBefore == null)
                        {
                            // Seeds _vulnerabilityScanModeBefore, which is tracked apart from the
                            // tuneup cache, so each policy kind reports its own mode changes.
                            TuneupPolicy currPolicy = LoadVulnerabilityPolicy(productType).DeserializeObject<TuneupPolicy>();
                            if (currPolicy != null)
                                _vulnerabilityScanModeBefore = currPolicy.ScanMode.ToString();
                        }
                    }
                    catch (Exception e) { }
                }
                var newPolicy = policy.DeserializeObject<TuneupPolicy>();
                lock (_locker)
                {
                    try
                    {
                        if (_vulnerabilityScanModeBefore != newPolicy.ScanMode.ToString())
                        {
                            activityID = VulnerabilityEvent.UserChangedScanActionFrom_To_.ToString();
                            activityID = activityID.ReplaceFirst("_", _vulnerabilityScanModeBefore);
                            activityID = activityID.ReplaceFirst("_", newPolicy.ScanMode.ToString());
                            _vulnerabilityScanModeBefore = newPolicy.ScanMode.ToString();
                        }
                    }
                    catch (Exception e) { }
                }

                File.WriteAllBytes(path, Encoding.UTF8.GetBytes(policy));
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }
        public static TuneupPolicy GetTuneupPolicy(List<string> policies)
        {
            try
            {
                // Takes the first packet string whose subtype matches and reads its payload stored
                // under that subtype key. If none matches, First throws and the catch returns a
                // new default TuneupPolicy, so this path yields an object rather than null.
                string str = GetStored(Protocol.Tuneup.SubTypeTuneupPolicy, policies.First(x => IsSubType(x, Protocol.Tuneup.SubTypeTuneupPolicy)));
                return str.DeserializeObject<TuneupPolicy>();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return new TuneupPolicy();
        }
        public static TuneupPolicy GetVulnerabilityPolicy(List<string> policies)
        {
            try
            {
                string str = GetStored(Protocol.Tuneup.SubTypeVulnerabilityPolicy, policies.First(x => IsSubType(x, Protocol.Tuneup.SubTypeVulnerabilityPolicy)));
                return str.DeserializeObject<TuneupPolicy>();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return new TuneupPolicy();
        }
        public static TuneupProperties GetVulnerabilityScanProperties(List<string> policies)
        {
            // Created before the try so a failed lookup or parse still returns an object, one that
            // GetScanProperties was never applied to.
            TuneupProperties prop = new TuneupProperties();
            try
            {
                TuneupPolicy tuneupPolicy = GetStored(Protocol.Tuneup.SubTypeVulnerabilityPolicy, policies.First(x => IsSubType(x, Protocol.Tuneup.SubTypeVulnerabilityPolicy))).DeserializeObject<TuneupPolicy>();
                prop.GetScanProperties(tuneupPolicy);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return prop;
        }
        public static TuneupProperties GetTuneupScanProperties(List<string> policies)
        {
            TuneupProperties prop = new TuneupProperties();
            try
            {
                TuneupPolicy tuneupPolicy = GetStored(Protocol.Tuneup.SubTypeTuneupPolicy, policies.First(x => IsSubType(x, Protocol.Tuneup.SubTypeTuneupPolicy))).DeserializeObject<TuneupPolicy>();
                prop.GetScanProperties(tuneupPolicy);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return prop;
        }

        public static string ToJson(TuneupPolicy tuneupPolicy, string subType)
        {
            try
            {
                // Stores the policy under the subtype as its own key, the same key the Get methods
                // pass to GetStored; on failure an empty string is returned.
                var gen = new GenericPacket(Protocol.Tuneup.Type, subType, Protocol.Tuneup.TuneupPoliciesChannelID);
                gen.Store(subType, tuneupPolicy.SerializesObject());
                return gen.ToJson();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return string.Empty;
        }
        #endregion
    }
}
