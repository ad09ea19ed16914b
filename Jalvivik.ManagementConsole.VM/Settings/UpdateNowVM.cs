/*
 * Drives an update page that runs a product update, an optional antivirus signature update and an
 * optional automatic quick scan, and exposes their progress as bindable properties that raise
 * change notifications only when a value changes. StartUpdate stops any earlier clients, cancels
 * and waits for the previous background run, resets every status, then runs the three stages in
 * order on a worker task, checking a cancellation token between stages. Each stage's scan client
 * reports events to its own handler, which turns scan status and result into short status strings
 * through GetMyStatusFrom. After the stages, the run decides whether to show the retry button and,
 * in the initial flow, whether to move on to the home page.
 */
using Jalvivik.Common;
using System;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.Net.Scanners;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.ManagementConsole.VM.Settings
{
    /// <summary>
    /// View model for the update page; it also owns the scan clients it starts, so Dispose and
    /// PrepareToHide must stop them when the page goes away.
    /// </summary>
    public class UpdateNowVM : BaseVM, IDisposable
    {
        /// <summary>
        /// Command objects are built once in the constructor, each holding a reference to this view
        /// model, and are exposed read-only so bindings always see the same instance.
        /// </summary>
        private readonly System.Windows.Input.ICommand _btnRetry_Click;
        public System.Windows.Input.ICommand btnRetry_Click { get { return _btnRetry_Click; } }

        private readonly System.Windows.Input.ICommand _btnUpdateHistory_Click;
        public System.Windows.Input.ICommand btnUpdateHistory_Click { get { return _btnUpdateHistory_Click; } }

        private readonly System.Windows.Input.ICommand _btnUpdateNowInfo_Clicked;
        public System.Windows.Input.ICommand btnUpdateNowInfo_Clicked { get { return _btnUpdateNowInfo_Clicked; } }

        private readonly System.Windows.Input.ICommand _btnQuickScanViewReport_Click;
        public System.Windows.Input.ICommand btnQuickScanViewReport_Click { get { return _btnQuickScanViewReport_Click; } }

        private readonly System.Windows.Input.ICommand _btnQuickScanResume_Click;
        public System.Windows.Input.ICommand btnQuickScanResume_Click { get { return _btnQuickScanResume_Click; } }

        #region UpdatePanel Mode
        /// <summary>
        /// Starts with the localized pending label so the page shows a status before the first
        /// update event arrives; StartUpdate resets it to the same text on every run.
        /// </summary>
        private string _txtAVUpdate_Text = Resx("JID_MCD_LABEL_SETTINGS_UPDATE_STATUS_PENDING");
        public string txtAVUpdate_Text
        {
            get { return _txtAVUpdate_Text; }
            set
            {
                // The equality guard means setting the same text again raises no PropertyChanged,
                // so repeated identical events from the update client cause no redundant binding
                // updates.
                if (value == _txtAVUpdate_Text)
                    return;
                _txtAVUpdate_Text = value;
                NotifyPropertyChanged("txtAVUpdate_Text");
            }
        }
        #region progressAVUpdate_Percentage
        /// <summary>
        /// Percentage from the AV update client, copied straight from ScanPercentage while that
        /// client reports Running.
        /// </summary>
        private int _progressAVUpdate_Percentage = 0;
        public int progressAVUpdate_Percentage
        {
            get { return _progressAVUpdate_Percentage; }
            set
            {
                if (value == _progressAVUpdate_Percentage)
                    return;
                _progressAVUpdate_Percentage = value;
                NotifyPropertyChanged("progressAVUpdate_Percentage");
            }
        }
        #endregion

        private int _progressProductUpdate_Percentage = 0;
        public int progressProductUpdate_Percentage
        {
            get { return _progressProductUpdate_Percentage; }
            set
            {
                if (value == _progressProductUpdate_Percentage)
                    return;
                _progressProductUpdate_Percentage = value;
                NotifyPropertyChanged("progressProductUpdate_Percentage");
            }
        }

        #region txtProductUpdate_Text        
        private string _txtProductUpdate_Text = Resx("JID_MCD_LABEL_SETTINGS_UPDATE_STATUS_PENDING");
        public string txtProductUpdate_Text
        {
            get { return _txtProductUpdate_Text; }
            set
            {
                if (value == _txtProductUpdate_Text)
                    return;
                _txtProductUpdate_Text = value;
                NotifyPropertyChanged("txtProductUpdate_Text");
            }
        }
        #endregion
        #region txtQuickScan_Text        
        private string _txtQuickScan_Text = Resx("JID_MCD_LABEL_SETTINGS_UPDATE_STATUS_PENDING");
        public string txtQuickScan_Text
        {
            get { return _txtQuickScan_Text; }
            set
            {
                if (value == _txtQuickScan_Text)
                    return;
                _txtQuickScan_Text = value;
                NotifyPropertyChanged("txtQuickScan_Text");
            }
        }
        #endregion

        #region lblProductUpdate_Info        
        /// <summary>
        /// Extra information text for the product update, filled only from the tooltip entry of a
        /// Completed event; StartUpdate clears it to null.
        /// </summary>
        private string _lblProductUpdate_Info = "";
        public string lblProductUpdate_Info
        {
            get { return _lblProductUpdate_Info; }
            set
            {
                if (value == _lblProductUpdate_Info)
                    return;
                _lblProductUpdate_Info = value;
                NotifyPropertyChanged("lblProductUpdate_Info");
            }
        }
        #endregion

        #region progressAVUpdate_Status
        /// <summary>
        /// Holds one of the status strings produced by GetMyStatusFrom, or "Seeking"/"SeekingSmall"
        /// while progress is zero; null means the AV stage is not part of this run.
        /// </summary>
        private string _progressAVUpdate_Status;
        public string progressAVUpdate_Status
        {
            get { return _progressAVUpdate_Status; }
            set
            {
                if (value == _progressAVUpdate_Status)
                    return;
                _progressAVUpdate_Status = value;
                NotifyPropertyChanged("progressAVUpdate_Status");
            }
        }
        #endregion

        #region progressProductUpdate_Status
        /// <summary>
        /// Same status strings as the AV status; StartUpdate always sets it to "Pending" because
        /// the product update runs in every mode.
        /// </summary>
        private string _progressProductUpdate_Status;
        public string progressProductUpdate_Status
        {
            get { return _progressProductUpdate_Status; }
            set
            {
                if (value == _progressProductUpdate_Status)
                    return;
                _progressProductUpdate_Status = value;
                NotifyPropertyChanged("progressProductUpdate_Status");
            }
        }
        #endregion

        #region progressAVUpdate_Text        
        /// <summary>
        /// Shown next to the progress bar as text such as " 45%", with a leading space added by the
        /// update handler.
        /// </summary>
        private string _progressAVUpdate_Text = "";
        public string progressAVUpdate_Text
        {
            get { return _progressAVUpdate_Text; }
            set
            {
                if (value == _progressAVUpdate_Text)
                    return;
                _progressAVUpdate_Text = value;
                NotifyPropertyChanged("progressAVUpdate_Text");
            }
        }
        #endregion
        #region progressProductUpdate_Text        
        private string _progressProductUpdate_Text = "";
        public string progressProductUpdate_Text
        {
            get { return _progressProductUpdate_Text; }
            set
            {
                if (value == _progressProductUpdate_Text)
                    return;
                _progressProductUpdate_Text = value;
                NotifyPropertyChanged("progressProductUpdate_Text");
            }
        }
        #endregion
        #region progressQuickScan_Text        
        /// <summary>
        /// Set to text such as "45%" only when the quick scan reports a percentage above zero, so a
        /// zero percentage leaves the previous text in place.
        /// </summary>
        private string _progressQuickScan_Text = "";
        public string progressQuickScan_Text
        {
            get { return _progressQuickScan_Text; }
            set
            {
                if (value == _progressQuickScan_Text)
                    return;
                _progressQuickScan_Text = value;
                NotifyPropertyChanged("progressQuickScan_Text");
            }
        }
        #endregion
        #region progressQuickScan_Percentage
        private int _progressQuickScan_Percentage = 0;
        public int progressQuickScan_Percentage
        {
            get { return _progressQuickScan_Percentage; }
            set
            {
                if (value == _progressQuickScan_Percentage)
                    return;
                _progressQuickScan_Percentage = value;
                NotifyPropertyChanged("progressQuickScan_Percentage");
            }
        }
        #endregion
        #region progressQuickScan_Status
        /// <summary>
        /// Quick scan status string; besides the GetMyStatusFrom values it can be "Paused", and
        /// null means no quick scan in this run.
        /// </summary>
        private string _progressQuickScan_Status;
        public string progressQuickScan_Status
        {
            get { return _progressQuickScan_Status; }
            set
            {
                if (value == _progressQuickScan_Status)
                    return;
                _progressQuickScan_Status = value;
                NotifyPropertyChanged("progressQuickScan_Status");
            }
        }
        #endregion

        #region btnRetry_Visible
        /// <summary>
        /// Becomes true at the end of a run when any stage that took part ended with "Failure".
        /// </summary>
        private bool _btnRetry_Visible;
        public bool btnRetry_Visible
        {
            get { return _btnRetry_Visible; }
            set
            {
                if (value == _btnRetry_Visible)
                    return;
                _btnRetry_Visible = value;
                NotifyPropertyChanged("btnRetry_Visible");
            }
        }
        #endregion

        #region txtInitialSig_Visible
        /// <summary>
        /// Exactly one of the three title flags (initial, regular, product-only) is true after
        /// StartUpdate computes them.
        /// </summary>
        private bool _txtInitialSig_Visible;
        public bool txtInitialSig_Visible
        {
            get { return _txtInitialSig_Visible; }
            set
            {
                if (value == _txtInitialSig_Visible)
                    return;
                _txtInitialSig_Visible = value;
                NotifyPropertyChanged("txtInitialSig_Visible");
            }
        }
        #endregion

        #region txtRegularTitle_Visible
        private bool _txtRegularTitle_Visible;
        public bool txtRegularTitle_Visible
        {
            get { return _txtRegularTitle_Visible; }
            set
            {
                if (value == _txtRegularTitle_Visible)
                    return;
                _txtRegularTitle_Visible = value;
                NotifyPropertyChanged("txtRegularTitle_Visible");
            }
        }
        #endregion

        #region pnlSigUpdate_Visible
        private bool _pnlSigUpdate_Visible;
        public bool pnlSigUpdate_Visible
        {
            get { return _pnlSigUpdate_Visible; }
            set
            {
                if (value == _pnlSigUpdate_Visible)
                    return;
                _pnlSigUpdate_Visible = value;
                NotifyPropertyChanged("pnlSigUpdate_Visible");
            }
        }
        #endregion

        #region pnlUpdate_Visible
        /// <summary>
        /// Always the opposite of pnlUpdateWithScan_Visible after StartUpdate; the two panels
        /// switch between the plain update layout and the combined update-and-scan layout.
        /// </summary>
        private bool _pnlUpdate_Visible;
        public bool pnlUpdate_Visible
        {
            get { return _pnlUpdate_Visible; }
            set
            {
                if (value == _pnlUpdate_Visible)
                    return;
                _pnlUpdate_Visible = value;
                NotifyPropertyChanged("pnlUpdate_Visible");
            }
        }
        #endregion

        #region pnlUpdateWithScan_Visible
        /// <summary>
        /// Also chooses the "Small" status strings (WorkingSmall, SeekingSmall) in GetMyStatusFrom
        /// and the update handlers, so the status string matches the smaller layout.
        /// </summary>
        private bool _pnlUpdateWithScan_Visible;
        public bool pnlUpdateWithScan_Visible
        {
            get { return _pnlUpdateWithScan_Visible; }
            set
            {
                if (value == _pnlUpdateWithScan_Visible)
                    return;
                _pnlUpdateWithScan_Visible = value;
                NotifyPropertyChanged("pnlUpdateWithScan_Visible");
            }
        }
        #endregion

        #region pnlUpdateWithScan_ShowSigUpdateVisible
        /// <summary>
        /// Copies the signature-update setting directly, so within the combined panel the AV row
        /// can be hidden independently of the quick scan row.
        /// </summary>
        private bool _pnlUpdateWithScan_ShowSigUpdateVisible;
        public bool pnlUpdateWithScan_ShowSigUpdateVisible
        {
            get { return _pnlUpdateWithScan_ShowSigUpdateVisible; }
            set
            {
                if (value == _pnlUpdateWithScan_ShowSigUpdateVisible)
                    return;
                _pnlUpdateWithScan_ShowSigUpdateVisible = value;
                NotifyPropertyChanged("pnlUpdateWithScan_ShowSigUpdateVisible");
            }
        }
        #endregion

        #region txtProductOnlyTitle_Visible
        private bool _txtProductOnlyTitle_Visible;
        public bool txtProductOnlyTitle_Visible
        {
            get { return _txtProductOnlyTitle_Visible; }
            set
            {
                if (value == _txtProductOnlyTitle_Visible)
                    return;
                _txtProductOnlyTitle_Visible = value;
                NotifyPropertyChanged("txtProductOnlyTitle_Visible");
            }
        }
        #endregion

        #region lblQuickScanTitle_Text
        private string _lblQuickScanTitle_Text;
        public string lblQuickScanTitle_Text
        {
            get { return _lblQuickScanTitle_Text; }
            set
            {
                if (value == _lblQuickScanTitle_Text)
                    return;
                _lblQuickScanTitle_Text = value;
                NotifyPropertyChanged("lblQuickScanTitle_Text");
            }
        }
        #endregion

        #region pnlQuickScanRunning_Visible
        /// <summary>
        /// The four quick scan panel flags (text, running, completed-with-detections, paused) are
        /// set so that at most one is true after each quick scan event is handled.
        /// </summary>
        private bool _pnlQuickScanRunning_Visible;
        public bool pnlQuickScanRunning_Visible
        {
            get { return _pnlQuickScanRunning_Visible; }
            set
            {
                if (value == _pnlQuickScanRunning_Visible)
                    return;
                _pnlQuickScanRunning_Visible = value;
                NotifyPropertyChanged("pnlQuickScanRunning_Visible");
            }
        }
        #endregion

        #region pnlQuickScanText_Visible
        private bool _pnlQuickScanText_Visible;
        public bool pnlQuickScanText_Visible
        {
            get { return _pnlQuickScanText_Visible; }
            set
            {
                if (value == _pnlQuickScanText_Visible)
                    return;
                _pnlQuickScanText_Visible = value;
                NotifyPropertyChanged("pnlQuickScanText_Visible");
            }
        }
        #endregion

        #region pnlQuickScanCompletedDetected_Visible
        private bool _pnlQuickScanCompletedDetected_Visible;
        public bool pnlQuickScanCompletedDetected_Visible
        {
            get { return _pnlQuickScanCompletedDetected_Visible; }
            set
            {
                if (value == _pnlQuickScanCompletedDetected_Visible)
                    return;
                _pnlQuickScanCompletedDetected_Visible = value;
                NotifyPropertyChanged("pnlQuickScanCompletedDetected_Visible");
            }
        }
        #endregion

        #region pnlQuickScanPaused_Visible
        private bool _pnlQuickScanPaused_Visible;
        public bool pnlQuickScanPaused_Visible
        {
            get { return _pnlQuickScanPaused_Visible; }
            set
            {
                if (value == _pnlQuickScanPaused_Visible)
                    return;
                _pnlQuickScanPaused_Visible = value;
                NotifyPropertyChanged("pnlQuickScanPaused_Visible");
            }
        }
        #endregion

        #region lblScannedCount_Text
        /// <summary>
        /// Counts are kept as strings for display; the initial-flow navigation compares
        /// lblDetectedCount_Text against "0" to decide that the quick scan found nothing.
        /// </summary>
        private string _lblScannedCount_Text = "0";
        public string lblScannedCount_Text
        {
            get { return _lblScannedCount_Text; }
            set
            {
                if (value == _lblScannedCount_Text)
                    return;
                _lblScannedCount_Text = value;
                NotifyPropertyChanged("lblScannedCount_Text");
            }
        }
        #endregion

        #region lblDetectedCount_Text 
        private string _lblDetectedCount_Text = "0";
        public string lblDetectedCount_Text
        {
            get { return _lblDetectedCount_Text; }
            set
            {
                if (value == _lblDetectedCount_Text)
                    return;
                _lblDetectedCount_Text = value;
                NotifyPropertyChanged("lblDetectedCount_Text");
            }
        }
        #endregion

        #region lblQuickScanPaused_Text
        private string _lblQuickScanPaused_Text;
        public string lblQuickScanPaused_Text
        {
            get { return _lblQuickScanPaused_Text; }
            set
            {
                if (value == _lblQuickScanPaused_Text)
                    return;
                _lblQuickScanPaused_Text = value;
                NotifyPropertyChanged("lblQuickScanPaused_Text");
            }
        }
        #endregion

        #region tooltipQuickScan_Visible
        /// <summary>
        /// True only while the latest quick scan Status event reports Running.
        /// </summary>
        private bool _tooltipQuickScan_Visible;
        public bool tooltipQuickScan_Visible
        {
            get { return _tooltipQuickScan_Visible; }
            set
            {
                if (value == _tooltipQuickScan_Visible)
                    return;
                _tooltipQuickScan_Visible = value;
                NotifyPropertyChanged("tooltipQuickScan_Visible");
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Clients are created on the worker task in StartUpdate, so their event handlers set the
        /// bound properties from a background thread.
        /// </summary>
        UpdateScanClient _avupdateclient;
        UpdateScanClient _productupdateclient;
        AVScanClient _avQuickScanClient;

        /// <summary>
        /// Whether this run includes the quick scan; computed in StartUpdate from
        /// _quickScanComplete and InteractivityVM.Instance.InitialScanRequired.
        /// </summary>
        bool _showQuickScan;
        /// <summary>
        /// Set once a quick scan Status event reports success, and never reset here, so later runs
        /// on the same instance skip the quick scan.
        /// </summary>
        bool _quickScanComplete;
        /// <summary>
        /// When true, a fully successful run schedules navigation to the home page; only
        /// ShowInitialSigUpdate sets it.
        /// </summary>
        bool _isInital = false;
        /// <summary>
        /// Mode of the last StartUpdate, reused by PrepareToRefresh; before any run it holds
        /// default(UpdateMode), which is Normal because Normal is 0.
        /// </summary>
        UpdateMode _mode;

        public UpdateNowVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            _btnRetry_Click = new UpdateNow_UpdateRetryCommand(this);
            _btnUpdateHistory_Click = new UpdateNow_UpdateHistoryCommand(this);
            _btnUpdateNowInfo_Clicked = new UpdateNow_InfoCommand(this);
            _btnQuickScanViewReport_Click = new UpdateNow_QuickScanViewReportCommand(this);
            _btnQuickScanResume_Click = new UpdateNow_QuickScanResumeCommand(this);

            // Initial visibility before any run: regular title shown, retry and initial-signature
            // title hidden.
            btnRetry_Visible = false;
            txtRegularTitle_Visible = true;
            txtInitialSig_Visible = false;
        }

        /// <summary>
        /// Stops all three clients and cancels the current run but keeps the client references,
        /// unlike PrepareToHide, which also clears them.
        /// </summary>
        void IDisposable.Dispose()
        {
            Logger.Instance.Trace($"StopLicensing by Dispose");
            _avupdateclient?.StopListening();
            _productupdateclient?.StopListening();
            _avQuickScanClient?.StopListening();
            _updateCancel?.Cancel();
        }

        /// <summary>
        /// Clearing the references after StopListening makes ViewReport and QuickScanResume do
        /// nothing until a new run creates fresh clients.
        /// </summary>
        public override void PrepareToHide()
        {
            _avupdateclient?.StopListening();
            _avupdateclient = null;

            _productupdateclient?.StopListening();
            _productupdateclient = null;

            _avQuickScanClient?.StopListening();
            _avQuickScanClient = null;

            // Cancellation is only checked between stages, so a stage already in progress runs to
            // its end before the worker task exits.
            _updateCancel?.Cancel();
        }

        /// <summary>
        /// Marks the flow as initial so a successful run navigates home, then hands the Initial
        /// mode to ShowExt; PrepareToShowExt requires that parameter to be an UpdateMode.
        /// </summary>
        public void ShowInitialSigUpdate(System.Action onSuccess)
        {
            _isInital = true;
            ShowExt(UpdateMode.Initial, onSuccess);
        }

        /// <summary>
        /// Same path as ShowInitialSigUpdate but clears the initial flag and requests ProductOnly,
        /// which skips the AV update and the quick scan.
        /// </summary>
        public void ShowProductUpdateOnly(System.Action onSuccess)
        {
            _isInital = false;
            ShowExt(UpdateMode.ProductOnly, onSuccess);
        }

        /// <summary>
        /// A plain show picks the mode from the prerequisites flag: ready gives Normal, otherwise
        /// Initial, but _isInital stays false, so no automatic navigation home follows.
        /// </summary>
        public override void PrepareToShow()
        {
            tooltipQuickScan_Visible = false;
            _isInital = false;

            var mode = InteractivityVM.Instance.PrerequisitesReady ? UpdateMode.Normal : UpdateMode.Initial;
            StartUpdate(mode);
        }

        public override void PrepareToShowExt(object param)
        {
            // Any non-UpdateMode parameter, including null, is logged and rejected with an
            // exception before any update starts.
            if (!(param is UpdateMode))
            {
                Jalvivik.Common.Logger.Instance.Error("Param is not UpdateMode, showing error");
                throw new Exception("Unkown update mode");
            }

            StartUpdate((UpdateMode)param);
        }

        /// <summary>
        /// Restarts the update with the last stored mode and always reports success to the caller.
        /// </summary>
        public override bool PrepareToRefresh()
        {
            StartUpdate(_mode);
            return true;
        }

        /// <summary>
        /// Normal is 0 and therefore the enum default; Initial passes false as the second
        /// UpdateScanClient argument, while Normal and ProductOnly pass true.
        /// </summary>
        public enum UpdateMode
        {
            Initial = 1,
            Normal = 0,
            ProductOnly = 2,
        }

        /// <summary>
        /// Signaled once by each worker run when it exits; the next StartUpdate waits on it, and
        /// because it auto-resets that wait consumes the signal.
        /// </summary>
        AutoResetEvent _updateComplete;
        /// <summary>
        /// Replaced on every StartUpdate; cancelling the old source stops the previous worker at
        /// its next checkpoint.
        /// </summary>
        CancellationTokenSource _updateCancel;

        /// <summary>
        /// Must be called with the previous run able to reach a checkpoint, because it blocks the
        /// calling thread on the previous completion event before resetting state.
        /// </summary>
        public void StartUpdate(UpdateMode mode)
        {
            // Read once per run so every stage and every visibility flag in this run uses the same
            // signature-update setting.
            bool showAvSig = InteractivityVM.Instance.ShowSignatureUpdates;
            _mode = mode;
            // stop any processing if underway
            _avupdateclient?.StopListening();
            // Stopping the old clients first keeps their events from overwriting the status that
            // is reset below.
            _productupdateclient?.StopListening();
            _avQuickScanClient?.StopListening();

            _updateCancel?.Cancel();
            // The first call has no event yet, so the null-conditional skips the wait; later calls
            // block until the old worker sets its event.
            _updateComplete?.WaitOne();

            _updateComplete = new AutoResetEvent(false);

            _updateCancel = new CancellationTokenSource();
            var token = _updateCancel.Token;

            // Example: InitialScanRequired true and no earlier successful scan gives true; once
            // _quickScanComplete is set, this stays false for later runs.
            _showQuickScan = !_quickScanComplete && InteractivityVM.Instance.InitialScanRequired;

            btnRetry_Visible = false;

            txtProductOnlyTitle_Visible = mode == UpdateMode.ProductOnly;
            // Example: mode Normal with _showQuickScan true shows the initial-signature title;
            // mode ProductOnly always shows the product-only title instead.
            txtInitialSig_Visible = !txtProductOnlyTitle_Visible && (mode == UpdateMode.Initial || _showQuickScan);
            txtRegularTitle_Visible = !txtInitialSig_Visible && !txtProductOnlyTitle_Visible;

            // Example: Normal with a quick scan gives the combined panel true and the plain panel
            // false; ProductOnly always uses the plain panel.
            pnlUpdateWithScan_Visible = mode != UpdateMode.ProductOnly && _showQuickScan;
            pnlUpdate_Visible = !pnlUpdateWithScan_Visible;
            // In the combined layout this stays false, and the AV row is governed by
            // pnlUpdateWithScan_ShowSigUpdateVisible instead.
            pnlSigUpdate_Visible = pnlUpdate_Visible && mode != UpdateMode.ProductOnly && showAvSig;
            pnlUpdateWithScan_ShowSigUpdateVisible = showAvSig;

            // Every run starts from zero progress and pending text so no values from a previous
            // run remain visible.
            progressAVUpdate_Percentage = 0;
            progressProductUpdate_Percentage = 0;
            progressQuickScan_Percentage = 0;

            txtAVUpdate_Text = Resx("JID_MCD_LABEL_SETTINGS_UPDATE_STATUS_PENDING"); // pending
            txtProductUpdate_Text = Resx("JID_MCD_LABEL_SETTINGS_UPDATE_STATUS_PENDING"); // pending
            txtQuickScan_Text = Resx("JID_MCD_LABEL_SETTINGS_UPDATE_STATUS_PENDING"); // pending

            // A null status marks a stage that this run will not perform; only the product status
            // is always "Pending".
            progressAVUpdate_Status = mode != UpdateMode.ProductOnly && showAvSig ? "Pending" : null;
            progressProductUpdate_Status = "Pending";
            progressQuickScan_Status = mode != UpdateMode.ProductOnly && _showQuickScan ? "Pending" : null;

            // clear any update status text
            progressAVUpdate_Text = "";
            progressProductUpdate_Text = "";
            progressQuickScan_Text = "";
            // Null rather than empty, so the info text stays cleared until a Completed product
            // event supplies a tooltip.
            lblProductUpdate_Info = null;

            // clear quick scan status text
            lblQuickScanTitle_Text = Resx("JID_MC_TITLE_NONINITIAL_QUICKSCAN_STATUS");
            // Counts reset to "0", which the initial-flow navigation reads as no detections if the
            // scan never reports any.
            lblScannedCount_Text = "0";
            lblDetectedCount_Text = "0";
            // Starts in the text state, showing txtQuickScan_Text, with the other three quick scan
            // panels hidden.
            pnlQuickScanText_Visible = true;
            pnlQuickScanRunning_Visible = false;
            pnlQuickScanCompletedDetected_Visible = false;
            pnlQuickScanPaused_Visible = false;

            // The stages run on a worker task; every exit path sets _updateComplete so a following
            // StartUpdate does not wait forever.
            Task.Run(() =>
            {
                if (token.IsCancellationRequested)
                {
                    _updateComplete.Set();
                    return;
                }
                // The product update runs first in every mode; the second argument is false only
                // for the Initial mode.
                _productupdateclient = new UpdateScanClient(FeatureType.ProductSuiteFeature, mode != UpdateMode.Initial);
                _productupdateclient.ScanEventReported += _productupdateclient_ScanEventReported;
                _productupdateclient.PerformScan();

                if (token.IsCancellationRequested)
                {
                    _updateComplete.Set();
                    return;
                }

                // The AV signature update runs only when the mode is not ProductOnly and the
                // signature-update setting is on.
                if(mode != UpdateMode.ProductOnly && showAvSig)
                {
                    _avupdateclient = new UpdateScanClient(FeatureType.AntiVirusFeature, mode != UpdateMode.Initial);
                    _avupdateclient.ScanEventReported += _avupdateclient_ScanEventReported;
                    _avupdateclient.PerformScan();
                }

                if (token.IsCancellationRequested)
                {
                    _updateComplete.Set();
                    return;
                }

                // The quick scan runs only outside ProductOnly and only when this run decided to
                // include it.
                if (mode != UpdateMode.ProductOnly && _showQuickScan)
                {
                    txtQuickScan_Text = Resx("JID_MCD_LABEL_SCAN_STATUS_INITIALIZING"); // initialising...
                    // Each request gets a new GUID string, and the requested-by value marks it as
                    // an automatic quick scan.
                    var avScanRequest = new AVScanRequestPacket(Guid.NewGuid().ToString());
                    avScanRequest.SetLearningScanMode();
                    avScanRequest.ScanRequestedBy = Protocol.RequestedByAutoQuickScan;
                    _avQuickScanClient = new AVScanClient(avScanRequest, false);
                    _avQuickScanClient.ScanEventReported += _avQuickScanClient_ScanEventReported;
                    _avQuickScanClient.PerformScan();
                }

                if (token.IsCancellationRequested)
                {
                    _updateComplete.Set();
                    return;
                }

                // Retry appears when the product stage failed, or when an AV or quick scan stage
                // that was part of this run failed; stages outside the run have null status and
                // never match "Failure".
                btnRetry_Visible = progressProductUpdate_Status == "Failure" ||
                    (mode != UpdateMode.ProductOnly && progressAVUpdate_Status == "Failure") ||
                    (mode != UpdateMode.ProductOnly && _showQuickScan && progressQuickScan_Status == "Failure");

                // navigate to home if update successful
                if (_isInital)
                {
                    // Only in the initial flow: showAvScan repeats the AV-stage condition so a
                    // skipped AV stage does not block navigation.
                    var showAvScan = mode != UpdateMode.ProductOnly && showAvSig;
                    // Navigation is considered only if the page is still selected, every included
                    // stage ended with "Success", and, when a scan ran, it detected nothing.
                    if (IsSelected && (progressProductUpdate_Status == "Success" &&
                        (!showAvScan || progressAVUpdate_Status == "Success") &&
                        (!_showQuickScan || progressQuickScan_Status == "Success") &&
                        (!_showQuickScan || lblDetectedCount_Text == "0")))
                    {
                        Task.Run(() =>
                        {
                            // Waits 10 seconds after a quick scan, otherwise 2 seconds, then
                            // checks selection and success again so a page that was left or a
                            // status that changed in the meantime stops the navigation.
                            Thread.Sleep(_showQuickScan ? 10000 : 2000);
                            if (IsSelected && (progressProductUpdate_Status == "Success" &&
                                                (!showAvScan || progressAVUpdate_Status == "Success") &&
                                                (!_showQuickScan || progressQuickScan_Status == "Success")))
                                ViewNavigation.MainWindow.vmHomePage.Show();
                        });
                    }
                }

                // Signals completion on the normal path as well; the delayed navigation task is
                // not waited for.
                _updateComplete.Set();
            });
        }


        /// <summary>
        /// Handles quick scan events: pause notices from another scan, progress and status updates,
        /// counts, and the choice of which quick scan panel to show.
        /// </summary>
        private void _avQuickScanClient_ScanEventReported(ScanEvent scanEvent)
        {
            // Logging failures are swallowed so a problem while logging cannot stop the UI update
            // below.
            try
            {
                if (scanEvent.Result == ScanResult.Failure)
                    Jalvivik.Common.Logger.Instance.Error($"_avQuickScanClient_ScanEventReported - status:{scanEvent.Status}, message:{scanEvent.Message}, progress:{_avQuickScanClient.CurrentPercentage}");
            }
            catch { }

            // An another-scan message only changes the UI when its paused flag is true; in every
            // case the handler returns here without touching the other panels.
            if (scanEvent.MessageType == BaseScanClient.MSG_TYPE_ANOTHER_SCAN)
            {
                if ((bool)scanEvent.Data[BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED])
                {
                    // Suspended is true only when the data dictionary holds the suspended key set
                    // to true, which chooses the suspended wording over the paused wording.
                    var suspended = scanEvent.Data != null && scanEvent.Data.ContainsKey(BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED) && (bool)scanEvent.Data[BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED];

                    progressQuickScan_Status = "Paused";
                    pnlQuickScanText_Visible = false;
                    pnlQuickScanRunning_Visible = false;
                    pnlQuickScanCompletedDetected_Visible = false;
                    pnlQuickScanPaused_Visible = true;
                    if (suspended)
                    {
                        lblQuickScanPaused_Text = Resx("JID_MC_MSG_UPDATE_SCAN_SUSPENDED");
                    }
                    else
                    {
                        lblQuickScanPaused_Text = Resx("JID_MC_MSG_UPDATE_SCAN_PAUSED");
                    }
                }
                return;
            }

            // Data and Status events update the status and percentage; other event types skip this
            // block but still reach the panel reset below.
            if (scanEvent.EventType == ScanEventType.Data || scanEvent.EventType == ScanEventType.Status)
            {
                if (scanEvent.EventType == ScanEventType.Status)
                {
                    tooltipQuickScan_Visible = scanEvent.Status == ScanStatus.Running;
                }

                // A Paused status shows the paused panel exactly as an another-scan pause does and
                // returns before the panels are reset.
                if (scanEvent.Status == ScanStatus.Paused)
                {
                    var suspended = scanEvent.Data != null && scanEvent.Data.ContainsKey(BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED) && (bool)scanEvent.Data[BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED];

                    progressQuickScan_Status = "Paused";
                    pnlQuickScanText_Visible = false;
                    pnlQuickScanRunning_Visible = false;
                    pnlQuickScanCompletedDetected_Visible = false;
                    pnlQuickScanPaused_Visible = true;
                    if (suspended)
                    {
                        lblQuickScanPaused_Text = Resx("JID_MC_MSG_UPDATE_SCAN_SUSPENDED");
                    }
                    else
                    {
                        lblQuickScanPaused_Text = Resx("JID_MC_MSG_UPDATE_SCAN_PAUSED");
                    }
                    return;
                }

                // Status comes from the client's current state rather than the event, and the
                // client's percentage is passed so a Running scan at 0% reads as "Pending".
                progressQuickScan_Status = GetMyStatusFrom(_avQuickScanClient.CurrentScanStatus, _avQuickScanClient.CurrentScanResult, _avQuickScanClient.CurrentPercentage);
                if (scanEvent.ScanPercentage.HasValue)
                {
                    progressQuickScan_Percentage = scanEvent.ScanPercentage.Value;
                    // A 0% report sets the bar to zero but keeps the previous percentage text.
                    if (scanEvent.ScanPercentage > 0)
                        progressQuickScan_Text = $"{scanEvent.ScanPercentage.GetValueOrDefault()}%";
                }
            }

            // All four panels are hidden first so that the branches below leave at most one
            // visible.
            pnlQuickScanText_Visible = false;
            pnlQuickScanRunning_Visible = false;
            pnlQuickScanCompletedDetected_Visible = false;
            pnlQuickScanPaused_Visible = false;

            if (scanEvent.EventType == ScanEventType.Data)
            {
                // scan stats
                if (scanEvent.ItemsScanned != null)
                    lblScannedCount_Text = scanEvent.ItemsScanned.ToString();

                // Counts change only on Data events and only for fields the event actually
                // carries; null fields keep the previous count.
                if (scanEvent.ItemsDetected != null)
                    lblDetectedCount_Text = scanEvent.ItemsDetected.ToString();
            }


            // status text
            if (_avQuickScanClient.CurrentScanStatus == ScanStatus.Running)
            {
                // A running scan shows the running panel, regardless of result or detections.
                pnlQuickScanRunning_Visible = true;
            }
            else if (_avQuickScanClient.CurrentScanResult == ScanResult.Success && (scanEvent.ItemsDetected ?? 0) > 0)
            {
                // A successful scan whose event reports one or more detections shows the
                // detections panel; example: ItemsDetected 3 shows "3", while null counts as 0 and
                // falls through to the text panel.
                pnlQuickScanCompletedDetected_Visible = true;
                lblDetectedCount_Text = scanEvent.ItemsDetected?.ToString() ?? "0";
            }
            else
            {
                // Any other state shows the text panel, replacing its text only when the event
                // carries a non-empty message.
                pnlQuickScanText_Visible = true;
                if (!string.IsNullOrEmpty(scanEvent.Message))
                    txtQuickScan_Text = scanEvent.Message;
            }

            // Marks the quick scan done on a successful Status event, which keeps later
            // StartUpdate runs from starting it again.
            if (scanEvent.EventType == ScanEventType.Status && _avQuickScanClient.CurrentScanResult == ScanResult.Success)
                _quickScanComplete = true;
        }

        /// <summary>
        /// Maps AV signature update events onto the AV row: status, message text, percentage, and a
        /// fallback error message on failure.
        /// </summary>
        private void _avupdateclient_ScanEventReported(ScanEvent scanEvent)
        {
            //"AVUpdate_ProgressHandler"

            if (scanEvent.EventType != ScanEventType.Status && scanEvent.EventType != ScanEventType.Data)
                return; // not update events

            try
            {
                // Logs completed failures from Status events and any aborted result, whatever the
                // event type.
                if ((scanEvent.EventType == ScanEventType.Status && scanEvent.Result == ScanResult.Failure) || scanEvent.Result == ScanResult.Aborted)
                    Jalvivik.Common.Logger.Instance.Error($"AVUpdate_ProgressHandler - status:{scanEvent.Result}, message:{scanEvent.Message}, progress:{scanEvent.ScanPercentage}");
            }
            catch { }

            // No percentage is passed, so a Running event becomes "Working" or "WorkingSmall" here
            // and is only switched to seeking by the zero-percent check below.
            progressAVUpdate_Status = GetMyStatusFrom(scanEvent.Status, scanEvent.Result);
            // The message is copied even when empty or null, replacing the pending label.
            txtAVUpdate_Text = scanEvent.Message;

            if (scanEvent.Status == ScanStatus.Running && scanEvent.ScanPercentage.HasValue)
            {

                // Example: Running at 0% shows "Seeking", or "SeekingSmall" in the combined
                // layout; at 45% the status stays "Working" and the text becomes " 45%".
                if (scanEvent.ScanPercentage == 0)
                {
                    progressAVUpdate_Status = pnlUpdateWithScan_Visible ? "SeekingSmall" : "Seeking";
                }

                progressAVUpdate_Percentage = scanEvent.ScanPercentage.Value;
                progressAVUpdate_Text = $" {scanEvent.ScanPercentage}%";
            }

            if (scanEvent.Status == ScanStatus.Completed && scanEvent.Result == ScanResult.Failure)
            {
                // A failed completion with no message shows the generic localized failure text
                // instead of an empty label.
                txtAVUpdate_Text = string.IsNullOrEmpty(scanEvent.Message) ? Resx("JID_MCD_ERROR_SETTINGS_UPDATE_FAILED") : scanEvent.Message;
            }
        }

        /// <summary>
        /// Maps product update events onto the product row in the same way as the AV handler, and
        /// also brings the main window forward and shows extra info once the update completes.
        /// </summary>
        private void _productupdateclient_ScanEventReported(ScanEvent scanEvent)
        {
            // "ProductUpdate_ProgressHandler"

            if (scanEvent.EventType != ScanEventType.Status && scanEvent.EventType != ScanEventType.Data)
                return; // not update events

            try
            {
                // Same logging rule as the AV handler: completed failures from Status events and
                // any aborted result.
                if ((scanEvent.EventType == ScanEventType.Status && scanEvent.Result == ScanResult.Failure) || scanEvent.Result == ScanResult.Aborted)
                    Jalvivik.Common.Logger.Instance.Error($"ProductUpdate_ProgressHandler - status:{scanEvent.Result}, message:{scanEvent.Message}, progress:{scanEvent.ScanPercentage}");
            }
            catch { }

            progressProductUpdate_Status = GetMyStatusFrom(scanEvent.Status, scanEvent.Result);
            txtProductUpdate_Text = scanEvent.Message;

            if (scanEvent.Status == ScanStatus.Running && scanEvent.ScanPercentage.HasValue)
            {

                if (scanEvent.ScanPercentage == 0)
                {
                    // Same zero-percent rule as the AV handler, choosing the small variant in the
                    // combined layout.
                    progressProductUpdate_Status = pnlUpdateWithScan_Visible ? "SeekingSmall" : "Seeking";
                }

                progressProductUpdate_Percentage = scanEvent.ScanPercentage.Value;
                progressProductUpdate_Text = $" {scanEvent.ScanPercentage}%";
            }

            // reopen main window after completed update (which will take longer than the sig updates)
            if (scanEvent.Status == ScanStatus.Completed)
            {
                (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
            }

            // The info text is replaced only when a Completed event's data holds a non-empty
            // tooltip string, so earlier info survives events without one.
            if (scanEvent.Status == ScanStatus.Completed && scanEvent.Data != null && scanEvent.Data.ContainsKey(UpdateScanClient.DATAKEY_TOOLTIP) && !string.IsNullOrEmpty((string)scanEvent.Data[UpdateScanClient.DATAKEY_TOOLTIP]))
            {
                lblProductUpdate_Info = (string)scanEvent.Data[UpdateScanClient.DATAKEY_TOOLTIP];
            }
        }

        /// <summary>
        /// Turns a scan status and result into the strings the view binds to; the optional
        /// percentage only affects the Running case.
        /// </summary>
        private string GetMyStatusFrom(ScanStatus status, ScanResult result, int? percentage = null)
        {
            //"Pending" Pending (empty)
            //"WorkingSmall"
            //"Working"
            //"Success"
            //"Failure"

            switch (status)
            {
                // Unknown, Pending, Aborting, Paused and any unlisted status all map to "Pending".
                case ScanStatus.Unknown:
                    return "Pending";
                case ScanStatus.Pending:
                    return "Pending";
                case ScanStatus.Running:
                    // Example: Running with percentage 0 gives "Pending"; with percentage null or
                    // 30 it gives "Working", or "WorkingSmall" when the combined panel is visible.
                    if (percentage != null && percentage.Value == 0)
                        return "Pending";
                    return pnlUpdateWithScan_Visible ? "WorkingSmall" : "Working";
                case ScanStatus.Aborting:
                    return "Pending";
                case ScanStatus.Paused:
                    return "Pending";
                case ScanStatus.Completed:
                    // Only a Completed status yields a final string: "Success" for a successful
                    // result, "Failure" for any other result, including Aborted.
                    if (result == ScanResult.Success)
                        return "Success";
                    else
                        return "Failure";
                default:
                    return "Pending";
            }
        }

        internal void UpdateRetryCommand()
        {
            // Delegates to the inherited Refresh; this class's own PrepareToRefresh restarts the
            // update with the last stored mode.
            Refresh();
        }

        /// <summary>
        /// Opens the update history panel found through the settings page's updates tab.
        /// </summary>
        internal void UpdateHistoryCommand()
        {
            (ViewNavigation.MainWindow.vmSettingsPage.NVM as SettingsPageVM).vmUpdatesTab.vmUpdateHistoryPanel.Show(true, null);
        }

        internal void UpdateInfo(string url)
        {
            // The URL is handed unchanged to InteractivityVM.Instance.PerformAction.
            InteractivityVM.Instance.PerformAction(url);
        }

        internal void ViewReport()
        {
            // Needs the current quick scan client for its channel id, so nothing happens after
            // PrepareToHide clears it or when no quick scan ran.
            if (_avQuickScanClient != null)
            {
                (ViewNavigation.MainWindow.vmSecurityPage.NVM as Security.SecurityPageVM).vmHistoryPage.ShowExt(new string[] { "dummy", _avQuickScanClient.ScanChannelId, FeatureType.AntiVirusFeature.ToString() }.ToJsonDocument());
            }
        }

        internal void QuickScanResume()
        {
            // Does nothing when no quick scan client exists; the paused panel is replaced once the
            // client reports its next event.
            _avQuickScanClient?.ResumeScan();
        }
    }
}
