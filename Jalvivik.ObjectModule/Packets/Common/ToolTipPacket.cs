using Jalvivik.Common;
using System;

namespace Jalvivik.ObjectModule.Packets.Common
{
    /// <summary>
    /// Asks the service for the tooltip of an ID, carries the answer back, and carries the user's
    /// "don't show next time" choice. The tooltips themselves are kept in the registry under the
    /// product key, one JSON value per ID.
    /// </summary>
    public class ToolTipPacket : GenericPacket
    {
        /// <summary>
        /// Sent as an integer under "ToolTipID"; 0 matches no member and is what ID returns when
        /// the key is absent.
        /// </summary>
        public enum ToolTipID
        {
            Home = 1,
            UpgradeMessage = 2
        }

        public class ToolTip
        {
            /// <summary>
            /// Rebuilt on each access, so it follows the current GlobalVar.ProductRootKey.
            /// </summary>
            public static string ToolTipsRootKey { get { return GlobalVar.ProductRootKey + @"\ToolTips"; } }

            public ToolTipID ID { get; set; }
            public bool Enabled { get; set; }
            public int DurationInDays { get; set; }
            public string Title { get; set; }
            public string Message { get; set; }
            public string Action { get; set; }
            public string ActionText { get; set; }
            public string ButtonName { get; set; }
            public bool ShowDontShowNextTimeCheckBox { get; set; }
            public string DontShowNextTimeCheckBoxName { get; set; }
            public bool DontShowNextTimeCheckBoxSelectedByDefault { get; set; }

            /// <summary>
            /// Stores the tooltip; an existing one of the same ID is kept unless overwrite is set.
            /// </summary>
            public static bool Add(ToolTip toolTip, bool overwrite)
            {
                try
                {
                    // Load also returns null for unreadable JSON, so a corrupt entry is replaced
                    // even when overwrite is false.
                    if (!overwrite && Load(toolTip.ID) != null)
                    {
                        return false;
                    }
                    // The value name is the member name, such as "Home", not its number; renaming
                    // a member leaves its stored entry unreachable.
                    return RegHelper.SetValue(ToolTipsRootKey, toolTip.ID.ToString(), NewtonsoftHelper.SerializesObject(toolTip));
                }
                catch (Exception ex)
                {
                    // A null toolTip throws on toolTip.ID and also ends here, giving false.
                    Logger.Instance.Error("Error - " + ex.Message);
                }
                return false;
            }

            /// <summary>
            /// The stored tooltip of the ID, or null.
            /// </summary>
            public static ToolTip Load(ToolTipID id)
            {
                try
                {
                    string json = RegHelper.GetValue(ToolTipsRootKey, id.ToString(), "");
                    if (!string.IsNullOrEmpty(json))
                    {
                        return NewtonsoftHelper.DeserializeObject<ToolTip>(json);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Error - " + ex.Message);
                }
                return null;
            }

            /// <summary>
            /// Turns the stored tooltip on or off; false when there is none.
            /// </summary>
            public static bool Update(ToolTipID id, bool enabled)
            {
                ToolTip toolTip = Load(id);
                if (toolTip == null)
                {
                    return false;
                }
                toolTip.Enabled = enabled;
                // Writes the whole reloaded tooltip back with only Enabled changed; false from Add
                // means nothing was stored.
                return Add(toolTip, true);
            }
        }

        public ToolTipPacket()
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeToolTip, Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }

        public ToolTipPacket(ToolTipID id) : this()
        {
            AddIntValue("ToolTipID", (int)id);
        }

        public ToolTipID ID
        {
            get { return (ToolTipID)GetIntValue("ToolTipID", 0); }
        }

        /// <summary>
        /// The tooltip the service answered with; null when there is none to show.
        /// </summary>
        public ToolTip Tooltip
        {
            get
            {
                string json = GetValue(Protocol.ToolTip, "");
                return string.IsNullOrEmpty(json) ? null : NewtonsoftHelper.DeserializeObject<ToolTip>(json);
            }
            // Null is stored as an empty string, which the getter turns back into null.
            set { AddValue(Protocol.ToolTip, value == null ? "" : NewtonsoftHelper.SerializesObject(value)); }
        }

        public bool DontShowNextTime
        {
            get { return GetBooleanValue("DontShowNextTime", false); }
            set { AddBooleanValue("DontShowNextTime", value); }
        }
    }
}
