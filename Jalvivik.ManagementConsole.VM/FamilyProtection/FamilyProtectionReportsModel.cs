/*
 * Loads and saves the schedule and options for emailed family protection reports, and clears the
 * stored log. On PrepareToShow, FamilyProtectionScheduleVM reads a MyKidsTaskSchedularSetting into
 * a FamilyProtectionReportsModel. It converts the stored 24-hour time into a 12-hour hour, minute
 * and AM/PM value, and the stored schedule type into a UI string. PrepareToSave reverses those
 * conversions. Three small ICommand classes each hold the view model and forward Execute to its
 * Apply, Cancel or ClearLog method.
 */
using System;
using System.Linq;
using System.Globalization;
using Jalvivik.ManagementConsole.Net;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    using System.Windows.Input;
    using Jalvivik.ObjectModule.TaskSchedular;
    using Jalvivik.ObjectModule;

    /// <summary>
    /// Property bag for the reports page; each setter stores the value and raises a change
    /// notification only when the value differs.
    /// </summary>
    public class FamilyProtectionReportsModel : BaseModel
    {
        private bool _lstRunScanBasis_SystemStartup_Visible;
        public bool lstRunScanBasis_SystemStartup_Visible { get { return _lstRunScanBasis_SystemStartup_Visible; } set { if (value != _lstRunScanBasis_SystemStartup_Visible) { _lstRunScanBasis_SystemStartup_Visible = value; NotifyPropertyChanged("_lstRunScanBasis_SystemStartup_Visible"); } } }

        private bool _chkEmailReportsSummary_Checked;
        public bool chkEmailReportsSummary_Checked { get { return _chkEmailReportsSummary_Checked; } set { if (value != _chkEmailReportsSummary_Checked) { _chkEmailReportsSummary_Checked = value; NotifyPropertyChanged("chkEmailReportsSummary_Checked"); } } }

        private string _comboLogDuration_Value;
        public string comboLogDuration_Value { get { return _comboLogDuration_Value; } set { if (value != _comboLogDuration_Value) { _comboLogDuration_Value = value; NotifyPropertyChanged("comboLogDuration_Value"); } } }

        private string _comboSendEmailFrequency_Value;
        public string comboSendEmailFrequency_Value { get { return _comboSendEmailFrequency_Value; } set { if (value != _comboSendEmailFrequency_Value) { _comboSendEmailFrequency_Value = value; NotifyPropertyChanged("comboSendEmailFrequency_Value"); } } }
        
        private string _comboDayOfWeek_Value;
        public string comboDayOfWeek_Value { get { return _comboDayOfWeek_Value; } set { if (value != _comboDayOfWeek_Value) { _comboDayOfWeek_Value = value; NotifyPropertyChanged("comboDayOfWeek_Value"); } } }

        private int _comboDayOfMonth_Value;
        public int comboDayOfMonth_Value { get { return _comboDayOfMonth_Value; } set { if (value != _comboDayOfMonth_Value) { _comboDayOfMonth_Value = value; NotifyPropertyChanged("comboDayOfMonth_Value"); } } }

        private int _spnHour_Value;
        public int spnHour_Value { get { return _spnHour_Value; } set { if (value != _spnHour_Value) { _spnHour_Value = value; NotifyPropertyChanged("spnHour_Value"); } } }

        private int _spnMinute_Value;
        public int spnMinute_Value { get { return _spnMinute_Value; } set { if (value != _spnMinute_Value) { _spnMinute_Value = value; NotifyPropertyChanged("spnMinute_Value"); } } }

        private string _lstPeriod_Value;
        public string lstPeriod_Value { get { return _lstPeriod_Value; } set { if (value != _lstPeriod_Value) { _lstPeriod_Value = value; NotifyPropertyChanged("lstPeriod_Value"); } } }

        public FamilyProtectionReportsModel()
        {
            // Set through the field, so no change notification is raised during construction.
            _lstRunScanBasis_SystemStartup_Visible = LocalConfig.SchedularStartupTypeSupported;
        }
    }

    public class FamilyProtectionScheduleVM : BaseVM
	{
		private readonly ICommand _btnApply_Click;
		public ICommand btnApply_Click { get { return _btnApply_Click; } }

		private readonly ICommand _btnCancel_Click;
		public ICommand btnCancel_Click { get { return _btnCancel_Click; } }

        private readonly ICommand _btnClearLog_Click;
        public ICommand btnClearLog_Click { get { return _btnClearLog_Click; } }

        /// <summary>
        /// Each command is built once and keeps a reference to this instance.
        /// </summary>
        public FamilyProtectionScheduleVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _btnApply_Click = new FamilyProtectionReportsApplyCommand(this);
            _btnCancel_Click = new FamilyProtectionReportsCancelCommand(this);
            _btnClearLog_Click = new FamilyProtectionReportsClearLogCommand(this);
        }
        internal void Apply()
        {
            this.Save();
        }
        internal void Cancel()
        {
            this.Refresh();
        }
        internal void ClearLog()
        {
            this.ClearLogDA();
        }
        public override void PrepareToShow()
        {
            GetReportsSettingsFromDA();
        }
        public override void PrepareToSave()
        {
            SetReportsSettingsDA();
        }
        private void GetReportsSettingsFromDA()
        {
            FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();

            Jalvivik.ObjectModule.MyKids.MyKidsTaskSchedularSetting settings = da.GetSchedularSettings();
            if (settings == null)
                throw new Exception("FamilyProtectionDataAccess.GetSchedularSettings returned null");

            // The stored time is turned into a 12-hour clock. Hour 15 and Minute 5 give 3, 5 and
            // "PM", and Hour 0 gives 12 and "AM". The invariant culture keeps the period as AM or
            // PM, so SetReportsSettingsDA can parse it back.
            DateTime dt = DateTime.Today.Add(new TimeSpan(settings.Hour, settings.Minute, 0));
            int spnHour_Value = int.Parse(dt.ToString("hh"));
            int spnMinute_Value = dt.Minute;
            string lstPeriod_Value = dt.ToString("tt", CultureInfo.InvariantCulture);

            // Only Enabled equal to "1" ticks the box. One stored Day feeds both combos, each
            // clamped to its own range: Day 15 shows weekday 6 and day of month 15, and Day 0
            // shows weekday 0 and day of month 1.
            Model = new FamilyProtectionReportsModel
            {
                chkEmailReportsSummary_Checked = settings.Enabled == "1",
                comboLogDuration_Value = settings.DaysOfHistory.ToString(),
                comboSendEmailFrequency_Value = ScheduleTypeFromDA(settings.Type),
                comboDayOfWeek_Value = Math.Max(0, Math.Min(6, settings.Day)).ToString(),
                comboDayOfMonth_Value = Math.Max(1, Math.Min(31, settings.Day)),
                spnHour_Value = spnHour_Value,
                spnMinute_Value = spnMinute_Value,
                lstPeriod_Value = lstPeriod_Value
            };
        }
        private void SetReportsSettingsDA()
        {
            FamilyProtectionReportsModel model = Model as FamilyProtectionReportsModel;

            FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();
            // Settings are fetched again and only the edited fields are overwritten, so anything
            // the model does not carry keeps its stored value. int.Parse on the log duration
            // throws on non-numeric text.
            Jalvivik.ObjectModule.MyKids.MyKidsTaskSchedularSetting da_settings = da.GetSchedularSettings();
            da_settings.Enabled = model.chkEmailReportsSummary_Checked ? "1" : "0";
            da_settings.DaysOfHistory = int.Parse(model.comboLogDuration_Value);
            da_settings.Type = ScheduleTypeToDA(model.comboSendEmailFrequency_Value);
            // Day is written only for weekly and monthly schedules; startup and daily keep
            // whatever Day was already stored.
            if(da_settings.Type == TaskScheduleType.Weekly)
                da_settings.Day = int.Parse(model.comboDayOfWeek_Value);
            else if(da_settings.Type == TaskScheduleType.Monthly)
                da_settings.Day = model.comboDayOfMonth_Value;

            // The 12-hour parts are rebuilt into text and parsed back. For example, 3, 5 and "PM"
            // become "03:05 PM" and then Hour 15, while 12, 0 and "AM" become Hour 0. ParseExact
            // throws FormatException when the text does not match "hh:mm tt".
            DateTime dt = DateTime.ParseExact(model.spnHour_Value.ToString("00") + ":" + model.spnMinute_Value.ToString("00") + " " + model.lstPeriod_Value, "hh:mm tt", CultureInfo.InvariantCulture);
            da_settings.Hour = int.Parse(dt.ToString("HH"));
            da_settings.Minute = dt.Minute;
            da.SetSchedularSettings(da_settings);
        }

        private void ClearLogDA()
        {
            FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();

            da.DeleteInSecuredItems();

            // ModelSaved is set after the delete call returns; the settings are not reloaded.
            this.ModelSaved = true;
        }
        /// <summary>
        /// Logon and any unlisted value show as "Startup". Because ScheduleTypeToDA maps "Startup"
        /// to SystemStartup, saving a Logon schedule stores it as SystemStartup.
        /// </summary>
        private string ScheduleTypeFromDA(TaskScheduleType daType)
		{
			switch (daType)
			{
				case TaskScheduleType.SystemStartup:		return "Startup";
				case TaskScheduleType.Daily:				        return "Daily";
				case TaskScheduleType.Weekly:				      return "Weekly";
				case TaskScheduleType.Monthly:				      return "Monthly";
                        // Not shown to user, but map it any way
				case TaskScheduleType.Logon:				      return "Startup";
			}
			return "Startup";
		}
		/// <summary>
		/// Any string not listed, null included, falls back to SystemStartup.
		/// </summary>
		private TaskScheduleType ScheduleTypeToDA(string uiType)
		{
			switch (uiType)
			{
				case "Startup":		return TaskScheduleType.SystemStartup;
				case "Daily":		  return TaskScheduleType.Daily;
				case "Weekly":		return TaskScheduleType.Weekly;
				case "Monthly":		return TaskScheduleType.Monthly;
			}
			return TaskScheduleType.SystemStartup;
		}
	}

    /// <summary>
    /// CanExecute always returns true and the CanExecuteChanged accessors discard handlers, so the
    /// command never reports a change in availability; Execute only calls the view model's Apply.
    /// </summary>
    public class FamilyProtectionReportsApplyCommand : ICommand
    {
        private readonly FamilyProtectionScheduleVM vm;
        public FamilyProtectionReportsApplyCommand(FamilyProtectionScheduleVM _obj)
        {
            vm = _obj;
        }
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }
        void ICommand.Execute(object parameter)
        {
            vm.Apply();
        }
    }
    /// <summary>
    /// Same shape as the apply command, but Execute calls Cancel.
    /// </summary>
    public class FamilyProtectionReportsCancelCommand : ICommand
    {
        private readonly FamilyProtectionScheduleVM vm;
        public FamilyProtectionReportsCancelCommand(FamilyProtectionScheduleVM _obj)
        {
            vm = _obj;
        }
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }
        void ICommand.Execute(object parameter)
        {
            vm.Cancel();
        }
    }
    /// <summary>
    /// Same shape again, but Execute calls ClearLog, which deletes the stored items through the
    /// data access layer.
    /// </summary>
    public class FamilyProtectionReportsClearLogCommand : ICommand
    {
        private readonly FamilyProtectionScheduleVM vm;
        public FamilyProtectionReportsClearLogCommand(FamilyProtectionScheduleVM _obj)
        {
            vm = _obj;
        }
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }
        void ICommand.Execute(object parameter)
        {
            vm.ClearLog();
        }
    }
}
