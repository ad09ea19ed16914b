/*
 * Backs the backup and restore reports page. Two selectors drive it: the number of days, and the
 * content type, which is "Summary" or "History". The view model listens to its own
 * PropertyChanged, so changing either selector reloads the data, and changing the content type
 * also reports a visit event. PrepareToShow loads the report for the current selection from
 * BackupDataAccess into history rows or summary rows and shows the matching panel. InitializePage
 * and PrepareToShowExt write the backing fields directly, so their defaults take effect without
 * running the change handler.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using static Jalvivik.ObjectModule.CloudEvents.Events;

namespace Jalvivik.ManagementConsole.VM.Backup
{
    /// <summary>
    /// One history-report row, with every value preformatted as text. TimeDescPre, TimeDecimal and
    /// TimeDescPost split the time description into the text before its number, the number itself,
    /// and the text after it.
    /// </summary>
    public class BackupHistoryRecordModel
    {
        public string Severity { get; set; }
        public string Action { get; set; }
        public string TimeDescPre { get; set; }
        public string TimeDecimal { get; set; }
        public string TimeDescPost { get; set; }
        public string FilesCount { get; set; }     
        public string FilesUnchangedCount { get; set; }
        public string FilesSize { get; set; }
        public string ErrorDescription { get; set; }
    }
    /// <summary>
    /// One summary-report row. GetReportsFormDA builds at most two: a backup row and a restore row,
    /// each only when its totals are present.
    /// </summary>
    public class BackupSummaryRecordModel
    {
        public string Action { get; set; }
        public string FilesCount { get; set; }
        public string FilesUnchangedCount { get; set; }
        public string FilesSize { get; set; }
    }
    public class BackupReportsVM : BaseVM
    {
        #region properties
        /// <summary>
        /// Day count held as text; GetReportsFormDA passes it through int.Parse, so it must hold an
        /// integer string such as "7" or "90".
        /// </summary>
        private string _lstDays_Value;
        public string lstDays_Value
        {
            get { return _lstDays_Value; }
            set
            {
                if (value != _lstDays_Value)
                {
                    _lstDays_Value = value;
                    NotifyPropertyChanged("lstDays_Value");
                }
            }
        }
        private string _lstContentType_Value;
        public string lstContentType_Value
        {
            get { return _lstContentType_Value; }
            set
            {
                if (value != _lstContentType_Value)
                {
                    _lstContentType_Value = value;
                    NotifyPropertyChanged("lstContentType_Value");
                }
            }
        }

        private bool _pnlHistory_Show;
        public bool pnlHistory_Show
        {
            get { return _pnlHistory_Show; }
            set
            {
                if (value != _pnlHistory_Show)
                {
                    _pnlHistory_Show = value;
                    NotifyPropertyChanged("pnlHistory_Show");
                }
            }
        }
        private bool _pnlSummary_Show;
        public bool pnlSummary_Show
        {
            get { return _pnlSummary_Show; }
            set
            {
                if (value != _pnlSummary_Show)
                {
                    _pnlSummary_Show = value;
                    NotifyPropertyChanged("pnlSummary_Show");
                }
            }
        }

        private List<BackupHistoryRecordModel> _lstHistoryRecords;
        public List<BackupHistoryRecordModel> lstHistoryRecords
        {
            get
            {
                return _lstHistoryRecords;
            }
            set
            {
                if (value != _lstHistoryRecords)
                {
                    _lstHistoryRecords = value;
                    NotifyPropertyChanged("lstHistoryRecords");
                }
            }
        }
        private List<BackupSummaryRecordModel> _lstSummaryRecords;
        public List<BackupSummaryRecordModel> lstSummaryRecords
        {
            get
            {
                return _lstSummaryRecords;
            }
            set
            {
                if (value != _lstSummaryRecords)
                {
                    _lstSummaryRecords = value;
                    NotifyPropertyChanged("lstSummaryRecords");
                }
            }
        }
       
        public ICommand btnRefresh_Click { get; set; }
        #endregion

        #region constructor and methods
        public BackupReportsVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            // The refresh button and the selector changes both end in the same Refresh call.
            this.btnRefresh_Click = new RelayCommand(RefreshExecute);
            // Subscribing to its own notifications is what turns a bound selector change into a
            // reload.
            this.PropertyChanged += BackupReportsVM_PropertyChanged;
        }

        private void RefreshExecute()
        {
            Refresh();
        }

        private void BackupReportsVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the two selector properties react. The notifications raised by the reload
            // itself, for the record lists and panel flags, are ignored, so a reload does not
            // trigger another one.
            if (e.PropertyName == "lstDays_Value" || e.PropertyName == "lstContentType_Value")
            {
                if (e.PropertyName == "lstContentType_Value")
                {
                    SendEvent();
                }
                Refresh();
            }
            
        }

        /// <summary>
        /// Sets the defaults of 7 days and Summary through the fields, so no PropertyChanged is
        /// raised and no Refresh runs yet. SendEvent then reports the summary visit once.
        /// </summary>
        public override void InitializePage()
        {
            base.InitializePage();
            this._lstDays_Value = "7";
            this._lstContentType_Value = "Summary";
             
            SendEvent();
        }
        /// <summary>
        /// Only the exact string "History" has an effect. It switches to a 90-day history view
        /// through the backing fields, which avoids the change handler, and then loads it with
        /// PrepareToShow. Null or any other parameter leaves the current selection unchanged.
        /// </summary>
        public override void PrepareToShowExt(object param)
        {
            string strParam = param as string;
            if (strParam != null && strParam == "History")
            {
                this._lstDays_Value = "90";
                this._lstContentType_Value = "History";
                PrepareToShow();
            }
        }

        /// <summary>
        /// Data is loaded before the panels are toggled. A content type other than "History" or
        /// "Summary" loads nothing and hides both panels.
        /// </summary>
        public override void PrepareToShow()
        {
            GetReportsFormDA();
            this.pnlHistory_Show = this.lstContentType_Value == "History";
            this.pnlSummary_Show = this.lstContentType_Value == "Summary";
        }
        /// <summary>
        /// Sends at most one event, chosen by content type; any other value sends none.
        /// </summary>
        private void SendEvent()
        {
            if (this.lstContentType_Value == "Summary")
            {
                new FeaturesDataAccess().SendEvent(
                           ExManagementConsoleServices.GetProductFeature(),
                           Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.BackupRestore,
                           Jalvivik.ObjectModule.CloudEvents.Events.BackupRestoreEvent.UserVisitedSummaryReport.ToString());
            }
            if (this.lstContentType_Value == "History")
            {
                new FeaturesDataAccess().SendEvent(
                           ExManagementConsoleServices.GetProductFeature(),
                           Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.BackupRestore,
                           Jalvivik.ObjectModule.CloudEvents.Events.BackupRestoreEvent.UserVisitedHistoryReport.ToString());
            }
        }
        private void GetReportsFormDA()
        {
            BackupDataAccess da = new BackupDataAccess();
            if(this.lstContentType_Value == "History")
            {
                // int.Parse throws for non-numeric day text. A null result throws instead of
                // leaving the previous rows in place.
                List<ScanStatistics> statistics = da.GetHistoryReport(int.Parse(this.lstDays_Value));
                if (statistics == null)
                    throw new Exception("BackupDataAccess.GetHistoryReport returned null");
                // The time text is split at the first occurrence of TimeDecimal. For example, with
                // TimeDescription "About 3 hours ago" and TimeDecimal "3", the index is 6.
                // TimeDescPre is Remove(6), giving "About ", and TimeDescPost drops the first 7
                // characters, giving " hours ago". If the number is absent, Pre holds the whole
                // text and Post is empty. The "{0:n0}" counts use group separators and no
                // decimals, so 12345 becomes "12,345" under an English culture.
                this.lstHistoryRecords = statistics.Select(i => new BackupHistoryRecordModel
                {
                    Severity = i.Severity.ToString(),
                    Action = i.EventDescription,
                    FilesCount = String.Format("{0:n0}", i.lastNumberOfItems),
                    FilesUnchangedCount = String.Format("{0:n0}", i.lastNumberOfUnchangedItems),
                    FilesSize = Jalvivik.Common.DirectoryHelper.BytesToUnitDescription(i.lastOverallSize, true),
                    TimeDecimal = i.TimeDecimal,
                    TimeDescPre = i.TimeDescription.IndexOf(i.TimeDecimal.ToString()) == -1 ? i.TimeDescription : i.TimeDescription.Remove(i.TimeDescription.IndexOf(i.TimeDecimal.ToString())),
                    TimeDescPost = i.TimeDescription.IndexOf(i.TimeDecimal.ToString()) == -1 ? String.Empty : i.TimeDescription.Remove(0,i.TimeDescription.IndexOf(i.TimeDecimal.ToString()) + i.TimeDecimal.ToString().Length),
                    ErrorDescription = i.HoverDescription
                }).ToList();
            }
            if(this.lstContentType_Value == "Summary")
            {
                SummaryReport statistics = da.GetSummaryReport(int.Parse(this.lstDays_Value));
                if (statistics == null)
                    throw new Exception("BackupDataAccess.GetSummaryReport returned null");
                List<BackupSummaryRecordModel> records = new List<BackupSummaryRecordModel>();
                // The backup row is added only when BackupHistoryTotals is non-null. Its unchanged
                // count comes from BackupHistoryUnchangedTotals.
                if (statistics.BackupHistoryTotals != null)
                    records.Add(new BackupSummaryRecordModel
                    {
                        Action = Resx("JID_MC_LABEL_ACTION_BACKUP"),
                        FilesCount = String.Format("{0:n0}", statistics.BackupHistoryTotals.TotalFilesCount),
                        FilesUnchangedCount = String.Format("{0:n0}", statistics.BackupHistoryUnchangedTotals.TotalFilesCount),
                        FilesSize = Jalvivik.Common.DirectoryHelper.BytesToUnitDescription(statistics.BackupHistoryTotals.TotalBytesCount, true)
                    });
                // The restore row has no unchanged figure of its own, so its unchanged count is
                // fixed at "0".
                if (statistics.RestoreHistoryTotals != null)
                    records.Add(new BackupSummaryRecordModel
                    {
                        Action = Resx("JID_MC_LABEL_ACTION_RESTORE"),
                        FilesCount = String.Format("{0:n0}", statistics.RestoreHistoryTotals.TotalFilesCount),
                        FilesUnchangedCount = "0",
                        FilesSize = Jalvivik.Common.DirectoryHelper.BytesToUnitDescription(statistics.RestoreHistoryTotals.TotalBytesCount, true)
                    });
                // A new list is built on every call, so when neither totals object is present the
                // summary shows an empty list.
                this.lstSummaryRecords = records;
            }
        }
        #endregion

    }

}
