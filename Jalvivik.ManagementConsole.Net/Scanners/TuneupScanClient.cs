/*
 * Drives tune-up and vulnerability scans, including the encryptor variants, as a WCF scan client:
 * it supplies the request to send and turns each response packet into ScanEvent values. A scan is
 * one of three kinds. A fresh scan has its request built from policies fetched from the features
 * service when ScanRequestData is read. A prebuilt request is sent unchanged. A hook-only request
 * asks the service to attach to a scan already running. InterpretData filters responses by
 * compatible feature types, can switch the client's feature type mid-scan, records the report ID
 * on completion and follows another scan's channel when the service names one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Tuneup;
using Jalvivik.ObjectModule.Tuneup;

namespace Jalvivik.ManagementConsole.Net.Scanners
{
    public class TuneupScanClient : WcfScanClient
    {
        #region Constant and Statics
        public static readonly string DATAKEY_TUNEUP_RESPONSE_OBJECT = "datakey_tuneupResponseObject";
        #endregion Constant and Statics

        #region Members

        /// <summary>
        /// Features a fresh request may be built for; ScanRequestData returns null for any other. A
        /// prebuilt request skips this check.
        /// </summary>
        FeatureType[] AllowedFeatureTypes =
        {
            FeatureType.TuneupFeature,
            FeatureType.VulnerabilityFeature,
            FeatureType.EncyptorVulnerability,
            FeatureType.EncryptorPreferences,
            FeatureType.EncyptorTuneup
        };

        /// <summary>
        /// Reused for every message; InterpretData resets it before each parse.
        /// </summary>
        readonly TuneupScanResponsePacket _scanResponse = new TuneupScanResponsePacket();
        
        /// <summary>
        /// Set when a failed completion names another scan's channel; from then on ScanChannelId
        /// returns it, and so does ScanReportID while no report ID is known.
        /// </summary>
        private string AnotherScanChannelID;
        private readonly string OriginalChannelID;
        /// <summary>
        /// Changes when a running response reports a different feature; _forceFeatureType then
        /// turns true and is never cleared.
        /// </summary>
        private FeatureType _featureType;
        private readonly TuneupScanMode _mode;
        private readonly TuneupScanType _type;
        private bool _forceFeatureType;
        /// <summary>
        /// Set only by the RunningScanData constructor; it makes the built request ask the service
        /// only to attach to an existing scan.
        /// </summary>
        private bool _isHookOnly;
        /// <summary>
        /// Empty until a completed response arrives; ScanReportID falls back to the channel ID
        /// until then.
        /// </summary>
        private String _reportId;

        /// <summary>
        /// Actual request to be sent
        /// </summary>
        private TuneupScanRequestPacket _requestPacket;

        /// <summary>
        /// A response is accepted when some pair contains both the client's and the response's
        /// feature type, in either order. Example: a TuneupFeature scan accepts EncyptorTuneup
        /// responses through the pair holding both, while a TuneupFeature scan receiving
        /// VulnerabilityFeature matches no pair and is ignored. A pair that repeats one type only
        /// accepts that type's own responses.
        /// </summary>
        List<List<FeatureType>> allowedFeatureTypePairing = new List<List<FeatureType>>()
        {
            new List<FeatureType>(){ FeatureType.BackupFeature, FeatureType.BackupFeature },
            new List<FeatureType>(){ FeatureType.VulnerabilityFeature, FeatureType.VulnerabilityFeature },
            new List<FeatureType>(){ FeatureType.EncyptorVulnerability, FeatureType.EncyptorVulnerability },
            new List<FeatureType>(){ FeatureType.TuneupFeature, FeatureType.EncyptorTuneup },
            new List<FeatureType>(){ FeatureType.TuneupFeature, FeatureType.TuneupFeature },
            new List<FeatureType>(){ FeatureType.EncyptorVulnerability, FeatureType.VulnerabilityFeature },
        };

        #endregion Members

        #region Constructors

        /// <summary>
        /// A new scan of the given feature on the given channel; the request is built from the
        /// feature's policies when the scan starts.
        /// </summary>
        public TuneupScanClient(FeatureType featureType, string channelID, TuneupScanMode mode)
        {
            // _type is not set here, so a built request carries its default value.
            _featureType = featureType;
            OriginalChannelID = channelID;
            _mode = mode;
        }

        /// <summary>
        /// A scan whose request was made ahead of time; it is sent unchanged.
        /// </summary>
        public TuneupScanClient(TuneupScanRequestPacket requestPacket)
        {
            // Feature, channel, mode and type are all copied from the packet, and ScanRequestData
            // returns this packet's JSON unchanged.
            _requestPacket = requestPacket;
            _featureType = requestPacket.FeatureType;
            OriginalChannelID = requestPacket.channelid;
            _mode = requestPacket.ScanMode;
            _type = requestPacket.ScanType;
        }

        /// <summary>
        /// Follows a scan that is already running: the request only asks the service to attach to
        /// it, on the running scan's channel.
        /// </summary>
        public TuneupScanClient(RunningScanData runningScan)
        {
            // The running scan's ID serves as the channel ID; the request is still built from
            // current policies, with HookToExistingScanOnly set.
            _featureType = runningScan.FeatureType;
            OriginalChannelID = runningScan.ScanID;
            _mode = runningScan.ScanMode;
            _type = runningScan.ScanType;
            _isHookOnly = true;
        }

        #endregion Constructors

        #region Overrides

        /// <summary>
        /// /// ID of the scan channel to watch. Register for callback on this channel for progress.
        /// </summary>
        public override string ScanChannelId
        {
            get
            {
                // Are we hooking to another scan
                if (!string.IsNullOrEmpty(AnotherScanChannelID))
                {
                    return AnotherScanChannelID;
                }
                return OriginalChannelID;
            }
        }

        /// <summary>
        /// ID of the scan channel to watch. Register for callback on this channel for progress.
        /// </summary>
        public override string OriginalScanChannelId
        {
            get { return OriginalChannelID; }
        }

        /// <summary>
        /// To know cloud report ID of current scan
        /// </summary>
        public override string ScanReportID
        {
            // Before completion, or when the completed response had no scan ID, this returns
            // ScanChannelId; after a completed response with a scan ID it returns that ID.
            get { return string.IsNullOrEmpty(_reportId) ? ScanChannelId : _reportId; }
        }

        /// <summary>
        /// The featuretype we are interested in.
        /// </summary>
        protected override FeatureType ScanFeatureType
        {
            get { return _featureType; }
        }

        protected override bool ForceFeatureType
        {
            get
            {
                return _forceFeatureType;
            }
        }

        protected override string ScanRequestData
        {
            get
            {
                // Any failure, whether creating the channel, checking the feature, fetching
                // policies or reading scan properties, is logged and yields null instead of a
                // request.
                try
                {
                    if (this._requestPacket != null)
                        return _requestPacket.ToJson();

                    using (var channelFactory = new ChannelFactory<IFeaturesService>(
                        new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                        new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                    {
                        channelFactory.Endpoint.Behaviors.Add(
                            new CProcessAuthenticationBehavior());
                        var channel = channelFactory.CreateChannel();

                        if (channel == null)
                        {
                            Logger.Instance.Error("Failed to create channel");
                            return null;
                        }

                        // Actual channel request has no policies or other stuff
                        // All is taken care in service
                        List<string> policies = null;

                        if (!this.AllowedFeatureTypes.Contains(this.ScanFeatureType))
                        {
                            Logger.Instance.Error("Invalid featuretype provided");
                            return null;
                        }

                        // Tune-up features ask for the tune-up policy subtype and vulnerability
                        // features for the vulnerability subtype; the same split picks the
                        // property parser below.
                        if (ScanFeatureType == FeatureType.TuneupFeature ||
                            ScanFeatureType == FeatureType.EncyptorTuneup)
                        {
                            policies = channel.GetPolicies(ScanFeatureType, new List<string>()
                            {
                                Protocol.Tuneup.SubTypeTuneupPolicy
                            });
                        }
                        else if (ScanFeatureType == FeatureType.VulnerabilityFeature ||
                            ScanFeatureType == FeatureType.EncyptorVulnerability)
                        {
                            policies = channel.GetPolicies(ScanFeatureType, new List<string>()
                            {
                                Protocol.Tuneup.SubTypeVulnerabilityPolicy
                            });
                        }
                        
                        // Only tune-up and vulnerability features fetch policies; for any other
                        // allowed feature policies stays null and this returns null.
                        if (policies == null)
                        {
                            Logger.Instance.Error("Failed to get policies");
                            return null;
                        }

                        TuneupProperties? props = null;

                        if (ScanFeatureType == FeatureType.TuneupFeature ||
                            ScanFeatureType == FeatureType.EncyptorTuneup)
                        {
                            props = TuneupPolicyPacket.GetTuneupScanProperties(policies);
                        }
                        else if (ScanFeatureType == FeatureType.VulnerabilityFeature ||
                            ScanFeatureType == FeatureType.EncyptorVulnerability)
                        {
                            props = TuneupPolicyPacket.GetVulnerabilityScanProperties(policies);
                        }

                        if (!props.HasValue)
                        {
                            Logger.Instance.Error("Failed to scan properties");
                            return null;
                        }

                        // Create a scan request packet to send
                        var packet = new TuneupScanRequestPacket(ScanChannelId)
                        {
                            FeatureType = ScanFeatureType
                        };
                        // The packet above is addressed to ScanChannelId, so a request built after
                        // a redirect targets the other scan's channel.
                        packet.SetScanProperties(props.Value);
                        packet.ScanType = _type;
                        packet.ScanMode = _mode;
                        // The vulnerability flag comes from the policy's updateVulnerableApps
                        // value, for tune-up and vulnerability scans alike.
                        packet.VulnerabilityScan = props.Value.updateVulnerableApps;
                        if (_isHookOnly)
                        {
                            packet.HookToExistingScanOnly = true;
                        }

                        return packet.ToJson();
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e);
                    return null;
                }
            }
        }

        #endregion Overrides

        /// <summary>
        /// Every path returns at least one event: filtered, keep-alive, activation and unrecognised
        /// packets give one, running packets and most completed ones give one, and the another-scan
        /// case gives two; a parse failure replaces the list with a single Ignore.
        /// </summary>
        protected override IEnumerable<ScanEvent> InterpretData(string data)
        {
            List<ScanEvent> scanevents = new List<ScanEvent>();
            try
            {
                _scanResponse.Reset();
                _scanResponse.GetPacket(data);
                
                // Get event check status
                FeatureType responseFeature = _scanResponse.GetFeatureType();

                // The filter runs before the keep-alive check, so a keep-alive whose feature type
                // doesn't pair with this scan's is ignored and not reported as a keep-alive.
                if (!allowedFeatureTypePairing.Any(l =>
                    l.Contains(ScanFeatureType) && l.Contains(responseFeature)))
                {
                    scanevents.Add(new ScanEvent()
                    {
                        EventType = ScanEventType.Ignore,
                    });
                    return scanevents;
                }
                
                // The elapsed time is read by key, with -1 when the key is absent; it is attached
                // only to running and successful events.
                int elapsed = _scanResponse.GetIntValue("TimeElapsed", -1);
                
                int? percentage = null;
                int tmp;
                // A progress of "80%" gives 80; text that doesn't parse leaves percentage null.
                if (Int32.TryParse(_scanResponse.Progress.Replace("%", string.Empty), out tmp))
                {
                    percentage = tmp;
                }

                if (_scanResponse.subtype == Protocol.Tuneup.SubTypeKeepAlive)
                {
                    scanevents.Add(new ScanEvent()
                    {
                        EventType = ScanEventType.KeepAlive,
                    });
                    return scanevents;
                }

                // Check status of the event
                if (_scanResponse.Status == Protocol.Status.Running)
                {
                    var featureType = _scanResponse.GetFeatureType();
                    // Example: a scan created as TuneupFeature that receives a running
                    // EncyptorTuneup response switches _featureType to EncyptorTuneup and forces
                    // it. Later responses are then filtered against the new type, and the pair
                    // holding both types still accepts TuneupFeature responses.
                    if (featureType != this.ScanFeatureType)
                    {
                        Logger.Instance.Warn($"TuneupScanClient - Changing feature type from:{featureType} to:{this.ScanFeatureType}");
                        this._featureType = featureType;
                        this._forceFeatureType = true;
                    }

                    scanevents.Add(new ScanEvent()
                    {
                        EventType = ScanEventType.Data,
                        TimeElapsedInSeconds = elapsed,
                        Status = ScanStatus.Running,
                        ScanPercentage = percentage,
                        Data = new Dictionary<string, object>()
                        {
                            {DATAKEY_TUNEUP_RESPONSE_OBJECT, _scanResponse}
                        }
                    });
                }
                else if (_scanResponse.Status == Protocol.Status.Completed)
                {
                    // Try to hook and store the report Id
                    try
                    {
                        // The scan ID is kept as the report ID whatever the result, and any error
                        // reading it is ignored so the completion events are still produced.
                        this._reportId = _scanResponse.ScanID;
                    }
                    catch
                    {

                    }

                    if (_scanResponse.Result == Protocol.Result.Succeeded)
                    {
                        scanevents.Add(new ScanEvent()
                        {
                            EventType = ScanEventType.Status,
                            Status = ScanStatus.Completed,
                            Result = ScanResult.Success,
                            TimeElapsedInSeconds = elapsed,
                            ScanPercentage = percentage,
                            Data = new Dictionary<string, object>()
                            {
                                {DATAKEY_TUNEUP_RESPONSE_OBJECT, _scanResponse}
                            }
                        });
                    }
                    else
                    {

                        // When the service names another scan's channel, the client starts
                        // following it: the message event carries the response and a failed
                        // status, and the status event after it asks for recovery.
                        if (!string.IsNullOrEmpty(_scanResponse.OtherChannelID))
                        {
                            AnotherScanRunning = true;
                            AnotherScanChannelID = _scanResponse.OtherChannelID;

                            scanevents.Add(new ScanEvent()
                            {
                                EventType = ScanEventType.Message,
                                MessageType = MSG_TYPE_ANOTHER_SCAN,
                                Status = ScanStatus.Completed,
                                Result = ScanResult.Failure,
                                ScanPercentage = percentage,
                                Data = new Dictionary<string, object>()
                                {
                                    {DATAKEY_TUNEUP_RESPONSE_OBJECT, _scanResponse}
                                }
                            });

                            // Finish this scan
                            scanevents.Add(new ScanEvent()
                            {
                                EventType = ScanEventType.Status,
                                Status = ScanStatus.Completed,
                                Result = ScanResult.Failure,
                                TryToRecoverFromFailure = true
                            });
                        }
                        else
                        {
                            // Other failures report Aborted when the packet says so, otherwise
                            // Failure; no elapsed time is attached here.
                            scanevents.Add(new ScanEvent()
                            {
                                EventType = ScanEventType.Status,
                                Status = ScanStatus.Completed,
                                Result = _scanResponse.Aborted ? ScanResult.Aborted : ScanResult.Failure,
                                ScanPercentage = percentage,
                                Data = new Dictionary<string, object>()
                                {
                                    {DATAKEY_TUNEUP_RESPONSE_OBJECT, _scanResponse}
                                }
                            });
                        }
                    }
                }
                else if (_scanResponse.IsSubTypeOf(Protocol.ControlCenter.SubTypeShowYourSelf))
                {
                    // Activation is tested after the status checks, so it is reached only for
                    // packets that are neither running nor completed.
                    scanevents.Add(new ScanEvent()
                    {
                        EventType = ScanEventType.Message,
                        MessageType = MSG_TYPE_ACTIVATE
                    });
                }
                else
                {
                    // Any other packet is logged and yields a single Ignore event.
                    Logger.Instance.Error("Invalid Logic.");
                    scanevents = new List<ScanEvent>()
                    {
                        new ScanEvent()
                        {
                            EventType = ScanEventType.Ignore,
                        }
                    };
                }
            }
            catch (Exception e)
            {
                // A parse or read failure discards any events already added and returns one
                // Ignore.
                Logger.Instance.Error("Tuneup onNewQueueObject Error - " + e.Message);
                scanevents = new List<ScanEvent>()
                {
                    new ScanEvent()
                    {
                        EventType = ScanEventType.Ignore,
                    }
                };
            }

            return scanevents;
        }
    }
}
