using System.Collections.Generic;
using System.Xml.Serialization;

namespace Jalvivik.ObjectModule.MyKids.Reports
{
    public enum AlertType
    {
        AccessAttempt,
        OverrideAttempt,
        ParentalAcountAccessAttempt
    }

    /// <summary>
    /// This struct store information that will be used in html template for website categories
    /// To draw bar chart in email
    /// </summary>
    public struct CategoryBreakdownInfo
    {
        /// <summary>
        /// Category name
        /// </summary>
        public string CategoryName;

        /// <summary>
        /// Maximum of hits for this category
        /// </summary>
        public int Hits;

        /// <summary>
        /// Percentage of this category
        /// </summary>
        public double Percentage;

        /// <summary>
        /// Percenrage value that will be draw
        /// </summary>
        public double FPercentage;
    }

    /// <summary>
    /// This struct store information about email content
    /// </summary>
    public struct MyKidsEmail
    {
        /// <summary>
        /// Email reciepent
        /// </summary>
        public string SendTo;

        /// <summary>
        /// Email Account
        /// </summary>
        public string From;

        /// <summary>
        /// Diplay name of Email account, what is the name dispaly in mailbox
        /// </summary>
        public string FromDisplay;

        /// <summary>
        /// Email subject
        /// </summary>
        public string Subject;

        /// <summary>
        /// Email body
        /// </summary>
        public string Body;
    }

    /// <summary>
    /// The struct holds references to lists and a dictionary, so copying it shares those
    /// collections rather than duplicating them.
    /// </summary>
    public struct MyKidsEmailInfo
    {
        public string SendTo;
        public string From;
        public string FromDisplay;
        public string Subject;
        public string Title;
        public string RecipientName;
        public string UserName;
        public string ReportDuration;
        public List<SiteInfo> SitesAccessed;
        public List<SiteInfo> SitesBlocked;
        public List<CategoryBreakdownInfo> Categories;
        /// <summary>
        /// Keyed by a string and then by alert type; any level can be null, because struct fields
        /// default to null.
        /// </summary>
        public Dictionary<string, Dictionary<AlertType, List<MyKidsAlertInfo>>> AlertsData;
    }

    /// <summary>
    /// Hits defaults to zero and Domain to null in a default-constructed value.
    /// </summary>
    public struct SiteInfo
    {
        public string Domain;
        public int Hits;
    }
}
