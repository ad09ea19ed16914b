/*
 * Holds proxy configuration as typed get/set pairs over the BaseSettings key store, with the
 * password going through the encrypted-string helpers. GenerateDefault writes a no-proxy baseline.
 * The packet constructor loads values from a GenericPacket through PacketToBase. Ready and the
 * config file path are plain fields kept outside that key store.
 */
using System;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
    public class ProxySettings : BaseSettings
    {
        /// <summary>
        /// Plain fields, not keys, so GenerateDefault and the Set/Get methods never touch them.
        /// </summary>
        private bool _ready;
        private string _proxyConfigFilePath = string.Empty;

        public string ProxyConfigFilePath
        {
            get { return _proxyConfigFilePath; }
            set { _proxyConfigFilePath = value; }
        }

        public bool Ready
        {
            get { return _ready; }
            set { _ready = value; }
        }

        public ProxySettings() : base(false)
        {
            this.Close();
        }

        public ProxySettings(GenericPacket packet) : base(false)
        {
            this.PacketToBase(packet);
        }

        /// <summary>
        /// Sets every key to the no-proxy baseline: type None, not authenticated, empty server and
        /// credentials, and port 80.
        /// </summary>
        public void GenerateDefault()
        {
            this.SetType(ProxyType.None);
            this.SetAuthenticated(false);
            this.SetServer("");
            this.SetPort(80);
            this.SetUserName("");
            this.SetPassword("");
        }

        public ProxyType GetProxyType()
        {
            // A stored -1 is mapped to None. Any other value is cast without a range check,
            // because a C# enum cast does not validate, so a stored 5 would come back as an
            // undefined ProxyType.
            int ret = this.GetIntValue("Type", (int)ProxyType.None);
            if (ret != -1)
                return ((ProxyType)ret);
            else
                return ProxyType.None;
        }

        public bool SetType(ProxyType type)
        {
            return this.AddIntValue("Type", (int)type);
        }

        public bool SetAuthenticated(bool auth)
        {
            return this.AddBoolValue("Authenticated", auth);
        }

        public bool GetAuthenticated()
        {
            return this.GetBoolValue("Authenticated", false);
        }

        public string GetServer()
        {
            return this.GetStringValue("Server", "");
        }

        public bool SetServer(string server)
        {
            return this.AddStringValue("Server", server);
        }

        /// <summary>
        /// Reads 0 when no port was stored, while GenerateDefault stores 80.
        /// </summary>
        public int GetPort()
        {
            return this.GetIntValue("Port", 0);
        }

        public bool SetPort(int port)
        {
            return this.AddIntValue("Port", port);
        }

        public string GetUserName()
        {
            return this.GetStringValue("UserName", "");
        }

        public string GetPassword()
        {
            return this.GetDecryptedStringValue("Password");
        }

        public bool SetUserName(string username)
        {
            return this.AddStringValue("UserName", username);
        }

        /// <summary>
        /// Stored through the encrypted-string helper; GetPassword reads it back through the
        /// matching decrypt call.
        /// </summary>
        public bool SetPassword(string Password)
        {
            return AddEncryptedStringValue("Password", Password);
        }

        /// <summary>
        /// Persisted as integers under Type, so these numbers must stay stable.
        /// </summary>
        public enum ProxyType
        {
            None = 0, //No Proxy Server
            Auto = 1, //Auto Detect Proxy Server
            Custom = 2  //Use Our Proxy Server         
        }
    }
}
