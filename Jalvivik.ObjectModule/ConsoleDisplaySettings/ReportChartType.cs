using System;

namespace Jalvivik.ObjectModule.ConsoleDisplaySettings
{
    /// <summary>
    /// Enum representing the available types of charts for reports.
    /// </summary>
    public enum ReportChartType
    {
        /// <summary>
        /// Invalid chart type.
        /// </summary>
        Invalid = 0,

        /// <summary>
        /// Represents a pie chart, visualized as a circle with slices.
        /// </summary>
        PIE = 1,

        /// <summary>
        /// Represents a list or table structure.
        /// </summary>
        List = 2
    }
}
