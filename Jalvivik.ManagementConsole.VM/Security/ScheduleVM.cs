/*
 * Edits the stored full-scan scheduler policy through bindable properties. The constructor fills
 * in defaults through InitializeUI. PrepareToShow then loads the TaskSchedularSetting into those
 * properties through UpdateFromDA, and Apply writes them back through SaveDA. A PropertyChanged
 * handler works out which day and time inputs are visible from the selected schedule basis, and
 * hides the "changes saved" flag after any other property change. Times are edited in 12-hour form
 * with an AM/PM string and stored as 24-hour hour and minute values.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ManagementConsole.Net;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ScheduleVM : BaseVM, System.IDisposable
    {

        #region data members

        private bool _lstRunScanBasis_SystemStartup_Visible;
        /// <summary>
        /// Set once in the constructor from LocalConfig.SchedularStartupTypeSupported, through the
        /// backing field, so no change notification is raised for it.
        /// </summary>
        public bool lstRunScanBasis_SystemStartup_Visible
        {
            get { return _lstRunScanBasis_SystemStartup_Visible; }
            // Like every setter here, this raises a notification only when the value really
            // changes, so assigning an equal value does not clear lblChangesSaved_Show.
            set
            {
                if (value != _lstRunScanBasis_SystemStartup_Visible)
                {
                    _lstRunScanBasis_SystemStartup_Visible = value;
                    NotifyPropertyChanged("lstRunScanBasis_SystemStartup_Visible");
                }
            }
        }
        private bool _chkShcedularEnabled_Checked;
        public bool chkShcedularEnabled_Checked
        {
            get { return _chkShcedularEnabled_Checked; }
            set
            {
                if (value != _chkShcedularEnabled_Checked)
                {
                    _chkShcedularEnabled_Checked = value;
                    NotifyPropertyChanged("chkShcedularEnabled_Checked");
                }
            }
        }

        private string _lstRunScanBasis_SelectedValue;
        /// <summary>
        /// Holds one of "Startup", "Daily", "Weekly" or "Monthly", matching the strings used by
        /// ScheduleTypeFromDA and ScheduleTypeToDA; changing it drives the visibility flags in
        /// ScheduleVM_PropertyChanged.
        /// </summary>
        public string lstRunScanBasis_SelectedValue
        {
            get { return _lstRunScanBasis_SelectedValue; }
            set
            {
                if (value != _lstRunScanBasis_SelectedValue)
                {
                    _lstRunScanBasis_SelectedValue = value;
                    NotifyPropertyChanged("lstRunScanBasis_SelectedValue");
                }
            }
        }

        private string _lstDayOfWeek_Value;
        /// <summary>
        /// Holds a day index as text, 0 to 6 after loading; SaveDA int.Parses it for weekly
        /// schedules, so non-numeric text makes SaveDA return false.
        /// </summary>
        public string lstDayOfWeek_Value
        {
            get { return _lstDayOfWeek_Value; }
            set
            {
                if (value != _lstDayOfWeek_Value)
                {
                    _lstDayOfWeek_Value = value;
                    NotifyPropertyChanged("lstDayOfWeek_Value");
                }
            }
        }

        private bool _lstDayOfWeek_Visible;
        public bool lstDayOfWeek_Visible
        {
            get { return _lstDayOfWeek_Visible; }
            set
            {
                if (value != _lstDayOfWeek_Visible)
                {
                    _lstDayOfWeek_Visible = value;
                    NotifyPropertyChanged("lstDayOfWeek_Visible");
                }
            }
        }

        private int _lstDayOfMonth_Value;
        /// <summary>
        /// Day of month, clamped to 1..31 when loaded and saved as is for monthly schedules.
        /// </summary>
        public int lstDayOfMonth_Value
        {
            get { return _lstDayOfMonth_Value; }
            set
            {
                if (value != _lstDayOfMonth_Value)
                {
                    _lstDayOfMonth_Value = value;
                    NotifyPropertyChanged("lstDayOfMonth_Value");
                }
            }
        }

        private bool _lstDayOfMonth_Visible;
        public bool lstDayOfMonth_Visible
        {
            get { return _lstDayOfMonth_Visible; }
            set
            {
                if (value != _lstDayOfMonth_Visible)
                {
                    _lstDayOfMonth_Visible = value;
                    NotifyPropertyChanged("lstDayOfMonth_Visible");
                }
            }
        }

        private bool _pnlTimeOfDay_Visible;
        public bool pnlTimeOfDay_Visible
        {
            get { return _pnlTimeOfDay_Visible; }
            set
            {
                if (value != _pnlTimeOfDay_Visible)
                {
                    _pnlTimeOfDay_Visible = value;
                    NotifyPropertyChanged("pnlTimeOfDay_Visible");
                }
            }
        }

        private int _spnHour_Value;
        /// <summary>
        /// Hour in 12-hour form (1..12), read together with lstPeriod_Value; SaveDA turns the pair
        /// back into a 24-hour hour.
        /// </summary>
        public int spnHour_Value
        {
            get { return _spnHour_Value; }
            set
            {
                if (value != _spnHour_Value)
                {
                    _spnHour_Value = value;
                    NotifyPropertyChanged("spnHour_Value");
                }
            }
        }

        private int _spnMinute_Value;
        public int spnMinute_Value
        {
            get { return _spnMinute_Value; }
            set
            {
                if (value != _spnMinute_Value)
                {
                    _spnMinute_Value = value;
                    NotifyPropertyChanged("spnMinute_Value");
                }
            }
        }

        private string _lstPeriod_Value;
        /// <summary>
        /// "AM" or "PM", the InvariantCulture "tt" strings that both UpdateFromDA and SaveDA
        /// expect.
        /// </summary>
        public string lstPeriod_Value
        {
            get { return _lstPeriod_Value; }
            set
            {
                if (value != _lstPeriod_Value)
                {
                    _lstPeriod_Value = value;
                    NotifyPropertyChanged("lstPeriod_Value");
                }
            }
        }

        private bool _chkRunOnNextDay_Checked;
        public bool chkRunOnNextDay_Checked
        {
            get { return _chkRunOnNextDay_Checked; }
            set
            {
                if (value != _chkRunOnNextDay_Checked)
                {
                    _chkRunOnNextDay_Checked = value;
                    NotifyPropertyChanged("chkRunOnNextDay_Checked");
                }
            }
        }
        private bool _chkDoNotRunOnBattery_Checked;
        public bool chkDoNotRunOnBattery_Checked
        {
            get { return _chkDoNotRunOnBattery_Checked; }
            set
            {
                if (value != _chkDoNotRunOnBattery_Checked)
                {
                    _chkDoNotRunOnBattery_Checked = value;
                    NotifyPropertyChanged("chkDoNotRunOnBattery_Checked");
                }
            }
        }
        private bool _chkNotifyIfDetected_Checked;
        public bool chkNotifyIfDetected_Checked
        {
            get { return _chkNotifyIfDetected_Checked; }
            set
            {
                if (value != _chkNotifyIfDetected_Checked)
                {
                    _chkNotifyIfDetected_Checked = value;
                    NotifyPropertyChanged("chkNotifyIfDetected_Checked");
                }
            }
        }

        private string _lstRunScanVisibility_Value;
        /// <summary>
        /// Holds "Background", "Maximized" or "Minimized", as mapped by ScanVisibilityTypeFromDA
        /// and ScanVisibilityTypeToDA.
        /// </summary>
        public string lstRunScanVisibility_Value
        {
            get { return _lstRunScanVisibility_Value; }
            set
            {
                if (value != _lstRunScanVisibility_Value)
                {
                    _lstRunScanVisibility_Value = value;
                    NotifyPropertyChanged("lstRunScanVisibility_Value");
                }
            }
        }

        private bool _lblChangesSaved_Show;
        /// <summary>
        /// Set true by Apply after a successful save and reset to false by the PropertyChanged
        /// handler as soon as any other property changes.
        /// </summary>
        public bool lblChangesSaved_Show
        {
            get { return _lblChangesSaved_Show; }
            set
            {
                if (value != _lblChangesSaved_Show)
                {
                    _lblChangesSaved_Show = value;
                    NotifyPropertyChanged("lblChangesSaved_Show");
                }
            }
        }

        private readonly ICommand _btnApply_Click;
        private readonly ICommand _btnCancel_Click;
        private ManagedExecutableUI _BtnApply;
        /// <summary>
        /// The setter compares through the getter, which returns the same field.
        /// </summary>
        public ManagedExecutableUI BtnApply
        {
            get { return _BtnApply; }
            set
            {
                if (BtnApply != value)
                {
                    _BtnApply = value;
                    NotifyPropertyChanged("BtnApply");
                }
            }
        }

        public System.Windows.Input.ICommand btnApply_Click
        {
            get { return _btnApply_Click; }
        }
        public System.Windows.Input.ICommand btnCancel_Click
        {
            get { return _btnCancel_Click; }
        }

        #endregion

        #region constructors 

        /// <summary>
        /// BtnApply and btnApply_Click both end in Apply, so either binding saves the policy.
        /// </summary>
        public ScheduleVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _BtnApply = new ManagedExecutableUI(delegate { Apply(); }, null);
            _btnApply_Click = new ScanScheduleApplyCommand(this);
            _btnCancel_Click = new ScanScheduleCancelCommand(this);

            // Subscribed before InitializeUI runs, so the default "Startup" selection goes through
            // the same visibility logic as later user changes.
            PropertyChanged += ScheduleVM_PropertyChanged;

            _lstRunScanBasis_SystemStartup_Visible = LocalConfig.SchedularStartupTypeSupported;
            InitializeUI();
        }

        void System.IDisposable.Dispose()
        {
        }

        #endregion

        #region event handlers

        /// <summary>
        /// Keeps the day and time inputs consistent with the basis; for example, "Weekly" shows the
        /// day-of-week list and time panel and hides the day-of-month list, while "Startup" hides
        /// all three. Each property change other than the label itself, including the visibility
        /// changes made here, clears lblChangesSaved_Show.
        /// </summary>
        private void ScheduleVM_PropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "lstRunScanBasis_SelectedValue")
            {
                lstDayOfWeek_Visible = (lstRunScanBasis_SelectedValue == "Weekly");
                lstDayOfMonth_Visible = (lstRunScanBasis_SelectedValue == "Monthly");
                pnlTimeOfDay_Visible = (lstRunScanBasis_SelectedValue != "Startup");
            }

			if (e.PropertyName != "lblChangesSaved_Show")
				lblChangesSaved_Show = false;
		}

		#endregion

		#region UI functions
      
		/// <summary>
		/// 12 with "AM" means midnight, which SaveDA stores as hour 0. chkNotifyIfDetected_Checked
		/// and lstRunScanVisibility_Value are not set here, so they keep false and null; SaveDA
		/// maps a null visibility to Background.
		/// </summary>
		private void InitializeUI()
		{
			lstRunScanBasis_SelectedValue = "Startup";
			lstDayOfWeek_Value = "0";
			lstDayOfMonth_Value = 1;
			spnHour_Value = 12;
			spnMinute_Value = 0;
			lstPeriod_Value = "AM";
			chkRunOnNextDay_Checked = false;
			chkDoNotRunOnBattery_Checked = false;
		}

		#endregion

		#region UI logic

		/// <summary>
		/// Reloads from the stored policy each time the view is prepared; UpdateFromDA throws when
		/// no policy is returned, and that exception reaches the caller.
		/// </summary>
		public override void  PrepareToShow()
		{
			UpdateFromDA();
		}

		/// <summary>
		/// SaveDA leaves the properties untouched, so on failure the label keeps its previous value
		/// and the base Show(true) is called.
		/// </summary>
		internal void Apply()
		{
			if (SaveDA())
				lblChangesSaved_Show = true;
			else
				Show(true);
		}

		/// <summary>
		/// Calls the base Refresh; nothing here writes the policy.
		/// </summary>
		internal void Cancel()
		{
			Refresh();
		}

		/// <summary>
		/// Unlike SaveDA, this throws rather than returning a status when the policy is missing.
		/// </summary>
		private void UpdateFromDA()
		{
            TaskSchedularSetting ts = new FeaturesDataAccess().GetPolicies<TaskSchedularSetting>(FeatureType.ManualScanScheduler, Jalvivik.ObjectModule.Protocol.AVScanner.SubTypeFullScanScheduledTask);

			if (ts == null)
				throw new Exception("FeaturesDataAccess.GetPolicies returned null");

			chkShcedularEnabled_Checked = (ts.Enabled == "1");
			lstRunScanBasis_SelectedValue = ScheduleTypeFromDA(ts.Type);
			// The day field is only refreshed for weekly and monthly policies; other types leave
			// the previous day value in place. Out-of-range days are clamped, for example a weekly
			// Day of 9 becomes "6" and a monthly Day of 0 becomes 1.
			if (ts.Type == TaskScheduleType.Weekly)
				lstDayOfWeek_Value = Math.Max(0, Math.Min(6, ts.Day)).ToString();
			else if (ts.Type == TaskScheduleType.Monthly)
				lstDayOfMonth_Value = Math.Max(1, Math.Min(31, ts.Day));
			// Stored time is 24-hour; adding it to today lets "hh" and "tt" split it, for example
			// Hour 14, Minute 5 gives hour 2, minute 5, "PM", and Hour 0 gives 12 "AM".
			DateTime dt = DateTime.Today.Add(new TimeSpan(ts.Hour, ts.Minute, 0));
			spnHour_Value = int.Parse(dt.ToString("hh"));
			spnMinute_Value = dt.Minute;
			// InvariantCulture keeps the designator as "AM"/"PM" so it matches the "hh:mm tt"
			// parse in SaveDA.
			lstPeriod_Value = dt.ToString("tt", CultureInfo.InvariantCulture);
			chkRunOnNextDay_Checked = ts.RunOnNextDayIfSkipped;
			chkDoNotRunOnBattery_Checked = ts.DoNotRunOnBatteryPower;
			chkNotifyIfDetected_Checked = ts.NotifyUserIfIssuesFound;
            // VisibilityType is reached through the GenericPacket cast, as in SaveDA.
            lstRunScanVisibility_Value = ScanVisibilityTypeFromDA(((GenericPacket)ts).VisibilityType);
		}
		/// <summary>
		/// Re-reads the current policy and overwrites only the fields this view edits, so all other
		/// policy fields keep their stored values. Returns false when no policy is returned or any
		/// step throws (the exception is logged); otherwise returns the result of SetPolicies.
		/// </summary>
		public bool SaveDA()
		{
			try
			{
                FeaturesDataAccess fda = new FeaturesDataAccess();
                TaskSchedularSetting ts = fda.GetPolicies<TaskSchedularSetting>(FeatureType.ManualScanScheduler, Jalvivik.ObjectModule.Protocol.AVScanner.SubTypeFullScanScheduledTask);

                if (ts == null)
                    return false;

                ts.Enabled = chkShcedularEnabled_Checked ? "1" : "0";
                ts.Type = ScheduleTypeToDA(lstRunScanBasis_SelectedValue);
                // For Startup and Daily schedules the stored Day is left untouched.
                if (ts.Type == TaskScheduleType.Weekly)
                    ts.Day = int.Parse(lstDayOfWeek_Value);
                else if (ts.Type == TaskScheduleType.Monthly)
                    ts.Day = lstDayOfMonth_Value;
                // Rebuilds the 12-hour text and converts it to 24-hour, for example 2, 5, "PM"
                // gives "02:05 PM" and stores Hour 14, while 12 "AM" stores 0 and 12 "PM" stores
                // 12. An hour outside 1..12, a minute outside 0..59 or a period other than AM/PM
                // makes ParseExact throw, which is caught below and returns false.
                DateTime dt = DateTime.ParseExact(spnHour_Value.ToString("00") + ":" + spnMinute_Value.ToString("00") + " " + lstPeriod_Value, "hh:mm tt", CultureInfo.InvariantCulture);
                ts.Hour = int.Parse(dt.ToString("HH"));
                ts.Minute = dt.Minute;
                ts.RunOnNextDayIfSkipped = chkRunOnNextDay_Checked;
                ts.DoNotRunOnBatteryPower = chkDoNotRunOnBattery_Checked;
                ts.NotifyUserIfIssuesFound = chkNotifyIfDetected_Checked;
                ((GenericPacket)ts).VisibilityType = ScanVisibilityTypeToDA(lstRunScanVisibility_Value);
                return fda.SetPolicies(FeatureType.ManualScanScheduler, ts);
			}
			catch (Exception ex)
			{
                Logger.Instance.Error("ScheduleVM.SaveDA - Exception - ", ex, false);
				return false;
			}
		}

        /// <summary>
        /// Unknow and any unmatched value show as "Background", so saving without a change writes
        /// Unknow back as Background.
        /// </summary>
        private string ScanVisibilityTypeFromDA(TaskVisibilityType vType)
        {
            switch (vType)
            {
                case Jalvivik.ObjectModule.Common.TaskVisibilityType.Unknow: return "Background";
                case Jalvivik.ObjectModule.Common.TaskVisibilityType.Background: return "Background";
                case Jalvivik.ObjectModule.Common.TaskVisibilityType.LaunchedMaximized: return "Maximized";
                case Jalvivik.ObjectModule.Common.TaskVisibilityType.LaunchedMinimized: return "Minimized";
            }
            return "Background";

        }
        /// <summary>
        /// Any unmatched string, including null, maps to Background.
        /// </summary>
        private TaskVisibilityType ScanVisibilityTypeToDA(string vType)
        {
            switch (vType)
            {
                case "Background": return Jalvivik.ObjectModule.Common.TaskVisibilityType.Background;
                case "Maximized": return Jalvivik.ObjectModule.Common.TaskVisibilityType.LaunchedMaximized;
                case "Minimized": return Jalvivik.ObjectModule.Common.TaskVisibilityType.LaunchedMinimized;
            }
            return Jalvivik.ObjectModule.Common.TaskVisibilityType.Background;

        }

        /// <summary>
        /// OnDemand and any unmatched type appear as "Startup", so saving such a policy unchanged
        /// stores SystemStartup.
        /// </summary>
        private string ScheduleTypeFromDA(TaskScheduleType daType)
        {
            switch (daType)
            {
                case TaskScheduleType.SystemStartup: return "Startup";
                case TaskScheduleType.Daily: return "Daily";
                case TaskScheduleType.Weekly: return "Weekly";
                case TaskScheduleType.Monthly: return "Monthly";
                case TaskScheduleType.OnDemand: return "Startup";
            }
            return "Startup";

        }
		/// <summary>
		/// Any unmatched string, including null, maps to SystemStartup.
		/// </summary>
		private TaskScheduleType ScheduleTypeToDA(string uiType)
		{
            switch (uiType)
            {
                case "Startup": return TaskScheduleType.SystemStartup;
                case "Daily": return TaskScheduleType.Daily;
                case "Weekly": return TaskScheduleType.Weekly;
                case "Monthly": return TaskScheduleType.Monthly;
            }
            return TaskScheduleType.SystemStartup;

		}

		#endregion
	}

    /// <summary>
    /// Runs through BaseCommand's ExecuteWithAuthorization and forwards to ScheduleVM.Apply, the
    /// same save path BtnApply uses.
    /// </summary>
    public class ScanScheduleApplyCommand : BaseCommand
    {
        private readonly ScheduleVM vm;

        public ScanScheduleApplyCommand(ScheduleVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.Apply();
        }
    }

}
