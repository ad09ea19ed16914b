/*
 * Drives a separate VPN app through an encrypted pipe client. Callers send commands and block
 * until the matching reply arrives, and the data that replies carry is cached. Each request is a
 * SessionContextObject stored in a shared dictionary under its GUID id; ExecuteCommand or
 * ExecuteCommands sends it and waits on its AutoResetEvent. ClientPipe_MessageReceived parses each
 * reply, updates the cached models under VpnManagerLocker, then calls SetIPCResult, which finds
 * the session by id, records the outcome and sets its event. Start and OnSessionChange run
 * PrepareIPC2 on background tasks to connect, complete the handshake and fetch countries, cities
 * and the recommended location, after which GetCurrentStatus maps the app's reported state into
 * VpnStatus. Stop raises a flag that every later command checks, releases all waiters and closes
 * the pipe.
 */
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.VPN;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvivik.Common;
using static Jalvivik.Common.Marshaling;
using Jalvivik.Gateway.Events2;
using static Jalvivik.Common.NewtonsoftHelper;
using IPC.Client.Lib;
using IPC.Client.Lib.Enums;
using IPC.Client.Lib.Models;
using IPC.Core.Models;
using IPC.Core.Enums;
using NewtonsoftHelper = Jalvivik.Common.NewtonsoftHelper;
using Status = IPC.Client.Lib.Models.AppStatus;
using VPNStatus = Jalvivik.ObjectModule.VPN.VPNStatus;

namespace Jalvivik.Features
{
    /// <summary>
    /// All state here is static and shared by every caller. One lock object, exposed as
    /// VpnManagerLocker, guards the session dictionary, the cached models, the status fields and
    /// the task list, and the nested SDKTypes handlers use that same lock. The static constructor
    /// registers an assembly resolver before any other member of this class runs.
    /// </summary>
    public static class VPNManager
    {
        #region "Pipe Commands"
        /// <summary>
        /// Holds the raw models received over the pipe, the pipe client itself and the message
        /// handler that fills them. The fields are public; the outer VPNManager properties read and
        /// write them under VpnManagerLocker, and the pipe callbacks take the same lock before
        /// changing them.
        /// </summary>
        public static class SDKTypes
        {
            #region "events"

            public delegate void locationModelsRetrieved();
            /// <summary>
            /// Raised at most once per _allLocationsRetrievedAndReported latch, when countries,
            /// cities and the recommended location have all arrived live over the pipe. Start
            /// subscribes its fnLocationRetrieved argument here. The handler is invoked on a
            /// thread-pool task, not on the pipe callback thread.
            /// </summary>
            public static event locationModelsRetrieved _onLocationModelsRetrieved = null;

            #endregion

            #region "Pipe handlers"

            /// <summary>
            /// Replaced with a new ClientPipe on every InitPipeConnection call, so handlers wired
            /// to an older instance stay attached to that instance only. It is null until the first
            /// call, and ExecuteCommand, ExecuteCommands and Login refuse to send while it is null
            /// or not connected.
            /// </summary>
            public static ClientPipe _clientPipe = null;
            public static int _pipeConnectTimeOutOperationSeconds = 30;

            #endregion

            #region "Settings"

            // Applicable to Windows only
            public static bool _locationServicesStoredInSettingsFile = false;

            #endregion

            #region "locations models"

            /// <summary>
            /// Replaced wholesale by each FETCH_COUNTRIES reply, or loaded from the country cache
            /// file at Start. GetLocations removes entries with an empty name or slug from this
            /// list in place, so the removal persists for every later reader. Connect looks up
            /// countries here by CountrySlug.
            /// </summary>
            public static List<CountryModel> _countries = null;
            public static List<CityModel> _cities = null;
            public static List<ProtocolModel> _protocols = null;
            /// <summary>
            /// A separately deserialized copy of the last recommended-location reply, used only to
            /// detect a change between consecutive replies. It starts null, so the first reply
            /// after start never counts as a change.
            /// </summary>
            private static LocationModel _previousRecommendedLocation = null;
            public static LocationModel _recommendedLocation = null;

            #endregion

            #region "connection models"

            /// <summary>
            /// Set from FETCH_CONNECTED_LOCATION replies and through the ConnectedLocation setter.
            /// GetCurrentStatus clears it to null whenever the app does not report Connected, and a
            /// Disconnected message resets it to a model built from an empty Location.
            /// </summary>
            public static LocationModel _connectedLocation = null;
            /// <summary>
            /// Written only through the ConnectingToLocation setter, which stores a deep copy made
            /// by a serialize and deserialize round trip.
            /// </summary>
            public static Location _connectingToLocation = null;
            public static string _connectedIP = null;
            /// <summary>
            /// GlobalVar.VPNTimeNotReady is the sentinel for "unknown". GetCurrentStatus compares
            /// against it to decide whether a connected session still needs FETCH_CONNECTED_TIME,
            /// and resets it to the sentinel whenever the app reports Connecting or Disconnected.
            /// </summary>
            public static DateTime _connectedTime = GlobalVar.VPNTimeNotReady;
            /// <summary>
            /// The latest AppStatus reply. IsUserLogged, IsRunningUnderUIMode,
            /// IsRunningUnderNoUIMode, IsIPCVPNStatus and the VpnStatus mapping in GetCurrentStatus
            /// all read it. It stays null until the first status reply arrives.
            /// </summary>
            public static Status _currentStatus = null;

            #endregion

            #region "GetStatus periodical request members"

            /// <summary>
            /// Stamped with DateTime.Now only when a status reply deserializes to a non-null
            /// object. GetCurrentStatusAsync measures its throttle interval from this value, so
            /// failed or empty replies do not delay the next poll.
            /// </summary>
            public static DateTime _lastGetCurrentStatusRecevied = GlobalVar.VPNTimeNotReady;
            /// <summary>
            /// GetCurrentStatus increments this counter on entry and decrements it on exit with
            /// Interlocked calls. GetCurrentStatusAsync atomically swaps it to zero and skips
            /// scheduling a poll when the old value was 2 or more.
            /// </summary>
            public static int _cuncurrentGetStatusCallsInProgress = 0;

            #endregion

            #region "Location models retreive flags"

            /// <summary>
            /// These flags become true only when a live reply deserializes to a non-null model
            /// during this run. Data loaded from the cache files at Start does not set them.
            /// LocationModelsRefreshed reads them, and the location-retrieved event fires once all
            /// three are true.
            /// </summary>
            public static bool _countiresRetrieved = false;
            public static bool _citiesRetrieved = false;
            public static bool _recommendedLocationRetrieved = false;
            /// <summary>
            /// This is a one-way latch. ClientPipe_MessageReceived sets it together with the
            /// trigger, so later replies that keep all three flags true do not raise
            /// _onLocationModelsRetrieved again.
            /// </summary>
            public static bool _allLocationsRetrievedAndReported = false;

            #endregion

            #region "Local Storage for location services"

            /// <summary>
            /// Each successful live fetch writes the raw reply JSON to one of these three files,
            /// and Start reads them back. This lets the location models be usable before the pipe
            /// is up. The paths are computed once, when SDKTypes is initialized, from the VPN
            /// folder plus a Databases subfolder.
            /// </summary>
            public static string _countryModelFilePath = Path.Combine(Directories.GetVPNFolder(), "Databases", "CountryModel.json");
            public static string _cityModelFilePath = Path.Combine(Directories.GetVPNFolder(), "Databases", "CityModel.json");
            public static string _locationModelFilePath = Path.Combine(Directories.GetVPNFolder(), "Databases", "LocationModel.json");

            #endregion

            ////////////////////////////
            #region "Client Pipe events"
            ////////////////////////////

