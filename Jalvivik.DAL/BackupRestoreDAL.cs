/*
 * Builds backup and restore reports as JSON strings from response events kept in the backup
 * database. Both public methods run the same query, which selects Backup or Restore events with
 * their response subtypes at or after a cutoff time, and parse each row's JSON into a
 * GenericPacket. GetSummaryReport then adds up file and byte counts into one SummaryReport, while
 * GetHistoryReport maps each packet to a ScanStatistics entry. Rows whose JSON fails to parse are
 * skipped without logging. Other errors are logged, and whatever was built so far is still
 * serialized.
 */
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Reports;
using System.Linq;

namespace Jalvivik.DAL
{
	public class BackupRestoreDAL
	{
		/// <summary>
		/// The type and subtype strings are joined into the text when the class loads; only the
		/// cutoff time is a query parameter.
		/// </summary>
		private static string BACKUP_RESTORE_SQL_GET_SUMMARY_RECORDS =
		"Select [RowJsonData] from [Events] where ([Type] = '" +
		Backup.Type +
		"' OR [Type] = '" +
		Restore.Type +
		"') AND (" +
		"[SubType] = '" +
		Backup.SubTypeBackupResponse +
		"' OR " +
		"[SubType] = '" +
		Restore.SubTypeRestoreResponse +
		"') " +
		" AND " +
		"[Time] >= @time";

		public static string GetSummaryReport(BackupReportFilter filterData)
		{
			SummaryReport summaryReport = new SummaryReport { BackupSDKType = BackupSDKType.InfraScale };

			try
			{
				// LastDays of zero or less sets the cutoff to 0, so all matching events are read.
				// Example: LastDays 30 keeps the last thirty days.
				int timeT = filterData.LastDays > 0 ? Common.CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-filterData.LastDays)) : 0;

				List<KeyValuePair<string, string>> queryVariables = new List<KeyValuePair<string, string>>();

				queryVariables.Add(new KeyValuePair<string, string>("@time", timeT.ToString()));

				List<GenericPacket> resultPacketList = new List<GenericPacket>();

				var queryResultTable = CommonDAL.GetDataBaseTable(CommonDAL.BackupDataBaseFilePath, BACKUP_RESTORE_SQL_GET_SUMMARY_RECORDS, queryVariables);

				string rowJsonData = "";

				if (queryResultTable != null)
				{
					foreach (System.Data.DataRow row in queryResultTable.Rows)
					{
						try
						{
							rowJsonData = row[0].ToString();

							resultPacketList.Add(GenericPacket.GetPacketEx(rowJsonData, false));
						}
						catch (Exception) { }
					}

					foreach (var resultPacket in resultPacketList)
					{
						// Any packet whose type is not Backup is counted as a restore. Unchanged
						// files are tallied only for backups and are kept apart from the completed
						// totals.
						if (resultPacket.type == Backup.Type)
						{
							summaryReport.BackupHistoryTotals.TotalFilesCount += resultPacket.GetLongValue("CompletedFiles", 0L);
							summaryReport.BackupHistoryTotals.TotalBytesCount += resultPacket.GetLongValue("CompletedSize", 0L);
							summaryReport.BackupHistoryUnchangedTotals.TotalFilesCount += resultPacket.GetLongValue("UnchangedFiles", 0L);
						}
						else
						{
							summaryReport.RestoreHistoryTotals.TotalFilesCount += resultPacket.GetLongValue("CompletedFiles", 0L);
							summaryReport.RestoreHistoryTotals.TotalBytesCount += resultPacket.GetLongValue("CompletedSize", 0L);
						}
					}

					resultPacketList.Clear();
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error("BackupRestoreDAL GetSummaryReport - Error:" + e.Message, false);
			}

			// Serialized even after an error, so the caller may get partial totals or all zeros.
			return NewtonsoftHelper.SerializesObject(summaryReport);
		}


		public static string GetHistoryReport(BackupReportFilter filterData)
		{
			List<ScanStatistics> lastScans = new List<ScanStatistics>();

			ScanStatistics scanStatistis;

			try
			{
				int timeT = filterData.LastDays > 0 ? Common.CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-filterData.LastDays)) : 0;

				List<KeyValuePair<string, string>> queryVariables = new List<KeyValuePair<string, string>>();

				queryVariables.Add(new KeyValuePair<string, string>("@time", timeT.ToString()));

				List<GenericPacket> resultPacketList = new List<GenericPacket>();

				var queryResultTable = CommonDAL.GetDataBaseTable(CommonDAL.BackupDataBaseFilePath, BACKUP_RESTORE_SQL_GET_SUMMARY_RECORDS, queryVariables);

				string rowJsonData = "";

				if (queryResultTable != null)
				{
					foreach (System.Data.DataRow row in queryResultTable.Rows)
					{
						try
						{
							rowJsonData = row[0].ToString();

							resultPacketList.Add(GenericPacket.GetPacketEx(rowJsonData, false));
						}
						catch (Exception) { }
					}

					foreach (var resultPacket in resultPacketList)
					{
						scanStatistis = new ScanStatistics { backupSDKType = BackupSDKType.InfraScale };

						// The time comes from the packet's CreationTime, not the table's Time
						// column, and is converted from time_t.
						scanStatistis.Time = Common.CommonHelper.TimeTToDateTime(resultPacket.GetIntValue("CreationTime", 0), false);

						Reporter.GetTimeAgoDescription(scanStatistis.Time, out scanStatistis.TimeDescription, out scanStatistis.TimeDecimal);

						// Any result other than Succeeded is shown as Medium with the packet's
						// error message as hover text. Successful runs get hover text only when
						// files were unchanged, for example "Unchanged files:12".
						scanStatistis.Severity = resultPacket.Result == Result.Succeeded ? ReportSeverity.Normal : ReportSeverity.Medium;

						scanStatistis.lastNumberOfItems = resultPacket.GetLongValue("CompletedFiles", 0L);

						scanStatistis.lastNumberOfUnchangedItems = resultPacket.GetLongValue("UnchangedFiles", 0L);

						scanStatistis.lastOverallSize = resultPacket.GetLongValue("CompletedSize", 0L);

						if (scanStatistis.Severity != ReportSeverity.Normal)
						{
							scanStatistis.HoverDescription = resultPacket.ErrorMessage;
						}
						else
						{
							if (scanStatistis.lastNumberOfUnchangedItems > 0)
							{
								scanStatistis.HoverDescription = "Unchanged files:" + scanStatistis.lastNumberOfUnchangedItems.ToString();
							}
						}

						scanStatistis.EventType = "TODO";

						if (resultPacket.type == Backup.Type)
						{
							// A BackupType of 0, or a missing value, uses the JID_BackupFeature
							// text; any other value uses the scheduled-scan text.
							if (resultPacket.GetIntValue("BackupType", 0) == 0)
								scanStatistis.EventDescription = ResourceMgr.Instance.GetValue("JID_BackupFeature");
							else
								scanStatistis.EventDescription = ResourceMgr.Instance.GetValue("JID_BackupScheduledScan");
						}
						else
						{
							scanStatistis.EventDescription = ResourceMgr.Instance.GetValue("JID_RestoreFeature");
						}

						lastScans.Add(scanStatistis);
					}

					resultPacketList.Clear();
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error("BackupRestoreDAL GetHistoryReport - Error:" + e.Message, false);
			}

			// sort scan results according to date
			lastScans = lastScans.OrderByDescending(i => i.Time).ToList();

			// The list was sorted newest first by Time just above, outside the try, so a partial
			// list is ordered as well.
			return NewtonsoftHelper.SerializesObject(lastScans);
		}
	}
}
