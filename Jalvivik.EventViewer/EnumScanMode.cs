namespace Jalvivik.EventViewer
{
    /// <summary>
    /// The engine's scan modes as the viewer reads them from a packet's "ScanMode" value to choose
    /// how long a notice stays. The numbers the engine shares with AVUtils.ScanMode are equal
    /// (0 none given, 1 quick); the engine's own real-time kinds come after the AVUtils modes.
    /// </summary>
    public enum EnumScanMode
    {
        SCAN_AUTO = 0,
        SCAN_QUICK = 1,
        /// <summary>
        /// Packets carry these as raw integers, so a renumbered member no longer matches what the
        /// engine sends.
        /// </summary>
        SCAN_MEMORY = 100,
        SCAN_ON_OPEN = 101,
        SCAN_ON_EXEC = 102,
        SCAN_MSG_PIPES = 103,
    }
}
