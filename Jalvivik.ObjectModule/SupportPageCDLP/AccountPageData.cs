using System.Collections.Generic;

namespace Jalvivik.ObjectModule.SupportPageCDLP
{
    /// <summary>
    /// What the account page shows: the subscription and its licence lines, the key code and the
    /// link to manage the subscription online.
    /// </summary>
    public class AccountPageData
    {
        public string FullSubscriptionName { get; set; } = string.Empty;
        public string ProductVersion { get; set; } = string.Empty;
        public string KeyCode { get; set; } = string.Empty;
        /// <summary>
        /// BuildTheAccountPage sets this to true only when it was given a product.
        /// </summary>
        public bool SupportKeySwitch { get; set; }
        public List<ReportLine> SubscriptionReport { get; set; } = new List<ReportLine>();
        /// <summary>
        /// BuildTheAccountPage never fills this list, so it stays empty on pages built there.
        /// </summary>
        public List<ReportLine> AccountCapabilites { get; set; } = new List<ReportLine>();
        public FeatureSupportProperties ManageSubscriptionOnline { get; set; } = new FeatureSupportProperties();
    }
}
