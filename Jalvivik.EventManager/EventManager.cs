/*
 * Queues incoming EventItem objects by priority and hands each one to callbacks registered by
 * channel id or by event type, using two background worker threads. AddEvent places an event in
 * the high or low queue and signals the matching AutoResetEvent. Each worker then wakes, takes a
 * snapshot of its queue under lock(this), and passes each item to DistributeToConsumers, which
 * calls the callbacks while holding a reader lock. The low-priority worker parks itself between
 * items whenever the high queue is non-empty, and the high-priority worker, which polls every 10
 * ms, releases it once that queue has drained. OnStart must run before any event is accepted,
 * because the object starts suspended; OnStop ends both workers, empties the queues and consumer
 * maps, and closes the wait handles.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Jalvivik.EventManager
{
    /// <summary>
    /// EventManager 
    /// </summary>
    public class EventManager : IEventManager
    {
        #region Register & Unregister Event Stream
        /// <summary>
        /// Adds CallBack to the list stored under val, creating that list on the first registration
        /// for the key. It returns false only for a null dictionary, an empty key or an exception.
        /// Registering a callback that is already in the list is ignored and still returns true.
        /// Callers hold the writer lock of _consumersStreamLocker around this call.
        /// </summary>
        private bool _registerEventStream(Dictionary<String, List<Action<EventItem>>> dictionary, String val, Action<EventItem> CallBack)
        {
            bool ret = false;
            try
            {
                if (dictionary == null || String.IsNullOrEmpty(val))
                {
                    Logger.Instance.Error("Invalid input.", false);
                    return ret;
                }

                ret = true;
                List<Action<EventItem>> lstCB = null;
                dictionary.TryGetValue(val, out lstCB);

                if (lstCB == null)
                {
                    lstCB = new List<Action<EventItem>>();
                    lstCB.Add(CallBack);
                    dictionary.Add(val, lstCB);
                }
                else if (!lstCB.Contains(CallBack))
                {
                    lstCB.Add(CallBack);
                    Logger.Instance.Trace(String.Format("Registered to {0} by '{1}'", dictionary.GetType().ToString(), val));
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("EventLayer _registerEventStream Error - " + exp.Message, false);
                return false;
            }
            return ret;
        }

        /// <summary>
        /// Removes CallBack from the list under val and drops the key once its list is empty. The
        /// result is true only when that key's list held the callback. When val equals
        /// GlobalVar._any_, the callback is also stripped from the lists of all other keys, but
        /// that extra pass does not change the result. Callers hold the writer lock.
        /// </summary>
        public bool _unRegisterEventStream(Dictionary<String, List<Action<EventItem>>> dictionary, String val, Action<EventItem> CallBack)
        {
            bool ret = false;
            try
            {
                if (dictionary == null || String.IsNullOrEmpty(val))
                {
                    Logger.Instance.Error("Invalid input.", false);
                    return false;
                }
                ret = false;
                List<Action<EventItem>> lstCB = null;
                dictionary.TryGetValue(val, out lstCB);

                if (lstCB != null && lstCB.Contains(CallBack))
                {
                    ret = lstCB.Remove(CallBack);
                    if (lstCB.Count == 0)
                    {
                        // Dropping the empty key lets RegisteredChannelsCount fall back to zero
                        // when nobody listens, and AddEvent and PopEvents use that zero to discard
                        // events early.
                        dictionary.Remove(val);
                    }
                }
                //for "any":
                if (val == GlobalVar._any_)
                {
                    // List.Remove deletes only the first occurrence, so the do-while repeats it
                    // until the callback is gone from each list.
                    bool found = false;
                    foreach (KeyValuePair<String, List<Action<EventItem>>> kvp in dictionary)
                    {
                        do
                        {
                            found = kvp.Value.Remove(CallBack);
                        }
                        while (found);
                    }
                }

            }
            catch (Exception exp)
            {
                Logger.Instance.Error("EventLayer _unRegisterEventStream Error - " + exp.Message, false);
                return false;
            }
            return ret;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Cleared only by OnStop; AddEvent, both worker loops, PopEvents and DistributeToConsumers
        /// all check it to stop work.
        /// </summary>
        private bool _run = true;
        /// <summary>
        /// Set in OnStart from a registry DWORD; when true, AddEvent writes each accepted event to
        /// a file.
        /// </summary>
        private bool _recordPackets;
        /// <summary>
        /// Seeded with the current tick count and pre-incremented once per recorded event, so file
        /// names stay distinct within a run. Example: a seed of 1000 gives a first file named
        /// "1001_&lt;type&gt;.txt".
        /// </summary>
        private long _indexerRecord = DateTime.Now.Ticks;
        private String _recordFolder = string.Empty;
        /// <summary>
        /// Starts true, so AddEvent rejects events until OnStart clears it after both workers have
        /// started.
        /// </summary>
        private bool _suspended = true;
        /// <summary>
        /// Guards both consumer dictionaries. RegisteredChannelsCount and DistributeToConsumers
        /// take it for reading; register, unregister and OnStop take it for writing. The queues and
        /// the suspend flags use lock(this) instead.
        /// </summary>
        ReaderWriterLock _consumersStreamLocker = new ReaderWriterLock();
        /// <summary>
        /// Keys are channel ids, plus GlobalVar._any_ for callbacks that receive every event; each
        /// value holds callbacks in registration order.
        /// </summary>
        Dictionary<String, List<Action<EventItem>>> _dicChannelConsumers = new Dictionary<string, List<Action<EventItem>>>();
        /// <summary>
        /// Same layout as the channel map, keyed by event type instead.
        /// </summary>
        Dictionary<String, List<Action<EventItem>>> _dicTypeConsumers = new Dictionary<string, List<Action<EventItem>>>();
        Thread _highPriorityEventsThread;
        Thread _lowPriorityEventsThread;
        /// <summary>
        /// Set by AddEvent for each queued event. Because it auto-resets, several Sets before one
        /// wait produce a single wake-up, which is why PopEvents takes the whole queue at once.
        /// </summary>
        AutoResetEvent _onNewHighPriorityEvent = new AutoResetEvent(false);
        AutoResetEvent _onNewLowPriorityEvent = new AutoResetEvent(false);
        /// <summary>
        /// Parks the low-priority worker while high-priority events are pending. It is signalled
        /// by the high-priority worker once the high queue is empty, and by OnStop.
        /// </summary>
        AutoResetEvent _onLowPriorityQueueHolder = new AutoResetEvent(false);
        /// <summary>
        /// True while the low-priority worker is parked on _onLowPriorityQueueHolder; the
        /// high-priority worker reads it to know that a release is due.
        /// </summary>
        private bool _lowPriortyPopSuspended = false;
        Queue<EventItem> _highQueueEvents = new Queue<EventItem>();
        Queue<EventItem> _lowQueueEvents = new Queue<EventItem>();

        #endregion

        #region C-tor & D-tor
        public EventManager()
        {
        }
        #endregion

        #region Interfaces implementations

        #region IBaseProduct

        /// <summary>
        /// Start running the EventManager object.
        /// </summary>
        /// <param name="privateData"></param>
        public bool OnStart(Object privateData = null)
        {
            try
            {
                // Any nonzero registry value turns recording on; the default of 0 leaves it off.
                _recordPackets = RegHelper.GetDwordValue(GlobalVar.ProductRootKey, GlobalVar.RecordPacketsRegVal, 0) != 0 ? true : false;
                if (_recordPackets)
                {
                    try
                    {
                        // Failures here are ignored and recording stays on; later write failures
                        // are swallowed inside AddEvent.
                        _recordFolder = Path.Combine(Directories.GetSuiteInstallFolder(), "Packets");
                        Directory.CreateDirectory(_recordFolder);
                    }
                    catch (Exception) { }
                }

                _highPriorityEventsThread = new Thread(_highPriorityExecutionThread);
                // Background threads do not keep the process alive if OnStop is never called.
                _highPriorityEventsThread.IsBackground = true;

                _highPriorityEventsThread.Start();

                _lowPriorityEventsThread = new Thread(_lowPriorityExecutionThread);
                _lowPriorityEventsThread.IsBackground = true;

                _lowPriorityEventsThread.Start();

                // Unsuspending comes last, so AddEvent accepts events only after both workers
                // exist.
                Suspended = false;

                return true;
            }
            catch (Exception exp)
            {
                Jalvivik.Common.Logger.Instance.Error("EventLayer OnStart Error - " + exp.Message, false);
            }

            return false;
        }

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Counts keys, not callbacks, across both maps; a value of 0 means nobody is listening.
        /// Returns 0 if taking the lock or reading throws.
        /// </summary>
        public int RegisteredChannelsCount
        {
            get
            {
                try
                {
                    _consumersStreamLocker.AcquireReaderLock(Timeout.Infinite);
                    int ret = _dicChannelConsumers.Count + _dicTypeConsumers.Count;
                    _consumersStreamLocker.ReleaseReaderLock();
                    return ret;
                }
                catch (Exception exp)
                {
                    Jalvivik.Common.Logger.Instance.Error("EventLayer RegisteredChannelsCount Error - " + exp.Message, false);
                }
                return 0;
            }
        }

        /// <summary>
        /// Read by the high worker to decide when the parked low worker may resume, and by
        /// PopEvents before each low item.
        /// </summary>
        public int HighQueueCount
        {
            get
            {
                lock (this)
                {
                    return _highQueueEvents.Count;
                }
            }
        }

        public int LowQueueCount
        {
            get
            {
                lock (this)
                {
                    return _lowQueueEvents.Count;
                }
            }
        }

        /// <summary>
        /// This property controls the action of popping events from internal queue.
        /// When set to false, events will be poping continusly (as they are added by producer)
        /// When set to true, data will not be
        /// poped out from queue. Event will remain in queue until this property vet to false.
        /// </summary>
        public bool Suspended
        {
            get
            {
                lock (this)
                {
                    return _suspended;
                }
            }

            // While true, AddEvent returns false, DistributeToConsumers skips items, PopEvents
            // stops its batch, and the next PopEvents call empties both queues.
            set
            {
                lock (this)
                {
                    _suspended = value;
                }
            }
        }

        /// <summary>
        /// Set by the low-priority pass of PopEvents just before it parks, and cleared by the high
        /// worker just before it signals the holder.
        /// </summary>
        public bool LowPriortyPopSuspended
        {
            get
            {
                lock (this)
                {
                    return _lowPriortyPopSuspended;
                }
            }
            set
            {
                lock (this)
                {
                    _lowPriortyPopSuspended = value;
                }
            }
        }
        #endregion

        #region Publics

        /// <summary>
        /// This function is a suspisious. Here, event layer takes the
        /// event from the data manager and puts it in the queue. We need to
        /// avoid copying this event and just store reference. We need to be
        /// sure the data manager will not remove this event by calling FreeNextEvent while
        /// we've used its event.
        /// </summary>
        public bool AddEvent(EventItem eventItem)
        {
            try
            {
                // A null item, a suspended manager or a stopped manager makes the call return
                // false without queuing.
                if (Suspended || !_run || eventItem == null)
                {
                    return false;
                }

                // With no keys in either map, the event is dropped but still reported as accepted.
                if (RegisteredChannelsCount == 0)
                {
                    return true;
                }

                bool bRet = true;

                lock (this)
                {
                    // IMPORTANT: Take only a reference to the event so when ResetNextEvent
                    // is called the event will remain
                    if (_recordPackets)
                    {
                        try
                        {
                            // Writes the event's _data as UTF-8 to "<counter>_<_type>.txt" in the
                            // recording folder; a failed write does not stop the event from being
                            // queued.
                            File.WriteAllBytes(Path.Combine(_recordFolder, (++_indexerRecord).ToString() + "_" + eventItem._type + ".txt"), Encoding.UTF8.GetBytes(eventItem._data));
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Only High and Low are routed; any other priority is logged and the method
                    // returns false without queuing.
                    if (eventItem._priority == EventPriority.High)
                    {
                        // Add to high priority queue
                        _highQueueEvents.Enqueue(eventItem);
                        // notify for event
                        _onNewHighPriorityEvent.Set();
                    }
                    else if (eventItem._priority == EventPriority.Low)
                    {
                        // Add to low priority queue
                        _lowQueueEvents.Enqueue(eventItem);
                        // notify for event
                        _onNewLowPriorityEvent.Set();
                    }
                    else
                    {
                        Logger.Instance.Error("Invalid event priority " + eventItem._priority.ToString(), false);
                        bRet = false;
                    }
                }

                return bRet;
            }
            catch (Exception exp)
            {
                Jalvivik.Common.Logger.Instance.Error("EventLayer AddEvent Error - " + exp.Message, false);
            }

            return false;
        }
        /// <summary>
        /// Set callback for group of events (defined with channel id).
        /// Event layer owns the ability to stream events.
        /// </summary>
        public bool RegisterEventStreamByChannel(String channelID, Action<EventItem> CallBack)
        {
            try
            {
                // Waits with no timeout, so registration blocks while a delivery holds the reader
                // lock in DistributeToConsumers.
                _consumersStreamLocker.AcquireWriterLock(Timeout.Infinite);
                bool ret = _registerEventStream(_dicChannelConsumers, channelID, CallBack);
                Logger.Instance.Trace(String.Format("There are {0} type consumers and {1} channel consumers", _dicTypeConsumers.Count.ToString(), _dicChannelConsumers.Count.ToString()));
                _consumersStreamLocker.ReleaseWriterLock();
                return ret;
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("EventLayer RegisterEventStreamByChannel Error - " + exp.Message, false);
            }
            return false;
        }

        public bool RegisterEventStreamByType(String type, Action<EventItem> CallBack)
        {
            try
            {
                // Same flow as channel registration but against the type map, so the key is
                // matched against each event's _type.
                _consumersStreamLocker.AcquireWriterLock(Timeout.Infinite);
                bool ret = _registerEventStream(_dicTypeConsumers, type, CallBack);
                Logger.Instance.Trace(String.Format("There are {0} type consumers and {1} channel consumers", _dicTypeConsumers.Count.ToString(), _dicChannelConsumers.Count.ToString()));
                _consumersStreamLocker.ReleaseWriterLock();
                return ret;
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("EventLayer RegisterEventStreamByType Error - " + exp.Message, false);
            }
            return false;
        }

        public bool UnRegisterEventStreaByChannel(String channelID, Action<EventItem> CallBack)
        {
            try
            {
                // Passing GlobalVar._any_ as channelID also removes the callback from every
                // channel key, but not from the type map.
                _consumersStreamLocker.AcquireWriterLock(Timeout.Infinite);
                bool ret = _unRegisterEventStream(_dicChannelConsumers, channelID, CallBack);
                Logger.Instance.Trace(String.Format("There are {0} type consumers and {1} channel consumers", _dicTypeConsumers.Count.ToString(), _dicChannelConsumers.Count.ToString()));
                _consumersStreamLocker.ReleaseWriterLock();
                return ret;
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("EventLayer UnRegisterEventStreaByChannel Error - " + exp.Message, false);
            }
            return false;
        }

        public bool UnRegisterEventStreaByType(String type, Action<EventItem> CallBack)
        {
            try
            {
                // Passing GlobalVar._any_ as type also removes the callback from every type key,
                // but not from the channel map.
                _consumersStreamLocker.AcquireWriterLock(Timeout.Infinite);
                bool ret = _unRegisterEventStream(_dicTypeConsumers, type, CallBack);
                Logger.Instance.Trace(String.Format("There are {0} type consumers and {1} channel consumers", _dicTypeConsumers.Count.ToString(), _dicChannelConsumers.Count.ToString()));
                _consumersStreamLocker.ReleaseWriterLock();
                return ret;
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("EventLayer UnRegisterEventStreaByType Error - " + exp.Message, false);
            }
            return false;
        }

        #endregion

        #region Privetes

        /// <summary>
        /// Thread execution wrapper. Wait for new event and then pop it. This
        /// function also suspend the poping events (goto wait) if the user
        /// set the flag.
        /// </summary>
        void _highPriorityExecutionThread()
        {
            try
            {
                bool NewEvent = false;
                // Runs until OnStop clears _run; OnStop also sets the event so the wait ends
                // promptly.
                while (_run)
                {
                    //Wait for event (timeout = 10[msec])
                    NewEvent = _onNewHighPriorityEvent.WaitOne(10);

                    // just checking flag for exit condition:
                    if (_run == false)
                    {
                        break;
                    }
                    // The 10 ms timeout makes this check run even when no high event arrives, so a
                    // parked low worker is released within about one timeout after the high queue
                    // drains. The flag is cleared before the Set so a later pass does not release
                    // again.
                    if (this.HighQueueCount == 0 && this.LowPriortyPopSuspended == true)
                    {
                        this.LowPriortyPopSuspended = false;
                        _onLowPriorityQueueHolder.Set();
                        // wake up the low pop
                    }
                    if (NewEvent == true)
                    {
                        // Only a signal leads to PopEvents; a timeout just loops back to the
                        // release check.
                        PopEvents(EventPriority.High);
                    }
                }
            }
            catch (Exception exp)
            {
                // An exception that escapes the loop ends this worker; unlike the low worker, it
                // has no per-iteration catch.
                Jalvivik.Common.Logger.Instance.Error("EventLayer _highPriorityExecutionThread Error - " + exp.Message, false);
            }
        }

        /// <summary>
        /// Blocks without a timeout. OnStop's Set on _onNewLowPriorityEvent is what wakes it to see
        /// _run false. Exceptions are caught per iteration, so the loop keeps running after a
        /// failure.
        /// </summary>
        void _lowPriorityExecutionThread()
        {
            while (_run)
            {
                try
                {
                    //Wait for event 
                    _onNewLowPriorityEvent.WaitOne();

                    // just checking flag for exit condition:
                    if (_run == false)
                    {
                        break;
                    }

                    PopEvents(EventPriority.Low);
                }
                catch (Exception exp)
                {
                    Jalvivik.Common.Logger.Instance.Error("EventLayer _lowPriorityExecutionThread Error - " + exp.Message, false);
                }
            }
        }

        /// <summary>
        /// Takes every event currently in the queue for queuePriority and delivers them one by one
        /// on the calling worker thread. The snapshot is copied and the shared queue cleared inside
        /// lock(this), so AddEvent can keep enqueuing while callbacks run without that lock held.
        /// </summary>
        void PopEvents(EventPriority queuePriority)
        {
            try
            {
                // Empties both queues, not only the one for queuePriority, when nobody is
                // registered or while suspended.
                if (this.RegisteredChannelsCount == 0 || this.Suspended == true)
                {
                    // No channles registeded or we are asked to pause - Paused mode
                    PurgeQueues();
                    return;
                }

                Queue<EventItem> EventsQueue = null;
                lock (this)
                {
                    // An empty queue leaves EventsQueue null and the loop does nothing. Example: a
                    // Set that lands after the worker has woken but before it takes the snapshot
                    // causes one extra wake-up that finds nothing.
                    if (queuePriority == EventPriority.High && _highQueueEvents.Count > 0)
                    {
                        EventsQueue = new Queue<EventItem>(_highQueueEvents);
                        _highQueueEvents.Clear();
                    }
                    else if (queuePriority == EventPriority.Low && _lowQueueEvents.Count > 0)
                    {
                        EventsQueue = new Queue<EventItem>(_lowQueueEvents);
                        _lowQueueEvents.Clear();
                    }
                }

                // We are working till queue empty
                while (_run == true && this.Suspended == false && EventsQueue != null && EventsQueue.Count > 0)
                {
                    //low priority queue
                    if (queuePriority == EventPriority.Low && this.HighQueueCount > 0)
                    {
                        // Checked before every low item, so a high event arriving mid-batch pauses
                        // the batch at the next item. Example: with three low items, if a high
                        // event is queued after the first is delivered, this worker parks. The
                        // high worker delivers its event, then on its next loop sees
                        // HighQueueCount 0 and signals, and the second low item follows.
                        this.LowPriortyPopSuspended = true;
                        // Waits with no timeout. A parked low-priority worker stays blocked until
                        // the high-priority worker or OnStop releases it.
                        _onLowPriorityQueueHolder.WaitOne(Timeout.Infinite);
                        // we need to hold until signal recived that high priority queue is empty 
                    }


                    // If _run or Suspended change mid-batch, the loop ends and the undelivered
                    // items in the local snapshot are discarded, since they are no longer in
                    // either shared queue.
                    DistributeToConsumers(EventsQueue.Dequeue());
                }
            }
            catch (Exception exp)
            {
                Jalvivik.Common.Logger.Instance.Error("EventLayer PopEvents Error - " + exp.Message, false);
            }
        }

        /// <summary>
        /// Calls callbacks in a fixed order: channel any-listeners, listeners for item._channelid,
        /// type any-listeners, then listeners for item._type. A callback registered under several
        /// matching keys is called once per key.
        /// </summary>
        void DistributeToConsumers(EventItem item)
        {
            try
            {
                // Rechecked for each item, so items dequeued before a suspend or stop are not
                // delivered.
                if (Suspended || !_run || item == null)
                {
                    return;
                }

                _consumersStreamLocker.AcquireReaderLock(Timeout.Infinite);
                // The reader lock is held through every callback. An exception from a callback
                // skips the remaining callbacks for this item; the outer catch logs it and the
                // finally releases the lock.
                try
                {
                    bool wasDistributed = false;
                    if (_dicChannelConsumers != null)
                    {
                        List<Action<EventItem>> CallBackList;
                        //first invoce * consumers;
                        CallBackList = null;
                        _dicChannelConsumers.TryGetValue(GlobalVar._any_, out CallBackList);
                        if (CallBackList != null)
                        {
                            foreach (Action<EventItem> CallBack in CallBackList)
                            {
                                wasDistributed = true;
                                CallBack(item);
                            }
                        }

                        // invoke channel consumer
                        CallBackList = null;
                        _dicChannelConsumers.TryGetValue(item._channelid, out CallBackList);
                        if (CallBackList != null)
                        {
                            foreach (Action<EventItem> CallBack in CallBackList)
                            {
                                wasDistributed = true;
                                CallBack(item);
                            }
                        }

                        //first invoce * consumers;
                        CallBackList = null;
                        _dicTypeConsumers.TryGetValue(GlobalVar._any_, out CallBackList);
                        if (CallBackList != null)
                        {
                            foreach (Action<EventItem> CallBack in CallBackList)
                            {
                                wasDistributed = true;
                                CallBack(item);
                            }
                        }

                        // invoke type consumer
                        CallBackList = null;
                        _dicTypeConsumers.TryGetValue(item._type, out CallBackList);
                        if (CallBackList != null)
                        {
                            foreach (Action<EventItem> CallBack in CallBackList)
                            {
                                wasDistributed = true;
                                CallBack(item);
                            }
                        }
                    }

                    // Warns, including the event's _data, when no callback ran, except for
                    // updater-type events.
                    if (!wasDistributed && item._type != Protocol.Updater.Type)
                    {
                        Jalvivik.Common.Logger.Instance.Warn("EventLayer DistributeToConsumers - There is no consumer for event: " + item._data, true);
                    }
                }
                finally
                {
                    _consumersStreamLocker.ReleaseReaderLock();
                }
            }
            catch (Exception exp)
            {
                Jalvivik.Common.Logger.Instance.Error("EventLayer DistributeToConsumers Error - " + exp.Message, false);
            }
        }

        /// <summary>
        /// Drops all queued events of both priorities under the same lock that AddEvent uses.
        /// </summary>
        void PurgeQueues()
        {
            try
            {
                lock (this)
                {
                    _highQueueEvents.Clear();
                    _lowQueueEvents.Clear();
                }
            }
            catch (Exception exp)
            {
                Jalvivik.Common.Logger.Instance.Error("EventLayer PurgeQueues Error - " + exp.Message, false);
            }
        }

        #endregion

        #region IBaseProduct Members

        /// <summary>
        /// Always returns true, even after a logged exception. The two worker threads are appended
        /// to the caller's threads list; tasks is not used.
        /// </summary>
        public bool OnStop(List<Thread> threads, List<System.Threading.Tasks.Task> tasks)
        {
            try
            {
                lock (this)
                {
                    Suspended = true;
                    _run = false;
                    // All three events are signalled so that any worker blocked in WaitOne,
                    // including a low worker parked inside PopEvents, wakes and sees _run false.
                    _onNewHighPriorityEvent.Set();
                    _onNewLowPriorityEvent.Set();
                    _onLowPriorityQueueHolder.Set();
                    _highQueueEvents.Clear();
                    _lowQueueEvents.Clear();
                    threads.Add(_highPriorityEventsThread);
                    threads.Add(_lowPriorityEventsThread);
                }

                // Waits for any delivery still holding the reader lock before clearing the
                // consumer maps.
                _consumersStreamLocker.AcquireWriterLock(Timeout.Infinite);
                foreach (KeyValuePair<String, List<Action<EventItem>>> kvp in _dicChannelConsumers)
                {
                    kvp.Value.Clear();
                }
                _dicChannelConsumers.Clear();
                _dicTypeConsumers.Clear();
                _consumersStreamLocker.ReleaseWriterLock();

                try
                {
                    // Each handle is closed and set to null on its own; errors from closing are
                    // ignored.
                    if (_onNewHighPriorityEvent != null) { _onNewHighPriorityEvent.Close(); _onNewHighPriorityEvent = null; }
                }
                catch (Exception) { }

                try
                {
                    if (_onNewLowPriorityEvent != null) { _onNewLowPriorityEvent.Close(); _onNewLowPriorityEvent = null; }
                }
                catch (Exception) { }
                try
                {
                    if (_onLowPriorityQueueHolder != null) { _onLowPriorityQueueHolder.Close(); _onLowPriorityQueueHolder = null; }
                }
                catch (Exception) { }
            }
            catch (Exception exp)
            {
                Jalvivik.Common.Logger.Instance.Error("EventLayer OnStop Error - " + exp.Message, false);
            }
            return true;
        }

        public bool OnSuspend()
        {
            // Only sets the flag; queued events are purged on the next PopEvents call, and the
            // method returns true.
            Suspended = true;
            return Suspended;
        }

        /// <summary>
        /// Scheduler notifications are ignored.
        /// </summary>
        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        public bool OnEarlyResume()
        {
            // Early resume behaves exactly like OnResume.
            return OnResume();
        }

        public bool OnResume()
        {
            // AddEvent accepts events again, and workers continue from the next signal; events
            // purged while suspended are not restored.
            Suspended = false;
            return true;
        }


        #endregion
    }
}
