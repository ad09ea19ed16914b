// Stand-in for the VPN app: the host program that Jalvivik.Features.VPNManager drives through the VPN SDK's pipe
// (stubs/vpnsdk, IPC.Client.Lib.ClientPipe). It listens on the SDK's pipe, reads one command a line
// ({"Command","SessionID","Params"}) and answers each with one IpcStatusLogger line on the same
// session, computed from its state:
//  - GetCountries / GetCities: the locations of its setting VPNAPP_LOCATIONS
//    ("slug:Country:City,City;slug:Country:City..."), ids numbered in that order;
//  - GetRecommendedLocation: the first city of the country of this machine's region when it is in
//    the list, else of the first country;
//  - Connect (Params.City by id, or Params.Country by slug: its first city): needs a signed-in user
//    and a listed location, then Connected there from now; Disconnect, CancelConnectionAttempt;
//  - GetCurrentStatus, GetConnectedLocation, GetConnectedTime: the connection as it stands;
//  - LogIn (user name and password given) / LogOut: the app's signed-in user. VPNAPP_SIGNED_IN_USER
//    names a user already signed in in the app's own window when it starts;
//  - ShutDownApplication: ends the app.
// Refusals come as errors (IsError) with the reason in Message. There are no servers: a connection
// is the app's state only.
//
// Run: VPNAPP_LOCATIONS="de:Germany:Berlin,Frankfurt;nl:Netherlands:Amsterdam" mono VpnAppStub.exe [noUI]
// (prints "VpnAppStub listening on <pipe>" when ready; runs until ShutDownApplication or it is ended).
// It stands alone (no suite assembly beside it), so it can be installed as the VPN app (README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using IPC.Client.Lib.Enums;
using IPC.Client.Lib.Models;
using IPC.Core.Enums;
using IPC.Core.Models;

namespace Jalvivik.Stubs.VpnApp
{
    public static class VpnAppStub
    {
        // The pipe the SDK's ClientPipe opens (IPC.Client.Lib.ClientPipe.PipeName), unless VPNAPP_PIPE
        // names another (a test's own, beside other runs on the machine).
        private static readonly string PipeName = Environment.GetEnvironmentVariable("VPNAPP_PIPE") ?? "IPC.Core.VPNAppPipe";

        public class Request
        {
            public string Command { get; set; }
            public string SessionID { get; set; }
            public Params Params { get; set; }
        }

        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private static readonly object _lock = new object();
        private static readonly ManualResetEvent _shutDown = new ManualResetEvent(false);

        private static List<CountryModel> _countries = new List<CountryModel>();
        private static List<CityModel> _cities = new List<CityModel>();
        private static AppState _appState = AppState.Normal;
        private static string _signedInUser;
        private static CityModel _connectedCity;
        private static DateTime _connectedTimeUtc;

        public static int Main(string[] args)
        {
            string error;
            if (!_loadLocations(Environment.GetEnvironmentVariable("VPNAPP_LOCATIONS"), out error))
            {
                Console.Error.WriteLine("VpnAppStub: " + error);
                return 1;
            }

            _appState = args.Any(a => a.Equals("noUI", StringComparison.OrdinalIgnoreCase)) ? AppState.Minimized : AppState.Normal;
            _signedInUser = Environment.GetEnvironmentVariable("VPNAPP_SIGNED_IN_USER");

            new Thread(_listen) { IsBackground = true }.Start();
            Console.WriteLine("VpnAppStub listening on " + PipeName);
            Console.Out.Flush();
            _shutDown.WaitOne();
            return 0;
        }

        /// <summary>Countries and cities of the setting "slug:Country:City,City;...".</summary>
        private static bool _loadLocations(string setting, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(setting))
            {
                error = "VPNAPP_LOCATIONS is not set (slug:Country:City,City;...)";
                return false;
            }

            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(':');
                if (parts.Length != 3 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
                {
                    error = "bad location '" + entry + "' (slug:Country:City,City)";
                    return false;
                }

                var country = new CountryModel { Id = _countries.Count + 1, CountrySlug = parts[0].Trim(), Name = parts[1].Trim() };
                _countries.Add(country);
                foreach (string city in parts[2].Split(',').Select(c => c.Trim()).Where(c => c.Length > 0))
                {
                    _cities.Add(new CityModel { Id = _cities.Count + 1, Name = city, CountrySlug = country.CountrySlug });
                }
            }

            return true;
        }

        #region Pipe
        private static void _listen()
        {
            while (true)
            {
                try
                {
                    var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    pipe.WaitForConnection();
                    new Thread(() => _serve(pipe)) { IsBackground = true }.Start();
                }
                catch (Exception ex) when (!_shutDown.WaitOne(0))
                {
                    Console.Error.WriteLine("VpnAppStub: pipe error " + ex.Message);
                    Thread.Sleep(500);
                }
            }
        }

        private static void _serve(NamedPipeServerStream pipe)
        {
            try
            {
                using (pipe)
                using (var reader = new StreamReader(pipe, Encoding.UTF8))
                using (var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true })
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0)
                        {
                            continue;
                        }

