namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// What a tune-up run does: only look for issues, or fix them. The value is sent as an integer
    /// in the scan packets ("ScanMode", "runningScanMode": 1 scan, 2 clean, as TuneupBase writes and
    /// TuneupReporter reads it) and stored in the reports.
    /// </summary>
    public enum TuneupScanMode
    {
        /// <summary>
        /// The values are explicit because packets carry the integer; zero is not a member.
        /// </summary>
        Scan = 1,
        Clean = 2
    }
}
