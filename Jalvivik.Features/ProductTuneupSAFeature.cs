using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SMB.Policies;

namespace Jalvivik.Features
{
    /// <summary>
    /// Product-wide feature of the stand-alone tune-up product: support and account pages, proxy and console
    /// settings, product update and licence changes. All of that is done as for the stand-alone
    /// backup product; only the product, feature type and entitlement component differ.
    /// </summary>
    public class ProductTuneupSAFeature : ProductBackupSAFeature
    {
        /// <summary>
        /// The three fields are assigned before GenerateDefault, because the default policy is
        /// built for _productType. Start always reports success here and ignores privateData.
        /// </summary>
        public override bool OnStart(object privateData = null)
        {
            _productType = ProductType.TuneupStandAloneProduct;
            _featureType = FeatureType.ProductTuneupFeature;
            _entitlementComp = EntitlementComp.PT;

            // Default support-page policy is generated at start, so later support-page requests
            // have data to build from.
            SupportPagePolicy.GenerateDefault(_productType);

            return true;
        }
    }
}
