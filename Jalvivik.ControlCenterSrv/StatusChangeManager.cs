/*
 * Runs a background thread that batches requests to refresh device and security status, then
 * notifies the management consoles. Callers queue a reason with onRequestRefreshAssets, which is
 * picked up on the next 4-second tick, or with onRequestRefreshAssetsNow, which wakes the thread
 * at once. The reason list is shared with the thread under a lock on the instance. OnStart must
 * run first, passing the object the thread casts to Controller. OnSuspend and OnResume pause and
 * restart the work. OnStop signals the thread to exit and adds it to the caller's thread list.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.Gateway.Events;
using System.Threading.Tasks;
using Jalvivik.Gateway.Entitlement;

namespace Jalvivik.ControlCenterSrv
{
    public class StatusChangeManager : IBaseProduct
    {
        bool _runThread = true;
        AutoResetEvent _waitEnd = new AutoResetEvent(false);
        AutoResetEvent _notifySecStatusChangedNow = new AutoResetEvent(false);
        AutoResetEvent _handleSecStatusChange = new AutoResetEvent(false);
        /// <summary>
        /// Set once by OnStart and cast to Controller on every refresh; the null-conditional calls
        /// skip the controller work while it is null.
        /// </summary>
        object _object = null;
        bool _suspend = false;
        Thread _secureStatChangeThread = null;
        List<SecStatusChangedCallReason> _callReasons = new List<SecStatusChangedCallReason>();
        /// <summary>
        /// Seconds the thread waits before waking on its own, so deferred requests are handled at
        /// most about this long after they arrive.
        /// </summary>
        readonly int AccumulationIntervalSec = 4;
        /// <summary>
        /// Starts true, so the first ProductsInfoBuilder call passes true for its second and fourth
        /// arguments even for a malware-only batch; it is cleared after that call.
        /// </summary>
        bool _force = true;
        string _reasons = string.Empty;
        bool _malwareOnly = false;
        private bool forceMalwareRefresh = false;

        void _secureStatChangeThreadFunc()
        {
            try
            {
                int result = 0;
                var lastMalwareConsoleRefreshTime = DateTime.MaxValue;
                while (_runThread)
                {
                    // Index 0 is the stop signal and index 1 the immediate request; WaitTimeout
                    // means the interval passed with neither set.
                    result = WaitHandle.WaitAny(new WaitHandle[] { _waitEnd, _notifySecStatusChangedNow }, new TimeSpan(0, 0, AccumulationIntervalSec));
                    if (result == WaitHandle.WaitTimeout || result == 1)
                    {
                        if (!_suspend)
                        {

                            // While no malware batch is pending the time is MaxValue, so the
                            // difference is negative and this stays false. Example: a malware-only
                            // batch at t=0 records the time, and the first tick at or after t=30
                            // forces a refresh.
                            forceMalwareRefresh = (DateTime.Now - lastMalwareConsoleRefreshTime).TotalSeconds >= 30;
                            // On a timeout, WaitOne(0) consumes the auto-reset deferred signal
                            // without blocking; without it, deferred requests would never run on
                            // their own.
                            if (result != WaitHandle.WaitTimeout || _handleSecStatusChange.WaitOne(0) || forceMalwareRefresh)
                            {
                                lock (this)
                                {
                                    // True only when the list is non-empty and every entry is
                                    // MalwareDetect; an empty list, as on a forced tick with no
                                    // new requests, gives false.
                                    _malwareOnly = _callReasons.Count() > 0 && _callReasons.Where(x => x == SecStatusChangedCallReason.MalwareDetect).Count() == _callReasons.Count();
                                    _reasons = string.Join(",", _callReasons.Distinct());
                                    // Reasons are cleared even when the batch is then skipped
                                    // below, so skipped malware reasons do not appear in later log
                                    // lines.
                                    _callReasons.Clear();
                                }
                                if (_malwareOnly)
                                {
                                    // The first malware-only batch only starts the 30-second
                                    // delay; later malware-only batches inside that window are
                                    // skipped too.
                                    if (lastMalwareConsoleRefreshTime == DateTime.MaxValue)
                                    {
                                        lastMalwareConsoleRefreshTime = DateTime.Now;
                                        continue;
                                    }
                                    else if (!forceMalwareRefresh)
                                    {
                                        continue;
                                    }
                                }
                                // Any refresh, including one caused by a non-malware reason,
                                // cancels a pending malware delay.
                                lastMalwareConsoleRefreshTime = DateTime.MaxValue;
                                Logger.Instance.Trace($"{nameof(StatusChangeManager)} - Will refresh assets as due to:{_reasons}, forceMalwareRefresh:{forceMalwareRefresh}");
                                ((Controller)_object)?.refreshDeviceStatus(true);
                                if (SuiteTypeMgr.Instance.HasAntivirusOrSuite)
                                {
                                    ((Controller)_object)?.SetTrayStatus("onSecureStatusChangeEvent");
                                }

                                if (LocalConfig.Instance.IsSMBProduct(ProductType.SuiteProduct))
                                {
                                    bool bUpdateSyncConfig = true;
                                    bool bUpdateLoginConfig = true;
                                    bool bUpdateSleepOnEnterOnIdleConfig = true;
                                    bool bUpdateUpdateOnExitConfig = true;
                                    EventsMgr.GetPolicyProperties(out bUpdateSyncConfig, out bUpdateLoginConfig, out bUpdateSleepOnEnterOnIdleConfig, out bUpdateUpdateOnExitConfig);
                                    if (bUpdateSyncConfig && !EntitlementMgr.HasAnyComponentNotExpired())
                                    {
                                        ((Controller)_object)?._featureWcfService.ProductsInfoBuilder(_reasons, _malwareOnly && !_force ? false : true, true, _malwareOnly && !_force ? false : true);
                                        _force = false;
                                    }
                                }
                                Logger.Instance.Trace("Security Status Changed, Notifying consoles...");
                                ExManagementConsoleServices.NotifyConsoles(new string[] { ManagementConsoleServices.secureStatusChanged }, null);

                            }
                        }
                    }
                    else
                        break;
                }
                // Once the loop exits, the thread closes the three wait handles it shares with the
                // public methods.
                try
                {
                    _waitEnd?.Close();
                    _waitEnd?.Dispose();
                }
                catch (Exception) { }
                try
                {
                    _notifySecStatusChangedNow?.Close();
                    _notifySecStatusChangedNow?.Dispose();
                }
                catch (Exception) { }
                try
                {
                    _handleSecStatusChange?.Close();
                    _handleSecStatusChange?.Dispose();
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                // Any exception ends the thread after logging; nothing restarts it.
                Logger.Instance.Error("_secureStatChangeThreadFunc Error - " + ex.Message);
            }
        }

        public void onRequestRefreshAssets(SecStatusChangedCallReason cr, string by)
        {
            Logger.Instance.Trace($"onRequestRefreshAssets CallReason:{cr}, by:{by}");
            // Uses the same lock as the thread, so a reason is never added while the thread reads
            // and clears the list.
            lock (this)
            {
                _callReasons.Add(cr);
            }
            _handleSecStatusChange?.Set();
        }

        public void onRequestRefreshAssetsNow(SecStatusChangedCallReason cr, string by)
        {
            Logger.Instance.Trace($"onRequestRefreshAssetsNow CallReason:{cr}, by:{by}");
            lock (this)
            {
                _callReasons.Add(cr);
            }
            _notifySecStatusChangedNow?.Set();
        }

        #region IBaseProduct Memebrs

        /// <summary>
        /// Scheduler notify.
        /// </summary>
        /// <param name="args"></param>
        public void OnSchedulerNotify(RunTaskArgs args)
        {

        }

        public bool OnStart(object privateData = null)
        {
            try
            {
                // A second call returns false and keeps the existing thread and object.
                if (_secureStatChangeThread == null)
                {
                    _object = privateData;
                    _secureStatChangeThread = new Thread(_secureStatChangeThreadFunc);
                    _secureStatChangeThread.IsBackground = true;
                    _secureStatChangeThread.Start();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }
        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            try
            {
                // Clearing the flag alone could leave the thread waiting up to the interval;
                // setting _waitEnd makes WaitAny return 0 at once and break the loop.
                _runThread = false;
                _waitEnd?.Set();

                threads?.Add(_secureStatChangeThread);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }

        public bool OnEarlyResume() => OnResume();

        public bool OnResume()
        {
            // While suspended, wakeups do no work, reasons keep accumulating and the deferred
            // signal stays set, so the batch is handled on the first tick after resuming.
            _suspend = false;
            return true;
        }
        public bool OnSuspend()
        {
            _suspend = true;
            return true;
        }
        #endregion IBaseProduct Memebrs
    }
}
