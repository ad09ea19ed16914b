using System.Collections.Generic;

namespace Jalvivik.ObjectModule.SupportPageCDLP
{
    /// <summary>
    /// What the support page shows: product name and version, the help links per entitled feature
    /// and the general links (help, terms, privacy). The brand compiler (JalvivikUtilityEx.BrandCompiler) fills
    /// the brand tokens of this file, so the brand site address is kept here.
    /// </summary>
    public class SupportPageCDLP
    {
        /// <summary>
        /// Every path is appended starting with "/", for example "/eula". The address must
        /// therefore not end in a slash.
        /// </summary>
        public static string BrandSiteUrl = "https://{BRAND_SITE_URL}";

        /// <summary>
        /// The defaults are non-null, so a page whose building stopped early still serializes with
        /// empty values.
        /// </summary>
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
