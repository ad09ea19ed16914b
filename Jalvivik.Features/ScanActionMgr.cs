using Jalvivik.Common;
using Jalvivik.ObjectModule;
using System;
using System.Collections.Generic;

namespace Jalvivik.Features
{
    /// <summary>
    /// Keeps the actions the user asked for while a scan runs, per scan channel (today: shut the
    /// computer down when the scan completes). The console sets them through SetScanActions; the
    /// scanner consumer reads them when the scan concludes.
    /// </summary>
    public static class ScanActionMgr
    {
        private static readonly object _locker = new object();
        /// <summary>
        /// One flag per channel id. Every read and write goes through _locker, because Set and the
        /// reads can run on different threads.
        /// </summary>
        private static readonly Dictionary<string, bool> _shutdownWhenComplete = new Dictionary<string, bool>();

        /// <summary>
        /// data is the scan action packet (json); its IsShutdownWhenComplete flag is stored for the channel.
        /// </summary>
        public static bool Set(string channelid, string data)
        {
            try
            {
                if (string.IsNullOrEmpty(channelid) || string.IsNullOrEmpty(data))
                {
                    Logger.Instance.Error($"ScanActionMgr Set - IsNullOrEmpty channelid:{channelid} or data.");
                    return false;
                }

                var packet = new GenericPacket();
                if (!packet.GetPacket(data))
                {
                    Logger.Instance.Error($"ScanActionMgr Set - Failed to GetPacket from:{data}, channelid:{channelid}");
                    return false;
                }

                lock (_locker)
                {
                    // A later Set for the same channel overwrites the earlier flag. A false flag
                    // is stored too rather than removed.
                    _shutdownWhenComplete[channelid] = packet.IsShutdownWhenComplete;
                }

                Logger.Instance.Trace($"ScanActionMgr Set - channelid:{channelid}, IsShutdownWhenComplete:{packet.IsShutdownWhenComplete}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception yields false and leaves the map unchanged.
                Logger.Instance.Error("ScanActionMgr Set Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// True when a shutdown was asked for this channel's scan. With remove true (the default) a
        /// found request is consumed, so it is acted on once; false only reads it.
        /// </summary>
        public static bool IsShutdownWhenComplete(string channelid, bool remove = true)
        {
            if (string.IsNullOrEmpty(channelid))
                return false;

            lock (_locker)
            {
                bool shutdown;
                if (!_shutdownWhenComplete.TryGetValue(channelid, out shutdown))
                    return false;

                // Only a true request is consumed. A stored false stays in the map even when
                // remove is true, so a later read still finds it.
                if (remove && shutdown)
                    _shutdownWhenComplete.Remove(channelid);

                return shutdown;
            }
        }

        /// <summary>
        /// Drops the channel's request whatever its value. An unknown channel is a no-op.
        /// </summary>
        public static void Remove(string channelid)
        {
            if (string.IsNullOrEmpty(channelid))
                return;

            lock (_locker)
            {
                _shutdownWhenComplete.Remove(channelid);
            }
        }

        /// <summary>
        /// Drops every pending action (the service is stopping).
        /// </summary>
        public static void Stop()
        {
            lock (_locker)
            {
                _shutdownWhenComplete.Clear();
            }
        }
    }
}
