/*
 * Turns web-filtering category groups into JSON objects, looking up name and description through
 * the resource manager with an empty-string default. The extension method serves any category
 * group and uses its own enabled field. Consumer groups instead take enabled from one of three age
 * flags, chosen by the user category, and can leave the description blank.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using Jalvivik.ObjectModule.BrightCloud;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.WebFiltering;

namespace Jalvivik.ObjectModule.BrightCloud
{
    public static class URLCategoryGroupItemExtensions
    {
        /// <summary>
        /// A no-argument call such as item.ToJObject() also lands here for a ConsumerGroupItem,
        /// because its instance overload needs a user category; that output uses the inherited
        /// enabled field, not the age flags.
        /// </summary>
        public static JObject ToJObject(this URLCategoryGroupItem item)
        {
            return new JObject()
            {
                new JProperty("name", ResourceMgr.Instance.GetStringValue(item.name,"")),
                new JProperty("enabled", item.enabled),
                new JProperty("visible", item.visible),
                new JProperty("description", ResourceMgr.Instance.GetStringValue(item.description,"")),
                new JProperty("color", item.color),
                new JProperty("categories", item.categories),
            };
        }
    }

    [DataContract, Serializable]
    public class ConsumerGroupItem : WebFiltering.URLCategoryGroupItem
    {
        /// <summary>
        /// Per-age switches kept by data contract serialization; ToJObject reports exactly one of
        /// them as enabled.
        /// </summary>
        [DataMember]
        public bool EnabledForKid;
        [DataMember]
        public bool EnabledForTeenager;
        [DataMember]
        public bool EnabledForAdult;

        public JObject ToJObject(eMyKidsUserCategory userCategory, bool addDescription = true)
        {
            bool enabled;
            switch (userCategory)
            {
                // The unknown category and any unlisted value both mark the group disabled.
                case eMyKidsUserCategory.eMyKidsUserCategory_Unkown:
                    enabled = false;
                    break;
                case eMyKidsUserCategory.eMyKidsUserCategory_Kid:
                    enabled = EnabledForKid;
                    break;
                case eMyKidsUserCategory.eMyKidsUserCategory_Teen:
                    enabled = EnabledForTeenager;
                    break;
                case eMyKidsUserCategory.eMyKidsUserCategory_Adult:
                    enabled = EnabledForAdult;
                    break;
                default:
                    enabled = false;
                    break;
            }

            // With addDescription false, the description key is still written but holds an empty
            // string, so readers always find the same keys.
            return new JObject()
            {
                new JProperty("name", ResourceMgr.Instance.GetStringValue(name,"")),
                new JProperty("color", color),
                new JProperty("enabled", enabled),
                new JProperty("visible", visible),
                new JProperty("description", addDescription ? ResourceMgr.Instance.GetStringValue(description,"") : ""),
                new JProperty("categories", categories),
            };
        }
    }
}
