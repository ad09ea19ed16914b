/*
 * Process-wide throttle keyed by SID. Set stamps the current time for a SID, and ShouldSync
 * answers whether at least the interval has passed since that stamp. One dictionary guarded by one
 * lock holds the stamps, so every caller on any thread shares the same state.
 */
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.WindowsAccounts
{
    public class SyncMgr
    {
        private static Dictionary<string, DateTime> _dicSync = new Dictionary<string, DateTime>();

        private static object _locker = new object();

        /// <summary>
        /// Interval in seconds, compared against TotalSeconds.
        /// </summary>
        private static double _syncInterval = 30.0;

        public static void Set(string sid)
        {
            try
            {
                if (!string.IsNullOrEmpty(sid))
                {
                    lock (_locker)
                    {
                        // Overwrites any earlier stamp, so the interval restarts from the latest
                        // Set.
                        _dicSync[sid] = DateTime.Now;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static bool ShouldSync(string sid)
        {
            try
            {
                // A null or empty SID is never throttled.
                if (string.IsNullOrEmpty(sid))
                {
                    return true;
                }
                lock (_locker)
                {
                    // A SID never passed to Set throws KeyNotFoundException, which the catch turns
                    // into true, so unseen SIDs sync right away.
                    return (DateTime.Now - _dicSync[sid]).TotalSeconds >= _syncInterval;
                }
            }
            catch (Exception)
            {
            }
            return true;
        }
    }
}