            private static int _handShakeFailedCount = 0;
            /// <summary>
            /// Handles every message the pipe delivers. Plain-text transport and security notices
            /// are only logged. Every other message is parsed as an IpcStatusLogger envelope and
            /// routed by DataType: each branch updates the matching cache under VpnManagerLocker
            /// and sets `command`. When `command` is non-empty, SetIPCResult then completes the
            /// session whose id equals result.SessionID. Finally the method checks whether all
            /// three location models have now arrived and, the first time they have, raises
            /// _onLocationModelsRetrieved.
            /// </summary>
            private static void ClientPipe_MessageReceived(object sender, MessageEventArgs e)
            {
                string theSessionID = "";
                string err = "";
                // Stays empty for replies that must not complete a waiting session. SetIPCResult
                // is called only when a branch below assigns it.
                string command = "";
                try
                {
                    // Deserialize
                    if ((e.Message != null) && (!string.IsNullOrEmpty(e.Message)) && (e.Message.ToLower().Contains("potential tampering detected".ToLower())))
                    {
                        // The tampering match lowercases both sides, so it ignores case. Such
                        // messages are logged as fatal and not parsed, and no session is completed
                        // by them.
                        Logger.Instance.Fatal($"VPNManager IPC Callback ClientPipe_MessageReceived: Received potential tampering detected, message:{e.Message}", true); // Log
                    }
                    else if ((e.Message.Contains("Communication error")) || (e.Message.Contains("AES") || (e.Message.Contains("handshake"))))
                    {
                        // These three substrings are matched case-sensitively. Like the tampering
                        // case, the message is only logged, and `command` stays empty.
                        Logger.Instance.Fatal($"VPNManager IPC Callback ClientPipe_MessageReceived: Received Communication error or AES or handshake:{e.Message}", true); // Log
                    }
                    else
                    {
                        // Data inside the envelope is itself a JSON string, which each branch
                        // deserializes into its own model type. SessionID echoes the GUID that
                        // ExecuteCommand sent, and IsError, Code and ExceptionMessage describe
                        // failure.
                        var result = NewtonsoftHelper.DeserializeObject<IpcStatusLogger>(e.Message);
                        if (result != null)
                        {
                            Logger.Instance.Debug($"VPNManager IPC Callback ClientPipe_MessageReceived:" + result.DataType?.ToLower());

                            // Every DataType test lowercases both the incoming string and the enum
                            // name, so "countriesresult" and "CountriesResult" route alike. A
                            // DataType that matches no branch leaves `command` empty.
                            if ((result.DataType != null) && (result.DataType.ToLower() == IPCDataType.CountriesResult.ToString().ToLower())) // FETCH_COUNTRIES
                            {
                                // These text names match what IPCCommandToText produces and are
                                // used only in SetIPCResult log lines; the session itself is found
                                // by result.SessionID.
                                command = "FETCH_COUNTRIES";

                                // Holding the lock while replacing the list and writing the file
                                // means GetLocations and LocationModelsReady, which take the same
                                // lock, see either the old list or the new one, never a mix.
                                lock (VPNManager.VpnManagerLocker)
                                {
                                    if (!string.IsNullOrEmpty(result.Data))
                                    {
                                        // A deserialization that yields null still overwrites the
                                        // previous list. In that case the retrieved flag and the
                                        // cache file are left unchanged.
                                        _countries = result.Data.DeserializeObject<List<CountryModel>>();
                                        if (_countries != null)
                                        {
                                            _countiresRetrieved = true;
                                            // File.WriteAllText replaces any existing file. If the
                                            // Databases folder does not exist it throws, and the
                                            // outer catch then handles the message after
                                            // _countries and the flag are already updated.
                                            File.WriteAllText(_countryModelFilePath, result.Data);
                                            Logger.Instance.Trace($"VPNManager IPC Callback ClientPipe_MessageReceived: {_countries?.Count()} countires were received.");
                                        }
                                    }
                                    else
                                    {
                                        // Even with empty Data the session is still completed
                                        // below, because `command` is already set. Its success is
                                        // !result.IsError, so an empty reply without an error flag
                                        // counts as success.
                                        Logger.Instance.Fatal($"VPNManager IPC Callback ClientPipe_MessageReceived: failed to FETCH_COUNTRIES, Data is null, SessionID: {result.SessionID}, ErrorCode: {result.Code}, Message: {result.Message}, DataType, {result.DataType}, IsError:{result.IsError}, ExceptionMessage:{result.ExceptionMessage}", false);
                                    }
                                }
                            }
                            else if ((result.DataType != null) && (result.DataType.ToLower() == IPCDataType.CitiesResult.ToString().ToLower())) // FETCH_CITIES
                            {
                                command = "FETCH_CITIES";

                                lock (VPNManager.VpnManagerLocker)
                                {
                                    if (!string.IsNullOrEmpty(result.Data))
                                    {
                                        // Same flow as countries: a null result overwrites _cities
                                        // but leaves _citiesRetrieved and the city cache file
                                        // untouched.
                                        _cities = result.Data.DeserializeObject<List<CityModel>>();
                                        if (_cities != null)
                                        {
                                            _citiesRetrieved = true;
                                            // The raw reply text is cached for the next Start,
                                            // exactly as received.
                                            File.WriteAllText(_cityModelFilePath, result.Data);
                                            Logger.Instance.Trace($"VPNManager IPC Callback ClientPipe_MessageReceived: {_cities?.Count()} cities were received.");
                                        }
                                    }
                                    else
                                    {
                                        Logger.Instance.Fatal($"VPNManager IPC Callback ClientPipe_MessageReceived: failed to FETCH_CITIES, Data is null,  SessionID: {result.SessionID}, ErrorCode: {result.Code}, Message: {result.Message}, DataType, {result.DataType}, IsError:{result.IsError}, ExceptionMessage:{result.ExceptionMessage}", false);
                                    }
                                }
                            }
                            else if ((result.DataType != null) && (result.DataType.ToLower() == IPCDataType.RecommendedLocationResult.ToString().ToLower())) // FETCH_RECOMMENDED_LOCATION
                            {
                                command = "FETCH_RECOMMENDED_LOCATION";

                                lock (VPNManager.VpnManagerLocker)
                                {
                                    if (!string.IsNullOrEmpty(result.Data))
                                    {
                                        // A reply that lacks Country or City makes the Trace line
                                        // below throw. The outer catch is then reached after the
                                        // flag and the cache file are already written.
                                        _recommendedLocation = result.Data.DeserializeObject<LocationModel>();
                                        if (_recommendedLocation != null)
                                        {
                                            _recommendedLocationRetrieved = true;
                                            File.WriteAllText(_locationModelFilePath, result.Data);
                                            Logger.Instance.Trace($"VPNManager IPC Callback ClientPipe_MessageReceived: Recommended Location received, country:{_recommendedLocation.Country.Name}, city:{_recommendedLocation.City.Name}.");

                                            try
                                            {
                                                // Change detection compares slugs, and compares city
                                                // ids only when both sides have a city. For example,
                                                // previous slug "de" city 5 against new "de" city 7
                                                // counts as changed, new "fr" counts as changed
                                                // whatever the cities are, and "de" with one side
                                                // missing a city counts as unchanged.
                                                if (_previousRecommendedLocation != null)
                                                {
                                                    if ((_previousRecommendedLocation.CountrySlug != _recommendedLocation.CountrySlug) || ((_previousRecommendedLocation.City != null) && (_recommendedLocation.City != null) && (_previousRecommendedLocation.City.Id != _recommendedLocation.City.Id)))
                                                    {
                                                        Logger.Instance.Warn($"VPNManager IPC Callback ClientPipe_MessageReceived: Recommended Location changed.", true);

                                                        // forceShow makes VPNPipeTracker display the notice
                                                        // immediately.
                                                        VPNHelper.VPNPipeTracker.ShowNow($"VPNManager IPC ClientPipe_MessageReceived: Recommended Location changed.", forceShow: true);
                                                    }
                                                }

                                                // The data is deserialized again rather than aliased
                                                // to _recommendedLocation. Every failure in this
                                                // block is swallowed, so it cannot undo the
                                                // recommended location already recorded above.
                                                _previousRecommendedLocation = result.Data.DeserializeObject<LocationModel>();
                                            }
                                            catch {}
                                        }
                                    }
                                    else
                                    {
                                        Logger.Instance.Fatal($"VPNManager IPC Callback ClientPipe_MessageReceived: failed to FETCH_RECOMMENDED_LOCATION, Data is null, SessionID: {result.SessionID}, ErrorCode: {result.Code}, Message: {result.Message}, DataType, {result.DataType}, IsError:{result.IsError}, ExceptionMessage:{result.ExceptionMessage}", false);
                                    }
                                }
                            }
                            else if ((result.DataType != null) && (result.DataType.ToLower() == IPCDataType.AppStatus.ToString().ToLower())) // GET_CURRENT_STATUS
                            {
                                command = "GET_CURRENT_STATUS";

                                lock (VPNManager.VpnManagerLocker)
                                {
                                    if (!string.IsNullOrEmpty(result.Data))
                                    {
                                        // A null result replaces the cached status too, but then
                                        // leaves the reception time unchanged, so
                                        // GetCurrentStatusAsync does not treat it as a fresh
                                        // reply.
                                        _currentStatus = result.Data.DeserializeObject<Status>();

                                        if (_currentStatus != null)
                                        {
                                            // This is local time, compared with DateTime.Now in
                                            // GetCurrentStatusAsync.
                                            _lastGetCurrentStatusRecevied = DateTime.Now;
                                        }
                                    }
                                    else
                                    {
                                        Logger.Instance.Fatal($"VPNManager IPC Callback ClientPipe_MessageReceived: failed to GET_CURRENT_STATUS, Data is null, SessionID: {result.SessionID}, ErrorCode: {result.Code}, Message: {result.Message}, DataType, {result.DataType}, IsError:{result.IsError}, ExceptionMessage:{result.ExceptionMessage}", false);
                                    }
                                }
                            }
                            else if ((result.DataType != null) && (result.DataType.ToLower() == IPCDataType.ConnectedLocationInformation.ToString().ToLower())) // FETCH_CONNECTED_TIME
                            {
                                command = "FETCH_CONNECTED_TIME";

                                lock (VPNManager.VpnManagerLocker)
                                {
                                    if (!string.IsNullOrEmpty(result.Data))
                                    {
                                        // The payload is a serialized DateTime converted to local
                                        // time. Calling ToLocalTime again on a value whose Kind is
                                        // already Local returns it unchanged, so the tracker
                                        // receives the same instant.
                                        _connectedTime = result.Data.DeserializeObject<DateTime>().ToLocalTime();
                                        Logger.Instance.Trace($"VPNManager IPC Callback ClientPipe_MessageReceived: FETCH_CONNECTED_TIME, SessionID: {result.SessionID}, recieved connection time:{result.Data}");
                                        VPNHelper.VPNPipeTracker.AddConnctedTime(_connectedTime.ToLocalTime());
                                    }
                                    else
                                    {
                                        // With no time in the reply, the tracker is given whatever
                                        // is cached, which may be the VPNTimeNotReady sentinel.
                                        VPNHelper.VPNPipeTracker.AddConnctedTime(_connectedTime.ToLocalTime());

                                        Logger.Instance.Fatal($"VPNManager IPC Callback ClientPipe_MessageReceived: failed to FETCH_CONNECTED_TIME, Data is null,  SessionID: {result.SessionID}, ErrorCode: {result.Code}, Message: {result.Message}, DataType, {result.DataType}, IsError:{result.IsError}, ExceptionMessage:{result.ExceptionMessage}", false);
                                    }
                                }
                            }
                            else if ((result.DataType != null) && (result.DataType.ToLower() == IPCDataType.LocationInformation.ToString().ToLower())) // FETCH_CONNECTED_LOCATION
                            {
                                command = "FETCH_CONNECTED_LOCATION";

                                lock (VPNManager.VpnManagerLocker)
                                {
                                    // Data is deserialized without an emptiness check, and
                                    // whatever the helper returns replaces the cached connected
                                    // location.
                                    _connectedLocation = result.Data.DeserializeObject<LocationModel>();
                                }
                            }
                            else if ((result.DataType != null) && ((result.DataType.ToLower() == IPCDataType.LogInSuccess.ToString().ToLower()) || (result.DataType.ToLower() == IPCDataType.LogInFailure.ToString().ToLower()) || (result.DataType.ToLower() == IPCDataType.LogInCancel.ToString().ToLower())))
                            {
                                // In this branch only an error reply or LogInFailure sets
                                // `command`. A non-error LogInSuccess or LogInCancel leaves it
                                // empty, so that message completes no waiting session and is only
                                // traced.
                                if (result.IsError)
                                {
                                    command = "DO_LOGIN";
                                }
                                else if (result.DataType.ToLower() == IPCDataType.LogInFailure.ToString().ToLower())
                                {
                                    command = "DO_LOGIN";
                                }

                                Logger.Instance.Trace($"VPNManager IPC Callback DO_LOGIN - SessionID: {result.SessionID}, ErrorCode: {result.Code}, Message: {result.Message}, DataType, {result.DataType}, IsError:{result.IsError}");
                            }
                            else if ((result.DataType != null) && ((result.DataType.ToLower() == IPCDataType.LogOutSuccess.ToString().ToLower()) || (result.DataType.ToLower() == IPCDataType.LogOutFailure.ToString().ToLower()) || (result.DataType.ToLower() == IPCDataType.LogOutCancel.ToString().ToLower())))
                            {
                                // Error replies, LogOutSuccess and LogOutFailure all set
                                // `command`. A non-error LogOutCancel leaves it empty and is only
                                // traced.
                                if (result.IsError)
                                {
                                    command = "DO_LOGOUT";
                                }
                                else if (result.DataType.ToLower() == IPCDataType.LogOutSuccess.ToString().ToLower())
                                {
                                    command = "DO_LOGOUT";
                                }
                                else if (result.DataType.ToLower() == IPCDataType.LogOutFailure.ToString().ToLower())
                                {
                                    command = "DO_LOGOUT";
                                }

                                Logger.Instance.Trace($"VPNManager IPC Callback DO_LOGOUT - SessionID: {result.SessionID}, ErrorCode: {result.Code}, Message: {result.Message}, DataType, {result.DataType}, IsError:{result.IsError}");
                            }
                            else if ((result.DataType != null) && ((result.DataType.ToLower() == IPCDataType.ConnectCompleted.ToString().ToLower()) || (result.DataType.ToLower() == IPCDataType.ConnectFailed.ToString().ToLower()) || (result.DataType.ToLower() == IPCDataType.ConnectCancel.ToString().ToLower()))) // ESTABLISH_CONNECTION
                            {
                                // An error reply or a ConnectCompleted completes the Connect
                                // session. A non-error ConnectFailed or ConnectCancel sets no
                                // `command`. A pending Connect can also be ended by the
                                // Disconnected-during-Connecting path further down.
                                if (result.IsError)
                                {
                                    command = "ESTABLISH_CONNECTION";
                                }
                                else
                                {
                                    if (result.DataType.ToLower() == IPCDataType.ConnectCompleted.ToString().ToLower())
                                    {
                                        command = "ESTABLISH_CONNECTION";

                                        if (!string.IsNullOrEmpty(result.Data))
                                        {
                                            Logger.Instance.Trace($"VPNManager IPC Callbck ClientPipe_MessageReceived: ESTABLISH_CONNECTION - SessionID: {result.SessionID}, recieved connection time:{result.Data}");

                                            lock (VPNManager.VpnManagerLocker)
                                            {
                                                // The connection time comes with ConnectCompleted,
                                                // so a successful connect normally needs no separate
                                                // FETCH_CONNECTED_TIME round trip.
                                                VPNManager.SDKTypes._connectedTime = result.Data.DeserializeObject<DateTime>().ToLocalTime();
                                                VPNHelper.VPNPipeTracker.AddConnctedTime(_connectedTime.ToLocalTime());
                                            }
                                        }
                                        else
                                        {
                                            // The tracker records the cached time, possibly the
                                            // sentinel, when the completion carries no timestamp.
                                            VPNHelper.VPNPipeTracker.AddConnctedTime(_connectedTime.ToLocalTime());

                                            Logger.Instance.Fatal($"VPNManager IPC Callbck ClientPipe_MessageReceived: ConnectCompleted completed but connection time was not given, SessionID: {result.SessionID}, ErrorCode: {result.Code}, Message: {result.Message}, DataType, {result.DataType}, IsError:{result.IsError}, ExceptionMessage:{result.ExceptionMessage}", false);
                                        }
                                    }
                                }
                                Logger.Instance.Trace($"VPNManager IPC Callbck  ClientPipe_MessageReceived: ESTABLISH_CONNECTION - SessionID: {result.SessionID}, ErrorCode: {result.Code}, Message: {result.Message}, DataType, {result.DataType}, IsError:{result.IsError}");
                            }
                            else if ((result.DataType != null) && ((result.DataType.ToLower() == IPCDataType.Disconnected.ToString().ToLower()) || (result.DataType.ToLower() == IPCDataType.DisconnectFailed.ToString().ToLower()) || (result.DataType.ToLower() == IPCDataType.DisconnectCancel.ToString().ToLower()))) // DISCONNECT_CONNECTION
                            {
                                // A Disconnected message resets the connection time to the
                                // sentinel. It also stores an empty Location through the
                                // ConnectedLocation setter, which keeps a LocationModel with empty
                                // fields rather than null. VpnStatus itself is updated only by a
                                // later GetCurrentStatus.
                                if (result.DataType.ToLower() == IPCDataType.Disconnected.ToString().ToLower())
                                {
                                    VPNManager.VpnConnectionTime = GlobalVar.VPNTimeNotReady;
                                    VPNManager.ConnectedLocation = new Location();
                                }

                                // Error replies and Disconnected complete the Disconnect session.
                                // A non-error DisconnectFailed or DisconnectCancel does not.
                                if (result.IsError)
                                {
                                    command = "DISCONNECT_CONNECTION";
                                }
                                else
                                {
                                    if (result.DataType.ToLower() == IPCDataType.Disconnected.ToString().ToLower())
                                    {
                                        command = "DISCONNECT_CONNECTION";
                                    }

                                }
                                Logger.Instance.Trace($"VPNManager IPC Callbck ClientPipe_MessageReceived: DISCONNECT_CONNECTION - SessionID: {result.SessionID}, ErrorCode: {result.Code}, Message: {result.Message}, DataType, {result.DataType}, IsError:{result.IsError}");

                                // When the app reports Disconnected while this manager still
                                // believes it is Connecting, the pending Connect session is failed
                                // now rather than left to wait out its 60-second timeout.
                                if ((result.DataType.ToLower() == IPCDataType.Disconnected.ToString().ToLower()) && (VpnStatus == VPNStatus.Connecting))
                                {
                                    // this is a bug as described in PDWIN-7568, we should solve it in the direct API.
                                    // We need to do this here since we are waiting for the connect to be completed
                                    lock (VPNManager.VpnManagerLocker)
                                    {
                                        // A default KeyValuePair has a null Key and Value. First()
                                        // throws when no Connect session is registered; the catch
                                        // leaves the default, and the check below then skips the
                                        // signal.
                                        var CallBackToInvoke = new KeyValuePair<string, SessionContextObject>();
                                        try
                                        {
                                            // Only the first registered Connect session, in
                                            // dictionary enumeration order, is failed.
                                            CallBackToInvoke = VPNManager._sessionContextDic.Where(x => (x.Value.command == IPCCommands.Connect)).First();
                                        }
                                        catch { }

                                        if ((CallBackToInvoke.Key != null) && (CallBackToInvoke.Value != null))
                                        {
                                            Logger.Instance.Error($"VPNManager IPC Callbck ClientPipe_MessageReceived: DISCONNECT_CONNECTION - SessionID: {result.SessionID}, Received 'Disconnected' status during 'Connecting' status, will fail the connecting attempt...", false);
                                            // Setting succeeeded to false before Set matters:
                                            // ExecuteCommand's WaitOne then returns true, the
                                            // autoResetResult setter leaves succeeeded alone, and
                                            // Connect returns false immediately.
                                            CallBackToInvoke.Value.succeeeded = false; CallBackToInvoke.Value.autoResetEvent.Set();
                                        }
                                    }
                                }
                            }
                        }

                        // The error text embeds the whole raw message plus the code and exception
                        // text. It is built only for error replies; otherwise `err` stays empty.
                        if ((result != null) && (result.IsError == true))
                        {
                            err = String.Format("{0}, Error code:{1}, Exception:{2}",
                                                       !string.IsNullOrEmpty(e.Message) ? e.Message : "NoMessage",
                                                       result.Code,
                                                       !string.IsNullOrEmpty(result.ExceptionMessage) ? result.ExceptionMessage : "NoException");
                        }

                        // This completes the waiting session. The session succeeds when IsError is
                        // false, an error is logged with assert, and signal:true wakes the waiter.
                        // If that session has already timed out, SetIPCResult keeps the timeout
                        // result.
                        if ((result != null) && (command != ""))
                        {
                            VPNManager.SetIPCResult(nameof(ClientPipe_MessageReceived), result.SessionID, command, !result.IsError, err, assert: result.IsError, signal: true);
                        }

                        // Send trigger if needed
                        bool trigger = false;
                        // The trigger decision is made under the lock so that only one message can
                        // flip the latch. The event itself is raised outside the lock.
                        lock (VPNManager.VpnManagerLocker)
                        {
                            if ((VPNManager.SDKTypes._allLocationsRetrievedAndReported == false) &&
                                (VPNManager.SDKTypes._countiresRetrieved == true) &&
                                (VPNManager.SDKTypes._citiesRetrieved == true) &&
                                (VPNManager.SDKTypes._recommendedLocationRetrieved == true))
                            {
                                VPNManager.SDKTypes._allLocationsRetrievedAndReported = true;
                                trigger = true;
                            }
                        }
                        if (trigger == true)
                        {
                            if (SDKTypes._onLocationModelsRetrieved != null)
                            {
                                // Intentionaly handling event on async task
                                Task.Factory.StartNew(() =>
                                {
                                    SDKTypes._onLocationModelsRetrieved();
                                });
                            }
                        }

                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception here, such as bad JSON, a missing cache folder or a missing
                    // Country or City, is reported with whatever `command` was reached and with
                    // theSessionID, logged as an error with assert.
                    VPNManager.SetIPCResult(nameof(ClientPipe_MessageReceived), theSessionID, command, false, "Exception:" + ex.Message, assert: true, signal: true);
                }
            }

            private static void ClientPipe_Connected(object sender, EventArgs e)
            {
                VPNHelper.VPNPipeTracker.AddEvent("ClientPipe_Connected invoked");

                _clientPipe.IsReconnecting = false;
                _clientPipe.IsConnected = true;
            }

            /// <summary>
            /// Registers the caller's handshake event, builds a fresh ClientPipe, wires its five
            /// callbacks and starts ConnectAsync. It returns true as soon as the connect attempt
            /// has started, not when the pipe is connected. The caller must wait on
            /// handShakeCompletedEvent to know when the handshake is done. It returns false only
            /// when something in this setup throws.
            /// </summary>
            public static bool InitPipeConnection(AutoResetEvent handShakeCompletedEvent)
            {
                try
                {
                    Logger.Instance.Trace("---------------------------Initiating pipe request---------------------------");

                    // The event is added to the list before the pipe exists, so a handshake
                    // completing quickly after ConnectAsync still finds it there to signal.
                    lock (VPNManager.VpnManagerLocker)
                    {
                        // handshake
                        VPNManager._handShakeCompletedEventsList.Add(handShakeCompletedEvent);

                    }
                    // Initialize the Pipe Request object
                    _clientPipe = new ClientPipe();

                    // Set event handlers
                    Logger.Instance.Trace("VPNManager InitPipeConnection - Registering Pipe Connected callback");
                    // This handler only marks the pipe connected. Readiness for commands is judged
                    // by the handshake event together with IsConnected in PrepareIPC2.
                    _clientPipe.Connected += new EventHandler<EventArgs>((s, e) =>
                    {
                        _clientPipe.IsConnected = true;

                        VPNHelper.VPNPipeTracker.AddEvent("ClientPipe_Connected invoked");

                        Logger.Instance.Trace($"VPNManager IPC Callback - Pipe Connected");
                    });

                    Logger.Instance.Trace("VPNManager InitPipeConnection - Registering Pipe Disconnected callback");
                    // A dropped pipe sets VpnStatus to NotReady, so the status checks in Connect,
                    // Disconnect and CancelVPNConnectAttempt reject calls until status is
                    // remapped.
                    _clientPipe.Disconnected += new EventHandler<EventArgs>((s, e) =>
                    {
                        _clientPipe.IsConnected = false;
                        VPNManager.VpnStatus = VPNStatus.NotReady;

                        // _supressPipeDisconnectError is true after Stop or a session logoff or
                        // lock. Expected closes then skip the on-screen alert and are logged as
                        // warnings instead of fatal.
                        if (!VPNManager._supressPipeDisconnectError)
                        {
                            VPNHelper.VPNPipeTracker.AddEvent("Received Disconnected callback");
                            VPNHelper.VPNPipeTracker.ShowNow($"ClientPipe_DisConnected invoked, please alert the developer.");
                        }

                        Logger.Instance.Write(VPNManager._supressPipeDisconnectError ? LogTag.Warning : LogTag.Fatal, $"VPNManager IPC Callback - Pipe Disconnected");
                    });


                    Logger.Instance.Trace("VPNManager InitPipeConnection - Registering Pipe Handshake completed callback");
                    // Sets every registered handshake event and then clears the list, so each
                    // waiter is released exactly once. An event registered after this point waits
                    // for the next handshake or for Stop.
                    _clientPipe.HandshakeCompleted += new EventHandler<EventArgs>((s, e) =>
                    {
                        Logger.Instance.Trace($"VPNManager IPC Callback - Handshake Completed");

                        VPNHelper.VPNPipeTracker.AddEvent("ClientPipe_HandshakeCompleted invoked");

                        lock (VPNManager.VpnManagerLocker)
                        {
                            Logger.Instance.Trace($"VPNManager IPC Callback - Handshake Completed, Will signal {_handShakeCompletedEventsList.Count} event(s)...");
                            foreach (AutoResetEvent a in VPNManager._handShakeCompletedEventsList)
                            {
                                try
                                {
                                    // Set throws if the waiter already closed its event, for
                                    // example when PrepareIPC2 gave up after 30 seconds; the
                                    // surrounding catch swallows that so the remaining events are
                                    // still signaled.
                                    var signalRet = a.Set();  // Alerting other thread waiting...

                                    IntPtr handle = IntPtr.Zero;
                                    try
                                    {
                                        // The handle is used only for the log line. Getting it
                                        // from a closed event may throw, which is ignored.
                                        handle = a.SafeWaitHandle.DangerousGetHandle();
                                    }
                                    catch { }

                                    try
                                    {
                                        Logger.Instance.Write(signalRet ? LogTag.Trace : LogTag.Error, $"VPNManager IPC Callback - Handshake Completed, signal result for:{handle} event is:{signalRet}");
                                    }
                                    catch { }
                                }
                                catch { }
                            }
                            VPNManager._handShakeCompletedEventsList.Clear();
                        }
                    });

                    Logger.Instance.Trace("VPNManager InitPipeConnection - Registering Pipe Handshakefailed callback");
                    // Each handshake failure sets NotReady and is logged. The atomic counter
                    // limits the tracker's event and on-screen alert to the first 10 failures of
                    // the process.
                    _clientPipe.HandshakeFailed += new EventHandler<Exception>((s, e) =>
                    {
                        Logger.Instance.Fatal($"VPNManager IPC Callback - Handshake Failed", false);

                        VPNManager.VpnStatus = VPNStatus.NotReady;

                        if (Interlocked.Increment(ref _handShakeFailedCount) <= 10)
                        {
                            VPNHelper.VPNPipeTracker.AddEvent("ClientPipe_HandshakeFailed invoked");
                            VPNHelper.VPNPipeTracker.ShowNow($"ClientPipe_HandshakeFailed invoked, please alert the developr.");
                        }
                    });

                    Logger.Instance.Trace("VPNManager InitPipeConnection - Registering Pipe Message recieved callback");
                    // All command replies and location data flow through
                    // ClientPipe_MessageReceived.
                    _clientPipe.MessageReceived += new EventHandler<MessageEventArgs>(ClientPipe_MessageReceived);

                    Logger.Instance.Trace("VPNManager InitPipeConnection - Invoking Pipe ConnectedAsync callback");
                    // The connection is started without blocking; its outcome arrives only through
                    // the Connected, HandshakeCompleted, HandshakeFailed and Disconnected handlers
                    // registered above.
                    _clientPipe.ConnectAsync(false);

                    Logger.Instance.Trace("----------------Pipe connected request completed----------------");
                }
                catch (Exception ex)
                {
                    Logger.Instance.Fatal("VPNManager InitPipeConnection - Error:" + ex.Message, ex, true);
                    return false; // in cse of failure
                }
                return true;
            }
            #endregion
        }
        #endregion

