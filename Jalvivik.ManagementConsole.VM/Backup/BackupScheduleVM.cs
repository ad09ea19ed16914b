/*
 * Edits the backup task's schedule. PrepareToShow reads TaskSchedularSetting from BackupDataAccess
 * and turns it into a BackupScheduleModel. PrepareToSave reads the settings again, overwrites the
 * edited fields from the model and writes them back. Along the way, the stored 24-hour hour
 * becomes a 12-hour value plus AM/PM, and the schedule and visibility enums become UI strings
 * through the four mapping methods. Apply and Cancel only delegate to the base class's Save and
 * Refresh.
 */
using System;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using System.Globalization;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule.TaskSchedular;
using System.Linq;
using Jalvivik.ObjectModule.Common;

namespace Jalvivik.ManagementConsole.VM.Backup
{
    public class BackupScheduleVM : BaseVM
    {
        private readonly ICommand _btnApply_Click;
        private readonly ICommand _btnCancel_Click;
        public ICommand btnApply_Click => (_btnApply_Click);
        public ICommand btnCancel_Click => (_btnCancel_Click);
        public BackupScheduleVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            _btnApply_Click = new RelayCommand(ApplyExecute);
            _btnCancel_Click = new RelayCommand(CancelExecute);
        }
        internal void ApplyExecute()
        {
            Save();
        }

        internal void CancelExecute()
        {
            Refresh();
        }

        public override void PrepareToShow()
        {
            BackupDataAccess da = new BackupDataAccess();
            TaskSchedularSetting scheduleSettings = da.GetSchedularSettings();
            if (scheduleSettings == null)
            {
                throw new Exception("FamilyProtectionDataAccess.GetSchedularSettings returned null");
            }

            // Building a DateTime lets the standard formats do the 24-to-12-hour conversion: Hour
            // 14 and Minute 5 give "hh" = "02" (parsed to 2), minute 5 and "tt" = "PM"; Hour 0
            // gives 12 and "AM".
            DateTime dt = DateTime.Today.Add(new TimeSpan(scheduleSettings.Hour, scheduleSettings.Minute, 0));

            int spnHour_Value = int.Parse(dt.ToString("hh"));
            int spnMinute_Value = dt.Minute;
            string lstPeriod_Value = dt.ToString("tt", CultureInfo.InvariantCulture);

            // The single stored Day fills both day fields, each clamped to its own range, so
            // switching frequency in the form starts from a valid value: Day 15 gives weekday "6"
            // and month day 15, and Day 0 gives weekday "0" and month day 1.
            Model = new BackupScheduleModel()
            {
                chkScheduleBackup_Checked = (scheduleSettings.Enabled == "1"),
                comboFrequency_Value = ScheduleTypeFromDA(scheduleSettings.Type),
                comboDayOfWeek_Value = Math.Max(0, Math.Min(6, scheduleSettings.Day)).ToString(),
                comboDayOfMonth_Value = Math.Max(1, Math.Min(31, scheduleSettings.Day)),
                spnHour_Value = spnHour_Value,
                spnMinute_Value = spnMinute_Value,
                lstPeriod_Value = lstPeriod_Value,
                chkDoNotRunOnBattery_Checked = scheduleSettings.DoNotRunOnBatteryPower,
                lstRunScanVisibility_Value = ScanVisibilityTypeFromDA(scheduleSettings.VisibilityType)
            };
        }

        public override void PrepareToSave()
        {
            BackupScheduleModel data = (Model as BackupScheduleModel);
            BackupDataAccess da = new BackupDataAccess();

            // The settings are re-read rather than built new, so fields this form does not edit
            // are carried over; Day is replaced only for weekly or monthly schedules and otherwise
            // keeps its old value.
            TaskSchedularSetting scheduleSettings = da.GetSchedularSettings();
            scheduleSettings.Enabled = data.chkScheduleBackup_Checked ? "1" : "0";
            scheduleSettings.Type = ScheduleTypeToDA(data.comboFrequency_Value);
            if (scheduleSettings.Type == TaskScheduleType.Weekly)
            {
                scheduleSettings.Day = int.Parse(data.comboDayOfWeek_Value);
            }
            else if (scheduleSettings.Type == TaskScheduleType.Monthly)
            {
                scheduleSettings.Day = data.comboDayOfMonth_Value;
            }

            // The form's time is rebuilt as text such as "02:05 PM" and parsed with "hh:mm tt" in
            // the invariant culture; "HH" then yields the 24-hour hour, here 14, and "12:30 AM"
            // becomes 0:30. An hour outside 1..12 or a period other than AM/PM makes ParseExact
            // throw FormatException.
            string isoDT = data.spnHour_Value.ToString("00") + ":" + data.spnMinute_Value.ToString("00") + " " + data.lstPeriod_Value;
            DateTime dt = DateTime.ParseExact(isoDT, "hh:mm tt", CultureInfo.InvariantCulture);

            scheduleSettings.Hour = int.Parse(dt.ToString("HH"));
            scheduleSettings.Minute = dt.Minute;

            scheduleSettings.DoNotRunOnBatteryPower = data.chkDoNotRunOnBattery_Checked;
            scheduleSettings.VisibilityType = ScanVisibilityTypeToDA(data.lstRunScanVisibility_Value);

            da.SetSchedularSettings(scheduleSettings);
        }

        /// <summary>
        /// OnDemand and any unlisted type display as "Startup", so saving such a schedule unchanged
        /// stores SystemStartup.
        /// </summary>
        private string ScheduleTypeFromDA(TaskScheduleType daType)
        {
            switch (daType)
            {
                case TaskScheduleType.SystemStartup:
                    return ("Startup");
                case TaskScheduleType.Daily:
                    return ("Daily");
                case TaskScheduleType.Weekly:
                    return ("Weekly");
                case TaskScheduleType.Monthly:
                    return ("Monthly");
                case TaskScheduleType.OnDemand:
                    return ("Startup");
            }
            return ("Startup");
        }

        /// <summary>
        /// Inverse of ScheduleTypeFromDA for the four UI strings; anything else becomes
        /// SystemStartup.
        /// </summary>
        private TaskScheduleType ScheduleTypeToDA(string uiType)
        {
            switch (uiType)
            {
                case "Startup":
                    return (TaskScheduleType.SystemStartup);
                case "Daily":
                    return (TaskScheduleType.Daily);
                case "Weekly":
                    return (TaskScheduleType.Weekly);
                case "Monthly":
                    return (TaskScheduleType.Monthly);
            }
            return (TaskScheduleType.SystemStartup);     //default
        }

        /// <summary>
        /// Unknow and unlisted values display as "Background", so they are saved back as
        /// Background.
        /// </summary>
        private string ScanVisibilityTypeFromDA(TaskVisibilityType vType)
        {
            switch (vType)
            {
                case TaskVisibilityType.Unknow:
                    return "Background";
                case TaskVisibilityType.Background:
                    return "Background";
                case TaskVisibilityType.LaunchedMaximized:
                    return "Maximized";
                case TaskVisibilityType.LaunchedMinimized:
                    return "Minimized";
            }
            return ("Background");  //default
        }

        private TaskVisibilityType ScanVisibilityTypeToDA(string vType)
        {
            switch (vType)
            {
                case "Background":
                    return TaskVisibilityType.Background;
                case "Maximized":
                    return TaskVisibilityType.LaunchedMaximized;
                case "Minimized":
                    return TaskVisibilityType.LaunchedMinimized;
            }
            return (TaskVisibilityType.Background); //default
        }
    }
}
