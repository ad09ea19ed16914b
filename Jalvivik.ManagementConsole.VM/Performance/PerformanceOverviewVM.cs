/*
 * Drives the performance overview page. PrepareToShow loads the tuneup overview attributes once,
 * then starts a System.Threading.Timer that repeats the load every two seconds, each time
 * replacing Model with a new PerformanceOverviewPageModel. Any earlier timer is disposed first,
 * and PrepareToHide stops the scan monitor and disposes the timer, so refreshing runs only between
 * a show and the next hide. InitializePage sends a visited-page event. The view-scan command
 * forwards a running scan to the performance page's scan command.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Tuneup;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Performance
{
    public class PerformanceOverviewVM : OverviewBaseVM
    {
        private ReportLinesWithScanProvider _scanMonitor;
        private readonly ICommand _btnViewScan_Clicked;
        public ICommand btnViewScan_Clicked { get { return _btnViewScan_Clicked; } }
        /// <summary>
        /// Multiplied by 1000 for both the due time and the period, so the first tick comes 2000 ms
        /// after the immediate load and then every 2000 ms.
        /// </summary>
        private const int RefreshIntervalSeconds = 2;
        private Timer _refreshTimer;

        public PerformanceOverviewVM(BaseVM parent) : base(parent)
        {
            // The RunningScanModel parameter is passed on unchanged; ScanExecute on the page
            // treats null as a request for a new default scan.
            _btnViewScan_Clicked = new Controls.RelayCommand<RunningScanModel>((model)=> {
                (ViewNavigation.MainWindow.vmPerformancePage.VM as PerformancePageVM).BtnTuneupScan_Click?.Execute(model);
            });
        }

        public override void InitializePage()
        {
            var da = new FeaturesDataAccess();
            da.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Performance, PerformanceEvent.UserVisitedOverViewPage.ToString());
        }

        public override void PrepareToShow()
        {
            GetPerformanceOverviewFromDA_CDLP();
            // Disposing the old timer before creating one keeps a single timer when PrepareToShow
            // is called again without a hide in between.
            if (_refreshTimer != null)
            {
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }
            // Timer callbacks run on thread-pool threads, so Model is assigned from a background
            // thread here.
            _refreshTimer = new Timer(state =>
            {
                GetPerformanceOverviewFromDA_CDLP();
            }, null, RefreshIntervalSeconds * 1000, RefreshIntervalSeconds * 1000);
        }

        private void GetPerformanceOverviewFromDA_CDLP()
        {
            var featDAO = new FeaturesDataAccess();
            var attrs = featDAO.GetOverviewData(FeatureType.TuneupFeature);
            Model = PerformanceOverviewPageModel.From(attrs);
        }

        private void StartMonitoringScan()
        {
            _scanMonitor?.StopLiscening();
            _scanMonitor = new ReportLinesWithScanProvider(ReportInfoLines, new FeatureType[] { ExManagementConsoleServices.GetFeatureType(FeatureType.TuneupFeature) });
            _scanMonitor.ScanReportChanged += _scanMonitor_ScanReportChanged;
            _scanMonitor.StartLiscening();
        }

        /// <summary>
        /// The event's list replaces ReportInfoLines as a whole rather than being merged into it.
        /// </summary>
        private void _scanMonitor_ScanReportChanged(object sender, System.Collections.Generic.List<ReportInfoLine> e)
        {
            ReportInfoLines = e;
        }

        public override void PrepareToHide()
        {
            _scanMonitor?.StopLiscening();
            if (_refreshTimer != null)
            {
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }
        }
    }
}
