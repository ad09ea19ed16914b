/*
 * Handles VPN-type packets from the event pipeline. OnNewEvent parses each event into the shared
 * _genericPacket and branches on its subtype. Depending on the subtype it forwards the packet to
 * the controller's database queue or to the client callback service, notifies the VPN feature, or
 * runs Wi-Fi detection. A detection passes a chain of checks: feature conditions, VPN status,
 * already secured, trusted network, and location services. Only then is an in-product message
 * built. Both message builders add the message to a static list guarded by _netDetectLocker and
 * start a background task. That task waits up to a configured interval and then pushes one message
 * per group ID, removing that group's entries from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ServiceProcess;
using System.Management;
using System.Diagnostics;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Messages;
using static Jalvivik.ObjectModule.Protocol;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using Jalvivik.Features;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using System.Configuration;
using Jalvivik.ObjectModule.VPN;

namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// Relies on the base class's _genericPacket, which is reused for every event, so all reads of
    /// it must happen while OnNewEvent holds its lock.
    /// </summary>
    public class VPNConsumer : EventConsumerBase
    {
        // Set() stores the Controller; the consumers use it as such.
        protected new Controller _object => (Controller)base._object;

        /// <summary>
        /// Makes the trusted-network list load lazily on the first detection that reaches that
        /// check; after that, only OnSettingsChangeRequest reloads it.
        /// </summary>
        private bool _firstDetection = true;
        /// <summary>
        /// Starts empty so the trusted-network lookup in OnNewEvent works before any load;
        /// _getTrustedNetworks replaces the whole list rather than merging into it.
        /// </summary>
        private List<TrustedNetworkItem> _trustedNetworks = new List<TrustedNetworkItem>();
        /// <summary>
        /// Built from a new Guid, so each instance gets its own event name. Net-detect messages
        /// carry it as ShutdownNamedEvent, and signaling it tells the running messenger to shut
        /// down.
        /// </summary>
        private string _ipmMessengerShutdownEventID = CommonHelper.GetMessengerSingleInstanceEventName(Guid.NewGuid().ToString());
        /// <summary>
        /// Builds the Wi-Fi detection message from the current _genericPacket, so it must run
        /// inside OnNewEvent's lock. The delayed task re-parses eventItem._data instead, because
        /// _genericPacket may already hold a later event by the time the task runs.
        /// </summary>
        private void ConstructNetDetectObject(EventItem eventItem)
        {
            try
            {
                Logger.Instance.Warn("VPNConsumer ConstructNetDetectObject - started.");
                // Uses the same "AdapaterName" key that OnNewEvent reads as the ssid.
                string ssid = _genericPacket.GetValue("AdapaterName", "");
                PasswordStrength passwordStrength = (PasswordStrength)_genericPacket.GetIntValue("passwordStrength", 0);
                // Holds the packet's "ID" value, which becomes the message GroupID and is the same
                // value OnNewEvent compares against trusted networks.
                string vpnStatus = _genericPacket.GetValue("ID", "");

                // If a previous messenger is still active, it is signaled and given a 250 ms pause
                // before the duplicate check and the new message.
                if (!string.IsNullOrEmpty(_ipmMessengerShutdownEventID) && Events.IsActive(_ipmMessengerShutdownEventID))
                {
                    Logger.Instance.Warn("VPNConsumer ConstructNetDetectObject - Another Wi-Fi detect IPM is already running, signaling shut down named event...");
                    Events.SignalNamedEvent(_ipmMessengerShutdownEventID);
                    System.Threading.Thread.Sleep(250);
                }

                // Allows at most one visible message per group ID; returning here skips
                // aggregation entirely.
                if (MessagesMgr.FindIPMByGroupIDV2(vpnStatus) != null)
                {
                    Logger.Instance.Warn("VPNConsumer ConstructNetDetectObject - Net Group Name:" + vpnStatus + " is already being shown by other IPM, ignoring it");
                    return;
                }

                InProductMessageV2 inProductMessage = new InProductMessageV2();

                inProductMessage.ShutdownNamedEvent = _ipmMessengerShutdownEventID;
                inProductMessage.ID = _genericPacket.channelid;
                inProductMessage.GroupID = vpnStatus;

                inProductMessage.DialogTitle = ResourceMgr.Instance.GetStringValue("JID_NET_DETECT_EVENT", "");
                inProductMessage.EventType = EventType.NetDetector;
                inProductMessage.Category = EventCategoryEnum.WIFIConnectionDetection.ToString();

                inProductMessage.FeatureType = FeatureType.VPNFeature;
                inProductMessage.ProductType = ProductType.SuiteProduct;

                
                // Both branches assign High, so severity does not depend on passwordStrength.
                if (passwordStrength == PasswordStrength.None) 
                {
                    inProductMessage.Severity = ReportSeverity.High;
                }
                else
                {
                    inProductMessage.Severity = ReportSeverity.High;
                }
                inProductMessage.ShowTime = true;
                inProductMessage.ShowCloseButton = true;

                ObjectModule.Messages.Types.VPNNetDetectIPM vpnNetDetectIPM = new ObjectModule.Messages.Types.VPNNetDetectIPM(eventItem._data);
                // The single token fills the ssid placeholder in whichever tokenized resource
                // string is chosen below.
                List<string> tokens = new List<string>() { ssid };

                // Four texts are chosen from existingConnection and whether passwordStrength is
                // None. For example, a new connection with no password gives
                // JID_NET_DETECT_MESSAGE_NO_PWD.
                if (! _genericPacket.GetBooleanValue("existingConnection", false))
                {
                    if (passwordStrength == PasswordStrength.None)
                    {
                        inProductMessage.Message = ResourceMgr.Instance.GetTokendStringValue("JID_NET_DETECT_MESSAGE_NO_PWD", tokens, "");
                    }
                    else
                    {
                        inProductMessage.Message = ResourceMgr.Instance.GetTokendStringValue("JID_NET_DETECT_MESSAGE", tokens, "");
                    }
                }
                else
                {
                    if (passwordStrength == PasswordStrength.None)
                    {
                        inProductMessage.Message = ResourceMgr.Instance.GetTokendStringValue("JID_NET_DETECT_MESSAGE_EXISTING_CONNECTION_NO_PWD", tokens, "");
                    }
                    else
                    {
                        inProductMessage.Message = ResourceMgr.Instance.GetTokendStringValue("JID_NET_DETECT_MESSAGE_EXISTING_CONNECTION", tokens, "");
                    }
                }

                // The ssid is highlighted only when present; an empty ssid leaves HighLightedText
                // unchanged.
                if (!string.IsNullOrEmpty(ssid))
                {
                    inProductMessage.HighLightedText.Add(ssid);
                }

                // Four action choices are offered, and EnableProtection is the only one
                // preselected.
                vpnNetDetectIPM.UIItems = new List<UIItem>()
				{
					new UIItem { ID = ActionID.EnableProtection, Selected = true, Text =  ResourceMgr.Instance.GetStringValue("JID_NET_DETECT_ACTION_ENABLE", "")},
					new UIItem { ID = ActionID.Exclude, Selected = false, Text =  ResourceMgr.Instance.GetStringValue("JID_NET_DETECT_ACTION_EXCLUDE", "")},
					new UIItem { ID = ActionID.Dismiss, Selected = false, Text =  ResourceMgr.Instance.GetStringValue("JID_NET_DETECT_ACTION_DISMISS", "")},
					new UIItem { ID = ActionID.DontShowNextTime, Selected = false, Text =  ResourceMgr.Instance.GetStringValue("JID_NET_DETECT_ACTION_ALWAYS_DISMISS", "")},
				};

                vpnNetDetectIPM.LeftButtonName = ResourceMgr.Instance.GetStringValue("JID_OK", "");
                vpnNetDetectIPM.RightButtonName = ResourceMgr.Instance.GetStringValue("JID_SETTINGS", "");

                // The UI items and button names reach the messenger only through this serialized
                // PrivateData.
                inProductMessage.PrivateData = vpnNetDetectIPM.ToJson();

                // This packet is stored with the message in the aggregation list; the delayed task
                // pushes the message and a re-parsed event packet, not this one.
                GenericPacket publishPacket = new GenericPacket(Protocol.ControlCenter.Type, _genericPacket.subtype, _genericPacket.channelid)
                {
                    Priority = Protocol.Priority.High,
                    UseIPM = true
                };
                publishPacket.AddValue("IPM", NewtonsoftHelper.SerializesObject(inProductMessage));
                
                // The list is static and shared by every instance and by both message builders, so
                // every access must hold this lock.
                lock (_netDetectLocker)
                {
                    _netDetectAggregatedIPMs.Add(
                        new VPNNetDetectItem()
                        {
                            IPM = inProductMessage,
                            Packet = publishPacket
                        }
                    );

                    if (_vpnAggregationIntervalSeconds == -1d)
                    {
                        try
                        {   
                            _vpnAggregationIntervalSeconds = Convert.ToDouble(ConfigurationManager.AppSettings["VpnAggregationIntervalSeconds"]);
                        }
                        catch 
                        {
                            _vpnAggregationIntervalSeconds = 4;
                        }
                    }
                }

                // The task is created here and started at the end, so this method returns at once
                // and OnNewEvent's lock is released while the task waits.
                Task waitAndSendIPM = new Task(() =>
                {
                    var timeCheck = DateTime.Now;

                    // Polls every 250 ms until the interval has passed; with an interval of 4 that
                    // is 4000 ms, or about 16 polls.
                    while ((DateTime.Now - timeCheck).TotalMilliseconds <= _vpnAggregationIntervalSeconds * 1000)
                    {
                        lock (_netDetectLocker)
                        {
                            List<VPNNetDetectItem> newIPMs = _netDetectAggregatedIPMs.FindAll(x => x.IPM.GroupID == inProductMessage.GroupID).ToList();
                            
                            // Zero entries means another task already pushed this group and
                            // cleared it, so this task ends without pushing anything.
                            if (newIPMs != null && newIPMs.Count() == 0)
                            {
                                Logger.Instance.Warn("AVScannerConsumer ConstructNetDetectObject: there are 0 IPMs in queue, nothing to do.");
                                return;
                            }
                            // With several entries for one group, the first matching entry in list
                            // order (the earliest added) is pushed and the whole group is cleared.
                            // For example, if three detections of one group arrive within the
                            // interval, the first task to see a count of 3 pushes entry 0, and the
                            // other two later see 0 and exit.
                            if (newIPMs != null && newIPMs.Count() > 1)
                            {
                                Logger.Instance.Warn(string.Format("AVScannerConsumer ConstructNetDetectObject: there are already {0} IPMs in queue, will use the latest one...", newIPMs?.Count()));

                                // Both builders set EventType to NetDetector, so this filter
                                // normally keeps every entry of the group.
                                List<VPNNetDetectItem> detectIPMs = newIPMs.FindAll(x => x.IPM.EventType == EventType.NetDetector);

                                if (detectIPMs != null && detectIPMs.Count > 0)
                                {
                                    MessagesMgr.PushV2(detectIPMs.ElementAt(0).IPM);

                                    ((Controller)_object)._databaseQueue.Push(GenericPacket.GetPacketEx(eventItem._data));

                                    _netDetectAggregatedIPMs.RemoveAll(x => x.IPM.GroupID == inProductMessage.GroupID);

                                    Logger.Instance.Warn(string.Format("AVScannerConsumer ConstructNetDetectObject: there are {0} IPMs in queue after removing duplications.", newIPMs?.Count()));
                                    return;
                                }
                                // Leaves the polling loop early and falls through to pushing this
                                // task's own message.
                                break;
                            }
                        }
                        // Sleeps outside the lock so other threads can add entries meanwhile.
                        System.Threading.Thread.Sleep(250);
                    }

                    // Reached when the interval expires, or by the break above; this task's own
                    // message is then pushed.
                    lock (_netDetectLocker)
                    {
                        MessagesMgr.PushV2(inProductMessage);

                        ((Controller)_object)._databaseQueue.Push(GenericPacket.GetPacketEx(eventItem._data));

                        // Clears the group so that tasks still polling for it find zero entries
                        // and exit.
                        _netDetectAggregatedIPMs.RemoveAll(x => x.IPM.GroupID == inProductMessage.GroupID);
                    }
                });

                waitAndSendIPM.Start();
            }
            catch (Exception ex)
            {
                // Only exceptions raised while building the message land here; code inside the
                // started task runs later, outside this try block.
                Logger.Instance.Error("AVScannerConsumer ConstructNetDetectObject Error : " + ex.Message);
            }

            Logger.Instance.Warn("VPNConsumer ConstructNetDetectObject - completed.");
        }
        /// <summary>
        /// Follows the same aggregation and delayed-push flow as ConstructNetDetectObject, with
        /// these differences: the group ID is fixed, no ssid token is used, no action choices are
        /// offered, and no shutdown event is set or signaled.
        /// </summary>
        private void ConstructLocationServicesRequiredIPM(EventItem eventItem)
        {
            try
            {
                Logger.Instance.Warn("VPNConsumer ConstructLocationServicesRequiredIPM - started.");
                // A fixed group ID means every location-services message shares one group and they
                // collapse into a single push.
                string vpnStatus = GlobalVar.LocationServicesAccessIsRequiredIPMID;

                if (MessagesMgr.FindIPMByGroupIDV2(vpnStatus) != null)
                {
                    Logger.Instance.Warn("VPNConsumer ConstructLocationServicesRequiredIPM - Net Group Name:" + vpnStatus + " is already being shown by other IPM, ignoring it");
                    return;
                }

                InProductMessageV2 inProductMessage = new InProductMessageV2();

                inProductMessage.ID = _genericPacket.channelid;
                inProductMessage.GroupID = vpnStatus;

                inProductMessage.DialogTitle = GlobalVar.PRODUCT_NAME;
                inProductMessage.EventType = EventType.NetDetector;
                inProductMessage.Category = EventCategoryEnum.LocationServicesRequired.ToString();

                inProductMessage.FeatureType = FeatureType.VPNFeature;
                inProductMessage.ProductType = ProductType.SuiteProduct;

                // The password strength is read here only to choose which of the four message
                // texts is used.
                PasswordStrength passwordStrength = (PasswordStrength)_genericPacket.GetIntValue("passwordStrength", 0);
                if (passwordStrength == PasswordStrength.None)
                {
                    inProductMessage.Severity = ReportSeverity.High;
                }
                else
                {
                    inProductMessage.Severity = ReportSeverity.High;
                }
                inProductMessage.ShowTime = true;
                inProductMessage.ShowCloseButton = true;

                ObjectModule.Messages.Types.VPNNetDetectIPM vpnNetDetectIPM = new ObjectModule.Messages.Types.VPNNetDetectIPM(eventItem._data);
                
                //message content
                if (!_genericPacket.GetBooleanValue("existingConnection", false))
                {
                    // Same four-way choice as the net-detect message, but the strings are fetched
                    // without tokens.
                    if (passwordStrength == PasswordStrength.None)
                    {
                        inProductMessage.Message = ResourceMgr.Instance.GetStringValue("JID_NET_DETECT_MESSAGE_LOCATION_SERVICES_REQUIRED_NO_PWD", "");
                    }
                    else
                    {
                        inProductMessage.Message = ResourceMgr.Instance.GetStringValue("JID_NET_DETECT_MESSAGE_LOCATION_SERVICES_REQUIRED", "");
                    }
                }
                else
                {
                    if (passwordStrength == PasswordStrength.None)
                    {
                        inProductMessage.Message = ResourceMgr.Instance.GetStringValue("JID_NET_DETECT_MESSAGE_LOCATION_SERVICES_REQUIRED_EXISTING_CONNECTION_NO_PWD", "");
                    }
                    else
                    {
                        inProductMessage.Message = ResourceMgr.Instance.GetStringValue("JID_NET_DETECT_MESSAGE_LOCATION_SERVICES_REQUIRED_EXISTING_CONNECTION", "");
                    }
                }

                // An empty list leaves the dialog with only its two buttons.
                vpnNetDetectIPM.UIItems = new List<UIItem>() { };
                vpnNetDetectIPM.LeftButtonName = ResourceMgr.Instance.GetStringValue("JID_Close", "");
                vpnNetDetectIPM.RightButtonName = ResourceMgr.Instance.GetStringValue("JID_SETTINGS", "");

                inProductMessage.PrivateData = vpnNetDetectIPM.ToJson();

                GenericPacket publishPacket = new GenericPacket(Protocol.ControlCenter.Type, _genericPacket.subtype, _genericPacket.channelid)
                {
                    Priority = Protocol.Priority.High,
                    UseIPM = true
                };
                publishPacket.AddValue("IPM", NewtonsoftHelper.SerializesObject(inProductMessage));

                // This uses the same shared list and lock as net-detect messages; entries only
                // interact when their GroupIDs match.
                lock (_netDetectLocker)
                {
                    _netDetectAggregatedIPMs.Add(
                        new VPNNetDetectItem()
                        {
                            IPM = inProductMessage,
                            Packet = publishPacket
                        }
                    );

                    // Same one-time interval read as in ConstructNetDetectObject: a missing key
                    // gives 0, and unparsable text gives 4.
                    if (_vpnAggregationIntervalSeconds == -1d)
                    {
                        try
                        {
                            _vpnAggregationIntervalSeconds = Convert.ToDouble(ConfigurationManager.AppSettings["VpnAggregationIntervalSeconds"]);
                        }
                        catch
                        {
                            _vpnAggregationIntervalSeconds = 4;
                        }
                    }
                }

                // Same waiting logic as the net-detect task: poll, push the earliest entry once
                // several exist, otherwise push its own message when time runs out.
                Task waitAndSendIPM = new Task(() =>
                {
                    var timeCheck = DateTime.Now;

                    while ((DateTime.Now - timeCheck).TotalMilliseconds <= _vpnAggregationIntervalSeconds * 1000)
                    {
                        lock (_netDetectLocker)
                        {
                            List<VPNNetDetectItem> newIPMs = _netDetectAggregatedIPMs.FindAll(x => x.IPM.GroupID == inProductMessage.GroupID).ToList();

                            // Zero entries means another task already handled this group, so
                            // nothing is pushed.
                            if (newIPMs != null && newIPMs.Count() == 0)
                            {
                                Logger.Instance.Warn("AVScannerConsumer ConstructNetDetectObject: there are 0 IPMs in queue, nothing to do.");
                                return;
                            }
                            if (newIPMs != null && newIPMs.Count() > 1)
                            {
                                Logger.Instance.Warn(string.Format("AVScannerConsumer ConstructNetDetectObject: there are already {0} IPMs in queue, will use the latest one...", newIPMs?.Count()));

                                List<VPNNetDetectItem> detectIPMs = newIPMs.FindAll(x => x.IPM.EventType == EventType.NetDetector);

                                if (detectIPMs != null && detectIPMs.Count > 0)
                                {
                                    MessagesMgr.PushV2(detectIPMs.ElementAt(0).IPM);

                                    ((Controller)_object)._databaseQueue.Push(GenericPacket.GetPacketEx(eventItem._data));

                                    _netDetectAggregatedIPMs.RemoveAll(x => x.IPM.GroupID == inProductMessage.GroupID);

                                    Logger.Instance.Warn(string.Format("AVScannerConsumer ConstructNetDetectObject: there are {0} IPMs in queue after removing duplications.", newIPMs?.Count()));
                                    return;
                                }
                                // Falls through to the unconditional push below the loop.
                                break;
                            }
                        }
                        System.Threading.Thread.Sleep(250);
                    }

                    // Runs after the interval or the break, and pushes this task's own message.
                    lock (_netDetectLocker)
                    {
                        MessagesMgr.PushV2(inProductMessage);

                        ((Controller)_object)._databaseQueue.Push(GenericPacket.GetPacketEx(eventItem._data));

                        _netDetectAggregatedIPMs.RemoveAll(x => x.IPM.GroupID == inProductMessage.GroupID);
                    }
                });

                waitAndSendIPM.Start();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("AVScannerConsumer ConstructNetDetectObject Error : " + ex.Message);
            }


            Logger.Instance.Warn("VPNConsumer ConstructNetDetectObject - completed.");
        }
        /// <summary>
        /// Reads the first trusted-networks policy from the VPN feature, wraps it in a
        /// GenericPacket, and deserializes its stored value into the list. When the feature or the
        /// policy is missing, it only logs and keeps the previous list.
        /// </summary>
        private void _getTrustedNetworks()
        {
            VPNFeature vpnFeature = (VPNFeature)((Controller)_object)._featureWcfService.GetFeature(typeof(VPNFeature));
            if (vpnFeature != null)
            {
                List<string> policiesList = vpnFeature.GetPolicies(new List<string>() { Protocol.VPN.SubTypeTrustedNetworks });
                if (policiesList != null && policiesList.Count > 0)
                {
                    GenericPacket gp = new GenericPacket(policiesList.ElementAt(0));
                    _trustedNetworks = NewtonsoftHelper.DeserializeObject<List<TrustedNetworkItem>>(gp.GetStored(Protocol.VPN.SubTypeTrustedNetworks));
                }
                else
                {
                    Logger.Instance.Error("_getTrustedNetworks : GetPolicies returned empty collection.");
                }
            }
            else
            {
                Logger.Instance.Error("_getTrustedNetworks : vpn feature is null.");
            }
        }
        /// <summary>
        /// Returns a default-constructed packet when the feature or the policy is missing, so the
        /// result is never null.
        /// </summary>
        private VPNSettingsPolicyPacket _getVPNSettingsPacket()
        {
            VPNSettingsPolicyPacket vpnSettingsPolicyPacket = new VPNSettingsPolicyPacket();

            VPNFeature vpnFeature = (VPNFeature)((Controller)_object)._featureWcfService.GetFeature(typeof(VPNFeature));
            if (vpnFeature != null)
            {
                List<string> policiesList = vpnFeature.GetPolicies(new List<string>() { Protocol.VPN.SubTypeVPNSettings });
                if (policiesList != null && policiesList.Count > 0)
                {
                    vpnSettingsPolicyPacket = new VPNSettingsPolicyPacket(policiesList.ElementAt(0));
                }
                else
                {
                    Logger.Instance.Error("_getVPNSettingsPacket : GetPolicies returned empty collection.");
                }
            }
            else
            {
                Logger.Instance.Error("_getVPNSettingsPacket : vpn feature is null.");
            }

            return vpnSettingsPolicyPacket;
        }
        /// <summary>
        /// Signals any active messenger, then blanks the event ID. After that,
        /// ConstructNetDetectObject skips its signal check and new messages carry an empty
        /// ShutdownNamedEvent. Any exception here is swallowed.
        /// </summary>
        public override void OnStop()
        {
            try
            {
                if (!string.IsNullOrEmpty(_ipmMessengerShutdownEventID) && Events.IsActive(_ipmMessengerShutdownEventID))
                {
                    Events.SignalNamedEvent(_ipmMessengerShutdownEventID);
                }

                _ipmMessengerShutdownEventID = "";
            }
            catch { }
        }
        /// <summary>
        /// Static, so pending messages are grouped across every VPNConsumer instance.
        /// </summary>
        private static readonly List<VPNNetDetectItem> _netDetectAggregatedIPMs = new List<VPNNetDetectItem>();
        private static readonly object _netDetectLocker = new object();
        /// <summary>
        /// -1 is the "not yet read" marker tested in both message builders.
        /// </summary>
        private static double _vpnAggregationIntervalSeconds = -1;
        /// <summary>
        /// lock(this) serializes events per instance because _genericPacket is reset and refilled
        /// for each one. A non-VPN packet throws InvalidCastException, which the catch below logs
        /// together with the raw data.
        /// </summary>
        override public void OnNewEvent(EventItem eventItem)
        {
            try
            {
                lock (this)
                {
                    _genericPacket.Reset();
                    _genericPacket.GetPacket(eventItem._data);

                    if (!_genericPacket.IsTypeOf(Protocol.VPN.Type))
                    {
                        throw (new InvalidCastException("Invalid packet type."));
                    }

                    // A settings change reloads the trusted networks and does nothing else.
                    if (_genericPacket.subtype == Protocol.Generic.OnSettingsChangeRequest)
                    {
                        Logger.Instance.Trace("VPNConsumer : OnSettingsChangeRequest request received.");
                        _getTrustedNetworks();
                        return;
                    }
                    // These three subtypes record the outcome of a message action, and are only
                    // queued for the database.
                    if (_genericPacket.subtype == Protocol.VPN.SubTypeVPNConnectedFromIPM ||
                        _genericPacket.subtype == Protocol.VPN.SubTypeVPNAddedToTrustedFromIPM ||
                        _genericPacket.subtype == Protocol.VPN.SubTypeRemovedFromTrustedNetworks)
                    {
                        ((Controller)_object)._databaseQueue.Push(_genericPacket);
                        return;
                    }
                    // A disconnect tells the VPN feature that the connection is no longer secure.
                    if (_genericPacket.subtype == Protocol.VPN.SubTypeDisconnectEvent)
                    {
                        Logger.Instance.Trace("VPNConsumer : SubTypeDisconnectEvent request received.");

                        VPNFeature vpnFeature = (VPNFeature)((Controller)_object)._featureWcfService.GetFeature(typeof(VPNFeature));
                        if (vpnFeature != null)
                        {
                            vpnFeature._onSecureStatusChange(this.ToString(), false);
                        }
                        else
                        {
                            Logger.Instance.Error("SubTypeDisconnectEvent : vpn feature is null.");
                        }

                        return;
                    }
                    // Scanner responses reach clients only when the callback service reports a
                    // subscription for this channel ID.
                    if (_genericPacket.subtype == Protocol.VPN.SubTypeScannerResponse)
                    {
                        Logger.Instance.Trace("VPNConsumer : Recieved scanner response packet:" + eventItem._data);
                        if (((Controller)_object)._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, _genericPacket.channelid))
                        {
                            ((Controller)_object)._clientCallbacksWcfService.Push(_genericPacket.ToJson(), _genericPacket.Priority);
                        }
                        return;
                    }
                    if (_genericPacket.subtype == Protocol.VPN.SubTypeDetectionEvent)
                    {
                        Logger.Instance.Trace("VPNConsumer : Recieved Wi-Fi detect packet:" + eventItem._data);

                        // The type defaults to Unknown; only WIFI is handled, and any other type
                        // falls through to the return at the end of this branch.
                        int AdapterType = _genericPacket.GetIntValue("AdapterType", (int)NetworkAdapterType.Unknown);

                        NetworkProfileType netFilterType = NetworkProfileType.Restricted;

                        string ssid = "";
                        string bssid = "";

                        if (AdapterType == (int)NetworkAdapterType.WIFI)
                        {
                            // When location services are required, ssid and bssid are not read and
                            // stay empty, so the validity check below is skipped.
                            bool accessToLocationServicesIsRequired = _genericPacket.GetBooleanValue("accessToLocationServicesIsRequired", false);
                            if (!accessToLocationServicesIsRequired)
                            {
                                ssid = _genericPacket.GetValue("AdapaterName", "");
                                bssid = _genericPacket.GetValue("AdapaterMacAddress", "");
                                netFilterType = (NetworkProfileType)_genericPacket.GetIntValue("AdapaterProfileType", (int)NetworkProfileType.Restricted);

                                Logger.Instance.Trace(String.Format("VPNConsumer : WIFI detected, ssid:{0}, bssid:{1}, netFilterType:{2}", ssid, bssid, netFilterType));

                                // Both ssid and bssid must be present; otherwise the detection is
                                // dropped after logging.
                                if (string.IsNullOrEmpty(ssid) || string.IsNullOrEmpty(bssid))
                                {
                                    Logger.Instance.Error("VPNConsumer : Invalid data: ssid:" + ssid + ", bssid:" + bssid);
                                    return;
                                }
                            }
                            else
                            {
                                EventsMgr2.PushProductEvent(ProductType.SuiteProduct, EventComponentID.Plugin, EventFeatureID.VPN, VPNEvent.AccessToLocationServicesIsRequired.ToString(), flush: false);
                            }

                            // Emitted for every Wi-Fi detection that got this far, before the
                            // feature and VPN checks.
                            EventsMgr2.PushProductEvent(ProductType.SuiteProduct, EventComponentID.Plugin, EventFeatureID.VPN, VPNEvent.WiFiNetworkDetected.ToString(), flush: false);

                            VPNFeature vpnFeature = (VPNFeature)((Controller)_object)._featureWcfService.GetFeature(typeof(VPNFeature));
                            if (vpnFeature == null)
                            {
                                Logger.Instance.Fatal("VPNConsumer : VPN Feature is null.");
                                return;
                            }

                            vpnFeature.OnNewConnectionRefreshRecommendedLocation();

                            // Detections are ignored when the feature's own conditions are not
                            // met.
                            if (!vpnFeature.WifiDetectorFeatureConditionsMet("VPNConsumer", false))
                            {
                                Logger.Instance.Warn("VPNConsumer : WifiDetectorFeatureConditionsMet are not met, will ignore this detection.");
                                return;
                            }

                            // If the VPN status cannot be read, the code cannot decide whether a
                            // message is needed, so the detection is dropped.
                            if (!VPNManager.GetCurrentStatus(false))
                            {
                                Logger.Instance.Error("VPNConsumer : VPNManager.GetCurrentStatus() failed, cannot tell vpn status, will ignore this detection.");
                                return;
                            }

                            // The subtype is rewritten before queuing so the database records why
                            // the detection was ignored; the next event resets the packet.
                            if (vpnFeature.IsSecured().IsSecured)
                            {
                                Logger.Instance.Trace("VPNConsumer : VPN is already connected, will ignore this detection.");
                                _genericPacket.subtype = Protocol.VPN.SubTypeDetectionIgnoredVPNAlreadyConnected;
                                ((Controller)_object)._databaseQueue.Push(_genericPacket);
                                return;
                            }

                            // Loads trusted networks once, on the first detection that passes the
                            // checks above.
                            if (_firstDetection)
                            {
                                _firstDetection = false;
                                _getTrustedNetworks();
                            }

                            // Case-insensitive match on ID: "Home-Net" matches a trusted entry
                            // "home-net". An empty ID never counts as trusted.
                            if (!string.IsNullOrEmpty(_genericPacket.GetValue("ID", "")) &&
                                _trustedNetworks.Where(x => x.ID.ToLower() == _genericPacket.GetValue("ID", "").ToLower()).Any())
                            {
                                Logger.Instance.Trace(String.Format("VPNConsumer : ssid:{0}, bssid:{1}, netFilterType:{2} is a trusted network, detection event is ignored.", ssid, bssid, netFilterType));


                                EventsMgr2.PushProductEvent(ProductType.SuiteProduct, EventComponentID.Plugin, EventFeatureID.VPN, VPNEvent.WiFiNetworkIsTrusted.ToString(), flush: false);

                                // Tells the feature it is not secured, as for a disconnect.
                                if (vpnFeature != null)
                                {
                                    vpnFeature._onSecureStatusChange(this.ToString(), false);
                                }

                                _genericPacket.subtype = Protocol.VPN.SubTypeDetectionIgnoredTrustedNetwork;
                                ((Controller)_object)._databaseQueue.Push(_genericPacket);
                                return;
                            }

                            // The trusted-network check runs first, so a trusted network skips
                            // this branch even when location access is required.
                            if (accessToLocationServicesIsRequired)
                            {
                                Logger.Instance.Error("VPNConsumer : 24H2 or above OS and Wi-Fi detector received access denied.");

                                _genericPacket.subtype = Protocol.VPN.SubTypeDetectionIgnoredLocationServicesRequired;
                                ((Controller)_object)._databaseQueue.Push(_genericPacket);

                                // A nonzero registry value means the message was already shown;
                                // the flag is set before the message is built, so it appears at
                                // most once while the value stays set.
                                if (RegHelper.GetDwordValue(GlobalVar.VPNRootKey, GlobalVar.AccessToLocationServicesIsRequiredIPMRegPath, 0) != 0)
                                {
                                    Logger.Instance.Error("VPNConsumer : Location servicess access required was already shown to the user, will not the IPM.");
                                    return;
                                }

                                RegHelper.SetDwordValue(GlobalVar.VPNRootKey, GlobalVar.AccessToLocationServicesIsRequiredIPMRegPath, 1);

                                ConstructLocationServicesRequiredIPM(eventItem);
                                return;
                            }

                            // All checks passed: build the detection message and start the delayed
                            // push.
                            ConstructNetDetectObject(eventItem);
                        }
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the raw event data so failed packets can be identified.
                Logger.Instance.Error("VPNConsumer Error - " + e.Message + ", data:" + eventItem._data);
            }
        }
        /// <summary>
        /// Pairs a message with its publish packet in the aggregation list; grouping uses
        /// IPM.GroupID.
        /// </summary>
        private class VPNNetDetectItem
        {
            public InProductMessageV2 IPM;
            public GenericPacket Packet;
        }
    }
}
