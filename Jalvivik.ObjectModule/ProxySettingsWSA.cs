/*
 * Plain proxy settings object with public fields. It defaults to no proxy, Any authentication,
 * empty strings and port 0. GetLogProxy produces a version of these settings meant for logs. It
 * rebuilds the object through JSON, replaces a non-empty user name with its Base64 form passed
 * through GetSafeLogLine, and replaces a non-empty password with asterisks.
 */
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
    public class ProxySettingsWSA
    {
        public enum ProxyType
        {
            None = 0, //No Proxy Server
            Http = 1  //Use Our Proxy Server         
        }

        public enum AuthenticationType
        {
            Any,
            Basic,
            Digest,
            Negotiate,
            NTLM
        }

        public ProxyType Type;
        public AuthenticationType AuthType;
        public string Server;
        public int Port;
        public string UserName;
        public string Password;

        public ProxySettingsWSA()
        {
            Type = ProxyType.None;
            AuthType = AuthenticationType.Any;
            Server = UserName = Password = "";
            Port = 0;
        }

        /// <summary>
        /// Only the object rebuilt from JSON is changed, so this instance's fields stay as they
        /// were. If an exception occurs it is logged, and a null copy is replaced by a default
        /// instance, so the result is never null.
        /// </summary>
        public ProxySettingsWSA GetLogProxy()
        {
            ProxySettingsWSA logProxy = null;
            try
            {
                string Out = NewtonsoftHelper.SerializesObject(this);
                logProxy = NewtonsoftHelper.DeserializeObject<ProxySettingsWSA>(Out, true);
                if (logProxy != null)
                {
                    if (logProxy != null && logProxy.UserName != null && logProxy.UserName.Length > 0)
                    {
                        logProxy.UserName = CommonHelper.GetSafeLogLine(CommonHelper.ToBase64String(logProxy.UserName));
                    }
                    if (logProxy != null && logProxy.Password != null && logProxy.Password.Length > 0)
                    {
                        logProxy.Password = "********";
                    }
                }
            }
            catch (System.Exception err)
            {
                Logger.Instance.Fatal("GetLogProxy - failed to hide proxy name/password, Error:" + err.Message);
            }

            return (logProxy == null ? new ProxySettingsWSA() : logProxy);
        }
    }
}
