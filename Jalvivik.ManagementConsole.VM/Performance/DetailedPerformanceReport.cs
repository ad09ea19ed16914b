/*
 * Plain data holder for a report: a title, a count kept as text, a flag for showing details, and
 * detail lines.
 */
using System;
using System.Collections.Generic;

namespace Jalvivik.ManagementConsole.VM.Performance
{
    public class DetailedPerformanceReport
    {
        public string Title { get; set; }

        public string ReportsCount { get; set; }

        public bool ShowDetails { get; set; }

        public List<String> Details { get; set; }
    }
}
