using System.Collections.Generic;

namespace Jalvivik.ObjectModule.SupportPageCDLP
{
    /// <summary>
    /// What the support page shows: product name and version, the help links per entitled feature
    /// and the general links (help, terms, privacy).
    /// </summary>
    public class SupportPageCDLP
    {
        public string AboutProductName { get; set; } = string.Empty;
        public string ProductVersion { get; set; } = string.Empty;
        public string CopyRightText { get; set; } = string.Empty;
        public string KeyCode { get; set; } = string.Empty;
        public FeatureSupportProperties GeneralHelp { get; set; } = new FeatureSupportProperties();
        public FeatureSupportProperties TermsAndConditions { get; set; } = new FeatureSupportProperties();
        public FeatureSupportProperties PrivatePolicy { get; set; } = new FeatureSupportProperties();
        public List<FeatureSupportProperties> Features { get; set; } = new List<FeatureSupportProperties>();
    }
}
