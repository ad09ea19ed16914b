/*
 * Holds WSA settings as free-form name-to-value groups plus proxy settings. Each new instance
 * reads the version from the running executable's file version.
 */
using System.Collections.Generic;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.WSA
{
    public class WSASettings
    {
        public readonly string version = CommonHelper.GetFileVersion(CommonHelper.GetSelfName(), false);

        /// <summary>
        /// Values are typed as object, so each group can hold any value type.
        /// </summary>
        public Dictionary<string, object> uiSettings = new Dictionary<string, object>();

        public Dictionary<string, object> scanSettings = new Dictionary<string, object>();

        public Dictionary<string, object> shields = new Dictionary<string, object>();

        public Dictionary<string, object> webShieldBrowserExtensionsSetting = new Dictionary<string, object>();

        public Dictionary<string, object> heuristics = new Dictionary<string, object>();

        public Dictionary<string, object> privacy = new Dictionary<string, object>();

        public ProxySettingsWSA proxy = new ProxySettingsWSA();
    }
}
