/*
 * Holds the values bound to the backup schedule form: the enable flag, frequency, day of week or
 * month, a 12-hour time with AM/PM, the battery option and the window visibility. Each setter
 * stores the value and raises PropertyChanged only when it differs from the current one.
 * BackupScheduleVM builds an instance from the stored scheduler settings in PrepareToShow and
 * converts it back in PrepareToSave, so the string values here must match the names its switch
 * statements accept.
 */
namespace Jalvivik.ManagementConsole.VM.Backup
{
    public class BackupScheduleModel : BaseModel
    {
        private bool _chkScheduleBackup_Checked;

        /// <summary>
        /// One of "Startup", "Daily", "Weekly" or "Monthly"; any other text is saved as system
        /// startup.
        /// </summary>
        private string _comboFrequency_Value;

        /// <summary>
        /// Weekday number as text, "0" to "6"; on save it goes through int.Parse when the frequency
        /// is weekly, so non-numeric text throws there.
        /// </summary>
        private string _comboDayOfWeek_Value;

        /// <summary>
        /// Day of month, clamped to 1..31 on load and written back only for monthly schedules.
        /// </summary>
        private int _comboDayOfMonth_Value;

        /// <summary>
        /// Hour on a 12-hour clock, 1 to 12, read together with lstPeriod_Value; for example a
        /// stored 14:05 shows as 2 with "PM".
        /// </summary>
        private int _spnHour_Value;

        private int _spnMinute_Value;

        /// <summary>
        /// "AM" or "PM" in the invariant culture, as the "tt" format produces on load and as
        /// ParseExact requires on save.
        /// </summary>
        private string _lstPeriod_Value;

        private bool _chkDoNotRunOnBattery_Checked;

        /// <summary>
        /// "Background", "Maximized" or "Minimized"; any other text saves as background.
        /// </summary>
        private string _lstRunScanVisibility_Value;

        private bool _lstRunScanBasis_SystemStartup_Visible;

        public BackupScheduleModel()
        {
            // The backing field is set directly, because no handler can be subscribed yet; the
            // startup option's visibility comes from LocalConfig.SchedularStartupTypeSupported.
            _lstRunScanBasis_SystemStartup_Visible = Jalvivik.ObjectModule.LocalConfig.SchedularStartupTypeSupported;
        }

        public bool lstRunScanBasis_SystemStartup_Visible
        {
            get { return _lstRunScanBasis_SystemStartup_Visible; }
            set
            {
                if (value != _lstRunScanBasis_SystemStartup_Visible)
                {
                    _lstRunScanBasis_SystemStartup_Visible = value;
                    NotifyPropertyChanged("lstRunScanBasis_SystemStartup_Visible");
                }
            }
        }

        public bool chkScheduleBackup_Checked
        {
            get { return _chkScheduleBackup_Checked; }
            set
            {
                if (value != _chkScheduleBackup_Checked)
                {
                    _chkScheduleBackup_Checked = value;
                    NotifyPropertyChanged("chkScheduleBackup_Checked");
                }
            }
        }

        public string comboFrequency_Value
        {
            get { return _comboFrequency_Value; }
            set
            {
                if (value != _comboFrequency_Value)
                {
                    _comboFrequency_Value = value;
                    NotifyPropertyChanged("comboFrequency_Value");
                }
            }
        }

        public string comboDayOfWeek_Value
        {
            get { return _comboDayOfWeek_Value; }
            set
            {
                if (value != _comboDayOfWeek_Value)
                {
                    _comboDayOfWeek_Value = value;
                    NotifyPropertyChanged("comboDayOfWeek_Value");
                }
            }
        }

        public int comboDayOfMonth_Value
        {
            get { return _comboDayOfMonth_Value; }
            set
            {
                if (value != _comboDayOfMonth_Value)
                {
                    _comboDayOfMonth_Value = value;
                    NotifyPropertyChanged("comboDayOfMonth_Value");
                }
            }
        }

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
    }
}
