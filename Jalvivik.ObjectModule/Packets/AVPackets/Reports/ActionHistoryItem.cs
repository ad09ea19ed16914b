using Jalvivik.ObjectModule.Net;
using System;

namespace Jalvivik.ObjectModule.Packets.AVPackets.Reports
{
    /// <summary>
    /// One action taken on a detection, by the user or by the scanner, as kept in the detection
    /// packet's history.
    /// </summary>
    public class ActionHistoryItem
    {
        /// <summary>
        /// No conversion is applied, so the DateTime kind is whatever the writer set.
        /// </summary>
        public DateTime Time { get; set; }
        public string Text { get; set; }
        public RequestedAction ActionTaken { get; set; }
    }
}
