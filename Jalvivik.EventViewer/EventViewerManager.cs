/*
 * Runs the notification pipeline for one session. A folder watcher hands each queued item's
 * priority and text to StoreNotification, which parses it into a packet on the high or low queue
 * and wakes a background thread. That thread takes high-priority packets first, collapsing repeats
 * from one channel so only the newest is kept, shows each through the chosen viewer, and waits for
 * the viewer's completion event (with a timeout for low priority) before taking the next. OnStart
 * creates the viewer, wait handles, queues, thread and watcher, so it must run before the other
 * calls. OnStop signals every handle so the thread exits, then clears the queues and disposes the
 * handles.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static Jalvivik.ObjectModule.FolderWatcher;

namespace Jalvivik.EventViewer
{
    /// <summary>
    /// Start, Stop, Suspend and Resume only forward to the matching On* methods.
    /// </summary>
    public class EventViewerManager : IBaseProduct
    {
        /// <summary>
        /// Cleared by OnStop or by an exception in the processing thread; both processing loops
        /// check it to exit.
        /// </summary>
        private bool _run = true;
        private Thread _processEventsThread;
        private IEventViewer _eventViewer;
        /// <summary>
        /// Shared by the watcher callback and the processing thread; always accessed under
        /// lock(this).
        /// </summary>
        private Queue<GenericPacket> _highPackets;
        private Queue<GenericPacket> _lowPackets;
        /// <summary>
        /// While true, StoreNotification rejects new packets; packets already queued are still
        /// shown.
        /// </summary>
        private bool _suspended = false;
        /// <summary>
        /// Set by StoreNotification on each enqueue. Being auto-reset, several enqueues before the
        /// thread waits wake it only once, which is why the inner loop drains both queues before
        /// waiting again.
        /// </summary>
        AutoResetEvent _waitForCurrentNotification;
        /// <summary>
        /// Set by the completion callback so the processing thread can take the next packet; OnStop
        /// also sets it to release a waiting thread.
        /// </summary>
        AutoResetEvent _waitForExecuedNotificationToComplete;
        /// <summary>
        /// Named per session; when another process signals it, the processing thread asks the WPF
        /// application to shut down.
        /// </summary>
        EventWaitHandle _terminateEventViewerRequest = null;
        EventWaitHandle _eventViewerReady = null; // ready to receive event.
        /// <summary>
        /// Longest of the three display-time settings in milliseconds; bounds the wait on a
        /// low-priority notification.
        /// </summary>
        int _maxTimeToWaitMS = 0;

        // The watcher objects, managed by the manager.
        private FolderWatcher _folderWatcher;

        public EventViewerManager()
        {
            // Nothing to do here
        }

        /// <summary>
        /// Any priority other than exactly Protocol.Priority.Low, null included, goes to the high
        /// queue. The return value is the result of setting the wake-up event, or false when
        /// suspended, given null, or when parsing throws.
        /// </summary>
        public bool StoreNotification(string packet, string priority)
        {
            try
            {
                if (_suspended)
                {
                    return false;
                }
                if (packet == null)
                {
                    return false;
                }

                // The lock keeps the enqueue from interleaving with the processing thread's
                // collapse and dequeue of the same queues.
                lock (this)
                {
                    Logger.Instance.Trace($"Stored notification for packet {packet}");
                    if (priority == Protocol.Priority.Low)
                        _lowPackets.Enqueue(new GenericPacket(packet));
                    else
                        _highPackets.Enqueue(new GenericPacket(packet));

                    return _waitForCurrentNotification.Set();    //The wait is over.
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error -", ex);
            }
            return false;
        }

        public bool Start()
        {
            return this.OnStart();
        }

        public bool Stop(List<Thread> threads, List<Task> tasks)
        {
            return this.OnStop(threads, tasks);
        }

        public bool Suspend()
        {
            return this.OnSuspend();
        }

        public bool Resume()
        {
            return this.OnResume();
        }

        /// <summary>
        /// Order matters here: the viewer, wait handles and queues must exist before the thread
        /// starts, and the watcher is created after them because its callback enqueues at once.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            try
            {
                Jalvivik.Common.Logger.Instance.Trace("OnStart invoked");

                Jalvivik.ObjectModule.ResourceMgr.Instance.Init();

                Jalvivik.Common.Directories.Init();


                bool isCreated = false;
                // The name is suffixed with the session ID so each session's viewer has its own
                // event; an existing event of that name is opened, not replaced.
                _terminateEventViewerRequest = new EventWaitHandle(
                    initialState: false,         // Unsignaled initially
                    mode: EventResetMode.AutoReset,     // Auto-reset event
                    name: GlobalVar.REQUEST_TERMINATE_EVENT_VIEWER + System.Diagnostics.Process.GetCurrentProcess().SessionId,
                    createdNew: out isCreated,
                    eventSecurity: Events.GetEveryoneSecurityHandle()
                );

                // Example: settings of 5, 10 and 20 seconds give 20000 ms.
                _maxTimeToWaitMS = Math.Max(Jalvivik.EventViewer.Properties.Settings.Default.HighPriorityDisTimeSec,
                        Math.Max(Jalvivik.EventViewer.Properties.Settings.Default.LowPriorityDisTimeSec,
                        Jalvivik.EventViewer.Properties.Settings.Default.ExtendedHighPriorityDisTimeSec)) * 1000;

                // Windows toasts are used only on Windows 10 or later when the session's registry
                // value is non-zero and the force-WPF value is zero; force-WPF defaults to 1, so a
                // missing value selects WPF.
                if (CommonHelper.IsWindows10OrHigher())
                {
                    uint toastEnabled = RegHelper.GetDwordValue(
                        hKey: GlobalVar.ProductRootKey,
                        valueName: GlobalVar.EventViewerSessionIdentifierRegVal + System.Diagnostics.Process.GetCurrentProcess().SessionId,
                        defaultValue: (uint)0);

                    bool forceWPFToasts = RegHelper.GetDwordValue(
                        hKey: GlobalVar.ProductRootKey,
                        valueName: GlobalVar.EventViewerForceWPFToastsRegVal,
                        defaultValue: (uint)1) != 0;

                    Jalvivik.Common.Logger.Instance.Trace($"EventViewerManager OnStart - toastEnabled:{toastEnabled}, forceWPFToasts:{forceWPFToasts}");


                    if (!forceWPFToasts && toastEnabled != 0)
                    {
                        Jalvivik.Common.Logger.Instance.Trace("EventViewerManager OnStart - Using Windows Toasts for notifications.");
                        _eventViewer = new Win10Toast();
                        (_eventViewer as Win10Toast)._onNotificationCompleteEvent += EventViewerManager__onWin10ToastNotificationCompleteEvent;
                    }
                    else
                    {
                        Jalvivik.Common.Logger.Instance.Trace("EventViewerManager OnStart - Using WPF Toasts for notifications.");
                        UseWPFToast();
                    }
                }
                else
                {
                    UseWPFToast();
                }

                // Both start unsignalled; the processing thread waits on the first of them as soon
                // as it runs.
                _waitForCurrentNotification = new AutoResetEvent(false);
                _waitForExecuedNotificationToComplete = new AutoResetEvent(false);

                _highPackets = new Queue<GenericPacket>();
                _lowPackets = new Queue<GenericPacket>();


                Jalvivik.Common.Logger.Instance.Trace("Creating the processing thread.");
                // A background thread, so it does not keep the process alive on exit.
                _processEventsThread = new Thread(__processingEventsThreadFunc);
                _processEventsThread.IsBackground = true;
                _processEventsThread.Start();

                Logger.Instance.Trace("Creating the folder watcher.");
                // The watcher delivers each item through _folderWatcher__folderWatchHandler;
                // OnStart's return value reflects only whether this watcher was created.
                _folderWatcher = FoldersWatcherMgr.CreateServer(Directories.GetEventViewerQueueFolder(), _folderWatcher__folderWatchHandler);

                // Add a short delay so the folder watcher can initialize properly.
                Thread.Sleep(100);

                int sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;

                // Reset because the out flag still holds the result of the terminate event's
                // creation.
                isCreated=false;
                // Create an named event that is signalled when the EventViewer is ready to receive events.
                _eventViewerReady = new EventWaitHandle(
                    initialState: false,         // Unsignaled initially
                    mode: EventResetMode.AutoReset,     // Auto-reset event
                    name: GlobalVar.EVENT_VIEWER_READY_EVENT + sessionId,
                    createdNew: out isCreated,
                    eventSecurity: Events.GetEveryoneSecurityHandle()
                );

                //Notify the core that the plugin is ready (only after all the initializations have been done)
                Events.SignalNamedEvent(GlobalVar.EVENT_VIEWER_READY_EVENT_RESPONSE + sessionId);

                return _folderWatcher != null;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error($"Error -", ex);
                return false;
            }
        }

        /// <summary>
        /// Empty or null priority or data are logged and dropped before reaching the queues.
        /// </summary>
        private void _folderWatcher__folderWatchHandler(string priority, string data)
        {
            if (string.IsNullOrEmpty(priority) || string.IsNullOrEmpty(data))
            {
                Logger.Instance.Error("Invalid input.");
                return;
            }

            try
            {
                StoreNotification(data, priority);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the channel of the first packet with the given priority; if that channel has two
        /// or more such packets, builds a new queue without all but the last of them, keeping every
        /// other packet in order. Only one channel is collapsed per call. Example: A1, B1, A2, A3
        /// (letters are channels, all high) gives B1, A3 with queueChanged true. The old queue is
        /// cleared, so the caller must keep the returned one.
        /// </summary>
        private Queue<GenericPacket> PromoteLastNotification(Queue<GenericPacket> src, string priority, out bool queueChanged)
        {
            queueChanged = false;

            try
            {
                // If we have less than 2 elements there is nothing to promote.
                if (src == null || src.Count <= 1)
                {
                    // Null and single-element queues are returned unchanged, with queueChanged
                    // false.
                    return src;
                }

                List<int> duplicateIndexes = new List<int>();

                string sourceChannelID = string.Empty;
                for (int i = 0; i < src.Count; i++)
                {
                    // Find the first channel that matches the priority and store it.
                    if (string.IsNullOrEmpty(sourceChannelID) && src.ElementAt(i).Priority == priority)
                        sourceChannelID = src.ElementAt(i).channelid;

                    if ((src.ElementAt(i).Priority == priority) && src.ElementAt(i).channelid == sourceChannelID)
                    {
                        duplicateIndexes.Add(i);
                    }
                }

                // If we couldn't find two notifications from the same source we don't need to promote anything.
                if (duplicateIndexes.Count <= 1)
                    return src;


                Queue<GenericPacket> newSrc = new Queue<GenericPacket>();
                queueChanged = true;

                for (int i = 0; i < src.Count; i++)
                {
                    //Just copy anything that is not on the promotion index list or the last one
                    if (!duplicateIndexes.Contains(i) || (duplicateIndexes.IndexOf(i) + 1) == duplicateIndexes.Count)
                    {
                        newSrc.Enqueue(src.ElementAt(i));
                    }
                }

                // Logs the number of packets removed, e.g. 2 in the A1, B1, A2, A3 example.
                Logger.Instance.Warn($"Elimiated {src.Count - newSrc.Count} notifications.");

                src.Clear();

                return newSrc;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            // On an exception the same queue is returned, with queueChanged still false unless the
            // failure came after it was set.
            return src;
        }
        /// <summary>
        /// Sleeps until a packet is stored or termination is requested, then drains the queues one
        /// packet at a time, showing each and waiting for it to complete before taking the next.
        /// </summary>
        private void __processingEventsThreadFunc()
        {
            Logger.Instance.Trace("The Event Viewer is now ready to handle new notifications.");
            GenericPacket packet = null;
            bool queueChanged = false;

            while (_run)
            {
                try
                {
                    // WaitAny returns the lowest signalled index, so a termination request wins
                    // over a pending notification when both are set.
                    int result = WaitHandle.WaitAny(new WaitHandle[] { _terminateEventViewerRequest, _waitForCurrentNotification },
                                    -1);     // Wait indefinitely
                    // After a termination request the thread still falls through to drain the
                    // queues unless _run was also cleared; the shutdown itself is only posted to
                    // the UI dispatcher.
                    if (result == 0)
                    {
                        // _terminateRequest was signaled
                        if (_terminateEventViewerRequest != null)
                        {
                            Logger.Instance.Warn("TerminateRequest has been received: shutting down the application");
                            ShutdownApplication();
                        }
                    }


                    // In case we were signaled to stop the thread, let's do it.
                    if (_run == false)
                        break;

                    // Peek packet from queue
                    do
                    {
                        if (_run == false)
                            break;

                        #region Get One Message From the Stream

                        // Cleared each pass so the loop ends when both queues are empty.
                        packet = null;
                        lock (this)
                        {

                            // Collapsing runs before every dequeue, so a burst from one channel
                            // shows only its newest packet; the low queue is never collapsed.
                            _highPackets = PromoteLastNotification(_highPackets, Protocol.Priority.High, out queueChanged);

                            // First take all high priority
                            if (_highPackets.Count > 0)
                                packet = _highPackets.Dequeue();

                            // Only take low priority if we completed all high priority notifications
                            if (packet == null && _lowPackets.Count > 0)
                                packet = _lowPackets.Dequeue();
                        }

                        #endregion

                        // A high-priority packet first asks the viewer to close any low-priority
                        // notification on screen.
                        if (packet != null)
                        {
                            #region Destroy lower priority

                            // We just caught a packet of the highest priority so now we can kill
                            // the lower one.
                            if (packet.Priority == Protocol.Priority.High)
                                _eventViewer.TryDestroyCurrentNotification(Protocol.Priority.Low);

                            #endregion

                            #region Peak Message and send to the specific handler

                            // When the viewer returns false, nothing is awaited and the next
                            // packet is taken at once.
                            if (_eventViewer.ToastNotification(packet))
                            {
                                // High priority waits with no overall timeout, in 250 ms slices;
                                // between slices it checks whether a newer high-priority packet
                                // from the same channel has been queued and, if so, asks the
                                // viewer to close the current one.
                                if (packet.Priority == Protocol.Priority.High)
                                {
                                    // This will make sure that we exit if the _run is false, but do 
                                    // replenish (pull from queue) message in case it was promoted
                                    while (_run)
                                    {
                                        // Wait for the current packet to be completed.
                                        if (_waitForExecuedNotificationToComplete.WaitOne(250))
                                        {
                                            // Notification just completed, get out of the wait loop.
                                            break;
                                        }
                                        else
                                        {
                                            // Last notification of our priority was promoted
                                            lock (this)
                                            {
                                                // The lock keeps StoreNotification from changing the
                                                // queue while it is scanned.
                                                for (int i = 0; i < _highPackets.Count; i++)
                                                {
                                                    if (_highPackets.ElementAt(i).Priority == packet.Priority
                                                     && _highPackets.ElementAt(i).channelid == packet.channelid)
                                                    {
                                                        //Destroy only if we found a newer version.
                                                        _eventViewer.TryDestroyCurrentNotification(packet.Priority);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Add some buffer time (1500ms) to ensure the notification has time to complete
                                    // Wait for this notification to  complete, if it didn't commplete in a reasonable time
                                    // exit. because our objective is to create toasts, waiting for userinput, adn not to 
                                    // wait forver.

                                    #region Handle Low Priority Notification:


                                    if (_waitForExecuedNotificationToComplete.WaitOne(_maxTimeToWaitMS + (1500)))
                                    {
                                        // Notification just completed, get out of the wait loop.
                                    }
                                    else
                                    {
                                        // The thread moves on after the timeout anyway; a
                                        // completion that arrives later stays set in the
                                        // auto-reset event and releases the next wait at once.
                                        Logger.Instance.Error($"Notification {packet.PacketShortID ?? "NULL"} didn't completed in timelly fashion ?");
                                    }

                                    #endregion
                                }
                            }

                            #endregion
                        }

                    } while (packet != null && _run);
                }
                catch (Exception ex)
                {
                    // Any exception clears _run and ends the thread, so later packets are queued
                    // but not shown.
                    _run = false;
                    Logger.Instance.Error($"Error -", ex);
                    break;
                }
            }
        }

        /// <summary>
        /// WPF is touched only in this method and the two below, so the manager's other methods
        /// compile where WPF is missing (Mono). There the WPF viewer cannot be made, and the
        /// notifications go through the Windows 10 toast API, which the WinRT stand-in serves.
        /// </summary>
        private void UseWPFToast()
        {
            // Only a type-load or missing-file failure leads to the Windows toast viewer; other
            // exceptions reach OnStart's catch.
            try
            {
                UseWPFToastCore();
            }
            catch (Exception ex) when (ex is TypeLoadException || ex is System.IO.FileNotFoundException)
            {
                Logger.Instance.Warn("EventViewerManager OnStart - WPF is missing, using Windows Toasts for notifications: " + ex.Message);
                _eventViewer = new Win10Toast();
                (_eventViewer as Win10Toast)._onNotificationCompleteEvent += EventViewerManager__onWin10ToastNotificationCompleteEvent;
            }
        }

        /// <summary>
        /// Kept out of line so that a failure to load the WPF viewer type happens when this method
        /// is compiled, at the call in UseWPFToast, where the catch can handle it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void UseWPFToastCore()
        {
            _eventViewer = new WPFToast();
            (_eventViewer as WPFToast)._onNotificationCompleteEvent += EventViewerManager__onWPPFToastNotificationCompleteEvent;
        }

        /// <summary>
        /// Posts the shutdown to the WPF dispatcher so that it runs on the UI thread, not on the
        /// processing thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ShutdownApplication()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Application.Current.Shutdown();
            }));
        }

        /// <summary>
        /// Shared completion handler for both viewer kinds. Only a non-null packet releases the
        /// wait, so a completion with null leaves the thread waiting (high priority) or timing out
        /// (low).
        /// </summary>
        private void onNotificationCompete(object sender, GenericPacket packet)
        {
            try
            {
                if (packet != null)                {
                    Logger.Instance.Trace($"Packet ID:'{packet.PacketShortID ?? "NULL"}' completed.");
                    _waitForExecuedNotificationToComplete.Set();
                }
                else
                {
                    Logger.Instance.Warn($"onNotificationCompete - Null packet submitted.");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        private void EventViewerManager__onWin10ToastNotificationCompleteEvent(object sender, GenericPacket packet)
        {
            onNotificationCompete(sender, packet);
        }

        private void EventViewerManager__onWPPFToastNotificationCompleteEvent(object sender, GenericPacket packet)
        {
            onNotificationCompete(sender, packet);
        }

        /// <summary>
        /// _run is cleared before the wake-up events are set, so the woken thread sees it and
        /// exits. Setting the terminate event also wakes it; because index 0 is checked first, the
        /// thread may post an application shutdown before it sees _run is false.
        /// </summary>
        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            try
            {
                // The thread is added to the caller's list so the caller can wait for it after
                // this returns.
                threads.Add(_processEventsThread);

                try
                {
                    _eventViewerReady?.Close();
                }
                catch (Exception)
                {
                    // ignore;
                }

                try
                {
                    _eventViewerReady?.Dispose();
                }
                catch (Exception)
                {
                    // ignore;
                }
                _eventViewerReady = null;

                _run = false;

                // Signal in case we are waiting already
                if (_waitForCurrentNotification != null)
                    _waitForCurrentNotification.Set();

                if (_waitForExecuedNotificationToComplete != null)
                    _waitForExecuedNotificationToComplete.Set();


                // Signal in case we are waiting already
                if (_terminateEventViewerRequest != null)
                    _terminateEventViewerRequest.Set();


                // Clearing the queues under the lock drops every notification not yet shown.
                lock (this)
                {
                    if (_lowPackets != null)
                        _lowPackets.Clear();
                    if (_highPackets != null)
                        _highPackets.Clear();
                }

                if (_waitForCurrentNotification != null)
                    _waitForCurrentNotification.Dispose();

                if (_waitForExecuedNotificationToComplete != null)
                    _waitForExecuedNotificationToComplete.Dispose();

                if (_terminateEventViewerRequest != null)
                    _terminateEventViewerRequest.Dispose();


                ResourceMgr.Instance.DeInit();

                bool retval = true;
                // The watcher's stop result is not reflected in the return value.
                if (_folderWatcher != null)
                {
                    _folderWatcher.OnStop(threads, tasks);
                }

                return retval;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error -", ex);
                return false;
            }
        }

        /// <summary>
        /// An early resume does the same as a normal resume.
        /// </summary>
        public bool OnEarlyResume()
        {
            return this.OnResume();
        }

        /// <summary>
        /// _suspended is cleared only when the watcher resumes (or there is none), so on failure
        /// new notifications stay rejected.
        /// </summary>
        public bool OnResume()
        {
            try
            {
                bool retVal = true;
                if (_folderWatcher != null)
                {
                    retVal = _folderWatcher.OnResume();
                }

                if (retVal == true)
                {
                    _suspended = false;
                }
                return retVal;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// _suspended is set only when the watcher suspends (or there is none); the queues are not
        /// cleared, so packets already stored are still shown.
        /// </summary>
        public bool OnSuspend()
        {
            try
            {
                bool retVal = true;
                if (_folderWatcher != null)
                {
                    retVal = _folderWatcher.OnSuspend();
                }
                if (retVal == true)
                {
                    _suspended = true;
                }
                return retVal;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// No scheduled work is handled; the notification is ignored.
        /// </summary>
        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }
    }
}
