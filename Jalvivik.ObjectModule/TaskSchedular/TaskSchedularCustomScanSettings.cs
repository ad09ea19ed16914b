using Jalvivik.Common;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.TaskSchedular
{
    /// <summary>
    /// The set of custom scan tasks, carried as one packet: the list is stored as JSON under the
    /// packet's own subtype (GetStored(subtype)).
    /// </summary>
    public class TaskSchedularCustomScanSettings<T> : GenericPacket where T : TaskSchedularSetting, new()
    {
        private List<T> _snapshot;
        private string _snapshotSource;

        public TaskSchedularCustomScanSettings() { }

        public TaskSchedularCustomScanSettings(string json)
        {
            GetPacket(json);
        }

        public TaskSchedularCustomScanSettings(string type, string subType, string channelId)
        {
            Set(type, subType, channelId);
        }

        /// <summary>
        /// The tasks; the list and its items may be changed in place and are written back when
        /// the packet is serialized. Re-read when the packet's stored list changes.
        /// </summary>
        public List<T> CustomScansSnapshot
        {
            get
            {
                string stored = GetStored(subtype);
                // A different stored text (after GetPacket or Store) replaces the cached list. An
                // unchanged text keeps the same list, so in-place edits survive.
                if (_snapshot == null || stored != _snapshotSource)
                {
                    _snapshot = string.IsNullOrEmpty(stored) ? new List<T>() : NewtonsoftHelper.DeserializeObject<List<T>>(stored) ?? new List<T>();
                    _snapshotSource = stored;
                }
                return _snapshot;
            }
            set
            {
                _snapshot = value ?? new List<T>();
                // The source is recorded as exactly what was stored, so the next read keeps this
                // list instead of parsing it again.
                _snapshotSource = NewtonsoftHelper.SerializesObject(_snapshot);
                Store(subtype, _snapshotSource);
            }
        }

        public override string ToJson()
        {
            if (_snapshot != null)
            {
                // This keeps the source in step with the stored text; without it the next read
                // would discard the list and parse it again.
                _snapshotSource = NewtonsoftHelper.SerializesObject(_snapshot);
                Store(subtype, _snapshotSource);
            }
            return base.ToJson();
        }

        public new TaskSchedularCustomScanSettings<T> Clone()
        {
            // The copy goes through ToJson, so pending in-place edits are included and the clone
            // gets its own list.
            return new TaskSchedularCustomScanSettings<T>(ToJson());
        }
    }
}
