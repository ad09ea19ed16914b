/*
 * Runs on-demand scam checks, one item at a time, and hands scam results and counts to the rest of
 * the product. ScanNowSync parses a request packet and checks the requester, the entitlement, the
 * hosting services and the engine's start-up state. It then writes the packet to a shared queue
 * and waits on an AsyncData entry keyed by the channel id until the reply lands, the wait runs out
 * or the feature stops. The reply becomes a ScamScanResult that is returned as json, and telemetry
 * tags gathered on the way are pushed at the end. OnStart must run first to fill the fields the
 * scan reads, and OnStop sets the flag its wait loop polls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.ScamDetector;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.DAL;
using System.Threading;
using Jalvivik.Gateway.Events2;
using System.ServiceProcess;
using System.Diagnostics;

namespace Jalvivik.Features
{
    /// <summary>
    /// Feature wrapper for the scam checker on top of BaseFeature. The real work is in ScanNowSync,
    /// GetStatistics, the ScamDAL report pass-throughs, IsInstalled and DeleteInSecuredItems. Many
    /// other lifecycle and management overrides return fixed values, and the scan, update, install
    /// and quarantine entry points throw NotSupportedException.
    /// </summary>
    public class ScamFeature : BaseFeature
    {
        #region Private Methods

        /// <summary>
        /// Service name that IsInstalled checks on its own; it is static, so one value is shared by
        /// every instance. OnStart puts the same name first in _hostingServices, which ScanNowSync
        /// checks and starts.
        /// </summary>
        protected static string _primaryHostingService = "AMRT";
        /// <summary>
        /// Turns the registry scan timeout into a value that always ends in 0 or 5 and lies at
        /// least 5 above the input. A remainder of 0 adds 5 (300 becomes 305). Otherwise it rounds
        /// up to the next multiple of ten, and jumps one more ten when that step would be under 5
        /// (303 becomes 310, 307 becomes 320). C# keeps the sign in %, so -3 gives a remainder of
        /// -3 and a step of 13, returning 10.
        /// </summary>
        private static int _roundUpToNext10AtLeast5(int number)
        {
            try
            {
                // Get the last digit
                int remainder = number % 10;

                // An exact multiple of ten only gets 5 added instead of a full step of ten, e.g.
                // 60 becomes 65.
                if (remainder == 0)
                {
                    // If the last digit is 0, add 5
                    return number + 5;
                }
                else
                {
                    // Round up to the next 10
                    int roundUpValue = 10 - remainder;

                    // If adding the round-up value is less than 5, ensure it's at least 5
                    if (roundUpValue < 5)
                    {
                        // Remainders 6 to 9 give steps of 4 down to 1, which are too small, so ten
                        // is added: 308 gets a step of 12 and returns 320.
                        roundUpValue += 10;
                    }

                    // Remainders 1 to 5 land here unchanged: 305 gets a step of 5 and returns 310.
                    return number + roundUpValue;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("RoundUpToNext10AtLeast5 - Error:" + ex.Message, ex, true);
            }
            // Reached only after a logged exception; the caller then gets the input unchanged.
            return number;
        }
        #endregion

        #region Public Methods 

        public override string GetDescription()
        {
            return "Scam Shield";
        }

        /// <summary>
        /// Fills the fields that ScanNowSync, IsInstalled's error log and the telemetry call read.
        /// The scan uses _hostingServices and _productType, so OnStart must have run before any
        /// scan. Any exception is logged as fatal and reported as false.
        /// </summary>
        public override bool OnStart(object privateData = null)
        {
            try
            {
                // Both services must be running before a scan is sent; ScanNowSync checks the
                // whole list and tries to start it when any is down.
                _hostingServices = new List<string>() { "AMRT", "WRSVC" };
                _featureType = FeatureType.Scam;
                _productType = Jalvivik.Common.GlobalVar.ProductType;
                _entitlementComp = EntitlementComp.Scam;
                return true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Fatal("ScamFeature OnStart - Error:" + ex.Message, ex, true);
            }
            return false;
        }

        /// <summary>
        /// Only raises _stopped; the threads and tasks passed in are not touched. A scan waiting in
        /// ScanNowSync sees the flag at its next attempt and aborts, so a stop takes effect within
        /// one ten-second wait.
        /// </summary>
        public override bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            _stopped = true;
            return true;
        }

        public override bool OnSuspend()
        {
            return true;
        }

        public override bool OnResume()
        {
            return true;
        }

        public override bool OnEntitlementStatusChange()
        {
            return true;
        }

        /// <summary>
        /// Builds the device statistics for this feature and, when the overview page is switched
        /// on, the three scan counters from the stored quick report. For any type other than
        /// GlobalVar.Device the blank FeatureStatistics is returned unchanged. Errors are logged
        /// and whatever was filled so far is returned.
        /// </summary>
        public override FeatureStatistics GetStatistics(string type, string data)
        {
            FeatureStatistics stats = new FeatureStatistics();
            try
            {
                if (type == GlobalVar.Device)
                {
                    stats.Type = FeatureType.Scam;
                    // DateTime.MinValue stands for "no time" in both fields; GetLastSecureTime and
                    // GetLastUpdateTime return the same value.
                    stats.LastUpdateTime = DateTime.MinValue;
                    stats.LastSecureTime = DateTime.MinValue;
                    // IsSecured builds a status from the feature type alone, so this value does
                    // not depend on any scan outcome.
                    stats.Status = IsSecured();

                    // Starts empty so a disabled feature, a switched-off overview page or an empty
                    // report still yields an empty list rather than null.
                    stats.OverviewData = new List<string> { };

                    // A disabled feature replaces the status and returns before any report is
                    // read.
                    if (IsDisabled())
                    {
                        stats.Status = new FeatureStatus(true, FeatureType.UnknownFeature);
                        return stats;
                    }
                    if (GlobalVar.ScamOverviewPageEnabled)
                    {
                        // The filter admits all four result kinds; it is serialised and handed to
                        // ScamDAL through GetQuickReport, which applies it.
                        ScamReportFilter filter = new ScamReportFilter()
                        {
                            LastDays = 0,
                            scanResultFilter = new ScanResultFilter() { Safe = true, PotentialScam = true, Scam = true, Unknown = true }
                        };
                        var result = GetQuickReport(NewtonsoftHelper.SerializesObject(filter));
                        // The null-conditional makes a null report list behave like an empty one:
                        // no counters are added.
                        if (result?.Count > 0)
                        {
                            // Only the first json string is read; any further entries are ignored.
                            var quickReport = NewtonsoftHelper.DeserializeObject<ObjectModule.ScamDetector.ScamQuickReport>(result[0]);
                            if (quickReport != null)
                            {
                                // One json object with three counters (safe, scam, potential
                                // scam), keyed by the overview attribute names and wrapped in a
                                // one-item list.
                                stats.OverviewData = new List<string>
                                {
                                    NewtonsoftHelper.SerializesObject(new Dictionary<string, string>()
                                    {
                                        { GlobalVar.OverviewPagesAttributes.Scam.safeDetected , quickReport.TotalSafe.ToString() },
                                        { GlobalVar.OverviewPagesAttributes.Scam.scamsDetected , quickReport.TotalScam.ToString() },
                                        { GlobalVar.OverviewPagesAttributes.Scam.potentialScamsDetected , quickReport.TotalPotentialScam.ToString() },
                                    })
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ScamFeature GetStatistics Error - " + ex.Message, ex, true);
            }
            return stats;
        }

        /// <summary>
        /// GetFullReport, GetQuickReport and GetScanReport pass their argument straight to ScamDAL
        /// and return its list; this class adds no filtering or error handling.
        /// </summary>
        public override List<string> GetFullReport(string data)
        {
            return ScamDAL.GetFullReport(data);
        }

        public override List<string> GetQuickReport(string data)
        {
            return ScamDAL.GetQuickReport(data);
        }

        public override List<string> GetScanReport(string channelid)
        {
            return ScamDAL.GetScanReport(channelid);
        }

        /// <summary>
        /// GetTips, GetWarnings and IsAlerted return null rather than empty lists, so callers must
        /// check for null.
        /// </summary>
        public override List<ReportLineNotificationCenter> GetTips()
        {
            return null;
        }

        public override List<ReportLineNotificationCenter> GetWarnings()
        {
            return null;
        }

        public override List<string> IsAlerted()
        {
            return null;
        }

        /// <summary>
        /// Delegates to the base class check; ScanNowSync calls this with the key
        /// "{product}:{feature}_ScanNow".
        /// </summary>
        public override bool IsEntitled(string data, out string reason)
        {
            return _isEntitled(data, out reason);
        }

        /// <summary>
        /// Treats the feature as installed only when the primary hosting service is registered and
        /// AMSDK.dll is present in the anti-virus folder. The second hosting service in
        /// _hostingServices is not checked here.
        /// </summary>
        public override bool IsInstalled()
        {
            try
            {
                // Check if the required service is installed
                if (!ServiceHelper.IsInstalled(_primaryHostingService))
                {
                    return false;
                }

                // Check if the required library file (AMSDK.dll) exists in the anti-virus folder
                string librariesPath = Path.Combine(Jalvivik.Common.Directories.GetAntiVirusFolder(), "AMSDK.dll");
                if (!File.Exists(librariesPath))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception while checking the service or the file is logged and reported as
                // not installed.
                Jalvivik.Common.Logger.Instance.Error(string.Format("{0} IsInstalled - Error:{1}", _featureType, ex.Message), ex, true);
            }
            return false;
        }

        /// <summary>
        /// Returns a status built from the feature type alone, with no check of services or
        /// results.
        /// </summary>
        public override FeatureStatus IsSecured()
        {
            return new FeatureStatus(FeatureType.Scam);
        }

        public override bool IsUpToDate()
        {
            return true;
        }

        public override bool OnEarlyResume()
        {
            return true;
        }

        public override void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        public override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            return;
        }

        /// <summary>
        /// Runs one scam check synchronously and returns its outcome as json. Input problems throw
        /// into the outer catch, while failures found on the way (not entitled, services down,
        /// engine starting, send failure, stop, timeout) set responsePacket. A set responsePacket
        /// skips the later steps and is turned into a failed High-severity result at the end. The
        /// final block then removes the async entry, deletes the scanned file if asked, pushes
        /// telemetry and serialises the result.
        /// </summary>
        public override ReportLineEx ScanNowSync(string channelid, string data)
        {
            // Telemetry tags are filled only on the path where the engine replied; every other
            // path pushes whatever is in the list, possibly nothing.
            List<string> eventTags = new List<string>();
            // Marks that an AsyncData entry was created, so the cleanup below removes it only when
            // it exists, even when a later step threw.
            bool asyncAdded = false;
            ScamScanResult result = new ScamScanResult();
            ScamScanRequestPacket requestPacket = null;
            ScamScanResponsePacket responsePacket = null;
            string reason = "";
            // Stays false unless the request passes the entitlement check, so a rejected or
            // malformed request never deletes the caller's file.
            bool deleteScanedFile = false;
            string filePath = "";
            try
            {
                Jalvivik.Common.Logger.Instance.Trace(string.Format("{0} ScanNowSync - channelid:{1}, data:{2}", _featureType, channelid, data));
                // Both argument checks throw into the outer catch, which produces the generic
                // scan-failed result.
                if (string.IsNullOrEmpty(data))
                    throw new ArgumentException("IsNullOrEmpty data, channelid:" + channelid);

                if (string.IsNullOrEmpty(channelid))
                    throw new ArgumentException("IsNullOrEmpty channelid, channelid:" + channelid);

                requestPacket = new ScamScanRequestPacket();
                // Parses the json request; an unparsable request also ends in the generic failure
                // result.
                if (!requestPacket.GetPacket(data))
                    throw new InvalidOperationException("Failed to GetPacket from:" + data + ", channelid:" + channelid);

                // Only the first item is scanned; an empty item list throws from ElementAt and is
                // caught below.
                filePath = requestPacket.ScamItems.ElementAt(0).path;

                // Only the shell extension and the management console may ask for a scan; any
                // other requester is rejected through the outer catch.
                if (requestPacket.ScanRequestedBy != Protocol.RequestedByShellExtension && requestPacket.ScanRequestedBy != Protocol.RequestedByManagementConsole)
                    throw new ArgumentException("Invalid ScanRequestedBy:" + requestPacket.ScanRequestedBy + ", channelid:" + channelid);

                // The entitlement key joins product type and feature type, e.g. product P and
                // feature Scam give "P:Scam_ScanNow".
                if (!IsEntitled(string.Format("{0}:{1}_ScanNow", _productType, _featureType), out reason))
                {
                    Jalvivik.Common.Logger.Instance.Error(string.Format("{0} ScanNowSync - Not Entitled:{1}, channelid:{2}", _featureType, reason, channelid), false);
                    responsePacket = new ScamScanResponsePacket(requestPacket, ResourceMgr.Instance.GetStringValue("JID_SCAM_NotEntitledTitle"), reason);
                    // The packet is marked NotEntitled, but the final block still overwrites the
                    // result with a failure titled from its error texts.
                    responsePacket.NotEntitled = true;
                }
                else
                {
                    deleteScanedFile = requestPacket.ScamItems.ElementAt(0).deleteAfterScan;
                    // When any hosting service is down, the code tries to start them and gives
                    // them time to come up before going on.
                    if (!ServiceHelper.AreRunning(_hostingServices))
                    {
                        Jalvivik.Common.Logger.Instance.Error(string.Format("{0} ScanNowSync - Feature service not running, channelid:{1}, trying to start services {2}...", _featureType, channelid, _hostingServices), false);

                        bool serviceStarted = true;

                        foreach (string serviceName in _hostingServices)
                        {
                            serviceStarted &= ServiceHelper.StartServices(_hostingServices);
                            Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - channelid:{1}, StartServices:{2} result:{3}", _featureType, channelid, _hostingServices, serviceStarted), false);
                        }

                        // After a reported start, the pause lets the services finish starting
                        // before they are checked again.
                        if (serviceStarted)
                        {
                            // wait a sec for all the service to be ready
                            Thread.Sleep(1200);

                            serviceStarted = ServiceHelper.AreRunning(_hostingServices);
                            Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNow - channelid:{1}, AreRunning:{2} result:{3}", _featureType, channelid, _hostingServices, serviceStarted), false);
                        }
                        else
                        {
                            // A failed start sets the error packet, which stops every later step
                            // because each checks responsePacket == null.
                            responsePacket = new ScamScanResponsePacket(requestPacket, ResourceMgr.Instance.GetStringValue("JID_SCAM_ScannotNotRunningTitle"), ResourceMgr.Instance.GetStringValue("JID_SCAM_ScannotNotRunningMsg"));
                        }
                    }

                    // While this named global event reports active, the engine is treated as still
                    // starting and no request is sent.
                    if (responsePacket == null && Jalvivik.Common.Events.IsActive("Global\\AMRT_INITILIAZING_EVENT"))
                    {
                        Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - Engine is still initializing, channelid:{1}", _featureType, channelid), false);
                        responsePacket = new ScamScanResponsePacket(requestPacket, ResourceMgr.Instance.GetStringValue("JID_SCAM_EngineinitializingTitle"), ResourceMgr.Instance.GetStringValue("JID_SCAM_EngineinitializingMsg"));
                    }

                    // Only reached with no earlier error; the file size is read first so an empty
                    // file can be answered without the engine.
                    if (responsePacket == null)
                    {
                        bool zeroSizeFile = false;
                        try
                        {
                            Jalvivik.Common.Logger.Instance.Trace(string.Format("{0} ScanNowSync - Getting file size for file:{1}, IsNetwork:{2}, channelid:{3}", _featureType, filePath, DirectoryHelper.IsNetworkPath(filePath), channelid));
                            // FileInfo.Length throws FileNotFoundException for a missing path;
                            // that case and any other read error are only logged, and the request
                            // still goes to the engine.
                            var fileSize = new FileInfo(filePath).Length;
                            if (fileSize == 0)
                            {
                                Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - File size is 0 bytes, file:{1}, channelid:{2}", _featureType, filePath, channelid), false);
                                // An empty file is answered here as a successful Safe result with
                                // Score -1 and no report button; nothing is sent to the engine and
                                // no async entry is made.
                                result.Time = DateTime.Now;
                                result.ScanID = channelid;
                                result.ItemPath = filePath;
                                result.ShowScanReportButton = false;
                                result.Success = true;
                                result.Score = -1;
                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_ZeroFileSizeTitle");
                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_ZeroFileSizeMsg");
                                result.Severity = ReportSeverity.Low;
                                result.scamStatus = ScamStatus.Safe;
                                zeroSizeFile = true;
                            }
                        }
                        catch (FileNotFoundException ex)
                        {
                            // A path that cannot be seen from here still goes to the engine, which
                            // gets the path from the request packet.
                            Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - File not found:{1}, Error:{2}, channelid:{3}, probablly network or mapped file path..", _featureType, filePath, ex.Message, channelid), false);
                        }
                        catch (Exception ex)
                        {
                            Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - Failed to get file size for file:{1}, Error:{2}, channelid:{3}", _featureType, filePath, ex.Message, channelid), false);
                        }

                        if (!zeroSizeFile)
                        {
                            // everything is good up to this moment, lets kick the scam scan
                            AsyncData asyncData = new AsyncData(requestPacket.channelid);
                            // The entry is created before the packet is written, so it already
                            // exists when a reply for this channel id comes back; asyncAdded makes
                            // sure it is removed later.
                            _asyncManager.Create(asyncData);
                            asyncAdded = true;
                            var sw = Stopwatch.StartNew();
                            // Writes the request packet to the on-demand listener queue; a failed
                            // write sets the communication-error packet and skips the wait.
                            if (!requestPacket.WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, channelid))
                            {
                                Jalvivik.Common.Logger.Instance.Error(string.Format("{0} ScanNowSync - Failed to send scan command packet to the malware scanner, channelid:{1}", _featureType, channelid), false);
                                responsePacket = new ScamScanResponsePacket(requestPacket, ResourceMgr.Instance.GetStringValue("JID_SCAM_ScannerCommunicationErrorTitle"), ResourceMgr.Instance.GetStringValue("JID_SCAM_ScannerCommunicationErrorMsg"));
                            }
                            else
                            {
                                // dynamic scan time reg value to do scan time out calculation
                                int scanTimeoutSecReg = RegHelper.GetIntValue(GlobalVar.ScamRootKey, GlobalVar.ScamScanTimeOutSeconds, 300); // 300 as default
                                // Default 300 rounds to 305, and Math.Max keeps that; a registry
                                // value of 20 rounds to 25 and is raised to the 60-second floor.
                                int scanTimeoutSecModified = Math.Max(60, _roundUpToNext10AtLeast5(scanTimeoutSecReg)); // 60 sec as a min time to wait
                                // 305 gives 61 attempts and 60 gives 12; each attempt below waits
                                // up to ten seconds on the async entry.
                                int ScanTimeWaitAttempts = scanTimeoutSecModified / 5;
                                bool completedInTime = false;

                                Logger.Instance.Trace(string.Format("{0} ScanNowSync - scanTimeoutSecReg:{1}, scanTimeoutSecModified:{2}, Number of attempts would be:{3}, channelid:{4}", _featureType, scanTimeoutSecReg, scanTimeoutSecModified, ScanTimeWaitAttempts, channelid));

                                Jalvivik.Common.Logger.Instance.Trace(string.Format("{0} ScanNowSync - Waiting for AsyncData scan data result...., channelid:{1}", _featureType, channelid));
                                for (int i = 0; i < ScanTimeWaitAttempts; i++)
                                {
                                    // Checked before every wait so a stop requested through OnStop
                                    // ends the loop early with the stopping message.
                                    if (_stopped)
                                    {
                                        Jalvivik.Common.Logger.Instance.Error(string.Format("{0} ScanNowSync - Scanner is stopping, aborting..., channelid:{1}", _featureType, channelid), false);
                                        responsePacket = new ScamScanResponsePacket(requestPacket, ResourceMgr.Instance.GetStringValue("JID_SCAM_ScannerIsStoppingScanAbortedTitle"), ResourceMgr.Instance.GetStringValue("JID_SCAM_ScannerIsStoppingScanAbortedMsg"));
                                        break;
                                    }

                                    // Returns true once the reply has been placed in the async
                                    // entry; false after ten seconds without it.
                                    completedInTime = asyncData.Wait(new TimeSpan(0, 0, 10));

                                    if (completedInTime)
                                    {
                                        Jalvivik.Common.Logger.Instance.Trace(string.Format("{0} ScanNowSync - Async was responded with scan data, channelid:{1}", _featureType, channelid));
                                        break;
                                    }
                                }

                                sw.Stop();
                                // A clean, timely reply logs the elapsed time at trace level; a
                                // stop or a timeout logs it as a warning.
                                LogTag logTagToUse = (completedInTime && responsePacket == null) ? LogTag.Trace : LogTag.Warning;
                                Jalvivik.Common.Logger.Instance.Write(logTagToUse, string.Format("{0} ScanNowSync - Scan completed in {1} ms, {2} sec, channelid:{3}", _featureType, sw.ElapsedMilliseconds, sw.Elapsed.TotalSeconds, channelid), false);


                                // At this point responsePacket can only come from the stop check,
                                // since a failed send never enters this branch.
                                if (responsePacket != null)
                                {
                                    Jalvivik.Common.Logger.Instance.Error(string.Format("{0} ScanNowSync - Scan failed, responsePacket is not null, Error msg:{1}, channelid:{2}", _featureType, responsePacket.ErrorMessage, channelid), false);
                                }
                                else if (!completedInTime)
                                {
                                    Jalvivik.Common.Logger.Instance.Error(string.Format("{0} ScanNowSync - Waiting for AsyncData scan data timed out, channelid:{1}", _featureType, channelid), false);
                                    // The loop used up all its attempts without a reply, so the
                                    // timeout message is used.
                                    responsePacket = new ScamScanResponsePacket(requestPacket, ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanTimeOutTitle"), ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanTimeOutMsg"));
                                }
                                else
                                {
                                    Jalvivik.Common.Logger.Instance.Trace(string.Format("{0} ScanNowSync - AsyncData was responded in time with the scan data.", _featureType));

                                    // The entry is fetched again by channel id, and its first data
                                    // string holds the engine's response packet.
                                    asyncData = _asyncManager.TryGetValue(requestPacket.channelid);
                                    if (asyncData != null && asyncData.ListData?.Count == 0)
                                        throw new InvalidOperationException("Scan response from AsyncData is empty, channelid:" + channelid);

                                    var scanResponse = new ScamScanResponsePacket();
                                    // Only the first reply string is parsed; later ones are
                                    // ignored.
                                    scanResponse.GetPacket(asyncData.ListData[0]);

                                    Jalvivik.Common.Logger.Instance.Write(scanResponse.ScamScanRetCode == ScamRetCode.ScamSuccess ? LogTag.Trace : LogTag.Warning, string.Format("{0} ScanNowSync - Scan response data:{1}," +
                                               "\r\nScan output json:{2}", _featureType, asyncData.ListData[0], scanResponse.ScanOutputJson), false);

                                    // result json packet text
                                    List<string> recommendations = new List<string>();
                                    List<string> factors = new List<string>();

                                    var json = scanResponse.ScanOutputJson;

                                    recommendations = scanResponse.Recommendations;
                                    factors = scanResponse.Factors;
                                    // CreationTime is read from the reply with 0 when missing and
                                    // converted with TimeTToDateTime.
                                    result.Time = CommonHelper.TimeTToDateTime(scanResponse.GetIntValue("CreationTime", 0));
                                    result.ScanID = scanResponse.channelid;
                                    result.ItemPath = scanResponse.ItemPath;
                                    result.Recommendations = recommendations;
                                    result.Factors = factors;
                                    result.ShowScanReportButton = scanResponse.ShowScanReportButton;

                                    // Two tags per reply: one marking that a return code arrived
                                    // and one with the code appended, so both the count and the
                                    // split by code can be read.
                                    eventTags.Add(ScamEvent.ScanRetCode.ToString());
                                    eventTags.Add(ScamEvent.ScanRetCode.ToString() + scanResponse.ScamScanRetCode.ToString());

                                    // Scan time is bucketed into five-second ranges up to 180: 37
                                    // seconds gives "35-40 Sec".
                                    int ScanTime = scanResponse.ScanTimeSec;
                                    int interval = 5;
                                    int staticEnd = 180;

                                    bool tagAdded = false;

                                    // Any value the search does not place, including -1, other
                                    // negative times and 180 or more, gets the catch-all tag
                                    // below.
                                    if (ScanTime != -1)
                                    {
                                        for (int i = 0; i < staticEnd; i += interval)
                                        {
                                            if (ScanTime >= i && ScanTime < (i) + interval)
                                            {
                                                eventTags.Add($"{ScamEvent.ScanActualScanTime}{i}-{i + interval} Sec");
                                                tagAdded = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (!tagAdded)
                                    {
                                        eventTags.Add($"{ScamEvent.ScanActualScanTime}BiggerThan_{staticEnd} Sec");
                                    }

                                    tagAdded = false;

                                    const int IntervalMB = 1;
                                    int MBStaticEndStart = 35;
                                    // Bytes are turned into whole megabytes by integer division:
                                    // 5,500,000 bytes gives 5, tagged "5-6 MB", and anything under
                                    // 1 MiB gives "0-1 MB".
                                    int FileSizeMB = scanResponse.FileSizeBytes;
                                    // A size of zero or less skips the search and, like 35 MB or
                                    // more, gets the catch-all tag below.
                                    if (FileSizeMB > 0)
                                    {
                                        FileSizeMB = (FileSizeMB / 1024 / 1024);
                                        for (int i = 0; i < MBStaticEndStart; i += IntervalMB)
                                        {
                                            if (FileSizeMB >= i && FileSizeMB < (i) + IntervalMB)
                                            {
                                                eventTags.Add($"{ScamEvent.ScanFile_Size}{i}-{i + IntervalMB} MB");
                                                tagAdded = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (!tagAdded)
                                    {
                                        eventTags.Add($"{ScamEvent.ScanFile_Size}BiggerThan_{MBStaticEndStart} MB");
                                    }

                                    // The extension tag is added only for a successful return code
                                    // with a non-empty extension.
                                    if (scanResponse.ScamScanRetCode == ScamRetCode.ScamSuccess && !string.IsNullOrEmpty(scanResponse.ObjectPathExtension))
                                    {
                                        eventTags.Add($"{ScamEvent.ScanObjectPathExtension}{scanResponse.ObjectPathExtension}");
                                    }

                                    // Both the engine return code and the packet result must
                                    // report success for the verdict to be used; any other pair
                                    // goes to the failure branch.
                                    if (scanResponse.ScamScanRetCode == ScamRetCode.ScamSuccess && scanResponse.Result == Protocol.Result.Succeeded)
                                    {
                                        Jalvivik.Common.Logger.Instance.Trace(string.Format("{0} ScanNowSync - Scan was successful, channelid:{1}", _featureType, channelid));

                                        result.Success = true;
                                        result.Score = scanResponse.Score;
                                        // The score tag appends the numeric score to the tag name,
                                        // so each score value counts apart.
                                        eventTags.Add(ScamEvent.ScanScore.ToString() + result.Score.ToString());
                                        // The level description is the default title; only the
                                        // undetermined and unknown cases replace it.
                                        result.Message.Title = scanResponse.GetScamLevelDescription;


                                        // Verdicts map to severity: Safe Low, PotentialScam
                                        // Medium, Scam High.
                                        if (scanResponse.IsSafe)
                                        {
                                            result.Severity = ReportSeverity.Low;
                                            result.scamStatus = ScamStatus.Safe;
                                            result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_DETAILS_SCAM_RESULT_SAFE");
                                        }
                                        else if (scanResponse.IsPotentialScam)
                                        {
                                            result.Severity = ReportSeverity.Medium;
                                            result.scamStatus = ScamStatus.PotentialScam;
                                            result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_DETAILS_SCAM_RESULT_CAUTION");
                                        }
                                        else if (scanResponse.IsScam)
                                        {
                                            result.Severity = ReportSeverity.High;
                                            result.scamStatus = ScamStatus.Scam;
                                            result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_DETAILS_SCAM_RESULT_UNSAFE");
                                        }
                                        else if (scanResponse.IsUndetermined)
                                        {
                                            // An undetermined verdict keeps Success true but shows
                                            // the scan-failed texts with status Unknown.
                                            result.Severity = ReportSeverity.Medium;
                                            result.scamStatus = ScamStatus.Unknown;
                                            result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedTitle");
                                            result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedMsg");
                                        }
                                        else
                                        {
                                            // None of the four verdict flags was set; it is logged
                                            // and shown like an undetermined result.
                                            Jalvivik.Common.Logger.Instance.Error(string.Format("{0} ScanNowSync - Unknown state", _featureType), true);
                                            result.Severity = ReportSeverity.Medium;
                                            result.scamStatus = ScamStatus.Unknown;
                                            result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedTitle");
                                            result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedMsg");
                                        }
                                    }
                                    else
                                    {
                                        Jalvivik.Common.Logger.Instance.Error(string.Format("{0} ScanNowSync - Scan failed, ScamScanRetCode:{1}, Result:{2}, channelid:{3}", _featureType, scanResponse.ScamScanRetCode, scanResponse.Result, channelid), false);
                                        // scamStatus is not set on this branch, so it keeps
                                        // whatever value the new ScamScanResult started with.
                                        result.Success = false;

                                        // Each engine return code picks a severity and message:
                                        // not implemented, missing definitions, engine not ready
                                        // and unknown codes are High, the rest Medium.
                                        switch (scanResponse.ScamScanRetCode)
                                        {
                                            case ScamRetCode.ScamFailed:
                                                result.Severity = ReportSeverity.Medium;
                                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedTitle");
                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedMsg");
                                                break;
                                            case ScamRetCode.ScamNotImplemented:
                                                result.Severity = ReportSeverity.High;
                                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_NotImplementedTitle");
                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_NotImplementedMsg");
                                                break;
                                            case ScamRetCode.eInternalDllErr:
                                                result.Severity = ReportSeverity.Medium;
                                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedTitle");
                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedMsg");
                                                break;
                                            case ScamRetCode.eInternalDllNoDef:
                                                result.Severity = ReportSeverity.High;
                                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedTitle");
                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedMsg");
                                                break;
                                            case ScamRetCode.ScamFileSizeTooBig:
                                                result.Severity = ReportSeverity.Medium;
                                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_FileSizweTooBigTitle");
                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_FileSizweTooBigMsg");
                                                // Replace it with the json value we have in it
                                                MaxFileSizeConfig maxFileSizeConfig = null;
                                                if (!string.IsNullOrEmpty(json))
                                                {
                                                    try
                                                    {
                                                        maxFileSizeConfig = NewtonsoftHelper.DeserializeObject<MaxFileSizeConfig>(json);
                                                        if (maxFileSizeConfig != null && maxFileSizeConfig.MaxAllowedSizeMB > 0)
                                                        {
                                                            // The size from the json fills the token in the
                                                            // message, e.g. a MaxAllowedSizeMB of 20 shows 20.
                                                            result.Message.Text = ResourceMgr.Instance.GetTokendStringValue("JID_SCAM_FileSizweTooBigWithValueMsg", new List<string>() { maxFileSizeConfig.MaxAllowedSizeMB.ToString() });
                                                        }
                                                        else
                                                        {
                                                            Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - MaxFileSizeConfig is null or MaxAllowedSizeMB is not set, channelid:{1}", _featureType, channelid), false);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - Failed to deserialize MaxFileSizeConfig from ScanOutputJson:{1}, Error:{2}, channelid:{3}", _featureType, json, ex.Message, channelid), false);
                                                    }
                                                }
                                                break;
                                            case ScamRetCode.ScamTextSizeTooBig:
                                                result.Severity = ReportSeverity.Medium;
                                                {
                                                    // Copied text and other text get different wording,
                                                    // both here and in the size message below.
                                                    if (scanResponse.UIFileType == UIFileType.CopiedText)
                                                    {
                                                        result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_CopiedTextSizeTooBigTitle");
                                                        result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_CopiedTextSizeTooBigMsg");
                                                    }
                                                    else
                                                    {
                                                        result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_TextSizeTooBigTitle");
                                                        result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_TextSizeTooBigMsg");
                                                    }

                                                    MaxTextSizeConfig maxTextSizeConfig = null;

                                                    if (!string.IsNullOrEmpty(json))
                                                    {
                                                        try
                                                        {
                                                            maxTextSizeConfig = NewtonsoftHelper.DeserializeObject<MaxTextSizeConfig>(json);
                                                            // A missing or zero KB limit keeps the generic
                                                            // message chosen above.
                                                            if (maxTextSizeConfig != null && maxTextSizeConfig.MaxAllowedSizeKB > 0)
                                                            {
                                                                if(scanResponse.UIFileType == UIFileType.CopiedText)
                                                                {
                                                                    result.Message.Text = ResourceMgr.Instance.GetTokendStringValue("JID_SCAM_CopiedTextSizeTooBigWithValueMsg", new List<string>() { maxTextSizeConfig.MaxAllowedSizeKB.ToString() });
                                                                }
                                                                else
                                                                {
                                                                    result.Message.Text = ResourceMgr.Instance.GetTokendStringValue("JID_SCAM_TextSizeTooBigWithValueMsg", new List<string>() { maxTextSizeConfig.MaxAllowedSizeKB.ToString() });
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - MaxTextSizeConfig is null or MaxTextSizeConfig is not set, channelid:{1}", _featureType, channelid), false);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - Failed to deserialize MaxTextSizeConfig from ScanOutputJson:{1}, Error:{2}, channelid:{3}", _featureType, json, ex.Message, channelid), false);
                                                        }
                                                    }
                                                }
                                                break;
                                            case ScamRetCode.ScamTimeOut:
                                                result.Severity = ReportSeverity.Medium;
                                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanTimeOutTitle");
                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanTimeOutMsg");
                                                break;
                                            case ScamRetCode.ScamFileTypeNotSupported:
                                                result.Severity = ReportSeverity.Medium;
                                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_FileTypeNotSupportedTitle");
                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_FileTypeNotSupportedMsg");

                                                // When the reply json lists supported types, the
                                                // message becomes a header line followed by one
                                                // bullet line per type.
                                                SupportedFileTypes supportedFileTypes = null;
                                                if (!string.IsNullOrEmpty(json))
                                                {
                                                    try
                                                    {
                                                        supportedFileTypes = NewtonsoftHelper.DeserializeObject<SupportedFileTypes>(json);
                                                        if (supportedFileTypes != null)
                                                        {
                                                            if (supportedFileTypes.FileTypes?.Count > 0)
                                                            {
                                                                // Two listed types give the header, a line break,
                                                                // then " • " plus each type, each ending in \r\n.
                                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_FileTypeNotSupportedWithValuesMsg");
                                                                result.Message.Text += "\r\n";
                                                                foreach (var fileType in supportedFileTypes.FileTypes)
                                                                {
                                                                    result.Message.Text += string.Format(" • {0}{1}", fileType, "\r\n");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - SupportedFileTypes is null or empty, channelid:{1}", _featureType, channelid), false);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - SupportedFileTypes is null or empty, channelid:{1}", _featureType, channelid), false);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Jalvivik.Common.Logger.Instance.Warn(string.Format("{0} ScanNowSync - Failed to deserialize SupportedFileTypes from ScanOutputJson:{1}, Error:{2}, channelid:{3}", _featureType, json, ex.Message, channelid), false);
                                                    }
                                                }
                                                break;
                                            case ScamRetCode.eEngineNotReady:
                                                result.Severity = ReportSeverity.High;
                                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedTitle");
                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedMsg");
                                                break;
                                            case ScamRetCode.ScamCancelled:
                                                result.Severity = ReportSeverity.Medium;
                                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanCancledTitle");
                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanCancledMsg");
                                                break;
                                            default:
                                                result.Severity = ReportSeverity.High;
                                                result.Message.Title = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedTitle");
                                                result.Message.Text = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedMsg");
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception in the scan path, including the argument and packet checks
                // above, ends as the generic scan-failed packet.
                Jalvivik.Common.Logger.Instance.Fatal(string.Format("{0} ScanNowSync - Error:{1}, channelid:{2}", _featureType, ex.Message, channelid), ex, true);
                responsePacket = new ScamScanResponsePacket(requestPacket, ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedTitle"), ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedMsg"));
            }

            // Any error packet overrides whatever result was filled: Success false, severity High,
            // and its own title and text when set, else the generic scan-failed texts.
            if (responsePacket != null)
            {
                result.Success = false;
                result.Severity = ReportSeverity.High;
                result.Message.Title = !string.IsNullOrEmpty(responsePacket.ErrorTitle) ? responsePacket.ErrorTitle : ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedTitle");
                result.Message.Text = !string.IsNullOrEmpty(responsePacket.ErrorMessage) ? responsePacket.ErrorMessage : ResourceMgr.Instance.GetStringValue("JID_SCAM_ScanFailedMsg");
            }

            if (asyncAdded)
            {
                // Removes the async entry by channel id on every path that created it, including
                // timeout, stop and exceptions.
                _asyncManager.Remove(requestPacket.channelid);
            }

            // try deleting the scanned file if required
            if (deleteScanedFile && !string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try
                {
                    // Deletion runs after success, failure or timeout alike, as long as the
                    // request was entitled and asked for it and the file still exists.
                    File.Delete(filePath);
                    Jalvivik.Common.Logger.Instance.Trace(string.Format("{0} ScanNowSync - Scanned file was deleted:{1}, channelid:{2}", _featureType, filePath, channelid));
                }
                catch(Exception ex)
                {
                    // A failed delete is only logged; the returned result is unchanged.
                    Jalvivik.Common.Logger.Instance.Error(string.Format("{0} ScanNowSync - Failed to delete scanned file:{1}, Error:{2}, channelid:{3}", _featureType, filePath, ex.Message, channelid), ex, true);
                }
            }

            // telemetry start
            EventsMgr2.PushProductEvents(
                _productType,
                EventComponentID.Application,
                EventFeatureID.Scam,
                eventTags,
                false); // to not push the cloud event at this time
            // telemetry end
            string resultJson = NewtonsoftHelper.SerializesObject(result);
            // The logged json is the same text that goes back in the report line.
            Jalvivik.Common.Logger.Instance.Trace(string.Format("{0} ScanNowSync - Final Scan result json:{1}, channelid:{2}", _featureType, resultJson, channelid));

            // The scan result travels as its json in the report line's text.
            return new ReportLineEx { ResultOk = result.Success, Text = resultJson };
        }

        /// <summary>
        /// Scam checks are on demand only (ScanNowSync, one item at a time, answered by the engine):
        /// there is no protection switch, schedule, policy, update or quarantine for this feature.
        /// </summary>
        public override bool OnSettingsChange()
        {
            return true;
        }

        /// <summary>
        /// No properties are kept for this feature, so the refresh flag has no effect.
        /// </summary>
        public override string GetProperties(bool refresh)
        {
            return string.Empty;
        }

        /// <summary>
        /// Fixed values regardless of any scan: protection status On, secured protection status
        /// Off.
        /// </summary>
        public override string GetProtectionStatus()
        {
            return Protection.On;
        }

        public override string GetSecuredProtectionStatus()
        {
            return Protection.Off;
        }

        public override DateTime GetLastSecureTime()
        {
            return DateTime.MinValue;
        }

        public override DateTime GetLastUpdateTime()
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// The requested policy names are ignored; the list is always empty, and SetPolicies below
        /// always reports false.
        /// </summary>
        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            return new List<string>();
        }

        public override bool SetPolicies(List<string> policies)
        {
            return false;
        }

        /// <summary>
        /// IsSecured never lists an item, so there is nothing to fix.
        /// </summary>
        public override bool SecureNow()
        {
            return true;
        }

        /// <summary>
        /// The timeout is ignored and false is returned.
        /// </summary>
        public override bool Snooze(int millsecondsTimeout)
        {
            return false;
        }

        /// <summary>
        /// Callers get null for every type and data value.
        /// </summary>
        public override object GetTelemetryStatistics(string type, string data)
        {
            return null;
        }

        /// <summary>
        /// From here on, each entry point throws NotSupportedException except DeleteInSecuredItems,
        /// which handles stored scan reports only.
        /// </summary>
        public override bool Install(string channelid, out string errorMsg)
        {
            errorMsg = string.Empty;
            throw new NotSupportedException();
        }

        public override bool UnInstall()
        {
            throw new NotSupportedException();
        }

        public override bool Configure(string data)
        {
            throw new NotSupportedException();
        }

        public override bool SetProtectionStatus(string status)
        {
            throw new NotSupportedException();
        }

        public override bool ExecuteRemediationCommand(string channelid, RemediationCommand command)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only the synchronous ScanNowSync runs a scam check; this asynchronous entry point
        /// throws.
        /// </summary>
        public override bool ScanNow(string channelid, string data)
        {
            throw new NotSupportedException();
        }

        public override bool SetScanActions(string channelid, string data)
        {
            throw new NotSupportedException();
        }

        public override bool CancelScanNow(string channelid)
        {
            throw new NotSupportedException();
        }

        public override bool SuspendScanNow(string channelid)
        {
            throw new NotSupportedException();
        }

        public override bool ResumeScanNow(string channelid)
        {
            throw new NotSupportedException();
        }

        public override bool UpdateNow(string channelid, bool manualUpdate)
        {
            throw new NotSupportedException();
        }

        public override bool CancelUpdateNow(string channelid)
        {
            throw new NotSupportedException();
        }

        public override List<string> GetHistoryRecords(string data)
        {
            throw new NotSupportedException();
        }

        public override List<string> GetScanDetectionReport(string detectionID, string caller)
        {
            throw new NotSupportedException();
        }

        public override List<string> GetInSecuredItems(string data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The scam feature keeps no quarantine; its deletable items are the stored scan reports,
        /// which the console asks for with the "ScanReport" data tag.
        /// </summary>
        public override bool DeleteInSecuredItems(List<string> ids, string data)
        {
            // Any data tag other than "ScanReport", or a null id list, is rejected by throwing.
            if (data != "ScanReport" || ids == null)
                throw new NotSupportedException();

            // Each id is deleted even after a failure; the result is false if any delete failed,
            // and true for an empty list.
            bool deleted = true;
            foreach (var id in ids)
            {
                deleted &= ScamDAL.DeleteScanReport(id);
            }
            return deleted;
        }

        public override bool RestoreInSecuredItems(List<string> ids, string data)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
