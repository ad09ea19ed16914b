using System;
using System.Collections.Generic;

namespace Jalvivik.ManagementConsole.Net
{
    /// <summary>
    /// One event passed from a scan client to the console; which fields are set depends on
    /// EventType.
    /// </summary>
    public class ScanEvent : EventArgs
    {
        public ScanEventType EventType { get; set; }

        public ScanStatus Status { get; set; }
        public ScanResult Result { get; set; }

        public string Message { get; set; }
        public int? ScanPercentage { get; set; }

        public string MessageType { get; set; }

        public bool TryToRecoverFromFailure { get; set; }


        /// <summary>
        /// True only when Data holds a dictionary, for example the tooltip entry on a successful
        /// update.
        /// </summary>
        public bool HasData => Data != null;
        public Dictionary<string, object> Data { get; set; }
    }

    public delegate void ScanEventDelegate(ScanEvent scanEvent);

    public enum ScanEventType { Unknown, Ignore, KeepAlive, Timer, Status, Data, Message }

    public enum ScanStatus { Unknown, Pending, Running, Paused, Aborting, Completed }

    public enum ScanResult { Unknown, Success, Failure, Aborted }
}
