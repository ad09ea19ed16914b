/*
 * Holds the products an account is entitled to and which type is current; lookups by ProductType
 * return the first match, or null when none matches.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ObjectModule.Net
{
    public class Products
    {
        public List<Product> EntitledProducts = new List<Product>();
        public ProductType CurrentProductType;

        [JsonIgnore]
        public Product CurrentProduct { get { return (from x in EntitledProducts where x.ProductType == CurrentProductType select x).FirstOrDefault(); } }
        public Product GetProduct(ProductType productType) { return EntitledProducts.Where(x => x.ProductType == productType).FirstOrDefault(); }

        public bool IsInstalled(ProductType productType)
        {
            Product prod = GetProduct(productType);

            // A product that is absent, or whose IsInstalled is unset, counts as not installed.
            if (null != prod && prod.IsInstalled.HasValue && prod.IsInstalled.Value)
            {
                return true;
            }

            return false;
        }
    }
}
