/*
 * Fetches config from the cloud's request-config endpoint and passes it on as pairs of type name
 * and JSON text through one event. Sync reads a Results array of type/content items. _syncPolicy
 * reads one Result object and compares its id and attributes.version with what the matching policy
 * class reports as stored. Both hold _locker around the request and parsing, parse through _load,
 * and deliver through _raise, which keeps handler exceptions away from the caller.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule.SMB.Policies;
using Jalvivik.ObjectModule.SMBPolicies;
using Jalvivik.ObjectModule.Web;
using System;
using System.IO;

namespace Jalvivik.Gateway
{
    /// <summary>
    /// Client of the cloud's request-config service. Sync pulls the config updates the server has
    /// queued for this device; the Sync*Policies calls fetch one effective policy and forward it
    /// only when its id or version differs from the stored copy. Every update goes out through
    /// _onConfigUpdate; the subscriber imports and saves it.
    /// </summary>
    public static class RequestConfigClientMgr
    {
        /// <summary>
        /// Receives the update's type name and its content as JSON text; for policies the type is
        /// the effectivePolicyType name.
        /// </summary>
        public delegate void onConfigUpdate(string type, string content);
        public static event onConfigUpdate _onConfigUpdate = null;

        /// <summary>
        /// Shared by Sync and _syncPolicy, so a full sync and a policy fetch never run their
        /// requests or raise updates at the same time.
        /// </summary>
        private static object _locker = new object();

        /// <summary>
        /// Reports the stored policy's version and id; a false return makes the server's copy count
        /// as changed.
        /// </summary>
        private delegate bool getVersionID(out string version, out string id);

        private static void _raise(string type, string content)
        {
            // A subscriber's exception is logged, so one bad handler does not stop the sync.
            try
            {
                _onConfigUpdate?.Invoke(type, content);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("RequestConfigClientMgr _raise Error - " + ex.Message, false);
            }
        }

        private static JObject _load(string response)
        {
            // JObject.Load throws when the response is not a JSON object, and the callers' catch
            // blocks turn that into a false result.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(response)))
            {
                // Policy text is forwarded as received, so dates stay raw strings.
                reader.DateParseHandling = DateParseHandling.None;
                return JObject.Load(reader);
            }
        }

        /// <summary>
        /// Pulls every config update queued for this device and forwards each one. Returns false
        /// when the request fails.
        /// </summary>
        public static bool Sync()
        {
            try
            {
                lock (_locker)
                {
                    Web web = Web.GetEx(URLs.GetSlashed(URLs.RequestConfigURL) + GlobalVar.ProductID, "&peek=False", string.Empty, Web.GetClientHeaderValues(), false);
                    // A failed request is logged as a warning and reported as false, and nothing
                    // is raised.
                    if (!web.IsSuccess)
                    {
                        Logger.Instance.Warn("RequestConfigClientMgr Sync - Request failed:" + web.ErrorMsg, false);
                        return false;
                    }

                    JToken results = _load(web.Response)["Results"];
                    // A reply without Results counts as success with nothing to apply.
                    if (results == null)
                    {
                        return true;
                    }

                    foreach (JToken item in results.Children())
                    {
                        string type = (string)item["type"];
                        JToken content = item["content"];
                        // Items lacking a type or content are skipped without a log line; the rest
                        // are raised in the order received.
                        if (string.IsNullOrEmpty(type) || content == null)
                        {
                            continue;
                        }
                        Logger.Instance.Trace("RequestConfigClientMgr Sync - Received config update:" + type);
                        // String content goes out as its raw text and anything else as compact
                        // JSON, so "abc" becomes abc while {"a": 1} becomes {"a":1}.
                        _raise(type, content.Type == JTokenType.String ? (string)content : content.ToString(Formatting.None));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("RequestConfigClientMgr Sync Error - " + ex.Message, false);
            }
            return false;
        }

        /// <summary>
        /// Fetches the effective policy of one type. Returns true only when the server's copy
        /// differs from the stored one and was forwarded; debugMsg tells what happened.
        /// </summary>
        private static bool _syncPolicy(string type, getVersionID storedVersion, out string debugMsg)
        {
            // debugMsg stays empty when the policy is up to date; every other outcome sets it.
            debugMsg = string.Empty;
            try
            {
                lock (_locker)
                {
                    Web web = Web.GetEx(URLs.GetSlashed(URLs.RequestConfigURL) + GlobalVar.ProductID + "/" + type, string.Empty, string.Empty, Web.GetClientHeaderValues(), false);
                    if (!web.IsSuccess)
                    {
                        // Each message starts with a line break, which Trim removes for the log,
                        // so messages from several policy syncs can be joined one per line.
                        debugMsg = string.Format("\r\n{0}: request failed, {1}", type, web.ErrorMsg);
                        Logger.Instance.Warn("RequestConfigClientMgr " + debugMsg.Trim(), false);
                        return false;
                    }

                    JToken policy = _load(web.Response)["Result"];
                    // A missing Result, or one that is not an object, such as null or an array,
                    // leaves nothing to compare.
                    if (policy == null || policy.Type != JTokenType.Object)
                    {
                        debugMsg = string.Format("\r\n{0}: server holds no policy.", type);
                        return false;
                    }

                    // Missing id or version become empty strings, as do null stored values below,
                    // so a field absent on both sides compares equal.
                    string id = (string)policy["id"] ?? string.Empty;
                    string version = (string)policy["attributes"]?["version"] ?? string.Empty;

                    string localVersion;
                    string localID;
                    // Example: stored id p1 version 3 against server id p1 version 4 differ, so
                    // the policy is forwarded; when storedVersion returns false it is forwarded
                    // whatever the values.
                    if (storedVersion(out localVersion, out localID)
                        && string.Equals(id, localID ?? string.Empty)
                        && string.Equals(version, localVersion ?? string.Empty))
                    {
                        Logger.Instance.Trace(string.Format("RequestConfigClientMgr - {0} is up to date, id:{1}, version:{2}", type, id, version));
                        return false;
                    }

                    debugMsg = string.Format("\r\n{0}: updated from id:'{1}' version:'{2}' to id:'{3}' version:'{4}'.", type, localID, localVersion, id, version);
                    Logger.Instance.Trace("RequestConfigClientMgr " + debugMsg.Trim());
                    _raise(type, policy.ToString(Formatting.None));
                    return true;
                }
            }
            catch (Exception ex)
            {
                debugMsg = string.Format("\r\n{0}: error, {1}", type, ex.Message);
                Logger.Instance.Error("RequestConfigClientMgr _syncPolicy Error - " + ex.Message, false);
            }
            return false;
        }

        /// <summary>
        /// Each wrapper passes the enum name as both the URL segment and the update type, and the
        /// matching class's GetVersionID as the stored copy; SyncCommonPolicies uses
        /// ProviderPolicy.
        /// </summary>
        public static bool SyncPrivatePolicies(out string debugMsg)
        {
            return _syncPolicy(effectivePolicyType.PrivatePolicy.ToString(), PrivatePolicy.GetVersionID, out debugMsg);
        }

        public static bool SyncCommonPolicies(out string debugMsg)
        {
            return _syncPolicy(effectivePolicyType.ProviderPolicy.ToString(), ProviderPolicy.GetVersionID, out debugMsg);
        }

        public static bool SyncMalwarePolicies(out string debugMsg)
        {
            return _syncPolicy(effectivePolicyType.SecurityPolicy.ToString(), SecurityPolicy.GetVersionID, out debugMsg);
        }

        public static bool SyncWebFilteringPolicies(out string debugMsg)
        {
            return _syncPolicy(effectivePolicyType.WebFilteringPolicy.ToString(), WebFilteringPolicy.GetVersionID, out debugMsg);
        }
    }
}
