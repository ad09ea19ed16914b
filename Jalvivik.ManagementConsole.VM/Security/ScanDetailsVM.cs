/*
 * Loads a security scan report for a stored feature and ID through FeaturesDataAccess and shows it
 * in one of two ways: a report with one item opens directly in a child ScanReportV2VM, and a
 * report with several items becomes a selectable list of ScanDetailsRecord rows with a counting
 * header and a "take action" line. Row selection decides which action entries are enabled and
 * keeps the select-all box in step, while the shared _checkingAll flag silences per-row handlers
 * during a bulk change. Running an action sends one request per row through Perform. The response
 * is then either handed to a scan page as a rescan, or its first line is kept for the next
 * ShowReport to display. Two small ICommand classes forward button presses to the quarantine and
 * ATC report views.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static Jalvivik.ObjectModule.Protocol;


namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ScanDetailsVM : BaseVM, IDisposable
    {
        #region properties
        private bool _hideCheckboxes;

        private IEnumerable<ScanDetailsRecord> _listScanReportRecords;
        /// <summary>
        /// Report loaded by the last ShowReport call. UpdateHeader, ShowATCReport and
        /// ChildPerforming read it, so they rely on ShowReport having run and on ReportItems
        /// holding at least one item.
        /// </summary>
        public AVScanReport _report;
        /// <summary>
        /// Set by ShowReport(id, feature). _feature must be the name of a FeatureType member, or
        /// Enum.Parse throws in ShowReport and in Action.
        /// </summary>
        public string _id;
        public string _feature;

        /// <summary>
        /// Cleared by ShowReport when the first item comes from the network filter or PGA producer;
        /// all other producers allow quarantine.
        /// </summary>
        private bool _allowQuarantine;
        private bool _allowATCReport;
        public bool AllowQuarantine
        {
            get
            {
                return _allowQuarantine;
            }
            set
            {
                if (value != _allowQuarantine)
                {
                    _allowQuarantine = value;
                    NotifyPropertyChanged("AllowQuarantine");
                }
            }
        }
        public bool AllowATCReport
        {
            get
            {
                return _allowATCReport;
            }
            set
            {
                if (value != _allowATCReport)
                {
                    _allowATCReport = value;
                    NotifyPropertyChanged("AllowATCReport");
                }
            }
        }

        public IEnumerable<ScanDetailsRecord> listScanReportRecords
        {
            get { return _listScanReportRecords; }
            set
            {
                if (value != _listScanReportRecords)
                {
                    _listScanReportRecords = value;
                    NotifyPropertyChanged("listScanReportRecords");
                }
            }
        }

        private string _lblHeader_Text;
        public string lblHeader_Text
        {
            get
            {
                return _lblHeader_Text;
            }
            set
            {
                if (value != _lblHeader_Text)
                {
                    _lblHeader_Text = value;
                    NotifyPropertyChanged("lblHeader_Text");
                }
            }
        }

        /// <summary>
        /// Setting this with a non-empty list pushes the value onto every row while _checkingAll is
        /// raised, so each row's handler skips its own update. Actions and header are then
        /// refreshed once after the loop. With a null or empty list only the flag is stored.
        /// </summary>
        private bool _chkAll_Checked = false;
        public bool chkAll_Checked
        {
            get { return _chkAll_Checked; }
            set
            {
                if (value != _chkAll_Checked)
                {
                    // A null list gives a null count, and the lifted comparison null > 0 is false,
                    // so the row loop is skipped.
                    if (listScanReportRecords?.Count() > 0)
                    {
                        _checkingAll = true;

                        foreach (var r in _listScanReportRecords)
                            r.IsSelected = value;

                        _checkingAll = false;

                        UpdateActions();
                        UpdateHeader();
                    }

                    _chkAll_Checked = value;
                    NotifyPropertyChanged("chkAll_Checked");
                }
            }
        }

        /// <summary>
        /// True when no report action needs a row selection, in which case rows are built as not
        /// selectable.
        /// </summary>
        public bool HideCheckboxes
        {
            get { return _hideCheckboxes; }
            set
            {
                if (value != _hideCheckboxes)
                {
                    _hideCheckboxes = value;
                    NotifyPropertyChanged("HideCheckboxes");
                }
            }
        }

        private ReportInfoLine _actions;
        public ReportInfoLine Actions
        {
            get
            {
                return _actions;
            }
            set
            {
                if (value != _actions)
                {
                    _actions = value;
                    NotifyPropertyChanged("Actions");
                }
            }
        }

        private ReportInfoLine _actionResponse;
        public ReportInfoLine ActionResponse
        {
            get
            {
                return _actionResponse;
            }
            set
            {
                if (value != _actionResponse)
                {
                    _actionResponse = value;
                    NotifyPropertyChanged("ActionResponse");
                }
            }
        }

        private ScanReportV2VM _vmScanReportV2;
        public ScanReportV2VM vmScanReportV2
        {
            get { return _vmScanReportV2; }
            set
            {
                if (value != _vmScanReportV2)
                {
                    _vmScanReportV2 = value;
                    NotifyPropertyChanged("vmScanReportV2");
                }
            }
        }

        private ATCReportV2VM _vmATCReportV2;
        public ATCReportV2VM vmATCReportV2
        {
            get { return _vmATCReportV2; }
            set
            {
                if (value != _vmATCReportV2)
                {
                    _vmATCReportV2 = value;
                    NotifyPropertyChanged("vmATCReportV2");
                }
            }
        }

        private QuarantineVM _vmQuarantine;
        public QuarantineVM vmQuarantine
        {
            get { return _vmQuarantine; }
            set
            {
                if (value != _vmQuarantine)
                {
                    _vmQuarantine = value;
                    NotifyPropertyChanged("vmQuarantine");
                }
            }
        }

        public ThreatExclusionVM vmExclusions
        {
            get;
            set;
        }
        #endregion

        #region commands
        private readonly ICommand _btnViewInner_Click;
        public ICommand btnViewInner_Click { get { return _btnViewInner_Click; } }

        private ICommand _btnReportAction;
        public ICommand btnReportAction { get { return _btnReportAction; } }

        private ICommand _btnGoToQuarantine_Click;
        public ICommand btnGoToQuarantine_Click { get { return _btnGoToQuarantine_Click; } }

        private ICommand _btnShowATCReport;
        public ICommand btnShowATCReport { get { return _btnShowATCReport; } }
        #endregion

        #region constructors
        /// <summary>
        /// Creates four child views in Modal mode with this page as their parent. ChildPerforming
        /// recognises the scan report, quarantine and exclusion children.
        /// </summary>
        public ScanDetailsVM(BaseVM parent, ViewMode viewMode = ViewMode.View)
            : base(parent, viewMode)
        {
            if (Modal != null)
                Modal.ShowCloseButton = !InteractivityVM.Instance.RequestedScanMode; //se for requested scan mode, o botao de fechar some

            vmScanReportV2 = new ScanReportV2VM(this, ViewMode.Modal);
            // Lets this page close itself when the single-report child closes and no list exists.
            vmScanReportV2.PropertyChanged += VmScanReportV2_PropertyChanged;

            vmATCReportV2 = new ATCReportV2VM(this, ViewMode.Modal);

            vmQuarantine = new QuarantineVM(this, ViewMode.Modal);

            vmExclusions = new ThreatExclusionVM(this, ViewMode.Modal);

            _btnViewInner_Click = new RelayCommand<ScanDetailsRecord>(record => ShowInnerDetails(record));

            _btnReportAction = new RelayCommand<object>((o) => Action(o));
            _btnGoToQuarantine_Click = new ScanDetailsGoToQuarantineCommand(this);
            _btnShowATCReport = new ScanDetailsShowATCReportCommand(this);
        }

        private void VmScanReportV2_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The list is null only after a one-item report, so closing that child leaves nothing
            // to show and the page hides as well.
            if (e.PropertyName == "IsSelected" && !vmScanReportV2.IsSelected)
                if ((listScanReportRecords?.Count() ?? 0) == 0)
                    Hide();
        }

        public void Dispose()
        {
        }
        #endregion

        #region requests

        /// <summary>
        /// Stores the values that the parameterless ShowReport reads, then refreshes the page if it
        /// is already selected and shows it otherwise.
        /// </summary>
        public void ShowReport(string id, string feature)
        {
            _id = id;
            _feature = feature;

            if (IsSelected)
                Refresh();
            else
                Show();
        }

        public override void PrepareToShow()
        {
            ShowReport();
        }

        public override void PrepareToHide()
        {
            // Drops any unshown action response so it cannot appear the next time the page opens.
            _actionResponseLastAction = null;
        }

        /// <summary>
        /// Expects a JSON string array with at least three elements, of which index 0 is ignored.
        /// For example, ["a","b","c"] calls ShowReport("b","c").
        /// </summary>
        public override void PrepareToShowExt(object param)
        {
            var p = param as string;
            var _params = NewtonsoftHelper.DeserializeObject<string[]>(p);

            ShowReport(_params[1], _params[2]);
        }

        private void ShowReport()
        {
            try
            {
                // Plain title for the one-item case; UpdateHeader replaces it with a counted title
                // when a list is built.
                lblHeader_Text = Resx("JID_MCD_PAGETITLE_SECURITY_SCAN_REPORT");

                var dao = new FeaturesDataAccess();

                _report = dao.GenerateAVScanReport((FeatureType)Enum.Parse(typeof(FeatureType), _feature), _id);

                var view = _report;

                // The first item's producer decides quarantine for the whole report.
                switch (view.ReportItems[0].Producer)
                {
                    case var producer when producer == NetFilter.MalPlgType || producer == AVScanner.PGAType:
                        AllowQuarantine = false;
                        break;

                    default:
                        AllowQuarantine = true;
                        break;
                }

                AllowATCReport = view.ReportLineItems != null && view.ReportLineItems.Count > 0;

                // A one-item report skips the list and opens the detail child directly. The list
                // is set to null, and VmScanReportV2_PropertyChanged relies on that null.
                if (view.ReportItems.Count == 1)
                {
                    if (vmScanReportV2?.Modal != null)
                        vmScanReportV2.Modal.ShowCloseButton = !InteractivityVM.Instance.RequestedScanMode; //se for requested report, o botao de fechar some   
                    vmScanReportV2.ShowReport(view.ReportItems[0]);
                    listScanReportRecords = null;
                    return;
                }

                // All returns true for an empty action list and ?? covers a null one, so
                // checkboxes stay hidden unless some action is not a management action.
                HideCheckboxes = view.Actions?.All(a => RequestActionItem.IsManagementAction(a.Action)) ?? true;
                // Resets the select-all state before the new rows arrive. If an old list still
                // exists, the setter also deselects its rows.
                chkAll_Checked = false;

                // ToList fixes the row instances, so handlers attached below and each row's
                // selection survive the repeated Count, All and Any enumerations.
                listScanReportRecords = view.ReportItems.Select(i => new ScanDetailsRecord()
                {
                    Description = ReportInfoLine.ReportInfoFrom(i.PrimaryReportLine, null),
                    report = i,
                    btnViewInner_Click = btnViewInner_Click,
                    IsUserAction = i.UserHasTakenActions,
                    IsScannerAction = i.ScannerHasTakenActions,
                    Tooltip = $"{i.GetPrintableReportCopy()}\r\n\r\n{Resx("JID_MC_TOOLTIP_REPORTS_MORE_DETAILS")}",
                    IsSelectedable = !HideCheckboxes
                }
                ).ToList();

                UpdateHeader();
                foreach (var r in listScanReportRecords)
                    r.PropertyChanged += (object sender, System.ComponentModel.PropertyChangedEventArgs e) =>
                    {
                        if (_checkingAll) return;

                        if (e.PropertyName == "IsSelected")
                        {
                            UpdateActions();
                            UpdateHeader();
                            // Writes the backing field directly, because the setter would push the
                            // value back onto every row.
                            _chkAll_Checked = listScanReportRecords.All(x => x.IsSelected);
                            NotifyPropertyChanged("chkAll_Checked");
                        }
                    };

                BuildActions(view);
                UpdateActions();

                // Shows the response saved by the last action exactly once, then forgets it.
                ActionResponse = _actionResponseLastAction;
                _actionResponseLastAction = null;
                
                // If the detail child is open, it is reopened with the freshly loaded item that
                // has the same detection ID.
                if (vmScanReportV2.IsSelected)
                    vmScanReportV2.ShowReport(view.ReportItems.FirstOrDefault(i => i.DetectionID == vmScanReportV2.modelReport._report.DetectionID));

            }
            catch (Exception ex)
            {
                // Logs the serialized report along with the message, then rethrows so the caller
                // still sees the failure.
                Logger.Instance.Error("ShowReport Error, Report:" + NewtonsoftHelper.SerializesObject(_report) + ", Error:" + ex.Message);
                throw;
            }
        }

        private void BuildActions(AVScanReport report)
        {
            if (report.Actions == null || report.Actions.Count == 0)
                Actions = null;
            else
            {
                // Wraps the serialized action list in a placeholder ReportLine carrying the "take
                // action" label. ReportInfoFrom turns it into action entries bound to
                // btnReportAction.
                var dummyTemplateItem = new ReportLine("", "", ReportSeverity.Low, true, Resx("JID_MC_LABEL_SCAN_REPORT_TAKE_ACTION"), NewtonsoftHelper.SerializesObject(report.Actions), false);
                var actions = ReportInfoLine.ReportInfoFrom(dummyTemplateItem, btnReportAction);

                Actions = actions;
            }
        }

        /// <summary>
        /// An entry is enabled when at least one row is selected or when its action is a management
        /// action. With nothing selected, only management actions stay enabled.
        /// </summary>
        private void UpdateActions()
        {
            if (Actions == null)
                return;

            foreach (var item in Actions.lstActions)
                item.IsEnabled = listScanReportRecords.Any(x => x.IsSelected) || RequestActionItem.IsManagementAction(item.item.Action);
        }

        /// <summary>
        /// Builds "prefix - total (n selected)". For 5 items with 2 selected this gives the prefix,
        /// " - ", the five-items text and " (2 selected)". With 0 selected the bracket part is left
        /// out, and a total of 1 uses the singular label.
        /// </summary>
        private void UpdateHeader()
        {
            string titlePrefix = Resx("JID_MCD_PAGETITLE_SECURITY_SCAN_REPORT");
            // A PGA report with more than one item uses the group title instead.
            if (_report.ReportItems[0].Producer == AVScanner.PGAType && _report.ReportItems.Count > 1)
                titlePrefix = Resx("JID_MC_PAGETITLE_SECURITY_REPORTS_GROUP");

            int total = _report.ReportItems.Count;
            int selected = listScanReportRecords?.Count(x => x.IsSelected) ?? 0;
            string sTotal = total == 1 ? Resx("JID_MC_LBL_1_ITEN") : Resx("JID_MC_LBL_X_ITENS", total);
            string sSelected = selected == 0 ? string.Empty : " (" + Resx("JID_MC_LBL_X_SELECTED", selected) + ")";
            lblHeader_Text = titlePrefix + " - " + sTotal + sSelected;
        }

        private void ShowInnerDetails(ScanDetailsRecord record)
        {
            vmScanReportV2.ShowReport(record.report);
        }

        /// <summary>
        /// For the three known children, returns their action wrapped for running, the current
        /// report as the parameter, and a Refresh of this page as the follow-up. For any other
        /// child it returns null.
        /// </summary>
        public override Tuple<Action, object, Action> ChildPerforming(BaseVM vm, Action action, object parameter)
        {
            if (vm == vmScanReportV2 || vm == vmQuarantine || vm == vmExclusions)
                return Tuple.Create<Action, object, Action>(() =>
                {
                    action?.Invoke(); 
                }, _report, ()=>  Refresh());

            return null;
        }
        
        /// <summary>
        /// Runs on a thread-pool task. The quarantine and exclusion manager actions only open their
        /// child views; every other action is executed against the rows.
        /// </summary>
        internal void Action(object parameter)
        {
            Task.Run(() =>
            {
                if (parameter is ReportLineActionInfo info)
                {
                    if (info.item.Action == RequestedAction.QuarantineManager)
                    {
                        vmQuarantine.Show();
                        return;
                    }
                    if (info.item.Action == RequestedAction.ExclusionManager)
                    {
                        vmExclusions.Show();
                        return;
                    }

                    ActionResponse = null;

                    List<ResponseActionItem> res = null;

                    // One request is built per row, selected or not, with Selected carrying the
                    // row's checkbox state and IsGlobalAction always true.
                    List<RequestActionItem> toDA = listScanReportRecords.Select(r => new RequestActionItem
                    {
                        Action = info.item.Action,
                        DetectionID = r.report.DetectionID,
                        IsGlobalAction = true,
                        ScanID = r.report.ScanID,
                        ScanMode = r.report.ScanMode,
                        Selected = r.IsSelected
                    }).ToList();

                    // act fills res and postAction reads it through the shared closure, so
                    // postAction must run after act.
                    var act = new Action(() =>
                    {
                        var dao = new FeaturesDataAccess();
                        var t = (FeatureType)Enum.Parse(typeof(FeatureType), _feature);
                        res = dao.ExecuteActions(t, toDA);
                    });

                    var postAction = new Action(() =>
                    {
                        // A response that started a rescan ends here, with no stored response and
                        // no refresh.
                        if (RescanResponse(res))
                            return;

                        if (res != null && res.Count > 0)
                        {
                            // Only the first response line is kept. It is shown by the next
                            // ShowReport, which follows the Refresh.
                            _actionResponseLastAction = ReportInfoLine.ReportInfoFrom(res[0].ReportLine, null);
                            Refresh();
                        }
                    });

                    Perform(act, _report, Resx("JID_MC_MSG_EXECUTING"), postAction);
                }
            });
        }

        /// <summary>
        /// Returns false for a null or empty list, or when the first response carries no execute
        /// packet. It returns true whenever that packet exists, even if it is not a scan request,
        /// and only an AV scan request packet leads to a new scan.
        /// </summary>
        public bool RescanResponse(List<ResponseActionItem> res)
        {
            ScanPageVM targetScanPage;

            // A null or empty list cannot start a rescan; only a response carrying an execute
            // packet can.
            if (res == null || res.Count == 0 || res[0].RequestExecutePacket == null)
                return false;

            var executedPacket = GenericPacket.GetPacketEx(res.ElementAt(0).RequestExecutePacket);

            if (executedPacket.IsEventOf(ControlCenter.Type, ControlCenter.AVScanRequest))
            {
                var req = AVScanRequestPacket.GetRequestPacket(res.ElementAt(0).RequestExecutePacket, RequestedByManagementConsole);
                targetScanPage = null;
                // A parent scan page is used directly; otherwise the scan page is looked up from
                // the main window's security page, and errors from that lookup are swallowed.
                if (Parent is ScanPageVM scanPageVM)
                {
                    targetScanPage = scanPageVM;
                }
                else
                {
                    try
                    {
                        targetScanPage = (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage;
                    }
                    catch
                    {
                    }
                }

                // The callback starts the scan and hides this page once the scan page has shown
                // the request.
                targetScanPage.ShowExt(req, () =>
                {
                    targetScanPage.StartScan(String.Empty);
                    Hide();
                });

            }
            return true;

        }

        internal void GoToQuarantine()
        {
            vmQuarantine.Show();
        }

        internal void ShowATCReport()
        {
            // Passes the header's item count, the report's line items and its title to the ATC
            // child.
            vmATCReportV2.ShowReport(_report.Header.itemsCount, _report.ReportLineItems, _report.Header.Title);
        }
        #endregion
        #region fields
       
        /// <summary>
        /// Raised by the chkAll_Checked setter while it changes every row, so row handlers skip
        /// their own updates.
        /// </summary>
        private bool _checkingAll;

        /// <summary>
        /// Holds the first response line of the last executed action until the next ShowReport
        /// displays it. PrepareToHide clears it.
        /// </summary>
        private ReportInfoLine _actionResponseLastAction;


        #endregion
    }


    #region Auxiliary classes

    /// <summary>
    /// Button command that opens the quarantine view. It can always execute, so CanExecuteChanged
    /// accepts handlers and never raises them.
    /// </summary>
    public class ScanDetailsGoToQuarantineCommand : ICommand
    {
        private readonly ScanDetailsVM vm;

        public ScanDetailsGoToQuarantineCommand(ScanDetailsVM _obj)
        {
            this.vm = _obj;
        }
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter) => true;
        void ICommand.Execute(object parameter)
        {
            vm.GoToQuarantine();
        }
    }


    /// <summary>
    /// Button command that opens the ATC report for the loaded report. Like the quarantine command,
    /// it is always executable and never raises CanExecuteChanged.
    /// </summary>
    public class ScanDetailsShowATCReportCommand : ICommand
    {
        private readonly ScanDetailsVM vm;

        public ScanDetailsShowATCReportCommand(ScanDetailsVM _obj)
        {
            this.vm = _obj;
        }
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter) => true;
        void ICommand.Execute(object parameter)
        {
            vm.ShowATCReport();
        }
    }




    #endregion
}
