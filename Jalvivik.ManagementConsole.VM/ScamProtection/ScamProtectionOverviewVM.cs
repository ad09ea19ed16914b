/*
 * Drives the scam-scan page as a state machine over ScanState. The page starts in Initial, moves
 * to Preview when SetScanInput accepts an input, to Progress while SubmitExecute runs Scan on a
 * background task, and to Results for both verdicts and errors. Every state change raises
 * notifications for all panel and button visibility properties derived from it. Scan sends each
 * request on a fresh channel id that ViewDetailsExecute reuses to fetch the full report. A view id
 * renewed on each PrepareToShow lets results that arrive after the page was shown again be
 * dropped.
 */
using Microsoft.Win32;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.ObjectModule.ScamDetector;
using Jalvivik.ObjectModule.SupportPageCDLP;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.RightsManagement;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.ScamProtection
{
    /// <summary>
    /// Describes one candidate for scanning as handed to SetScanInput: what to scan, its kind and
    /// source, whether it is temporary, and any reason it was already rejected. IsTemp is sent with
    /// the scan request as deleteAfterScan.
    /// </summary>
    public sealed class ScanInput
    {
        public ScanInputKind Kind { get; set; }
        public ScanInputSource Source { get; set; }
        public string FilePath { get; set; }
        public bool IsTemp { get; set; }
        public ScanInputFailedReason FailedReason { get; set; }
        public object Thumbnail { get; set; }

        public string Text { get; set; }
    }

    public class ScamProtectionOverviewVM : BaseVM
    {
        /// <summary>
        /// Upper bound on text input length, read from the MaxScamTextCharacters app setting in the
        /// constructor. If the setting is missing or not an integer, TryParse leaves it at 0, and
        /// any text of one or more characters is then rejected as TextTooLong.
        /// </summary>
        private int INPUT_TEXT_MAX_LENGTH;

        private ScanState _currentState = ScanState.Initial;

        /// <summary>
        /// Single source for the seven panel and button visibility properties below. The setter
        /// notifies all of them on every assignment, even when the value is unchanged, because they
        /// are computed and have no backing fields of their own.
        /// </summary>
        private ScanState CurrentState
        {
            get => _currentState;
            set
            {
                _currentState = value;

                NotifyPropertyChanged(nameof(pnlScanInitial_Visible));
                NotifyPropertyChanged(nameof(pnlScanPreview_Visible));
                NotifyPropertyChanged(nameof(pnlScanProgress_Visible));
                NotifyPropertyChanged(nameof(pnlScanResults_Visible));

                NotifyPropertyChanged(nameof(btnClear_Visible));
                NotifyPropertyChanged(nameof(btnScan_Visible));
                NotifyPropertyChanged(nameof(btnScan_Enabled));
            }
        }

        public bool pnlScanInitial_Visible => CurrentState == ScanState.Initial;
        public bool pnlScanPreview_Visible => CurrentState == ScanState.Preview;
        public bool pnlScanProgress_Visible => CurrentState == ScanState.Progress;
        public bool pnlScanResults_Visible => CurrentState == ScanState.Results;


        private bool _pnlScanInputFocused_Visible;
        /// <summary>
        /// Set to true by pnlScanInput_Click and reset to false on each PrepareToShow.
        /// </summary>
        public bool pnlScanInputFocused_Visible
        {
            get => _pnlScanInputFocused_Visible;
            set
            {
                _pnlScanInputFocused_Visible = value;
                NotifyPropertyChanged(nameof(pnlScanInputFocused_Visible));
            }
        }

        private ScanInput _currentScanInput;
        /// <summary>
        /// Also notifies the text and image panel flags, which are computed from the input's Kind;
        /// a null input hides both.
        /// </summary>
        public ScanInput CurrentScanInput
        {
            get => _currentScanInput;
            set
            {
                _currentScanInput = value;
                NotifyPropertyChanged(nameof(CurrentScanInput));
                NotifyPropertyChanged(nameof(pnlScanInput_Text_Visible));
                NotifyPropertyChanged(nameof(pnlScanInput_Image_Visible));
            }
        }

        public bool pnlScanInput_Text_Visible => CurrentScanInput?.Kind == ScanInputKind.Text;
        /// <summary>
        /// File inputs share the image preview panel. Url and any other kind show neither panel.
        /// </summary>
        public bool pnlScanInput_Image_Visible => CurrentScanInput?.Kind == ScanInputKind.Image || CurrentScanInput?.Kind == ScanInputKind.File;


        private bool _pnlScanResult_Safe_Visible;
        /// <summary>
        /// The four result panel flags are switched together through SetResult, which leaves at
        /// most one of them true.
        /// </summary>
        public bool pnlScanResult_Safe_Visible
        {
            get => _pnlScanResult_Safe_Visible;
            set
            {
                _pnlScanResult_Safe_Visible = value;
                NotifyPropertyChanged(nameof(pnlScanResult_Safe_Visible));
            }
        }
        private bool _pnlScanResult_Caution_Visible;

        public bool pnlScanResult_Caution_Visible
        {
            get => _pnlScanResult_Caution_Visible;
            set
            {
                _pnlScanResult_Caution_Visible = value;
                NotifyPropertyChanged(nameof(pnlScanResult_Caution_Visible));
            }
        }
        private bool _pnlScanResult_Unsafe_Visible;

        public bool pnlScanResult_Unsafe_Visible
        {
            get => _pnlScanResult_Unsafe_Visible;
            set
            {
                _pnlScanResult_Unsafe_Visible = value;
                NotifyPropertyChanged(nameof(pnlScanResult_Unsafe_Visible));
            }
        }
        private bool _pnlScanResult_Error_Visible;

        public bool pnlScanResult_Error_Visible
        {
            get => _pnlScanResult_Error_Visible;
            set
            {
                _pnlScanResult_Error_Visible = value;
                NotifyPropertyChanged(nameof(pnlScanResult_Error_Visible));
            }
        }

        private string _currentScanResult_Severity;
        public string CurrentScanResult_Severity
        {
            get => _currentScanResult_Severity;
            set
            {
                _currentScanResult_Severity = value;
                NotifyPropertyChanged(nameof(CurrentScanResult_Severity));
            }
        }

        private string _currentScanResult_Message;
        public string CurrentScanResult_Message
        {
            get => _currentScanResult_Message;
            set
            {
                _currentScanResult_Message = value;
                NotifyPropertyChanged(nameof(CurrentScanResult_Message));
            }
        }

        private string _currentScanResult_Title;
        public string CurrentScanResult_Title 
        { 
            get => _currentScanResult_Title;
            set
            {
                _currentScanResult_Title = value;
                NotifyPropertyChanged(nameof(CurrentScanResult_Title));
            }
        }

        private string _currentScanResult_Time;

        public string CurrentScanResult_Time
        {
            get => _currentScanResult_Time;
            set
            {
                _currentScanResult_Time = value;
                NotifyPropertyChanged(nameof(CurrentScanResult_Time));
            }
        }

        private bool _btnViewDetails_Visible;

        public bool btnViewDetails_Visible
        {
            get => _btnViewDetails_Visible;
            set
            {
                _btnViewDetails_Visible = value;
                NotifyPropertyChanged(nameof(btnViewDetails_Visible));
            }
        }

        private string _btnScamType_Link;

        public string btnScamType_Link
        {
            get => _btnScamType_Link;
            set
            {
                _btnScamType_Link = value;
                NotifyPropertyChanged(nameof(btnScamType_Link));
            }
        }

        /// <summary>
        /// Scan is visible in every state except Results but enabled only in Preview, so a running
        /// scan cannot be submitted again from the UI. Clear appears only with results.
        /// </summary>
        public bool btnClear_Visible => CurrentState == ScanState.Results;
        public bool btnScan_Visible => CurrentState == ScanState.Initial || CurrentState == ScanState.Preview || CurrentState == ScanState.Progress;
        public bool btnScan_Enabled => CurrentState == ScanState.Preview;

        /// <summary>
        /// Raised with the first path chosen in the browse dialog, or with null when the dialog
        /// passes no paths.
        /// </summary>
        public event EventHandler<string> FileSelected;

        public ICommand btnClear_Click { get; set; }
        public ICommand btnBrowse_Click { get; set; }
        public ICommand btnSubmit_Click { get; set; }
        public ICommand pnlScanInput_Click { get; set; }
        public ICommand btnViewDetails_Click { get; set; }

        public ICommand btnVisitPrivacy_Click { get; set; }
        public ICommand btnScamTypes_Click { get; set; }

        /// <summary>
        /// Modal child VMs owned by this page: the first shows a detailed scan report and the
        /// second picks a file.
        /// </summary>
        public ScamScanReportV2VM vmScanReportV2;
        public BrowseVM vmBrowse;

        public ScamProtectionOverviewVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            int.TryParse(ConfigurationManager.AppSettings["MaxScamTextCharacters"], out INPUT_TEXT_MAX_LENGTH);

            btnClear_Click = new RelayCommand(ClearExecute);
            btnBrowse_Click = new RelayCommand(BrowseExecute);
            btnSubmit_Click = new RelayCommand(SubmitExecute);
            btnViewDetails_Click = new RelayCommand(ViewDetailsExecute);
            pnlScanInput_Click = new RelayCommand(ScanInputFocusExecute);
            btnVisitPrivacy_Click = new RelayCommand(VisitPrivacyExecute);
            btnScamTypes_Click = new RelayCommand(ScamTypesExecute);

            vmScanReportV2 = new ScamScanReportV2VM(this, ViewMode.Modal);
            vmBrowse = new BrowseVM(this, ViewMode.Modal,
                    null, 
                    "Custom",
                    new List<string>(),
                    Resx("JID_MC_BUTON_BROWSE_ADD_FILE"));

            // Paths chosen in the browse dialog are forwarded through FileSelected rather than
            // being scanned here.
            vmBrowse.AddPaths += VmBrowse_AddPaths;
        }

        private void ScamTypesExecute()
        {
            CommonHelper.OpenURLAsLoggedUser(_scamTypesLink);
        }

        private void VisitPrivacyExecute()
        {
            CommonHelper.OpenURLAsLoggedUser(_privacyUrl);
        }

        private void VmBrowse_AddPaths(object sender, IEnumerable<string> e)
        {
            FileSelected?.Invoke(this, e.FirstOrDefault());
        }

        /// <summary>
        /// Fetches the report of the most recent scan, using the channel id that Scan stored. The
        /// reply's first string is deserialized as the report; a null result shows nothing.
        /// </summary>
        private void ViewDetailsExecute()
        {
            var data = new FeaturesDataAccess();

            var strList = data.GetScanReport(FeatureType.FT_ScamDetector, lastChannlId);
            var report = NewtonsoftHelper.DeserializeObject<ReportLineItemV2>(strList[0]);
            if (report != null)
            {
                vmScanReportV2.ShowReport(report);
            }
        }

        /// <summary>
        /// Sends the page-visited event and tells InteractivityVM that the scam detector landing
        /// page was reached.
        /// </summary>
        public override void InitializePage()
        {
            new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Scam, ScamEvent.ScamProtectionAppVisited.ToString());
            InteractivityVM.Instance.NotifyLandingPage(FeatureType.FT_ScamDetector);
        }

        /// <summary>
        /// _privacyUrl comes from the support page policy. _viewId identifies the current showing
        /// of the page. lastChannlId is the channel of the latest scan request.
        /// </summary>
        private string _privacyUrl;
        private string _viewId;
        private string lastChannlId;

        /// <summary>
        /// Loads the privacy and scam-types links first. A failure anywhere in the outer block
        /// leaves the links at their earlier values and does not stop the state reset at the end.
        /// </summary>
        public override void PrepareToShow()
        {
            try
            {
                var data = new FeaturesDataAccess();
                var policies = data.GetPolicies(
                        ExManagementConsoleServices.GetProductFeature(),
                        new List<string> { Protocol.ControlCenter.SubTypeSupportPagePolicy }
                    );
                var policy = policies.FirstOrDefault();
                var supportPageCp = new SupportPageCDLPPacket(policy);
                var supportPage = supportPageCp.SupportPage;

                // The privacy URL stays null when the policy has no PrivatePolicy entry.
                _privacyUrl = supportPage.PrivatePolicy?.URL;

                var operationsData = new FeaturesDataAccess();

                var reqPakcet = new OperationPacket();
                reqPakcet.operarionID = OperationPacket.OperationID.HardCodedURLs;

                var strList = operationsData.ExecuteOperation(ExManagementConsoleServices.GetProductFeature(), reqPakcet.ToJson());
                // A failure reading the URL table is logged here and leaves _scamTypesLink
                // unchanged.
                try
                {
                    var packet = new OperationPacket(strList.ElementAt(0));
                    _scamTypesLink = packet.HardCodedURLs[Common.URLs.ScamPageKindOfThingsToScanKey];
                }
                catch
                {
                    Logger.Instance.Error("ScamProtectionMobileVM: PrepareToShow: Failed to get hard coded urls for mobile app download links.");
                }
            }

            catch
            {
            }

            // SubmitExecute compares its copy of this id with the field, so a scan still running
            // from an earlier showing discards its result when it finishes.
            _viewId = Guid.NewGuid().ToString();

            // Each showing starts at the initial panel. The previous input object is not cleared
            // here; the next SetScanInput replaces it.
            CurrentState = ScanState.Initial;
            pnlScanInputFocused_Visible = false;
        }
        string _scamTypesLink;

        /// <summary>
        /// Entry point for new input. Validation may mark the input as failed. A failed input
        /// clears CurrentScanInput and goes straight to Results with an error, while an accepted
        /// input moves to Preview and enables Scan. For example, with a limit of 5000, a
        /// 6000-character pasted text gets TextTooLong and shows the paste error.
        /// </summary>
        public void SetScanInput(ScanInput input)
        {
            ValidateInput(input);
            if (input.FailedReason == ScanInputFailedReason.None)
            {
                CurrentScanInput = input;
            }
            else
            {
                CurrentScanInput = null;
            }

            if(CurrentScanInput == null)
            {
                HandleInputErrors(input);
                return;
            }

            CurrentState = ScanState.Preview;
        }

        /// <summary>
        /// Checks only text length. A reason the caller already set is kept, and other kinds pass
        /// unchanged. The comparison is strict, so text whose length equals the limit is accepted.
        /// </summary>
        private void ValidateInput(ScanInput input)
        {
            if(input == null)
            {
                Logger.Instance.Error("ScamProtectionOverviewVM: ValidateInput: input is null");
                return;
            }
            
            if (input.FailedReason != ScanInputFailedReason.None)
            {
                return;
            }

            if (input.Kind == ScanInputKind.Text)
            {
                if(input?.Text?.Length > INPUT_TEXT_MAX_LENGTH)
                {
                    input.FailedReason = ScanInputFailedReason.TextTooLong;
                }
            }
        }

        /// <summary>
        /// Each listed reason produces the same shape of result: Results state, the error panel via
        /// SetResult(false, ...), High severity, and a localized title and message. Reasons not
        /// listed fall through to a generic input error, and None changes nothing. The TextTooLong
        /// message is formatted with the configured maximum.
        /// </summary>
        private void HandleInputErrors(ScanInput input)
        {
            if (input.FailedReason == ScanInputFailedReason.TextTooLong)
            {
                Logger.Instance.Warn($"ScamProtectionOverviewVM: HandleInputErrors: TextTooLong, length: {input?.Text?.Length ?? 0}, max: {INPUT_TEXT_MAX_LENGTH}");
                CurrentState = ScanState.Results;
                SetResult(false, ScamStatus.Unknown);
                CurrentScanResult_Severity = ReportSeverity.High.ToString();
                CurrentScanResult_Message = Resx("JID_MC_ERROR_SCAM_PASTE_DESC_F", INPUT_TEXT_MAX_LENGTH);
                CurrentScanResult_Title = Resx("JID_MC_ERROR_SCAM_PASTE_TITLE");
            }
            else if (input.FailedReason == ScanInputFailedReason.MemoryError)
            {
                Logger.Instance.Warn("ScamProtectionOverviewVM: HandleInputErrors: MemoryError");
                CurrentState = ScanState.Results;
                SetResult(false, ScamStatus.Unknown);
                CurrentScanResult_Severity = ReportSeverity.High.ToString();
                CurrentScanResult_Message = Resx("JID_MC_ERROR_SCAM_INPUT_ERROR_MEMORY_DESC");
                CurrentScanResult_Title = Resx("JID_MC_ERROR_SCAM_INPUT_ERROR_MEMORY_TITLE");
            }
            else if (input.FailedReason == ScanInputFailedReason.FolderNotSupported)
            {
                Logger.Instance.Warn($"ScamProtectionOverviewVM: HandleInputErrors: {input.FailedReason}");
                CurrentState = ScanState.Results;
                SetResult(false, ScamStatus.Unknown);
                CurrentScanResult_Severity = ReportSeverity.High.ToString();
                CurrentScanResult_Message = Resx("JID_MC_ERROR_SCAM_INPUT_ERROR_FOLDER_DESC");
                CurrentScanResult_Title = Resx("JID_MC_ERROR_SCAM_INPUT_INVALID_TITLE");
            }
            else if (input.FailedReason == ScanInputFailedReason.MultipleFiles)
            {
                Logger.Instance.Warn($"ScamProtectionOverviewVM: HandleInputErrors: {input.FailedReason}");
                CurrentState = ScanState.Results;
                SetResult(false, ScamStatus.Unknown);
                CurrentScanResult_Severity = ReportSeverity.High.ToString();
                CurrentScanResult_Message = Resx("JID_MC_ERROR_SCAM_INPUT_ERROR_MULTIPLE_FILES_DESC");
                CurrentScanResult_Title = Resx("JID_MC_ERROR_SCAM_INPUT_INVALID_TITLE");
            }
            else if (input.FailedReason != ScanInputFailedReason.None)
            {
                Logger.Instance.Warn($"ScamProtectionOverviewVM: HandleInputErrors: {input.FailedReason}");
                CurrentState = ScanState.Results;
                SetResult(false, ScamStatus.Unknown);
                CurrentScanResult_Severity = ReportSeverity.High.ToString();
                CurrentScanResult_Message = Resx("JID_MC_ERROR_SCAM_INPUT_DESC");
                CurrentScanResult_Title = Resx("JID_MC_ERROR_SCAM_INPUT_TITLE");
            }
        }

        /// <summary>
        /// Blocking call, run from SubmitExecute's background task. Each scan creates a new channel
        /// id and keeps it in lastChannlId so that View details can fetch this scan's report. One
        /// item is sent, and the UI file type comes from CurrentScanInput, which must be set before
        /// the call.
        /// </summary>
        public ScamScanResult Scan(string path, bool isTemp)
        {
            var data = new FeaturesDataAccess();

            lastChannlId = Guid.NewGuid().ToString();

            ScamScanRequestPacket packet = new ScamScanRequestPacket(lastChannlId, Protocol.RequestedByManagementConsole);

            packet.ScamItems = new List<ScamItem> { new ScamItem { path = path, deleteAfterScan = isTemp } };

            packet.UIFileType = GetUIFileType();

            var reply = data.ScanNowSync(FeatureType.FT_ScamDetector, lastChannlId, packet.ToJson());

            // The feature answers with the result as JSON in Text; the client's own failures
            // carry only the text "Internal Error", which becomes a failed result here.
            var str = reply?.Text;
            // Any reply that does not start with '{' after leading whitespace is treated as plain
            // error text, not JSON.
            var res = !string.IsNullOrEmpty(str) && str.TrimStart().StartsWith("{") ? NewtonsoftHelper.DeserializeObject<ScamScanResult>(str) : null;
            if (res == null)
            {
                res = new ScamScanResult { Success = false };
                res.Message.Text = string.IsNullOrEmpty(str) ? "Internal Error" : str;
            }

            // Only the client's generic marker is replaced with localized text; other failure
            // messages from the feature are kept as sent. For example, a null reply becomes
            // Success false with "Internal Error", which is then swapped for the localized failed
            // title and description.
            if (!res.Success)
            {
                if (res.Message.Text == "Internal Error")
                {
                    res.Message = new Message();
                    res.Message.Title = Resx("JID_MC_ERROR_SCAM_FAILED_TITLE");
                    res.Message.Text = Resx("JID_MC_ERROR_SCAM_FAILED_DESC");
                }

                Logger.Instance.Error($"ScamFeature - ScanNowSync failed, channelID:{lastChannlId}");
            }
            return res;
        }

        /// <summary>
        /// Maps the input's kind and source to the file type reported to the feature. URL input is
        /// reported as text, any source other than Drop counts as copied, and a kind not listed
        /// gives Unknown.
        /// </summary>
        private UIFileType GetUIFileType()
        {
            switch (CurrentScanInput.Kind)
            {
                case ScanInputKind.Text:
                    return CurrentScanInput.Source == ScanInputSource.Drop ? UIFileType.DraggedText : UIFileType.CopiedText;
                case ScanInputKind.File:
                    return UIFileType.FilePath;
                case ScanInputKind.Image:
                    return CurrentScanInput.Source == ScanInputSource.Drop ? UIFileType.DraggedImage : UIFileType.CopiedImage;
                case ScanInputKind.Url:
                    return CurrentScanInput.Source == ScanInputSource.Drop ? UIFileType.DraggedText : UIFileType.CopiedText;
            }

            return UIFileType.Unknown;
        }

        public override void PrepareToHide()
        {
        }
        /// <summary>
        /// Returns to the initial panel. The title, the time and the details button keep their old
        /// values until the next result overwrites them.
        /// </summary>
        private void ClearExecute()
        {
            CurrentScanInput = null;
            CurrentScanResult_Severity = string.Empty;
            CurrentScanResult_Message = string.Empty;
            CurrentState = ScanState.Initial;
        }
        private void BrowseExecute()
        {
            vmBrowse.Show(true, null);
        }



        /// <summary>
        /// Switches to Progress on the calling thread, then scans on a background task and
        /// publishes the outcome from there.
        /// </summary>
        private void SubmitExecute()
        {
            CurrentState = ScanState.Progress;

            Task.Run(() =>
            {
                // The view id is copied when the task starts. If PrepareToShow runs before the
                // scan ends, the ids differ and the outcome is dropped.
                var copyViewId = _viewId;

                ScamScanResult res;
                try
                {
                    res = Scan(CurrentScanInput.FilePath, CurrentScanInput.IsTemp);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error($"ScamProtectionOverviewVM: SubmitExecute: scan failed: {ex.Message}");
                    if (copyViewId == _viewId)
                    {
                        CurrentState = ScanState.Results;
                        SetResult(false, ScamStatus.Unknown);
                        CurrentScanResult_Severity = ReportSeverity.High.ToString();
                        CurrentScanResult_Message = Resx("JID_MC_ERROR_SCAM_FAILED_DESC");
                        CurrentScanResult_Title = Resx("JID_MC_ERROR_SCAM_FAILED_TITLE");
                        btnViewDetails_Visible = false;
                    }
                    return;
                }

                if (copyViewId != _viewId)
                {
                    return;
                }

                // The details button follows the ShowScanReportButton flag in the feature's
                // result.
                CurrentState = ScanState.Results;
                SetResult(res.Success, res.scamStatus);
                CurrentScanResult_Severity = res.Severity.ToString();
                CurrentScanResult_Message = res.Message.Text;
                CurrentScanResult_Title = res.Message.Title;
                CurrentScanResult_Time = CommonHelper.DateTimeToMonthNameDisplayFormat(res.Time);
                btnViewDetails_Visible = res.ShowScanReportButton;
            });
        }

        private void ScanInputFocusExecute()
        {
            pnlScanInputFocused_Visible = true;
        }

        /// <summary>
        /// Clears all four result panels, then shows the error panel when the scan failed, or
        /// otherwise the panel that matches the status. A success whose status is not
        /// ScamStatus.Safe, PotentialScam or Scam, such as Unknown, leaves all four panels hidden.
        /// </summary>
        private void SetResult(bool isSuccess, ScamStatus status)
        {
            pnlScanResult_Safe_Visible = false;
            pnlScanResult_Caution_Visible = false;
            pnlScanResult_Unsafe_Visible = false;
            pnlScanResult_Error_Visible = false;
            if (isSuccess)
            {
                switch (status)
                {
                    case ScamStatus.Safe:
                        pnlScanResult_Safe_Visible = true;
                        break;
                    case ScamStatus.PotentialScam:
                        pnlScanResult_Caution_Visible = true;
                        break;
                    case ScamStatus.Scam:
                        pnlScanResult_Unsafe_Visible = true;
                        break;
                }
            }
            else
            {
                pnlScanResult_Error_Visible = true;
            }
        }
    }
}
