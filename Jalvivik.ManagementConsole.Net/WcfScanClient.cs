/*
 * Base for scan clients that have a local service run the scan over named pipes and receive
 * results through a duplex callback. StartScan first subscribes this object to ScanChannelId, so
 * OnNewData batches flow into the base class through Push. It then asks the features service to
 * start the scan, unless another scan is already running. FinishScan and power resume drop the
 * subscription, and power resume rebuilds it. Pause, resume, abort, shutdown and report calls go
 * through FeaturesDataAccess, each picking its ForceFeatureType variant when that flag is set.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Jalvivik.ManagementConsole.Net
{
    public abstract class WcfScanClient : BaseScanClient, IClientCallbacks
    {
        private readonly bool _logCallbackData;

        /// <summary>
        /// Both are created in HoockupWcfClient; the proxy carries Subscribe and UnSubscribe, and
        /// the factory is closed in UnhookWcfClient.
        /// </summary>
        private DuplexChannelFactory<IClientCallbacksService> _callbackFactory;
        private IClientCallbacksService _callbackProxy;

        /// <summary>
        /// ScanNow gets this value as is when ForceFeatureType is true and mapped through
        /// ExManagementConsoleServices.GetFeatureType otherwise; data-access calls always pass it
        /// unmapped.
        /// </summary>
        protected abstract FeatureType ScanFeatureType { get; }
        public abstract string ScanChannelId { get; }
        /// <summary>
        /// Unsubscribed instead of ScanChannelId when AnotherScanRunning is true.
        /// </summary>
        public abstract string OriginalScanChannelId { get; }
        /// <summary>
        /// Request data for the default StartWcfScan; clients that start their own way (update,
        /// fix-all) send none.
        /// </summary>
        protected virtual string ScanRequestData => null;

        #region IClientCallback implementation
        /// <summary>
        /// Called by the service through the InstanceContext built in HoockupWcfClient. The channel
        /// id is not forwarded: every batch reaches Push with an empty second argument.
        /// </summary>
        void IClientCallbacks.OnNewData(string channelID, List<string> data)
        {
            if (_logCallbackData)
            {
                foreach (var item in data)
                {
                    Logger.Instance.Trace("Recieved: " + item);
                }
            }
            Push(data, String.Empty);
        }
        #endregion

        #region BaseScanClient methods
        /// <summary>
        /// The subscription must come first so that results are received. When another scan is
        /// already running, subscribing alone attaches to it and true is returned without a ScanNow
        /// call.
        /// </summary>
        protected override bool StartScan()
        {
            if (!HoockupWcfClient()) return false;
            if (AnotherScanRunning) return true; // If this scan is not the one that is running there is no point in firing another scan action at the monitor.
            return StartWcfScan();
        }

        /// <summary>
        /// Discards the callback subscription and subscribes again; no scan is restarted, so the
        /// result only says whether subscribing worked.
        /// </summary>
        protected override bool RecoverFromPowerResume()
        {
            UnhookWcfClient();
            return HoockupWcfClient();
        }

        protected override void FinishScan()
        {
            UnhookWcfClient();
        }

        /// <summary>
        /// Each control call creates its own FeaturesDataAccess and targets the scan by
        /// ScanFeatureType and ScanChannelId.
        /// </summary>
        protected override void PauseScanImp()
        {
            var dataAccess = new FeaturesDataAccess();
            if (ForceFeatureType)
            {
                dataAccess.SuspendScanNowForceFeatureType(ScanFeatureType, ScanChannelId);
            }
            else
            {
                dataAccess.SuspendScanNow(ScanFeatureType, ScanChannelId);
            }
        }

        protected override void ResumeScanImp()
        {
            var dataAccess = new FeaturesDataAccess();
            if (ForceFeatureType)
            {
                dataAccess.ResumeScanNowForceFeatureType(ScanFeatureType, ScanChannelId);
            }
            else
            {
                dataAccess.ResumeScanNow(ScanFeatureType, ScanChannelId);
            }
        }

        protected override void AbortScanImp()
        {
            var dataAccess = new FeaturesDataAccess();
            if (ForceFeatureType)
            {
                dataAccess.CancelScanNowForceFeatureType(ScanFeatureType, ScanChannelId);
            }
            else
            {
                dataAccess.CancelScanNow(ScanFeatureType, ScanChannelId);
            }
        }

        protected override void SetShutdownWhenScanCompletesImp(bool setShutdown)
        {
            // Only the shutdown flag is set on the request, which is passed to data access as
            // JSON.
            var packet = new ScanActionRequest { IsShutdownWhenComplete = setShutdown };
            var dataAccess = new FeaturesDataAccess();
            if (ForceFeatureType)
            {
                dataAccess.SetScanActionsForceFeatureType(ScanFeatureType, ScanChannelId, packet.ToJson());
            }
            else
            {
                dataAccess.SetScanActions(ScanFeatureType, ScanChannelId, packet.ToJson());
            }
        }

        #endregion


        #region internal methods
        /// <summary>
        /// Builds a duplex factory on the control-center pipe binding with this object as the
        /// callback instance, creates the proxy and subscribes to ScanChannelId with the global
        /// security token. A false Subscribe or any exception is logged and returns false, and the
        /// fields keep whatever was created up to that point.
        /// </summary>
        private bool HoockupWcfClient()
        {
            Logger.Instance.Trace("Subscribing to callbacks");

            try
            {
                InstanceContext ctx = new InstanceContext(this);
                _callbackFactory = new DuplexChannelFactory<IClientCallbacksService>(
                    ctx,
                    new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/ClientCallbacksService"));

                if (_callbackFactory == null)
                {
                    Logger.Instance.Error("Failed creating ClientCallback factory");
                    return false;
                }

                _callbackProxy = _callbackFactory.CreateChannel();

                if (_callbackProxy == null)
                {
                    Logger.Instance.Error("Failed creating ClientCallback channel.");
                    return false;
                }

                if (!_callbackProxy.Subscribe(GlobalVar.TD_SECURITY_TOKEN, ScanChannelId))
                {
                    Logger.Instance.Error("Failed to subscribe. Subscribe returned false.");
                    return false;
                }

                Logger.Instance.Trace($"Subscribed to channel:{ScanChannelId} for FeatureType:{ScanFeatureType}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception -", ex);
                return false;
            }
        }

        /// <summary>
        /// Uses a short-lived channel factory, disposed by the using block, with a process
        /// authentication behavior added before the channel is created. With the default null
        /// ScanRequestData this method always returns false. Subclasses that use it must therefore
        /// override ScanRequestData, and those that send no data must override this method.
        /// </summary>
        protected virtual bool StartWcfScan()
        {
            // Declared outside the try so the exception log below can include it.
            string requestData = string.Empty;
            try
            {
                using (var pipeFactory = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"), new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    pipeFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var proxyFeatures = pipeFactory.CreateChannel();
                    if (proxyFeatures == null)
                    {
                        Logger.Instance.Error("Failed creating Features channel.");
                        return false;
                    }

                    // Non-empty data is copied into a new string; null or empty data passes
                    // through and is rejected by the next check.
                    requestData = !string.IsNullOrEmpty(ScanRequestData)
                                        ? string.Copy(ScanRequestData)
                                        : ScanRequestData;

                    if (string.IsNullOrEmpty(requestData))
                    {
                        Logger.Instance.Error("Request Data is null");
                        return false;
                    }

                    Logger.Instance.Trace("Calling 'ScanNow' to start the scan");

                    // Check the 'ForceFeatureType' flag to determine if the current feature type 'ScanFeatureType' should be 
                    // applied directly to the scan request, or whether it should first be converted using 'ExManagementConsoleServices.GetFeatureType'.
                    var currentFeature = ForceFeatureType ? ScanFeatureType : ExManagementConsoleServices.GetFeatureType(ScanFeatureType);
                    Logger.Instance.Trace($"StartWcfScan - currentFeature:{currentFeature}, ForceFeatureType:{ForceFeatureType}, ExManagementConsoleServicesType:{ExManagementConsoleServices.GetFeatureType(ScanFeatureType)}, ScanChannelId:{ScanChannelId}, requestData:{requestData}");

                    if (!proxyFeatures.ScanNow(currentFeature, ScanChannelId, requestData))
                    {
                        Logger.Instance.Error("Failed to invoke the 'ScanNow' command.");
                        return false;
                    }
                    Logger.Instance.Trace($"Requested '{currentFeature}' ScanNow with channel: {ScanChannelId} , data = {requestData}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Exception: ScanFeatureType:{ScanFeatureType}, ScanChannelId:{ScanChannelId}, requestData:{requestData}", ex);
                return false;
            }
        }

        /// <summary>
        /// UnSubscribe errors are logged and Close errors are ignored, so cleanup always runs to
        /// the end. When another scan is running, the original channel id is unsubscribed rather
        /// than ScanChannelId. The fields stay set, and the next hookup replaces them.
        /// </summary>
        private void UnhookWcfClient()
        {
            Logger.Instance.Trace("Cleaning up and unSubscribing channel: " + (string.IsNullOrEmpty(ScanChannelId) ? "_NULL_" : ScanChannelId));
            if (_callbackProxy != null)
            {
                try
                {
                    string channelToUnSubsribe = AnotherScanRunning ? OriginalScanChannelId : ScanChannelId;
                    _callbackProxy.UnSubscribe(GlobalVar.TD_SECURITY_TOKEN, channelToUnSubsribe);
                }
                catch (Exception exc)
                {
                    Logger.Instance.Error("Cleanup UnSubscribe Error - " + ScanChannelId + ", " + exc.Message);
                }
            }

            if (_callbackFactory != null)
            {
                try
                {
                    _callbackFactory.Close();
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Reads the stored report for ScanReportID, which is ScanChannelId unless a subclass
        /// overrides it.
        /// </summary>
        public List<string> GetScanReport()
        {
            var dataAccess = new FeaturesDataAccess();
            if (ForceFeatureType)
            {
                return dataAccess.GetScanReportForceFeatureType(ScanFeatureType, ScanReportID);
            }
            else
            {
                return dataAccess.GetScanReport(ScanFeatureType, ScanReportID);
            }
        }
        #endregion
        /// <summary>
        /// False by default, so scans start with the mapped feature type and data-access calls use
        /// their non-Force variants.
        /// </summary>
        protected virtual bool ForceFeatureType => false;
        public virtual string ScanReportID
        {
            get
            {
                return ScanChannelId;
            }
        }

    }
}
