/*
 * Drives the security overview page. PrepareToShow fetches the antivirus overview through
 * FeaturesDataAccess into Model, then starts a timer that repeats that fetch every two seconds
 * until PrepareToHide disposes it. Scan, snooze and view-scan clicks are raised as events for the
 * owner to handle. The exception is an externally launched scan, which is asked to show its own
 * window through an OperationPacket, with the warning panel shown on failure. The help button
 * sends a security event and then hands its URL to InteractivityVM.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using static Jalvivik.ObjectModule.Protocol;
using static Jalvivik.ObjectModule.AVUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class OverviewVM : BaseVM
    {
        public event EventHandler<string> ScanClicked;
        /// <summary>
        /// Raised only for running scans that ScanIsExternal rejects.
        /// </summary>
        public event EventHandler<RunningScanModel> ViewScanCliced;
        public event EventHandler<string> SnoozeClicked;

        DeviceAVModel _localDevice;
        public DeviceAVModel LocalDevice
        {
            get => _localDevice;
            set
            {
                if (value != _localDevice)
                {
                    _localDevice = value;
                    NotifyPropertyChanged(nameof(LocalDevice));
                }
            }
        }

        List<ReportInfoLine> _lstSecurityInfoLines;
        /// <summary>
        /// Compared by reference, so each newly built list notifies even when its contents match.
        /// </summary>
        public List<ReportInfoLine> lstSecurityInfoLines
        {
            get => _lstSecurityInfoLines;
            set
            {
                if (value != _lstSecurityInfoLines)
                {
                    _lstSecurityInfoLines = value;
                    NotifyPropertyChanged(nameof(lstSecurityInfoLines));
                }
            }
        }

        readonly ICommand _btnScanCommand_Click;
        readonly ICommand _btnViewScan_Clicked;
        readonly ICommand _btnSnoozeCommand_Click;
        readonly ICommand _btnHelp_Click;

        /// <summary>
        /// Replaced by StartMonitoringScan, which stops the old one first, and stopped in
        /// PrepareToHide.
        /// </summary>
        ReportLinesWithScanProvider _scanMonitor;

        /// <summary>
        /// Used as both the timer's first delay and its period, in seconds. The timer takes
        /// milliseconds, hence the multiplication by 1000.
        /// </summary>
        const int RefreshIntervalSeconds = 2;
        System.Threading.Timer _refreshTimer;

        bool _btnHelp_Visible;
        string _btnHelp_Param;
        bool _btnSnoozeCommand_IsVisible;
        public bool btnHelp_Visible
        {
            get => _btnHelp_Visible;
            set
            {
                if (value != _btnHelp_Visible)
                {
                    _btnHelp_Visible = value;
                    NotifyPropertyChanged(nameof(btnHelp_Visible));
                }
            }
        }
        /// <summary>
        /// String != compares content, so setting an equal URL raises no notification.
        /// </summary>
        public string btnHelp_Param
        {
            get => _btnHelp_Param;
            set
            {
                if (value != _btnHelp_Param)
                {
                    _btnHelp_Param = value;
                    NotifyPropertyChanged(nameof(btnHelp_Param));
                }
            }
        }
        public bool btnSnoozeCommand_IsVisible
        {
            get => _btnSnoozeCommand_IsVisible;
            set
            {
                if (value != _btnSnoozeCommand_IsVisible)
                {
                    _btnSnoozeCommand_IsVisible = value;
                    NotifyPropertyChanged(nameof(btnSnoozeCommand_IsVisible));
                }
            }
        }
        public ICommand btnScanCommand_Click => _btnScanCommand_Click;
        public ICommand btnViewScan_Clicked => _btnViewScan_Clicked;
        public ICommand btnSnoozeCommand_Click => _btnSnoozeCommand_Click;
        public ICommand btnHelp_Click => _btnHelp_Click;


        bool _pnlWarning_Visible;
        /// <summary>
        /// Unlike the guarded setters above, this notifies on every set, even with an unchanged
        /// value.
        /// </summary>
        public bool pnlWarning_Visible
        {
            get => _pnlWarning_Visible;
            set
            {
                _pnlWarning_Visible = value;
                NotifyPropertyChanged(nameof(pnlWarning_Visible));
            }
        }

        string _lblWarning_Text;
        public string lblWarning_Text
        {
            get => _lblWarning_Text;
            set
            {
                _lblWarning_Text = value;
                NotifyPropertyChanged(nameof(lblWarning_Text));
            }
        }
        public ICommand btnWarningOK_Click { get; set; }

        public OverviewVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _btnViewScan_Clicked = new RelayCommand<RunningScanModel>(ViewScanExecute);
            _btnScanCommand_Click = new OverviewPageScanCommand(this);
            _btnSnoozeCommand_Click = new OverviewPageSnoozeCommand(this);
            _btnHelp_Click = new RelayCommand<string>(HelpExecute);
            btnWarningOK_Click = new RelayCommand(() => { pnlWarning_Visible = false; });
        }

        /// <summary>
        /// Shell and custom scans count as external whatever their visibility. A scheduled scan
        /// counts only when launched minimized or maximized, so a scheduled scan with any other
        /// visibility goes to ViewScanCliced instead.
        /// </summary>
        bool ScanIsExternal(RunningScanModel model)
        {
            return model.ScanMode == (int)ScanMode.scanModeShellScan ||
                model.ScanMode == (int)ScanMode.scanModeCustomScan ||
                (model.ScanMode == (int)ScanMode.scanModeScheduledScan && (model.Visibility == TaskVisibilityType.LaunchedMinimized || model.Visibility == TaskVisibilityType.LaunchedMaximized));
        }

        private void ViewScanExecute(RunningScanModel model)
        {
            if (ScanIsExternal(model))
            {
                // Runs on a worker task, so the warning properties are set off the UI thread.
                Task.Run(() =>
                {
                    FeaturesDataAccess da = new FeaturesDataAccess();
                    OperationPacket pack = new OperationPacket();
                    pack.operarionID = OperationPacket.OperationID.ShowWindow;
                    pack.TaskID = model.ID;
                    pack.AVScanMode = (ScanMode)model.ScanMode;
                    var res = da.ExecuteOperation(ExManagementConsoleServices.GetProductFeature(), pack.ToJson());
                    // Only reading the first result and parsing it sit inside the try. An empty
                    // result or an unparsable packet is swallowed and the warning stays hidden.
                    try
                    {
                        GenericPacket result = new GenericPacket(res.ElementAt(0));
                        if (result.Result != Result.Succeeded)
                        {
                            pnlWarning_Visible = true;
                            lblWarning_Text = result.ErrorMessage;
                        }
                    } catch { }
                });
            }
            else
            {
                ViewScanCliced?.Invoke(this, model);
            }
        }

        public override void InitializePage()
        {
            FeaturesDataAccess da = new FeaturesDataAccess();
            // Sends the OverviewToReporting security event each time the page is initialized.
            da.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Security, SecurityEvent.OverviewToReporting.ToString());
        }

        public override void PrepareToShow()
        {
            pnlWarning_Visible = false;
            // The snooze button is hidden whenever InteractivityVM reports IsWSA.
            btnSnoozeCommand_IsVisible = !InteractivityVM.Instance.IsWSA;
            GetSecurityOverviewFromDA_CDLP();

            // Any earlier timer is disposed first, so repeated shows leave a single timer running.
            if (_refreshTimer != null)
            {
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }
            // System.Threading.Timer runs this callback on a thread-pool thread, so Model is
            // replaced there rather than on the UI thread.
            _refreshTimer = new System.Threading.Timer((state) =>
            {
                GetSecurityOverviewFromDA_CDLP();
            }, null, RefreshIntervalSeconds * 1000, RefreshIntervalSeconds * 1000);
        }

        internal void StartScan(object parameter)
        {
            // A null command parameter throws NullReferenceException at ToString.
            ScanClicked?.Invoke(this, parameter.ToString());
        }

        internal void GoToSnooze()
        {
            // Passes null as the event's string argument.
            SnoozeClicked?.Invoke(this, null);
        }

        private void HelpExecute(string url)
        {
            FeaturesDataAccess da = new FeaturesDataAccess();
            // The event is sent before the URL is handed to PerformAction.
            da.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Security, SecurityEvent.OverviewOfflineHelp.ToString());
           InteractivityVM.Instance.PerformAction(url);
        }

        private void GetSecurityOverviewFromDA()
        {
            DevicesDataAccess da = new DevicesDataAccess();
            DevicePacket da_packet = da.GetLocalDevicePacket(false);
            // Throws instead of leaving LocalDevice and the info lines at their old values when no
            // local device packet comes back.
            if (da_packet == null) 
            {
                throw new Exception("DevicesDataAccess.GetLocalDevicePacket returned null");
            }
            DeviceReport report = da_packet.GetSecurityOverviewData(false);
            // The avatar is always the cached default image, whatever the report holds.
            LocalDevice = new DeviceAVModel()
            {
                lblDeviceName_Text = report.Name,
                chkProtected_IsChecked = report.Protected,
                imgProfileImage_Source = FileCache.GetCachedPath("avatar-default-cdlp.png")
            };
            lstSecurityInfoLines = (from r in report.ReportLines select ReportInfoLine.ReportInfoFrom(r)).ToList();

            // The help button shows only when the report has a help_url action, and that action's
            // value becomes HelpExecute's parameter.
            btnHelp_Visible = report.AdditionalActions.ContainsKey("help_url");
            if (btnHelp_Visible)
            {
                btnHelp_Param = report.AdditionalActions["help_url"];
            }
        }

        private void GetSecurityOverviewFromDA_CDLP()
        {
            FeaturesDataAccess da = new FeaturesDataAccess();

            var report_cdlp = da.GetOverviewData(FeatureType.AntiVirusFeature);
            // Builds a new SecurityOverviewPageModel on each call, including every timer tick.
            Model = SecurityOverviewPageModel.From(report_cdlp);
        }

        private void StartMonitoringScan()
        {
            // Stops the previous monitor before replacing it, so only the newest one updates
            // lstSecurityInfoLines, using whole lists from ScanReportChanged.
            _scanMonitor?.StopLiscening();
            _scanMonitor = new ReportLinesWithScanProvider(lstSecurityInfoLines, 
                ExManagementConsoleServices.GetFeatureType(FeatureType.AntiVirusFeature));
            _scanMonitor.ScanReportChanged += _scanMonitor_ScanReportChanged;
            _scanMonitor.StartLiscening();
        }

        private void _scanMonitor_ScanReportChanged(object sender, List<ReportInfoLine> e)
        {
            lstSecurityInfoLines = e;
        }

       
        public override void PrepareToHide()
        {
            _scanMonitor?.StopLiscening();
            // A timer callback already running when Dispose is called can still finish after the
            // page is hidden.
            if (_refreshTimer != null)
            {
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }
        }

        public override void NavigateBack()
        {
            ViewNavigation.MainWindow.vmHomePage.Show();
        }
    }

    /// <summary>
    /// CanExecute is always true, so CanExecuteChanged never needs raising and its accessors keep
    /// no handlers. Execute forwards the raw parameter to StartScan.
    /// </summary>
    public class OverviewPageScanCommand : ICommand
    {
        private readonly OverviewVM vm;

        public OverviewPageScanCommand(OverviewVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter) => true;

        void ICommand.Execute(object parameter) => vm.StartScan(parameter);
    }
    /// <summary>
    /// Follows the same pattern as OverviewPageScanCommand, but Execute ignores the parameter and
    /// calls GoToSnooze.
    /// </summary>
    public class OverviewPageSnoozeCommand : ICommand
    {
        private readonly OverviewVM vm;

        public OverviewPageSnoozeCommand(OverviewVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter) => true;

        void ICommand.Execute(object parameter) => vm.GoToSnooze();
    }
}
