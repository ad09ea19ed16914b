/*
 * Holds one custom scan definition for the management console: its name, the folders to scan and
 * an optional schedule, plus text built from them for display. FromDA copies a scheduler setting
 * into the model, and ToDA builds a new setting from it, so the two map IsScheduled to and from
 * Protection.On or Off in opposite directions. Only IsChecked and EnableScan raise change
 * notifications, so a bound view sees changes to the other fields only when the item is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Common;
using System.Globalization;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class CustomScanModel : BaseModel
    {
        private bool _IsChecked;
        private bool _EnableScan = true;

        public bool IsChecked
        {
            get { return this._IsChecked; }
            set
            {
                this._IsChecked = value;
                this.NotifyPropertyChanged(nameof(this.IsChecked));
            }
        }

        public string ID { get; set; }
        public string Name { get; set; }
        public string DisplayName => this.Name.TrimEndWithDots(38);
        public DateTime LastModified { get; set; }
        public string LastModifiedDisplay => this.LastModified.DateTimeToDisplayFormat();
        public List<string> Paths { get; set; }
        public string PathsDisplay => BaseVM.Resx("JID_MC_LABEL_CUSTOM_SCANS_PATH_S", this.Paths.Count);
        public string PathsTooltip
        {
            get
            {
                // Shows at most 15 paths, each shortened with a limit of 50, one per line. With 20
                // paths the tooltip is 15 lines followed by a line of three dots. Paths must not
                // be null here or in PathsDisplay.
                var tooltip = string.Join("\r\n", this.Paths.Take(15).Select(path => Utils.GetTruncatedPathString(path, 50)));

                if (this.Paths.Count > 15)
                    tooltip += "\r\n...";
                
                return tooltip;
            }
        }
        public bool IsScheduled { get; set; }
        public TaskScheduleType ScheduleType { get; set; }
        public int Day { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }
        public bool DoNotRunOnBatteryPower { get; set; }
        public TaskVisibilityType VisibilityType { get; set; }

        public string ScheduleDesc
        {
            get
            {
                if (!this.IsScheduled)
                    return null;

                // Only the hour and minute are used, and the day is fixed at 1 so the date is
                // valid in any month. Hour must be 0–23 and Minute 0–59, or the DateTime
                // constructor throws. This runs before the switch, so even a startup schedule
                // needs valid values. Hour 14 and Minute 5 give "2:05 PM" in an English culture.
                var time = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, this.Hour, this.Minute, 0);
                var strTime = time.ToString("h:mm tt").ToUpper();

                switch (this.ScheduleType)
                {
                    case TaskScheduleType.SystemStartup:
                        return BaseVM.Resx("JID_MC_TOOLTIP_CUSTOM_SCANS_SCHEDULED_SYSTEM_STARTUP");
                    case TaskScheduleType.Daily:
                        return BaseVM.Resx("JID_MC_TOOLTIP_CUSTOM_SCANS_DAILY_F", strTime);
                    case TaskScheduleType.Weekly:
                        // Day is read as a DayOfWeek here, so 0 is Sunday and 3 is Wednesday, and
                        // the day name comes from the current culture. For Monthly the same field
                        // is shown as a plain day number.
                        return BaseVM.Resx("JID_MC_TOOLTIP_CUSTOM_SCANS_WEEKLY_F", DateTimeFormatInfo.CurrentInfo.GetDayName((DayOfWeek)this.Day), strTime);
                    case TaskScheduleType.Monthly:
                        return BaseVM.Resx("JID_MC_TOOLTIP_CUSTOM_SCANS_MONTHLY_F", this.Day, strTime);
                    case TaskScheduleType.NotSpecified:
                        return BaseVM.Resx("JID_MC_TOOLTIP_CUSTOM_SCANS_IS_SCHEDULED");
                    default:
                        return BaseVM.Resx("JID_MC_TOOLTIP_CUSTOM_SCANS_IS_SCHEDULED");
                }
            }
        }

        public bool EnableScan
        {
            get { return _EnableScan; }
            set
            {
                _EnableScan = value;
                this.NotifyPropertyChanged(nameof(this.EnableScan));
            }
        }

        public static CustomScanModel FromDA(AVTaskSchedularSetting daItem)
        {
            // LastModified is not filled from the setting, so after this mapping it keeps its
            // default value.
            return new CustomScanModel()
            {
                ID = daItem.TaskID,
                Name = daItem.Name,
                Paths = daItem.ScanPaths,
                IsScheduled = daItem.Enabled == Protection.On,
                ScheduleType = daItem.Type,
                VisibilityType = daItem.VisibilityType,
                DoNotRunOnBatteryPower = daItem.DoNotRunOnBatteryPower,
                Day = daItem.Day,
                Hour = daItem.Hour,
                Minute = daItem.Minute
            };
        }

        public AVTaskSchedularSetting ToDA()
        {
            // A new setting is created on every call. CreateTask receives an empty parameter
            // dictionary, and the scan paths are assigned only after that call.
            var daItem = new AVTaskSchedularSetting(AVScanner.ODType, AVScanner.SubTypeCustomScanScheduledTask, AVScanner.AVPoliciesChannelID);
            var param = new Dictionary<string, string>();
            daItem.CreateTask(false, this.Name, this.ID, this.IsScheduled ? Protection.On : Protection.Off, this.ScheduleType, this.VisibilityType, this.Day, this.Hour, this.Minute, this.DoNotRunOnBatteryPower, true, false, param);
            daItem.ScanPaths = this.Paths;

            return daItem;
        }
    }
}
