/*
 * Keeps a map from kid user category to its default URL category groups, read from the stored text
 * for this packet's subtype when the packet is built. GetDefaultCategories hands out one
 * category's list on request.
 */
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule.WebFiltering;

namespace Jalvivik.ObjectModule.MyKids
{
    public class myKidsCategoriesMapPacket : GenericPacket
    {
        private Dictionary<eMyKidsUserCategory, List<URLCategoryGroupItem>> _defaults = new Dictionary<eMyKidsUserCategory, List<URLCategoryGroupItem>>();

        public myKidsCategoriesMapPacket(string packet)
        {
            GetPacket(packet);
            _defaults = NewtonsoftHelper.DeserializeObject<Dictionary<eMyKidsUserCategory, List<URLCategoryGroupItem>>>(GetStored(subtype), true);
        }
        public List<URLCategoryGroupItem> GetDefaultCategories(eMyKidsUserCategory kidCategory)
        {
            try
            {
                List<URLCategoryGroupItem> list = null;
                _defaults.TryGetValue(kidCategory,out list);
                if (list != null)
                {
                    // The list goes through JSON and back, so the caller gets new objects and
                    // editing them leaves _defaults unchanged. An unknown category, or any
                    // exception, gives null.
                    return NewtonsoftHelper.DeserializeObject<List<URLCategoryGroupItem>>(NewtonsoftHelper.SerializesObject(list), true);
                }
            }
            catch (Exception er)
            {
                Logger.Instance.Error($"myKidsCategoriesMapPacket GetDefaultCategories2 kidCategory:{kidCategory}, Error:{er.Message}");
            }
            return null;
        }
    }
}
