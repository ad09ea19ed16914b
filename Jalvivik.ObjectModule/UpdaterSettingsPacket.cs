/*
 * Packet for the update scheduler settings. The parameterless constructor addresses it to the
 * control center settings channel with the scheduler-settings subtype. The string constructor
 * loads an existing packet through GetPacket.
 */
namespace Jalvivik.ObjectModule
{
    public class UpdaterSettingsPacket : GenericPacket
    {
        public UpdaterSettingsPacket()
            : base()
        {
            this.Set(Protocol.ControlCenter.Type,
                     Protocol.ControlCenter.SubTypeUpdateSchedulerSettings,
                     Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }

        /// <summary>
        /// Takes its addressing from data instead of calling Set.
        /// </summary>
        public UpdaterSettingsPacket(string data)
        {
            this.GetPacket(data);
        }

        public string UpdateStatus
        {
            get
            {
                return this.GetValue(Protocol.ControlCenter.UpdaterStatus, "");
            }
            set
            {
                this.AddValue(Protocol.ControlCenter.UpdaterStatus, value);
            }
        }

        /// <summary>
        /// The interval is kept as a string, so callers parse the minutes themselves; an absent key
        /// reads as empty.
        /// </summary>
        public string IntervalMin
        {
            get
            {
                return this.GetValue(Protocol.ControlCenter.UpdaterIntervalMinutes, "");
            }
            set
            {
                this.AddValue(Protocol.ControlCenter.UpdaterIntervalMinutes, value);
            }
        }
    }
}
