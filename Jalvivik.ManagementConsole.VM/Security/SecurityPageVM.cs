using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Security (antivirus) page: overview, scan, history, quarantine, schedule, custom scans and
    /// settings, switched through ViewSelector. It turns the overview's scan, view-scan and snooze
    /// clicks and the one-off custom scan into the matching scan or snooze page.
    /// </summary>
    public class SecurityPageVM : BaseVM, IDisposable
    {
        private ViewSelectorVM _viewSelector;
        private ViewSelectorVM _topMenu;

        public OverviewVM vmOverviewPage { get; set; }
        public ScanPageVM vmScanPage { get; set; }
        public SecurityHistoryVM vmHistoryPage { get; set; }
        public QuarantineVM vmQuarantinePage { get; set; }
        public SecuritySchedulePageVM vmSchedulePage { get; set; }
        public CustomScansVM vmCustomScans { get; set; }
        public CustomScanPageVM vmCustomScanPage { get; set; }
        public SecuritySettingsPageVM vmSecuritySettingsPage { get; set; }
        public SnoozeVM vmSnoozePage { get; set; }

        public SecurityPageVM(BaseVM parent) : base(parent)
        {
            vmOverviewPage = new OverviewVM(this);
            vmScanPage = new ScanPageVM(this, ViewMode.View);
            vmHistoryPage = new SecurityHistoryVM(this);
            vmQuarantinePage = new QuarantineVM(this);
            vmSchedulePage = new SecuritySchedulePageVM(this);
            vmCustomScans = new CustomScansVM(this);
            vmCustomScanPage = new CustomScanPageVM(this, ViewMode.View);
            vmSecuritySettingsPage = new SecuritySettingsPageVM(this);
            vmSnoozePage = new SnoozeVM(this);

            vmOverviewPage.ScanClicked += VmOverviewPage_ScanClicked;
            vmOverviewPage.ViewScanCliced += VmOverviewPage_ViewScanCliced;
            vmOverviewPage.SnoozeClicked += VmOverviewPage_SnoozeClicked;
            vmCustomScanPage.CustomScanClicked += VmCustomScanPage_CustomScanClicked;

            // The scan, one-off custom scan and snooze pages are reached from the overview only, so
            // the top menu leaves them out.
            ViewSelector = new ViewSelectorVM(this, null, vmOverviewPage, vmScanPage, vmCustomScanPage, vmSnoozePage, vmHistoryPage, vmQuarantinePage, vmSchedulePage, vmCustomScans, vmSecuritySettingsPage);
            TopMenu = new ViewSelectorVM(this, ViewSelector, vmOverviewPage, vmHistoryPage, vmQuarantinePage, vmSchedulePage, vmCustomScans, vmSecuritySettingsPage);
            LandingPage = vmOverviewPage;
        }

        public ViewSelectorVM ViewSelector { get { return _viewSelector; } set { if (value != _viewSelector) { _viewSelector = value; NotifyPropertyChanged("ViewSelector"); } } }
        public ViewSelectorVM TopMenu { get { return _topMenu; } set { if (value != _topMenu) { _topMenu = value; NotifyPropertyChanged("TopMenu"); } } }

        /// <summary>
        /// Deselecting, or selecting once a view is chosen, goes to the base setter. Selecting with
        /// no view chosen skips it, so this call leaves base.IsSelected unchanged.
        /// </summary>
        public override bool IsSelected
        {
            get => base.IsSelected;
            set
            {
                // On first selection, with no view chosen yet, the overview is shown instead.
                if (value && ViewSelector.SelectedView == null)
                    vmOverviewPage.Show();
                else
                    base.IsSelected = value;
            }
        }

        /// <summary>
        /// Shows the scan page and starts a scan of the given type ("QuickV2", "Full", ...) once
        /// the page is on screen.
        /// </summary>
        public void StartScan(string scanType)
        {
            // The callback captures the scan type, so the type started is the one passed now,
            // whenever ShowExt runs the callback.
            vmScanPage.ShowExt(null, () => vmScanPage.StartScan(scanType));
        }

        /// <summary>
        /// "Custom" opens the one-off custom scan page to pick the paths first; any other type
        /// starts at once.
        /// </summary>
        private void VmOverviewPage_ScanClicked(object sender, string scanType)
        {
            // The match is exact and case-sensitive, so "custom" would go to StartScan as a type
            // of its own.
            if (scanType == "Custom")
                vmCustomScanPage.Show(true);
            else
                StartScan(scanType);
        }

        /// <summary>
        /// A running scan is joined: its ID and mode come from the model, so the type is only a
        /// placeholder.
        /// </summary>
        private void VmOverviewPage_ViewScanCliced(object sender, RunningScanModel model)
        {
            vmScanPage.ShowExt(null, () => vmScanPage.StartScan(null, model));
        }

        /// <summary>
        /// The string argument is not used.
        /// </summary>
        private void VmOverviewPage_SnoozeClicked(object sender, string e)
        {
            vmSnoozePage.Show(true);
        }

        /// <summary>
        /// The one-off custom scan hands its paths to the scan page, which reads them as
        /// scanfolders for a "Custom" scan.
        /// </summary>
        private void VmCustomScanPage_CustomScanClicked(object sender, ObservableCollection<string> paths)
        {
            // ToList copies the paths, so later edits to the custom scan page's collection do not
            // change scanfolders. They are set before StartScan so they are in place when the scan
            // starts.
            vmScanPage.scanfolders = paths.ToList();
            StartScan("Custom");
        }

        public void Dispose()
        {
            // Only the scan page is disposed. A failure is logged by its message alone, without
            // the stack trace, and is not rethrown.
            try
            {
                vmScanPage?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }
    }
}
