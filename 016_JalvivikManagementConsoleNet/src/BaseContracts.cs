using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Jalvivik.ManagementConsole.Net
{
    public enum ScanEventType
    {
        Result,
        Status,
        Infected,
        Progress,
        Log,
        Timer,
        KeepAlive,
        Ignore
    }

    /// <summary>
    /// Message passed from InterpretData to the UI. The nullable fields are set only when the
    /// packet carries them.
    /// </summary>
    public class ScanEvent
    {
        public ScanEventType EventType;
        public ScanStatus Status;           // relevant to status event only
        public ScanResult Result;           // complete
        /// <summary>
        /// When set, onNewQueueObject releases the wait and stops handling the rest of the batch.
        /// </summary>
        public bool TryToRecoverFromFailure;
        public string Message;              // relevant to failure only
        public int? ScanPercentage;
        public string MessageType;
        public int? ItemsScanned;
        public int? ItemsDetected;
        public int? ItemsStillInfected;
        public Dictionary<string, object> Data;
        public long? TimeElapsedInSeconds;
    }
}
