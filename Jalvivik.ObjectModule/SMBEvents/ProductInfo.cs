using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.SMBEvents
{
    /// <summary>
    /// Telemetry record of one product's state, sent to the SMB console; its id is
    /// "&lt;ProductID&gt;_&lt;productType&gt;", so a later record of the same product replaces it.
    /// </summary>
    public class ProductInfo : EventObject
    {
        /// <summary>
        /// Leaves data null.
        /// </summary>
        public ProductInfo() { }

        public ProductInfo(ProductType productType, Dictionary<string, object> report)
        {
            try
            {
                data = new EventContainer(eventTypes.products, productType, String.Format("{0}_{1}", GlobalVar.ProductID, productType));
                if (report != null)
                {
                    foreach (KeyValuePair<string, object> pair in report)
                    {
                        // The indexer is used, so a report key equal to a base attribute such as
                        // "time" or "nodeId" overwrites that attribute instead of throwing as the
                        // other builders do.
                        data.attributes[pair.Key] = pair.Value;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ProductInfo Error - " + e.Message);
            }
        }
    }
}
