namespace Jalvivik.Features
{
    /// <summary>
    /// Restore feature tied to the same suite backup product and entitlement component as the
    /// suite backup feature.
    /// </summary>
    public class RestoreFeature : RestoreBase
    {
        public override bool OnStart(object privateData = null)
        {
            // Identifiers must be set before calling the base start, because the base relies on them.
            _featureType = ObjectModule.Net.FeatureType.RestoreFeature;
            _productType = ObjectModule.Net.ProductType.SuiteProduct;
            // Same entitlement component CO as the standalone restore feature; the two differ only
            // in feature type and product type.
            _entitlementComp = ObjectModule.Entitlement.EntitlementComp.CO;

            return base.OnStart(privateData);
        }
    }
}
