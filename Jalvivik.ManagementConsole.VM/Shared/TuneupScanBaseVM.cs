/*
 * Backs a scan page for tuneup and vulnerability scans with bindable text, visibility flags,
 * progress values, per-category status indicators and issue counts, each raising a property-change
 * notification. StartScan sets the scan mode, resets the page through InitializeUI, stores the
 * channel id and starts a BackgroundWorker whose DoWork calls the RequestScan delegate with that
 * id and the current FeatureType. Derived classes turn incoming status strings and response
 * packets into page state through GetMyStatusFrom, MessageFromStatus, UpdateScanCategotyStatus and
 * UpdateStats, then pick the final banner with SetCompleteMessage. The computed title and the
 * failure branch of GetMyStatusFrom read TuneupClient with no null check, so it must be assigned
 * before those run. The report and back commands swap between the scan panel and the report panel,
 * and NavigateBack closes the report before leaving the page.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.Net.Scanners;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Tuneup;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Tuneup;
using ScanStatus = Jalvivik.ManagementConsole.Net.ScanStatus;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Timer = System.Timers.Timer;

namespace Jalvivik.ManagementConsole.VM.Shared
{
    public class TuneupScanBaseVM : BaseVM
    {
        private string _lastScanStatus;
        /// <summary>
        /// StartScan reads this task's status to decide whether to reuse the request packet; it is
        /// written only through the ScanningTask property.
        /// </summary>
        private Task _scanningTask = null;
        /// <summary>
        /// Replaced by StartScan only when there is no scanning task yet or the last scan has
        /// completed; otherwise the existing packet is kept.
        /// </summary>
        private TuneupScanRequestPacket _scanPacket;
        private FeatureType _featureType;
        private TuneupScanClient _tuneupClient = null;
        /// <summary>
        /// Runs RequestScan off the calling thread; StartScan starts it only when it is not already
        /// busy.
        /// </summary>
        private readonly BackgroundWorker TuneupWorker = null;
        /// <summary>
        /// Written by StartScan just before the worker starts and read by DoWork, so a running
        /// request uses the id given to the latest StartScan that launched it.
        /// </summary>
        private string _channelID = null;
        private string _progressStatus;
        private string _progressText;
        private int _progressPercentage;
        private string _lblStatus_Text;
        private string _displayMessage;
        private bool _scanAborting;
        private bool _isScanCompleted;
        private string _lblAction_Text;
        private string _lblExtraErrorMessage_Text;
        private bool _lblExtraErrorMessage_Visible;
        /// <summary>
        /// InitializeUI replaces this with the h:mm:ss form "0:00:00" that GetTimeDisplay produces.
        /// </summary>
        private string _lblTimeElapsed_Text = "00:00";
        private bool _pnlScanPageReport_Visible;
        private bool _pnlScanPage_Visible;
        private StatusIndicator _isStabilityOn;
        private StatusIndicator _isPerformanceOn;
        private StatusIndicator _isSpeedOn;
        private StatusIndicator _isCleanOn;
        private string _lblPageTitle_Text;
        private string _lblResult_Text;
        private string _scanSummaryMessage;
        private string _scanIssuesCountLabel;
        private string _scanDetectedIssuesLabel;
        private bool _pnlScanControls_Visible;
        private bool _pnlBackFromScanControls_Visible;
        private bool _btnReport_Visible;
        private bool _lblResultThreatsDetectedZeroCount_Visible;
        private int _totalIssues;
        private bool _scanCanceled;
        private bool _isScanFailed;
        private int _speedItemsDetected;
        private int _speedItemsFixed;
        private int _stabilityItemsDetected;
        private int _stabilityItemsFixed;
        private int _cleanItemsDetected;
        private int _cleanItemsFixed;
        private int _performanceItemsDetected;
        private int _performanceItemsFixed;
        private TuneupScanMode _scanMode;
        private bool _isCleanMode;
        private bool _isCleanupVisible;
        /// <summary>
        /// Used only by GetScanMode to read stored policies for a feature type.
        /// </summary>
        private readonly FeaturesDataAccess _da = new FeaturesDataAccess();
        protected string ChannelID { get; set; }

        /// <summary>
        /// Raised from the BackgroundWorker's DoWork, so the handler runs on a thread-pool thread
        /// rather than the UI thread.
        /// </summary>
        public Action<string, FeatureType> RequestScan { get; set; }

        public ICommand BtnCancel_Click { get; set; }

        public ICommand BtnBackFromScan_Click    {get; set;}
        public ICommand BtnReport_Click          {get; set;}
        public ICommand BtnBackFromDetails_Click { get; set; }
        /// <summary>
        /// Wires only the report and back-from-details commands, plus the worker's two event
        /// handlers.
        /// </summary>
        public TuneupScanBaseVM(BaseVM parent, ViewMode viewMode) : base(parent, viewMode)
        {
            BtnReport_Click          = new RelayCommand(ReportExecute);
            BtnBackFromDetails_Click = new RelayCommand(BackFromScanDetailsExecute);
            TuneupWorker = new BackgroundWorker();
            TuneupWorker.DoWork += TuneupWorker_DoWork;
            TuneupWorker.RunWorkerCompleted += TuneupWorker_RunWorkerCompleted;
        }

        private void TuneupWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Reads _channelID and _featureType as they stand when the worker runs; an exception
        /// thrown by the handler is caught by BackgroundWorker and handed to RunWorkerCompleted.
        /// </summary>
        private void TuneupWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            RequestScan?.Invoke(_channelID, _featureType);
        }

        private string _lblCompleteMessage_Text;
        /// <summary>
        /// This and the other panel setters below raise a notification only when the value actually
        /// changes.
        /// </summary>
        public string lblCompleteMessage_Text
        {
            get { return _lblCompleteMessage_Text; }
            set
            {
                if (value != _lblCompleteMessage_Text)
                {
                    _lblCompleteMessage_Text = value;
                    NotifyPropertyChanged("lblCompleteMessage_Text");
                }
            }
        }
        private bool _pnlCompleteMessagGreen_Visible;
        public bool pnlCompleteMessagGreen_Visible
        {
            get { return _pnlCompleteMessagGreen_Visible; }
            set
            {
                if (value != _pnlCompleteMessagGreen_Visible)
                {
                    _pnlCompleteMessagGreen_Visible = value;
                    NotifyPropertyChanged("pnlCompleteMessagGreen_Visible");
                }
            }
        }
        private bool _pnlCompleteMessagYellow_Visible;
        public bool pnlCompleteMessagYellow_Visible
        {
            get { return _pnlCompleteMessagYellow_Visible; }
            set
            {
                if (value != _pnlCompleteMessagYellow_Visible)
                {
                    _pnlCompleteMessagYellow_Visible = value;
                    NotifyPropertyChanged("pnlCompleteMessagYellow_Visible");
                }
            }
        }
        private bool _pnlCompleteMessagWhite_Visible;
        public bool pnlCompleteMessagWhite_Visible
        {
            get { return _pnlCompleteMessagWhite_Visible; }
            set
            {
                if (value != _pnlCompleteMessagWhite_Visible)
                {
                    _pnlCompleteMessagWhite_Visible = value;
                    NotifyPropertyChanged("pnlCompleteMessagWhite_Visible");
                }
            }
        }

        private bool _pnlFailedMessage_Visible;
        public bool pnlFailedMessage_Visible
        {
            get { return _pnlFailedMessage_Visible; }
            set
            {
                if (value != _pnlFailedMessage_Visible)
                {
                    _pnlFailedMessage_Visible = value;
                    NotifyPropertyChanged("pnlFailedMessage_Visible");
                }
            }
        }

        /// <summary>
        /// Also notifies the computed title so bound views re-read it as the scan advances;
        /// InitializeUI seeds it with "Seeking", one of the state words GetMyStatusFrom returns.
        /// </summary>
        public string ProgressStatus
        {
            get { return _progressStatus; }
            set
            {
                if (value != _progressStatus)
                {
                    _progressStatus = value;
                    NotifyPropertyChanged("ProgressStatus");
                    NotifyPropertyChanged("lblPageTitleWithStatus_Text");
                }
            }
        }

        /// <summary>
        /// Unlike ProgressStatus, this notifies on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public string ProgressText
        {
            get { return _progressText; }
            set
            {
                _progressText = value;
                NotifyPropertyChanged("ProgressText");
            }
        }

        public int ProgressPercentage
        {
            get { return _progressPercentage; }
            set
            {
                if (value != _progressPercentage)
                {
                    _progressPercentage = value;
                    NotifyPropertyChanged("ProgressPercentage");
                }
            }
        }

        /// <summary>
        /// Notifies the computed title as well, so a status change refreshes both labels.
        /// </summary>
        public string LblStatus_Text
        {
            get { return _lblStatus_Text; }
            set
            {
                _lblStatus_Text = value;
                NotifyPropertyChanged("LblStatus_Text");
                NotifyPropertyChanged("lblPageTitleWithStatus_Text");
            }
        }

        public string DisplayMessage
        {
            get { return _displayMessage; }
            set
            {
                _displayMessage = value;
                NotifyPropertyChanged("DisplayMessage");
            }
        }

        public bool ScanAborting
        {
            get { return _scanAborting; }
            set
            {
                _scanAborting = value;
                NotifyPropertyChanged("ScanAborting");
            }
        }

        public bool IsScanCompleted
        {
            get { return _isScanCompleted; }
            set
            {
                _isScanCompleted = value;
                NotifyPropertyChanged("IsScanCompleted");
            }
        }

        public string LblExtraErrorMessage_Text
        {
            get { return _lblExtraErrorMessage_Text; }
            set
            {
                _lblExtraErrorMessage_Text = value;
                NotifyPropertyChanged("LblExtraErrorMessage_Text");
            }
        }

        public bool LblExtraErrorMessage_Visible
        {
            get { return _lblExtraErrorMessage_Visible; }
            set
            {
                _lblExtraErrorMessage_Visible = value;
                NotifyPropertyChanged("LblExtraErrorMessage_Visible");
            }
        }

        public bool PnlScanControls_Visible
        {
            get { return _pnlScanControls_Visible; }
            set
            {
                _pnlScanControls_Visible = value;
                NotifyPropertyChanged("PnlScanControls_Visible");
            }
        }

        public bool PnlBackFromScanControls_Visible
        {
            get { return _pnlBackFromScanControls_Visible; }
            set
            {
                _pnlBackFromScanControls_Visible = value;
                NotifyPropertyChanged("PnlBackFromScanControls_Visible");
            }
        }

        public StatusIndicator IsStabilityOn
        {
            get { return _isStabilityOn; }
            set
            {
                _isStabilityOn = value;
                NotifyPropertyChanged("IsStabilityOn");
            }
        }

        public StatusIndicator IsPerformanceOn
        {
            get { return _isPerformanceOn; }
            set
            {
                _isPerformanceOn = value;
                NotifyPropertyChanged("IsPerformanceOn");
            }
        }

        public StatusIndicator IsSpeedOn
        {
            get { return _isSpeedOn; }
            set
            {
                _isSpeedOn = value;
                NotifyPropertyChanged("IsSpeedOn");
            }
        }

        public StatusIndicator IsCleanOn
        {
            get { return _isCleanOn; }
            set
            {
                _isCleanOn = value;
                NotifyPropertyChanged("IsCleanOn");
            }
        }

        /// <summary>
        /// Notifies both computed labels, since lblPageTitleWithStatus_Text returns this text while
        /// the report is open and lblRunning_Text formats it.
        /// </summary>
        public string LblPageTitle_Text
        {
            get { return _lblPageTitle_Text; }
            set
            {
                _lblPageTitle_Text = value;
                NotifyPropertyChanged("LblPageTitle_Text");
                NotifyPropertyChanged("lblPageTitleWithStatus_Text");
                NotifyPropertyChanged("lblRunning_Text");
            }
        }

        /// <summary>
        /// Computed title: with the report open it is the plain page title; otherwise it depends on
        /// TuneupClient, for example status Completed with result Aborted gives the aborted title,
        /// Completed with Failure gives the failed title, any other Completed result gives the
        /// complete title, and any status other than Completed gives the in-progress title.
        /// </summary>
        public string lblPageTitleWithStatus_Text
        {
            get
            {
                if (PnlScanPageReport_Visible == true)
                    return _lblPageTitle_Text;
                if (TuneupClient.CurrentScanStatus == ScanStatus.Completed)
                {
                    if (TuneupClient.CurrentScanResult == ScanResult.Aborted)

                        return Resx("JID_MC_LABEL_SCAN_TITLE_ABORTED");

                    if (TuneupClient.CurrentScanResult == ScanResult.Failure)

                        return Resx("JID_MC_LABEL_SCAN_TITLE_FAILED");


                    return Resx("JID_MC_LABEL_SCAN_TITLE_COMPLETE");
                }
                else
                    return Resx("JID_MC_LABEL_SCAN_TITLE_PROGRESS");
            }
        }

        /// <summary>
        /// Inserts the page title into the formatted "scanning" resource string, so it changes
        /// whenever LblPageTitle_Text does.
        /// </summary>
        public string lblRunning_Text
        {
            get
            {
                return Resx("JID_MC_LABEL_SCANNING_F", LblPageTitle_Text);
            }
        }
        public string ScanSummaryMessage
        {
            get { return _scanSummaryMessage; }
            set
            {
                _scanSummaryMessage = value;
                NotifyPropertyChanged("ScanSummaryMessage");
            }
        }
        public string LblAction_Text
        {
            get { return _lblAction_Text; }
            set
            {
                _lblAction_Text = value;
                NotifyPropertyChanged("LblAction_Text");
            }
        }

        /// <summary>
        /// SetCompleteMessage compares this to zero to choose between the no-issues banner and the
        /// issues banners.
        /// </summary>
        public int TotalIssues
        {
            get { return _totalIssues; }
            set
            {
                _totalIssues = value;
                NotifyPropertyChanged("TotalIssues");
            }
        }

        /// <summary>
        /// Turns a failed result into "aborted" in MessageFromStatus and suppresses the failure
        /// banner in SetCompleteMessage; StartScan also reads it to decide whether to stop the
        /// client listening.
        /// </summary>
        public bool ScanCanceled
        {
            get { return _scanCanceled; }
            set
            {
                _scanCanceled = value;
                NotifyPropertyChanged("ScanCanceled");
            }
        }

        public string LastScanStatus
        {
            get { return _lastScanStatus; }
            set
            {
                _lastScanStatus = value;
                NotifyPropertyChanged("LastScanStatus");
            }
        }

        public bool IsScanFailed
        {
            get { return _isScanFailed; }
            set
            {
                _isScanFailed = value;
                NotifyPropertyChanged("IsScanFailed");
            }
        }

        public bool BtnReport_Visible
        {
            get { return _btnReport_Visible; }
            set
            {
                _btnReport_Visible = value;
                NotifyPropertyChanged("BtnReport_Visible");
            }
        }

        public bool LblResultThreatsDetectedZeroCount_Visible
        {
            get { return _lblResultThreatsDetectedZeroCount_Visible; }
            set
            {
                _lblResultThreatsDetectedZeroCount_Visible = value;
                NotifyPropertyChanged("LblResultThreatsDetectedZeroCount_Visible");
            }
        }

        public string LblResult_Text
        {
            get { return _lblResult_Text; }
            set
            {
                _lblResult_Text = value;
                NotifyPropertyChanged("LblResult_Text");
            }
        }

        public string ScanIssuesCountLabel
        {
            get { return _scanIssuesCountLabel; }
            set
            {
                _scanIssuesCountLabel = value;
                NotifyPropertyChanged("ScanIssuesCountLabel");
            }
        }

        public string ScanDetectedIssuesLabel
        {
            get { return _scanDetectedIssuesLabel; }
            set
            {
                _scanDetectedIssuesLabel = value;
                NotifyPropertyChanged("ScanDetectedIssuesLabel");
            }
        }

        public int SpeedItemsDetected
        {
            get { return _speedItemsDetected; }
            set
            {
                _speedItemsDetected = value;
                NotifyPropertyChanged("SpeedItemsDetected");
            }
        }

        public int SpeedItemsFixed
        {
            get { return _speedItemsFixed; }
            set
            {
                _speedItemsFixed = value;
                NotifyPropertyChanged("SpeedItemsFixed");
            }
        }

        public int StabilityItemsDetected
        {
            get { return _stabilityItemsDetected; }
            set
            {
                _stabilityItemsDetected = value;
                NotifyPropertyChanged("StabilityItemsDetected");
            }
        }

        public int StabilityItemsFixed
        {
            get { return _stabilityItemsFixed; }
            set
            {
                _stabilityItemsFixed = value;
                NotifyPropertyChanged("StabilityItemsFixed");
            }
        }

        public int CleanItemsDetected
        {
            get { return _cleanItemsDetected; }
            set
            {
                _cleanItemsDetected = value;
                NotifyPropertyChanged("CleanItemsDetected");
            }
        }

        public int CleanItemsFixed
        {
            get { return _cleanItemsFixed; }
            set
            {
                _cleanItemsFixed = value;
                NotifyPropertyChanged("CleanItemsFixed");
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
        /// <summary>
        /// Holds the h:mm:ss text written by SetTime.
        /// </summary>
        public string LblTimeElapsed_Text
        {
            get { return _lblTimeElapsed_Text; }
            set
            {
                _lblTimeElapsed_Text = value;
                NotifyPropertyChanged(nameof(LblTimeElapsed_Text));
            }
        }

    

        /// <summary>
        /// While true, the computed title shows the plain page title and NavigateBack closes the
        /// report instead of leaving.
        /// </summary>
        public bool PnlScanPageReport_Visible
        {
            get { return _pnlScanPageReport_Visible; }
            set
            {
                _pnlScanPageReport_Visible = value;
                NotifyPropertyChanged("PnlScanPageReport_Visible");
            }
        }

        public bool PnlScanPage_Visible
        {
            get { return _pnlScanPage_Visible; }
            set
            {
                _pnlScanPage_Visible = value;
                NotifyPropertyChanged("PnlScanPage_Visible");
            }
        }

        public bool IsCleanupVisible
        {
            get => _isCleanupVisible;
            set
            {
                _isCleanupVisible = value;
                NotifyPropertyChanged("IsCleanupVisible");
            }
        }

        /// <summary>
        /// Shows the report panel and hides the scan panel; the two flags are always flipped
        /// together.
        /// </summary>
        private void ReportExecute()
        {
            PnlScanPageReport_Visible = true;
            PnlScanPage_Visible = false;
        }

        private void BackFromScanDetailsExecute()
        {
            PnlScanPageReport_Visible = false;
            PnlScanPage_Visible = true;
        }

        /// <summary>
        /// Back first closes an open report and keeps the user on this page; only when the scan
        /// panel is showing does back go to the base navigation.
        /// </summary>
        public override void NavigateBack()
        {
            if (PnlScanPageReport_Visible)
            {
                BackFromScanDetailsExecute();
                return;
            }

            base.NavigateBack();
        }

        /// <summary>
        /// Empty hook with the System.Timers elapsed signature for derived classes to override.
        /// </summary>
        protected virtual void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
        }

        /// <summary>
        ///     Sets the time in the format h:mm:ss
        /// </summary>
        /// <param name="seconds"></param>
        protected void SetTime(long seconds)
        {
            // For example 3725 seconds becomes 1 hour 2 minutes 5 seconds and is shown as
            // "1:02:05".
            TimeSpan timeSpan = TimeSpan.FromSeconds(seconds);
            LblTimeElapsed_Text = GetTimeDisplay(timeSpan);
        }

        /// <summary>
        /// Puts every label, counter-facing label, indicator and panel back to the starting state
        /// of a fresh scan; StartScan calls it, and it clears ScanCanceled, so anything that needs
        /// the previous cancel flag must read it first.
        /// </summary>
        protected virtual void InitializeUI()
        {
            pnlFailedMessage_Visible = false;
            // The running panel is shown and the failure panel hidden so a previous failed scan
            // does not stay on screen.
            pnlScanRunning_Visible = true;

            LblExtraErrorMessage_Text = Resx("JID_MCD_MSG_PERFORMANCE_HOOKING");
            LblExtraErrorMessage_Visible = false;
            LblAction_Text = Resx("JID_MCD_LABEL_ACTION_STATUS");
            LblStatus_Text = Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_STATUS_INITIALIZING");
            DisplayMessage = Resx("JID_MCD_MSG_PERFORMANCE_SCAN_INITIALIZING");

            LblTimeElapsed_Text = "0:00:00";
            

            LblResult_Text = string.Empty;
            ScanIssuesCountLabel = "0";
            ScanSummaryMessage = string.Empty;

            // Matches the "Seeking" word GetMyStatusFrom returns for a pending or hooking scan.
            ProgressStatus = "Seeking";
            ProgressText = string.Empty;
            ProgressPercentage = 0;
            ScanAborting = false;
            ScanCanceled = false;

            // All four categories start as Pending; UpdateScanCategotyStatus then moves them to
            // Running and Completed in order.
            IsSpeedOn = StatusIndicator.Pending;
            IsPerformanceOn = StatusIndicator.Pending;
            IsStabilityOn = StatusIndicator.Pending;
            IsCleanOn = StatusIndicator.Pending;

            IsScanCompleted = false;
            IsScanFailed = false;

            // Always returns to the scan panel with the report button hidden until a derived class
            // reveals it.
            PnlScanPageReport_Visible = false;
            PnlScanPage_Visible = true;
            BtnReport_Visible = false;
        }

        /// <summary>
        /// Treats the categories as a fixed sequence speed, stability, performance, clean: the
        /// reported category becomes Running unless already Completed, and every earlier category
        /// is forced to Completed. For example CLEAN marks speed, stability and performance
        /// Completed and clean Running. This overwrites any Error set earlier by
        /// UpdateStatsByCategory, so the order in which the two are called decides which indicator
        /// remains.
        /// </summary>
        protected void UpdateScanCategotyStatus(ScanCategory scanCategory)
        {
            switch (scanCategory)
            {
                case ScanCategory.SPEED:
                    if (IsSpeedOn != StatusIndicator.Completed)
                    {
                        IsSpeedOn = StatusIndicator.Running;
                    }

                    break;
                case ScanCategory.STABILITY:
                    if (IsStabilityOn != StatusIndicator.Completed)
                    {
                        IsStabilityOn = StatusIndicator.Running;
                    }

                    // Reaching stability means speed has finished.
                    IsSpeedOn = StatusIndicator.Completed;
                    break;
                case ScanCategory.PERFORMANCE:
                    if (IsPerformanceOn != StatusIndicator.Completed)
                    {
                        IsPerformanceOn = StatusIndicator.Running;
                    }

                    IsSpeedOn = StatusIndicator.Completed;
                    IsStabilityOn = StatusIndicator.Completed;
                    break;
                case ScanCategory.CLEAN:
                    if (IsCleanOn != StatusIndicator.Completed)
                    {
                        IsCleanOn = StatusIndicator.Running;
                    }

                    // Clean is the last category, so all three earlier ones are marked done.
                    IsPerformanceOn = StatusIndicator.Completed;
                    IsStabilityOn = StatusIndicator.Completed;
                    IsSpeedOn = StatusIndicator.Completed;
                    break;
            }
        }

        /// <summary>
        /// Uses TotalHours cast to int so durations past a day keep counting rather than wrapping;
        /// for example 26 hours 3 minutes 9 seconds gives "26:03:09", and minutes and seconds
        /// always have two digits.
        /// </summary>
        protected string GetTimeDisplay(TimeSpan timeSpan)
        {
            return string.Format("{0}:{1:00}:{2:00}", (int)timeSpan.TotalHours, timeSpan.Minutes,
                timeSpan.Seconds);
        }

        /// <summary>
        /// Maps a protocol status and result to a status label: Running gives scanning, Completed
        /// with Succeeded gives complete, Completed with Failed gives aborted when ScanCanceled is
        /// set and failed otherwise. Any other combination, including Completed with another result
        /// or an unknown status, falls back to the initializing label.
        /// </summary>
        protected string MessageFromStatus(string status, string result)
        {
            if (status == Protocol.Status.Running)
            {
                return Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_STATUS_SCANNING");
            }

            if (status == Protocol.Status.Completed)
            {
                if (result == Protocol.Result.Succeeded)
                {
                    return Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_STATUS_COMPLETE");
                }

                if (result == Protocol.Result.Failed)
                {
                    if (ScanCanceled)
                    {
                        return Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_STATUS_ABORTED");
                    }
                    else
                    {
                        return Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_STATUS_FAILED");
                    }
                }
            }
            else if (status == Protocol.Status.Pending)
            {
                return Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_STATUS_INITIALIZING");
            }


            return Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_STATUS_INITIALIZING");
        }

        /// <summary>
        /// Maps protocol status to a short state word: Running gives "Seeking" at zero progress and
        /// "Working" after; Completed and Succeeded gives "Warning" when issues remain outside
        /// clean mode and "Success" otherwise; a Completed result other than Succeeded gives
        /// "Warning" if the client reports Aborted and "Failure" if not; Pending or "Hooking" gives
        /// "Seeking"; anything else gives "Pending".
        /// </summary>
        protected virtual string GetMyStatusFrom(string status, string result, int totalIssues, int progress)
        {
            if (status == Status.Running)
            {
                if (progress == 0)
                {
                    return "Seeking";
                }
                return "Working";
            }
            else if (status == Status.Completed)
            {
                if (result == Result.Succeeded)
                {
                    if (totalIssues > 0)
                    {
                        // In clean mode detected issues are treated as resolved, so the scan
                        // counts as a success; for example 3 issues give "Warning" in a normal
                        // scan and "Success" in clean mode.
                        if (!IsCleanMode)
                        {
                            return "Warning";
                        }
                        else
                            return "Success";

                    }

                    return "Success";
                }
                else
                {
                    // Reads the client's own result rather than the result argument, so an aborted
                    // scan shows a warning instead of a failure.
                    if (TuneupClient.CurrentScanResult == ScanResult.Aborted)
                    {
                        return "Warning";
                    }
                    return "Failure";
                }
            }
            else if (status == Status.Pending || status == "Hooking")
            {
                return "Seeking";
            }

            return "Pending";
        }

        /// <summary>
        /// Acts only on TuneupScanResponsePacket; other packet types leave the counts unchanged.
        /// </summary>
        protected virtual void UpdateStats(GenericPacket response)
        {
            if (response is TuneupScanResponsePacket)
            {
                ScanStatistics scanStatistics = new ScanStatistics();
                var Tuneupresponse = response as TuneupScanResponsePacket;
                // A missing or default statistics value is replaced by a fresh ScanStatistics, and
                // the counts below are copied only when its statistics member is non-null.
                scanStatistics = Tuneupresponse?.ScanStatistics == null || Tuneupresponse.ScanStatistics.Equals(default(ScanStatistics))  ? new ScanStatistics() : Tuneupresponse.ScanStatistics;

               

                if (scanStatistics.statistics != null)
                {
                    // Copies the speed, performance and stability counts; the clean counts are not
                    // written here.
                    SpeedItemsDetected = scanStatistics.statistics.speed.itemsDetected;
                    SpeedItemsFixed = scanStatistics.statistics.speed.itemsFixed;
                    PerformanceItemsDetected = scanStatistics.statistics.performance.itemsDetected;
                    PerformanceItemsFixed = scanStatistics.statistics.performance.itemsFixed;
                    StabilityItemsDetected = scanStatistics.statistics.stability.itemsDetected;
                    StabilityItemsFixed = scanStatistics.statistics.stability.itemsFixed;

                    // Category indicators are changed only for non-vulnerability responses, and
                    // clean mode is taken from the packet's own scan mode rather than this
                    // view-model's.
                    if (!Tuneupresponse.VulnerabilityScan)
                    {
                        UpdateStatsByCategory(scanStatistics.statistics, Tuneupresponse.ScanMode == TuneupScanMode.Clean);
                    }
                }
            }
        }

        /// <summary>
        /// Marks a category Error when it detected at least one item, except in clean mode; the
        /// clean category is never touched, and categories with zero detections keep their current
        /// indicator.
        /// </summary>
        protected virtual void UpdateStatsByCategory(Statistics scanStats, bool isCleanMode = false)
        {
            if (scanStats.performance.itemsDetected > 0 && !isCleanMode)
            {
                IsPerformanceOn = StatusIndicator.Error;
            }
            if (scanStats.stability.itemsDetected > 0 && !isCleanMode)
            {
                IsStabilityOn = StatusIndicator.Error;
            }
            if (scanStats.speed.itemsDetected > 0 && !isCleanMode)
            {
                IsSpeedOn = StatusIndicator.Error;
            }
        }

        public bool IsCleanMode
        {
            get => _isCleanMode;

            set
            {
                _isCleanMode = value;
                NotifyPropertyChanged(nameof(IsCleanMode));
            }
        }

        /// <summary>
        /// Setting the mode also updates IsCleanMode, so callers should set ScanMode rather than
        /// IsCleanMode to keep both consistent.
        /// </summary>
        public TuneupScanMode ScanMode
        {
            get => _scanMode;

            set
            {
                _scanMode = value;
                IsCleanMode = ScanMode == TuneupScanMode.Clean;
                NotifyPropertyChanged(nameof(ScanMode));
            }
        }

        public Task ScanningTask {
            get { return _scanningTask; }
            set { _scanningTask = value; }
        }

        public TuneupScanRequestPacket ScanPacket {
            get { return _scanPacket; }
            set { _scanPacket = value; }
        }
        public Jalvivik.ObjectModule.Net.FeatureType FeatureType {
            get { return _featureType; }
            set { _featureType = value; }
        }

        public TuneupScanClient TuneupClient {
            get { return _tuneupClient; }
            set { _tuneupClient = value; }
        }

        /// <summary>
        /// Order matters here: ScanMode is set before InitializeUI, and ScanCanceled is checked
        /// before InitializeUI resets it to false.
        /// </summary>
        protected  void StartScan(string channelID, TuneupScanMode scanMode)
        {
            ScanAborting = false;
            ScanMode = scanMode;

            // When the earlier task ran to completion and a client exists, a cancelled scan makes
            // the client stop listening, and the existing request packet is kept.
            if (_scanningTask != null && _scanningTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && TuneupClient != null)
            {
                if (ScanCanceled == true)
                {
                    TuneupClient.StopListening();
                }
            }
            else if (_scanningTask == null || IsScanCompleted == true)
            {
                _scanPacket = new TuneupScanRequestPacket(channelID);
            }

            // The page is reset even when the worker is busy, in which case no new request is
            // raised.
            InitializeUI();
            // Stored before the worker starts so DoWork reads this channel id.
            _channelID = channelID;
            if (!TuneupWorker.IsBusy)
                TuneupWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Reads the stored policies for the feature type: tuneup and tuneup-staging use the tuneup
        /// policy subtype, vulnerability and vulnerability-staging use the vulnerability subtype.
        /// Any other feature type, or a policy that cannot be built, throws, so callers get a scan
        /// mode or an exception.
        /// </summary>
        public TuneupScanMode GetScanMode(FeatureType featureType)
        {
            TuneupPolicy policy = null;
            if (featureType == FeatureType.TuneupFeature || featureType == FeatureType.FEATURE_TUNEUP_STAGING)
            {
                policy = TuneupPolicyPacket.GetTuneupPolicy(_da.GetPolicies(featureType, new List<string>() { Protocol.Tuneup.SubTypeTuneupPolicy}));
            }
            else if (featureType == FeatureType.VulnerabilityFeature || featureType == FeatureType.FEATURE_VULNERABILITY_STAGING)
            {
                policy =  TuneupPolicyPacket.GetVulnerabilityPolicy(_da.GetPolicies(featureType, new List<string>() { Protocol.Tuneup.SubTypeVulnerabilityPolicy}));
            }

            if (policy == null)
                throw new Exception("TuneupPolicyPacket.GetTuneupProperties returned null");

            return policy.ScanMode;
        }

        /// <summary>
        /// Hides all three coloured banners first, then shows exactly one. A failed scan that was
        /// not cancelled shows the failure text in white; otherwise zero issues shows white, issues
        /// outside clean mode show yellow "detected", and issues in clean mode show green
        /// "resolved". A cancelled failure therefore falls through to the issue-count branches.
        /// </summary>
        protected void SetCompleteMessage(bool isVulnerability)
        {
            pnlCompleteMessagYellow_Visible = false;
            pnlCompleteMessagWhite_Visible = false;
            pnlCompleteMessagGreen_Visible = false;

            // Cancellation wins over failure, so an aborted scan is reported by its issue count
            // rather than as failed.
            if (IsScanFailed  && !ScanCanceled)
            {
                pnlFailedMessage_Visible = true;
                lblCompleteMessage_Text = isVulnerability ? Resx("JID_MC_LABEL_VULNERABILITY_COMPLETE_FAILED") : Resx("JID_MC_LABEL_PERFORMANCE_COMPLETE_FAILED");
                pnlCompleteMessagWhite_Visible = true;
            }
            else
            {
                pnlFailedMessage_Visible = false;
                // For example TotalIssues 0 gives the no-issues text whatever the mode.
                if (TotalIssues == 0)
                {
                    lblCompleteMessage_Text = isVulnerability ? Resx("JID_MC_LABEL_VULNERABILITY_COMPLETE_NO_ISSUES") : Resx("JID_MC_LABEL_PERFORMANCE_COMPLETE_NO_ISSUES");
                    pnlCompleteMessagWhite_Visible = true;
                }
                else if (!IsCleanMode)
                {
                    lblCompleteMessage_Text = isVulnerability ? Resx("JID_MC_LABEL_VULNERABILITY_COMPLETE_ISSUES_DETECTED") : Resx("JID_MC_LABEL_PERFORMANCE_COMPLETE_ISSUES_DETECTED");
                    pnlCompleteMessagYellow_Visible = true;
                }
                else
                {
                    lblCompleteMessage_Text = isVulnerability ? Resx("JID_MC_LABEL_VULNERABILITY_COMPLETE_ISSUES_RESOLVED") : Resx("JID_MC_LABEL_PERFORMANCE_COMPLETE_ISSUES_RESOLVED");
                    pnlCompleteMessagGreen_Visible = true;
                }
            }
        }

        /// <summary>
        /// Set to true by InitializeUI when a scan starts.
        /// </summary>
        private bool _pnlScanRunning_Visible;

        public bool pnlScanRunning_Visible
        {
            get { return _pnlScanRunning_Visible; }
            set
            {
                if (value != _pnlScanRunning_Visible)
                {
                    _pnlScanRunning_Visible = value;
                    NotifyPropertyChanged("pnlScanRunning_Visible");
                }
            }
        }


    }
}
