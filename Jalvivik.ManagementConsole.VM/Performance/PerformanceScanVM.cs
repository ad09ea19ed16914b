/*
 * Drives the performance (tune-up) scan page: it starts a scan, starts a clean, or attaches to a
 * scan that is already running through a TuneupScanClient, turns the client's events into page
 * state, and loads the detailed report afterwards. Each Scan overload and the Tune up command
 * record which source to use in _requestPacket or _runningScan, assign TuneUpRequestScan to the
 * base class's RequestScan and call StartScan. TuneUpRequestScan builds the client from the
 * recorded source and subscribes to its events. TuneupClient_ScanEventReported turns each event
 * into a status and result string and passes it to Scan_ProgressHandler, which updates labels,
 * progress, category indicators and buttons. The issue count of a scan-mode run is kept, so a
 * later clean run on the same instance can report issues found beyond it.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.Net.Scanners;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Tuneup;
using ScanStatus = Jalvivik.ManagementConsole.Net.ScanStatus;
using Jalvivik.ObjectModule.Reports.Tuneup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Performance
{
    public class PerformanceScanVM : TuneupScanBaseVM
    {
        private bool _lblIssuesDetectedCount_Visible;
        private string _lbblPageReportTitle_Text;
        private bool _btnTuneup_Visible;
        private string _lblAdditionalIssues_Text;
        private bool _lblAdditionalIssues_Visible;
        private List<DetailedPerformanceReport> _lstDetailedReport;
        /// <summary>
        /// Issue total from the last successful scan-mode run that found issues; a clean-mode run
        /// compares its own total against it and does not overwrite it.
        /// </summary>
        private int _scanIssuesCount;
        /// <summary>
        /// Set only by Scan(TuneupScanRequestPacket) and kept through TuneupCleanExecute; when
        /// non-null it supplies the client and the page title, and the completed title uses the
        /// dynamic form with its scan name.
        /// </summary>
        private TuneupScanRequestPacket _requestPacket;
        /// <summary>
        /// Set only by Scan(RunningScanModel); it takes precedence over _requestPacket in
        /// TuneUpRequestScan, and every other start path clears it.
        /// </summary>
        private RunningScanData _runningScan;
        /// <summary>
        /// Scan ID of the last successful run that found issues, passed to ShowDetailedReport; it
        /// stays null until such a run completes.
        /// </summary>
        private string currentChannel;

        public PerformanceScanVM(BaseVM parent, ViewMode viewMode) : base(parent, viewMode)
        {            
            FeatureType = ExManagementConsoleServices.GetFeatureType(ObjectModule.Net.FeatureType.TuneupFeature);

            BtnCancel_Click = new RelayCommand(CancelExecute);
            BtnBackFromScan_Click = new RelayCommand(BackExecute);
            BtnTuneUp_Click = new RelayCommand(TuneupCleanExecute);
            BtnPerformanceReport_Click = new RelayCommand(PerformanceReportExecute);

            // ScanPacket is created here, so the null check in CancelScan passes from construction
            // on.
            ChannelID = ObjectModule.Protocol.Tuneup.TuneupPoliciesChannelID;
            ScanPacket = new TuneupScanRequestPacket(ChannelID);
            IsCleanupVisible = true;

            InitializeUI();
        }

        public bool LblIssuesDetectedCount_Visible
        {
            get { return _lblIssuesDetectedCount_Visible; }
            set
            {
                _lblIssuesDetectedCount_Visible = value;
                NotifyPropertyChanged(nameof(LblIssuesDetectedCount_Visible));
            }
        }
        public string LbblPageReportTitle_Text
        {
            get { return _lbblPageReportTitle_Text; }
            set
            {
                _lbblPageReportTitle_Text = value;
                NotifyPropertyChanged(nameof(LbblPageReportTitle_Text));
            }
        }

        public bool BtnTuneup_Visible
        {
            get { return _btnTuneup_Visible; }
            set
            {
                _btnTuneup_Visible = value;
                NotifyPropertyChanged(nameof(BtnTuneup_Visible));
            }
        }

        public ICommand BtnTuneUp_Click { get; set; } // Run Tuneup link
                
        public List<DetailedPerformanceReport> lstDetailedReport
        {
            get { return _lstDetailedReport; }
            set
            {
                _lstDetailedReport = value;
                NotifyPropertyChanged("lstDetailedReport");
            }
        }

        public string lblAdditionalIssues_Text
        {
            get { return _lblAdditionalIssues_Text; }
            set
            {
                _lblAdditionalIssues_Text = value;
                NotifyPropertyChanged("lblAdditionalIssues_Text");
            }
        }

        public bool lblAdditionalIssues_Visible
        {
            get { return _lblAdditionalIssues_Visible; }
            set
            {
                _lblAdditionalIssues_Visible = value;
                NotifyPropertyChanged("lblAdditionalIssues_Visible");
            }
        }

        public ICommand BtnPerformanceReport_Click { get; set; }

        /// <summary>
        /// In View mode the page lives inside the performance page, so going back shows that page's
        /// overview instead of hiding this view model.
        /// </summary>
        private void BackExecute()
        {
            if (ViewMode == ViewMode.View)
            {
                ((ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM).vmOverview).Show(true, null);
            }
            else
            { 
                Hide(); 
            }
        }

        private bool CancelCanExecute()
        {
            return !ScanAborting;
        }

        private void CancelExecute()
        {
            CancelScan();
        }
        /// <summary>
        /// Clears _runningScan so TuneUpRequestScan does not reattach to it, but keeps
        /// _requestPacket with its mode switched to Clean; a clean after a named scan therefore
        /// reuses that packet, with its channel and name, rather than the ScanNow channel passed
        /// here.
        /// </summary>
        private void TuneupCleanExecute()
        {
            _runningScan = null;
            if (_requestPacket != null)
            {
                _requestPacket.ScanMode = TuneupScanMode.Clean;
            }
            RequestScan = TuneUpRequestScan;
            StartScan(ObjectModule.Protocol.Tuneup.ScanNowChannelID, TuneupScanMode.Clean);
        }


        /// <summary>
        /// Plain scan on the ScanNow channel; with both sources cleared, TuneUpRequestScan builds
        /// the client from the channel, the feature type and ScanMode.
        /// </summary>
        public void Scan()
        {
            _requestPacket = null;
            _runningScan = null;

            RequestScan = TuneUpRequestScan;
            StartScan(ObjectModule.Protocol.Tuneup.ScanNowChannelID, GetScanMode(FeatureType));
        }
        /// <summary>
        /// The null assignment is replaced at once by the given packet, and the packet's own
        /// channel and mode start the scan.
        /// </summary>
        public void Scan(TuneupScanRequestPacket requestPacket)
        {
            _requestPacket = null;
            _runningScan = null;

            _requestPacket = requestPacket;
            RequestScan = TuneUpRequestScan;
            StartScan(requestPacket.channelid, requestPacket.ScanMode);
        }
        /// <summary>
        /// Attaches to a scan that is already running; runningScan.data must be a RunningScanData,
        /// otherwise the as-cast yields null and the ScanID access throws.
        /// </summary>
        public void Scan(RunningScanModel runningScan)
        {
            _requestPacket = null;
            _runningScan = null;

            _runningScan = runningScan.data as RunningScanData;
            RequestScan = TuneUpRequestScan;
            StartScan(_runningScan.ScanID, _runningScan.ScanMode);
        }

        /// <summary>
        /// Source precedence is the running scan first, then the channel when there is no packet,
        /// then the request packet; only the packet branch can title the page with its scan name,
        /// cut to 40 characters by TrimEndWithDots.
        /// </summary>
        private void TuneUpRequestScan(string channelID, ObjectModule.Net.FeatureType type)
        {
            if (_runningScan != null)
            {
                TuneupClient = new TuneupScanClient(_runningScan);
                LblPageTitle_Text = IsCleanMode ? Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_CLEAN") : Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_SCAN");
            }
            else if (_requestPacket == null)
            {
                TuneupClient = new TuneupScanClient(type, channelID, ScanMode);
                LblPageTitle_Text = IsCleanMode ? Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_CLEAN") : Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_SCAN");
            }
            else
            {
                TuneupClient = new TuneupScanClient(_requestPacket);
                LblPageTitle_Text = !string.IsNullOrEmpty(_requestPacket.ScanName) ? _requestPacket.ScanName.TrimEndWithDots(40) : (IsCleanMode ? Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_CLEAN") : Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_SCAN"));
            }

            // Subscribes before PerformScan so the handler is in place for the first event the new
            // client reports.
            TuneupClient.ScanEventReported += TuneupClient_ScanEventReported;
            TuneupClient.PerformScan();
        }


        /// <summary>
        /// Maps client events onto Scan_ProgressHandler: Data events and the final Completed status
        /// pass through as Running or Completed, another-scan messages pass through as "Hooking"
        /// with Pending, Activate messages bring the main window forward, and Timer events update
        /// the elapsed time.
        /// </summary>
        private void TuneupClient_ScanEventReported(ScanEvent scanEvent)
        {
            // Without the response object only a completed failure is handled here, reported with
            // a null response before returning; any other event just logs a warning and falls
            // through to the checks below.
            if (scanEvent.Data == null || !scanEvent.Data.ContainsKey(TuneupScanClient.DATAKEY_TUNEUP_RESPONSE_OBJECT))
            {
                if (scanEvent.EventType == ScanEventType.Status && scanEvent.Status == ScanStatus.Completed && scanEvent.Result == ScanResult.Failure)
                {
                    Logger.Instance.Error("Missing DATAKEY_TUNEUP_RESPONSE_OBJECT - scan failed somehow");
                    Scan_ProgressHandler(ExManagementConsoleServices.GetFeatureType(ObjectModule.Net.FeatureType.TuneupFeature), Status.Completed, Result.Failed, null, false);
                    return;
                }
                else
                {
                    Logger.Instance.Warn("Missing DATAKEY_TUNEUP_RESPONSE_OBJECT - unknown reason - assuming normal and continuing");
                }
            }

            if (scanEvent.Status == ScanStatus.Completed)
            {
                pnlScanRunning_Visible = true;
            }

            if (scanEvent.EventType == ScanEventType.Data || (scanEvent.EventType == ScanEventType.Status && scanEvent.Status == ScanStatus.Completed))
            {
                
                TuneupScanResponsePacket response = scanEvent.Data[TuneupScanClient.DATAKEY_TUNEUP_RESPONSE_OBJECT] as TuneupScanResponsePacket;
                // Anything other than Completed is reported as Running, and the result stays empty
                // until completion.
                string status = scanEvent.Status == ScanStatus.Completed ? Status.Completed : Status.Running;
                string result = "";
                if (scanEvent.Status == ScanStatus.Completed)
                {
                    // Only Success maps to Succeeded, so an aborted run reaches the handler as
                    // Failed, with ScanCanceled also set.
                    result = scanEvent.Result == ScanResult.Success ? Result.Succeeded : Result.Failed;
                    if (scanEvent.Result == ScanResult.Aborted)
                    {
                        ScanCanceled = true;
                    }
                }

                Scan_ProgressHandler(response.GetFeatureType(), status, result, response, TuneupClient.TimedOut);
                

            }
            if (scanEvent.EventType == ScanEventType.Message)
            {
                if (scanEvent.MessageType == BaseScanClient.MSG_TYPE_ANOTHER_SCAN)
                {
                    
                    TuneupScanResponsePacket response = scanEvent.Data[TuneupScanClient.DATAKEY_TUNEUP_RESPONSE_OBJECT] as TuneupScanResponsePacket;
                    // "Hooking" is a local status string that Scan_ProgressHandler checks for to
                    // switch the page to the other scan's mode.
                    Scan_ProgressHandler(response.GetFeatureType(), "Hooking", Result.Pending, response, TuneupClient.TimedOut);
                }
                if (scanEvent.MessageType == BaseScanClient.MSG_TYPE_ACTIVATE)
                {
                    (ViewNavigation.MainWindow.NVM as MainWindowVM).Activate();
                }
            }
            // Timer events carry TimeElapsedInSeconds; .Value requires it to be set on every such
            // event.
            if (scanEvent.EventType == ScanEventType.Timer)
            {
                SetTime(scanEvent.TimeElapsedInSeconds.Value);
            }
        }

        /// <summary>
        /// Setting ScanAborting makes Scan_ProgressHandler drop later Running updates, so progress
        /// does not overwrite the aborting label before completion arrives.
        /// </summary>
        private void CancelScan()
        {
            if (ScanPacket != null)
            {
                ScanAborting = true;
                LblStatus_Text = Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_STATUS_ABORTING");
                TuneupClient.AbortScan();
            }
        }
        /// <summary>
        /// currentChannel is not passed to GetScanReport; it appears only in ShowDetailedReport's
        /// log and error text. The base class report command runs afterwards.
        /// </summary>
        private void PerformanceReportExecute()
        { 
            ShowDetailedReport(currentChannel);
            BtnReport_Click.Execute(null);
        }

        /// <summary>
        /// Page updater shared by every event path; status is Running, Completed or "Hooking",
        /// result is empty, Succeeded, Failed or Pending, and response is null on the failure path
        /// from the event handler. Exceptions from the update are logged, not rethrown.
        /// </summary>
        private void Scan_ProgressHandler(FeatureType featureType, string status, string result, TuneupScanResponsePacket response, bool isTimeOut)
        {
            // Failure logging has its own try with an empty catch, so an error while logging
            // cannot stop the page update below.
            try
            {
                if (result == Result.Failed)
                {
                    Logger.Instance.Error($"Performance.Scan_ProgressHandler - status:{result}, message:{response?.ErrorMessage ?? "N/A"}, progress:{response?.Progress ?? "N/A"}");
                }
            }
            catch { }

            try
            {
                // Running updates are dropped once an abort is requested, and events for any
                // feature other than the two tune-up types are dropped entirely; Completed and
                // Hooking still pass while aborting.
                if ((status == Jalvivik.ObjectModule.Protocol.Status.Running && ScanAborting) || (featureType != ObjectModule.Net.FeatureType.TuneupFeature && featureType != ObjectModule.Net.FeatureType.TuneupSAFeature))
                {
                    return;
                }
            
                // Attaching to another scan: the mode comes from the running scan, the UI is reset
                // for that mode, and the response's error message is shown as the extra message.
                if (status == "Hooking")
                {
                    IsCleanMode = response.RunningScanMode == TuneupScanMode.Clean;
                    InitializeUI();
                    LblExtraErrorMessage_Visible = true;
                    LblExtraErrorMessage_Text = response.ErrorMessage;
                    DisplayMessage = Resx("JID_MCD_MSG_PERFORMANCE_SCAN_WAITING");
                    ProgressStatus = "Seeking";
                    LastScanStatus = status;
                }

                // A non-empty DisplayMessage from the response overrides the one set above,
                // including the Hooking waiting text.
                if (!string.IsNullOrEmpty(response?.DisplayMessage))
                {
                    DisplayMessage = response?.DisplayMessage;
                }

                LblStatus_Text = MessageFromStatus(status, result);

                // Strips the percent sign so "42%" parses as 42; Progress is rewritten on the
                // response itself, so the later parses see the bare number. With a null response,
                // "0" is parsed and the percentage becomes 0.
                if (response != null)
                {
                    response.Progress = response.Progress.Replace("%", string.Empty);
                }
                if (int.TryParse(response?.Progress ?? "0", out int percentage))
                {
                    ProgressPercentage = percentage;
                }

                if (status == Status.Running)
                {
                    PnlScanControls_Visible = true;
                    PnlBackFromScanControls_Visible = false;

                    UpdateScanCategotyStatus(response.ScanCategory);

                    // ProgressText is shown only for progress above zero; 0 or an unparsable value
                    // shows the seeking state instead.
                    int.TryParse(response.Progress, out int progressPercentage);
                    if (progressPercentage > 0)
                    {
                        ProgressText = progressPercentage.ToString() + "%";
                    }
                    else
                    {
                        ProgressStatus = "Seeking";
                    }
                }
                else if (status == Status.Completed)
                {
                    // A named request packet gives the dynamic report title with the name cut to
                    // 40 characters; otherwise a fixed scan or clean report title is used.
                    if (_requestPacket == null)
                    {
                        LblPageTitle_Text = IsCleanMode ? Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_REPORT_CLEAN") : Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_REPORT_SCAN");
                    }
                    else
                    {
                        LblPageTitle_Text = !string.IsNullOrEmpty(_requestPacket.ScanName) ? Resx("JID_MCD_PAGE_TITLE_SECURITY_SCAN_REPORT_DYNAMIC", _requestPacket.ScanName.TrimEndWithDots(40)) : (IsCleanMode ? Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_REPORT_CLEAN") : Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_REPORT_SCAN"));
                    }
                    
                    
                    IsScanCompleted = true;
                    // TotalIssues falls back to 0 without a response, so a failed run with no
                    // response shows no report button.
                    TotalIssues = response?.TotalIssues ?? 0;

                    if (result == Result.Failed)
                    {
                        IsScanFailed = true;
                        ScanSummaryMessage = string.Empty;
                        DisplayMessage = isTimeOut ? Resx("JID_MCD_ERROR_PERFORMCE_NOT_RESPONDING"): response?.ErrorMessage ?? Resx("JID_MCD_ERROR_PERFORMCE_NOT_RESPONDING");

                        if (TotalIssues  > 0)
                        {
                            BtnReport_Visible = true;
                        }

                        // On failure only the categories that had not already completed are marked
                        // as errors, so finished stages keep their completed indicator.
                        if (IsStabilityOn != StatusIndicator.Completed) IsStabilityOn = StatusIndicator.Error;
                        if (IsSpeedOn != StatusIndicator.Completed) IsSpeedOn = StatusIndicator.Error;
                        if (IsPerformanceOn != StatusIndicator.Completed) IsPerformanceOn = StatusIndicator.Error;
                        if (IsCleanOn != StatusIndicator.Completed) IsCleanOn = StatusIndicator.Error;
                    }
                    else if (result == Result.Succeeded)
                    { 
                        // Success marks all four categories completed, whatever their earlier
                        // state.
                        IsCleanOn = IsSpeedOn = IsStabilityOn = IsPerformanceOn = StatusIndicator.Completed;

                        ScanIssuesCountLabel = TotalIssues.ToString();

                        if (TotalIssues > 0)
                        {
                            if (IsCleanMode == false)
                            {
                                ScanSummaryMessage = Resx("JID_MCD_MSG_PERFORMANCE_SCAN_CLEAN_PROMPT");
                                LblResult_Text = Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_RESULT_DETECTED");
                                ScanDetectedIssuesLabel = Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_ISSUES_STATUS_DETECTED");
                            }
                            else
                            {
                                ScanSummaryMessage = Resx("JID_MCD_MSG_PERFORMANCE_SCAN_CLEANED");
                                LblResult_Text = Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_RESULT_RESOLVED");
                                ScanDetectedIssuesLabel = Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_ISSUES_STATUS_RESOLVED");
                            }

                            currentChannel  = response.ScanID;
                            BtnReport_Visible = true;

                            // The Tune up button appears only when ScanMode is Scan, so a clean
                            // run that finds issues does not offer another clean.
                            if (ScanMode == TuneupScanMode.Scan)
                            {
                                BtnTuneup_Visible = true;
                            }

                            if (IsCleanMode == false)
                            {
                                _scanIssuesCount = TotalIssues;
                                Logger.Instance.Trace($"Scan mode - issues found: {_scanIssuesCount}");
                            }
                            else
                            {
                                Logger.Instance.Trace($"Clean mode - issues found: {TotalIssues}. Issues found in scan: {_scanIssuesCount}");

                                // Example: the scan found 5 issues and the clean now reports 7, so
                                // additionalIssues is 2 and the plural message is shown; a total
                                // of 6 gives 1 and the singular text; 5 or fewer hides the label.
                                if (TotalIssues > _scanIssuesCount)
                                {
                                    int additionalIssues = TotalIssues - _scanIssuesCount;
                                    lblAdditionalIssues_Text = additionalIssues == 1 ? Resx("JID_MCD_MSG_PERFORMANCE_SCAN_ADDITONAL_ISSUE") : Resx("JID_MCD_MSG_PERFORMANCE_SCAN_ADDITONAL_ISSUES", additionalIssues);
                                    lblAdditionalIssues_Visible = true;
                                }
                                else
                                {
                                    lblAdditionalIssues_Visible = false;
                                }
                            }
                        }
                        else
                        {
                            ScanSummaryMessage = Resx("JID_MCD_MSG_PERFORMANCE_SCAN_OPTIMIZED");
                            LblResult_Text = Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_RESULT_OPTIMIZED");
                            ScanDetectedIssuesLabel = Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_ISSUES_STATUS_DETECTED");
                            LblResultThreatsDetectedZeroCount_Visible = true;
                        }
                    }
                    LblExtraErrorMessage_Visible = false;
                    PnlScanControls_Visible = false;
                    // The back panel stays hidden only for a successful scan-mode run with issues,
                    // where the report and Tune up buttons remain; failures, clean runs and
                    // zero-issue runs show it.
                    PnlBackFromScanControls_Visible = IsScanCompleted && (result == Result.Failed || IsCleanMode || TotalIssues == 0);
                    SetCompleteMessage(false);
                }
                // Runs for every status that passed the filter, so the "Seeking" set by the
                // Hooking branch or the Running branch is replaced by the value from
                // GetMyStatusFrom.
                _ = int.TryParse(response?.Progress ?? "0", out int curProgress);
                ProgressStatus = GetMyStatusFrom(status, result, TotalIssues, curProgress);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error -", ex);
            }
        }

        /// <summary>
        /// Called from the constructor and again when attaching to another scan; it resets the base
        /// state, sets the title for the current IsCleanMode and hides the issue-count and
        /// additional-issues labels.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            LblPageTitle_Text = IsCleanMode ? Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_CLEAN") : Resx("JID_MCD_PAGETITLE_PERFORMANCE_SCAN_SCAN");
            ScanDetectedIssuesLabel = Resx("JID_MCD_LABEL_PERFORMANCE_SCAN_ISSUES_STATUS_DETECTED");
            LblIssuesDetectedCount_Visible = false;

            lblAdditionalIssues_Text = "";
            lblAdditionalIssues_Visible = false;
        }

        /// <summary>
        /// Runs inside ShowProgress with the retrieving-report message; an empty report list throws
        /// InvalidOperationException out of the delegate, and only the first JSON string is
        /// deserialized.
        /// </summary>
        private void ShowDetailedReport(string channel)
        {
            Logger.Instance.Trace("PerformanceScanVM ShowDetailedReport:" + channel);
            ShowProgress(() =>
            {
                var da = new FeaturesDataAccess();
                List<string> reportJson = TuneupClient.GetScanReport();


                if (reportJson != null && reportJson.Count() < 1)
                {
                    throw new InvalidOperationException("PerformanceScanVM ShowDetailedReport: Empty report received for channel:" + channel);
                }


                TuneupScanReport report = NewtonsoftHelper.DeserializeObject<TuneupScanReport>(reportJson.ElementAt(0));


                // Each report becomes one row carrying its property count as text; ShowDetails is
                // true on every row when there is exactly one report and false on all rows
                // otherwise.
                var scanResult = report.DetailedReport.reports.Select(r => new DetailedPerformanceReport()
                {
                    Title = r.Name,
                    Details = r.Properties,
                    ReportsCount = r.Properties.Count.ToString(),
                    ShowDetails = report.DetailedReport.reports.Count == 1

                }).ToList();

                lstDetailedReport = scanResult;

            }, Resx("JID_MCD_MSG_PERFORMANCE_SCAN_RETREIVING_REPORT"), null);
        }

        /// <summary>
        /// Stops the client listening and hides the back panel; TuneupClient must already exist, so
        /// a scan must have been started first.
        /// </summary>
        public override void PrepareToHide()
        {
            //prepare to get memory coolected
            TuneupClient.StopListening();
            PnlBackFromScanControls_Visible = false;
        }
    }
}
