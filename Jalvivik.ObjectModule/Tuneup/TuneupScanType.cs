namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// How a tune-up run was started and how deep it goes. The value is sent as an integer in the
    /// scan packets ("ScanType") and handed to the engine.
    /// </summary>
    public enum TuneupScanType
    {
        /// <summary>
        /// The values are fixed because the integer travels in packets.
        /// </summary>
        Invalid = -1,
        Unknown = 0,
        Quick = 1,
        Full = 2,
        OnDemandTuneupScan = 3,
        Scheduled = 4,
        scanInstalledApps = 5
    }
}
