/*
 * Data shapes for MyKids reporting: per-domain counts, history rows, category breakdowns, email
 * report payloads and allowed/denied totals. The only logic is the DomainByCount constructor
 * copying its four arguments.
 */
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule.WebFiltering;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.WindowsAccounts;
using Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.ObjectModule.MyKids
{
    public class DomainByCount
    {
        public DomainByCount(string sid, int userID, string domain, long occurrencesCount)
        {
            SID = sid;
            UserID = userID;
            Domain = domain;
            OccurrencesCount = occurrencesCount;
        }

        public string SID { get; set; }
        public int UserID { get; set; }
        public string Domain { get; set; }
        public long OccurrencesCount { get; set; }
    }

    /// <summary>
    /// Every field except Allowed is a string, including the counts, times and yes/no values.
    /// </summary>
    public class HistoryItem
    {
        public string ID;
        public string From_time;
        public string To_time;
        public string UserId;
        public string SID;
        public string UserName;
        public string WindowsAccount;
        public string IsDomainAccount;
        public string Protocol;
        public string Domain;
        public string Occurrences_Count;
        public string GroupCategory;
        public string MatchedCategories;
        public string Action;
        public string Reason;
        public string Attribute;
        public string ProcessName;
        public string IsBrowser;
        public string TimeDescription;
        public string TimeDecimal;
        public bool Allowed;
    }

    /// <summary>
    /// Carries a category's share both as an int (Percent) and as a float (fPercent), along with
    /// its Count and display Color.
    /// </summary>
    public class URLCategoryBreakDown
    {
        public int Percent;
        public float fPercent;
        public long Count;
        public string GroupCategory;
        public string Color;
    }

    /// <summary>
    /// breakdownList starts empty, so callers can add entries without allocating it first.
    /// </summary>
    public class OverAllURLCategoryBreakDown
    {
        public long TotalScanned;
        public List<URLCategoryBreakDown> breakdownList = new List<URLCategoryBreakDown>();
    }

    /// <summary>
    /// The domain lists and the breakdown start as null and must be assigned before use.
    /// </summary>
    public class EmailReportData
    {
        public string Name;
        public List<DomainByCount> allowedDomains;
        public List<DomainByCount> deniedDomains;
        public OverAllURLCategoryBreakDown catBreakDown;
    }

    public class MyKidsUserDomainStatistics
    {
        public long Total;
        public long TotalAllowed;
        public long TotalDenied;
        public int AllowedPercentage;
        public int BlockedPercentage;
    }
}
