// Stand-in for LiveCharts 0.x (LiveCharts.ChartValues<T>), which no registry here serves.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LiveCharts
{
    /// <summary>
    /// The values one series plots.
    /// </summary>
    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
        public ChartValues()
        {
        }

        public ChartValues(IEnumerable<T> items) : base(items ?? new T[0])
        {
        }

        IEnumerable<object> IChartValues.Items
        {
            get
            {
                foreach (T item in this)
                {
                    yield return item;
                }
            }
        }
    }

    /// <summary>
    /// Untyped view of ChartValues that the chart reads.
    /// </summary>
    public interface IChartValues
    {
        IEnumerable<object> Items { get; }
    }
}
