using Jalvivik.Common;
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.TaskSchedular
{
    /// <summary>
    /// A scheduled anti-virus scan: the task plus the paths a custom scan covers and the channel
    /// of the scan it is running.
    /// </summary>
    public class AVTaskSchedularSetting : TaskSchedularSetting
    {
        private const string ScanPathsKey = "ScanPaths";
        private const string RunningChannelIDKey = "RunningChannelID";

        /// <summary>
        /// The list handed out by ScanPaths; callers may change it in place, so it is written back
        /// into the packet whenever the packet is serialized.
        /// </summary>
        private List<string> _scanPaths;

        public AVTaskSchedularSetting() { }

        public AVTaskSchedularSetting(string json) : base(json) { }

        public AVTaskSchedularSetting(string type, string subType, string channelId) : base(type, subType, channelId) { }

        public List<string> ScanPaths
        {
            get
            {
                if (_scanPaths == null)
                {
                    string json = GetValue(ScanPathsKey);
                    // A missing or empty value, or JSON that deserializes to null, becomes an
                    // empty list. That list is cached, so later reads return the same instance.
                    _scanPaths = string.IsNullOrEmpty(json) ? new List<string>() : NewtonsoftHelper.DeserializeObject<List<string>>(json) ?? new List<string>();
                }
                return _scanPaths;
            }
            set
            {
                // Setting null stores "[]" but leaves the cache null, so the next read parses it
                // back as a new empty list.
                _scanPaths = value;
                AddValue(ScanPathsKey, NewtonsoftHelper.SerializesObject(value ?? new List<string>()));
            }
        }

        public string RunningChannelID
        {
            get { return GetValue(RunningChannelIDKey); }
            // Null is stored as an empty string.
            set { AddValue(RunningChannelIDKey, value ?? string.Empty); }
        }

        /// <summary>
        /// True for the user's custom scans, false for the full scan and the ROI report tasks.
        /// </summary>
        public bool IsCustomScanTask
        {
            // The comparison ignores case.
            get { return string.Equals(subtype, Protocol.AVScanner.SubTypeCustomScanScheduledTask, StringComparison.OrdinalIgnoreCase); }
        }

        public override string ToJson()
        {
            // The value is written back only once the list has been read or set, so an untouched
            // packet keeps its stored text as it is.
            if (_scanPaths != null)
            {
                AddValue(ScanPathsKey, NewtonsoftHelper.SerializesObject(_scanPaths));
            }
            return base.ToJson();
        }

        /// <summary>
        /// This hides the base method. A call made through TaskSchedularSetting still returns the
        /// base type. Returns null when the task is missing or fails to load.
        /// </summary>
        public new static AVTaskSchedularSetting GetTaskByID(string taskID)
        {
            AVTaskSchedularSetting task = new AVTaskSchedularSetting();
            return task.Load(taskID) ? task : null;
        }
    }
}
