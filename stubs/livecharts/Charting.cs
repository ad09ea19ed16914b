// Stand-in for LiveCharts 0.x (LiveCharts.Charting, LiveCharts.ChartPoint, LiveCharts.SeriesCollection,
// LiveCharts.TooltipSelectionMode), which no registry here serves.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LiveCharts.Configurations;

namespace LiveCharts
{
    /// <summary>
    /// Global registry of the mapper that turns an item of a type into the value it plots.
    /// </summary>
    public static class Charting
    {
        private static readonly Dictionary<Type, Func<object, double>> _mappers = new Dictionary<Type, Func<object, double>>();

        public static void For<T>(PieMapper<T> mapper)
        {
            lock (_mappers)
            {
                _mappers[typeof(T)] = o => mapper.GetValue((T)o);
            }
        }

        /// <summary>
        /// The value of an item: through its type's mapper, else the item as a number.
        /// </summary>
        public static double ValueOf(object item)
        {
            if (item == null)
            {
                return 0;
            }
            Func<object, double> map;
            lock (_mappers)
            {
                _mappers.TryGetValue(item.GetType(), out map);
            }
            return map != null ? map(item) : Convert.ToDouble(item);
        }
    }

    /// <summary>
    /// One plotted item: the item itself, its value and its share of the whole.
    /// </summary>
    public class ChartPoint
    {
        public object Instance { get; set; }
        public double Y { get; set; }
        public double Participation { get; set; }
        public object SeriesView { get; set; }
    }

    public class SeriesCollection : ObservableCollection<object>
    {
        public void AddRange(IEnumerable<object> series)
        {
            foreach (var s in series)
            {
                Add(s);
            }
        }
    }

    public enum TooltipSelectionMode
    {
        Auto,
        OnlySender,
        SharedXValues,
        SharedYValues,
        SharedXInSeries,
        SharedYInSeries
    }

    public delegate void DataClickHandler(object sender, ChartPoint chartPoint);
}
