/*
 * Keeps an in-memory table of scheduled jobs keyed by task id and, when polled, returns the jobs
 * whose schedule matches the current local time. ReloadSchedulerTasks locks the instance and calls
 * LoadStoredTasks. LoadStoredTasks rebuilds the table from job files in the databases folder,
 * repairs an unknown visibility type, and skips disabled tasks and startup tasks configured after
 * the host came up. Each task registered there gets its last execution time from the registry.
 * GetTimeForExecutionScheduledTasks walks the table under the same lock, asks _IsTimeForExecution
 * about each task, and writes the new last execution time to the registry before handing the task
 * back as a RunTaskArgs. A stored time is deleted when a task's schedule changes or the task is no
 * longer loaded.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.TaskSchedular;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalvivik.TaskScheduler
{
    /// <summary>
    /// Members that touch _tasks take lock(this), apart from LoadStoredTasks, whose only caller
    /// here, ReloadSchedulerTasks, already holds it; nested locks from AddSchedulerTask and
    /// SetLastExecutionTime re-enter the same monitor.
    /// </summary>
    public class TaskScheduler2
    {
        /// <summary>
        /// Maps task id to its entry. AddSchedulerTask uses Dictionary.Add, so a duplicate id
        /// throws, is logged there, and leaves the first entry in place.
        /// </summary>
        private Dictionary<string, _Task> _tasks = new Dictionary<string, _Task>();

        /// <summary>
        /// One registered job: its schedule, caller data (null when loaded from files), and the
        /// last execution time that is mirrored in the registry.
        /// </summary>
        private class _Task
        {
            public string id;
            public TaskSchedularSetting scheduler;
            public object privateData;
            /// <summary>
            /// Holds DateTime(0) when the registry has no value, so the 23-hour gap check passes on
            /// the first run.
            /// </summary>
            public DateTime lastExecutionTime;
        }

        private bool LoadStoredTasks()
        {
            try
            {
                // A snapshot of the old table, used after the rebuild to detect changed schedules
                // and removed tasks.
                Dictionary<string, _Task> prevTasks = new Dictionary<string, _Task>(_tasks);
                // Cleared before loading. If an exception escapes, the table is left partly filled
                // and false is returned.
                _tasks.Clear();
                // Only top-level files are read. The file name without its extension is taken as
                // the task id.
                string[] filePaths = Directory.GetFiles(Directories.GetDatabasesFolder(), "*" + GlobalVar.SchedulerJobExt, SearchOption.TopDirectoryOnly);

                string Id = string.Empty;
                // Read once for the startup-task filter below.
                DateTime dtUpTime = CommonHelper.GetUpTime();
                if (filePaths != null)
                {
                    foreach (string x in filePaths)
                    {
                        TaskSchedularSetting scheduler = new TaskSchedularSetting();
                        Id = Path.GetFileNameWithoutExtension(x);

                        // Files whose name does not parse as a GUID are skipped.
                        try { Guid.Parse(Id); }
                        catch (Exception) { continue; }

                        if (scheduler.Load(Id))
                        {
                            // Unnamed tasks get a localized default name; this is not saved unless
                            // the visibility repair below also runs.
                            if (string.IsNullOrEmpty(scheduler.Name))
                            {
                                scheduler.Name = ResourceMgr.Instance.GetValue("JID_ScheduledScan");
                            }

                            // An unknown visibility is repaired and written back with Save, so
                            // later loads of that file find the repaired value.
                            if (scheduler.VisibilityType == ObjectModule.Common.TaskVisibilityType.Unknow)
                            {
                                if (scheduler.TaskID == Schedular.AVSFullScanScheduledID
                                    || scheduler.TaskID == Schedular.AVROIReportScheduledID
                                    || scheduler.TaskID == Schedular.BackupScheduledID)
                                {
                                    Logger.Instance.Warn("TaskScheduler LoadStoredTasks: taskID:" + scheduler.TaskID + ", fixed VisibilityType from unknown to LaunchedMinimized");
                                    scheduler.VisibilityType = ObjectModule.Common.TaskVisibilityType.LaunchedMinimized;
                                }
                                else
                                {
                                    Logger.Instance.Warn("TaskScheduler LoadStoredTasks: taskID:" + scheduler.TaskID + ", fixed VisibilityType from unknown to Background");
                                    scheduler.VisibilityType = ObjectModule.Common.TaskVisibilityType.Background;
                                }
                                scheduler.Save(scheduler.TaskID, true);
                            }

                            // Only enabled tasks are registered. A task that was enabled and is
                            // now disabled is therefore missing from the new table and gets its
                            // stored time deleted below.
                            if (scheduler.Enabled == Protection.On)
                            {
                                // A startup task modified after the host came up waits for the
                                // next boot. Example: host up at 08:00 and task set at 10:00, so
                                // 10:00 > 08:00 and it is skipped until the up time is later than
                                // 10:00.
                                if (scheduler.Type == TaskScheduleType.SystemStartup
                                    && scheduler.LastModificationTime > dtUpTime)
                                {
                                    Logger.Instance.Warn(string.Format("TaskScheduler LoadStoredTasks: Will not load '{0}' task, taskID:{1}, since task was configured at:{2} to system startup after the host started:{3}"
                                    , scheduler.Type, scheduler.TaskID, scheduler.LastModificationTime, dtUpTime));
                                    continue;
                                }

                                // When the id is absent, FirstOrDefault yields a default pair
                                // whose Value is null.
                                _Task task = prevTasks.Where(s => s.Key == scheduler.TaskID).FirstOrDefault().Value;
                                // A changed schedule clears the stored time, so
                                // GetLastExecutionTime below returns DateTime(0) and the old run
                                // does not block the new schedule.
                                if (task != null && task.scheduler.IsScheduleIdentical(scheduler) == false)
                                {
                                    DeleteLastExecutionTime(scheduler.TaskID);
                                }

                                DateTime dtLastExec = GetLastExecutionTime(scheduler.TaskID);
                                AddSchedulerTask(scheduler.TaskID, scheduler, null, dtLastExec);
                            }
                        }
                    }
                }
                // Ids present before the reload but not loaded now, whether their file was removed
                // or the task was disabled or skipped.
                var intersect = _tasks.Keys.Intersect(prevTasks.Keys);
                var ids = prevTasks.Keys.Except(intersect);
                foreach (var x in ids)
                {
                    { Logger.Instance.Warn("TaskScheduler LoadStoredTasks: taskID:" + x + " was deleted."); }

                    DeleteLastExecutionTime(x);
                }
                // ReloadSchedulerTasks ignores this result; failures show only in the log.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("TaskScheduler LoadStoredTasks Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Public entry point that is also used by LoadStoredTasks. The Trace log runs outside the
        /// lock, and exceptions such as a duplicate id are caught and logged.
        /// </summary>
        public void AddSchedulerTask(string id, TaskSchedularSetting scheduler, object privateData, DateTime lastExecutionTime)
        {
            try
            {
                lock (this)
                {
                    _Task task = new _Task();
                    task.id = id;
                    task.scheduler = scheduler;
                    task.privateData = privateData;
                    task.lastExecutionTime = lastExecutionTime;
                    _tasks.Add(id, task);
                }
                Logger.Instance.Trace(string.Format("TaskScheduler  - Added task : id:{0} ,Type:{1}, Day|Hour|Minue:{2}|{3}|{4}, lastETime:{5}:{6}"
                                                                      , id
                                                                      , scheduler.Type.ToString()
                                                                      , scheduler.Day.ToString()
                                                                      , scheduler.Hour.ToString()
                                                                      , scheduler.Minute.ToString()
                                                                      , lastExecutionTime.ToShortDateString()
                                                                      , lastExecutionTime.ToShortTimeString()
                                                                      ));
            }
            catch (Exception ex) { Logger.Instance.Error("TaskScheduler - AddSchedularTask Error - " + ex.Message); }
        }

        /// <summary>
        /// Removes the entry from memory only. The registry value and the job file stay, and an
        /// unknown id is a no-op.
        /// </summary>
        public void DeleteSchedulerTask(string id)
        {
            lock (this)
            {
                _tasks.Remove(id);
            }
        }

        /// <summary>
        /// Memory only; the next ReloadSchedulerTasks rebuilds the table from the files.
        /// </summary>
        public void DeleteAllSchedulerTasks()
        {
            lock (this)
            {
                _tasks.Clear();
            }
        }

        /// <summary>
        /// Holding the lock for the whole rebuild keeps polling from seeing a half-built table.
        /// </summary>
        public void ReloadSchedulerTasks()
        {
            Logger.Instance.Trace("TaskScheduler - ReloadSchedulerTasks Invoked.");
            lock (this)
            {
                LoadStoredTasks();
            }
        }

        /// <summary>
        /// Once the value is removed, GetLastExecutionTime reads 0 ticks for this id.
        /// </summary>
        private bool DeleteLastExecutionTime(string id)
        {
            return RegHelper.DeleteRegistryValue(GlobalVar.SchedulerRootKey, id, false);
        }

        private DateTime GetLastExecutionTime(string id)
        {
            // A missing value defaults to 0 ticks, which gives DateTime.MinValue.
            long lTicks = RegHelper.GetLongValue(GlobalVar.SchedulerRootKey, id, 0);
            return new DateTime(lTicks);
        }

        /// <summary>
        /// Returns false for an id that is not in the table or when an exception occurs. Otherwise
        /// it updates the entry and returns the result of the registry write.
        /// </summary>
        private bool SetLastExecutionTime(string id, DateTime dt)
        {
            try
            {
                lock (this)
                {
                    _Task task = null;
                    _tasks.TryGetValue(id, out task);
                    if (task != null)
                    {
                        task.lastExecutionTime = dt;
                        return RegHelper.SetLongValue(GlobalVar.SchedulerRootKey, id, dt.Ticks);
                    }
                }
            }
            catch (Exception ex) { Logger.Instance.Error("TaskScheduler  SetLastExecutionTime Error - " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Returns null, not an empty list, when the table is empty, nothing is due, or an
        /// exception occurs, so callers must check for null.
        /// </summary>
        public List<RunTaskArgs> GetTimeForExecutionScheduledTasks()
        {
            List<RunTaskArgs> listTasksTypesForExecution = null;
            try
            {
                lock (this)
                {
                    if (_tasks.Count == 0)
                        return listTasksTypesForExecution;

                    foreach (_Task task in _tasks.Values)
                    {
                        if (_IsTimeForExecution(task.scheduler, task.lastExecutionTime))
                        {
                            // DateTime.Now is already local, so ToLocalTime leaves it unchanged.
                            // The stored ticks are local time.
                            DateTime dtLastExectuionTime = DateTime.Now.ToLocalTime();
                            // A task is returned only if the registry write succeeds. A failed
                            // write leaves it out for this poll, and it can still match at a later
                            // poll within the same minute.
                            if (this.SetLastExecutionTime(task.id, dtLastExectuionTime))
                            {
                                task.lastExecutionTime = dtLastExectuionTime;

                                if (listTasksTypesForExecution == null)
                                    listTasksTypesForExecution = new List<RunTaskArgs>();

                                listTasksTypesForExecution.Add(new RunTaskArgs(task.id
                                                                              , CBType.SendTaskScheduler
                                                                              , (object)task.scheduler));
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Instance.Error("TaskScheduler GetTimeForExecution Error - " + ex.Message); }
            return listTasksTypesForExecution;
        }

        /// <summary>
        /// Sends each schedule type to its checker. Any other type is logged and treated as not
        /// due.
        /// </summary>
        private bool _IsTimeForExecution(TaskSchedularSetting scheduledTime, DateTime lastExecutionTime)
        {
            try
            {
                if (scheduledTime.Type == TaskScheduleType.SystemStartup)
                {
                    return __IsSystemStartUpTimeForExecution(scheduledTime, lastExecutionTime);
                }
                else if (scheduledTime.Type == TaskScheduleType.Daily)
                {
                    return __IsDailyTimeForExecution(scheduledTime, lastExecutionTime);
                }
                else if (scheduledTime.Type == TaskScheduleType.Weekly)
                {
                    return __IsWeeklyTimeForExecution(scheduledTime, lastExecutionTime);
                }
                else if (scheduledTime.Type == TaskScheduleType.Monthly)
                {
                    return __IsMonthllyTimeForExecution(scheduledTime, lastExecutionTime);
                }
                else
                {
                    Logger.Instance.Error("TaskScheduler - IsTimeForExecution Invalid TaskSchedularSetting type: " + scheduledTime.Type.ToString());
                    return false;
                }

            }
            catch (Exception ex) { Logger.Instance.Error("TaskScheduler - _IsTimeForExecution Error - ", ex); }
            return false;
        }

        /// <summary>
        /// Shared gate for daily, weekly and monthly tasks. It requires the task to be enabled, the
        /// hour and minute to match, at least 23 hours since the last run, no last run on a later
        /// date, and optionally AC power. Example: scheduled 02:30 with the last run yesterday at
        /// 02:30:50 gives a gap of about 23h59m at 02:30:10 today, so it passes. A second poll at
        /// 02:30:40 sees a gap of 30 seconds and is declined.
        /// </summary>
        private bool __IsCommonTimeForExecution(TaskSchedularSetting scheduledTime, DateTime dtNow, DateTime lastExecutionTime)
        {
            if (scheduledTime.Enabled != Protection.On)
                return false;

            if (dtNow.Hour != scheduledTime.Hour)
                return false;

            if (dtNow.Minute != scheduledTime.Minute)
                return false;

            if ((dtNow - lastExecutionTime).TotalHours < 23)
            {
                Logger.Instance.Warn("TaskScheduler - Will decline task " + scheduledTime.TaskID + " since task was running " + (dtNow - lastExecutionTime).TotalSeconds + " seconds ago.");
                return false;
            }
            // Covers a last run dated after today, for example after the clock was moved back.
            if (lastExecutionTime.Date > dtNow.Date)
            {
                Logger.Instance.Warn("TaskScheduler - Will decline task " + scheduledTime.TaskID + " since task was running on a later date already : " + lastExecutionTime.ToShortDateString() + "-" + lastExecutionTime.ToShortTimeString());
                return false;
            }
            // Any AC line status other than Online, including an unknown status, declines the
            // task.
            if (scheduledTime.DoNotRunOnBatteryPower)
            {
                PowerState oPowerState = PowerState.GetPowerState();
                if (oPowerState.ACLineStatus != ACLineStatus.Online)
                {
                    Logger.Instance.Warn("TaskScheduler - Will decline task since ACLineStatus is " + oPowerState.ACLineStatus.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Startup tasks run once per boot, inside a window from 1 to 5 minutes after up time.
        /// Example: host up at 09:00. A poll at 09:00:30 (0.5 minutes) is too early. One at 09:02
        /// matches. At 09:03 the last run of 09:02 is after up time, so it is declined, and 09:06
        /// is too late.
        /// </summary>
        private bool __IsSystemStartUpTimeForExecution(TaskSchedularSetting scheduledTime, DateTime lastExecutionTime)
        {
            if (scheduledTime.Enabled != Protection.On)
                return false;

            DateTime dtUpTime = CommonHelper.GetUpTime();
            // A run recorded after the up time means the task already ran since this boot.
            if (lastExecutionTime > dtUpTime)
            {
                Logger.Instance.Debug("TaskScheduler - Will decline task system startup " + scheduledTime.TaskID + " since task was running after startup time.");
                return false;
            }

            // Unlike the common check, there is no battery check and no 23-hour gap, so a reboot
            // soon after a run still triggers the task.
            double elpsedMin = (DateTime.Now.ToLocalTime() - dtUpTime).TotalMinutes;
            if(elpsedMin > 5 )
            {
                Logger.Instance.Debug($"TaskScheduler - Too late for running System start up taskid:{scheduledTime.TaskID}, minutes since up time:{elpsedMin}");
                return false;
            }
            
            if (elpsedMin >= 1 && elpsedMin <= 5)
            {
                Logger.Instance.Trace($"TaskScheduler - System start up time match for taskid:{scheduledTime.TaskID}, Name:{scheduledTime.Name}, Feature:{scheduledTime.FeatureType}, minutes since up time:{elpsedMin}");
                return true;
            }
            return false;
        }

        private bool __IsDailyTimeForExecution(TaskSchedularSetting scheduledTime, DateTime lastExecutionTime)
        {
            return __IsCommonTimeForExecution(scheduledTime, DateTime.Now.ToLocalTime(), lastExecutionTime);
        }

        /// <summary>
        /// Day is compared with DayOfWeek cast to int, where Sunday is 0 and Saturday is 6.
        /// </summary>
        private bool __IsWeeklyTimeForExecution(TaskSchedularSetting scheduledTime, DateTime lastExecutionTime)
        {
            DateTime dtNow = DateTime.Now.ToLocalTime();
            if (!__IsCommonTimeForExecution(scheduledTime, dtNow, lastExecutionTime))
                return false;

            if ((int)dtNow.DayOfWeek != scheduledTime.Day)
                return false;

            return true;
        }

        /// <summary>
        /// Day is a day of the month. When it exceeds the month's length, the task runs on the last
        /// day instead. Example: Day 31 in April runs on the 30th, and Day 30 in a non-leap
        /// February runs on the 28th.
        /// </summary>
        private bool __IsMonthllyTimeForExecution(TaskSchedularSetting scheduledTime, DateTime lastExecutionTime)
        {
            DateTime dtNow = DateTime.Now.ToLocalTime();
            if (!__IsCommonTimeForExecution(scheduledTime, dtNow, lastExecutionTime))
                return false;

            if (dtNow.Day != scheduledTime.Day)
            {
                int nDaysInnCurrentMonth = DateTime.DaysInMonth(dtNow.Year, dtNow.Month);
                // Both conditions are needed; a missing day is made up only on the month's last
                // day, never earlier.
                if (_isLastDayInMonth(dtNow) && (scheduledTime.Day > nDaysInnCurrentMonth))
                {
                    Logger.Instance.Warn(string.Format("TaskScheduler - scheduledTime.Day {0} > DaysInMonth{1}, will allow this task.", scheduledTime.Day.ToString(), nDaysInnCurrentMonth.ToString()));
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when the date is the final day of its month, counting leap years through
        /// DateTime.DaysInMonth.
        /// </summary>
        private bool _isLastDayInMonth(DateTime dtNow)
        {
            return dtNow.Day == DateTime.DaysInMonth(dtNow.Year, dtNow.Month);
        }

    }
}
