/*
 * Drives a performance-reports screen with three panels: a summary of quick-report totals, a
 * history list of past scans, and a detail view of one scan's report. Show and the
 * ContentType_Value setter pick the visible panel, send a visited event and call LoadPage.
 * LoadPage fetches through the shared FeaturesDataAccess for the stored feature type and selected
 * period, deserializes each returned JSON string and replaces the bound list. Picking a history
 * row, or passing a channel ID to PrepareToShowExt, loads that channel's scan report into the
 * counters and detail list. BackExecute then returns to the panel ContentType_Value names.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using static Jalvivik.ObjectModule.Reports.Reporter;
using Jalvivik.ObjectModule.Reports.Tuneup;
using Jalvivik.ObjectModule.Tuneup;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Performance
{
    public class PerformanceReportsVM : BaseVM
    {
        #region Properties

        /// <summary>
        /// Detected and fixed counts per scan category, bound through the properties below;
        /// GetChannelDetailsDA sets the speed, stability and performance pairs from a scan report's
        /// statistics.
        /// </summary>
        private int _performanceItemsDetected,
            _performanceItemsFixed,
            _speedItemsDetected,
            _speedItemsFixed,
            _cleanItemsDetected,
            _cleanItemsFixed,
            _stabilityItemsDetected,
            _stabilityItemsFixed;


        /// <summary>
        /// Period values are passed unchanged to the data access calls; Show resets the one not
        /// being shown to its default below.
        /// </summary>
        string _selectedTimePeriod_Summary,
            _selectedTimePeriod_History;

        /// <summary>
        /// Backing lists start empty in the constructor and are replaced whole, never edited in
        /// place, so each setter call raises one change notification.
        /// </summary>
        List<PerformanceQuickReportItem> _lstSummaryRecords;
        List<PerformanceHistoryRecord> _lstHistoryRecords;

        public ICommand BtnRefresh_Click { get; set; }
        public ICommand BtnShowDetails_Click { get; set; }
        public ICommand BtnBackFromDetails_Click { get ;set; }

        public ICommand btnScanAgain_Click { get; set; }

        private bool _btnScanAgain_Visible = true;
        public bool btnScanAgain_Visible {
            get { return _btnScanAgain_Visible; }
            set { _btnScanAgain_Visible = value; NotifyPropertyChanged(nameof(btnScanAgain_Visible)); }
        }

        private FeaturesDataAccess _da;
        /// <summary>
        /// These two strings are compared against ContentType_Value and the PrepareToShowExt
        /// argument; any other content value is treated as summary by LoadPage.
        /// </summary>
        const string Summary = "Summary", History = "History";
        const string defaultTimePeriod_Summary = "0", defaultTimePeriod_History = "180";
        private Jalvivik.ObjectModule.Net.FeatureType _featureType;
        /// <summary>
        /// Wires the four commands to their handlers and creates the data access object that the
        /// summary, history and detail loads share.
        /// </summary>
        public PerformanceReportsVM(BaseVM parent, Jalvivik.ObjectModule.Net.FeatureType featureType) : base(parent, ViewMode.View) {
            _featureType = featureType;

            BtnRefresh_Click = new Jalvivik.ManagementConsole.VM.Controls.RelayCommand(new Action(RefreshExecute));
            BtnShowDetails_Click = new Jalvivik.ManagementConsole.VM.Controls.RelayCommand<PerformanceHistoryRecord>(new Action<PerformanceHistoryRecord>(ShowDetailsExecute), null);
            BtnBackFromDetails_Click = new Jalvivik.ManagementConsole.VM.Controls.RelayCommand(new Action(BackExecute));

            btnScanAgain_Click = new Jalvivik.ManagementConsole.VM.Controls.RelayCommand(new Action(ScanAgain));
            _da = new FeaturesDataAccess();
            _lstHistoryRecords = new List<PerformanceHistoryRecord>();
            _lstSummaryRecords = new List<PerformanceQuickReportItem>();
            IsCleanupVisible = false;
        }

        public List<PerformanceQuickReportItem> LstSummaryRecords
        {
            get { return _lstSummaryRecords; }
            set
            {
                _lstSummaryRecords = value; NotifyPropertyChanged(nameof(LstSummaryRecords));

            }
        }

        public List<PerformanceHistoryRecord> LstHistoryRecords { get { return _lstHistoryRecords; } set { { _lstHistoryRecords = value; NotifyPropertyChanged(nameof(LstHistoryRecords)); } } }
        string _contentType_Value;
        /// <summary>
        /// Does nothing when the value is unchanged, so reassigning the same content neither
        /// resends the visited event nor reloads.
        /// </summary>
        public string ContentType_Value
        {
            get { return _contentType_Value; }
            set
            {
                if (_contentType_Value != value)
                {
                    _contentType_Value = value;

                    // Panels are switched before SendEvent and LoadPage run, so the right panel is
                    // already visible when its list is replaced.
                    PnlSummary_Show = _contentType_Value == Summary;
                    PnlHistory_Show = _contentType_Value == History;
                    NotifyPropertyChanged(nameof(ContentType_Value));

                    SendEvent();
                    LoadPage();

                }
            }
        }
        /// <summary>
        /// A changed period calls PrepareToRefresh, which reloads whichever list ContentType_Value
        /// selects, not necessarily the summary one. The notification is raised even when the value
        /// is unchanged.
        /// </summary>
        public string SelectedTimePeriod_Summary
        {
            get { return _selectedTimePeriod_Summary; }
            set
            {
                if (_selectedTimePeriod_Summary != value)
                {
                    _selectedTimePeriod_Summary = value;
                    PrepareToRefresh();
                }

                NotifyPropertyChanged(nameof(SelectedTimePeriod_Summary));
            }
        }
        /// <summary>
        /// Same pattern as the summary period: a change reloads through PrepareToRefresh and the
        /// notification always fires.
        /// </summary>
        public string SelectedTimePeriod_History
        {
            get { return _selectedTimePeriod_History; }
            set
            {
                if (_selectedTimePeriod_History != value)
                {
                    _selectedTimePeriod_History = value;
                    PrepareToRefresh();
                }


                NotifyPropertyChanged(nameof(SelectedTimePeriod_History));
            }
        }
        bool _pnlDetails_Show, _pnlSummary_Show, _pnlHistory_Show;
        public bool PnlDetails_Show
        {
            get { return _pnlDetails_Show; }
            set
            {
                _pnlDetails_Show = value;
                NotifyPropertyChanged(nameof(PnlDetails_Show));
            }
        }
        public bool PnlSummary_Show
        {
            get { return _pnlSummary_Show; }
            set
            {
                _pnlSummary_Show = value;
                NotifyPropertyChanged(nameof(PnlSummary_Show));
            }
        }
        public bool PnlHistory_Show
        {
            get { return _pnlHistory_Show; }
            set
            {
                _pnlHistory_Show = value;
                NotifyPropertyChanged(nameof(PnlHistory_Show));
            }
        }

        public int PerformanceItemsDetected
        {
            get { return _performanceItemsDetected; }
            set
            {
                _performanceItemsDetected = value;
                NotifyPropertyChanged(nameof(PerformanceItemsDetected));
            }
        }

        public int PerformanceItemsFixed
        {
            get { return _performanceItemsFixed; }
            set
            {
                _performanceItemsFixed = value;
                NotifyPropertyChanged(nameof(PerformanceItemsFixed));
            }
        }

        public int StabilityItemsDetected
        {
            get { return _stabilityItemsDetected; }
            set
            {
                _stabilityItemsDetected = value;
                NotifyPropertyChanged(nameof(StabilityItemsDetected));
            }
        }

        public int StabilityItemsFixed
        {
            get { return _stabilityItemsFixed; }
            set
            {
                _stabilityItemsFixed = value;
                NotifyPropertyChanged(nameof(StabilityItemsFixed));
            }
        }

        public int SpeedItemsDetected
        {
            get { return _speedItemsDetected; }
            set
            {
                _speedItemsDetected = value;
                NotifyPropertyChanged(nameof(SpeedItemsDetected));
            }
        }

        public int SpeedItemsFixed
        {
            get { return _speedItemsFixed; }
            set
            {
                _speedItemsFixed = value;
                NotifyPropertyChanged(nameof(SpeedItemsFixed));
            }
        }

        public int CleanItemsDetected
        {
            get { return _cleanItemsDetected; }
            set
            {
                _cleanItemsDetected = value;
                NotifyPropertyChanged(nameof(CleanItemsDetected));
            }
        }

        public int CleanItemsFixed
        {
            get { return _cleanItemsFixed; }
            set
            {
                _cleanItemsFixed = value;
                NotifyPropertyChanged(nameof(CleanItemsFixed));
            }
        }

        bool _isCleanupVisible;
        public bool IsCleanupVisible
        {
            get { return _isCleanupVisible; }
            set
            {
                _isCleanupVisible = value;
                NotifyPropertyChanged(nameof(IsCleanupVisible));
            }
        }

        #endregion

        #region Detail Page
        private string _reportTitle;

        public string ReportTitle
        {
            get { return _reportTitle; }
            set { _reportTitle = value; NotifyPropertyChanged(nameof(ReportTitle)); }
        }

        bool _isCleanMode;
        public bool IsCleanMode
        {
            get { return _isCleanMode; }
            set
            {
                _isCleanMode = value;
                NotifyPropertyChanged(nameof(IsCleanMode));
            }
        }

        List<DetailedPerformanceReport> _lstDetailedReport;
        public List<DetailedPerformanceReport> lstDetailedReport
        {
            get { return _lstDetailedReport; }
            set
            {
                _lstDetailedReport = value; NotifyPropertyChanged(nameof(lstDetailedReport));
            }
        }

        #endregion

        #region Methods

        void RefreshExecute()
        {
            Refresh();
        }

        /// <summary>
        /// A null record is ignored. Otherwise the title is built from the row's producer plus a
        /// resource suffix before the details are fetched, so the title is set before the detail
        /// panel opens.
        /// </summary>
        void ShowDetailsExecute(PerformanceHistoryRecord record)
        {
            if (record != null)
            {
                PerformanceHistoryRecord rowItem = record;
                ReportTitle = rowItem.Producer + " " + Resx("JID_MCD_PAGETITLE_PERFORMANCE_REPORTS_SUFFIX");
                GetChannelDetailsDA(rowItem.ChannelID);
            }
        }

        /// <summary>
        /// Rebuilds panel visibility from the stored content type rather than remembering the
        /// previous panel, so Back always lands on summary or history.
        /// </summary>
        void BackExecute()
        {
            PnlSummary_Show = _contentType_Value == Summary;
            PnlHistory_Show = _contentType_Value == History;
            PnlDetails_Show = false;
            ReportTitle = Resx("JID_MCD_PAGETITLE_PERFORMANCE_REPORTS");
        }

        /// <summary>
        /// The main window's performance page view model is cast to PerformancePageVM to reach its
        /// scan view model. It is shown before Scan starts.
        /// </summary>
        void ScanAgain()
        {
            var p = ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM;
            p.vmScan.Show();
            p.vmScan.Scan();
        }

        /// <summary>
        /// Returns true after reloading synchronously; the list is already replaced when this
        /// returns.
        /// </summary>
        public override bool PrepareToRefresh()
        {
            LoadPage();

            return true;
        }

        /// <summary>
        /// The exact string "History" opens the history panel with its default period. Any other
        /// argument goes to the else branch.
        /// </summary>
        public override void PrepareToShowExt(object param)
        {
            var summaryOrHistory = param as string;
            if (summaryOrHistory != null && summaryOrHistory == History)
            {
                Show(History, defaultTimePeriod_History);
            }
            else
            {
                // The summary is loaded first and the detail panel then opened over it, so Back
                // from these details returns to the summary.
                PrepareToShow();
                // Expects the argument to be JSON for a string array, and takes its second element
                // as the channel ID; an array with fewer than two entries fails on the index.
                var array = NewtonsoftHelper.DeserializeObject<string[]>((param as string), true, false);
                var channelID = array[1];
                GetChannelDetailsDA(channelID);
            }
        }
        public override void PrepareToShow()
        {
            Show(Summary, defaultTimePeriod_Summary);
        }

        /// <summary>
        /// Shared entry for the summary and history panels: resets periods, hides details, restores
        /// the base title, then reports the visit and loads.
        /// </summary>
        void Show(string content, string timePeriod)
        {
            // Assigned to the field, not the property, so the property setter's own SendEvent and
            // LoadPage do not run here; they run once at the end of this method instead.
            _contentType_Value = content;
            // The chosen content takes the given period and the other is reset to its default. For
            // example, Show(History, "180") gives summary "0" and history "180". Either setter may
            // trigger an extra LoadPage if its value changed.
            SelectedTimePeriod_Summary = content == Summary? timePeriod: defaultTimePeriod_Summary;
            SelectedTimePeriod_History = content == History ? timePeriod : defaultTimePeriod_History;
            PnlDetails_Show = false;
            PnlSummary_Show = content == Summary;
            PnlHistory_Show = content == History;
            ReportTitle = Resx("JID_MCD_PAGETITLE_PERFORMANCE_REPORTS");
            SendEvent();
            LoadPage();
        }

        /// <summary>
        /// Sends one visited event for summary or history. It sends nothing for any other content
        /// value and creates a fresh data access object for each call.
        /// </summary>
        void SendEvent()
        {
            if (ContentType_Value == Summary)
                new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Performance, PerformanceEvent.UserVisitedSummaryReport.ToString());
            if (ContentType_Value == History)
                new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Performance, PerformanceEvent.UserVisitedHistoryReport.ToString());
        }
        /// <summary>
        /// Any content other than History, including null, loads the summary list.
        /// </summary>
        void LoadPage()
        {
            if (ContentType_Value == History)
            {
                GetHistoryDA();
            }
            else
            {
                GetSummaryDA();
            }
        }

        /// <summary>
        /// Runs inside ShowProgress with a status message. The detail panel is made visible and the
        /// others hidden before the fetch, so they switch even when no report comes back.
        /// </summary>
        void GetChannelDetailsDA(string channelID)
        {
            ShowProgress(() =>
            {
                PnlDetails_Show = true;
                PnlHistory_Show = PnlSummary_Show = false;

                var report = _da.GetScanReport(_featureType, channelID);
                if (report != null)
                {
                    // Only the first string the scan report returns is deserialized; the other
                    // entries are not read.
                    var tuneupScanReport = NewtonsoftHelper.DeserializeObject<TuneupScanReport>(report.ElementAt(0), true, false);

                    var stats = tuneupScanReport.Stats;
                    // Stat values are cast to int, so a count beyond int's range would not keep
                    // its value.
                    IsCleanMode = tuneupScanReport.Mode == TuneupScanMode.Clean;
                    SpeedItemsDetected = (int)stats.statistics.speed.itemsDetected;
                    SpeedItemsFixed = (int)stats.statistics.speed.itemsFixed;
                    StabilityItemsDetected = (int)stats.statistics.stability.itemsDetected;
                    StabilityItemsFixed = (int)stats.statistics.stability.itemsFixed;
                    PerformanceItemsDetected = (int)stats.statistics.performance.itemsDetected;
                    PerformanceItemsFixed = (int)stats.statistics.performance.itemsFixed;
                    // Each named report becomes one row, with its property count shown as text.
                    // ShowDetails is true only when the scan has exactly one report, so a lone
                    // report opens expanded and two or more open collapsed.
                    var lst = tuneupScanReport.DetailedReport.reports.Select(r => new DetailedPerformanceReport()
                    {
                        Title = r.Name,
                        Details = r.Properties,
                        ReportsCount = r.Properties.Count.ToString(),
                        ShowDetails = tuneupScanReport.DetailedReport.reports.Count == 1
                    }).ToList();
                    lstDetailedReport = lst;
                }
            }, $"Retreiving detailed report...");
        }

        /// <summary>
        /// Fetches history for the selected period. When the data access returns null, the previous
        /// list stays bound.
        /// </summary>
        void GetHistoryDA()
        {
            var report = _da.GetFullReport(_featureType, _selectedTimePeriod_History);
            if (report != null)
            {
                var data = report.ConvertAll(item => { return NewtonsoftHelper.DeserializeObject<HistoryItem>(item, true, false); });

                List<PerformanceHistoryRecord> lst = new List<PerformanceHistoryRecord>();
                foreach (HistoryItem item in data)
                {
                    // Fields are taken from the HistoryItem, not from the record, so the splits
                    // below see the unaltered text. ActivityDescription and
                    // DetectionTimeDescription must be assigned before DetectedCount and
                    // DetectionTimeDecimalVal, whose setters call Replace on them. The split uses
                    // the first occurrence of the count text: "Found 12 issues" with count 12
                    // gives index 6, Pre "Found ", Decimal "12" and Post " issues". If the count
                    // text is absent, Pre is the whole text and the other two are empty. The time
                    // parts split the same way.
                    var record = new PerformanceHistoryRecord()
                    {
                        ActivityDescription = item.ActivityDescription,
                        DetectionTimeDescription = item.DetectionTimeDescription,
                        ChannelID = item.ChannelID,
                        DetectedCount = item.DetectedCount,
                        DetectionTime = item.DetectionTime,
                        DetectionTimeDecimalVal = item.DetectionTimeDecimalVal,
                        Producer = item.Producer,
                        DetectedCountDecimal = item.ActivityDescription.IndexOf(item.DetectedCount.ToString()) == -1 ? string.Empty : item.DetectedCount.ToString(),
                        DetectedDescPre = item.ActivityDescription.IndexOf(item.DetectedCount.ToString()) == -1 ? item.ActivityDescription : item.ActivityDescription.Remove(item.ActivityDescription.IndexOf(item.DetectedCount.ToString())),
                        DetectedDescPost = item.ActivityDescription.IndexOf(item.DetectedCount.ToString()) == -1 ? string.Empty : item.ActivityDescription.Remove(0, item.ActivityDescription.IndexOf(item.DetectedCount.ToString()) + item.DetectedCount.ToString().Length),
                        TimeDecimal = item.DetectionTimeDecimalVal,
                        TimeDescPre = item.DetectionTimeDescription.IndexOf(item.DetectionTimeDecimalVal.ToString()) == -1 ? item.DetectionTimeDescription : item.DetectionTimeDescription.Remove(item.DetectionTimeDescription.IndexOf(item.DetectionTimeDecimalVal.ToString())),
                        TimeDescPost = item.DetectionTimeDescription.IndexOf(item.DetectionTimeDecimalVal.ToString()) == -1 ? string.Empty : item.DetectionTimeDescription.Remove(0, item.DetectionTimeDescription.IndexOf(item.DetectionTimeDecimalVal.ToString()) + item.DetectionTimeDecimalVal.ToString().Length)
                    };

                    lst.Add(record);
                };
                // The list is assigned only after every record is built, so the view sees one
                // complete replacement.
                LstHistoryRecords = lst;
            }
        }

        /// <summary>
        /// Fetches quick-report totals for the selected summary period. A null result leaves the
        /// previous summary list in place.
        /// </summary>
        void GetSummaryDA()
        {
            var report = _da.GetQuickReport(_featureType, SelectedTimePeriod_Summary);
            if (report != null)
            {
                var data = report.ConvertAll(item =>
                {
                    return NewtonsoftHelper.DeserializeObject<TuneupQuickReportItem>(item, true, false);
                });
                // Only Description and TotalItems are copied from each deserialized item into the
                // bound row type.
                LstSummaryRecords = data.Select(i => new PerformanceQuickReportItem() { Description = i.Description, TotalItems = i.TotalItems }).ToList();
            }
        }
        #endregion
    }

    /// <summary>
    /// Row type for the summary list; it raises no change notifications.
    /// </summary>
    public class PerformanceQuickReportItem
    {
        public long TotalItems { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// History row. Its count and time setters rewrite the descriptions, and only
    /// BtnShowDetails_Visible raises change notifications.
    /// </summary>
    public class PerformanceHistoryRecord : BaseModel
    {
        string _detectionTimeDecimalVal;
        bool btnShowDetails_Visible;
        int _detectedCount;
        public DateTime DetectionTime { get; set; }
        public string Producer { get; set; }
        public string ChannelID { get; set; }
        public string ActivityDescription { get; set; }
        public string DetectionTimeDescription { get; set; }
        /// <summary>
        /// Setting the count also shows the details button only for counts above zero. It requires
        /// ActivityDescription to be set first.
        /// </summary>
        public int DetectedCount
        {
            get { return _detectedCount; }
            set
            {
                {
                    _detectedCount = value;
                    // Replaces every occurrence of the count's digits, not only the first. For
                    // example, count 1 turns "Scan 1 found 12" into "Scan   found  2".
                    ActivityDescription = ActivityDescription.Replace(_detectedCount.ToString(), " ");
                    BtnShowDetails_Visible = _detectedCount > 0;
                }
            }
        }
        /// <summary>
        /// When a non-empty value is set, every occurrence of it in DetectionTimeDescription
        /// becomes a space. This needs that description to be set first; a null or empty value
        /// leaves it untouched.
        /// </summary>
        public string DetectionTimeDecimalVal {
            get { return _detectionTimeDecimalVal; }
            set
            {
                _detectionTimeDecimalVal = value;
                if (!string.IsNullOrEmpty(_detectionTimeDecimalVal))
                {
                    DetectionTimeDescription = DetectionTimeDescription.Replace(_detectionTimeDecimalVal, " ");
                }
            }
        }

        /// <summary>
        /// Bound to the row's details button and refreshed whenever DetectedCount is assigned.
        /// </summary>
        public bool BtnShowDetails_Visible
        {
            get { return btnShowDetails_Visible; }
            set
            {
                btnShowDetails_Visible = value;
                NotifyPropertyChanged(nameof(BtnShowDetails_Visible));
            }
        }

        /// <summary>
        /// Display pieces filled by GetHistoryDA: the text before, at and after the first match of
        /// the count or time value.
        /// </summary>
        public string DetectedCountDecimal { get; set; }

        public string DetectedDescPre { get; set; }
        public string DetectedDescPost { get; set; }
        public string TimeDecimal { get; set; }
        public string TimeDescPre { get; set; }
        public string TimeDescPost { get; set; }

    }
}