                        Request request = _json.Deserialize<Request>(line);
                        IpcStatusLogger answer = _answer(request);
                        if (answer != null)
                        {
                            answer.SessionID = request.SessionID;
                            writer.WriteLine(_json.Serialize(answer));
                        }
                    }
                }
            }
            catch (Exception ex) when (!_shutDown.WaitOne(0))
            {
                Console.Error.WriteLine("VpnAppStub: connection ended, " + ex.Message);
            }
        }
        #endregion

        #region Commands
        private static IpcStatusLogger _answer(Request request)
        {
            lock (_lock)
            {
                switch (request.Command)
                {
                    case IPCCommands.GetCountries:
                        return _data(IPCDataType.CountriesResult, _countries);
                    case IPCCommands.GetCities:
                        return _data(IPCDataType.CitiesResult, _cities);
                    case IPCCommands.GetRecommendedLocation:
                        return _data(IPCDataType.RecommendedLocationResult, _location(_recommendedCity()));
                    case IPCCommands.GetCurrentStatus:
                        return _data(IPCDataType.AppStatus, new AppStatus
                        {
                            VPNConnectionStatus = _connectedCity != null ? VPNStatus.Connected : VPNStatus.Disconnected,
                            AppState = _appState,
                            IsUserLoggedIn = !string.IsNullOrEmpty(_signedInUser)
                        });
                    case IPCCommands.GetConnectedLocation:
                        return _data(IPCDataType.LocationInformation, _connectedCity == null ? null : _location(_connectedCity));
                    case IPCCommands.GetConnectedTime:
                        return _connectedCity == null
                            ? _error(IPCDataType.ConnectedLocationInformation, "Not connected")
                            : _data(IPCDataType.ConnectedLocationInformation, _time(_connectedTimeUtc));
                    case IPCCommands.Connect:
                        return _connect(request.Params);
                    case IPCCommands.Disconnect:
                        if (_connectedCity == null)
                        {
                            return _error(IPCDataType.DisconnectFailed, "Not connected");
                        }
                        _connectedCity = null;
                        return _data(IPCDataType.Disconnected, null);
                    case IPCCommands.CancelConnectionAttempt:
                        // A connect completes at once here, so there is never an attempt to cancel.
                        return _error(IPCDataType.ConnectCancel, "No connection attempt in progress");
                    case IPCCommands.LogIn:
                        if (string.IsNullOrEmpty(request.Params?.UserName) || string.IsNullOrEmpty(request.Params?.PassWord))
                        {
                            return _error(IPCDataType.LogInFailure, "User name and password are required");
                        }
                        _signedInUser = request.Params.UserName;
                        return _data(IPCDataType.LogInSuccess, null);
                    case IPCCommands.LogOut:
                        if (string.IsNullOrEmpty(_signedInUser))
                        {
                            return _error(IPCDataType.LogOutFailure, "No user is signed in");
                        }
                        _signedInUser = null;
                        _connectedCity = null;
                        return _data(IPCDataType.LogOutSuccess, null);
                    case IPCCommands.ShutDownApplication:
                        // The SDK has no answer for it: the app just ends.
                        _connectedCity = null;
                        _shutDown.Set();
                        return null;
                    default:
                        Console.Error.WriteLine("VpnAppStub: unknown command " + request.Command);
                        return null;
                }
            }
        }

        private static IpcStatusLogger _connect(Params param)
        {
            if (string.IsNullOrEmpty(_signedInUser))
            {
                return _error(IPCDataType.ConnectFailed, "No user is signed in");
            }

            CityModel city = null;
            if (param?.City != null)
            {
                city = _cities.FirstOrDefault(c => c.Id == param.City.Id);
            }
            else if (param?.Country != null)
            {
                city = _cities.FirstOrDefault(c => c.CountrySlug == param.Country.CountrySlug);
            }

            if (city == null)
            {
                return _error(IPCDataType.ConnectFailed, "No such location");
            }

            _connectedCity = city;
            _connectedTimeUtc = DateTime.UtcNow;
            return _data(IPCDataType.ConnectCompleted, _time(_connectedTimeUtc));
        }

        private static CityModel _recommendedCity()
        {
            string region = null;
            try
            {
                region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            }
            catch (Exception)
            {
                // no region on this machine
            }

            CountryModel country = _countries.FirstOrDefault(c => string.Equals(c.CountrySlug, region, StringComparison.OrdinalIgnoreCase) && _cities.Any(x => x.CountrySlug == c.CountrySlug))
                ?? _countries.FirstOrDefault(c => _cities.Any(x => x.CountrySlug == c.CountrySlug));
            return country == null ? null : _cities.First(x => x.CountrySlug == country.CountrySlug);
        }

        // A place as the SDK reports it: Name is the country's name, City the city.
        private static LocationModel _location(CityModel city)
        {
            if (city == null)
            {
                return null;
            }

            CountryModel country = _countries.First(c => c.CountrySlug == city.CountrySlug);
            return new LocationModel { Name = country.Name, CountrySlug = country.CountrySlug, Country = country, City = city };
        }

        // A time as a JSON date string (UTC), the form the manager reads.
        private static string _time(DateTime utc)
        {
            return "\"" + utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + "\"";
        }

        private static IpcStatusLogger _data(IPCDataType type, object data)
        {
            return new IpcStatusLogger
            {
                DataType = type.ToString(),
                Data = data == null ? null : (data as string ?? _json.Serialize(data)),
                Message = "OK"
            };
        }

        private static IpcStatusLogger _error(IPCDataType type, string message)
        {
            return new IpcStatusLogger { DataType = type.ToString(), IsError = true, Code = 1, Message = message };
        }
        #endregion
    }
}
