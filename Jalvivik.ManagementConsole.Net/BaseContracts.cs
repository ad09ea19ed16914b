/*
 * Defines the event payload that BaseScanClient raises to its subscribers. EventType says which of
 * the other fields matter. The nullable fields let an event carry only some of the progress
 * values.
 */
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Jalvivik.ManagementConsole.Net
{
    /// <summary>
    /// Kind of a ScanEvent.
    /// </summary>
    public enum ScanEventType
    {
        Unknown,
        Ignore,
        KeepAlive,
        Timer,
        Status,
        Data,
        Message,
        Result,
        Infected,
        Progress,
        Log
    }

    public class ScanEvent : EventArgs
    {
        public ScanEventType EventType { get; set; }
        public ScanStatus Status { get; set; }           // relevant to status event only
        public ScanResult Result { get; set; }           // complete
        /// <summary>
        /// When true, BaseScanClient stops handling the packet and wakes the waiting scan thread
        /// instead of forwarding this event.
        /// </summary>
        public bool TryToRecoverFromFailure { get; set; }
        public string Message { get; set; }              // relevant to failure only
        public int? ScanPercentage { get; set; }
        public string MessageType { get; set; }
        public int? ItemsScanned { get; set; }
        public int? ItemsDetected { get; set; }
        public int? ItemsStillInfected { get; set; }

        /// <summary>
        /// Only null is checked, so an empty dictionary still counts as data.
        /// </summary>
        public bool HasData => Data != null;
        public Dictionary<string, object> Data { get; set; }
        public long? TimeElapsedInSeconds { get; set; }
    }
}
