using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using System;
using System.Collections.Generic;
using System.IO;

namespace Jalvivik.ObjectModule.TaskSchedular
{
    /// <summary>
    /// One scheduled task, kept as a packet. Each task is saved in its own job file
    /// (&lt;databases folder&gt;\&lt;TaskID&gt;&lt;SchedulerJobExt&gt;), which the service's
    /// TaskScheduler2 loads; saving signals SCHEDULAR_CHANGED_EVENT so the scheduler reloads them.
    /// </summary>
    public class TaskSchedularSetting : GenericPacket
    {
        /// <summary>
        /// These keys are the names used in the saved job files. Renaming one makes tasks already
        /// saved read back with default values.
        /// </summary>
        private const string TaskIDKey = "TaskID";
        private const string NameKey = "Name";
        private const string EnabledKey = "Enabled";
        private const string TypeKey = "ScheduleType";
        private const string DayKey = "Day";
        private const string HourKey = "Hour";
        private const string MinuteKey = "Minute";
        private const string DoNotRunOnBatteryPowerKey = "DoNotRunOnBatteryPower";
        private const string RunOnNextDayIfSkippedKey = "RunOnNextDayIfSkipped";
        private const string NotifyUserIfIssuesFoundKey = "NotifyUserIfIssuesFound";
        private const string IgnoreOnEmptyDataKey = "IgnoreOnEmptyData";
        private const string LastModificationTimeKey = "LastModificationTime";

        public TaskSchedularSetting() { }

        public TaskSchedularSetting(string json)
        {
            GetPacket(json);
        }

        public TaskSchedularSetting(string type, string subType, string channelId)
        {
            Set(type, subType, channelId);
        }

        #region Properties
        public string TaskID
        {
            get { return GetValue(TaskIDKey); }
            set { AddValue(TaskIDKey, value); }
        }

        public string Name
        {
            get { return GetValue(NameKey); }
            set { AddValue(NameKey, value); }
        }

        /// <summary>
        /// Protection.On or Protection.Off; the scheduler runs only tasks that are On.
        /// </summary>
        public string Enabled
        {
            // A task without this key reads as Protection.Off and so does not run.
            get { return GetValue(EnabledKey, Protection.Off); }
            set { AddValue(EnabledKey, value); }
        }

        public TaskScheduleType Type
        {
            // Stored as an int. A missing key reads as NotSpecified.
            get { return (TaskScheduleType)GetIntValue(TypeKey, (int)TaskScheduleType.NotSpecified); }
            set { AddIntValue(TypeKey, (int)value); }
        }

        /// <summary>
        /// Day of week (Sunday = 0) for weekly tasks, day of month for monthly tasks.
        /// </summary>
        public int Day
        {
            get { return GetIntValue(DayKey, 0); }
            set { AddIntValue(DayKey, value); }
        }

        public int Hour
        {
            get { return GetIntValue(HourKey, 0); }
            set { AddIntValue(HourKey, value); }
        }

        public int Minute
        {
            get { return GetIntValue(MinuteKey, 0); }
            set { AddIntValue(MinuteKey, value); }
        }

        public bool DoNotRunOnBatteryPower
        {
            get { return GetBooleanValue(DoNotRunOnBatteryPowerKey, false); }
            set { AddBooleanValue(DoNotRunOnBatteryPowerKey, value); }
        }

        public bool RunOnNextDayIfSkipped
        {
            get { return GetBooleanValue(RunOnNextDayIfSkippedKey, false); }
            set { AddBooleanValue(RunOnNextDayIfSkippedKey, value); }
        }

        public bool NotifyUserIfIssuesFound
        {
            get { return GetBooleanValue(NotifyUserIfIssuesFoundKey, false); }
            set { AddBooleanValue(NotifyUserIfIssuesFoundKey, value); }
        }

        public bool IgnoreOnEmptyData
        {
            get { return GetBooleanValue(IgnoreOnEmptyDataKey, false); }
            set { AddBooleanValue(IgnoreOnEmptyDataKey, value); }
        }

        /// <summary>
        /// Local time of the last save; DateTime.MinValue when never saved.
        /// </summary>
        public DateTime LastModificationTime
        {
            // Stored as ticks. The value read back has DateTimeKind.Unspecified, whatever kind was
            // saved.
            get { return new DateTime(GetLongValue(LastModificationTimeKey, 0)); }
            set { AddLongValue(LastModificationTimeKey, value.Ticks); }
        }
        #endregion

