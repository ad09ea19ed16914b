namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// What a tune-up run does: only look for issues, or fix them. The value is sent as an integer
    /// in the scan packets ("ScanMode") and stored in the reports.
    /// </summary>
    public enum TuneupScanMode
    {
        Scan = 0,
        Clean = 1
    }
}
