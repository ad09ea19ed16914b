// Stand-in for LiveCharts 0.x (LiveCharts.Configurations.Mappers, PieMapper<T>), which no registry here serves.
using System;

namespace LiveCharts.Configurations
{
    public static class Mappers
    {
        public static PieMapper<T> Pie<T>()
        {
            return new PieMapper<T>();
        }
    }

    /// <summary>
    /// Says which value of an item sizes its slice.
    /// </summary>
    public class PieMapper<T>
    {
        private Func<T, double> _value;

        public PieMapper<T> Value(Func<T, double> value)
        {
            _value = value;
            return this;
        }

        public double GetValue(T item)
        {
            return _value != null ? _value(item) : Convert.ToDouble(item);
        }
    }
}
