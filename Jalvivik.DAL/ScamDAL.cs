/*
 * Builds scam-scan reports from the Events table of the scam database and deletes entries from it.
 * Each public method takes one string (a JSON report filter, a channel id or a report id) and runs
 * one parameterized query through CommonDAL against CommonDAL.ScamDataBaseFilePath. The report
 * methods return a one-element list holding a JSON-serialized report object, and the delete method
 * returns a bool. Both filtered reports use the same time window: rows whose Time is at or after
 * now minus LastDays days, or minus GlobalVar.ROIPeriod days when LastDays is zero or negative.
 * GetFullReport calls GetQuickReport when no filter flag is set, and every public method logs
 * errors and returns an empty, zeroed or false result instead of throwing.
 */
using Microsoft.Data.Sqlite;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Jalvivik.DAL
{
    /// <summary>
    /// Holds no instance state: every member is static, and the only class-level data is the SQL
    /// text, so calls share nothing but these strings.
    /// </summary>
    public class ScamDAL
    {
        private static string QuickReportSQL = "SELECT " +
                                                "SUM(CASE WHEN Subtype = '" + Protocol.Scam.SubTypeUnknownScanResponse + "' THEN 1 ELSE 0 END) AS Sum1," +
                                                "SUM(CASE WHEN Subtype = '" + Protocol.Scam.SubTypeSafeScanResponse + "' THEN 1 ELSE 0 END) AS Sum2," +
                                                "SUM(CASE WHEN Subtype = '" + Protocol.Scam.SubTypePotentialScamScanResponse + "' THEN 1 ELSE 0 END) AS Sum3," +
                                                "SUM(CASE WHEN Subtype = '" + Protocol.Scam.SubTypeScamScanResponse + "' THEN 1 ELSE 0 END) AS Sum4 " +
                                                "FROM Events where[Time] >= @time";

        /// <summary>
        /// GetFullReport reads columns by index, row[1] as the subtype and row[5] as the packet
        /// JSON, so the column order here must stay as it is.
        /// </summary>
        private static string FullReportSQL = "SELECT Type, Subtype, ID, Time, Val, RowJsonData from Events where [Time] >= @time";
        /// <summary>
        /// Selects by ID, which GetScanReport fills with a channel id. Only the first returned row
        /// is used.
        /// </summary>
        private static string ScanReportSQL = "SELECT RowJsonData from Events where ID = @channelid";
        /// <summary>
        /// Removes every row with the given ID, not just one, so DeleteScanReport's count can be
        /// above 1.
        /// </summary>
        private static string ScamDeleteScanReportSQL = "DELETE FROM [Events] WHERE [ID] = @id";


        /// <summary>
        /// Turns the filter flags into a comma-separated list of single-quoted subtype constants,
        /// in the fixed order unknown, safe, potential scam, scam. For example, Safe and Scam set
        /// gives the safe constant in quotes, a comma, then the scam constant in quotes. The
        /// exception fallback returns a whole equality condition text rather than a bare list, so
        /// the two results have different shapes.
        /// </summary>
        private static string _getINPredict(Jalvivik.ObjectModule.ScamDetector.ScanResultFilter filter)
        {
            try
            {
                var incList = new List<string>();
                if (filter.Unknown)
                {
                    incList.Add(Protocol.Scam.SubTypeUnknownScanResponse);
                }
                if (filter.Safe)
                {
                    incList.Add(Protocol.Scam.SubTypeSafeScanResponse);
                }
                if (filter.PotentialScam)
                {
                    incList.Add(Protocol.Scam.SubTypePotentialScamScanResponse);
                }
                if (filter.Scam)
                {
                    incList.Add(Protocol.Scam.SubTypeScamScanResponse);
                }
                // With no flag set, the literal Nothing is used so the returned list is never
                // empty.
                if (incList.Count == 0)
                {
                    incList.Add("Nothing");
                }
                string predStr = "";
                foreach (var item in incList)
                {
                    // A comma goes before every item except the first, so one item yields just
                    // that quoted value with no separator.
                    if (predStr != "")
                    {
                        predStr += ",";
                    }
                    predStr = predStr + "'" + item + "'";
                }

                return predStr;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ScamDAL _getINPredict Error: " + ex.Message, ex, true);
            }
            return "Subtype" + " = 'Nothing'";
        }

        /// <summary>
        /// Takes the JSON of a ScamReportFilter and returns a single string: the JSON of a list
        /// with exactly one ScamQuickReport. On every path (no flags, success or exception) that
        /// list holds one element, which GetFullReport depends on when it reads ElementAt(0).
        /// </summary>
        public static List<string> GetQuickReport(string data)
        {
            List<ObjectModule.ScamDetector.ScamQuickReport> scamQuickReports = new List<ObjectModule.ScamDetector.ScamQuickReport>();

            ObjectModule.ScamDetector.ScamReportFilter request;
            int scanTime;
            List<KeyValuePair<string, string>> paramList;
            DataTable dTable;
            try
            {
                request = NewtonsoftHelper.DeserializeObject<ObjectModule.ScamDetector.ScamReportFilter>(data, showLog: true, skipException: false);
                // When all four flags are false, the method skips the query and returns zero
                // counts. GetFullReport works around this by calling it with every flag set.
                if (!(request.scanResultFilter.Unknown || request.scanResultFilter.Safe || request.scanResultFilter.PotentialScam || request.scanResultFilter.Scam))
                {
                    Logger.Instance.Warn("ScamDAL GetQuickReport - No valid scan result filters applied.", true);
                    scamQuickReports.Add(new ObjectModule.ScamDetector.ScamQuickReport()
                    {
                        TotalUnknown = 0,
                        TotalSafe = 0,
                        TotalPotentialScam = 0,
                        TotalScam = 0
                    });
                    return new List<string>() { NewtonsoftHelper.SerializesObject(scamQuickReports) };
                }

                // Works out the cutoff as a time_t value. For example, LastDays 7 gives now minus
                // 7 days, while LastDays 0 or -3 both fall back to GlobalVar.ROIPeriod days back.
                scanTime = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(request.LastDays <= 0 ? -GlobalVar.ROIPeriod : -request.LastDays));
                paramList = new List<KeyValuePair<string, string>>();
                // The cutoff is passed as its decimal string, the form CommonDAL's parameter list
                // accepts.
                paramList.Add(new KeyValuePair<string, string>("@time", scanTime.ToString()));
                dTable = CommonDAL.GetDataBaseTable(CommonDAL.ScamDataBaseFilePath, QuickReportSQL, paramList);
                // The aggregate query returns one row, and its columns are mapped by position to
                // the four totals. The flags only decide whether to query; once the query runs,
                // all four subtypes are counted whichever flags are set.
                scamQuickReports.Add(new ObjectModule.ScamDetector.ScamQuickReport()
                {
                    TotalUnknown = Convert.ToInt32(dTable.Rows[0][0]),
                    TotalSafe = Convert.ToInt32(dTable.Rows[0][1]),
                    TotalPotentialScam = Convert.ToInt32(dTable.Rows[0][2]),
                    TotalScam = Convert.ToInt32(dTable.Rows[0][3])
                });
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Scam GetQuickReport - Error: " + ex.Message, ex, true);
                // Any failure, including a bad JSON input or a missing row, produces a report with
                // all totals zero rather than an error to the caller.
                scamQuickReports.Add(new ObjectModule.ScamDetector.ScamQuickReport()
                {
                    TotalUnknown = 0,
                    TotalSafe = 0,
                    TotalPotentialScam = 0,
                    TotalScam = 0
                });
            }
            return new List<string>
            {
                NewtonsoftHelper.SerializesObject(scamQuickReports)
            };
        }

        /// <summary>
        /// Returns the JSON of a ScamFullReport: per-subtype totals plus report lines for the
        /// subtypes selected in the filter, newest first. Every row with one of the four known
        /// subtypes is counted before the filter check. The totals therefore cover all kinds in the
        /// window, while reportLines holds only the selected kinds.
        /// </summary>
        public static List<string> GetFullReport(string data)
        {
            var report = new ObjectModule.ScamDetector.ScamFullReport();
            var tmpItem = new ReportLineScam();
            var classname = "ScamDal";
            // A single packet object is reused for every row, and Reset runs before each GetPacket
            // so fields from the previous row don't leak into the next.
            var scanResponse = new ObjectModule.ScamScanResponsePacket();
            ObjectModule.ScamDetector.ScamReportFilter request;
            int scanTime;
            List<KeyValuePair<string, string>> paramList;
            string fullReportSQL;

            DataTable dTable;
            string subType;

            try
            {
                request = NewtonsoftHelper.DeserializeObject<ObjectModule.ScamDetector.ScamReportFilter>(data, showLog: true, skipException: false);
                if (!(request.scanResultFilter.Unknown || request.scanResultFilter.Safe || request.scanResultFilter.PotentialScam || request.scanResultFilter.Scam))
                {
                    // No flags set: the method asks GetQuickReport for all four subtypes over the
                    // same LastDays, then deserializes its string back and takes the single
                    // report. The result carries totals and no lines.
                    var quickReportResult = NewtonsoftHelper.DeserializeObject<List<ObjectModule.ScamDetector.ScamQuickReport>>(GetQuickReport(NewtonsoftHelper.SerializesObject(new ObjectModule.ScamDetector.ScamReportFilter
                    {
                        LastDays = request.LastDays,
                        scanResultFilter = new ObjectModule.ScamDetector.ScanResultFilter()
                        {
                            Unknown = true,
                            Safe = true,
                            PotentialScam = true,
                            Scam = true
                        }
                    })).ElementAt(0), showLog: true, skipException: false);
                    report.scamQuickReport = quickReportResult.ElementAt(0);
                    return new List<string> { NewtonsoftHelper.SerializesObject(report) };
                }

                scanTime = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(request.LastDays <= 0 ? -GlobalVar.ROIPeriod : -request.LastDays));
                paramList = new List<KeyValuePair<string, string>>();
                paramList.Add(new KeyValuePair<string, string>("@time", scanTime.ToString()));
                fullReportSQL = FullReportSQL;
                dTable = CommonDAL.GetDataBaseTable(CommonDAL.ScamDataBaseFilePath, fullReportSQL, paramList);
                subType = "";
                // Each row is handled in its own try, so a bad row is logged and skipped while the
                // remaining rows are still processed. A row that fails after its counter was
                // bumped stays counted.
                foreach (DataRow row in dTable.Rows)
                {
                    try
                    {
                        subType = row[1].ToString();
                        scanResponse.Reset();
                        scanResponse.GetPacket(row[5].ToString());
                        // A fresh item is made for each row because the item object itself is
                        // added to reportLines. Reusing one object would make every line the same.
                        tmpItem = new ReportLineScam();
                        tmpItem.ShowButton = scanResponse.ShowScanReportButton;

                        if (subType == Jalvivik.ObjectModule.Protocol.Scam.SubTypeUnknownScanResponse)
                        {
                            // The count is taken before the filter check, so unselected subtypes
                            // still add to their totals.
                            report.scamQuickReport.TotalUnknown++;
                            if(!request.scanResultFilter.Unknown)
                            {
                                continue;
                            }

                            tmpItem.Text = scanResponse.GetScamLevelDescription;
                            tmpItem.HighlightedText = "";
                            // Severity mapping across the branches: unknown and potential scam are
                            // Low, safe is Normal, and scam is High.
                            tmpItem.Severity = ReportSeverity.Low;
                        }
                        else if (subType == Jalvivik.ObjectModule.Protocol.Scam.SubTypeSafeScanResponse)
                        {
                            report.scamQuickReport.TotalSafe++;
                            if (!request.scanResultFilter.Safe)
                            {
                                continue;
                            }

                            tmpItem.Text = scanResponse.GetScamLevelDescription;
                            tmpItem.HighlightedText = "";
                            tmpItem.Severity = ReportSeverity.Normal;
                        }
                        else if (subType == Jalvivik.ObjectModule.Protocol.Scam.SubTypePotentialScamScanResponse)
                        {
                            report.scamQuickReport.TotalPotentialScam++;
                            if (!request.scanResultFilter.PotentialScam)
                            {
                                continue;
                            }

                            tmpItem.Text = scanResponse.GetScamLevelDescription;
                            tmpItem.HighlightedText = "";
                            tmpItem.Severity = ReportSeverity.Low;
                        }
                        else if (subType == Jalvivik.ObjectModule.Protocol.Scam.SubTypeScamScanResponse)
                        {
                            report.scamQuickReport.TotalScam++;
                            if (!request.scanResultFilter.Scam)
                            {
                                continue;
                            }

                            tmpItem.Text = scanResponse.GetScamLevelDescription;
                            tmpItem.HighlightedText = "";
                            tmpItem.Severity = ReportSeverity.High;
                        }
                        else
                        {
                            // A row whose subtype matches none of the four constants is neither
                            // counted nor listed.
                            Logger.Instance.Warn(classname + " GetFullReport - Unknown SubType:" + subType + ", skipping...", true);
                            continue;
                        }

                        tmpItem.ItemPath = scanResponse.ObjectPathDescription;
                        tmpItem.UIFileType = scanResponse.UIFileType;
                        tmpItem.channelID = scanResponse.channelid;
                        tmpItem.Time = scanResponse.ScanTime;
                        // TimeAgoEx returns the display text and outputs the numeric form through
                        // tmpDesc, which fills TimeDecimal.
                        tmpItem.TimeDesc = OMCommon.TimeAgoEx(tmpItem.Time, out var tmpDesc);
                        tmpItem.TimeDecimal = tmpDesc;

                        report.reportLines.Add(tmpItem);
                    }
                    catch (Exception lex)
                    {
                        Logger.Instance.Error("Error -" + lex.Message, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(classname + " GetFullReport Error: " + ex.Message, ex, true);
            }
            // Sorting runs even after an outer error, so a partial list is still ordered. The
            // null-conditional check skips sorting for a null or empty list.
            if (report.reportLines?.Count > 0)
            {
                report.reportLines = report.reportLines.OrderByDescending(o => o.Time).ToList();
            }
            return new List<string> { NewtonsoftHelper.SerializesObject(report) };
        }

        /// <summary>
        /// Looks up one stored scan by channel id and builds a ReportLineItemV2 with a primary
        /// verdict line followed by detail lines. When there is no table, no row or an exception,
        /// it returns the JSON of an empty ReportLineItemV2.
        /// </summary>
        public static List<string> GetScanReport(string channelid)
        {
            var scanReportLines = new ObjectModule.ReportLineItemV2();
            try
            {
                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
                paramList.Add(new KeyValuePair<string, string>("@channelid", channelid));
                DataTable dTable = CommonDAL.GetDataBaseTable(CommonDAL.ScamDataBaseFilePath, ScanReportSQL, paramList);
                // The null-table and zero-row cases both return the empty object and differ only
                // in the logging flag passed.
                if (dTable == null)
                {
                    Logger.Instance.Error("ScamDAL GetScanReport - No data found for channelid: " + channelid, true);
                    return new List<string> { NewtonsoftHelper.SerializesObject(scanReportLines) };
                }
                else if (dTable.Rows.Count == 0)
                {
                    Logger.Instance.Error("ScamDAL GetScanReport - No rows found for channelid: " + channelid, false);
                    return new List<string> { NewtonsoftHelper.SerializesObject(scanReportLines) };
                }
                ObjectModule.ScamScanResponsePacket scanResponse = new ObjectModule.ScamScanResponsePacket();
                // If several rows share the channel id, only the first one returned is used.
                scanResponse.GetPacket(dTable.Rows[0][0].ToString());

                scanReportLines = new ObjectModule.ReportLineItemV2();
                scanReportLines.ScanID = scanResponse.channelid;
                scanReportLines.ScanName = "Scam";
                scanReportLines.DetectionID = "";
                scanReportLines.Producer = ResourceMgr.Instance.GetStringValue("JID_SCAM_ScannerName", "");
                scanReportLines.ScanMode = "Scam";
                scanReportLines.IsImportScanItem = false;
                scanReportLines.ID = "";
                scanReportLines.ThreatLevelDescription = scanResponse.GetScamLevelDescription;
                scanReportLines.TimeInt = scanResponse.ScanTimeInt;
                scanReportLines.UserHasTakenActions = false;
                scanReportLines.ScannerHasTakenActions = false;

                var _ = OMCommon.TimeAgoEx(CommonHelper.TimeTToDateTime(scanResponse.GetIntValue("CreationTime", 0), false));
                var timeStr = CommonHelper.DateTimeToDisplayFormat(CommonHelper.TimeTToDateTime(scanResponse.GetIntValue("CreationTime", 0), false));
                // The checks run in the order safe, potential scam, scam, undetermined, and the
                // first true property wins. When none is true, the error is logged and Low is
                // used, as for potential scam and undetermined.
                if (scanResponse.IsSafe)
                {
                    scanReportLines.PrimaryReportLine = new ReportLine(scanResponse.GetScamLevelDescription, "", ReportSeverity.Normal, true);

                }
                else if (scanResponse.IsPotentialScam)
                {
                    scanReportLines.PrimaryReportLine = new ReportLine(scanResponse.GetScamLevelDescription, "", ReportSeverity.Low, true);
                }
                else if (scanResponse.IsScam)
                {
                    scanReportLines.PrimaryReportLine = new ReportLine(scanResponse.GetScamLevelDescription, "", ReportSeverity.High, true);
                }
                else if (scanResponse.IsUndetermined)
                {
                    scanReportLines.PrimaryReportLine = new ReportLine(scanResponse.GetScamLevelDescription, "", ReportSeverity.Low, true);
                }
                else
                {
                    Logger.Instance.Error("ScamDAL GetScanReport - Unknown Scan Result: " + scanResponse.GetScamLevelDescription, true);
                    scanReportLines.PrimaryReportLine = new ReportLine(scanResponse.GetScamLevelDescription, "", ReportSeverity.Low, true);
                }
                // Lines are appended in a fixed order: primary verdict, view-details heading,
                // source line, recommendations heading with its items, then contributing-factors
                // heading with its items.
                scanReportLines.Lines.Add(scanReportLines.PrimaryReportLine);
                // The heading passes the same resource text as both the text and the highlighted
                // text.
                scanReportLines.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ViewDetailsWithColons"), ResourceMgr.Instance.GetValue("JID_ViewDetailsWithColons"), ReportSeverity.Low, true));


                // Copied text and copied images get fixed descriptions. Every other UI file type
                // shows the localized file-path label followed by ObjectPathDescription.
                if (scanResponse.UIFileType == ObjectModule.ScamDetector.UIFileType.CopiedText)
                {
                    scanReportLines.Lines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_SCAM_CopiedTextWithDesc", ""), "", ReportSeverity.Low, true));
                }
                else if(scanResponse.UIFileType == ObjectModule.ScamDetector.UIFileType.CopiedImage)
                {
                    scanReportLines.Lines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_SCAM_CopiedImageWithDesc", ""), "", ReportSeverity.Low, true));
                }
                else
                {
                    scanReportLines.Lines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_FilePath", "") + ": " + scanResponse.ObjectPathDescription, "", ReportSeverity.Low, true));
                }

                // The null-conditional Count comparison is false for both a null and an empty
                // list, so neither adds a heading.
                if (scanResponse.Recommendations?.Count > 0)
                {
                    scanReportLines.Lines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_SCAM_Recommendations", "") + ":", ResourceMgr.Instance.GetStringValue("JID_SCAM_Recommendations", "") + ":", ReportSeverity.Low, true));
                    foreach (var item in scanResponse.Recommendations)
                    {
                        scanReportLines.Lines.Add(new ReportLine(item, "", ReportSeverity.Low, true));
                    }
                }

                if (scanResponse.Factors?.Count > 0)
                {
                    // The factors heading is Medium severity while its items and every other
                    // detail line are Low.
                    scanReportLines.Lines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_SCAM_ContributingFactors", "") + ":", ResourceMgr.Instance.GetStringValue("JID_SCAM_ContributingFactors", "") + ":", ReportSeverity.Medium, true));
                    foreach (var item in scanResponse.Factors)
                    {
                        scanReportLines.Lines.Add(new ReportLine(item, "", ReportSeverity.Low, true));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ScamDAL GetScanReport - Error: " + ex.Message, ex, true);
            }
            return new List<string> { NewtonsoftHelper.SerializesObject(scanReportLines) };
        }

        /// <summary>
        /// Deletes every Events row whose ID equals reportId. It returns true only when at least
        /// one row was removed, and false for no match, a null count or an exception.
        /// </summary>
        public static bool DeleteScanReport(string reportId)
        {
            try
            {
                Logger.Instance.Trace($"ScamDAL DeleteScanReport - Deleting scan report with ID: {reportId}");
                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
                paramList.Add(new KeyValuePair<string, string>("@id", reportId));
                var rowsUpdated = CommonDAL.ExecuteNonQueryWithParams(CommonDAL.ScamDataBaseFilePath, ScamDeleteScanReportSQL, paramList);
                Logger.Instance.Trace($"ScamDAL DeleteScanReport - rowsUpdated: {rowsUpdated}");
                // A null count from ExecuteNonQueryWithParams is treated the same as zero rows
                // affected.
                return rowsUpdated == null ? false : rowsUpdated.Value > 0;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ScamDAL DeleteScanReport - Error: " + ex.Message, ex, true);
            }
            return false;
        }
    }
}
