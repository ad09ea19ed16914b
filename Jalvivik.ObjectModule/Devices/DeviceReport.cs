/*
 * Plain data holder for one device's report view: name, protection flag, image URL, report lines,
 * chart pairs, a pie-chart summary and extra actions.
 */
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Devices
{
    public class DeviceReport 
    {
        /// <summary>
        /// Creates empty collections so callers can add without null checks;
        /// SingleSlicePieChartData stays null until set.
        /// </summary>
        public DeviceReport()
        {
            ReportLines = new List<ReportLine>();
            ChartData = new List<KeyValuePair<string, string>>();
            AdditionalActions = new Dictionary<string, string>();
        }
        public string Name { get; set; }

        public bool Protected { get; set; }

        public string ImageUrl { get; set; }

        public List<ReportLine> ReportLines { get; set; }

        public List<KeyValuePair<string, string>> ChartData { get; set; }

        public SingleSlicePieData SingleSlicePieChartData { get; set; }

        public Dictionary<string, string> AdditionalActions { get; set; }
    }
}
