/*
 * Wraps the string-based calls of FeaturesDataAccess in typed extension methods for the management
 * console. Most operation calls build an OperationPacket that carries an operation ID and request
 * fields. They serialize it with ToJson, send it through ExecuteOperation to the feature chosen by
 * ExManagementConsoleServices.GetFeatureType, and, where an answer is needed, rebuild an
 * OperationPacket from the first reply string. Report and policy helpers instead call
 * GetFullReport, GetQuickReport, GetScanReport, GetPolicies, GetProperties or SetPolicies and
 * deserialize the returned strings into report or packet types. Methods with a catch log the
 * exception, call RaiseError on the service and return null or false; the rest let exceptions
 * reach the caller.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.CloudEvents;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.ObjectModule.Reports;
using System;
using System.Collections.Generic;
using System.Linq;
using ConsoleDisplaySettings = Jalvivik.ObjectModule.ConsoleDisplaySettings;
using EventComponentID = Jalvivik.ObjectModule.CloudEvents.Events.EventComponentID;
using EventFeatureID = Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID;
using VPN = Jalvivik.ObjectModule.VPN;

namespace Jalvivik.ManagementConsole.Net
{
    /// <summary>
    /// Every member except IsGetUrlsOperation takes the service as an extension receiver, and the
    /// class holds no fields, so nothing is shared between calls.
    /// </summary>
    public static class FeaturesServiceExtensions
    {
        /// <summary>
        /// Returns false for null; otherwise it compares lower-cased text, so the match ignores
        /// case and only needs the operation name as a prefix.
        /// </summary>
        public static bool IsGetUrlsOperation(string param)
        {
            // The prefix is the enum member's name: "GETURLS", "GetUrls" and "geturls?x=1" all
            // return true, while "Get" or "xGetUrls" return false.
            return (param != null) && param.ToLower().StartsWith(OperationPacket.OperationID.GetUrls.ToString().ToLower());
        }

        public static bool GetUrls(
            this FeaturesDataAccess service,
            out string renewUrl,
            out string accountUrl)
        {
            // The request runs on a new FeaturesDataAccess and is routed to the feature returned
            // by GetProductFeature, not to a feature chosen by the caller.
            FeaturesDataAccess dataAccess = new FeaturesDataAccess();
            OperationPacket packet = new OperationPacket()
            {
                operarionID = OperationPacket.OperationID.GetUrls
            };

            // This call sits outside the try, so a failure while executing the operation
            // propagates to the caller instead of producing false.
            var results = dataAccess.ExecuteOperation(
                    ExManagementConsoleServices.GetProductFeature(),
                    packet.ToJson());

            // The try covers reading the reply, so an empty reply or one that cannot be parsed is
            // logged and returns false with both URLs set to null.
            try
            {
                OperationPacket response = new OperationPacket(results.ElementAt(0));
                renewUrl = response.RenewURL;
                accountUrl = response.AccountURL;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                renewUrl = null;
                accountUrl = null;
                return false;
            }
        }

        public static bool SwitchKeyCode(
            this FeaturesDataAccess service,
            FeatureType feature,
            string newKeyCode,
            out string message)
        {
            // The caller's feature is replaced by whatever GetFeatureType returns, and the request
            // is routed to that value.
            feature = ExManagementConsoleServices.GetFeatureType(feature);

            OperationPacket packet = new OperationPacket()
            {
                operarionID = OperationPacket.OperationID.EntitlementKey_CheckValidity,
                Keycode = newKeyCode,
            };

            // Only the first reply string is read. With no try here, an empty or null reply
            // sequence makes ElementAt throw to the caller.
            packet = new OperationPacket(
                    service.ExecuteOperation(
                        feature,
                        packet.ToJson()).ElementAt(0));

            // On success the message is the service's display text; on any other result it is the
            // error text, so the caller can show it either way.
            message = packet.Result == Protocol.Result.Succeeded ? packet.DisplayMessage : packet.ErrorMessage;
            return packet.Result == Protocol.Result.Succeeded;
        }

        /// <summary>
        /// The form the seat-count page calls. The service's answer to a key switch carries no
        /// seat count, so seatCountInfo is null: the page then shows the plain error.
        /// </summary>
        public static bool SwitchKeyCode(
            this FeaturesDataAccess service,
            FeatureType feature,
            string newKeyCode,
            out string message,
            out Jalvivik.ObjectModule.SeatCount.SeatCountProperties seatCountInfo)
        {
            seatCountInfo = null;
            return SwitchKeyCode(service, feature, newKeyCode, out message);
        }

        public static void SendEvent(
            this FeaturesDataAccess service,
            FeatureType feature,
            EventFeatureID featureID,
            string eventID)
        {
            // A single ID becomes a one-item list, so one event and several events travel through
            // the same packet path.
            SendEvents(service, feature, featureID, new List<string> { eventID });
        }

        public static void SendEvents(
            this FeaturesDataAccess service,
            FeatureType feature,
            EventFeatureID featureID,
            List<string> eventIDs)
        {
            feature = ExManagementConsoleServices.GetFeatureType(feature);

            // Each ID becomes one EventData in list order, tagged with the ManagementConsole
            // component and the shared featureID. An empty list still sends a packet with no
            // events.
            OperationPacket packet = new OperationPacket()
            {
                operarionID = OperationPacket.OperationID.SendEvent,
                EventsData = eventIDs
                       .Select(id => new OperationPacket.EventData
                       {
                           EventComponentID = EventComponentID.ManagementConsole,
                           EventFeatureID = featureID,
                           EventID = id,
                       })
                       .ToList(),
            };

            // The reply is discarded, so the caller gets no sign that the events were accepted.
            service.ExecuteOperation(
                    feature,
                    packet.ToJson());
        }

        public static void SendWSAEvent(
            this FeaturesDataAccess service,
            FeatureType feature,
            string campaignID,
            EventAction action,
            bool transactional,
            bool isWTPCloudRenewMessage)
        {
            // The tuple order is fixed: campaign ID, action, transactional flag, then
            // renew-message flag, matching how SendWSAEvents reads Item1 to Item4.
            SendWSAEvents(service, feature, new List<Tuple<string, EventAction, bool, bool>>
            {
                new Tuple<string, EventAction, bool, bool>(campaignID, action, transactional, isWTPCloudRenewMessage),
            });
        }

        public static void SendWSAEvents(
            this FeaturesDataAccess service,
            FeatureType feature,
            List<Tuple<string, EventAction, bool, bool>> events)
        {
            feature = ExManagementConsoleServices.GetFeatureType(feature);

            // Each tuple maps to one WSAEventData, and every event gets the UI location regardless
            // of the caller.
            OperationPacket packet = new OperationPacket()
            {
                operarionID = OperationPacket.OperationID.SendEvent,
                WSAEventsData = events
                       .Select(e => new OperationPacket.WSAEventData
                       {
                           campaign_id = e.Item1,
                           location = WSAEventLocation.UI,
                           action = e.Item2,
                           transactional = e.Item3,
                           isWTPCloudRenewMessage = e.Item4
                       })
                       .ToList(),
            };

            // The reply is ignored, as in SendEvents.
            service.ExecuteOperation(
                    feature,
                    packet.ToJson());
        }

        public static Tuple<long, long, bool> GetPathStats(
            this FeaturesDataAccess service,
            FeatureType feature,
            string path)
        {
            feature = ExManagementConsoleServices.GetFeatureType(feature);

            OperationPacket packet = new OperationPacket()
            {
                operarionID = OperationPacket.OperationID.GetPathStats,
                RequestedPathStats = path,
            };

            packet = new OperationPacket(
                service.ExecuteOperation(
                    feature,
                    packet.ToJson()).ElementAt(0));

            // The tuple is returned exactly as the reply packet supplies it; nothing here checks
            // or converts it.
            return packet.ResolvePathStats;
        }

        public static List<KeyValuePair<string, string>> ResolvePaths(
            this FeaturesDataAccess service,
            FeatureType feature,
            string sID,
            string[] paths,
            bool bResolveLinks,
            bool bResolveSystemAppsToFamilyID = false)
        {
            feature = ExManagementConsoleServices.GetFeatureType(feature);

            // All paths go into one request. A null array makes ToList throw before anything is
            // sent.
            OperationPacket packet = new OperationPacket()
            {
                operarionID = OperationPacket.OperationID.GetResolvedLinksApps,
                RequestedLinksApps = paths.ToList(),
                ResolveSystemAppsToFamilyID = bResolveSystemAppsToFamilyID
            };
            // SID and elevation are set only when links are to be resolved; otherwise sID is
            // ignored and the packet keeps its defaults.
            if (bResolveLinks)
            {
                packet.SID = sID;
                packet.UseElevation = true;
            }

            packet = new OperationPacket(
                    service.ExecuteOperation(
                        feature,
                        packet.ToJson()).ElementAt(0));

            // The pairs come back as the reply packet holds them, with no matching against the
            // requested order.
            return packet.ResolvedLinksApps;
        }

        public static List<AVScanHistoryItem> GenerateAVFullReport(
            this FeaturesDataAccess service,
            FeatureType feature,
            string data)
        {
            try
            {
                // Unlike the quick and scan reports, this method hands the feature to
                // GetFullReport without calling GetFeatureType.
                List<string> sources = service.GetFullReport(feature, data);
                // A null result returns null without RaiseError, so callers get null both for no
                // data and for a failure; only the failure path raises the error.
                if (sources == null)
                    return null;
                AVReportGenerator generator = new AVReportGenerator();
                return generator.GenerateHistoryReport(sources);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FeaturesDataAccess.GenerateAVFullReport(ext) - Exception - ", ex);
                service.RaiseError();
                return null;
            }
        }

        public static List<ReportEntry> GenerateAVQuickReport(
            this FeaturesDataAccess service,
            FeatureType feature,
            int days,
            string source)
        {
            try
            {

                // The filter carries the time window and the source, for example DurationDays 7
                // with the given source, and is serialized with ToJsonDocument before the call.
                ReportFilterData reportFilterData = new ReportFilterData();
                reportFilterData.DurationDays = days;
                reportFilterData.Data = source;

                feature = ExManagementConsoleServices.GetFeatureType(feature);
                // The feature mapping happens inside the try, so any exception it throws is also
                // logged and turned into RaiseError plus null.
                List<string> packets = service.GetQuickReport(feature, reportFilterData.ToJsonDocument());

                if (packets == null)
                {
                    return null;
                }

                // Only the first packet is deserialized. An empty list makes ElementAt throw,
                // which the catch below turns into RaiseError and null.
                return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<ReportEntry>>(packets.ElementAt(0));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FeaturesDataAccess.GenerateQuickReport(ext) - Exception - ", ex);
                service.RaiseError();
                return null;
            }
        }

        public static AVScanReport GenerateAVScanReport(
            this FeaturesDataAccess service,
            FeatureType feature,
            string channelid)
        {
            try
            {
                feature = ExManagementConsoleServices.GetFeatureType(feature);
                List<string> replies = service.GetScanReport(feature, channelid);
                // Empty or null replies are logged and return null without calling RaiseError.
                if (replies == null || replies.Count() == 0)
                {
                    Logger.Instance.Error($"GenerateAVScanReport - GetScanReport returned empty data, feature:{feature}, channelid:{channelid}");
                    return null;
                }
                MalwareReportHeader header = null;
                try
                {
                    // Reply 0 holds the header and reply 1 holds the body whose type depends on
                    // it, so a parse failure here is logged and leaves header null.
                    header = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<MalwareReportHeader>(replies[0]);
                }
                catch (Exception e1)
                {
                    Logger.Instance.Error($"Failed to get header: {(replies?[0] ?? "missing header")}. Exception:" + e1);
                }
                // Without a header there is no way to choose the body type, so the method returns
                // null without RaiseError.
                if(header == null)
                    return null;
                ATCScanReportExV2 atcReport = null;
                MalwaresScanReportExV2 malwaresReport = null;

                try
                {
                    // The scan mode chooses the body type. An anti-ransomware scan yields an
                    // ATCScanReportExV2, and any other mode yields a MalwaresScanReportExV2.
                    if (header.ScanMode == AVUtils.ScanMode.scanModeAntiRansomware)
                    {
                        atcReport = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<ATCScanReportExV2>(replies[1]);
                    }
                    else
                    {
                        malwaresReport = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<MalwaresScanReportExV2>(replies[1]);
                    }
                }
                catch (Exception e1)
                {
                    Logger.Instance.Error($"Failed to get report: {(replies?[1] ?? "missing report")}. Exception:" + e1);
                }
                // If the body failed to parse, both reports are null and the method returns null.
                // Otherwise exactly one of the two is set in the result.
                if(atcReport == null && malwaresReport == null)
                    return null;

                return new AVScanReport()
                {
                    Header = header,
                    ATCReport = atcReport,
                    MalwareReport = malwaresReport
                };
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FeaturesDataAccess.GenerateScanReport(ext) - Exception - ", ex);
                service.RaiseError();
                return null;
            }
        }

        /// <summary>
        /// T needs a parameterless constructor, and the requested policy name is sent as a one-item
        /// list. Only the first stored string fills the packet through GetPacket.
        /// </summary>
        public static T GetPolicies<T>(this FeaturesDataAccess service, FeatureType featureType, string requestedPolicies) where T : GenericPacket, new()
        {
            try
            {
                List<string> stored = service.GetPolicies(featureType, new List<string> { requestedPolicies });
                if (stored == null || stored.Count == 0)
                {
                    // Null and empty results both return null without RaiseError; only an
                    // exception triggers it.
                    return null;
                }

                T genericPacket = new T();
                genericPacket.GetPacket(stored.First());
                return genericPacket;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetPolicies(ext) - Exception - ", ex);
                service.RaiseError();
                return null;
            }
        }

        /// <summary>
        /// Unlike the generic GetPolicies, this method and the next three have no catch, so
        /// exceptions from the service or from GetPacket reach the caller.
        /// </summary>
        public static AVScannerPolicyPacketCDLP GetAVScannerPolicyPacketCDLP(this FeaturesDataAccess service, FeatureType featureType)
        {
            List<string> stored = service.GetPolicies(featureType, new List<string> { Protocol.AVScanner.SubTypeScannerPolicy });
            if (stored == null || stored.Count == 0)
            {
                return null;
            }

            AVScannerPolicyPacketCDLP packet = new AVScannerPolicyPacketCDLP();
            packet.GetPacket(stored.ElementAt(0));
            return packet;
        }

        public static VPN.VPNSettingsPolicyPacket GetVPNSettingsPolicyPacket(this FeaturesDataAccess service, FeatureType featureType)
        {
            List<string> stored = service.GetPolicies(featureType, new List<string> { Protocol.VPN.SubTypeVPNSettings });
            if (stored == null || stored.Count == 0)
            {
                return null;
            }

            VPN.VPNSettingsPolicyPacket packet = new VPN.VPNSettingsPolicyPacket();
            packet.GetPacket(stored.ElementAt(0));
            return packet;
        }
        /// <summary>
        /// One stored packet holds two sections: the network category map and the trusted network
        /// list. Both are read from it through GetStored.
        /// </summary>
        public static List<VPN.TrustedNetworkItem> GetVPNTrustedNetworks(this FeaturesDataAccess service, FeatureType featureType, out Dictionary<VPN.NetworkCategoryType, string> networkCategoriesMap)
        {
            List<string> stored = service.GetPolicies(featureType, new List<string> { Protocol.VPN.SubTypeTrustedNetworks });
            if (stored == null || stored.Count == 0)
            {
                // The out map is set to null alongside the null return, so callers can test either
                // one.
                networkCategoriesMap = null;
                return null;
            }

            GenericPacket packet = new GenericPacket(stored.ElementAt(0));
            // The category map and the list are deserialized separately, so either can be null if
            // its section is absent, even when the packet itself exists.
            networkCategoriesMap = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Dictionary<VPN.NetworkCategoryType, string>>(packet.GetStored(Protocol.VPN.SubTypeNetworkCategories));
            return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<VPN.TrustedNetworkItem>>(packet.GetStored(Protocol.VPN.SubTypeTrustedNetworks));
        }

        public static ConsoleDisplaySettings.ConsoleDisplaySettings GetDisplaySettings2(this FeaturesDataAccess service, FeatureType featureType)
        {
            List<string> stored = service.GetPolicies(featureType, new List<string> { Protocol.SubTypeDisplaySettingPolicy });
            if (stored == null || stored.Count == 0)
            {
                return null;
            }

            ConsoleDisplaySettings.ConsoleDisplaySettings packet = new ConsoleDisplaySettings.ConsoleDisplaySettings();
            packet.GetPacket(stored.ElementAt(0));
            return packet;
        }

        public static PropertiesPacket GetPropertiesPacket(this FeaturesDataAccess service, ProductType product, bool refresh = false, int callerPID = -1)
        {
            try
            {
                // The refresh flag and callerPID are forwarded unchanged, with -1 as the default
                // caller ID.
                string stored = service.GetProperties(product, refresh, callerPID);
                // A null or empty string returns null without RaiseError.
                if (string.IsNullOrEmpty(stored))
                {
                    return null;
                }

                PropertiesPacket packet = new PropertiesPacket();
                packet.GetPacket(stored);
                return packet;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetPropertiesPacket(ext) - Exception - ", ex);
                service.RaiseError();
                return null;
            }
        }

        public static bool SetPolicies(this FeaturesDataAccess service, FeatureType featureType, params GenericPacket[] packets)
        {
            try
            {
                // Packets are serialized in the order given. An empty params array sends an empty
                // list.
                List<string> policies = packets.Select(p => p.ToJson()).ToList();
                // This resolves to the service's own SetPolicies overload taking List<string>,
                // because instance methods win over extension methods, so it does not call itself.
                bool result = service.SetPolicies(featureType, policies);
                if (!result)
                {
                    Logger.Instance.Error("FeaturesDataAccess.SetPolicies(ext) - Retuned false");
                }
                return result;
            }
            catch (Exception ex)
            {
                // RaiseError runs before the exception is logged, and the method returns false as
                // it does for a plain false from the service.
                service.RaiseError();
                Logger.Instance.Error("FeaturesDataAccess.SetPolicies(ext) - Exception - ", ex);
                return false;
            }
        }
    }
}
