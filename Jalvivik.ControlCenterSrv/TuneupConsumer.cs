/*
 * Handles scan-response events for the tune-up and vulnerability features. Each event is parsed
 * into one reused packet under a lock and then handled by its subtype. Token requests go to the
 * feature's async manager. Running-scan packets set the feature's SecureNow message and progress.
 * Completed scans rebuild the detailed report from a report file, write scan times to the
 * registry, push completion events and queue the packet for the database, and a scheduled scan may
 * also send an email report on a background task. Packets that reach the end may then be pushed to
 * subscribed client channels and trigger a secure-status refresh.
 */
using System;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.Features;
using Jalvivik.ControlCenterSrv;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Features;
using static Jalvivik.ObjectModule.Protocol;
using RemediationCommand = Jalvivik.ObjectModule.Net.RemediationCommand;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using Jalvivik.ObjectModule.Reports.Tuneup;
using Jalvivik.ObjectModule.Tuneup;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Events2;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using Jalvivik.EventManager;
using Jalvivik.ObjectModule.Common;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Tuneup;

namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// Does all of its work in OnNewEvent; _generateScanReport is called only from the background
    /// email task started there.
    /// </summary>
    public class TuneupConsumer : EventConsumerBase
    {
        // Set() stores the Controller; the consumers use it as such.
        protected new Controller _object => (Controller)base._object;

        /// <summary>
        /// Set on the completion path and read near the end of the same OnNewEvent call; the
        /// finally block clears it, so it never carries over to the next event.
        /// </summary>
        private bool _shouldRefreshSecureStatus;
        /// <summary>
        /// True from the first packet on the SecureNow channel until a completed, non-standalone
        /// packet clears it and signals the feature's SecureNowEvent; while it is true, later
        /// packets do not re-evaluate it.
        /// </summary>
        private bool _secureNowWaiting;
        /// <summary>
        /// Gates the final step that stamps each processed packet and pushes it to client callback
        /// subscribers; it starts as true.
        /// </summary>
        private bool _deliverToConsumers = true;
        /// <summary>
        /// A single packet instance is reused for every event and is reset and refilled at the
        /// start of each call. That is why the handler runs under a lock, and why values the
        /// background email task needs are copied out before it starts.
        /// </summary>
        private TuneupScanResponsePacket _scanResponsePacket = new TuneupScanResponsePacket();
        /// <summary>
        /// Parses the event data into the shared packet and acts on its subtype. Any exception is
        /// logged together with the raw data and swallowed, so the call returns normally.
        /// </summary>
        public override void OnNewEvent(EventItem eventItem)
        {
            // A local that starts as default; on a successful completion it is replaced by the
            // deserialized ScanStats value if one is present, and the email task reads it later
            // through its closure.
            ScanStatistics _scanStats = default;
            BaseFeature baseFeature;
            try
            {
                // Serializes events, because every call changes the shared _scanResponsePacket and
                // the state flags.
                lock (this)
                {
                    _scanResponsePacket.Reset();
                    _scanResponsePacket.GetPacket(eventItem._data);
                    // A packet of any other type is logged and dropped before any flag changes.
                    if (!_scanResponsePacket.IsTypeOf(Tuneup.Type))
                    {
                        Logger.Instance.Error("Invalid packet type : " +
                                              _scanResponsePacket.type);
                        return;
                    }

                    // Get the token
                    if (_scanResponsePacket.IsSubTypeOf(Tuneup.SubTypeGetPCMaticToken))
                    {
                        // Token requests skip all scan handling and forwarding: the channel and
                        // raw event data are passed to the async manager of the feature that
                        // matches the packet's feature type.
                        Logger.Instance.Trace(
                            "TuneupConsumer - Received SubTypeGetWelsaRelToken packet, ChannelID:" +
                            eventItem._data);
                        var type = _object._featureWcfService?.FeatureToType(_scanResponsePacket.GetFeatureType());
                        ((BaseFeature)_object._featureWcfService?.GetFeature(type)).AsyncMgrAdd(eventItem._channelid, eventItem._data, true);
                        return;
                    }

                    // A non-empty OtherChannelID marks the packet as standalone here. Standalone
                    // packets leave the SecureNow properties alone, never release a waiting
                    // SecureNow session and are not copied to the SecureNow channel. The packet's
                    // own StandAlone property, used later to choose the event product type, is a
                    // separate value.
                    var standAlone = !string.IsNullOrEmpty(_scanResponsePacket.OtherChannelID);

                    // Checked only while not already waiting, so a SecureNow session stays flagged
                    // across its running packets until a completion clears it.
                    if (!_secureNowWaiting)
                    {
                        _secureNowWaiting =
                            _scanResponsePacket.channelid ==
                            Tuneup.SecureNowChannelID; // will be reset when scan ends with status completed
                        if (_secureNowWaiting)
                        {
                            Logger.Instance.Warn("TuneupConsumer - This is a SecureNow session.");
                        }
                    }

                    // Keep-alive packets do nothing here but still fall through to the forwarding
                    // step at the end.
                    if (_scanResponsePacket.IsSubTypeOf(Tuneup.SubTypeKeepAlive))
                    {
                        // we do not deal with this
                    }
                    else if (_scanResponsePacket.IsSubTypeOf(Tuneup.SubTypeScannerResponse))
                    {
                        // Running packets only update the SecureNow properties; nothing is stored,
                        // written or reported until the scan completes.
                        if (_scanResponsePacket.StatusRunning)
                        {
                            var msg = _scanResponsePacket.GetValue("ScanStatus");
                            var scanType = (TuneupScanType)_scanResponsePacket.ScanType;
                            var recalculated = _scanResponsePacket.OverAllProgress;
                            var cat = _scanResponsePacket.ScanCategory;
                            var progress = _scanResponsePacket.Progress;
                            var displayMsg = _scanResponsePacket.DisplayMessage;
                            
                            if (_scanResponsePacket.StatusRunning)
                            {
                                // The feature is looked up from the packet's own feature type on
                                // every running packet.
                                var type = _object._featureWcfService?.FeatureToType(_scanResponsePacket.GetFeatureType());
                                var bf = (BaseFeature)_object._featureWcfService?.GetFeature(type);
                                
                                if (!standAlone)
                                {
                                    // The message is chosen only once per scan, while Msg is still
                                    // empty; the Clear call on completion empties it again. Scan
                                    // mode chooses between the on-demand and scheduled scan text.
                                    // Other modes also split on vulnerability update versus
                                    // cleanup; for example, an on-demand vulnerability packet
                                    // outside Scan mode gets JID_VulnerablityUpdateIsRunningNow.
                                    if (bf != null && string.IsNullOrEmpty(bf.SecureNowProperties.Msg))
                                    {
                                        bf.SecureNowProperties.SetRunning(_scanResponsePacket.channelid, true);
                                        
                                        if (_scanResponsePacket.ScanMode == TuneupScanMode.Scan)
                                        {
                                            if (_scanResponsePacket.ScanType == TuneupScanType.OnDemandTuneupScan)
                                            {
                                                bf.SecureNowProperties.Msg = ResourceMgr.Instance.GetStringValue("JID_ScanIsRunningNow");
                                            }
                                            else
                                            {
                                                bf.SecureNowProperties.Msg = ResourceMgr.Instance.GetStringValue("JID_ScheduledScanIsRunningNow");
                                            }
                                        }
                                        else if (_scanResponsePacket.ScanType == TuneupScanType.OnDemandTuneupScan)
                                        {
                                            if (_scanResponsePacket.VulnerabilityScan)
                                            {
                                                bf.SecureNowProperties.Msg = ResourceMgr.Instance.GetStringValue("JID_VulnerablityUpdateIsRunningNow");
                                            }
                                            else
                                            {
                                                bf.SecureNowProperties.Msg = ResourceMgr.Instance.GetStringValue("JID_CleanupIsRunningNow");
                                            }
                                        }
                                        else
                                        {
                                            if (_scanResponsePacket.VulnerabilityScan)
                                            {
                                                bf.SecureNowProperties.Msg = ResourceMgr.Instance.GetStringValue("JID_ScheduledVulnerablityUpdateIsRunningNow");
                                            }
                                            else
                                            {
                                                bf.SecureNowProperties.Msg = ResourceMgr.Instance.GetStringValue("JID_ScheduledCleanupIsRunningNow");
                                            }
                                        }
                                    }
                                    
                                    // Progress arrives as text. A value that Convert.ToInt32
                                    // rejects, such as "12.5", is ignored and the previous
                                    // Progress stays.
                                    if (!string.IsNullOrEmpty(progress))
                                    {
                                        try
                                        {
                                            bf.SecureNowProperties.Progress = Convert.ToInt32(progress);
                                        }
                                        catch (Exception)
                                        {
                                            // ignore
                                        }
                                    }
                                }
                            }

                        }  // StatusRunning
                        else if (_scanResponsePacket.StatusCompleted)
                        {
                            // Completion empties the SecureNow properties so that the next scan's
                            // first running packet sets a fresh message.
                            if (!standAlone)
                            {
                                var type = _object._featureWcfService?.FeatureToType(_scanResponsePacket.GetFeatureType());
                                var bf = (BaseFeature)_object._featureWcfService?.GetFeature(type);
                                bf?.SecureNowProperties?.Clear();
                            }

                            var emailSent = false; // Report should be sent only once, no matter what if succeeded or failed and however many atempts were made
                            _scanStats.lastScanFinished = false;
                            _scanStats.lastScanType = TuneupScanType.Unknown;
                            _scanStats.stLastScanEndTime = _scanStats.stLastScanTime = 0;
                            
                            // The report rebuild, registry writes and events below run only for a
                            // successful result. A failed completion still reaches the SecureNow
                            // release, the secure-status refresh and the forwarding step.
                            if (_scanResponsePacket.ResultSucceeded) 
                            {
                                string categories = "";
                                TuneupReporter.TuenupDetailedReport detailedReport = null;
                                var scanStatsS = _scanResponsePacket.GetValue("ScanStats");
                                // Without ScanStats no report is rebuilt and emailSent stays
                                // false, so the final branch requests an asset refresh instead of
                                // queuing the packet for the database.
                                if (!string.IsNullOrEmpty(scanStatsS))
                                {
                                    _scanStats = NewtonsoftHelper.DeserializeObject<ScanStatistics>(scanStatsS);

                                    try
                                    {
                                        // ScanReport first holds a path to a UTF-8 JSON file. The
                                        // file is read, then deleted, and its text is stored under
                                        // the same key before the packet is passed to
                                        // GenerateScanReport.
                                        var reportFile = _scanResponsePacket.GetValue("ScanReport");
                                        var jsonReport = File.ReadAllText(reportFile, System.Text.Encoding.UTF8);
                                        try
                                        {
                                            File.Delete(reportFile);
                                        }
                                        catch (Exception)
                                        {
                                            //ignore should never happen
                                        }

                                        // The report will be generated again and stored in DB add it back
                                        _scanResponsePacket.AddValue("ScanReport", jsonReport);
                                        
                                        detailedReport = new TuneupReporter().GenerateScanReport(_scanResponsePacket);
                                        // Vulnerability scans always use "VulnerableApp".
                                        // Otherwise the categories name each area with any
                                        // detected or fixed items, comma-joined in a fixed order.
                                        // For example, performance with 2 detected, speed with 0
                                        // and 0, and stability with 1 fixed gives
                                        // "PERFORMANCE,STABILITY"; all zeros give "None".
                                        if (_scanResponsePacket.VulnerabilityScan)
                                        {
                                            categories = "VulnerableApp";
                                        }
                                        else
                                        {
                                            if (_scanStats.statistics.performance.itemsDetected + _scanStats.statistics.performance.itemsFixed > 0)
                                            {
                                                categories += "PERFORMANCE";
                                            }
                                            if (_scanStats.statistics.speed.itemsDetected + _scanStats.statistics.speed.itemsFixed > 0)
                                            {
                                                categories += (categories.Length == 0) ? "SPEED" : ",SPEED";
                                            }
                                            if (_scanStats.statistics.stability.itemsDetected + _scanStats.statistics.stability.itemsFixed > 0)
                                            {
                                                categories += (categories.Length == 0) ? "STABILITY" : ",STABILITY";
                                            }
                                            if (categories.Length == 0)
                                            {
                                                categories = "None";
                                            }
                                        }

                                        Logger.Instance.Warn($"TuneupConsumer - scan {_scanResponsePacket.ScanID} completed, TotalIssues:{_scanResponsePacket.Val}, Recalculated Issues:{detailedReport.reports.Count()}");

                                        // Val, the issue count used in events and stored with the
                                        // packet, is replaced by the sum of the rebuilt report's
                                        // ID counts; for example, counts 3 and 4 give "7". For
                                        // vulnerability scans, TotalUpToDate becomes the property
                                        // count of the second report when more than one report
                                        // exists, and 0 otherwise.
                                        if (_scanResponsePacket.VulnerabilityScan)
                                        {
                                            _scanResponsePacket.Val = detailedReport?.IDs.Sum(x => x.count).ToString();
                                            _scanResponsePacket.TotalUpToDate = detailedReport?.reports?.Count() > 1
                                                ? detailedReport?.reports?.ElementAt(1)?.Properties?.Count() ?? 0
                                                : 0;
                                        }
                                        else
                                        {
                                            _scanResponsePacket.Val = detailedReport?.IDs.Sum(x => x.count).ToString();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A failure while reading the file, deleting it or
                                        // rebuilding the report is only logged. emailSent is still
                                        // set next, so the packet is queued for the database
                                        // either way.
                                        Logger.Instance.Error("TuneupConsumer GenerateScanReport Error - " + e.Message);
                                    }

                                    emailSent = true;
                                }

                                // The registry values below store the local current time as
                                // DateTime ticks.
                                var unixTime = DateTime.Now.ToLocalTime().Ticks;
                                // The root key follows the scan kind. Clean mode also stamps the
                                // last clean time, while Scan mode stamps only the two scan times.
                                // Clean mode pushes the CompletedOnDemand name and Scan mode the
                                // CompletedScheduled name, each only when Val is not "0", with
                                // true passed for vulnerability scans and false for tune-ups.
                                if (_scanResponsePacket.VulnerabilityScan)
                                {
                                    if (_scanResponsePacket.ScanMode == TuneupScanMode.Clean)
                                    {
                                        RegHelper.SetLongValue(GlobalVar.VulnerabilityRootKey, GlobalVar.LastOnDemandScanTimeRegVal, unixTime);
                                        RegHelper.SetLongValue(GlobalVar.VulnerabilityRootKey, GlobalVar.LastScanTimeRegVal, unixTime);
                                        RegHelper.SetLongValue(GlobalVar.VulnerabilityRootKey, GlobalVar.LastCleanTimeRegVal, unixTime);
                                        if (_scanResponsePacket.ResultSucceeded && _scanResponsePacket.Val != "0")
                                        {
                                            EventsMgr2.PushTuneupEvent(_scanResponsePacket.StandAlone ? ProductType.TuneupStandAloneProduct : ProductType.SuiteProduct, EventComponentID.User, EventFeatureID.Performance, nameof(VulnerabilityEvent.CompletedOnDemand), categories, _scanResponsePacket.Val, true, detailedReport?.IDs);
                                        }
                                    }
                                    else if (_scanResponsePacket.ScanMode == TuneupScanMode.Scan)
                                    {
                                        RegHelper.SetLongValue(GlobalVar.VulnerabilityRootKey, GlobalVar.LastOnDemandScanTimeRegVal, unixTime);
                                        RegHelper.SetLongValue(GlobalVar.VulnerabilityRootKey, GlobalVar.LastScanTimeRegVal, unixTime);
                                        if (_scanResponsePacket.ResultSucceeded && _scanResponsePacket.Val != "0")
                                        {
                                            EventsMgr2.PushTuneupEvent(_scanResponsePacket.StandAlone ? ProductType.TuneupStandAloneProduct : ProductType.SuiteProduct, EventComponentID.User, EventFeatureID.Performance, nameof(VulnerabilityEvent.CompletedScheduled), categories, _scanResponsePacket.Val, true, detailedReport?.IDs);
                                        }
                                    }
                                }
                                else
                                {
                                    if (_scanResponsePacket.ScanMode == TuneupScanMode.Clean)
                                    {
                                        RegHelper.SetLongValue(GlobalVar.TuneupRootKey, GlobalVar.LastOnDemandScanTimeRegVal, unixTime);
                                        RegHelper.SetLongValue(GlobalVar.TuneupRootKey, GlobalVar.LastScanTimeRegVal, unixTime);
                                        RegHelper.SetLongValue(GlobalVar.TuneupRootKey, GlobalVar.LastCleanTimeRegVal, unixTime);
                                        if (_scanResponsePacket.ResultSucceeded && _scanResponsePacket.Val != "0")
                                        {
                                            EventsMgr2.PushTuneupEvent(_scanResponsePacket.StandAlone ? ProductType.TuneupStandAloneProduct : ProductType.SuiteProduct, EventComponentID.User, EventFeatureID.Performance, nameof(PerformanceEvent.CompletedOnDemand), categories, _scanResponsePacket.Val, false, detailedReport?.IDs);
                                        }
                                    }
                                    else if (_scanResponsePacket.ScanMode == TuneupScanMode.Scan)
                                    {
                                        RegHelper.SetLongValue(GlobalVar.TuneupRootKey, GlobalVar.LastOnDemandScanTimeRegVal, unixTime);
                                        RegHelper.SetLongValue(GlobalVar.TuneupRootKey, GlobalVar.LastScanTimeRegVal, unixTime);
                                        if (_scanResponsePacket.ResultSucceeded && _scanResponsePacket.Val != "0")
                                        {
                                            EventsMgr2.PushTuneupEvent(_scanResponsePacket.StandAlone ? ProductType.TuneupStandAloneProduct : ProductType.SuiteProduct, EventComponentID.User, EventFeatureID.Performance, nameof(PerformanceEvent.CompletedScheduled), categories, _scanResponsePacket.Val, false, detailedReport?.IDs);
                                        }
                                    }
                                    
                                }

                                // The report's collections are cleared only after the events that
                                // carry its IDs have been pushed.
                                detailedReport?.reports?.Clear();
                                detailedReport?.HTMLReport?.Clear();
                                detailedReport?.IDs?.Clear();
                                // True only when ScanStats was present. The packet, now holding
                                // the report text and the recalculated Val, is pushed
                                // synchronously to the database queue.
                                if (emailSent)
                                {
                                    _object._databaseQueue.PushSync(_scanResponsePacket, 5000);

                                    // for now send notifications only for Tuneups
                                    if (_scanStats.lastScanFinished)
                                    {
                                        // An email report needs a non-vulnerability scan whose
                                        // stats mark the last scan as scheduled and finished, a
                                        // policy returned for the feature, and
                                        // ShouldGenerateEmailReport returning true. Any exception
                                        // in this step is logged and ignored.
                                        try
                                        {

                                            if (!_scanResponsePacket.VulnerabilityScan &&
                                                _scanStats.lastScanType == TuneupScanType.Scheduled &&
                                                _scanStats.lastScanFinished)
                                            {
                                                var type =
                                                    _object._featureWcfService
                                                        ?.FeatureToType(_scanResponsePacket.GetFeatureType());
                                                baseFeature = (BaseFeature)_object._featureWcfService?.GetFeature(type);
                                                var list = baseFeature?.GetPolicies(new List<string>{
                                                    _scanResponsePacket.VulnerabilityScan
                                                        ? Tuneup.SubTypeVulnerabilityPolicy
                                                        : Tuneup.SubTypeTuneupPolicy
                                                });
                                                var tuneupPolicy = _scanResponsePacket.VulnerabilityScan
                                                    ? TuneupPolicyPacket.GetVulnerabilityPolicy(list)
                                                    : TuneupPolicyPacket.GetTuneupPolicy(list);
                                                if (tuneupPolicy is {})
                                                {
                                                    var email = tuneupPolicy.ShouldGenerateEmailReport();
                                                    if (email.Value)
                                                    {
                                                        Logger.Instance.Warn("TuneupConsumer Generating Email report now...");
                                                        // The scan ID and feature type are copied to locals
                                                        // because the task runs after the lock is released,
                                                        // when the next event may already have reset the
                                                        // shared packet.
                                                        string scanID = _scanResponsePacket.ScanID;
                                                        var featureType = _scanResponsePacket.GetFeatureType();
                                                        // The task fetches the stored report by scan ID and
                                                        // mails it outside the locked path. The suite tag
                                                        // comes from SuiteTypeMgr for the tune-up feature
                                                        // and is TuneupSA otherwise; start and end times are
                                                        // converted from the stats' time_t values.
                                                        new Task(() =>
                                                        {
                                                            var report = baseFeature.GetScanReport(scanID);
                                                            _generateScanReport(
                                                                featureType ==
                                                                FeatureType.TuneupFeature
                                                                    ? SuiteTypeMgr.Instance.GetSuiteTag
                                                                    : SuiteTypeTag.TuneupSA, report,
                                                                CommonHelper.TimeTToDateTime(_scanStats.stLastScanTime, false),
                                                                CommonHelper.TimeTToDateTime(_scanStats.stLastScanEndTime, false));
                                                        }).Start();
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Instance.Error("TuneupConsumer Generate Email report error - " +
                                                                  e.Message);
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when a successful completion carried no ScanStats.
                                    _object._statusChangeManager?.onRequestRefreshAssets(SecStatusChangedCallReason.ScanCompleted, "TuneupConsumer.OnNewEvent");
                                }
                            } // scan results were sent

                            // Releasing a SecureNow session clears the flag and, after the pause,
                            // sets the feature's SecureNowEvent; standalone packets never release
                            // it.
                            if (!standAlone && _secureNowWaiting)
                            {
                                _secureNowWaiting = false;
                                //just the time to record the event in the RecordsManager
                                Thread.Sleep(200);
                                var type = _object._featureWcfService?.FeatureToType(_scanResponsePacket.GetFeatureType());
                                var bf = (BaseFeature)_object._featureWcfService?.GetFeature(type);
                                bf?.SecureNowEvent.Set();
                            }
                            // Set for every completed packet, successful or not, and consumed by
                            // the refresh below in this same call.
                            _shouldRefreshSecureStatus = true;

                            // When auto tests are enabled, results of non-standalone completions
                            // are recorded with the raw event data.
                            if (!standAlone && AutoTestsMgr.Enabled)
                            {
                                AutoTestsMgr.RecrodScanResult(_scanResponsePacket.VulnerabilityScan ? FeatureType.VulnerabilityFeature : FeatureType.TuneupFeature, eventItem._data);
                            }
                        }
                    }

                    if (_deliverToConsumers)
                    {
                        // Before forwarding, the packet is stamped with its feature type and with
                        // the TuneupNow remediation command and title.
                        _scanResponsePacket.FeatureType = _scanResponsePacket.GetFeatureType();
                        _scanResponsePacket.RemediationCommand = RemediationCommand.TuneupNow;
                        _scanResponsePacket.RemediationTitle =
                            RemediationUtils.GetRemediationTitle(RemediationCommand.TuneupNow,
                                                                 FeatureType.TuneupFeature);  // both of them are the same
                        // The packet is pushed to its own channel only when that channel is
                        // subscribed under the security token.
                        if (_object._clientCallbacksWcfService.IsSubscribed(
                            GlobalVar.TD_SECURITY_TOKEN, _scanResponsePacket.channelid))
                        {
                            _object._clientCallbacksWcfService.Push(_scanResponsePacket.ToJson(),
                                                                _scanResponsePacket.Priority);
                        }

                        // Non-standalone packets from any other channel are also pushed to the
                        // SecureNow channel when it is subscribed.
                        if (!standAlone && _scanResponsePacket.channelid != Protocol.ControlCenter.SecureNowChannelID
                                        && _object._clientCallbacksWcfService.IsSubscribed(
                                                GlobalVar.TD_SECURITY_TOKEN,
                                                    Protocol.ControlCenter.SecureNowChannelID))
                        {
                            // channelid is overwritten before this second push, so the serialized
                            // packet names the SecureNow channel.
                            _scanResponsePacket.channelid = Protocol.ControlCenter.SecureNowChannelID;
                            _object._clientCallbacksWcfService.Push(_scanResponsePacket.ToJson(), _scanResponsePacket.Priority);
                        }
                    }

                    if (_shouldRefreshSecureStatus)
                    {
                        // TuneupFeature is always the one asked to re-evaluate its secure status,
                        // whatever the packet's feature type.
                        var tuneupFeature = (TuneupFeature)_object._featureWcfService.GetFeature(typeof(TuneupFeature));
                        tuneupFeature?._onSecureStatusChange(nameof(TuneupConsumer), false);
                    }

                    return;
                }
            }
            catch (Exception e)
            {
                // Errors from any step above end here; when the event carried no data, "Empty" is
                // logged in its place.
                Logger.Instance.Error(
                    $"TuneupConsumer Error - {e.Message}, data:{(eventItem._data ?? "Empty")}");
            }
            finally
            {
                // Runs on every exit, including the early returns, so the refresh flag lasts for
                // one event only.
                _shouldRefreshSecureStatus = false;
            }
        }

        /// <summary>
        /// Builds and mails the scan report email. The greeting uses the account's first name, or
        /// the JID_Unknown resource when that name is null. The tag selects the suite description
        /// and the product type passed to Mailer.Send.
        /// </summary>
        private void _generateScanReport(SuiteTypeTag tag, List<string> scanReport, DateTime startTime, DateTime endTime)
        {
            var accountDetails = AccountMgr.GetAccountDetailes();
            string firstName = accountDetails.FirstName ?? ResourceMgr.Instance.GetStringValue("JID_Unknown");
            // No mail is built when the resolved name is empty.
            if (!string.IsNullOrEmpty(firstName))
            {
                var typeToken = SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(tag);
                // The template yields the HTML as its result and the email content through the out
                // parameter; mail is sent only when both are non-empty.
                string htmlReport = TuneupReporter.CreateEmailReportFromTemplate(tag, firstName, scanReport, startTime, endTime, out string emailContent);
                if (!string.IsNullOrEmpty(emailContent) && !string.IsNullOrEmpty(htmlReport))
                {
                    Mailer.Send(GlobalVar.NoReplyEmailSender,
                                    typeToken,
                                    emailContent,
                                    htmlReport,
                                    OMCommon.SuiteTagToProductType(tag));
                }
            }
        }
    }
}
