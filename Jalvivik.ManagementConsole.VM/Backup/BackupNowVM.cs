/*
 * Runs a manual or supplied backup and shows its progress on one screen. StartBackup resets the
 * labels, counters and panels through InitializeUI, then runs a BackgroundWorker whose DoWork
 * builds or reuses a BackupRequestPacket, shows the selected paths as the title and starts a
 * BackupScanClient. Events from that client arrive in _backupClient_ScanEventReported, which turns
 * Data, Status, Message and Timer events into counts, progress tokens, status text and panel
 * visibility. The worker, the current client, the stored packet and the _retry flag are shared by
 * these steps; a StartBackup during a busy run stops the old client's events and restarts the
 * worker from RunWorkerCompleted. Commands cover cancelling, going back, opening the account web
 * page and the add-storage offer, the last two also sending feature events.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.Net.Scanners;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Backup {
    public class BackupNowVM: BaseVM {
        /// <summary>
        /// Every bindable property below follows one pattern: assigning an equal value does
        /// nothing, so the frequent identical updates from scan events raise no extra change
        /// notifications.
        /// </summary>
        public string lblStatus_Text {
            get { return _lblStatus_Text; }
            set {
                if (value != _lblStatus_Text) {
                    _lblStatus_Text = value;
                    NotifyPropertyChanged("lblStatus_Text");
                }
            }
        }

        /// <summary>
        /// Serves both as the current-path line and as the error text: backup text messages, failed
        /// or aborted statuses, non-empty Data messages and worker errors all write here.
        /// </summary>
        public string lblPath_Text {
            get { return _lblPath_Text; }
            set {
                if (value != _lblPath_Text) {
                    _lblPath_Text = value;
                    NotifyPropertyChanged("lblPath_Text");
                }
            }
        }

        /// <summary>
        /// Holds the completed-file count as text, taken from Data events and, when readable, from
        /// Status events.
        /// </summary>
        public string lblFilesScanned_Text {
            get { return _lblFilesScanned_Text; }
            set {
                if (value != _lblFilesScanned_Text) {
                    _lblFilesScanned_Text = value;
                    NotifyPropertyChanged("lblFilesScanned_Text");
                }
            }
        }
        public string lblUnchangedFiles_Text {
            get { return _lblUnchangedFiles_Text; }
            set {
                if (value != _lblUnchangedFiles_Text) {
                    _lblUnchangedFiles_Text = value;
                    NotifyPropertyChanged("lblUnchangedFiles_Text");
                }
            }
        }
        
        /// <summary>
        /// Filled only from Timer events through GetTimeDisplay, starting at "0:00:00" after
        /// InitializeUI.
        /// </summary>
        public string lblTimeElapsed_Text {
            get { return _lblTimeElapsed_Text; }
            set {
                if (value != _lblTimeElapsed_Text) {
                    _lblTimeElapsed_Text = value;
                    NotifyPropertyChanged("lblTimeElapsed_Text");
                }
            }
        }

        /// <summary>
        /// Backed by _lblThreatsDetected_Text; InitializeUI sets it to "0" and nothing else in this
        /// class changes it.
        /// </summary>
        public string lblThreatsDetectedCount_Text {
            get { return _lblThreatsDetected_Text; }
            set {
                if (value != _lblThreatsDetected_Text) {
                    _lblThreatsDetected_Text = value;
                    NotifyPropertyChanged("lblThreatsDetectedCount_Text");
                }
            }
        }

        /// <summary>
        /// Holds a status token: "Pending" from the field initializer, "Seeking" after
        /// InitializeUI, then values from GetMyStatusFrom, or "Failure" after a worker error.
        /// </summary>
        public string progress_status {
            get { return _progress_status; }
            set {
                if (value != _progress_status) {
                    _progress_status = value;
                    NotifyPropertyChanged("progress_status");
                }
            }
        }

        public string progress_text {
            get { return _progress_text; }
            set {
                if (value != _progress_text) {
                    _progress_text = value;
                    NotifyPropertyChanged("progress_text");
                }
            }
        }
        /// <summary>
        /// Taken from the event's ScanPercentage on Data events but from the client's
        /// CurrentPercentage on Status events.
        /// </summary>
        public int progress_percentage {
            get { return _progress_percentage; }
            set {
                if (value != _progress_percentage) {
                    _progress_percentage = value;
                    NotifyPropertyChanged("progress_percentage");
                }
            }
        }

        /// <summary>
        /// Shown on reset and when a Running status arrives; hidden once any status reports
        /// Success.
        /// </summary>
        public bool panelScanningItem_Visisble {
            get { return _panelScanningItem_Visisble; }
            set {
                if (value != _panelScanningItem_Visisble) {
                    _panelScanningItem_Visisble = value;
                    NotifyPropertyChanged("panelScanningItem_Visisble");
                }
            }
        }

        public bool lblThreatsDetectedCount_Visible {
            get { return _lblThreatsDetectedCount_Visible; }
            set {
                if (value != _lblThreatsDetectedCount_Visible) {
                    _lblThreatsDetectedCount_Visible = value;
                    NotifyPropertyChanged("lblThreatsDetectedCount_Visible");
                }
            }
        }

        public bool lblThreatsDetectedZeroCount_Visible {
            get { return _lblThreatsDetectedZeroCount_Visible; }
            set {
                if (value != _lblThreatsDetectedZeroCount_Visible) {
                    _lblThreatsDetectedZeroCount_Visible = value;
                    NotifyPropertyChanged("lblThreatsDetectedZeroCount_Visible");
                }
            }
        }

        /// <summary>
        /// The pause and resume visibilities are set only by InitializeUI in this class, pause
        /// shown and resume hidden.
        /// </summary>
        public bool btnPause_Visible {
            get { return _btnPause_Visible; }
            set {
                if (value != _btnPause_Visible) {
                    _btnPause_Visible = value;
                    NotifyPropertyChanged("btnPause_Visible");
                }
            }
        }

        public bool btnResume_Visible {
            get { return _btnResume_Visible; }
            set {
                if (value != _btnResume_Visible) {
                    _btnResume_Visible = value;
                    NotifyPropertyChanged("btnResume_Visible");
                }
            }
        }

        public bool chkRebootWhenComplete_Checked {
            get { return _chkRebootWhenComplete_Checked; }
            set {
                if (value != _chkRebootWhenComplete_Checked) {
                    _chkRebootWhenComplete_Checked = value;
                    NotifyPropertyChanged("chkRebootWhenComplete_Checked");
                }
            }
        }

        public bool pnlScanResultRebot_Visible {
            get { return _pnlScanResultRebot_Visible; }
            set {
                if (value != _pnlScanResultRebot_Visible) {
                    _pnlScanResultRebot_Visible = value;
                    NotifyPropertyChanged("pnlScanResultRebot_Visible");
                }
            }
        }

        /// <summary>
        /// This and pnlBackFromScanControls_Visible are set as opposites at Running, at Completed
        /// and after a worker error, so only one of the two shows at those points.
        /// </summary>
        public bool pnlScanControls_Visible {
            get { return _pnlScanControls_Visible; }
            set {
                if (value != _pnlScanControls_Visible) {
                    _pnlScanControls_Visible = value;
                    NotifyPropertyChanged("pnlScanControls_Visible");
                }
            }
        }

        public bool pnlBackFromScanControls_Visible {
            get { return _pnlBackFromScanControls_Visible; }
            set {
                if (value != _pnlBackFromScanControls_Visible) {
                    _pnlBackFromScanControls_Visible = value;
                    NotifyPropertyChanged("pnlBackFromScanControls_Visible");
                }
            }
        }

        public string lblPercentageComplete_Text {
            get { return _lblPercentageComplete_Text; }
            set {
                if (value != _lblPercentageComplete_Text) {
                    _lblPercentageComplete_Text = value;
                    NotifyPropertyChanged("lblPercentageComplete_Text");
                }
            }
        }

        public bool lblPercentageComplete_Visible {
            get { return _lblPercentageComplete_Visible; }
            set {
                if (value != _lblPercentageComplete_Visible) {
                    _lblPercentageComplete_Visible = value;
                    NotifyPropertyChanged("lblPercentageComplete_Visible");
                }
            }
        }

        public bool pnlScanPage_Visible {
            get { return _pnlScanPage_Visible; }
            set {
                if (value != _pnlScanPage_Visible) {
                    _pnlScanPage_Visible = value;
                    NotifyPropertyChanged("pnlScanPage_Visible");
                }
            }
        }

        public bool pnlScanPageReport_Visible {
            get { return _pnlScanPageReport_Visible; }
            set {
                if (value != _pnlScanPageReport_Visible) {
                    _pnlScanPageReport_Visible = value;
                    NotifyPropertyChanged("pnlScanPageReport_Visible");
                }
            }
        }

        public bool btnReport_Visible {
            get { return _btnReport_Visible; }
            set {
                if (value != _btnReport_Visible) {
                    _btnReport_Visible = value;
                    NotifyPropertyChanged("btnReport_Visible");
                }
            }
        }

        /// <summary>
        /// Set from the another-scan message and shown with it; Completed hides it again.
        /// </summary>
        public string lblExtraErrorMessage_Text {
            get { return _lblExtraErrorMessage_Text; }
            set {
                if (value != _lblExtraErrorMessage_Text) {
                    _lblExtraErrorMessage_Text = value;
                    NotifyPropertyChanged("lblExtraErrorMessage_Text");
                }
            }
        }

        public bool lblExtraErrorMessage_Visible {
            get { return _lblExtraErrorMessage_Visible; }
            set {
                if (value != _lblExtraErrorMessage_Visible) {
                    _lblExtraErrorMessage_Visible = value;
                    NotifyPropertyChanged("lblExtraErrorMessage_Visible");
                }
            }
        }

        /// <summary>
        /// Shown only when a Failure or Aborted status carries the out-of-quota message type.
        /// </summary>
        public bool lblOutOfQuotaMessage_Visible {
            get { return _lblOutOfQuotaMessage_Visible; }
            set {
                if (value != _lblOutOfQuotaMessage_Visible) {
                    _lblOutOfQuotaMessage_Visible = value;
                    NotifyPropertyChanged("lblOutOfQuotaMessage_Visible");
                }
            }
        }
        public string lblSizeBackedUp_Text {
            get { return _lblSizeBackedUp_Text; }
            set {
                if (value != _lblSizeBackedUp_Text) {
                    _lblSizeBackedUp_Text = value;
                    NotifyPropertyChanged("lblSizeBackedUp_Text");
                }
            }
        }

        /// <summary>
        /// Shown for backup text messages, failed or aborted statuses and worker errors; a Data
        /// event with a non-empty message hides it again.
        /// </summary>
        public bool pnlErrorMessage_Visible {
            get { return _pnlErrorMessage_Visible; }
            set {
                if (value != _pnlErrorMessage_Visible) {
                    _pnlErrorMessage_Visible = value;
                    NotifyPropertyChanged("pnlErrorMessage_Visible");
                }
            }
        }

        /// <summary>
        /// Set by ShowTitle from the scan name or a scheduled or manual fallback resource.
        /// </summary>
        public string lblBackupTitle_Text {
            get { return _lblBackupTitle_Text; }
            set {
                if (value != _lblBackupTitle_Text) {
                    _lblBackupTitle_Text = value;
                    NotifyPropertyChanged("lblBackupTitle_Text");
                }
            }
        }

        public bool pnlScanTitleItems_Visible {
            get { return _pnlScanTitleItems_Visible; }
            set {
                if (value != _pnlScanTitleItems_Visible) {
                    _pnlScanTitleItems_Visible = value;
                    NotifyPropertyChanged("pnlScanTitleItems_Visible");
                }
            }
        }

        public bool btnScanTitleItemsMore_Visible {
            get { return _btnScanTitleItemsMore_Visible; }
            set {
                if (value != _btnScanTitleItemsMore_Visible) {
                    _btnScanTitleItemsMore_Visible = value;
                    NotifyPropertyChanged("btnScanTitleItemsMore_Visible");
                }
            }
        }

        public string lblScanTitleItems_Text {
            get { return _lblScanTitleItems_Text; }
            set {
                if (value != _lblScanTitleItems_Text) {
                    _lblScanTitleItems_Text = value;
                    NotifyPropertyChanged("lblScanTitleItems_Text");
                }
            }
        }

        public string lblScanTitleItemsMore_Text {
            get { return _lblScanTitleItemsMore_Text; }
            set {
                if (value != _lblScanTitleItemsMore_Text) {
                    _lblScanTitleItemsMore_Text = value;
                    NotifyPropertyChanged("lblScanTitleItemsMore_Text");
                }
            }
        }
        private string _lblBackupTitle_Text;
        private bool _pnlScanTitleItems_Visible;
        private bool _btnScanTitleItemsMore_Visible;
        private string _lblScanTitleItems_Text;
        private string _lblScanTitleItemsMore_Text;

        /// <summary>
        /// Write-only. When the value is non-empty and does not contain the file name of the
        /// current title item, ShowTitle is rerun with that single item and force set, which turns
        /// the title into the one-item summary and moves the item's description into the more text.
        /// For example, with the item "C:\Docs\a.txt" and a value lacking "a.txt", the summary
        /// replaces the path. Any exception, such as Contains receiving null from a null item, is
        /// swallowed.
        /// </summary>
        public string lblScanTitleItems_Text_t {
            set {
                if (string.IsNullOrEmpty(value))
                    return;

                try
                {
                    if (!value.Contains(Path.GetFileName(lblScanTitleItems_Text)))
                    {
                        // The list captures the current item text before ShowTitle overwrites that
                        // label with the one-item summary.
                        ShowTitle(lblBackupTitle_Text, new List<string>() { lblScanTitleItems_Text }, true);
                    }
                }catch (Exception) { }
            }
        }

        /// <summary>
        /// Set from the backup SDK type in InitializeUI.
        /// </summary>
        public bool pnlUnchangedFiles_Visible {
            get { return _pnlUnchangedFiles_Visible; }
            set {
                if (value != _pnlUnchangedFiles_Visible) {
                    _pnlUnchangedFiles_Visible = value;
                    NotifyPropertyChanged("pnlUnchangedFiles_Visible");
                }
            }
        }

        private bool _pnlUnchangedFiles_Visible;

        /// <summary>
        /// Plain property with no change notification: StartBackup replaces it, DoWork fills it
        /// when null, and ShowTitle reads its BackupType.
        /// </summary>
        public BackupRequestPacket RequestPacket {
            get { return _requestPacket; }
            set { _requestPacket = value; }
        }

        public ICommand btnCancel_Click { get; set; }
        public ICommand btnBackFromBackup_Click { get; set; }
        public ICommand btnManageYourFiles_Click { get; set; }
        public ICommand btnAddMoreStorage_Click { get; set; }
        public ICommand tooltipAddMoreStorage_Displayed { get; set; }

        BackupRequestPacket _requestPacket;

        string _lblStatus_Text;
        string _lblPath_Text;
        string _lblFilesScanned_Text;
        string _lblTimeElapsed_Text;     

        string _lblThreatsDetected_Text;

        /// <summary>
        /// The field initializer gives "Pending" until the first InitializeUI replaces it.
        /// </summary>
        string _progress_status = "Pending";
        string _progress_text;
        int _progress_percentage;

        bool _panelScanningItem_Visisble;
        bool _lblThreatsDetectedCount_Visible;
        bool _lblThreatsDetectedZeroCount_Visible;

        bool _btnPause_Visible;
        bool _btnResume_Visible;
        bool _pnlScanResultRebot_Visible;
        bool _pnlScanControls_Visible;
        bool _pnlBackFromScanControls_Visible;
        string _lblPercentageComplete_Text;
        bool _lblPercentageComplete_Visible;

        bool _pnlScanPageReport_Visible;
        bool _pnlScanPage_Visible;
        bool _btnReport_Visible;

        string _lblExtraErrorMessage_Text;
        bool _lblExtraErrorMessage_Visible;
        bool _lblOutOfQuotaMessage_Visible;
        bool _chkRebootWhenComplete_Checked;

        string _lblUnchangedFiles_Text;

        /// <summary>
        /// Created once in the constructor and reused for every run; its DoWork and completion
        /// handlers are attached only there.
        /// </summary>
        protected readonly BackgroundWorker BackupWorker;
        /// <summary>
        /// Replaced in each DoWork and null until the first run creates it, which
        /// CancelScanCanExecute and the null-conditional calls check for.
        /// </summary>
        protected BackupScanClient _backupClient;

        public BackupNowVM(BaseVM parent)
            : base(parent, ViewMode.View) {

            // Only cancel has an enable condition; the other commands can always execute.
            btnCancel_Click = new RelayCommand(CancelScan, CancelScanCanExecute);
            btnBackFromBackup_Click = new RelayCommand(BackFromBackup);
            btnManageYourFiles_Click = new RelayCommand(ManangeYourFilesExecute);
            btnAddMoreStorage_Click = new RelayCommand(AddMoreStorageExecute);
            tooltipAddMoreStorage_Displayed = new RelayCommand(AddMoreStorageTooltipExecute);

            BackupWorker = new BackgroundWorker();
            BackupWorker.DoWork += BackupWorker_DoWork;
            BackupWorker.RunWorkerCompleted += BackupWorker_RunWorkerCompleted;
        }

        private void CancelScan() {
            // AbortScan runs on a separate task so the command returns at once; the lambda reads
            // _backupClient when the task runs, not when it is created.
            Task t = new Task(() => {
                _backupClient.AbortScan();
            });

            t.Start();
        }

        private bool CancelScanCanExecute() {
            // Returns false before any run has made a client and while the current one is already
            // aborting, so cancel cannot be requested twice for one abort.
            return _backupClient != null && _backupClient.CurrentScanStatus != ScanStatus.Aborting;
        }

        /// <summary>
        /// Shows the overview view model held by the main window's backup page.
        /// </summary>
        private void BackFromBackup() {
            (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmOverview.Show(true);
        }

        /// <summary>
        /// Records a campaign click, then asks for OLB messages for the product type; the messages
        /// are shown one after another on a background task so the click handler does not wait for
        /// them.
        /// </summary>
        private void AddMoreStorageExecute() {

            var evdao = new FeaturesDataAccess();
            evdao.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.BackupRestore, BackupRestoreEvent.BACKUPNOW_CAMPAIGN_CLICK            
                .ToString());

            var msgsVM = new MessagesDataAccess();
            List<String> messages = msgsVM.RequestMessage(ExManagementConsoleServices.ProductType, MessageRequestType.OLB);
            // A null list only logs a warning; an empty list logs a count of 0 and starts a task
            // that shows nothing.
            if (messages != null)
            {
                Logger.Instance.Trace(string.Format("RequestMessage(OLB) returned {0} messages", messages.Count));
                var t = new Task(() =>
                {
                    foreach (var message in messages)
                    {
                        Logger.Instance.Trace("RequestMessage(OLB) message: " + message);
                        msgsVM.ShowMessage(message);
                    }
                });
                t.Start();
            }
            else
            {
                Logger.Instance.Warn("RequestMessage(OLB) returned null");
            }
        }

        /// <summary>
        /// Only records that the add-storage tooltip was displayed; no view state changes.
        /// </summary>
        private void AddMoreStorageTooltipExecute() {
            var featureService = new FeaturesDataAccess();

            featureService.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.BackupRestore,
                BackupRestoreEvent.BACKUPNOW_CAMPAIGN_TOOLTIP_DISPLAY
                .ToString());
        }

        /// <summary>
        /// Records the click, then runs the authorization flow; its first callback opens the
        /// account URL only for an authenticated account and returns quietly when the URL is empty,
        /// and the second callback passed is empty.
        /// </summary>
        private void ManangeYourFilesExecute() {
            var evdao = new FeaturesDataAccess();
            evdao.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.BackupRestore, BackupRestoreEvent.UserClickedManageFiles
                .ToString());

            InteractivityVM.Instance.Authorization.Authorize(
                String.Empty,
                () => {

                    // If the user is currently logged in, go to the web portal
                    if (InteractivityVM.Instance.AccountInfo != null && InteractivityVM.Instance.AccountInfo.Authenticated) {
                        var dao = new BackupDataAccess();
                        var backupUrl = dao.GetAccountURL();

                        if (String.IsNullOrEmpty(backupUrl)) {
                            return;
                        }

                        InteractivityVM.Instance.PerformAction(backupUrl);
                    }
                }, EventFeatureID.BackupRestore, () => {
                }, Resx("JID_MSG_UNAUTHORIZED_ACTION"));
        }

        /// <summary>
        /// Stops event delivery from the client while the screen is hidden. Before any run has
        /// created a client there is nothing to stop.
        /// </summary>
        public override void PrepareToHide() {
            _backupClient?.StopListening();
        }

        /// <summary>
        /// StartBackup sets _retry when it is called while the worker is still busy. Once the
        /// previous run finishes, the worker starts exactly once more with the RequestPacket
        /// already stored, and then the flag is cleared. Otherwise a run whose worker threw is
        /// shown as failed, with the error's message.
        /// </summary>
        private void BackupWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            //Incase the Backup Progress Form is Closed when backup is being performed on other thread worker is started twice 
            if (_retry) {
                // The worker already reports not busy while this handler runs, so RunWorkerAsync
                // can start the deferred run here; in this branch the previous run's error, if
                // any, is not displayed.
                BackupWorker.RunWorkerAsync();
                _retry = false;
            }
            else if (e.Error != null) {
                Logger.Instance.Error("Backup.BackupWorker_RunWorkerCompleted - error:" + e.Error);
                progress_status = "Failure";
                lblStatus_Text = Resx("JID_MCD_LABEL_BACKUP_STATUS_FAILED");
                // The exception message replaces the path text, and the back panel takes the place
                // of the scan controls.
                lblPath_Text = e.Error.Message;
                pnlErrorMessage_Visible = true;
                pnlScanControls_Visible = false;
                pnlBackFromScanControls_Visible = true;
            }
        }

        /// <summary>
        /// Runs on the worker thread. With no packet supplied, it builds an on-demand request from
        /// the stored backup policies and the backup feature type, and keeps it in RequestPacket
        /// where ShowTitle and the client read it.
        /// </summary>
        private void BackupWorker_DoWork(object sender, DoWorkEventArgs e) {

            if (RequestPacket == null) {
                var dao = new BackupDataAccess();
                BackupPolicy policy = dao.GetPolicies();

                BackupRequestPacket req = new BackupRequestPacket(Jalvivik.ObjectModule.Protocol.Backup.BackupRequestChannelID);

                req.BackupType = BackupType.ON_DEMAND;
                req.SetBackupPolicies(policy);

                req.ScanFeatureType = ExManagementConsoleServices.GetFeatureType(FeatureType.BackupFeature);

                RequestPacket = req;
            }

            // Only entries marked Selected are listed, folders before files; this list feeds the
            // title only, while the client receives the whole packet.
            var bPolicy = RequestPacket.GetBackupPolicies();

            List<string> paths = new List<string>();
            paths.AddRange(bPolicy.Folders.Where(f => f.Selected).Select(f => f.Path));
            paths.AddRange(bPolicy.Files.Where(f => f.Selected).Select(f => f.Path));

            ShowTitle(RequestPacket.ScanName, paths);

            // Each run gets a new client; subscribing before PerformScan lets the handler receive
            // events raised while the scan starts.
            _backupClient = new BackupScanClient(RequestPacket);

            _backupClient.ScanEventReported += new ScanEventDelegate(_backupClient_ScanEventReported);

            // DoWork ends when PerformScan returns; RunWorkerCompleted then handles a pending
            // retry or an exception thrown from this method.
            _backupClient.PerformScan();
        }

        /// <summary>
        /// With no paths only the title changes. One path without force shows that path directly
        /// and hides the more button; two or more paths, or force, show a summary label and up to
        /// 15 path descriptions. For example, 20 paths give the multiple-items label with 20,
        /// fifteen description lines and a final "..." line.
        /// </summary>
        private void ShowTitle(string scanName, IEnumerable<string> paths, bool force = false)
        {
            // An empty scan name falls back to RequestPacket.BackupType, so RequestPacket must be
            // set whenever no name is given.
            if (!String.IsNullOrEmpty(scanName))
                lblBackupTitle_Text = scanName;
            else
                lblBackupTitle_Text = RequestPacket.BackupType == BackupType.SCHEDULED ? Resx("JID_MC_PAGETITLE_SCHEDBACKINGUP") : Resx("JID_MC_PAGETITLE_BACKINGUP");

            if (paths == null || paths.Count() == 0)
                return;

            pnlScanTitleItems_Visible = true;
            // With force and a single path, the label uses the one-item resource instead of the
            // count form.
            if (paths.Count() > 1 || force)
            {
                lblScanTitleItems_Text = paths.Count() == 1 ? Resx("JID_MC_LBL_1_ITEN") : Resx("JID_MC_LABEL_MULTIPLE_ITEMS", paths.Count());
                // Lines are joined with CRLF, and each goes through GetPathDesc.
                lblScanTitleItemsMore_Text = string.Join("\r\n", paths.Take(15).Select(path => GetPathDesc(path)));
                if (paths.Count() > 15)
                    lblScanTitleItemsMore_Text += "\r\n...";

                btnScanTitleItemsMore_Visible = true;
            }
            else
            {
                lblScanTitleItems_Text = paths.First();
                btnScanTitleItemsMore_Visible = false;
            }
        }

        /// <summary>
        /// Formats a path as its file name within its directory. When either part is empty, as for
        /// a drive root like "C:\" whose file name is empty, or when Path throws on the input, the
        /// path is returned unchanged.
        /// </summary>
        private static string GetPathDesc(string path)
        {
            try
            {
                string file = Path.GetFileName(path);
                string dir = Path.GetDirectoryName(path);

                if (String.IsNullOrEmpty(file) || String.IsNullOrEmpty(dir))
                    return path;

                return Resx("JID_MC_LABEL_FILE_IN_DIR", file, dir);
            }
            catch { }

            return path;
        }

        /// <summary>
        /// Handles each event from the current client. Failure and Aborted statuses are logged
        /// first inside a try, so a problem there cannot skip the UI updates. Then Message events
        /// set texts or activate the main window, Data events update counts and progress, Status
        /// events update the status text and panels, and Timer events update the elapsed time.
        /// </summary>
        void _backupClient_ScanEventReported(ScanEvent scanEvent) {
            try {
                if (scanEvent.EventType == ScanEventType.Status) {
                    if (scanEvent.Result == ScanResult.Failure || scanEvent.Result == ScanResult.Aborted) {
                        Logger.Instance.Error(String.Format("Backup.Backup_ProgressHandler - status:{0}, message:{1}, progress:{2}",
                            scanEvent.Result, scanEvent.Message, _backupClient.CurrentPercentage));
                    }
                }
            } catch { }
            
            if (scanEvent.EventType == ScanEventType.Message) {
                // A backup text message shows in the path label with the error panel.
                if (scanEvent.MessageType == BackupScanClient.MSG_TYPE_BACKUP_TEXT) {
                    lblPath_Text = scanEvent.Message;
                    pnlErrorMessage_Visible = true;
                }
                if (scanEvent.MessageType == BackupScanClient.MSG_TYPE_ANOTHER_SCAN) {
                    // The another-scan message is ignored in a backup-viewer instance; otherwise
                    // the scan controls and the extra error text are shown.
                    if (!CommonHelper.IsBackupViewerInstance) {
                        pnlScanControls_Visible = true;
                        lblExtraErrorMessage_Visible = true;
                        lblExtraErrorMessage_Text = scanEvent.Message;
                    }
                }
                // This message type brings the main window forward.
                if (scanEvent.MessageType == BackupScanClient.MSG_TYPE_ACTIVATE) {
                    (ViewNavigation.MainWindow.NVM as MainWindowVM).Activate();

                }
            }

            if (scanEvent.EventType == ScanEventType.Data) {
                //  FILLING IN the CONTROLS
                progress_status = GetMyStatusFrom(scanEvent.Status, scanEvent.Result, _backupClient.CurrentPercentage);

                // These reads are not inside a try, so a failing lookup or cast ends the handler
                // at this point; the completed size must be boxed as a long for its cast to
                // succeed.
                lblFilesScanned_Text = scanEvent.Data[BackupScanClient.DATAKEY_BACKUP_COMPLETED_FILES].ToString();
                lblUnchangedFiles_Text = scanEvent.Data[BackupScanClient.DATAKEY_BACKUP_UNCHANGED_FILES].ToString();
                lblSizeBackedUp_Text = DirectoryHelper.BytesToUnitDescription((long)scanEvent.Data[BackupScanClient.DATAKEY_BACKUP_COMPLETED_SIZE], true);

                // A non-empty message becomes the path text and hides the error panel.
                if (!String.IsNullOrEmpty(scanEvent.Message)) {
                    lblPath_Text = scanEvent.Message;
                    pnlErrorMessage_Visible = false;
                }

                // progress_text changes only for percentages above zero, so 0 keeps the earlier
                // text (empty after a reset); for example, 42 gives "42%".
                if (scanEvent.ScanPercentage != null) {
                    progress_percentage = (int)scanEvent.ScanPercentage;
                    if(((int) scanEvent.ScanPercentage) > 0)
                        progress_text = scanEvent.ScanPercentage.ToString() + "%";
                }

            } else if (scanEvent.EventType == ScanEventType.Status) {
                //  FILLING IN the CONTROLS

                try {
                    // A failed lookup or cast here is swallowed and leaves the earlier counts
                    // shown, so the status updates below still run.
                    lblFilesScanned_Text = scanEvent.Data[BackupScanClient.DATAKEY_BACKUP_COMPLETED_FILES].ToString();
                    lblUnchangedFiles_Text = scanEvent.Data[BackupScanClient.DATAKEY_BACKUP_UNCHANGED_FILES].ToString();
                    lblSizeBackedUp_Text = DirectoryHelper.BytesToUnitDescription((long)scanEvent.Data[BackupScanClient.DATAKEY_BACKUP_COMPLETED_SIZE], true);
                } catch { }
                
                progress_status = GetMyStatusFrom(scanEvent.Status, scanEvent.Result, _backupClient.CurrentPercentage);
                // Uses the client's current percentage, not the event's.
                progress_percentage = _backupClient.CurrentPercentage;
                lblStatus_Text = MessageFromStatus(scanEvent.Status, scanEvent.Result);

                if (scanEvent.Status == ScanStatus.Running)
                {
                    panelScanningItem_Visisble = true;
                    pnlScanControls_Visible = true;
                    pnlBackFromScanControls_Visible = false;
                }

                // Result is checked independently of Status, so a Completed event with Aborted
                // both shows its message here and swaps the panels below.
                if (scanEvent.Result == ScanResult.Failure || scanEvent.Result == ScanResult.Aborted) {
                    //  IF THERE IS ANY ERROR MESSAGE
                    lblPath_Text = scanEvent.Message;
                    pnlErrorMessage_Visible = true;

                    //  SPECIFIC ERROR MESSAGE
                    if (scanEvent.MessageType == BackupScanClient.MSG_TYPE_BACKUP_OUTOFQUOTA) {
                        // Records that the add-storage promotion was displayed, alongside showing
                        // the out-of-quota message.
                        var featureService = new FeaturesDataAccess();

                        featureService.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.BackupRestore,
                                                 BackupRestoreEvent.AddMoreStoragePromotionDisplayed
                                                 .ToString());

                        lblOutOfQuotaMessage_Visible = true;
                    }
                }

                // Success hides the scanning panel whatever the status value.
                if (scanEvent.Result == ScanResult.Success) {
                    //  Kind of finished
                    panelScanningItem_Visisble = false;
                }
                
                // Completed also hides the another-scan text and hands control to the back panel.
                if (scanEvent.Status == ScanStatus.Completed) {
                    //  UI RETURN
                    lblExtraErrorMessage_Visible = false;
                    pnlScanControls_Visible = false;
                    pnlBackFromScanControls_Visible = true;
                }
            } else if (scanEvent.EventType == ScanEventType.Timer) {
                // The elapsed seconds are cast to double for GetTimeDisplay, which rounds them
                // back to whole seconds.
                lblTimeElapsed_Text = GetTimeDisplay((double)scanEvent.TimeElapsedInSeconds);
            }
        }

        /// <summary>
        /// Maps status and result to a progress token. Pending, Unknown, Paused and unrecognised
        /// values give "Pending"; Running gives "WorkingNoProgress" at 0 or below and "Working"
        /// above; Completed gives "Success", "Warning" for Aborted, or "Failure" for any other
        /// result.
        /// </summary>
        private string GetMyStatusFrom(ScanStatus status, ScanResult result, int percentage) {
            switch (status) {
                case ScanStatus.Pending:
                    return "Pending";

                case ScanStatus.Unknown:
                    return "Pending";

                case ScanStatus.Running:
                    if (percentage <= 0)
                        return "WorkingNoProgress";
                    else
                        return "Working";

                case ScanStatus.Paused:
                    return "Pending";

                case ScanStatus.Aborting:
                    // Aborting keeps the current token, so the shown state does not change until a
                    // later status replaces it.
                    return progress_status;

                case ScanStatus.Completed:
                    if (result == ScanResult.Success)
                        return "Success";
                    else if (result == ScanResult.Aborted)
                        return "Warning";
                    else
                        return "Failure";

                default:
                    return "Pending";
            }
        }

        /// <summary>
        /// Mirrors GetMyStatusFrom with localized labels; Paused returns an empty string, which
        /// blanks the status label.
        /// </summary>
        private string MessageFromStatus(ScanStatus status, ScanResult result)
        {
            switch (status)
            {
                case ScanStatus.Pending:
                    return Resx("JID_MCD_LABEL_BACKUP_STATUS_INITIALIZING");

                case ScanStatus.Unknown:
                    return Resx("JID_MCD_LABEL_BACKUP_STATUS_INITIALIZING");

                case ScanStatus.Running:
                    return Resx("JID_MCD_LABEL_BACKUP_STATUS_RUNNING");

                case ScanStatus.Paused:
                    return string.Empty;

                case ScanStatus.Aborting:
                    return Resx("JID_MCD_LABEL_BACKUP_STATUS_ABORTING");

                case ScanStatus.Completed:
                    if (result == ScanResult.Success)
                        return Resx("JID_MCD_LABEL_BACKUP_STATUS_COMPLETE");
                    else if (result == ScanResult.Aborted)
                        return Resx("JID_MCD_LABEL_BACKUP_STATUS_ABORTED");
                    else
                        return Resx("JID_MCD_LABEL_BACKUP_STATUS_FAILED");

                default:
                    return Resx("JID_MCD_LABEL_BACKUP_STATUS_INITIALIZING");
            }
        }

        /// <summary>
        /// A null req makes DoWork build an on-demand request from the stored policies.
        /// InitializeUI runs before the worker starts, so the screen is reset even when the run is
        /// deferred.
        /// </summary>
        public void StartBackup(BackupRequestPacket req = null) {
            RequestPacket = req;

            InitializeUI();

            // While a run is still active, the old client stops listening so its events no longer
            // reach this screen, and the new run is deferred to RunWorkerCompleted. A first run
            // that has not yet created its client has none to stop.
            if (BackupWorker.IsBusy) {
                _backupClient?.StopListening();
                _retry = true;
            }
            else {
                BackupWorker.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Set only by StartBackup while the worker is busy and cleared after the restart, so
        /// several StartBackup calls during one run still give a single restart.
        /// </summary>
        private bool _retry;
        private string _lblSizeBackedUp_Text;
        private bool _pnlErrorMessage_Visible;

        /// <summary>
        /// Resets counters, texts and panels before a run; the title is cleared here and set again
        /// from DoWork through ShowTitle.
        /// </summary>
        private void InitializeUI() {
            lblStatus_Text = Resx("JID_MCD_LABEL_BACKUP_STATUS_INITIALIZING");
            lblPath_Text = Resx("JID_MCD_MSG_BACKUP_INITIALIZING");
            lblFilesScanned_Text = "0";
            lblUnchangedFiles_Text = "0";
            lblTimeElapsed_Text = "0:00:00";
            lblThreatsDetectedCount_Text = "0";
            lblSizeBackedUp_Text = "0 Bytes";


            // "Seeking" is set only here; the first Data or Status event replaces it.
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

            lblExtraErrorMessage_Visible = false;
            lblOutOfQuotaMessage_Visible = false;

            pnlErrorMessage_Visible = false;

            pnlBackFromScanControls_Visible = false;

            pnlScanTitleItems_Visible = false;
            btnScanTitleItemsMore_Visible = false;
            lblScanTitleItems_Text = "";
            lblScanTitleItemsMore_Text = "";

            lblBackupTitle_Text = "";

            // Unchanged-file counts are shown only when a backup SDK type is known.
            pnlUnchangedFiles_Visible = InteractivityVM.Instance.BackupSDK != BackupSDKType.UnknownSDK;
        }

        /// <summary>
        /// Rounds to whole seconds and formats as hours:minutes:seconds, with hours neither padded
        /// nor capped at 24. For example, 3725.4 becomes 3725 and gives "1:02:05"; 90000 gives
        /// "25:00:00".
        /// </summary>
        private string GetTimeDisplay(double seconds) {
            int intSeconds = Convert.ToInt32(seconds);
            TimeSpan t = new TimeSpan(0, 0, intSeconds);

            string answer = String.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
            return answer;
        }

        /// <summary>
        /// Keeps (maxlength - 3) / 2 characters from each end around "...". With maxlength 11 on a
        /// 20-character path, 4 + 3 + 4 = 11 characters remain; an even maxlength such as 10 gives
        /// 3 + 3 + 3 = 9. A path no longer than maxlength is returned as is.
        /// </summary>
        private string GetTruncatedPathString(string path, int maxlength) {
            if (path.Length <= maxlength) {
                return path;
            }


            int startingCharacters = (maxlength - 3) / 2;
            return path.Substring(0, startingCharacters) + "..." + path.Substring(path.Length - startingCharacters, startingCharacters);
        }
    }
}
