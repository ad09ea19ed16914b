/*
 * Containers for alert records: MyKidsAlertInfo holds one alert, and MyKidsAlertsData holds three
 * lists that start empty so the loaders can add to them directly.
 */
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.MyKids.Reports
{
    public class MyKidsAlertInfo
    {
        public string UserName { get; set; }
        public string Domain { get; set; }
        public string Time { get; set; }
    }

    public class MyKidsAlertsData
    {
        public List<MyKidsAlertInfo> AccessAlerts = new List<MyKidsAlertInfo>();
        public List<MyKidsAlertInfo> OverrideAlerts = new List<MyKidsAlertInfo>();
        public List<MyKidsAlertInfo> ParentalAccountAlerts = new List<MyKidsAlertInfo>();
    }
}
