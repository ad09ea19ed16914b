using Jalvivik.Common;
using Jalvivik.EventManager;
using Jalvivik.ObjectModule;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// Reads the control center's shared-memory queues (high and low priority), which the engines
    /// and the backup/restore clients write into, and hands each packet to the event manager with
    /// the priority of the queue it came from. Packets that arrive before Set are kept and handed
    /// over by Set, since the controller starts the event manager after this reader.
    /// </summary>
    public class IpcManager : IBaseProduct
    {
        #region Fields
        private SMIPC _ipcHighQueue;
        private SMIPC _ipcLowQueue;
        private IEventManager _eventManager;
        private readonly List<EventItem> _pendingEvents = new List<EventItem>();
        /// <summary>
        /// While set, incoming packets are dropped outright rather than kept as pending.
        /// </summary>
        private bool _suspended;
        #endregion

        #region Public
        public void Set(IEventManager eventManager)
        {
            lock (this)
            {
                _eventManager = eventManager;
                // Handed over under the lock, so they reach the event manager before later packets.
                foreach (var eventItem in _pendingEvents)
                {
                    // Set(null) discards the pending packets, since the null-conditional call
                    // skips them before Clear.
                    eventManager?.AddEvent(eventItem);
                }
                _pendingEvents.Clear();
            }
        }
        #endregion

        #region IBaseProduct
        public bool OnStart(object privateData = null)
        {
            try
            {
                _ipcHighQueue = new SMIPC();
                _ipcLowQueue = new SMIPC();
                // Both queues are opened as clients, and OnStart reports success only when both
                // opened.
                bool high = _ipcHighQueue.Create2(SMIPC.Endpoint.Client,
                    Protocol.SMQueues.ControlCenterHighQueueName,
                    Protocol.SMQueues.ControlCenterHighQueueSizeBytes,
                    new SMIPC.Callback2(_onHighPriorityPacket));
                bool low = _ipcLowQueue.Create2(SMIPC.Endpoint.Client,
                    Protocol.SMQueues.ControlCenterLowQueueName,
                    Protocol.SMQueues.ControlCenterLowQueueSizeBytes,
                    new SMIPC.Callback2(_onLowPriorityPacket));
                Logger.Instance.Trace(string.Format("IpcManager OnStart - high queue:{0}, low queue:{1}", high, low));
                return high && low;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("IpcManager OnStart Error - " + ex.Message);
            }
            return false;
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            try
            {
                // Detaching first means packets arriving while the queues close are kept as
                // pending rather than delivered.
                Set(null);
                _ipcHighQueue?.Close();
                _ipcLowQueue?.Close();
                _ipcHighQueue = _ipcLowQueue = null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("IpcManager OnStop Error - " + ex.Message);
            }
            return true;
        }

        public bool OnEarlyResume()
        {
            return OnResume();
        }

        public bool OnResume()
        {
            _suspended = false;
            return true;
        }

        public bool OnSuspend()
        {
            _suspended = true;
            return true;
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }
        #endregion

        #region Private
        private void _onHighPriorityPacket(string channelid, string data)
        {
            _addEvent(EventPriority.High, channelid, data);
        }

        private void _onLowPriorityPacket(string channelid, string data)
        {
            _addEvent(EventPriority.Low, channelid, data);
        }

        private void _addEvent(EventPriority priority, string channelid, string data)
        {
            try
            {
                // Empty payloads are dropped before parsing.
                if (_suspended || string.IsNullOrEmpty(data))
                {
                    return;
                }

                // The stream is chosen by the packet's type; the packet's own channel id wins
                // over the one it was written with.
                var packet = new GenericPacket(data);
                // For example, a packet whose channelid is empty, read with channel "A", is filed
                // under "A".
                var eventChannelId = string.IsNullOrEmpty(packet.channelid) ? channelid : packet.channelid;
                var eventItem = new EventItem(packet.type, eventChannelId, priority, data);
                IEventManager eventManager;
                // The manager is read under the lock, but AddEvent runs outside it, so a slow
                // manager does not block Set or the other queue's callback.
                lock (this)
                {
                    eventManager = _eventManager;
                    if (eventManager == null)
                    {
                        _pendingEvents.Add(eventItem);
                        return;
                    }
                }
                // A refused event is logged and not retried.
                if (!eventManager.AddEvent(eventItem))
                {
                    Logger.Instance.Warn(string.Format("IpcManager - event type:{0}, channelID:{1} was not accepted.", packet.type, eventChannelId));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("IpcManager _addEvent Error - " + ex.Message);
            }
        }
        #endregion
    }
}
