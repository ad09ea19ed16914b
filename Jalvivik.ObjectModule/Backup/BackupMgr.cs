/*
 * Data types for the backup feature: schedule, overview and report shapes, account usage, upload
 * counters, and the BackupPolicy that lists selected folders and files. BackupPolicy merges
 * incoming path lists into its own lists, selecting matches case-insensitively and appending new
 * paths, and reports whether anything changed. Its default folder list comes from an external
 * utility started in the logged-in user's session. That utility writes a comma-separated list to a
 * registry value, which this code deletes, polls and deletes again.
 */
using System;
using System.IO;
using Jalvivik.Common;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;

namespace Jalvivik.ObjectModule.Backup
{
    public class ScheduleInfo
    {
        public int ScheduleType;
        public int StartHour;
        public int StartMinute;
        public bool UseFinishTime = false;
        public string FinishHour;
        public string FinishMinute;
    }

    /// <summary>
    /// Every member starts empty or at DateTime.MinValue, so none is null on a new instance.
    /// </summary>
    public class OverviewCommonData
    {
        public List<string> QuickReport = new List<string>();
        public string BackupJobRunning = string.Empty;
        public string RestoreJobRunning = string.Empty;
        public DateTime LastRestoreTime = DateTime.MinValue;
        public Dictionary<string, string> AdditionalActions = new Dictionary<string, string>();
        public List<ReportLine> licBanner = new List<ReportLine>();
    }

    public enum BackupReportType
    {
        Summary = 0,
        History = 1
    }

    public class BackupReportFilter
    {
        public BackupReportType DesiredReport { get; set; }
        public int LastDays { get; set; }
    }

    public class AccountStatus
    {
        /// <summary>
        /// Usage is high at or above 80 percent: 850 used of 1000 gives 0.85, which is high. With
        /// AccountSize 0 the double division gives NaN when nothing is used, which is not high, and
        /// infinity otherwise, which is high.
        /// </summary>
        public const double UsedThreshold = 0.8;
        public long AccountSize;
        public long UsedSpace;

        public bool IsUsedHigh
        {
            get
            {
                bool isHigh = ((double)UsedSpace / (double)AccountSize) >= UsedThreshold;
                return isHigh;
            }
        }
    }

    public class ROI
    {
        public int filesuploaded;
        public long bytesuploaded;

        /// <summary>
        /// A null roi throws inside the try and comes back as false.
        /// </summary>
        public bool IsEqual(ROI roi)
        {
            try
            {
                return (roi.bytesuploaded == this.bytesuploaded) && (roi.filesuploaded == this.filesuploaded);
            }
            catch
            {
                return false;
            }
        }
    }

    public class SummaryReport
    {
        public BackupSDKType BackupSDKType;
        public HistoryTotals BackupHistoryTotals;
        public HistoryTotals BackupHistoryUnchangedTotals;
        public HistoryTotals RestoreHistoryTotals;
        
        /// <summary>
        /// All three totals start as zeroed objects, so none is null on a new report.
        /// </summary>
        public SummaryReport()
        {
            BackupHistoryTotals = new HistoryTotals();
            BackupHistoryUnchangedTotals = new HistoryTotals();
            RestoreHistoryTotals = new HistoryTotals();
        }
    }

    public class HistoryTotals
    {
        public long TotalFilesCount;
        public long TotalBytesCount;
    }

    /// <summary>
    /// Explicit values keep the stored numbers fixed.
    /// </summary>
    public enum BackupSDKType
    {
        UnknownSDK = 0,
        InfraScale = 1,
        Milero = 2,
		StandAloneMilero = 3
    }

    public enum BackupType
    {
        ON_DEMAND,
        SCHEDULED,
        Invalid,
        Silent
    };

    public class ScanStatistics
    {
        public BackupSDKType backupSDKType;
        public ReportSeverity Severity;
        public string EventDescription;
        public string TimeDescription;
        public string TimeDecimal;
        public DateTime Time;
        public long lastNumberOfItems;
        public long lastNumberOfUnchangedItems;
        public long lastOverallSize;
        public string EventType;
        public string HoverDescription;
    }

    public class BackupAccountProperties
    {
        public string Login;
        public string Email;
        public bool SendEmailReport;
        public long AccountSize;
        public long UsedSpace;
        public bool IsBackupBlockedDueToAccountOverQuota;
        public int EntityId; 
        public BackupAccountProperties()
        {
            Login = string.Empty;
            Email = string.Empty;
            SendEmailReport = false;
            AccountSize = 0;
            UsedSpace = 0;
            IsBackupBlockedDueToAccountOverQuota = false;
            EntityId = 0;
        }
    }

    public enum QuickReportFilter
    {
        AccountStats,
        millennialdays
    }

    public class BackupRequest
    {
        public BackupPolicy _policy = null;

