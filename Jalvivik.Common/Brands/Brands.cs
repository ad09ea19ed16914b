using System;
using System.Collections.Generic;

namespace Jalvivik.Common.Brands
{
    /// <summary>The brands the suite ships under; the installed one is the Brand value of the product's key.</summary>
    public static class Brands
    {
        public const string NordeVik = "NordeVik";
        public const string Belnetia = "Belnetia";
        public const string BraviFen = "BraviFen";

        /// <summary>
        /// A new list is built on every read, so callers may change it. The installed brand
        /// constant always comes first.
        /// </summary>
        public static List<string> GetAllBrands => new List<string> { GlobalVar.BRAND_NAME, NordeVik, Belnetia, BraviFen };

        public static bool IsBrand(string brand)
        {
            // BRAND_NAME is passed as the default, so when no Brand value is stored,
            // IsBrand(BRAND_NAME) is true.
            return RegHelper.GetValue(GlobalVar.ProductRootKey, GlobalVar.BrandRegVal, GlobalVar.BRAND_NAME)
                .Equals(brand, StringComparison.OrdinalIgnoreCase);
        }
    }
}