        #region "VPNManager Settings"
        // Internal VPNManager flags
        private static int _ipcDefaultTimeoutMillSeconds = 30000; // available values: 5000 and 30000

        // These values are "lastInsertTime" oriented.
        private static int _expiredItemsTimeOutMinutes = 10;

        #endregion

        #region "Session Context Dictionary and Object implementation"

        // Create a dicionary to store all VPN Context objects
        private static Dictionary<string, SessionContextObject> _sessionContextDic = new Dictionary<string, SessionContextObject>();
        /// <summary>
        /// This single lock is shared by VPNManager and SDKTypes through VpnManagerLocker. Each
        /// SessionContextObject also has its own static lock, and SetIPCResult takes that lock
        /// while holding this one, so the order is always this lock first.
        /// </summary>
        private static object _vpnMangerlocker = new object();

        #region "VPNManager Tasks management"

        /// <summary>
        /// Background tasks started by Start, OnSessionChange and GetCurrentStatusAsync are
        /// registered here. CleanHouse drops finished ones, and GetIPCTasks hands out a snapshot to
        /// callers that want to wait for them.
        /// </summary>
        private static List<Task> _ipcStillRunningTasks = new List<Task>();
        public static object VpnManagerLocker
        {
            get
            {
                return _vpnMangerlocker;
            }
        }

        /// <summary>
        /// Appends a snapshot of the running-task list to the caller's list under the lock. A null
        /// argument is ignored.
        /// </summary>
        public static void GetIPCTasks(List<Task> tasks)
        {
            lock (VpnManagerLocker)
            {
                if (tasks != null)
                {
                    tasks.AddRange(_ipcStillRunningTasks);
                }
            }
        }
        /// <summary>
        /// A null task is ignored. The list only grows until CleanHouse removes completed tasks.
        /// </summary>
        public static void AddIPCTask(Task task)
        {
            lock (VpnManagerLocker)
            {
                if (task != null)
                {
                    _ipcStillRunningTasks.Add(task);
                }
            }
        }

        #endregion

        /// <summary>
        /// Represents one request in flight: the command, optional Params, a GUID id sent as the
        /// pipe session id, an unsignaled AutoResetEvent the reply handler sets, and result fields.
        /// A wait time of 0 means send without waiting. The result properties lock on one static
        /// object shared by every instance.
        /// </summary>
        public class SessionContextObject : IDisposable
        {
            private bool disposed = false;
            /// <summary>
            /// Closes and disposes the event and sets it to null. This does not remove the object
            /// from the session dictionary; VPNManager.Dispose does that and releases the event
            /// itself.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The disposed flag makes repeated calls no-ops. Each step has its own catch so a
            /// failing Close still lets the reference be cleared.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    try
                    {
                        this.autoResetEvent.Close();
                    }
                    catch {}

                    try
                    {
                        this.autoResetEvent.Dispose();
                    }
                    catch { }

                    try
                    {
                        this.autoResetEvent = null;
                    }
                    catch { }

                    this.disposed = true;
                }
            }


            // Internals
            private DateTime _insertTime = DateTime.MinValue;

            // Members
            private string _command = "";

            // Privates
            private string _errMessage = "";

            // Handlers
            public AutoResetEvent autoResetEvent;

            // Publics
            public string id = Guid.NewGuid().ToString();
            /// <summary>
            /// The initializer reads the 30000 ms default; every constructor assigns the field
            /// again, either to that default or to the given timeout.
            /// </summary>
            public int _timeToWaitMilliSeconds = _ipcDefaultTimeoutMillSeconds;


            /// <summary>
            /// Every constructor creates an unsignaled event and stamps the insert time. CleanHouse
            /// expires sessions by that stamp once they are 10 minutes old, whether or not they
            /// completed.
            /// </summary>
            public SessionContextObject(string command)
            {
                _command = command;

                this._param = null;

                _timeToWaitMilliSeconds = _ipcDefaultTimeoutMillSeconds;
                autoResetEvent = new AutoResetEvent(false);
                _insertTime = DateTime.Now;
            }
            /// <summary>
            /// A timeOut of 0 makes ExecuteCommand return right after sending. The reply is still
            /// processed by the message handler, but nobody waits for it.
            /// </summary>
            public SessionContextObject(string command, int timeOut)
            {
                _command = command;

                this._param = null;

                _timeToWaitMilliSeconds = timeOut;
                autoResetEvent = new AutoResetEvent(false);
                _insertTime = DateTime.Now;
            }
            public SessionContextObject(string command, Params param)
            {
                _command = command;

                this._param = param;

                _timeToWaitMilliSeconds = _ipcDefaultTimeoutMillSeconds;
                autoResetEvent = new AutoResetEvent(false);
                _insertTime = DateTime.Now;
            }
            public SessionContextObject(string command, Params param, int _timeOutMilliSeconds)
            {
                _command = command;

                this._param = param;

                _timeToWaitMilliSeconds = _timeOutMilliSeconds;
                autoResetEvent = new AutoResetEvent(false);
                _insertTime = DateTime.Now;
            }

            /// <summary>
            /// Shared by every instance, so result updates for different sessions also serialize
            /// with each other.
            /// </summary>
            private static object _ipcLocker = new object();
            /// <summary>
            /// Once a session is marked timed out, later results are dropped. A reply arriving
            /// after the wait expired therefore cannot turn a timed-out request into a success.
            /// </summary>
            public void SetIPCResult(bool succeeeded, string errMessage)
            {
                lock (_ipcLocker)
                {
                    if (this._timedoutOut == false)
                    {
                        this._succeeeded = succeeeded;
                        this._errMessage = errMessage;
                    }
                }
            }

            public string command
            {
                get
                {
                    return _command;
                }
            }

            private Params _param;
            public Params param
            {
                get
                {
                    return _param;
                }
            }

            /// <summary>
            /// This is the creation time that CleanHouse compares with DateTime.Now to expire
            /// sessions.
            /// </summary>
            public DateTime insertTme
            {
                get
                {
                    lock (_ipcLocker)
                    {
                        return _insertTime;
                    }
                }
                set
                {
                    lock (_ipcLocker)
                    {
                        _insertTime = value;
                    }
                }
            }

            private bool _succeeeded = false;
            /// <summary>
            /// Besides SetIPCResult, the Disconnected-during-Connecting path writes this directly
            /// before waking the Connect waiter.
            /// </summary>
            public bool succeeeded
            {
                get
                {
                    lock (_ipcLocker)
                    {
                        return _succeeeded;
                    }
                }
                set
                {
                    lock (_ipcLocker)
                    {
                        _succeeeded = value;
                    }
                }
            }

            public string errorMessage
            {
                get
                {
                    lock (_ipcLocker)
                    {
                        return _errMessage;
                    }
                }
                set
                {
                    lock (_ipcLocker)
                    {
                        _errMessage = value;
                    }
                }
            }

            private bool _timedoutOut = false;
            public bool timedOut
            {
                get
                {
                    lock (_ipcLocker)
                    {
                        return _timedoutOut;
                    }
                }
                // Setting true forces failure with the localized timeout text. Setting false only
                // clears the flag and leaves the result and message as they were.
                set
                {
                    lock (_ipcLocker)
                    {
                        if (value == true)
                        {
                            _succeeeded = false;
                            _errMessage = ResourceMgr.Instance.GetStringValue("JID_OperationTimedOut");
                        }
                        _timedoutOut = value;
                    }
                }
            }

            private bool _autoResetResult = false;
            /// <summary>
            /// Receives the return value of WaitOne or WaitAll. True means the event was set, and
            /// the result already stored by the reply handler stands. False means the wait expired,
            /// so the session is marked timed out and failed with the localized timeout text. For
            /// example, with a 10 s wait and a reply at 12 s, this becomes false at 10 s and the
            /// late result is ignored.
            /// </summary>
            public bool autoResetResult
            {
                get
                {
                    lock (_ipcLocker)
                    {
                        return _autoResetResult;
                    }
                }
                set
                {
                    lock (_ipcLocker)
                    {
                        if (!value)
                        {
                            _timedoutOut = true;
                            _succeeeded = false;
                            _errMessage = ResourceMgr.Instance.GetStringValue("JID_OperationTimedOut");
                        }
                        _autoResetResult = value;
                    }
                }
            }

            private long _exeuctionTimeMS = 0;
            /// <summary>
            /// Elapsed time from Stopwatch start to the end of the wait, filled in after
            /// ExecuteCommand or ExecuteCommands finishes.
            /// </summary>
            public long exeuctionTimeMS
            {
                get
                {
                    lock (_ipcLocker)
                    {
                        return _exeuctionTimeMS;
                    }
                }
                set
                {
                    lock (_ipcLocker)
                    {
                        _exeuctionTimeMS = value;
                    }
                }
            }

            /// <summary>
            /// When true, successful outcomes skip their trace lines in ExecuteCommand,
            /// ExecuteCommands and SetIPCResult, while failures are still logged. Background status
            /// polls use this to keep logs quiet.
            /// </summary>
            public bool logOnlyErrors = false;

        }

        /// <summary>
        /// Raised by OnSessionChange after its IPC bring-up. Start both subscribes its
        /// fnIpcCompleted here and calls it directly after its own bring-up.
        /// </summary>
        public delegate void IPCInitializationCompleted();
        public static event IPCInitializationCompleted _onIPCInitializationCompleted = null;

        /// <summary>
        /// Raised by GetCurrentStatus when status moves from Initializing or NotReady to a state
        /// VPNHelper.VPNConnectDisconnectConditionMet accepts.
        /// </summary>
        public delegate void OnVPNReadyForFirstTime();
        public static event OnVPNReadyForFirstTime _onVPNReadyForFirstTime = null;

        #endregion

        #region "VPN public variables and members"

