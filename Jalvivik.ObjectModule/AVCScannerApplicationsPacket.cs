/*
 * Builds a packet that carries a list of application items on the AV policies channel, and parses
 * such a list back out of received packet data. ToJson stores the serialized list under the
 * packet's subtype before base serialization.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.ApplicationControl;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule
{
    public class AVCScannerApplicationsPacket : GenericPacket
    {
        private List<ApplicationItem> _items;

        public AVCScannerApplicationsPacket(string subType, List<ApplicationItem> items) : base()
        {
            this.Set(Protocol.AVScanner.PGAType, subType, Protocol.AVScanner.AVPoliciesChannelID);
            _items = items;
        }

        public static List<ApplicationItem> GetApplications(string data)
        {
            List<ApplicationItem> _tempScanExclusions = new List<ApplicationItem>();

            try
            {
                // Reads the entry stored under the allow-list subtype, whatever subtype the packet
                // was built with. Any parse failure is logged and an empty list is returned.
                _tempScanExclusions = NewtonsoftHelper.DeserializeObject<List<ApplicationItem>>(GenericPacket.GetStored(Protocol.AVScanner.SubTypeAVCAllowList, data), true, false);
            }
            catch (System.Exception _error)
            {
                Logger.Instance.Error("Error - " + _error.Message, false);
            }

            return _tempScanExclusions;
        }

        public string ToJson()
        {
            this.Store(subtype, NewtonsoftHelper.SerializesObject(_items));

            return base.ToJson();
        }
    }
}
