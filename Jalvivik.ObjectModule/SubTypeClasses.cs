/*
 * Defines packets that carry control-center settings as key/value entries of a GenericPacket, with
 * typed properties that read and write those entries. The parameterless constructors stamp the
 * packet type, subtype and settings channel. The string constructors rebuild a packet from
 * received data through GetPacket. The notification packet holds one level value. One proxy packet
 * stores a whole proxy object encrypted under a single entry, and the other keeps each proxy field
 * under its own key.
 */
using System;

namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// NotificationsLevelPacket is used between WSAControl_UI and WSAService to 
    /// set and get the notifications level
    /// </summary>
    public class NotificationsLevelPacket : GenericPacket
    {
        public NotificationsLevelPacket() : base()
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeNotificationsSetting, Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }

        public NotificationsLevelPacket(string data)
        {
            GetPacket(data);
        }

        public string SliderMode
        {
            get
            {
                return GetValue(Protocol.ControlCenter.NotificationLevel, "");
            }

            set
            {
                AddValue(Protocol.ControlCenter.NotificationLevel, value);
            }
        }
    }

    /// <summary>
    /// WSAProxySettingsPacket is used between WSAControl_UI and WSAService to 
    /// set and get the proxy settings
    /// the values are stored encrypted under a single key
    /// </summary>
    public class WSAProxySettingsPacket : GenericPacket
    {
        public WSAProxySettingsPacket() : base()
        {
            // Uses the same subtype as ProxySettingsPacket, so the subtype alone does not tell the
            // two layouts apart.
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeProxySetting, Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }

        public WSAProxySettingsPacket(string data)
        {
            GetPacket(data);
        }

        public ProxySettingsWSA Proxy
        {
            get
            {
                try
                {
                    // A missing or empty entry gives a default ProxySettingsWSA. So does any
                    // decrypt or parse error, which is logged first.
                    var temp = GetStored("proxySettings");

                    if (String.IsNullOrEmpty(temp))
                    {
                        return new ProxySettingsWSA();
                    }

                    string decryptData = "";
                    Jalvivik.Common.CryptoHelperOnce.DecryptW(temp, out decryptData);
                    return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<ProxySettingsWSA>(System.Text.Encoding.UTF8.GetBytes(decryptData), true, true);
                }
                catch (Exception ex)
                {
                    Jalvivik.Common.Logger.Instance.Error("[PSMQ] - ProxySettingsWSA Get Property Error:" + ex.Message, true);
                }

                return new ProxySettingsWSA();
            }

            set
            {
                try
                {
                    string tmp = "";
                    // The object is serialized to JSON, encrypted and stored as one string, so the
                    // whole setting is replaced at once. Errors are logged, not thrown.
                    Jalvivik.Common.CryptoHelperOnce.EncryptW(Jalvivik.Common.NewtonsoftHelper.SerializesObject(value), out tmp);
                    Store("proxySettings", tmp);
                }
                catch (Exception ex)
                {
                    Jalvivik.Common.Logger.Instance.Error("[PSMQ] - ProxySettingsWSA Set Property Error:" + ex.Message, true);
                }
            }
        }
    }

    /// <summary>
    /// ProxySettingsPacket is used between WSAControl_UI and WSAService to 
    /// set and get the proxy settings
    /// </summary>
    public class ProxySettingsPacket : GenericPacket
    {
        /// <summary>
        /// WSA Proxy optional settings
        /// </summary>
        public enum ProxyType : int
        {
            /// <summary>
            /// These numbers are what is stored under the Type key.
            /// </summary>
            None = 0,
            Auto = 1,
            Custom = 2
        }

        public ProxySettingsPacket() : base()
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeProxySetting, Protocol.ControlCenter.ControlCenterSettingsChannelID);
        }

        public ProxySettingsPacket(string data)
        {
            GetPacket(data);
        }

        public ProxyType Type
        {
            get
            {
                // A missing Type reads as 0, which is None. A stored number outside the enum is
                // cast without a check, so 5 gives an undefined ProxyType.
                return (ProxyType)GetIntValue("Type", 0);
            }

            set
            {
                AddIntValue("Type", (int)value);
            }
        }

        public bool Autheticated
        {
            get
            {
                // Stored under the key Authenticated, which is spelled differently from the
                // property. The key, not the property name, is what gets written.
                return GetBooleanValue("Authenticated", false);
            }

            set
            {
                AddBooleanValue("Authenticated", value);
            }
        }

        public string Server
        {
            get
            {
                return GetValue("Server", "");
            }

            set
            {
                AddValue("Server", value);
            }
        }

        public int Port
        {
            get
            {
                return GetIntValue("Port", 0);
            }

            set
            {
                AddIntValue("Port", value);
            }
        }

        public string UserName
        {
            get
            {
                return GetValue("UserName", "");
            }

            set
            {
                AddValue("UserName", value);
            }
        }

        public string Password
        {
            get
            {
                // Unlike the other fields, the password goes through GetDecryptedStringValue and
                // AddEncryptedStringValue rather than the plain value helpers.
                return GetDecryptedStringValue("Password");
            }

            set
            {
                AddEncryptedStringValue("Password", value);
            }
        }
    }
}
