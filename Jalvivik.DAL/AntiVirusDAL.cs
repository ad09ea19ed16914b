/*
 * Stores antivirus scan events in an SQLite Events table: one row per packet, holding its JSON,
 * indexed ID columns and an Attributes bit mask. StorePacket inserts rows, or folds remediation
 * results into the original detection. The UpdatePacket* and UpdateAttribute* methods rewrite JSON
 * and flags, and several also OR flags into the scan's ConcludeScanPacket row. Lookups by
 * DetectionID, QurantineID or scan ID split long ID lists into OR queries of chunkSize parameters.
 * _generateScanReportV2 and GetScanReport turn packets into report lines and action menus, while
 * quick, full and ROI reports aggregate counts.
 */
using Microsoft.Data.Sqlite;
using Jalvivik.ObjectModule;
using AppsMgr = Jalvivik.ObjectModule.AppsMgr;
using Jalvivik.Common;
using Jalvivik.Common.Brands;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.AVPackets;
using Jalvivik.ObjectModule.Packets.AVPackets.Reports;
using Jalvivik.ObjectModule.Packets.Policies;
using Jalvivik.ObjectModule.Reports;
using static Jalvivik.ObjectModule.Reports.Reporter;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Net = Jalvivik.ObjectModule.Net;
using Packets = Jalvivik.ObjectModule.Packets;

namespace Jalvivik.DAL
{
    /// <summary>
    /// Every member is static and each database call goes through CommonDAL with a file path chosen
    /// per call, so the class keeps no connection, cache or instance state of its own.
    /// </summary>
    public class AntiVirusDAL
    {
        #region Query Strings
        /// <summary>
        /// Largest number of IDs bound into one chunked query. GetDetectionPacketsByDetectionIDs
        /// and QurantineIDsToDetectionIDs split their input into full chunks plus a remainder. For
        /// example, 120 IDs become 120 / 50 = 2 chunks of 50 and a remainder of 120 - 100 = 20,
        /// queried as three statements.
        /// </summary>
        private static int chunkSize = 50;

        #region SQLite DB Store Packet

        /// <summary>
        /// The parameter names are the ones StorePacket binds. DetectionID and QurantineID fall
        /// back to "-1" when the packet lacks them, and Attributes receives the DBAttribute value
        /// written as a long in decimal text.
        /// </summary>
        static String AV_SQL_INSERT_PACKET = "INSERT INTO [Events] ([Type], [Subtype], [ID], [DetectionID], [QurantineID], [ObjectMD5], [ObjectSHA2], [Time], [MalwaresDetected], [RowJsonData], [Attributes]) VALUES (@type, @subtype, @id, @detectid, @qurantineid, @md5, @sha2, @time, @malwares_detected, @RowJsonData, @Attributes)";
        /// <summary>
        /// Rewrites only the JSON. The WHERE clause matches on DetectionID alone, so every row
        /// sharing that DetectionID is updated. UpdatePacket uses this statement when it is given
        /// no attribute flags.
        /// </summary>
        static String AV_SQL_UPDATE_PACKET = "UPDATE [Events] SET [RowJsonData] = @RowJsonData where DetectionID = @detectid";
        static String AV_SQL_UPDATE_PACKET_AND_ATTRIBUTE = "UPDATE [Events] SET [RowJsonData] = @RowJsonData, [Attributes]=@Attributes where DetectionID = @detectid";
        /// <summary>
        /// UpdatePacket uses this statement when flags are supplied, so the stored QurantineID
        /// column follows the packet. The caller turns an empty quarantine ID into "-1" before
        /// binding it.
        /// </summary>
        static String AV_SQL_UPDATE_PACKET_AND_QID_AND_ATTRIBUTE = "UPDATE [Events] SET [RowJsonData] = @RowJsonData, [QurantineID]=@qurantineid, [Attributes]=@Attributes where DetectionID = @detectid";
        /// <summary>
        /// The single-ID lookups built on these statements read only the first returned row.
        /// Callers index Rows[0], so an unknown ID ends in their catch blocks rather than in an
        /// empty result.
        /// </summary>
        static String AV_SQL_GET_DETECTIONID_TO_QURANTINEID = "SELECT QurantineID from Events where DetectionID = @detectid";
        static String AV_SQL_GET_QURANTINEID_TO_DETECTIONID = "SELECT DetectionID from Events where QurantineID = @qurantineid";
        static String AV_SQL_CHUNKS_GET_DETECTIONIDS_BY_QURANTINEIDS = "SELECT DetectionID from Events where ";
        static String AV_SQL_GET_ATTRIBUTE_VAL_BY_DETECTIOMID = "SELECT Attributes from Events where DetectionID = @detectid";
        static String AV_SQL_GET_ATTRIBUTE_VAL_BY_SCANID = "SELECT Attributes from Events where [ID] = @id";
        static String AV_SQL_GET_SCANID_FROM_DETECTIONID = "SELECT [ID] FROM [Events] where DetectionID = @detectid";
        static String AV_SQL_GET_DETECTIONID_BY_ATTRIBUTES = "SELECT DetectionID from Events where Subtype = 'MalwareDetectPacket' AND Attributes & @mask != 0";

        /// <summary>
        /// This read and the update below work on the Attributes column of the ConcludeScanPacket
        /// row that shares the scan's [ID]. The update methods use them to combine detection flags
        /// into the scan-level row.
        /// </summary>
        static String AV_SQL_GET_CONCLUDESCAN_ATTRIBUTE_VAL_BY_SCANID = "SELECT Attributes from Events where [ID] = @id AND Subtype = 'ConcludeScanPacket'";
        static String AV_SQL_UPDATE_CONCLUDESCAN_ATTRIBUTE_BY_SCANID = "UPDATE [Events] SET [Attributes]=@Attributes WHERE [ID] = @id AND Subtype = 'ConcludeScanPacket'";

        static String AV_SQL_UPDATE_ATTRIBUTE = "UPDATE [Events] SET [Attributes]=@Attributes where DetectionID = @detectid";
        /// <summary>
        /// Reads the conclude packet JSON for a scan. _generateScanReportV2 takes
        /// TotalStillInfected from it to decide on global actions, and StorePacket rewrites it
        /// after a remediation scan through the update on the next line.
        /// </summary>
        static String AV_SQL_GET_CONCLUDESCAN_BY_SCANID = "SELECT RowJsonData from Events where [ID] = @id AND Subtype = 'ConcludeScanPacket'";
        static String AV_SQL_UPDATE_CONCLUDESCAN_BY_SCANID = "UPDATE [Events] SET RowJsonData = @RowJsonData where [ID] = @id AND Subtype = 'ConcludeScanPacket'";
        static String AV_GET_DETECTION_PACKETS_FROM_CONCLUDE_SCAN = "SELECT RowJsonData from Events where ID = @id AND Type = '" + Protocol.AVScanner.ODType + "' And SubType = '" + Protocol.AVScanner.SubTypeMalwareDetectPacket + "'";
        static String AV_SQL_UPDATE_MALWDETECT_ATTR_BY_SCANID = "UPDATE [Events] SET [Attributes]=[Attributes] | @Attributes WHERE [ID] = @id AND Subtype = 'MalwareDetectPacket'";

        static String AV_SQL_GET_MALWARE_RETRY_EVENTS = "SELECT RowJsonData from Events where Subtype = 'MalwareDetectPacket' AND Attributes & @mask = 0";
        static String AV_SQL_GET_PACKET_AND_ATTRIBUTES_BY_NOT_ATTRIBUTES_LIMITCOUNT = @"SELECT RowJsonData, Attributes from Events where Subtype = 'MalwareDetectPacket' AND Attributes & @mask = 0
                                                                                                ORDER BY Time ASC 
			                                                LIMIT @limit_count";

        /// <summary>
        /// Adds Type != PrivacyType to the previous query, so privacy detections are left out.
        /// GetPacketsByNotAttributeLimitCount chooses this query when excludeCamMic is true.
        /// </summary>
        static String AV_SQL_GET_PACKET_AND_ATTRIBUTES_BY_NOT_ATTRIBUTES_LIMITCOUNT_EXCLUDE_CAMMIC = "SELECT RowJsonData, Attributes from Events where Type != '" + Protocol.AVScanner.PrivacyType + "' AND Subtype = 'MalwareDetectPacket' AND Attributes & @mask = 0"
                                                                                             + @"
                                                                                             ORDER BY Time ASC 
			                                                             LIMIT @limit_count";
        static String AV_SQL_GETDetectionPacketByDetectionID = "SELECT RowJsonData, Attributes from Events where DetectionID = @detectid";
        static String AV_SQL_CHUNKS_GETDetectionPacketsByDetectionIDs = "SELECT RowJsonData, Attributes from Events where ";
        static String AV_SQL_GETDetectionPacketByQurantineID = "SELECT RowJsonData, Attributes from Events where QurantineID = @qurantineid";
        /// <summary>
        /// Requires both the DetectionID and the scan [ID], so only the detection row that belongs
        /// to the given scan can match.
        /// </summary>
        static String AV_SQL_GETMalwareDetectionPacketByScanID = "SELECT RowJsonData, Attributes from Events where Subtype = 'MalwareDetectPacket' AND DetectionID = @detectid AND [ID] = @id";

        static String AV_SQL_GETSpecificScanData = "SELECT RowJsonData from Events where ID = @channelid AND Subtype = 'MalwareDetectPacket'";
        static String AV_SQL_GETSpecificConcludeScanPacket = "SELECT RowJsonData from Events where ID = @channelid AND Subtype = 'ConcludeScanPacket'";
        /// <summary>
        /// This is an aggregate without GROUP BY. SQLite fills the bare columns from the row
        /// holding MAX(time), which yields the latest on-demand conclude row. With no matching rows
        /// SQLite still returns one row whose columns are NULL.
        /// </summary>
        static String AV_SQL_ODLastScanReport = "SELECT Type, Subtype, ID, MAX(time) AS Time, MalwaresDetected, RowJsonData from Events where (type= 'ODAVScanner' AND subtype = 'ConcludeScanPacket')";        
        /// <summary>
        /// The four last-detected queries share the MAX(time) pattern and skip rows whose
        /// MalwaresDetected is '0'. GetLastDetectionReport runs them in the order they are
        /// declared.
        /// </summary>
        static String AV_SQL_GETLastDetectdOnDemand = "SELECT Type, Subtype, ID, MAX(time) AS Time, MalwaresDetected, RowJsonData from Events where subtype = 'ConcludeScanPacket' AND MalwaresDetected != '0'";
        static String AV_SQL_GetLastDetectedRealTime = "SELECT Type, Subtype, ID, MAX(time) AS Time, MalwaresDetected, RowJsonData from Events where type = 'RealTimeAVScanner' AND MalwaresDetected != '0'";
        static String AV_SQL_GetLastDetectedPGA = "SELECT Type, Subtype, ID, MAX(time) AS Time, MalwaresDetected, RowJsonData from Events where type = 'ProgramAccessScanner' AND MalwaresDetected != '0'";
        static String AV_SQL_GetLastDetectedDownload = "SELECT Type, Subtype, ID, MAX(time) AS Time, MalwaresDetected, RowJsonData from Events where type = '" + Protocol.AVScanner.DSType + "' AND MalwaresDetected != '0'";

        static String AV_SQL_ODQuickReport = "SELECT SUM(MalwaresDetected) as Total from Events where [Time] >= @time AND (type= 'ODAVScanner' AND subtype = 'ConcludeScanPacket')";
        static String AV_SQL_RTQuickReport = "SELECT SUM(MalwaresDetected) as Total from Events where [Time] >= @time AND (type = 'RealTimeAVScanner' AND subtype = 'MalwareDetectPacket')";
        /// <summary>
        /// Counts distinct scan IDs instead of summing MalwaresDetected, so a scan with several
        /// ProgramAccessScanner detections counts once.
        /// </summary>
        static String AV_SQL_PGAQuickReport = "SELECT COUNT(DISTINCT ID) as Total from Events where[Time] >= @time And (type = 'ProgramAccessScanner' AND subtype = 'MalwareDetectPacket')";
        static String AV_SQL_MALPLGQuickReport = "SELECT SUM(MalwaresDetected) as Total from Events where [Time] >= @time AND (type = '" + Protocol.NetFilter.MalPlgType + "' AND subtype = 'MalwareDetectPacket')";
        static String AV_SQL_DownloadQuickReport = "SELECT SUM(MalwaresDetected) as Total from Events where [Time] >= @time AND (type = '" + Protocol.AVScanner.DSType + "' AND subtype = 'MalwareDetectPacket')";
        static String AV_SQL_PrivacyQuickReport = "SELECT SUM(MalwaresDetected) as Total from Events where [Time] >= @time AND (type = '" + Protocol.AVScanner.PrivacyType + "' AND subtype = 'MalwareDetectPacket')";

        /// <summary>
        /// Adds two partial results. The first is the SUM of non-zero MalwaresDetected over
        /// on-demand conclude rows plus real-time and download detections. The second is the COUNT
        /// of distinct ProgramAccessScanner scan IDs. With a sum of 7 and a count of 2, the result
        /// is 9.
        /// </summary>
        static String AV_GET_ROI_REPORT = "SELECT sum(Total) from\r\n(\r\nSELECT SUM(MalwaresDetected) as Total from Events where[Time] >= @time\r\nAnd\r\n((type= 'ODAVScanner' AND subtype = 'ConcludeScanPacket' And MalwaresDetected != '0')\r\nor\r\n(type = 'RealTimeAVScanner' AND subtype = 'MalwareDetectPacket' And MalwaresDetected != '0')\r\nor\r\n(type = '" + Protocol.AVScanner.DSType + "' AND subtype = 'MalwareDetectPacket' And MalwaresDetected != '0'))\r\nUNION ALL\r\nSELECT COUNT(DISTINCT ID) as Total from Events where[Time] >= @time And(type = 'ProgramAccessScanner' AND subtype = 'MalwareDetectPacket')\r\n) as temp_table_name";
        static String MALPLG_GET_ROI_REPORT = string.Concat("SELECT SUM(MalwaresDetected) as Total from Events where[Time] >= @time And MalwaresDetected != '0' \r\n" +
                                                        "And type= '" + Protocol.NetFilter.MalPlgType + "' AND subtype = '" + Protocol.NetFilter.SubTypeMalwareDetectPacket + "'");

        static String AV_SQL_FullReport = "SELECT RowJsonData, Attributes from Events WHERE [Time] >= @time " + " AND (type= 'ODAVScanner' AND subtype = 'ConcludeScanPacket' OR" + " (type = 'RealTimeAVScanner' AND subtype = 'MalwareDetectPacket') OR" + " (type = 'ProgramAccessScanner' AND subtype = 'MalwareDetectPacket') OR (type = '" + Protocol.AVScanner.DSType + "' AND subtype = 'MalwareDetectPacket') OR (type = '" + Protocol.AVScanner.PrivacyType + "' AND subtype = 'MalwareDetectPacket'))" + " ORDER BY [Time] DESC";
        /// <summary>
        /// Plugin-database counterpart of the full-report query. It is used both by the combined
        /// full report and by GetMalPlgFullReport.
        /// </summary>
        static String AV_SQL_MalPlgFullReport = "SELECT RowJsonData, Attributes from Events WHERE [Time] >= @time " + " AND type= '" + Protocol.NetFilter.MalPlgType + "' AND subtype = '" + Protocol.NetFilter.SubTypeMalwareDetectPacket + "' ORDER BY [Time] DESC";
        #endregion

        #endregion

