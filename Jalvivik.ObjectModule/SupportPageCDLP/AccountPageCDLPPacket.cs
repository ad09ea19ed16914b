/*
 * Wraps an AccountPageData in a generic packet marked as the account page policy on the
 * control-center settings channel. The page is held as JSON under SubTypeValue: every assignment
 * serializes it and every read deserializes the stored text, so edits to a read object reach the
 * packet only when assigned back.
 */
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.SupportPageCDLP
{
    /// <summary>
    /// Carries the account page from the service to the console, serialized under SubTypeValue.
    /// </summary>
    public class AccountPageCDLPPacket : GenericPacket
    {
        public AccountPageCDLPPacket()
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeAccountPagePolicy, Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }

        public AccountPageCDLPPacket(AccountPageData accountPage) : this()
        {
            AccountPage = accountPage;
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, so type, subtype and channel come from
        /// the parsed data rather than from Set.
        /// </summary>
        public AccountPageCDLPPacket(string data)
        {
            GetPacket(data);
        }

        public AccountPageData AccountPage
        {
            get { return NewtonsoftHelper.DeserializeObject<AccountPageData>(GetValue(Protocol.ControlCenter.SubTypeValue, "")); }
            set { AddValue(Protocol.ControlCenter.SubTypeValue, NewtonsoftHelper.SerializesObject(value)); }
        }
    }
}
