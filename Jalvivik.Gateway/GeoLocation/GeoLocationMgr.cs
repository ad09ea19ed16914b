/*
 * Keeps the host's public IP and the country and region resolved for it, cached in memory and in a
 * JSON file at the configured geo-location path. OnStart picks the privacy policy and loads or
 * creates the file. Refresh, run directly or through RefreshAsync, asks a list of echo providers
 * for the public IP and, only when it differs from the cached one, posts it to a lookup service,
 * parses the reply and saves it. _locker guards the cached data and the file. OnStop sets a flag
 * that Refresh checks between providers, which is how Wait cuts short a run that takes too long.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Web;
using System.Threading;
using Jalvivik.ObjectModule;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule.SMB.Policies;
using System.Diagnostics;
using Jalvivik.ObjectModule.GetLocation;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.Gateway.GeoLocation
{
    public class GeoLocationMgr
    {
        /// <summary>
        /// Guards _geoData and reads and writes of the cache file, since Refresh can run on a pool
        /// thread while other threads read the properties.
        /// </summary>
        static object _locker = new object();
        static string _fileDBPath = CommonHelper.GeoLocationFilePath();
        /// <summary>
        /// Volatile because OnStop writes it from the waiting thread while Refresh reads it on the
        /// task thread; once set, it stays set, so later Refresh calls try no provider at all.
        /// </summary>
        static volatile bool _stopped = false;
        static volatile bool _suspended = false;
        /// <summary>
        /// Starts as a default GeoData so the properties and Load have something to use before any
        /// file is read or lookup is done.
        /// </summary>
        static GeoData _geoData = new GeoData();
        static PrivatePolicy _privatePolicy = null;
        static bool _setupMode = false;
        static bool _isSMB = false;
        static bool Parse(ObjectModule.Web.Web web, string publicIP)
        {
            try
            {
                JsonTextReader reader = new JsonTextReader(new StringReader(web.Response.ToLower())) { DateParseHandling = DateParseHandling.None };
                JObject json = JObject.Load(reader);
                JEnumerable<JToken> results = JEnumerable<JToken>.Empty;
                try
                {
                    // A reply without "result" makes the indexer return null and this call throw;
                    // it is rethrown with the raw reply so the outer handler logs it.
                    results = json["result"].Children();
                }
                catch (Exception err)
                {
                    throw new Exception("Failed retrieving results attribute from:" + web.Response + ", err:" + err.Message);
                }

                GeoData geoData = null;
                if (results.Count() != 0)
                {
                    foreach (JToken token in results)
                    {
                        try
                        {
                            if (token == null)
                                continue;
                            // Children of an object are properties; if "result" is an array, this
                            // cast throws and that child is skipped by the catch below.
                            var p = (JProperty)token;
                            geoData = new GeoData
                            {
                                Country = p.Value["countrycode"].ToString().ToUpper(),
                                State = p.Value["regioncode"].ToString().ToUpper(),
                                LastPublicIP = publicIP
                            };
                            break;
                        }
                        catch
                        {
                            // A child missing either code throws on ToString of null; clearing
                            // geoData lets the loop try the next child.
                            geoData = null;
                        }
                    }
                }
                if (geoData != null)
                {
                    lock (_locker)
                    {
                        _geoData = geoData;
                        Common.Logger.Instance.Trace("GeoLocationMgr Parse - " + NewtonsoftHelper.SerializesObject(geoData));
                    }
                    return true;
                }
            }
            catch (Exception err)
            {
                Common.Logger.Instance.Error("GeoLocationMgr Parse - Error:" + err.Message);
            }
            return false;
        }
        /// <summary>
        /// Replaces the in-memory data with the file's contents when the file exists. Otherwise it
        /// writes the current data to a new file only when createIfMissing is set. Returns true in
        /// both cases and false only on an exception.
        /// </summary>
        static bool Load(bool createIfMissing)
        {
            try
            {
                lock (_locker)
                {
                    if (File.Exists(_fileDBPath))
                        _geoData = NewtonsoftHelper.DeserializeObject<GeoData>(File.ReadAllText(_fileDBPath));
                    else if (createIfMissing)
                        File.WriteAllText(_fileDBPath, NewtonsoftHelper.SerializesObject(_geoData));
                }
                return true;
            }
            catch (Exception err)
            {
                Common.Logger.Instance.Error("GeoLocationMgr Load - Error:" + err.Message);
            }
            return false;
        }

        public static bool Save()
        {
            try
            {
                // Serialises _geoData outside the lock just for the trace; the write itself
                // happens under the lock.
                Common.Logger.Instance.Trace("GeoLocationMgr Save - " + NewtonsoftHelper.SerializesObject(_geoData));
                lock (_locker)
                {
                    // When the target folder does not exist, nothing is written and the method
                    // still returns true.
                    if (Directory.Exists(Path.GetDirectoryName(_fileDBPath)))
                        File.WriteAllText(_fileDBPath, NewtonsoftHelper.SerializesObject(_geoData));
                }
                return true;
            }
            catch (Exception err)
            {
                Common.Logger.Instance.Error("GeoLocationMgr Save - Error:" + err.Message);
            }
            return false;
        }

        public static string Country
        {
            get
            {
                lock (_locker)
                {
                    // Reports "Unknown" unless a policy is loaded and allows submitting geo
                    // location, so callers never see real codes without that consent.
                    return ((_privatePolicy == null ? false : _privatePolicy.SubmitGeoLocation) ? string.Copy(_geoData.Country) : "Unknown");
                }
            }
        }

        public static string State
        {
            get
            {
                lock (_locker)
                {
                    return ((_privatePolicy == null ? false : _privatePolicy.SubmitGeoLocation) ? string.Copy(_geoData.State) : "Unknown");
                }
            }
        }

        public static string PublicIP
        {
            get
            {
                lock (_locker)
                {
                    // Returned without the policy check that Country and State apply.
                    return string.Copy(_geoData.LastPublicIP);
                }
            }
        }

        public static bool SetupMode { get { return _setupMode; } set { _setupMode = value; } }
        public static bool IsSMB { get { return _isSMB; } set { _isSMB = value; } }

        /// <summary>
        /// Takes the policy from privateData when it is a PrivatePolicy. If the cast throws, the
        /// field keeps its previous value. With no policy, setup mode builds a default one only
        /// when no policy file exists; otherwise it is loaded from disk. The cache file is created
        /// only outside setup mode.
        /// </summary>
        public static bool OnStart(object privateData = null)
        {
            Common.GlobalVar.UNREFERENCED_PARAMETER(_suspended);
            Common.GlobalVar.UNREFERENCED_PARAMETER(_stopped);
            try
            {
                // A null privateData casts to null without throwing, which leads into the fallback
                // below.
                _privatePolicy = (PrivatePolicy)privateData;
            }
            catch
            {
            }
            if (_privatePolicy == null)
            {
                if (SetupMode)
                {
                    if (!PrivatePolicy.PolicyExists())
                    {
                        Common.Logger.Instance.Trace("GeoLocationMgr OnStart - This is install mode and private policy file doesn't exit.");
                        _privatePolicy = new PrivatePolicy(!_isSMB);
                    }
                }
                else
                    _privatePolicy = PrivatePolicy.Load();
            }
            Load(!SetupMode);
            return true;
        }

        /// <summary>
        /// Starts Refresh on a pool task. Returns null if the task cannot be started, which Wait
        /// treats as already finished.
        /// </summary>
        public static Task RefreshAsync(ProductType productType)
        {
            try
            {
                Task task = Task.Factory.StartNew(() => { Refresh(productType); });
                return task;
            }
            catch (Exception err)
            {
                Common.Logger.Instance.Error("GeoLocationMgr RefreshAsync - Error:" + err.Message);
            }
            return null;
        }
        /// <summary>
        /// Waits up to waitTimeMiliSeconds for a refresh task. On timeout it sets the stop flag so
        /// Refresh leaves its provider loop at the next check, then looks once more without
        /// blocking. A download already in progress is not interrupted, so false means the task was
        /// still running at that instant.
        /// </summary>
        public static bool Wait(Task task, int waitTimeMiliSeconds)
        {
            try
            {
                if (task == null)
                    return true;

                // A zero timeout only tests for completion, so a finished task returns at once
                // without a timed wait.
                if (task.Wait(0))
                    return true;

                if (!task.Wait(waitTimeMiliSeconds))
                {
                    GeoLocationMgr.OnStop(null, null);
                    if (!task.Wait(0))
                    {
                        Common.Logger.Instance.Error("GeoLocationMgr Wait Error, Geo location thread is still running.");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception err)
            {
                Common.Logger.Instance.Error("GeoLocationMgr Wait Error - " + err.Message);
            }
            return false;
        }
        /// <summary>
        /// Resolves the public IP from the first provider that returns a non-empty body, trimmed
        /// and with newlines removed. A provider that throws is logged and skipped. A
        /// case-insensitive match with the cached IP returns true without contacting the lookup
        /// service. Otherwise the new IP is looked up, and outside setup mode the result of Save is
        /// returned.
        /// </summary>
        public static bool Refresh(ProductType productType)
        {
            try
            {
                Common.Logger.Instance.Trace("GeoLocationMgr Refresh invoked.");
                string ip = "";
                using (WebClient client = new WebClient())
                {
                    // Setup mode uses the built-in provider list, so the policy does not have to
                    // be loaded at that point.
                    List<string> ipProviders = (!SetupMode ? _privatePolicy.GeoLocationProviders : URLs.GeotLocationProviders.ToList());
                    foreach (string provider in ipProviders)
                    {
                        if (_stopped)
                            break;
                        try
                        {
                            ip = client.DownloadString(provider).Replace("\n", "").Trim();
                        }
                        catch (Exception err)
                        {
                            Common.Logger.Instance.Error("GeoLocationMgr Refresh - Error1:" + err.Message);
                            continue;
                        }
                        if (!string.IsNullOrEmpty(ip))
                            break;
                    }
                }

                if (string.IsNullOrEmpty(ip))
                {
                    Common.Logger.Instance.Error("GeoLocationMgr Refresh - Failed to retrieve the public IP of this host");
                    return false;
                }
                else if (string.Compare(ip, PublicIP, true) == 0)
                {
                    Common.Logger.Instance.Trace("GeoLocationMgr Refresh - Public IP:" + ip + " has not changed yet");
                    return true;
                }
                else
                {
                    Common.Logger.Instance.Warn("GeoLocationMgr Refresh - Public IP has changed from:" + PublicIP + " to:" + ip);
                    IPPostData data = new IPPostData(ip);
                    var headers = ObjectModule.Web.Web.GetClientHeaderValues(productType);
                    string json = NewtonsoftHelper.SerializesObject(data);

                    ObjectModule.Web.Web web = ObjectModule.Web.Web.PostEx(URLs.IPProviderURL, json, "", true, headers, false);
                    // Parse runs only on a successful post; if either step fails, control falls
                    // through to return false and the cached data is left as it was.
                    if (web.IsSuccess && Parse(web, ip))
                    {
                        if (!SetupMode)
                            return Save();
                        return true;
                    }
                }
            }
            catch (Exception err)
            {
                Common.Logger.Instance.Error("GeoLocationMgr Refresh - Error:" + err.Message);
            }

            return false;
        }
        /// <summary>
        /// Only raises the stop flag; the thread and task lists are not used.
        /// </summary>
        public static bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            _stopped = true;
            return true;
        }

        /// <summary>
        /// The suspend flag is only set and cleared here; nothing else in this class acts on it.
        /// </summary>
        public static bool OnResume()
        {
            _suspended = false;
            return true;
        }
        public static bool OnSuspend()
        {
            _suspended = true;
            return true;
        }
    }
}
