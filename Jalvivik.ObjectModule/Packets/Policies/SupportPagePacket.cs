/*
 * Carries a support-page policy as a control-center packet, with the serialized SupportPage stored
 * under the Protocol.ControlCenter.SubTypeValue key. The constructors build an empty or filled
 * packet or load one from JSON. GetSupportPage parses JSON straight to the policy.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.SMB.Policies;

namespace Jalvivik.ObjectModule.Packets.Policies
{
    public class SupportPagePacket : GenericPacket
    {
        public SupportPagePacket()
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeSupportPagePolicy, Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }
        public SupportPagePacket(SupportPage supportPage)
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeSupportPagePolicy, Protocol.ControlCenter.ControlCenterSettingsChannelID);
            // The header is set first, then the setter serializes supportPage into the packet.
            SupportPage = supportPage;
        }
        public SupportPagePacket(string data)
        {
            GetPacket(data);
        }
        public SupportPage SupportPage
        {
            get
            {
                return GetValue(Protocol.ControlCenter.SubTypeValue, "").DeserializeObject<SupportPage>();
            }
            set
            {
                AddValue(Protocol.ControlCenter.SubTypeValue, value.SerializesObject());
            }
        }
        public static SupportPage GetSupportPage(string supportPagePacketJson)
        {
            // This constructor only loads the JSON and does not call Set.
            var packet = new SupportPagePacket(supportPagePacketJson);
            return packet.SupportPage;
        }
    }
}
