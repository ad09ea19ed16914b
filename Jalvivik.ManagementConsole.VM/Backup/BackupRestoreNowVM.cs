/*
 * Drives the restore-progress screen. StartRestore stores the chosen items and output path, resets
 * every bound label and panel through InitializeUI, and runs a BackgroundWorker. The worker builds
 * a RestoreScanClient, subscribes to its events and then calls PerformScan. Each reported event is
 * routed by type into property setters that notify the view: status events map to a progress state
 * string and a localized status label, and data events fill in counts, size and percentage. If
 * StartRestore is called while a run is still busy, the old client stops listening and a retry
 * flag makes the completion handler start the worker again with the newest items. An exception
 * from the worker ends in a failure state that shows its message.
 */
using Microsoft.Win32;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.Net.Scanners;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.Restore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Jalvivik.ManagementConsole.VM.Backup
{
    /// <summary>
    /// Every property below raises NotifyPropertyChanged only when the new value differs from the
    /// stored one, so assigning the same value again causes no view refresh.
    /// </summary>
    public class BackupRestoreNowVM : BaseVM
    {
        private string _lblStatus_Text;
        public string lblStatus_Text
        {
            get { return _lblStatus_Text; }
            set
            {
                // Strings are compared by value, so setting "0" over an existing "0" raises no
                // notification.
                if (value != _lblStatus_Text)
                {
                    _lblStatus_Text = value;
                    NotifyPropertyChanged("lblStatus_Text");
                }
            }
        }

        private string _lblPath_Text;
        public string lblPath_Text
        {
            get { return _lblPath_Text; }
            set
            {
                if (value != _lblPath_Text)
                {
                    _lblPath_Text = value;
                    NotifyPropertyChanged("lblPath_Text");
                }
            }
        }

        private string _lblFilesScanned_Text;
        public string lblFilesScanned_Text
        {
            get { return _lblFilesScanned_Text; }
            set
            {
                if (value != _lblFilesScanned_Text)
                {
                    _lblFilesScanned_Text = value;
                    NotifyPropertyChanged("lblFilesScanned_Text");
                }
            }
        }

        private string _lblTimeElapsed_Text;
        public string lblTimeElapsed_Text
        {
            get { return _lblTimeElapsed_Text; }
            set
            {
                if (value != _lblTimeElapsed_Text)
                {
                    _lblTimeElapsed_Text = value;
                    NotifyPropertyChanged("lblTimeElapsed_Text");
                }
            }
        }

        private string _lblThreatsDetected_Text;
        /// <summary>
        /// The backing field and the property have different names, but the notification uses the
        /// property name because bindings listen by property name.
        /// </summary>
        public string lblThreatsDetectedCount_Text
        {
            get { return _lblThreatsDetected_Text; }
            set
            {
                if (value != _lblThreatsDetected_Text)
                {
                    _lblThreatsDetected_Text = value;
                    NotifyPropertyChanged("lblThreatsDetectedCount_Text");
                }
            }
        }

        /// <summary>
        /// Starts as "Pending", which is what GetMyStatusFrom also returns for unknown and pending
        /// states; InitializeUI switches it to "Seeking" when a run starts.
        /// </summary>
        private string _progress_status = "Pending";
        public string progress_status
        {
            get { return _progress_status; }
            set
            {
                if (value != _progress_status)
                {
                    _progress_status = value;
                    NotifyPropertyChanged("progress_status");
                }
            }
        }
        
        /// <summary>
        /// Stays empty until a data event reports a percentage above zero; for example, 42 becomes
        /// "42%".
        /// </summary>
        private string _progress_text;
        public string progress_text
        {
            get { return _progress_text; }
            set
            {
                if (value != _progress_text)
                {
                    _progress_text = value;
                    NotifyPropertyChanged("progress_text");
                }
            }
        }

        /// <summary>
        /// Set from the client's CurrentPercentage on status events and from ScanPercentage on data
        /// events.
        /// </summary>
        private int _progress_percentage;
        public int progress_percentage
        {
            get { return _progress_percentage; }
            set
            {
                if (value != _progress_percentage)
                {
                    _progress_percentage = value;
                    NotifyPropertyChanged("progress_percentage");
                }
            }
        }

        private bool _panelScanningItem_Visisble;
        public bool panelScanningItem_Visisble
        {
            get { return _panelScanningItem_Visisble; }
            set
            {
                if (value != _panelScanningItem_Visisble)
                {
                    _panelScanningItem_Visisble = value;
                    NotifyPropertyChanged("panelScanningItem_Visisble");
                }
            }
        }
        private bool _lblThreatsDetectedCount_Visible;
        public bool lblThreatsDetectedCount_Visible
        {
            get { return _lblThreatsDetectedCount_Visible; }
            set
            {
                if (value != _lblThreatsDetectedCount_Visible)
                {
                    _lblThreatsDetectedCount_Visible = value;
                    NotifyPropertyChanged("lblThreatsDetectedCount_Visible");
                }
            }
        }

        private bool _lblThreatsDetectedZeroCount_Visible;
        public bool lblThreatsDetectedZeroCount_Visible
        {
            get { return _lblThreatsDetectedZeroCount_Visible; }
            set
            {
                if (value != _lblThreatsDetectedZeroCount_Visible)
                {
                    _lblThreatsDetectedZeroCount_Visible = value;
                    NotifyPropertyChanged("lblThreatsDetectedZeroCount_Visible");
                }
            }
        }

        private bool _btnPause_Visible;
        public bool btnPause_Visible
        {
            get { return _btnPause_Visible; }
            set
            {
                if (value != _btnPause_Visible)
                {
                    _btnPause_Visible = value;
                    NotifyPropertyChanged("btnPause_Visible");
                }
            }
        }

        private bool _btnResume_Visible;
        public bool btnResume_Visible
        {
            get { return _btnResume_Visible; }
            set
            {
                if (value != _btnResume_Visible)
                {
                    _btnResume_Visible = value;
                    NotifyPropertyChanged("btnResume_Visible");
                }
            }
        }

        private bool _chkRebootWhenComplete_Checked;
        public bool chkRebootWhenComplete_Checked
        {
            get { return _chkRebootWhenComplete_Checked; }
            set
            {
                if (value != _chkRebootWhenComplete_Checked)
                {
                    _chkRebootWhenComplete_Checked = value;
                    NotifyPropertyChanged("chkRebootWhenComplete_Checked");
                }
            }
        }

        private bool _pnlScanResultRebot_Visible;
        public bool pnlScanResultRebot_Visible
        {
            get { return _pnlScanResultRebot_Visible; }
            set
            {
                if (value != _pnlScanResultRebot_Visible)
                {
                    _pnlScanResultRebot_Visible = value;
                    NotifyPropertyChanged("pnlScanResultRebot_Visible");
                }
            }
        }

        private bool _pnlScanControls_Visible;
        public bool pnlScanControls_Visible
        {
            get { return _pnlScanControls_Visible; }
            set
            {
                if (value != _pnlScanControls_Visible)
                {
                    _pnlScanControls_Visible = value;
                    NotifyPropertyChanged("pnlScanControls_Visible");
                }
            }
        }
        private bool _pnlBackFromScanControls_Visible;
        public bool pnlBackFromScanControls_Visible
        {
            get { return _pnlBackFromScanControls_Visible; }
            set
            {
                if (value != _pnlBackFromScanControls_Visible)
                {
                    _pnlBackFromScanControls_Visible = value;
                    NotifyPropertyChanged("pnlBackFromScanControls_Visible");
                }
            }
        }

        private string _lblPercentageComplete_Text;
        public string lblPercentageComplete_Text
        {
            get { return _lblPercentageComplete_Text; }
            set
            {
                if (value != _lblPercentageComplete_Text)
                {
                    _lblPercentageComplete_Text = value;
                    NotifyPropertyChanged("lblPercentageComplete_Text");
                }
            }
        }

        private bool _lblPercentageComplete_Visible;
        public bool lblPercentageComplete_Visible
        {
            get { return _lblPercentageComplete_Visible; }
            set
            {
                if (value != _lblPercentageComplete_Visible)
                {
                    _lblPercentageComplete_Visible = value;
                    NotifyPropertyChanged("lblPercentageComplete_Visible");
                }
            }
        }

        private bool _pnlScanPage_Visible;
        public bool pnlScanPage_Visible
        {
            get { return _pnlScanPage_Visible; }
            set
            {
                if (value != _pnlScanPage_Visible)
                {
                    _pnlScanPage_Visible = value;
                    NotifyPropertyChanged("pnlScanPage_Visible");
                }
            }
        }
        private bool _pnlScanPageReport_Visible;
        public bool pnlScanPageReport_Visible
        {
            get { return _pnlScanPageReport_Visible; }
            set
            {
                if (value != _pnlScanPageReport_Visible)
                {
                    _pnlScanPageReport_Visible = value;
                    NotifyPropertyChanged("pnlScanPageReport_Visible");
                }
            }
        }

        private bool _btnReport_Visible;
        public bool btnReport_Visible
        {
            get { return _btnReport_Visible; }
            set
            {
                if (value != _btnReport_Visible)
                {
                    _btnReport_Visible = value;
                    NotifyPropertyChanged("btnReport_Visible");
                }
            }
        }

        private bool _lblResultThreatsDetected_Visible;
        public bool lblResultThreatsDetected_Visible
        {
            get { return _lblResultThreatsDetected_Visible; }
            set
            {
                if (value != _lblResultThreatsDetected_Visible)
                {
                    _lblResultThreatsDetected_Visible = value;
                    NotifyPropertyChanged("lblResultThreatsDetected_Visible");
                }
            }
        }

        private bool _lblResultThreatsDetectedZeroCount_Visible;
        public bool lblResultThreatsDetectedZeroCount_Visible
        {
            get { return _lblResultThreatsDetectedZeroCount_Visible; }
            set
            {
                if (value != _lblResultThreatsDetectedZeroCount_Visible)
                {
                    _lblResultThreatsDetectedZeroCount_Visible = value;
                    NotifyPropertyChanged("lblResultThreatsDetectedZeroCount_Visible");
                }
            }
        }
        /// <summary>
        /// Holds the text of an "another scan" message; it is hidden again when a Completed status
        /// arrives or a new run starts.
        /// </summary>
        private string _lblExtraErrorMessage_Text;
        public string lblExtraErrorMessage_Text
        {
            get { return _lblExtraErrorMessage_Text; }
            set
            {
                if (value != _lblExtraErrorMessage_Text)
                {
                    _lblExtraErrorMessage_Text = value;
                    NotifyPropertyChanged("lblExtraErrorMessage_Text");
                }
            }
        }
        private bool _lblExtraErrorMessage_Visible;
        public bool lblExtraErrorMessage_Visible
        {
            get { return _lblExtraErrorMessage_Visible; }
            set
            {
                if (value != _lblExtraErrorMessage_Visible)
                {
                    _lblExtraErrorMessage_Visible = value;
                    NotifyPropertyChanged("lblExtraErrorMessage_Visible");
                }
            }
        }

        /// <summary>
        /// Formatted by DirectoryHelper.BytesToUnitDescription from each data event; InitializeUI
        /// resets it to "0 Bytes".
        /// </summary>
        private string _lblSizeBackedUp_Text;
        public string lblSizeBackedUp_Text
        {
            get { return _lblSizeBackedUp_Text; }
            set
            {
                if (value != _lblSizeBackedUp_Text)
                {
                    _lblSizeBackedUp_Text = value;
                    NotifyPropertyChanged("lblSizeBackedUp_Text");
                }
            }
        }
        /// <summary>
        /// Becomes true only when a status event carries a Success result, because only then is
        /// there output to browse at _outputPath.
        /// </summary>
        private bool _btnBrowseRestoredFiles_Visibile;
        public bool btnBrowseRestoredFiles_Visibile
        {
            get { return _btnBrowseRestoredFiles_Visibile; }
            set
            {
                if (value != _btnBrowseRestoredFiles_Visibile)
                {
                    _btnBrowseRestoredFiles_Visibile = value;
                    NotifyPropertyChanged("btnBrowseRestoredFiles_Visibile");
                }
            }
        }

        /// <summary>
        /// Shown together with lblPath_Text, which then holds the error or backup message rather
        /// than a file path.
        /// </summary>
        private bool _pnlErrorMessage_Visible;
        public bool pnlErrorMessage_Visible
        {
            get { return _pnlErrorMessage_Visible; }
            set
            {
                if (value != _pnlErrorMessage_Visible)
                {
                    _pnlErrorMessage_Visible = value;
                    NotifyPropertyChanged("pnlErrorMessage_Visible");
                }
            }
        }


        /// <summary>
        /// The view binds to these commands; the constructor creates them.
        /// </summary>
        public System.Windows.Input.ICommand btnCancel_Click { get; set; }
        public System.Windows.Input.ICommand btnBackFromBackup_Click { get; set; }
        public System.Windows.Input.ICommand btnBrowseRestoredFiles_Click { get; set; }

        /// <summary>
        /// A single worker is reused for every run, so a new run requested while it is busy must
        /// wait for completion; that is what _retry does.
        /// </summary>
        private readonly System.ComponentModel.BackgroundWorker BackupWorker;
        /// <summary>
        /// Replaced by each DoWork call and null until the first run; CancelScanCanExecute and
        /// PrepareToHide check for that null.
        /// </summary>
        private RestoreScanClient _backupClient;
        /// <summary>
        /// Set by StartRestore when the worker is busy and cleared after one restart in
        /// RunWorkerCompleted.
        /// </summary>
        private bool _retry;
        private readonly Timer _timer;
        /// <summary>
        /// Only OnTimedEvent increments this counter; nothing shown resets it between runs.
        /// </summary>
        private long _secondsSinceScan;
        /// <summary>
        /// DoWork reads these two fields when it runs rather than when it is queued, so a retried
        /// run uses the values from the latest StartRestore call.
        /// </summary>
        private List<RestoreItemModel> _restoreItems;
        private string _outputPath;
        /// <summary>
        /// Configures the timer to tick every 1000 ms, but does not start it here. Also wires the
        /// three commands and the worker's DoWork and completion handlers.
        /// </summary>
        public BackupRestoreNowVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _timer = new Timer();
            _timer.Elapsed += OnTimedEvent;
            _timer.Interval = 1000;

            btnCancel_Click = new RelayCommand(CancelScan, CancelScanCanExecute);
            btnBackFromBackup_Click = new RelayCommand(BackFromBackup);
            btnBrowseRestoredFiles_Click = new RelayCommand(BrowseRestoredFilesExecute) ;
            BackupWorker = new System.ComponentModel.BackgroundWorker();
            BackupWorker.DoWork += this.BackupWorker_DoWork;
            BackupWorker.RunWorkerCompleted += this.BackupWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Cancel is allowed only after a client exists and while it is not already aborting, so
        /// one abort request cannot be sent twice from the button.
        /// </summary>
        private bool CancelScanCanExecute()
        {
            return _backupClient != null && _backupClient.CurrentScanStatus != ScanStatus.Aborting;
        }


        private void BrowseRestoredFilesExecute()
        {
            InteractivityVM.Instance.PerformAction(_outputPath);
        }
        private void CancelScan()
        {
            // AbortScan runs on a separate task so the UI thread does not wait for the client
            // while it aborts.
            var task = new System.Threading.Tasks.Task(() =>
            {
                _backupClient.AbortScan();
            });
            task.Start();
        }

        /// <summary>
        /// Returns to the overview of the backup page that hosts this screen.
        /// </summary>
        private void BackFromBackup()
        {
            var hostVM = ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM;
            hostVM.vmOverview.Show(true, null);
        }

        /// <summary>
        /// Stopping listening keeps events from a run that continues in the background from
        /// updating a hidden screen. Before any run has created a client there is nothing to stop.
        /// </summary>
        public override void PrepareToHide()
        {
            _backupClient?.StopListening();
            _timer.Stop();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread. Each tick adds one second, so after
        /// 3725 ticks the label reads "1:02:05".
        /// </summary>
        protected virtual void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            _secondsSinceScan++;
            lblTimeElapsed_Text = GetTimeDisplay(this._secondsSinceScan);
        }

        private void BackupWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // check the retry flag, we must retry the scan with a different command
            if (_retry)
            {
                // Runs DoWork again with the items and path from the most recent StartRestore
                // call, which creates a new client; the flag is cleared so only one restart
                // happens.
                BackupWorker.RunWorkerAsync();
                _retry = false;
            }
            else if (e.Error != null)
            {
                // A failure in logging is swallowed so the failure state below is still shown.
                try
                {
                    Common.Logger.Instance.Error($"Restore.BackupWorker_RunWorkerCompleted - error:{e.Error}", false);
                }
                catch
                {

                }
                // Switches to the failure layout: failed status text, the exception message in the
                // path label, the error panel, and back controls in place of the scan controls. A
                // run that ends without an error changes nothing here, because its final state
                // comes from the client's status events.
                progress_status = "Failure";
                lblStatus_Text = BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_FAILED");
                lblPath_Text = e.Error.Message;
                pnlErrorMessage_Visible = true;
                panelScanningItem_Visisble = false;
                pnlScanControls_Visible = false;
                pnlBackFromScanControls_Visible = true;
            }
        }

        private void BackupWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Select is deferred, so each RestoreItemModel is mapped to a RestoreItem (with
            // SelectedFileVersion becoming FileVersion) only when RestoreScanClient enumerates the
            // sequence.
            var items = _restoreItems.Select(i => new ObjectModule.Restore.RestoreItem { Path = i.Path, IsFolder = i.IsFolder, FileVersion = i.SelectedFileVersion });
            _backupClient = new RestoreScanClient(items, _outputPath);
            // The handler is attached before PerformScan so that no event from this run is missed.
            _backupClient.ScanEventReported += _backupClient_ScanEventReported;
            // The worker completes, and RunWorkerCompleted runs, when PerformScan returns; if it
            // throws, the exception arrives there as e.Error.
            _backupClient.PerformScan();
        }

        /// <summary>
        /// Each branch below tests the same EventType field, so any one event updates only the
        /// Message, Status, Data or Timer part of the UI.
        /// </summary>
        private void _backupClient_ScanEventReported(ScanEvent scanEvent)
        {
            // Failures and aborts are logged inside a try so that a logger exception cannot
            // prevent the UI updates that follow.
            try
            {
                if (scanEvent.EventType == ScanEventType.Status)
                {
                    if (scanEvent.Result == ScanResult.Failure || scanEvent.Result == ScanResult.Aborted)
                    {
                        Common.Logger.Instance.Error($"Restore.Backup_ProgressHandler - status:{scanEvent.Result}, message:{scanEvent.Message}, progress:{_backupClient.CurrentPercentage}", false);
                    }
                }
            }
            catch
            {

            }

            if (scanEvent.EventType == ScanEventType.Message)
            {
                // this "backup" message type can be sent while the system is already running a backup. we show the message on status text.
                if (scanEvent.MessageType == BackupScanClient.MSG_TYPE_BACKUP_TEXT)
                {
                    // The message goes into the path label and the error panel is made visible to
                    // show it.
                    lblPath_Text = scanEvent.Message;
                    pnlErrorMessage_Visible = true;
                }

                // this "another_scan" message type can be sent while something else performed the scan. the message contains details about the event
                if (scanEvent.MessageType == BaseScanClient.MSG_TYPE_ANOTHER_SCAN)
                {
                    // Scan controls are shown together with the extra message so the user can
                    // still act while another run holds the scan.
                    pnlScanControls_Visible = true;
                    lblExtraErrorMessage_Visible = true;
                    lblExtraErrorMessage_Text = scanEvent.Message;
                }
                if (scanEvent.MessageType == BaseScanClient.MSG_TYPE_ACTIVATE)
                {
                    // let's bring the window to the fore
                    var winVM = ViewNavigation.MainWindow.NVM as MainWindowVM;
                    winVM.Activate();
                }
            }
            if (scanEvent.EventType == ScanEventType.Status)
            {

                // With status Running, a CurrentPercentage of 0 gives "WorkingNoProgress" and 35
                // gives "Working"; Completed with Aborted gives "Warning".
                progress_status = GetMyStatusFrom(scanEvent.Status, scanEvent.Result, _backupClient.CurrentPercentage);
                progress_percentage = _backupClient.CurrentPercentage;
                lblStatus_Text = MessageFromStatus(scanEvent.Status, scanEvent.Result);

                // Running shows the item panel and scan controls and hides the back controls.
                if (scanEvent.Status == ScanStatus.Running)
                {
                    panelScanningItem_Visisble = true;
                    pnlScanControls_Visible = true;
                    pnlBackFromScanControls_Visible = false;
                }
                // For a Failure or Aborted result, the event message replaces the path label and
                // the error panel opens.
                if (scanEvent.Result == ScanResult.Failure || scanEvent.Result == ScanResult.Aborted)
                {
                    lblPath_Text = scanEvent.Message;
                    pnlErrorMessage_Visible = true;
                }
                // Success hides the item panel and reveals the browse button. A Completed event
                // with Success also passes the next check, which swaps in the back controls.
                if (scanEvent.Result == ScanResult.Success)
                {
                    panelScanningItem_Visisble = false;
                    btnBrowseRestoredFiles_Visibile = true;
                }
                // Any Completed status hides the extra message and replaces the scan controls with
                // the back controls, whatever the result.
                if (scanEvent.Status == ScanStatus.Completed)
                {

                    lblExtraErrorMessage_Visible = false;
                    pnlScanControls_Visible = false;
                    pnlBackFromScanControls_Visible = true;
                }
            }
            if (scanEvent.EventType == ScanEventType.Data)
            {
                progress_status = GetMyStatusFrom(scanEvent.Status, scanEvent.Result, _backupClient.CurrentPercentage);
                // Data must be a Dictionary<string, Object>. The size entry must be a boxed long,
                // because unboxing to long requires that exact type.
                lblFilesScanned_Text = ((Dictionary<string, Object>)scanEvent.Data)[RestoreScanClient.DATAKEY_RESTORE_COMPLETED_FILES].ToString();
                lblSizeBackedUp_Text = DirectoryHelper.BytesToUnitDescription((long)((Dictionary<string, Object>)scanEvent.Data)[RestoreScanClient.DATAKEY_RESTORE_COMPLETED_SIZE], true);
                // ScanPercentage must have a value on data events, because reading Value on an
                // empty nullable throws.
                progress_percentage = scanEvent.ScanPercentage.Value;
                // A zero percentage leaves progress_text unchanged, which is empty after
                // InitializeUI; 57 gives "57%".
                if(scanEvent.ScanPercentage.Value > 0)
                {
                    progress_text = scanEvent.ScanPercentage.Value.ToString()+"%";
                }
                // During a run, the event message fills the path label, which shows the item
                // currently being processed.
                lblPath_Text = scanEvent.Message;
            }
            if (scanEvent.EventType == ScanEventType.Timer)
            {
                // Elapsed time reported by the client is written straight to the label and does
                // not touch _secondsSinceScan.
                lblTimeElapsed_Text = GetTimeDisplay(scanEvent.TimeElapsedInSeconds.Value);
            }
        }
        /// <summary>
        /// Maps the client's status and result to the progress state string the view binds to.
        /// Aborting returns the current progress_status, so the indicator keeps its last state
        /// while the abort runs.
        /// </summary>
        private string GetMyStatusFrom(ScanStatus status, ScanResult result, int percentage)
        {
            switch (status)
            {
                case ScanStatus.Unknown:
                    return "Pending";
                case ScanStatus.Pending:
                    return "Pending";
                case ScanStatus.Running:
                    if (percentage <= 0) return "WorkingNoProgress";
                    else return "Working";
                case ScanStatus.Paused:
                    return "Pending";
                case ScanStatus.Aborting:
                    return progress_status;
                case ScanStatus.Completed:
                    if (result == ScanResult.Success) return "Success";
                    if (result == ScanResult.Aborted) return "Warning";
                    // A Completed status with an Unknown or Failure result falls through to
                    // "Failure".
                    return "Failure";

                default:
                    return "Pending";
            }
        }
        /// <summary>
        /// Chooses the localized status label. Paused gives an empty string, and a Completed status
        /// with an Unknown or unlisted result is shown as failed.
        /// </summary>
        private string MessageFromStatus(ScanStatus status, ScanResult result)
        {
            switch (status)
            {
                case ScanStatus.Unknown:
                    return BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_INITIALIZING");
                case ScanStatus.Pending:
                    return BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_INITIALIZING");
                case ScanStatus.Running:
                    return BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_RUNNING");
                case ScanStatus.Paused:
                    return string.Empty;
                case ScanStatus.Aborting:
                    return BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_ABORTING");
                case ScanStatus.Completed:
                    switch (result)
                    {
                        case ScanResult.Unknown:
                            return BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_FAILED");
                        case ScanResult.Success:
                            return BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_COMPLETE");
                        case ScanResult.Failure:
                            return BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_FAILED");
                        case ScanResult.Aborted:
                            return BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_ABORTED");
                        default:
                            return BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_FAILED");
                    }
                default:
                    return BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_INITIALIZING");
            }
        }

        /// <summary>
        /// Must be called to start a run. If it is called again while the worker is busy, the old
        /// client stops listening so its events stop changing the screen, and the new run starts
        /// from RunWorkerCompleted. Several calls during one busy period still lead to a single
        /// retry, using the last items and path.
        /// </summary>
        public void StartRestore(List<RestoreItemModel> restoreItems, string outputPath)
        {
            _restoreItems = restoreItems;
            _outputPath = outputPath;
            // The UI is reset before the worker starts, so events from the new client never land
            // on values left over from the previous run.
            InitializeUI();

            if (BackupWorker.IsBusy)
            {
                _backupClient?.StopListening();
                _retry = true;
            }
            else
            {
                BackupWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Puts every bound value into its start-of-run state. "Seeking" is a starting progress
        /// state that GetMyStatusFrom never returns, so it holds only until the first status or
        /// data event.
        /// </summary>
        private void InitializeUI()
        {
            this.lblStatus_Text = BaseVM.Resx("JID_MCD_LABEL_RESTORE_STATUS_INITIALIZING");
            this.lblPath_Text = BaseVM.Resx("JID_MCD_MSG_RESTORE_INITIALIZING");
            btnBrowseRestoredFiles_Visibile = false;
            lblFilesScanned_Text = "0";
            lblTimeElapsed_Text = "0:00:00";
            lblThreatsDetectedCount_Text = "0";
            lblSizeBackedUp_Text = "0 Bytes";

            progress_status = "Seeking";
            progress_percentage = 0;
            progress_text = "";
            panelScanningItem_Visisble = true;
            lblThreatsDetectedZeroCount_Visible = true;
            lblThreatsDetectedCount_Visible = false;
            btnPause_Visible = true;
            btnResume_Visible = false;
            pnlScanResultRebot_Visible = false;
            pnlScanControls_Visible = false;
            lblPercentageComplete_Visible = false;
            pnlScanPage_Visible = true;
            pnlScanPageReport_Visible = false;
            btnReport_Visible = false;
            lblResultThreatsDetected_Visible = false;
            lblResultThreatsDetectedZeroCount_Visible = false;
            lblExtraErrorMessage_Visible = false;
            pnlBackFromScanControls_Visible = false;
            pnlErrorMessage_Visible = false;
        }

        /// <summary>
        /// Convert.ToInt32 rounds to the nearest integer with ties going to the even number, so 2.5
        /// gives 2. Hours come from TotalHours and are not capped at 24: 90061 seconds gives
        /// "25:01:01".
        /// </summary>
        private string GetTimeDisplay(double seconds)
        {
            int n = System.Convert.ToInt32(seconds);
            TimeSpan ts = new TimeSpan(0, 0, n);
            return string.Format("{0}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
        }

    }
}
