using Jalvivik.ManagementConsole.VM.Controls;
using System.Windows;
using System.Drawing.Imaging;
using Jalvivik.ObjectModule;
using System.Resources;
using Jalvivik.ManagementConsole.Net;
using System.Drawing.Printing;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Reports;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// ROI Summary Variables
    /// </summary>
    public class ROIData
    {
        /// <summary>
        /// Auto-Scan Threats Count.
        /// </summary>
        public int AutoScanThreatsDetected{ get; set; }
        /// <summary>
        /// OnDemand Threats Count.
        /// </summary>
        public int OnDemandThreatsDetected{ get; set; }
        /// <summary>
        /// AppControl Threats Count.
        /// </summary>
        public int AppControlThreatsDetected{ get; set; }
		/// <summary>
        /// DownloadScan Threats Count.
        /// </summary>
        public int DownloadScanThreatsDetected{ get; set; }
        /// <summary>
        /// MalPlg Threats Count.
        /// </summary>
        public int MalPlgThreatsDetected{ get; set; }
    }

    /// <summary>
    /// ROI Summary Record
    /// </summary>
    public class ROISummaryRecord
    {
        /// <summary>
        /// Identifies which threat category this row of the summary shows.
        /// </summary>
        public string CategoryID{ get; set; }
        /// <summary>
        /// Kept as text, so any number formatting is done before it is stored here.
        /// </summary>
        public string Value{ get; set; }
        /// <summary>
        /// Plain description; PercentageDesc carries the same row's text with its percentage added.
        /// </summary>
        public string Desc{ get; set; }
        /// <summary>
        /// Desc with percentage.
        /// </summary>
        public string PercentageDesc{ get; set; }
        /// <summary>
        ///  Percentage value.
        /// </summary>
        public float BarPercentage{ get; set; }
        /// <summary>
        /// Report Entry Information.
        /// </summary>
        public ReportEntry item{ get; set; }
    }
}
