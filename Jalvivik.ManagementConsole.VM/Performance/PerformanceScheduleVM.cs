/*
 * Edits the scheduled task of one feature: GedDA reads the task from the feature's policies into a
 * ScheduelModel in 12-hour form and exposes it as Model, and SaveDA writes the edited values back
 * as JSON in 24-hour form. PrepareToShow loads the task, PrepareToSave saves it and raises the
 * saved flag, and Cancel calls Refresh.
 */
using System;
using System.Globalization;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.TaskSchedular;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Performance
{
    public class PerformanceScheduleVM : BaseVM
    {
        private bool _lblChangesSaved_Show;

        readonly FeaturesDataAccess _da;
        private ScheduelModel _performanceScheduelModel;
        private readonly FeatureType _featureType;
        private readonly string _schedulerSubType;

        /// <summary>
        /// Defaults to the tune-up feature and its scheduler subtype.
        /// </summary>
        public PerformanceScheduleVM(BaseVM parent) : this(parent, FeatureType.TuneupFeature, ObjectModule.Protocol.Tuneup.SubTypeTuneupScheduler)
        {
        }

        /// <summary>
        /// The vulnerability page keeps its schedule in its own feature and scheduler subtype.
        /// </summary>
        public PerformanceScheduleVM(BaseVM parent, FeatureType featureType, string schedulerSubType) : base(parent, ViewMode.View)
        {
            _featureType = featureType;
            _schedulerSubType = schedulerSubType;
            _da = new FeaturesDataAccess();

            _performanceScheduelModel = new ScheduelModel();
            BtnApply_Click = new RelayCommand(SaveExecute);
            BtnCancel_Click = new RelayCommand(CancelExecute);
        }

        public ICommand BtnCancel_Click { get; set; }
        public ICommand BtnApply_Click { get; set; }

        public bool LblChangesSaved_Show
        {
            get { return _lblChangesSaved_Show; }
            set { _lblChangesSaved_Show = value; NotifyPropertyChanged(nameof(LblChangesSaved_Show)); }
        }

        private void SaveExecute()
        {
            Save();
        }

        private void CancelExecute()
        {
            Refresh();
        }


        /// <summary>
        /// Reads the stored task again and edits that object, so settings the model does not cover
        /// keep their stored values; if no task is found in the policies nothing is written.
        /// </summary>
        private void SaveDA()
        {
            var model = Model as ScheduelModel;

            var scheduleSetting = ObjectModule.TaskSchedular.TaskSchedularSetting.GetTaskFromPolicies(
                _da.GetPolicies(_featureType, new System.Collections.Generic.List<string>() { _schedulerSubType }),
                _schedulerSubType);

            if (scheduleSetting != null)
            {
                scheduleSetting.Type = (TaskScheduleType)model.ScheduleFrequency;
                if (scheduleSetting.Type == TaskScheduleType.Weekly)
                {
                    // SelectedDayOfWeek is a numeric string; GedDA clamps it to 0–6 on load, but
                    // int.Parse throws here if it is not a number.
                    scheduleSetting.Day = int.Parse(model.SelectedDayOfWeek);
                }
                else if (scheduleSetting.Type == TaskScheduleType.Monthly)
                {
                    scheduleSetting.Day = model.ComboDayOfMonth_Value;
                }

                //convert user time selection to 24 hr format - to store in task
                var convertedTime = DateTime.ParseExact(model.SpnHour_Value.ToString("00") + ":" + model.SpnMinute_Value.ToString("00") + " " + model.TimeOfDay_Value,
                                                        "hh:mm tt",
                                                        CultureInfo.InvariantCulture);


                // Example: hour 7, minute 5 and "PM" build "07:05 PM", stored as Hour 19 and
                // Minute 5; 12 with "AM" becomes hour 0. ParseExact throws unless TimeOfDay_Value
                // is AM or PM in invariant form and the hour is 1–12.
                scheduleSetting.Hour = int.Parse(convertedTime.ToString("HH"));
                scheduleSetting.Minute = convertedTime.Minute;
                scheduleSetting.DoNotRunOnBatteryPower = model.ChkDoNotRunOnBattery_Checked;
                // These two flags come from the field while the other values come from Model;
                // GedDA assigns this field as Model.
                scheduleSetting.Enabled = !_performanceScheduelModel.ScheduleScan_Checked ? Protection.Off : Protection.On;
                scheduleSetting.NotifyUserIfIssuesFound = _performanceScheduelModel.chkNotifyIfDetected_Checked;

                string serializedSchedule = scheduleSetting.ToJson();
                // The subtype list is used only on read; the write sends the single serialized
                // task.
                _da.SetPolicies(_featureType, new System.Collections.Generic.List<string>() { serializedSchedule });
            }

        }

        /// <summary>
        /// Starts from a fresh model each time, so without a stored task the view gets the model's
        /// defaults.
        /// </summary>
        private void GedDA()
        {
            _performanceScheduelModel = new ScheduelModel();

            var scheduleSetting = ObjectModule.TaskSchedular.TaskSchedularSetting.GetTaskFromPolicies(
                                    _da.GetPolicies(_featureType, new System.Collections.Generic.List<string>() { _schedulerSubType }),
                                    _schedulerSubType);
            if (scheduleSetting != null)
            {
                var time = DateTime.Today.Add(new TimeSpan(scheduleSetting.Hour, scheduleSetting.Minute, 0));
                if (scheduleSetting.Type == TaskScheduleType.Weekly)
                {
                    // Stored days are clamped into range, weekly to 0–6 and monthly to 1–31, so a
                    // stored 40 shows as 31.
                    _performanceScheduelModel.SelectedDayOfWeek = Math.Max(0, Math.Min(6, scheduleSetting.Day)).ToString();
                }
                else if (scheduleSetting.Type == TaskScheduleType.Monthly)
                {
                    _performanceScheduelModel.ComboDayOfMonth_Value = Math.Max(1, Math.Min(31, scheduleSetting.Day));
                }
                // Splits the stored 24-hour time into 12-hour parts, e.g. 19:05 gives hour 7,
                // minute 5 and "PM"; hour 0 gives 12 and "AM".
                _performanceScheduelModel.SpnHour_Value = int.Parse(time.ToString("hh"));
                _performanceScheduelModel.SpnMinute_Value = time.Minute;
                _performanceScheduelModel.TimeOfDay_Value = time.ToString("tt", CultureInfo.InvariantCulture);
                // Any state other than Off counts as scheduled.
                _performanceScheduelModel.ScheduleScan_Checked = scheduleSetting.Enabled != Protection.Off;
                _performanceScheduelModel.ScheduleFrequency = (int)scheduleSetting.Type;
                _performanceScheduelModel.ChkDoNotRunOnBattery_Checked = scheduleSetting.DoNotRunOnBatteryPower;
                _performanceScheduelModel.chkNotifyIfDetected_Checked = scheduleSetting.NotifyUserIfIssuesFound;
            }

            Model = _performanceScheduelModel;

        }
        public override void PrepareToShow()
        {
            GedDA();
        }

        /// <summary>
        /// Saves before showing the saved label, so an exception from SaveDA leaves the label
        /// hidden.
        /// </summary>
        public override void PrepareToSave()
        {
            SaveDA();
            LblChangesSaved_Show = true;
        }
    }
}
