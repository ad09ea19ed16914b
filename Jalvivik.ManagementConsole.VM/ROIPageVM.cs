/*
 * Builds a report page that summarises antivirus detections and, when enabled, web-filter URL
 * categories over a chosen period. PrepareToShow always starts with the since-install period,
 * loads the malware data and, if the breakdown is allowed, the web-filter data. It then picks
 * which content type to show, automatically switching to URLs when there are no malware counts but
 * there are URL counts. Afterwards, the period commands and the content-type setter both go
 * through ShowData. ShowData remembers the period in lastDays, sets the header and radio flags,
 * and reloads only the data set that is visible. A checkbox setter writes the scheduled-task
 * policy directly through FeaturesDataAccess.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Reports;
using Jalvivik.ObjectModule.TaskSchedular;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Holds the period and content-type state shared by ShowData and the two loaders; lastDays is
    /// what lets a content-type switch keep the current period.
    /// </summary>
    public class ROIPageVM : BaseVM
    {

        /// <summary>
        /// Acts as a sentinel: ShowData compares against it to select the since-install radio, and
        /// the web-filter loader receives "0" in its place, which it maps to GlobalVar.ROIPeriod.
        /// </summary>
        private static readonly String TIME_PERIOD_SINCE_INSTALLATION = "1825"; // 5 years

        /// <summary>
        /// Commands get a back-reference to this instance; no data is loaded until PrepareToShow.
        /// </summary>
        public ROIPageVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _btnTimePeriod_Click = new ROIPageTimePeriodCommand(this);
            _btnSettings_Click = new ROIPageSettingsCommand(this);
        }

        #region Properties

        private bool _optionUrlsBreakdown_Visible;
        private bool _pnlNoRecordsFound_Visible;
        private bool _pnlWebFltNoRecordsFound_Visible;
        private String _lblHeader_Text;
        private Boolean _radSinceInstall_Selected;
        private Boolean _radMonthly_Selected;
        private Boolean _radWeekly_Selected;
        private Boolean _radDaily_Selected;
        private String _lblTotalThreats_txt;
        /// <summary>
        /// Holds only records with a non-zero count, sorted by count in descending order, or an
        /// empty list when the total is zero.
        /// </summary>
        private List<ROISummaryRecord> _lstSummaryRecords;
        private Boolean _chkTurnSchedOff_Checked;
        /// <summary>
        /// Bar-chart rows for the URL categories; set to an empty list when TotalScanned is zero.
        /// </summary>
        private List<ROISummaryRecord> _lstURLsBreakdownRecords;
        private String _lstContentType_Value;
        private bool _pnlMalwares_Visible;
        private bool _pnlWebFtl_Visible;
        private readonly ICommand _btnTimePeriod_Click;
        private readonly ICommand _btnSettings_Click;

        public bool optionUrlsBreakdown_Visible
        {
            get { return _optionUrlsBreakdown_Visible; }
            set
            {
                if (value != _optionUrlsBreakdown_Visible)
                {
                    _optionUrlsBreakdown_Visible = value;
                    NotifyPropertyChanged("optionUrlsBreakdown_Visible");
                }
            }
        }

        public bool pnlNoRecordsFound_Visible
        {
            get { return _pnlNoRecordsFound_Visible; }
            set
            {
                if (value != _pnlNoRecordsFound_Visible)
                {
                    _pnlNoRecordsFound_Visible = value;
                    NotifyPropertyChanged("pnlNoRecordsFound_Visible");
                }
            }
        }

        public bool pnlWebFltNoRecordsFound_Visible
        {
            get { return _pnlWebFltNoRecordsFound_Visible; }
            set
            {
                if (value != _pnlWebFltNoRecordsFound_Visible)
                {
                    _pnlWebFltNoRecordsFound_Visible = value;
                    NotifyPropertyChanged("pnlWebFltNoRecordsFound_Visible");
                }
            }
        }

        public String lblHeader_Text
        {
            get { return _lblHeader_Text; }
            set
            {
                if (value != _lblHeader_Text)
                {
                    _lblHeader_Text = value;
                    NotifyPropertyChanged("lblHeader_Text");
                }
            }
        }

        public Boolean radSinceInstall_Selected
        {
            get { return _radSinceInstall_Selected; }
            set
            {
                if (value != _radSinceInstall_Selected)
                {
                    _radSinceInstall_Selected = value;
                    NotifyPropertyChanged("radSinceInstall_Selected");
                }
            }
        }

        public Boolean radMonthly_Selected
        {
            get { return _radMonthly_Selected; }
            set
            {
                if (value != _radMonthly_Selected)
                {
                    _radMonthly_Selected = value;
                    NotifyPropertyChanged("radMonthly_Selected");
                }
            }
        }

        public Boolean radWeekly_Selected
        {
            get { return _radWeekly_Selected; }
            set
            {
                if (value != _radWeekly_Selected)
                {
                    _radWeekly_Selected = value;
                    NotifyPropertyChanged("radWeekly_Selected");
                }
            }
        }

        public Boolean radDaily_Selected
        {
            get { return _radDaily_Selected; }
            set
            {
                if (value != _radDaily_Selected)
                {
                    _radDaily_Selected = value;
                    NotifyPropertyChanged("radDaily_Selected");
                }
            }
        }

        public String lblTotalThreats_txt
        {
            get { return _lblTotalThreats_txt; }
            set
            {
                if (value != _lblTotalThreats_txt)
                {
                    _lblTotalThreats_txt = value;
                    NotifyPropertyChanged("lblTotalThreats_txt");
                }
            }
        }

        public List<ROISummaryRecord> lstSummaryRecords
        {
            get { return _lstSummaryRecords; }
            set
            {
                if (value != _lstSummaryRecords)
                {
                    _lstSummaryRecords = value;
                    NotifyPropertyChanged("lstSummaryRecords");
                }
            }
        }

        /// <summary>
        /// Checking the box turns the ROI scheduled task off, and unchecking turns it back on. Each
        /// change reads the current policy and writes it only when its Enabled string differs from
        /// the target, then notifies.
        /// </summary>
        public Boolean chkTurnSchedOff_Checked
        {
            get { return _chkTurnSchedOff_Checked; }
            set
            {
                if (value != _chkTurnSchedOff_Checked)
                {
                    _chkTurnSchedOff_Checked = value;

                    if (_chkTurnSchedOff_Checked)
                    {
                        FeaturesDataAccess proxy = new FeaturesDataAccess();
                        TaskSchedularSetting roiScheduledSetting = proxy.GetPolicies<TaskSchedularSetting>(FeatureType.AntiVirusFeature, Protocol.AVScanner.SubTypeROIScheduledTask);
                        // Enabled is compared as the strings "1" and "0"; any other value leaves
                        // the policy untouched.
                        if (roiScheduledSetting.Enabled == "1")
                        {
                            roiScheduledSetting.Enabled = "0";
                            proxy.SetPolicies(FeatureType.AntiVirusFeature, new GenericPacket[] { roiScheduledSetting });
                        }
                    }
                    else
                    {
                        FeaturesDataAccess proxy = new FeaturesDataAccess();
                        TaskSchedularSetting roiScheduledSetting = proxy.GetPolicies<TaskSchedularSetting>(FeatureType.AntiVirusFeature, Protocol.AVScanner.SubTypeROIScheduledTask);
                        if (roiScheduledSetting.Enabled == "0")
                        {
                            roiScheduledSetting.Enabled = "1";
                            proxy.SetPolicies(FeatureType.AntiVirusFeature, new GenericPacket[] { roiScheduledSetting });
                        }
                    }

                    NotifyPropertyChanged("chkTurnSchedOff_Checked");
                }
            }
        }

        public List<ROISummaryRecord> lstURLsBreakdownRecords
        {
            get { return _lstURLsBreakdownRecords; }
            set
            {
                if (value != _lstURLsBreakdownRecords)
                {
                    _lstURLsBreakdownRecords = value;
                    NotifyPropertyChanged("lstURLsBreakdownRecords");
                }
            }
        }

        /// <summary>
        /// Changing the content type immediately re-renders through ShowData with the remembered
        /// period. PrepareToShow writes the backing field directly to avoid this reload.
        /// </summary>
        public String lstContentType_Value
        {
            get { return _lstContentType_Value; }
            set
            {
                if (value != _lstContentType_Value)
                {
                    _lstContentType_Value = value;
                    NotifyPropertyChanged("lstContentType_Value");
                    ShowData(lastDays);
                }
            }
        }

        public bool pnlMalwares_Visible
        {
            get { return _pnlMalwares_Visible; }
            set
            {
                if (value != _pnlMalwares_Visible)
                {
                    _pnlMalwares_Visible = value;
                    NotifyPropertyChanged("pnlMalwares_Visible");
                }
            }
        }

        public bool pnlWebFtl_Visible
        {
            get { return _pnlWebFtl_Visible; }
            set
            {
                if (value != _pnlWebFtl_Visible)
                {
                    _pnlWebFtl_Visible = value;
                    NotifyPropertyChanged("pnlWebFtl_Visible");
                }
            }
        }

        public ICommand btnTimePeriod_Click
        {
            get { return _btnTimePeriod_Click; }
        }

        public ICommand btnSettings_Click
        {
            get { return _btnSettings_Click; }
        }

        /// <summary>
        /// Starts at "0"; a content-type change before any ShowData call would take ShowData's
        /// final, monthly branch with that value.
        /// </summary>
        private String lastDays = "0";

        #endregion

        public override void PrepareToShow()
        {

            // IF URLS BREAKDOWN IS ENABLED...

            optionUrlsBreakdown_Visible = !LocalConfig.DisableURLBreakdownReport;

            // BUILD SHOW TABLE......

            // ALWAYS USE SINCE INSTALL

            String timePeriod = TIME_PERIOD_SINCE_INSTALLATION;

            // Malware data is always loaded first, so its records are ready for the auto-switch
            // test below.
            ShowMalwareData(timePeriod);

            // The web-filter data is preloaded only when the breakdown option is visible, since it
            // feeds the auto-switch test below.
            if (optionUrlsBreakdown_Visible)
            {
                ShowWebFltData(timePeriod == TIME_PERIOD_SINCE_INSTALLATION ? "0" : timePeriod);
            }

            // A null list counts as zero. For example, malware values summing to 0 with URL values
            // summing to 12 make autoSwitch true, and the page opens on URLsBreakdown.
            Boolean malwaresAreEmpty = (lstSummaryRecords?.Sum(r => Int64.Parse(r.Value)) ?? 0) == 0;
            Boolean urlsBreakdownAreFilled = (lstURLsBreakdownRecords?.Sum(r => Int64.Parse(r.Value)) ?? 0) > 0;

            Boolean autoSwitch = malwaresAreEmpty && urlsBreakdownAreFilled;

            // With the breakdown hidden, the URL list was never loaded this time, so the content
            // type is forced to Malwares regardless of autoSwitch.
            if (!optionUrlsBreakdown_Visible)
            {
                _lstContentType_Value = "Malwares";
            }
            else
            {
                _lstContentType_Value = autoSwitch ? "URLsBreakdown" : "Malwares";
            }

            // The field was set without its setter, so the view is notified manually here without
            // triggering a reload.
            NotifyPropertyChanged("lstContentType_Value");

            // Passes initial=true because both data sets were already loaded above, so ShowData
            // only updates the header, radios and panels.
            ShowData(timePeriod, true);
        }


        /// <summary>
        /// Stores days in lastDays before anything else, so a later content-type change reuses it.
        /// Both panels are hidden first and then only the one for the current content type is
        /// shown.
        /// </summary>
        private void ShowData(String days, Boolean initial = false)
        {
            lastDays = days;

            pnlMalwares_Visible = false;
            pnlWebFtl_Visible = false;

            // Maps the period string to a radio and header: "1" is daily, "7" is weekly, the
            // sentinel is since install, and any other value (for example "30") falls to the
            // monthly branch. Each branch sets all four radios, so exactly one is selected.
            if (days == "1")
            {
                if (lstContentType_Value == "Malwares") lblHeader_Text = Resx("JID_MC_TITLE_REPORTER_AV_DAY");
                if (lstContentType_Value == "URLsBreakdown") lblHeader_Text = Resx("JID_MC_TITLE_REPORTER_WEBFLT_DAY");
                radDaily_Selected = true;
                radWeekly_Selected = false;
                radMonthly_Selected = false;
                radSinceInstall_Selected = false;
            }
            else if (days == "7")
            {
                if (lstContentType_Value == "Malwares") lblHeader_Text = Resx("JID_MC_TITLE_REPORTER_AV_DAYS", days);
                if (lstContentType_Value == "URLsBreakdown") lblHeader_Text = Resx("JID_MC_TITLE_REPORTER_WEBFLT_DAYS", days);
                radDaily_Selected = false;
                radWeekly_Selected = true;
                radMonthly_Selected = false;
                radSinceInstall_Selected = false;
            }
            else if (days == TIME_PERIOD_SINCE_INSTALLATION)
            {
                if (lstContentType_Value == "Malwares") lblHeader_Text = Resx("JID_MC_TITLE_REPORTER_AV_SINCE_INSTALL", days);
                if (lstContentType_Value == "URLsBreakdown") lblHeader_Text = Resx("JID_MC_TITLE_REPORTER_WEBFLT_SINCE_INSTALL", days);
                radDaily_Selected = false;
                radWeekly_Selected = false;
                radMonthly_Selected = false;
                radSinceInstall_Selected = true;
            }
            else
            {
                if (lstContentType_Value == "Malwares") lblHeader_Text = Resx("JID_MC_TITLE_REPORTER_AV_DAYS", days);
                if (lstContentType_Value == "URLsBreakdown") lblHeader_Text = Resx("JID_MC_TITLE_REPORTER_WEBFLT_DAYS", days);
                radDaily_Selected = false;
                radWeekly_Selected = false;
                radMonthly_Selected = true;
                radSinceInstall_Selected = false;
            }

            // If the content type matches neither value, the header is left as it was and neither
            // panel is visible.
            if (lstContentType_Value == "Malwares")
            {
                pnlMalwares_Visible = true;
                // When not initial, this reloads the malware data for the requested period.
                if (!initial)
                {
                    ShowMalwareData(days);
                }
            }

            if (lstContentType_Value == "URLsBreakdown")
            {
                pnlWebFtl_Visible = true;
                if (!initial)
                {
                    // Translates the since-install sentinel to "0" for the web-filter loader, as
                    // PrepareToShow does.
                    ShowWebFltData(days == TIME_PERIOD_SINCE_INSTALLATION ? "0" : days);
                }
            }
        }

        /// <summary>
        /// Exceptions here are logged and rethrown, unlike ShowMalwareData, which logs parse and
        /// formatting failures and continues.
        /// </summary>
        private void ShowWebFltData(string daysString)
        {
            try
            {
                Int32 days = Int32.Parse(daysString);

                // A value of 0 for days means "use GlobalVar.ROIPeriod"; any other value is passed
                // as LastDays unchanged.
                myKidsReportFilter filter = new myKidsReportFilter()
                {
                    TopX = 500,
                    SID = "*",
                    LastDays = days == 0 ? ((int)Jalvivik.Common.GlobalVar.ROIPeriod) : days,
                    DesiredReport = MyKidsReportType.CategoriesBreakdown,
                    ForCloud = false
                };

                List<String> records = new FeaturesDataAccess().GetHistoryRecords(FeatureType.myKidsFeature, NewtonsoftHelper.SerializesObject(filter));
                // Only the first returned record is deserialized; it carries the whole category
                // breakdown.
                OverAllURLCategoryBreakDown webFltSummary = NewtonsoftHelper.DeserializeObject<OverAllURLCategoryBreakDown>(records.First());

                Int64 total1 = webFltSummary.TotalScanned;

                // A zero TotalScanned shows the no-records panel and clears the list, and returns
                // before any percentage is computed.
                if (total1 == 0)
                {
                    pnlWebFltNoRecordsFound_Visible = true;
                    lstURLsBreakdownRecords = new List<ROISummaryRecord>();

                    return;
                }

                pnlWebFltNoRecordsFound_Visible = false;

                // BarPercentage scales each row against the largest fPercent, so the top category
                // fills the bar; for example, 20 against a maximum of 40 gives 0.5. PercentageDesc
                // uses Count over TotalScanned, so a count of 3 against 12 gives "25.00%".
                lstURLsBreakdownRecords = webFltSummary.breakdownList
                   .Select(r => new ROISummaryRecord()
                   {
                       BarPercentage = r.fPercent == 0 ? 0 : r.fPercent / 100 / (webFltSummary.breakdownList.Max(b2 => b2.fPercent) / 100),
                       item = null,
                       CategoryID = Colors.GetColorForCat(r.GroupCategory, r.Color, "#e9972b"),
                       Value = r.Count.ToString(),
                       Desc = r.GroupCategory,
                       PercentageDesc = ((100f * r.Count) / total1).ToString("0.00") + "%"
                   }).ToList();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex);
                throw;
            }
        }

        /// <summary>
        /// The days string is parsed before the report is requested, so a non-numeric value throws
        /// before the try block, as the null-report exception does.
        /// </summary>
        private void ShowMalwareData(String days)
        {
            List<ReportEntry> report = new FeaturesDataAccess().GenerateAVQuickReport(FeatureType.AntiVirusFeature, Int32.Parse(days), Protocol.RequestedByROIReporter);

            if (report == null)
            {
                throw new Exception("FeaturesDataAccess.GenerateAVQuickReport returned null");
            }

            try
            {
                // Total is the sum of all entry counts; it is shown as the threat total even when
                // it is zero.
                Int32 total = report.Sum(r => r.Count);

                lblTotalThreats_txt = total.ToString();

                if (total > 0)
                {
                    pnlNoRecordsFound_Visible = false;

                    // Each share is Count divided by the total; for example, 5 of 20 formats as
                    // "25.00%".
                    List<ROISummaryRecord> records = report
                       .Select(r => new ROISummaryRecord()
                       {
                           CategoryID = r.Data,
                           Value = r.Count.ToString(),
                           Desc = r.Description,
                           PercentageDesc = ((100f * r.Count) / total).ToString("0.00") + "%"
                       })
                       .ToList();

                    // Sorts by the parsed count in descending order and drops zero-count rows, so
                    // the list holds only detected categories.
                    lstSummaryRecords = records.OrderByDescending(r => Int32.Parse(r.Value)).Where(r => r.Value != "0").ToList();
                }
                else
                {
                    pnlNoRecordsFound_Visible = true;
                    lstSummaryRecords = new List<ROISummaryRecord>();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Called by ROIPageTimePeriodCommand with the period string; it reloads the currently
        /// visible content type for that period.
        /// </summary>
        internal void TimePeriod(String days)
        {
            ShowData(days);
        }

        internal void Settings()
        {
            ManagementConsoleServices.ShowAvReporterScheduler();
        }
    }

    /// <summary>
    /// Forwards the command parameter, converted with ToString, to TimePeriod, so the view must
    /// supply the period values ShowData recognises, such as "1" or "7".
    /// </summary>
    public class ROIPageTimePeriodCommand : ICommand
    {
        #region Private members

        private readonly ROIPageVM vm;

        #endregion

        #region Constructor

        public ROIPageTimePeriodCommand(ROIPageVM _obj)
        {
            vm = _obj;
        }

        #endregion

        #region ICommand interface

        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.TimePeriod(parameter.ToString());
        }

        #endregion
    }

    /// <summary>
    /// Opens the AV reporter scheduler through ManagementConsoleServices and ignores the command
    /// parameter.
    /// </summary>
    public class ROIPageSettingsCommand : ICommand
    {
        #region Private members

        private readonly ROIPageVM vm;

        #endregion

        #region Constructor

        public ROIPageSettingsCommand(ROIPageVM _obj)
        {
            vm = _obj;
        }

        #endregion

        #region ICommand interface

        /// <summary>
        /// Empty accessors, because CanExecute is constant and never needs to be re-queried.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.Settings();
        }

        #endregion
    }
}