        public BackupRequest(BackupPolicy policy)
        {
            this._policy = policy;
        }
    }

    public class BackupPolicy
    {
        public class FolderItem
        {
            public string Path;
            public bool Selected;
        }

        public class FileItem
        {
            public string Path;
            public bool Selected;
        }

        public BackupPolicy()
        {
            Folders = new List<FolderItem>();
            Files = new List<FileItem>();
        }

        /// <summary>
        /// Marks each src path that already exists in trg as selected and appends the rest as
        /// selected items, comparing paths through ToLower. Returns true if an existing item went
        /// from unselected to selected or anything was appended; re-selecting an already selected
        /// item is not a change. On any exception the error is logged and false is returned,
        /// although items marked before the failure stay marked.
        /// </summary>
        public bool MergeFiles(List<string> src, List<FileItem> trg)
        {
            bool bChanged = false;
            try
            {

                bool bFound = false;
                List<string> newItems = new List<string>();
                foreach (string s in src)
                {
                    bFound = false;
                    foreach (FileItem i in trg)
                    {
                        if (i.Path.ToLower() == s.ToLower())
                        {
                            bFound = true;
                            if (!i.Selected)
                                bChanged = true;
                            i.Selected = true;
                            break;
                        }
                    }

                    if (!bFound)
                        newItems.Add(s);
                }

                newItems.ForEach(x => trg.Add(new FileItem() { Path = x, Selected = true }));
                bChanged = bChanged || (newItems.Count > 0);

                return bChanged;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("BackupPolicy MergeFiles Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Same merge and change rule as MergeFiles, applied to folder items.
        /// </summary>
        public bool MergeFolders(List<string> src, List<FolderItem> trg)
        {
            bool bChanged = false;
            try
            {

                bool bFound = false;
                List<string> newItems = new List<string>();
                foreach (string s in src)
                {
                    bFound = false;
                    foreach (FolderItem i in trg)
                    {
                        if (i.Path.ToLower() == s.ToLower())
                        {
                            bFound = true;
                            if (!i.Selected)
                                bChanged = true;
                            i.Selected = true;
                            break;
                        }
                    }

                    if (!bFound)
                        newItems.Add(s);
                }

                newItems.ForEach(x => trg.Add(new FolderItem() { Path = x, Selected = true }));
                bChanged = bChanged || (newItems.Count > 0);

                return bChanged;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("BackupPolicy MergeFolders Error - " + ex.Message);
            }

            return false;
        }

        public List<FolderItem> GenerateDefaultBackupPolicy()
        {
            List<FolderItem> foldersList = new List<FolderItem>();

            try
            {
                //delete current policy folders 
                RegHelper.DeleteRegistryValue(GlobalVar.BackupRootKey, GlobalVar.BackupPolicyRegVal);
                int procId = 0;
                // The utility runs in the logged-in user's session with the registry key as its
                // argument. Its result arrives through the registry value cleared just before, so
                // a stale list cannot be read as a fresh one.
                ProcessHelper.ExecuteAsLoggedUser(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.JalvivikUtilityName), "backup_policy " + GlobalVar.BackupRootKey, -1, out procId);

                // Wait until registry value will be written
                string regFolder;
                Stopwatch sw = new Stopwatch();
                sw.Start();
                // Polls with no pause until the value is non-empty or 5000 ms have passed; on
                // timeout the method returns an empty list.
                do
                {
                    regFolder = RegHelper.GetValue(GlobalVar.BackupRootKey, GlobalVar.BackupPolicyRegVal, "");
                } while (string.IsNullOrEmpty(regFolder) && sw.ElapsedMilliseconds < 5000);
                Logger.Instance.Trace("GenerateDefaultBackupPolicy after: " + sw.ElapsedMilliseconds + " ms. regFolder: - " + regFolder);
                sw.Stop();

                // Check if we got a list from registry
                if (!string.IsNullOrEmpty(regFolder))
                {
                     // A value such as C:\A,C:\B yields two selected folder items; paths are split
                     // on every comma with no trimming.
                     regFolder.Split(',').ToList().ForEach(x => foldersList.Add(new FolderItem() { Path = x, Selected = true }));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GenerateDefaultBackupPolicy Error - " + ex.Message);
            }
            finally
            {
                try
                {
                    // The value is removed again on every exit, so the next call starts from an
                    // empty value; a failure here is ignored.
                    RegHelper.DeleteRegistryValue(GlobalVar.BackupRootKey, GlobalVar.BackupPolicyRegVal);
                }
                catch (Exception)
                {
                }
            }
            return foldersList;
        }

        public void Clear()
        {
            // Null-conditional because the public setters can leave either list null.
            Folders?.Clear();
            Files?.Clear();
        }

        public List<FolderItem>Folders
        {
            get; set;
        }

        public List<FileItem> Files
        {
            get; set;
        }
    }
}
