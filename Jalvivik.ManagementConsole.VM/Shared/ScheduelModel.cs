/*
 * Holds the fields of a scan schedule for binding: day of week, day of month, hour, minute, an AM
 * or PM marker, frequency, and several checkboxes. The constructor sets default values and reads
 * from LocalConfig whether the system-startup option is shown. Most setters notify on every
 * assignment without comparing, so setting an equal value still raises a notice.
 */
using Jalvivik.ObjectModule;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ManagementConsole.VM.Shared
{
    public class ScheduelModel : BaseModel
    {
        /// <summary>
        /// Defaults are day of week "0", day of month 1, and 12:00 "AM". ScheduleFrequency and the
        /// checkboxes start at their type defaults, 0 and false.
        /// </summary>
        public ScheduelModel()

        {
            _selectedDayOfWeek = "0";
            _comboDayOfMonth_Value = 1;
            _spnHour_Value = 12;
            _spnMinute_Value = 0;
            _timeOfDay_Value = "AM";
            // Read once at construction; later changes to LocalConfig do not update it unless the
            // property is set again.
            _lstRunScanBasis_SystemStartup_Visible = LocalConfig.SchedularStartupTypeSupported;
        }

        #region system-startup

        /// <summary>
        /// The only setter in this class that compares before notifying.
        /// </summary>
        private bool _lstRunScanBasis_SystemStartup_Visible;
        public bool lstRunScanBasis_SystemStartup_Visible
        {
            get { return _lstRunScanBasis_SystemStartup_Visible; }
            set { if (value != _lstRunScanBasis_SystemStartup_Visible) { _lstRunScanBasis_SystemStartup_Visible = value; NotifyPropertyChanged("lstRunScanBasis_SystemStartup_Visible"); } }
        }
        #endregion
        /// <summary>
        /// Builds a new list of all seven DayOfWeek values, Sunday first, on every read, so each
        /// read returns a fresh list.
        /// </summary>
        public List<DayOfWeek> ListDayOfWeek
        {
            get
            {
                var dl = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToList();
                return dl;
            }
        }

        /// <summary>
        /// Kept as a string, while ListDayOfWeek holds DayOfWeek values; no conversion between them
        /// happens here.
        /// </summary>
        private string _selectedDayOfWeek;
        public string SelectedDayOfWeek
        {
            get { return _selectedDayOfWeek; }
            set
            {
                _selectedDayOfWeek = value;
                NotifyPropertyChanged("SelectedDayOfWeek");
            }
        }

        /// <summary>
        /// There is no range check here, so the hour and minute setters accept any int.
        /// </summary>
        private int _spnHour_Value;
        public int SpnHour_Value
        {
            get { return _spnHour_Value; }
            set
            {
                _spnHour_Value = value;
                NotifyPropertyChanged("SpnHour_Value");
            }
        }

        private int _spnMinute_Value;
        public int SpnMinute_Value
        {
            get { return _spnMinute_Value; }
            set
            {
                _spnMinute_Value = value;
                NotifyPropertyChanged("SpnMinute_Value");
            }
        }


        private string _timeOfDay_Value;
        public string TimeOfDay_Value
        {
            get { return _timeOfDay_Value; }
            set
            {
                _timeOfDay_Value = value;
                NotifyPropertyChanged("TimeOfDay_Value");
            }
        }

        /// <summary>
        /// Starts at 1 and, like the hour, accepts any int without a range check.
        /// </summary>
        private int _comboDayOfMonth_Value;
        public int ComboDayOfMonth_Value
        {
            get { return _comboDayOfMonth_Value; }
            set
            {
                _comboDayOfMonth_Value = value;
                NotifyPropertyChanged("ComboDayOfMonth_Value");
            }
        }

        private int _scheduleFrequency;
        public int ScheduleFrequency
        {
            get { return _scheduleFrequency; }
            set
            {
                _scheduleFrequency = value;
                NotifyPropertyChanged("ScheduleFrequency");
            }
        }

        private bool _scheduleScan_Checked;
        public bool ScheduleScan_Checked
        {
            get { return _scheduleScan_Checked; }
            set
            {
                _scheduleScan_Checked = value;
                NotifyPropertyChanged("ScheduleScan_Checked");
            }
        }

        private bool _chkDoNotRunOnBattery_Checked;
        public bool ChkDoNotRunOnBattery_Checked
        {
            get { return _chkDoNotRunOnBattery_Checked; }
            set
            {
                _chkDoNotRunOnBattery_Checked = value;
                NotifyPropertyChanged("ChkDoNotRunOnBattery_Checked");
            }
        }

        private bool _chkNotifyIfDetected_Checked;
        public bool chkNotifyIfDetected_Checked
        {
            get { return _chkNotifyIfDetected_Checked; }
            set
            {
                _chkNotifyIfDetected_Checked = value;
                NotifyPropertyChanged("chkNotifyIfDetected_Checked");
            }
        }

    }
}
