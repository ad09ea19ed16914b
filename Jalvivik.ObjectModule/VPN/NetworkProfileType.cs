namespace Jalvivik.ObjectModule.VPN
{
    /// <summary>
    /// Windows network profile of an adapter (the packet's "AdapaterProfileType" value).
    /// </summary>
    public enum NetworkProfileType
    {
        /// <summary>
        /// The values are implicit, 0 and 1; reordering changes what the packet's integer means.
        /// </summary>
        UnknownNetType,
        Restricted
    }
}
