/*
 * Asks a control-center service, over a local named pipe, to run an update for one feature, then
 * turns each status packet it sends back into scan events. StartWcfScan opens a channel and
 * requests UpdateNow under the current channel ID, returning whether the request was accepted.
 * InterpretData reuses a single packet object for every call. It maps pending or running status to
 * data events and completed status to success or failure status events. When a failed completion
 * names another channel, the client switches its channel ID to that one and flags that another
 * scan is running.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;


namespace Jalvivik.ManagementConsole.Net.Scanners
{
    public class UpdateScanClient : WcfScanClient
    {
        public static readonly string DATAKEY_TOOLTIP = "datakey_tooltip";

        private readonly FeatureType _featureType;

        /// <summary>
        /// Set only in InterpretData, when a failed completion names another channel. Once it is
        /// non-empty, ScanChannelId returns it instead of the generated GUID, while
        /// OriginalScanChannelId still returns the GUID.
        /// </summary>
        private string AnotherScanChannelID = null;
        private readonly string GeneratedChannelID = null;
        public override string ScanChannelId => (!String.IsNullOrEmpty(AnotherScanChannelID)) ? AnotherScanChannelID : GeneratedChannelID;
        public override string OriginalScanChannelId => GeneratedChannelID;
        protected override FeatureType ScanFeatureType => _featureType;

        private readonly UpdaterPacket _updatePacket = new UpdaterPacket();
        /// <summary>
        /// The constructor always overwrites this default. The value is passed unchanged to
        /// UpdateNow.
        /// </summary>
        private bool _manualUpdate = true;

        public UpdateScanClient(FeatureType featureType, bool isManualUpdate)
        {
            _manualUpdate = isManualUpdate;
            _featureType = featureType;
            // Each client instance gets its own new GUID string, so two clients never start with
            // the same channel ID.
            GeneratedChannelID = System.Guid.NewGuid().ToString();
        }

        protected override bool StartWcfScan()
        {
            try
            {
                // NetPipeBinding
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                var netPipeEndPoint = new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService");

                // The factory is disposed when this block exits, which happens after the UpdateNow
                // call has returned.
                using (var channel = new ChannelFactory<IFeaturesService>(netPipeBinding, netPipeEndPoint))
                {
                    // The behavior is added before CreateChannel so that the proxy created next
                    // uses it.
                    channel.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var proxy = channel.CreateChannel();
                    if (proxy == null)
                    {
                        Logger.Instance.Error("UpdateClient.StartUpdate - Failed creating Features channel.");
                        return false;
                    }

                    // A false reply means the service refused the request. It is logged separately
                    // from exceptions, but both make StartWcfScan return false.
                    if (!proxy.UpdateNow(ScanFeatureType, ScanChannelId, _manualUpdate))
                    {
                        Logger.Instance.Error("UpdateClient.StartUpdate - Failed invoke the 'UpdateNow' command.");
                        return false;
                    }

                    Logger.Instance.Trace($"Requested '{ScanFeatureType}' UpdateNow with channel: {ScanChannelId}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the binding, creating the channel or calling the
                // service all end here, and the method then returns false.
                Logger.Instance.Error("UpdateClient.StartUpdate - Exception - ", ex);
            }
            return false;
        }



        protected override IEnumerable<ScanEvent> InterpretData(string data)
        {
            List<ScanEvent> scanEvents = new List<ScanEvent>();
            try
            {
                // Update upd packet info
                _updatePacket.Reset();
                // Reset runs first so that fields left from an earlier packet don't carry into
                // this one.
                _updatePacket.GetPacket(data);

                string status = _updatePacket.Status;
                string result = _updatePacket.Result;
                string errorMessage = _updatePacket.ErrorMessage;
                string displayMessage = _updatePacket.DisplayMessage;
                bool rebootRequired = _updatePacket.RebootRequired;

                int? percentages = null;
                // A Progress value such as "45%" becomes 45. Text that isn't a number after
                // removing "%" leaves percentages null.
                if (int.TryParse(_updatePacket.Progress.Replace("%", String.Empty), out int parsedValue))
                    percentages = parsedValue;

                // KeepAlive
                if (_updatePacket.IsSubTypeOf(Protocol.Updater.SubTypeKeepAlive))
                {
                    scanEvents.Add(new ScanEvent { EventType = ScanEventType.KeepAlive });
                }

                // A status other than pending, running or completed adds no event beyond a
                // possible keep-alive.
                if (status == Protocol.Status.Pending || status == Protocol.Status.Running)
                {
                    scanEvents.Add(new ScanEvent
                    {
                        EventType = ScanEventType.Data,
                        Status = (status == Protocol.Status.Pending) ? ScanStatus.Pending : ScanStatus.Running,
                        Message = displayMessage,
                        ScanPercentage = percentages
                    });
                }
                else if (status == Protocol.Status.Completed)
                {
                    if (result == Protocol.Result.Succeeded)
                    {
                        Logger.Instance.Trace("Update Succeeded.");
                        scanEvents.Add(new ScanEvent
                        {
                            EventType = ScanEventType.Status,
                            Status = ScanStatus.Completed,
                            Result = Net.ScanResult.Success,
                            ScanPercentage = percentages,
                            Message = displayMessage,
                            Data = new Dictionary<string, object>
                            {
                                { DATAKEY_TOOLTIP, _updatePacket.ToolTip }
                            }
                        });
                    }
                    else
                    {
                        // Check if it's 'another scan running' scenario
                        if (!String.IsNullOrEmpty(_updatePacket.OtherChannelID))
                        {
                            AnotherScanRunning = true;
                            AnotherScanChannelID = _updatePacket.OtherChannelID;

                            scanEvents.Add(new ScanEvent
                            {
                                EventType = ScanEventType.Message,
                                MessageType = BaseScanClient.MSG_TYPE_ANOTHER_SCAN,
                                Message = errorMessage
                            });

                            scanEvents.Add(new ScanEvent
                            {
                                EventType = ScanEventType.Status,
                                Status = Net.ScanStatus.Completed,
                                Result = Net.ScanResult.Failure,
                                TryToRecoverFromFailure = true
                            });
                        }
                        else
                        {
                            scanEvents.Add(new ScanEvent
                            {
                                EventType = ScanEventType.Status,
                                Status = ScanStatus.Completed,
                                Result = Net.ScanResult.Failure,
                                Message = errorMessage,
                                ScanPercentage = percentages
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the method still returns the events added before the failure, so
                // the list may be partial or empty.
                Logger.Instance.Error("Update onNewQueueObject Error - " + ex.Message);
            }
            return scanEvents;
        }


    }
}
