/*
 * Data types shared by scam scanning. They cover return codes, scan and content kinds, and the
 * status scale. There are JSON config shapes for the supported file types and size limits, and the
 * per-scan result. There are also the filter and the totals used to build quick and full reports.
 * The numeric values of ScamStatus double as score thresholds in ScamScanResponsePacket, so
 * renumbering them changes how scores are classified.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using static Jalvivik.ObjectModule.NewFeatureUIIndicator.NewFeatureUIIndicator;

namespace Jalvivik.ObjectModule.ScamDetector
{
    public enum ScamRetCode
    {
        ScamUnknown = 0,
        ScamNotImplemented = 1,
        ScamSuccess = 2,
        ScamFailed = 3,
        ScamFileSizeTooBig = 4,
        ScamTimeOut = 5,
        ScamFileTypeNotSupported = 6,
        ScamIDNotFound = 7,
        ScamCancelled = 8,
        ScamTextSizeTooBig = 9,
        /// <summary>
        /// These three have no explicit values, so they continue from ScamTextSizeTooBig = 9 as 10,
        /// 11 and 12.
        /// </summary>
        eInternalDllErr,
        eInternalDllNoDef,
        eEngineNotReady
    }
    public enum ScamScanType
    {
        None = 0,
        Binray = 1,
        Text = 2,
    }
    public enum ScamStatus
    {
        Unknown = 0,
        Safe = 1,
        PotentialScam = 2,
        /// <summary>
        /// Score is compared against these numbers elsewhere: below 2 is safe, exactly 2 is a
        /// potential scam, and 3 or above is a scam.
        /// </summary>
        Scam = 3,
    }
    public enum UIFileType
    {
        Unknown = 0,
        FilePath = 1,
        CopiedText = 2,
        DraggedText = 3,
        CopiedImage = 4,
        DraggedImage = 5,
    }
    public class SupportedFileTypes
    {
        [JsonProperty("supportedFileTypes")]
        public List<string> FileTypes { get; set; }
    }
    public class MaxFileSizeConfig
    {
        /// <summary>
        /// Bound to the JSON key maxAllowedSizeMB, so the property name can change without breaking
        /// the config file.
        /// </summary>
        [JsonProperty("maxAllowedSizeMB")]
        public int MaxAllowedSizeMB { get; set; }
    }
    public class MaxTextSizeConfig
    {
        [JsonProperty("maxAllowedSizeKB")]
        public int MaxAllowedSizeKB { get; set; }
    }
    public class Message
    {
        public string Title;
        public string Text;
    }
    public class ScamScanResult
    {
        public bool Success = true;
        public string ScanID;
        public DateTime Time;
        public string ItemPath;
        public Message Message = new Message();
        /// <summary>
        /// -1 marks a score that has not been set, the same default the response packet uses when
        /// no score is present.
        /// </summary>
        public int Score = -1; 
        public ReportSeverity Severity;
        public ScamStatus scamStatus;
        public List<string> Recommendations = new List<string>();
        public List<string> Factors = new List<string>();
        public bool ShowScanReportButton;
    }
    public class ScanResultFilter
    {
        public bool Unknown;
        public bool Safe;
        public bool PotentialScam;
        public bool Scam;
    }
    public class ScamReportFilter
    {
        public int LastDays;
        /// <summary>
        /// Created up front so that callers can set filter flags without a null check.
        /// </summary>
        public ScanResultFilter scanResultFilter = new ScanResultFilter();
    }
    public class ScamQuickReport
    {
        public long TotalUnknown;
        public long TotalSafe;
        public long TotalPotentialScam;
        public long TotalScam;
        public ScamQuickReport()
        {
            TotalUnknown = TotalSafe = TotalPotentialScam = TotalScam = 0;
        }
    }

    public class ScamFullReport
    {
        public ScamQuickReport scamQuickReport = new ScamQuickReport();
        /// <summary>
        /// Initialized to empty objects, so a report with no lines still has zero totals and an
        /// empty list instead of nulls.
        /// </summary>
        public List<ReportLineScam> reportLines = new List<ReportLineScam>();
    }
}
