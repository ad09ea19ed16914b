namespace Jalvivik.Features
{
    /// <summary>
    /// Stand-alone tune-up: only its product and feature type differ; the scan, clean, policy and schedule work
    /// is done by TuneupBase, which also sets the entitlement component.
    /// </summary>
    public class TuneupSAFeature : TuneupBase
    {
        public override bool OnStart(object privateData = null)
        {
            // Identifiers must be set before calling the base start, because the base creates the
            // product's default policy and scheduled task from them.
            _productType = ObjectModule.Net.ProductType.TuneupStandAloneProduct;
            _featureType = ObjectModule.Net.FeatureType.TuneupSAFeature;

            // These two identifiers are the only difference from the suite feature, so any other
            // start work belongs in TuneupBase.
            return base.OnStart(privateData);
        }
    }
}
