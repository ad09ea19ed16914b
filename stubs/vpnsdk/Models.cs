// Stand-in for the VPN app SDK (IPC.Client.Lib.Models, IPC.Core.Models), which is not served:
// the data that the VPN app and Jalvivik.Features.VPNManager exchange as JSON.
using System;
using IPC.Client.Lib.Enums;

namespace IPC.Client.Lib.Models
{
    /// <summary>
    /// The VPN app's status (answer to GetCurrentStatus).
    /// </summary>
    public class AppStatus
    {
        public VPNStatus VPNConnectionStatus { get; set; }
        public AppState AppState { get; set; }
        public bool IsUserLoggedIn { get; set; }
    }

    /// <summary>
    /// Parameters of a command: log-in credentials, or the country or city to connect to.
    /// </summary>
    public class Params
    {
        public string UserName { get; set; }
        public string PassWord { get; set; }
        public IPC.Core.Models.CountryModel Country { get; set; }
        public IPC.Core.Models.CityModel City { get; set; }

        public Params()
        {
        }

        public Params(string userName, string passWord)
        {
            UserName = userName;
            PassWord = passWord;
        }

        public Params(IPC.Core.Models.CountryModel country)
        {
            Country = country;
        }

        public Params(IPC.Core.Models.CityModel city)
        {
            City = city;
        }
    }
}

namespace IPC.Core.Models
{
    public class CountryModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string CountrySlug { get; set; }
    }

    public class CityModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string CountrySlug { get; set; }
    }

    /// <summary>
    /// A VPN protocol the app offers (answer to GetProtocols).
    /// </summary>
    public class ProtocolModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A place to connect to: a country, optionally narrowed to a city.
    /// </summary>
    public class LocationModel
    {
        public string Name { get; set; }
        public string CountrySlug { get; set; }
        public CountryModel Country { get; set; }
        public CityModel City { get; set; }
    }

    /// <summary>
    /// The envelope of every answer of the VPN app. Data holds the JSON of the DataType named.
    /// </summary>
    public class IpcStatusLogger
    {
        public string SessionID { get; set; }
        public string DataType { get; set; }
        public string Data { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
        public bool IsError { get; set; }
        public string ExceptionMessage { get; set; }
    }

    /// <summary>
    /// One message read from the pipe.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public MessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