        /// <summary>
        /// Maps IPCCommands values to the upper-case names used in log lines. Any unrecognized
        /// command is returned unchanged.
        /// </summary>
        public static string IPCCommandToText(string command)
        {
            try
            {
                if (command == IPCCommands.Connect)
                {
                    return "ESTABLISH_CONNECTION";
                }
                else if (command == IPCCommands.Disconnect)
                {
                    return "DISCONNECT_CONNECTION";
                }
                else if (command == IPCCommands.CancelConnectionAttempt)
                {
                    return "CANCEL_CONNECTION";
                }
                else if (command == IPCCommands.GetCountries)
                {
                    return "FETCH_COUNTRIES";
                }
                else if (command == IPCCommands.GetCities)
                {
                    return "FETCH_CITIES";
                }
                else if (command == IPCCommands.GetProtocols)
                {
                    return "FETCH_PROTOCOLS";
                }
                else if (command == IPCCommands.GetRecommendedLocation)
                {
                    return "FETCH_RECOMMENDED_LOCATION";
                }
                else if (command == IPCCommands.GetFavoriteLocation)
                {
                    return "FETCH_FAVORITE_LOCATION";
                }
                else if (command == IPCCommands.MarkAndRemoveAsFavorite)
                {
                    return "MARK_AND_REMOVE_FAVORITE_LOCATION";
                }
                else if (command == IPCCommands.ShutDownApplication)
                {
                    return "SHUT_DOWN_APP";
                }
                else if (command == IPCCommands.LogIn)
                {
                    return "DO_LOGIN";
                }
                else if (command == IPCCommands.GetCurrentStatus)
                {
                    return "GET_CURRENT_STATUS";
                }
                else if (command == IPCCommands.LogOut)
                {
                    return "DO_LOGOUT";
                }
                else if (command == IPCCommands.GetConnectedLocation)
                {
                    return "FETCH_CONNECTED_LOCATION";
                }
                else if (command == IPCCommands.GetConnectedIP)
                {
                    return "FETCH_CONNECTED_IP";
                }
                else if (command == IPCCommands.GetConnectedTime)
                {
                    return "FETCH_CONNECTED_TIME";
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Fatal($"VPNManager IPCCommandToText - Error:" + ex.Message, false);
            }
            return command;
        }

        /// <summary>
        /// Registers the session, checks the pipe, sends the command with the session id and waits
        /// up to the session's timeout for the reply handler to set the event. For example, with a
        /// 10000 ms wait and a reply at 3 s, the handler stores success and sets the event, WaitOne
        /// returns true, and the method returns true with about 3000 ms recorded. With no reply,
        /// WaitOne returns false at 10 s and the session is marked timed out. The caller must
        /// Dispose the session afterwards to remove it from the dictionary.
        /// </summary>
        public static bool ExecuteCommand(SessionContextObject sessionContextObject)
        {
            if (sessionContextObject == null)
            {
                Logger.Instance.Error($"VPNManager ExecuteCommand - sessionContextObject is null.", true);
                return false;
            }

            lock (VpnManagerLocker)
            {
                // Registered before sending because the reply can arrive on the pipe callback
                // thread before SendEncryptedMessage returns. An existing entry with the same id
                // is replaced.
                _sessionContextDic[sessionContextObject.id] = sessionContextObject;
            }

            Stopwatch sw = null;
            try
            {
                if (sessionContextObject.logOnlyErrors == false)
                {
                    Logger.Instance.Trace($"VPNManager ExecuteCommand - [START] Session id:{sessionContextObject.id}, command:{IPCCommandToText(sessionContextObject.command)}, time to wait:{sessionContextObject._timeToWaitMilliSeconds}");
                }

                sw = Stopwatch.StartNew();

                // These throws are turned into a failed result by the catch below, so a missing or
                // disconnected pipe returns false rather than propagating.
                if (SDKTypes._clientPipe == null)
                {
                    throw new ArgumentNullException("SDKTypes._clientPipe is null.");
                }
                if (!SDKTypes._clientPipe.IsConnected)
                {
                    throw new Exception("SDKTypes._clientPipe.IsConnected = false.");
                }

                SDKTypes._clientPipe.SendEncryptedMessage(sessionContextObject.command, sessionContextObject.id, sessionContextObject.param);

                // With a zero wait, the method returns the session's current result, which is the
                // default false unless a reply has already been stored.
                if (sessionContextObject._timeToWaitMilliSeconds != 0)
                {
                    sessionContextObject.autoResetResult = sessionContextObject.autoResetEvent.WaitOne(sessionContextObject._timeToWaitMilliSeconds);
                }
            }
            catch (Exception ex)
            {
                // signal is false because this thread is the only waiter and is already past its
                // wait.
                VPNManager.SetIPCResult(nameof(ExecuteCommand), sessionContextObject.id, sessionContextObject.command, false, "Exception:" + ex.Message, assert: false, signal: false);
            }
            if (sw != null)
            {
                sw.Stop();
            }

            // A Stopwatch that never started, because the failure happened before StartNew,
            // records 0.
            sessionContextObject.exeuctionTimeMS = (sw != null) ? sw.ElapsedMilliseconds : 0;
            // A successful quiet request returns here without the END log line. Failures are
            // always logged.
            if (sessionContextObject.succeeeded == true)
            {
                if (sessionContextObject.logOnlyErrors == true)
                {
                    return sessionContextObject.succeeeded;
                }
            }

            Logger.Instance.Write(sessionContextObject.succeeeded ? LogTag.Trace : LogTag.Error, $"VPNManager ExecuteCommand - [END] Session id:{sessionContextObject.id}, command:{IPCCommandToText(sessionContextObject.command)}, time to wait:{sessionContextObject._timeToWaitMilliSeconds}, exeuctionTimeMS:{sessionContextObject.exeuctionTimeMS}, errorMsg:{sessionContextObject.errorMessage}");

            return sessionContextObject.succeeeded;
        }

        /// <summary>
        /// Sends a batch in one go. All sessions are registered, all commands are sent back to
        /// back, and a single WaitAll waits up to the largest timeout in the list. The one WaitAll
        /// result is applied to every session. For example, if countries and cities answer but the
        /// recommended location does not within 10 s, all three are marked timed out and the method
        /// returns false. The cached models are still updated by the replies that did arrive.
        /// </summary>
        public static bool ExecuteCommands(List<SessionContextObject> sessionContextObjectsList)
        {
            if (sessionContextObjectsList == null)
            {
                Logger.Instance.Error($"VPNManager ExecuteCommands - sessionContextObjectsList is null.", true);
                return false;
            }

            List<string> commandsToLog = new List<string>();

            // Max on an empty list throws InvalidOperationException; this line is outside the try
            // block, so that exception reaches the caller.
            var maxTimeToWaitMilliSeconds = sessionContextObjectsList.Max(x => x._timeToWaitMilliSeconds);

            lock (VpnManagerLocker)
            {
                foreach (var sessionContextObject in sessionContextObjectsList)
                {
                    // Registration happens before any send, for the same reason as in
                    // ExecuteCommand.
                    _sessionContextDic[sessionContextObject.id] = sessionContextObject;
                    commandsToLog.Add(IPCCommandToText(sessionContextObject.command));
                }
            }

            Stopwatch sw = null;
            try
            {
                Logger.Instance.Trace($"VPNManager ExecuteCommands - [START] Session ids:{NewtonsoftHelper.SerializesObject(sessionContextObjectsList.Select(x => x.id).ToList())}, commands:{NewtonsoftHelper.SerializesObject(commandsToLog)}, time to wait:{maxTimeToWaitMilliSeconds}");

                sw = Stopwatch.StartNew();

                if (SDKTypes._clientPipe == null)
                {
                    throw new ArgumentNullException("SDKTypes._clientPipe is null.");
                }
                if (!SDKTypes._clientPipe.IsConnected)
                {
                    throw new Exception("SDKTypes._clientPipe.IsConnected = false.");
                }

                foreach (var sessionContextObject in sessionContextObjectsList)
                {
                    // The commands are sent in list order; replies may arrive in any order and are
                    // matched by session id.
                    SDKTypes._clientPipe.SendEncryptedMessage(sessionContextObject.command, sessionContextObject.id, sessionContextObject.param);
                }

                if (maxTimeToWaitMilliSeconds != 0)
                {
                    // WaitAll returns true only if every event was set before the timeout.
                    var results = WaitHandle.WaitAll(sessionContextObjectsList.Select(x => x.autoResetEvent).ToArray(), maxTimeToWaitMilliSeconds);
                    foreach (var sessionContextObject in sessionContextObjectsList)
                    {
                        _sessionContextDic[sessionContextObject.id].autoResetResult = results;
                    }
                }
            }
            catch (Exception ex)
            {
                foreach (var sessionContextObject in sessionContextObjectsList)
                {
                    // On an exception every session in the batch is marked failed, logged with
                    // assert, and not signaled.
                    VPNManager.SetIPCResult(nameof(ExecuteCommands), sessionContextObject.id, sessionContextObject.command, false, "Exception:" + ex.Message, assert: true, signal: false);
                }
            }

            if (sw != null)
            {
                sw.Stop();
            }

            foreach (var sessionContextObject in sessionContextObjectsList)
            {
                sessionContextObject.exeuctionTimeMS = (sw != null) ? sw.ElapsedMilliseconds : 0;
            }

            // The return value is the AND of every session's result, so a single failure makes the
            // whole batch false.
            var ret = true;
            foreach (var sessionContextObject in sessionContextObjectsList)
            {
                ret &= sessionContextObject.succeeeded;
                // Successful quiet sessions are not logged; failed sessions are always logged.
                if ((sessionContextObject.succeeeded == false) || (sessionContextObject.logOnlyErrors == false))
                {
                    Logger.Instance.Write(sessionContextObject.succeeeded ? LogTag.Trace : LogTag.Error, $"VPNManager ExecuteCommands - [END] Session id:{sessionContextObject.id}, succeeeded:{sessionContextObject.succeeeded}, command:{IPCCommandToText(sessionContextObject.command)}, time to wait:{sessionContextObject._timeToWaitMilliSeconds}, exeuctionTimeMS:{sessionContextObject.exeuctionTimeMS}, errorMsg:{sessionContextObject.errorMessage}");
                }
            }

            return ret;
        }

        /// <summary>
        /// Records a result for the session with this id and, when `signal` is set and the session
        /// has a positive wait, sets its event. Both the reply handler and the Execute paths call
        /// it. An unknown id, such as a reply arriving after Dispose removed the session, only
        /// produces a Not_Found log line. Success on a quiet session logs nothing.
        /// </summary>
        public static void SetIPCResult(string by, string id, string command, bool succedded, string errMessage, bool assert = false, bool signal = false)
        {
            bool logOnlyErrors = false;
            bool firstFound = false;

            lock (VPNManager.VpnManagerLocker)
            {
                if (_sessionContextDic.ContainsKey(id))
                {
                    firstFound = true;
                    logOnlyErrors = _sessionContextDic[id].logOnlyErrors;
                    _sessionContextDic[id].SetIPCResult(succedded, errMessage);
                    if (signal)
                    {
                        // Sessions sent with a zero wait have no waiter, so their event is left
                        // unsignaled.
                        if (_sessionContextDic[id]._timeToWaitMilliSeconds > 0)
                        {
                            try
                            {
                                _sessionContextDic[id].autoResetEvent.Set();
                            }
                            catch { }
                        }
                    }
                }
            }

            // An unknown id leaves logOnlyErrors false, so Not_Found results are always logged.
            if ((succedded == true) && (logOnlyErrors == true))
            {
                return;
            }

            string s;
            if (firstFound)
            {
                s = String.Format("VPNManager {0} - SetIPCResult: Session ID:{1}, Command:{2}, succedded:{3}", by, id, command, succedded);
            }
            else
            {
                s = String.Format("VPNManager {0} - SetIPCResult [Not_Found]: Session ID:{1}, Command:{2}, succedded:{3}", by, id, command, succedded);
            }
            if (!string.IsNullOrEmpty(errMessage))
            {
                s += ", errMessage:" + errMessage;
            }
            Logger.Instance.Write(succedded ? LogTag.Trace : LogTag.Error, s, assert: assert);
        }

        /// <summary>
        /// Disposes each session and ANDs the results. A session that was no longer registered
        /// makes the total false.
        /// </summary>
        public static bool Dispose(List<SessionContextObject> sessionContextObjectsList)
        {
            bool ret = true;
            sessionContextObjectsList.ForEach((x) =>
            {
                ret &= Dispose(x);
            });
            return ret;
        }

        /// <summary>
        /// Has two modes. With byCleanHouse, the argument is ignored: every registered session
        /// inserted at least _expiredItemsTimeOutMinutes ago is removed and its event closed, and
        /// the method returns whether any were removed. Otherwise only the given session is
        /// removed, and its event closed, if it is still registered; the method returns whether it
        /// was. A null session returns false.
        /// </summary>
        public static bool Dispose(SessionContextObject sessionContextObject, bool byCleanHouse = false)
        {
            try
            {
                int numberOfItemsDisposed = 0;
                if (byCleanHouse == true)
                {

                    DateTime dtNow = DateTime.Now;

                    List<string> ids = new List<string>();
                    lock (VpnManagerLocker)
                    {
                        // With the 10-minute setting, a session inserted 600 s ago gives
                        // TotalMinutes 10, which is 10 or more, so it is removed; one inserted 599
                        // s ago is kept until a later pass.
                        var objectsToDispose = _sessionContextDic.Where(x => (dtNow - x.Value.insertTme).TotalMinutes >= _expiredItemsTimeOutMinutes).ToList();

                        if ((objectsToDispose != null) && (objectsToDispose.Count > 0))
                        {
                            foreach (var obj in objectsToDispose)
                            {
                                ids.Add(obj.Value.id);
                                _sessionContextDic.Remove(obj.Value.id);
                                numberOfItemsDisposed++;

                                try
                                {
                                    obj.Value.autoResetEvent.Close();
                                }
                                catch { }

                                try
                                {
                                    obj.Value.autoResetEvent.Dispose();
                                }
                                catch { }

                                try
                                {
                                    obj.Value.autoResetEvent = null;
                                }
                                catch { }
                            }
                        }
                    }
                    Logger.Instance.Write( (ids.Count > 0) ? LogTag.Warning : LogTag.Debug, $"VPNManager Dispose - By Cleanhouse, Session ids:" + NewtonsoftHelper.SerializesObject(ids) + " disposed.");

                    return (numberOfItemsDisposed > 0);
                }

                if (sessionContextObject == null)
                {
                    Logger.Instance.Debug($"VPNManager Dispose - sessionContextObject is null.");
                    return false;
                }

                bool logOnlyErrors = sessionContextObject.logOnlyErrors;

                lock (VpnManagerLocker)
                {
                    // The event is closed only when the session was still registered. Callers
                    // therefore rely on this removal to release the handle.
                    if (_sessionContextDic.ContainsKey(sessionContextObject.id))
                    {
                        _sessionContextDic.Remove(sessionContextObject.id);
                        numberOfItemsDisposed++;

                        try
                        {
                            sessionContextObject.autoResetEvent.Close();
                        }
                        catch { }

                        try
                        {
                            sessionContextObject.autoResetEvent.Dispose();
                        }
                        catch { }

                        try
                        {
                            sessionContextObject.autoResetEvent = null;
                        }
                        catch { }

                    }
                }

                Logger.Instance.Write(LogTag.Debug, $"VPNManager Dispose - Session id:{sessionContextObject.id} disposed, Number of pending sessions:{numberOfItemsDisposed}");
                return (numberOfItemsDisposed > 0);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VPNManager Dispose - Error:" + ex.Message, true);
            }
            return false;
        }

        // Pipe listener mgmt
        private static void PrepareIPC2(AutoResetEvent connectConditionsReadyEvent)
        {
            // PrepareIPC2 brings the pipe up end to end: it checks installation, claims the init
            // flag, creates the pipe, starts the app if needed, waits for the handshake, lets the
            // connection settle, then batch-fetches countries, cities and the recommended
            // location. The caller's connectConditionsReadyEvent is set on every exit path, either
            // early when cached models suffice or in the Done block. This flag records whether the
            // early Set happened, so the Done block does not set the event a second time.
            bool connectConditionsReadyEventSignaled = false;

            // Only a run that itself set _ipcInitInProgress clears it again. An early exit, or a
            // run that found another init in progress, leaves the other run's flag untouched.
            bool lockSetforIpcInitInProgress = false;

            try
            {
                Logger.Instance.Trace("VPNManager PrepareIPC - Invoked.");

                // This status is in place for the whole bring-up. Each failure path below replaces
                // it with a status naming the reason.
                VpnStatus = VPNStatus.Initializing;

                /* **********************************
                 *  Pre IPC commands execution  
                 * **********************************
                 */
                if (!CommonHelper.IsBrandPelvaTecInstalled())
                {
                    // Unavailable is the only status that makes Installed return false.
                    Logger.Instance.Fatal($"VPNManager PrepareIPC - VPN is not installed.", false);
                    VpnStatus = VPNStatus.Unavailable;
                    goto Done;
                }
                if (!CommonHelper.IsBrandPelvaTecIPCLibrariesAvailable(false))
                {
                    Logger.Instance.Fatal($"VPNManager PrepareIPC - IPC libraries are not available.", false);
                    VpnStatus = VPNStatus.Unavailable;
                    goto Done;
                }

                // Concurrent callers, for example Start and a logon event, find the flag set and
                // skip straight to Done. They still release their own connectConditionsReadyEvent
                // there.
                lock (VpnManagerLocker)
                {
                    if (_ipcInitInProgress)
                    {
                        goto Done;
                    }
                    else
                    {
                        _ipcInitInProgress = true;
                    }
                }
                lockSetforIpcInitInProgress = true;

                // InitPipeConnection registers this event, and the HandshakeCompleted callback or
                // Stop sets it.
                AutoResetEvent handShakeCompletedEvent = new AutoResetEvent(false);

                if (!VPNManager.SDKTypes.InitPipeConnection(handShakeCompletedEvent))
                {
                    Logger.Instance.Fatal($"VPNManager PrepareIPC - InitPipeConnection failed.");
                    VpnStatus = VPNStatus.NotReady;
                    goto Done;
                }
                else
                {
                    // If the app is not running, it is launched in no-UI mode and polled for 5 s
                    // per attempt, with a second attempt using other letter case. LaunchVPNApp
                    // compares the argument case-insensitively, while the SYSTEM-session path
                    // passes it through as given.
                    if (!IsRunning)
                    {
                        Logger.Instance.Warn($"VPNManager PrepareIPC - VPN app is not running, will start it...");
                        if (!Run("noUI", 5))
                        {
                            // Try again with different case for 'noUI'
                            if (!Run("NoUI", 5))
                            {
                                Logger.Instance.Fatal($"VPNManager PrepareIPC - VPN app cannot be started.", false);
                                VpnStatus = VPNStatus.AppCannotBeStarted;
                                goto Done;
                            }

                            Logger.Instance.Trace($"VPNManager PrepareIPC - VPN app started.");

                            // These 7 seconds of sleep happen only when the first launch was not
                            // seen running within 5 s and the second attempt succeeded.
                            Thread.Sleep(2000);

                            // Sleeping more to give time for the client pipe to connect
                            Thread.Sleep(5000);
                            if (SDKTypes._clientPipe != null)
                            {
                                Logger.Instance.Warn($"VPNManager PrepareIPC - Client pipe status after starting the VPN:{SDKTypes._clientPipe.IsConnected}");
                            }
                        }
                    }
                }

                /* **********************************
                 *  IPC commands execution
                 * **********************************
                 */

                #region "Initialize the connection"

                #region "Wait for Client pipe handshake completion"

                IntPtr handle2 = IntPtr.Zero;
                try
                {
                    // The handle is used only to label log lines.
                    handle2 = handShakeCompletedEvent.SafeWaitHandle.DangerousGetHandle();
                }
                catch{}

                try
                {
                    Logger.Instance.Trace($"VPNManager PrepareIPC - Waiting for handshake event:{handle2}...");
                }
                catch {}

                {
                    // Wait for the Clientpipe to be connected 
                    bool _connected = handShakeCompletedEvent.WaitOne(30 * 1000);
                    // The event is closed right after the 30-second wait whether or not it fired;
                    // a handshake arriving later finds it closed, and the handshake handler
                    // swallows the resulting Set failure.
                    try
                    {
                        handShakeCompletedEvent.Close();
                    }
                    catch { }
                    try
                    {
                        handShakeCompletedEvent.Dispose();
                    }
                    catch { }

                    // A missed handshake is logged as fatal with assert.
                    Logger.Instance.Write(_connected ? LogTag.Trace : LogTag.Fatal, $"VPNManager PrepareIPC - Handshake event {handle2} completed with:{ _connected }", assert: !_connected);

                    // Stop also sets the handshake events, so a true wait result alone does not
                    // prove a handshake; the pipe must also report connected, and the _stop check
                    // below exits after a Stop.
                    bool vpnPipeReady = (_connected == true) && (SDKTypes._clientPipe != null) && SDKTypes._clientPipe.IsConnected;
                    VPNHelper.VPNPipeTracker.AddEvent((vpnPipeReady == true) ? "VPN Pipe is ready." : $"Failed connecting the VPN pipe, Handshake ok:{_connected}, VpnStatus:{VpnStatus}", true);

                    // The success or failure product event is pushed before the stop and readiness
                    // checks, so every bring-up reports its outcome.
                    if (vpnPipeReady == false)
                    {
                        EventsMgr2.PushProductEvent(
                                    Jalvivik.ObjectModule.Net.ProductType.SuiteProduct,
                                    EventComponentID.VPN,
                                    EventFeatureID.VPN,
                                    VPNEvent.IPCInitFailed.ToString()
                                );
                    }
                    else
                    {
                        EventsMgr2.PushProductEvent(
                                    Jalvivik.ObjectModule.Net.ProductType.SuiteProduct,
                                    EventComponentID.VPN,
                                    EventFeatureID.VPN,
                                    VPNEvent.IPCInitSuccceeded.ToString()
                                );
                    }

                    VPNHelper.VPNPipeTracker.ShowResults(vpnPipeReady);

                    // A Stop during the wait ends the bring-up with NotReady, after the outcome
                    // has been reported.
                    if (_stop)
                    { 
                        VpnStatus = VPNStatus.NotReady;
                        goto Done;
                    }

                    if (!vpnPipeReady)
                    {
                        Logger.Instance.Fatal($"VPNManager PrepareIPC - Pipe is not OK, exists with error (VPNStatus.NotReady).");
                        VpnStatus = VPNStatus.NotReady;
                        goto Done;
                    }

                }
                #endregion

                #region "Wait for Client pipe to commit the handshake and initial connection"

                // A fixed 10-second pause follows the handshake. The connection is then checked
                // again, because a pipe that drops in that time would fail every command sent
                // next.
                Logger.Instance.Trace($"VPNManager PrepareIPC - Waiting for 10 seconds...");
                Thread.Sleep(10 * 1000);

                if (!SDKTypes._clientPipe.IsConnected)
                {
                    Logger.Instance.Error("VPNManager PrepareIPC - client pipe is not connected, exists with error.");
                    VpnStatus = VPNStatus.NotReady;
                    goto Done;
                }
                else
                {
                    Logger.Instance.Trace($"VPNManager PrepareIPC - client pipe is connected.");
                }
                #endregion

                #endregion
                #region "Send pipe commands"

                // countries, cities firstly, then protocols, then recommend location
                if (LocationModelsReady && (connectConditionsReadyEvent != null))
                {
                    // If the cached models loaded from disk already make LocationModelsReady true,
                    // the caller is released now, before the fresh fetch, so startup continues on
                    // the stored locations while newer data is requested.
                    Logger.Instance.Trace($"VPNManager PrepareIPC - Location models are ready, signaling the event.");
                    connectConditionsReadyEventSignaled = true;
                    try
                    {
                        connectConditionsReadyEvent.Set(); // Will use location services stored from previous run..
                    }
                    catch { }
                }

                {
                    #region "Fetch locations models"
                    // All three requests are sent as one batch with a 10 s wait each, so
                    // ExecuteCommands waits at most 10 s in total.
                    List<SessionContextObject> sessionContextObjectsList = new List<SessionContextObject>()
                    {
                        new SessionContextObject(IPCCommands.GetCountries, 10000),
                        new SessionContextObject(IPCCommands.GetCities, 10000),
                        new SessionContextObject(IPCCommands.GetRecommendedLocation, 10000),
                    };

                    // The reply handler fills the models and cache files whatever the batch
                    // result. The result is true only if all three replies arrived in time without
                    // error.
                    var batchExecutionRet = ExecuteCommands(sessionContextObjectsList);

                    // Disposing right away removes the three sessions, so late replies are logged
                    // as Not_Found, but their models are still cached by the handler.
                    Dispose(sessionContextObjectsList); // Don't wait for dispose to happen since it can create a defect of 5 minutes.

                    // LocationModelsReady also requires the settings flag read from the registry
                    // at Start. With that flag off, it stays false even after all three replies,
                    // and the wait below runs its full length.
                    if (!LocationModelsReady)
                    {
                        if (batchExecutionRet)
                        {
                            Logger.Instance.Trace($"VPNManager PrepareIPC - Locations were requested successfully, will wait for SDKTypes__LocationModelsRetrieved to complete...");

                            // Wait for the models to be retreived
                            for (int i = 1; i <= 10; i ++)
                            {
                                // The readiness check is polled once per second, up to 10 times.
                                // Readiness adds one more second before breaking out, and a Stop
                                // sets NotReady and breaks out early.
                                Logger.Instance.Trace($"VPNManager PrepareIPC - Location services still not ready, attemp#{i}...");
                                Thread.Sleep(1 * 1000);
                                if (LocationModelsReady)
                                {
                                    Logger.Instance.Trace($"VPNManager PrepareIPC - Location services are now ready!, attemp#{i}...");
                                    Thread.Sleep(1 * 1000);

                                    break;
                                }
                                if (_stop)
                                {
                                    VpnStatus = VPNStatus.NotReady;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            Logger.Instance.Error($"VPNManager PrepareIPC - Locations were not requested successfully, will not wait for SDKTypes__LocationModelsRetrieved to complete...", false);
                        }

                        // These values only feed a diagnostic log naming the models that are still
                        // missing.
                        if (!LocationModelsReady)
                        {
                            lock (VpnManagerLocker)
                            {
                                bool needCountries = (SDKTypes._countries == null || SDKTypes._countries.Count == 0);
                                bool needCities = (SDKTypes._cities == null || SDKTypes._cities.Count == 0);
                                bool needRecommendedLocation = (SDKTypes._recommendedLocation == null);

                                Logger.Instance.Error($"VPNManager PrepareIPC - Failed to retrieve following models: needCountries:{needCountries}, needCities:{needCities}, needRecommendedLocation:{needRecommendedLocation}", false);
                            }
                        }
                    }
                    else
                    {
                        Logger.Instance.Trace($"VPNManager PrepareIPC - countries, cities, location were retrieved successfully.");
                    }
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                // An exception is logged, and execution falls through to Done, so the init flag
                // and the caller's event are still handled.
                Logger.Instance.Error("VPNManager PrepareIPC - Error '" + ex.Message + "'", ex, false);
            }

        Done:
            if (lockSetforIpcInitInProgress)
            {
                // Clearing the flag lets a later Start or logon run PrepareIPC2 again.
                lock (VpnManagerLocker)
                {
                    _ipcInitInProgress = false;
                }
            }

            // This Set releases callers such as the Start task, which wait on this event without a
            // timeout.
            if ((connectConditionsReadyEvent != null) && (!connectConditionsReadyEventSignaled))
            {
                try
                {
                    connectConditionsReadyEvent.Set();
                }
                catch {}
            }
            Logger.Instance.Trace("VPNManager PrepareIPC - Completed.");
        }


        ////////////////////////
        #region "Public APIs"
        ////////////////////////
        public static bool LocationServicesStoredInSettingsFile
        {
            // Mirrors the SDKTypes flag that Start loads from a registry DWORD, where any non-zero
            // value means true. LocationModelsReady treats it as a precondition.
            get
            {
                lock (VpnManagerLocker)
                {
                    return VPNManager.SDKTypes._locationServicesStoredInSettingsFile;
                }
            }
            set
            {
                lock (VpnManagerLocker)
                {
                    VPNManager.SDKTypes._locationServicesStoredInSettingsFile = value;
                }
            }

        }

        /// <summary>
        /// The getter builds a new Location on every call from the cached LocationModel. It returns
        /// an empty Location rather than null when nothing is cached or conversion fails, and sets
        /// CityID to -1 when the model has no city. CountryName comes from the model's Name, not
        /// from its Country.
        /// </summary>
        public static Location ConnectedLocation
        {
            get
            {
                lock (_vpnMangerlocker)
                {
                    try
                    {
                        if (SDKTypes._connectedLocation != null)
                        {
                            try
                            {
                                return new Location()
                                {
                                    Slug = CommonHelper.GetSafeString(SDKTypes._connectedLocation.CountrySlug),
                                    CountryName = CommonHelper.GetSafeString(SDKTypes._connectedLocation.Name),
                                    CityName = CommonHelper.GetSafeString(SDKTypes._connectedLocation.City?.Name),
                                    CityID = SDKTypes._connectedLocation.City != null ? SDKTypes._connectedLocation.City.Id : -1,
                                };
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error("VPNManager ConnectedLocation get property, Error:" + ex.Message, true);
                                return new Location();
                            }

                        }
                        return new Location();
                    }
                    catch { return new Location(); }
                }
            }
            // The setter's null clears the cached model. Any other value becomes a LocationModel
            // that always carries a CityModel, even when the Location has no city name.
            set
            {
                lock (_vpnMangerlocker)
                {
                    if (value == null)
                    {
                        SDKTypes._connectedLocation = null;
                    }
                    else
                    {
                        try
                        {
                            SDKTypes._connectedLocation = new LocationModel()
                            {
                                CountrySlug = CommonHelper.GetSafeString(value.Slug),
                                Name = CommonHelper.GetSafeString(value.CountryName),
                                City = new CityModel()
                                {
                                    Name = CommonHelper.GetSafeString(value.CityName),
                                    Id = value.CityID,
                                }
                            };
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error("VPNManager ConnectedLocation set property, Error:" + ex.Message, true);
                            SDKTypes._connectedLocation = null;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The getter returns a field-by-field copy, so callers cannot change the stored value
        /// through it.
        /// </summary>
        public static Location ConnectingToLocation
        {
            get
            {
                lock (_vpnMangerlocker)
                {
                    try
                    {
                        if (SDKTypes._connectingToLocation != null)
                        {
                            try
                            {
                                return new Location()
                                {
                                    Slug = CommonHelper.GetSafeString(SDKTypes._connectingToLocation.Slug),
                                    CountryName = CommonHelper.GetSafeString(SDKTypes._connectingToLocation.CountryName),
                                    CityName = CommonHelper.GetSafeString(SDKTypes._connectingToLocation.CityName),
                                    CityID = SDKTypes._connectingToLocation.CityID,
                                };
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error("VPNManager ConnectingToLocation get property, Error:" + ex.Message, true);
                                return new Location();
                            }
                        }
                        return new Location();
                    }
                    catch { return new Location(); }
                }
            }
            set
            {
                lock (_vpnMangerlocker)
                {
                    if (value == null)
                    {
                        SDKTypes._connectingToLocation = null;
                    }
                    else
                    {
                        // The serialize and deserialize round trip stores a deep copy, so later
                        // changes to the caller's object do not affect the stored value.
                        SDKTypes._connectingToLocation = NewtonsoftHelper.SerializesObject(value).DeserializeObject<Location>();
                    }
                }
            }

        }
        /// <summary>
        /// This returns true for every status except Unavailable, including Unknown before Start
        /// has run.
        /// </summary>
        public static bool Installed
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    return (_vpnStatus == VPNStatus.Unavailable) ? false : true;
                }
            }
        }
        public static bool IsRunning 
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    // Counts running processes by the app's file name without extension. This
                    // enumeration happens while holding the manager lock.
                    int numberOfProcesses = ProcessHelper.GetNumberOfRunningInstances(Path.GetFileNameWithoutExtension(GlobalVar.PelvaTecAppName));
                    return numberOfProcesses > 0;
                }
            }
        }
        /// <summary>
        /// True only when a status has been received and the app reports Maximized.
        /// </summary>
        public static bool IsRunningUnderUIMode
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    return (VPNManager.SDKTypes._currentStatus != null) && (VPNManager.SDKTypes._currentStatus.AppState == IPC.Client.Lib.Enums.AppState.Maximized);
                }
            }
        }
        /// <summary>
        /// True only when a status has been received and the app reports Minimized.
        /// </summary>
        public static bool IsRunningUnderNoUIMode
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    return (VPNManager.SDKTypes._currentStatus != null) && (VPNManager.SDKTypes._currentStatus.AppState == IPC.Client.Lib.Enums.AppState.Minimized);
                }
            }
        }
        /// <summary>
        /// This is the manager's own state. PrepareIPC2, the pipe callbacks, Start, Disconnect and
        /// GetCurrentStatus write it, and the command methods check it as a precondition.
        /// </summary>
        private static VPNStatus _vpnStatus = VPNStatus.Unknown;
        private static VPNStatus _forcedVpnStatus = VPNStatus.Unknown;
        public static VPNStatus VpnStatus
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    return _vpnStatus;
                }
            }
            set
            {
                lock (VpnManagerLocker)
                {
                    _vpnStatus = value;
                }
            }
        }
        
        public static VPNStatus ForcedVpnStatus
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    return _forcedVpnStatus;
                }
            }
            set
            {
                lock (VpnManagerLocker)
                {
                    _forcedVpnStatus = value;
                }
            }
        }
        
        /// <summary>
        /// Based on the last status reply; false until one arrives.
        /// </summary>
        public static bool IsUserLogged
        {
            get
            {
                try
                {
                    lock (VpnManagerLocker)
                    {
                        return (VPNManager.SDKTypes._currentStatus != null) && (VPNManager.SDKTypes._currentStatus.IsUserLoggedIn == true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error($"VPNManager IsUserLogged - Error:" + ex.Message, ex, assert: true);
                }
                return false;
            }
        }

        /// <summary>
        /// Compares a requested state with the app's last reported connection state, and outputs
        /// the state's name. Only Connecting, Connected and Disconnected are supported; any other
        /// request, or no status yet, returns false with "Unknown" left in the output. For example,
        /// a request for Connected while the app reports Connecting returns false with "Connected"
        /// as the name.
        /// </summary>
        public static bool IsIPCVPNStatus(VPNStatus vpnStatus, out string strVPNStatus)
        {
            strVPNStatus = "Unknown";
            try
            {
                lock (VpnManagerLocker)
                {
                    if (SDKTypes._currentStatus == null)
                    {
                        return false;
                    }

                    if (vpnStatus == VPNStatus.Connecting)
                    {
                        strVPNStatus = "Connecting";
                        return (VPNManager.SDKTypes._currentStatus.VPNConnectionStatus == IPC.Client.Lib.Enums.VPNStatus.Connecting);
                    }
                    else if (vpnStatus == VPNStatus.Connected)
                    {
                        strVPNStatus = "Connected";
                        return (VPNManager.SDKTypes._currentStatus.VPNConnectionStatus == IPC.Client.Lib.Enums.VPNStatus.Connected);
                    }
                    else if (vpnStatus == VPNStatus.Disconnected)
                    {
                        strVPNStatus = "Disconnected";
                        return (VPNManager.SDKTypes._currentStatus.VPNConnectionStatus == IPC.Client.Lib.Enums.VPNStatus.Disconnected);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager IsIPCVPNStatus - Error:" + ex.Message, ex, assert: true);
            }
            return false;
        }

        /// <summary>
        /// A read returning GlobalVar.VPNTimeNotReady means the connection time is unknown.
        /// </summary>
        public static DateTime VpnConnectionTime
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    return VPNManager.SDKTypes._connectedTime;
                }
            }
            set
            {
                lock (VpnManagerLocker)
                {
                    VPNManager.SDKTypes._connectedTime = value;
                }
            }
        }

        /// <summary>
        /// True only when all three models arrived live during this run. Cache files loaded at
        /// Start do not count.
        /// </summary>
        public static bool LocationModelsRefreshed
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    return (VPNManager.SDKTypes._countiresRetrieved && VPNManager.SDKTypes._citiesRetrieved && VPNManager.SDKTypes._recommendedLocationRetrieved);
                }
            }
        }
        /// <summary>
        /// Accepts models loaded from the cache files as well as live ones, but only when the
        /// settings flag is on. Empty lists and a missing recommended location count as not ready.
        /// GetCurrentStatus refuses to poll until this is true.
        /// </summary>
        public static bool LocationModelsReady
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    return (
                        (
                        VPNManager.SDKTypes._locationServicesStoredInSettingsFile && 
                        VPNManager.SDKTypes._countries != null && VPNManager.SDKTypes._countries.Count > 0 &&
                        VPNManager.SDKTypes._cities != null && VPNManager.SDKTypes._cities.Count > 0 &&
                        VPNManager.SDKTypes._recommendedLocation != null
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Guards PrepareIPC2 against concurrent runs and is claimed and released under the manager
        /// lock.
        /// </summary>
        private static bool _ipcInitInProgress = false;
        public static bool IpcInitInProgress
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    return _ipcInitInProgress;
                }
            }
            set
            {
                lock (VpnManagerLocker)
                {
                    _ipcInitInProgress = value;
                }
            }
        }

        private static bool _pipeDisconnected = false;
        public static bool PipeDisconnected
        {
            get
            {
                lock (VpnManagerLocker)
                {
                    return _pipeDisconnected;
                }
            }
            set
            {
                lock (VpnManagerLocker)
                {
                    _pipeDisconnected = value;
                }
            }
        }
        #endregion

        #region "initiating ipc"
        #region "Start/Stop"

        /// <summary>
        /// Register To Resolve Event Handler
        /// </summary>
        private static void _registerToResolveEventHandler()
        {
            // Assemblies the runtime cannot locate are then offered to VPNHelper.ResolveAssembly.
            AppDomain.CurrentDomain.AssemblyResolve += VPNHelper.ResolveAssembly;
        }

        /// <summary>
        /// Runs once, before the first access to any static member of VPNManager, so the resolver
        /// is in place before the first use. Calling the empty public RegisterToResolveEventHandler
        /// is enough to trigger it.
        /// </summary>
        static VPNManager()
        {
            _registerToResolveEventHandler();
        }

        /// <summary>
        /// Register To Resolve Event Handler()
        /// </summary>
        public static void RegisterToResolveEventHandler()
        {
        }

        /// <summary>
        /// Only Stop sets this flag; once it is true, every command method returns early and the
        /// init tasks end.
        /// </summary>
        private static bool _stop = false;
        /// <summary>
        /// Waiters for the next handshake. InitPipeConnection adds to it, and both the
        /// HandshakeCompleted callback and Stop set every entry and then clear the list.
        /// </summary>
        private static List<AutoResetEvent> _handShakeCompletedEventsList = new List<AutoResetEvent>();
        /// <summary>
        /// Subscribes the three callbacks, loads the cached models from disk and reads the settings
        /// flag. When a user is logged on, it starts a task that runs PrepareIPC2, waits for
        /// connect conditions, polls status once and calls fnIpcCompleted. It returns true once
        /// that task is scheduled, without waiting for IPC to come up. With no user logged on,
        /// bring-up is left to OnSessionChange.
        /// </summary>
        public static bool Start(VPNManager.SDKTypes.locationModelsRetrieved fnLocationRetrieved, VPNManager.IPCInitializationCompleted fnIpcCompleted, VPNManager.OnVPNReadyForFirstTime _onVPNReadyForFirstTime)
        {
            bool ret = false;

            Logger.Instance.Trace("VPNManager Start - Invoked.");

            try
            {
                VpnStatus = VPNStatus.Initializing;

                CommonHelper.SetVPNLogLevel();

                // Subscriptions accumulate; each Start call adds the handlers again.
                if (fnLocationRetrieved != null)
                {
                    VPNManager.SDKTypes._onLocationModelsRetrieved += fnLocationRetrieved;
                }

                if (fnIpcCompleted != null)
                {
                    VPNManager._onIPCInitializationCompleted += fnIpcCompleted;
                }

                if (_onVPNReadyForFirstTime != null)
                {
                    VPNManager._onVPNReadyForFirstTime += _onVPNReadyForFirstTime;
                }

                #region "Attempt to retrieve locations from settings files, will be used later after checking if vpn is installed and running..."
                // Missing files are skipped. A read or deserialization exception goes to the catch
                // below, which sets NotReady and makes Start return false.
                if (File.Exists(VPNManager.SDKTypes._countryModelFilePath))
                {
                    VPNManager.SDKTypes._countries = (File.ReadAllText(VPNManager.SDKTypes._countryModelFilePath)).DeserializeObject<List<CountryModel>>();
                }
                if (File.Exists(VPNManager.SDKTypes._cityModelFilePath))
                {
                    VPNManager.SDKTypes._cities = (File.ReadAllText(VPNManager.SDKTypes._cityModelFilePath)).DeserializeObject<List<CityModel>>();
                }
                if (File.Exists(VPNManager.SDKTypes._locationModelFilePath))
                {
                    VPNManager.SDKTypes._recommendedLocation = (File.ReadAllText(VPNManager.SDKTypes._locationModelFilePath)).DeserializeObject<LocationModel>();
                }

                // Any non-zero DWORD lets LocationModelsReady accept the cached models.
                VPNManager.SDKTypes._locationServicesStoredInSettingsFile = (RegHelper.GetDwordValue(GlobalVar.VPNRootKey, GlobalVar.LocationsStoredInSettingsFileRegVal) != 0);
                if (VPNManager.LocationModelsReady)
                {
                    Logger.Instance.Trace("VPNManager Start - Connect conditions are ready on startup.");
                }
                else
                {
                    Logger.Instance.Warn("VPNManager Start - Connect conditions are not ready on startup, will request countries, cities, recommended location.", false);
                }
                #endregion

                // Check if user is logged
                bool isUserLogged = CommonHelper.IsAnyUserLogged();

                // Get current time
                var dtNow = DateTime.Now;

                // The difference from now gives the seconds since system startup. For example, a
                // value 90 s ago is within 120, so the task below first sleeps 10 s.
                var startupTime = CommonHelper.GetUpTime();
                Logger.Instance.Trace($"VPNManager Start - Seconds since startup:{ (dtNow - startupTime).TotalSeconds }");

                if (isUserLogged)
                {
                    Task task1 = new Task(() =>
                    {
                        if ((dtNow - startupTime).TotalSeconds <= 120)
                        {
                            Logger.Instance.Trace($"VPNManager Start - Will sleep 10 seconds to avoid pipe initialization right after system startup...");
                            Thread.Sleep(10 * 1000);
                        }

                        // PrepareIPC2 sets this event on every exit path, which the unbounded
                        // WaitOne below depends on.
                        AutoResetEvent connectConditionsReadyEvent = new AutoResetEvent(false);

                        PrepareIPC2(connectConditionsReadyEvent);

                        lock (VpnManagerLocker)
                        {
                            // A Stop during bring-up ends the task before the status poll and the
                            // completion callback.
                            if (_stop) { return; }
                        }

                        // Wait for ConnectConditionsReadyEvent
                        {
                            if (connectConditionsReadyEvent != null)
                            {
                                try
                                {
                                    connectConditionsReadyEvent.WaitOne();
                                }
                                catch {}
                                try
                                {
                                    connectConditionsReadyEvent.Close();
                                }
                                catch {}
                                try
                                {
                                    connectConditionsReadyEvent.Dispose();
                                }
                                catch {}
                                try
                                {
                                    connectConditionsReadyEvent = null;
                                }
                                catch {}
                            }
                        }

                        // This first full-logging poll turns the app's reported state into
                        // VpnStatus. It may raise the ready-for-first-time callback.
                        GetCurrentStatus(logErrorsOnly: false);

                        // All is good if we reached here
                        try
                        {
                            // fnIpcCompleted is invoked directly here, not through
                            // _onIPCInitializationCompleted, and exceptions from it are ignored.
                            fnIpcCompleted?.Invoke();
                        }
                        catch{}
                    });
                    task1.Start();

                    // Give a chance for the task to start
                    Thread.Sleep(50);

                    // Registering the task lets GetIPCTasks callers wait for it and lets
                    // CleanHouse drop it once finished.
                    AddIPCTask(task1);
                }
                else
                {
                    Logger.Instance.Warn($"VPNManager Start - No user is logged in, will wait for user logon event to start IPC.", false);
                }

                ret = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager Start - Error:" + ex.Message, ex, assert: true);
                VpnStatus = VPNStatus.NotReady;
            }

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager Start - Completed, ret:{ret}");
            return ret;

        }

        /// <summary>
        /// Stops everything in order. It sets the stop flag and suppresses disconnect alerts, wakes
        /// every waiting session, releases handshake waiters, then closes the pipe. Sessions stay
        /// in the dictionary; their owners dispose them, and CleanHouse expires leftovers.
        /// </summary>
        public static bool Stop()
        {
            bool ret = false;

            Logger.Instance.Trace("VPNManager Stop - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    // With this flag set, all command methods and init tasks exit early.
                    _stop = true;
                    _supressPipeDisconnectError = true;
                }

                Logger.Instance.Trace($"VPNManager Stop - Setting waiting commands...");
                lock (VpnManagerLocker)
                {
                    foreach (var entry in _sessionContextDic)
                    {
                        try
                        {
                            if (entry.Value.autoResetEvent != null)
                            {
                                // Because WaitOne then returns true, the woken sessions are not
                                // marked timed out; they return their stored result, which is
                                // false unless a reply already arrived.
                                entry.Value.autoResetEvent.Set();
                            }
                        }
                        catch {}
                    }
                }
                lock (VpnManagerLocker)
                {
                    foreach (var handShakeCompletedEvent in _handShakeCompletedEventsList)
                    {
                        try { handShakeCompletedEvent.Set(); }
                        catch { }
                    }
                    _handShakeCompletedEventsList.Clear();
                }

                // The pipe is closed only when it reports connected, but IsConnected is forced to
                // false either way so later sends are refused.
                if (SDKTypes._clientPipe != null)
                {
                    if (SDKTypes._clientPipe.IsConnected)
                    {
                        Logger.Instance.Trace($"VPNManager Stop - Closing pipe...");
                        SDKTypes._clientPipe.ClosePipe();
                    }
                    SDKTypes._clientPipe.IsConnected = false;
                }
                ret = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VPNManager Stop - Error:" + ex.Message, true);
            }

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager Stop - Completed, ret:{ret}");
            return ret;
        }
        /// <summary>
        /// Meant to be called periodically. It drops finished background tasks, then expires
        /// sessions older than the expiry window through Dispose in clean-house mode.
        /// </summary>
        public static void CleanHouse()
        {
            try
            {
                lock (_vpnMangerlocker)
                {
                    // Wait(1) waits at most 1 ms per task and is true for tasks that have
                    // completed, so running tasks stay listed.
                    int numberOfItemsRemovedFromQueue = _ipcStillRunningTasks.RemoveAll(x => (x.Wait(1) == true));
                    if (numberOfItemsRemovedFromQueue > 0)
                    {
                        Logger.Instance.Debug($"VPNManager CleanHouse - {numberOfItemsRemovedFromQueue} Task(s) have been removed from queue.");
                    }
                }

                var ret = Dispose(null, true);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VPNManager CleanHouse - Error '" + ex.Message + "'", ex, assert: false);
            }
        }
        #endregion

        #region "Login/logout"
        /// <summary>
        /// Logs into the VPN app over the pipe. The pipe must be connected. Development builds use
        /// stored encrypted credentials decrypted locally; other builds fetch credentials through
        /// WSABridgeAPIs.GetVPNCredentials. That result is decoded as Base64, then UTF-8 text, then
        /// a JSON dictionary whose "username" and "password" entries go into a LogIn request with a
        /// 15 s wait. errMsg receives localized text for each failure, and the session is disposed
        /// at Done.
        /// </summary>
        public static bool Login(out string errMsg)
        {
            errMsg = "";

            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager Login - Invoked.");

            try
            {
                var vpnCredentialsEncoded = "";

                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                #region "Retreive credentials from C++.NET"

                Logger.Instance.Trace($"VPNManager Login - Invoking GetVPNCredentials WSA API now...");

                // These checks fail fast with the localized not-ready text before any credentials
                // are fetched.
                if (SDKTypes._clientPipe == null)
                {
                    Logger.Instance.Error($"VPNManager Login - Clientpipe is not ready", false);
                    errMsg = ResourceMgr.Instance.GetStringValue("JID_VPNIsNotReady");
                    throw new Exception(errMsg);
                }
                if (!SDKTypes._clientPipe.IsConnected)
                {
                    Logger.Instance.Error($"VPNManager Login - Clientpipe is not connected", false);
                    errMsg = ResourceMgr.Instance.GetStringValue("JID_VPNIsNotReady");
                    throw new Exception(errMsg);
                }


                if (GlobalVar.bDevBuild == true)
                {
                    Logger.Instance.Trace($"VPNManager Login - Will use {GlobalVar.Dev_Build_String_Identifier} hard coded credentials for GetVPNCredentials");

                    // Execute a login command with the hard coded credentails to avoid CPP-NET calls in DEV
                    sessionContextObject = new SessionContextObject(IPCCommands.LogIn, new Params(
                            userName: CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.vpnU, ""),
                            passWord: CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.vpnP, "")
                            ), 
                        _timeOutMilliSeconds: 15000
                    );
                    // This path jumps to Done on success and skips the credential fetch entirely.
                    ret = ExecuteCommand(sessionContextObject);
                    if (ret == false)
                    {
                        Logger.Instance.Error($"VPNManager Login - Login with hard coded credentials failed.", false);
                        errMsg = ResourceMgr.Instance.GetStringValue("JID_VPNLoginFailed");
                        throw new Exception(errMsg); //"Failed logging in."
                    }
                    goto Done;
                }

                // Invoking GetVPNCredentials WSA API and wait for it to complete
                ret = WSABridgeAPIs.GetVPNCredentials(out vpnCredentialsEncoded);
                // Both a false return and empty credentials are treated as a login failure.
                Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager Login - GetVPNCredentials WSA API completed with:{ret}");

                if ((ret == false) || (string.IsNullOrEmpty(vpnCredentialsEncoded)))
                {
                    Logger.Instance.Error($"VPNManager Login - GetVPNCredentials WSA API failed or returned empty credentials.", false);
                    errMsg = ResourceMgr.Instance.GetStringValue("JID_VPNLoginFailed");
                    throw new Exception(errMsg); //"Failed logging in."
                }

                // Base64 decode
                {
                    Logger.Instance.Trace($"VPNManager Login - Decoding data...");
                    // Invalid Base64 makes FromBase64String throw FormatException. The catch then
                    // sets the internal-error text only if no more specific message was set.
                    var vpnCredentialsSerialized = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(vpnCredentialsEncoded));

                    Logger.Instance.Trace($"VPNManager Login - Decoding data completed, DeserializeObject now...");
                    var vpnCredentialsDictionary = vpnCredentialsSerialized.DeserializeObject<Dictionary<string, string>>();

                    // A dictionary without "username" or "password" passes this check and throws
                    // KeyNotFoundException below, which the catch turns into the internal-error
                    // text.
                    if ((vpnCredentialsDictionary == null) || (vpnCredentialsDictionary?.Count() == 0))
                    {
                        Logger.Instance.Error($"VPNManager Login - Credentials deserialized object is null or empty.", false);
                        errMsg = ResourceMgr.Instance.GetStringValue("JID_VPNLoginFailed");
                        throw new Exception(errMsg); //"Failed logging in."
                    }
                    var keys = vpnCredentialsDictionary.Keys.ToList();

                    try
                    {
                        // Only the key names are logged, never the values.
                        Logger.Instance.Trace($"VPNManager Login - Dictionary keys:{keys.SerializesObject()}");
                    }
                    catch { }

                    // This check is repeated because the credential fetch above can take time,
                    // during which Stop may run.
                    lock (VpnManagerLocker)
                    {
                        if (_stop) { goto Done; }
                    }

                    // Login
                    sessionContextObject = new SessionContextObject(IPCCommands.LogIn, new Params(
                            userName: vpnCredentialsDictionary["username"],
                            passWord: vpnCredentialsDictionary["password"]
                        ), 
                        _timeOutMilliSeconds: 15000
                    );
                    {
                        ret = ExecuteCommand(sessionContextObject);
                        if (ret == false)
                        {
                            Logger.Instance.Error($"VPNManager Login - Login with retrieved credentials failed.", false);
                            errMsg = ResourceMgr.Instance.GetStringValue("JID_VPNLoginFailed");
                        }
                    }
                    // The dictionary is cleared whether or not the login succeeded.
                    vpnCredentialsDictionary.Clear();
                }
                #endregion
            }
            catch (Exception ex)
            {
                // A specific message set before the throw is kept; only an empty errMsg gets the
                // generic internal-error text.
                Logger.Instance.Error($"VPNManager Login - Error:" + ex.Message, true);
                if (string.IsNullOrEmpty(errMsg))
                    errMsg = ResourceMgr.Instance.GetStringValue("JID_InternalErrorContactSupport");
            }

        // Every exit path ends here. Dispose(null), used when no session was created, only logs
        // and returns false.
        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager Login - Completed, ret:{ret}");
            return ret;
        }

        /// <summary>
        /// Sends LogOut with a 10 s wait. The reply handler completes the session on error,
        /// LogOutSuccess or LogOutFailure.
        /// </summary>
        public static bool Logout()
        {
            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager Logout - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                sessionContextObject = new SessionContextObject(IPCCommands.LogOut, timeOut: 10000);
                ret = ExecuteCommand(sessionContextObject);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager Logout - Error:" + ex.Message, true);
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager Logout - Completed, ret:{ret}");
            return ret;
        }
        #endregion

        #region "Connect/Disconnect"
        /// <summary>
        /// Requires VpnStatus to be Disconnected. Looks the location up in the cached models,
        /// preferring the city by CityID over the country by slug, and sends Connect with a 60 s
        /// wait. The session completes on ConnectCompleted or an error reply, or is failed early
        /// when the app reports Disconnected while status is Connecting. VpnStatus itself moves to
        /// Connecting or Connected only through GetCurrentStatus.
        /// </summary>
        public static bool Connect(Location location, out string errMsg)
        {
            errMsg = "";

            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager Connect - Invoked.");
    
            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                // The localized text is kept as errMsg because the catch does not overwrite a
                // non-empty message.
                if (VpnStatus != VPNStatus.Disconnected)
                {
                    errMsg = ResourceMgr.Instance.GetStringValue("JID_VPNIsNotDisConnected");
                    throw new Exception(errMsg); // "Failed connecting, the VPN is not disconnected" 
                }

                CountryModel country = null;
                CityModel city = null;

                lock (VpnManagerLocker)
                {
                    // Get Country using locationparam
                    try
                    {
                        // First throws when no country has this slug or the list is null; the
                        // warning is logged and country stays null.
                        country = SDKTypes._countries.Where(x => x.CountrySlug == location.Slug).First();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn($"VPNManager Connect - No country was found with Slug:" + location.Slug + ", Error:" + ex.Message);
                    }

                    // Get City using locationparam
                    try
                    {
                        if (location.CityID != -1)
                        {
                            // A CityID of -1 means no city was chosen, so only the country is
                            // used.
                            city = SDKTypes._cities.Where(x => x.Id == location.CityID).First();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn($"VPNManager city - No city was found with Slug:" + location.Slug + ", Error:" + ex.Message);
                    }

                    // No results return
                    if (country == null && city == null)
                    {
                        // With neither match, the method ends through Done with a localized prompt
                        // in errMsg and returns false, without going through the catch.
                        Logger.Instance.Error($"VPNManager Connect - No country and city were found with Slug:" + location.Slug);
                        errMsg = ResourceMgr.Instance.GetStringValue("JID_VPN_SelectCountryToConnect");
                        goto Done;
                    }
                }

                // For example, slug "de" with CityID 12 found in the list connects by city, while
                // CityID -1 connects by country. When the city lookup fails, country is non-null
                // here, so the country branch below is safe.
                Params conParams = (city != null) ? new Params(city) : new Params(country);

                {
                    bool printTrace = false;
                    if (city == null) 
                    {
                        try { Logger.Instance.Trace($"VPNManager Connect: Trying to connect to the Country: '{country.Name}', ID:{country.Id}..."); } catch { }
                        if (printTrace == true) { VPNHelper.VPNPipeTracker.ShowNow($"Connect: Trying to connect to the Country: '{country.Name}', ID:{country.Id}...", forceShow: true); }
                    }
                    else
                    {
                        try { Logger.Instance.Trace($"VPNManager Connect: Trying to connect to the City: '{city.Name}', ID:{city.Id}..."); } catch { }
                        if (printTrace == true) { VPNHelper.VPNPipeTracker.ShowNow($"Connect: Trying to connect to the City: '{city.Name}', ID:{city.Id}...", forceShow: true); }
                    }
                }
                // The 60 s wait is the longest of any single command here.
                sessionContextObject = new SessionContextObject(IPCCommands.Connect, conParams, _timeOutMilliSeconds: 60*1000); // VPN is TCP based, should fail sooner if not connected
                ret = ExecuteCommand(sessionContextObject);

            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager Connect - Error:" + ex.Message, true);
                if (string.IsNullOrEmpty(errMsg))
                    errMsg = ResourceMgr.Instance.GetStringValue("JID_InternalErrorContactSupport");
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager Connect - Completed, ret:{ret}");
            return ret;
        }

        /// <summary>
        /// Only meaningful while VpnStatus is Connecting; in any other state it logs a warning and
        /// returns false without sending. The request has a 10 s wait.
        /// </summary>
        public static bool CancelVPNConnectAttempt()
        {
            SessionContextObject sessionContextObject = null;
            bool ret = false;

            Logger.Instance.Trace("VPNManager CancelVPNConnectAttempt - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                if (VpnStatus != VPNStatus.Connecting)
                {
                    Logger.Instance.Warn($"VPNManager CancelVPNConnectAttempt - The VPN is not connecting, current VPN status:{VpnStatus}");
                    goto Done;
                }
                sessionContextObject = new SessionContextObject(IPCCommands.CancelConnectionAttempt, timeOut: 10000);
                ret = ExecuteCommand(sessionContextObject);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager CancelVPNConnectAttempt - Error:" + ex.Message, true);
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager CancelVPNConnectAttempt - Completed, ret:{ret}");
            return ret;
        }

        /// <summary>
        /// Requires VpnStatus to be Connected. It sets Disconnecting before sending, so concurrent
        /// Connect and Disconnect calls fail their status checks. VpnStatus stays Disconnecting,
        /// even when the command fails, until a later GetCurrentStatus maps the app's state again.
        /// </summary>
        public static bool Disconnect()
        {
            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager Disconnect - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                if (VpnStatus != VPNStatus.Connected)
                {
                    Logger.Instance.Warn($"VPNManager Disconnect - The VPN is not connected, current VPN status:{VpnStatus}");
                    goto Done;
                }

                VpnStatus = VPNStatus.Disconnecting;

                sessionContextObject = new SessionContextObject(IPCCommands.Disconnect, timeOut: 15000);
                ret = ExecuteCommand(sessionContextObject);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager Disconnect - Error:" + ex.Message, true);
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager Disconnect - Completed, ret:{ret}");
            return ret;
        }

        /// <summary>
        /// Schedules a background status poll, with throttling, and always returns true. With a
        /// non-zero interval, it skips when the last status reply is newer than the interval or the
        /// pipe is unavailable. For example, with an interval of 5000, a reply 3000 ms ago skips,
        /// while one 6000 ms ago on a connected pipe proceeds. An interval of 0 bypasses both
        /// checks.
        /// </summary>
        public static bool GetCurrentStatusAsync(double lastCallIntervalMilliSeconds)
        {
            try
            {
                if (lastCallIntervalMilliSeconds != 0)
                {
                    lock (VpnManagerLocker)
                    {
                        var diffTime = DateTime.Now - SDKTypes._lastGetCurrentStatusRecevied;
                        if (diffTime.TotalMilliseconds <= lastCallIntervalMilliSeconds)
                        {
                            return true;
                        }
                        if ((SDKTypes._clientPipe == null) || (SDKTypes._clientPipe?.IsConnected == false))
                        {
                            return true;
                        }
                    }
                }

                // Reads the in-progress count and resets it to zero in one atomic step; a prior
                // value of 2 or more skips this round.
                int cuncurrentGetStatusCallsInProgress = Interlocked.Exchange(ref SDKTypes._cuncurrentGetStatusCallsInProgress, 0);
                if (cuncurrentGetStatusCallsInProgress >= 2)
                {
                    return true;
                }

                // The poll runs quietly, with logOnlyErrors true, on a task that is then
                // registered so CleanHouse can drop it when it finishes.
                var task1 = new Task(() =>
                {
                    GetCurrentStatus(logErrorsOnly: true);
                });
                task1.Start();

                // Give a chance for the task to start
                Thread.Sleep(5);

                AddIPCTask(task1);
            }
            catch {}
            return true;
        }

        /// <summary>
        /// Polls the app's status and brings VpnStatus, the connected location and the connected
        /// time into line with it. It requires no Stop, LocationModelsReady to be true, and a
        /// status that VPNHelper.IsBadVPNStatus does not reject. When the app reports Connected,
        /// missing location and time are fetched synchronously; otherwise they are cleared. It
        /// raises _onVPNReadyForFirstTime when status leaves Initializing or NotReady for a usable
        /// state.
        /// </summary>
        public static bool GetCurrentStatus(bool logErrorsOnly = false)
        {
            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Write(logErrorsOnly ? LogTag.Debug : LogTag.Trace, $"VPNManager GetCurrentStatus - Invoked.");

            bool forceLogErrors = false;
            try
            {
                // The counter is decremented at Done, which every path reaches, including the
                // catch blocks.
                Interlocked.Increment(ref SDKTypes._cuncurrentGetStatusCallsInProgress);

                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }
                // TimeoutException marks this expected early state, so its catch logs a warning
                // and the final line uses Warning level instead of Error.
                if (LocationModelsReady == false)
                {
                    throw new TimeoutException("LocationModelsReady is not yet ready");
                }

                if (VPNHelper.IsBadVPNStatus(VpnStatus))
                {
                    throw new Exception($"VPN status {VpnStatus} is bad.");
                }

                // The reply handler stores _currentStatus before signaling, so the status read
                // below is the fresh one.
                sessionContextObject = new SessionContextObject(IPCCommands.GetCurrentStatus, 10000);
                sessionContextObject.logOnlyErrors = logErrorsOnly;
                ret = ExecuteCommand(sessionContextObject);

                if (ret == false)
                {
                    goto Done;
                }

                {
                    // The connection state is copied under the lock; the ConnectedLocation and
                    // VpnConnectionTime accessors used next take the lock themselves.
                    bool connected = false;
                    lock (VPNManager._vpnMangerlocker)
                    {
                        connected = (SDKTypes._currentStatus != null) && (SDKTypes._currentStatus.VPNConnectionStatus == IPC.Client.Lib.Enums.VPNStatus.Connected);
                    }
                    if (connected)
                    {
                        // The ConnectedLocation getter never returns null, so an empty
                        // CountryName, for example after a Disconnected reset, is what triggers
                        // the fetch.
                        if ((ConnectedLocation == null) || (string.IsNullOrEmpty(ConnectedLocation.CountryName)))
                        {
                            // These nested calls block this poll for up to 30 s and 10 s
                            // respectively while their replies are awaited.
                            FetchConnectedLocation(wait: true);
                        }
                        if (VpnConnectionTime == GlobalVar.VPNTimeNotReady)
                        {
                            FetchConnectedTime(wait: true);
                        }
                    }
                    else
                    {
                        // When the app is not connected, both caches are cleared, and the location
                        // becomes null through the setter.
                        VpnConnectionTime = GlobalVar.VPNTimeNotReady;
                        ConnectedLocation = null;
                    }
                }

                if (ret)
                {
                    // Here ret is true, because a failed request already jumped to Done.
                    bool hadBadStatusWhenMethodEntered = false;
                    bool invokeVpnReadyForFirstTime = false;

                    lock (VPNManager._vpnMangerlocker)
                    {
                        if (SDKTypes._currentStatus != null)
                        {
                            // The previous state is sampled before the remapping below, so the
                            // transition out of Initializing or NotReady can be detected.
                            if ((VpnStatus == VPNStatus.Initializing) || (VpnStatus == VPNStatus.NotReady))
                            {
                                hadBadStatusWhenMethodEntered = true;
                            }

                            // Connected keeps the existing time, and Connecting or Disconnected
                            // reset it to the sentinel. For example, previous Initializing with
                            // the app reporting Disconnected gives VpnStatus Disconnected; if
                            // VPNConnectDisconnectConditionMet accepts that, the ready callback
                            // fires.
                            if (SDKTypes._currentStatus.VPNConnectionStatus == IPC.Client.Lib.Enums.VPNStatus.Connected)
                            {
                                VpnStatus = VPNStatus.Connected;
                            }
                            else if (SDKTypes._currentStatus.VPNConnectionStatus == IPC.Client.Lib.Enums.VPNStatus.Connecting)
                            {
                                VpnStatus = VPNStatus.Connecting;
                                SDKTypes._connectedTime = GlobalVar.VPNTimeNotReady;
                            }
                            else if (SDKTypes._currentStatus.VPNConnectionStatus == IPC.Client.Lib.Enums.VPNStatus.Disconnected)
                            {
                                VpnStatus = VPNStatus.Disconnected;
                                SDKTypes._connectedTime = GlobalVar.VPNTimeNotReady;
                            }
                            else
                            {
                                // Any other app state maps to NotReady and is logged as fatal with
                                // assert.
                                Logger.Instance.Fatal($"VPNManager GetCurrentStatus - Unsupported current status:{SDKTypes._currentStatus.VPNConnectionStatus}, will set VPN status to NotReady", true);
                                VpnStatus = VPNStatus.NotReady;
                            }

                            Logger.Instance.Write(logErrorsOnly ? LogTag.Debug : LogTag.Trace, $"VPNManager GetCurrentStatus - Current VpnStatus:{VpnStatus}.");

                            if ((hadBadStatusWhenMethodEntered == true) && VPNHelper.VPNConnectDisconnectConditionMet(VpnStatus))
                            {
                                invokeVpnReadyForFirstTime = true;
                            }
                        }
                    }

                    // The callback runs outside the lock, and its exceptions are logged and not
                    // rethrown.
                    if (invokeVpnReadyForFirstTime == true)
                    {
                        if (VPNManager._onVPNReadyForFirstTime != null)
                        {
                            try
                            {
                                Logger.Instance.Trace($"VPNManager GetCurrentStatus - Need to check wifi connections, invoking callback...");
                                VPNManager._onVPNReadyForFirstTime();
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error($"VPNManager GetCurrentStatus - Need to check wifi connections callback invocation error:" + ex.Message, false);
                            }
                        }
                    }

                }
            }
            catch (TimeoutException ex)
            {
                // This ends the poll without an error-level line, since the models only become
                // ready after location fetching.
                forceLogErrors = true;
                Logger.Instance.Warn($"VPNManager GetCurrentStatus - Error:" + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager GetCurrentStatus - Error:" + ex.Message);
            }

        Done:
            Dispose(sessionContextObject);

            Interlocked.Decrement(ref SDKTypes._cuncurrentGetStatusCallsInProgress);

            // Timeout marker gives Warning; otherwise success logs at Debug or Trace depending on
            // logErrorsOnly, and failure at Error.
            Logger.Instance.Write(forceLogErrors ? LogTag.Warning : (ret ? logErrorsOnly ? LogTag.Debug : LogTag.Trace : LogTag.Error), $"VPNManager GetCurrentStatus - Completed, ret:{ret}");
            return ret;
        }

        public static bool FetchConnectedTime(bool wait = true)
        {
            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager FetchConnectedTime - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                // With wait false the timeout is 0, so the request is sent and the session
                // disposed at once. The late reply then logs Not_Found but still updates
                // _connectedTime, and the method returns false unless the reply was already
                // stored.
                sessionContextObject = new SessionContextObject(IPCCommands.GetConnectedTime, timeOut: wait ? 10000 : 0);
                ret = ExecuteCommand(sessionContextObject);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager FetchConnectedTime - Error:" + ex.Message, true);
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager FetchConnectedTime - Completed, ret:{ret}");
            return ret;
        }

        /// <summary>
        /// Waits up to 10 s. The reply rewrites the cached recommended location and its file, and
        /// may show the change notice.
        /// </summary>
        public static bool FetchRecommendedLocation()
        {
            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager FetchRecommendedLocation - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                sessionContextObject = new SessionContextObject(IPCCommands.GetRecommendedLocation, timeOut: 10000);
                ret = ExecuteCommand(sessionContextObject);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager FetchRFetchRecommendedLocationecommendations - Error:" + ex.Message, true);
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager FetchRecommendedLocation - Completed, ret:{ret}");
            return ret;
        }

        public static bool FetchConnectedLocation(bool wait = true)
        {

            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager FetchConnectedLocation - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                // A 30 s wait, or 0 when wait is false. The zero-wait variant behaves like
                // FetchConnectedTime: the handler updates the cache later and the return value is
                // false unless the reply was already stored.
                sessionContextObject = new SessionContextObject(IPCCommands.GetConnectedLocation, timeOut: wait ? 30000 : 0);
                ret = ExecuteCommand(sessionContextObject);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager FetchConnectedLocation - Error:" + ex.Message, true);
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager FetchConnectedLocation - Completed, ret:{ret}");
            return ret;
        }

        /// <summary>
        /// Waits up to 30 s for the FETCH_CONNECTED_IP reply to complete the session.
        /// </summary>
        public static bool FetchConnectedIP()
        {
            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager FetchConnectedIP - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                sessionContextObject = new SessionContextObject(IPCCommands.GetConnectedIP, timeOut: 30000);
                ret = ExecuteCommand(sessionContextObject);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager FetchConnectedIP - Error:" + ex.Message, true);
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager FetchConnectedIP - Completed, ret:{ret}");
            return ret;
        }

        /// <summary>
        /// Single-request form of the countries fetch that PrepareIPC2 batches. A reply rewrites
        /// the cache file and may complete the one-time location-retrieved latch.
        /// </summary>
        public static bool FetchCountries()
        {
            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager FetchCountries - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                sessionContextObject = new SessionContextObject(IPCCommands.GetCountries, timeOut: 10000);
                ret = ExecuteCommand(sessionContextObject);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager FetchCountries - Error:" + ex.Message, true);
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager FetchCountries - Completed, ret:{ret}");
            return ret;
        }

        /// <summary>
        /// Single-request form of the cities fetch. The reply handler updates _cities, the flag and
        /// the cache file.
        /// </summary>
        public static bool FetchCities()
        {
            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager FetchCities - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                sessionContextObject = new SessionContextObject(IPCCommands.GetCities, timeOut: 10000);
                ret = ExecuteCommand(sessionContextObject);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager FetchCities - Error:" + ex.Message, true);
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager FetchCities - Completed, ret:{ret}");
            return ret;
        }

        #endregion

        #region "UI/Process"
        /// <summary>
        /// Launches the app with its UI. With 0 seconds, Run does no polling and returns false, so
        /// ShowUI reports true unless Stop happened in the meantime.
        /// </summary>
        public static bool ShowUI()
        {
            bool ret = false;

            Logger.Instance.Trace("VPNManager ShowUI - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                ret = Run("", 0);

                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                ret = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager ShowUI - Error:" + ex.Message, true);
            }

        Done:
            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager ShowUI - Completed, ret:{ret}");
            return ret;
        }

        /// <summary>
        /// Sends the shutdown command with a 10 s wait. It then counts running app processes,
        /// logging at Error level when any remain.
        /// </summary>
        public static bool Shutdown()
        {
            SessionContextObject sessionContextObject = null;

            bool ret = false;

            Logger.Instance.Trace("VPNManager Shutdown - Invoked.");

            try
            {
                lock (VpnManagerLocker)
                {
                    if (_stop) { goto Done; }
                }

                sessionContextObject = new SessionContextObject(IPCCommands.ShutDownApplication, timeOut: 10000);
                ret = ExecuteCommand(sessionContextObject);

                int numberOfProcesses = ProcessHelper.GetNumberOfRunningInstances(Path.GetFileNameWithoutExtension(GlobalVar.PelvaTecAppName));
                Logger.Instance.Write(numberOfProcesses == 0 ? LogTag.Trace : LogTag.Error, $"LaunchVPNUI Shutdown - Number of running instabces before exeucting the command:{numberOfProcesses}");

            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager Shutdown - Error:" + ex.Message, true);
            }

        Done:
            Dispose(sessionContextObject);

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager Shutdown - Completed, ret:{ret}");
            return ret;
        }

        /// <summary>
        /// Starts the app from the launch path through the shell. Only an argument equal to "noUI",
        /// ignoring case, is passed on, as "noUI" with CreateNoWindow; any other argument,
        /// including an empty one, starts it with no arguments. It returns true once Process.Start
        /// returns, without checking that the app stays up.
        /// </summary>
        public static bool LaunchVPNApp(string arg)
        {
            try
            {
                // A missing or empty path makes the method throw, log and return false.
                string appPath = CommonHelper.GetBrandPelvaTecAppLauchPath();
                if (String.IsNullOrEmpty(appPath) || (!File.Exists(appPath)))
                {
                    throw new Exception(appPath + " not found");
                }

                ProcessStartInfo startinfo = new ProcessStartInfo()
                {
                    FileName = appPath,
                    WorkingDirectory = Path.GetDirectoryName(appPath),
                    UseShellExecute = true,
                };

                if ((!string.IsNullOrEmpty(arg)) && (arg.ToLower() == "noUI".ToLower()))
                { 
                    startinfo.Arguments = "noUI";
                    startinfo.CreateNoWindow = true;
                }

                Process.Start(startinfo);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager LaunchVPNApp - Error:" + ex.Message, true);
            }
            return false;
        }
        /// <summary>
        /// Launches the app and polls IsRunning once per second, up to `seconds` times. It returns
        /// true only when a running instance is seen, and sleeps one more second after that. For
        /// example, seconds 5 means at most five checks, about 5 s, before giving up. The launch
        /// call's own result is only logged.
        /// </summary>
        public static bool Run(string argument, int seconds)
        {
            bool ret = false;

            Logger.Instance.Trace($"VPNManager Run - Invoked, argumen:{argument}, seconds:{seconds}");

            try
            {
                Logger.Instance.Trace($"VPNManager Run - Is Running before exeucting the command:{IsRunning}");

                bool b = false;
                // When running as the SYSTEM account, the app is started inside the active user
                // session through WSACode, with the argument passed unchanged.
                if (Environment.UserName.ToLower() != "system")
                {
                    b = LaunchVPNApp(argument);
                }
                else
                {
                    ProcessHelper.LogActiveSessions("localhost");
                    b = WSACode.WRCreateProcessImpersonateInActiveSession(CommonHelper.GetBrandPelvaTecAppLauchPath(), argument);
                }

                // With seconds 0 the loop body never runs, so ret stays false even if the launch
                // worked.
                for (int i = 0; i < seconds; i++)
                {
                    if (IsRunning == false)
                    {
                        Logger.Instance.Warn($"VPNManager Run - VPN app still not running...attempt:{i}");
                        Thread.Sleep(1 * 1000);
                    }
                    else
                    {
                        Thread.Sleep(1 * 1000);
                        Logger.Instance.Trace($"VPNManager Run - VPN app is running.");
                        ret = true;
                        break;
                    }
                }

                Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager Run - bExecute:{b}, ret:{ret}, IsRunning:{IsRunning}");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager Run - Error:" + ex.Message, true);
            }

            Logger.Instance.Write(ret ? LogTag.Trace : LogTag.Error, $"VPNManager Run - Completed, ret:{ret}");
            return ret;
        }
        #endregion

        #region "Session events from SS"
        /// <summary>
        /// True after Stop or a session logoff or lock, so the pipe's Disconnected callback logs a
        /// warning instead of raising the fatal alert. OnSessionChange resets it on every session
        /// event.
        /// </summary>
        public static bool _supressPipeDisconnectError = false;
        /// <summary>
        /// Set while logon handling is pending; every exit path of the logon tasks clears it.
        /// </summary>
        public static bool _initPipeInProgressDueToUserLogin = false;
        /// <summary>
        /// Reacts to Windows session events. Logon or unlock, when the pipe is not already
        /// connected, starts a task that waits 5 s, confirms a user is logged on in that session,
        /// then runs a second task doing the same bring-up as Start and raising
        /// _onIPCInitializationCompleted. Logoff or lock suppresses the disconnect alert and closes
        /// the pipe. Other reasons only reset the suppression flag.
        /// </summary>
        public static void OnSessionChange(System.ServiceProcess.SessionChangeDescription changeDescription)
        {
            try
            {
                Logger.Instance.Trace($"VPNManager OnSessionChange invoked, changeDescription:{changeDescription.Reason}, sessionID:{changeDescription.SessionId}");

                // Reset for every event; logoff and lock set it again below before closing the
                // pipe.
                _supressPipeDisconnectError = false;
                if ((changeDescription.Reason == System.ServiceProcess.SessionChangeReason.SessionLogon) || (changeDescription.Reason == System.ServiceProcess.SessionChangeReason.SessionUnlock))
                {
                    if ((VPNManager.SDKTypes._clientPipe != null) && (VPNManager.SDKTypes._clientPipe.IsConnected == true))
                    {
                        Logger.Instance.Warn($"VPNManager OnSessionChange - Pipe is already initialized and connected, skipping user logon processing.", false);
                        return;
                    }

                    // This outer task is not registered with AddIPCTask; only the inner bring-up
                    // task is.
                    Task task1 = new Task(() =>
                    {
                        try
                        {
                            _initPipeInProgressDueToUserLogin = true;
                            // Sleep for 5 seconds, for some reason the pipe status is checked before fthe session status is changed
                            Logger.Instance.Trace($"VPNManager OnSessionChange, will wait 5 seconds now...");
                            Thread.Sleep(5 * 1000);
                            // This check is for the changing session's id, so a logon is processed
                            // only when that session has a logged-on user.
                            var isAnyUserLogged = CommonHelper.IsAnyUserLogged(changeDescription.SessionId, 15000);

                            lock (VpnManagerLocker) 
                            {
                                _initPipeInProgressDueToUserLogin = false;
                                if (_stop) { return; }
                            }

                            if (isAnyUserLogged)
                            {
                                Logger.Instance.Trace($"VPNManager OnSessionChange, user is logged, Init IPC layer now...");

                                Task task2 = new Task(() =>
                                {
                                    try
                                    {
                                        AutoResetEvent connectConditionsReadyEvent = new AutoResetEvent(false);

                                        // PrepareIPC2 sets the event on every path, so the
                                        // unbounded wait below ends once bring-up finishes.
                                        PrepareIPC2(connectConditionsReadyEvent);
                                        if (connectConditionsReadyEvent != null)
                                        {
                                            try
                                            {
                                                connectConditionsReadyEvent.WaitOne();
                                            }
                                            catch {
                                            }
                                            try
                                            {
                                                connectConditionsReadyEvent.Close();
                                            }
                                            catch {
                                            }
                                            try
                                            {
                                                connectConditionsReadyEvent.Dispose();
                                            }
                                            catch {}
                                            try
                                            {
                                                connectConditionsReadyEvent = null;
                                            }
                                            catch {}
                                        }

                                        // The first poll after a logon maps the app's state into
                                        // VpnStatus, as Start does.
                                        GetCurrentStatus(logErrorsOnly: false);

                                        try
                                        {
                                            // Here the event is raised, unlike Start, which calls
                                            // its callback directly.
                                            if (VPNManager._onIPCInitializationCompleted != null)
                                            {
                                                VPNManager._onIPCInitializationCompleted();
                                            }
                                        } catch {}

                                        _initPipeInProgressDueToUserLogin = false;
                                    }
                                    catch {
                                        _initPipeInProgressDueToUserLogin = false;
                                    }
                                    finally {
                                        _initPipeInProgressDueToUserLogin = false;
                                    }
                                });
                                task2.Start();

                                // Give a chance for the task to start
                                Thread.Sleep(50);

                                AddIPCTask(task2);
                            }
                            else
                            {
                                Logger.Instance.Error($"VPNManager OnSessionChange - Skipping user logon processing since no user is logged in sessionId:{changeDescription.SessionId}", false);
                                _initPipeInProgressDueToUserLogin = false;
                            }
                        }
                        catch
                        {
                            _initPipeInProgressDueToUserLogin = false;
                        }
                    });

                    task1.Start();
                }
                else if ((changeDescription.Reason == System.ServiceProcess.SessionChangeReason.SessionLogoff) || (changeDescription.Reason == System.ServiceProcess.SessionChangeReason.SessionLock))
                {
                    Logger.Instance.Warn($"VPNManager OnSessionChange - Closing pipe...");
                    // The suppression flag is set before ClosePipe so the Disconnected callback
                    // triggered by the close is treated as expected.
                    _supressPipeDisconnectError = true;
                    if (VPNManager.SDKTypes._clientPipe != null)
                    {
                        VPNManager.SDKTypes._clientPipe.ClosePipe();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager OnSessionChange - Error:" + ex.Message, ex, assert: false);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Builds the country and city list for the UI, plus the recommended location, from the
        /// cached models. It always returns a non-null list. On any failure the list holds whatever
        /// was added so far, and recommendedLocation stays null unless it was already set.
        /// </summary>
        public static void GetLocations(out List<CountryCitiesItem> countryCitiesItems, out Location recommendedLocation)
        {
            countryCitiesItems = new List<CountryCitiesItem>();
            recommendedLocation = null;
            try
            {
                // The whole build runs under the lock, so the reply handler cannot replace the
                // lists mid-iteration.
                lock (VpnManagerLocker)
                {
                    // Check if Country/City models are ready
                    if ((SDKTypes._countries?.Count == 0) || (SDKTypes._cities?.Count == 0) || (SDKTypes._recommendedLocation == null))
                    {
                        // An empty country or city list, or a missing recommended location, aborts
                        // with nothing added.
                        throw new Exception("Connect conditions are not ready yet.");
                    }

                    List<CityModel> specificCities = null;

                    // Remove bad items
                    var numberOfBadCountryNames = SDKTypes._countries.RemoveAll(x => ( (string.IsNullOrEmpty(x.Name) ) || ( string.IsNullOrEmpty(x.CountrySlug) )) );
                    // The bad entries are removed from the shared cached list itself, so Connect
                    // and later calls no longer see them; the cache file keeps them.
                    if (numberOfBadCountryNames > 0)
                    {
                        Logger.Instance.Error($"VPNManager GetLocations - {numberOfBadCountryNames} country items with empty name or CountrySlug has been removed.", true);
                    }

                    // Cities are matched to each country by CountrySlug.
                    foreach (CountryModel country in SDKTypes._countries)
                    {
                        specificCities = null;

                        // Get specific Cities for this country
                        specificCities = SDKTypes._cities.Where(x => x.CountrySlug == country.CountrySlug).ToList();

                        // Remove bad cities
                        var numberOfBadCities = specificCities.RemoveAll(x => string.IsNullOrEmpty(x.Name));
                        // Nameless cities are dropped only from this per-country copy; the shared
                        // city list is unchanged.
                        if (numberOfBadCities > 0)
                        {
                            Logger.Instance.Error($"VPNManager GetLocations - {numberOfBadCities} city items with empty name.", true);
                        }

                        // If cities are available, then use them. 
                        if ((specificCities != null) && (specificCities.Count > 0))
                        {
                            // For example, slug "fr" with cities A (id 3) and B (id 9) yields one
                            // item holding two Locations, with CityID 3 and 9.
                            var c = new CountryCitiesItem();
                            c.CountryName = country.Name;
                            c.Slug = country.CountrySlug;

                            // Insert cities for this country
                            foreach (CityModel cityModel in specificCities)
                            {
                                c.CityNames.Add(new Location() { CountryName = country.Name, Slug = country.CountrySlug, CityName = cityModel.Name, CityID = cityModel.Id });
                            }

                            // Insert both country and specifc cities
                            countryCitiesItems.Add(c);
                        }
                        else // No cities were available, retrieved country will be used.
                        {
                            // A country with no named cities gets no entry in the output list.
                            Logger.Instance.Fatal($"VPNManager GetLocations SDKTypes__LocationModelsRetrieved - No cities are available.", true);
                        }
                    }

                    // Country and City are dereferenced directly; a missing one throws, and the
                    // catch leaves recommendedLocation null while keeping the list built above.
                    if (SDKTypes._recommendedLocation != null)
                    {
                        recommendedLocation = new Location()
                        {
                            Slug = SDKTypes._recommendedLocation.CountrySlug,
                            CountryName = SDKTypes._recommendedLocation.Country.Name,
                            CityName = SDKTypes._recommendedLocation.City.Name,
                            CityID = SDKTypes._recommendedLocation.City.Id
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"VPNManager GetLocations - Error:" + ex.Message, ex, assert: false);
            }
        }
        #endregion
    }
}
