/*
 * Restore client lifecycle hooks. OnStart brings up the shared backup server and opens two
 * server-side IPC queues, high and low priority. OnStop stops the server and then closes both
 * queues. Suspend and resume only set or clear a flag.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Restore;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.BackupRestore
{
    public partial class MileroRestoreClient : IBaseRestoreClient, IBaseProduct
    {
        private bool _suspend = false;
        /// <summary>
        /// Subscribers use the out parameter to report whether the restore should be cancelled.
        /// </summary>
        public delegate void onBeforeRestore(object sender, out bool cancel);
        public event MileroRestoreClient.onBeforeRestore _onBeforeRestore;
        private ProductType _productType;
        private SMIPC _ipcLowClient;
        private SMIPC _ipcHighClient;
        public bool OnEarlyResume()
        {
            return OnResume();
        }
        public bool OnResume()
        {
            _suspend = false;
            return true;
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        public bool OnStart(Object privateData = null)
        {
            try
            {
                if (privateData != null)
                {
                    // A non-null value that is not a ProductType throws here, lands in the catch
                    // and makes the start return false.
                    _productType = (ProductType)privateData;
                }

                _ipcLowClient = new SMIPC();
                _ipcHighClient = new SMIPC();
                // All three setups run whatever the earlier results were. Success requires the
                // server and both queues to succeed.
                var ok    = BackupServer.Instance.OnStart(null);
                var okHigh = _ipcHighClient.Create2(SMIPC.Endpoint.Server, SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, null);
                var okLow  = _ipcLowClient.Create2(SMIPC.Endpoint.Server, SMQueues.ControlCenterLowQueueName, SMQueues.ControlCenterLowQueueSizeBytes, null);
                return ok && okHigh && okLow;


            }
            catch (Exception ex)
            {
                // Any exception is logged by its message only and becomes a false result.
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            BackupServer.Instance.OnStop(threads, tasks);
            // The null-conditional calls let stop run even if OnStart never created the queues.
            _ipcHighClient?.Close();
            _ipcLowClient?.Close();
            return true;
        }
        public bool OnSuspend()
        {
            _suspend = true;
            return true;

        }

        public bool IsSDKReady()
        {
            return CommonHelper.IsBrandMileroInstalled();
        }
    }
}
