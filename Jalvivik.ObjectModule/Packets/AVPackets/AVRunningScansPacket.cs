/*
 * Carries running-scan records as one JSON string under "RunningScans": GetPacketEx builds a
 * packet from incoming JSON, and RunningScans converts the list to and from that string.
 */
using Jalvivik.Common;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Packets.AVPackets
{
    /// <summary>
    /// The engine's answer to a running-scans query (AVScanner.SubTypeReportRunningScans): the
    /// scans it runs now, as JSON under "RunningScans".
    /// </summary>
    public class AVRunningScansPacket : GenericPacket
    {
        public static AVRunningScansPacket GetPacketEx(string json)
        {
            AVRunningScansPacket packet = new AVRunningScansPacket();
            // Null, not a half-filled packet, when GetPacket fails.
            return packet.GetPacket(json) ? packet : null;
        }

        public List<AVUtils.RunningScanData> RunningScans
        {
            get
            {
                string json = GetValue("RunningScans", "");
                List<AVUtils.RunningScanData> list = string.IsNullOrEmpty(json) ? null : NewtonsoftHelper.DeserializeObject<List<AVUtils.RunningScanData>>(json);
                // A missing value or JSON null yields an empty list, so callers never get null.
                return list ?? new List<AVUtils.RunningScanData>();
            }
            set { AddValue("RunningScans", NewtonsoftHelper.SerializesObject(value)); }
        }
    }
}
