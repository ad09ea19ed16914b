/*
 * Holds one channel's pending result: an id, a creation time, a list of strings that producers
 * append to, and an AutoResetEvent that a consumer blocks on through Wait until a producer signals
 * it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Jalvivik.ObjectModule
{
    public class AsyncData
    {
        private AutoResetEvent _autoResetEvent;
        private List<string> _listData;
        private string _channelID = string.Empty;
        private DateTime _dtCreation = DateTime.Now;

        public AsyncData(string channelid)
        {
            _channelID = channelid;
            // Starts unsignalled. Each Set releases one waiter and then resets, and a Set with no
            // waiter stays pending for the next Wait.
            _autoResetEvent = new AutoResetEvent(false);
            _dtCreation = DateTime.Now;
            ListData = new List<string>();
        }

        /// <summary>
        /// Waits up to the whole timeout; an infinite timeout waits until signalled.
        /// Returns false on timeout.
        /// </summary>
        public bool Wait(TimeSpan timeout)
        {
            Jalvivik.Common.GlobalVar.UNREFERENCED_PARAMETER(timeout);
            return AutoResetEvent.WaitOne(timeout);
        }

        public string ChannelID { get => _channelID; set => _channelID = value; }
        public DateTime DtCreation { get => _dtCreation; set => _dtCreation = value; }
        public AutoResetEvent AutoResetEvent { get => _autoResetEvent; set => _autoResetEvent = value; }
        public List<string> ListData { get => _listData; set => _listData = value; }
    }
}
