/*
 * Redirects service hosts in URLs through an optional JSON table of host pairs kept in the
 * stored-data folder. CreateDebugEnvRoute writes a fixed development mapping to that file, Load
 * reads the file into a static table, and Get rewrites the host of any URL whose host is a key.
 * The table is shared static state. Get passes every URL through unchanged until a Load has filled
 * it. DeleteRouteFile removes only the file and leaves any table already loaded in memory.
 */
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Jalvivik.ObjectModule.RouteTable
{
    public class Router
    {
        /// <summary>
        /// Null until a Load succeeds; keys are original hosts and values their replacements.
        /// </summary>
        static Dictionary<string, string> _routeTable = null;
        /// <summary>
        /// All three file operations use this one path, so the file CreateDebugEnvRoute writes is
        /// the one Load reads.
        /// </summary>
        static string _routeFilePath = Path.Combine(Directories.GetStoredDataFolder(), "routeTable.json");

        /// <summary>
        /// DeleteRouteFile
        /// </summary>
        /// <returns></returns>
        public static bool DeleteRouteFile()
        {
            try
            {
                // File.Delete does not throw when the file is absent, so a missing file still
                // returns true; only I/O or permission errors reach the catch.
                File.Delete(_routeFilePath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Router DeleteRouteFile Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Add a debug route file for debugging the Entitlement information.
        /// </summary>
        /// <returns></returns>
        public static bool CreateDebugEnvRoute()
        {
            try
            {
                // Dictionary.Add throws on a repeated key, which the catch turns into a false
                // return with nothing written.
                Dictionary<string, string> routeFileJSON = new Dictionary<string, string>();
                //Renewal and restore
                routeFileJSON.Add("services.productvendor.example", "dev-storeservices.productvendor.example");
                routeFileJSON.Add("storeservices.productvendor.example", "dev-storeservices.productvendor.example");
                routeFileJSON.Add("my.productvendor.example", "dev-ext-api.productvendor.example");
                routeFileJSON.Add("www.productvendor.example", "develop.productvendor.example");
                routeFileJSON.Add("auth-portal.productvendor.example", "dev-auth-portal.productvendor.example");
                //CDLP
                routeFileJSON.Add("data.productvendor.example", "dev-data.productvendor.example");
                routeFileJSON.Add("rules.productvendor.example", "dev-rules.productvendor.example");
                routeFileJSON.Add("datasvc.productvendor.example", "dev-data.productvendor.example");
                //CDCA
                routeFileJSON.Add("events-endpointprotection-public.partnerservice.example", "events-endpointprotection-public-dev.partnerservice.example");
                routeFileJSON.Add("telemetry-endpointprotection-public.partnerservice.example", "telemetry-endpointprotection-public-dev.partnerservice.example");
                routeFileJSON.Add("auth-endpointprotection.partnerservice.example", "auth-endpointprotection-dev.partnerservice.example");
                routeFileJSON.Add("policy-endpointprotection-public.partnerservice.example", "policy-endpointprotection-public-dev.partnerservice.example");
                routeFileJSON.Add("accounts.partnerservice.example", "identity.dev.partnerservice-corp.example");
                // The new mapping takes effect only after a later Load; writing the file does not
                // touch the table already in memory.
                File.WriteAllBytes(_routeFilePath, System.Text.Encoding.UTF8.GetBytes(NewtonsoftHelper.SerializesObject(routeFileJSON)));
                routeFileJSON.Clear();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Router CreateDebugEnvRoute Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Load route file.
        /// </summary>
        /// <returns></returns>
        public static bool Load()
        {
            try
            {
                // A missing file keeps whatever table an earlier Load left, instead of clearing
                // it.
                if (!File.Exists(_routeFilePath))
                {
                    Logger.Instance.Trace("Router Load - no config route is available.");
                    return false;
                }
                string contents = File.ReadAllText(_routeFilePath, Encoding.UTF8);
                _routeTable = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                _routeTable = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(contents);
                Logger.Instance.Trace("Router Load - " + NewtonsoftHelper.SerializesObject(_routeTable));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Router Load Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Get the selected URL, if the URL entry exist in the Route table it would be replaced with the table URL entry
        /// Otherwise it would return the original input URL.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string Get(string url)
        {
            try
            {
                // With no table loaded there is no routing, so the URL comes back as given.
                if (_routeTable == null || _routeTable.Count() == 0)
                {
                    return url;
                }
                string alternativeURL = null;
                // A relative or malformed URL throws here, and the catch also returns the input
                // unchanged.
                Uri uri = new Uri(url);
                _routeTable.TryGetValue(uri.Host, out alternativeURL);
                if (!string.IsNullOrEmpty(alternativeURL))
                {
                    int indexOfHost = url.ToLower().IndexOf(uri.Host.ToLower());
                    //The index should be greater than 5... should be after the "https://"
                    if (indexOfHost > 0)
                    {
                        string newURL = string.Copy(url.Remove(indexOfHost, uri.Host.Length).Insert(indexOfHost, alternativeURL));
                        Logger.Instance.Warn($"Router Get - '{url}' changed to '{newURL}'");
                        return newURL;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Router Get Error - " + ex.Message);
            }
            return url;
        }
    }
}
