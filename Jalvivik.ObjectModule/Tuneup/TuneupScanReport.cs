using Jalvivik.ObjectModule.Reports.Tuneup;

namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// A stored tune-up run as the reports page and the e-mail report read it: its mode, its
    /// statistics and the detailed sections built by TuneupReporter.
    /// </summary>
    public class TuneupScanReport
    {
        public TuneupScanMode Mode;
        /// <summary>
        /// Stats is a struct, so it is never null, but Stats.statistics can be.
        /// </summary>
        public ScanStatistics Stats;
        public TuneupReporter.TuenupDetailedReport DetailedReport;
    }
}
