namespace Jalvivik.Features
{
    /// <summary>
    /// Suite tune-up: only its product and feature type differ; the scan, clean, policy and schedule work
    /// is done by TuneupBase, which also sets the entitlement component.
    /// </summary>
    public class TuneupFeature : TuneupBase
    {
        public override bool OnStart(object privateData = null)
        {
            // Identifiers must be set before calling the base start, because the base creates the
            // product's default policy and scheduled task from them.
            _productType = ObjectModule.Net.ProductType.SuiteProduct;
            _featureType = ObjectModule.Net.FeatureType.TuneupFeature;

            // The base start's result is returned unchanged, so a failed base start also reports
            // failure for the suite tune-up feature.
            return base.OnStart(privateData);
        }
    }
}
