/*
 * Field-by-field shape of the JSON data file that MyKidsAlertReport.CreateFromJson deserializes;
 * the fields have no initializers, so each list is non-null only if deserialization sets it.
 */
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.MyKids.Reports
{
    public class MyKidsEmailInfoJson
    {
        public string SendTo;
        public string From;
        public string FromDisplay;
        public string Subject;
        public string Title;
        public string RecipientName;
        public string UserName;
        public string ReportDuration;
        public Dictionary<string, int> SitesAccessed;
        public Dictionary<string, int> SitesBlocked;
        public List<URLCategoryBreakDown> Categories;
        public List<MyKidsAlertInfo> RestrictedAccess;
        public List<MyKidsAlertInfo> RestrictedOverride;
        public List<MyKidsAlertInfo> ParentalRestrictedAccess;

    }
}
