/*
 * Runs backup as the stand-alone product: OnStart sets the stand-alone product type, backup
 * feature type and CO entitlement component, then leaves the rest of start-up to BackupBase.
 */
namespace Jalvivik.Features
{
    using Jalvivik.ObjectModule;
    using Jalvivik.ObjectModule.Entitlement;
    using Jalvivik.ObjectModule.Features;
    using Jalvivik.ObjectModule.Net;

    public class BackupSAFeature : BackupBase
    {
        public override bool OnStart(object privateData = null)
        {
            _productType = ProductType.BackupStandAloneProduct;
            _featureType = FeatureType.BackupFeature;
            _entitlementComp = EntitlementComp.CO;
            return base.OnStart(privateData);
        }
    }
}
