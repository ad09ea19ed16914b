/*
 * Hosts the performance section. It creates the overview, settings, reports, schedule and modal
 * scan child view models, builds two view selectors over the four page views, and makes the
 * overview the landing page. One tuneup-scan command is shared: it is exposed as
 * BtnTuneupScan_Click, listed in ButtonList under the localized caption, and invoked by the
 * overview's view-scan command. Executing it opens the modal scan view, and the callback passed to
 * ShowExt then starts either the given running scan or a new default scan.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Tuneup;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Performance
{
    public class PerformancePageVM : BaseVM, IDisposable
    {
        private ViewSelectorVM _viewSelector;
        private ViewSelectorVM _TopMenu;

        public PerformanceOverviewVM vmOverview { get; set; }
        public PerformanceSettingsVM vmSettings { get; set; }
        public PerformanceReportsVM vmReports { get; set; }
        public PerformanceScheduleVM vmSchedule { get; set; }
        public PerformanceScanVM vmScan { get; set; }

        public ICommand BtnTuneupScan_Click { get; set; }

        public PerformancePageVM(BaseVM parent) : base(parent)
        {
            vmOverview = new PerformanceOverviewVM(this);
            vmSettings = new PerformanceSettingsVM(this);
            vmReports = new PerformanceReportsVM(this, FeatureType.TuneupFeature);
            vmSchedule = new PerformanceScheduleVM(this);
            // The scan view model is modal and is not passed to either view selector.
            vmScan = new PerformanceScanVM(this, ViewMode.Modal);

            // ViewSelector must be assigned before TopMenu, which receives it as its second
            // argument; ViewSelector itself gets null there.
            ViewSelector = new ViewSelectorVM(this, null, vmOverview, vmSettings, vmReports, vmSchedule);
            TopMenu = new ViewSelectorVM(this, ViewSelector, vmOverview, vmSettings, vmReports, vmSchedule);
            BtnTuneupScan_Click = new Controls.RelayCommand<RunningScanModel>(ScanExecute);
            // The dictionary key is the caption read once here, so later changes to
            // ActionButtonCaption do not rename the entry.
            _buttonList = new Dictionary<string, ICommand>()
            {
                {ActionButtonCaption, BtnTuneupScan_Click},
            };
            LandingPage = vmOverview;
        }

        public ViewSelectorVM ViewSelector { get { return _viewSelector; } set { if (value != _viewSelector) { _viewSelector = value; NotifyPropertyChanged("ViewSelector"); } } }
        public ViewSelectorVM TopMenu { get { return _TopMenu; } set { if (value != _TopMenu) { _TopMenu = value; NotifyPropertyChanged("TopMenu"); } } }

        public override bool IsSelected
        {
            get => base.IsSelected;
            set
            {
                // Selecting the page while no view is selected shows the overview instead of
                // setting base.IsSelected; any other assignment, including deselecting, goes to
                // the base property.
                if (value && ViewSelector.SelectedView == null)
                    vmOverview.Show();
                else
                    base.IsSelected = value;
            }

        }
        public string ActionButtonCaption => Resx("JID_MCD_BUTTON_TUNEUP_SCAN");
        private Dictionary<string, System.Windows.Input.ICommand> _buttonList;
        public Dictionary<string, System.Windows.Input.ICommand> ButtonList { get => _buttonList; set { _buttonList = value; NotifyPropertyChanged("ButtonList"); } }

        private void ScanExecute(RunningScanModel scan)
        {
            // Which Scan overload runs is decided inside the callback handed to ShowExt: a
            // supplied running scan is passed through, and null starts a parameterless scan.
            vmScan.ShowExt(null, () =>
            {
                if (scan != null)
                {
                    vmScan.Scan(scan);
                }
                else
                {
                    vmScan.Scan();
                }
            }, null);
        }

        public void Dispose()
        {
        }
    }
}
