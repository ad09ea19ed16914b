/*
 * Binds a product type to its build type and to the JSON file where its entitlement data is
 * cached, and holds an entitlement response for it.
 */
using System.IO;

using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Common;

namespace Jalvivik.ObjectModule.Entitlement
{
    public class EntitlementEntity
    {
        public ProductType      ProductType     = ProductType.UnknownProduct;
        public BuildType        BuildType       = BuildType.Invalid;
        public EntitlementResponse EntResponse  = new EntitlementResponse();
        public string CachedFilePath            = string.Empty;

        public EntitlementEntity(ProductType productType) {
        
            ProductType = productType;
            // Read from the registry once here; GetBuildType falls back to Full when the read or
            // the parse fails.
            BuildType = EntitlementHelper.GetBuildType(ProductType);
            // Only the suite, backup standalone and tuneup standalone get a cache path; any other
            // type keeps an empty CachedFilePath.
            if (productType == ProductType.SuiteProduct) {
            
                CachedFilePath = Path.Combine(Directories.GetDatabasesFolder(), "suite_ent.json");
            
            }else if (ProductType == ProductType.BackupStandAloneProduct) {
            
                CachedFilePath = Path.Combine(Directories.GetDatabasesFolder(), "olb_ent.json");

            }else if (ProductType == ProductType.TuneupStandAloneProduct) {

                CachedFilePath = Path.Combine(Directories.GetDatabasesFolder(), "pctu_ent.json");
            }
        }
    }
}
