/*
 * Backs a quarantine management screen. UpdateFromDA loads quarantined items from
 * FeaturesDataAccess, either as scan groups that hold records or as one flat list, and each reload
 * rebuilds the bound collections. The PropertyChanged handler wired in the constructor keeps the
 * three-state check-all box, the selected-count label, the action button and the expand-all box in
 * step with the records. Restore and Delete send the checked IDs back through FeaturesDataAccess
 * and then reload. ActionExecute asks for confirmation first through Warn, which blocks a
 * background task until the warning panel answers or 30 seconds pass, and three small ICommand
 * classes forward refresh, restore and delete to the view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.AVUtils;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Keeps the grid state as two views of the same records: in grouped mode listQuarantineRecords
    /// is built from the groups' own record objects, so checking an item in the flat list also
    /// changes it inside its group.
    /// </summary>
    public class QuarantineVM : BaseVM, IDisposable
    {
        #region Private Variables

        // Action buttons
        private ICommand _btnWarningResponse_Click;

        // Grids
        private ObservableItemCollection<QuarantinedItemRecord> _listQuarantineRecords;
        /// <summary>
        /// Set to null by InitializePage and RefreshExec, and rebuilt by UpdateFromDA whenever the
        /// data comes back grouped.
        /// </summary>
        private ObservableItemCollection<QuarantineScanGroupRecords> _lstScanGroupRecords;

        // Various
        private bool? _chkCheckAll_Checked = null;
        private bool _chkCheckAll_Visible = false;
        private bool _chkExpandAll_Checked = false;
        
        private string _lblQuarantineCount_Text = null;
        
        // Warning Panel
        private bool _pnlWarning_Visible = false;
        private string _lblWarning_Text = null;

        // Buttons
        private bool _btnBack_Visible = false;

        // Viewers
        private ScanReportV2VM _vmScanReportV2;

        // Private Variables
        private string _lblQuarantineSelectedCount_Text;
        /// <summary>
        /// True only while at least one record is checked.
        /// </summary>
        private bool _btnAction_Enabled = false;
        private bool _viewShowGroups = false;
        private List<QuarantineAction> _lstActions = null;
        private ManagedExecutableUI _BtnDelete;
        private ManagedExecutableUI _BtnRestore;
        private ICommand _btnRefresh_Click;
        private ICommand _btnDelete_Click;
        private ICommand _btnRestore_Click;
        private ICommand _btnAction_Click;
        private ICommand _btnBack_Click;
        private ICommand _btnViewInner_Click;
        /// <summary>
        /// Set while the expand-all branch pushes its value into the groups, so the group-change
        /// branch does not push a value back.
        /// </summary>
        private bool _expandAllChanging;
        /// <summary>
        /// Set while the group-change branch updates the expand-all box, so the expand-all branch
        /// does not rewrite every group.
        /// </summary>
        private bool _expandOneChanging;
        /// <summary>
        /// More checked records than this, with check-all fully on, makes Restore and Delete send
        /// one GlobalVar._any_ entry instead of individual IDs.
        /// </summary>
        public static readonly int GLOBAL_VAR_ANY_THRESHOLD = 10;

        #endregion

        #region Public Properties

        public bool pnlWarning_Visible
        {
            get => this._pnlWarning_Visible;
            set
            {
                // ReSharper disable once MergeConditionalExpression
                if (value != this._pnlWarning_Visible)
                {
                    // Store value
                    this._pnlWarning_Visible = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.pnlWarning_Visible));
                }
            }
        }

        public string lblWarning_Text
        {
            get => this._lblWarning_Text;
            set
            {
                // ReSharper disable once MergeConditionalExpression
                if (value != this._lblWarning_Text)
                {
                    // Store value
                    this._lblWarning_Text = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.lblWarning_Text));
                }
            }
        }

        public ICommand btnWarningResponse_Click
        {
            get => this._btnWarningResponse_Click;
            set
            {
                // ReSharper disable once MergeConditionalExpression
                if (value != this._btnWarningResponse_Click)
                {
                    // Update value
                    this._btnWarningResponse_Click = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.btnWarningResponse_Click));
                }
            }
        }

        public List<QuarantineAction> lstActions
        {
            get => this._lstActions;
            set
            {
                if (value != this._lstActions)
                {
                    // Update value
                    this._lstActions = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.lstActions));
                }
            }
        }

        public ObservableItemCollection<QuarantineScanGroupRecords> lstScanGroupRecords
        {
            get => this._lstScanGroupRecords;
            set
            {
                // ReSharper disable once MergeConditionalExpression
                if (value != this._lstScanGroupRecords)
                {
                    // Update value
                    this._lstScanGroupRecords = value;
                    if (this._lstScanGroupRecords != null)
                    {
                        // Each change inside the collection re-raises PropertyChanged for the
                        // whole collection, so the handler can re-evaluate the expand-all box
                        // after a group changes.
                        this._lstScanGroupRecords.ItemChanged += (sender, e) => this.NotifyPropertyChanged(nameof(this.lstScanGroupRecords));
                    }
                    // Both collection setters write this flag, so the one assigned last decides;
                    // in grouped mode UpdateFromDA assigns the flat list after the groups.
                    this.chkCheckAll_Visible = this._lstScanGroupRecords is { Count: > 0 };
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.lstScanGroupRecords));
                }
            }
        }

        public ObservableItemCollection<QuarantinedItemRecord> listQuarantineRecords
        {
            get => this._listQuarantineRecords;
            set
            {
                if (value != this._listQuarantineRecords)
                {
                    // Update value
                    this._listQuarantineRecords = value;
                    if (this._listQuarantineRecords != null)
                    {
                        // Re-raising on item changes makes QuarantineVM_PropertyChanged recount
                        // the checked records after a single checkbox is toggled.
                        this._listQuarantineRecords.ItemChanged += (sender, e) => this.NotifyPropertyChanged(nameof(this.listQuarantineRecords));
                    }
                    this.chkCheckAll_Visible = this._listQuarantineRecords is { Count: > 0 };
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.listQuarantineRecords));
                }
            }
        }

        public string lblQuarantineCount_Text
        {
            get => this._lblQuarantineCount_Text;
            set
            {
                // ReSharper disable once MergeConditionalExpression
                if (value != this._lblQuarantineCount_Text)
                {
                    // Update variable
                    this._lblQuarantineCount_Text = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.lblQuarantineCount_Text));
                }
            }
        }
        
        public bool? chkCheckAll_Checked
        {
            get => this._chkCheckAll_Checked;
            set
            {
                // A null arriving while the box is fully checked becomes false, so the click
                // clears every record instead of leaving a partial state. Example: state true,
                // incoming null, value false, every record is unchecked.
                if (value == null && this._chkCheckAll_Checked == true)
                {
                    value = false;
                }
                if (value != this._chkCheckAll_Checked)
                {
                    // A null from any other state, or a missing or empty list, changes nothing;
                    // this setter never writes the field itself.
                    if (this.listQuarantineRecords == null || this.listQuarantineRecords.Count == 0 || value == null)
                    {
                        return;
                    }
                    // Records are copied out, updated and placed in a new collection. Assigning
                    // that collection raises listQuarantineRecords, and
                    // QuarantineVM_PropertyChanged then recomputes and stores the check-all state
                    // from the records.
                    var tmpList = new QuarantinedItemRecord[this.listQuarantineRecords.Count];
                    this.listQuarantineRecords.CopyTo(tmpList, 0);
                    foreach (var item in tmpList)
                    {
                        item.IsChecked = value.Value;
                    }

                    this.listQuarantineRecords = new ObservableItemCollection<QuarantinedItemRecord>(tmpList);
                }
            }
        }

        public bool chkCheckAll_Visible
        {
            get => this._chkCheckAll_Visible;
            set
            {
                // ReSharper disable once MergeConditionalExpression
                if (value != this._chkCheckAll_Visible)
                {
                    // Update value
                    this._chkCheckAll_Visible = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.chkCheckAll_Visible));
                }
            }
        }

        public bool chkExpandAll_Checked
        {
            get => this._chkExpandAll_Checked;
            set
            {
                // ReSharper disable once MergeConditionalExpression
                if (value != this._chkExpandAll_Checked)
                {
                    // Update value
                    this._chkExpandAll_Checked = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.chkExpandAll_Checked));
                }
            }
        }

        public bool btnBack_Visible
        {
            get => this._btnBack_Visible;
            set
            {
                // ReSharper disable once MergeConditionalExpression
                if (value != this._btnBack_Visible)
                {
                    // Update value
                    this._btnBack_Visible = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.btnBack_Visible));
                }
            }
        }

        public ScanReportV2VM vmScanReportV2
        {
            get => this._vmScanReportV2;
            set
            {
                if (value != this._vmScanReportV2)
                {
                    // Store value
                    this._vmScanReportV2 = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.vmScanReportV2));
                }
            }
        }
        
        public string lblQuarantineSelectedCount_Text
        {
            get => this._lblQuarantineSelectedCount_Text;
            set
            {
                // ReSharper disable once MergeConditionalExpression
                if (value != this._lblQuarantineSelectedCount_Text)
                {
                    // Update variable
                    this._lblQuarantineSelectedCount_Text = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.lblQuarantineSelectedCount_Text));
                }
            }
        }

        public bool btnAction_Enabled
        {
            get => this._btnAction_Enabled;
            set
            {
                // ReSharper disable once MergeConditionalExpression
                if (value != this._btnAction_Enabled)
                {
                    // Update variable
                    this._btnAction_Enabled = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.btnAction_Enabled));
                }
            }
        }

        public bool viewShowGroups
        {
            get => this._viewShowGroups;
            set
            {
                if (value != this._viewShowGroups)
                {
                    // Update value
                    this._viewShowGroups = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.viewShowGroups));
                }
            }
        }

        public ManagedExecutableUI BtnDelete
        {
            get => this._BtnDelete;
            set
            {
                if (value != this._BtnDelete)
                {
                    // Update variable
                    this._BtnDelete = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.BtnDelete));
                }
            }
        }
        
        public ManagedExecutableUI BtnRestore
        {
            get => this._BtnRestore;
            set
            {
                if (value != this._BtnRestore)
                {
                    // Update variable
                    this._BtnRestore = value;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.BtnRestore));
                }
            }
        }

        public ICommand btnRefresh_Click { get => this._btnRefresh_Click; set => this._btnRefresh_Click = value; }

        public ICommand btnDelete_Click { get => this._btnDelete_Click; set => this._btnDelete_Click = value; }

        public ICommand btnRestore_Click { get => this._btnRestore_Click; set => this._btnRestore_Click = value; }

        public ICommand btnAction_Click { get => this._btnAction_Click; set => this._btnAction_Click = value; }

        public ICommand btnBack_Click { get => this._btnBack_Click; set => this._btnBack_Click = value; }

        public ICommand btnViewInner_Click { get => this._btnViewInner_Click; set => this._btnViewInner_Click = value; }

        #endregion

        #region Constructor

        /// <summary>
        /// The commands must exist before InitializePage, which copies btnAction_Click into each
        /// QuarantineAction, and before UpdateFromDA, which copies btnViewInner_Click into each
        /// record.
        /// </summary>
        public QuarantineVM(BaseVM parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            // Initialize VMs
            this.vmScanReportV2 = new ScanReportV2VM(this, ViewMode.Modal);

            // Initialize Functions
            this._BtnDelete = new ManagedExecutableUI(p => this.Delete());
            this._BtnRestore = new ManagedExecutableUI(p => this.Restore());

            // Initialize Buttons
            this._btnRefresh_Click = new QuarantineRefreshCommand(this);
            this._btnDelete_Click = new QuarantineDeleteCommand(this);
            this._btnRestore_Click = new QuarantineRestoreCommand(this);
            this._btnAction_Click = new RelayCommand<QuarantineAction>(this.ActionExecute);
            this._btnViewInner_Click = new RelayCommand<QuarantinedItemRecord>(this.ShowInnerDetails);

            // Add event handler to PropertyChange
            this.PropertyChanged += this.QuarantineVM_PropertyChanged;
        }

        #endregion
        
        #region Child Callbacks

        /// <summary>
        /// Only answers for the report viewer when the parameter is a ReportLineItemV2. The tuple's
        /// first action runs the supplied action, and its last action reloads that detection
        /// through UpdateReport and shows it again. Any other child or parameter gets null.
        /// </summary>
        public override Tuple<Action, object, Action> ChildPerforming(BaseVM vm, Action action, object parameter)
        {
            if (vm == this.vmScanReportV2 && parameter is ReportLineItemV2 detectionReport)
            {
                return Tuple.Create<Action, object, Action>(
                    () =>
                    {
                        action?.Invoke();
                    },
                    null,
                    () =>
                    {
                        // Reloads the quarantine before looking the report up, so the report shown
                        // reflects the item's state after the child's action.
                        var reportItem = this.UpdateReport(detectionReport);
                        if (reportItem != null)
                        {
                            this.vmScanReportV2.ShowReport(reportItem);
                        }
                    });
            }
            return null;
        }

        #endregion
        
        #region Update Functions

        /// <summary>
        /// Refreshes the lists and returns the report with the same DetectionID from the reloaded
        /// records. If none matches, it falls back to a detection report fetched from
        /// FeaturesDataAccess, and returns null if that holds no line.
        /// </summary>
        public ReportLineItemV2 UpdateReport(ReportLineItemV2 report)
        {
            // Update Quarantines from DataAccess
            this.UpdateFromDA();

            // Look if it is still in the quarantine list (in case it went back or it is predecessor)
            var reportX = this.listQuarantineRecords.FirstOrDefault(q => q.report.DetectionID == report.DetectionID)?.report;

            // Otherwise try to find it in DataAccess
            if (reportX == null)
            {
                var featurePM = new FeaturesDataAccess();
                // Determine which DA to use
                    var scanFeature = (ScanMode)Enum.Parse(typeof(ScanMode), report.ScanMode) == ScanMode.scanModeVMOnAccess
                        ? FeatureType.VM
                        : FeatureType.AFD;
                
                // The first returned entry is read as grouped items, and the first line of the
                // first group is used.
                var items = featurePM.GetScanDetectionReport(scanFeature, report.DetectionID, Protocol.RequestedByQuarantineManager).ElementAt(0).DeserializeObject<List<QuarantineGroupedItems>>().FirstOrDefault();
                var lineItem = items?.lines?.FirstOrDefault();
                reportX = lineItem;
            }
            return reportX;
        }
        
        #endregion

        #region IDisposable

        void IDisposable.Dispose()
        {
            // Do nothing
        }

        #endregion

        #region Initialize UI

        /// <summary>
        /// Sends a tracking event, clears the groups and builds the two action entries whose Action
        /// strings ActionExecute matches on.
        /// </summary>
        public override void InitializePage()
        {
            // Track events
            new FeaturesDataAccess().SendEvent(Jalvivik.ObjectModule.ExManagementConsoleServices.GetProductFeature(), EventFeatureID.FID_SAE, SecurityEvent.QLD_VMSharePointNotRepairable.ToString());

            // Initialize grid
            this.lstScanGroupRecords = null;

            // Update Static Buttons Text
            this.lstActions = new List<QuarantineAction>
            {
                new()
                {
                    // Must equal the literal that ActionExecute compares against, or choosing this
                    // entry does nothing.
                    Action = "Restore",
                    Description = Resx("JID_MC_BUTTON_QUARANTINE_RESTORE"),
                    btnAction_Click = this.btnAction_Click
                },
                new()
                {
                    Action = "Delete",
                    Description = Resx("JID_MC_BUTTON_QUARANTINE_DELETE"),
                    btnAction_Click = this.btnAction_Click
                }
            };
        }

        /// <summary>
        /// Resets the labels before reloading. UpdateFromDA then sets the total count, and the
        /// selected count is set again when listQuarantineRecords changes.
        /// </summary>
        public override void PrepareToShow()
        {
            this.lblQuarantineSelectedCount_Text = null;
            this.lblQuarantineCount_Text = null;
            this.InitializeUI();
            this.UpdateFromDA();
        }

        private void InitializeUI()
        {
            // Hide warning panel
            this.pnlWarning_Visible = false;
        }

        /// <summary>
        /// Reads the quarantined items and rebuilds either the grouped view plus a flat list of the
        /// same records, or the flat list alone. It then sets the mode flag and the count label.
        /// Every record starts unchecked.
        /// </summary>
        private void UpdateFromDA()
        {
            // Request binaries with an error code indicating opening failures
            var featurePM = new FeaturesDataAccess();
            var aviReports = new AVReportGenerator();
            var items = featurePM.GetInSecuredItems(FeatureType.AFD);
            if (items == null)
            {
                // A null result is thrown to the caller before any list is touched, so the current
                // grid stays as it was.
                throw new Exception("FeaturesDataAccess.GetInSecuredItems returned null");
            }
            // Remember which groups are expanded to preserve state after refresh
            var expandedGroups = this.lstScanGroupRecords == null
                ? new List<string>() 
                : this.lstScanGroupRecords.Where(g => g.ShowDetails).Select(g => g.ID).ToList();
            
            // try to read it as "grouped items"
            List<QuarantineGroupedItems> groupedItems = null;
            // Only the first entry is tried as grouped data. If the list is empty or
            // deserialization throws, the code falls back to the flat report below.
            if (items.Count > 0)
            {
                try
                {
                    groupedItems = items.ElementAt(0).DeserializeObject<List<QuarantineGroupedItems>>();
                }
                catch (Exception e)
                {
                    Logger.Instance.Warn("Failed to get grouped items. " + e);                    
                }
            }
            
            List<ReportLineItemV2> deserialized = null;
            // If not "grouped items", it is old-fashioned list
            if (groupedItems == null)
            {
                // The flat path passes the whole item list to GenerateScanReport, not just the
                // first entry.
                deserialized = aviReports.GenerateScanReport(items);
            }
            
            // Fill the data table and the grid
            if (groupedItems != null) 
            {
                this.lstScanGroupRecords = new ObservableItemCollection<QuarantineScanGroupRecords>(
                    groupedItems.Select(g => new QuarantineScanGroupRecords()
                    {
                        ID = g.ScanID,
                        IsChecked = false,
                        ShowDetails = expandedGroups.Contains(g.ScanID),
                        Header = ReportInfoLine.ReportInfoFrom(g.header),
                        listQuarantineRecords = new ObservableItemCollection<QuarantinedItemRecord>(
                            g.lines.Select(i => 
                                new QuarantinedItemRecord()
                                {
                                    ID = i.ID,
                                    IsChecked = false,
                                    IsUserAction = i.UserHasTakenActions,
                                    IsScannerAction = i.ScannerHasTakenActions,
                                    // This is to add a hint on mouse hovering the errored line
                                    Tooltip = i.GetPrintableReportCopy()  + "\r\n\r\n" + Resx("JID_MC_TOOLTIP_REPORTS_MORE_DETAILS"),
                                    report = i,
                                    Time = i.TimeDisplayFormat,
                                    Path = i.PrimaryReportLine.Text,
                                    btnViewInner_Click = this.btnViewInner_Click
                                }).ToArray()
                        )
                    }).ToArray()
                );
                // The flat list reuses the group records, so check counts, the check-all box and
                // Restore and Delete all work on the same objects in either mode.
                this.listQuarantineRecords = new ObservableItemCollection<QuarantinedItemRecord>(this.lstScanGroupRecords.SelectMany(g => g.listQuarantineRecords).ToArray());
            }
            else {
                // The flat branch leaves lstScanGroupRecords as it was; viewShowGroups below
                // decides which view is used.
                this.listQuarantineRecords = new ObservableItemCollection<QuarantinedItemRecord>(deserialized.Select(i =>
                    new QuarantinedItemRecord()
                    {
                        ID = i.ID,
                        IsChecked = false,
                        IsUserAction = i.UserHasTakenActions,
                        IsScannerAction = i.ScannerHasTakenActions,
                        // This is to add a hint on mouse hovering the errored line
                        Tooltip = i.GetPrintableReportCopy()  + "\r\n\r\n" + Resx("JID_MC_TOOLTIP_REPORTS_MORE_DETAILS"),
                        report = i,
                        Time = i.TimeDisplayFormat,
                        Path = i.PrimaryReportLine.Text,
                        btnViewInner_Click = this.btnViewInner_Click
                    }
                ).ToArray());
            }
            this.viewShowGroups = groupedItems != null;
            // Display count
            if (this.listQuarantineRecords.Count > 0)
            {
                // Example: seven records give the text 7, and none give an empty string rather
                // than null.
                this.lblQuarantineCount_Text = this.listQuarantineRecords.Count.ToString();
            }
            else
            {
                this.lblQuarantineCount_Text = string.Empty;
            }

            // Initialize "Check All" selection
            this.chkCheckAll_Checked = false;
        }

        /// <summary>
        /// Derives UI state from three properties. The record list drives the check-all box, the
        /// selected label and the action button. The expand-all box drives every group's
        /// ShowDetails. Group changes drive the expand-all box.
        /// </summary>
        private void QuarantineVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.listQuarantineRecords))
            {
                // Update label
                if (this.listQuarantineRecords == null)
                {
                    this.lblQuarantineSelectedCount_Text = null;
                    return;
                }
                var chkCheckAll_ChkState = this._chkCheckAll_Checked;
                // Counts the checked records to pick the check-all state: none gives false, all
                // gives true, and anything between gives null.
                switch (this.listQuarantineRecords.Count(q => q.IsChecked))
                {
                    case 0:
                        chkCheckAll_ChkState = false;
                        break;
                    default:
                        // Example: three of five checked gives null, and five of five gives true.
                        chkCheckAll_ChkState = this.listQuarantineRecords.Count(q => q.IsChecked) == this.listQuarantineRecords.Count ? true : null;
                        break;
                }

                // ReSharper disable once MergeConditionalExpression
                if (chkCheckAll_ChkState != this._chkCheckAll_Checked)
                {
                    // Written to the field directly, because the public setter would check or
                    // uncheck every record instead of only reflecting their state.
                    this._chkCheckAll_Checked = chkCheckAll_ChkState;
                    // Raise event
                    this.NotifyPropertyChanged(nameof(this.chkCheckAll_Checked));
                }
                int count = this.listQuarantineRecords.Count(r => r.IsChecked);
                // Example: with four records checked the label shows the localized text formatted
                // with 4 and the action button is enabled; with none checked the label is null and
                // the button is disabled.
                this.lblQuarantineSelectedCount_Text = (count == 0) ? null : Resx("JID_MC_LABEL_QUARANTINE_X_SELECTED", count);
                this.btnAction_Enabled = (count != 0);
            }
            if (e.PropertyName == nameof(this.chkExpandAll_Checked))
            {
                if (this.lstScanGroupRecords == null)
                {
                    return;
                }
                // A change raised by the group branch below means the groups already match, so
                // they are not rewritten.
                if (this._expandOneChanging)
                {
                    return;
                }
                // set flag, so we know that the change comes from us, not by user
                this._expandAllChanging = true;

                foreach (var group in this.lstScanGroupRecords)
                {
                    group.ShowDetails = chkExpandAll_Checked;
                }
                this._expandAllChanging = false;
            }
            
            // Sets the expand-all box from the groups, unless the change comes from the expand-all
            // loop above.
            if (e.PropertyName == nameof(this.lstScanGroupRecords))
            {
                if (this.lstScanGroupRecords == null)
                {
                    return;
                }

                if (this._expandAllChanging)
                {
                    return;
                }
                // Update the expandAll checkbox
                var allAreExpanded = this.lstScanGroupRecords.All(g => g.ShowDetails);
                if (allAreExpanded != this.chkExpandAll_Checked)
                {
                    // set flag, so we know that the change comes from us, not by user
                    this._expandOneChanging = true;
                    this._chkExpandAll_Checked = allAreExpanded;
                    this.NotifyPropertyChanged(nameof(this.chkExpandAll_Checked));
                    this._expandOneChanging = false;
                }
            }
        }
        
        #endregion
        
        #region Warning Functions

        /// <summary>
        /// Sends the checked records to RestoreInSecuredItems and then reloads. An empty or missing
        /// list makes Execute return without a call.
        /// </summary>
        internal void Restore()
        {

            void Execute()
            {
                if (this.listQuarantineRecords == null || this.listQuarantineRecords.Count == 0)
                {
                    return;
                }
                
                var featurePM = new FeaturesDataAccess();

                List<string> list = null;
                // Example: check-all on with 11 records checked sends only GlobalVar._any_, while
                // 10 checked, or 11 checked with check-all partial, sends the 10 or 11 IDs.
                if (this.chkCheckAll_Checked == true && this.listQuarantineRecords.Count(i => i.IsChecked) > GLOBAL_VAR_ANY_THRESHOLD)
                {
                    list = new List<string>
                    {
                        GlobalVar._any_
                    };
                }
                else
                {
                    list = this.listQuarantineRecords.Where(i => i.IsChecked).Select(i => i.ID).ToList();
                }
                if (list != null && list.Count > 0)
                {
                    featurePM.RestoreInSecuredItems(FeatureType.AFD, list);
                }
            }

            void Refreshing()
            {
                this.InitializeUI();
                this.UpdateFromDA();
            }

            // Perform receives the work, a progress message and Refreshing, which hides the
            // warning panel and reloads the lists.
            this.Perform(Execute, null, Resx("JID_MC_MSG_QUARANTINE_RESTORING"), Refreshing);
        }

        /// <summary>
        /// Mirrors Restore step for step, calling DeleteInSecuredItems instead.
        /// </summary>
        internal void Delete()
        {
            void Execute()
            {
                if (this.listQuarantineRecords == null || this.listQuarantineRecords.Count == 0)
                {
                    return;
                }
                
                var featurePM = new FeaturesDataAccess();

                List<string> list = null;
                // Same rule as Restore: only a fully checked box with more than
                // GLOBAL_VAR_ANY_THRESHOLD checked records sends GlobalVar._any_.
                if (this.chkCheckAll_Checked == true && this.listQuarantineRecords.Count(i => i.IsChecked) > GLOBAL_VAR_ANY_THRESHOLD)
                {
                    list = new List<string>
                    {
                        GlobalVar._any_
                    };
                }
                else
                {
                    list = this.listQuarantineRecords.Where(i => i.IsChecked).Select(i => i.ID).ToList();
                }
                if (list != null && list.Count > 0)
                {
                    featurePM.DeleteInSecuredItems(FeatureType.AFD, list);
                }
            }

            void Refreshing()
            {
                this.InitializeUI();
                this.UpdateFromDA();
            }

            this.Perform(Execute, null, Resx("JID_MC_MSG_QUARANTINE_DELETING"), Refreshing);
        }

        /// <summary>
        /// Clearing the groups before Refresh means that any later UpdateFromDA finds no expanded
        /// groups to keep.
        /// </summary>
        internal void RefreshExec()
        {
            this.lstScanGroupRecords = null;
            this.Refresh();
        }
        /// <summary>
        /// Runs on a separate task because Warn blocks while it waits for an answer, and the thread
        /// that invoked the command must stay free to deliver that answer.
        /// </summary>
        private void ActionExecute(QuarantineAction parameter)
        {
            var task = new System.Threading.Tasks.Task(() =>
            {
                // Both checks run in turn, and the Action string decides which one can show a
                // warning. Delete and Restore run only when Warn returns true.
                if (parameter.Action == "Delete" && this.Warn(Resx("JID_MC_MSG_QUARANTINE_WARN_DELETE")))
                {
                    this.BtnDelete.Command.Execute(null);
                }
                if (parameter.Action == "Restore" && this.Warn(Resx("JID_MC_MSG_QUARANTINE_WARN_RESTORE")))
                {
                    this.BtnRestore.Command.Execute(null);
                }
            });
            task.Start();
        }

        /// <summary>
        /// Shows the record's stored report in the report viewer without reloading it.
        /// </summary>
        private void ShowInnerDetails(QuarantinedItemRecord record)
        {
            this.vmScanReportV2.ShowReport(record.report);
        }

 
        /// <summary>
        /// Shows the warning panel and blocks the calling thread until btnWarningResponse_Click is
        /// invoked or 30 seconds pass. It returns false on timeout.
        /// </summary>
        private bool Warn(string warningLabel)
        {
            // Display warning panel
            this.pnlWarning_Visible = true;
            this.lblWarning_Text = warningLabel;

            // Wait for warning response or enough time to forget
            var warningResponse = new AutoResetEvent(false);
            var actionResponse = false;
            // The new command replaces the previous one, so an answer always reaches the Warn call
            // that is currently waiting.
            this.btnWarningResponse_Click = new RelayCommand<string>(res =>
            {
                // The parameter must be a string that bool.Parse accepts, such as True or False,
                // in any letter case; any other text throws inside the command.
                actionResponse = bool.Parse(res);
                warningResponse.Set();
            });
            // The wait result is ignored; a timeout leaves actionResponse false, so the action is
            // skipped.
            warningResponse.WaitOne(30000);

            // Hide warning panel
            this.pnlWarning_Visible = false;

            // Return collected response
            return actionResponse;
        }

        #endregion
    }

    /// <summary>
    /// Forwards to RefreshExec. CanExecute is always true, and the empty event accessors mean
    /// CanExecuteChanged is never raised.
    /// </summary>
    public class QuarantineRefreshCommand : ICommand
    {
        private readonly QuarantineVM vm;
        public QuarantineRefreshCommand(QuarantineVM _obj)
        {
            this.vm = _obj;
        }
        
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }
        void ICommand.Execute(object parameter)
        {
            this.vm.RefreshExec();
        }
    }
    /// <summary>
    /// Forwards straight to Restore, without the confirmation that ActionExecute asks for.
    /// </summary>
    public class QuarantineRestoreCommand : ICommand
    {
        private readonly QuarantineVM vm;
        public QuarantineRestoreCommand(QuarantineVM _obj)
        {
            this.vm = _obj;
        }
        
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }
        void ICommand.Execute(object parameter)
        {
            this.vm.Restore();
        }
    }
    /// <summary>
    /// Forwards straight to Delete, without the confirmation that ActionExecute asks for.
    /// </summary>
    public class QuarantineDeleteCommand : ICommand
    {
        private readonly QuarantineVM vm;
        public QuarantineDeleteCommand(QuarantineVM _obj)
        {
            this.vm = _obj;
        }
        
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }
        void ICommand.Execute(object parameter)
        {
            this.vm.Delete();
        }
    }
}
