/*
 * Handles scan requests and scan control for the antivirus feature. ScanNow parses a JSON scan
 * request and takes one of two routes. Shell-scheduler, custom-scan and some user-defined requests
 * are handed to a newly launched scan viewer process through an encrypted request file. Other
 * requests must pass channel, entitlement, hosting-service and engine-initialization checks before
 * the packet is written to the on-demand listener queue. Any failure builds an
 * AVScanReqResponsePacket and writes it to the control center high queue under the caller's
 * channel id. Custom scan tasks are read under lock(this): their RunningChannelID is set when a
 * viewer is launched and cleared when ScanNow ends on an error response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.Features
{
    public partial class AntiVirusFeature : BaseFeature
    {
        /// <summary>
        /// Adding custom scan values with scan task settings
        /// </summary>
        private bool AddCustomScanValues(AVScanRequestPacket request)
        {
            // Any exception, including a TaskID that is not found, is logged and turned into a
            // false return. ScanNow then treats the request as a failed custom scan and sends an
            // InternalError response.
            try
            {
                TaskSchedularCustomScanSettings<AVTaskSchedularSetting> customScanSettings = null;

                // The custom scan settings are fetched under lock(this), the same lock ScanNow
                // holds whenever it reads or changes a stored task's RunningChannelID.
                lock (this)
                    customScanSettings = GetCustomScansPacket();

                // Matches the request's TaskID against the snapshot with ordinary string equality.
                // If several tasks share the ID, the first one in the snapshot wins.
                AVTaskSchedularSetting task = customScanSettings.CustomScansSnapshot.Where(x => x.TaskID == request.TaskID).FirstOrDefault() ?? null;

                // A task whose TaskID is empty counts as not found. The message includes the
                // snapshot size, so an empty collection can be told apart from a mismatched ID.
                if (task == null || string.IsNullOrEmpty(task.TaskID))
                    throw new Exception(string.Format("Could not find any TaskID with value:{0}, collection size:{1}",
                        request.TaskID, customScanSettings.CustomScansSnapshot.Count));

                // Marks the request as a custom scan requested by RequestedByCustomScan. This is
                // what lets ScanNow route it to the viewer-launch branch. The task's scan paths,
                // ID and visibility then replace whatever the incoming request carried.
                request.SetCustomScanMode();
                request.ScanRequestedBy = Protocol.RequestedByCustomScan;
                request.SetScanPaths(task.ScanPaths);
                request.TaskID = task.TaskID;
                request.VisibilityType = task.VisibilityType;
                // The display name comes from a token resource with the task name substituted. If
                // that yields an empty string, the generic custom scan resource name is used
                // instead.
                request.ScanName = ResourceMgr.Instance.GetTokendStringValue("JID_CustomTaskNameWithCustomScan",
                    new List<string>() { task.Name }, "");

                if (string.IsNullOrEmpty(request.ScanName))
                    request.ScanName = ResourceMgr.Instance.GetValue("JID_CustomScan");

                // The whole task, serialized as JSON, travels with the request under the
                // TaskSettings key, alongside the scan paths already set above.
                request.AddValue("TaskSettings", task.ToJson());

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error AddCustomScanValues - " + ex.Message, true);
            }

            return false;
        }

        /// <summary>
        /// Returns true when the request was handed off: a viewer was launched, the packet was
        /// queued, or an existing viewer already serves the custom task. Failures are reported to
        /// the caller's channel through a response packet built in the branches below and sent once
        /// at the end.
        /// </summary>
        public override bool ScanNow(string channelid, string data)
        {
            AVScanRequestPacket request = null;
            AVScanReqResponsePacket requestResponse = null;
            string errorMsg = string.Empty;
            // result stays true unless a process launch, the request file save or the queue write
            // fails. The early validation errors therefore still return true and are reported only
            // through the response packet.
            bool result = true;

            Logger.Instance.Trace(
                $"AntiVirusFeature ScanNow - channelid:{channelid}, data:{data}");

            // With no data there is no request object. The response is addressed by the channel id
            // alone, and the custom-task cleanup at the end is skipped because request stays null.
            if (string.IsNullOrEmpty(data))
            {
                Logger.Instance.Error(
                    $"AntiVirusFeature ScanNow - IsNullOrEmpty data, channelid:{channelid}");
                requestResponse =
                    new AVScanReqResponsePacket(channelid, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
            }
            else
            {
                request = new AVScanRequestPacket();

                // GetPacket parses data into the request. If parsing fails, the partly filled
                // request is still used to build the error response.
                if (!request.GetPacket(data))
                {
                    Logger.Instance.Error(
                        $"AntiVirusFeature ScanNow - Failed to GetPacket from:{data}, channelid:{channelid}");
                    requestResponse =
                        new AVScanReqResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                }
                else if (request.ScanMode == AVUtils.ScanMode.scanModeUnknown)
                {
                    Logger.Instance.Error(
                        $"AntiVirusFeature ScanNow - Invalid scan mode, packet:{data}, channelid:{channelid}", true);
                    requestResponse = new AVScanReqResponsePacket(request,
                        ResourceMgr.Instance.GetStringValue("JID_InternalErrorTryLater"));
                }
                else if (request.ScanMode == AVUtils.ScanMode.scanModeCustomScan && string.IsNullOrEmpty(request.ScanRequestedBy) &&
                         !AddCustomScanValues(request))
                {
                    // Reached only when AddCustomScanValues failed. When it succeeds, it has
                    // already set ScanRequestedBy to RequestedByCustomScan while this condition
                    // was being evaluated. The next condition is then true, so the filled-in
                    // request goes to the viewer-launch branch.
                    Logger.Instance.Error(
                        $"AntiVirusFeature ScanNow - AddScheduledCustomScanValues failed, channelid:{channelid}");
                    requestResponse =
                        new AVScanReqResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                }
                else if ((request.ScanMode == AVUtils.ScanMode.scanModeShellScan &&
                          request.ScanRequestedBy == Protocol.RequestedByShellSchedular) ||
                         (request.ScanMode == AVUtils.ScanMode.scanModeCustomScan &&
                          request.ScanRequestedBy == Protocol.RequestedByCustomScan) ||
                         //[RND-4693]
                         (request.ScanMode == AVUtils.ScanMode.scanModeUserDefined &&
                          (request.ScanRequestedBy == Protocol.RequestedByShellExtension ||
                           request.ScanRequestedBy == Protocol.RequestedByRemovableDriveScanner ||
                           request.ScanRequestedBy == Protocol.RequestedByUserActionReScan ||
                           request.ScanRequestedBy == Protocol.RequestedByCustomScan)))
                {
                    // These mode and requester combinations are not queued to the scanner here.
                    // Instead the request is saved to an encrypted file and a scan viewer process
                    // is started with its path.
                    Logger.Instance.Trace($"AntivirusFeature.ScanNow - channelid:{channelid}, This is {request.ScanRequestedBy} scan request, launching console...");

                    if (request.ScanMode == AVUtils.ScanMode.scanModeCustomScan)
                    {
                        // For custom scans, a RequestShowYourSelf packet is first sent under a
                        // fresh GUID channel, carrying the TaskID. A viewer already running that
                        // task can answer it, and a second viewer is not launched.
                        Logger.Instance.Trace($"AntiVirusFeature ScanNow - Checking if we need to ask an existing can viewer to show himself, TaskID:{request.TaskID}, channelid:{channelid}");

                        GenericPacket gp = null;
                        GenericPacket resultGp = null;

                        try
                        {
                            gp = new GenericPacket(Protocol.AVScanner.ODType, Protocol.SubTypeRequestShowYourSelf, Guid.NewGuid().ToString());
                            gp.AddValue("TaskID", request.TaskID);

                            // The async entry is registered under the probe's channel before the
                            // packet is written, so a reply that arrives quickly has somewhere to
                            // land. The finally block removes the entry again.
                            AsyncData asyncData = new AsyncData(gp.channelid);

                            _asyncManager.Create(asyncData);

                            gp.WriteOnceW(
                                Protocol.SMQueues.ControlCenterHighQueueName,
                                Protocol.SMQueues.ControlCenterHighQueueSizeBytes,
                                gp.channelid);

                            Logger.Instance.Trace($"AntiVirusFeature ScanNow - channelid:{channelid}, Waiting for RequestShowYourSelf response...");
                            // Waits at most five seconds. If nothing answers, ListData is empty
                            // and the scan continues as if no viewer existed.
                            asyncData.Wait(new TimeSpan(0, 0, 5));
                            Logger.Instance.Trace($"AntiVirusFeature ScanNow - channelid:{channelid}, Waiting for RequestShowYourSelf completed.");

                            asyncData = _asyncManager.TryGetValue(gp.channelid);

                            // Only the first reply in ListData is examined; any further replies
                            // are ignored.
                            if (asyncData != null && asyncData.ListData?.Count() > 0)
                            {
                                resultGp = GenericPacket.GetPacketEx(asyncData.ListData.ElementAt(0));
                                Logger.Instance.Trace($"AntiVirusFeature ScanNow - channelid:{channelid}, Response value for RequestShowYourSelf is:{resultGp.Result}");

                                // A Succeeded reply means a viewer already shows this task.
                                // ScanNow returns true without launching a viewer or sending any
                                // response.
                                if (resultGp.Result == Protocol.Result.Succeeded)
                                {
                                    //there is at least one scan viewer process that replied back, need to exit
                                    Logger.Instance.Trace($"AntiVirusFeature ScanNow - channelid:{channelid}, Scan viewer is already running for this custom scan task, nothing to do");
                                    return result;
                                }
                                else
                                {
                                    Logger.Instance.Trace($"AntiVirusFeature ScanNow - channelid:{channelid}, Scan viewer with this channel id is not running, contining with the scan request");
                                    lock (this)
                                    {
                                        // A non-empty RunningChannelID means an earlier ScanNow
                                        // already launched a viewer for this task that has not
                                        // replied yet. Returning here keeps a second viewer from
                                        // starting while the first is still coming up.
                                        AVTaskSchedularSetting task = GetStoredTaskByTaskID(request.TaskID, false);
                                        if (task != null && !string.IsNullOrEmpty(task.RunningChannelID))
                                        {
                                            //[RND-4784]
                                            Logger.Instance.Warn($"AntiVirusFeature ScanNow - RunningChannelID:{task.RunningChannelID} with TaskID:{task.TaskID} is already running but not yet registered to channel events, canceling scan request...");
                                            return result;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors in the probe are only logged. Execution continues to record
                            // the channel and launch the viewer.
                            Logger.Instance.Error($"AntiVirusFeature ScanNow - channelid:{channelid}, Error handling RequestShowYourSelf:{ex.Message}");
                        }
                        finally
                        {
                            // Runs on every exit from the probe, including the early returns
                            // above. It unregisters the async entry and resets the reply packet.
                            if (gp != null)
                                _asyncManager.Remove(gp.channelid);

                            if (resultGp != null)
                                resultGp.Reset();
                        }

                        // Stores the request's channel as the task's RunningChannelID, which the
                        // check above and the error cleanup at the end both rely on. If no stored
                        // task matches the TaskID, nothing is recorded.
                        lock (this)
                        {
                            AVTaskSchedularSetting task = GetStoredTaskByTaskID(request.TaskID, false);
                            if (task != null)
                            {
                                Logger.Instance.Trace($"AntiVirusFeature ScanNow - Adding RunningChannelID:{task.RunningChannelID} to TaskID:{task.TaskID}");
                                //[RND-4625]
                                task.RunningChannelID = request.channelid;
                            }
                        }
                    }

                    // Only the path of the encrypted request file reaches the viewer. The command
                    // line is the feature type followed by that path, with GlobalVar._slash on
                    // each side of it.
                    string requestFilePath = CommonHelper.SaveEncryptedFile(request.ToJson(), "RequestPerformScan");

                    if (!string.IsNullOrEmpty(requestFilePath))
                    {
                        string arguments = $"{_featureType} {GlobalVar._slash}{requestFilePath}{GlobalVar._slash}";
                        int processId;

                        // When a user is logged on, the viewer is started in that user's session
                        // and inherits the execution level. Otherwise it runs as a privileged
                        // process with the executable path quoted. Either way the launch result
                        // becomes the return value, and a failed launch sends no response packet.
                        if (CommonHelper.IsAnyUserLogged())
                        {
                            result = ProcessHelper.ExecuteAsLoggedUserEx(
                                Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.ScanViewerName),
                                arguments,
                                0,
                                out processId,
                                inheritExecutionLevel: true);
                        }
                        else
                        {
                            Logger.Instance.Trace($"AntiVirusFeature ScanNow - No user is logged");
                            result = ProcessHelper.ExecutePrivilegedProcess(
                                $"\"{Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.ScanViewerName)}\" {arguments}",
                                0,
                                out processId
                            );
                        }

                        Logger.Instance.Trace($"AntiVirusFeature ScanNow - Processes:{CommonHelper.GetProcessesInfo()}");
                    }
                    else
                    {
                        // A failed file save returns false and also sends an InternalError
                        // response to the caller.
                        result = false;
                        requestResponse =
                            new AVScanReqResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                    }
                }
                else
                {
                    // Requests flagged as command-line scanner requests keep a cloned copy under
                    // their channel id in _commandLineScanner, when that collection exists. This
                    // happens before the checks below, so it is kept even if a check then fails.
                    if (request.GetBooleanValue(Protocol.CommandScanner.IsCommandScanner, false))
                    {
                        lock (this)
                            _commandLineScanner?.Add(request.channelid, (GenericPacket)request.Clone());
                    }

                    // The checks run in order: channel id, entitlement, hosting services, engine
                    // initialization. Only the first one that fails produces the response.
                    if (string.IsNullOrEmpty(channelid))
                    {
                        Logger.Instance.Error(
                            $"AntiVirusFeature ScanNow - IsNullOrEmpty channelid, channelid:{channelid}");
                        requestResponse =
                            new AVScanReqResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                    }
                    else if (!IsEntitled(string.Format("{0}:{1}_ScanNow", _productType, _featureType), out errorMsg))
                    {
                        // Entitlement is checked against the key
                        // "<productType>:<featureType>_ScanNow". On failure the response carries
                        // the returned error text and sets NotEntitled.
                        Logger.Instance.Error(
                            $"AntiVirusFeature ScanNow - Not Entitled:{errorMsg}, channelid:{channelid}");
                        requestResponse = new AVScanReqResponsePacket(request, errorMsg)
                        {
                            NotEntitled = true
                        };
                    }
                    else if (!ServiceHelper.AreRunning(_hostingServices))
                    {
                        Logger.Instance.Error(
                            $"AntiVirusFeature ScanNow - Feature service not running, channelid:{channelid}, trying to start services {_hostingServices}...");

                        // serviceRes is combined with &= after each StartServices call, so a
                        // single failed start leaves it false for the rest of the loop.
                        var serviceRes = true;
                        foreach (var service in _hostingServices)
                        {
                            serviceRes &= ServiceHelper.StartServices(_hostingServices);
                            Logger.Instance.Warn(
                               $"AntiVirusFeature ScanNow - channelid:{channelid}, StartServices:{_hostingServices} result:{serviceRes}");
                        }

                        // Even when the services come up after the pause, the request is not sent
                        // to the scanner; the caller gets a response asking to try later.
                        if (serviceRes)
                        {
                            // If the services are still down after the 1.2 second pause, the
                            // response uses the not-running text instead of the try-later text.
                            Thread.Sleep(1200); //give a chance to the service before checking if its running
                            serviceRes = ServiceHelper.AreRunning(_hostingServices);
                            Logger.Instance.Warn(
                               $"AntiVirusFeature ScanNow - channelid:{channelid}, AreRunning:{_hostingServices} result:{serviceRes}");
                            requestResponse = new AVScanReqResponsePacket(request,
                                ResourceMgr.Instance.GetStringValue(serviceRes ? "JID_InternalErrorTryLater" : "JID_FeatureSrvNotRunning"));
                        }
                        else
                        {
                            requestResponse = new AVScanReqResponsePacket(request,
                                ResourceMgr.Instance.GetStringValue("JID_FeatureSrvNotRunning"));
                        }
                    }
                    else if (Events.IsActive("Global\\AMRT_INITILIAZING_EVENT")) // RND-7190
                    {
                        // While the named global initialization event is active, the response sets
                        // ScannerInitializing and clears InitialSignaturesNotReady. Quick scan V2
                        // gets its own message text.
                        Logger.Instance.Warn(
                            $"AntiVirusFeature ScanNow - Engine is still initializing, channelid:{channelid}");
                        requestResponse = new AVScanReqResponsePacket(request,
                            request.ScanMode == AVUtils.ScanMode.scanModeQuickV2
                                ? ResourceMgr.Instance.GetStringValue("JID_EngineinitializingQuickScanV2")
                                : ResourceMgr.Instance.GetStringValue("JID_Engineinitializing")) // RND-10065: support quick scan
                        {
                            InitialSignaturesNotReady = false,
                            ScannerInitializing = true
                        };
                    }
                    else
                    {
                        // [RND-5406]
                        bool scanPathsAbove = CommonHelper.IsAboveThreshhold(request.GetScanPaths(), GlobalVar.Max_Packet_List_Length);
                        bool remediationIDsAbove = CommonHelper.IsAboveThreshhold(request.GetRemediateIDs(), GlobalVar.Max_Remediation_Packet_List_Length);

                        // When the path list or the remediation-ID list is over its threshold, the
                        // full packet is first saved to the saved-packets folder. Only the list
                        // that is over its threshold is then emptied, so the queued packet is
                        // smaller while the full content stays on disk.
                        if (scanPathsAbove || remediationIDsAbove)
                        {
                            Logger.Instance.Warn(
                                $"AntiVirusFeature ScanNow - Packet is above threshhold, scanPathsAbove:{scanPathsAbove}, remediationIDsAbove:{remediationIDsAbove}  , channelid:{channelid}");

                            (request).Save(
                                Path.Combine(Directories.GetSavedPacketsFolder(), $"AVScanRequestPacket.{Guid.NewGuid()}"), true);

                            if (scanPathsAbove)
                            {
                                request.SetScanPaths(new List<string>());
                            }

                            if (remediationIDsAbove)
                            {
                                request.SetRemediateIDs(new List<string>());
                            }
                        }

                        // [RND-3799] Custom scan data is large to fit in a queue ==> saving it to file and adding only the path to the task packet
                        if (request.ScanMode != AVUtils.ScanMode.scanModeInline && request.ScanMode == AVUtils.ScanMode.scanModeCustomScan)
                        {
                            // Custom scan content is saved to a temp JSON file. The queued request
                            // then carries only the mode, TaskID, ScanName, the file path and an
                            // encrypted-content flag.
                            string customScanContentFilePath = Path.Combine(Directories.GetStoredDataTempFolder(),
                                $"{AVUtils.ScanMode.scanModeCustomScan}_{Guid.NewGuid()}.json");
                            (request).Save(customScanContentFilePath, true);

                            // TaskID and ScanName are set aside before ResetVals and restored
                            // afterwards, together with the custom scan mode.
                            string taskIDTmp = request.TaskID;
                            string scanNameTmp = request.ScanName;

                            request.ResetVals(false); // [RND-5151] closing past org/key
                            request.SetCustomScanMode();
                            request.TaskID = taskIDTmp;
                            request.ScanName = scanNameTmp;

                            request.AddValue(Protocol.ReservedSavedPacketFilePath, customScanContentFilePath);
                            request.AddBooleanValue(Protocol.ReservedContentEncrypted, true);
                        }

                        // Auto quick scans push no security event. Every other mode listed below
                        // maps to a SecurityEvent name that is pushed as a product event. Unlisted
                        // modes are logged and push nothing, because details stays empty.
                        if (request.ScanRequestedBy != Protocol.RequestedByAutoQuickScan)
                        {
                            string details = "";

                            switch (request.ScanMode)
                            {
                                case AVUtils.ScanMode.scanModeCommandLine:
                                    details = SecurityEvent.CommandLineScanRequested.ToString();
                                    break;
                                case AVUtils.ScanMode.scanModeFullScan:
                                    details = SecurityEvent.UserInitiatedFullScan.ToString();
                                    break;
                                case AVUtils.ScanMode.scanModeCustomScan:
                                    details = SecurityEvent.UserInitiatedCustomScan.ToString();
                                    break;
                                case AVUtils.ScanMode.scanModeUserDefined:
                                    details = SecurityEvent.SelectedTargetsScanRequested.ToString();
                                    break;
                                case AVUtils.ScanMode.scanModeShellScan:
                                    details = SecurityEvent.UserInitiatedShellScan.ToString();
                                    break;
                                case AVUtils.ScanMode.scanModeInline:
                                    details = SecurityEvent.InlineScanRequested.ToString();
                                    break;
                                case AVUtils.ScanMode.scanModeQuickV2:
                                    details = SecurityEvent.UserInitiatedQuickScan.ToString();
                                    break;
                                default:
                                    Logger.Instance.Error($"AntiVirusFeature ScanNow - Unsupported scan mode:{request.ScanMode}", true);
                                    break;
                            }

                            if (!string.IsNullOrEmpty(details))
                            {
                                EventsMgr2.PushProductEvent(_productType,
                                    EventComponentID.SM,
                                    EventFeatureID.Security,
                                    details);
                            }
                        }

                        // Success returns at once and sends no response packet. A failed write
                        // sends a scanner-communication-error response.
                        result = request.WriteOnceW(
                            Protocol.SMQueues.ODListenerQueueName,
                            Protocol.SMQueues.ODListenerQueueSizeBytes,
                            channelid);

                        if (!result)
                        {
                            Logger.Instance.Error(
                                $"AntiVirusFeature ScanNow - Failed to send scan command packet to the malware scanner, channelid:{channelid}");
                            requestResponse = new AVScanReqResponsePacket(request,
                                ResourceMgr.Instance.GetStringValue("JID_ScannerCommunicationError"));
                        }
                        else
                        {
                            return result;
                        }
                    }
                }
            }

            // Common error exit. Every branch that built requestResponse ends here. The response
            // goes to the control center high queue under the caller's channel id, and it is
            // marked as a non-saved packet.
            if (requestResponse != null)
            {
                requestResponse.FeatureType = FeatureType.AntiVirusFeature;
                requestResponse.IsSavedPacket = false;

                // The response carries the request's scan name only when a request object was
                // created, meaning data was not empty.
                if (request != null)
                    requestResponse.ScanName = request.ScanName;

                requestResponse.WriteOnceW(
                    Protocol.SMQueues.ControlCenterHighQueueName,
                    Protocol.SMQueues.ControlCenterHighQueueSizeBytes,
                    channelid);

                // For the secure-now channel, _secureNowEvent is also signalled after the error
                // response is written. Exceptions from Set are only logged.
                if (channelid == Protocol.AVScanner.SecureNowChannelID)
                {
                    try
                    {
                        _secureNowEvent?.Set();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"AntiVirusFeature ScanNow - Signal Error - {ex.Message}");
                    }
                }

                // [RND-5416]
                if (request != null && request.ScanMode == AVUtils.ScanMode.scanModeCustomScan)
                {
                    // Clears the RunningChannelID that the viewer branch may have recorded, so
                    // later ScanNow calls for this task are not cancelled by the running check. A
                    // null TaskID is looked up as an empty string.
                    lock (this)
                    {
                        AVTaskSchedularSetting task = GetStoredTaskByTaskID(request.TaskID ?? "", false);
                        if (task != null)
                        {
                            Logger.Instance.Error($"AntiVirusFeature ScanNow - Due to scan erorr, removing RunningChannelID:{task.RunningChannelID} to TaskID:{task.TaskID}");
                            task.RunningChannelID = "";
                        }
                    }
                }
            }

            return result;
        }

        public override bool SetScanActions(string channelid, string data)
        {
            // Passes the channel id and raw data straight to ScanActionMgr.Set and returns its
            // result.
            return ScanActionMgr.Set(channelid, data);
        }

        public override bool CancelScanNow(string channelid)
        {
            // An empty channel id is rejected before any packet is sent. Cancel also removes the
            // channel's scan actions before sending StopScanRequest. The return value is the
            // result of the queue write.
            if (string.IsNullOrEmpty(channelid))
            {
                Logger.Instance.Error("IsNullOrEmpty channelid.");
                return false;
            }

            Logger.Instance.Warn($"Request to cancel scan: {channelid}");
            ScanActionMgr.Remove(channelid);

            GenericPacket gp = new GenericPacket(Protocol.ControlCenter.Type,
                Protocol.ControlCenter.StopScanRequest,
                channelid);

            return gp.WriteOnceW(
                Protocol.SMQueues.ODListenerQueueName,
                Protocol.SMQueues.ODListenerQueueSizeBytes,
                channelid);
        }

        public override bool SuspendScanNow(string channelid)
        {
            if (string.IsNullOrEmpty(channelid))
            {
                Logger.Instance.Error("IsNullOrEmpty channelid.");
                return false;
            }

            // Sends SuspendScanRequest to the listener queue under the same channel. Unlike
            // cancel, it leaves the channel's scan actions in place.
            Logger.Instance.Warn($"Request to suspend scan: {channelid}");
            GenericPacket gp = new GenericPacket(Protocol.ControlCenter.Type,
                Protocol.ControlCenter.SuspendScanRequest,
                channelid);

            return gp.WriteOnceW(
                Protocol.SMQueues.ODListenerQueueName,
                Protocol.SMQueues.ODListenerQueueSizeBytes,
                channelid);
        }

        public override bool ResumeScanNow(string channelid)
        {
            if (string.IsNullOrEmpty(channelid))
            {
                Logger.Instance.Error("IsNullOrEmpty channelid.");
                return false;
            }

            // Sends ResumeScanRequest to the listener queue, the counterpart of suspend. It also
            // leaves the channel's scan actions in place.
            Logger.Instance.Warn($"Request to resume scan: {channelid}");
            GenericPacket gp = new GenericPacket(Protocol.ControlCenter.Type,
                Protocol.ControlCenter.ResumeScanRequest,
                channelid);

            return gp.WriteOnceW(
                Protocol.SMQueues.ODListenerQueueName,
                Protocol.SMQueues.ODListenerQueueSizeBytes,
                channelid);
        }

        public override bool UpdateNow(string channelid, bool manualUpdate)
        {
            // Sends a signature update request to the updater high queue under the caller's
            // channel. The return value is the result of that write.
            GenericPacket gp = new GenericPacket(Protocol.ControlCenter.Type,
              Protocol.Updater.SubTypeAVSigUpdateRequest,
              channelid);

            return gp.WriteOnceW(
                Protocol.SMQueues.UpdaterHighQueueName,
                Protocol.SMQueues.UpdaterQueueSizeBytes,
                channelid);
        }

        public override bool CancelUpdateNow(string channelid)
        {
            // The cancel request goes to the same updater high queue as the update request, using
            // the same channel id.
            GenericPacket gp = new GenericPacket(Protocol.ControlCenter.Type,
              Protocol.Updater.SubTypeAVSigUpdateCancelRequest,
              channelid);

            return gp.WriteOnceW(
                Protocol.SMQueues.UpdaterHighQueueName,
                Protocol.SMQueues.UpdaterQueueSizeBytes,
                channelid);
        }
    }
}
