using Jalvivik.Common;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// One product the suite is entitled to, as the service reports it (Products.EntitledProducts).
    /// </summary>
    public class Product
    {
        public ProductType ProductType { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new Product never has null here; deserialized input can
        /// still set it to null.
        /// </summary>
        public List<FeatureType> EntitledFeatures { get; set; } = new List<FeatureType>();

        public bool IsSmb { get; set; }

        /// <summary>
        /// Null when not known; Products.IsInstalled counts only true.
        /// </summary>
        public bool? IsInstalled { get; set; }

        public string BrandName { get; set; }

        public string ProductName { get; set; }

        public string Description { get; set; }

        public SuiteTypeTag SuiteTag { get; set; }

        public string Keycode { get; set; }
    }
}
