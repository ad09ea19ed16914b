/*
 * Groups dashboard report entries under a single name.
 */
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.MyKids
{
    public class MyKidsDashboardReportEx
    {
        public string Name;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<MyKidsDashboardReport> data = new List<MyKidsDashboardReport>();
    }
}
