// Stand-in for LiveCharts 0.x (LiveCharts.Wpf.PieSeries), which no registry here serves.
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// A series of a pie chart: its values and how its slices are painted.
    /// </summary>
    public class PieSeries
    {
        /// <summary>
        /// Only holds these values and draws nothing, unlike LiveCharts, whose PieSeries is a WPF
        /// element that renders its slices.
        /// </summary>
        public IChartValues Values { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public string Title { get; set; }
    }
}
