/*
 * Turns a scan report line item into a bindable model, shows it, and runs the actions offered on
 * the report's rows. ScanReportV2Model.From splits the report into a header (its first line), body
 * lines and an actions line, all bound to the VM's action command. Action runs on a pool thread:
 * manager actions open the quarantine or exclusion child views, destructive ones first wait for a
 * yes/no on the warning panel, and the rest go to the features service through Perform. A response
 * carrying an execute packet is kept in _res, and the next ShowReport passes it to RescanResponse,
 * which can start a scan on the security page's scan page instead of redisplaying the report.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    #region ScanDetailsV2Model
    public class ScanReportV2Model : BaseModel
    {
        #region fields
        /// <summary>
        /// Public field holding the source report; Action and ChildPerforming read it for the scan
        /// mode and to hand on with the work.
        /// </summary>
        public ReportLineItemV2 _report;
        private ReportInfoLine _header;
        private ReportInfoLine _actions;
        private List<ReportInfoLine> _lines;
        private bool _hasActions;
        #endregion

        #region public
        public ReportInfoLine Header
        {
            get { return _header; }
            set
            {
                if (value != _header)
                {
                    _header = value;
                    NotifyPropertyChanged("Header");
                }
            }
        }

        public List<ReportInfoLine> Lines
        {
            get { return _lines; }
            set
            {
                if (value != _lines)
                {
                    _lines = value;
                    NotifyPropertyChanged("Lines");
                }
            }
        }

        /// <summary>
        /// Keeps HasActions equal to whether Actions is non-null, and raises HasActions'
        /// notification before this one.
        /// </summary>
        public ReportInfoLine Actions
        {
            get { return _actions; }
            set
            {
                if (value != _actions)
                {
                    _actions = value;
                    HasActions = _actions != null;

                    NotifyPropertyChanged("Actions");
                }
            }
        }

        public bool HasActions
        {
            get { return _hasActions; }
            set
            {
                if (value != _hasActions)
                {
                    _hasActions = value;
                    NotifyPropertyChanged("HasActions");
                }
            }
        }

        public string PrintableVersion { get; set; }

        /// <summary>
        /// Requires report.Lines to have at least one entry: entry 0 becomes Header and the rest
        /// become Lines, so a three-line report gives one header and two body lines. Every row and
        /// the actions line get the same cmd, which ShowReport passes as btnReportAction. The
        /// initializer runs the setters on a fresh object, so their notifications reach no
        /// listener.
        /// </summary>
        public static ScanReportV2Model From(ReportLineItemV2 report , ICommand cmd)
        {
            return new ScanReportV2Model()
            {
                PrintableVersion = report.GetPrintableReportCopy(),
                Header = ReportInfoLine.ReportInfoFrom(report.Lines[0], cmd, false, true), //header row
                Lines = report.Lines.Skip(1).Select(line => ReportInfoLine.ReportInfoFrom(line, cmd, false, true)).ToList(),
                Actions = ReportInfoLine.ReportInfoFrom(report.Actions, cmd, false, true),
                _report = report
            };
        }
        #endregion

        #region ctor
        public ScanReportV2Model()
        {

        }
        #endregion
    }
    #endregion

    #region ScanDetailsV2VM

    public class ScanReportV2VM : BaseVM, IDisposable
    {
        #region fields
        private bool _lblCopyPasteSuccessful_Visible;
        private ICommand _btnReportAction;
        private ICommand _bntCopyToClipboard_Click;
        private ICommand _bntDeleteWarningResponse_Click;
        private ScanReportV2Model _modelReport;
        private ReportInfoLine _actionResponse;
        private bool _pnlDeleteWarning_Visible;
        private string _lblWarning_Text;
        private List<ResponseActionItem> _res;        
        #endregion

        #region public
        public ScanReportV2Model modelReport
        {
            get { return _modelReport; }
            set
            {
                if (value != _modelReport)
                {
                    _modelReport = value;
                    NotifyPropertyChanged("modelReport");
                }
            }
        }

        public ReportInfoLine ActionResponse
        {
            get { return _actionResponse; }
            set
            {
                if (value != _actionResponse) 
                {
                    _actionResponse = value;
                    NotifyPropertyChanged("ActionResponse");
                }
            }
        }

        public bool pnlDeleteWarning_Visible
        {
            get { return _pnlDeleteWarning_Visible; }
            set
            {
                if (value != _pnlDeleteWarning_Visible)
                {
                    _pnlDeleteWarning_Visible = value;
                    NotifyPropertyChanged("pnlDeleteWarning_Visible");
                }
            }
        }

        public string lblWarning_Text
        {
            get { return _lblWarning_Text; }
            set
            {
                if (value != _lblWarning_Text)
                {
                    _lblWarning_Text = value;
                    NotifyPropertyChanged("lblWarning_Text");
                }
            }
        }

        public bool lblCopyPasteSuccessful_Visible
        {
            get { return _lblCopyPasteSuccessful_Visible; }
            set
            {
                if (value != _lblCopyPasteSuccessful_Visible)
                {
                    _lblCopyPasteSuccessful_Visible = value;
                    this.NotifyPropertyChanged("lblCopyPasteSuccessful_Visible");
                }

            }
        }

        public ICommand btnReportAction
        {
            get { return _btnReportAction; }
        }

        public ICommand bntCopyToClipboard_Click
        {
            get { return _bntCopyToClipboard_Click; }
        }

        public ICommand bntDeleteWarningResponse_Click
        {
            get
            {
                return _bntDeleteWarningResponse_Click;
            }

            set
            {
                if (value != _bntDeleteWarningResponse_Click)
                {
                    _bntDeleteWarningResponse_Click = value;
                    this.NotifyPropertyChanged("bntDeleteWarningResponse_Click");
                }
            }
        }

        /// <summary>
        /// Used for the quarantine ..
        /// </summary>
        public QuarantineVM vmQuarantine { get; set; }

        /// <summary>
        /// Used for threat exclusions...
        /// </summary>
        public ThreatExclusionVM vmExclusions { get; set;}

        /// <summary>
        /// Used for privacy exclusions...
        /// </summary>
        public CamMikeExclusionsVM vmPrivacyExclusions { get; set; }
        #endregion

        #region ctor
        public ScanReportV2VM(BaseVM parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            // A report opened from a quarantine view gets no quarantine child of its own, and
            // vmQuarantine stays null there.
            if (!(parent is QuarantineVM))
            {
                vmQuarantine = new QuarantineVM(this, ViewMode.Modal);
            }

            vmExclusions = new ThreatExclusionVM(this, ViewMode.Modal);
            vmPrivacyExclusions = new CamMikeExclusionsVM(this, ViewMode.Modal);

            _btnReportAction = new ScanReportV2ActionCommand(this);
            _bntCopyToClipboard_Click = new ScanReportV2CopyToClipboardCommand(this);
        }
        #endregion

        #region public
        /// <summary>
        /// A pending response from an earlier action takes priority: if RescanResponse handles it,
        /// the stored response is consumed and this report is neither rebuilt nor shown. Otherwise
        /// the model is rebuilt. The view is shown, with the previous action result and warning
        /// cleared, only when this VM is not currently selected.
        /// </summary>
        public void ShowReport(ReportLineItemV2 report)
        {
            lblCopyPasteSuccessful_Visible = false;

            if (_res != null && RescanResponse(_res))
            {
                _res = null;
                return;
            }

            modelReport = ScanReportV2Model.From(report, this.btnReportAction);

            if (IsSelected == false) //do not dump in menusitem
            {
                this.ActionResponse = null;
                this.pnlDeleteWarning_Visible = false;
                base.Show(true);
            }
           
        }
        #endregion

        #region internal
        /// <summary>
        /// Hides any stale warning, then does all the work on a pool thread, because
        /// AcceptDeleteWarning blocks for up to 30 seconds waiting for the user. Parameters that
        /// are not a ReportLineActionInfo are ignored.
        /// </summary>
        internal void Action(object parameter)
        {
            pnlDeleteWarning_Visible = false;

            Task.Run(() =>
            {
                ReportLineActionInfo val = parameter as ReportLineActionInfo;

                if (val != null)
                {
                    // Manager actions only open the matching child view and return without calling
                    // the service.
                    if (val.item.Action == RequestedAction.QuarantineManager)
                    {                        
                        this.vmQuarantine.Show(true);
                        return;
                    }

                    if (val.item.Action == RequestedAction.PrivacyExclusionManager)
                    {
                        this.vmPrivacyExclusions.Show(true);
                        return;
                    }

                    if (val.item.Action == RequestedAction.ExclusionManager)
                    {
                        this.vmExclusions.Show(true);
                        return;
                    }

                    ActionResponse = null;
                    List<ResponseActionItem> res = null;

                    // Delete and DeleteFromQuarantine use the delete prompt, while Restore and
                    // RestoreAndExclude use the restore prompt. A refusal or an unanswered prompt
                    // ends the action here; other actions run without asking.
                    if (val.item.Action == RequestedAction.Delete && !AcceptDeleteWarning(Resx("JID_MC_MSG_REPORTS_DELTE_PROMPT", new object[] { })))
                    {
                        return;
                    }

                    if (val.item.Action == RequestedAction.DeleteFromQuarantine && !AcceptDeleteWarning(Resx("JID_MC_MSG_REPORTS_DELTE_PROMPT", new object[] { })))
                    {
                        return;
                    }

                    if (val.item.Action == RequestedAction.Restore && !AcceptDeleteWarning(Resx("JID_MC_MSG_REPORTS_RESTORE_PROMPT", new object[] { })))
                    {
                        return;
                    }

                    if (val.item.Action == RequestedAction.RestoreAndExclude && !AcceptDeleteWarning(Resx("JID_MC_MSG_REPORTS_RESTORE_PROMPT", new object[] { })))
                    {
                        return;
                    }

                    // res is shared by this closure and afterPerformingAction, so the second sees
                    // what the service returned.
                    Action actionToPerform = () =>
                    {
                        // The report's ScanMode string is parsed by name. A quarantine-request
                        // scan maps to FT_QUARANTINE and every other mode to AntiVirusFeature; a
                        // string naming no ScanMode member makes Enum.Parse throw.
                        FeaturesDataAccess service = new FeaturesDataAccess();

                        //In design of quarantine, the scanstate cant allow to exclude context, so we simply use FT_QUARANTINE as feature
                        FeatureType f = (AVUtils.ScanMode)Enum.Parse(typeof(AVUtils.ScanMode), modelReport._report.ScanMode) == AVUtils.ScanMode.scanModeRequestQuarantine ? FeatureType.FT_QUARANTINE : FeatureType.AntiVirusFeature;

                        res = service.ExecuteActions(f, new List<RequestActionItem>() { val.item });

                        // A response whose first item carries an execute packet is kept for the
                        // next ShowReport instead of being displayed.
                        if (res != null && res.Count > 0 && res[0].RequestExecutePacket != null)
                        {
                            _res = res;
                        }
                    };

                    Action afterPerformingAction = () =>
                    {
                        // With an execute packet the result panel is left untouched. Otherwise the
                        // first response line becomes ActionResponse, and a null or empty response
                        // only hides the warning.
                        if (res != null && res.Count > 0 && res[0].RequestExecutePacket != null)
                        {
                            return;
                        }

                        pnlDeleteWarning_Visible = false;
                        if (res != null && res.Count > 0)
                        {
                            ActionResponse = ReportInfoLine.ReportInfoFrom(res[0].ReportLine, null, false, true);
                        }
                    };

                    Perform(actionToPerform, modelReport._report, Resx("JID_MC_MSG_EXECUTING", new object[] { }), afterPerformingAction);
                }
            });
        }

        /// <summary>
        /// Returns true when the response was handled. A ScanDetailsVM parent decides on its own.
        /// Otherwise, a first item without a packet returns false, and any packet returns true even
        /// when it is not a scan request, so ShowReport drops it either way. res must be non-empty;
        /// ShowReport's _res meets this because it is only kept when Count &gt; 0.
        /// </summary>
        public bool RescanResponse(List<ResponseActionItem> res)
        {
            ScanDetailsVM parent = this.Parent as ScanDetailsVM;
            if (parent != null)
            {
                return parent.RescanResponse(res);
            }

            if (res[0].RequestExecutePacket == null)
            {
                return false;
            }

            var bp = GenericPacket.GetPacketEx(res[0].RequestExecutePacket, false);

            // Check if that is packet for scanning requested by agent
            if (bp.IsEventOf(Protocol.ControlCenter.Type, Protocol.ControlCenter.AVScanRequest))
            {
                // Only a control-center scan request is acted on, and it is rebuilt marked as
                // requested by the management console.
                AVScanRequestPacket packet = AVScanRequestPacket.GetRequestPacket(res[0].RequestExecutePacket, Protocol.RequestedByManagementConsole);

                //This is what should happen, the cleaning should start
                ScanPageVM targetScanPage = null;
                // Any failure while reaching the security page's scan page is swallowed, leaving
                // targetScanPage null.
                try
                {
                    targetScanPage = (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage;
                }
                catch { }

                //this can be the main window or the requested one..

                Action ScanSequence = () =>
                {
                    targetScanPage.StartScan(String.Empty);
                    this.Hide();
                };

                // ShowExt gets the packet and a sequence that starts a scan with an empty scan
                // type and then hides this report.
                targetScanPage.ShowExt(packet, ScanSequence);
            }

            return true;
        }

        /// <summary>
        /// For the quarantine view and the two exclusion child views, the child's action is wrapped
        /// so a null action becomes a no-op, then paired with the current report and no follow-up.
        /// Any other child gets null.
        /// </summary>
        public override Tuple<Action, object, Action> ChildPerforming(BaseVM vm, Action action, object parameter)
        {
            if (vm == this.vmQuarantine ||
                vm == this.vmExclusions ||
                vm == this.vmPrivacyExclusions)
            {
                Action actionForChild = () =>
                {
                    action?.Invoke();
                };

                return new Tuple<Action, object, Action>(actionForChild, modelReport._report, null);
            }

            return null;
        }

        /// <summary>
        /// Runs on Action's pool thread. Each call installs a fresh response command whose string
        /// parameter goes through bool.Parse ("True" and "false" both work, anything else throws
        /// inside the command) and then releases the wait. The wait lasts 30 * 1000 = 30,000 ms; if
        /// it expires, actionResponse is still false, so silence counts as a refusal. The panel is
        /// hidden in every case.
        /// </summary>
        private bool AcceptDeleteWarning(string warning)
        {
            this.lblWarning_Text = warning;
            this.pnlDeleteWarning_Visible = true;

            AutoResetEvent warningResponse = new AutoResetEvent(false);

            bool actionResponse = false;

            this.bntDeleteWarningResponse_Click = new RelayCommand<string>((string res) =>
            {
                actionResponse = bool.Parse(res);
                warningResponse.Set();
            });

            warningResponse.WaitOne(30 * 1000);
            this.pnlDeleteWarning_Visible = false;

            return actionResponse;
        }

        /// <summary>
        /// Needs a modelReport from an earlier ShowReport; the success label shown here is hidden
        /// again by the next ShowReport.
        /// </summary>
        internal void CopyToClipboard()
        {
             Clipboard.SetText(this.modelReport.PrintableVersion);
             this.lblCopyPasteSuccessful_Visible = true;
        }
        #endregion

        #region IDispsable
        public void Dispose()
        {
            
        }
        #endregion
    }
    #endregion
}
