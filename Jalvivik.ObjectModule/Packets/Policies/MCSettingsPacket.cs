/*
 * Holds control-center settings as packet values, with each property mapped to a key and given a
 * default for reading. A helper picks where the settings file lives for a product type. New
 * instances get the settings subtype and channel, while the string constructor loads received data
 * instead.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Dashboards;
using Jalvivik.ObjectModule.Net;
using System.Collections.Generic;
using System.IO;

namespace Jalvivik.ObjectModule.Packets.Policies
{
    public class MCSettingsPacket : GenericPacket
    {
        /// <summary>
        /// Fallback timeout in minutes, used both when the value is missing and when it is zero.
        /// </summary>
        private readonly int _defaultTimeOutMinutes = 20;

        public MCSettingsPacket()
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypMCSettings, Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }
        public MCSettingsPacket(string data)
        {
            GetPacket(data);
        }
        /// <summary>
        /// The same file name sits in a different folder per product type; any other product type
        /// returns an empty string rather than a path.
        /// </summary>
        public static string MCSettingsFilePath(ProductType productType)
        {
            if (productType == ProductType.SuiteProduct)
                return Path.Combine(Directories.GetDatabasesFolder(), @"MCSettings.json");
            else if (productType == ProductType.TuneupStandAloneProduct)
                return Path.Combine(Directories.GetTuneupDatabaseFolder(), @"MCSettings.json");
            else if (productType == ProductType.BackupStandAloneProduct)
                return Path.Combine(Directories.GetBackupDatabaseFolder(), @"MCSettings.json");
            else
                return "";
        }
        public bool RestrictAMConfig
        {
            get
            {
                return GetBooleanValue("RestrictAMConfig", false);
            }
            set
            {
                AddBooleanValue("RestrictAMConfig", value);
            }
        }
        public bool RestrictDevicesAccess
        {
            get
            {
                return GetBooleanValue("RestrictDevicesAccess", false);
            }
            set
            {
                AddBooleanValue("RestrictDevicesAccess", value);
            }
        }

        public int MCLoggedTimeoutIntevalMinutes
        {
            get
            {
                // Stored under the key RestrictUIConfigAccess, and zero maps to 20 on both sides.
                // Setting 0 stores 20, and a stored 0 or a missing value reads back as 20. Setting
                // 45 stores and reads 45.
                if (this.GetIntValue("RestrictUIConfigAccess", _defaultTimeOutMinutes) == 0)
                    return _defaultTimeOutMinutes;
                return this.GetIntValue("RestrictUIConfigAccess", _defaultTimeOutMinutes);
            }
            set
            {
                AddIntValue("RestrictUIConfigAccess", value == 0 ? _defaultTimeOutMinutes : value);
            }
        }
        public List<DashboardItem> DashboardItems
        {
            get
            {
                 // The list is kept as one serialized JSON string under DashboardItems.
                 return GetValue("DashboardItems", "").DeserializeObject<List<DashboardItem>>();
            }
            set
            {
                AddValue("DashboardItems", value.SerializesObject());
                
            }
        }
        public int NumberOfUserDashboards
        {
            get
            {
                // Defaults to 2 when unset.
                return this.GetIntValue("NumberOfUserDashboards", 2);
            }
            set
            {
                AddIntValue("NumberOfUserDashboards", value);
            }
        }

        public bool SupportUserDashboards
        {
            get
            {
                return GetBooleanValue("SupportUserDashboards", false);
            }
            set
            {
                AddBooleanValue("SupportUserDashboards", value);
            }
        }

        public QurantineViewMode QurantineViewMode
        {
            get
            {
                // Stored as the enum's integer; an unset value reads as 1 cast to
                // QurantineViewMode.
                return (QurantineViewMode)this.GetIntValue("QurantineViewMode", 1);
            }
            set
            {
                AddIntValue("QurantineViewMode", (int)value);
            }
        }

    }
}
