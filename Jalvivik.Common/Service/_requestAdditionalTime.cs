/*
 * Keeps a pending service transition from timing out. Start runs a task that asks the Service
 * Control Manager for 2000 ms more every 250 ms, until Stop signals it. Because _running and the
 * event are static, at most one such task runs at a time across the process.
 */
using Jalvivik.Common;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.Common.Service
{
    public class _requestAdditionalTime
    {
        static AutoResetEvent _wait = new AutoResetEvent(false);
        static bool _running = false;
        public static bool Start(CommonServiceBase commonSrv)
        {
            if (_running)
                return false;

            _running = true;

            new Task(() =>
            {
                try
                {
                    Logger.Instance.Trace(("_requestAdditionalTime: Is now running."));
                    while (true)
                    {
                        // Each 250 ms timeout extends the deadline by 2000 ms, so the granted time
                        // stays well ahead of the loop. A hook that takes 1 s gets about four
                        // requests.
                        if (_wait.WaitOne(250))
                            break;

                        commonSrv.RequestAdditionalTime(2000);
                    }

                    Logger.Instance.Trace(("_requestAdditionalTime: has stopped running."));
                    _running = false;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("_requestAdditionalTime Start Error - ", ex);
                }
            }).Start();

            return true;
        }

        /// <summary>
        /// Returns false when no task is running. Because the event is auto-reset, a Set made
        /// before the task first waits stays pending and ends the loop at its first wait.
        /// </summary>
        public static bool Stop(CommonServiceBase commonSrv)
        {

            try
            {
                if (_running)
                {
                    return _wait.Set();
                }
            }
            catch (Exception ex)
            {

                Logger.Instance.Error(("_requestAdditionalTime Stop Error - " + ex.Message));
            }

            return false;
        }
    }

}
