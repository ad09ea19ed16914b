/*
 * Dispatches one operation request, parsed from the incoming string into an OperationPacket, to a
 * handler picked by its operarionID, and returns the packet's JSON in a list. Most branches fill
 * Result, ErrorMessage or a payload on that same packet and append packet.ToJson() once; the
 * ExecuteFeatureCommand and SendEvent branches append nothing. The entitlement refresh and update
 * check branches send a fresh packet over a shared-memory queue, block up to three minutes on an
 * AsyncData entry that _asyncManager keys by channel id, read the reply, then remove the entry.
 * Other branches call the WSA bridge, start Windows services, launch processes in a user session,
 * or push cloud events and notifications. An exception that escapes a branch is logged, and
 * whatever the list holds at that point, possibly nothing, is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.ObjectModule.AppsMgr;
using static Jalvivik.ObjectModule.Protocol;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using Jalvivik.ObjectModule.CloudEvents;
using Jalvivik.ObjectModule.WSA;
using System.ServiceModel;
using Jalvivik.Features;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.Gateway.Entitlement;
using static Jalvivik.Common.Marshaling;

namespace Jalvivik.ControlCenter.Net {
    public partial class FeaturesService : IFeaturesService, IBaseProduct {

        /// <summary>
        /// The feature argument is used only to look up a product type for cloud events; the work
        /// done is chosen solely by packet.operarionID. The returned list holds at most one JSON
        /// string, and callers must handle an empty list.
        /// </summary>
        public List<string> ExecuteOperation(FeatureType feature, string data) {
            // The packet is built outside the try, so if its constructor throws, the exception
            // goes to the caller instead of being logged here.
            var packet = new OperationPacket(data);
            var response = new List<string>();
            try {
                Common.Logger.Instance.Trace($"ExecuteOperation, Operation:{packet.operarionID}, invoked.");
                // Ids with no case of their own fall to default, which adds nothing, so the caller
                // gets an empty list.
                switch (packet.operarionID) {
                    case OperationPacket.OperationID.ShowWindow:
                        // Without the AV feature the request is answered, not dropped: the packet
                        // comes back failed with the localized internal-error text.
                        if (_avFeature != null) {
                            _avFeature.RequestShowYourSelf(packet);
                        } else {
                            packet.Result = Result.Failed;
                            packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_InternalError", "");
                        }
                        response.Add(packet.ToJson());
                        break;
                    case OperationPacket.OperationID.LaunchVPNMainWindow:
                        // The path is resolved first so the trace line records it; the launch
                        // below runs even when _vpnFeature is null.
                        var vpnAppPath = Common.CommonHelper.GetBrandPureVPNAppLauchPath();
                        Common.Logger.Instance.Trace($"ExecuteOperation, Operation:{packet.operarionID}, VPN App Path:{vpnAppPath}");
                        if (_vpnFeature != null) {
                            _vpnFeature.LoginVPN();
                        }
                        // The app is started in the active user session whether or not LoginVPN
                        // was called.
                        Common.Marshaling.WSACode.WRCreateProcessImpersonateInActiveSession(vpnAppPath);
                        #region Cloud Event VPNEed2LogonUI2
                        // GetFeature can return null, as the ExecuteFeatureCommand branch allows
                        // for, so reading _productType may throw; the empty catch keeps any such
                        // failure from stopping the response.
                        try { Gateway.Events2.EventsMgr2.PushProductEvent(GetFeature(FeatureToType(feature))._productType, ObjectModule.CloudEvents.Events.EventComponentID.VPNUI, ObjectModule.CloudEvents.Events.EventFeatureID.VPN, ObjectModule.CloudEvents.Events.VPNEvent.VPNEed2LogonUI2.ToString()
                            , false); } catch { }
                        #endregion
                        response.Add(packet.ToJson());
                        break;
                    // The packet is echoed back unchanged; this branch sets no Result of its own.
                    case OperationPacket.OperationID.CancelVPNConnectAttempt:
                        if (_vpnFeature != null) {
                            _vpnFeature.CancelVPNConnectAttempt();
                        }
                        response.Add(packet.ToJson());
                        break;
                    case OperationPacket.OperationID.LaunchWindowsServices:
                        Boolean retVal;
                        // A null or empty service list skips StartServices and fails at once with
                        // a fixed message.
                        if (packet.ServiceList != null && packet.ServiceList.Count > 0) {
                            // Result reflects only the combined boolean from StartServices, so a
                            // partial start reports the same way as a full failure if the helper
                            // returns false.
                            retVal = Common.ServiceHelper.StartServices(packet.ServiceList);
                            packet.Result = retVal ? Result.Succeeded : Result.Failed;
                            try {
                                // Only the first non-null product feature is notified, checked in
                                // the order suite, tuneup, backup. The notice goes out whether or
                                // not the services started, and its exceptions are swallowed so
                                // Result stays as set above.
                                if (_productSuiteFeature != null) {
                                    _productSuiteFeature._onSecureStatusChange(packet.operarionID.ToString(), false, true, true);
                                } else if (_productTuneupSAFeature != null) {
                                    _productTuneupSAFeature._onSecureStatusChange(packet.operarionID.ToString(), false, true, true);
                                } else if (_productBackupSAFeature != null) {
                                    _productBackupSAFeature._onSecureStatusChange(packet.operarionID.ToString(), false, true, true);
                                }
                            } catch { }
                        } else {
                            packet.Result = Result.Failed;
                            packet.ErrorMessage = "Invalid parameters";
                        }
                        response.Add(packet.ToJson());
                        break;
                    case OperationPacket.OperationID.GetUrls:
                        string resOut;
                        GetURLs urls;
                        // Output is deserialized only when the bridge reports success and returned
                        // text; otherwise an empty GetURLs is sent, so the UI gets a URLs object
                        // instead of null. A deserialize exception, though, reaches the method's
                        // catch and leaves the list empty.
                        if (WSABridgeAPIs.GetURLsBridge(out resOut) == WSABridgeAPIs.WSABridgeRetCode.success && !string.IsNullOrEmpty(resOut)) {
                            urls = Common.NewtonsoftHelper.DeserializeObject<GetURLs>(resOut);
                            packet.URLs = urls;
                        } else {
                            Common.Logger.Instance.Error($"ExecuteOperation Error, Operation:{packet.operarionID}, GetURLs failed.");
                            packet.URLs = new GetURLs();
                        }
                        response.Add(packet.ToJson());
                        break;
                    // This case has its own try, so any failure, including the deliberate throw
                    // for an empty keycode, is logged here and the packet is still serialized with
                    // whatever fields were already set.
                    case OperationPacket.OperationID.EntitlementKey_CheckValidity:
                        try {
                            if (string.IsNullOrEmpty(packet.Keycode)) {
                                packet.ErrorMessage = "Please enter valid keycode.";
                                // The throw skips the bridge call and goes to the case's catch;
                                // ErrorMessage is set first so the UI still receives the prompt.
                                throw new Exception("keycode cannot be empty or null.");
                            }
                            // The helper returns an int that is read as an EntitlementRetCode;
                            // bridgeParams carries extra values from the bridge, such as
                            // MessageID.
                            var wsaRetCode = (WSABridgeAPIs.EntitlementRetCode)_WSABridgeHelper(packet.operarionID, "SwitchKeycode", packet.Keycode, out Dictionary<string, string> bridgeParams);
                            Int32 messageID = -1;
                            try {
                                // A missing key, a null dictionary or a non-numeric value all
                                // leave messageID at -1, which the branches below treat as "use
                                // the default text".
                                messageID = Convert.ToInt32(bridgeParams["MessageID"]);
                            } catch { }
                            switch (wsaRetCode) {
                                // Only a verified keycode fires _onEntitlementStatusChanged,
                                // passing the new keycode along.
                                case WSABridgeAPIs.EntitlementRetCode.success:
                                    packet.DisplayMessage = "New keycode has been verified and updated.";
                                    packet.Result = Result.Succeeded;
                                    _onEntitlementStatusChanged(packet.operarionID.ToString(), packet.Keycode);
                                    break;
                                // A network failure asks the UI to retry. A positive message id is
                                // sent as its decimal text in DisplayMessage, for example 7
                                // becomes "7"; zero or -1 gets the fixed connection text.
                                case WSABridgeAPIs.EntitlementRetCode.networkProblem:
                                    packet.Result = Result.Failed;
                                    packet.RetryOperation = true;
                                    if (messageID <= 0) {
                                        packet.DisplayMessage = "The new keycode could not be changed at this time.\nEnsure that {BRAND} is allowed to connect to the Internet and try again.";
                                    } else {
                                        packet.DisplayMessage = messageID.ToString();
                                    }
                                    break;
                                case WSABridgeAPIs.EntitlementRetCode.opDataParseError:
                                    packet.Result = Result.Failed;
                                    if (messageID <= 0) {
                                        packet.ErrorMessage = "Failed to update the new key code, if the issue continues, contact support.";
                                    } else {
                                        packet.ErrorMessage = "TODO-Res";
                                    }
                                    break;
                                case WSABridgeAPIs.EntitlementRetCode.notImplemented:
                                    packet.ErrorMessage = "The functionality of this feature has not been implemented yet.";
                                    break;
                                // Every code not listed above, failed and keyNotExist among them,
                                // ends here as a failure.
                                default:
                                    packet.Result = Result.Failed;
                                    if (messageID <= 0) {
                                        packet.ErrorMessage = "Failed to update the new key code, if the issue continues, contact support.";
                                    } else {
                                        packet.ErrorMessage = "TODO-Res";
                                    }
                                    break;
                            }
                        } catch (Exception ex) {
                            Common.Logger.Instance.Error($"ExecuteOperation Error, Operation:{packet.operarionID}, Error:{ex.Message}");
                        }
                        response.Add(packet.ToJson());
                        break;
                    // A new packet with the same operation id, and its own channel id, carries the
                    // request to the listener queue; the caller's packet is kept only for the
                    // reply fields.
                    case OperationPacket.OperationID.Entitlement_RefreshStateNow:
                        var tempPacket = new OperationPacket(OperationPacket.OperationID.Entitlement_RefreshStateNow);
                        try {
                            int messageID = -1;
                            string textHint = "";
                            WSABridgeAPIs.EntitlementRetCode wsaRetCode = WSABridgeAPIs.EntitlementRetCode.failed;
                            // The entry is created before the packet is written, so a slot keyed
                            // by this channel id exists by the time a reply for that channel can
                            // come back.
                            var aData = new AsyncData(tempPacket.channelid);
                            _asyncManager.Create(aData);
                            // WriteOnceW returning false means the request never left, and the
                            // branch below reports that the operation services are not running.
                            if (tempPacket.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, tempPacket.channelid)) {
                                // TimeSpan(0, 3, 0) is three minutes; the calling thread blocks
                                // for the whole wait.
                                if (aData.Wait(new TimeSpan(0, 3, 0))) {

                                    // The entry is fetched again after the wait and may be gone or
                                    // empty, hence the null-conditional checks.
                                    aData = _asyncManager.TryGetValue(tempPacket.channelid);
                                    if (aData?.ListData?.Count > 0) {
                                        // Each reply overwrites messageID and wsaRetCode, so only
                                        // the last entry in ListData decides the outcome. A
                                        // negative returned value maps to failed; for example, -1
                                        // becomes EntitlementRetCode.failed.
                                        foreach (var packetData in aData.ListData) {
                                            tempPacket.Reset();
                                            // After this loop tempPacket holds the last parsed
                                            // reply, so the later log lines and the Remove call
                                            // use that packet's channelid.
                                            tempPacket = new OperationPacket();
                                            tempPacket.GetPacket(packetData);
                                            messageID = tempPacket.WSAReturnedMessageID;
                                            wsaRetCode = (WSABridgeAPIs.EntitlementRetCode)((tempPacket.WSAOperationReturnedValue >= 0) ? tempPacket.WSAOperationReturnedValue : (int)WSABridgeAPIs.EntitlementRetCode.failed);
                                        }
                                    } else {
                                        Common.Logger.Instance.Error($"ExecuteOperation Execute {packet.operarionID}, ChannelID:{tempPacket.channelid} not found in AsyncData");
                                        wsaRetCode = WSABridgeAPIs.EntitlementRetCode.failed;
                                    }
                                } else {
                                    Common.Logger.Instance.Error($"ExecuteOperation Execute {tempPacket.operarionID}, ChannelID:{tempPacket.channelid} - Timeout waiting for scanner response");
                                    wsaRetCode = WSABridgeAPIs.EntitlementRetCode.failed;
                                }

                            } else {
                                Common.Logger.Instance.Error($"ExecuteOperation Execute {tempPacket.operarionID}, ChannelID:{tempPacket.channelid} - Failed to send the operation packet to the AMRT");
                                wsaRetCode = WSABridgeAPIs.EntitlementRetCode.failed;
                                // messageID is set only from replies, so on a send failure it
                                // stays -1 and this hint is kept.
                                textHint = ResourceMgr.Instance.GetStringValue("JID_OperationServicesNotRunning", "");
                            }
                            // A positive message id replaces textHint with the setup's hint text
                            // for that id; if the lookup throws, the error is logged and the
                            // earlier hint stays.
                            if (messageID > 0) {
                                try { textHint = ObjectModule.Setup.CDLPSetup.GetEntitlemenTextHint((ObjectModule.Setup.CDLPSetup.EntitlementFailTextHint)messageID, false); } catch (Exception ex) { Common.Logger.Instance.Error($"ExecuteOperation Execute {tempPacket.operarionID}, failed to get bridge text hint for message id:{messageID}, Error:{ex.Message}"); }
                            }
                            // For network and failure codes a non-empty textHint wins over the
                            // default resource text; notImplemented always uses its own resource
                            // text.
                            switch (wsaRetCode) {
                                case WSABridgeAPIs.EntitlementRetCode.success:
                                    packet.Result = Result.Succeeded;
                                    break;
                                case WSABridgeAPIs.EntitlementRetCode.networkProblem:
                                    packet.Result = Result.Failed;
                                    packet.RetryOperation = true;
                                    if (!string.IsNullOrEmpty(textHint)) {
                                        packet.ErrorMessage = textHint;
                                    } else {
                                        packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_RefreshEntitlementSoftFailed", "");
                                    }
                                    break;
                                // These three codes share the internal-error fallback; only
                                // networkProblem also sets RetryOperation.
                                case WSABridgeAPIs.EntitlementRetCode.failed:
                                case WSABridgeAPIs.EntitlementRetCode.keyNotExist:
                                case WSABridgeAPIs.EntitlementRetCode.opDataParseError:
                                    packet.Result = Result.Failed;
                                    if (!string.IsNullOrEmpty(textHint)) {
                                        packet.ErrorMessage = textHint;
                                    } else {
                                        packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_RefreshEntitlementInternalError", "");
                                    }
                                    break;
                                case WSABridgeAPIs.EntitlementRetCode.notImplemented:
                                    packet.Result = Result.Failed;
                                    packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_FunctionalityNotImplemented", "");
                                    break;
                                default:
                                    packet.Result = Result.Failed;
                                    if (!string.IsNullOrEmpty(textHint)) {
                                        packet.ErrorMessage = textHint;
                                    } else {
                                        packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_RefreshEntitlementInternalError", "");
                                    }
                                    break;
                            }
                        } catch (Exception ex) {
                            // Any exception in the round trip reports failure with the
                            // internal-error text instead of leaving Result unset.
                            Common.Logger.Instance.Error($"ExecuteOperation Execute {tempPacket.operarionID} Exception Error, ChannelID:{tempPacket.channelid} - {ex.Message}");
                            packet.Result = Result.Failed;
                            packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_RefreshEntitlementInternalError", "");
                        }
                        // Remove sits after the try and catch, so the entry is released on the
                        // success, failure and exception paths alike.
                        _asyncManager?.Remove(tempPacket.channelid);
                        // Update Entitlement status on UI:
                        _onEntitlementStatusChanged(packet.operarionID.ToString(), packet.operarionID.ToString());
                        // The status-change call just above runs on every outcome, so the UI
                        // reloads entitlement state even after a failed refresh.
                        response.Add(packet.ToJson());
                        break;
                    // The same queue round trip as the entitlement refresh, but the reply is read
                    // as a WSABridgeRetCode and no message-id hint is looked up.
                    case OperationPacket.OperationID.CheckforupdatesNow:
                        var tempPacket2 = new OperationPacket(OperationPacket.OperationID.CheckforupdatesNow);
                        try {
                            string textHint = "";
                            WSABridgeAPIs.WSABridgeRetCode wsaRetCode = WSABridgeAPIs.WSABridgeRetCode.failed;
                            var aData = new AsyncData(tempPacket2.channelid);
                            _asyncManager.Create(aData);
                            // Send, wait and reply handling follow the entitlement refresh:
                            // three-minute wait, last reply wins, and negative values map to
                            // failed.
                            if (tempPacket2.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, tempPacket2.channelid)) {
                                if (aData.Wait(new TimeSpan(0, 3, 0))) {
                                    aData = _asyncManager.TryGetValue(tempPacket2.channelid);
                                    if (aData?.ListData?.Count > 0) {
                                        foreach (var packetData in aData.ListData) {
                                            tempPacket2.Reset();
                                            tempPacket2 = new OperationPacket();
                                            tempPacket2.GetPacket(packetData);
                                            var messageID = tempPacket2.WSAReturnedMessageID;
                                            wsaRetCode = (WSABridgeAPIs.WSABridgeRetCode)((tempPacket2.WSAOperationReturnedValue >= 0) ? tempPacket2.WSAOperationReturnedValue : (int)WSABridgeAPIs.WSABridgeRetCode.failed);
                                        }
                                    } else {
                                        Common.Logger.Instance.Error($"ExecuteOperation Execute {packet.operarionID}, ChannelID:{tempPacket2.channelid} not found in AsyncData");
                                        wsaRetCode = WSABridgeAPIs.WSABridgeRetCode.failed;
                                    }

                                } else {
                                    Common.Logger.Instance.Error($"ExecuteOperation Execute {tempPacket2.operarionID}, ChannelID:{tempPacket2.channelid} - Timeout waiting for scanner response");
                                    wsaRetCode = WSABridgeAPIs.WSABridgeRetCode.failed;
                                }

                            } else {
                                Common.Logger.Instance.Error($"ExecuteOperation Execute {tempPacket2.operarionID}, ChannelID:{tempPacket2.channelid} - Failed to send the operation packet to the AMRT");
                                wsaRetCode = WSABridgeAPIs.WSABridgeRetCode.failed;
                                textHint = ResourceMgr.Instance.GetStringValue("JID_OperationServicesNotRunning", "");
                            }
                            // textHint is cleared here, so every failure branch below falls back
                            // to the update-check failure resource text.
                            textHint = string.Empty;
                            switch (wsaRetCode) {
                                case WSABridgeAPIs.WSABridgeRetCode.success:
                                    packet.Result = Result.Succeeded;
                                    break;
                                // Only networkProblem sets RetryOperation; every other failure
                                // just reports Result.Failed.
                                case WSABridgeAPIs.WSABridgeRetCode.networkProblem:
                                    packet.Result = Result.Failed;
                                    packet.RetryOperation = true;
                                    if (!string.IsNullOrEmpty(textHint)) {
                                        packet.ErrorMessage = textHint;
                                    } else {
                                        packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_FailedCheckForWebrootUpdates", "");
                                    }
                                    break;
                                case WSABridgeAPIs.WSABridgeRetCode.failed:
                                case WSABridgeAPIs.WSABridgeRetCode.keyNotExist:
                                case WSABridgeAPIs.WSABridgeRetCode.opDataParseError:
                                    packet.Result = Result.Failed;
                                    if (!string.IsNullOrEmpty(textHint)) {
                                        packet.ErrorMessage = textHint;
                                    } else {
                                        packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_FailedCheckForWebrootUpdates", "");
                                    }
                                    break;
                                case WSABridgeAPIs.WSABridgeRetCode.notImplemented:
                                    packet.Result = Result.Failed;
                                    packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_FailedCheckForWebrootUpdates", "");
                                    break;
                                default:
                                    packet.Result = Result.Failed;
                                    if (!string.IsNullOrEmpty(textHint)) {
                                        packet.ErrorMessage = textHint;
                                    } else {
                                        packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_FailedCheckForWebrootUpdates", "");
                                    }
                                    break;
                            }
                        } catch (Exception ex) {
                            Common.Logger.Instance.Error($"ExecuteOperation Execute {tempPacket2.operarionID} Exception Error, ChannelID:{tempPacket2.channelid} - {ex.Message}");
                            packet.Result = Result.Failed;
                            packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_FailedCheckForWebrootUpdates", "");
                        }
                        // The channel entry is removed on every path, as in the refresh branch.
                        _asyncManager?.Remove(tempPacket2.channelid);
                        response.Add(packet.ToJson());
                        break;
                    // With UseElevation, requests go through a temp JSON file to an external
                    // utility: first run in the invoker's session, then a privileged run for
                    // whatever stayed unresolved. Without it, paths are resolved in-process by
                    // AppsMgr.
                    case OperationPacket.OperationID.GetResolvedLinksApps:
                        var tempPath = "";
                        try {
                            if (packet.UseElevation) {
                                List<KeyValuePair<string, string>> extraResolves = null;
                                // The SID goes on a command line, so it keeps only letters, digits
                                // and '-'; for example "S-1-5-21 x;y" becomes "S-1-5-21xy", and a
                                // null SID becomes empty.
                                var safeSid = new string((packet.SID ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
                                // Only the stem of the name from GetTempFileName is used, to make
                                // a unique file name inside the stored-data temp folder.
                                tempPath = System.IO.Path.Combine(Common.Directories.GetStoredDataTempFolder(), "ResolveLinksPaths_" + System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetTempFileName()) + ".json");
                                System.IO.File.WriteAllText(tempPath, Common.NewtonsoftHelper.SerializesObject(packet.RequestedLinksApps));
                                // The invoker's session id maps to that session's explorer PID so
                                // the child starts in the user's session; a bad number throws into
                                // the case's empty catch, and the reply goes out without
                                // ResolvedLinksApps.
                                Int32 exPID = Common.ProcessHelper.SessionIDToExplorerPID(Convert.ToInt32(packet.InvokerSessionPID));
                                Int32 oupPid;
                                // The temp path is wrapped in _slash on both sides, and the result
                                // is read back from that same file, so the utility's output
                                // replaces the request in it.
                                Common.ProcessHelper.ExecuteAsLoggedUserEx(System.IO.Path.Combine(Common.Directories.GetSuiteInstallFolder(), Common.GlobalVar.JalvivikUtilityExName), $"ResolvePaths {safeSid} {Common.GlobalVar._slash}{tempPath}{Common.GlobalVar._slash} {packet.ResolveSystemAppsToFamilyID}", -1, out oupPid, true, -1, exPID);
                                var resList = Common.NewtonsoftHelper.DeserializeObject<List<KeyValuePair<string, string>>>(System.IO.File.ReadAllText(tempPath));
                                // Pairs with an empty value are the ones the user-session run
                                // could not resolve; only those keys go to the privileged run.
                                var notResList = resList.Where(x => String.IsNullOrEmpty(x.Value)).Select(x => x.Key).ToList();
                                if (notResList?.Count > 0) {
                                    // The file is deleted and rewritten with only the unresolved
                                    // keys, as a plain list of strings instead of pairs.
                                    try { System.IO.File.Delete(tempPath); } catch { }
                                    System.IO.File.WriteAllText(tempPath, Common.NewtonsoftHelper.SerializesObject(notResList));
                                    // The privileged run gets the same argument layout as the
                                    // first run, with the file now holding only the unresolved
                                    // keys.
                                    Common.ProcessHelper.ExecutePrivilegedProcessEx(System.IO.Path.Combine(Common.Directories.GetSuiteInstallFolder(), Common.GlobalVar.JalvivikUtilityExName), $"ResolvePaths {safeSid} {Common.GlobalVar._slash}{tempPath}{Common.GlobalVar._slash} {packet.ResolveSystemAppsToFamilyID}", -1, out oupPid, false, 0);
                                    extraResolves = Common.NewtonsoftHelper.DeserializeObject<List<KeyValuePair<string, string>>>(System.IO.File.ReadAllText(tempPath));
                                }
                                // The first pass is kept whole, empty entries included, and the
                                // privileged results are appended after it, so an unresolved key
                                // can appear twice in the reply.
                                var guiresList = new List<KeyValuePair<string, string>>();
                                packet.ResolvedLinksApps = new List<KeyValuePair<string, string>>();
                                if (resList != null && resList.Count() > 0) {
                                    guiresList.AddRange(resList);
                                }
                                if (extraResolves != null && extraResolves.Count() > 0) {
                                    guiresList.AddRange(extraResolves);
                                }
                                packet.ResolvedLinksApps = guiresList;
                            } else {
                                // This path uses AppsMgr in-process with the raw SID, because no
                                // command line is built.
                                packet.ResolvedLinksApps = AppsMgr.ResolvePaths(packet.SID, packet.RequestedLinksApps.ToArray(), packet.ResolveSystemAppsToFamilyID);
                            }
                        } catch { }
                        finally {
                            // The temp file is deleted on every path; for the non-elevated path
                            // tempPath is "", and the exception that Delete throws for it is
                            // swallowed.
                            try { System.IO.File.Delete(tempPath); } catch { }
                        }
                        response.Add(packet.ToJson());
                        break;
                    case OperationPacket.OperationID.GetPathStats:
                        try {
                            // The helper returns total bytes, directory count and whether
                            // elevation was needed, packed here into one tuple; on an exception
                            // ResolvePathStats stays unset but the packet is still returned.
                            Common.DirectoryHelper.GetPathStats(packet.RequestedPathStats, out long bytes, out long dirs, out bool elevationRequered);
                            packet.ResolvePathStats = new Tuple<long, long, bool>(bytes, dirs, elevationRequered);
                        } catch { }
                        response.Add(packet.ToJson());
                        break;
                    // The command runs on a background task and nothing is added to the response,
                    // so the caller gets an empty list; the packet's channelid is passed to the
                    // feature together with the command.
                    case OperationPacket.OperationID.ExecuteFeatureCommand:
                        try {
                            new System.Threading.Tasks.Task(() => {
                                var feat = packet.FeatureType;
                                var comm = packet.RemediationCommand;
                                var fe = GetFeature(FeatureToType(feat));
                                fe?.ExecuteRemediationCommand(packet.channelid, comm);
                            }).Start();
                        } catch {
                            Common.Logger.Instance.Error("Feature Service: Failed executing RemediationCommand command packet:" + packet.ToJson());
                        }
                        break;
                    case OperationPacket.OperationID.SendEvent:
                        // hasEvent records whether either event list had entries, and drives the
                        // Fatal log at the end; this branch also returns an empty list.
                        bool hasEvent = false;
                        var eventDataList = packet.EventsData;
                        if ((eventDataList != null) && (eventDataList.Count > 0)) {
                            hasEvent = true;
                            foreach (var eventData in eventDataList) {
                                // GetFeature(...)._productType is evaluated once per event; unlike
                                // the VPN branch there is no local catch, so a failure ends the
                                // loop and goes to the method's catch.
                                Gateway.Events2.EventsMgr2.PushProductEvent(GetFeature(FeatureToType(feature))._productType, eventData.EventComponentID, eventData.EventFeatureID, eventData.EventID, false);
                            }
                        }
                        var wsaEventDataList = packet.WSAEventsData;
                        if ((wsaEventDataList != null) && (wsaEventDataList.Count > 0)) {
                            hasEvent = true;
                            foreach (var wsaEventData in wsaEventDataList) {
                                // An event needs a valid location, a valid action and a non-empty
                                // campaign id; invalid ones are logged and skipped while the rest
                                // still go out.
                                if ((wsaEventData.location == WSAEventLocation.Invalid) ||
                                    (wsaEventData.action == EventAction.Invalid) ||
                                    (string.IsNullOrEmpty(wsaEventData.campaign_id))) {
                                    Common.Logger.Instance.Error("Feature Service Execute Operation - Invalid WSA Event Data:" + Common.NewtonsoftHelper.SerializesObject(wsaEventData));
                                } else {
                                    Common.Logger.Instance.Trace("Feature Service Execute Operation - Sending WSA Event:" + Common.NewtonsoftHelper.SerializesObject(wsaEventData));
                                    // The event time is local DateTime.Now converted to a time_t
                                    // value.
                                    WSABridgeAPIs.SendIPMInteractionEvent(
                                        wsaEventData.campaign_id, wsaEventData.location.ToString(), Common.CommonHelper.DateTimeToTimeT(DateTime.Now), wsaEventData.transactional, wsaEventData.action.ToString(), true);

                                    // The refresh-subscription notice is added only when the
                                    // config flag is on and the event is a renew message that was
                                    // Clicked in the UI location; all four must hold.
                                    if (LocalConfig.SupportRefreshSubscriptionWTPIPM &&
                                        wsaEventData.isWTPCloudRenewMessage &&
                                        wsaEventData.action == EventAction.Clicked &&
                                        wsaEventData.location == WSAEventLocation.UI) {

                                        Common.Logger.Instance.Warn(
                                            "Feature Service Execute Operation - Yes, This WTP Renew IPM:" +
                                            Common.NewtonsoftHelper.SerializesObject(wsaEventData) +
                                            ", adding the refresh subscription notification to the notification center.");

                                        // An existing notification for this campaign supplies the
                                        // severity; when there is none, Medium is used.
                                        var notification = ObjectModule.NotificationCenter.NotificationCenter.Instance.GetNotification(ProductType.SuiteProduct, wsaEventData.campaign_id);
                                        var refreshSubscriptionReportLine = Jalvivik.ObjectModule.NotificationCenter.NotificationBuilder.WTPIPMMessages.GetRefreshSubscriptionNotification(
                                            ObjectModule.Net.ProductType.SuiteProduct,
                                            ObjectModule.Net.FeatureType.ProductSuiteFeature,
                                            false,
                                            notification != null ? notification.Severity : ReportSeverity.Medium,
                                            EntitlementMgr.GetFeature(
                                                ObjectModule.Net.ProductType.SuiteProduct,
                                                ObjectModule.Entitlement.EntitlementComp.Unknown,
                                                "OperationPacketWTPIPMRenewButtonClicked",
                                                false));

                                        // A null notice from the builder changes nothing.
                                        // Otherwise the notification center is updated and, when a
                                        // handler is attached, a status change with
                                        // RequestConsoleRefreshNow set asks the console to redraw.
                                        if (refreshSubscriptionReportLine != null) {
                                            ObjectModule.NotificationCenter.NotificationCenter.Instance.Update(refreshSubscriptionReportLine);
                                            if (_onSecureStatusChangeEvent != null) {
                                                Common.Logger.Instance.Trace("Feature Service Execute Operation - Invoking _onSecureStatusChangeEvent to ensure Refresh Subscription notification is shown on the WTP console.");
                                                _onSecureStatusChangeEvent("FeatureService.WTPUIIPMRenewButtonClicked", new FeatureStatus { IsSecured = true, RequestConsoleRefreshNow = true });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Fatal level marks a SendEvent packet with no entries in either list.
                        if (!hasEvent) {
                            Common.Logger.Instance.Fatal("Feature Service: SendEvent operation called with no events data.");
                        }
                        break;
                    default:
                        break;
                }
            } catch (Exception ex) {
                // Only the message is logged; the list is returned as it stood when the exception
                // occurred, usually empty.
                Common.Logger.Instance.Error("Feature Service ExecuteOperation Error:" + ex.Message);
            }

            return response;
        }
    }
}
