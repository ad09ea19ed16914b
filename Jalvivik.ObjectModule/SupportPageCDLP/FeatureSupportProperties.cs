using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule.SupportPageCDLP
{
    /// <summary>
    /// One link of the support and account pages: the text shown and where it leads, and, for the
    /// feature links, the feature it belongs to.
    /// </summary>
    public class FeatureSupportProperties
    {
        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        /// <summary>
        /// The general links leave this at the enum's default value. Only the links from
        /// GetFeaturesSupportProperties set it.
        /// </summary>
        public FeatureType FeatureType { get; set; }

        public FeatureSupportProperties()
        {
        }

        public FeatureSupportProperties(string name, string url)
        {
            Name = name;
            URL = url;
        }
    }
}
