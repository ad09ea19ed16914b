namespace Jalvivik.ObjectModule.VPN
{
    /// <summary>
    /// The product's view of the VPN: the app's connection state plus the states of the app
    /// itself (installed, licensed, ready).
    /// </summary>
    public enum VPNStatus
    {
        /// <summary>
        /// Unknown is zero, so an unset or default value reads as Unknown; the other values follow
        /// in declaration order.
        /// </summary>
        Unknown = 0,
        NotInstalled,
        Uninstalled,
        NotLicensed,
        NotAllowed,
        Unavailable,
        AppCannotBeStarted,
        InternalError,
        Initializing,
        NotReady,
        ReadyToConnect,
        Connecting,
        Connected,
        Cancelling,
        Disconnecting,
        Disconnected,
        DurationExceeded
    }
}
