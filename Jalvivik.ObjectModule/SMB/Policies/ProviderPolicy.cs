/*
 * Stores provider-level settings (the authentication portal URL, proxy, notifications and updates)
 * as ProviderPolicy.json in the databases folder. GenerateDefault creates the file once, when it
 * is missing, from the current Proxy, Notifications and Updater values. Save replaces it with
 * supplied text after keeping a history copy, and GetVersionID and GetAuthPortalURL read fields
 * back from it. Export works in the other direction, pushing a policy's sections into Proxy,
 * Notifications and Updater. Every public static method takes the shared lock.
 */
using Jalvivik.Common;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Text;

namespace Jalvivik.ObjectModule.SMB.Policies
{
    public class ProviderPolicy
    {
        private static object _locker = new object();
        /// <summary>
        /// Computed once at type initialization; GenerateDefault builds the same path again for its
        /// existence check.
        /// </summary>
        public static string _filePath = System.IO.Path.Combine(Jalvivik.Common.Directories.GetDatabasesFolder(), "ProviderPolicy.json");

        /// <summary>
        /// The constructor does nothing; an instance is needed only to call _generateDefault.
        /// </summary>
        public ProviderPolicy(){}

        /// <summary>
        /// Builds the default document with an empty id and an empty version, writes it over any
        /// existing file, and returns false after logging if any step throws. It relies on
        /// GenerateDefault holding the lock.
        /// </summary>
        private bool _generateDefault()
        {
            try
            {
                string authPortalUrl = Jalvivik.Common.URLs.GetAuthPortalUrl();

                var providerPolicy = new JObject
                    {
                        {"id", "" },
                        {"type", Jalvivik.ObjectModule.SMBPolicies.effectivePolicyType.effectiveProviderPolicies.ToString() }
                    };

                JObject attributes = new JObject
                    {
                        { "version", "" }
                    };

                attributes.Add(new JProperty("authentication", new JObject { { "url", authPortalUrl } }));
                // Each section comes from a fresh helper's Get(); for Proxy, the string dictionary
                // becomes an object with the keys type, authenticated, server, port, username and
                // password.
                attributes.Add(new JProperty("proxy", JObject.FromObject((new Proxy()).Get())));
                attributes.Add(new JProperty("notifications", JObject.FromObject((new Notifications()).Get())));
                attributes.Add(new JProperty("updates", JObject.FromObject((new Updater()).Get())));

                providerPolicy.Add("attributes", attributes);

                string cloudSetting = providerPolicy.ToString();
                System.IO.File.WriteAllBytes(_filePath, System.Text.Encoding.UTF8.GetBytes(cloudSetting));
                // The registry is written only after the file write succeeds, and only when the
                // full web-filtering feature is present.
                if (SuiteTypeMgr.Instance.HasFullWebFilteringFeature)
                { RegHelper.SetValue(Jalvivik.Common.GlobalVar.WebFilterRootKey, "AuthPortalURL", authPortalUrl); }
                return true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("ProviderPolicy _generateDefault Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Unlike the PrivatePolicy version, this does not check that the file exists: a missing
        /// file throws, is logged, and gives false. An attributes object without a version key
        /// gives a null version and true.
        /// </summary>
        public static bool GetVersionID(out string version, out string id)
        {
            version = string.Empty;
            id = string.Empty;
            try
            {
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
                Jalvivik.Common.Logger.Instance.Error("ProviderPolicy GetVersion Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string after any read or parse error, or null when the url key is
        /// absent. The finally block traces whichever value results.
        /// </summary>
        public static string GetAuthPortalURL()
        {
            string authPortalUrl = string.Empty;
            try
            {
                lock (_locker)
                {
                    JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(System.IO.File.ReadAllText(_filePath, Encoding.UTF8)));
                    reader.DateParseHandling = DateParseHandling.None;
                    JObject providerPolicy = JObject.Load(reader);
                    
                    authPortalUrl = (string)providerPolicy["attributes"]["authentication"]["url"];
                }
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("ProviderPolicy GetAuthPortalURL Error - " + ex.Message);
            }
            finally
            {
                Jalvivik.Common.Logger.Instance.Trace("ProviderPolicy GetAuthPortalURL :" + authPortalUrl);
            }

            return authPortalUrl;
        }

        /// <summary>
        /// Returns true without touching anything when the file exists; otherwise it returns the
        /// result of writing the default file.
        /// </summary>
        public static bool GenerateDefault()
        {
            try
            {
                lock (_locker)
                {
                    if (!System.IO.File.Exists(System.IO.Path.Combine(Jalvivik.Common.Directories.GetDatabasesFolder(), "ProviderPolicy.json")))
                    {
                        ProviderPolicy providerPolicy = new ProviderPolicy();
                        if (providerPolicy == null) throw new InvalidOperationException("Failed to allocate default provider policy.");
                        return providerPolicy._generateDefault();
                    }
                    else
                    { return true; }
                }
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("ProviderPolicy GenerateDefault Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Moves the current file to "&lt;path&gt;.history.&lt;ticks&gt;.json", ignoring any
        /// failure there, then writes the text unparsed.
        /// </summary>
        public static bool Save(string policy)
        {
            try
            {
                lock (_locker)
                {
                    // History
                    try { System.IO.File.Move(_filePath, string.Format("{0}.history.{1}.json", _filePath, DateTime.Now.Ticks)); } catch (Exception) { };

                    System.IO.File.WriteAllBytes(_filePath, System.Text.Encoding.UTF8.GetBytes(policy));
                }

                return true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("ProviderPolicy Save Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Hands the whole policy text to each helper's Set in turn, ignoring their bool results.
        /// Proxy.Set catches its own errors, so a proxy failure neither stops the later calls nor
        /// changes the true result. Each new Proxy() also runs its constructor's GenerateDefault
        /// first.
        /// </summary>
        public static bool Export(string policyContent)
        {
            try
            {
                lock (_locker)
                {
                    if (string.IsNullOrEmpty(policyContent)) throw new InvalidOperationException("policyContent is null.");

                    (new Proxy()).Set(policyContent);
                    (new Notifications()).Set(policyContent);
                    (new Updater()).Set(policyContent);
                }

                return true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("ProviderPolicy Set Error - " + ex.Message);
            }

            return false;
        }
}
}
