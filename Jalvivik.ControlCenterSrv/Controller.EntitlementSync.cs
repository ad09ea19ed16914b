using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Entitlement;
using System;

namespace Jalvivik.ControlCenterSrv
{
    public partial class Controller : IBaseProduct
    {
        #region EntitlementMgr event handlers

        /// <summary>
        /// Raised on a pool thread after every entitlement sync. After a successful sync the
        /// renewal notices that no longer apply are removed; the features refresh themselves
        /// through their own handler in FeaturesService.
        /// </summary>
        private void EntitlementMgr__onEntitlementSync(object sender, object data)
        {
            try
            {
                // Any other payload type gives null here. The sync is still logged, with blank
                // product and success, but no notice is deleted.
                var syncData = data as EntitlementSyncCallbackData;
                Logger.Instance.Trace(string.Format("Controller EntitlementMgr__onEntitlementSync - sender:{0}, product:{1}, success:{2}",
                    sender, syncData?.ProductType, syncData?.Success));
                if (syncData != null && syncData.Success)
                {
                    // The sender is appended to the tag, so the delete's log lines show which sync
                    // caused them.
                    DeleteUITrayModalRenewIPMs("EntitlementMgr__onEntitlementSync(" + sender + ")");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("EntitlementMgr__onEntitlementSync Error - " + ex.Message);
            }
        }

        #endregion
    }
}
