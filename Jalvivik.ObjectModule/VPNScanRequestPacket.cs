/*
 * Builds and parses a VPN scan request packet. One constructor rebuilds a packet from received
 * data. The other fills in type, subtype, channel, invoker PID, feature, priority and requester
 * for sending.
 */
using System;
using Jalvivik.ObjectModule.Net;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
    public class VPNScanRequestPacket : GenericPacket
    {
        // Reception
        public VPNScanRequestPacket(string data)
        {
            GetPacket(data);
        }

        // Transmission
        public VPNScanRequestPacket(string requestedBy,
                                    string channelid)
        {
            Set(Protocol.VPN.Type, Protocol.VPN.SubTypeScanRequest, channelid);
            SetInvokerPID();

            FeatureType = FeatureType.VPNFeature;
            Priority = Protocol.Priority.High;
            ScanRequestedBy = requestedBy;
            Priority = Protocol.Priority.High;
        }

        public VPN.Location Location
        {
            // Stored as serialized text under the key "Location"; when that key is absent, the
            // getter deserializes a serialized default Location.
            get { return NewtonsoftHelper.DeserializeObject<VPN.Location>(GetValue(nameof(Location), NewtonsoftHelper.SerializesObject(new VPN.Location())), true); }
            set { AddValue(nameof(Location), NewtonsoftHelper.SerializesObject(value)); }
        }
    }
}
