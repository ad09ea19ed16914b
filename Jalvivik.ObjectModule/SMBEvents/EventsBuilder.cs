/*
 * Builds event objects whose data is an EventContainer holding a type name, an id and an attribute
 * dictionary. The full EventContainer constructor fills the common attributes: customer, node,
 * product and suite tag when the product is known, and a time. Each event subclass then adds its
 * own attributes and any caller report entries. WebFilteringExportEvent gets a fresh GUID id,
 * while EntitlementInfo and FeatureInfo derive repeatable ids from the product id.
 * GetValueSeverityObjAttribute pairs a value with a severity code in a small dictionary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using System.Runtime.Serialization.Json;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule.SMBEvents
{
    public class WebFilteringExportEvent : EventObject
    {
        /// <summary>
        /// Leaves data null.
        /// </summary>
        public WebFilteringExportEvent() { }

        /// <summary>
        /// Report entries are added after the common attributes. A report key already present, such
        /// as "time" or "nodeId", throws and is logged, and the event keeps the attributes added
        /// before it.
        /// </summary>
        public WebFilteringExportEvent(ProductType productType, Dictionary<string, object> report)
        {
            try
            {
                data = new EventContainer(eventTypes.webFilteringEvents, productType, Guid.NewGuid().ToString());
                if (report != null)
                {
                    foreach (KeyValuePair<string, object> pair in report)
                    {
                        data.attributes.Add(pair.Key, pair.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("WebFilteringExportEvent Build Error - " + e.Message);
            }
        }
    }

    public class EntitlementInfo : EventObject
    {
        /// <summary>
        /// The id joins the product id and product type with an underscore, "P_T" for product id P
        /// and type T. Every entitlement event for the same product type therefore reuses one id.
        /// </summary>
        public EntitlementInfo(ProductType productType, Dictionary<string, object> report)
        {
            try
            {
                data = new EventContainer(eventTypes.entitlements, productType, String.Format("{0}_{1}", GlobalVar.ProductID, productType));
                if (report != null)
                {
                    foreach (KeyValuePair<string, object> pair in report)
                    {
                        data.attributes.Add(pair.Key, pair.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("EntitlementInfo Error - " + e.Message);
            }
        }
    }

    public class EventsBuilder
    {
        /// <summary>
        /// Accepts only string, int, long and bool keys. The value keeps its own type, and the
        /// severity is stored as its integer value in text, so a severity whose underlying value is
        /// 2 becomes "2". Any other type, such as double, is logged and returns null.
        /// </summary>
        public static Dictionary<string, object> GetValueSeverityObjAttribute<T>(T key, ReportSeverity value)
        {
            try
            {
                if (typeof(T) == typeof(string))
                {
                    return new Dictionary<string, object>()
                    {
                        {"value", (string)(object)key},
                        {"severity", ((int)value).ToString()}
                    };
                }
                else if (typeof(T) == typeof(int))
                {
                    return new Dictionary<string, object>()
                    {
                        {"value", (int)(object)key},
                        {"severity", ((int)value).ToString()}
                    };
                }
                else if (typeof(T) == typeof(long))
                {
                    return new Dictionary<string, object>()
                    {
                        {"value", (long)(object)key},
                        {"severity", ((int)value).ToString()}
                    };
                }
                else if (typeof(T) == typeof(bool))
                {
                    return new Dictionary<string, object>()
                    {
                        {"value", (bool)(object)key},
                        {"severity", ((int)value).ToString()}
                    };
                }

                throw new ArgumentException("Unsupported Type.");
            }
            catch (Exception e)
            {
                Logger.Instance.Error(String.Format("EventsBuilder GetValueSeverityObjAttribute key:{0}, value:{1} ,Error - {2}", key, value, e.Message));
            }
            return null;
        }
    }
    #region Message Format

    /// <summary>
    /// Envelope shared by every event: type is the enum name, and attributes collects all event
    /// data.
    /// </summary>
    public class EventContainer
    {
        public string id;
        public string type;
        public Dictionary<string, object> attributes = new Dictionary<string, object>();

        /// <summary>
        /// Id falls back to the product id when null. Attributes go in the order customerId (always
        /// null), nodeId, productType and suiteTag (skipped for UnknownProduct), then time. An
        /// exception part way leaves the earlier entries in place.
        /// </summary>
        public EventContainer(eventTypes eventType, ProductType productType, string Id)
        {
            try
            {

                type = eventType.ToString();
                id = (Id != null) ? Id : GlobalVar.ProductID;
                attributes.Add("customerId", null);
                attributes.Add("nodeId", GlobalVar.ProductID);

                if (productType != ProductType.UnknownProduct)
                {
                    attributes.Add("productType", productType);
                    attributes.Add("suiteTag", Jalvivik.ObjectModule.Common.OMCommon.ProductTypeToSuiteTag(productType));
                    
                }

                // The current local time is passed through GetRoundtripUTCTime.
                attributes.Add("time", CommonHelper.GetRoundtripUTCTime(DateTime.Now));
            }
            catch (Exception e)
            {
                Logger.Instance.Error(String.Format("EventContainer Constructor eventType:{0}, productType:{1}, Id:{2}, Error - {3}", eventType, productType, Id, e.Message));
            }

        }

        /// <summary>
        /// Sets only type and id; attributes stays empty.
        /// </summary>
        public EventContainer(eventTypes eventType, string Id)
        {
            type = eventType.ToString();
            id = (Id != null) ? Id : GlobalVar.ProductID;
        }
        public EventContainer(){}

    }

    /// <summary>
    /// Base for all events; data stays null unless a derived constructor sets it.
    /// </summary>
    public class EventObject
    {
        public EventContainer data;
    }

    public class FeatureInfo : EventObject
    {
        public FeatureInfo(ProductType productType, FeatureType featureType, Dictionary<string, object> report)
        {
            try
            {
                // The id appends product type and feature type with no separator between them,
                // "P_TF" for product id P, type T and feature F. featureType is added before the
                // report, so a report key named featureType throws.
                data = new EventContainer(eventTypes.features, productType, String.Format("{0}_{1}{2}", GlobalVar.ProductID, productType, featureType));
                data.attributes.Add("featureType", featureType);
                if (report != null)
                {
                    foreach (KeyValuePair<string, object> pair in report)
                    {
                        data.attributes.Add(pair.Key, pair.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeatureInfo Error - " + e.Message);
            }
        }
    }
    #endregion
}
