namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// Adapter kind in a VPN detection packet (its "AdapterType" value).
    /// </summary>
    public enum NetworkAdapterType
    {
        /// <summary>
        /// As the first member, Unknown is the default (zero) value.
        /// </summary>
        Unknown,
        WIFI
    }
}
