/*
 * Holds display data for one security history entry: scan mode, producer, activity text split into
 * highlighted and plain segments, detection and time text in prefix and postfix parts, a record
 * ID, flags, and a show-details command.
 */
using System;
using static Jalvivik.ObjectModule.AVUtils;
using System.Collections.Generic;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class SecurityHistoryRecord
    {
        public struct LineSegment
        {
            public string Content { get; set; }
            public bool IsHighlighted { get; set; }
        }

        public ScanMode ScanMode { get; set; }
        public string Producer { get; set; }
        /// <summary>
        /// Computed on each read by passing Producer and a limit of 20 to TrimEndWithDots; it
        /// raises no change notification.
        /// </summary>
        public string ProducerTrunc
        {
            get
            {
                return StringExtension.TrimEndWithDots(Producer, 20);
            }
        }
        public string ActivityDesc { get; set; }
        public string DetectedCount { get; set; }
        public string DetectedDescPre { get; set; }
        public string DetectedDescPost { get; set; }
        public string TimeDesc { get; set; }
        public string TimeDecimal { get; set; }
        public string TimeDescPre { get; set; }
        public string TimeDescPost { get; set; }
        public string RecordID { get; set; }
        public Boolean btnShowDetails_Visible { get; set; }
        public Boolean IsUserAction { get; set; }
        public Boolean IsScannerAction { get; set; }
        public List<LineSegment> listActivityDesc { get; set; }
        public System.Windows.Input.ICommand bntShowDetails_Click { get; set; }
    }
}
