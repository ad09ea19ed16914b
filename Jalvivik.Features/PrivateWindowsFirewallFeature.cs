using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using System.Collections.Generic;

namespace Jalvivik.Features
{
    /// <summary>
    /// Private firewall profile feature; the profile handling is inherited from the base class, and this
    /// class only fixes which service hosts it and how it is classified.
    /// </summary>
    public class PrivateWindowsFirewallFeature : WindowsFirewallBaseFeature
    {
        public override bool OnStart(object privateData = null)
        {
            // The hosting-service list names the system firewall service that backs this feature.
            _hostingServices = new List<string> { "MpsSvc" };
            _productType = ProductType.SuiteProduct;
            _featureType = FeatureType.PrivateWindowsFirewallFeature;
            // This class sets its identifiers only in OnStart, so the hosting service and feature
            // type stay unset here until OnStart runs.
            _entitlementComp = EntitlementComp.Unknown;

            return true;
        }
    }
}
