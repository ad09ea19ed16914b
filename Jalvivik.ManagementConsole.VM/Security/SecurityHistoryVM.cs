/*
 * View model for a security reports page that shows one of four views (history, summary, pie
 * summary, URL category breakdown), chosen by lstContentType_Value, with a day range held in
 * lstDays_Value. When the page is shown, GetDisplaySettings reads the stored USG console display
 * settings to pick the view and its duration. SendEvent then reports the visit, and LoadPage
 * fetches that view's data through FeaturesDataAccess and sets the panel flags. The
 * PropertyChanged handler is attached only after this setup, so the property sets made during
 * setup neither persist settings nor trigger refreshes. Once attached, changes to the view, days,
 * scan mode filter or bar checkbox are written back through SetDisplaySettings and, except for the
 * checkbox, followed by Refresh. Record details open in a modal ScanDetailsVM, and summary rows
 * can drill into a details list that reuses the history record format.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule;
using Jalvivik.Common;
using static Jalvivik.ObjectModule.AVUtils;
using Jalvivik.ObjectModule.Reports;
using static Jalvivik.ObjectModule.Reports.Reporter;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.ConsoleDisplaySettings;
using Jalvivik.ObjectModule.MyKids;
namespace Jalvivik.ManagementConsole.VM.Security
{
    public class SecurityHistoryVM : BaseVM, IDisposable
    {
        #region Properties

        /// <summary>
        /// Set in PrepareToShow from LocalConfig.DisableURLBreakdownReport. GetDisplaySettings
        /// reads it to fall back to the pie view when the stored report type is URLBreakdown.
        /// </summary>
        private bool _optionUrlsBreakdown_Visible;
        public bool optionUrlsBreakdown_Visible
        {
            get
            {
                return _optionUrlsBreakdown_Visible;
            }
            set
            {
                if (value != _optionUrlsBreakdown_Visible)
                {
                    _optionUrlsBreakdown_Visible = value;
                    NotifyPropertyChanged("optionUrlsBreakdown_Visible");
                }
            }
        }

        /// <summary>
        /// One remembered day range per view, so switching views restores that view's own range.
        /// The handler writes the current view's slot when lstDays_Value changes and reads the
        /// target view's slot when lstContentType_Value changes. They are strings because
        /// lstDays_Value is a string.
        /// </summary>
        private string _lstDays_History;
        private string _lstDays_Summary;
        private string _lstDays_PieSummary;
        private string _lstDays_UrlBreakdown;

        /// <summary>
        /// The loaders and SetDisplaySettings parse this with int.Parse or Convert.ToInt32, so it
        /// must hold an integer string. The URL breakdown view replaces "0" with
        /// GlobalVar.ROIPeriod; the other views pass the number through unchanged.
        /// </summary>
        private string _lstDays_Value;
        public string lstDays_Value
        {
            get
            {
                return this._lstDays_Value;
            }
            set
            {
                if (value != this._lstDays_Value)
                {
                    this._lstDays_Value = value;
                    this.NotifyPropertyChanged("lstDays_Value");
                }
            }
        }


        /// <summary>
        /// Compared against the literals "History", "Summary", "PieSummary" and "URLsBreakdown".
        /// Any other value loads no data, hides all four panels, sends no event, and is stored as
        /// ReportChartType2.Invalid.
        /// </summary>
        private string _lstContentType_Value;
        public string lstContentType_Value
        {
            get
            {
                return this._lstContentType_Value;
            }
            set
            {
                if (value != this._lstContentType_Value)
                {
                    this._lstContentType_Value = value;
                    this.NotifyPropertyChanged("lstContentType_Value");
                }
            }
        }

        /// <summary>
        /// Built once in the constructor and then searched by GetDisplaySettings to pick the
        /// default filter entry.
        /// </summary>
        private List<ScanModeModel> _lstHistoryScanModeFilter_Items;
        public List<ScanModeModel> lstHistoryScanModeFilter_Items
        {
            get
            {
                return this._lstHistoryScanModeFilter_Items;
            }
            set
            {
                if (value != this._lstHistoryScanModeFilter_Items)
                {
                    this._lstHistoryScanModeFilter_Items = value;
                    this.NotifyPropertyChanged("lstHistoryScanModeFilter_Items");
                }
            }
        }

        /// <summary>
        /// UpdateHistoryFromDA reads .ScanMode from this, so it must be set before the history view
        /// loads. GetDisplaySettings resets it to the on-access entry each time it runs.
        /// </summary>
        private ScanModeModel _lstHistoryScanModeFilter_Value;
        public ScanModeModel lstHistoryScanModeFilter_Value
        {
            get
            {
                return this._lstHistoryScanModeFilter_Value;
            }
            set
            {
                if (value != this._lstHistoryScanModeFilter_Value)
                {
                    this._lstHistoryScanModeFilter_Value = value;
                    this.NotifyPropertyChanged("lstHistoryScanModeFilter_Value");
                }
            }
        }

        /// <summary>
        /// Rows of the history view. ShowDetails also searches this list by RecordID when the
        /// summary details panel is not open.
        /// </summary>
        private List<SecurityHistoryRecord> _lstHistoryRecords;
        public List<SecurityHistoryRecord> lstHistoryRecords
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

        /// <summary>
        /// Rows of the summary drill-down. ShowDetails searches this list instead of the history
        /// rows while pnlSummaryDetails_Show is true.
        /// </summary>
        private List<SecurityHistoryRecord> _lstSummaryDetaisRecords;
        public List<SecurityHistoryRecord> lstSummaryDetaisRecords
        {
            get
            {
                return _lstSummaryDetaisRecords;
            }
            set
            {
                if (value != _lstSummaryDetaisRecords)
                {
                    _lstSummaryDetaisRecords = value;
                    NotifyPropertyChanged("lstSummaryDetaisRecords");
                }
            }
        }

        private List<SecuritySummaryRecord> _lstSummaryRecords;
        public List<SecuritySummaryRecord> lstSummaryRecords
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

        private List<ROISummaryRecord> _lstPieSummaryRecords;
        public List<ROISummaryRecord> lstPieSummaryRecords
        {
            get
            {
                return _lstPieSummaryRecords;
            }
            set
            {
                if (value != _lstPieSummaryRecords)
                {
                    _lstPieSummaryRecords = value;
                    NotifyPropertyChanged("lstPieSummaryRecords");
                }
            }
        }

        private List<ROISummaryRecord> _lstURLsBreakdownRecords;
        public List<ROISummaryRecord> lstURLsBreakdownRecords
        {
            get
            {
                return _lstURLsBreakdownRecords;
            }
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
        /// LoadPage sets this flag and the next three from lstContentType_Value, so exactly one is
        /// true for a known view and none is true otherwise.
        /// </summary>
        private bool _pnlHistory_Show;
        public bool pnlHistory_Show
        {
            get
            {
                return this._pnlHistory_Show;
            }
            set
            {
                if (value != this._pnlHistory_Show)
                {
                    this._pnlHistory_Show = value;
                    this.NotifyPropertyChanged("pnlHistory_Show");
                }
            }
        }

        private bool _pnlSummary_Show;
        public bool pnlSummary_Show
        {
            get
            {
                return this._pnlSummary_Show;
            }
            set
            {
                if (value != this._pnlSummary_Show)
                {
                    this._pnlSummary_Show = value;
                    this.NotifyPropertyChanged("pnlSummary_Show");
                }
            }
        }

        private bool _pnlPieSummary_Show;
        public bool pnlPieSummary_Show
        {
            get
            {
                return this._pnlPieSummary_Show;
            }
            set
            {
                if (value != this._pnlPieSummary_Show)
                {
                    this._pnlPieSummary_Show = value;
                    this.NotifyPropertyChanged("pnlPieSummary_Show");
                }
            }
        }

        private bool _pnlURLsBreakdown;
        public bool pnlURLsBreakdown
        {
            get
            {
                return _pnlURLsBreakdown;
            }
            set
            {
                if (value != _pnlURLsBreakdown)
                {
                    _pnlURLsBreakdown = value;
                    NotifyPropertyChanged("pnlURLsBreakdown");
                }
            }
        }

        /// <summary>
        /// Set by UpdateURLsBreakdownFromDA when the breakdown reports zero scanned items.
        /// </summary>
        private bool _pnlURLsBreakdownNoRecordsFound_Visible;
        public bool pnlURLsBreakdownNoRecordsFound_Visible
        {
            get
            {
                return _pnlURLsBreakdownNoRecordsFound_Visible;
            }
            set
            {
                if (value != _pnlURLsBreakdownNoRecordsFound_Visible)
                {
                    _pnlURLsBreakdownNoRecordsFound_Visible = value;
                    NotifyPropertyChanged("pnlURLsBreakdownNoRecordsFound_Visible");
                }
            }
        }

        /// <summary>
        /// Set by UpdatePieSummaryFromDA when the summed counts are zero.
        /// </summary>
        private bool _pnlPieNoRecordsFound_Visible;
        public bool pnlPieNoRecordsFound_Visible
        {
            get
            {
                return _pnlPieNoRecordsFound_Visible;
            }
            set
            {
                if (value != _pnlPieNoRecordsFound_Visible)
                {
                    _pnlPieNoRecordsFound_Visible = value;
                    NotifyPropertyChanged("pnlPieNoRecordsFound_Visible");
                }
            }
        }



        /// <summary>
        /// The handler treats a change here as a settings change only: it persists the value and
        /// returns without calling Refresh.
        /// </summary>
        private bool _chkURLsShowBar_Checked;
        public bool chkURLsShowBar_Checked
        {
            get
            {
                return _chkURLsShowBar_Checked;
            }
            set
            {
                if (value != _chkURLsShowBar_Checked)
                {
                    _chkURLsShowBar_Checked = value;
                    NotifyPropertyChanged("chkURLsShowBar_Checked");
                }
            }
        }


        /// <summary>
        /// While true, LoadPage also reloads the drill-down list. ShowSummaryDetails sets it; the
        /// back command and NavigateBack clear it.
        /// </summary>
        private bool _pnlSummaryDetails_Show;
        public bool pnlSummaryDetails_Show
        {
            get
            {
                return this._pnlSummaryDetails_Show;
            }
            set
            {
                if (value != this._pnlSummaryDetails_Show)
                {
                    this._pnlSummaryDetails_Show = value;
                    this.NotifyPropertyChanged("pnlSummaryDetails_Show");
                }
            }
        }

        /// <summary>
        /// Modal child created in InitializeComponents and disposed in Dispose. ChildPerforming
        /// recognises it by reference.
        /// </summary>
        private ScanDetailsVM _vmScanDetails;
        public ScanDetailsVM vmScanDetails
        {
            get
            {
                return this._vmScanDetails;
            }
            set
            {
                if (value != this._vmScanDetails)
                {
                    this._vmScanDetails = value;
                    this.NotifyPropertyChanged("vmScanDetails");
                }
            }
        }

        private string _lblRTDetectedPre_Text;
        public string lblRTDetectedPre_Text
        {
            get
            {
                return this._lblRTDetectedPre_Text;
            }
            set
            {
                if (value != this._lblRTDetectedPre_Text)
                {
                    this._lblRTDetectedPre_Text = value;
                    this.NotifyPropertyChanged("lblRTDetectedPre_Text");
                }
            }
        }

        private string _lblRTDetected_Text;
        public string lblRTDetected_Text
        {
            get
            {
                return this._lblRTDetected_Text;
            }
            set
            {
                if (value != this._lblRTDetected_Text)
                {
                    this._lblRTDetected_Text = value;
                    this.NotifyPropertyChanged("lblRTDetected_Text");
                }
            }
        }

        private string _lblRTDetectedPost_Text;
        public string lblRTDetectedPost_Text
        {
            get
            {
                return this._lblRTDetectedPost_Text;
            }
            set
            {
                if (value != this._lblRTDetectedPost_Text)
                {
                    this._lblRTDetectedPost_Text = value;
                    this.NotifyPropertyChanged("lblRTDetectedPost_Text");
                }
            }
        }

        private string _lblODDetectedPre_Text;
        public string lblODDetectedPre_Text
        {
            get
            {
                return this._lblODDetectedPre_Text;
            }
            set
            {
                if (value != this._lblODDetectedPre_Text)
                {
                    this._lblODDetectedPre_Text = value;
                    this.NotifyPropertyChanged("lblODDetectedPre_Text");
                }
            }
        }

        private string _lblODDetected_Text;
        public string lblODDetected_Text
        {
            get
            {
                return this._lblODDetected_Text;
            }
            set
            {
                if (value != this._lblODDetected_Text)
                {
                    this._lblODDetected_Text = value;
                    this.NotifyPropertyChanged("lblODDetected_Text");
                }
            }
        }

        private string _lblODDetectedPost_Text;
        public string lblODDetectedPost_Text
        {
            get
            {
                return this._lblODDetectedPost_Text;
            }
            set
            {
                if (value != this._lblODDetectedPost_Text)
                {
                    this._lblODDetectedPost_Text = value;
                    this.NotifyPropertyChanged("lblODDetectedPost_Text");
                }
            }
        }

        /// <summary>
        /// Reassigned from the resource string every time the page is shown.
        /// </summary>
        private string _lblHeader_Text;
        public string lblHeader_Text
        {
            get
            {
                return this._lblHeader_Text;
            }
            set
            {
                if (value != this._lblHeader_Text)
                {
                    this._lblHeader_Text = value;
                    this.NotifyPropertyChanged("lblHeader_Text");
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each command field is assigned once in InitializeComponents. The getters expose the
        /// field and have no setter, so the commands stay null until the constructor has run.
        /// </summary>
        private ICommand _btnShowDetails_Click;
        public ICommand btnShowDetails_Click
        {
            get
            {
                return _btnShowDetails_Click;
            }
        }

        private ICommand _btnRefresh_Click;
        public ICommand btnRefresh_Click
        {
            get
            {
                return _btnRefresh_Click;
            }
        }

        private ICommand _btnSummaryDetails_Click;
        public ICommand btnSummaryDetails_Click
        {
            get
            {
                return _btnSummaryDetails_Click;
            }
        }

        private ICommand _btnSummaryDetailsBack_Click;
        public ICommand btnSummaryDetailsBack_Click
        {
            get
            {
                return _btnSummaryDetailsBack_Click;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Offers every ScanMode except program update as a filter item, with text from
        /// AVUtils.ScanModeAsText given the enum's numeric value as a string. InitializeComponents
        /// runs next so the child view model and the commands exist before any page method is
        /// called.
        /// </summary>
        public SecurityHistoryVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            lstHistoryScanModeFilter_Items = typeof(ScanMode).GetEnumValues().Cast<ScanMode>().Where(x => x != ScanMode.scanModeProgramUpdate).Select(x => new ScanModeModel { ScanMode = x, Description = AVUtils.ScanModeAsText(((int)x).ToString(), false) }).ToList();
            InitializeComponents();
        }
        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Explicit interface implementation: it is reachable only through IDisposable and disposes
        /// the modal details child.
        /// </summary>
        void IDisposable.Dispose()
        {
            vmScanDetails.Dispose();
        }

        #endregion

        #region BaseVM Overrides

        public override void InitializePage()
        {
            base.InitializePage();
        }

        /// <summary>
        /// Reloads the current view from the data source and always reports that the refresh may
        /// proceed.
        /// </summary>
        public override bool PrepareToRefresh()
        {
            LoadPage();
            return true;
        }

        /// <summary>
        /// Order matters. The URL option flag must be set before GetDisplaySettings, which reads
        /// it. SendEvent and LoadPage need the view chosen by GetDisplaySettings. The handler is
        /// attached last, so the initial assignments do not persist settings or trigger a refresh.
        /// </summary>
        public override void PrepareToShow()
        {
            optionUrlsBreakdown_Visible = !LocalConfig.DisableURLBreakdownReport;
            chkURLsShowBar_Checked = false;
            GetDisplaySettings();
            SendEvent();
            LoadPage();
            PropertyChanged += SecurityHistoryVM_PropertyChanged;
            lblHeader_Text = Resx("JID_MC_PAGETITLE_SECURITY_REPORTS");
        }

        /// <summary>
        /// Detaching here stops hidden-page property changes from persisting settings or
        /// refreshing.
        /// </summary>
        public override void PrepareToHide()
        {
            PropertyChanged -= SecurityHistoryVM_PropertyChanged;
        }

        /// <summary>
        /// A parameter of "history" forces the history view with a range of 0 days. These
        /// assignments happen before the handler is attached, so they are not saved as settings.
        /// Any other parameter is read as a JSON string array; element 1 is passed to ShowDetails
        /// as the record id and element 2 as the feature name, after the page has loaded.
        /// </summary>
        public override void PrepareToShowExt(object param)
        {
            if (param is string && param.ToString() == "history")
            {
                if (vmScanDetails.IsSelected) vmScanDetails.Hide();

                GetDisplaySettings();

                lstContentType_Value = "History";
                lstDays_Value = "0";
                LoadPage();

                SendEvent();
                PropertyChanged += SecurityHistoryVM_PropertyChanged;
                lblHeader_Text = Resx("JID_MC_PAGETITLE_SECURITY_REPORTS");
            }
            else
            {
                var info = NewtonsoftHelper.DeserializeObject<string[]>(param as string);
                GetDisplaySettings();
                LoadPage();

                PropertyChanged += SecurityHistoryVM_PropertyChanged;
                lblHeader_Text = Resx("JID_MC_PAGETITLE_SECURITY_REPORTS");
                ShowDetails(info[1], info[2]);
            }
        }

        /// <summary>
        /// Reads the USG console display settings and maps them onto the view selection. Without a
        /// USG entry it defaults to the pie view, no bars and "0" days. All four per-view ranges
        /// are reset to "0", and only the stored view receives the stored duration. For example,
        /// stored Summary with 30 days gives _lstDays_Summary "30", lstDays_Value "30", view
        /// "Summary", and "0" for every other view.
        /// </summary>
        private void GetDisplaySettings()
        {
            //Gets the currently stored policy
            var consoleSetings = new FeaturesDataAccess().GetDisplaySettings2(FeatureType.USG).ConsoleSettings;

            ReportChartType2 chartType = ReportChartType2.PIE;
            bool showBars = false;
            string duration = "0";

            if (consoleSetings.ContainsKey(FeatureType.USG))
            {
                //read the policy
                chartType = consoleSetings[FeatureType.USG].ReportType;
                showBars = consoleSetings[FeatureType.USG].ShowBars;
                duration = consoleSetings[FeatureType.USG].ReportDurationDays.ToString();
            }

            //default
            _lstDays_History = "180";
            pnlSummaryDetails_Show = false;
            // The scan mode filter is not persisted, so it returns to the on-access mode every
            // time settings are read.
            lstHistoryScanModeFilter_Value = lstHistoryScanModeFilter_Items.FirstOrDefault(i => i.ScanMode == ScanMode.scanModeOnAccess);
            _lstDays_PieSummary = "0";
            _lstDays_Summary = "0";
            _lstDays_History = "0";
            _lstDays_UrlBreakdown = "0";

            switch (chartType)
            {
                // An Invalid stored type shows the pie view with a range of 0, ignoring the stored
                // duration.
                case ReportChartType2.Invalid:
                    lstDays_Value = _lstDays_PieSummary;
                    lstContentType_Value = "PieSummary";
                    break;
                case ReportChartType2.PIE:
                    _lstDays_PieSummary = duration;
                    lstDays_Value = _lstDays_PieSummary;
                    lstContentType_Value = "PieSummary";
                    break;
                case ReportChartType2.Summary:
                    _lstDays_Summary = duration;
                    lstDays_Value = _lstDays_Summary;
                    lstContentType_Value = "Summary";
                    break;
                case ReportChartType2.History:
                    _lstDays_History = duration;
                    lstDays_Value = _lstDays_History;
                    lstContentType_Value = "History";
                    break;
                case ReportChartType2.URLBreakdown:
                    //in management console, if URLsBreakdown is disabled, a pie chart will be shown instead.

                    if (!optionUrlsBreakdown_Visible)
                    {
                        lstDays_Value = _lstDays_PieSummary;
                        lstContentType_Value = "PieSummary";
                    }
                    else
                    {
                        _lstDays_UrlBreakdown = duration;
                        lstDays_Value = _lstDays_UrlBreakdown;
                        lstContentType_Value = "URLsBreakdown";
                    }
                    break;
                default:
                    break;
            }

            chkURLsShowBar_Checked = showBars;
        }

        /// <summary>
        /// Maps the current view name to a chart type, with Invalid for unknown names. It then
        /// reads the full settings object, replaces only the USG entry, and writes the object back.
        /// Only the current view's range is stored, which is why GetDisplaySettings resets the
        /// other views' ranges to 0. int.Parse throws if lstDays_Value is not an integer string.
        /// </summary>
        private void SetDisplaySettings()
        {
            //map UI selections to policy values
            ReportChartType2 selectedChartType = ReportChartType2.Invalid;
            if (lstContentType_Value == "History")
            {
                selectedChartType = ReportChartType2.History;
            }
            if (lstContentType_Value == "Summary")
            {
                selectedChartType = ReportChartType2.Summary;
            }
            if (lstContentType_Value == "PieSummary")
            {
                selectedChartType = ReportChartType2.PIE;
            }
            if (lstContentType_Value == "URLsBreakdown")
            {
                selectedChartType = ReportChartType2.URLBreakdown;
            }

            var conn = new FeaturesDataAccess();
            var ds = conn.GetDisplaySettings2(FeatureType.USG);
            var consoleSettings = ds.ConsoleSettings;
            consoleSettings[FeatureType.USG] = new ConsoleDisplaySettingsItem()
            {
                ReportType = selectedChartType,
                ShowBars = chkURLsShowBar_Checked,
                ReportDurationDays = int.Parse(lstDays_Value)
            };
            ds.ConsoleSettings = consoleSettings;
            conn.SetPolicies(FeatureType.USG, ds);
        }

        /// <summary>
        /// Sends one usage event naming the current view. An unknown view name sends nothing.
        /// </summary>
        private void SendEvent()
        {
            if (lstContentType_Value == "Summary")
            {
                new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Security, $"{SecurityEvent.UserVisitedSummaryReport}");
            }
            if (lstContentType_Value == "History")
            {
                new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Security, $"{SecurityEvent.UserVisitedHistoryReport}");
            }
            if (lstContentType_Value == "PieSummary")
            {
                new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Security, $"{SecurityEvent.UserVisitedPIESummaryReport}");
            }
            if (lstContentType_Value == "URLsBreakdown")
            {
                new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Security, $"{SecurityEvent.UserVisitedURLCategoriesReport}");
            }
        }

        /// <summary>
        /// Loads only the current view's data, then sets the panel flags. If the drill-down is
        /// open, it reloads it with its own saved filter, not the current day range.
        /// </summary>
        private void LoadPage()
        {
            if (lstContentType_Value == "Summary")
            {
                UpdateSummaryFromDA();
            }
            if (lstContentType_Value == "History")
            {
                UpdateHistoryFromDA();
            }
            if (lstContentType_Value == "PieSummary")
            {
                UpdatePieSummaryFromDA();
            }
            if (lstContentType_Value == "URLsBreakdown")
            {
                UpdateURLsBreakdownFromDA();
            }
            pnlHistory_Show = lstContentType_Value == "History";
            pnlSummary_Show = lstContentType_Value == "Summary";
            pnlPieSummary_Show = lstContentType_Value == "PieSummary";
            pnlURLsBreakdown = lstContentType_Value == "URLsBreakdown";

            if (pnlSummaryDetails_Show)
                UpdateSummaryDetailsFromDA();
        }

        /// <summary>
        /// Creates the modal details child with this view model as its parent. Each command
        /// receives this instance so it can call back into ShowDetails or ShowSummaryDetails.
        /// </summary>
        private void InitializeComponents()
        {
            vmScanDetails = new ScanDetailsVM(this, ViewMode.Modal);
            _btnShowDetails_Click = new SecuriryHistoryShowDetailsCommand(this);
            _btnRefresh_Click = new SecuriryHistoryRefreshCommand(this);
            _btnSummaryDetails_Click = new SecurityHistoryShowSummaryDetailsCommand(this);
            // Going back only hides the drill-down panel; the list underneath is not reloaded.
            _btnSummaryDetailsBack_Click = new RelayCommand(() => pnlSummaryDetails_Show = false);

        }

        /// <summary>
        /// For the scan details child, returns its action wrapped with a null-safe invoke, no
        /// object, and Refresh as the third action. For any other child it returns null.
        /// </summary>
        public override Tuple<Action, object, Action> ChildPerforming(BaseVM vm, Action action, object parameter)
        {
            if (vm == vmScanDetails)
            {
                return Tuple.Create<Action, object, Action>(() => action?.Invoke(),
                                                             null,
                                                             () => Refresh());
            }
            return null;
        }
        #endregion

        #region Handlers

        /// <summary>
        /// A change to the bar checkbox only persists settings. A change to the view, days or scan
        /// mode filter persists settings and then refreshes.
        /// </summary>
        private void SecurityHistoryVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "chkURLsShowBar_Checked")
            {
                SetDisplaySettings();
                return;
            }

            if (e.PropertyName == "lstDays_Value"
                || e.PropertyName == "lstContentType_Value"
                || e.PropertyName == "lstHistoryScanModeFilter_Value")
            {
                if (e.PropertyName == "lstContentType_Value")
                {
                    // If the new view's remembered range differs from the current one, assigning
                    // it raises a nested lstDays_Value change. That nested call stores the range,
                    // persists and refreshes, so the outer call returns to avoid a second refresh.
                    // For example, switching to Summary with _lstDays_Summary "7" while
                    // lstDays_Value is "30" sets "7", and the nested call does the single save and
                    // refresh.
                    SendEvent();
                    //but also make sure the value of the days to thw view specific value
                    //doing this here avoids recursive refresh due to setting value
                    if (lstContentType_Value == "History" && lstDays_Value != _lstDays_History)
                    {
                        lstDays_Value = _lstDays_History;
                        return;
                    }

                    if (lstContentType_Value == "Summary" && lstDays_Value != _lstDays_Summary)
                    {
                        lstDays_Value = _lstDays_Summary;
                        return;
                    }

                    if (lstContentType_Value == "PieSummary" && lstDays_Value != _lstDays_PieSummary)
                    {
                        lstDays_Value = _lstDays_PieSummary;
                        return;
                    }

                    if (lstContentType_Value == "URLsBreakdown" && lstDays_Value != _lstDays_UrlBreakdown)
                    {
                        lstDays_Value = _lstDays_UrlBreakdown;
                        return;
                    }
                }

                // Records the new range in the current view's slot, so switching away and back
                // restores it.
                if (e.PropertyName == "lstDays_Value")
                {
                    if (lstContentType_Value == "History")
                        _lstDays_History = lstDays_Value;

                    if (lstContentType_Value == "Summary")
                        _lstDays_Summary = lstDays_Value;

                    if (lstContentType_Value == "PieSummary")
                        _lstDays_PieSummary = lstDays_Value;

                    if (lstContentType_Value == "URLsBreakdown")
                        _lstDays_UrlBreakdown = lstDays_Value;

                }

                SetDisplaySettings();
                Refresh();
            }
        }

        /// <summary>
        /// Splits desc into plain and highlighted segments. Each highlight is searched for, in
        /// order, in the text left after the previous match. For example, "Found 3 threats, 2
        /// resolved" with highlights "3 threats" and "2" gives "Found ", [3 threats], ", ", [2], "
        /// resolved". If a highlight is not found, the whole remainder becomes a plain segment and
        /// the later highlights are skipped.
        /// </summary>
        private List<SecurityHistoryRecord.LineSegment> GetActivityDescriptionBreakdown(string desc, params string[] highlighted)
        {
            if (highlighted.Length == 0)
            {
                return new List<SecurityHistoryRecord.LineSegment>
                {new SecurityHistoryRecord.LineSegment{Content=desc}
                };
            }

            List<SecurityHistoryRecord.LineSegment> ret = new List<SecurityHistoryRecord.LineSegment>();

            string tmp = desc;
            int i = 0;
            while (true)
            {
                // All highlights are consumed, so the remaining text becomes the final plain
                // segment.
                if (i == highlighted.Length)
                {
                    ret.Add(new SecurityHistoryRecord.LineSegment { Content = tmp });
                    break;
                }

                var ss = BreakHighlighted(tmp, highlighted[i]);

                // When a match starts at the beginning of the remaining text, this adds an empty
                // plain segment before it.
                ret.Add(new SecurityHistoryRecord.LineSegment { Content = ss.Item1 });

                if (!string.IsNullOrEmpty(ss.Item2))
                    ret.Add(new SecurityHistoryRecord.LineSegment { Content = ss.Item2, IsHighlighted = true });

                tmp = ss.Item3;

                // A not-found highlight yields a null remainder, and a match at the very end
                // yields an empty one. Either way the loop ends with no trailing segment.
                if (string.IsNullOrEmpty(tmp))
                    break;

                i++;
            }

            return ret;
        }

        /// <summary>
        /// Returns the text before, at and after the first occurrence of high, found with
        /// string.IndexOf(string), which is culture-sensitive. When high is absent it returns the
        /// whole content followed by two nulls.
        /// </summary>
        private Tuple<string, string, string> BreakHighlighted(string content, string high)
        {
            return Tuple.Create(content.IndexOf(high) == -1 ? content : content.Remove(content.IndexOf(high)),
                                content.IndexOf(high) == -1 ? null : content.Substring(content.IndexOf(high), high.Length),
                                content.IndexOf(high) == -1 ? null : content.Substring(content.IndexOf(high) + high.Length));
        }


        /// <summary>
        /// Requests the full report for the selected range and the single selected scan mode,
        /// sending the filter as JSON. A null result throws. This method and
        /// UpdateSummaryDetailsFromDA use the same record mapping. TimeDescPre and TimeDescPost
        /// split the detection time text around the text of its number; for "2 hours ago" with
        /// value 2 this gives "" and " hours ago". If the number is absent, the whole text is the
        /// prefix.
        /// </summary>
        private void UpdateHistoryFromDA()
        {
            var reportFilter = new ReportFilterData2
            {
                Data = "",
                DurationDays = Convert.ToInt32(this.lstDays_Value),
                scanModes = new List<ScanMode>() { lstHistoryScanModeFilter_Value.ScanMode }
            };

            var records = new FeaturesDataAccess().GenerateAVFullReport(FeatureType.USG, NewtonsoftHelper.SerializesObject(reportFilter));

            if (records == null)
                throw new Exception("FeaturesDataAccess.GenerateAVFullReport returned null");

            this.lstHistoryRecords = records.ConvertAll(i =>
            {
                return new SecurityHistoryRecord()

                {
                    ScanMode = i.ScanMode,
                    Producer = i.Producer,
                    ActivityDesc = i.ActivityDescription,
                    TimeDecimal = i.DetectionTimeDecimalVal,
                    TimeDescPre = i.DetectionTimeDescription.IndexOf(i.DetectionTimeDecimalVal.ToString()) == -1 ? i.DetectionTimeDescription : i.DetectionTimeDescription.Remove(i.DetectionTimeDescription.IndexOf(i.DetectionTimeDecimalVal.ToString())),
                    TimeDescPost = i.DetectionTimeDescription.IndexOf(i.DetectionTimeDecimalVal.ToString()) == -1 ? string.Empty : i.DetectionTimeDescription.Remove(0, i.DetectionTimeDescription.IndexOf(i.DetectionTimeDecimalVal.ToString()) + i.DetectionTimeDecimalVal.ToString().Length),
                    TimeDesc = i.DetectionTime.DateTimeToDisplayFormat(),
                    RecordID = i.ChannelID,
                    bntShowDetails_Click = btnShowDetails_Click,
                    btnShowDetails_Visible = i.DetectedCount > 0,
                    IsUserAction = i.UserPerformedActions,
                    IsScannerAction = i.ScannerPerformedActions,
                    listActivityDesc = GetActivityDescriptionBreakdown(i.ActivityDescription, new string[] { i.ActivityDescriptionHighLighted, i.ResolvedCountHighLighted })
                };
            });

        }

        /// <summary>
        /// Uses the day range and scan modes captured by ShowSummaryDetails, so a later change to
        /// lstDays_Value does not alter an open drill-down.
        /// </summary>
        private void UpdateSummaryDetailsFromDA()
        {
            var reportFilter = new ReportFilterData2
            {
                Data = "",
                DurationDays = _summaryDetailsDays,
                scanModes = _summaryDetailsModes
            };

            var records = new FeaturesDataAccess().GenerateAVFullReport(FeatureType.USG, NewtonsoftHelper.SerializesObject(reportFilter));

            if (records == null)
                throw new Exception("FeaturesDataAccess.GenerateAVFullReport returned null");

            this.lstSummaryDetaisRecords = records.ConvertAll(i =>
            {
                return new SecurityHistoryRecord()

                {
                    ScanMode = i.ScanMode,
                    Producer = i.Producer,
                    ActivityDesc = i.ActivityDescription,
                    TimeDecimal = i.DetectionTimeDecimalVal,
                    TimeDescPre = i.DetectionTimeDescription.IndexOf(i.DetectionTimeDecimalVal.ToString()) == -1 ? i.DetectionTimeDescription : i.DetectionTimeDescription.Remove(i.DetectionTimeDescription.IndexOf(i.DetectionTimeDecimalVal.ToString())),
                    TimeDescPost = i.DetectionTimeDescription.IndexOf(i.DetectionTimeDecimalVal.ToString()) == -1 ? string.Empty : i.DetectionTimeDescription.Remove(0, i.DetectionTimeDescription.IndexOf(i.DetectionTimeDecimalVal.ToString()) + i.DetectionTimeDecimalVal.ToString().Length),
                    TimeDesc = i.DetectionTime.DateTimeToDisplayFormat(),
                    RecordID = i.ChannelID,
                    bntShowDetails_Click = btnShowDetails_Click,
                    btnShowDetails_Visible = i.DetectedCount > 0,
                    IsUserAction = i.UserPerformedActions,
                    IsScannerAction = i.ScannerPerformedActions,
                    listActivityDesc = GetActivityDescriptionBreakdown(i.ActivityDescription, new string[] { i.ActivityDescriptionHighLighted, i.ResolvedCountHighLighted })
                };
            });
        }

        /// <summary>
        /// Quick report tagged as requested by the management console. On a null result it returns
        /// and keeps the previous list. Each description is split around the text of its count; for
        /// "5 threats blocked" with count 5 this gives "", "5" and " threats blocked".
        /// </summary>
        private void UpdateSummaryFromDA()
        {
            var avSummary = new FeaturesDataAccess().GenerateAVQuickReport(FeatureType.USG, int.Parse(lstDays_Value), Protocol.RequestedByManagementConsole);

            if (avSummary == null)
                return;

            try
            {


                List<SecuritySummaryRecord> list = new List<SecuritySummaryRecord>();

                foreach (var i in avSummary)
                {
                    try
                    {                   
                        string desc = i.Count.ToString();
                        string pre = i.Description.Remove(i.Description.IndexOf(desc));
                        string post = i.Description.Remove(0, i.Description.IndexOf(desc) + desc.Length);

                        list.Add(new SecuritySummaryRecord
                        {
                            btnDetails_Click = btnSummaryDetails_Click,
                            item = i,
                            DescriptionPrefix = pre,
                            Description = desc,
                            DescriptionPostFix = post
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn(ex);
                    }
                }

                this.lstSummaryRecords = list;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Quick report tagged as requested by the ROI reporter. A null result throws. Each slice's
        /// percentage is its count over the total, with two decimals. For counts 3, 1 and 0 the
        /// total is 4, giving "75.00%" and "25.00%". The zero entry is removed after sorting by
        /// descending count.
        /// </summary>
        private void UpdatePieSummaryFromDA()
        {
            var avSummary = new FeaturesDataAccess().GenerateAVQuickReport(FeatureType.USG, int.Parse(lstDays_Value), Protocol.RequestedByROIReporter);

            if (avSummary == null)
                throw new Exception("FeaturesDataAccess.GenerateAVQuickReport returned null");

            var total = avSummary.Sum(r => r.Count);

            if (total > 0)
            {
                pnlPieNoRecordsFound_Visible = false;
                var tempList = avSummary.Select(r => new ROISummaryRecord
                {
                    item = r,
                    CategoryID = r.Data,
                    Value = r.Count.ToString(),
                    Desc = r.Description,
                    PercentageDesc = (100 * r.Count / (float)total).ToString("0.00") + "%"
                }).ToList();

                lstPieSummaryRecords = tempList.OrderByDescending(r => int.Parse(r.Value)).Where(r => r.Value != "0").ToList();
            }
            else
            {
                pnlPieNoRecordsFound_Visible = true;
                lstPieSummaryRecords = new List<ROISummaryRecord>();
            }
        }

        /// <summary>
        /// Requests the top 500 category entries for all users ("*"). A range of 0 becomes
        /// GlobalVar.ROIPeriod. Only the first returned string is deserialized. Any exception is
        /// logged and rethrown to the caller.
        /// </summary>
        private void UpdateURLsBreakdownFromDA()
        {
            try
            {
                var lastDays = int.Parse(lstDays_Value);

                var filter = new myKidsReportFilter
                {
                    TopX = 500,
                    SID = "*",
                    LastDays = lastDays == 0 ? (int)GlobalVar.ROIPeriod : lastDays,
                    DesiredReport = MyKidsReportType.CategoriesBreakdown,
                    ForCloud = false
                };

                var recent = new FeaturesDataAccess().GetHistoryRecords(FeatureType.WPL, NewtonsoftHelper.SerializesObject(filter));
                var urlBreakDown = NewtonsoftHelper.DeserializeObject<OverAllURLCategoryBreakDown>(recent.First());

                long totalScanned = urlBreakDown.TotalScanned;

                if (totalScanned == 0)
                {
                    pnlURLsBreakdownNoRecordsFound_Visible = true;
                    lstURLsBreakdownRecords = new List<ROISummaryRecord>();
                }
                else
                {
                    pnlURLsBreakdownNoRecordsFound_Visible = false;

                    lstURLsBreakdownRecords = urlBreakDown.breakdownList.Select(r => new ROISummaryRecord
                    {
                        BarPercentage = r.fPercent == 0 ? 0 : (r.fPercent / 100) / (urlBreakDown.breakdownList.Max(b2 => b2.fPercent) / 100),
                        item = null,
                        CategoryID = Colors.GetColorForCat(r.GroupCategory, r.Color, "#e9972b"),
                        Value = r.Count.ToString(),
                        Desc = r.GroupCategory,
                        PercentageDesc = (100 * r.Count / (float)totalScanned).ToString("0.00") + "%"
                    }).ToList();
                }

            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error – " + e?.ToString());
                throw;
            }
        }

        /// <summary>
        /// Chooses the list that is currently visible. Without a feature name, it finds the record
        /// by id (First throws if none matches) and picks WPL for app-activity records, USG
        /// otherwise. With a feature name, it parses that name as a FeatureType. The report opens
        /// in the modal child while a loading message is shown.
        /// </summary>
        internal void ShowDetails(string id, string feature)
        {
            var showingList = pnlSummaryDetails_Show ? lstSummaryDetaisRecords : lstHistoryRecords;

            ShowProgress(() =>
            {
                FeatureType t = FeatureType.USG;
                if (feature == null)
                    t = showingList.First(r => r.RecordID == id).ScanMode == ScanMode.scanModeAppActivity ? FeatureType.WPL : FeatureType.USG;
                else
                    t = (FeatureType)Enum.Parse(typeof(FeatureType), feature);

                vmScanDetails.ShowReport(id, t.ToString());
            }, Resx("JID_MC_MSG_LOADING"));
        }

        /// <summary>
        /// Filter captured at drill-in time. LoadPage uses it to reload the drill-down with the
        /// same range and modes.
        /// </summary>
        int _summaryDetailsDays;
        List<ScanMode> _summaryDetailsModes;

        /// <summary>
        /// Captures the current range and the row's scan modes, loads the matching records, and
        /// only then shows the panel.
        /// </summary>
        internal void ShowSummaryDetails(ReportEntry report)
        {
            _summaryDetailsDays = int.Parse(lstDays_Value);
            _summaryDetailsModes = report.ScanModes;
            UpdateSummaryDetailsFromDA();
            pnlSummaryDetails_Show = true;
        }

        /// <summary>
        /// Back first closes an open drill-down and stays on the page; only otherwise does it leave
        /// the page.
        /// </summary>
        public override void NavigateBack()
        {
            if (pnlSummaryDetails_Show)
            {
                pnlSummaryDetails_Show = false;
                return;
            }

            base.NavigateBack();
        }
        #endregion
    }
}