        /// <summary>
        /// Fills the task's schedule; extra attributes are added as plain values. With save set,
        /// the task is saved and the scheduler is signalled.
        /// </summary>
        public bool CreateTask(bool save, string name, string taskID, string enabled, TaskScheduleType type, TaskVisibilityType visibilityType,
            int day, int hour, int minute, bool doNotRunOnBatteryPower = false, bool runOnNextDayIfSkipped = false, bool notifyUserIfIssuesFound = false,
            Dictionary<string, string> attributes = null)
        {
            try
            {
                Name = name;
                TaskID = taskID;
                Enabled = enabled;
                Type = type;
                VisibilityType = visibilityType;
                Day = day;
                Hour = hour;
                Minute = minute;
                DoNotRunOnBatteryPower = doNotRunOnBatteryPower;
                RunOnNextDayIfSkipped = runOnNextDayIfSkipped;
                NotifyUserIfIssuesFound = notifyUserIfIssuesFound;
                // Attributes are written after the fixed fields, so one whose key matches a fixed
                // key is the last value written for it.
                if (attributes != null)
                {
                    foreach (var attribute in attributes)
                    {
                        AddValue(attribute.Key, attribute.Value);
                    }
                }

                // Without save, nothing is written, the scheduler is not signalled, and the result
                // is true.
                return save ? Save(taskID) : true;
            }
            catch (Exception ex)
            {
                // The fields set before the failure stay set on this packet.
                Logger.Instance.Error("TaskSchedularSetting CreateTask Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// True when both tasks would run at the same times.
        /// </summary>
        public bool IsScheduleIdentical(TaskSchedularSetting other)
        {
            if (other == null)
            {
                return false;
            }
            // Name, TaskID, RunOnNextDayIfSkipped, NotifyUserIfIssuesFound and IgnoreOnEmptyData
            // are ignored. Enabled is compared as an exact, case-sensitive string.
            return Type == other.Type && Day == other.Day && Hour == other.Hour && Minute == other.Minute &&
                Enabled == other.Enabled && DoNotRunOnBatteryPower == other.DoNotRunOnBatteryPower;
        }

        #region Storage
        public static string GetTaskFilePath(string taskID)
        {
            // The id is used unchanged as the file name, for example "abc" gives <databases
            // folder>\abc plus SchedulerJobExt.
            return Path.Combine(Directories.GetDatabasesFolder(), taskID + GlobalVar.SchedulerJobExt);
        }

        /// <summary>
        /// Loads the task saved under taskID into this packet.
        /// </summary>
        public bool Load(string taskID)
        {
            try
            {
                // A missing id or file returns false without touching this packet.
                if (string.IsNullOrEmpty(taskID) || !File.Exists(GetTaskFilePath(taskID)))
                {
                    return false;
                }
                GenericPacket stored = GenericPacket.Load(GetTaskFilePath(taskID), true, false);
                if (stored == null)
                {
                    return false;
                }
                // The result is that of GetPacket on the stored file's JSON.
                return GetPacket(stored.ToJson());
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("TaskSchedularSetting Load Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Saves the task under taskID and, unless signal is false, tells the scheduler to
        /// reload its tasks.
        /// </summary>
        public new bool Save(string taskID, bool signal = true)
        {
            try
            {
                if (string.IsNullOrEmpty(taskID))
                {
                    Logger.Instance.Error("TaskSchedularSetting Save Error - empty task id");
                    return false;
                }
                // TaskID is set to the save id, so the file name and the stored TaskID always
                // agree.
                TaskID = taskID;
                // The time is stamped before ToJson, so the saved file carries it.
                LastModificationTime = DateTime.Now.ToLocalTime();
                // The folder is created first for the first save. CreateDirectory does nothing
                // when the folder already exists.
                Directory.CreateDirectory(Directories.GetDatabasesFolder());
                // The file is written from ToJson, so overrides in derived classes write their
                // pending lists into the file.
                bool ret = new GenericPacket(ToJson()).Save(GetTaskFilePath(taskID), true);
                // The scheduler is signalled only after a successful write.
                if (ret && signal)
                {
                    RequestSignal();
                }
                return ret;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("TaskSchedularSetting Save Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Deletes this task's job file and tells the scheduler to reload.
        /// </summary>
        public bool Delete()
        {
            try
            {
                // The path is built from the packet's current TaskID.
                string path = GetTaskFilePath(TaskID);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // A file that was already gone is not an error; the scheduler is still signalled
                // and true is returned.
                RequestSignal();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("TaskSchedularSetting Delete Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Tells the scheduler that the stored tasks changed.
        /// </summary>
        public bool RequestSignal()
        {
            return Jalvivik.Common.Events.SignalNamedEvent(Protocol.Schedular.SCHEDULAR_CHANGED_EVENT);
        }

        public static bool IsTaskExists(string taskID)
        {
            // This only checks that the file exists, not that it loads.
            return !string.IsNullOrEmpty(taskID) && File.Exists(GetTaskFilePath(taskID));
        }

        /// <summary>
        /// The stored task's Enabled value, or Protection.Off when there is no such task.
        /// </summary>
        public static string IsEnabled(string taskID)
        {
            TaskSchedularSetting task = GetTaskByID(taskID);
            // A task file that fails to load also counts as Off.
            return task != null ? task.Enabled : Protection.Off;
        }

        public static TaskSchedularSetting GetTaskByID(string taskID)
        {
            TaskSchedularSetting task = new TaskSchedularSetting();
            return task.Load(taskID) ? task : null;
        }

        /// <summary>
        /// The stored task as a packet, or an empty string when there is no such task.
        /// </summary>
        public static string GetTaskJsonByID(string taskID)
        {
            TaskSchedularSetting task = GetTaskByID(taskID);
            return task != null ? task.ToJson() : string.Empty;
        }

        /// <summary>
        /// Picks, from packets a feature returned, the task whose TaskID or subtype is key.
        /// </summary>
        public static TaskSchedularSetting GetTaskFromPolicies(List<string> policies, string key)
        {
            if (policies == null)
            {
                return null;
            }
            foreach (string policy in policies)
            {
                // Empty entries are skipped.
                if (string.IsNullOrEmpty(policy))
                {
                    continue;
                }
                try
                {
                    TaskSchedularSetting task = new TaskSchedularSetting(policy);
                    // TaskID is matched case-sensitively and subtype ignores case. The first match
                    // in list order wins.
                    if (task.TaskID == key || string.Equals(task.subtype, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return task;
                    }
                }
                catch (Exception ex)
                {
                    // A packet that fails to parse is logged and skipped, and the search goes on.
                    Logger.Instance.Error("TaskSchedularSetting GetTaskFromPolicies Error - " + ex.Message);
                }
            }
            return null;
        }
        #endregion
    }
}
