using System;

namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// Counts of one category of a tune-up run.
    /// </summary>
    public class CategoryStatistics
    {
        /// <summary>
        /// These are public fields, so JSON serialization maps them by these exact names.
        /// </summary>
        public int itemsDetected;
        public int itemsFixed;
    }

    /// <summary>
    /// Per-category counts of a tune-up run.
    /// </summary>
    public class Statistics
    {
        /// <summary>
        /// Each category starts non-null, so a new Statistics can be read without null checks.
        /// There is no entry for CLEAN.
        /// </summary>
        public CategoryStatistics performance = new CategoryStatistics();
        public CategoryStatistics speed = new CategoryStatistics();
        public CategoryStatistics stability = new CategoryStatistics();
    }

    /// <summary>
    /// The statistics the engine reports with a finished tune-up run ("ScanStats" of the response
    /// packet): the category counts and when and how the last run went. A value type, as its
    /// callers take it (default, Equals(default)); statistics is null in the default value.
    /// </summary>
    public struct ScanStatistics
    {
        public Statistics statistics;
        public bool lastScanFinished;
        public TuneupScanType lastScanType;
        public int stLastScanTime;
        public int stLastScanEndTime;
    }
}
