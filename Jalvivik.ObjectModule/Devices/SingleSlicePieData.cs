/*
 * Describes a pie chart with one highlighted slice: an overall point, the slice and the remainder,
 * each with a name, text value, percentage and Severity.
 */
namespace Jalvivik.ObjectModule.Devices
{
    public class SingleSlicePieData
    {
        public enum Severity
        {
            /// <summary>
            /// Being the zero value, Low is the Severity of a new DataPoint.
            /// </summary>
            Low,
            Normal,
            High,
        }

        public DataPoint Overall { get; set; }

        public DataPoint Slice { get; set; }

        public DataPoint Remainder { get; set; }

        public class DataPoint
        {
            public string Name { get; set; }

            public string Value { get; set; }

            public double Percentage { get; set; }

            public Severity Severity { get; set; }
        }
    }
}
