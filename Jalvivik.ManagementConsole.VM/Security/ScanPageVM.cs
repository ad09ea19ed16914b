/*
 * A view model for an antivirus scan page: it starts a scan or attaches to one already running,
 * then turns the scan client's events into bindable text, visibility flags and commands for the
 * view. StartScan resets the UI and runs ScanWorker, whose DoWork builds or reuses an
 * AVScanRequestPacket, creates an AVScanClient, subscribes _scanclient_ScanEventReported and calls
 * PerformScan. From then on the event handler drives all progress, status, result and remediation
 * state, and on a completed event it hands any conclude packet to ShowRemediationScanResult.
 * Pause, resume, cancel, report and back commands call back into internal methods here.
 * BackFromScan can hold navigation on a background task until ClosePrompt answers the
 * disinfect-later prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.Net.Scanners;
using Jalvivik.ManagementConsole.VM.Shared;
using Timer = System.Timers.Timer;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.VM.Security
{
    // AntiVirus..
    public class ScanPageVM : BaseVM, IDisposable
    {
        /// <summary>
        /// Folder list used only when a custom scan starts without a request packet; DoWork copies
        /// it into the packet's scan paths, so it must be non-null by then because List.AddRange
        /// throws on a null collection.
        /// </summary>
        public List<string> scanfolders;

        private ManagedUIElement _pnlPause;
        /// <summary>
        /// Unlike the other properties, this setter has no equality check, so every assignment
        /// raises a change notification, even with the same instance.
        /// </summary>
        public ManagedUIElement pnlPause
        {
            get { return _pnlPause; }
            set { _pnlPause = value; NotifyPropertyChanged("pnlPause"); }
        }

        private string _lblStatus_Text;
        /// <summary>
        /// Also raises lblPageTitleWithStatus_Text, because that composed title is rebuilt from
        /// scan state whenever the status line changes.
        /// </summary>
        public string lblStatus_Text { 
            get { return _lblStatus_Text; }
            set
            {
                // Setters in this class compare before storing, so assigning an equal value raises
                // no PropertyChanged; for strings this is value equality, so "0" twice notifies
                // once.
                if (value != _lblStatus_Text)
                {
                    _lblStatus_Text = value;
                    NotifyPropertyChanged("lblStatus_Text");
                    NotifyPropertyChanged("lblPageTitleWithStatus_Text");
                }
            }
        }

        private string _lblResult_Text;
        /// <summary>
        /// Result shown when the scan finishes
        /// </summary>
        public string lblResult_Text{
            get { return _lblResult_Text; }
            set
            {
                if (value != _lblResult_Text)
                {
                    _lblResult_Text = value;
                    NotifyPropertyChanged("lblResult_Text");
                    // Also raises the composed title, which may change wording once a result is
                    // reported.
                    NotifyPropertyChanged("lblPageTitleWithStatus_Text");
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
        public string lblFilesScanned_Text{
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

        private string _progress_status;
        /// <summary>
        /// Visual representation ot what to show on the progress, display an icon instead of a string
        /// </summary>
        public string progress_status
        {
            get { return _progress_status; }
            set
            {
                if (value != _progress_status)
                {
                    _progress_status = value;
                    NotifyPropertyChanged("progress_status");
                    // Also raises lblPageTitleWithStatus_Text because a new progress state often
                    // comes with a scan state change. The values this class assigns are "Seeking",
                    // "Pending", "WorkingNoProgress", "Working", "Paused", "Success", "Warning"
                    // and "Failure".
                    NotifyPropertyChanged("lblPageTitleWithStatus_Text");
                }
            }
        }

        private string _progress_text;
        /// <summary>
        /// A percentage or text displayed inside the progress icon
        /// </summary>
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

        private int _progress_percentage;
        /// <summary>
        /// Written only by InitializeUI and by the ProgressChaser callback in the event handler, so
        /// it steps from the previous reported percentage toward the new one instead of jumping.
        /// </summary>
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

        private bool _pnlScanFailed_Visible;
        public bool pnlScanFailed_Visible
        {
            get { return _pnlScanFailed_Visible; }
            set
            {
                if (value != _pnlScanFailed_Visible)
                {
                    _pnlScanFailed_Visible = value;
                    NotifyPropertyChanged("pnlScanFailed_Visible");
                }
            }
        }

        private bool _lblThreatsDetectedZeroCount_Visible;
        /// <summary>
        /// Every place in this class that writes one of lblThreatsDetectedZeroCount_Visible,
        /// lblThreatsDetecteRemediated_Visible and lblThreatsDetectedCount_Visible writes all
        /// three, with exactly one of them true, so the view shows one threat label at a time.
        /// </summary>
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

        private bool _lblThreatsDetecteRemediated_Visible;
        public bool lblThreatsDetecteRemediated_Visible
        {
            get { return _lblThreatsDetecteRemediated_Visible; }
            set
            {
                if (value != _lblThreatsDetecteRemediated_Visible)
                {
                    _lblThreatsDetecteRemediated_Visible = value;
                    NotifyPropertyChanged("lblThreatsDetecteRemediated_Visible");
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

        private string _lblPageTitle_Text;
        /// <summary>
        /// This title is updated during the scan, make sure you your not overwriting the title you want.
        /// </summary>
        public string lblPageTitle_Text
        {
            get { return _lblPageTitle_Text; }
            set
            {
                if (value != _lblPageTitle_Text)
                {
                    _lblPageTitle_Text = value;
                    NotifyPropertyChanged("lblPageTitle_Text");
                    // One title change raises four notifications: the raw title, its shortened
                    // form, the running label and the title with status, because the last three
                    // are computed from this value and keep no state of their own.
                    NotifyPropertyChanged("lblPageTitle_Text_t");
                    NotifyPropertyChanged("lblRunning_Text");
                    NotifyPropertyChanged("lblPageTitleWithStatus_Text");
                }
            }
        }

        /// <summary>
        /// Read-only view of the page title passed through TrimEndWithDots with 55;
        /// lblPageTitleWithStatus_Text and lblRunning_Text format this form rather than the raw
        /// title.
        /// </summary>
        public string lblPageTitle_Text_t { get { return lblPageTitle_Text.TrimEndWithDots(55); } }

        private string _lblPageReportTitle_Text;
        public string lblPageReportTitle_Text
        {
            get { return _lblPageReportTitle_Text; }
            set
            {
                if (value != _lblPageReportTitle_Text)
                {
                    _lblPageReportTitle_Text = value;
                    NotifyPropertyChanged("lblPageReportTitle_Text");
                }
            }
        }

        /// <summary>
        /// Picks the title format from the scan client's current status and result. A Completed
        /// status with Aborted result uses the aborted format, Completed with Failure uses the
        /// failed format, any other completed result uses the complete format, and every
        /// non-completed status uses the progress format. It reads _scanclient directly, so the
        /// client must exist before the view reads this.
        /// </summary>
        public string lblPageTitleWithStatus_Text
        {
            get
            {
                if ( _scanclient.CurrentScanStatus == ScanStatus.Completed)
                {
                    if (_scanclient.CurrentScanResult == ScanResult.Aborted)
                    {
                        return Resx("JID_MC_LABEL_SCAN_TITLE_ABORTED_F", lblPageTitle_Text_t);
                    }
                    if (_scanclient.CurrentScanResult == ScanResult.Failure)
                    {
                        return Resx("JID_MC_LABEL_SCAN_TITLE_FAILED_F", lblPageTitle_Text_t);
                    }
                    return Resx("JID_MC_LABEL_SCAN_TITLE_COMPLETE_F", lblPageTitle_Text_t);
                }
                return Resx("JID_MC_LABEL_SCAN_TITLE_PROGRESS_F", lblPageTitle_Text_t);
            }
        }

        /// <summary>
        /// Chooses the remediate format while lblRemediating_Visible is true and the scanning
        /// format otherwise; lblRemediating_Visible is set from the request packet's RemediateScan
        /// flag in InitializeUI.
        /// </summary>
        public string lblRunning_Text
        {
            get
            {
                return Resx(lblRemediating_Visible ? "JID_MC_LABEL_REMEDIATE_F" : "JID_MC_LABEL_SCANNING_F", lblPageTitle_Text_t);
            }
        }

        private ICommand _btnPause_Click;
        /// <summary>
        /// The command properties are filled in the constructor; their setters raise no
        /// notification, so a replacement after binding is not seen by the view.
        /// </summary>
        public ICommand btnPause_Click
        {
            get { return _btnPause_Click; }
            set { _btnPause_Click = value; }
        }

        private ICommand _btnResume_Click;

        public ICommand btnResume_Click
        {
            get { return _btnResume_Click; }
            set { _btnResume_Click = value; }
        }

        private ICommand _btnCancel_Click;

        public ICommand btnCancel_Click
        {
            get { return _btnCancel_Click; }
            set { _btnCancel_Click = value; }
        }

        private ICommand _btnReboot_Click;

        public ICommand btnReboot_Click
        {
            get { return _btnReboot_Click; }
            set { _btnReboot_Click = value; }
        }

        private ICommand _btnReport_Click;

        public ICommand btnReport_Click
        {
            get { return _btnReport_Click; }
            set { _btnReport_Click = value; }
        }

        private ICommand _btnBackFromScan_Click;

        public ICommand btnBackFromScan_Click
        {
            get { return _btnBackFromScan_Click; }
            set { _btnBackFromScan_Click = value; }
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

        private bool _btnReportOnly_Visible;
        public bool btnReportOnly_Visible
        {
            get { return _btnReportOnly_Visible; }
            set
            {
                if (value != _btnReportOnly_Visible)
                {
                    _btnReportOnly_Visible = value;
                    NotifyPropertyChanged("btnReportOnly_Visible");
                }
            }
        }

        private string _btnViewReport_Text;
        public string btnViewReport_Text
        {
            get { return _btnViewReport_Text; }
            set
            {
                if (value != _btnViewReport_Text)
                {
                    _btnViewReport_Text = value;
                    NotifyPropertyChanged("btnViewReport_Text");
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

        #region ANALYZE

        private bool _lblCPULoad_Visible;
        public bool lblCPULoad_Visible
        {
            get { return _lblCPULoad_Visible; }
            set
            {
                if (value != _lblCPULoad_Visible)
                {
                    _lblCPULoad_Visible = value;
                    NotifyPropertyChanged("lblCPULoad_Visible");
                }
            }
        }

        private string _lblCPULoad_Text;
        public string lblCPULoad_Text
        {
            get { return _lblCPULoad_Text; }
            set
            {
                if (value != _lblCPULoad_Text)
                {
                    _lblCPULoad_Text = value;
                    NotifyPropertyChanged("lblCPULoad_Text");
                }
            }
        }

        private bool _pnlShutdownWhenCompleteOption;
        /// <summary>
        /// Shown if current scan is full/quick/custom/shell
        /// </summary>
        public bool pnlShutdownWhenCompleteOption
        {
            get { return _pnlShutdownWhenCompleteOption; }
            set
            {
                if (value != _pnlShutdownWhenCompleteOption)
                {
                    _pnlShutdownWhenCompleteOption = value;
                    NotifyPropertyChanged("pnlShutdownWhenCompleteOption");
                }
            }
        }

        private bool _chkShutdownWhenComplete_Checked;
        public bool chkShutdownWhenComplete_Checked
        {
            get { return _chkShutdownWhenComplete_Checked; }
            set
            {
                if (value != _chkShutdownWhenComplete_Checked)
                {
                    _chkShutdownWhenComplete_Checked = value;
                    // Forwards the user's choice to the scan client. Code that only mirrors a
                    // value reported by the client writes _chkShutdownWhenComplete_Checked
                    // directly and raises the notification itself, so the value is not sent back
                    // to the client.
                    if (_scanclient != null)
                    {
                        _scanclient?.SetShutdownWhenScanCompletes(value);
                    }
                    NotifyPropertyChanged("chkShutdownWhenComplete_Checked");
                }
            }
        }

        private bool _lblAutoShutdownMessage_Visible;
        public bool lblAutoShutdownMessage_Visible
        {
            get { return _lblAutoShutdownMessage_Visible; }
            set
            {
                if (value != _lblAutoShutdownMessage_Visible)
                {
                    _lblAutoShutdownMessage_Visible = value;
                    NotifyPropertyChanged("lblAutoShutdownMessage_Visible");
                }
            }
        }

        private string _lblAutoShutdownMessage_Text;
        public string lblAutoShutdownMessage_Text
        {
            get { return _lblAutoShutdownMessage_Text; }
            set
            {
                if (value != _lblAutoShutdownMessage_Text)
                {
                    _lblAutoShutdownMessage_Text = value;
                    NotifyPropertyChanged("lblAutoShutdownMessage_Text");
                }
            }
        }

        private bool _lblManualCleanup_Visible;

        public bool lblManualCleanup_Visible
        {
            get { return _lblManualCleanup_Visible; }
            set
            {
                if (value != _lblManualCleanup_Visible)
                {
                    _lblManualCleanup_Visible = value;
                    NotifyPropertyChanged("lblManualCleanup_Visible");
                }
            }
        }

        private string _lblManualCleanup_Text;
        public string lblManualCleanup_Text
        {
            get { return _lblManualCleanup_Text; }
            set
            {
                if (value != _lblManualCleanup_Text)
                {
                    _lblManualCleanup_Text = value;
                    NotifyPropertyChanged("lblManualCleanup_Text");
                }
            }
        }

        private bool _pnlScanTitleItems_Visible;
        public bool pnlScanTitleItems_Visible
        {
            get { return _pnlScanTitleItems_Visible; }
            set
            {
                if (value != _pnlScanTitleItems_Visible)
                {
                    _pnlScanTitleItems_Visible = value;
                    NotifyPropertyChanged("pnlScanTitleItems_Visible");
                }
            }
        }

        private bool _btnScanTitleItemsMore_Visible;
        public bool btnScanTitleItemsMore_Visible
        {
            get { return _btnScanTitleItemsMore_Visible; }
            set
            {
                if (value != _btnScanTitleItemsMore_Visible)
                {
                    _btnScanTitleItemsMore_Visible = value;
                    NotifyPropertyChanged("btnScanTitleItemsMore_Visible");
                }
            }
        }

        private string _lblScanTitleItems_Text;
        public string lblScanTitleItems_Text
        {
            get { return _lblScanTitleItems_Text; }
            set
            {
                if (value != _lblScanTitleItems_Text)
                {
                    _lblScanTitleItems_Text = value;
                    NotifyPropertyChanged("lblScanTitleItems_Text");
                }
            }
        }

        /// <summary>
        /// Write-only hook. A non-empty value that does not contain the file name of the current
        /// lblScanTitleItems_Text forces the expandable item list with that single entry. An empty
        /// current text gives an empty file name, which every string contains, so nothing changes;
        /// any exception is swallowed and the display stays as it was.
        /// </summary>
        public string lblScanTitleItems_Text_t
        {
            set
            {
                if (string.IsNullOrEmpty(value))
                    return;
                try
                {
                    if (!value.Contains(Path.GetFileName(lblScanTitleItems_Text)))
                    {
                        ShowScanTitleMore(new List<string>() { lblScanTitleItems_Text }, true);
                    }
                }
                catch
                {
                    
                }
            }
        }

        private string _lblScanTitleItemsMore_Text;
        public string lblScanTitleItemsMore_Text
        {
            get { return _lblScanTitleItemsMore_Text; }
            set
            {
                if (value != _lblScanTitleItemsMore_Text)
                {
                    _lblScanTitleItemsMore_Text = value;
                    NotifyPropertyChanged("lblScanTitleItemsMore_Text");
                }
            }
        }

        #endregion

        private string _btnClose_Text;
        public string btnClose_Text
        {
            get { return _btnClose_Text; }
            set
            {
                if (value != _btnClose_Text)
                {
                    _btnClose_Text = value;
                    NotifyPropertyChanged("btnClose_Text");
                }
            }
        }

        private string _lblPromptClose_Text;
        public string lblPromptClose_Text
        {
            get { return _lblPromptClose_Text; }
            set
            {
                if (value != _lblPromptClose_Text)
                {
                    _lblPromptClose_Text = value;
                    NotifyPropertyChanged("lblPromptClose_Text");
                }
            }
        }
        private string _lblPromptCloseTitle_Text;
        public string lblPromptCloseTitle_Text
        {
            get { return _lblPromptCloseTitle_Text; }
            set
            {
                if (value != _lblPromptCloseTitle_Text)
                {
                    _lblPromptCloseTitle_Text = value;
                    NotifyPropertyChanged("lblPromptCloseTitle_Text");
                }
            }
        }
        private string _btnPromptCloseYes_Text;
        public string BtnPromptCloseYes_Text
        {
            get { return _btnPromptCloseYes_Text; }
            set
            {
                if (value != _btnPromptCloseYes_Text)
                {
                    _btnPromptCloseYes_Text = value;
                    NotifyPropertyChanged("BtnPromptCloseYes_Text");
                }
            }
        }

        private string _btnPromptCloseNo_Text;
        public string BtnPromptCloseNo_Text
        {
            get { return _btnPromptCloseNo_Text; }
            set
            {
                if (value != _btnPromptCloseNo_Text)
                {
                    _btnPromptCloseNo_Text = value;
                    NotifyPropertyChanged("BtnPromptCloseNo_Text");
                }
            }
        }

        /// <summary>
        /// Each tuple holds prompt title, message, yes-button text and no-button text, in the order
        /// SetPromptProperties reads them. The Resx lookups run once, when the instance is built,
        /// before the constructor body.
        /// </summary>
        private Tuple<string, string, string, string> PROMPT_CANCEL_SCAN = new Tuple<string, string, string, string>(Resx("JID_MC_MESSAGE_SCANVIEWER_CANCEL_SCAN_TITLE"), Resx("JID_MC_MESSAGE_SCANVIEWER_CANCEL_SCAN"), Resx("JID_MC_BUTTON_CANCEL_SCAN"), Resx("JID_MC_BUTTON_RESUME_SCAN"));
        private Tuple<string, string, string, string> PROMPT_DISINFECT_LATER = new Tuple<string, string, string, string>(Resx("JID_MC_MESSAGE_SCANVIEWER_DISINFECT_TITLE"), Resx("JID_MC_MESSAGE_SCANVIEWER_DISINFECT_LATER"), Resx("JID_MC_BUTTON_DISINFECT_LATER"), Resx("JID_MC_BUTTON_DISINFECT_NOW"));

        private bool _lblRemediating_Visible;
        /// <summary>
        /// Set from the request packet's RemediateScan flag in InitializeUI; besides its own
        /// notification it selects the remediate wording in lblRunning_Text.
        /// </summary>
        public bool lblRemediating_Visible { get { return _lblRemediating_Visible; } set { if (value != _lblRemediating_Visible) { _lblRemediating_Visible = value; NotifyPropertyChanged("lblRemediating_Visible"); } } }

        private bool _animRemediation_Visible;
        public bool animRemediation_Visible
        {
            get
            {
                return _animRemediation_Visible;
            }
            set
            {
                if (value != _animRemediation_Visible)
                {
                    _animRemediation_Visible = value;
                    NotifyPropertyChanged("animRemediation_Visible");
                }
            }
        }

        private bool _pnlRemediationFooterMessageGreen_Visible;
        public bool pnlRemediationFooterMessageGreen_Visible
        {
            get
            {
                return _pnlRemediationFooterMessageGreen_Visible;
            }
            set
            {
                if (value != _pnlRemediationFooterMessageGreen_Visible)
                {
                    _pnlRemediationFooterMessageGreen_Visible = value;
                    NotifyPropertyChanged("pnlRemediationFooterMessageGreen_Visible");
                }
            }
        }

        private bool _pnlRemediationFooterMessageRed_Visible;
        public bool pnlRemediationFooterMessageRed_Visible
        {
            get
            {
                return _pnlRemediationFooterMessageRed_Visible;
            }
            set
            {
                if (value != _pnlRemediationFooterMessageRed_Visible)
                {
                    _pnlRemediationFooterMessageRed_Visible = value;
                    NotifyPropertyChanged("pnlRemediationFooterMessageRed_Visible");
                }
            }
        }

        private string _lblRemediationFooterMessage_Text;
        public string lblRemediationFooterMessage_Text
        {
            get { return _lblRemediationFooterMessage_Text; }
            set
            {
                if (value != _lblRemediationFooterMessage_Text)
                {
                    _lblRemediationFooterMessage_Text = value;
                    NotifyPropertyChanged("lblRemediationFooterMessage_Text");
                }
            }
        }

        private bool _pnlRemediationSummary_Visible;
        public bool pnlRemediationSummary_Visible
        {
            get
            {
                return _pnlRemediationSummary_Visible;
            }
            set
            {
                if (value != _pnlRemediationSummary_Visible)
                {
                    _pnlRemediationSummary_Visible = value;
                    NotifyPropertyChanged("pnlRemediationSummary_Visible");
                }
            }
        }

        private string _lblThreatesResolvedCount_Text;
        public string lblThreatesResolvedCount_Text
        {
            get { return _lblThreatesResolvedCount_Text; }
            set
            {
                if (value != _lblThreatesResolvedCount_Text)
                {
                    _lblThreatesResolvedCount_Text = value;
                    NotifyPropertyChanged("lblThreatesResolvedCount_Text");
                    // lblResolveCountZero_Visible is derived from this text, so it is raised here
                    // as well.
                    NotifyPropertyChanged("lblResolveCountZero_Visible");
                }
            }
        }

        /// <summary>
        /// True only when the resolved count text is exactly "0"; a null text or any other number
        /// gives false.
        /// </summary>
        public bool lblResolveCountZero_Visible
        {
            get
            {
                return lblThreatesResolvedCount_Text == "0";
            }
        }

        private string _lblThreatesResolved_Text;
        public string lblThreatesResolved_Text
        {
            get { return _lblThreatesResolved_Text; }
            set
            {
                if (value != _lblThreatesResolved_Text)
                {
                    _lblThreatesResolved_Text = value;
                    NotifyPropertyChanged("lblThreatesResolved_Text");
                }
            }
        }

        private bool _pnlRemediationSummaryInfected_Visible;
        public bool pnlRemediationSummaryInfected_Visible
        {
            get
            {
                return _pnlRemediationSummaryInfected_Visible;
            }
            set
            {
                if (value != _pnlRemediationSummaryInfected_Visible)
                {
                    _pnlRemediationSummaryInfected_Visible = value;
                    NotifyPropertyChanged("pnlRemediationSummaryInfected_Visible");
                }
            }
        }

        private string _lblThreatesInfectedCount_Text;
        public string lblThreatesInfectedCount_Text
        {
            get { return _lblThreatesInfectedCount_Text; }
            set
            {
                if (value != _lblThreatesInfectedCount_Text)
                {
                    _lblThreatesInfectedCount_Text = value;
                    NotifyPropertyChanged("lblThreatesInfectedCount_Text");
                }
            }
        }



        /// <summary>
        /// once scan request is approved this will be the scanclient perfoming the scan
        /// </summary>
        protected AVScanClient _scanclient;
        /// <summary>
        /// The packet actually sent to the scan client: either the requested packet or one built in
        /// DoWork. PrepareToHide clears it.
        /// </summary>
        private AVScanRequestPacket _scanPacket;
        /// <summary>
        /// Packet handed in through PrepareToShowExt; when null, DoWork builds a packet from
        /// _scanType. InitializeUI also reads it to turn the remediation labels on.
        /// </summary>
        private AVScanRequestPacket _requestedScanPacket;
        /// <summary>
        /// True while ScanWorker is running DoWork; StartScan uses it to choose between starting
        /// the worker and flagging a restart.
        /// </summary>
        public bool IsScanInProgress
        {
            get { return ScanWorker.IsBusy; }
        }
        /// <summary>
        /// Once the scan finishes
        /// </summary>
        public ScanDetailsVM ScanReport { get; set; }

        /// <summary>
        /// Mode of the scan shown on this page, taken from the packet in DoWork and replaced by the
        /// mode of another scan when the client reports one. SetShutdownWhenCompleteOption uses it
        /// when a Running status arrives.
        /// </summary>
        private AVUtils.ScanMode _currentScanMode;

        private bool _pnlPromptClose_Visible;
        public bool pnlPromptClose_Visible
        {
            get
            {
                return _pnlPromptClose_Visible;
            }
            set
            {
                if (value != _pnlPromptClose_Visible)
                {
                    _pnlPromptClose_Visible = value;
                    NotifyPropertyChanged("pnlPromptClose_Visible");
                }
            }
        }

        private bool _btnCancel_Enabled;
        public bool btnCancel_Enabled
        {
            get
            {
                return _btnCancel_Enabled;
            }
            set
            {
                if (value != _btnCancel_Enabled)
                {
                    _btnCancel_Enabled = value;
                    NotifyPropertyChanged("btnCancel_Enabled");
                }
            }
        }

        public bool IsInfected
        {
            get
            {
                return _IsInfected;
            }
            set
            {
                if (value != _IsInfected)
                {
                    // Changes are dropped unless the OnMalwareDetectSwitchRedBackLight setting
                    // parsed to true, so with that setting missing or unparsable IsInfected stays
                    // false.
                    if (!_allowRedLight)
                        return;
                    _IsInfected = value;
                    NotifyPropertyChanged("IsInfected");
                }
            }
        }

        /// <summary>
        /// InitializeUI sets the starting value and the completion branch of the event handler
        /// replaces it when threats were found and some remain infected; nothing else in this class
        /// writes it.
        /// </summary>
        public string FooterMessageColorOveride
        {
            get { return _footerMessageColorOveride; }
            set
            {
                if (value != _footerMessageColorOveride)
                {
                    _footerMessageColorOveride = value;
                    NotifyPropertyChanged("FooterMessageColorOveride");
                }
            }
        }
        #region Backgroundworker to perform scan. 
        /// <summary>
        /// this is the only worker becasue they will not scan at the same time
        /// </summary>
        /// 
        internal readonly BackgroundWorker ScanWorker;
        #endregion

        #region Local private variables here
        /// <summary>
        /// Scan kind as a string ("Full", "Quick", "Custom", "Shell", "Scheduled", "QuickV2",
        /// "OptimizationScan"), set by StartScan and overridden in DoWork from a running scan's or
        /// request packet's mode.
        /// </summary>
        private string _scanType;
        private bool _IsInfected;
        private string _footerMessageColorOveride;
        /// <summary>
        /// True until the first percentage arrives for a scan, so the first progress step starts
        /// from that value instead of from the previous scan's value.
        /// </summary>
        private bool _firstData = true;
        /// <summary>
        /// Set by StartScan when a scan is already running; RunWorkerCompleted reads it to start
        /// the worker again and then clears it.
        /// </summary>
        private bool _retry;
        /// <summary>
        /// Last percentage reported, used as the start value of the next progress step.
        /// </summary>
        private int _prevScanProgress;
        /// <summary>
        /// When true, BackFromScan shows the close prompt and waits for an answer before leaving
        /// the page.
        /// </summary>
        public bool _disinfectLater;
        /// <summary>
        /// Parsed from configuration in the constructor; gates every change to IsInfected.
        /// </summary>
        private bool _allowRedLight;
        private ICommand _btnClosePrompt_Click;
        /// <summary>
        /// Created anew on each prompted BackFromScan; ClosePrompt sets it to release the waiting
        /// task.
        /// </summary>
        private AutoResetEvent _closeRequestEvent;
        /// <summary>
        /// Answer from the close prompt, written by ClosePrompt before it signals the event so the
        /// waiting task reads the new value.
        /// </summary>
        private bool _allowClose;
        #endregion

        #region Constructors and UI initialization
        /// <summary>
        /// Wiring happens in this order: configuration, timer, report view model, commands, worker
        /// and its events, and finally InitializeUI, which gives every bound property its starting
        /// value.
        /// </summary>
        public ScanPageVM(BaseVM parent, ViewMode viewMode) : base(parent,viewMode)
        {
            // TryParse writes false into _allowRedLight when the setting is absent or not a
            // boolean, so the red light is off unless configured.
            bool.TryParse(ConfigurationManager.AppSettings["OnMalwareDetectSwitchRedBackLight"], out _allowRedLight);

            // timer
            _timer = new Timer();
            _timer.Elapsed += OnTimedEvent;
            // With a 1000 ms interval each Elapsed event adds one second to _secondsSinceScan.
            _timer.Interval = 1000;

            // UI Effects
            pnlPause = new ManagedUIElement();
            ScanReport = new ScanDetailsVM(this, ViewMode.Modal);
            ScanReport.Modal.ShowCloseButton=false;

            // button and custom events
            _btnPause_Click = new ScanPagePauseCommand(this);
            _btnResume_Click = new ScanPageResumeCommand(this);
            _btnCancel_Click = new RelayCommand(CancelScan);
            _btnReboot_Click = new ScanPageRebootCommand(this);
            _btnReport_Click = new ScanPageReportCommand(this);
            _btnBackFromScan_Click = new ScanPageBackFromScan(this);
            btnClosePrompt_Click = new ScanPageClosePromptCommand(this);

            // A single worker for every scan on this page; a second StartScan during a run is
            // turned into a restart through _retry rather than a second worker.
            ScanWorker = new BackgroundWorker();

            // ScanWorker Events
            this.ScanWorker.DoWork += new DoWorkEventHandler(ScanWorker_DoWork);
            this.ScanWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ScanWorker_RunWorkerCompleted);

            InitializeUI();
        }

        /// <summary>
        /// Clears the request packet and running-scan model, so a StartScan without a later
        /// PrepareToShowExt builds a fresh packet from the scan type.
        /// </summary>
        public override void PrepareToShow()
        {
            _requestedScanPacket = null;
            _runningScan = null;
        }

        public override void PrepareToShowExt(object param)
        {
            if (param == null)
            {
                _requestedScanPacket = null;
                return;
            }
            try
            {
                // The as-cast yields null for a parameter of any other type, which leads DoWork to
                // build its own packet.
                _requestedScanPacket = param as AVScanRequestPacket;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to GetRequestPacket: " + ex);
            }
        }

        /// <summary>
        /// Stops client events and the timer and drops both packets; _scanclient itself is kept, so
        /// PauseScan, CancelScan and ShowReport still reach the last client.
        /// </summary>
        public override void PrepareToHide()
        {
            _requestedScanPacket = null;
            _scanPacket = null;
            _scanclient?.StopListening();
            _timer?.Stop();
        }

        private RunningScanModel _runningScan;
        /// <summary>
        /// Resets the UI, records the scan type and optional running-scan model, and clears
        /// _disinfectLater. If the worker is busy it sets _retry and tells the client to stop
        /// listening, and RunWorkerCompleted starts the new scan once the old DoWork returns;
        /// otherwise it starts the worker at once. Since InitializeUI reads _requestedScanPacket,
        /// set the packet through PrepareToShowExt before calling this.
        /// </summary>
        public void StartScan(string scanType, RunningScanModel model = null)
        {
            InitializeUI();

            _runningScan = model;
            _scanType = scanType;
            _disinfectLater = false;
            /* If the scan is already on 
             * cancel it
             * and try to reopen it again
             * whem the cancel is completed
             */
            if (IsScanInProgress)
            {
                _retry = true;
                _scanclient?.StopListening();
            }
            else
            {
                if (!IsScanInProgress)
                {
                    ScanWorker.RunWorkerAsync();
                }
            }
        }

        private void InitializeUI()
        {
            #region init the properties
            // The UI Binded propories
            //------------------------
            animRemediation_Visible = _requestedScanPacket==null? false : _requestedScanPacket.RemediateScan;
            // A request packet asking for remediation turns on the remediating label and
            // animation; with no packet both are off.
            lblRemediating_Visible = _requestedScanPacket == null ? false : _requestedScanPacket.RemediateScan;
            lblStatus_Text = Resx("JID_MCD_LABEL_SCAN_STATUS_INITIALIZING");//"Initializing";
            lblResult_Text = "";
            lblPath_Text = Resx("JID_MCD_MSG_SCAN_INITIALIZING");//"Seeking items to scan...";
            lblFilesScanned_Text = "0";
            lblTimeElapsed_Text = "0:00:00";
            lblThreatsDetectedCount_Text = "0";
            progress_status = "Seeking";
            progress_percentage = 0;
            progress_text = "";
            panelScanningItem_Visisble = true;
            lblThreatsDetectedZeroCount_Visible = true;
            lblThreatsDetecteRemediated_Visible = false;
            lblThreatsDetectedCount_Visible = false;
            lblPageTitle_Text = Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN");// "Security scan";
            btnPause_Visible = true;
            btnResume_Visible = false;
            pnlScanResultRebot_Visible = false;
            pnlScanControls_Visible = false;
            lblPercentageComplete_Visible = false;
            pnlScanPage_Visible = true;
            pnlScanPageReport_Visible = false;
            btnReport_Visible = false;
            btnReportOnly_Visible = false;
            lblResultThreatsDetected_Visible = false;
            lblResultThreatsDetectedZeroCount_Visible = false;
            lblExtraErrorMessage_Visible = false;
            pnlErrorMessage_Visible = false;
            lblCPULoad_Visible = false;
            lblCPULoad_Text = "";
            pnlShutdownWhenCompleteOption = false;
            // Written to the backing field so the reset does not call SetShutdownWhenScanCompletes
            // on the client; the notification is raised by hand.
            _chkShutdownWhenComplete_Checked = false;
            NotifyPropertyChanged("chkShutdownWhenComplete_Checked");
            lblAutoShutdownMessage_Visible = false;
            lblManualCleanup_Visible = false;
            pnlScanTitleItems_Visible = false;//hide for now becaus it overlaps the title
            btnScanTitleItemsMore_Visible = false;
            lblScanTitleItems_Text = "";
            lblScanTitleItemsMore_Text = "";
            btnClose_Text = Resx("JID_MC_BUTTON_CLOSE");// "Close";
            // Restores the cancel-scan wording in the close prompt, since a previous completed
            // scan may have switched it to the disinfect-later wording.
            SetPromptProperties(PROMPT_CANCEL_SCAN);

            //Remediation
            pnlRemediationFooterMessageGreen_Visible = false;
            pnlRemediationFooterMessageRed_Visible = false;
            lblThreatesResolvedCount_Text = "0";
            lblThreatesResolved_Text = Resx("JID_MC_LABEL_SECURITY_SCAN_THREATS_DETECTED");
            pnlPromptClose_Visible = false;
            pnlRemediationSummaryInfected_Visible = false;
            pnlRemediationSummary_Visible = false;
            btnCancel_Enabled = true;
            IsInfected = false;

            // Starting footer override; the completion branch of the event handler may replace it.
            FooterMessageColorOveride = "#FAFAFA";
            #endregion
        }

        /// <summary>
        /// Copies the tuple into the four prompt properties: Item1 title, Item2 message, Item3 yes
        /// text, Item4 no text.
        /// </summary>
        private void SetPromptProperties(Tuple<string, string, string, string> message_okName_cancelName)
        {
            lblPromptCloseTitle_Text = message_okName_cancelName.Item1;
            lblPromptClose_Text = message_okName_cancelName.Item2;
            BtnPromptCloseYes_Text = message_okName_cancelName.Item3;
            BtnPromptCloseNo_Text = message_okName_cancelName.Item4;
        }
        #endregion

        #region Time 
        /// <summary>
        /// Adds one second per timer tick and reformats it; for example the 3725th tick shows
        /// "1:02:05".
        /// </summary>
        protected virtual void OnTimedEvent(Object sender, ElapsedEventArgs e)
        {
            _secondsSinceScan++;
            lblTimeElapsed_Text=GetTimeDisplay(_secondsSinceScan);
        }

        private long _secondsSinceScan;
        private readonly Timer _timer;
        #endregion


        #region Scan Worker Work and Worker completed
        /// <summary>
        /// Runs when DoWork returns. Only a pending restart does anything: the UI is reset and the
        /// worker started again before _retry is cleared.
        /// </summary>
        private void ScanWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_retry)
            {
                //start everything again
                InitializeUI();
                ScanWorker.RunWorkerAsync();
                _retry = false;
            }
        }

        /// <summary>
        /// Maps a scan mode to the string key used by FillPacketScanType and GetScanNameFromType.
        /// "OptimizationScan" has no title of its own in GetScanNameFromType and gets the generic
        /// title; an unmapped mode returns "Unknown", for which FillPacketScanType sets no mode.
        /// </summary>
        public static string ScanModeToStr(AVUtils.ScanMode mode)
        {
            switch (mode)
            {
                case AVUtils.ScanMode.scanModeQuickScan:
                    return "Quick";
                case AVUtils.ScanMode.scanModeFullScan:
                    return "Full";
                case AVUtils.ScanMode.scanModeCustomScan:
                    return "Custom";
                case AVUtils.ScanMode.scanModeShellScan:
                    return "Shell";
                case AVUtils.ScanMode.scanModeScheduledScan:
                    return "Scheduled";
                case AVUtils.ScanMode.scanModeQuickV2:
                    return "QuickV2";
                case Jalvivik.ObjectModule.AVUtils.ScanMode.scanModeOptimization:
                    return "OptimizationScan";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Runs on the worker thread. It picks the packet (the requested one, or a new one whose ID
        /// is the running scan's ID or a new GUID), derives the scan type, fills the packet and
        /// title, resets progress tracking, then creates the client and starts the scan. Property
        /// changes made here are raised from the worker thread.
        /// </summary>
        private void ScanWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _secondsSinceScan = 0;
            _timer.Stop();

            var featureDataAccess = new FeaturesDataAccess();

            // get scanobj
            _scanPacket = _requestedScanPacket ?? new AVScanRequestPacket(_runningScan?.ID ?? Guid.NewGuid().ToString());
            // Attaching to a scan that already runs: the packet only hooks to the existing scan,
            // takes its visibility, and the scan type comes from the running scan's mode instead
            // of the StartScan argument.
            if (_runningScan != null) // AV hooking
            {
                _scanPacket.HookToExistingScanOnly = true;
                _scanPacket.VisibilityType = _runningScan.Visibility;
                _scanType = ScanModeToStr((AVUtils.ScanMode)_runningScan.ScanMode);
            }

            if (_requestedScanPacket != null && _requestedScanPacket != null) // AV scan hooking
            {
                _scanType = ScanModeToStr(_requestedScanPacket.ScanMode);
            }

            // Only a packet built here needs its mode set; a requested packet already carries its
            // own mode.
            if (_requestedScanPacket == null)
            {
                FillPacketScanType(_scanPacket, _scanType);
            }

            string title;
            // A custom scan without a request packet takes its paths from scanfolders.
            if (_scanType == "Custom" && _requestedScanPacket == null)
            {
                Logger.Instance.Warn("Custom scan missing request packet - reverting to old code");
                var paths = new List<string>();
                paths.AddRange(scanfolders);
                _scanPacket.SetScanPaths(paths);
            }

            // The packet's own ScanName wins; the type-based title is used only when that name is
            // null or empty.
            title = _scanPacket.ScanName;
            if (string.IsNullOrEmpty(title))
            {
                title = GetScanNameFromType(_scanType);
            }
            lblPageTitle_Text = title;
            lblPageReportTitle_Text = Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN_REPORT_DYNAMIC", title);

            // Shows the packet's paths in the title area; ShowScanTitleMore hides that area for a
            // null or empty list.
            ShowScanTitleMore(_scanPacket.GetScanPaths());

            _currentScanMode = _scanPacket.ScanMode;
            // Progress tracking is reset before the client exists, so the first progress event of
            // this scan starts a fresh chase.
            _prevScanProgress = 0;
            _firstData = true;
            // invoke the act on certain dependency properties
            _scanclient = new AVScanClient(_scanPacket, false);
            // The handler is attached before PerformScan so events raised as soon as the scan
            // starts reach it.
            _scanclient.ScanEventReported += _scanclient_ScanEventReported;
            _scanclient.PerformScan();
        }

        /// <summary>
        /// Returns a localized title for each known type string; "OptimizationScan", "Unknown" and
        /// any other value get the generic security-scan title.
        /// </summary>
        private string GetScanNameFromType(string scanType)
        {
            if (scanType == "Full")
                return Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN_FULL");
            if (scanType == "Quick")
                return Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN_QUICK");
            if (scanType == "Custom")
                return Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN_CUSTOM");
            if (scanType == "Shell")
                return Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN_SHELL");
            if (scanType == "Scheduled")
                return Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN_SCHEDULED");
            if (scanType == "QuickV2")
                return Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN_QUICKV2");
            return Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN");
        }

        /// <summary>
        /// Each known type string calls one mode setter on _scanPacket; note "Quick" calls
        /// SetSystemScanMode, and an unmatched string leaves the packet's mode as it was.
        /// </summary>
        private void FillPacketScanType(AVScanRequestPacket packet, string scanType)
        {
            if (_scanType == "Full")
            {
                _scanPacket.SetFullScanMode();
            }
            if (_scanType == "Quick")
            {
                _scanPacket.SetSystemScanMode();
            }
            if (_scanType == "Custom")
            {
                _scanPacket.SetCustomScanMode();
            }
            if (_scanType == "Shell")
            {
                _scanPacket.SetShellScanMode();
            }
            if (_scanType == "Scheduled")
            {
                _scanPacket.SetScheduledScanMode();
            }
            if (_scanType=="QuickV2")
            {
                _scanPacket.SetQuickScanV2Mode();
            }
            if (_scanType == "OptimizationScan")
            {
                _scanPacket.SetLearningScanMode();
            }
        }

        /// <summary>
        /// Formats a path as file-in-directory text, for example "C:\data\a.txt" gives file "a.txt"
        /// in "C:\data". A root such as "C:\" has an empty file name, so the path is returned as
        /// is, as it is when either part is missing or an exception occurs.
        /// </summary>
        private static string GetPathDesc(string path)
        {
            try
            {
                var filename = Path.GetFileName(path);
                var dir = Path.GetDirectoryName(path);
                if (String.IsNullOrEmpty(filename) || string.IsNullOrEmpty(dir))
                    return path;
                return Resx("JID_MC_LABEL_FILE_IN_DIR", filename, dir);
            }
            catch { }
            return path;
        }

        /// <summary>
        /// With no paths the title-items area is cleared and hidden. With paths, the expandable
        /// list is used when there is more than one path, the title is over 35 characters, or force
        /// is true; otherwise the single path is shown as it is and the more button is hidden.
        /// </summary>
        private void ShowScanTitleMore(List<string> paths, bool force = false)
        {
            if (paths==null || paths.Count == 0)
            {
                this.pnlScanTitleItems_Visible = false;
                this.btnScanTitleItemsMore_Visible = false;
                this.lblScanTitleItems_Text = string.Empty;
                this.lblScanTitleItemsMore_Text = string.Empty;
            }
            else
            {
                this.pnlScanTitleItems_Visible = true;
                // Uses the non-short-circuit | operator, so all three conditions are evaluated;
                // lblPageTitle_Text must be non-null here.
                bool longTitle = lblPageTitle_Text.Length > 35;
                if (paths.Count > 1 | longTitle | force)
                {
                    lblScanTitleItems_Text = paths.Count == 1 ? Resx("JID_MC_LBL_1_ITEN") : Resx("JID_MC_LABEL_MULTIPLE_ITEMS", paths.Count);
                    // At most 15 entries are listed, each through GetPathDesc, one per line; with
                    // 20 paths the label says 20 items, lists the first 15 and ends with a "..."
                    // line.
                    lblScanTitleItemsMore_Text = string.Join("\r\n", paths.Take(15).Select(path => GetPathDesc(path)));
                    if (paths.Count > 15)
                        lblScanTitleItemsMore_Text += "\r\n...";
                    this.btnScanTitleItemsMore_Visible = true;
                }
                else
                {
                    this.btnScanTitleItemsMore_Visible = false;
                    //show path
                    this.lblScanTitleItems_Text = paths.First();
                }
            }
        }

        /// <summary>
        /// Handles the events reported by the scan client
        /// </summary>
        /// <param name="scanEvent"></param>
        private void _scanclient_ScanEventReported(ScanEvent scanEvent)
        {
            #region active dependency properties

            // Called by the scan client for each event; it reacts by message type first (activate,
            // another scan, engine initializing, description, item infected), then by event type
            // (progress, status). Engine-initializing and description events return early and skip
            // the rest. Logging a failed result is guarded so a logging problem cannot stop the
            // handling below.
            try
            {
                if (scanEvent.Result == ScanResult.Failure)
                {
                    Logger.Instance.Error($"Scan_ProgressHandler - status:{scanEvent.Status}, message:{scanEvent.Message}, progress:{_scanclient.CurrentPercentage}");
                }
            }
            catch { }

            #region time elapsed
            // Timer events carry the scan's own elapsed seconds; a null value leaves the displayed
            // time unchanged.
            if ((scanEvent.EventType == ScanEventType.Timer))
            {
                if (scanEvent.TimeElapsedInSeconds != null)
                {
                    lblTimeElapsed_Text = GetTimeDisplay((double)scanEvent.TimeElapsedInSeconds);
                }
            }

            #endregion

            // The activate message brings the main window forward through MainWindowVM.Activate.
            if (scanEvent.MessageType == BaseScanClient.MSG_TYPE_ACTIVATE)
            {
                ((ViewNavigation.MainWindow.NVM as MainWindowVM)).Activate();
            }

            // before statuses
            #region anothser scan already running
            if (scanEvent.MessageType == BaseScanClient.MSG_TYPE_ANOTHER_SCAN)
            {
                // Another scan is already running: mode, title, message, pause state, shutdown
                // choice and path list are all read from the event data, and the page shows that
                // scan instead of the requested one. The casts assume each key is present with the
                // matching type.
                _currentScanMode = (AVUtils.ScanMode)scanEvent.Data[AVScanClient.DATAKEY_ANOTHER_SCAN_MODE_ENUM];

                var title = scanEvent.Data[AVScanClient.DATAKEY_ANOTHER_SCAN_MODE].ToString();
                this.lblPageTitle_Text = title;
                this.lblPageReportTitle_Text = Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN_REPORT_DYNAMIC", title);

                this.lblExtraErrorMessage_Visible = true;
                
                lblExtraErrorMessage_Text = scanEvent.Message;

                // A paused other scan switches the UI to the paused state, with suspended text
                // when the suspended flag is set.
                if ((bool)scanEvent.Data[BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED])
                {
                    SetUIPause((bool)scanEvent.Data[BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED]);
                }

                // Mirrors the running scan's shutdown choice into the backing field, so the client
                // is not told again what it just reported.
                bool isShutdown = (bool)scanEvent.Data[AVScanClient.DATAKEY_SHUTOWN_WHEN_COMPLETE];
                if (isShutdown != this._chkShutdownWhenComplete_Checked)
                {
                    this._chkShutdownWhenComplete_Checked = isShutdown;
                    NotifyPropertyChanged("chkShutdownWhenComplete_Checked");
                }

                // Lists the other scan's paths in the title area with the same rules as a new
                // scan.
                var paths = (List<string>)scanEvent.Data[AVScanClient.DATAKEY_ANOTHER_SCAN_PATHS];
                ShowScanTitleMore(paths);

            }

            #endregion

            // The message is shown in the path line with the error panel visible, and processing
            // of this event ends.
            if (scanEvent.MessageType == AVScanClient.MSG_TYPE_ENGINE_INITIALIZING)
            {
                //error that came throw the callback, lets show the UI error
                lblPath_Text = scanEvent.Message;
                pnlErrorMessage_Visible = true;
                return;
            }
            
            // The description replaces both the page and report titles and hides the path list,
            // then processing of this event ends.
            if (scanEvent.MessageType == AVScanClient.MSG_TYPE_SCAN_DESCRIPTION)
            {
                // title of the file or the folder, or whatever he drops on the GUI for a scan.
                var title = (string)scanEvent.Data[AVScanClient.DATAKEY_SCAN_DESC];
                this.lblPageTitle_Text = title;
                this.lblPageReportTitle_Text = Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN_REPORT_DYNAMIC", title);

                pnlScanTitleItems_Visible = false;
                return;
            }
            #endregion

            // Has a visible effect only when the red-light setting is on, since the IsInfected
            // setter drops changes otherwise.
            if (scanEvent.MessageType == AVScanClient.MSG_TYPE_ITEM_INFECTED)
            {
                IsInfected = true;
            }

            #region progress
            // Runs for progress events and for any event whose status is Completed. The progress
            // state comes from the client's current status, result and percentage rather than from
            // this event, and without the infected flag.
            if ((scanEvent.EventType == ScanEventType.Progress)
            || scanEvent.Status == ScanStatus.Completed)
            {
                progress_status = GetMyStatusFrom(_scanclient.CurrentScanStatus, _scanclient.CurrentScanResult, _scanclient.CurrentPercentage, false);

                // A non-empty message becomes the current path and hides the error panel; an empty
                // message keeps the last path.
                if (!String.IsNullOrEmpty(scanEvent.Message))
                {
                    lblPath_Text = scanEvent.Message;
                    pnlErrorMessage_Visible = false;
                }

                if (scanEvent.ItemsScanned != null)
                {
                    lblFilesScanned_Text=scanEvent.ItemsScanned.ToString();
                }

                // A positive detected count shows the count label with the number; zero shows the
                // zero label; a null count changes nothing.
                if (scanEvent.ItemsDetected != null)
                {
                    if (scanEvent.ItemsDetected > 0)
                    {
                        this.lblThreatsDetectedZeroCount_Visible  = false;
                        this.lblThreatsDetecteRemediated_Visible = false;
                        this.lblThreatsDetectedCount_Visible = true;
                        lblThreatsDetectedCount_Text=scanEvent.ItemsDetected.ToString();
                    }
                    else
                    {
                        this.lblThreatsDetectedZeroCount_Visible = true;
                        this.lblThreatsDetecteRemediated_Visible = false;
                        this.lblThreatsDetectedCount_Visible = false;
                    }

                }
                // Steps the progress from the previous percentage to the new one, for example
                // ChaseProgress(40, 55, ...) after a 40 then a 55. The callback writes the
                // percentage on each step but sets the "%" text only when the event's percentage
                // is above 0, so a 0% event keeps the previous text.
                if (scanEvent.ScanPercentage != null)
                {
                    // On the first percentage of a scan the start value is set to it, so the first
                    // step starts and ends at the same value.
                    if (_firstData)
                    {
                        _prevScanProgress = (int)scanEvent.ScanPercentage;
                    }

                    ProgressChaser.ChaseProgress(_prevScanProgress, (int)scanEvent.ScanPercentage, (val) => { progress_percentage = val; if ((int)scanEvent.ScanPercentage > 0) progress_text = val.ToString() + "%"; });

                    _prevScanProgress = (int)scanEvent.ScanPercentage;
                    _firstData = false;
                }
            }
            #endregion

            #region Status progress - puase, cannot pause, paused, remediationin progress, completed
            if (scanEvent.EventType == ScanEventType.Status)
            {

                // Cancel is disabled while the scan is aborting and enabled again by any other
                // status.
                btnCancel_Enabled = scanEvent.Status != ScanStatus.Aborting;

                // The percent-complete label belongs to the paused state, so every other status
                // hides it; SetUIPause shows it again.
                if (scanEvent.Status != ScanStatus.Paused)
                {
                    lblPercentageComplete_Visible = false;
                }

                // While aborting, progress_status is left as it is; GetMyStatusFrom would return
                // the current value for that status anyway.
                if (scanEvent.Status != ScanStatus.Aborting)
                {
                    var TotalStillInfected = 0;
                    if (scanEvent.Data != null && scanEvent.Data.ContainsKey(AVScanClient.DATAKEY_TOTAL_STILL_INFECTED_COUNT))
                    {
                        TotalStillInfected = (int)scanEvent.Data[AVScanClient.DATAKEY_TOTAL_STILL_INFECTED_COUNT];
                    }

                    // The scan counts as infected only when detections exist and some remain
                    // infected; for example 3 detected with 0 still infected gives false, so a
                    // successful completion shows "Success".
                    var hasScanDetected = scanEvent.ItemsDetected != null && scanEvent.ItemsDetected > 0 && TotalStillInfected > 0;
                    progress_status = GetMyStatusFrom(scanEvent.Status, scanEvent.Result, _scanclient.CurrentPercentage, hasScanDetected);
                }

                // Suspended is true only when the data holds the suspended key set to true;
                // missing data or key counts as not suspended.
                bool suspended = scanEvent.Data != null && scanEvent.Data.ContainsKey(BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED) && (bool)scanEvent.Data[BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED];

                // The status line is set first; the Running and Paused branches below may then
                // overwrite it.
                lblStatus_Text = MessageFromStatusChange(scanEvent.Status, scanEvent.Result, suspended);

                // Running shows the scan controls with Pause, hides Resume and the back controls,
                // and offers the shutdown option for the current mode.
                if (scanEvent.Status == ScanStatus.Running)
                {
                    pnlScanControls_Visible = true;
                    pnlBackFromScanControls_Visible = false;
                    lblStatus_Text = Resx("JID_MCD_LABEL_SCAN_STATUS_SCANNING");
                    btnPause_Visible = true;
                    btnResume_Visible =false ;
                    lblPercentageComplete_Visible = false;

                    SetShutdownWhenCompleteOption(_currentScanMode);
                }

                if (scanEvent.Status == ScanStatus.Paused)
                {
                    //Pause is diff between manual pause, another scan running pause, another scan suspended
                    SetUIPause(suspended);
                }

                // Completion builds the final result: counts and result text from event data,
                // report and disinfect-later setup, reboot flag, and then, when a conclude packet
                // is present, ShowRemediationScanResult, whose values replace the ones set here.
                if (scanEvent.Status == ScanStatus.Completed)
                {
                    panelScanningItem_Visisble = false;
                    animRemediation_Visible = false;
                    pnlShutdownWhenCompleteOption = false;

                    // Any result other than Success shows the message as an error; Failure (not
                    // Aborted) also puts it in the result text and shows the failed panel.
                    if (scanEvent.Result != ScanResult.Success)
                    {
                        lblPath_Text = scanEvent.Message;
                        pnlErrorMessage_Visible = true;
                        if (scanEvent.Result != ScanResult.Aborted)
                        {
                            lblResult_Text = scanEvent.Message;
                            lblThreatsDetectedZeroCount_Visible = false;
                            lblThreatsDetecteRemediated_Visible = false;
                            lblThreatsDetectedCount_Visible = true;
                            pnlScanFailed_Visible = true;
                        }
                    }

                    // For Success and Aborted the result text follows the counts. For example 4
                    // detected with 4 needing manual cleanup gives not-resolved; 4 detected, 1
                    // manual cleanup and 0 still infected gives resolved; 2 still infected gives
                    // not-resolved. Missing keys count as 0.
                    if (scanEvent.Result == ScanResult.Success || scanEvent.Result == ScanResult.Aborted)
                    {
                        if (scanEvent.ItemsDetected != null)
                        {
                            var totalManualCleanup = scanEvent.Data.ContainsKey(AVScanClient.DATAKEY_MANUAL_CLEANUP) ? (int)scanEvent.Data[AVScanClient.DATAKEY_MANUAL_CLEANUP] : 0;
                            if (scanEvent.ItemsDetected.Value == 0)
                            {
                                lblResult_Text = Resx("JID_MCD_LABEL_SCAN_RESULT_NOT_DETECTED");
                                lblThreatsDetectedZeroCount_Visible = true;
                                lblThreatsDetecteRemediated_Visible = false;
                                lblThreatsDetectedCount_Visible = false;
                            }
                            else if (totalManualCleanup == scanEvent.ItemsDetected.Value)
                            {
                                lblResult_Text = Resx("JID_MCD_LABEL_SCAN_RESULT_DETECTED_NOTRESOLVED");
                                lblThreatsDetectedZeroCount_Visible = false;
                                lblThreatsDetecteRemediated_Visible = false;
                                lblThreatsDetectedCount_Visible = true;
                            }
                            else
                            {
                                var totalStillInfected = scanEvent.Data.ContainsKey(AVScanClient.DATAKEY_TOTAL_STILL_INFECTED_COUNT) ? (int)scanEvent.Data[AVScanClient.DATAKEY_TOTAL_STILL_INFECTED_COUNT] : 0;
                                if (totalStillInfected == 0)
                                {
                                    lblResult_Text = Resx("JID_MCD_LABEL_SCAN_RESULT_DETECTED");
                                    lblThreatsDetectedZeroCount_Visible = false;
                                    lblThreatsDetecteRemediated_Visible = true;
                                    lblThreatsDetectedCount_Visible = false;
                                }
                                else
                                {
                                    lblResult_Text = Resx("JID_MCD_LABEL_SCAN_RESULT_DETECTED_NOTRESOLVED");
                                    lblThreatsDetectedZeroCount_Visible = false;
                                    lblThreatsDetecteRemediated_Visible = false;
                                    lblThreatsDetectedCount_Visible = true;
                                }
                            }

                            lblResultThreatsDetected_Visible = scanEvent.ItemsDetected.Value > 0;
                            lblResultThreatsDetectedZeroCount_Visible = scanEvent.ItemsDetected.Value == 0;
                        }

                        // The auto-shutdown message is taken only when the shutdown box is
                        // checked, and the label shows only for a non-empty message.
                        lblAutoShutdownMessage_Text = !this.chkShutdownWhenComplete_Checked ? null : (string)scanEvent.Data[AVScanClient.DATAKEY_AUTO_SHUTDOWN_MESSAGE];
                        lblAutoShutdownMessage_Visible = !string.IsNullOrEmpty(lblAutoShutdownMessage_Text);
                    }

                    // The report button appears only when at least one item was detected.
                    if ((scanEvent.ItemsDetected != null) && (scanEvent.ItemsDetected.Value > 0))
                    {
                        btnReport_Visible = true;
                        btnViewReport_Text = Resx("JID_MC_BUTTON_TOOLTIP_SECURITY_SCAN_REPORT");
                    }
                    else
                    {
                        btnReport_Visible = false;
                    }

                    // So lets set the UI accordingly. 
                    if ((scanEvent.ItemsDetected != null) && (scanEvent.ItemsDetected > 0))
                    {
                        // Button text is plural for more than one detection and singular for
                        // exactly one.
                        btnViewReport_Text = scanEvent.ItemsDetected > 1 ? Resx("JID_MC_BUTTON_SECURITY_SCAN_REMEDIATE_S") : Resx("JID_MC_BUTTON_SECURITY_SCAN_REMEDIATE_1");

                        // Each flag is true only when its key exists and its count is above 0.
                        // These counts pick one of three outcomes in the branches below.
                        var nothingToResolve = (scanEvent.Data?.ContainsKey(AVScanClient.DATAKEY_REPORT_ONLY_COUNT) ?? false) && (int)scanEvent.Data[AVScanClient.DATAKEY_REPORT_ONLY_COUNT] > 0;
                        var allManualCleanup = (scanEvent.Data?.ContainsKey(AVScanClient.DATAKEY_MANUAL_CLEANUP) ?? false) && (int)scanEvent.Data[AVScanClient.DATAKEY_MANUAL_CLEANUP] > 0;
                        int totalStillInfected = scanEvent.Data.ContainsKey(AVScanClient.DATAKEY_TOTAL_STILL_INFECTED_COUNT) ? (int)scanEvent.Data[AVScanClient.DATAKEY_TOTAL_STILL_INFECTED_COUNT] : 0;
                        // Report-only items or items still infected lead to the user-action
                        // message, the disinfect-later close text and prompt, and _disinfectLater.
                        // Otherwise a manual-cleanup count above 0 gives the manual-cleanup
                        // message with that count and the same prompt. Otherwise only the
                        // threats-detected message is shown and leaving the page needs no prompt.
                        if (nothingToResolve || totalStillInfected > 0)
                        {
                            lblManualCleanup_Text = Resx("JID_MC_MSG_SECURITY_SCAN_USER_ACTIONS_REQUIRED");
                            lblManualCleanup_Visible = true;
                            btnClose_Text = Resx("JID_MC_BUTTON_SCANNVIEWER_DISINFECT_LATER");

                            SetPromptProperties(PROMPT_DISINFECT_LATER);

                            _disinfectLater = true;
                        }
                        else if (allManualCleanup)
                        {
                            lblManualCleanup_Text = Resx("JID_MC_MSG_SECURITY_SCAN_MANUAL_CLEANUP", scanEvent.Data[AVScanClient.DATAKEY_MANUAL_CLEANUP]);
                            lblManualCleanup_Visible = true;
                            btnClose_Text = Resx("JID_MC_BUTTON_SCANNVIEWER_DISINFECT_LATER");

                                
                            SetPromptProperties(PROMPT_DISINFECT_LATER);

                            _disinfectLater = true;
                        }
                        else
                        {
                            lblManualCleanup_Text = Resx("JID_MC_MSG_SECURITY_SCAN_THREATS_DETECTED");
                            lblManualCleanup_Visible = true;
                        }
                    }
                    else
                    {
                        lblManualCleanup_Visible = false;
                    }
                    
                    lblCPULoad_Visible = false;
                    lblExtraErrorMessage_Visible = false;
                    pnlScanControls_Visible = false;
                    pnlBackFromScanControls_Visible = true;
                    // Reads the reboot flag; a missing key or wrong type is swallowed and leaves
                    // the reboot panel as it was.
                    try
                    {
                        pnlScanResultRebot_Visible = (bool)scanEvent.Data[AVScanClient.DATAKEY_REBOOTREQUIRED];
                    }
                    catch
                    {
                    }

                    // The conclude packet is optional; a missing key or wrong type leaves it null
                    // and skips the remediation summary.
                    AVConcludeScanPacket ConcludeScanPacket = null;
                    try
                    {
                        ConcludeScanPacket = (AVConcludeScanPacket)scanEvent.Data[AVScanClient.DATAKEY_CONCLUDESCAN_PACKET];
                    }
                    catch
                    {
                    }

                    if (ConcludeScanPacket != null)
                    {
                        ShowRemediationScanResult(ConcludeScanPacket);
                    }

                    // Both counts prefer the conclude packet and fall back to the event data; for
                    // example 2 detected with 1 still infected sets the footer override.
                    var TotalStillInfected = 0;
                    if (ConcludeScanPacket != null)
                    {
                        TotalStillInfected = ConcludeScanPacket.TotalStillInfected;
                    }
                    else if (scanEvent.Data != null && scanEvent.Data.ContainsKey(AVScanClient.DATAKEY_TOTAL_STILL_INFECTED_COUNT))
                    {
                        TotalStillInfected = (int)scanEvent.Data[AVScanClient.DATAKEY_TOTAL_STILL_INFECTED_COUNT];
                    }
                    var MalwaresDetected = 0;
                    if (ConcludeScanPacket != null)
                    {
                        MalwaresDetected = ConcludeScanPacket.MalwaresDetected;
                    }
                    else if (scanEvent.ItemsDetected != null)
                    {
                        MalwaresDetected = scanEvent.ItemsDetected.Value;
                    }

                    if (MalwaresDetected > 0 && TotalStillInfected > 0)
                    {
                        FooterMessageColorOveride = "#EA6767";
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Fills the remediation summary from the conclude packet in three cases: nothing detected,
        /// everything resolved, or some still infected. Every case clears _disinfectLater, so after
        /// a concluded scan BackFromScan leaves without the prompt.
        /// </summary>
        private void ShowRemediationScanResult(AVConcludeScanPacket concludeScanPacket)
        {
            // The scan has a result, so we have stuff to show in the remediation panel
            pnlRemediationSummary_Visible = true;
            // Nothing detected: no report button, the zero labels, no footer message, and
            // "Warning" for an aborted scan or "Success" otherwise.
            if (concludeScanPacket.MalwaresDetected == 0)
            {
                btnReport_Visible = false;
                lblThreatsDetectedZeroCount_Visible = true;
                lblThreatsDetecteRemediated_Visible = false;
                lblThreatsDetectedCount_Visible = false;
                pnlRemediationFooterMessageGreen_Visible = false;
                pnlRemediationFooterMessageRed_Visible = false;
                lblResultThreatsDetectedZeroCount_Visible = true;
                lblResultThreatsDetected_Visible = false;
                lblResult_Text = Resx("JID_MCD_LABEL_SCAN_RESULT_NOT_DETECTED");
                if (concludeScanPacket.ScanStatus == AVUtils.ScanStatus.scanStatusAborted)
                {
                    progress_status = "Warning";
                }
                else
                {
                    progress_status = "Success";
                }
                btnClose_Text = Resx("JID_MC_BUTTON_CLOSE");
                _disinfectLater = false;
            }
            else if (concludeScanPacket.TotalStillInfected == 0)
            {
                // All resolved: report button, green footer, remediated label, with singular
                // wording for exactly one threat and the detected count as resolved count
                // otherwise.
                btnReport_Visible = true;
                btnViewReport_Text = Resx("JID_MC_BUTTON_TOOLTIP_SECURITY_SCAN_REPORT");

                pnlRemediationSummaryInfected_Visible = false;
                if (concludeScanPacket.MalwaresDetected == 1)
                {
                    lblThreatesResolvedCount_Text = "1";
                    lblThreatesResolved_Text = Resx("JID_MC_LABEL_SECURITY_SCAN_THREAT_RESOLVED");

                    lblRemediationFooterMessage_Text = Resx("JID_MC_MSG_THREAT_RESOLVED");
                    pnlRemediationFooterMessageGreen_Visible = true;
                    pnlRemediationFooterMessageRed_Visible = false;
                }
                else
                {
                    lblThreatesResolvedCount_Text = concludeScanPacket.MalwaresDetected.ToString();
                    lblThreatesResolved_Text = Resx("JID_MC_LABEL_SECURITY_SCAN_THREATS_RESOLVED");

                    lblRemediationFooterMessage_Text = Resx("JID_MC_MSG_THREATS_RESOLVED");
                    pnlRemediationFooterMessageGreen_Visible = true;
                    pnlRemediationFooterMessageRed_Visible = false;
                }

                lblThreatsDetectedZeroCount_Visible = false;
                lblThreatsDetecteRemediated_Visible = true;
                lblThreatsDetectedCount_Visible = false;
                lblResult_Text = Resx("JID_MC_LABEL_SECURITY_SCAN_THREATS_RESOLVED");
                if (concludeScanPacket.ScanStatus == AVUtils.ScanStatus.scanStatusAborted)
                {
                    progress_status = "Warning";
                }
                else
                {
                    progress_status = "Success";
                }
                btnClose_Text = Resx("JID_MC_BUTTON_CLOSE");
                _disinfectLater = false;
            }
            else
            {
                // Some still infected: report button, infected summary, red footer, count label,
                // result text for still-infected items, and "Failure" progress whether or not the
                // scan was aborted.
                btnReport_Visible = true;
                btnViewReport_Text = Resx("JID_MC_BUTTON_TOOLTIP_SECURITY_SCAN_REPORT");

                pnlRemediationSummaryInfected_Visible = true;
                // Resolved wording is plural for 0 or more than 1 and singular for exactly 1; for
                // example 0 resolved shows "0" with the plural text.
                if ((concludeScanPacket.TotalResolved == 0) || (concludeScanPacket.TotalResolved > 1))
                {
                    lblThreatesResolvedCount_Text = concludeScanPacket.TotalResolved.ToString();
                    lblThreatesResolved_Text = Resx("JID_MC_LABEL_SECURITY_SCAN_THREATS_RESOLVED");
                    lblThreatesInfectedCount_Text = concludeScanPacket.TotalStillInfected.ToString();
                }
                else
                {
                    lblThreatesResolvedCount_Text = concludeScanPacket.TotalResolved.ToString();
                    lblThreatesResolved_Text = Resx("JID_MC_LABEL_SECURITY_SCAN_THREAT_RESOLVED");
                    lblThreatesInfectedCount_Text = concludeScanPacket.TotalStillInfected.ToString();
                }

                // The footer is singular for one infected item and otherwise formats the number
                // in, for example 3.
                if (concludeScanPacket.TotalStillInfected == 1)
                {
                    lblRemediationFooterMessage_Text = Resx("JID_MC_MSG_FOOTER_1_STILL_INFECTED");
                    pnlRemediationFooterMessageGreen_Visible = false;
                    pnlRemediationFooterMessageRed_Visible = true;
                }
                else
                {
                    lblRemediationFooterMessage_Text = Resx("JID_MC_MSG_FOOTER_X_STILL_INFECTED", concludeScanPacket.TotalStillInfected);
                    pnlRemediationFooterMessageGreen_Visible = false;
                    pnlRemediationFooterMessageRed_Visible = true;
                }

                if (concludeScanPacket.ScanStatus == AVUtils.ScanStatus.scanStatusAborted)
                {
                    progress_status = "Failure";
                }
                else
                {
                    progress_status = "Failure";
                }

                lblThreatsDetectedZeroCount_Visible = false;
                lblThreatsDetecteRemediated_Visible = false;
                lblThreatsDetectedCount_Visible = true;
                lblResult_Text = Resx("JID_MC_LABEL_SECURITY_SCAN_STILL_INFECTED");
                btnClose_Text = Resx("JID_MC_BUTTON_SCANNVIEWER_DISINFECT_LATER");
                _disinfectLater = false;
            }
        }

        /// <summary>
        /// ShutDownWhenCompleteOption only appears while Full, Quick, Custom and Shell scan running.
        /// </summary>
        private void SetShutdownWhenCompleteOption(AVUtils.ScanMode currentScanMode)
        {
            // The shutdown option shows only for quick, full, custom and shell modes; every other
            // mode hides it.
            if (currentScanMode == AVUtils.ScanMode.scanModeQuickScan || currentScanMode == AVUtils.ScanMode.scanModeFullScan || currentScanMode == AVUtils.ScanMode.scanModeCustomScan || currentScanMode == AVUtils.ScanMode.scanModeShellScan)
            {
                pnlShutdownWhenCompleteOption = true;
            }
            else
            {
                pnlShutdownWhenCompleteOption = false;
            }
        }

        /// <summary>
        /// Puts the page in the paused state: suspended or paused text in both the status line and
        /// path line, Resume instead of Pause, the error panel shown and progress_status "Paused"
        /// with empty progress text.
        /// </summary>
        private void SetUIPause(bool suspended)
        {
            if (suspended)
            {
                this.lblStatus_Text = Resx("JID_MCD_LABEL_SCAN_STATUS_SUSPENDED");
            }
            else
            {
                this.lblStatus_Text = Resx("JID_MCD_LABEL_SCAN_STATUS_PAUSED");
            }

            btnPause_Visible = false;
            btnResume_Visible = true;
            pnlScanControls_Visible = true;
            pnlBackFromScanControls_Visible = false;

            //set the path 
            if (suspended)
            {
                lblPath_Text = Resx("JID_MCD_MSG_SCAN_SUSPENDED");
            }
            else
            {
                lblPath_Text = Resx("JID_MCD_MSG_SCAN_PAUSED");
            }
            pnlErrorMessage_Visible = true;

            //Set Progress, 
            progress_status = "Paused";
            progress_text = "";


            // The percent-complete label appears only when the client reports more than 0 percent;
            // this reads _scanclient, so the client must exist.
            var percentageComplete = _scanclient.CurrentPercentage;
            if (percentageComplete > 0)
            {
                lblResultThreatsDetected_Visible= false;
                lblPercentageComplete_Visible = true;
                lblPercentageComplete_Text = Resx("JID_MCD_LABEL_SCAN_PERCENT_COMPLETE", percentageComplete);
            }
        }
        #endregion

        #region Convert time elapsed
        /// <summary>
        /// Rounds seconds to an int and formats hours without a cap, then two-digit minutes and
        /// seconds; 90000 seconds gives "25:00:00" because TotalHours is used for the hour part.
        /// </summary>
        private string GetTimeDisplay(double seconds)
        {
            int secs = System.Convert.ToInt32(seconds);
            var _ts = new TimeSpan(0, 0, secs);
            string strTimeElapsed = String.Format("{0}:{1:00}:{2:00}", (int)_ts.TotalHours, _ts.Minutes, _ts.Seconds);
            return strTimeElapsed;
        }
        #endregion

        #region Get percentages, UI messages, etc...
        /// <summary>
        /// Shortens a path by replacing its middle with dots
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string GetTruncatedPathString(string path, int maxlength)
        {
            if (path.Length <= maxlength)
            {
                return path;
            }

            int chunk = (maxlength - 3) / 2;

            string truncPath = path.Substring(0, chunk) + "..." + path.Substring(path.Length - chunk, chunk);


            return truncPath;
        }

        /// <summary>
        /// Maps scan state to the progress_status strings. Running is "WorkingNoProgress" at 0
        /// percent or below and "Working" above; Completed gives "Success", "Warning" for Aborted,
        /// and "Failure" for Failure or any other result, with isInfected turning Success or
        /// Aborted into "Failure"; Aborting keeps the current value; all other statuses give
        /// "Pending".
        /// </summary>
        private string GetMyStatusFrom(ScanStatus status, ScanResult result, int percentage, bool isInfected = false)
        {
            switch (status)
            {
                case ScanStatus.Unknown:
                    return "Pending";
                case ScanStatus.Pending:
                    return "Pending";
                case ScanStatus.Running:
                    if (percentage <= 0)
                        return "WorkingNoProgress";
                    return "Working";
                case ScanStatus.Paused:
                    return "Pending";
                case ScanStatus.Aborting:
                    return progress_status;
                case ScanStatus.Completed:
                    switch (result)
                    {
                        case ScanResult.Success:
                            if (isInfected)
                                return "Failure";
                            return "Success";
                        case ScanResult.Aborted:
                            if (isInfected)
                                return "Failure";
                            return "Warning";
                        case ScanResult.Failure:
                        default:
                            return "Failure";
                    }
                default:
                    return "Pending";
            }
        }

        /// <summary>
        /// Maps scan state to the localized status line; Paused picks suspended or paused text, and
        /// a completed scan with any result other than Success gets the aborted text.
        /// </summary>
        private string MessageFromStatusChange(ScanStatus status, ScanResult result, bool suspended)
        {
            switch (status)
            {
                case ScanStatus.Unknown:
                    return Resx("JID_MCD_LABEL_SCAN_STATUS_INITIALIZING");
                case ScanStatus.Pending:
                    return Resx("JID_MCD_LABEL_SCAN_STATUS_INITIALIZING");
                case ScanStatus.Running:
                    return Resx("JID_MCD_LABEL_SCAN_STATUS_SCANNING");
                case ScanStatus.Paused:
                    if (suspended)
                        return Resx("JID_MCD_LABEL_SCAN_STATUS_SUSPENDED");
                    else
                        return Resx("JID_MCD_LABEL_SCAN_STATUS_PAUSED");
                case ScanStatus.Aborting:
                    return Resx("JID_MCD_LABEL_SCAN_STATUS_ABORTING");
                case ScanStatus.Completed:
                    switch (result)
                    {
                        case ScanResult.Success:
                            return Resx("JID_MCD_LABEL_SCAN_STATUS_COMPLETE");
                        case ScanResult.Aborted:
                        case ScanResult.Failure:
                        default:
                            return Resx("JID_MCD_LABEL_SCAN_STATUS_ABORTED");
                    }
                default:
                    return Resx("JID_MCD_LABEL_SCAN_STATUS_INITIALIZING");
            }
        }

        #endregion

        #region Pause, Resume, Cancel, Reboot, and Report

        /// <summary>
        /// The null-conditional call makes pause and resume do nothing before DoWork has created a
        /// client.
        /// </summary>
        internal void PauseScan()
        {
            _scanclient?.PauseScan();
        }

        internal void ResumeScan()
        {
            _scanclient?.ResumeScan();
        }

        /// <summary>
        /// Disables Cancel before asking the client to abort; a later status other than Aborting
        /// enables it again.
        /// </summary>
        internal void CancelScan()
        {
            btnCancel_Enabled = false;
            _scanclient?.AbortScan();
        }

        /// <summary>
        /// Logs the request, then calls CommonHelper.Restart.
        /// </summary>
        internal void RebootRequest()
        {
            Logger.Instance.Trace("Rebooting after scan...");
            CommonHelper.Restart();
        }

        /// <summary>
        /// Stops the client's listening if one was created.
        /// </summary>
        public void Dispose()
        {
            if (_scanclient != null)
            {
                Logger.Instance.Trace("StopLicensing by Dispose");
                _scanclient.StopListening();
            }
        }

        /// <summary>
        /// Opens the report for the client's report ID; _scanclient must be set, so this is meant
        /// for use after a scan has run.
        /// </summary>
        internal void ShowReport()
        {
            ScanReport.ShowReport(_scanclient.ScanReportId, FeatureType.AntiVirusFeature.ToString());
        }
        #endregion

        public ICommand btnClosePrompt_Click
        {
            get { return _btnClosePrompt_Click; }
            set { _btnClosePrompt_Click = value; }
        }
 
        /// <summary>
        /// Leaves the scan page: in View mode by showing the security page's overview page,
        /// otherwise by hiding this view model. When _disinfectLater is set the decision is first
        /// held on a background task until the prompt is answered.
        /// </summary>
        internal void BackFromScan()
        {
            if (_disinfectLater)
            {
                // The wait runs on a pool thread so blocking on the event does not block the
                // caller; a new event and a cleared answer are set up each time before the prompt
                // is shown.
                Task.Run(() =>
                {
                    _allowClose = false;
                    _closeRequestEvent = new AutoResetEvent(false);
                    pnlPromptClose_Visible = true;
                    // Blocks until ClosePrompt calls Set; a true answer leaves the page and a
                    // false one only hides the prompt.
                    _closeRequestEvent.WaitOne();
                    if (_allowClose)
                    {
                        if (ViewMode == ViewMode.View)
                        {
                            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmOverviewPage.Show();
                        }
                        else
                        {
                            this.Hide();
                        }
                    }
                    else
                    {
                        pnlPromptClose_Visible = false;
                    }
                });
            }
            else
            {
                if (ViewMode == ViewMode.View)
                {
                    (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmOverviewPage.Show();
                }
                else
                {
                    this.Hide();
                }
            }
        }

        /// <summary>
        /// Stores the answer before setting the event so the waiting task in BackFromScan reads it
        /// after it wakes; BackFromScan must already have created the event.
        /// </summary>
        internal void ClosePrompt(bool answer)
        {
            this._allowClose = answer;
            this._closeRequestEvent.Set();
        }

        /// <summary>
        /// Back navigation is routed through BackFromScan, so the disinfect-later prompt also
        /// applies to the back action; the method returns true in every case.
        /// </summary>
        protected override bool NavigateBackOveride()
        {
            BackFromScan();
            return true;
        }
    }
}
