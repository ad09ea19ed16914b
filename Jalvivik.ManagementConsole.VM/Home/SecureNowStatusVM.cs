/*
 * Builds the state that the home page's security status panel binds to. PrepareToShow reads the
 * unsecured and alerted features from InteractivityVM.Instance and sets Status to not secured,
 * alerted, secured or none, filling the issue lists and labels along the way. When nothing is
 * unsecured or alerted, GetSecuredExtraInfo loads the current product's home page device report
 * and turns its AdditionalActions flags into label/command pairs plus report lines. The other
 * builder methods do the same from other report sources. Every builder writes the shared
 * _activationButtonAction field, which the register command later passes on, and the click
 * handlers at the end open other main window pages and start their scan or backup.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Backup;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Performance;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ManagementConsole.VM.Vulnerability;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Home
{
    /// <summary>
    /// View model for the status panel, created with a parent view model and opened in view mode.
    /// </summary>
    public class SecureNowStatusVM : BaseVM
    {
        /// <summary>
        /// Backing fields for the three click commands; the constructor assigns them, and their
        /// public properties raise no change notification.
        /// </summary>
        private ICommand _btnSecureNow_Click;
        private ICommand _btnPerformanceScan_Click;
        private ICommand _btnVulnerabilityScan_Click;

        #region SecureNow Status Properties to set on the UI
        private SecureNowStatus _Status;
        /// <summary>
        /// As in every notifying property here, the setter raises NotifyPropertyChanged only when
        /// the new value differs, so setting the same value again triggers no UI refresh; list
        /// properties compare by reference, so refilling the same list instance would not notify.
        /// </summary>
        public SecureNowStatus Status
        {
            get { return _Status; }
            set
            {
                if (_Status != value)
                {
                    _Status = value;
                    NotifyPropertyChanged("Status");//do not localize
                }
            }
        }

        /// <summary>
        /// Set only on the not secured path of PrepareToShow: true when any unsecured feature has
        /// SilentAlert set. The alerted and secured paths leave the previous value in place.
        /// </summary>
        private bool _IsSilentAlert = false;
        public bool IsSilentAlert
        {
            get { return _IsSilentAlert; }
            set
            {
                if (_IsSilentAlert != value)
                {
                    _IsSilentAlert = value;
                    NotifyPropertyChanged("IsSilentAlert");//do not localize
                }
            }
        }

        /// <summary>
        /// Issues shown inline. When there are more than two, PrepareToShow keeps only the first
        /// here and moves the rest to IssuesExt.
        /// </summary>
        private List<ReportInfoLine> _Issues;
        public List<ReportInfoLine> Issues
        {
            get { return _Issues; }
            set
            {
                if (_Issues != value)
                {
                    _Issues = value;
                    NotifyPropertyChanged("Issues");//do not localize
                }
            }
        }

        /// <summary>
        /// Overflow issues behind the additional issues panel. PrepareToShow sets it to null
        /// whenever all issues fit in Issues.
        /// </summary>
        private List<ReportInfoLine> _IssuesExt;
        public List<ReportInfoLine> IssuesExt
        {
            get { return _IssuesExt; }
            set
            {
                if (_IssuesExt != value)
                {
                    _IssuesExt = value;
                    NotifyPropertyChanged("IssuesExt");//do not localize
                }
            }
        }

        /// <summary>
        /// Localized "additional issues" or "additional alerts" text carrying the overflow count,
        /// or an empty string when there is no overflow.
        /// </summary>
        private string _txtAdditionalIssuesCount_Text;
        public string txtAdditionalIssuesCount_Text
        {
            get { return _txtAdditionalIssuesCount_Text; }
            set
            {
                if (_txtAdditionalIssuesCount_Text != value)
                {
                    _txtAdditionalIssuesCount_Text = value;
                    NotifyPropertyChanged("txtAdditionalIssuesCount_Text");//do not localize
                }
            }
        }

        private bool _pnlAdditionalIssues_Show;
        public bool pnlAdditionalIssues_Show
        {
            get { return _pnlAdditionalIssues_Show; }
            set
            {
                if (_pnlAdditionalIssues_Show != value)
                {
                    _pnlAdditionalIssues_Show = value;
                    NotifyPropertyChanged("pnlAdditionalIssues_Show");//do not localize
                }
            }
        }


        /// <summary>
        /// True when any unsecured feature offers a Renew remediation; PrepareToShow resets it to
        /// false on every call before checking.
        /// </summary>
        private bool _btnRenewSub_Visible;
        public bool btnRenewSub_Visible
        {
            get { return _btnRenewSub_Visible; }
            set
            {
                if (_btnRenewSub_Visible != value)
                {
                    _btnRenewSub_Visible = value;
                    NotifyPropertyChanged("btnRenewSub_Visible");//do not localize
                }
            }
        }
        #endregion

        #region SecureNow Status Properties for Tuneup
        private bool _pnlSATuneup_Show;
        public bool pnlSATuneup_Show
        {
            get { return _pnlSATuneup_Show; }
            set
            {
                if (_pnlSATuneup_Show != value)
                {
                    _pnlSATuneup_Show = value;
                    NotifyPropertyChanged("pnlSATuneup_Show");//do not localize
                }
            }
        }
        #endregion 

        #region Secure Now Buttons Display
        private bool _btnPerformanceScan_Visible;
        public bool btnPerformanceScan_Visible
        {
            get { return _btnPerformanceScan_Visible; }
            set
            {
                if (_btnPerformanceScan_Visible != value)
                {
                    _btnPerformanceScan_Visible = value;
                    NotifyPropertyChanged("btnPerformanceScan_Visible");//do not localize
                }
            }
        }

        private bool _btnVulnerabilityScan_Visible;
        public bool btnVulnerabilityScan_Visible
        {
            get { return _btnVulnerabilityScan_Visible; }
            set
            {
                if (_btnVulnerabilityScan_Visible != value)
                {
                    _btnVulnerabilityScan_Visible = value;
                    NotifyPropertyChanged("btnVulnerabilityScan_Visible");//do not localize
                }
            }
        }

        private List<ReportInfoLine> _SATuneupIssues;
        public List<ReportInfoLine> SATuneupIssues
        {
            get { return _SATuneupIssues; }
            set
            {
                if (_SATuneupIssues != value)
                {
                    _SATuneupIssues = value;
                    NotifyPropertyChanged("SATuneupIssues");//do not localize
                }
            }
        }


        /// <summary>
        /// Reads and writes the same backing field as btnVulnerabilityScan_Visible and raises that
        /// property's change notification, so binding either name shows the same value; no
        /// notification is raised under the name pnlTuneup.
        /// </summary>
        public bool pnlTuneup
        {
            get { return _btnVulnerabilityScan_Visible; }
            set
            {

                if (_btnVulnerabilityScan_Visible != value)
                {
                    _btnVulnerabilityScan_Visible = value;
                    NotifyPropertyChanged("btnVulnerabilityScan_Visible");//do not localize
                }
            }


        }
        #endregion


        #region lstSecuredExtraInfo
        private List<ReportInfoLine> _lstSecuredExtraInfo;
        public List<ReportInfoLine> lstSecuredExtraInfo
        {
            get { return _lstSecuredExtraInfo; }
            set
            {
                if (_lstSecuredExtraInfo != value)
                {
                    _lstSecuredExtraInfo = value;
                    NotifyPropertyChanged("lstSecuredExtraInfo");//do not localize
                }
            }
        }
        #endregion
        #region lstSecureExtraInfoCommands
        /// <summary>
        /// Label/command pairs for the extra buttons under the secured message. The builder methods
        /// set it to null when no button flag is on, rather than to an empty list.
        /// </summary>
        private List<KeyValuePair<string, ICommand>> _lstSecureExtraInfoCommands;
        public List<KeyValuePair<string, ICommand>> lstSecureExtraInfoCommands
        {
            get { return _lstSecureExtraInfoCommands; }
            set
            {
                if (_lstSecureExtraInfoCommands != value)
                {
                    _lstSecureExtraInfoCommands = value;
                    NotifyPropertyChanged("lstSecureExtraInfoCommands");//do not localize
                }
            }
        }
        #endregion

        #region Properties for Secured/Not Secured bar
        private string _lblSecuredMessage_Text;
        public string lblSecuredMessage_Text
        {
            get { return _lblSecuredMessage_Text; }
            set
            {
                if (_lblSecuredMessage_Text != value)
                {
                    _lblSecuredMessage_Text = value;
                    NotifyPropertyChanged("lblSecuredMessage_Text");//do not localize
                }
            }
        }

        private string _lblNotSecuredMessage_Text;
        public string lblNotSecuredMessage_Text
        {
            get { return _lblNotSecuredMessage_Text; }
            set
            {
                if (_lblNotSecuredMessage_Text != value)
                {
                    _lblNotSecuredMessage_Text = value;
                    NotifyPropertyChanged("lblNotSecuredMessage_Text");//do not localize
                }
            }
        }

        private string _lblAlertedMessage_Text;
        public string lblAlertedMessage_Text
        {
            get { return _lblAlertedMessage_Text; }
            set
            {
                if (_lblAlertedMessage_Text != value)
                {
                    _lblAlertedMessage_Text = value;
                    NotifyPropertyChanged("lblAlertedMessage_Text");//do not localize
                }
            }
        }
        #endregion

        /// <summary>
        /// Action string read from the report's "activationButtonAction" entry by whichever builder
        /// ran last; ActivateExecute passes it on, so the register button acts on that most recent
        /// value.
        /// </summary>
        private string _activationButtonAction;

        #region Buttons

        private ManagedExecutableUI _btnSecureNow;
        public ManagedExecutableUI btnSecureNow
        {
            get { return _btnSecureNow; }
            set
            {
                if (_btnSecureNow != value)
                {
                    _btnSecureNow = value;
                    NotifyPropertyChanged("btnSecureNow");//do not localize
                }
            }
        }

        private ManagedExecutableUI _btnRenewNow;
        public ManagedExecutableUI btnRenewNow
        {
            get { return _btnRenewNow; }
            set
            {
                if (_btnRenewNow != value)
                {
                    _btnRenewNow = value;
                    NotifyPropertyChanged("btnRenewNow");//do not localize
                }
            }
        }

        #region Command for buttons
        /// <summary>
        /// These three command properties have plain setters without notification; replacing a
        /// command after the view has bound to it will not update the binding.
        /// </summary>
        public ICommand btnSecureNow_Click
        {
            set { _btnSecureNow_Click = value; }
            get { return _btnSecureNow_Click; }
        }

        public ICommand btnPerformanceScan_Click
        {
            set { _btnPerformanceScan_Click = value; }
            get { return _btnPerformanceScan_Click; }
        }

        public ICommand btnVulnerabilityScan_Click
        {
            set { _btnVulnerabilityScan_Click = value; }
            get { return _btnVulnerabilityScan_Click; }
        }

        #endregion

        #endregion Buttons
        /// <summary>
        /// Two command styles are set up: ManagedExecutableUI wrappers that call SecureNow and
        /// RenewNow directly, and separate command objects that are handed this view model.
        /// </summary>
        public SecureNowStatusVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            _btnSecureNow = new ManagedExecutableUI(parameter => SecureNow());
            _btnRenewNow = new ManagedExecutableUI(parameter => RenewNow());

            _btnSecureNow_Click = new SecureNowStatusSecureNowCommand(this);
            _btnVulnerabilityScan_Click = new SecureNowStatusVulnerabilityScanCommand(this);
            _btnPerformanceScan_Click = new SecureNowStatusPerformanceScanCommand(this);
        }
        /// <summary>
        /// Must run before the panel is shown. It resets the renew button and labels first, then
        /// picks a status. If UnsecuredFeatures is null it returns right after the labels, leaving
        /// Status, the issue lists and IsSilentAlert as they were.
        /// </summary>
        public override void PrepareToShow()
        {
            btnRenewSub_Visible = false;
            // The secured and not secured labels both start as the unsecured title; nothing else
            // in this method changes them.
            lblSecuredMessage_Text = lblNotSecuredMessage_Text = InteractivityVM.Instance.UnsecuredTitle;
            string msg = Resx("JID_MCD_MSG_ALERTED");
            lblAlertedMessage_Text = msg;
            var unsecured = InteractivityVM.Instance.UnsecuredFeatures;
            if (unsecured == null)
            {
                return;
            }
            if (unsecured.Count > 0)
            {
                // Each unsecured feature carries a RemediationList of key/value pairs; the renew
                // button shows when any entry in any feature has the Renew key.
                btnRenewSub_Visible = unsecured.Values.Any(s => s.RemediationList.Any(r => r.Key == RemediationCommand.Renew));
                Status = SecureNowStatus.NotSecured;
                // Flattens every feature's remediation list into one issue line per remediation
                // entry. Two features with two remediations each give four lines.
                var lstIssues = unsecured.SelectMany(f => f.Value.RemediationList, (f, r) => ReportInfoLine.ReportInfoFrom(r.Value)).ToList();

                if (unsecured.Any(kv => kv.Value.SilentAlert))
                {
                    IsSilentAlert = true;
                }
                else
                {
                    IsSilentAlert = false;
                }
                // Splits only when there are three or more issues. For example, with 5 issues
                // Issues holds the first one, the label carries 4, and IssuesExt holds the
                // remaining 4. With exactly 2, both show inline and the panel stays hidden.
                if (lstIssues.Count > 2)
                {
                    Issues = lstIssues.Take(1).ToList();
                    txtAdditionalIssuesCount_Text = Resx("JID_MCD_LABEL_ADDITIONAL_ISSUES", lstIssues.Count - 1);
                    pnlAdditionalIssues_Show = true;
                    IssuesExt = lstIssues.Skip(1).ToList();
                }
                else
                {
                    IssuesExt = null;
                    Issues = lstIssues;
                    txtAdditionalIssuesCount_Text = "";
                    pnlAdditionalIssues_Show = false;
                }
            }
            else
            {
                // Reached when UnsecuredFeatures is non-null but empty; alerted features are
                // consulted only in that case.
                var alatedFeatures = InteractivityVM.Instance.AlertedFeatures;

                // Each alerted entry's value is a collection whose items each become one issue
                // line.
                List<ReportInfoLine> lstIssues = alatedFeatures.SelectMany(kv => kv.Value.Select(v => ReportInfoLine.ReportInfoFrom(v))).ToList();

                if (lstIssues.Count > 0)
                {
                    Status = SecureNowStatus.Alerted;
                    // Uses the same split rule as the unsecured path (first item inline, the rest
                    // in the overflow panel once there are three or more), but with the
                    // "additional alerts" label.
                    if (lstIssues.Count > 2)
                    {
                        Issues = lstIssues.Take(1).ToList();
                        txtAdditionalIssuesCount_Text = Resx("JID_MCD_LABEL_ADDITIONAL_ALERTS", lstIssues.Count - 1);
                        pnlAdditionalIssues_Show = true;
                        IssuesExt = lstIssues.Skip(1).ToList();
                    }
                    else
                    {
                        IssuesExt = null;
                        Issues = lstIssues;
                        txtAdditionalIssuesCount_Text = "";
                        pnlAdditionalIssues_Show = false;
                    }
                }
                else // secured
                {
                    // Neither unsecured nor alerted. Status becomes Secured only if the extra info
                    // yields at least one command or report line, and None otherwise. Either way
                    // GetSecuredExtraInfo has already replaced both extra info lists.
                    Status = GetSecuredExtraInfo() ? SecureNowStatus.Secured : SecureNowStatus.None;
                }
            }
        }

        /// <summary>
        /// Builds the secured-state buttons and report lines from the current product's home page
        /// report. Each flag is false when the report is null or lacks its key. Flags are stored as
        /// strings, and a null value becomes "False" before Convert.ToBoolean, which accepts
        /// "True"/"False" in any letter case and throws a FormatException on other text. Returns
        /// true if at least one command or report line was produced.
        /// </summary>
        bool GetSecuredExtraInfo()
        {
            DeviceReport dr = new DevicesDataAccess().GetLocalDevicePacket(false, true).GetHomePageDataRouter(InteractivityVM.Instance.Products.CurrentProduct);//this is the data that is returned for this page
            // An empty or missing action counts the same as no action, so the register button
            // appears only for a non-empty string.
            _activationButtonAction = dr != null && dr.AdditionalActions.Keys.Contains("activationButtonAction") ? dr.AdditionalActions["activationButtonAction"] ?? String.Empty : String.Empty;//do not localize "activationButtonAction" and "showBackupNowButton"
            bool toShowActivationButton = !String.IsNullOrEmpty(_activationButtonAction);
            bool toShowBackupNowButton = dr != null && dr.AdditionalActions.Keys.Contains("showBackupNowButton") && Convert.ToBoolean(dr.AdditionalActions["showBackupNowButton"] ?? $"{false}");//do not localize "activationButtonAction" and "showBackupNowButton"

            bool showTuneupScanButton = dr != null && dr.AdditionalActions.Keys.Contains("showTuneupScanButton") && Convert.ToBoolean(dr.AdditionalActions["showTuneupScanButton"] ?? $"{false}");//do not localize "showTuneupScanButton"
            bool showVulnerabilityScanButton = dr != null && dr.AdditionalActions.Keys.Contains("showVulnerabilityScanButton") && Convert.ToBoolean(dr.AdditionalActions["showVulnerabilityScanButton"] ?? $"{false}");//do not localize "showVulnerabilityScanButton"
            bool showFullScanButton = dr != null && dr.AdditionalActions.Keys.Contains("showFullScanButton") && Convert.ToBoolean(dr.AdditionalActions["showFullScanButton"] ?? $"{false}");//do not localize "showFullScanButton"            
            bool showRebootNowButton = dr != null && dr.AdditionalActions.Keys.Contains("showRebootNowButton") && Convert.ToBoolean(dr.AdditionalActions["showRebootNowButton"] ?? $"{false}");//do not localize "showRebootNowButton"            

            // The command list is created only when at least one of the six flags is on. Each Add
            // below is guarded by one of those same flags, so none of them runs against a null
            // list.
            bool showButton = new bool[] { toShowActivationButton, toShowBackupNowButton, showTuneupScanButton, showVulnerabilityScanButton, showFullScanButton, showRebootNowButton }.Any(b => b);
            if (showButton == false)
            {
                lstSecureExtraInfoCommands = null;
            }
            else
            {
                lstSecureExtraInfoCommands = new List<KeyValuePair<string, ICommand>>();
            }

            // Buttons are added in a fixed order (backup, performance scan, vulnerability scan,
            // register, full scan, reboot) whatever order the flags appear in the report.
            if (toShowBackupNowButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MC_BTN_BACKUP_SCAN"), new RelayCommand(BackupNow)));
            }

            if (showTuneupScanButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MC_BTN_PERFORMANCE_SCAN"), new RelayCommand(PerformanceScan)));
            }

            if (showVulnerabilityScanButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MC_BTN_VULNERABILITY_SCAN"), new RelayCommand(VulnerabilityScan)));
            }

            if (toShowActivationButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MC_BTN_REGISTER_NOW"), new RelayCommand(ActivateExecute)));
            }

            if (showFullScanButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MCD_BUTTON_AV_FULLSCAN"), new RelayCommand(FullScan)));
            }

            if (showRebootNowButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MCD_BUTTON_AV_REBOOT_NOW"), new RelayCommand(RebootNow)));
            }

            // When dr is null the list is left null, like the flag reads above.
            lstSecuredExtraInfo = dr?.ReportLines.Select(i => ReportInfoLine.ReportInfoFrom(i)).ToList();

            // A null list and an empty list both count as zero here.
            return (lstSecureExtraInfoCommands?.Count() ?? 0) > 0 || (lstSecuredExtraInfo?.Count() ?? 0) > 0;
        }

        /// <summary>
        /// Same pattern as GetSecuredExtraInfo, but reads the stand-alone backup home page data and
        /// offers only backup and register buttons, in that order. The expiry flag returned through
        /// the out parameter is not used here. Report lines are read from dr without a null check.
        /// </summary>
        bool GetSABackupSecureNowExtraInfo()
        {
            var dr = new DevicesDataAccess().GetLocalDevicePacket(false, true).GetStandAloneBackupHomePageData(out var isSABDataExpired);
            var showBackupNowButton = dr != null && dr.AdditionalActions.Keys.Contains("showBackupNowButton") && Convert.ToBoolean(dr.AdditionalActions["showBackupNowButton"] ?? $"{false}");//do not localize "activationButtonAction" and "showBackupNowButton"
            _activationButtonAction = dr != null && dr.AdditionalActions.Keys.Contains("activationButtonAction") ? dr.AdditionalActions["activationButtonAction"] ?? String.Empty : String.Empty;//do not localize "activationButtonAction" and "showBackupNowButton"
            bool showActivationButton = !String.IsNullOrEmpty(_activationButtonAction);

            bool showButton = new bool[] { showBackupNowButton, showActivationButton }.Any(b => b);
            if (!showButton)
            {
                lstSecureExtraInfoCommands = null;
            }
            else
            {
                lstSecureExtraInfoCommands = new List<KeyValuePair<string, ICommand>>();
            }

            if (showBackupNowButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MC_BTN_BACKUP_SCAN"), new RelayCommand(BackupNow)));
            }

            if (showActivationButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MC_BTN_REGISTER_NOW"), new RelayCommand(ActivateExecute)));
            }

            lstSecuredExtraInfo = dr.ReportLines.Select(i => ReportInfoLine.ReportInfoFrom(i)).ToList();
            return (lstSecureExtraInfoCommands?.Count() ?? 0) > 0 || (lstSecuredExtraInfo?.Count() ?? 0) > 0;
        }

        /// <summary>
        /// Stand-alone tune-up variant: offers performance scan, vulnerability scan and register,
        /// in that order, from the stand-alone tune-up page data. Its expiry out value is not used.
        /// </summary>
        bool GetSATuneupSecureNowExtraInfo()
        {
            var dr = new DevicesDataAccess().GetLocalDevicePacket(false, true).GetStandAloneTuneupHomePageData(out var isSATDataExpired);
            var showTuneupScanButton = dr != null && dr.AdditionalActions.Keys.Contains("showTuneupScanButton") && Convert.ToBoolean(dr.AdditionalActions["showTuneupScanButton"] ?? $"{false}");//do not localize "showTuneupScanButton"
            var showVulnerabilityScanButton = dr != null && dr.AdditionalActions.Keys.Contains("showVulnerabilityScanButton") && Convert.ToBoolean(dr.AdditionalActions["showVulnerabilityScanButton"] ?? $"{false}");//do not localize "showVulnerabilityScanButton"
            _activationButtonAction = dr != null && dr.AdditionalActions.Keys.Contains("activationButtonAction") ? dr.AdditionalActions["activationButtonAction"] ?? String.Empty : String.Empty;//do not localize "activationButtonAction"
            bool showActivationButton = !String.IsNullOrEmpty(_activationButtonAction);

            bool showButton = new bool[] { showTuneupScanButton, showVulnerabilityScanButton, showActivationButton }.Any(b => b);
            if (!showButton)
            {
                lstSecureExtraInfoCommands = null;
            }
            else
            {
                lstSecureExtraInfoCommands = new List<KeyValuePair<string, ICommand>>();
            }

            if (showTuneupScanButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MC_BTN_PERFORMANCE_SCAN"), new RelayCommand(PerformanceScan)));
            }

            if (showVulnerabilityScanButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MC_BTN_VULNERABILITY_SCAN"), new RelayCommand(VulnerabilityScan)));
            }

            if (showActivationButton)
            {
                lstSecureExtraInfoCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MC_BTN_REGISTER_NOW"), new RelayCommand(ActivateExecute)));
            }

            lstSecuredExtraInfo = dr.ReportLines.Select(i => ReportInfoLine.ReportInfoFrom(i)).ToList();
            return (lstSecureExtraInfoCommands?.Count() ?? 0) > 0 || (lstSecuredExtraInfo?.Count() ?? 0) > 0;
        }

        /// <summary>
        /// Antivirus variant. Each flag is read inside its own try block, so an exception from the
        /// lookup or from Convert.ToBoolean leaves only that flag false and does not stop the
        /// other. A null report also yields "False".
        /// </summary>
        bool GetAVSecureNowExtraInfo()
        {
            DeviceReport dr = new DevicesDataAccess().GetLocalDevicePacket(false, true).GetAVHomePageData();//this is the data that is returned for this page
            bool showFullScanButton = false;
            bool showRebootNowButton = false;
            try
            {
                showFullScanButton = Convert.ToBoolean(dr?.AdditionalActions["showFullScanButton"] ?? $"{false}");
            }
            catch (Exception)
            {
            }
            try
            {
                showRebootNowButton = Convert.ToBoolean(dr?.AdditionalActions["showRebootNowButton"] ?? $"{false}");
            }
            catch (Exception)
            {
            }

            if (!showRebootNowButton && !showFullScanButton)
            {
                lstSecureExtraInfoCommands = null;
            }
            else
            {
                // Builds the list locally and assigns it once, so the property raises a single
                // notification with the list already filled.
                List<KeyValuePair<string, ICommand>> listOfCommands = new List<KeyValuePair<string, ICommand>>();
                if (showFullScanButton)
                {
                    listOfCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MCD_BUTTON_AV_FULLSCAN"), new RelayCommand(FullScan)));
                }

                if (showRebootNowButton)
                {
                    listOfCommands.Add(new KeyValuePair<string, ICommand>(Resx("JID_MCD_BUTTON_AV_REBOOT_NOW"), new RelayCommand(RebootNow)));
                }

                // Order is full scan first, then reboot.
                lstSecureExtraInfoCommands = listOfCommands;
            }
            lstSecuredExtraInfo = dr.ReportLines.Select(i => ReportInfoLine.ReportInfoFrom(i)).ToList();
            return (lstSecureExtraInfoCommands?.Count() ?? 0) > 0 || (lstSecuredExtraInfo?.Count() ?? 0) > 0;
        }

        /// <summary>
        /// ISP variant with a single possible full scan button. Unlike the antivirus variant, the
        /// flag read has no try block around it.
        /// </summary>
        bool GetISPSecureNowExtraInfo()
        {
            var dr = new DevicesDataAccess().GetLocalDevicePacket(false, true).GetISPHomePageData();//this is the data that is returned for this page
            bool showFullScanButton = Convert.ToBoolean(dr?.AdditionalActions["showFullScanButton"] ?? $"{false}");

            if (!showFullScanButton)
            {
                lstSecureExtraInfoCommands = null;
            }
            else
            {
                lstSecureExtraInfoCommands = new List<KeyValuePair<string, ICommand>>()
                {
                    new KeyValuePair<string, ICommand>(Resx("JID_MCD_BUTTON_AV_FULLSCAN"), new RelayCommand(FullScan))
                };
            }
            lstSecuredExtraInfo = dr.ReportLines.Select(i => ReportInfoLine.ReportInfoFrom(i)).ToList();
            return (lstSecureExtraInfoCommands?.Count() ?? 0) > 0 || (lstSecuredExtraInfo?.Count() ?? 0) > 0;
        }

        #region Button Click Action

        /// <summary>
        /// Sends a "user clicked fix all" event for the system health item details page before
        /// showing the secure now page, so the event is raised even if showing the page then fails.
        /// </summary>
        internal void SecureNow()
        {
            new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.SystemHealth_ItemDetailsPage, ManagementConsoleEvent.UserClickedFixAll.ToString());
            ViewNavigation.MainWindow.vmSecureNowPage.Show();
        }

        /// <summary>
        /// Opens the subscription page; this is the target of btnRenewNow.
        /// </summary>
        internal void RenewNow()
        {
            ViewNavigation.MainWindow.vmSubscriptionPage.Show();
        }

        /// <summary>
        /// Casts the performance page's view model to PerformancePageVM, shows its scan view, then
        /// starts the scan; the view is shown before Scan runs.
        /// </summary>
        internal void PerformanceScan()
        {
            (ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM).vmScan.Show(true);
            (ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM).vmScan.Scan();
        }

        /// <summary>
        /// Same sequence as PerformanceScan, for the vulnerability page's scan view.
        /// </summary>
        internal void VulnerabilityScan()
        {
            (ViewNavigation.MainWindow.vmVulnerabilityPage.NVM as VulnerabilityPageVM).vmScan.Show(true);
            (ViewNavigation.MainWindow.vmVulnerabilityPage.NVM as VulnerabilityPageVM).vmScan.Scan();
        }


        /// <summary>
        /// Shows the backup page's backup now view, then calls StartBackup on it.
        /// </summary>
        internal void BackupNow()
        {
            (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmBackupNow.Show(true);
            (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmBackupNow.StartBackup();
        }

        /// <summary>
        /// Shows the security page's scan view and starts a scan of type "Full".
        /// </summary>
        internal void FullScan()
        {
            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage.Show(true);
            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage.StartScan("Full");
        }

        /// <summary>
        /// Calls CommonHelper.Restart straight from the reboot button, with no confirmation step in
        /// this method.
        /// </summary>
        internal void RebootNow()
        {
            Common.CommonHelper.Restart();
        }

        /// <summary>
        /// Passes the action stored by the last builder to InteractivityVM; if that builder found
        /// no action, the stored value is an empty string.
        /// </summary>
        void ActivateExecute()
        {
            InteractivityVM.Instance.PerformAction(_activationButtonAction);
        }
        #endregion
    }
}
