/*
 * Carries a feature-install request as a generic packet. Each property reads or writes one named
 * value in the packet's key/value store. The URL list is kept as a serialized JSON string. The
 * flags and the timeout go through the typed boolean and integer helpers. A new instance is tagged
 * with the control-center type, the install subtype and a fresh GUID, while GetPacketEx fills an
 * instance from received JSON.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Jalvivik.ObjectModule.Packets.Common
{
    public class FeatureInstallPacket : GenericPacket
    {
        public FeatureInstallPacket()
        {
            // Each instance gets a different newly generated GUID string as the third Set
            // argument.
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeFeatureInstall, Guid.NewGuid().ToString());
        }
        public List<string> URLs
        {
            get
            {
                // The list round-trips through JSON under the lowercase key "urls", while the
                // other keys match their property names.
                return GetValue("urls", "").DeserializeObject<List<string>>();
            }
            set
            {
                AddValue("urls", value.SerializesObject());
            }
        }
        public string InstallerArgs
        {
            get
            {
                return GetValue("InstallerArgs", "");
            }
            set
            {
                AddValue("InstallerArgs", value);
            }
        }
        public string AppToInstallPath
        {
            get
            {
                return GetValue("AppToInstallPath", ""); 
            }
            set
            {
                AddValue("AppToInstallPath", value);
            }
        }
        public string FeatureName
        {
            get
            {
                return GetValue("FeatureName", "");
            }
            set
            {
                AddValue("FeatureName", value);
            }
        }

        public bool RunAsLoggedUser
        {
            get
            {
                return GetBooleanValue("RunAsLoggedUser");
            }
            set
            {
                AddBooleanValue("RunAsLoggedUser", value);
            }
        }
        public bool WaitIfRunning
        {
            get
            {
                return GetBooleanValue("WaitIfRunning");
            }
            set
            {
                AddBooleanValue("WaitIfRunning", value);
            }
        }
        public int MaxInstallTimeMilliSeconds
        {
            get
            {
                // When the value is unset, the default is 60 * 60 * 1000 = 3,600,000 ms, which is
                // one hour.
                return GetIntValue("MaxInstallTimeMilliSeconds", 60 * 60 * 1000);
            }
            set
            {
                AddIntValue("MaxInstallTimeMilliSeconds", value);
            }
        }
        public static FeatureInstallPacket GetPacketEx(string json)
        {
            // The constructor's Set, with its new GUID, runs before GetPacket loads json into the
            // same instance.
            var packet = new FeatureInstallPacket();
            packet.GetPacket(json);
            return packet;
        }
    }
}
