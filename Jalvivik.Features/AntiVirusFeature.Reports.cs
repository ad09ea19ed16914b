/*
 * Checks which quarantine IDs still exist, builds scan, quick and full reports, assembles device
 * statistics and telemetry, and lists or deletes quarantined items. Reports mostly deserialize a
 * filter and hand it to AntiVirusDAL. Quarantine work follows one pattern: register an AsyncData
 * under a fresh GUID channel with _asyncManager, write an AVQuarantineRequestPacket to the
 * ODListener queue, wait on the AsyncData, then parse the response strings in ListData. Lists
 * longer than _maxItemsInQurantinePacket are sent in chunks on the same channel, each awaited
 * before the next, and ListData is read only after the last chunk. The channel is removed in a
 * finally block on every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Jalvivik.Common;
using Jalvivik.DAL;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.AVUtils;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Reports;
using Jalvivik.ObjectModule.Packets;
using Jalvivik.ObjectModule.Packets.AVPackets;
using Jalvivik.ObjectModule.Packets.AVPackets.Reports;
using Jalvivik.ObjectModule.Features;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.Gateway.Events2;
using Jalvivik.Features.Common.AVFeature;
using System.Diagnostics;
using OM = Jalvivik.ObjectModule;

namespace Jalvivik.Features
{
    public partial class AntiVirusFeature : BaseFeature
    {
        /// <summary>
        /// Returns a dictionary holding only the IDs confirmed to exist, each mapped to true;
        /// absent IDs are simply not keys. If a service is down, the engine is initializing, a wait
        /// times out or an exception occurs, it returns what was collected so far, usually nothing.
        /// A null list gets past the first log lines but raises at the packet count, which the
        /// catch turns into an empty result.
        /// </summary>
        static public Dictionary<string, bool> QuarantineItemsExists(List<string> qurantineIDs)
        {
            Dictionary<string, bool> accepted_ids = new Dictionary<string, bool>();
            // A new GUID per call keys this request's responses in _asyncManager, so concurrent
            // calls do not share replies.
            string channelId = Guid.NewGuid().ToString();
            AsyncData asyncData = null;
            try
            {
                Logger.Instance.Debug("QuarantineItemsExists Invoked with: " + NewtonsoftHelper.SerializesObject(qurantineIDs));
                Logger.Instance.Trace(string.Format("QuarantineItemsExists invoked with {0} items", qurantineIDs?.Count));

                // Both named services must be running; otherwise the empty dictionary is returned
                // before anything is queued.
                if (!ServiceHelper.AreRunning(new List<string> { "AMRT", "WRSVC" }))
                {
                    Logger.Instance.Error("QuarantineItemExists - Feature service not running.");
                    return accepted_ids;
                }

                // While this global event is set the engine is treated as still initializing and
                // nothing is sent.
                if (Events.IsActive(@"Global\AMRT_INITILIAZING_EVENT"))
                {
                    Logger.Instance.Warn("QuarantineItemsExists - Engine is still initializing.");
                    return accepted_ids;
                }


                AVQuarantineRequestPacket avQmRequestPacket = null;
                List<string> q_items = new List<string>();
                // Ceiling division into chunks: if the maximum were 50, then 120 IDs give 120/50 =
                // 2, and since 2*50 = 100 < 120 the count rises to 3.
                int num_of_packets = qurantineIDs.Count() / _maxItemsInQurantinePacket;
                if (num_of_packets * _maxItemsInQurantinePacket < qurantineIDs.Count())
                {
                    num_of_packets++;
                }

                Logger.Instance.Trace(string.Format("QuarantineItemsExists : Count {0}, numOfPackets {1}", qurantineIDs.Count(), num_of_packets));
                int start = 0; int end = 0;
                bool ok = true;
                // Each chunk gets its own 15-minute wait, so the total time can grow with the
                // number of chunks.
                int wait_time_minutes = 15;
                // The channel is registered before the first write, so it already exists by the
                // time the scanner can answer.
                asyncData = new AsyncData(channelId);
                _asyncManager.Create(asyncData);

                // One packet object is reused for every chunk; ResetVals at the top of each pass
                // clears the previous chunk's values.
                avQmRequestPacket = new AVQuarantineRequestPacket(
                    AVQuarantineRequestPacket.QMRequestType.SnapShot,
                    channelId);

                for (int i = 0; i < num_of_packets; i++)
                {
                    avQmRequestPacket.ResetVals();
                    q_items.Clear();
                    start = i * _maxItemsInQurantinePacket;
                    // end is an inclusive index. With a maximum of 50 and 120 IDs, pass 2 gives
                    // start 100 and end min(119, 149) = 119, so GetRange takes 20 items.
                    end = Math.Min(qurantineIDs.Count() - 1, (i + 1) * _maxItemsInQurantinePacket - 1);
                    q_items.AddRange(qurantineIDs.GetRange(start, end - start + 1));
                    avQmRequestPacket.SetIDsToManage(AVQuarantineRequestPacket.QMRequestType.SnapShot, q_items);
                    // Marks the snapshot request as an existence check for the listed IDs only.
                    avQmRequestPacket.CheckExistsOnly = true;
                    //submit quarantine items for chunk of 50 items or less
                    ok &= avQmRequestPacket.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, channelId);
                    Logger.Instance.Trace(string.Format("QuarantineItemsExists: Submitted {0} quarantine IDS to validate if exist, bRes:{1}, waiting...",q_items.Count(), ok));
                    // ok is overwritten here, so the write result above is only logged; the wait
                    // alone decides whether to go on. A timeout on any chunk discards the answers
                    // of earlier chunks and returns empty.
                    ok = asyncData.Wait(new TimeSpan(0, wait_time_minutes, 0));//wait for cc to process i's chunck
                    if (!ok)
                    {
                        Logger.Instance.Error("QuarantineItemsExists: Failed waiting on Async data , channelID:" + channelId);
                        return accepted_ids;
                    }

                    Logger.Instance.Trace(string.Format("QuarantineItemsExists: Iteration {0} succeeded.", i + 1));
                }

                Logger.Instance.Trace("QuarantineItemsExists: All iteration completed.");
                //if after trying for ALL batches of quarantine items requested to validate if exist, failed we return now 
                asyncData = _asyncManager.TryGetValue(channelId);
                if (asyncData == null)
                {
                    Logger.Instance.Error("QuarantineItemsExists - Async object retrieved as null");
                    return accepted_ids;
                }

                Logger.Instance.Trace(string.Format("QuarantineItemsExists - Accepted items count response:{0}", asyncData.ListData.Count));
                if (asyncData.ListData == null)
                {
                    Logger.Instance.Error("QuarantineItemsExists - Async List retrieved as null");
                    return accepted_ids;
                }

                GenericPacket genPacketItemExists = null;
                // Only QuarantineID is read from each response. Responses without one are skipped,
                // and a repeated ID just sets the same key again.
                foreach (string packet_string in asyncData.ListData)
                {
                    //deserialize here only the "QuarantineID" field because other fields not important for this operation
                    genPacketItemExists = GenericPacket.GetPacketEx(packet_string);
                    if (!string.IsNullOrEmpty(genPacketItemExists.GetValue("QuarantineID", "")))
                    {
                        accepted_ids[genPacketItemExists.GetValue("QuarantineID", "")] = true;
                    };
                    // The parsed packet is reset after each response before the next one is read.
                    genPacketItemExists.Reset();
                }
            }

            catch (Exception ex)
            {
                Logger.Instance.Error("QuarantineItemsExists - Error - " + ex.Message);
            }
            finally {
                // Closing the event sits in its own try, so a failure there cannot stop the
                // channel from being removed.
                try
                {
                    asyncData?.AutoResetEvent.Close();
                }
                catch (Exception)
                {
                }
                // Runs on every path, including the early returns inside the try, so no channel
                // entry outlives the call.
                _asyncManager?.Remove(channelId);
            }

            Logger.Instance.Trace(string.Format("QuarantineItemsExists completed, returnning dictionary with the size of {0} items", accepted_ids.Count));
            return accepted_ids;
        }

        /// <summary>
        /// Passes QuarantineItemsExists to the DAL as a callback, together with the channel ID of
        /// the report.
        /// </summary>
        public override List<string> GetScanReport(string channelid)
        {
            return AntiVirusDAL.GetScanReport(channelid, QuarantineItemsExists);
        }

        public override List<string> GetScanDetectionReport(string detectionID, string caller)
        {
            return AntiVirusDAL.GetScanDetectionReport(detectionID, caller);
        }

        #region Reports Quick & Full

        /// <summary>
        /// Expects JSON for ReportFilterData. A null result becomes an ArgumentException that is
        /// caught and logged, so callers get an empty list both on bad input and on an empty
        /// report.
        /// </summary>
        public override List<string> GetQuickReport(string data)
        {
            try
            {
                ReportFilterData filter_data = NewtonsoftHelper.DeserializeObject<ReportFilterData>(data);

                if (filter_data == null)
                {
                    throw new ArgumentException(data + " is not ReportFilterData object type");
                }

                return AntiVirusDAL.GetQuickReport(filter_data);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetQuickReport Error -" + ex.Message, true);
            }
            return new List<string>();
        }

        public override List<string> GetFullReport(string data)
        {
            try
            {
                // Deserialized with skipException: true; any null result is turned into an
                // ArgumentException below and ends in an empty list.
                ReportFilterData2 filter_data = NewtonsoftHelper.DeserializeObject<ReportFilterData2>(data, skipException: true);

                if (filter_data == null)
                {
                    throw new ArgumentException(data + " is not ReportFilterData2 object type");
                }

                return AntiVirusDAL._getFullReportAVAndMalPlg(filter_data);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetFullReport Error -" + ex.Message);
            }
            return new List<string>();
        }

        #endregion

        /// <summary>
        /// Fills statistics only when type equals GlobalVar.Device; any other type returns a
        /// default FeatureStatistics. An exception midway returns the object as filled so far.
        /// </summary>
        public override FeatureStatistics GetStatistics(string type, string data)
        {
            FeatureStatistics featureStatistics = new FeatureStatistics();

            try
            {
                if (type == GlobalVar.Device)
                {
                    featureStatistics.Type = FeatureType.AntiVirusFeature;
                    featureStatistics.LastUpdateTime = CommonHelper.GetFeatureActionTimeInUTC(GetLastUpdateTime());
                    featureStatistics.LastSecureTime = CommonHelper.GetFeatureActionTimeInUTC(GetLastSecureTime());
                    featureStatistics.Status = IsSecured();

                    // A disabled feature reports a fixed status with FeatureType.UnknownFeature and skips
                    // the overview data entirely.
                    if (IsDisabled())
                    {
                        featureStatistics.Status = new FeatureStatus(true, FeatureType.UnknownFeature);
                        return featureStatistics;
                    }

                    // The threats-handled count is the sum of two DAL counts over the same
                    // GlobalVar.ROIPeriod.
                    long RoiCount = AntiVirusDAL.GetRoi(GlobalVar.ROIPeriod) +
                                    AntiVirusDAL.GetMalPlgRoi(GlobalVar.ROIPeriod);


                    // Every overview value is stored as a string, and the whole dictionary is
                    // later serialized into a single JSON string.
                    Dictionary<string, string> OverviewDataPacket = new Dictionary<string, string>();
                    // string.Format of a bool gives "True" or "False".
                    OverviewDataPacket[GlobalVar.OverviewPagesAttributes.isSecured] = featureStatistics.Status.IsSecured ? string.Format("{0}", true) : string.Format("{0}", false);
                    // The running-scans snapshot is added only while scans are running, so readers
                    // must cope with the key being absent.
                    if (RunningScansData.Count > 0)
                    {
                        OverviewDataPacket[GlobalVar.OverviewPagesAttributes.runningScansSnapshot] = NewtonsoftHelper.SerializesObject(RunningScansData);
                    }
                    OverviewDataPacket[GlobalVar.OverviewPagesAttributes.lastScheduledScan] = "2 days ago";
                    OverviewDataPacket[GlobalVar.OverviewPagesAttributes.nextScheduledScan] = "Sunday, March 30 at 6:00 AM";
                    OverviewDataPacket[GlobalVar.OverviewPagesAttributes.Security.threatsHandledSoFar] = RoiCount.ToString();
                    OverviewDataPacket[GlobalVar.OverviewPagesAttributes.Security.pendingRebootCount] = AVRebootRequiredMgr.PendingRebootCount.ToString();

                    DateTime  BecauseOfOnDemandScanSnapshot = GetLastOnDEmandScanTime(GlobalVar.AntiVirusRootKey);
                    // A last-scan time that has never happened shows the localized
                    // JID_NeverScanned text; otherwise a relative time string is shown.
                    if (!CommonHelper.HasNeverHappened(BecauseOfOnDemandScanSnapshot))
                    {
                        OverviewDataPacket[GlobalVar.OverviewPagesAttributes.lastOnDemandScan] = OMCommon.TimeAgoEx(BecauseOfOnDemandScanSnapshot);
                    }
                    else
                    {
                        OverviewDataPacket[GlobalVar.OverviewPagesAttributes.lastOnDemandScan] = OM.ResourceMgr.Instance.GetStringValue("JID_NeverScanned");
                    }

                    // _detectionActionBefore is read under lock(this), which serializes with any
                    // other code locking this instance. With no value set, the integer of
                    // DetectionActionRemediate is reported.
                    lock(this)
                    {
                        OverviewDataPacket[GlobalVar.OverviewPagesAttributes.Security.detectionAction] = this._detectionActionBefore.HasValue ? ((int)_detectionActionBefore.Value).ToString() : ((int)ScanDetectionAction.DetectionActionRemediate).ToString();
                    }

                    // _getStatsCommon receives the statistics object, and its lines are added only
                    // when at least one exists.
                    var reportLines = _getStatsCommon(featureStatistics);
                    if(reportLines?.Count > 0)
                    {
                        OverviewDataPacket[GlobalVar.OverviewPagesAttributes.reportLineNotificationCenter] = NewtonsoftHelper.SerializesObject(reportLines);
                    }

                    featureStatistics.OverviewData = new List<string>() { NewtonsoftHelper.SerializesObject(OverviewDataPacket) };
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return featureStatistics;
        }

        /// <summary>
        /// Builds its own statistics, wraps them in a dictionary keyed by this feature type, and
        /// serializes that into a Device. It then lets DevicePacket compute the security overview
        /// and returns the "telemetryReport" entry as a dictionary. A missing entry or any
        /// exception gives an empty dictionary.
        /// </summary>
        public override object GetTelemetryStatistics(string type, string data)
        {
            Dictionary<string, object> results = new Dictionary<string, object>();
            try
            {
                FeatureStatistics fs = GetStatistics(type, data);
                Dictionary<FeatureType, FeatureStatistics> statistics = new Dictionary<FeatureType, FeatureStatistics> { { this._featureType, fs } };

                Device device = new Device { Statistics = NewtonsoftHelper.SerializesObject(statistics), Name = string.Format("{0}", this._featureType) };
                DevicePacket dp = new DevicePacket(device);
                DeviceReport secOverviewReport = dp.GetSecurityOverviewData(true, false);
                string telemReport = string.Empty;
                // TryGetValue sets telemReport to null when the key is missing, and IsNullOrEmpty
                // below covers that case.
                secOverviewReport.AdditionalActions.TryGetValue("telemetryReport", out telemReport);
                if (!string.IsNullOrEmpty(telemReport))
                {
                    results = NewtonsoftHelper.DeserializeObject<Dictionary<string, object>>(telemReport);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("AntiVirusFeature.GetTelemetryStatistics Error - " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Sends one snapshot request with no IDs set, waits up to one hour, and collects the
        /// quarantine IDs from responses whose Status is Pending. It maps those IDs to detection
        /// IDs through the DAL and returns the scan report for them. Every failure path returns an
        /// empty list.
        /// </summary>
        public override List<String> GetInSecuredItems(string data)
        {
            List<string> result = new List<string>();

            string channelId = Guid.NewGuid().ToString();
            try
            {
                Logger.Instance.Trace("Requested - GetInSecuredItems startd.");
                // Unlike QuarantineItemsExists, this checks the services in _hostingServices
                // rather than a fixed list.
                if (!ServiceHelper.AreRunning(_hostingServices))
                {
                    Logger.Instance.Error("GetInSecuredItems - Feature service not running.");
                    return result;
                }

                if (Events.IsActive(@"Global\AMRT_INITILIAZING_EVENT"))
                {
                    Logger.Instance.Warn("GetInSecuredItems - Engine is still initializing.");
                    return result;
                }

                AVQuarantineRequestPacket quarantineRequestPacket = new AVQuarantineRequestPacket(
                    AVQuarantineRequestPacket.QMRequestType.SnapShot,
                    channelId);

                AsyncData asyncData = new AsyncData(channelId);
                _asyncManager.Create(asyncData);

                if (!quarantineRequestPacket.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, channelId))
                {
                    Logger.Instance.Warn("GetInSecuredItems - Failed in communicating with the scanner.");
                    return result;
                }

                // TimeSpan(1, 0, 0) is one hour, four times the 15-minute per-chunk wait used
                // elsewhere.
                if (!asyncData.Wait(new TimeSpan(1, 0, 0)))
                {
                    Logger.Instance.Error("GetInSecuredItems - Failed waiting on Async data , channelID = " + channelId);
                    return result;
                }

                asyncData = _asyncManager.TryGetValue(channelId);
                if (asyncData == null)
                {
                    Logger.Instance.Error("GetInSecuredItems - Async object retrieved as null");
                    return result;
                }
                Logger.Instance.Trace(string.Format("GetInSecuredItems - Accepted items count response: {0}", asyncData.ListData.Count.ToString()));
                if (asyncData.ListData == null)
                {
                    Logger.Instance.Error("GetInSecuredItems - Async List retrieved as null");
                    return result;
                }

                List<string> detectionIDs = new List<string>();

                AVQuarantineResponsePacket avQuarantineResponsePacket = null;
                List<string> quarantineIDs = new List<string>();
                foreach (string packet_string in asyncData.ListData)
                {
                    avQuarantineResponsePacket = new AVQuarantineResponsePacket(packet_string);
                    // Only responses with Pending status contribute IDs; all others are ignored.
                    if (avQuarantineResponsePacket.Status == Protocol.Status.Pending)
                    {
                        // quarantineIDs is replaced by each response's IDs, not added to; the
                        // detection IDs build up in detectionIDs.
                        quarantineIDs = avQuarantineResponsePacket.GetQurantineIDs();
                        detectionIDs.AddRange(AntiVirusDAL.GetDetectionPacketsByQurantineIDs<string>(quarantineIDs));
                    }
                }

                // With no detection IDs the DAL is not called, and the empty list is returned.
                if (detectionIDs.Count > 0)
                {
                    result = AntiVirusDAL.GetScanReport(detectionIDs, forQuarantine: true);
                }

                Logger.Instance.Trace(string.Format("Requested - GetInSecuredItems completed, number of items retrived:{0}", detectionIDs.Count));

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetInSecuredItems - Error - " + ex.Message);
            }
            finally
            {
             
                // The channel is removed on every path, including the early returns.
                _asyncManager?.Remove(channelId);
            }

            return result;
        }

        /// <summary>
        /// Returns true only when every chunk, or the single delete-all packet, was written and
        /// acknowledged within the wait. Any exception, including the one raised for a null or
        /// empty list, ends in false. Whatever the outcome, the finally block turns successful
        /// responses into a database update for the affected detections.
        /// </summary>
        public override bool DeleteInSecuredItems(List<string> ids, string data)
        {
            string channelId = Guid.NewGuid().ToString();
            AVQuarantineRequestPacket dataPacket = null;
            List<string> chunck_of_ids = new List<string>();
            AsyncData asyncData = null;
            // The product event is pushed before anything is sent, so it is recorded even when the
            // deletion later fails.
            SecurityEvent securityEvent = SecurityEvent.UserDeletedFromQuarantine;
            try
            {
                Logger.Instance.Trace("Requested - DeleteInSecuredItems started.");
                // A null or empty list throws before the AsyncData is created, so the finally
                // block skips the database update.
                if (ids == null || ids.Count() == 0)
                {
                    throw new ArgumentException("AVFeature DeleteInSecuredItems - Null or empty list.");
                }

                ProductType productType = _productType;
                EventComponentID eventComponentID = EventComponentID.CTComponent;
                EventFeatureID eventFeatureID = EventFeatureID.Security;
                EventsMgr2.PushProductEvent(productType, eventComponentID, eventFeatureID, securityEvent.ToString());
                bool result = true;
                //Note! - data packet parameter might be null!
                asyncData = new AsyncData(channelId);
                _asyncManager.Create(asyncData);
                dataPacket = new AVQuarantineRequestPacket(AVQuarantineRequestPacket.QMRequestType.Delete, channelId);

                //start handle chunked packet requests w possible timeout
                int wait_time_minutes = 15;
                // data is optional; when given, its WaitMinutes value sets the per-wait timeout,
                // with 15 used when the key is missing.
                if (data != null)
                {
                    GenericPacket gp = new GenericPacket(data);
                    wait_time_minutes = gp.GetIntValue("WaitMinutes", 15);
                }

                #region  remove all attempt by _any_
                // A list holding only GlobalVar._any_ means delete everything: one delete-all
                // packet is sent with no chunking, and the wait result is returned.
                if (ids.Count == 1 && ids.Contains(GlobalVar._any_))
                {
                    dataPacket.SetDeleteAllItems();
                    // result is still true here, so after &= it equals the write result.
                    result &= dataPacket.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, channelId);

                    if (!result)
                    {
                        Logger.Instance.Error("DeleteInSecureItems - Failed to send packet to the CC.");
                        return false;
                    }

                    result = asyncData.Wait(new TimeSpan(0, wait_time_minutes, 0));
                    if (!result)
                    {
                        Logger.Instance.Error("DeleteInSecuredItems - Failed waiting on Async data , channelID = " + channelId);

                    }
                    return result;
                }
                #endregion

                // Same ceiling division as in QuarantineItemsExists, so a final short chunk still
                // gets its own packet.
                int num_of_packets = ids.Count() / _maxItemsInQurantinePacket;
                if (num_of_packets * _maxItemsInQurantinePacket < ids.Count())
                {
                    num_of_packets++;
                }

                Logger.Instance.Trace(string.Format("AVFeature DeleteInSecureItems : Count {0}, numOfPackets {1}", ids.Count().ToString(), num_of_packets.ToString()));
                int start = 0; int end = 0;
                for (int i = 0; i < num_of_packets; i++)
                {
                    dataPacket.ResetVals();
                    chunck_of_ids.Clear();
                    start = i * _maxItemsInQurantinePacket;
                    // Inclusive end index, clamped to the last ID, so the final chunk can hold
                    // fewer than the maximum.
                    end = Math.Min(ids.Count() - 1, (i + 1) * _maxItemsInQurantinePacket - 1);
                    chunck_of_ids.AddRange(ids.GetRange(start, end - start + 1));
                    dataPacket.SetIDsToManage(AVQuarantineRequestPacket.QMRequestType.Delete, chunck_of_ids);
                    //submit quarantine items for chunk of 50 items or less
                    result &= dataPacket.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, channelId);
                    if (!result)
                    {
                        Logger.Instance.Error("DeleteInSecureItems - Failed to send packet to the CC.");
                        return false;
                    }

                    Logger.Instance.Trace(string.Format("DeleteInSecuredItems Submitted {0} DeleteInSecuredItems, waiting...", chunck_of_ids.Count().ToString()));
                    // Waits for this chunk before the next is built; a timeout returns false even
                    // if earlier chunks were deleted.
                    result = asyncData.Wait(new TimeSpan(0, wait_time_minutes, 0));//wait for cc to process i's chunck
                    if (!result)
                    {
                        Logger.Instance.Error("DeleteInSecuredItems - Failed waiting on Async data , channelID = " + channelId);
                        return false;
                    }

                    Logger.Instance.Trace("DeleteInSecuredItems: Delete chunked files Succeeded.");
                }

                Logger.Instance.Trace("Requested - DeleteInSecuredItems completed.");
                // Reached only when every chunk succeeded, so this is true.
                return result;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            finally
            {
                //Now take care of Actions that were deleted and update database - remove is switched to out from ENs' hands
                //in order to cover case when EN was idle /Stopped/Restarted when CC finsihes removals
                //There should not be any exception comming out of _removeActionItems method, but to make sure
                //we wrap it in try/catch
                try
                {
                    if (asyncData != null)
                    {
                        List<string> qurantineIDs = new List<string>();
                        // One response object is reused for every entry and reset after each.
                        AVQuarantineResponsePacket responsePacket = new AVQuarantineResponsePacket();
                        foreach (var packet_string in asyncData.ListData)
                        {
                            responsePacket.GetPacket(packet_string);
                            // Only responses with Result Succeeded contribute quarantine IDs;
                            // failed deletions leave the database untouched.
                            if (responsePacket.Result == Result.Succeeded)
                            {
                                qurantineIDs.AddRange(responsePacket.GetQurantineIDs());
                            }

                            responsePacket.Reset();
                        }


                        // Empty IDs are dropped before mapping, and empty detection IDs are
                        // dropped again after the DAL lookup.
                        qurantineIDs.RemoveAll(x => string.IsNullOrEmpty(x));
                        if (qurantineIDs?.Count > 0)
                        {
                            ///Save AV UserActionRequest With DetectionIDs That Stratched On Action History Item
                            List<string> detectionIDs = new List<string>();
                            foreach (var x in qurantineIDs)
                            {
                                detectionIDs.Add(AntiVirusDAL.QurantineIDToDetectionID(x));
                            }

                            detectionIDs.RemoveAll(x => string.IsNullOrEmpty(x));
                            // The update packet gets its own GUID. The detection IDs key is added
                            // only when some mapped, while the history item and the
                            // Quarantined=false flag are always set.
                            GenericPacket database_packet = new GenericPacket(Database.Type, Database.SubTypeUpdatePacketsWithUserAction, Guid.NewGuid().ToString());
                            if (detectionIDs.Count > 0)
                            {
                                database_packet.AddValue(Database.DetectionIDsKey, NewtonsoftHelper.SerializesObject(detectionIDs));
                            }
                            // The history entry has a UTC timestamp, localized delete text and the
                            // Delete action.
                            database_packet.AddValue(Database.ActionHistoryItemKey, NewtonsoftHelper.SerializesObject(new ActionHistoryItem()
                            {
                                Time = DateTime.Now.ToUniversalTime(),
                                Text = OM.ResourceMgr.Instance.GetValue("JID_DeleteFromQuarantine"),
                                ActionTaken = RequestedAction.Delete
                            }));
                            database_packet.AddBooleanValue(Database.QuarantinedKey, false);
                            NetHelper.DatabaseStore(_featureType, "DeleteInSecuredItems", database_packet.ToJson(), 10000);

                        }
                    }
                }
                catch (Exception)
                {
                }

                // The channel is removed only after its ListData was read above.
                _asyncManager?.Remove(channelId);
                dataPacket?.Reset();
                chunck_of_ids?.Clear();
            }

             // Reached only after an exception, since every path through the try returns first.
             return false;
        }
    }
}
