/*
 * Lets another party stop the running service by signaling an event. The handle comes from
 * Events.CreateNamedEvent, once per process, with the "{0}" in GlobalVar.REQUEST_STOP_SERVICE
 * filled by GlobalVar.CNTLCTRS_SRV_NAME. Start launches one background task that waits on it and,
 * once it is set, closes the handle and calls Stop on the service.
 */
using Jalvivik.Common;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.Common.Service
{
    public class _listenOnStopRequests
    {
        static EventWaitHandle _wait = Events.CreateNamedEvent(GlobalVar.REQUEST_STOP_SERVICE.Replace("{0}", GlobalVar.CNTLCTRS_SRV_NAME));
        static bool _running = false;
        /// <summary>
        /// Returns false without starting a second waiter if one is already running. On the
        /// signaled path _running stays true and the handle is closed, so later calls in the same
        /// process return false.
        /// </summary>
        public static bool Start(CommonServiceBase commonSrv)
        {
            if (_running)
                return false;

            _running = true;

            new Task(() =>
            {
                try
                {
                    Logger.Instance.Trace(("_listenOnStopRequests: Is now running."));

                    // A timeout of -1 waits with no time limit.
                    if (_wait.WaitOne(-1))
                    {
                        Logger.Instance.Warn("_listenOnStopRequests - requested to stop the service, stopping...");
                        try
                        {
                            _wait?.Close();
                            _wait?.Dispose();
                        }
                        catch (Exception) { }
                        commonSrv.Stop();

                        Logger.Instance.Warn(("_listenOnStopRequests  - stop completed"));
                    }
                    else
                    {
                        Logger.Instance.Trace(("_listenOnStopRequests: has stopped running."));
                        _running = false;
                    }

                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("_listenOnStopRequests Start Error - ", ex);
                }
            }).Start();

            return true;
        }
    }
}
