using Jalvivik.ManagementConsole.VM.Controls;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Schedule tab of the security page. The tree holds one schedule view model, the scheduled
    /// scan, so the scan and reports schedule entries that callers name both lead to it.
    /// </summary>
    public class SecuritySchedulePageVM : BaseVM
    {
        private ViewSelectorVM _viewSelector;

        public ScheduleVM vmScheduleScan { get; set; }
        /// <summary>
        /// This is the same instance as vmScheduleScan, not a copy, so a change made through either
        /// name shows through both.
        /// </summary>
        public ScheduleVM vmScheduleReports => vmScheduleScan;

        public SecuritySchedulePageVM(BaseVM parent) : base(parent)
        {
            vmScheduleScan = new ScheduleVM(this);
            ViewSelector = new ViewSelectorVM(this, null, vmScheduleScan);
        }

        public ViewSelectorVM ViewSelector { get { return _viewSelector; } set { if (value != _viewSelector) { _viewSelector = value; NotifyPropertyChanged("ViewSelector"); } } }

        public override bool IsSelected
        {
            get => base.IsSelected;
            set
            {
                // With no view chosen, selecting shows the scan schedule and this call leaves
                // base.IsSelected unset.
                if (value && ViewSelector.SelectedView == null)
                    vmScheduleScan.Show();
                else
                    base.IsSelected = value;
            }
        }
    }
}
