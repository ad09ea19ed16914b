/*
 * Sets up a restore feature for the backup stand-alone product. OnStart sets the feature type,
 * product type and entitlement component, then hands off to the RestoreBase start.
 */
namespace Jalvivik.Features
{
    public class RestoreSAFeature : RestoreBase
    {
        /// <summary>
        /// Called when the feature is started.
        /// </summary>
        /// <returns></returns>
        public override bool OnStart(object privateData = null)
        {
            _featureType = ObjectModule.Net.FeatureType.RestoreSAFeature;
            _productType = ObjectModule.Net.ProductType.BackupStandAloneProduct;
            _entitlementComp = ObjectModule.Entitlement.EntitlementComp.CO;

            return base.OnStart(privateData);
        }
    }
}
