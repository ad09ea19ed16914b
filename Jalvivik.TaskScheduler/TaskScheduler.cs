/*
 * Runs a background thread that wakes when one of five named system events is signalled or after a
 * 10-second timeout, and turns each wake-up into a list of RunTaskArgs. It hands that list, on a
 * thread-pool worker, to the subscribers of runTaskEvent. Elapsed time is a seconds counter that
 * advances only on timeouts, and periodic task types are chosen by testing that counter for
 * divisibility by one minute, five minutes, one hour and longer spans, and by intervals from the
 * registry and the private policy. OnStart must run first to create the events and start the
 * thread; OnStop clears the run flag, wakes the thread and closes the events. OnSuspend and
 * OnResume gate dispatch through a shared flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jalvivik.ObjectModule;
using System.Threading;
using Jalvivik.Common;
using System.Threading.Tasks;
using System.Linq;
using Jalvivik.ObjectModule.SMB.Policies;
using TaskSchedular = Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.TaskScheduler
{
    public class TaskScheduler : IBaseProduct
    {
        /// <summary>
        /// Created by the worker thread itself; it supplies the user-scheduled tasks that are due
        /// and reloads them when the change event fires.
        /// </summary>
        private TaskScheduler2 _taskSchedular = null;
        /// <summary>
        /// Wall-clock time of the last dispatch pass, compared with the current time to detect gaps
        /// of an hour or more that the tick counter cannot see.
        /// </summary>
        private DateTime _dtLastCalbackTime = DateTime.Now;
        /// <summary>
        /// Seconds counter used for every periodic modulo test. It starts at 0, so the first
        /// timeout makes it 10. Both the 10-second steps and the suspend resets keep it a multiple
        /// of 10, which is why second-based intervals must also be multiples of 10 to ever match.
        /// </summary>
        private long _ticksElapsedSec = 0;
        /// <summary>
        /// Cleared by OnStop; the wait loop and queued workers both poll it so they stop promptly.
        /// </summary>
        private bool _run = true;
        /// <summary>
        /// Serves both as the WaitAny timeout and as the step added to the counter per timeout, so
        /// the counter approximates real seconds while nothing else wakes the thread.
        /// </summary>
        private int _ticksWaitSec = 10;
        /// <summary>
        /// The spans are in seconds (60, 300 and 3600), matching the units of the counter.
        /// </summary>
        private static long _oneMinuteTicksSec = 60;
        private static long _fiveMinutesTicksSec = (5 * _oneMinuteTicksSec);
        private static long _oneHourTicksSec = (_oneMinuteTicksSec * 60);
        private Thread _taskThread = null;
        /// <summary>
        /// Set by OnSuspend and cleared by OnResume. While it is set, only uninstaller requests are
        /// handled, and queued workers abandon their remaining tasks.
        /// </summary>
        private bool _suspended = false;
        /// <summary>
        /// The Global\ prefix places the event in the machine-wide kernel namespace, so processes
        /// in other sessions can open and signal it.
        /// </summary>
        private const String REQUEST_SECURITY_STATUS_UPDATE = "Global\\REQUEST_SECURITY_STATUS_UPDATE";
        /// <summary>
        /// The five events are waited on in a fixed order; the WaitAny index in the thread function
        /// depends on that order.
        /// </summary>
        private EventWaitHandle _updateSecStatusEvent = null;
        private EventWaitHandle _disableProtectionEvent = null;
        private EventWaitHandle _enableProtectionEvent = null;
        private EventWaitHandle _onSchedularChangeEvent = null;
        private EventWaitHandle _onLaunchUninstallerEvent = null;
        /// <summary>
        /// Becomes true at the first five-minute boundary, so the extra start-up telemetry and
        /// ON_START_UP_5_MIN tasks are queued only once.
        /// </summary>
        private bool _onStartTasksDone = false;
        private string _securityStatusRefreshInterval = String.Empty;
        /// <summary>
        /// Together with _onStartUpCBInvoked, makes the ON_START_UP batch fire exactly once, on the
        /// first timeout after SetControllerIsReady.
        /// </summary>
        private bool _controllerReady = false;
        private bool _onStartUpCBInvoked = false;
        /// <summary>
        /// Reset on every dispatch pass and set when a sleep gap is detected. NOTIFY_WSC is added
        /// only if that same pass is a timeout pass.
        /// </summary>
        private bool _notifyWsc = false;

        /// <summary>
        /// Static, so every instance shares the same policy. It is written only as a clone through
        /// the PrivatePolicy setter and read under the instance lock.
        /// </summary>
        private static ObjectModule.SMB.Policies.PrivatePolicy _privatePolicy = null;
        /// <summary>
        /// Defaults to five minutes (300 s) until OnStart loads the command interval through the
        /// rounding setter.
        /// </summary>
        private static long _serverCommandsGetInterval = _fiveMinutesTicksSec;

        /// <summary>
        /// Receives each RunTaskArgs in list order. When nothing is subscribed, no dispatch pass
        /// runs, though reload and uninstall requests are still handled.
        /// </summary>
        public event RunTaskHandler runTaskEvent;

        public TaskScheduler()
        {
        }

        /// <summary>
        /// Decides whether a SECUIRITY_STATUS_REFRESH is due. A test build with the antivirus or
        /// suite feature returns true every 1200 s (4 × 300). Otherwise, on minute boundaries, it
        /// checks the registry on/off value and the interval. Errors are logged and yield false.
        /// </summary>
        private bool IsUpdateNowScheduledTime()
        {
            try
            {
            if (LocalConfig.Instance.IsAVTestsBuild() && SuiteTypeMgr.Instance.HasAntivirusOrSuite && (_ticksElapsedSec % (4 * _fiveMinutesTicksSec) == 0))
                {
                    return true;
                }

                // The caller only calls this on minute boundaries, so in practice this test
                // repeats the caller's check.
                if (_ticksElapsedSec % _oneMinuteTicksSec == 0)
                {
                    var intervalRegVal = RegHelper.GetDwordValue(GlobalVar.SchedulerRootKey, GlobalVar.UpdaterOnOffRegVal, 0u);
                    if (intervalRegVal == Convert.ToUInt32(Protection.On))
                    {
                        // The interval is in minutes and defaults to 60 when the value is absent.
                        intervalRegVal = RegHelper.GetDwordValue(GlobalVar.SchedulerRootKey, GlobalVar.UpdaterIntervalMinRegVal, 60u);
                        // Floors the interval at 15 minutes. For example, a registry value of 10
                        // becomes 15, so the method fires when the counter is a multiple of 900.
                        intervalRegVal = Math.Max(intervalRegVal, 15u);
                        if (_ticksElapsedSec % (_oneMinuteTicksSec * intervalRegVal) == 0) // Update time
                        {
                            Logger.Instance.Trace($"TaskScheduler - It is 'UpdateNow()' Time.");
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"TaskScheduler - IsUpdateNowScheduledTime Error - ", e);
            }
            return false;
        }

        /// <summary>
        /// Body of the scheduler thread. Each iteration waits, classifies the wake-up, builds a
        /// task list and queues it for execution. The list variable is reused across iterations.
        /// </summary>
        private void _taskThreadFunc()
        {
            int index = 0;
            _taskSchedular = new TaskScheduler2();
            List<RunTaskArgs> list = null;
            double diff = 0;
            while (_run)
            {
                // With auto-reset events, WaitAny returns the lowest index among signalled
                // handles. Other signalled events stay set and are picked up on later iterations.
                index = WaitHandle.WaitAny(new WaitHandle[] {
                    _updateSecStatusEvent, // index == 0
                    _onSchedularChangeEvent, // index == 1
                    _onLaunchUninstallerEvent, // index == 2
                    _disableProtectionEvent, // index == 3
                    _enableProtectionEvent // index == 4
            }, new TimeSpan(0, 0, _ticksWaitSec));

                // After OnStop sets _run to false and signals the event, the thread leaves here
                // before touching handles that OnStop is closing.
                if (!_run) { return; }

                // Only timeouts advance the counter, so event-driven wake-ups do not shift the
                // periodic schedule.
                if (index == WaitHandle.WaitTimeout)
                {
                    _ticksElapsedSec += _ticksWaitSec;
                }
                // Uninstall requests are served even while suspended or with no subscriber. The
                // path is quoted so spaces in the data folder survive. The outcome is reported
                // through one of two named response events for the requesting process.
                if (index == 2)
                {
                    Logger.Instance.Trace("TaskScheduler - Request to launch the uninstaller.");
                    var uninstallerPath = $"\"{Path.Combine(Directories.GetStoredDataFolder(), "uninst.exe")}\" -uninstall";
                    int exitCode = 0;
                    if (ProcessHelper.ExecutePrivilegedProcess(uninstallerPath, 0, out exitCode, true))
                    {
                        Events.SignalNamedEvent(ObjectModule.Protocol.Schedular.LAUNCH_UNINSTALLER_EVENT_SUCCESS_RESPONSE);
                        Logger.Instance.Trace($"TaskScheduler - Response set for LAUNCH_UNINSTALLER_EVENT_SUCCESS_RESPONSE");
                    }
                    else
                    {
                        Events.SignalNamedEvent(ObjectModule.Protocol.Schedular.LAUNCH_UNINSTALLER_EVENT_FAILED_RESPONSE);
                        Logger.Instance.Trace($"TaskScheduler - Response set for LAUNCH_UNINSTALLER_EVENT_FAILED_RESPONSE");
                    }
                }
                else if (_suspended == false)
                {
                    // A change notification reloads the user schedule and dispatches nothing in
                    // that iteration.
                    if (index == 1 && _taskSchedular != null) // Scheduled Tasks Changed
                    {
                        _taskSchedular.ReloadSchedulerTasks();
                    }
                    else if (runTaskEvent != null)
                    {
                        #region Task Scheduler Engine
                        // Detects lost time such as machine sleep, measured since the last pass
                        // that reached here; suspended passes skip this code, so a resume also
                        // counts. For example, an 8-hour gap sets the counter to 21600 and then
                        // subtracts 300 to give 21300. Thirty timeouts later, about five minutes,
                        // it reaches 21600, where the one-hour and six-hour tasks fire.
                        diff = (DateTime.Now - _dtLastCalbackTime).TotalHours;
                        _dtLastCalbackTime = DateTime.Now;
                        _notifyWsc = false;
                        if (diff >= 1) //In case of suspend, we need to decrease elapsed time to avoide delayed work of taskscheduler
                        {
                            Logger.Instance.Warn($"TaskScheduler - Suspend situation has been recognized for:{diff} hour(s)");
                            if (diff >= 24)
                            {
                                _ticksElapsedSec = _oneHourTicksSec * 24;
                            }
                            else if (diff >= 12)
                            {
                                _ticksElapsedSec = _oneHourTicksSec * 12;
                            }
                            else if (diff >= 6)
                            {
                                _ticksElapsedSec = _oneHourTicksSec * 6;
                            }
                            else if (diff >= 1)
                            {
                                _ticksElapsedSec = _oneHourTicksSec;
                            }
                            // Subtracting five minutes makes the matched boundary arrive five
                            // minutes after waking instead of on this very pass.
                            _ticksElapsedSec += -1 * _fiveMinutesTicksSec;
                            _notifyWsc = true;
                            Logger.Instance.Warn($"TaskScheduler - _ticksElapsedSec changed to {_ticksElapsedSec}");
                        }

                        if (list != null)
                        {
                            list.Clear();
                        }
                        // User-scheduled tasks that are due form the start of the list; a null
                        // result is replaced with an empty list so later additions work.
                        list = _taskSchedular.GetTimeForExecutionScheduledTasks();
                        if (list == null)
                        {
                            list = new List<RunTaskArgs>();
                        }

                        // Event-driven wake-ups add only their own task type on top of the due
                        // scheduled tasks; the periodic timers below are skipped for them.
                        if (index == 0) // It is security refresh status
                        {
                            Logger.Instance.Trace($"TaskScheduler - It is 'Update Security Status' Time.");
                            list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.UPDATE_SECURITY_STATUS, null));
                        }
                        if (index == 3)// Request to send Disable Protection task event
                        {
                            Logger.Instance.Trace($"TaskScheduler - Request to send Disable Protection task event");
                            list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.DISABLE_PROTECTION_TASK_EVENT, null));
                        }
                        if (index == 4)// Request to send Enable Protection task event
                        {
                            Logger.Instance.Trace($"TaskScheduler - Request to send Enable Protection task event");
                            list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.ENABLE_PROTECTION_TASK_EVENT, null));
                        }
                        // Periodic and policy-driven tasks are considered only on timeout passes.
                        if (index == WaitHandle.WaitTimeout)
                        {
                            try
                            {
                                // This is the first timeout after the controller reported ready.
                                // ON_START_UP is added, plus SECUIRITY_STATUS_REFRESH when the
                                // antivirus or stand-alone tuneup feature is present, plus
                                // SUBMIT_GEO_LOCATION if the policy allows it. The PrivatePolicy
                                // getter returns a locked clone.
                                if (_controllerReady && (_onStartUpCBInvoked == false))
                                {
                                    _onStartUpCBInvoked = true;
                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.ON_START_UP, null));
                                    if (SuiteTypeMgr.Instance.HasAntiVirusFeature) // Antivirus
                                    {
                                        list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.SECUIRITY_STATUS_REFRESH, null));
                                    }
                                    else if (!SuiteTypeMgr.Instance.HasAntiVirusFeature && SuiteTypeMgr.Instance.HasStandAloneTuneup) // Tuneup
                                    {
                                        list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.SECUIRITY_STATUS_REFRESH, null));
                                    }
                                    if (PrivatePolicy?.SubmitGeoLocation == true)
                                    {
                                        list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.SUBMIT_GEO_LOCATION, null));
                                    }
                                }

                                // The counter is always a multiple of _ticksWaitSec, so this holds
                                // on every timeout pass.
                                if (_ticksElapsedSec % _ticksWaitSec == 0) // every tick
                                {
                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.WAIT_FOR_SCAN_FINISH_REPORT, null));
                                }

                                if (_ticksElapsedSec % _oneMinuteTicksSec == 0) // every min
                                {
                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.ONE_MIN_TIMER, null));
                                    if (IsUpdateNowScheduledTime())
                                    {
                                        list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.SECUIRITY_STATUS_REFRESH, null));
                                    }
                                }

                                // The first boundary is counter 300, about five minutes after
                                // start, or the first boundary reached after a sleep reset. That
                                // boundary also queues the one-time start-up tasks.
                                if (_ticksElapsedSec % _fiveMinutesTicksSec == 0) // every 5 minutes
                                {
                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.FIVE_MINS_TIMER, null));
                                    if (_onStartTasksDone == false)
                                    {
                                        list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.RAW_SUBMIT_TELEMETRY, null));
                                        list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.ON_START_UP_5_MIN, null));
                                    }
                                    _onStartTasksDone = true;
                                }

                                // Boundaries nest. At counter 86400, the minute, five-minute,
                                // 1-hour, 6-hour, 12-hour and 24-hour tasks are all added in that
                                // ascending order within one list.
                                if (_ticksElapsedSec % _oneHourTicksSec == 0) // every 1 hour
                                {
                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.ONE_HOUR_TIMER, null));
                                    if (PrivatePolicy?.SubmitGeoLocation == true)
                                    {
                                        list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.SUBMIT_GEO_LOCATION, null));
                                    }
                                }
                                if (_ticksElapsedSec % (_oneHourTicksSec * 6) == 0) // every 6 hours
                                {
                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.SIX_HOURS_TIMER, null));
                                }

                                if (_ticksElapsedSec % (_oneHourTicksSec * 12) == 0) // every 12 hours
                                {
                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.TWELVE_HOURS_TIMER, null));
                                }

                                if (_ticksElapsedSec % (_oneHourTicksSec * 24) == 0) // every 24 hours
                                {
                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.TWENTY_FOUR_HOURS_TIMER, null));
                                }
                                // The instance lock keeps policy fields consistent with the
                                // PrivatePolicy setter while they are read directly from the
                                // stored object.
                                lock (this)
                                {
                                    if (_privatePolicy != null)
                                    {
                                        // This block applies only to the suite product type named
                                        // here; malware and telemetry below apply to any product
                                        // that has a policy.
                                        if (LocalConfig.Instance.IsSMBProduct(ObjectModule.Net.ProductType.SuiteProduct))
                                        {
                                            if (_privatePolicy.TelemetryEnabled == true && _privatePolicy.TelemetrySubmitIntervalMin != 0)
                                            {
                                                // Finding ON_START_UP in the list marks this as the
                                                // start-up pass, so policies are fetched once at
                                                // start-up and then every 24 hours.
                                                if (list.Where(x => x.CBType == TaskSchedular.CBType.ON_START_UP).Any() || _ticksElapsedSec % (_oneHourTicksSec * 24) == 0)//24Hours
                                                {
                                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.GET_POLICIES, null)); //In case this item is missing network extended config status might not to be propogated correctly
                                                }
                                            }

                                            if (_privatePolicy.webFltEventsEnabled == true && _privatePolicy.WebFltEventsSubmitIntervalMin != 0)
                                            {
                                                // Policy intervals are in minutes and are converted
                                                // to seconds. For example, 15 minutes gives 900,
                                                // which is a multiple of 10 and therefore reachable
                                                // by the counter.
                                                if (_ticksElapsedSec % (_privatePolicy.WebFltEventsSubmitIntervalMin * _oneMinuteTicksSec) == 0)
                                                {
                                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.SUBMIT_WEB_FLT_EVENTS, null));
                                                }
                                            }

                                            if (_privatePolicy.PoliciesEnabled == true && _privatePolicy.PoliciesRequestIntervalMin != 0)
                                            {
                                                // The nonzero check above keeps this modulo from
                                                // dividing by zero.
                                                if (list.Where(x => x.CBType == TaskSchedular.CBType.ON_START_UP).Any() || _ticksElapsedSec % (_privatePolicy.PoliciesRequestIntervalMin * _oneMinuteTicksSec) == 0)
                                                {
                                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.GET_POLICIES_RTW_ONLY, null));
                                                }
                                            }
                                        }

                                        if (SuiteTypeMgr.Instance.HasAntiVirusFeature && _privatePolicy.MalwareEnabled == true && _privatePolicy.MalwaresResubmitIntervalMin != 0)
                                        {
                                            // This requires the antivirus feature as well as the
                                            // malware policy flag. It fires on the start-up pass
                                            // or every MalwaresResubmitIntervalMin minutes.
                                            if (list.Where(x => x.CBType == TaskSchedular.CBType.ON_START_UP).Any() || _ticksElapsedSec % (_privatePolicy.MalwaresResubmitIntervalMin * _oneMinuteTicksSec) == 0)
                                            {
                                                list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.SUBMIT_MALWARES, null));
                                            }
                                        }
                                        // With a zero telemetry interval, this still fires on the
                                        // start-up pass; the zero guard only prevents a modulo by
                                        // zero.
                                        if (list.Where(x => x.CBType == TaskSchedular.CBType.ON_START_UP).Any() || (_privatePolicy.TelemetrySubmitIntervalMin != 0 && _ticksElapsedSec % (_privatePolicy.TelemetrySubmitIntervalMin * _oneMinuteTicksSec) == 0))
                                        {
                                            list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.RAW_SUBMIT_TELEMETRY, null));
                                        }
                                    }
                                }

                                if (_privatePolicy != null && _privatePolicy.CommandsEnabled)
                                {
                                    // This runs outside the lock. The interval getter takes its
                                    // own lock, and the setter keeps the value a multiple of 10
                                    // seconds so the modulo can match.
                                    if (list.Where(x => x.CBType == TaskSchedular.CBType.ON_START_UP).Any() || (ServerCommandsGetInterval != 0 && (_ticksElapsedSec % ServerCommandsGetInterval == 0)))
                                    {
                                        list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.GET_COMMANDS, null));
                                    }
                                }

                                if (_notifyWsc)
                                {
                                    list.Add(new RunTaskArgs(ObjectModule.Protocol.Schedular.SchedularChannelID, TaskSchedular.CBType.NOTIFY_WSC, null));
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure while building periodic tasks is logged, and the tasks
                                // added before it are still dispatched below.
                                Logger.Instance.Error($"TaskScheduler - WaitTimeout Error", e);
                            }
                        }
                        #endregion

                        if (list != null && list.Count > 0)
                        {
                            // Execution runs on the thread pool so slow handlers do not delay the
                            // wait loop. It receives a copy because the original list is cleared
                            // right after queuing. Tasks in one batch run one after another, but
                            // batches from successive passes may overlap.
                            ThreadPool.QueueUserWorkItem((state) =>
                            {
                                try
                                {
                                    List<RunTaskArgs> pars = state as List<RunTaskArgs>;
                                    foreach (RunTaskArgs par in pars)
                                    {
                                        try
                                        {
                                            // Checked before each task, so a stop or suspend
                                            // abandons the rest of an already queued batch.
                                            if (_run == false || _suspended == true) // task was inqueued and suspend request executed
                                            {
                                                return;
                                            }
                                            // Only task types ordered after FIVE_MINS_TIMER in the
                                            // enum are traced, which keeps frequent timer ticks
                                            // out of the log.
                                            if (par.CBType > TaskSchedular.CBType.FIVE_MINS_TIMER)
                                            {
                                                Logger.Instance.Trace($"TaskSchedular Before Executing '{par.CBType}', taskID:{par.Id}");
                                            }

                                            // Exceptions are caught per task, so one failing
                                            // handler does not prevent later tasks in the batch
                                            // from running.
                                            runTaskEvent.Invoke(this, par);

                                            if (par.CBType > TaskSchedular.CBType.FIVE_MINS_TIMER)
                                            {
                                                Logger.Instance.Trace($"TaskSchedular After Executing '{par.CBType}', taskID:{par.Id}");
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Instance.Error($"TaskSchedular - Thread single task Error: " + e.Message);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Instance.Error($"TaskSchedular Execution Thread Error - " + e.Message);
                                }
                            }, new List<RunTaskArgs>(list));
                            if (list != null)
                            {
                                list.Clear();
                            }
                        }
                    }
                }
            }//while
        }

        #region IBaseProduct Interface
        /// <summary>
        /// Signals the index-0 event so the thread queues UPDATE_SECURITY_STATUS. The caller name
        /// is used only for logging. It returns false before OnStart or after OnStop, when the
        /// event is null.
        /// </summary>
        public bool RequestSecurityStatusRefresh(string by)
        {
            try
            {
                Logger.Instance.Trace($"TaskScheduler - Request to RequestSecurityStatusRefresh by {by ?? "Anonymous"}");
                if (_updateSecStatusEvent != null)
                {
                    return _updateSecStatusEvent.Set();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"TaskScheduler RequestSecurityStatusRefresh Error - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Allows the one-time ON_START_UP batch on the next timeout pass; it always returns true.
        /// </summary>
        public bool SetControllerIsReady()
        {
            _controllerReady = true;
            return _controllerReady;
        }

        /// <summary>
        /// Signals the change event so the thread reloads the user schedule. Before OnStart the
        /// field is null; the resulting exception is caught and false is returned.
        /// </summary>
        public bool ReloadScheduledTasks()
        {
            try
            {
                return _onSchedularChangeEvent.Set();
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"TaskScheduler ReloadScheduledTasks Error - " + e.Message);
            }
            return false;
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        public bool OnEarlyResume()
        {
            return true;
        }

        /// <summary>
        /// Only clears the flag; lost time is handled by the gap check on the next dispatch pass.
        /// </summary>
        public bool OnResume()
        {
            _suspended = false;
            return true;
        }

        /// <summary>
        /// Calling this again after the thread exists is a no-op. It loads settings, creates five
        /// auto-reset named events that other processes can signal, and starts a background thread
        /// that will not keep the process alive. The events must exist before the thread starts,
        /// because the thread waits on them immediately.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            try
            {
                if (_taskThread != null)
                {
                    return true;
                }

                _securityStatusRefreshInterval = RegHelper.GetValue(GlobalVar.SchedulerRootKey, GlobalVar.SecurityStatRefreshInterval,TaskSchedular
                    .CBType.SIX_HOURS_TIMER.ToString());

                ObjectModule.Common.Commands.Commands cmds = ObjectModule.Common.Commands.Commands.Load();
                // Assigned through the property setter, so the loaded value is rounded to a
                // 10-second multiple and raised to 300 if it falls below 30.
                ServerCommandsGetInterval = cmds.currentInterval;

                bool createdNew = false;
                _updateSecStatusEvent = new EventWaitHandle(false, EventResetMode.AutoReset, REQUEST_SECURITY_STATUS_UPDATE, out createdNew, Events.GetEveryoneSecurityHandle());
                _onSchedularChangeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ObjectModule.Protocol.Schedular.SCHEDULAR_CHANGED_EVENT);
                _onLaunchUninstallerEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ObjectModule.Protocol.Schedular.LAUNCH_UNINSTALLER_EVENT, out createdNew, Events.GetEveryoneSecurityHandle());
                _disableProtectionEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ObjectModule.Protocol.Schedular.DISABLEP_PROTECTION_EVENT, out createdNew, Events.GetEveryoneSecurityHandle());
                _enableProtectionEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ObjectModule.Protocol.Schedular.ENABLE_PROTECTION_EVENT, out createdNew, Events.GetEveryoneSecurityHandle());

                _taskThread = new Thread(new System.Threading.ThreadStart(_taskThreadFunc));
                _taskThread.IsBackground = true;
                _taskThread.Start();

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"TaskScheduler OnStart Error - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Clears _run first and then sets the index-0 event, so the thread wakes, sees the flag
        /// and exits. The thread is added to the caller's list, presumably so the caller can wait
        /// on it. The events are closed and nulled afterwards. It always returns true.
        /// </summary>
        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            _run = false;
            if (_updateSecStatusEvent != null)
            {
                _updateSecStatusEvent.Set();
            }

            if (threads != null)
            {
                threads.Add(_taskThread);
            }

            _updateSecStatusEvent?.Close();
            _updateSecStatusEvent = null;

            _onLaunchUninstallerEvent?.Close();
            _onLaunchUninstallerEvent = null;

            _onSchedularChangeEvent?.Close();
            _onSchedularChangeEvent = null;

            _disableProtectionEvent?.Close();
            _disableProtectionEvent = null;

            _enableProtectionEvent?.Close();
            _enableProtectionEvent = null;

            return true;
        }

        /// <summary>
        /// Only sets the flag. The thread keeps waiting and the counter keeps advancing on
        /// timeouts, but no task is dispatched until OnResume.
        /// </summary>
        public bool OnSuspend()
        {
            _suspended = true;

            return true;
        }
        #endregion

        #region monitor policy changes
        /// <summary>
        /// Copies the policy on both get and set, so callers and the scheduler thread never share
        /// one mutable object; reads and writes are serialised on the instance lock.
        /// </summary>
        public PrivatePolicy PrivatePolicy
        {
            get
            {
                lock (this)
                {
                    return _privatePolicy?.Clone();
                }
            }
            set
            {
                lock (this)
                {
                    _privatePolicy = value.Clone();
                }
            }
        }
        #endregion

        #region Server Commands Get Interval
        /// <summary>
        /// The interval is in seconds, matching the tick counter.
        /// </summary>
        public long ServerCommandsGetInterval
        {
            get
            {
                lock (this)
                {
                    return _serverCommandsGetInterval;
                }
            }
            set
            {
                lock (this)
                {
                    //set value is always timer's multiplication
                    _serverCommandsGetInterval = ((int)(value / _ticksWaitSec)) * _ticksWaitSec;
                    // Values are first truncated to a multiple of 10. For example, 125 becomes
                    // 120, while 25 becomes 20 and then falls back to 300, as do zero and negative
                    // inputs.
                    if (_serverCommandsGetInterval < 30)
                    {
                        _serverCommandsGetInterval = _fiveMinutesTicksSec;
                    }
                    Logger.Instance.Trace($"TaskCchedular Set ServerCommandsGetInterval: value:{value}, finalInterval:{_serverCommandsGetInterval}");
                }
            }
        }
        #endregion
    }
}
