/*
 * Wraps a notification-center snapshot in a control-center packet. The parameterless constructor
 * sets the type, the snapshot subtype and the settings channel, and the string constructor loads
 * an incoming packet. The snapshot itself is kept as serialized JSON.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.NotificationCenter;

namespace Jalvivik.ObjectModule.Packets.NotificationCenter
{

    public class NotificationCenterPacket : GenericPacket
    {
        public NotificationCenterPacket()
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeNotificationsSnapshot, Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }
        public NotificationCenterPacket(string packet)
        {
            GetPacket(packet);
        }

        public NotificationCenterSnapshot NotificationCenterSnapshot
        {
            get
            {
                // Uses GetStored/Store rather than GetValue/AddValue for this key.
                return this.GetStored("NotificationCenterSnapshot").DeserializeObject<NotificationCenterSnapshot>();
            }
            set
            {
                Store("NotificationCenterSnapshot", value.SerializesObject());
            }
        }
    }
}