        #region AntiVirus Business Logic
        /// <summary>
        /// Parses detection packet JSON and builds one report line item per kept packet, each with
        /// localized text lines and a serialized action menu. It returns an ATCScanReportExV2 when
        /// any packet is of PGAType, and otherwise a MalwaresScanReportExV2 with global actions. A
        /// null data list returns the bare List&lt;ReportLineItemV2&gt;, which GetScanReport
        /// rejects as unsupported. An exception stops the loop, but the lists built so far still go
        /// into the returned report.
        /// </summary>
        public static object _generateScanReportV2(List<string> data, bool forQuarantinePage, Func<List<string>, Dictionary<string, bool>> CheckQuarantineItemsExistFunc = null)
        {
            List<ReportLineItemV2> lineItemsV2 = new List<ReportLineItemV2>();
            List<ReportLine> _detailedReport = new List<ReportLine>();
            String strShowDetailsText = "";
            String strDetectionTimeAgo = "";
            // _scanMode and strChannelIdForGetOurRules are overwritten by every parsed packet.
            // When packets come from several scans, the last one decides the conclude-scan lookup
            // and the HistoryReports action.
            AVUtils.ScanMode _scanMode = AVUtils.ScanMode.scanModeUnknown;
            String strChannelIdForGetOurRules = String.Empty;
            // Starts as Unknown and changes only for PGAType packets. Once it reaches
            // DetectionActionRemediate it stays there, and it then selects the blocked-app title.
            AVUtils.ScanDetectionAction detection_action = AVUtils.ScanDetectionAction.DetectionActionUnknown;
            List<RequestActionItem> _globalActions = new List<RequestActionItem>();
            // Set by the first PGAType packet. It switches the return type to ATCScanReportExV2,
            // and iItmemsCountInReport becomes that report's item count.
            bool blReportHasItems = false;
            int iItmemsCountInReport = 0;
            AppsMgr.AppItem availableApps = null;
            // Counts reported-only detections outside CamMic and URL scans. A global Remediate
            // action is offered only when this count is above zero.
            int nMalwareOnlyCount = 0;
            try
            {
                if(data == null)
                {
                    return lineItemsV2; //this is only for the Quarantine Page
                }

                List<KeyValuePair<Packets.AVPackets.AVMalwareDetectPacket, bool>> data_ = new List<KeyValuePair<Packets.AVPackets.AVMalwareDetectPacket, bool>>();
                //Get channel id
                foreach (var item in data)
                {
                    // A packet that fails to parse comes back null and is dropped before any
                    // report state is touched.
                    Packets.AVPackets.AVMalwareDetectPacket packet = Packets.AVPackets.AVMalwareDetectPacket.GetPacketEx(item);
                    if (packet != null)
                    {
                        _scanMode = packet.ScanMode;
                        strChannelIdForGetOurRules = packet.channelid;


                        // On the quarantine page the stored row is re-read by DetectionID so the
                        // latest remediation result is shown; URL scan packets are read from the
                        // plugin database. If that lookup fails the item is dropped, while a
                        // packet without a DetectionID is kept as parsed. _scanMode and the
                        // channel id were already taken from the parsed JSON.
                        if (forQuarantinePage)
                        {
                           if(!string.IsNullOrEmpty(packet.DetectionID))
                            {
                                //Get latest remediation scan result if it was a remediation scan
                                packet = GetDetectionPacketByDetectionID(packet.channelid, packet.DetectionID, packet.ScanMode == AVUtils.ScanMode.scanModeURLScan ? CommonDAL.MalwarePluginDataBaseFilePath : "");
                                if(packet != null)
                                    data_.Add(new KeyValuePair<Packets.AVPackets.AVMalwareDetectPacket,bool>(packet, true));
                            }
                            else
                                data_.Add(new KeyValuePair<Packets.AVPackets.AVMalwareDetectPacket, bool>(packet, true));
                        }
                        else
                            data_.Add(new KeyValuePair<Packets.AVPackets.AVMalwareDetectPacket, bool>(packet, CheckQuarantineItemsExistFunc == null && packet.Quarantined));
                    }
                }


                foreach (var data__ in data_)
                {
                    Packets.AVPackets.AVMalwareDetectPacket packet = data__.Key;

                    // The quarantine page keeps only items that carry a QuarantineID. Other pages
                    // keep every packet that parsed.
                    if (forQuarantinePage == false || !string.IsNullOrEmpty(packet.QuarantineID))
                    {
                        if(AVUtils.IsMalwareReportedOnly(packet.ObjectActions)
                            &&packet.ScanMode != AVUtils.ScanMode.scanModeCamMicScan
                            && packet.ScanMode != AVUtils.ScanMode.scanModeURLScan)
                        {
                            nMalwareOnlyCount++;
                        }

                        if (packet.ScanMode == AVUtils.ScanMode.scanModeCamMicScan)
                        {
                            // AppItem is read only for CamMic packets and supplies the
                            // camera/microphone text, display name and app path. When it
                            // deserializes to null, the CamMic lines that need it are left out.
                            availableApps = Common.NewtonsoftHelper.DeserializeObject<AppsMgr.AppItem>(packet.GetValue("AppItem", ""));
                        }
                            
                        
                        // Upper-case file name, without extension, of the accessing asset. For
                        // example, "C:\Tools\getter.exe" gives "GETTER". Download-scan lines name
                        // it when it is not empty.
                        String strProducer = Path.GetFileNameWithoutExtension(packet.AccessingAssest).ToUpper();

                        ReportLineItemV2 lineItem = new ReportLineItemV2();
                        lineItem.ScanID = packet.ScanID;
                        lineItem.ScanName = packet.ScanName;
                        lineItem.DetectionID = packet.DetectionID;
                        lineItem.Producer = packet.Producer;
                        // ScanMode is stored as the enum's integer value in text. GetScanReport
                        // compares it with ((int)mode).ToString() when grouping for the quarantine
                        // view.
                        lineItem.ScanMode = ((int)packet.ScanMode).ToString();
                        lineItem.IsImportScanItem = packet.IsImportQurantineScan;
                        lineItem.ID = packet.QuarantineID;
                        lineItem.ThreatLevelDescription = AVUtils.ThreatLevelDesc(packet.ThreatLevel);
                        lineItem.TimeInt = packet.DetectionTime;
                        // With a null history, the ?.Count comparison is false, so the flag stays
                        // false instead of throwing.
                        lineItem.UserHasTakenActions = packet.UserActionsHistory?.Count > 0;
                        lineItem.ScannerHasTakenActions = packet.ScannerActionsHistory?.Count > 0;

                        if (packet.Producer == Protocol.AVScanner.PGAType)
                        {
                            lineItem.Add("score", packet.Score.ToString());
                            lineItem.Add("wasdetected", packet.WasDetected.ToString());
                        }

                        // CreationTime is a time_t, and a missing value reads as 0. Both the
                        // relative time and the display-format time come from it, and the relative
                        // time is appended to the action line further down.
                        strDetectionTimeAgo = OMCommon.TimeAgoEx(CommonHelper.TimeTToDateTime(packet.GetIntValue("CreationTime", 0), false));                        
                        String strLastActionTime = CommonHelper.DateTimeToDisplayFormat(CommonHelper.TimeTToDateTime(packet.GetIntValue("CreationTime", 0), false));
                        // True when blocking was the only action applied to the item. It sends the
                        // item into the resolved-style branch below, but with "still infected"
                        // wording and Medium severity.
                        bool bBlockActionApplied = packet.OnlyBlockActionApplied;


                        // Chooses the PrimaryReportLine. The quarantine page shows just the item
                        // path, while other pages prefix the path with a localized label that
                        // depends on whether the item is still infected. CamMic scans get no
                        // primary line.
                        switch (packet.ScanMode)
                        {
                            case AVUtils.ScanMode.scanModeQuickScan:
                            case AVUtils.ScanMode.scanModeFullScan:
                            case AVUtils.ScanMode.scanModeCustomScan:
                            case AVUtils.ScanMode.scanModeScheduledScan:
                            case AVUtils.ScanMode.scanModeShellScan:
                            case AVUtils.ScanMode.scanModeSystemScan:
                            case AVUtils.ScanMode.scanModeOnAccess:
                            case AVUtils.ScanMode.scanModeLearningScan:
                                if(forQuarantinePage)
                                    lineItem.PrimaryReportLine = new ReportLine((packet.ItemPath ?? ""), "", AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true);
                                else 
                                {
                                    if (packet.ItemStillInfected == false)
                                        lineItem.PrimaryReportLine = new ReportLine(ResourceMgr.Instance.GetValue("JID_FileDisinfected") + ":" + packet.ItemPathAndInnerObjectPath, ResourceMgr.Instance.GetValue("JID_FileDisinfected") + ":", ReportSeverity.Low, true);
                                    else
                                        lineItem.PrimaryReportLine = new ReportLine(ResourceMgr.Instance.GetValue("JID_InfectedFile") + ":" + packet.ItemPathAndInnerObjectPath, ResourceMgr.Instance.GetValue("JID_InfectedFile") + ":", AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true);
                                }
                                    
                                break;
                            case AVUtils.ScanMode.scanModeApplicationControl:
                                if (forQuarantinePage)
                                    lineItem.PrimaryReportLine = new ReportLine((packet.ItemPath ?? ""), "", AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true);
                                else 
                                {
                                    if (packet.CategoryID == AVUtils.MalwareCategory.MalwareHelperProcess)
                                        lineItem.PrimaryReportLine = new ReportLine(ResourceMgr.Instance.GetValue("JID_MalwareHelperApp") + ":" + packet.ItemPathAndInnerObjectPath, ResourceMgr.Instance.GetValue("JID_MalwareHelperApp") + ":", AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true);
                                    else
                                        lineItem.PrimaryReportLine = new ReportLine(ResourceMgr.Instance.GetValue("JID_MaliciousApps") + ":" + packet.ItemPathAndInnerObjectPath, ResourceMgr.Instance.GetValue("JID_MaliciousApps") + ":", AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true);
                                }
                                    
                                break;
                            // URL scans do not look at forQuarantinePage, and they use ItemPath
                            // instead of ItemPathAndInnerObjectPath.
                            case AVUtils.ScanMode.scanModeURLScan:
                                if (packet.ItemStillInfected == false)
                                    lineItem.PrimaryReportLine = new ReportLine(ResourceMgr.Instance.GetValue("JID_MaliciousWebsiteBlocked") + ":" + packet.ItemPath, ResourceMgr.Instance.GetValue("JID_MaliciousWebsiteBlocked") + ":", ReportSeverity.Low, true);
                                else
                                    lineItem.PrimaryReportLine = new ReportLine(ResourceMgr.Instance.GetValue("JID_MaliciousWebsite") + ":" + packet.ItemPath, ResourceMgr.Instance.GetValue("JID_MaliciousWebsite") + ":", AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true);
                                break;
                            // On the quarantine page, download items are shown at Low severity
                            // whatever their threat level.
                            case AVUtils.ScanMode.scanModeDownloadScan:
                                if (forQuarantinePage)
                                    lineItem.PrimaryReportLine = new ReportLine((packet.ItemPath ?? ""), "", ReportSeverity.Low, true);
                                else 
                                {
                                    if (packet.ItemStillInfected == false)
                                        lineItem.PrimaryReportLine = new ReportLine(ResourceMgr.Instance.GetValue("JID_DownloadDisinfected") + ":" + packet.ItemPathAndInnerObjectPath, ResourceMgr.Instance.GetValue("JID_DownloadDisinfected") + ":", ReportSeverity.Low, true);
                                    else
                                        lineItem.PrimaryReportLine = new ReportLine(ResourceMgr.Instance.GetValue("JID_InfectedDownload") + ":" + packet.ItemPathAndInnerObjectPath, ResourceMgr.Instance.GetValue("JID_InfectedDownload") + ":", AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true);
                                }
                                    
                                break;
                            case AVUtils.ScanMode.scanModeUnknown:
                            default:
                                if (forQuarantinePage)
                                    lineItem.PrimaryReportLine = new ReportLine((packet.ItemPath ?? ""), "", AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true);
                                else
                                    lineItem.PrimaryReportLine = new ReportLine(ResourceMgr.Instance.GetValue("JID_InfectedItem") + ":" + packet.ItemPathAndInnerObjectPath, ResourceMgr.Instance.GetValue("JID_InfectedItem") + ":", AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true);
                                break;
                            case AVUtils.ScanMode.scanModeCamMicScan:
                                break;
                        }


                        // First text line for the item. A resolved item, or one whose only action
                        // was blocking, gets the per-mode "blocked" message; block-only items add
                        // "still infected" text at Medium severity. The branch for a custom scan
                        // with a ScanName is tested first, so a custom scan without a name falls
                        // through to the generic custom-scan branch further down the chain.
                        if ( packet.ItemStillInfected == false|| bBlockActionApplied)
                        {
                            if (!string.IsNullOrEmpty(packet.ScanName) && packet.ScanMode == AVUtils.ScanMode.scanModeCustomScan)
                            {
                                // GetTokendStringValue fills the scan name into the resource
                                // string, so the message names the custom scan.
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetTokendStringValue(bBlockActionApplied == false? "JID_SomeScanBlockedInfectedFile" : "JID_SomeScanBlockedInfectedFileStillInfected", new List<string> { packet.ScanName }) + ":",
                                    bBlockActionApplied == false? "" : ResourceMgr.Instance.GetValue("JID_StillInfected"),
                                    bBlockActionApplied == false? ReportSeverity.Low : ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeSystemScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue(bBlockActionApplied == false ? "JID_SystemScanBlockedInfectedFile" : "JID_SystemScanBlockedInfectedFileStillInfected") + ":",
                                    bBlockActionApplied == false ? "" : ResourceMgr.Instance.GetValue("JID_StillInfected"),
                                    bBlockActionApplied == false ? ReportSeverity.Low : ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeQuickScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue(bBlockActionApplied == false ? "JID_QuickScanBlockedInfectedFile" : "JID_QuickScanBlockedInfectedFileStillInfected") + ":", bBlockActionApplied == false ? "" : ResourceMgr.Instance.GetValue("JID_StillInfected"),
                                    bBlockActionApplied == false ? ReportSeverity.Low : ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeLearningScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue(bBlockActionApplied == false ? "JID_LearningScanBlockedInfectedFile" : "JID_LearningScanBlockedInfectedFileStillInfected") + ":", bBlockActionApplied == false ? "" : ResourceMgr.Instance.GetValue("JID_StillInfected"),
                                    bBlockActionApplied == false ? ReportSeverity.Low : ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeFullScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue(bBlockActionApplied == false? "JID_FullScanBlockedInfectedFile" : "JID_FullScanBlockedInfectedFileStillInfected") + ":",
                                    bBlockActionApplied == false? "" : ResourceMgr.Instance.GetValue("JID_StillInfected"),
                                    bBlockActionApplied == false? ReportSeverity.Low : ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeScheduledScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue(bBlockActionApplied == false? "JID_ScheduledScanBlockedInfectedFile" : "JID_ScheduledScanBlockedInfectedFileStillInfected") + ":",
                                    bBlockActionApplied == false? "" : ResourceMgr.Instance.GetValue("JID_StillInfected"),
                                    bBlockActionApplied == false? ReportSeverity.Low : ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeCustomScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue(bBlockActionApplied == false ? "JID_CustomScanBlockedInfectedFile" : "JID_CustomScanBlockedInfectedFileStillInfected") + ":", 
                                    bBlockActionApplied == false ? "" : ResourceMgr.Instance.GetValue("JID_StillInfected"),
                                    bBlockActionApplied == false ? ReportSeverity.Low : ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeShellScan)
                            {
                                // Shell scans that imported quarantined items get the import
                                // wording instead of the shell-scan wording.
                                if (packet.IsImportQurantineScan)
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue(bBlockActionApplied == false? "JID_ImportQurantinedItemFromWSA" : "JID_ImportQurantinedItemFromWSAStillInfected") + ":",
                                        bBlockActionApplied == false? "" : ResourceMgr.Instance.GetValue("JID_StillInfected"),
                                        bBlockActionApplied == false? ReportSeverity.Low : ReportSeverity.Medium, true));
                                else
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue(bBlockActionApplied == false? "JID_ShellScanBlockedInfectedFile" : "JID_ShellScanBlockedInfectedFileStillInfected") + ":",
                                        bBlockActionApplied == false? "" : ResourceMgr.Instance.GetValue("JID_StillInfected"),
                                        bBlockActionApplied == false? ReportSeverity.Low : ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeOnAccess)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue(bBlockActionApplied == false? "JID_AutoScanScanBlockedInfectedFile" : "JID_AutoScanScanBlockedInfectedFileStillInfected") + ":",
                                    bBlockActionApplied == false? "" : ResourceMgr.Instance.GetValue("JID_StillInfected"),
                                    bBlockActionApplied == false? ReportSeverity.Low : ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeCamMicScan)
                            {
                                // CamMic lines depend on the app's capability: Camera selects the
                                // camera text and any other value selects the microphone text.
                                // Both append the app's display name.
                                if(availableApps != null)
                                {
                                    if(availableApps.Capabilities == AppsMgr.AppCapability.Camera)
                                        lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_CameraDetectDesc") + availableApps.DisplayName, availableApps.DisplayName, ReportSeverity.Low, true));
                                    else
                                        lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_MicrophoneDetectDesc") + availableApps.DisplayName, availableApps.DisplayName, ReportSeverity.Low, true));
                                }                                
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeApplicationControl)
                            {
                                if (packet.CategoryID == AVUtils.MalwareCategory.MalwareHelperProcess)
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_AutoScanScanBlockedMalHelperApp") + ":", "", ReportSeverity.Low, true));
                                else
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_AutoScanScanBlockedMaliciousApp") + ":", "", ReportSeverity.Low, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeURLScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_WebFltBlockedInfectedWebsite") + ":", "", ReportSeverity.Low, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeDownloadScan)
                            {
                                // When the downloading process is known, it is named in the
                                // message, for example "GETTER". Otherwise the generic download
                                // text is used.
                                if(!string.IsNullOrEmpty(strProducer))
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetTokendStringValue("JID_DownloadScannerBlockedInfectedWebsiteBy", new List<string> { strProducer }) + ":", strProducer, ReportSeverity.Low, true));
                                else
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_DownloadScannerBlockedInfectedWebsite") + ":", "", ReportSeverity.Low, true));
                            }
                            else
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_WeBlockedInfectedItem") + ":", "", ReportSeverity.Low, true));
                        }
                        else if (packet.ItemStillInfected)
                        {
                            // This chain is reached for items that are still infected and not
                            // marked block-only. Severities follow the threat level, except
                            // AppControl, URL, download and fallback items, which use Medium, and
                            // CamMic items, which use Low.
                            if (!string.IsNullOrEmpty(packet.ScanName) && packet.ScanMode == AVUtils.ScanMode.scanModeCustomScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetTokendStringValue("JID_SomeScanStillInfectedFile", new List<string> { packet.ScanName }) + ":", "", AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeSystemScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_SystemScanStillInfectedFile") + ":", ResourceMgr.Instance.GetStringValue("JID_StillInfected", ""), AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeQuickScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_QuickScanStillInfectedFile") + ":", ResourceMgr.Instance.GetStringValue("JID_StillInfected", ""), AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeLearningScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_LearningScanStillInfectedFile") + ":", ResourceMgr.Instance.GetStringValue("JID_StillInfected", ""), AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeFullScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_FullScanStillInfectedFile") + ":", ResourceMgr.Instance.GetStringValue("JID_StillInfected", ""), AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeScheduledScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ScheduledScanStillInfectedFile") + ":", ResourceMgr.Instance.GetStringValue("JID_StillInfected", ""), AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeCustomScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_CustomScanStillInfectedFile") + ":", ResourceMgr.Instance.GetStringValue("JID_StillInfected", ""), AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeShellScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ShellScanStillInfectedFile") + ":", ResourceMgr.Instance.GetStringValue("JID_StillInfected", ""), AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeOnAccess)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_AutoScanStillInfectedFile") + ":", ResourceMgr.Instance.GetStringValue("JID_StillInfected", ""), AVUtils.ThreatLevelToReportSeverity(packet.ThreatLevel), true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeCamMicScan)
                            {
                                if (availableApps != null)
                                {
                                    if (availableApps.Capabilities == AppsMgr.AppCapability.Camera)
                                        lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_CameraDetectDesc") + availableApps.DisplayName, availableApps.DisplayName, ReportSeverity.Low, true));
                                    else
                                        lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_MicrophoneDetectDesc") + availableApps.DisplayName, availableApps.DisplayName, ReportSeverity.Low, true));
                                }                             
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeApplicationControl)
                            {
                                // Helper processes get their own wording together with the
                                // MalwareHelperProcess label. Other apps get the generic
                                // still-infected app text.
                                if (packet.CategoryID != AVUtils.MalwareCategory.MalwareHelperProcess)
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_AppStillInfectedFile") + ":", ResourceMgr.Instance.GetStringValue("JID_StillInfected", ""), ReportSeverity.Medium, true));
                                else
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_AppControlMalwareHelperProcess") + ":", ResourceMgr.Instance.GetValue("JID_MalwareHelperProcess"), ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeURLScan)
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_WebFltStillInfectedWebsite") + ":", "", ReportSeverity.Medium, true));
                            }
                            else if (packet.ScanMode == AVUtils.ScanMode.scanModeDownloadScan)
                            {
                                if (!string.IsNullOrEmpty(strProducer))
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetTokendStringValue("JID_DownloadScannerStillInfectedWebsiteBy", new List<string> { strProducer }) + ":", strProducer, ReportSeverity.Medium, true));
                                else
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_DownloadScannerStillInfectedWebsite") + ":", ResourceMgr.Instance.GetStringValue("JID_StillInfected", ""), ReportSeverity.Medium, true));
                            }
                            else
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_WeDetectedInfectedItem") + ":", "", ReportSeverity.Medium, true));
                        }


                        // Header line that opens the details block. After it come the path, inner
                        // object, downloader, threat name, category and action lines.
                        lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ViewDetailsWithColons"),
                                                                    ResourceMgr.Instance.GetValue("JID_ViewDetailsWithColons"), ReportSeverity.Normal, true));


                        // strShowDetailsText is reused as a scratch string here, for the action
                        // text below and for PGA file names. Each use sets it before reading it.
                        if (packet.ScanMode == AVUtils.ScanMode.scanModeApplicationControl)
                            strShowDetailsText = ResourceMgr.Instance.GetValue("JID_AppPath") + ":";
                        else if (packet.ScanMode == AVUtils.ScanMode.scanModeURLScan)
                            strShowDetailsText = ResourceMgr.Instance.GetValue("JID_URL") + ":";
                        else if (packet.ScanMode == AVUtils.ScanMode.scanModeCamMicScan)
                        {
                            if (availableApps != null)
                            {
                                if (availableApps.Type == AppsMgr.AppType.DesktopApp)
                                    strShowDetailsText = ResourceMgr.Instance.GetValue("JID_DeskstopAppPath") + ":";
                                else
                                    strShowDetailsText = ResourceMgr.Instance.GetValue("JID_SystemAppPath") + ":";
                            }
                        }                          
                        else
                            strShowDetailsText = ResourceMgr.Instance.GetValue("JID_FilePath") + ":";


                        // CamMic items show the app's path from AppItem. All other items show the
                        // packet's ItemPath.
                        if(packet.ScanMode != AVUtils.ScanMode.scanModeCamMicScan)
                            lineItem.Lines.Add(new ReportLine(strShowDetailsText + " " + packet.ItemPath, strShowDetailsText, ReportSeverity.Normal, true));
                        else
                        {
                            if (availableApps != null)
                                lineItem.Lines.Add(new ReportLine(strShowDetailsText + " " + availableApps.Path, strShowDetailsText, ReportSeverity.Normal, true));
                        }                            

                        if (!string.IsNullOrEmpty(packet.InnerObjectPath))
                            lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_InnerObject") + ":" + packet.InnerObjectPath, ResourceMgr.Instance.GetValue("JID_InnerObject"), ReportSeverity.Normal, true));

                        if (packet.ScanMode == AVUtils.ScanMode.scanModeDownloadScan && !string.IsNullOrEmpty(packet.AccessingAssest))
                        {
                            lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_DownloadedBy") + ": " + packet.AccessingAssest, ResourceMgr.Instance.GetValue("JID_DownloadedBy") + ":", ReportSeverity.Normal, true));
                        }                            

                        // The threat name is left out for the helper-process, camera and
                        // microphone categories.
                        if (packet.CategoryID != AVUtils.MalwareCategory.MalwareHelperProcess
                            && packet.CategoryID != AVUtils.MalwareCategory.Camera
                            && packet.CategoryID != AVUtils.MalwareCategory.Microphone)
                            lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ThreatName") + ": " + packet.Name, ResourceMgr.Instance.GetValue("JID_ThreatName") + ":", ReportSeverity.Normal, true));

                        if (packet.CategoryID != AVUtils.MalwareCategory.Camera && packet.CategoryID != AVUtils.MalwareCategory.Microphone)
                        {
                            // A comma in Category marks several categories, so the plural label is
                            // used. For example, "Trojan,Adware" gets JID_Categories and "Trojan"
                            // gets JID_Category.
                            if (packet.Category.Contains(","))
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_Categories") + ": " + packet.Category, ResourceMgr.Instance.GetValue("JID_Categories") + ":", ReportSeverity.Normal, true));
                            else
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_Category") + ": " + packet.Category, ResourceMgr.Instance.GetValue("JID_Category") + ":", ReportSeverity.Normal, true));
                        }
                            

                        lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_Actions", "") + ":", ResourceMgr.Instance.GetStringValue("JID_Actions", "") + ":", ReportSeverity.Normal, true));


                        // First action line. Normal detections show the scanner's original action
                        // and how long ago it happened. Helper, camera and microphone items show
                        // the alert text unless UserWasNotNotified is true; in that case the
                        // original action is shown under the ActionTaken label.
                        if (packet.CategoryID != AVUtils.MalwareCategory.MalwareHelperProcess
                             && packet.CategoryID != AVUtils.MalwareCategory.Camera
                             && packet.CategoryID != AVUtils.MalwareCategory.Microphone)
                        {
                            strShowDetailsText = AVUtils.ObjectActionsAsText(packet.OrigMalwareStatus);
                            lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ScannerAction") + ": " + strShowDetailsText + ", " + strDetectionTimeAgo, ResourceMgr.Instance.GetValue("JID_ScannerAction") + ":", ReportSeverity.Normal, true));
                        }
                        else if(packet.GetBooleanValue("UserWasNotNotified", false) == false)
                        {
                            lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ActionTaken") + ": " + ResourceMgr.Instance.GetValue("JID_YouHaveBeenAlerted") + ", " + strDetectionTimeAgo, ResourceMgr.Instance.GetValue("JID_ActionTaken") + ":", ReportSeverity.Normal, true));
                        }
                        else
                        {
                            strShowDetailsText = AVUtils.ObjectActionsAsText(packet.OrigMalwareStatus);
                            lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ActionTaken") + ": " + strShowDetailsText + ", " + strDetectionTimeAgo, ResourceMgr.Instance.GetValue("JID_ActionTaken") + ":", ReportSeverity.Normal, true));
                        }


                        // Merges scanner and user history and lists the entries oldest first. An
                        // entry is labelled as the user's action when some user entry has exactly
                        // the same Time, and as the scanner's otherwise.
                        List<Packets.AVPackets.Reports.ActionHistoryItem> lastActions = new List<Packets.AVPackets.Reports.ActionHistoryItem>();
                        lastActions.AddRange(packet.ScannerActionsHistory);
                        lastActions.AddRange(packet.UserActionsHistory);
     
                        foreach (var action in lastActions.OrderBy(si => si.Time).ToList())
                        {
                            strShowDetailsText = action.Text + ", " + OMCommon.TimeAgoEx(action.Time.ToLocalTime());
                            if (packet.UserActionsHistory.Where(x => x.Time == action.Time).Any())
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_YourAction") + ": " + strShowDetailsText, ResourceMgr.Instance.GetValue("JID_YourAction") + ":", ReportSeverity.Normal, true));
                            }
                            else
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ScannerAction") + ": " + strShowDetailsText, ResourceMgr.Instance.GetValue("JID_ScannerAction") + ":", ReportSeverity.Normal, true));
                            }
                        }


                        // Mail data files that need manual cleanup get extra guidance. Before any
                        // user Delete, the lines explain the remaining infection, with cleaning
                        // instructions naming the file when AdditionalInfo is present. After a
                        // Delete, only the AdditionalInfo is echoed under an information heading.
                        if (packet.ManualCleanupRequired && packet.MailDataFile == true)
                        {
                            if (packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.Delete)?.Count == 0)
                            {
                                if(!string.IsNullOrEmpty(packet.AdditionalInfo))
                                {
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_StillInfectedMailDataFileWithDetailes"), "", ReportSeverity.Normal, true));
                                    string info = packet.AdditionalInfo;
                                    try
                                    {
                                        // Indents each line of AdditionalInfo with a tab and trims
                                        // the trailing break. "a\r\nb\r\n" becomes
                                        // "\ta\r\n\tb\r\n\t" and then "\ta\r\n\tb". If this
                                        // throws, the raw text is kept.
                                        info = "\t" + packet.AdditionalInfo.Replace("\r\n", "\r\n\t").TrimEnd(new char[] {'\r','\n', '\t' });
                                    }
                                    catch { }
                                    lineItem.Lines.Add(new ReportLine(info, "", ReportSeverity.Normal, true));
                                    string fileName = "";
                                    try
                                    {
                                        // Path.GetFileName can throw for paths with invalid
                                        // characters. In that case the file name in the
                                        // instructions stays empty.
                                        fileName = Path.GetFileName(packet.ItemPath);
                                    }
                                    catch {}
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetTokendStringValue("JID_EmailCleanInstructions", new List<string> { fileName }), ResourceMgr.Instance.GetValue("JID_Reminder") +":", ReportSeverity.Normal, true));
                                }
                                else
                                    lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_StillInfectedMailDataFile", ""), "", ReportSeverity.Normal, true));
                            }
                            else
                            {
                                lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_EmailInformation") +":", "", ReportSeverity.Normal, true));
                                lineItem.Lines.Add(new ReportLine(packet.AdditionalInfo, "", ReportSeverity.Normal, true));
                            }
                        }

                        if (packet.RebootRequired)
                        {
                            lineItem.Lines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_DisinfectRequiresReboot"), "", ReportSeverity.Medium, true));
                        }


                        // Builds the per-item action menu. CamMic items get only exclusion and the
                        // privacy exclusion manager, and they skip the deduplication and filtering
                        // below. Other items need a DetectionID before item-specific actions are
                        // added.
                        List<RequestActionItem> _actions = new List<RequestActionItem>();
                        if (packet.ScanMode == AVUtils.ScanMode.scanModeCamMicScan)
                        {
                            _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_ExcludeFromScanning"), Net.RequestedAction.Exclude));
                            _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_ManageExclusions"), Net.RequestedAction.PrivacyExclusionManager));
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(lineItem.DetectionID))
                            {
                                // Once the user has restored, restored-and-excluded or deleted the
                                // item, the only item action added here is the quarantine manager.
                                // It is not added for download or URL scans, or on the quarantine
                                // page itself.
                                if (packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.Restore)?.Count > 0
                                    || packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.RestoreAndExclude)?.Count > 0
                                    || packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.Delete)?.Count > 0)
                                {
                                    if (packet.ScanMode != AVUtils.ScanMode.scanModeDownloadScan 
                                        && packet.ScanMode != AVUtils.ScanMode.scanModeURLScan
                                        && !forQuarantinePage)
                                        _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_ManageQuarantine"), Net.RequestedAction.QuarantineManager));
                                }
                                else
                                {
                                    // Reboot is placed at the front unless CommonDAL reports that
                                    // a reboot is already in progress. The later moves of
                                    // Remediate and ReScan to the front can push it back.
                                    if (packet.RebootRequired && !CommonDAL.RebootInProgress)
                                    {
                                        _actions.Insert(0, new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_RebootNow"), Net.RequestedAction.Reboot));
                                    }

                                    // A quarantined item can be restored with exclusion or deleted
                                    // from quarantine. The reported-only and still-infected
                                    // branches are then skipped.
                                    if (packet.Quarantined)
                                    {
                                        _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_ExcludeAndRestoreFromQuarantine"), Net.RequestedAction.RestoreAndExclude));
                                        _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_DeleteFromQuarantine"), Net.RequestedAction.DeleteFromQuarantine));
                                    }
                                    else if (AVUtils.IsMalwareReportedOnly(packet.ObjectActions))
                                    {
                                        // A reported-only item can be moved to quarantine. Unless
                                        // the user has already deleted it, non-AppControl items
                                        // also get ReScan and Remediate, and Delete is added with
                                        // container wording when the item is a mail data file.
                                        _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_MoveToQuarantine"), Net.RequestedAction.Quarantine));
                                        

                                        if (packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.Delete)?.Count == 0)
                                        {
                                            if (packet.ScanMode != AVUtils.ScanMode.scanModeApplicationControl)
                                            {
                                                _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_ReScan"), Net.RequestedAction.ReScan));
                                                if (AVUtils.IsMalwareReportedOnly(packet.ObjectActions))
                                                {
                                                    _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_RemediateThreat"), Net.RequestedAction.Remediate));
                                                }
                                            }

                                            _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, packet.MailDataFile == false ? ResourceMgr.Instance.GetValue("JID_DeleteIt") : ResourceMgr.Instance.GetValue("JID_DeleteContainerFile"), Net.RequestedAction.Delete));
                                        }
                                    
                                    
                                    }
                                    else if ((packet.ObjectActions & AVUtils.ObjectActionFlags.objectActionStillInfected) == AVUtils.ObjectActionFlags.objectActionStillInfected
                                        && packet.ItemStillValid == true)
                                    {
                                        // Still-infected items whose path is still valid get
                                        // ReScan (outside AppControl) and Delete, unless the user
                                        // has already deleted them.
                                        if (packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.Delete)?.Count == 0)
                                        {
                                            if (packet.ScanMode != AVUtils.ScanMode.scanModeApplicationControl)
                                            {
                                                _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_ReScan"), Net.RequestedAction.ReScan));
                                                if (AVUtils.IsMalwareReportedOnly(packet.ObjectActions))
                                                {
                                                    _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_RemediateThreat"), Net.RequestedAction.Remediate));
                                                }
                                            }

                                            _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, packet.MailDataFile == false ? ResourceMgr.Instance.GetValue("JID_DeleteIt") : ResourceMgr.Instance.GetValue("JID_DeleteContainerFile"), Net.RequestedAction.Delete));
                                        
                                        }
                                    }

                                    // File-based detections also get Exclude when they are not
                                    // quarantined and not yet excluded. They get ReScan when the
                                    // original status was not Blocked and no user action has
                                    // closed the item, and the quarantine manager when not on the
                                    // quarantine page. Entries added twice are removed by the
                                    // grouping below.
                                    if (packet.ScanMode != AVUtils.ScanMode.scanModeDownloadScan && packet.ScanMode != AVUtils.ScanMode.scanModeURLScan)
                                    {
                                        if (!packet.Quarantined)
                                        {
                                                if (packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.Exclude)?.Count == 0)
                                                {
                                                    _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_ExcludeFromScanning"), Net.RequestedAction.Exclude));
                                                }
                                        }

                                        if (packet.OrigMalwareStatus != AVUtils.ObjectActionFlags.objectActionBlocked 
                                            && !packet.Quarantined)
                                        {
                                                if (packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.Delete)?.Count == 0)
                                                    if (packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.Exclude)?.Count == 0)
                                                        if (packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.RestoreAndExclude)?.Count == 0)
                                                            if (packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.DeleteFromQuarantine)?.Count == 0)
                                                                if (packet.UserActionsHistory.FindAll(x => x.ActionTaken == Net.RequestedAction.Delete)?.Count == 0)
                                                                    if(packet.ScanMode != AVUtils.ScanMode.scanModeApplicationControl)
                                                                        _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_ReScan"), Net.RequestedAction.ReScan));
                                        }

                                        if (!forQuarantinePage)
                                            _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_ManageQuarantine"), Net.RequestedAction.QuarantineManager));
                                    }
                                }
                            }

                            // Keeps the first entry per action, in first-seen order, because
                            // GroupBy yields groups in order of first appearance. For example,
                            // [Quarantine, ReScan, Delete, Exclude, ReScan] becomes [Quarantine,
                            // ReScan, Delete, Exclude].
                            _actions = _actions.GroupBy(x => x.Action).Select(x => x.First()).ToList();

                            // Mail data files are not offered Delete or Quarantine here, so both
                            // entries are removed. The ToString calls discard the removal counts.
                            if(packet.MailDataFile)
                            {
                                _actions.RemoveAll(x => x.Action == Net.RequestedAction.Delete).ToString();
                                _actions.RemoveAll(x => x.Action == Net.RequestedAction.Quarantine).ToString();
                            }
                            if (LocalConfig.wsaMode)
                            {
                                // wsa only support exclusion
                                _actions.RemoveAll(x => x.Action == Net.RequestedAction.Quarantine).ToString();
                            }

                            // Moves ReScan to the front, then moves Remediate in front of it. For
                            // example, [Reboot, Quarantine, ReScan, Remediate, Delete] becomes
                            // [Remediate, ReScan, Reboot, Quarantine, Delete].
                            if (_actions.Where(x => x.Action == Net.RequestedAction.ReScan).Any())
                            {
                                var obj = _actions.Where(x => x.Action == Net.RequestedAction.ReScan).FirstOrDefault();
                                _actions.RemoveAll(x => x.Action == Net.RequestedAction.ReScan);
                                _actions.Insert(0, obj);
                            }

                            if (_actions.Where(x => x.Action == Net.RequestedAction.Remediate).Any())
                            {
                                var obj = _actions.Where(x => x.Action == Net.RequestedAction.Remediate).FirstOrDefault();
                                _actions.RemoveAll(x => x.Action == Net.RequestedAction.Remediate);
                                _actions.Insert(0, obj);
                            }

                        // Helper processes in AppControl scans lose Delete and Quarantine. For
                        // explorer.exe, matched case-insensitively through ToLower, Exclude is
                        // removed as well, and RestoreAndExclude is replaced by a plain Restore
                        // appended at the end.
                        if (packet.ScanMode == AVUtils.ScanMode.scanModeApplicationControl && packet.CategoryID == AVUtils.MalwareCategory.MalwareHelperProcess)
                        {
                            _actions.RemoveAll(x => x.Action == Net.RequestedAction.Delete
                                                    || x.Action == Net.RequestedAction.Quarantine);
                            if (packet.ItemPath.ToLower().EndsWith("explorer.exe"))
                            {
                                _actions.RemoveAll(x => x.Action == Net.RequestedAction.Exclude);
                                if (_actions.Where(x => x.Action == Net.RequestedAction.RestoreAndExclude).Any())
                                {
                                    _actions.RemoveAll(x => x.Action == Net.RequestedAction.RestoreAndExclude);
                                    _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_RestoreFromQuarantine"), Net.RequestedAction.Restore));
                                }
                            }
                        }

                        // The exclusion manager entry is appended to non-URL items after
                        // deduplication and reordering, so it comes after the actions collected
                        // above.
                        if (packet.ScanMode != AVUtils.ScanMode.scanModeURLScan)
                            _actions.Add(new RequestActionItem(lineItem.ScanMode, lineItem.ScanID, lineItem.DetectionID, ResourceMgr.Instance.GetValue("JID_ManageExclusions"), Net.RequestedAction.ExclusionManager));

                        // File.Exists returns false, without throwing, for missing files, null or
                        // invalid paths and URLs. Such items lose Delete, Quarantine and ReScan.
                        if (!File.Exists(packet.ItemPath))
                            _actions.RemoveAll(x => x.Action == Net.RequestedAction.Delete
                                                    || x.Action == Net.RequestedAction.Quarantine
                                                    || x.Action == Net.RequestedAction.ReScan);
                        }

                        // Every kept item gets a history action built from the last parsed
                        // packet's scan mode and channel id, with "N/A" in place of a DetectionID.
                        _actions.Add(new RequestActionItem(_scanMode.ToString(), strChannelIdForGetOurRules, "N/A", ResourceMgr.Instance.GetValue("JID_OpenHistoryReports"), Net.RequestedAction.HistoryReports));

                        bool _supportBySpecificScanEngine = true;
                        if (packet.type == Protocol.AVScanner.PGAType)
                        {
                            try
                            {
                                _supportBySpecificScanEngine = new Version(packet.GetValue("version", "1.0.0.0")) >= new Version("14.0.0.0");
                            }
                            catch {
                                _supportBySpecificScanEngine = false;
                            }
                        }

                        // Support Actions by Specific PGA Scan Engine
                        if (_supportBySpecificScanEngine && _actions.Count > 0)
                        {
                            // With one action, that action's text labels the control; with
                            // several, the JID_SelectAction text is used. In both cases the whole
                            // list is serialized to JSON.
                            if (_actions.Count == 1)
                            {
                                lineItem.Actions = new ReportLine("", "", ReportSeverity.Normal, true, _actions.ElementAt(0).Text,
                                    Common.NewtonsoftHelper.SerializesObject(_actions), false, false, true);
                            }
                            else
                            {
                                lineItem.Actions = new ReportLine("", "", ReportSeverity.Normal, true,
                                    ResourceMgr.Instance.GetValue("JID_SelectAction"),
                                    Common.NewtonsoftHelper.SerializesObject(_actions), false, false, true);
                            }
                        }


                        // For PGAType packets, detection_action becomes AskUser for reported-only
                        // items and Remediate otherwise, and Remediate sticks. For example,
                        // [reported-only, remediated, reported-only] yields AskUser, then
                        // Remediate, then stays Remediate.
                        if (packet.type == Protocol.AVScanner.PGAType)
                        {
                            if (detection_action != AVUtils.ScanDetectionAction.DetectionActionRemediate)
                            {
                                detection_action = AVUtils.IsMalwareReportedOnly(packet.ObjectActions)
                                    ? AVUtils.ScanDetectionAction.DetectionActionAskUser
                                    : AVUtils.ScanDetectionAction.DetectionActionRemediate;
                            }

                            iItmemsCountInReport++;
                            blReportHasItems = true;

                            // A group's detailed lines start at the top for the group's first
                            // process or for any detected item, and at the end otherwise. The
                            // name, path and optional parameter lines then go to consecutive
                            // indices. With 3 existing lines, a later undetected process is
                            // written at 3, 4 and 5.
                            int nInsertIndex = packet.FirstProcessInGroup ? 0 : _detailedReport.Count;
                            if (packet.WasDetected)
                            {
                                //Detections should always be at top
                                nInsertIndex = 0;
                            }

                            try
                            {
                                // Path.GetFileName can throw on invalid characters. In that case
                                // the full path is used as the display name.
                                strShowDetailsText = Path.GetFileName(packet.ItemPath);
                            }
                            catch
                            {
                                strShowDetailsText = packet.ItemPath;
                            }

                            _detailedReport.Insert(nInsertIndex, new ReportLine { Text = strShowDetailsText, HighlightedText = strShowDetailsText, Severity = packet.WasDetected ? ReportSeverity.High : ReportSeverity.Normal });
                            _detailedReport.Insert(++nInsertIndex, new ReportLine { Text = packet.ItemPath, Severity = ReportSeverity.Normal });

                            if (!string.IsNullOrEmpty(packet.CommandLine))
                            {
                                _detailedReport.Insert(++nInsertIndex, new ReportLine { Text = ResourceMgr.Instance.GetValue("JID_AppParameters") + ":" + packet.CommandLine, Severity = ReportSeverity.Normal });
                            }
                        }

                        // Detected AppControl items are put at the front. GetScanReport(List)
                        // later re-sorts the lines by Time, while the channel-based GetScanReport
                        // keeps this order.
                        if(packet.ScanMode == AVUtils.ScanMode.scanModeApplicationControl && packet.WasDetected)
                        {
                            lineItemsV2.Insert(0, lineItem);
                        }
                        else
                             lineItemsV2.Add(lineItem);
                    }
                }


                // Global actions come from the scan's ConcludeScanPacket row, read from the
                // antivirus database, for modes that have one. A TotalStillInfected above zero
                // adds Remediate (only with reported-only items; JID_RemediateThreat for exactly
                // 1, JID_RemediateThreats otherwise), Exclude, ReScan and Quarantine. A missing
                // value reads as -1 and adds none of these. The manager and history actions are
                // added whenever the row exists.
                if (AVUtils.HasConcludeScanPacket(_scanMode))
                {
                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("@id", strChannelIdForGetOurRules));

                    DataTable dbData = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_GET_CONCLUDESCAN_BY_SCANID, parameters);
                    if (dbData != null)
                    {
                        if (dbData.Rows?.Count > 0)
                        {
                            GenericPacket packet = new GenericPacket(dbData.Rows[0][0].ToString());
                            var concludeScanTotalStillInfected = packet.GetIntValue("TotalStillInfected", -1);
                            if (concludeScanTotalStillInfected > 0)
                            {
                                Logger.Instance.Warn($"AntiVirusDal _generateScanReportV2 - There are {packet.GetIntValue("TotalStillInfected", -1)} unresolved malwares in channel:{strChannelIdForGetOurRules}, will offer Global actions.");
                                if(nMalwareOnlyCount > 0)
                                {
                                    _globalActions.Add(new RequestActionItem(_scanMode.ToString(), strChannelIdForGetOurRules, "N/A", concludeScanTotalStillInfected == 1 ? ResourceMgr.Instance.GetValue("JID_RemediateThreat") : ResourceMgr.Instance.GetValue("JID_RemediateThreats"), Net.RequestedAction.Remediate));
                                }
                                
                                _globalActions.Add(new RequestActionItem(_scanMode.ToString(), strChannelIdForGetOurRules, "N/A", ResourceMgr.Instance.GetValue("JID_ExcludeFromScanning"), Net.RequestedAction.Exclude));
                                _globalActions.Add(new RequestActionItem(_scanMode.ToString(), strChannelIdForGetOurRules, "N/A", ResourceMgr.Instance.GetValue("JID_ReScan"), Net.RequestedAction.ReScan));
                                _globalActions.Add(new RequestActionItem(_scanMode.ToString(), strChannelIdForGetOurRules, "N/A", ResourceMgr.Instance.GetValue("JID_MoveToQuarantine"), Net.RequestedAction.Quarantine));
                            }
                            _globalActions.Add(new RequestActionItem(_scanMode.ToString(), strChannelIdForGetOurRules, "N/A", ResourceMgr.Instance.GetValue("JID_ManageQuarantine"), Net.RequestedAction.QuarantineManager));
                            _globalActions.Add(new RequestActionItem(_scanMode.ToString(), strChannelIdForGetOurRules, "N/A", ResourceMgr.Instance.GetValue("JID_ManageExclusions"), Net.RequestedAction.ExclusionManager));
                            _globalActions.Add(new RequestActionItem(_scanMode.ToString(), strChannelIdForGetOurRules, "N/A", ResourceMgr.Instance.GetValue("JID_OpenHistoryReports"), Net.RequestedAction.HistoryReports));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is only logged. Lines, global actions and counters collected
                // before the failure still reach the returned report.
                Logger.Instance.Error($"AntiVirusDal _generateScanReportV2 Error -" + e.Message);
            }

            // Global actions get the same wsaMode filtering and the same Remediate-then-ReScan
            // ordering as the per-item menus.
            if (LocalConfig.wsaMode)
            {
                _globalActions.RemoveAll(x => x.Action == Net.RequestedAction.Quarantine).ToString();
            }

            if (_globalActions.Where(x => x.Action == Net.RequestedAction.ReScan).Any())
            {
                var obj = _globalActions.Where(x => x.Action == Net.RequestedAction.ReScan).FirstOrDefault();
                _globalActions.RemoveAll(x => x.Action == Net.RequestedAction.ReScan);
                _globalActions.Insert(0, obj);
            }

            if (_globalActions.Where(x => x.Action == Net.RequestedAction.Remediate).Any())
            {
                var obj = _globalActions.Where(x => x.Action == Net.RequestedAction.Remediate).FirstOrDefault();
                _globalActions.RemoveAll(x => x.Action == Net.RequestedAction.Remediate);
                _globalActions.Insert(0, obj);
            }


            // Any PGAType item makes this an ATC report. Its count covers only PGA items, and the
            // title key depends on detection_action and on whether the count is exactly 1. Any
            // "{0}" in the title is replaced with the count, so "X {0}" with 3 items becomes "X
            // 3".
            if (blReportHasItems)
            {
                ATCScanReportExV2 atcReport = new ATCScanReportExV2();

                atcReport.Header.itemsCount = iItmemsCountInReport;
                atcReport.Header.ScanMode = _scanMode;

                if (detection_action == AVUtils.ScanDetectionAction.DetectionActionAskUser)
                    atcReport.Header.Title = ResourceMgr.Instance.GetValue(atcReport.Header.itemsCount == 1 ? "JID_AppControlThreatDetect2" : "JID_AppControlThreatsDetect2");
                else
                    atcReport.Header.Title = ResourceMgr.Instance.GetValue(atcReport.Header.itemsCount == 1 ? "JID_OneAppBlocked" : "JID_SomeAppBlocked");

                atcReport.Header.Title = atcReport.Header.Title.Replace("{0}", atcReport.Header.itemsCount.ToString());
                atcReport.lines = lineItemsV2;
                atcReport.detailedReport = _detailedReport;
                return atcReport;
            }

            // Only PGA items fill _detailedReport, so a malware report carries no detailed lines.
            // Its itemsCount counts every kept line item.
            _detailedReport.Clear();

            return new MalwaresScanReportExV2 { Header = { itemsCount = lineItemsV2.Count, ScanMode = _scanMode }, GlobalActions = _globalActions, lines = lineItemsV2 };
        }

        /// <summary>
        /// Builds one ReportEntry per detection source: on-demand, real-time, optional download,
        /// PGA, plugin websites and optional privacy. Each entry holds a count since the cutoff, a
        /// description and its scan modes, and all entries are returned as a single JSON string.
        /// Queries read AntiVirusDataBaseFilePath, except the plugin entry, which reads
        /// MalwarePluginDataBaseFilePath.
        /// </summary>
        private static List<string> _getAntiVirusQuickReport(string dbPath, ReportFilterData filterData)
        {
            List<string> qReport = new List<string>();
            List<ReportEntry> entries = new List<ReportEntry>();
            int totalItems = 0;
            string des;
            string q = "";
            try
            {
                // Cutoff as a time_t. DurationDays 7 means now minus 7 days. Zero or less gives 0,
                // which every stored Time passes.
                int time = filterData.DurationDays > 0 ? CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-Convert.ToDouble(filterData.DurationDays))) : 0;


                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                // One parameter list serves every query below, since each query binds only @time.
                parameters.Add(new KeyValuePair<string, string>("@time", time.ToString()));

                string resKey = String.Empty;
                DataTable dbData = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_ODQuickReport, parameters);
                try
                {
                    // There is no DBNull check here. A NULL sum makes Convert.ToInt32 throw, and
                    // the empty catch leaves totalItems at 0.
                    totalItems = Convert.ToInt32(dbData.Rows[0][0]);
                }
                catch (Exception)
                { }

                // For the ROI reporter, the description is a short feature name and Data gets a
                // fixed per-source string. Other callers get a count sentence, and Data stays
                // empty. A count of 1 picks the ...Detect key and any other count the ...Detects
                // key.
                if (filterData.Data != Protocol.RequestedByROIReporter)
                {
                    if (totalItems == 1)
                        resKey = "JID_OnDemandThreatDetect";
                    else
                        resKey = "JID_OnDemandThreatsDetect";

                    des = ResourceMgr.Instance.GetTokendStringValue(resKey, new List<string>() { totalItems.ToString() });
                }
                else
                {
                    des = ResourceMgr.Instance.GetValue("JID_OnDemandScan");
                    q = "#00A7DC";
                }

                // The on-demand entry covers seven scan modes at once. totalItems is reset before
                // each later read, so a failed read reports 0 instead of the previous count.
                entries.Add(new ReportEntry() { Count = totalItems, Description = des, Data = q, ScanModes = new List<AVUtils.ScanMode>() { AVUtils.ScanMode.scanModeFullScan, AVUtils.ScanMode.scanModeQuickScan, AVUtils.ScanMode.scanModeLearningScan, AVUtils.ScanMode.scanModeSystemScan, AVUtils.ScanMode.scanModeShellScan, AVUtils.ScanMode.scanModeCustomScan, AVUtils.ScanMode.scanModeScheduledScan } });
                totalItems = 0;


                dbData = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_RTQuickReport, parameters);
                try
                {
                    totalItems = dbData.Rows[0][0] != DBNull.Value ? Convert.ToInt32(dbData.Rows[0][0]) : 0;
                }
                catch (Exception)
                { }

                if (filterData.Data != Protocol.RequestedByROIReporter)
                {
                    if (totalItems == 1)
                        resKey = "JID_AutoScanThreatDetect";
                    else
                        resKey = "JID_AutoScanThreatsDetect";

                    des = ResourceMgr.Instance.GetTokendStringValue(resKey, new List<string>() { totalItems.ToString() });
                }
                else
                {
                    des = ResourceMgr.Instance.GetValue("JID_OnAccessScan");
                    q = "#E11B22";
                }

                entries.Add(new ReportEntry() { Count = totalItems, Description = des, Data = q, ScanModes = new List<AVUtils.ScanMode>() { AVUtils.ScanMode.scanModeOnAccess } });

                // The download entry is added only for the brand checked here. Other brands have
                // no download entry at all, rather than an entry with zero.
                if (Brands.IsBrand(Brands.NordeVik))
                {
                    totalItems = 0;
                    dbData = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_DownloadQuickReport, parameters);
                    try
                    {
                        totalItems = dbData.Rows[0][0] != DBNull.Value ? Convert.ToInt32(dbData.Rows[0][0]) : 0;
                    }
                    catch (Exception)
                    { }

                    if (filterData.Data != Protocol.RequestedByROIReporter)
                    {
                        if (totalItems == 1)
                            resKey = "JID_DownloadScanThreatDetect";
                        else
                            resKey = "JID_DownloadScanThreatsDetect";

                        des = ResourceMgr.Instance.GetTokendStringValue(resKey, new List<string>() { totalItems.ToString() });
                    }
                    else
                    {
                        des = ResourceMgr.Instance.GetValue("JID_Downloads");
                        q = "#575866";
                    }

                    entries.Add(new ReportEntry() { Count = totalItems, Description = des, Data = q, ScanModes = new List<AVUtils.ScanMode>() { AVUtils.ScanMode.scanModeDownloadScan } });
                }

                

                totalItems = 0;

                dbData = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_PGAQuickReport, parameters);
                try
                {
                    totalItems = dbData.Rows[0][0] != DBNull.Value ? Convert.ToInt32(dbData.Rows[0][0]) : 0;
                }
                catch (Exception)
                { }

                if (filterData.Data != Protocol.RequestedByROIReporter)
                {
                    if (totalItems == 1)
                        resKey = "JID_MaliciousGroupBlocked";
                    else
                        resKey = "JID_JID_MaliciousGroupsBlocked";

                    // The PGA texts use GetStringValue. The text for a count of 1 is used as is,
                    // while the other text has "{0}" replaced with the count, so 4 becomes "4" in
                    // the string.
                    if (totalItems == 1)
                        des = ResourceMgr.Instance.GetStringValue(resKey, "");
                    else
                        des = ResourceMgr.Instance.GetStringValue(resKey, "").Replace("{0}", totalItems.ToString());
                }
                else
                {
                    des = ResourceMgr.Instance.GetValue("JID_Applications");
                    q = "#E4C912";
                }

                entries.Add(new ReportEntry() { Count = totalItems, Description = des, Data = q, ScanModes = new List<AVUtils.ScanMode>() { AVUtils.ScanMode.scanModeApplicationControl } });

                totalItems = 0;

                // Plugin detections are stored in the plugin database, so this query switches
                // files while reusing the same @time parameter.
                dbData = CommonDAL.GetDataBaseTable(CommonDAL.MalwarePluginDataBaseFilePath, AV_SQL_MALPLGQuickReport, parameters);
                try
                {
                    totalItems = dbData.Rows[0][0] != DBNull.Value ? Convert.ToInt32(dbData.Rows[0][0]) : 0;
                }
                catch (Exception)
                {
                }

                if (filterData.Data != Protocol.RequestedByROIReporter)
                {
                    if (totalItems == 1)
                        resKey = "JID_WebSiteBlocked";
                    else
                        resKey = "JID_JID_WebSitesBlocked";

                    des = ResourceMgr.Instance.GetTokendStringValue(resKey, new List<string>() { totalItems.ToString() });
                }
                else
                {
                    des = ResourceMgr.Instance.GetValue("JID_MalwarePluginFeature");
                    q = "#FF6700";
                }


             
                entries.Add(new ReportEntry() { Count = totalItems, Description = des, Data = q, ScanModes = new List<AVUtils.ScanMode>() { AVUtils.ScanMode.scanModeURLScan } });

                

                // The privacy entry needs EnableCamMicDetector or the brand check, and also
                // PrivacyFeatureSupported. Without both, no privacy entry is added.
                if(ObjectModule.TODO.TODO.EnableCamMicDetector || Brands.IsBrand(Brands.NordeVik))
                {
                    if(CommonHelper.PrivacyFeatureSupported)
                    {
                        totalItems = 0;
                        dbData = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_PrivacyQuickReport, parameters);
                        try
                        {
                            totalItems = dbData.Rows[0][0] != DBNull.Value ? Convert.ToInt32(dbData.Rows[0][0]) : 0;
                        }
                        catch (Exception)
                        { }

                        if (filterData.Data != Protocol.RequestedByROIReporter)
                        {
                            if (totalItems == 1)
                                resKey = "JID_PrivacyScanThreatDetect";
                            else
                                resKey = "JID_PrivacyScanThreatsDetect";

                            des = ResourceMgr.Instance.GetTokendStringValue(resKey, new List<string>() { totalItems.ToString() });
                        }
                        else
                        {
                            des = ResourceMgr.Instance.GetValue("JID_Privacy");
                            q = "#96538c";
                        }

                        entries.Add(new ReportEntry() { Count = totalItems, Description = des, Data = q, ScanModes = new List<AVUtils.ScanMode>() { AVUtils.ScanMode.scanModeCamMicScan } });
                    }
                }
                

                // Sorts by Count, descending, only when some source has detections.
                // OrderByDescending is stable, so ties keep their insertion order. When every
                // count is 0, the fixed source order is kept.
                if (entries.FindAll(x => x.Count > 0)?.Count > 0)
                    entries = entries.OrderByDescending(x => x.Count).ToList();
                
            }
            catch (Exception e)
            {
                Logger.Instance.Error("AntiVirus._getQuickReport Error - " + e.Message);
            }

            // Entries gathered before an exception are still serialized, so a partial report is
            // returned instead of nothing.
            qReport.Add(Common.NewtonsoftHelper.SerializesObject(entries));
            return qReport;
        }

        /// <summary>
        /// Counts plugin detections since lastDays ago and returns one serialized
        /// AVQuickReportItem, holding the count and a description whose "{0}" is replaced with it.
        /// An exception returns an empty list.
        /// </summary>
        private static List<string> _getMalPlgQuickReport(string dbPath, double lastDays)
        {
            try
            {
                AVQuickReportItem malPlgQuickReport = new AVQuickReportItem();
                int time = lastDays > 0 ? CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-lastDays)) : 0;
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@time", time.ToString()));
                string queryString = string.Empty;
                DataTable dbData = CommonDAL.GetDataBaseTable(CommonDAL.MalwarePluginDataBaseFilePath, AV_SQL_MALPLGQuickReport, parameters);
                try
                {
                    // A NULL sum makes Convert throw. The catch leaves MalPlgThreatsDetected at
                    // the value AVQuickReportItem starts with.
                    malPlgQuickReport.MalPlgThreatsDetected = Convert.ToInt32(dbData.Rows[0][0]);
                }
                catch (Exception)
                { }

                // A count of exactly 1 picks JID_OneWebsiteBlocked; every other count picks
                // JID_SomeWebsitesBlocked.
                if (malPlgQuickReport.MalPlgThreatsDetected == 1)
                    queryString = "JID_OneWebsiteBlocked";
                else
                    queryString = "JID_SomeWebsitesBlocked";

                malPlgQuickReport.MalPlgThreatsDetectedDesc = ResourceMgr.Instance.GetStringValue(queryString, "");
                malPlgQuickReport.MalPlgThreatsDetectedDesc = malPlgQuickReport.MalPlgThreatsDetectedDesc.Replace("{0}", malPlgQuickReport.MalPlgThreatsDetected.ToString());
                return new List<string> { Common.NewtonsoftHelper.SerializesObject(malPlgQuickReport) };
            }
            catch (Exception e)
            {
                Logger.Instance.Error("AntiVirus._getQuickReport Error - " + e.Message);
            }
            return new List<string>();
        }

        //Get Anti-Virus And MalPlg Full Report
        public static List<string> _getFullReportAVAndMalPlg(ReportFilterData2 filterData)
        {
            // Gathers full-report rows from both the antivirus and the plugin database and hands
            // them, with the filter, to CommonDAL.GenerateAntiMalwareHistoryReport. It returns
            // each resulting item as JSON, newest DetectionTime first. An exception yields an
            // empty list.
            List<string> fullReport = new List<string>();
            List<KeyValuePair<string, DBAttribute>> data = new List<KeyValuePair<string, DBAttribute>>();
            try
            {
                // DurationDays 30 gives now minus 30 days as a time_t. Zero or less gives 0, which
                // admits all rows.
                int time = filterData.DurationDays > 0 ? CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-filterData.DurationDays)) : 0;
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@time", time.ToString()));
                DataTable dbData = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_FullReport, parameters);
                string data_ = "";
                if (dbData != null)
                {
                    foreach (DataRow row in dbData.Rows)
                    {
                        try
                        {
                            data_ = row[0].ToString();
                            // A row whose Attributes value does not convert, such as NULL, throws
                            // here and is skipped on its own without stopping the loop.
                            int a = Convert.ToInt32(row[1]);
                            data.Add(new KeyValuePair<string, DBAttribute>(data_, (DBAttribute)a));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Uses the same @time parameter on the second file. Plugin rows are appended after
                // the antivirus rows, and the final order comes from the sort on DetectionTime.
                dbData = CommonDAL.GetDataBaseTable(CommonDAL.MalwarePluginDataBaseFilePath, AV_SQL_MalPlgFullReport, parameters);
                if (dbData != null)
                {
                    foreach (DataRow row in dbData.Rows)
                    {
                        try
                        {
                            data_ = row[0].ToString();
                            int a = Convert.ToInt32(row[1]);
                            data.Add(new KeyValuePair<string, DBAttribute>(data_, (DBAttribute)a));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                List<AVScanHistoryItem> scanReports = CommonDAL.GenerateAntiMalwareHistoryReport(data, filterData);
                data.Clear();
                return scanReports.OrderByDescending(x => x.DetectionTime).ToList().ConvertAll(x => Common.NewtonsoftHelper.SerializesObject(x));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - " + ex.Message);
            }
            finally
            {
                // Clears the collected row list on both the success path and the failure path.
                data?.Clear();
            }

            return fullReport;
        }

        /// <summary>
        /// Runs a caller-supplied full-report query against a caller-supplied database. Rows are
        /// converted the same way as in the combined report, but no filter is passed to
        /// GenerateAntiMalwareHistoryReport.
        /// </summary>
        public static List<string> _getFullReport(string dbPath, string query, double lastDays)
        {
            List<string> fullReport = new List<string>();
            try
            {
                int time = lastDays > 0 ? CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-lastDays)) : 0;
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@time", time.ToString()));
                List<KeyValuePair<string, DBAttribute>> data = new List<KeyValuePair<string, DBAttribute>>();
                DataTable dbData = CommonDAL.GetDataBaseTable(dbPath, query, parameters);
                string data_ = "";
                if (dbData != null)
                {
                    foreach (DataRow row in dbData.Rows)
                    {
                        try
                        {
                            data_ = row[0].ToString();
                            int a = Convert.ToInt32(row[1]);
                            data.Add(new KeyValuePair<string, DBAttribute>(data_, (DBAttribute)a));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                List<AVScanHistoryItem> scanReports = CommonDAL.GenerateAntiMalwareHistoryReport(data, null);
                data.Clear();
                return scanReports.OrderByDescending(x => x.DetectionTime).ToList().ConvertAll(x => Common.NewtonsoftHelper.SerializesObject(x));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - " + ex.Message);
            }
            return fullReport;
        }
        #endregion
        #region AntiVirus Database

        /// <summary>
        /// Builds a report from detection JSON and serializes it for the caller. Normal pages get
        /// two strings, the header followed by the full report. The quarantine page gets either one
        /// string holding the items grouped by scan, or one string per line item, newest first. Any
        /// failure, including the list returned for null data, ends as an empty list.
        /// </summary>
        public static List<string> GetScanReport(List<string> data, bool forQuarantine = false, Func<List<string>, Dictionary<string, bool>> CheckQuarantineItemsExistsFunc = null)
        {
            try
            {
                object report = _generateScanReportV2(data, forQuarantine, CheckQuarantineItemsExistsFunc);

                var mcSettings = new MCSettingsPacket();
                // The settings file is read under CommonHelper._globalPoliciesLocker. When the
                // file is absent, the default MCSettingsPacket and its view mode apply.
                if (File.Exists(MCSettingsPacket.MCSettingsFilePath(ProductType.SuiteProduct)))
                {
                    lock (CommonHelper._globalPoliciesLocker)
                    {
                        mcSettings = Common.NewtonsoftHelper.DeserializeObject<MCSettingsPacket>(File.ReadAllText(MCSettingsPacket.MCSettingsFilePath(ProductType.SuiteProduct)));
                    }
                }

                if (report is MalwaresScanReportExV2)
                {
                    MalwaresScanReportExV2 report_ = (MalwaresScanReportExV2)report;

                    // Sorts newest first, which replaces the front-insertion order chosen in
                    // _generateScanReportV2.
                    report_.lines = report_.lines.OrderByDescending(x => x.Time).ToList();
                    if (forQuarantine)
                    {
                        // Groups quarantine items by ScanID. The header names the scan mode (or,
                        // for custom scans, the scan name cut by TrimEndWithDots(40)), then the
                        // item count and the latest item time. Three items produce the
                        // JID_FewItems text filled with "3".
                        var data_ = report_.lines.GroupBy(item => item.ScanID).Select(x =>
                                    {
                                        return new QuarantineGroupedItems()
                                        {
                                            ScanID = x.ElementAt(0).ScanID,
                                            header = new ReportLine()
                                            {
                                                Text = (x.ElementAt(0).ScanMode != ((int)AVUtils.ScanMode.scanModeCustomScan).ToString() ? AVUtils.ScanModeAsText(x.ElementAt(0).ScanMode, x.ElementAt(0).IsImportScanItem) : string.IsNullOrEmpty(x.ElementAt(0).ScanName) ? AVUtils.ScanModeAsText(x.ElementAt(0).ScanMode) : x.ElementAt(0).ScanName.TrimEndWithDots(40)) + (x.Count() == 1 ? ", " + ResourceMgr.Instance.GetValue("JID_OneItem") : ", " + ResourceMgr.Instance.GetTokendStringValue("JID_FewItems", new List<string> { x.Count().ToString() })) + " " + CommonHelper.DateTimeToDisplayFormat(x.Max(a => a.Time)),
                                                HighlightedText = x.ElementAt(0).ScanMode != ((int)AVUtils.ScanMode.scanModeCustomScan).ToString() ? AVUtils.ScanModeAsText(x.ElementAt(0).ScanMode, x.ElementAt(0).IsImportScanItem) : string.IsNullOrEmpty(x.ElementAt(0).ScanName) ? AVUtils.ScanModeAsText(x.ElementAt(0).ScanMode) : x.ElementAt(0).ScanName.TrimEndWithDots(40)
                                            },
                                            lines = x.ToList().OrderByDescending(t => t.Time).ToList()
                                        };
                                    }
                                );

                        // If more ScanMode should be excluded from grouping, include here.
                        if (mcSettings.QurantineViewMode == QurantineViewMode.ListView || data_ == null ||
                            (data_ != null && data_.Count() == 1 &&
                             report_.lines.ElementAt(0).ScanMode == ((int)AVUtils.ScanMode.scanModeUnknown).ToString()))
                        {
                            // List view, or a single group whose first line has the Unknown scan
                            // mode, returns one JSON string per line instead of the grouped form.
                            // ElementAt(0) is evaluated only after Count() == 1 holds, so an empty
                            // report takes the grouped path and serializes an empty group list.
                            return report_.lines
                                .OrderByDescending(x => x.Time)
                                .ToList().ConvertAll(x => Common.NewtonsoftHelper.SerializesObject(x));
                        }

                        return new List<string> { Common.NewtonsoftHelper.SerializesObject(data_) };
                    }

                    // Returns two strings: the header on its own, followed by the full report
                    // object.
                    return new List<string> { Common.NewtonsoftHelper.SerializesObject(report_.Header), Common.NewtonsoftHelper.SerializesObject(report_) };
                }

                if (report is ATCScanReportExV2)
                {
                    ATCScanReportExV2 report_ = (ATCScanReportExV2)report;
                    report_.lines = report_.lines.OrderByDescending(x => x.Time).ToList();
                    if (forQuarantine)
                    {
                        // ATC reports are grouped the same way, but the header uses the scan-mode
                        // name and the list-view setting is not consulted.
                        var data_ = report_.lines.GroupBy(item => item.ScanID).Select(x =>
                            new QuarantineGroupedItems()
                            {
                                ScanID = x.ElementAt(0).ScanID,
                                header = new ReportLine()
                                {
                                    Text = AVUtils.ScanModeAsText(x.ElementAt(0).ScanMode) + (x.Count() == 1 ? ", " + ResourceMgr.Instance.GetValue("JID_OneItem") : ", " + ResourceMgr.Instance.GetTokendStringValue("JID_FewItems", new List<string> { x.Count().ToString() })) + " " + CommonHelper.DateTimeToDisplayFormat(x.Max(a => a.Time)),
                                    HighlightedText = AVUtils.ScanModeAsText(x.ElementAt(0).ScanMode)
                                },
                                lines = x.ToList().OrderByDescending(t => t.Time).ToList()
                            }
                        );

                        // If more ScanMode should be excluded from grouping, include here.
                        if (data_ == null ||
                            (data_ != null && data_.Count() == 1 &&
                             report_.lines.ElementAt(0).ScanMode == ((int)AVUtils.ScanMode.scanModeUnknown).ToString()))
                        {
                            return report_.lines
                                .OrderByDescending(x => x.Time)
                                .ToList().ConvertAll(x => Common.NewtonsoftHelper.SerializesObject(x));
                        }

                        return new List<string> { Common.NewtonsoftHelper.SerializesObject(data_) };
                    }

                    return new List<string> { Common.NewtonsoftHelper.SerializesObject(report_.Header), Common.NewtonsoftHelper.SerializesObject(report_) };
                }

                // Reached for any other result type, notably the plain list returned for null
                // data. The catch turns this into an empty list.
                throw new Exception("Antivirus Dal GetScanReport - unsupported type:" + report.GetType().Name);
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal GetScanReport,  forQuarantine:{forQuarantine}, Exception - {e.Message}");
            }

            return new List<string>();
        }


        #region Packet And Attribute Store

        /// <summary>
        /// Returns the packets of specific channelid
        /// </summary>
        /// <param name="dbPath"></param>
        /// <param name="channelid"></param>
        /// <returns></returns>
        public static List<AVMalwareDetectPacket> GetScanDetectionPackets(string dbPath, string channelid)
        {
            // Loads the MalwareDetectPacket rows of a channel and parses each one. Rows whose
            // parsing throws are skipped, and a null table gives an empty list.
            List<AVMalwareDetectPacket> values = new List<AVMalwareDetectPacket>();
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            parameters.Add(new KeyValuePair<string, string>("@channelid", channelid));

            DataTable data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GETSpecificScanData, parameters);
            if (data == null)
                return values;

            foreach (DataRow row in data.Rows)
            {
                try
                {
                    values.Add(AVMalwareDetectPacket.GetPacketEx(row[0].ToString()));
                }
                catch (Exception)
                {
                }
            }
            return values;
        }

        /// <summary>
        /// Channel-based report. It reads the channel's detection JSON from dbPath, builds a
        /// normal-page report and returns the header and report strings, without the re-sorting or
        /// quarantine grouping done by the list overload.
        /// </summary>
        public static List<string> GetScanReport(string dbPath, string channelid, Func<List<string>, Dictionary<string, bool>> CheckQuarantineItemsExistFunc = null)
        {
            List<string> data = new List<string>();
            try
            {
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@channelid", channelid));

                DataTable dbData = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GETSpecificScanData, parameters);
                if (dbData == null)
                    return new List<string>();

                foreach (DataRow row in dbData.Rows)
                {
                    try
                    {
                        data.Add(row[0].ToString());
                    }
                    catch (Exception)
                    {
                    }
                }

                // An empty channel still produces a MalwaresScanReportExV2 with itemsCount 0,
                // because there is no PGA item to switch the report type.
                object report = _generateScanReportV2(data, false, CheckQuarantineItemsExistFunc);

                if (report is MalwaresScanReportExV2)
                {
                    MalwaresScanReportExV2 report_ = (MalwaresScanReportExV2)report;
                    return new List<string> { Common.NewtonsoftHelper.SerializesObject(report_.Header), Common.NewtonsoftHelper.SerializesObject(report_) };
                }

                if (report is ATCScanReportExV2)
                {
                    ATCScanReportExV2 report_ = (ATCScanReportExV2)report;
                    return new List<string> { Common.NewtonsoftHelper.SerializesObject(report_.Header), Common.NewtonsoftHelper.SerializesObject(report_) };
                }

                throw new Exception("Antivirus Dal GetScanReport - " + channelid + ", unsupported type:" + report.GetType().Name);
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal GetScanReport,  dbPath:{dbPath}, channelid:{channelid}, Exception - {e.Message}");
            }

            return new List<string>();
        }

        /// <summary>
        /// Get the detection packet by detection id
        /// </summary>
        /// <param name="channelid">The scan channel id, used for logging</param>
        /// <param name="detectionid">It is the AVMalwareDetectPacket detection ID</param>
        /// <param name="databasePath">Mac need sperical db - pga app uses general db, shal use specical db</param> 
        /// <returns></returns>
        public static AVMalwareDetectPacket GetDetectionPacketByDetectionID(string channelid, string detectionid, string databasePath = "")
        {
            // Uses the first row for the DetectionID, and an empty databasePath selects the
            // antivirus database. If no row matches, Rows[0] throws, which is logged, and null is
            // returned. channelid is used only in the log message.
            string dbPath = "";
            try
            {
                dbPath = string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath;
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@detectid", detectionid));
                DataTable data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GETDetectionPacketByDetectionID, parameters);
                if (data == null)
                    return null;

                return AVMalwareDetectPacket.GetPacketEx(data.Rows[0][0].ToString());
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal GetDetectionPacketByDetectionID,  dbPath:{dbPath}, channelid:{channelid}, detectionid:{detectionid}, Exception - {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Returns list of AVMalwareDetectPacket or string
        /// </summary>                                    
        /// <typeparam name="T">AVMalwareDetectPacket | string</typeparam>
        /// <param name="detectionIDs">a list of detection ids</param>
        /// <param name="databasePath">Mac need sperical db - pga app uses general db, shal use specical db</param>
        /// <returns></returns>
        public static List<T> GetDetectionPacketsByDetectionIDs<T>(List<string> detectionIDs, string databasePath = "")
        {
            // Loads rows for many DetectionIDs in chunks and returns them as raw JSON strings (T =
            // string) or parsed packets (T = AVMalwareDetectPacket). Any other T throws inside the
            // loop, and the items collected so far are returned. Duplicate IDs are reported and
            // then removed before querying. Row order follows the database, not the input list.
            List<T> list = new List<T>();
            try
            {
                int detectienDistCount = detectionIDs.Distinct().Count();
                if (detectionIDs.Count != detectienDistCount)
                {
                    Logger.Instance.Fatal($"AntivirusDal GetDetectionPacketsByDetectionIDs,  dbPath:{databasePath}, detectionIDs count:{detectionIDs.Count()} != detectionIDs-Distinct count{detectienDistCount}, DetectionID Duplications exist !!!");

                    // Selects every occurrence after the first. ["a","a","a","b"] yields
                    // ["a","a"], and the message reports 4 IDs, of which 4 - 2 distinct = 2 are
                    // non-unique.
                    var duplicatedDetectionids = detectionIDs.GroupBy(s => s)
                                                     .SelectMany(grp => grp.Skip(1));
                    string dbgMessage = $"This is a debug warnning message for the tester/developer:\r\n\r\n{GlobalVar.BRAND_NAME} has detected that the scan IDs associated with this scan are not unique, out of {detectionIDs.Count} detection IDs, {detectionIDs.Count - detectienDistCount} have been detected as non-unique.";
                    if(duplicatedDetectionids != null && duplicatedDetectionids.Count() > 0)
                    {
                        dbgMessage += $"\r\nDuplicated Detection IDs:{Common.NewtonsoftHelper.SerializesObject(duplicatedDetectionids) }";
                    }

                    // Only development builds show the message, by running the executable named by
                    // GlobalVar.MessengerName from the suite install folder through
                    // ProcessHelper.ExecuteAsLoggedUserEx. The log receives the message when there
                    // are at most 100 duplicates.
                    if(GlobalVar.bDevBuild)
                    {
                        string args = SetupArgs.showMessageDialog + $" {GlobalVar._slash}{dbgMessage}{GlobalVar._slash}";
                        int processId;
                        ProcessHelper.ExecuteAsLoggedUserEx(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName), args, 0, out processId, true, 0, -1);
                    }

                    if (duplicatedDetectionids != null && duplicatedDetectionids.Count() <= 100)
                        Logger.Instance.Fatal(dbgMessage);

                    // Deduplicating before chunking keeps the same ID from being bound twice and
                    // its row from being returned twice.
                    detectionIDs = detectionIDs.Distinct().ToList();
                }

                // Chunking examples: 105 IDs give chunksCount 2 and remainder 5, so the ranges are
                // [0,50), [50,100) and [100,105). Exactly 100 IDs give remainder 0 and no third
                // chunk. An empty list runs no query at all.
                var chunksCount = detectionIDs.Count() / chunkSize;
                var remainder = detectionIDs.Count() - (chunksCount * chunkSize);
                var chunks = new List<List<string>>();
                if (chunksCount > 0)
                {
                    for (int i = 0; i < chunksCount; i++)
                    {
                        chunks.Add(detectionIDs.GetRange(i * chunkSize, chunkSize));
                    }
                }
                if (remainder > 0)
                {
                    chunks.Add(detectionIDs.GetRange(detectionIDs.Count() - remainder, remainder));
                }

                string dbPath = string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath;
                DataTable data = null;
                string strSQL = AV_SQL_CHUNKS_GETDetectionPacketsByDetectionIDs;
                String strParams = "";

                foreach (var chunk in chunks)
                {
                    // Prepare Paramaterized SQL for QueryItems
                    strSQL = AV_SQL_CHUNKS_GETDetectionPacketsByDetectionIDs;
                    strParams = "";
                    // Placeholders are numbered within each chunk, so every chunk reuses
                    // @detectid0 up to @detectid49. A 3-ID chunk produces "(DetectionID =
                    // @detectid0 OR DetectionID = @detectid1 OR DetectionID = @detectid2)".
                    for (int i = 0; i < chunk.Count(); i++)
                    {
                        if (strParams.Length > 0) strParams += " OR ";
                        strParams += String.Format("DetectionID = @detectid{0}", i);
                    }
                    strSQL += "(" + strParams + ")";
                    List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < chunk.Count(); i++)
                    {
                        parameters.Add(new KeyValuePair<string, string>(String.Format("@detectid{0}", i), chunk.ElementAt(i)));
                    }
                    // end of prepare Paramaterized SQL for QueryItems

                    data = CommonDAL.GetDataBaseTable(dbPath, strSQL, parameters);
                    {
                        if (data != null)
                        {
                            foreach (DataRow row in data.Rows)
                            {
                                if (typeof(T).Equals(typeof(string)))
                                {
                                    list.Add((T)Convert.ChangeType(row[0].ToString(), typeof(T)));
                                }
                                else if (typeof(T).Equals(typeof(AVMalwareDetectPacket)))
                                {
                                    // For a reference type, Convert.ChangeType returns the same
                                    // object, or null for a null packet. Null packets are removed
                                    // after the loop.
                                    list.Add((T)Convert.ChangeType(AVMalwareDetectPacket.GetPacketEx(row[0].ToString()), typeof(T)));
                                }
                                else
                                    throw new Exception($"Type:{typeof(T)} is not supported");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"AntivirusDal GetDetectionPacketsByDetectionIDs, Type:{typeof(T)}, dbPath:{databasePath}, detectionIDs count:{detectionIDs.Count()}, Error:{ex.Message}");
            }

            // Empty strings and null packets are dropped, so the result can be shorter than the
            // input list.
            if (typeof(T).Equals(typeof(string)))
                list.RemoveAll(x => string.IsNullOrEmpty((string)(object)x));
            else if (typeof(T).Equals(typeof(AVMalwareDetectPacket)))
                list.RemoveAll(x => (object)x == null);
            return list;
        }

        /// <summary>
        /// This is for remediate actions, we want the exact packet that detect the item
        /// </summary>
        /// <param name="qurantineID"></param>
        /// <param name="databasePath">Mac need sperical db - pga app uses general db, shal use specical db</param> 
        /// <returns></returns>
        public static AVMalwareDetectPacket GetDetectionPacketByQurantineID(string qurantineID, string databasePath = "")
        {
            // Same shape as the DetectionID lookup, but keyed on the QurantineID column. The first
            // match wins, and a missing row yields null after logging.
            string dbPath = "";
            try
            {
                dbPath = string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath;
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@qurantineid", qurantineID));
                DataTable data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GETDetectionPacketByQurantineID, parameters);
                if (data == null)
                    return null;

                return AVMalwareDetectPacket.GetPacketEx(data.Rows[0][0].ToString());
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal GetDetectionPacketByQurantineID,  dbPath:{dbPath}, qurantineID:{qurantineID}, Exception - {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// This is useful when we get the actions for "Action" column which are QurantineManager based, there may be packets that are related to the qurantineids that are from previous scans, which will bring in old quarantine actions(Restore, delete etc), which must not be displayed.
        /// This function returns the packets that detected the items pointed by qurantine ids array. NOTE: It assumes the given qurantine ids are already filtered on scanid.
        /// </summary>
        /// <typeparam name="T">AVMalwareDetectPacket | string</typeparam>
        /// <param name="qurantineIDs"></param>
        /// <param name="databasePath">Mac need sperical db - pga app uses general db, shal use specical db</param> 
        /// <returns></returns>
        public static List<T> GetDetectionPacketsByQurantineIDs<T>(List<string> qurantineIDs, string databasePath = "")
        {
            // Maps quarantine IDs to DetectionIDs with QurantineIDsToDetectionIDs, then loads
            // those detections. Duplicate quarantine IDs are only logged; duplicate DetectionIDs
            // are removed in the second lookup.
            List<T> list = new List<T>();
            try
            {
                if (qurantineIDs.Count != qurantineIDs.Distinct().Count())
                {
                    Logger.Instance.Fatal($"AntivirusDal GetDetectionPacketsByQurantineIDs,  dbPath:{databasePath}, qurantineIDs count:{qurantineIDs.Count()}, QuarantineID Duplications exist !!!");
                }

                // The database path is passed on to both lookups.
                return GetDetectionPacketsByDetectionIDs<T>(QurantineIDsToDetectionIDs(qurantineIDs, "", databasePath), databasePath);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"AntivirusDal GetDetectionPacketsByQurantineIDs,  dbPath:{databasePath}, qurantineIDs count:{qurantineIDs.Count()}, Error:{ex.Message}");
            }

            return list;
        }


        /// <summary>
        /// Gets the detctionpacket and packet attribute for a given detection ID
        /// </summary>
        /// <param name="detectionid"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static AVMalwareDetectPacket GetDetectionPacketAndAttribute(string detectionid, out DBAttribute attribute)
        {
            // Reads the packet and its stored flags from the antivirus database. attribute is set
            // to None first, so it has a value on every failure path. The flags are assigned
            // before the JSON is parsed, so a parse failure leaves them set to the stored value.
            attribute = DBAttribute.None;
            string dbPath = "";
            try
            {
                dbPath = CommonDAL.AntiVirusDataBaseFilePath;
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@detectid", detectionid));
                DataTable data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GETDetectionPacketByDetectionID, parameters);
                if (data == null)
                    return null;

                attribute = (DBAttribute)Convert.ToInt32(data.Rows[0][1]);
                return AVMalwareDetectPacket.GetPacketEx(data.Rows[0][0].ToString());
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal GetDetectionPacketAndAttribute,  dbPath:{dbPath}, detectionid:{detectionid}, Exception - {e.Message}");
            }

            return null;
        }

        public static List<AVMalwareDetectPacket> GetDetectionPacketsFromConcludeScan(string id)
        {
            // Returns the detection packets stored under a scan ID with the ODType type. A null
            // table is turned into an exception so that it gets logged, and the list then stays
            // empty.
            var items = new List<AVMalwareDetectPacket>();
            try
            {
                var parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@id", id));

                DataTable dbData = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_GET_DETECTION_PACKETS_FROM_CONCLUDE_SCAN, parameters);
                if (dbData == null)
                    throw new Exception("CommonDAL.GetDataBaseTable failed");

                foreach (DataRow row in dbData.Rows)
                {
                    try
                    {
                        AVMalwareDetectPacket packet = AVMalwareDetectPacket.GetPacketEx(row[0].ToString());
                        items.Add(packet);
                    }
                    catch (Exception)
                    {
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal GetDetectionPacketsFromConcludeScan, id:{id}, Exception:{e.Message}");
            }

            return items;
        }



        /// <summary>
        /// 
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="databasePath">Mac need sperical db - pga app uses general db, shal use specical db</param>
        /// <returns></returns>
        public static bool StorePacket(GenericPacket packet, string databasePath = null)
        {
            // Inserts one event row for a packet, with flags derived from the packet. A
            // MalwareDetectPacket produced by a remediation scan invoked through the remediation
            // API updates the original detection instead of being inserted. A remediation
            // ConcludeScanPacket rewrites the stored conclude packet's TotalStillInfected and
            // returns without inserting when that row exists. Returns true when the insert changed
            // a row.
            try
            {
                DBAttribute attribute = DBAttribute.None;

                // The generic packet is re-parsed as a detection packet so its typed flags can be
                // read.
                if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeMalwareDetectPacket))
                {
                    // Update Attribute if StilllInfected or Quarantined
                    AVMalwareDetectPacket _pkt = AVMalwareDetectPacket.GetPacketEx(packet.ToJson());

                    if (!string.IsNullOrEmpty(_pkt.SourceScanID) && _pkt.RemediateScan && _pkt.ScanInvokedByRemediationScanAPI)
                    {
                        // The null databasePath makes this update use the antivirus database.
                        return UpdatePacketsWithRemediationScanResults(_pkt, null);
                    }

                    // StillInfected and RebootRequired are the only flags this method sets. Action
                    // flags are added later by the update methods.
                    if (_pkt.ItemStillInfected)
                    {
                        attribute |= DBAttribute.StillInfected;
                    }

                    if (_pkt.RebootRequired)
                    {
                        attribute |= DBAttribute.RebootRequired;
                    }
                }
                else if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeConcludeScanPacket))
                {
                    // Update Attribute if RebootPending - For Future use
                    var concludeScanPacket = AVConcludeScanPacket.GetPacketEx(packet.ToJson());

                    if (concludeScanPacket.RemediateScan)
                    {
                        Logger.Instance.Trace($"StorePacket - channelid:{concludeScanPacket.SourceScanID}, concludeScanPacket.MalwaresDetected:{concludeScanPacket.MalwaresDetected}. concludeScanPacket.RemediateScan, calculating TotalStillInfected...");

                        // Totals the still-infected counts of the source scan's detection packets.
                        // Three packets holding 1, 0 and 2 give 3.
                        int sumTotalStillInfected = 0;
                        foreach (AVMalwareDetectPacket dp in GetDetectionPacketsFromConcludeScan(concludeScanPacket.SourceScanID))
                        {
                            sumTotalStillInfected += dp.TotalStillInfected;
                        }

                        Logger.Instance.Trace($"StorePacket - channelid:{concludeScanPacket.SourceScanID}, AVMalwareDetectPacket TotalStillInfected:{sumTotalStillInfected}");

                        // Update Conclude with current resolution stats
                        var parameters = new List<KeyValuePair<string, string>>();
                        parameters.Add(new KeyValuePair<string, string>("@id", concludeScanPacket.SourceScanID));
                        // The stored conclude row is read from the antivirus database and written
                        // back to databasePath when one is given, otherwise to the same antivirus
                        // file.
                        DataTable dbData = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_GET_CONCLUDESCAN_BY_SCANID, parameters);
                        if (dbData != null)
                        {
                            if (dbData.Rows?.Count > 0)
                            {
                                AVConcludeScanPacket cScanPacket = AVConcludeScanPacket.GetPacketEx(dbData.Rows[0][0].ToString());
                                cScanPacket.TotalStillInfected = sumTotalStillInfected;
                                
                                // @id is already in the list, so adding @RowJsonData completes the
                                // parameters of the update statement.
                                parameters.Add(new KeyValuePair<string, string>("@RowJsonData", cScanPacket.ToJson()));


                                CommonDAL.ExecuteNonQueryWithParams(string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath, AV_SQL_UPDATE_CONCLUDESCAN_BY_SCANID, parameters);
                                return true;
                            }
                        }
                    }

                    // Reached by non-remediation conclude packets, and by remediation ones whose
                    // stored conclude row was not found; both are then inserted as new rows.
                    if (concludeScanPacket.RebootRequired)
                    {
                        attribute |= DBAttribute.RebootRequired;
                    }
                }

                var parameters_ = new List<KeyValuePair<string, string>>();
                {
                    parameters_.Add(new KeyValuePair<string, string>("@type", packet.type));
                    parameters_.Add(new KeyValuePair<string, string>("@subtype", packet.subtype));
                    parameters_.Add(new KeyValuePair<string, string>("@id", packet.channelid));
                    // Packets without these values get "-1" for the two ID columns and empty
                    // strings for the hash, time and count columns.
                    parameters_.Add(new KeyValuePair<string, string>("@detectid", packet.GetValue("DetectionID", "-1")));
                    parameters_.Add(new KeyValuePair<string, string>("@qurantineid", packet.GetValue("QurantineID", "-1")));
                    parameters_.Add(new KeyValuePair<string, string>("@md5", packet.GetValue("ObjectMD5", "")));
                    parameters_.Add(new KeyValuePair<string, string>("@sha2", packet.GetValue("ObjectSHA2", "")));
                    parameters_.Add(new KeyValuePair<string, string>("@time", packet.GetValue("CreationTime", "")));
                    parameters_.Add(new KeyValuePair<string, string>("@malwares_detected", packet.GetValue("MalwaresDetected", "")));
                    parameters_.Add(new KeyValuePair<string, string>("@RowJsonData", packet.ToJson()));
                    // The flags are stored as the long value in decimal text, so StillInfected |
                    // RebootRequired is stored as the sum of the two bit values.
                    parameters_.Add(new KeyValuePair<string, string>("@Attributes", ((long)attribute).ToString()));
                }

                int? changes = CommonDAL.ExecuteNonQueryWithParams(string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath,
                    AV_SQL_INSERT_PACKET, parameters_);
                // A null count or zero affected rows is reported to the caller as a failure.
                if (changes == null || changes == 0) return false;
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntiVirusDal StorePacket Error - " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Used when updating user actions
        /// </summary>
        /// <param name="id"></param>
        /// <param name="detectionid"></param>
        /// <param name="qurantineid"></param>
        /// <param name="packet"></param>
        /// <param name="databasePath"></param>
        /// <returns></returns>
        public static bool UpdatePacket(string id, string detectionid, string qurantineid, string packet, string databasePath = "", DBAttribute attributes = DBAttribute.None, AVUtils.ScanMode scanMode = AVUtils.ScanMode.scanModeUnknown)
        {
            // Writes a detection packet's JSON by DetectionID. With attributes equal to None, only
            // the JSON changes. Otherwise the given flags are ORed into the stored ones and the
            // JSON and QurantineID are written; except for CamMic, AppControl and OnAccess scans,
            // the same flags are also ORed into the scan's ConcludeScanPacket row. Returns false
            // when the detection row did not change or on an exception.
            string dbPath = "";
            List<KeyValuePair<string, string>> parameters = null;
            int? changes = null;
            try
            {
                // Update Attribute if StilllInfected or Quarantined
                dbPath = string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath;
                if (attributes != DBAttribute.None)
                {
                    parameters = new List<KeyValuePair<string, string>>();
                    //// Get current attribute value first from sqllite 
                    parameters.Add(new KeyValuePair<string, string>("@detectid", detectionid));
                    DataTable dbData_ = CommonDAL.GetDataBaseTable(string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath, AV_SQL_GET_ATTRIBUTE_VAL_BY_DETECTIOMID, parameters);
                    DBAttribute current = DBAttribute.None;
                    try
                    {
                        // A missing row or a NULL value throws and leaves current at None, so the
                        // stored value becomes just the new flags.
                        current = (DBAttribute)Convert.ToInt32(dbData_.Rows[0][0]);
                    }
                    catch { }
                    // Attributes are only ever ORed in here, never cleared, so this path cannot
                    // drop a flag. UpdatePacketsWithRemediationScanResults writes the flags it
                    // clears again after this call.
                    current |= attributes;
                    parameters.Add(new KeyValuePair<string, string>("@RowJsonData", packet));
                    parameters.Add(new KeyValuePair<string, string>("@Attributes", ((long)current).ToString()));
                    // An empty quarantine ID is stored as "-1", the same placeholder StorePacket
                    // uses.
                    parameters.Add(new KeyValuePair<string, string>("@qurantineid", string.IsNullOrEmpty(qurantineid) ? "-1" : qurantineid));

                    changes = CommonDAL.ExecuteNonQueryWithParams(dbPath, AV_SQL_UPDATE_PACKET_AND_QID_AND_ATTRIBUTE, parameters);
                    if (changes == null || changes == 0)
                    {
                        Logger.Instance.Error($"AntiVirusDal UpdatePacket - Failed updating id:{id}, detectionid:{detectionid} with packet:{packet}");
                        return false;
                    }

                    if (scanMode == AVUtils.ScanMode.scanModeCamMicScan || scanMode == AVUtils.ScanMode.scanModeApplicationControl || scanMode == AVUtils.ScanMode.scanModeOnAccess)
                    {
                        // this is a quarantine operation which wont impact conclude scan
                        return true;
                    }

                    ////Combine attributes with ConcludeScanPackets Attributes
                    parameters.Clear();
                    // The second phase reuses the list for the conclude row: it is cleared and
                    // then given @id, and @Attributes later.
                    parameters.Add(new KeyValuePair<string, string>("@id", id));
                    dbData_ = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GET_CONCLUDESCAN_ATTRIBUTE_VAL_BY_SCANID, parameters);
                    current = DBAttribute.None;
                    // If the scan has no ConcludeScanPacket row, Rows[0] throws and the method
                    // returns false from the catch, after the detection row has already been
                    // written.
                    current = (DBAttribute)((long)current | Convert.ToInt32(dbData_.Rows[0][0]));
                    current |= attributes;

                    parameters.Add(new KeyValuePair<string, string>("@Attributes", ((long)current).ToString()));
                    changes = CommonDAL.ExecuteNonQueryWithParams(string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath, AV_SQL_UPDATE_CONCLUDESCAN_ATTRIBUTE_BY_SCANID, parameters);
                    // The conclude update's row count does not affect the result; reaching this
                    // point returns true.
                    return true;
                }

                parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@RowJsonData", packet));
                parameters.Add(new KeyValuePair<string, string>("@detectid", detectionid));

                changes = CommonDAL.ExecuteNonQueryWithParams(dbPath, AV_SQL_UPDATE_PACKET, parameters);
                if (changes == null || changes == 0)
                {
                    Logger.Instance.Error($"AntiVirusDal UpdatePacket - Failed updating id:{id}, detectionid:{detectionid} with packet:{packet}");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal UpdatePacket,  dbPath:{dbPath}, id:{id}, detectionid:{detectionid}, Exception - {e.Message}");
            }

            return false;
        }

        public static bool SupressRebootRequired()
        {
            // Clears RebootRequired from each detection flagged with it, both in the Attributes
            // column and in the packet's own RebootRequired field. Returns false when any row
            // could not be read or written, but keeps going through the rest. An exception also
            // returns false.
            Logger.Instance.Trace($"AntivirusDal SupressRebootRequired - Invoked");

            bool rVal = true;
            DBAttribute attribute = DBAttribute.None;

            try
            {
                List<string> lstDectionIDsPendingReboot = GetDetectionIDsByAttribute(DBAttribute.RebootRequired);
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();

                foreach (var s in lstDectionIDsPendingReboot)
                {
                    AVMalwareDetectPacket packet = GetDetectionPacketAndAttribute(s, out attribute);

                    if (packet == null)
                    {
                        Logger.Instance.Error($"AntiVirusDal SupressRebootRequired - Failed getting detection packet for is:{s}, Continuing...");
                        rVal = false;
                        continue;
                    }

                    //UnSet Reboot Pending 
                    attribute = attribute & ~DBAttribute.RebootRequired;
                    // Clears only the RebootRequired bit. A stored StillInfected | RebootRequired
                    // becomes StillInfected, and all other flags are kept.
                    packet.RebootRequired = false;

                    parameters.Clear();
                    parameters.Add(new KeyValuePair<string, string>("@RowJsonData", packet.ToJson()));
                    parameters.Add(new KeyValuePair<string, string>("@detectid", s));
                    parameters.Add(new KeyValuePair<string, string>("@Attributes", ((long)attribute).ToString()));


                    int? changes = CommonDAL.ExecuteNonQueryWithParams(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_UPDATE_PACKET_AND_ATTRIBUTE, parameters);

                    if (changes == null || changes == 0)
                    {
                        Logger.Instance.Warn($"AntiVirusDal SupressRebootRequired - Failed updating detectionid:{s} Continuing...");

                        rVal = false;
                        continue;
                    }

                    Logger.Instance.Trace($"AntiVirusDal SupressRebootRequired - Successfully updated detectionid:{s} packet.");
                }

                return rVal;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal SupressRebootRequired, Exception - " + e.Message);
            }


            return false;
        }

        /// <summary>
        /// Update packet with user action
        /// </summary>
        /// <param name="detectionIDs"></param>
        /// <param name="userAction"></param>
        /// <param name="quarantined"></param>
        /// <param name="databasePath"></param>
        /// <returns></returns>
        public static bool UpdatePacketsWithUserAction(List<string> detectionIDs, Packets.AVPackets.Reports.ActionHistoryItem userAction, bool? quarantined, string databasePath = "")
        {
            // Appends a user action to each listed detection's UserActionsHistory and sets
            // UserAppliedActions. When quarantined has a value, it also sets the Quarantined
            // field. It then ORs UserAppliedActions into the scan's ConcludeScanPacket row.
            // Per-item write failures are only logged. An exception stops the remaining IDs and
            // returns false, which includes a DetectionID with no matching row throwing at
            // Rows[0].
            List<Packets.AVPackets.Reports.ActionHistoryItem> ActionHistory = new List<Packets.AVPackets.Reports.ActionHistoryItem>();
            Packets.AVPackets.AVMalwareDetectPacket packet = null;
            List<KeyValuePair<string, string>> parameters = null;

            DBAttribute attribute = DBAttribute.None;

            try
            {
                string dbPath = string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath;
                foreach (string detectionid in detectionIDs)
                {
                    parameters?.Clear();
                    parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("@detectid", detectionid));
                    System.Data.DataTable data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GETDetectionPacketByDetectionID, parameters);
                    if (data != null)
                    {
                        // Only the first row for the DetectionID is read; the update that follows
                        // matches by DetectionID.
                        packet = AVMalwareDetectPacket.GetPacketEx(data.Rows[0][0].ToString());
                        if (packet == null)
                        {
                            Logger.Instance.Error($"AntivirusDal UpdatePacketsByUserAction, Failed to get packet, detectionid:{detectionid}");
                            continue;
                        }

                        attribute = (DBAttribute)Convert.ToInt32(data.Rows[0][1]);
                        attribute |= DBAttribute.UserAppliedActions;
                        ActionHistory = packet.UserActionsHistory;
                        // A null quarantined leaves the packet's current state untouched, while
                        // true or false overwrites it.
                        if (quarantined != null)
                        {
                            packet.Quarantined = (bool)quarantined;
                        }
                        ActionHistory.Add(userAction);
                        packet.UserActionsHistory = ActionHistory;

                        parameters.Add(new KeyValuePair<string, string>("@Attributes", ((long)attribute).ToString()));
                        parameters.Add(new KeyValuePair<string, string>("@RowJsonData", packet.ToJson()));
                        int? changes = CommonDAL.ExecuteNonQueryWithParams(dbPath, AV_SQL_UPDATE_PACKET_AND_ATTRIBUTE, parameters);
                        if (changes == null || changes == 0)
                        {
                            Logger.Instance.Error($"AntiVirusDal UpdatePacketsWithUserAction - Failed detectionid:{detectionid} with packet:{packet}");
                        }
                        else //Update ConcludeScan Packet - Attributes column don't deal with packet data
                        {
                            // The conclude row is found through the detection's scan [ID]. This
                            // step runs only after the detection row was updated.
                            var _data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GET_SCANID_FROM_DETECTIONID, parameters);
                            if(_data != null)
                            {
                                try
                                {
                                    //Lets get ID from packet
                                    string channelid = _data.Rows[0][0].ToString();
                                    if (!string.IsNullOrEmpty(channelid))
                                    {
                                        //Lets add channelid to params
                                        parameters.Add(new KeyValuePair<string, string>("@id", channelid));
                                        _data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GET_CONCLUDESCAN_ATTRIBUTE_VAL_BY_SCANID, parameters);
                                        if(_data != null && _data.Rows?.Count > 0)
                                        {
                                            //Lets get the attribute VALUE
                                            attribute = DBAttribute.None;
                                            // Starting from None and ORing in the stored value
                                            // copies it. Adding UserAppliedActions then keeps
                                            // every bit that was already stored.
                                            attribute = (DBAttribute)((long)attribute | Convert.ToInt32(_data.Rows[0][0]));
                                            attribute |= DBAttribute.UserAppliedActions;


                                            //Update ConcludeScan Packet - Attributes column don't deal with packet data
                                            parameters.Clear();
                                            parameters.Add(new KeyValuePair<string, string>("@Attributes", ((long)attribute).ToString()));
                                            parameters.Add(new KeyValuePair<string, string>("@id", channelid));
                                            changes = CommonDAL.ExecuteNonQueryWithParams(string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath, AV_SQL_UPDATE_CONCLUDESCAN_ATTRIBUTE_BY_SCANID, parameters);
                                        }
                                    }
                                }
                                catch { }
                                
                                
                            }
                        }
                    }
                }

                // Returning true means the loop finished, not that every detection was updated.
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal UpdatePacketsWithUserAction,  Exception - " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Update the packet with remediation scan results
        /// </summary>
        /// <param name="Packet"></param>
        /// <returns></returns>
        public static bool UpdatePacketsWithRemediationScanResults(AVMalwareDetectPacket Packet, string databasePath = "")
        {
            // Folds a remediation scan's result into the original detection row of SourceScanID.
            // It copies ObjectActions, copies the QuarantineID when the item is now quarantined,
            // appends a Remediate entry to ScannerActionsHistory, and sets the flags to mirror the
            // new result. A missing table or an unparsable stored packet returns false.
            try
            {
                List<KeyValuePair<string, string>> parameters = null;
                string dbPath = string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath;

                parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@detectid", Packet.DetectionID));
                parameters.Add(new KeyValuePair<string, string>("@id", Packet.SourceScanID));
                DataTable data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GETMalwareDetectionPacketByScanID, parameters);
                if (data == null)
                {
                    Logger.Instance.Error($"UpdatePacketsWithRemediationScanResults for detectionID:{Packet.SourceScanID} failed");
                    return false;
                }

                AVMalwareDetectPacket malwareDetectPacket = AVMalwareDetectPacket.GetPacketEx(data.Rows[0][0].ToString());
                if (malwareDetectPacket == null)
                {
                    Logger.Instance.Error($"AntivirusDal UpdatePacketsWithRemediationScanResults, Failed to get stored packet, detectionid:{Packet.SourceScanID}");
                    return false;
                }

                // Example: stored StillInfected | RebootRequired, with a result that is clean and
                // needs no reboot, becomes ScannerAppliedActions plus any other bits that were
                // already stored.
                DBAttribute attribute = (DBAttribute)Convert.ToInt32(data.Rows[0][1]);
                // StillInfected and RebootRequired are set or cleared to mirror the latest scan
                // result. UpdatePacket ORs them with the stored value, so they are written again
                // after it.
                attribute |= DBAttribute.ScannerAppliedActions;
                if (Packet.ItemStillInfected)
                {
                    attribute |= DBAttribute.StillInfected;
                }
                else
                {
                    attribute &= ~DBAttribute.StillInfected;
                }

                if (Packet.RebootRequired)
                {
                    attribute |= DBAttribute.RebootRequired;
                }
                else
                {
                    attribute &= ~DBAttribute.RebootRequired;
                }

                malwareDetectPacket.ObjectActions = Packet.ObjectActions;
                if (Packet.Quarantined)
                    malwareDetectPacket.QuarantineID = Packet.QuarantineID;

                // The history entry is timestamped in UTC, and its text embeds the lower-cased
                // description of the new ObjectActions.
                Packets.AVPackets.Reports.ActionHistoryItem scannerAction = new Packets.AVPackets.Reports.ActionHistoryItem()
                {
                    Time = DateTime.Now.ToUniversalTime(),
                    Text = ResourceMgr.Instance.GetTokendStringValue("JID_RemedationScanResult", new List<string> { AVUtils.ObjectActionsAsText(malwareDetectPacket.ObjectActions, false).ToLower() }),
                    ActionTaken = Net.RequestedAction.Remediate
                };

                List<Packets.AVPackets.Reports.ActionHistoryItem> ActionHistory = malwareDetectPacket.ScannerActionsHistory;
                ActionHistory.Add(scannerAction);
                malwareDetectPacket.ScannerActionsHistory = ActionHistory;

                // Passing the scan ID makes UpdatePacket also OR these flags into the
                // ConcludeScanPacket row of the source scan, because the default scan mode is not
                // one of the modes it excludes.
                bool updated = UpdatePacket(Packet.SourceScanID,
                                    malwareDetectPacket.DetectionID, malwareDetectPacket.QuarantineID, malwareDetectPacket.ToJson(), "", attribute);
                if (updated)
                {
                    parameters.Clear();
                    parameters.Add(new KeyValuePair<string, string>("@detectid", malwareDetectPacket.DetectionID));
                    parameters.Add(new KeyValuePair<string, string>("@Attributes", ((long)attribute).ToString()));
                    // The computed value is written again only after UpdatePacket succeeds, so
                    // bits cleared above also end up cleared on the detection row.
                    CommonDAL.ExecuteNonQueryWithParams(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_UPDATE_ATTRIBUTE, parameters);
                }
                return updated;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntiVirusDal UpdatePacketsWithRemediationScanResults - Error:" + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Update packet with scanner action
        /// </summary>
        /// <param name="detectionIDs"></param>
        /// <param name="scannerAction"></param>
        /// <param name="databasePath"></param>
        /// <returns></returns>
        public static bool UpdatePacketsWithScannerAction(List<string> detectionIDs, Packets.AVPackets.Reports.ActionHistoryItem scannerAction, string databasePath = "")
        {
            // Mirrors UpdatePacketsWithUserAction for scanner actions: it sets
            // ScannerAppliedActions, appends to ScannerActionsHistory and ORs the flag into the
            // conclude row. Quarantined becomes false after DeleteFromQuarantine, Restore or
            // RestoreAndExclude, and is otherwise left as stored.
            List<Packets.AVPackets.Reports.ActionHistoryItem> ActionHistory = new List<Packets.AVPackets.Reports.ActionHistoryItem>();
            Packets.AVPackets.AVMalwareDetectPacket packet = null;
            List<KeyValuePair<string, string>> parameters = null;

            DBAttribute attribute = DBAttribute.None;
            try
            {
                string dbPath = string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath;

                foreach (string detectionid in detectionIDs)
                {
                    parameters?.Clear();
                    parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("@detectid", detectionid));
                    System.Data.DataTable data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GETDetectionPacketByDetectionID, parameters);
                    if (data != null)
                    {
                        packet = AVMalwareDetectPacket.GetPacketEx(data.Rows[0][0].ToString());
                        if (packet == null)
                        {
                            Logger.Instance.Error($"AntivirusDal UpdatePacketsWithScannerAction, Failed to get packet, detectionid:{detectionid}");
                            continue;
                        }

                        attribute = (DBAttribute)Convert.ToInt32(data.Rows[0][1]);
                        attribute |= DBAttribute.ScannerAppliedActions;
                        ActionHistory = packet.ScannerActionsHistory;
                        // These three actions take the item out of quarantine. No branch here sets
                        // Quarantined to true.
                        if (scannerAction.ActionTaken == Net.RequestedAction.DeleteFromQuarantine
                            || scannerAction.ActionTaken == Net.RequestedAction.Restore
                            || scannerAction.ActionTaken == Net.RequestedAction.RestoreAndExclude)
                        {
                            packet.Quarantined = false;
                        }
                        ActionHistory.Add(scannerAction);
                        packet.ScannerActionsHistory = ActionHistory;

                        parameters.Add(new KeyValuePair<string, string>("@Attributes", ((long)attribute).ToString()));
                        parameters.Add(new KeyValuePair<string, string>("@RowJsonData", packet.ToJson()));
                        int? changes = CommonDAL.ExecuteNonQueryWithParams(dbPath, AV_SQL_UPDATE_PACKET_AND_ATTRIBUTE, parameters);
                        if (changes == null || changes == 0)
                        {
                            Logger.Instance.Error($"AntiVirusDal UpdatePacketsWithScannerAction - Failed detectionid:{detectionid} with packet:{packet}");
                        }
                        else //Update ConcludeScan Packet - Attributes column don't deal with packet data
                        {
                            var _data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GET_SCANID_FROM_DETECTIONID, parameters);
                            if (_data != null)
                            {
                                try
                                {
                                    //Lets get ID from packet
                                    string channelid = _data.Rows[0][0].ToString();
                                    if (!string.IsNullOrEmpty(channelid))
                                    {
                                        //Lets add channelid to params
                                        parameters.Add(new KeyValuePair<string, string>("@id", channelid));
                                        _data = CommonDAL.GetDataBaseTable(dbPath, AV_SQL_GET_CONCLUDESCAN_ATTRIBUTE_VAL_BY_SCANID, parameters);
                                        if (_data != null)
                                        {
                                            if (_data.Rows?.Count > 0)
                                            {
                                                //Lets get the attribute VALUE
                                                attribute = DBAttribute.None;
                                                attribute = (DBAttribute)((long)attribute | Convert.ToInt32(_data.Rows[0][0]));
                                                attribute |= DBAttribute.ScannerAppliedActions;


                                                //Update ConcludeScan Packet - Attributes column don't deal with packet data
                                                parameters.Clear();
                                                parameters.Add(new KeyValuePair<string, string>("@Attributes", ((long)attribute).ToString()));
                                                parameters.Add(new KeyValuePair<string, string>("@id", channelid));
                                                changes = CommonDAL.ExecuteNonQueryWithParams(string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath, AV_SQL_UPDATE_CONCLUDESCAN_ATTRIBUTE_BY_SCANID, parameters);
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }

                // As with user actions, true only means that no exception escaped the loop.
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal UpdatePacketsWithScannerAction,  Exception - " + e.Message);
            }

            return false;
        }

        public static List<KeyValuePair<string, DBAttribute>> GetPacketsByNotAttributeLimitCount(DBAttribute attribute, int maxItems, bool excludeCamMic, string dbPath = "")
        {
            // Returns up to maxItems of the oldest MalwareDetectPacket rows that have none of the
            // attribute bits set, as JSON paired with their flags. excludeCamMic drops PrivacyType
            // rows. Rows whose flags fail to convert are skipped.
            List<KeyValuePair<string, DBAttribute>> data = new List<KeyValuePair<string, DBAttribute>>();
            try
            {
                var parameters = new List<KeyValuePair<string, string>>();
                // The mask is bound as an int value and the limit as text. A maxItems of 0 returns
                // no rows.
                parameters.Add(new KeyValuePair<string, string>("@mask", ((int)attribute).ToString()));
                parameters.Add(new KeyValuePair<string, string>("@limit_count", maxItems.ToString()));
                DataTable dbData = CommonDAL.GetDataBaseTable(string.IsNullOrEmpty(dbPath) ? CommonDAL.AntiVirusDataBaseFilePath : dbPath, excludeCamMic ? AV_SQL_GET_PACKET_AND_ATTRIBUTES_BY_NOT_ATTRIBUTES_LIMITCOUNT_EXCLUDE_CAMMIC : AV_SQL_GET_PACKET_AND_ATTRIBUTES_BY_NOT_ATTRIBUTES_LIMITCOUNT, parameters);
                if (dbData == null)
                    return data;

                foreach (DataRow row in dbData.Rows)
                {
                    try
                    {
                        data.Add(new KeyValuePair<string, DBAttribute>(row[0].ToString(), (DBAttribute)Convert.ToInt32(row[1].ToString())));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetPacketsByNotAttributeLimitCount Error - " + e.Message);
            }

            return data;
        }

        public static int UpdateAttribute(List<KeyValuePair<string, DBAttribute>> data, bool refreshAttribute, string databasePath = "")
        {
            // Writes each pair's flags to the rows matching its DetectionID and returns how many
            // pairs changed at least one row. Both branches store pair.Value as the new value.
            // With refreshAttribute, the current value is read first, and a pair whose read
            // returns no table is skipped.
            int nRows = 0;
            
            DBAttribute attribute = DBAttribute.None;
            List<KeyValuePair<string, string>> parameters = null;
            try
            {
                string dbPath = string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath;
                foreach (KeyValuePair<string, DBAttribute> pair in data)
                {
                    if (refreshAttribute)
                    {
                        //// Get existing attributes first
                        parameters?.Clear();
                        parameters = parameters = new List<KeyValuePair<string, string>>();
                        parameters.Add(new KeyValuePair<string, string>("@detectid", pair.Key));

                        DataTable dbData = CommonDAL.GetDataBaseTable(string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath, AV_SQL_GET_ATTRIBUTE_VAL_BY_DETECTIOMID, parameters);
                        if (dbData == null)
                            continue;

                        try
                        {
                            attribute = (DBAttribute)Convert.ToInt32(dbData.Rows[0][0]);
                        }
                        catch { }

                        //// Reset New Attributes
                        attribute = DBAttribute.None;
                        attribute |= pair.Value;
                    }
                    else
                    {
                        // Without refreshAttribute each row receives its own pair.Value.
                        attribute = pair.Value;
                    }

                    //// Update Attribute
                    parameters?.Clear();
                    parameters = parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("@detectid", pair.Key));
                    parameters.Add(new KeyValuePair<string, string>("@Attributes", ((long)attribute).ToString()));

                    int? changes = CommonDAL.ExecuteNonQueryWithParams(dbPath, AV_SQL_UPDATE_ATTRIBUTE, parameters);
                    if (changes == null || changes == 0)
                    {
                        Logger.Instance.Error($"AntiVirusDal UpdateAttribute - Failed detectionid:{pair.Key} with attribute:{pair.Value}");
                    }
                    else
                    {
                        // A pair counts once, even when several rows share its DetectionID.
                        nRows++;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal UpdateAttribute,  Exception - " + e.Message);
            }

            return nRows;
        }

        public static List<string> GetDetectionIDsByAttribute(DBAttribute attribute, string dbPath = "")
        {
            // Returns the DetectionIDs of MalwareDetectPacket rows that have at least one of the
            // given bits. A null table or an exception gives an empty list.
            List<string> packets = new List<string>();
            try
            {
                var parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@mask", ((int)attribute).ToString()));
                DataTable dbData = CommonDAL.GetDataBaseTable(string.IsNullOrEmpty(dbPath) ? CommonDAL.AntiVirusDataBaseFilePath : dbPath, AV_SQL_GET_DETECTIONID_BY_ATTRIBUTES, parameters);
                if (dbData == null)
                    return packets;

                foreach (DataRow row in dbData.Rows)
                {
                    try
                    {
                        packets.Add(row[0].ToString());
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetDetectionIDsByAttribute Error - " + e.Message);
            }

            return packets;
        }

        /// <summary>
        /// Generate a list that has pending reboot detections
        /// </summary>
        /// <returns></returns>
        public static List<string> GetPendingRebootDetections()
        {
            // Tests only the RebootRequired bit, so detections that have it set alongside other
            // flags are returned as well.
            return GetDetectionIDsByAttribute(DBAttribute.RebootRequired);
        }
        #endregion

        public static string DetectionIDToQurantineID(string detectionID, string dbPath = "")
        {
            // Returns the stored QurantineID of the first row for the DetectionID. It returns "-1"
            // when the table is null or the lookup throws, for example when no row matches. A "-1"
            // stored by StorePacket reads the same.
            try
            {
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@detectid", detectionID));
                DataTable data = CommonDAL.GetDataBaseTable(string.IsNullOrEmpty(dbPath) ? CommonDAL.AntiVirusDataBaseFilePath : dbPath, AV_SQL_GET_DETECTIONID_TO_QURANTINEID, parameters);
                if (data == null)
                    return "-1";

                return data.Rows[0][0].ToString();

            }
            catch (Exception e)
            {
                Logger.Instance.Error($"DetectionIDToQurantineID Error, detectionID:{detectionID}, Error:{e.Message}");
            }

            return "-1";
        }

        public static List<string> QurantineIDsToDetectionIDs(List<string> qurantineIDs, string _default = "", string dbPath = "")
        {
            // Chunked like GetDetectionPacketsByDetectionIDs, but without deduplication: duplicate
            // quarantine IDs and duplicate resulting DetectionIDs are only logged. Empty
            // DetectionIDs are removed at the end, also after an exception, in which case the
            // partial list is returned.
            List<string> detectionIDs = new List<string>();
            try
            {
                string dbPath_ = string.IsNullOrEmpty(dbPath) ? CommonDAL.AntiVirusDataBaseFilePath : dbPath;
                if (qurantineIDs.Count != qurantineIDs.Distinct().Count())
                {
                    Logger.Instance.Fatal($"AntivirusDal QurantineIDsToDetectionIDs,  dbPath:{dbPath_}, qurantineIDs count:{qurantineIDs.Count()}, QuarantineID Duplications exist !!!");
                }

                // Example: 51 quarantine IDs give one chunk of 50 and a remainder chunk holding
                // the last ID.
                var chunksCount = qurantineIDs.Count() / chunkSize;
                var remainder = qurantineIDs.Count() - (chunksCount * chunkSize);
                var chunks = new List<List<string>>();
                if (chunksCount > 0)
                {
                    for (int i = 0; i < chunksCount; i++)
                    {
                        chunks.Add(qurantineIDs.GetRange(i * chunkSize, chunkSize));
                    }
                }
                if (remainder > 0)
                {
                    chunks.Add(qurantineIDs.GetRange(qurantineIDs.Count() - remainder, remainder));
                }

                DataTable data = null;

                string strSQL = AV_SQL_CHUNKS_GET_DETECTIONIDS_BY_QURANTINEIDS;
                String strParams = "";

                foreach (var chunk in chunks)
                {
                    // Prepare Paramaterized SQL for QueryItems
                    strSQL = AV_SQL_CHUNKS_GET_DETECTIONIDS_BY_QURANTINEIDS;
                    strParams = "";
                    for (int i = 0; i < chunk.Count(); i++)
                    {
                        if (strParams.Length > 0) strParams += " OR ";
                        // Placeholder names restart at @qurantineid0 in each chunk and are matched
                        // to the chunk's values by position.
                        strParams += String.Format("QurantineID = @qurantineid{0}", i);
                    }
                    strSQL += "(" + strParams + ")";
                    List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < chunk.Count(); i++)
                    {
                        parameters.Add(new KeyValuePair<string, string>(String.Format("@qurantineid{0}", i), chunk.ElementAt(i)));
                    }
                    // end of prepare Paramaterized SQL for QueryItems

                    data = CommonDAL.GetDataBaseTable(dbPath_, strSQL, parameters);
                    {
                        if (data != null)
                        {
                            foreach (DataRow row in data.Rows)
                            {
                                detectionIDs.Add(row[0].ToString());
                            }
                        }
                    }
                }

                //Check for duplications
                if (detectionIDs.Count != detectionIDs.Distinct().Count())
                {
                    Logger.Instance.Fatal($"AntivirusDal QurantineIDsToDetectionIDs,  dbPath:{dbPath_}, qurantineIDs count:{qurantineIDs.Count()}, DetectionID Duplications exist !!!");
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal GetDetectionQurantineIDsToDetectionIDsPacketsByQurantineIDs,  dbPath:{dbPath}, qurantineIDs count:{qurantineIDs.Count()}, Error:{e.Message}");
            }
            detectionIDs.RemoveAll(x => string.IsNullOrEmpty(x));
            return detectionIDs;
        }

        public static string QurantineIDToDetectionID(string qurantineID, string _default = "", string dbPath = "")
        {
            try
            {
                // Reverse of DetectionIDToQurantineID. It returns _default when the table is null
                // or the lookup throws.
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@qurantineid", qurantineID));
                DataTable data = CommonDAL.GetDataBaseTable(string.IsNullOrEmpty(dbPath) ? CommonDAL.AntiVirusDataBaseFilePath : dbPath, AV_SQL_GET_QURANTINEID_TO_DETECTIONID, parameters);
                if (data == null)
                    return _default;

                return data.Rows[0][0].ToString();

            }
            catch (Exception e)
            {
                Logger.Instance.Error($"QurantineIDToDetectionID Error, qurantineID:{qurantineID}, Error:{e.Message}");
            }

            return _default;
        }

        /// <summary>
        /// Assume atleast 1 bit attribute needs storage 
        /// </summary>
        /// <param name="id"></param>
        /// <param name="attribute"></param>
        /// <param name="databasePath">Mac need sperical db - pga app uses general db, shal use specical db</param> 
        /// <returns></returns>
        public static bool UpdateAttributeValue(string id, DBAttribute attribute, string databasePath = null)
        {
            // ORs the given flags into all MalwareDetectPacket rows of a scan in one statement.
            // Returns false when no row changed, for example for an unknown scan ID.
            try
            {
                //// Get existing attributes first
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@id", id));

                DataTable dbData = CommonDAL.GetDataBaseTable(string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath, AV_SQL_GET_ATTRIBUTE_VAL_BY_SCANID, parameters);

                // @id stays in the list from the read, so the update receives both @id and
                // @Attributes.
                parameters.Add(new KeyValuePair<string, string>("@Attributes", ((long)attribute).ToString()));
                // The flags are ORed into every MalwareDetectPacket row of the scan, keeping each
                // row's own flags.
                int? changes = CommonDAL.ExecuteNonQueryWithParams(string.IsNullOrEmpty(databasePath) ? CommonDAL.AntiVirusDataBaseFilePath : databasePath, AV_SQL_UPDATE_MALWDETECT_ATTR_BY_SCANID, parameters);

                if (changes == null || changes == 0)
                {
                    Logger.Instance.Error($"AntiVirusDal UpdateAttributeValue - Failed updating id:{id} with attribute:{attribute}");
                    return false;
                }
                else
                {
                    Logger.Instance.Trace($"AntiVirusDal UpdateAttributeValue Succeeded updating id:{id} with attribute:{attribute}");
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntiVirusDal UpdateAttributeValue Error - " + e.Message);
            }

            return false;
        }

        public static List<string> GetUndeliveredMalwareEvents(string dbPath = "")
        {
            // Returns the JSON of the MalwareDetectPacket rows whose MalwareReported bit is clear,
            // in no defined order and without a limit. GetPacketsByNotAttributeLimitCount is the
            // ordered and capped variant.
            List<string> packets = new List<string>();
            try
            {
                var parameters = new List<KeyValuePair<string, string>>();
                // An event counts as undelivered while its MalwareReported bit is clear.
                parameters.Add(new KeyValuePair<string, string>("@mask", ((int)DBAttribute.MalwareReported).ToString()));
                DataTable dbData = CommonDAL.GetDataBaseTable(string.IsNullOrEmpty(dbPath) ? CommonDAL.AntiVirusDataBaseFilePath : dbPath, AV_SQL_GET_MALWARE_RETRY_EVENTS, parameters);
                if (dbData == null)
                    return packets;

                foreach (DataRow row in dbData.Rows)
                {
                    try
                    {
                        packets.Add(row[0].ToString());
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetUndeliveredMalwareEvents Error - " + e.Message);
            }

            return packets;
        }

        public static List<string> GetMalPlgScanReport(string channelid)
        {
            // Plugin detections use the plugin database and no quarantine-existence callback.
            return GetScanReport(CommonDAL.MalwarePluginDataBaseFilePath, channelid, null);
        }

        public static List<string> GetScanReport(string channelid, Func<List<string>, Dictionary<string, bool>> CheckQuarantineItemsExistFunc = null)
        {
            // Overload of the channel-based report that uses the default antivirus database.
            return GetScanReport(CommonDAL.AntiVirusDataBaseFilePath, channelid, CheckQuarantineItemsExistFunc);
        }

        public static List<string> GetScanDetectionReport(string detectionID, string caller)
        {
            try
            {
                // Loads the detection from the antivirus database. Quarantine-style output is used
                // only when the caller is RequestedByQuarantineManager. A missing detection gives
                // a null packet; calling ToJson on it throws, which is logged, and an empty list
                // is returned.
                AVMalwareDetectPacket packet = GetDetectionPacketByDetectionID(null, detectionID);
                return GetScanReport(new List<string> { packet.ToJson() }, caller == Protocol.RequestedByQuarantineManager ? true : false, null);
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusFeature GetScanDetectionReport, detectionID:{detectionID}, caller:{caller}, Error: " + e.Message);
            }
            return new List<string>();
        }

        #region  Quick Reports and Full Reports
        public static List<string> GetLastOnDemandScanReport()
        {
            List<string> realTimeScanLastReport = new List<string>();
            try
            {
                // GetDataBaseTables receives the result list together with the query list and an
                // empty parameter list, and its return value replaces realTimeScanLastReport.
                List<string> abc = new List<string>();
                abc.Add(AV_SQL_ODLastScanReport);

                realTimeScanLastReport = CommonDAL.GetDataBaseTables(realTimeScanLastReport, CommonDAL.AntiVirusDataBaseFilePath, abc, new List<KeyValuePair<string, string>>(), 5);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Exception - " + e.Message);
            }

            return realTimeScanLastReport;
        }

        public static List<string> GetLastDetectionReport()
        {
            List<string> lastReport = new List<string>();
            try
            {
                List<string> abc = new List<string>();
                // The queries are passed in this order: on-demand, real-time,
                // ProgramAccessScanner, download. The combined output is returned as CommonDAL
                // produces it.
                abc.Add(AV_SQL_GETLastDetectdOnDemand);
                abc.Add(AV_SQL_GetLastDetectedRealTime);
                abc.Add(AV_SQL_GetLastDetectedPGA);
                abc.Add(AV_SQL_GetLastDetectedDownload);

                lastReport = CommonDAL.GetDataBaseTables(lastReport, CommonDAL.AntiVirusDataBaseFilePath, abc, new List<KeyValuePair<string, string>>(), 5);

            }
            catch (Exception e)
            {
                Logger.Instance.Error("Exception - " + e.Message);
            }

            return lastReport;
        }

        public static List<string> GetMalPlgQuickReport(double lastDays)
        {
            // The plugin database path is fixed here, and a lastDays of 0 counts all history.
            return _getMalPlgQuickReport(CommonDAL.MalwarePluginDataBaseFilePath, lastDays);
        }

        public static List<string> GetQuickReport(ReportFilterData filterData)
        {
            // Quick report for the antivirus sources. filterData carries the duration and the
            // ROI-reporter marker.
            return _getAntiVirusQuickReport(CommonDAL.AntiVirusDataBaseFilePath, filterData);
        }

        public static List<string> GetMalPlgFullReport(double lastDays)
        {
            // Reuses the generic full-report path with the plugin query and the plugin database.
            return _getFullReport(CommonDAL.MalwarePluginDataBaseFilePath, AV_SQL_MalPlgFullReport, lastDays);
        }

        #endregion

        public static long GetMalPlgRoi(long lastDays)
        {
            // Passes lastDays to CommonDAL.GetROI together with the plugin ROI query, which sums
            // non-zero plugin detections.
            return CommonDAL.GetROI(CommonDAL.MalwarePluginDataBaseFilePath, MALPLG_GET_ROI_REPORT, lastDays);
        }

        public static long GetRoi(long lastDays)
        {
            // Same call for the antivirus database, whose ROI query adds the detection sums and
            // the count of distinct ProgramAccessScanner scans.
            return CommonDAL.GetROI(CommonDAL.AntiVirusDataBaseFilePath, AV_GET_ROI_REPORT, lastDays);
        }

        public static AVConcludeScanPacket GetConcludeScanPacketByScanID(string channelID)
        {
            // Starts from an empty packet and fills it from the first conclude row of the channel.
            // Callers therefore get a non-null object even when nothing is found or the lookup
            // throws.
            AVConcludeScanPacket packet = new AVConcludeScanPacket();

            try
            {
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@channelid", channelID));
                DataTable dbData = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_GETSpecificConcludeScanPacket, parameters);
                if (dbData == null)
                    return packet;

                packet.GetPacket(dbData.Rows[0][0].ToString());
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal GetConcludeScanPacketByScanID Error, channelID:{channelID}, Error:{e.Message}");
            }

            return packet;
        }

        public static string DetectionIDToScanID(string detectionID)
        {
            // Returns the scan [ID] of the first row for the DetectionID, or an empty string when
            // the table is null or the lookup throws.
            string channelID = "";
            try
            {
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@detectid", detectionID));
                DataTable data = CommonDAL.GetDataBaseTable(CommonDAL.AntiVirusDataBaseFilePath, AV_SQL_GET_SCANID_FROM_DETECTIONID, parameters);
                if (data != null)
                {
                    channelID = data.Rows[0][0].ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"AntivirusDal DetectionIDToScanID Error, detectionID:{detectionID}, Error:{e.Message}");
            }

            return channelID;
        }
        #endregion
    }
}
