// Stand-in for the VPN app SDK (IPC.Client.Lib.Enums, IPC.Core.Enums), which is not served:
// the enums that Jalvivik.Features.VPNManager and Jalvivik.ObjectModule.VPN.VPNHelper use.
namespace IPC.Client.Lib.Enums
{
    /// <summary>
    /// Connection state the VPN app reports in its status.
    /// </summary>
    public enum VPNStatus
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3
    }

    /// <summary>
    /// Window state of the VPN app.
    /// </summary>
    public enum AppState
    {
        Normal = 0,
        Minimized = 1,
        Maximized = 2
    }
}

namespace IPC.Core.Enums
{
    /// <summary>
    /// What an answer of the VPN app carries (IpcStatusLogger.DataType holds its name).
    /// </summary>
    public enum IPCDataType
    {
        CountriesResult,
        CitiesResult,
        RecommendedLocationResult,
        AppStatus,
        ConnectedLocationInformation,
        LocationInformation,
        LogInSuccess,
        LogInFailure,
        LogInCancel,
        LogOutSuccess,
        LogOutFailure,
        LogOutCancel,
        ConnectCompleted,
        ConnectFailed,
        ConnectCancel,
        Disconnected,
        DisconnectFailed,
        DisconnectCancel
    }

    /// <summary>
    /// The commands the VPN app takes, by the values sent on the pipe. The three location requests
    /// carry the values that Jalvivik.Features.VPNFeature also sends as literals when it asks for them again.
    /// </summary>
    public static class IPCCommands
    {
        public const string Connect = "Connect";
        public const string Disconnect = "Disconnect";
        public const string CancelConnectionAttempt = "CancelConnectionAttempt";
        public const string GetCountries = "fdaf2c24-fcfb-49a1-8f56-ab78247845f6";
        public const string GetCities = "a3154fa6-3f98-4ccb-b0e7-bed98c6e31e3";
        public const string GetProtocols = "GetProtocols";
        public const string GetRecommendedLocation = "0f9c0b3d-4e31-409b-a3cc-e669d8a10810";
        public const string GetFavoriteLocation = "GetFavoriteLocation";
        public const string MarkAndRemoveAsFavorite = "MarkAndRemoveAsFavorite";
        public const string ShutDownApplication = "ShutDownApplication";
        public const string LogIn = "LogIn";
        public const string LogOut = "LogOut";
        public const string GetCurrentStatus = "GetCurrentStatus";
        public const string GetConnectedLocation = "GetConnectedLocation";
        public const string GetConnectedIP = "GetConnectedIP";
        public const string GetConnectedTime = "GetConnectedTime";
    }
}
