/*
 * Runs one background thread that drains two priority lists of queued items, strings or
 * GenericPacket objects, and hands each item to an overridable onNewQueueObject. Pushes add to the
 * high or low list under a lock on the instance and set an auto-reset event. The thread wakes on
 * that event, and Pop moves the whole high list, or the whole low list when high is empty, into a
 * working list that it processes outside the lock. OnStart, OnStop, OnSuspend and OnResume control
 * the thread and the suspended flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvivik.Common;


namespace Jalvivik.ObjectModule
{
    public class QueueBase : IBaseProduct
    {
        /// <summary>
        /// With auto-reset, several pushes before the thread wakes collapse into one signal. That
        /// is enough because Pop keeps draining until both lists are empty.
        /// </summary>
        AutoResetEvent _onNewObject = new AutoResetEvent(false);

        /// <summary>
        /// Working list, filled and cleared under the lock but iterated outside it, by the worker
        /// thread only.
        /// </summary>
        List<object> _queuePop = new List<object>();
        List<object> _queueLow = new List<object>();
        List<object> _queueHigh = new List<object>();

        bool _run = true;

        private Thread _objectThread = null;

        private bool _suspended = false;

        bool Push(object Obj, string priority = "")
        {
            try
            {
                if (Obj == null)
                    throw new ArgumentNullException();

                lock (this)
                {
                    try
                    {
                        // Only a value equal to Protocol.Priority.High goes to the high list. Any
                        // other value, including the empty default, means low.
                        if (priority == Protocol.Priority.High)
                            _queueHigh.Add(Obj);
                        else
                           _queueLow.Add(Obj);

                        // The push result is the result of setting the event.
                        return _onNewObject.Set();
                    }
                    catch (Exception)
                    { }
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message, true);
            }
            return false;
        }

        public bool Suspended
        {
            get { lock (this) { return _suspended; } }
            set { lock (this) { _suspended = value; } }
        }

        public bool Push(String data, string priority = "")
        {
            return Push((object)string.Copy(data), priority);
        }

        public bool Push(List<String> data, string priority = "")
        {
            bool rtrn = true;
            foreach (string o in data)
            {
                // Using &= keeps pushing after a failure and returns false if any single push
                // failed.
                rtrn &= Push((object)string.Copy(o), priority);
            }
            return rtrn;
        }

        public bool Push(GenericPacket packet, string priority = "")
        {
            return Push(packet.Clone(), priority);
        }

        public bool PushSync(GenericPacket packet, int millisecondsTimeout, string priority = "")
        {
            EventWaitHandle evt = null;

            try
            {
                // A fresh GUID names the event. That name is attached to the queued copy under
                // Protocol.SenderEvent, and the method then blocks until an event of that name is
                // set or the timeout passes.
                string sName = Guid.NewGuid().ToString();

                evt = Events.CreateNamedEvent(sName);

                GenericPacket p = (GenericPacket)packet.Clone();
                p.AddValue(Protocol.SenderEvent, sName);

                bool rtrn = Push((object)p, priority);
                bool bRetVal = evt.WaitOne(millisecondsTimeout);

                // The result is true only when the push succeeded and the event was signalled in
                // time. On a timeout the result is false, but the packet stays queued.
                return bRetVal && rtrn;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            finally
            {
                try
                {
                    if (evt != null)
                        evt.Close();
                    evt?.Dispose();
                }
                catch (Exception) { }
            }

            return false;
        }

        private bool Pop()
        {
            try
            {
                // While suspended nothing is taken, so items stay queued.
                if (Suspended) return true;

                bool isLow = false;
                int i = 0;

                while (_run && !Suspended)
                {
                    isLow = false;
                    i = 0;

                    lock (this)
                    {
                        _queuePop.Clear();

                        // High items always go first; the low list is taken only when the high
                        // list is empty.
                        if (_queueHigh.Count > 0)
                        {
                            _queuePop.AddRange(_queueHigh);
                            _queueHigh.Clear();
                        }
                        else
                        {
                            isLow = true;
                            _queuePop.AddRange(_queueLow);
                            _queueLow.Clear();
                        }
                    }

                    if (_queuePop.Count() == 0)
                        break;


                    foreach (var o in _queuePop)
                    {
                        // While working through low items, every fourth item starting with the
                        // first (i = 0, 4, 8, ...) checks for new high items. If any arrived, the
                        // unprocessed rest from index i goes back to the front of the low list,
                        // and the loop breaks so the outer loop takes the high list next. With 10
                        // low items and a high push during item 2, items 4 to 9 are put back at i
                        // = 4.
                        if (isLow && (i % 4 == 0))
                        {
                            lock (this)
                            {

                                if (_queueHigh.Count() > 0)
                                {
                                    _queueLow.InsertRange(0, _queuePop.GetRange(i, _queuePop.Count() - i));
                                    break;
                                }
                            }
                        }

                        if (o is String)
                            onNewQueueObject((string)o);
                        else if (o is GenericPacket)
                        {
                            onNewQueueObject((GenericPacket)o);
                            // Each packet gets Reset after its handler returns, and any error from
                            // that is ignored.
                            try
                            {
                                ((GenericPacket)o).Reset();
                            }
                            catch (Exception) { }
                        }
                        else
                            Logger.Instance.Error("Invalid object type : " + o.GetType().ToString(), true);

                        i++;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message, true);
            }
            finally
            {
                try
                {
                    _queuePop?.Clear();
                }
                catch (Exception) { }
            }

            return false;
        }

        private void _executionThread()
        {
            while (_run)
            {
                // Waits without a timeout. OnStop sets the event to release this wait, and the
                // _run check stops one more Pop from running after a stop.
                _onNewObject.WaitOne(-1);
                if (!_run)
                    break;

                Pop();
            }
        }

        public bool OnStart(object privateData = null)
        {
            // A live thread means the queue has already started. Otherwise a new background thread
            // is created, which won't keep the process alive.
            if (_objectThread != null && _objectThread.IsAlive)
                return true;

            _run = true;

            _objectThread = new Thread(_executionThread);
            _objectThread.IsBackground = true;
            _objectThread.Start();

            return true;
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            // _run is cleared before the event is set, so the woken thread sees the stop and
            // exits. The queues are emptied, and the thread is added to the caller's list so the
            // caller can wait for it.
            _run = false;
            _onNewObject.Set();

            lock (this)
            {
                _queueLow.Clear();
                _queueHigh.Clear();
            }
            
            threads.Add(_objectThread);

            return true;
        }

        public bool OnEarlyResume()
        {
            return OnResume();
        }
        
        public bool OnResume()
        {
            // Resuming only clears the flag. Items queued while suspended are processed the next
            // time the event is set.
            Suspended = false;
            return true;
        }

        public bool OnSuspend()
        {
            Suspended = true;
            return true;
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        public bool Add(object Obj, string priority = "")
        {
            try
            {
                return Push(Obj, priority);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message, true);
            }
            return false;
        }

        public virtual void onNewQueueObject(String data){}

        public virtual void onNewQueueObject(GenericPacket packet){}
    }
}
