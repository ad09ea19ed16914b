/*
 * Wraps a SupportPageCDLP in a generic packet marked as the support page policy on the
 * control-center settings channel. The page is held as JSON under SubTypeValue: every assignment
 * serializes it and every read deserializes the stored text, so edits to a read object reach the
 * packet only when assigned back.
 */
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.SupportPageCDLP
{
    /// <summary>
    /// Carries the support page from the service to the console, serialized under SubTypeValue.
    /// </summary>
    public class SupportPageCDLPPacket : GenericPacket
    {
        public SupportPageCDLPPacket()
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeSupportPagePolicy, Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }

        public SupportPageCDLPPacket(SupportPageCDLP supportPage) : this()
        {
            SupportPage = supportPage;
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, so type, subtype and channel come from
        /// the parsed data rather than from Set.
        /// </summary>
        public SupportPageCDLPPacket(string data)
        {
            GetPacket(data);
        }

        public SupportPageCDLP SupportPage
        {
            get { return NewtonsoftHelper.DeserializeObject<SupportPageCDLP>(GetValue(Protocol.ControlCenter.SubTypeValue, "")); }
            set { AddValue(Protocol.ControlCenter.SubTypeValue, NewtonsoftHelper.SerializesObject(value)); }
        }
    }
}
