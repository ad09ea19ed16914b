// Stand-in for LiveCharts 0.x (LiveCharts.Wpf.IChartTooltip, TooltipData), which no registry here serves.
using System.Collections.Generic;
using System.ComponentModel;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// A tooltip a chart fills with the points under the pointer.
    /// </summary>
    public interface IChartTooltip : INotifyPropertyChanged
    {
        TooltipData Data { get; set; }
        TooltipSelectionMode? SelectionMode { get; set; }
    }

    public class TooltipData
    {
        public List<ChartPoint> Points { get; set; } = new List<ChartPoint>();
    }
}
