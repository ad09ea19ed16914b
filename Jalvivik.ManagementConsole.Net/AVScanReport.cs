/*
 * Pairs a scan report header with an ATC or malware scan report and exposes their lines and
 * actions as read-only properties derived from whichever report is set.
 */
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.ManagementConsole.Net
{
    public class AVScanReport
    {
        public MalwareReportHeader Header { get; set; }

        /// <summary>
        /// ATC lines win. MalwareReport lines are used when ATCReport or its lines are null, and
        /// the result is null if both are missing.
        /// </summary>
        public List<ReportLineItemV2> ReportItems =>
            ATCReport?.lines ?? MalwareReport?.lines;

        public List<ReportLine> ReportLineItems =>
            ATCReport?.detailedReport;

        public List<RequestActionItem> Actions => MalwareReport?.GlobalActions;

        public ATCScanReportExV2 ATCReport { get; set; }

        public MalwaresScanReportExV2 MalwareReport { get; set; }
    }
}
