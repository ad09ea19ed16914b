/*
 * Runs one blocking scan session driven by text packets from a queue. PerformScan loops through
 * scan attempts, and each attempt prepares fresh wait handles, calls the subclass StartScan, then
 * blocks on two handles: completion and power resume. Meanwhile onNewQueueObject turns each packet
 * into events through InterpretData, updates CurrentScanStatus, CurrentScanResult and
 * CurrentPercentage, forwards the events to ScanEventReported, and signals completion. A
 * one-second timer reports elapsed time while the scan runs. After each attempt the
 * EngineInitializing and AnotherScanRunning flags decide whether to start another attempt, and
 * every failure path clears both flags so the loop ends.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using SystemTimer = System.Timers.Timer;

namespace Jalvivik.ManagementConsole.Net
{
    public abstract class BaseScanClient : QueueBase
    {
        /// <summary>
        /// Used for both the WaitAny slice and the silence threshold. A scan is declared not
        /// responding only when a 300-second wait lapses and the last packet is also more than 300
        /// seconds old.
        /// </summary>
        public const int TIMEOUT_DEFAULT_IN_SECONDS = 300;

        public static readonly string MSG_TYPE_ANOTHER_SCAN = "msg_type_anotherScan";
        /// <summary>
        /// The one MessageType that onNewQueueObject still processes while the status is Paused.
        /// </summary>
        public static readonly string MSG_TYPE_ACTIVATE = "msg_type_activate";
        public static readonly string DATAKEY_ANOTHER_SCAN_PAUSED = "datakey_anotherScanPaused";
        /// <summary>
        /// Key under which PrepareWaitingForScan passes AnotherScanRunningPaused_Suspended to the
        /// UI in the Paused status event.
        /// </summary>
        public static readonly string DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED = "datakey_anotherScanPausedSuspended";

        /// <summary>
        /// One raw packet may yield several events. A null result drops the packet without even
        /// refreshing LastRecievedPacket, and events typed Ignore are skipped one by one.
        /// </summary>
        protected abstract IEnumerable<ScanEvent> InterpretData(string data);
        /// <summary>
        /// Returning false makes ScanImp skip the wait and report Completed with a Failure result.
        /// </summary>
        protected abstract bool StartScan();
        protected abstract void FinishScan();
        /// <summary>
        /// True sends WaitForScanToFinish back to waiting. False ends the scan as Completed with a
        /// Failure result.
        /// </summary>
        protected abstract bool RecoverFromPowerResume();
        protected abstract void PauseScanImp();
        protected abstract void ResumeScanImp();
        protected abstract void AbortScanImp();
        protected abstract void SetShutdownWhenScanCompletesImp(bool setShutdown);

        /// <summary>
        /// Handlers run on the thread that raises each event: the timer thread for Timer events,
        /// the caller of onNewQueueObject for packet events, and the PerformScan or AbortScan
        /// caller for the statuses those methods produce.
        /// </summary>
        public event ScanEventDelegate ScanEventReported;

        // accessible results
        public ScanStatus CurrentScanStatus { get; set; }
        /// <summary>
        /// Written only when a Completed status packet arrives or when one of the failure paths
        /// ends the scan.
        /// </summary>
        public ScanResult CurrentScanResult { get; set; }
        public int CurrentPercentage { get; set; }
        /// <summary>
        /// Set to true only when the wait lapses with stale packets and no resume signal. Nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool TimedOut { get; set; }

        // scans started elsewhere or in other states
        protected bool AnotherScanRunning { get; set; }
        /// <summary>
        /// Together with AnotherScanRunning, makes PrepareWaitingForScan begin the attempt as
        /// Paused instead of Pending.
        /// </summary>
        protected bool AnotherScanRunningPaused { get; set; }
        public bool AnotherScanRunningPaused_Suspended { get; set; }

        /// <summary>
        /// While this is still set after an attempt, RecoverableScanImp sleeps 10 seconds and
        /// retries, up to a 600-second budget.
        /// </summary>
        protected bool EngineInitializing { get; set; }
        protected bool ShutdownWhenComplete { get; set; }

        /// <summary>
        /// Back-dated once per attempt by the first packet that carries an elapsed time.
        /// dtStart_set keeps later packets from moving it again.
        /// </summary>
        private DateTime dtStart = DateTime.Now;
        private bool dtStart_set = false;
        /// <summary>
        /// Written by onNewQueueObject and read by WaitForScanToFinish on the scan thread.
        /// PerformScan is blocked while it waits, so packets necessarily arrive on another thread,
        /// hence the lock.
        /// </summary>
        private DateTime _dtLastRecievedPacket = DateTime.Now;
        private readonly SystemTimer _timer;
        /// <summary>
        /// Reset to 0 in PrepareWaitingForScan, taken from the first timed packet, then increased
        /// by one on each timer tick.
        /// </summary>
        private long _timeElapsedInSeconds;
        /// <summary>
        /// Index 0 in the WaitAny array. It is set on a Completed status, on a recovery request, or
        /// by StopListening. It is recreated for every attempt and disposed and nulled in cleanup.
        /// </summary>
        private AutoResetEvent _waitScanToComplete;
        /// <summary>
        /// Index 1 in the WaitAny array, set by OnPowerResumed.
        /// </summary>
        private AutoResetEvent _onPowerResumeEvent;
        private readonly object lockObj = new object();

        private DateTime LastRecievedPacket
        {
            get
            {
                lock (lockObj)
                    return _dtLastRecievedPacket;
            }
            set
            {
                lock (lockObj)
                    _dtLastRecievedPacket = value;
            }
        }

        /// <summary>
        /// The timer is configured but not started here. onNewQueueObject starts it once the scan
        /// shows signs of running.
        /// </summary>
        public BaseScanClient()
        {
            _timer = new SystemTimer();
            _timer.Elapsed += OnTimedEvent;
            _timer.Interval = 1000;
        }

        /// <summary>
        /// Each tick adds one second and sends the running total, so after 90 ticks the UI receives
        /// a Timer event carrying 90.
        /// </summary>
        protected virtual void OnTimedEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
            _timeElapsedInSeconds++;

            // notify the UI
            var handler = ScanEventReported;
            if (handler != null)
            {
                handler(new ScanEvent
                {
                    EventType = ScanEventType.Timer,
                    TimeElapsedInSeconds = _timeElapsedInSeconds
                });
            }
        }

        // Respond to network packets.
        public override void onNewQueueObject(string data)
        {
            // A Completed scan ignores later packets, so a late status cannot change the result
            // until PrepareWaitingForScan resets the status for the next attempt.
            if (CurrentScanStatus == ScanStatus.Completed)
            {
                Logger.Instance.Trace("{" + GetType().Name + "} Scan is completed, ignoring data");
                return;
            }

            var scanEvents = InterpretData(data);

            // not really a scan event
            if (scanEvents == null)
                return;

            // iterate each scan message while handling them all
            foreach (var scanEvent in scanEvents)
            {
                // Ignore events skip all processing, including the liveness refresh below.
                if (scanEvent.EventType == ScanEventType.Ignore)
                    continue;

                // used in start up when the scan has already started
                if (!dtStart_set && scanEvent.TimeElapsedInSeconds.HasValue)
                {
                    // If the first timed packet reports 45, dtStart moves 45 seconds earlier and
                    // the tick counter resumes from 45 instead of 0.
                    dtStart = dtStart.AddSeconds(-(scanEvent.TimeElapsedInSeconds.Value));
                    _timeElapsedInSeconds = scanEvent.TimeElapsedInSeconds.Value;
                    dtStart_set = true;
                }

                // Every non-Ignore event, KeepAlive included, counts as proof of life for the
                // timeout check in WaitForScanToFinish.
                LastRecievedPacket = DateTime.Now;

                if (CurrentScanStatus == ScanStatus.Pending && scanEvent.EventType != ScanEventType.Status) // Workaround for console.started failure
                {
                    // scan seems to be running now, lets start the standard flow...
                    try { _timer.Start(); }
                    catch {; }
                }

                // The timer follows the reported status. It starts on a transition into Running
                // and stops on any non-Running status, such as Paused or Completed.
                if (scanEvent.EventType == ScanEventType.Status)
                {
                    if (scanEvent.Status == ScanStatus.Running && CurrentScanStatus != ScanStatus.Running)
                    {
                        try { _timer.Start(); }
                        catch {; }
                    }
                    if (scanEvent.Status != ScanStatus.Running)
                    {
                        try { _timer.Stop(); }
                        catch {; }
                    }
                }

                // This tests the whole packet, not just this event. If no event in the packet is a
                // Status event while the scan is still Pending, the status is promoted to Running
                // and a synthetic Running event is sent. This fires at most once per attempt
                // because the status then leaves Pending.
                if (CurrentScanStatus == ScanStatus.Pending && !scanEvents.Any(s => s.EventType == ScanEventType.Status))
                {
                    // We didn't receive a 'Running' event from the scan process. Let's send one
                    // to the UI. Perhaps some general status-sending bugs are solved by
                    // sending this...
                    CurrentScanStatus = ScanStatus.Running;

                    var handlerStart = ScanEventReported;
                    if (handlerStart != null)
                    {
                        handlerStart(new ScanEvent
                        {
                            EventType = ScanEventType.Status,
                            Status = CurrentScanStatus
                        });
                    }
                }

                // KeepAlive events end here. They refresh liveness and may start the timer, but
                // they never change the status or reach the UI.
                if (scanEvent.EventType == ScanEventType.KeepAlive)
                    continue;

                // if paused, ignore everything but status updates and activation msgs
                if (CurrentScanStatus == ScanStatus.Paused &&
                    scanEvent.EventType != ScanEventType.Status &&
                    scanEvent.MessageType != MSG_TYPE_ACTIVATE)
                {
                    continue;
                }

                // if aborting, ignore everything but the aborted notification
                if (CurrentScanStatus == ScanStatus.Aborting &&
                    scanEvent.EventType != ScanEventType.Status)
                {
                    continue;
                }

                // Wakes WaitForScanToFinish and abandons the rest of the packet. Because WaitAny
                // then returns 0, the wait ends and RecoverableScanImp decides from the flags
                // whether to retry.
                if (scanEvent.TryToRecoverFromFailure)
                {
                    _waitScanToComplete.Set();

                    return;
                }

                // Only Status events change CurrentScanStatus, and the Result field is taken only
                // together with Completed.
                if (scanEvent.EventType == ScanEventType.Status)
                {
                    CurrentScanStatus = scanEvent.Status;

                    if (CurrentScanStatus == ScanStatus.Completed)
                        CurrentScanResult = scanEvent.Result;
                }

                // Any event type carrying a percentage updates it, not only Progress events.
                if (scanEvent.ScanPercentage.HasValue)
                    CurrentPercentage = scanEvent.ScanPercentage.Value;

                // send to UI if the scan finished or data was updated
                try
                {
                    // A throwing subscriber is logged and swallowed, so the remaining events and
                    // the completion signal below still run.
                    ScanEventReported?.Invoke(scanEvent);
                }
                catch (Exception ex)
                {
                    Jalvivik.Common.Logger.Instance.Warn("ScanEventReported handler threw an exception: " + ex);
                }

                // Clearing both flags stops RecoverableScanImp from looping. The Set then wakes
                // the scan thread so it can run FinishScan and cleanup.
                if (CurrentScanStatus == ScanStatus.Completed)
                {
                    Logger.Instance.Trace("{" + GetType().Name + "} - Scan completed.");
                    // if recovering, we don't want to reset this flag, scan will start again once restored.. 
                    if (!scanEvent.TryToRecoverFromFailure)
                    {
                        AnotherScanRunning = false;
                        EngineInitializing = false;
                    }
                    _waitScanToComplete.Set();
                }

            }
        }

        #region Public Methods
        /// <summary>
        /// This starts a scan and waits for it to finish - blocking is expected
        /// </summary>
        public void PerformScan()
        {
            Logger.Instance.Trace("{" + GetType().Name + "}");

            // Returns only after the last attempt ends. The outcome is read from
            // CurrentScanStatus, CurrentScanResult and TimedOut.
            RecoverableScanImp();
        }

        public void PauseScan()
        {
            Logger.Instance.Trace("{" + GetType().Name + "}");
            // CurrentScanStatus is not changed here. It follows whatever Status event the scanner
            // later sends.
            PauseScanImp();
        }

        public void ResumeScan()
        {
            Logger.Instance.Trace("{" + GetType().Name + "}");
            ResumeScanImp();
        }

        public void SetShutdownWhenScanCompletes(bool setShutdown)
        {
            // In Completed, Pending or Aborting the call does nothing, and neither the flag nor
            // the subclass is touched.
            if (CurrentScanStatus != ScanStatus.Completed &&
                CurrentScanStatus != ScanStatus.Pending &&
                CurrentScanStatus != ScanStatus.Aborting)
            {
                ShutdownWhenComplete = setShutdown;
                SetShutdownWhenScanCompletesImp(setShutdown);
            }
        }


        public void AbortScan()
        {
            Logger.Instance.Trace("{" + GetType().Name + "}");

            // Set before notifying and before AbortScanImp, so packets arriving in the meantime
            // are already filtered to Status events only.
            CurrentScanStatus = ScanStatus.Aborting;

            // notify the UI
            var handler = ScanEventReported;
            if (handler != null)
            {
                handler(new ScanEvent
                {
                    EventType = ScanEventType.Status,
                    Status = ScanStatus.Aborting,
                });
            }

            AbortScanImp();
        }
        #endregion

        private void RecoverableScanImp()
        {
            int nEngineInitializingSince = 0;
            // Worked through: the counter rises by 10 before each retry and the check is strictly
            // greater than 600. After the attempt at 600 the client sleeps once more to reach 610,
            // and the next attempt fails, so there are 61 sleeps of 10 seconds in total.
            int nEngineInitializingSinceMax = 600; // 600 seconds = 10m (max time we will wait for a scan to start after a retry (when IsEngineInitializing is set to TRUE), before stopping)
            bool doAnotherScan;
            do
            {
                doAnotherScan = false;

                ScanImp();

                // Read after ScanImp returns, so a flag set by a packet during the attempt decides
                // the next round.
                if (EngineInitializing)
                {
                    if (nEngineInitializingSince > nEngineInitializingSinceMax)
                    {
                        // engine has been initializing for maximum time expected, assuming it's not going to initialize now

                        Logger.Instance.Trace("{" + GetType().Name + "} Timeout waiting for engine to init");

                        // Clearing both flags here leaves doAnotherScan false, so the loop ends.
                        CurrentScanStatus = ScanStatus.Completed;
                        CurrentScanResult = ScanResult.Failure;

                        EngineInitializing = false;
                        AnotherScanRunning = false;

                        // notify the UI
                        var handler = ScanEventReported;
                        if (handler != null)
                        {
                            handler(new ScanEvent
                            {
                                EventType = ScanEventType.Status,
                                Status = ScanStatus.Completed,
                                Result = ScanResult.Failure,
                                Message = ScanHelper.Resx("JID_MCD_ERROR_SCANNER_NOT_RESPONDING")
                            });
                        }
                    }
                    else
                    {
                        Thread.Sleep(10 * 1000);
                        nEngineInitializingSince += 10;
                        doAnotherScan = true;
                    }
                }

                // Unlike engine initialization, this restarts immediately with no sleep and no
                // counter, and repeats while the flag stays set.
                if (AnotherScanRunning)
                {
                    doAnotherScan = true;
                }

            } while (doAnotherScan);
        }

        private void ScanImp()
        {
            // Must run before StartScan, because packets signal _waitScanToComplete and the handle
            // has to exist once the scanner starts sending.
            PrepareWaitingForScan();

            if (StartScan())
                WaitForScanToFinish();
            else
            {
                Logger.Instance.Error("{" + GetType().Name + "} Start scan failed, Existing with an error.");

                // Clearing the flags keeps RecoverableScanImp from retrying after a failed start.
                CurrentScanStatus = ScanStatus.Completed;
                CurrentScanResult = ScanResult.Failure;

                EngineInitializing = false;
                AnotherScanRunning = false;

                // notify the UI
                try
                {
                    var handler = ScanEventReported;
                    if (handler != null)
                    {
                        handler(new ScanEvent
                        {
                            EventType = ScanEventType.Status,
                            Status = ScanStatus.Completed,
                            Result = ScanResult.Failure,
                            Message = ScanHelper.Resx("JID_MCD_ERROR_CONTROL_CENTER_CONNECTION")
                        });
                    }
                }
                catch { ;}
            }
            // Runs whether or not StartScan succeeded, so the subclass always gets its finish call
            // and the handles are always released.
            FinishScan();

            CleanupWaitingForScan();
        }

        private void PrepareWaitingForScan()
        {
            _timeElapsedInSeconds = 0;

            // A scan already running elsewhere and paused is shown as Paused straight away, and
            // its suspended state travels in Data.
            if (AnotherScanRunning && AnotherScanRunningPaused)
            {
                CurrentScanStatus = ScanStatus.Paused;
                // notify the UI
                var handler = ScanEventReported;
                if (handler != null)
                {
                    handler(new ScanEvent
                    {
                        EventType = ScanEventType.Status,
                        Status = CurrentScanStatus,
                        Data = new Dictionary<string, object>()
                        {
                            {DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED, AnotherScanRunningPaused_Suspended },
                        }
                    });
                }
            }
            else
            {
                CurrentScanStatus = ScanStatus.Pending;
            }

            CurrentPercentage = 0;
            // OnStart here and OnStop in CleanupWaitingForScan bracket each attempt.
            OnStart(null);

            dtStart = DateTime.Now;
            dtStart_set = false;
            LastRecievedPacket = DateTime.Now;
            // Fresh unsignaled handles per attempt, so a Set from an earlier attempt cannot wake
            // this one early.
            _waitScanToComplete = new AutoResetEvent(false);
            _onPowerResumeEvent = new AutoResetEvent(false);

            // Subscribed per attempt and removed in cleanup, so each attempt holds exactly one
            // subscription on the static event.
            ScanHelper.OnResume += OnPowerResumed;
        }

        private void CleanupWaitingForScan()
        {
            // Stop scan timer for UI
            try { _timer.Stop(); }
            catch {; }

            dtStart_set = false;

            // kill thread
            List<Thread> threadList = new List<Thread>();
            // Blocks until every thread that OnStop put in the list has ended.
            OnStop(threadList, null);
            foreach (Thread thr in threadList)
            {
                thr.Join();
            }

            try
            {
                _waitScanToComplete?.Close();
            }
            catch (Exception){;}

            try
            {
                _waitScanToComplete?.Dispose();
            }
            catch (Exception) { ;}
            // Nulling lets OnPowerResumed's null check turn a late resume into a no-op after
            // cleanup.
            _waitScanToComplete = null;

            try
            {
                _onPowerResumeEvent?.Close();
            }
            catch (Exception) { ;}
            try
            {
                _onPowerResumeEvent?.Dispose();
            }
            catch (Exception) { ;}
            _onPowerResumeEvent = null;

            // Without this removal, the static event would keep calling into this instance after
            // the scan.
            ScanHelper.OnResume -= OnPowerResumed;

            Logger.Instance.Trace("{" + GetType().Name + "} Finished cleanup...");
        }

        private void WaitForScanToFinish()
        {
            try
            {
                bool cont;
                // The loop repeats while cont is false, meaning "wait again"; every branch that
                // ends the scan leaves cont true.
                do
                {
                    cont = true;

                    Logger.Instance.Trace(string.Format("{{{0}}} Starting to wait for events, IsScanViewerInstance:{1}", GetType().Name, Jalvivik.Common.CommonHelper.IsScanViewerInstance));

                    // Returns 0 for completion, 1 for resume, or WaitTimeout after 300 seconds. If
                    // both handles are signaled, WaitAny reports the lower index, so completion
                    // wins over resume.
                    int returnEvent = WaitHandle.WaitAny(new WaitHandle[] { _waitScanToComplete, _onPowerResumeEvent }, new TimeSpan(0, 0, TIMEOUT_DEFAULT_IN_SECONDS));

                    Logger.Instance.Trace($"{{{GetType().Name}}} ScanNowClient WaitForScanToFinish woke up with {returnEvent}.");

                    // scan finished or error
                    if (returnEvent == 1)
                    {
                        Logger.Instance.Trace("{" + GetType().Name + "} Resumed from suspend. Will try to recovered...");

                        if (RecoverFromPowerResume())
                        {
                            // keep looping
                            Logger.Instance.Trace("{" + GetType().Name + "} Recovered from suspend. Will wait for events again...");

                            cont = false;
                        }
                        else
                        {
                            Logger.Instance.Error("{" + GetType().Name + "} Failed to recover from suspend. Exiting...");

                            CurrentScanStatus = ScanStatus.Completed;
                            CurrentScanResult = ScanResult.Failure;

                            EngineInitializing = false;
                            AnotherScanRunning = false;

                            // notify the UI
                            var handler = ScanEventReported;
                            if (handler != null)
                            {
                                handler(new ScanEvent
                                {
                                    EventType = ScanEventType.Status,
                                    Status = ScanStatus.Completed,
                                    Result = ScanResult.Failure,
                                    Message = ScanHelper.Resx("JID_MCD_ERROR_CONTROL_CENTER_CONNECTION")
                                });
                            }
                        }
                    }
                    // timeout
                    else if (returnEvent == WaitHandle.WaitTimeout)
                    {
                        Logger.Instance.Trace("{" + GetType().Name + string.Format("}} Timed out, Last packet received {0} minutes ago, will check last received packet", (DateTime.Now - LastRecievedPacket).TotalMinutes));

                        // Example: when the wait lapses and the last packet came 120 seconds ago,
                        // the client waits again. At 301 seconds it goes on to check for a resume.
                        if ((DateTime.Now - LastRecievedPacket).TotalSeconds > TIMEOUT_DEFAULT_IN_SECONDS)
                        {
                            Logger.Instance.Error("{" + GetType().Name + $"}} No packet received in the last {(DateTime.Now - LastRecievedPacket).TotalMinutes} minutes, checking if this is because of resume...");

                            // did it timeout because of a resume?
                            if (_onPowerResumeEvent.WaitOne(new TimeSpan(0, 0, 40)))
                            {
                                Logger.Instance.Trace("{" + GetType().Name + "} Resumed from suspend after time out. Will try to recover...");

                                if (RecoverFromPowerResume())
                                {
                                    // keep looping
                                    Logger.Instance.Trace("{" + GetType().Name + "} Recovered from suspend. Will wait for events again...");

                                    cont = false;
                                }
                                else
                                {
                                    Logger.Instance.Error("{" + GetType().Name + "} Failed to recover from suspend. Exiting...");

                                    CurrentScanStatus = ScanStatus.Completed;
                                    CurrentScanResult = ScanResult.Failure;

                                    EngineInitializing = false;
                                    AnotherScanRunning = false;

                                    // notify the UI
                                    var handler = ScanEventReported;
                                    if (handler != null)
                                    {
                                        handler(new ScanEvent
                                        {
                                            EventType = ScanEventType.Status,
                                            Status = ScanStatus.Completed,
                                            Result = ScanResult.Failure,
                                            Message = ScanHelper.Resx("JID_MCD_ERROR_CONTROL_CENTER_CONNECTION")
                                        });
                                    }
                                }
                            }
                            else
                            {
                                Logger.Instance.Error("{" + GetType().Name + "} No resume - looks like a legitimate timeout, exiting...");

                                CurrentScanStatus = ScanStatus.Completed;
                                CurrentScanResult = ScanResult.Failure;

                                EngineInitializing = false;
                                AnotherScanRunning = false;

                                // Only this path marks the scan as timed out. The other failures
                                // report a Failure result without it.
                                TimedOut = true;

                                // notify the UI
                                var handler = ScanEventReported;
                                if (handler != null)
                                {
                                    handler(new ScanEvent
                                    {
                                        EventType = ScanEventType.Status,
                                        Status = ScanStatus.Completed,
                                        Result = ScanResult.Failure,
                                        Message = ScanHelper.Resx("JID_MCD_ERROR_SCANNER_NOT_RESPONDING")
                                    });
                                }
                            }
                        }
                        else
                        {
                            // last packet checked out, so keep waiting
                            Logger.Instance.Trace("{" + GetType().Name + "} Last received packet checked out. Will wait again...");

                            cont = false;
                        }
                    }
                    else if (EngineInitializing)
                    {
                        // exit and restart scan
                        Logger.Instance.Trace("{" + GetType().Name + "} Engine is still initializing.");
                    }
                    else if (AnotherScanRunning)
                    {
                        // exit and restart scan
                        Logger.Instance.Warn("{" + GetType().Name + "} Another scan is running.");
                    }
                    else
                    {
                        // scan probably finished OK
                        Logger.Instance.Trace("{" + GetType().Name + "} No other conditions applied, assuming scan is completed.");
                    }

                } while (cont == false);
            }
            catch (Exception ex)
            {
                // Any exception during the wait or recovery ends the scan as Completed with a
                // Failure result, and the flags are cleared so no retry follows.
                Logger.Instance.Error("{" + GetType().Name + "} ScanNowClient.WaitForScanToFinish - Exception -", ex);

                CurrentScanStatus = ScanStatus.Completed;
                CurrentScanResult = ScanResult.Failure;

                EngineInitializing = false;
                AnotherScanRunning = false;

                // notify the UI
                var handler = ScanEventReported;
                if (handler != null)
                {
                    handler(new ScanEvent
                    {
                        EventType = ScanEventType.Status,
                        Status = ScanStatus.Completed,
                        Result = ScanResult.Failure,
                        Message = ScanHelper.Resx("JID_MCD_ERROR_CONTROL_CENTER_CONNECTION")
                    });
                }
            }
        }

        /// <summary>
        /// Called through ScanHelper.OnResume on the thread that calls ScanHelper.Resume. The null
        /// check covers a resume that arrives after cleanup.
        /// </summary>
        private void OnPowerResumed()
        {
            Logger.Instance.Warn("{" + GetType().Name + "}");
            _onPowerResumeEvent?.Set();
        }

        /// <summary>
        /// Clears the retry flags before waking the wait, so the woken attempt ends without
        /// RecoverableScanImp starting another one.
        /// </summary>
        public void StopListening()
        {
            Logger.Instance.Warn("{" + GetType().Name + "} Should stop listenning.");
            try
            {
                _timer.Stop();
            }
            catch {; }

            AnotherScanRunning = false;
            EngineInitializing = false;
            _waitScanToComplete?.Set();
        }
    }
}
