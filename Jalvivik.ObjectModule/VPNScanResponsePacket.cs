/*
 * Builds VPN scanner response packets for a channel, marked completed and either succeeded or
 * failed.
 */
using System;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule
{
    public class VPNScanResponsePacket : GenericPacket
    {
        public VPNScanResponsePacket(string channelid)
        {
            Set(Protocol.VPN.Type, Protocol.VPN.SubTypeScannerResponse, channelid);

            FeatureType = FeatureType.VPNFeature;
            Priority = Protocol.Priority.High;
            Result = Protocol.Result.Succeeded;
            Status = Protocol.Status.Completed;
        }

        public VPNScanResponsePacket(string channelid, string error)
        {
            Set(Protocol.VPN.Type, Protocol.VPN.SubTypeScannerResponse, channelid);

            FeatureType = FeatureType.VPNFeature;
            Priority = Protocol.Priority.High;
            ErrorMessage = error;
            // The failure form differs only in carrying the error text and a Failed result.
            Result = Protocol.Result.Failed;
            Status = Protocol.Status.Completed;
        }
    }
}
