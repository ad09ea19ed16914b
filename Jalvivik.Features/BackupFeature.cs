namespace Jalvivik.Features
{
    using Jalvivik.ObjectModule.Entitlement;
    using Jalvivik.ObjectModule.Net;

    /// <summary>
    /// Suite backup: only its product, feature type and entitlement component differ; all other
    /// work is done by BackupBase.
    /// </summary>
    public class BackupFeature : BackupBase
    {
        /// <summary>
        /// Assigned before the base call so everything BackupBase.OnStart does already sees the
        /// suite product values.
        /// </summary>
        public override bool OnStart(object privateData = null)
        {
            _productType = ProductType.SuiteProduct;
            _featureType = FeatureType.BackupFeature;
            _entitlementComp = EntitlementComp.CO;
            return base.OnStart(privateData);
        }
    }
}
