/*
 * Reads tune-up and vulnerability activity from the Events table of the tune-up database and
 * returns it as JSON strings or totals. Rows are split by Subtype: the two vulnerability subtypes
 * feed the Vulnerability methods, and every other subtype feeds the tune-up ones. Report methods
 * take a day count as text, treat 0 as GlobalVar.ROIPeriod, and bind now minus that many days, as
 * time_t, to @time. The quick reports then sum Val, while the full reports build one history item
 * per row from its stored packet JSON. GetScanReport looks up a single packet by channel ID, and
 * the ROI methods pass their SUM queries to CommonDAL.GetROI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.ObjectModule;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Reports;
using Jalvivik.ObjectModule.Reports.Tuneup;
using Jalvivik.ObjectModule.Tuneup;

namespace Jalvivik.DAL
{
    public class TuneupDAL
    {
        private static string TUNEUP_SQL_SCAN_DETECT_EVENTS = "SELECT SUM(Val) as maxCount from Events where Subtype = '" + Jalvivik.ObjectModule.Protocol.Tuneup.TuneupScan + "' And [Time] >= @time And Val != '0'";

        private static string TUNEUP_SQL_CLEAN_DETECT_EVENTS = "SELECT SUM(Val) as maxCount from Events where Subtype = '" + Jalvivik.ObjectModule.Protocol.Tuneup.TuneupClean + "' And [Time] >= @time And Val != '0'";

        // vulnerability
        private static string TUNEUP_SQL_VulnerabilityScan_DETECT_EVENTS = "SELECT SUM(Val) as maxCount from Events where Subtype = '" + Jalvivik.ObjectModule.Protocol.Tuneup.subTypeVulnerabilityScan + "' And [Time] >= @time And Val != '0'";

        private static string TUNEUP_SQL_VulnerabilityScan_CLEAN_EVENTS = "SELECT SUM(Val) as maxCount from Events where Subtype = '" + Jalvivik.ObjectModule.Protocol.Tuneup.subTypeVulnerabilityClean + "' And [Time] >= @time And Val != '0'";

        /// <summary>
        /// Every subtype other than the two vulnerability ones lands in the tune-up history,
        /// including ones TuneupScanMode cannot parse, which GetFullReport then skips. Column order
        /// matters: callers read Subtype at index 1, Val at 4 and RowJsonData at 5.
        /// </summary>
        private static string TUNEUP_GET_HISTORY_ITEMS = "SELECT Type, Subtype, ID, Time, Val, RowJsonData from Events " + 
                                                                @"where [Time] >= @time AND Subtype != '" + Jalvivik.ObjectModule.Protocol.Tuneup.subTypeVulnerabilityClean + @"' AND Subtype != '" + Jalvivik.ObjectModule.Protocol.Tuneup.subTypeVulnerabilityScan + @"'";

        private static string TUNEUP_GET_VulnerabilityHISTORY_ITEMS = "SELECT Type, Subtype, ID, Time, Val, RowJsonData from Events " +
                                                               @"where [Time] >= @time AND (Subtype = '" + Jalvivik.ObjectModule.Protocol.Tuneup.subTypeVulnerabilityClean + @"' OR Subtype = '" + Jalvivik.ObjectModule.Protocol.Tuneup.subTypeVulnerabilityScan + @"')";

        /// <summary>
        /// Matches on the ID column; GetScanReport reads only the first matching row.
        /// </summary>
        private static string TUNEUP_GET_SCAN_REPORT = "SELECT Type, Subtype, ID, Time, Val, RowJsonData from Events " +
                                                               @"where ID = @channelid";

        /// <summary>
        /// Same sums as the quick-report queries but with the column named Total. Each is handed to
        /// CommonDAL.GetROI together with a day count.
        /// </summary>
        private static string TUNEUP_GET_ROI_REPORTED = "SELECT SUM(Val) as Total from Events where Val != '0' AND [Time] >= @time AND Subtype = '" + Jalvivik.ObjectModule.Protocol.Tuneup.TuneupScan + "'";

        private static string TUNEUP_GET_ROI_FIXED = "SELECT SUM(Val) as Total from Events where Val != '0' AND [Time] >= @time AND Subtype = '" + Jalvivik.ObjectModule.Protocol.Tuneup.TuneupClean + "'";

        private static string TUNEUP_GET__VulnerabilityROI_REPORTED = "SELECT SUM(Val) as Total from Events where Val != '0' AND [Time] >= @time AND Subtype = '" + Jalvivik.ObjectModule.Protocol.Tuneup.subTypeVulnerabilityScan + "'";

        private static string TUNEUP_GET__VulnerabilityROI_FIXED = "SELECT SUM(Val) as Total from Events where Val != '0' AND [Time] >= @time AND Subtype = '" + Jalvivik.ObjectModule.Protocol.Tuneup.subTypeVulnerabilityClean + "'";

        /// <summary>
        /// Builds two JSON-serialised TuneupQuickReportItem entries: first issues reported by
        /// vulnerability scans, then issues fixed by vulnerability cleans, each summed over the
        /// period. A data value that is not an integer (null, empty, "7d") is logged and yields an
        /// empty list. "0" means GlobalVar.ROIPeriod days.
        /// </summary>
        public static List<string> GetVulnerabilityQuickReport(string data)
        {
            try
            {
                int days = 0;
                try
                {
                    days = int.Parse(data);
                }
                catch (Exception eX)
                {
                    Logger.Instance.Error("TuneupDal GetQuickReport Error -" + eX.Message);
                    return new List<string>();
                }

                if (days == 0)
                {
                    // If GlobalVar.ROIPeriod cannot be converted, the exception reaches the outer
                    // catch and an empty list is returned.
                    days = System.Convert.ToInt32(GlobalVar.ROIPeriod);
                }

                // prepare result
                List<TuneupQuickReportItem> report = new List<TuneupQuickReportItem>();


                // get reported and fixed issue counts
                int ct = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-days));

                // Example: with data "7" the cutoff is now minus seven days as time_t, and both
                // sums count only events at or after it. A negative count moves the cutoff into
                // the future, so both sums find nothing.
                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
                paramList.Add(new KeyValuePair<string, string>("@time", ct.ToString()));

                System.Data.DataTable dtDetected = CommonDAL.GetDataBaseTable(CommonDAL.TuneupDataBaseFilePath, TUNEUP_SQL_VulnerabilityScan_DETECT_EVENTS, paramList);
                // Both queries share the one parameter list and so bind the same cutoff.
                System.Data.DataTable dtQuarantined = CommonDAL.GetDataBaseTable(CommonDAL.TuneupDataBaseFilePath, TUNEUP_SQL_VulnerabilityScan_CLEAN_EVENTS, paramList);

                long lDetectCount = 0;
                try
                {
                    // SUM over no rows gives DBNull, which Convert.ToInt64 rejects. That case, a
                    // null table and a missing row all land in the catch and count as 0.
                    lDetectCount = Convert.ToInt64(dtDetected.Rows[0][0]);
                }
                catch (Exception)
                {
                    lDetectCount = 0;
                }
                // Exactly 1 selects the singular resource text; 0 and every other count use the
                // plural one.
                report.Add(new TuneupQuickReportItem { TotalItems = lDetectCount, Description = (lDetectCount == 1) ? ResourceMgr.Instance.GetValue("JID_VulnerabilityScanIssueReported") : ResourceMgr.Instance.GetValue("JID_VulnerabilityScanIssuesReported") });

                try
                {
                    // The same variable is reused for the fixed count, which gets the same
                    // fallback to 0.
                    lDetectCount = Convert.ToInt64(dtQuarantined.Rows[0][0]);
                }
                catch (Exception)
                {
                    lDetectCount = 0;
                }
                report.Add(new TuneupQuickReportItem { TotalItems = lDetectCount, Description = (lDetectCount == 1) ? ResourceMgr.Instance.GetValue("JID_VulnerabilityScanIssueFixed") : ResourceMgr.Instance.GetValue("JID_VulnerabilityScanIssuesFixed") });


                // return result
                return report.ConvertAll<string>(x => NewtonsoftHelper.SerializesObject(x));
            }
            catch (Exception eX)
            {
                Logger.Instance.Error("TuneupDal.GetVulnerabilityQuickReport Error - " + eX.Message);
            }
            return new List<string>();
        }

        /// <summary>
        /// Builds one history item per vulnerability scan or clean event in the period and returns
        /// them as JSON, newest DetectionTime first. Unlike the quick report, a bad data value is
        /// thrown to the outer catch, logged, and turned into an empty list. Each item also carries
        /// the packet's up-to-date total.
        /// </summary>
        public static List<string> GetVulnerabilityFullReport(string data)
        {
            List<Reporter.HistoryItem> list1 = new List<Reporter.HistoryItem>();

            // One packet object is reused for every row, so it is reset before each parse.
            TuneupScanResponsePacket tsrp = new TuneupScanResponsePacket();
            
            
            try
            {
                
                
                int days = 0;
                try
                {
                    days = int.Parse(data);
                }
                catch (Exception eX)
                {
                    // Rethrown with the bad text in the message so the outer catch logs what was
                    // passed.
                    throw new System.InvalidOperationException("Tuneup GetVulnerabilityFullReport Parse " + data + " Error: " + eX.Message);
                }

                if (days == 0)
                {
                    days = System.Convert.ToInt32(GlobalVar.ROIPeriod);
                }

                int ct = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-days));

                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
                paramList.Add(new KeyValuePair<string, string>("@time", ct.ToString()));

                System.Data.DataTable dt = CommonDAL.GetDataBaseTable(CommonDAL.TuneupDataBaseFilePath, TUNEUP_GET_VulnerabilityHISTORY_ITEMS, paramList);
                Reporter.HistoryItem hi = null;

                // A row that fails anywhere inside the loop is logged and left out; the remaining
                // rows still appear.
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    try
                    {
                        hi = new Reporter.HistoryItem();

                        tsrp.Reset();
                        // Index 5 is RowJsonData and index 1 is Subtype, following the SELECT's
                        // column order.
                        tsrp.GetPacket(row[5].ToString());

                        // Both sides are lowercased, so the comparison ignores case. Any row that
                        // is not the scan subtype is treated as a clean.
                        bool bIsVulnerabilityScan = row[1].ToString().ToLower() == Jalvivik.ObjectModule.Protocol.Tuneup.subTypeVulnerabilityScan.ToLower();

                        // ScanType 0 means on demand. When the key is absent, the default 2
                        // selects the scheduled wording, as any non-zero value does.
                        if (tsrp.GetIntValue("ScanType", 2) == 0)
                        {
                            hi.Producer = bIsVulnerabilityScan ? ResourceMgr.Instance.GetValue("JID_OnDemandVulnerabilityScan") : ResourceMgr.Instance.GetValue("JID_OnDemandVulnerabilityClean");
                        }
                        else
                        {
                            hi.Producer = bIsVulnerabilityScan ? ResourceMgr.Instance.GetValue("JID_ScheduledVulnerabilityScan") : ResourceMgr.Instance.GetValue("JID_ScheduledVulnerabilityClean");
                        }

                        hi.ChannelID = tsrp.channelid;
                        // CreationTime is read as a time_t, defaulting to 0 when absent.
                        hi.DetectionTime = CommonHelper.TimeTToDateTime(tsrp.GetIntValue("CreationTime", 0), false);
                        Reporter.GetTimeAgoDescription(hi.DetectionTime, hi);

                        try
                        {
                            // Val at index 4 is the issue count. If it cannot be converted, the
                            // item keeps whatever count it was created with and is still added.
                            hi.DetectedCount = Convert.ToInt32(row[4]);
                        }
                        catch (Exception)
                        {
                        }

                        if (bIsVulnerabilityScan)
                        {
                            if (hi.DetectedCount == 1)
                            {
                                hi.ActivityDescription = string.Format(ResourceMgr.Instance.GetValue("JID_VulnerabilityIssueReportedNoProducer"), hi.DetectedCount);
                            }
                            else
                            {
                                hi.ActivityDescription = string.Format(ResourceMgr.Instance.GetValue("JID_VulnerabilityIssuesReportedNoProducer"), hi.DetectedCount);
                            }
                        }
                        else
                        {
                            if (hi.DetectedCount == 1)
                            {
                                hi.ActivityDescription = string.Format(ResourceMgr.Instance.GetValue("JID_VulnerabilityIssueFixedNoProducer"), hi.DetectedCount);
                            }
                            else
                            {
                                hi.ActivityDescription = string.Format(ResourceMgr.Instance.GetValue("JID_VulnerabilityIssuesFixedNoProducer"), hi.DetectedCount);
                            }
                        }

                        // Only this report reads TotalUpToDate, which is why its rows are parsed
                        // as TuneupScanResponsePacket.
                        hi.UpToDateCount = tsrp.TotalUpToDate;

                        list1.Add(hi);
                    }
                    catch (Exception eX)
                    {
                        Logger.Instance.Error("Error -" + eX.Message);
                    }
                }
                // ToList and ConvertAll build new lists, so clearing list1 in the finally block
                // leaves the returned strings intact.
                return list1.OrderByDescending(o => o.DetectionTime).ToList().ConvertAll<string>(x => NewtonsoftHelper.SerializesObject(x));

            }
            catch (Exception eX)
            {
                Logger.Instance.Error("Tuneup GetVulnerabilityFullReport Error -" + eX.Message);
            }
            finally
            {
                // Runs after the return value has been built, on success and on failure alike.
                if (list1 != null)
                {
                    list1.Clear();
                    list1 = null;
                }
                if (tsrp != null)
                {
                    tsrp.Reset();
                    tsrp = null;
                }
            }
            return new List<string>();
        }

        /// <summary>
        /// Same steps and fallbacks as GetVulnerabilityQuickReport, but it sums the tune-up scan
        /// and clean subtypes and uses the tune-up resource texts.
        /// </summary>
        public static List<string> GetQuickReport(string data)
        {
            try
            {
                int days = 0;
                try
                {
                    days = int.Parse(data);
                }
                catch (Exception eX)
                {
                    Logger.Instance.Error("TuneupDal GetQuickReport Error -" + eX.Message);
                    return new List<string>();
                }

                if (days == 0)
                {
                    days = System.Convert.ToInt32(GlobalVar.ROIPeriod);
                }

                // prepare result
                List<TuneupQuickReportItem> report = new List<TuneupQuickReportItem>();


                // get reported and fixed issue counts
                int ct = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-days));

                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
                paramList.Add(new KeyValuePair<string, string>("@time", ct.ToString()));

                System.Data.DataTable dtDetected = CommonDAL.GetDataBaseTable(CommonDAL.TuneupDataBaseFilePath, TUNEUP_SQL_SCAN_DETECT_EVENTS, paramList);
                System.Data.DataTable dtQuarantined = CommonDAL.GetDataBaseTable(CommonDAL.TuneupDataBaseFilePath, TUNEUP_SQL_CLEAN_DETECT_EVENTS, paramList);

                long lDetectCount = 0;
                try
                {
                    lDetectCount = Convert.ToInt64(dtDetected.Rows[0][0]);
                }
                catch (Exception)
                {
                    lDetectCount = 0;
                }
                report.Add(new TuneupQuickReportItem { TotalItems = lDetectCount, Description = (lDetectCount == 1) ? ResourceMgr.Instance.GetValue("JID_TuneupIssueReported") : ResourceMgr.Instance.GetValue("JID_TuneupIssuesReported") });

                try
                {
                    lDetectCount = Convert.ToInt64(dtQuarantined.Rows[0][0]);
                }
                catch (Exception)
                {
                    lDetectCount = 0;
                }
                report.Add(new TuneupQuickReportItem { TotalItems = lDetectCount, Description = (lDetectCount == 1) ? ResourceMgr.Instance.GetValue("JID_TuneupIssueFixed") : ResourceMgr.Instance.GetValue("JID_TuneupIssuesFixed") });


                // return result
                return report.ConvertAll<string>(x => NewtonsoftHelper.SerializesObject(x));
            }
            catch (Exception eX)
            {
                Logger.Instance.Error("TuneupDal.GetQuickReport Error - " + eX.Message);
            }
            return new List<string>();
        }

        /// <summary>
        /// Tune-up counterpart of GetVulnerabilityFullReport, with the same period handling,
        /// per-row error handling, ordering and cleanup. It reads packets as GenericPacket, decides
        /// scan versus cleanup by parsing Subtype into TuneupScanMode, and sets no up-to-date
        /// count.
        /// </summary>
        public static List<string> GetFullReport(string data)
        {
            List<Reporter.HistoryItem> list1 = new List<Reporter.HistoryItem>();

            GenericPacket packet = new GenericPacket();

            try
            {
                int days = 0;
                try
                {
                    days = int.Parse(data);
                }
                catch (Exception eX)
                {
                    throw new System.InvalidOperationException("Tuneup GetFullReport Parse " + data + " Error: " + eX.Message);
                }

                if (days == 0)
                {
                    days = System.Convert.ToInt32(GlobalVar.ROIPeriod);
                }

                int ct = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-days));

                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
                paramList.Add(new KeyValuePair<string, string>("@time", ct.ToString()));

                System.Data.DataTable dt = CommonDAL.GetDataBaseTable(CommonDAL.TuneupDataBaseFilePath, TUNEUP_GET_HISTORY_ITEMS, paramList);
                Reporter.HistoryItem hi = null;


                // Holds the mode of the current row. It is reassigned for every row before use.
                TuneupScanMode tsm = TuneupScanMode.Scan;

                foreach (System.Data.DataRow row in dt.Rows)
                {
                    try
                    {
                        hi = new Reporter.HistoryItem();

                        packet.Reset();
                        packet.GetPacket(row[5].ToString());

                        // Enum.Parse needs Subtype to match a TuneupScanMode member name exactly,
                        // case included; any other subtype throws here and the row is skipped.
                        // Every mode except Scan is described as a cleanup.
                        tsm = (TuneupScanMode)Enum.Parse(typeof(TuneupScanMode), row[1].ToString());




                        // 0 means on demand; a missing ScanType defaults to 2 and reads as
                        // scheduled.
                        if (packet.GetIntValue("ScanType", 2) == 0)
                        {
                            hi.Producer = tsm == TuneupScanMode.Scan ? ResourceMgr.Instance.GetValue("JID_TuneupOnDemandScan") : ResourceMgr.Instance.GetValue("JID_TuneupOnDemandCleanup");
                        }
                        else
                        {
                            hi.Producer = tsm == TuneupScanMode.Scan ? ResourceMgr.Instance.GetValue("JID_TuneupScanScheduledScan") : ResourceMgr.Instance.GetValue("JID_TuneupScheduledCleanup");
                        }

                        hi.ChannelID = packet.channelid;
                        hi.DetectionTime = CommonHelper.TimeTToDateTime(packet.GetIntValue("CreationTime", 0), false);
                        Reporter.GetTimeAgoDescription(hi.DetectionTime, hi);

                        try
                        {
                            // Val at index 4 is the count; a value that cannot be converted leaves
                            // the item's count unchanged.
                            hi.DetectedCount = Convert.ToInt32(row[4]);
                        }
                        catch (Exception)
                        {
                        }

                        if (tsm == TuneupScanMode.Scan)
                        {
                            if (hi.DetectedCount == 1)
                            {
                                hi.ActivityDescription = String.Format(ResourceMgr.Instance.GetValue("JID_TuneupIssueReportedNoProducer"), hi.DetectedCount);
                            }
                            else
                            {
                                hi.ActivityDescription = String.Format(ResourceMgr.Instance.GetValue("JID_TuneupIssuesReportedNoProducer"), hi.DetectedCount);
                            }
                        }
                        else
                        {
                            if (hi.DetectedCount == 1)
                            {
                                hi.ActivityDescription = String.Format(ResourceMgr.Instance.GetValue("JID_TuneupIssueFixedNoProducer"), hi.DetectedCount);
                            }
                            else
                            {
                                hi.ActivityDescription = String.Format(ResourceMgr.Instance.GetValue("JID_TuneupIssuesFixedNoProducer"), hi.DetectedCount);
                            }
                        }

                        list1.Add(hi);
                    }
                    catch (Exception eX)
                    {
                        Logger.Instance.Error("Error -" + eX.Message);
                    }
                }
                // Newest first; the serialised strings live in new lists that the cleanup below
                // does not touch.
                return list1.OrderByDescending(o => o.DetectionTime).ToList().ConvertAll<string>(x => NewtonsoftHelper.SerializesObject(x));

            }
            catch (Exception eX)
            {
                Logger.Instance.Error("Tuneup GetFullReport Error - " + eX.Message);
            }
            finally
            {
                if (list1 != null)
                {
                    list1.Clear();
                    list1 = null;
                }
                if (packet != null)
                {
                    packet.Reset();
                    packet = null;
                }
            }
            return new List<string>();
        }

        /// <summary>
        /// Returns a list holding one JSON TuneupScanReport for the event whose ID equals
        /// channelid. The report contains the scan mode, statistics deserialised from the packet's
        /// ScanStats JSON, and a detailed report from TuneupReporter. If nothing is found or any
        /// step fails, the error is logged with the channel ID and the list stays empty.
        /// </summary>
        public static List<string> GetScanReport(string channelid)
        {
            List<string> list = new List<string>();

            TuneupScanResponsePacket packet = new TuneupScanResponsePacket();
            TuneupScanReport tsr = new TuneupScanReport();
            try
            {
                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
                paramList.Add(new KeyValuePair<string, string>("@channelid", channelid));

                System.Data.DataTable dt = CommonDAL.GetDataBaseTable(CommonDAL.TuneupDataBaseFilePath, TUNEUP_GET_SCAN_REPORT, paramList);
                // A null table is turned into an exception so it is logged like other failures. An
                // empty table fails at Rows[0] and is logged the same way.
                if (dt == null)
                {
                    throw new System.InvalidOperationException("Empty DataTable returned");
                }


                // Only the first matching row is read; column 5 is RowJsonData.
                packet.GetPacket(dt.Rows[0][5].ToString());

                tsr.Mode = packet.ScanMode;

                // A missing ScanStats key passes an empty string to the deserialiser.
                tsr.Stats = NewtonsoftHelper.DeserializeObject<ScanStatistics>(packet.GetValue("ScanStats", string.Empty), true, false);

                tsr.DetailedReport = null;

                tsr.DetailedReport = new Jalvivik.ObjectModule.Reports.Tuneup.TuneupReporter().GenerateScanReport(packet);

                list.Add(NewtonsoftHelper.SerializesObject(tsr));
            }
            catch (Exception eX)
            {
                Logger.Instance.Error("Tuneup GetScanReport Error, channelid:" + channelid + ", Error:" + eX.Message);
            }
            finally
            {
                if (packet != null)
                {
                    packet.Reset();
                    packet = null;
                }
            }

            return list;
        }

        /// <summary>
        /// Sums non-zero Val over tune-up scan events using CommonDAL.GetROI and the given day
        /// count. The three methods below differ only in which subtype query they pass.
        /// </summary>
        public static long GetROIReported(long lastDays)
        {
            return CommonDAL.GetROI(CommonDAL.TuneupDataBaseFilePath, TUNEUP_GET_ROI_REPORTED, lastDays);
        }

        public static long GetROIFixed(long lastDays)
        {
            return CommonDAL.GetROI(CommonDAL.TuneupDataBaseFilePath, TUNEUP_GET_ROI_FIXED, lastDays);
        }

        public static long GetVulnerabilityROIReported(long lastDays)
        {
            return CommonDAL.GetROI(CommonDAL.TuneupDataBaseFilePath, TUNEUP_GET__VulnerabilityROI_REPORTED, lastDays);
        }

        public static long GetVulnerabilityROIFixed(long lastDays)
        {
            return CommonDAL.GetROI(CommonDAL.TuneupDataBaseFilePath, TUNEUP_GET__VulnerabilityROI_FIXED, lastDays);
        }

    }
}
