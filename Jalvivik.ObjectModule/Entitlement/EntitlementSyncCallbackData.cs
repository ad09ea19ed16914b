/*
 * Tells which product's entitlement sync finished and whether it succeeded.
 */
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule.Entitlement
{
    public class EntitlementSyncCallbackData
    {
        public ProductType ProductType = ProductType.UnknownProduct;
        public bool Success = false;
    }
}
