/*
 * Runs a wizard that adds or edits a custom scan, which consists of a name, a list of paths,
 * schedule settings and options. SetScan copies either a new default CustomScanModel or an
 * existing one into the bindable properties. PrepareToShow then picks the step sequence and shows
 * its first step. The Next, Back, Save and Cancel commands call back into this class to move
 * between steps, validating only the name-and-paths step before moving forward. Paths arrive from
 * the browse dialog or from drag-and-drop, pass through PathsHelper, and are de-duplicated. On
 * save the UI values are converted into a new model, which is raised through ScanSaved before the
 * view hides.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Helpers;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.TaskSchedular;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Setters call BaseVM.NotifyPropertyChanged so bound controls refresh. The setters in the
    /// first block notify on every assignment. The later setters notify only when the value
    /// actually changes.
    /// </summary>
    public class CustomScansAddEditVM : BaseVM
    {
        #region Backing fields

        string _lblTitle_Text;
        bool _btnSave_Visible;
        bool _btnNext_Visible;
        bool _btnCancel_Visible;
        bool _btnBack_Visible;
        bool _pnlNameAndPaths_Visible;
        bool _pnlOptions_Visible;
        bool _pnlSchedule_Visible;
        bool _pnlErrror_Visible;
        string _lblError_Text;
        /// <summary>
        /// Holds the paths the scan will cover; each entry keeps the full Path and a shortened
        /// DisplayPath for the list.
        /// </summary>
        ObservableItemCollection<CustomScanPathModel> _lstPaths;
        bool _pnlNoItems_Visible;
        bool _pnlWarning_Visible;
        string _lblWarning_Text;
        string _txtScanName_Text;
        bool _chkOnDemandNetworkDrive_Checked;
        bool _chkODScanArchives_Checked;
        bool _chkScanRootkits_Checked;
        bool _chkScanBootSectors_Checked;
        /// <summary>
        /// One field backs both radMaxNestedLevel_Auto and radMaxNestedLevel_Manual, so the two
        /// radio states can never both be true.
        /// </summary>
        bool _radMaxNestedLevel_Auto;
        int _spinnerMaxNestedLevel_Value;
        bool _chkEnableQuarantine_Checked;
        bool _chkCleanSuspicious_Checked;
        bool _chkProtectUSB_Checked;
        bool _chkScanRegistry_Checked;
        bool _chkScanCookies_Checked;
        bool _chkScanCloudFiles_Checked;

        double _sliderScheduleDelay_Value;
        bool _chkSystemScan_Checked;
        int _comboDetectionAction_Value;

        bool _chkShcedularEnabled_Checked;

        /// <summary>
        /// Holds one of the UI keys "Startup", "Daily", "Weekly" or "Monthly", which
        /// ScheduleTypeFromDA and ScheduleTypeToDA translate to and from TaskScheduleType.
        /// </summary>
        string _lstRunScanBasis_SelectedValue;
        /// <summary>
        /// Stores the day of the week as a digit string from "0" to "6", the same numbering as
        /// (int)DayOfWeek, where Sunday is 0.
        /// </summary>
        string _lstDayOfWeek_Value;
        bool _lstDayOfWeek_Visible;

        int _lstDayOfMonth_Value;
        bool _lstDayOfMonth_Visible;

        /// <summary>
        /// Holds the hour on a 12-hour clock, from 1 to 12; it only means something together with
        /// _lstPeriod_Value ("AM" or "PM").
        /// </summary>
        int _spnHour_Value;
        int _spnMinute_Value;
        string _lstPeriod_Value;

        bool _chkRunOnNextDay_Checked;
        bool _chkDoNotRunOnBattery_Checked;
        string _lstRunScanVisibility_Value;

        bool _pnlTimeOfDay_Visible;

        bool _lstRunScanBasis_SystemStartup_Visible;
        /// <summary>
        /// Null while adding a scan. When editing, its ID is kept on save and its Name exempts the
        /// unchanged name from the duplicate check.
        /// </summary>
        private CustomScanModel _current;
        /// <summary>
        /// Names of the existing scans, supplied by SetScan and used by ResolveNewName and the
        /// duplicate-name check.
        /// </summary>
        private List<string> _names;
        /// <summary>
        /// The ordered steps of the wizard, built in PrepareToShow; SetWizardStep, Next and Back
        /// all index into this array, so it must be set before they run.
        /// </summary>
        private WizardStep[] Steps;
        private WizardStep _currentWizardStep;

        #endregion

        #region Backing properties

        public string lblTitle_Text { get { return _lblTitle_Text; } set { _lblTitle_Text = value; NotifyPropertyChanged(nameof(lblTitle_Text)); } }
        public bool btnSave_Visible { get { return _btnSave_Visible; } set { _btnSave_Visible = value; NotifyPropertyChanged(nameof(btnSave_Visible)); } }
        public bool btnNext_Visible { get { return _btnNext_Visible; } set { _btnNext_Visible = value; NotifyPropertyChanged(nameof(btnNext_Visible)); } }
        public bool btnCancel_Visible { get { return _btnCancel_Visible; } set { _btnCancel_Visible = value; NotifyPropertyChanged(nameof(btnCancel_Visible)); } }
        public bool btnBack_Visible { get { return _btnBack_Visible; } set { _btnBack_Visible = value; NotifyPropertyChanged(nameof(btnBack_Visible)); } }
        public bool pnlNameAndPaths_Visible { get { return _pnlNameAndPaths_Visible; } set { _pnlNameAndPaths_Visible = value; NotifyPropertyChanged(nameof(pnlNameAndPaths_Visible)); } }
        public bool pnlOptions_Visible { get { return _pnlOptions_Visible; } set { _pnlOptions_Visible = value; NotifyPropertyChanged(nameof(pnlOptions_Visible)); } }
        public bool pnlSchedule_Visible { get { return _pnlSchedule_Visible; } set { _pnlSchedule_Visible = value; NotifyPropertyChanged(nameof(pnlSchedule_Visible)); } }
        public bool pnlErrror_Visible { get { return _pnlErrror_Visible; } set { _pnlErrror_Visible = value; NotifyPropertyChanged(nameof(pnlErrror_Visible)); } }
        public string lblError_Text { get { return _lblError_Text; } set { _lblError_Text = value; NotifyPropertyChanged(nameof(lblError_Text)); } }
        /// <summary>
        /// The reference check stops a repeat assignment from re-subscribing. The two handlers turn
        /// item edits, adds and removes into lstPaths notifications, and
        /// CustomScansAddEditVM_PropertyChanged listens for those to refresh the empty-list panel.
        /// </summary>
        public ObservableItemCollection<CustomScanPathModel> lstPaths
        {
            get { return _lstPaths; }
            set
            {
                if (_lstPaths != value)
                {
                    _lstPaths = value;
                    NotifyPropertyChanged(nameof(lstPaths));
                    if (_lstPaths != null)
                    {
                        _lstPaths.ItemChanged += (sender, e) => { NotifyPropertyChanged(nameof(lstPaths)); };
                        _lstPaths.CollectionChanged += (sender, e) => { NotifyPropertyChanged(nameof(lstPaths)); };
                    }
                }
            }
        }
        public bool pnlNoItems_Visible { get { return _pnlNoItems_Visible; } set { _pnlNoItems_Visible = value; NotifyPropertyChanged(nameof(pnlNoItems_Visible)); } }
        public bool pnlWarning_Visible { get { return _pnlWarning_Visible; } set { _pnlWarning_Visible = value; NotifyPropertyChanged(nameof(pnlWarning_Visible)); } }
        public string lblWarning_Text { get { return _lblWarning_Text; } set { _lblWarning_Text = value; NotifyPropertyChanged(nameof(lblWarning_Text)); } }
        /// <summary>
        /// The schedule and options titles are built from the name, so they are re-notified here
        /// too. Otherwise those headings would keep showing the old name.
        /// </summary>
        public string txtScanName_Text
        {
            get{ return _txtScanName_Text; }
            set{
                _txtScanName_Text = value;
                NotifyPropertyChanged(nameof(txtScanName_Text));
                NotifyPropertyChanged(nameof(lblScheduleTitle_Text));
                NotifyPropertyChanged(nameof(lblOptionsTitle_Text));
            }
        }
        /// <summary>
        /// Computed on every read from a resource format, with the name shortened by
        /// TrimEndWithDots(27); the value is never stored.
        /// </summary>
        public string lblScheduleTitle_Text { get { return Resx("JID_MC_SUBTITLE_CUSTOM_SCANS_ADDEDIT_SCHEDULE", _txtScanName_Text.TrimEndWithDots(27)); } }
        public string lblOptionsTitle_Text { get { return Resx("JID_MC_SUBTITLE_CUSTOM_SCANS_ADDEDIT_OPTIONS", _txtScanName_Text.TrimEndWithDots(27)); } }
        public bool chkOnDemandNetworkDrive_Checked { get { return _chkOnDemandNetworkDrive_Checked; } set { if (value != _chkOnDemandNetworkDrive_Checked) { _chkOnDemandNetworkDrive_Checked = value; NotifyPropertyChanged(nameof(chkOnDemandNetworkDrive_Checked)); } } }
        public bool chkODScanArchives_Checked { get { return _chkODScanArchives_Checked; } set { if (value != _chkODScanArchives_Checked) { _chkODScanArchives_Checked = value; NotifyPropertyChanged(nameof(chkODScanArchives_Checked)); } } }
        public bool chkScanRootkits_Checked { get { return _chkScanRootkits_Checked; } set { if (value != _chkScanRootkits_Checked) { _chkScanRootkits_Checked = value; NotifyPropertyChanged(nameof(chkScanRootkits_Checked)); } } }
        public bool chkScanBootSectors_Checked { get { return _chkScanBootSectors_Checked; } set { if (value != _chkScanBootSectors_Checked) { _chkScanBootSectors_Checked = value; NotifyPropertyChanged(nameof(chkScanBootSectors_Checked)); } } }
        public bool radMaxNestedLevel_Auto { get { return _radMaxNestedLevel_Auto; } set { if (value != _radMaxNestedLevel_Auto) { _radMaxNestedLevel_Auto = value; NotifyPropertyChanged(nameof(radMaxNestedLevel_Auto)); NotifyPropertyChanged(nameof(radMaxNestedLevel_Manual)); } } }
        /// <summary>
        /// An inverted view of _radMaxNestedLevel_Auto. For example, setting Manual to true stores
        /// Auto as false and raises notifications for both properties.
        /// </summary>
        public bool radMaxNestedLevel_Manual { get { return !_radMaxNestedLevel_Auto; } set { if (!value != _radMaxNestedLevel_Auto) { _radMaxNestedLevel_Auto = !value; NotifyPropertyChanged(nameof(radMaxNestedLevel_Manual)); NotifyPropertyChanged(nameof(radMaxNestedLevel_Auto)); } } }
        public int spinnerMaxNestedLevel_Value { get { return _spinnerMaxNestedLevel_Value; } set { if (value != _spinnerMaxNestedLevel_Value) { _spinnerMaxNestedLevel_Value = value; NotifyPropertyChanged(nameof(spinnerMaxNestedLevel_Value)); } } }
        public bool chkEnableQuarantine_Checked { get { return _chkEnableQuarantine_Checked; } set { if (value != _chkEnableQuarantine_Checked) { _chkEnableQuarantine_Checked = value; NotifyPropertyChanged(nameof(chkEnableQuarantine_Checked)); } } }
        public bool chkCleanSuspicious_Checked { get { return _chkCleanSuspicious_Checked; } set { if (value != _chkCleanSuspicious_Checked) { _chkCleanSuspicious_Checked = value; NotifyPropertyChanged(nameof(chkCleanSuspicious_Checked)); } } }
        public bool chkProtectUSB_Checked { get { return _chkProtectUSB_Checked; } set { if (value != _chkProtectUSB_Checked) { _chkProtectUSB_Checked = value; NotifyPropertyChanged(nameof(chkProtectUSB_Checked)); } } }
        public bool chkScanRegistry_Checked { get { return _chkScanRegistry_Checked; } set { if (value != _chkScanRegistry_Checked) { _chkScanRegistry_Checked = value; NotifyPropertyChanged(nameof(chkScanRegistry_Checked)); } } }
        public bool chkScanCookies_Checked { get { return _chkScanCookies_Checked; } set { if (value != _chkScanCookies_Checked) { _chkScanCookies_Checked = value; NotifyPropertyChanged(nameof(chkScanCookies_Checked)); } } }
        public bool chkScanCloudFiles_Checked { get { return _chkScanCloudFiles_Checked; } set { if (value != _chkScanCloudFiles_Checked) { _chkScanCloudFiles_Checked = value; NotifyPropertyChanged(nameof(chkScanCloudFiles_Checked)); } } }

        public bool chkSystemScan_Checked { get { return _chkSystemScan_Checked; } set { if (value != chkSystemScan_Checked) { _chkSystemScan_Checked = value; NotifyPropertyChanged(nameof(chkSystemScan_Checked)); } } }
        public double sliderScheduleDelay_Value { get { return _sliderScheduleDelay_Value; } set { if (value != _sliderScheduleDelay_Value) { _sliderScheduleDelay_Value = value; NotifyPropertyChanged(nameof(sliderScheduleDelay_Value)); } } }
        public bool lstRunScanBasis_SystemStartup_Visible { get { return _lstRunScanBasis_SystemStartup_Visible; } set { if (value != _lstRunScanBasis_SystemStartup_Visible) { _lstRunScanBasis_SystemStartup_Visible = value; NotifyPropertyChanged(nameof(_lstRunScanBasis_SystemStartup_Visible)); } } }
        public bool chkShcedularEnabled_Checked { get { return _chkShcedularEnabled_Checked; } set { if (value != _chkShcedularEnabled_Checked) { _chkShcedularEnabled_Checked = value; NotifyPropertyChanged(nameof(chkShcedularEnabled_Checked)); } } }
        public string lstRunScanBasis_SelectedValue { get { return _lstRunScanBasis_SelectedValue; } set { if (value != _lstRunScanBasis_SelectedValue) { _lstRunScanBasis_SelectedValue = value; NotifyPropertyChanged(nameof(lstRunScanBasis_SelectedValue)); } } }
        public string lstDayOfWeek_Value { get { return _lstDayOfWeek_Value; } set { if (value != _lstDayOfWeek_Value) { _lstDayOfWeek_Value = value; NotifyPropertyChanged(nameof(lstDayOfWeek_Value)); } } }
        public bool lstDayOfWeek_Visible { get { return _lstDayOfWeek_Visible; } set { if (value != _lstDayOfWeek_Visible) { _lstDayOfWeek_Visible = value; NotifyPropertyChanged(nameof(lstDayOfWeek_Visible)); } } }
        public int lstDayOfMonth_Value { get { return _lstDayOfMonth_Value; } set { if (value != _lstDayOfMonth_Value) { _lstDayOfMonth_Value = value; NotifyPropertyChanged(nameof(lstDayOfMonth_Value)); } } }
        public bool lstDayOfMonth_Visible { get { return _lstDayOfMonth_Visible; } set { if (value != _lstDayOfMonth_Visible) { _lstDayOfMonth_Visible = value; NotifyPropertyChanged(nameof(lstDayOfMonth_Visible)); } } }
        public bool pnlTimeOfDay_Visible { get { return _pnlTimeOfDay_Visible; } set { if (value != _pnlTimeOfDay_Visible) { _pnlTimeOfDay_Visible = value; NotifyPropertyChanged(nameof(pnlTimeOfDay_Visible)); } } }
        public int spnHour_Value { get { return _spnHour_Value; } set { if (value != _spnHour_Value) { _spnHour_Value = value; NotifyPropertyChanged(nameof(spnHour_Value)); } } }
        public int spnMinute_Value { get { return _spnMinute_Value; } set { if (value!= _spnMinute_Value) { _spnMinute_Value = value; NotifyPropertyChanged(nameof(spnMinute_Value)); } } }
        public string lstPeriod_Value { get { return _lstPeriod_Value; } set { if (value != _lstPeriod_Value) { _lstPeriod_Value = value; NotifyPropertyChanged(nameof(lstPeriod_Value)); } } }
        public bool chkRunOnNextDay_Checked { get { return _chkRunOnNextDay_Checked; } set { if (value != _chkRunOnNextDay_Checked) { _chkRunOnNextDay_Checked = value; NotifyPropertyChanged(nameof(chkRunOnNextDay_Checked)); } } }
        public bool chkDoNotRunOnBattery_Checked { get { return _chkDoNotRunOnBattery_Checked; } set { if (value != _chkDoNotRunOnBattery_Checked) { _chkDoNotRunOnBattery_Checked = value; NotifyPropertyChanged(nameof(chkDoNotRunOnBattery_Checked)); } } }
        public string lstRunScanVisibility_Value { get { return _lstRunScanVisibility_Value; } set { if (value != _lstRunScanVisibility_Value) { _lstRunScanVisibility_Value = value; NotifyPropertyChanged(nameof(lstRunScanVisibility_Value)); } } }
        public int comboDetectionAction_Value
        {
            get{ return _comboDetectionAction_Value; }
            set { if (value != _comboDetectionAction_Value) { _comboDetectionAction_Value = value; NotifyPropertyChanged(nameof(comboDetectionAction_Value)); } }
        }

        /// <summary>
        /// Raised by SaveScan with the newly built model; the caller is responsible for persisting
        /// it.
        /// </summary>
        public event EventHandler<CustomScanModel> ScanSaved;

        #endregion

        #region Commands

        public ICommand btnSave_Click { get; set; }
        public ICommand btnNext_Click { get; set; }
        public ICommand btnCancel_Click { get; set; }
        public ICommand btnBack_Click { get; set; }
        public ICommand btnRemoveAll_Click { get; set; }
        public ICommand btnRemovePath_Click { get; set; }
        public ICommand btnBrowse_Click { get; set; }
        public ICommand btnWarningOK_Click { get; set; }

        #endregion

        #region Submodels

        public Shared.BrowseVM vmBrowse { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the modal browse sub-view and connects its AddPaths event to this class's path
        /// handling. It also creates one command object per button, each of which calls back into
        /// this instance.
        /// </summary>
        public CustomScansAddEditVM(BaseVM parent, ViewMode viewMode) : base(parent, viewMode)
        {
            vmBrowse = new BrowseVM(this, ViewMode.Modal, Resx("JID_MC_LABEL_CUSTOM_SCAN_SELECT_PROMPT"), "None", null, null);
            vmBrowse.AddPaths += VmBrowse_AddPaths;

            btnSave_Click = new CustomScansAddEditSaveCommand(this);
            btnNext_Click = new CustomScansAddEditNextCommand(this);
            btnCancel_Click = new CustomScansAddEditCancelCommand(this);
            btnBack_Click = new CustomScansAddEditBackCommand(this);
            btnRemovePath_Click = new CustomScansAddEditRemovePathCommand(this);
            btnRemoveAll_Click = new CustomScansAddEditRemoveAllCommand(this);
            btnBrowse_Click = new CustomScansAddEditBrowseCommnd(this);
            // The warning panel only needs hiding, so a plain RelayCommand is used instead of a
            // dedicated command class.
            btnWarningOK_Click = new RelayCommand(() => { pnlWarning_Visible = false; });
            // Listens to its own notifications so that derived visibility flags follow lstPaths
            // and the schedule type.
            PropertyChanged += CustomScansAddEditVM_PropertyChanged;

            // Lets the view show or hide the startup option based on
            // LocalConfig.SchedularStartupTypeSupported.
            lstRunScanBasis_SystemStartup_Visible = LocalConfig.SchedularStartupTypeSupported;
        }

        /// <summary>
        /// Paths picked in the browse dialog go through the same resolve, de-duplicate and warn
        /// path as dropped paths.
        /// </summary>
        private void VmBrowse_AddPaths(object sender, IEnumerable<string> e)
        {
            AddPaths(e.ToArray());
        }

        /// <summary>
        /// Picks a default name by formatting a numbered resource string, starting at the count of
        /// existing names plus one. For example, with 2 existing names it tries number 3, and if
        /// that text already exists it tries 4, and so on. The loop ends at the first unused
        /// candidate.
        /// </summary>
        private string ResolveNewName(List<string> names)
        {
            int numbering = names.Count() + 1;
            string newName = null;
            do
            {
                string nameCandidate = Resx("JID_MC_TXT_CUSTOM_SCANS_ADDEDIT_NAME_F", numbering);
                // The comparison is exact and case-sensitive, with no trimming.
                if (!names.Any(n => n == nameCandidate))
                {
                    newName = nameCandidate;
                }
                else
                {
                    numbering++;
                }
            }
            while (string.IsNullOrEmpty(newName));

            return newName;
        }

        #region Wizard steps

        /// <summary>
        /// The declared order is not the run order; PrepareToShow's Steps array decides which steps
        /// appear and in what sequence.
        /// </summary>
        private enum WizardStep
        {
            NameAndPath,
            Options,
            Schedule
        }

        /// <summary>
        /// Loads the wizard for adding (scan is null) or editing (scan is an existing model). names
        /// must not be null, because ResolveNewName and ValidateNameAndPath enumerate it. This
        /// method is the only place lstPaths is created, so path editing relies on it having run
        /// first.
        /// </summary>
        public void SetScan(CustomScanModel scan, List<string> names)
        {
            // Runs first so values that the later loaders do not set, such as
            // chkRunOnNextDay_Checked, are reset from any earlier use of this instance.
            InitializeUI();
            _names = names;
            _current = scan;

            if (scan == null)
            {
                txtScanName_Text = ResolveNewName(names);
                lstPaths = new ObservableItemCollection<CustomScanPathModel>();
                DateTime now = DateTime.Now;
                // The add-mode default is an unscheduled weekly scan on today's weekday at the
                // current time. For example, opening it on a Wednesday at 14:30 yields Day 3, Hour
                // 14, Minute 30.
                CustomScanModel @default = new CustomScanModel()
                {
                    IsScheduled = false,
                    ScheduleType = TaskScheduleType.Weekly,
                    VisibilityType = TaskVisibilityType.LaunchedMaximized,
                    Day = (int)now.DayOfWeek,
                    Hour = now.Hour,
                    Minute = now.Minute,
                };
                SetScheduleSettings(@default);
                SetScanOptions(@default);
                lblTitle_Text = Resx("JID_MC_TITLE_CUSTOMSCAN_ADD");
            }
            else
            {
                txtScanName_Text = scan.Name;
                // Copies each stored path into a new row, so editing the list does not touch
                // scan.Paths; only the display text is shortened, to 65.
                lstPaths = new ObservableItemCollection<CustomScanPathModel>(scan.Paths.Select(p => new CustomScanPathModel { Path = p, DisplayPath = Utils.GetTruncatedPathString(p, 65) }).ToList());
                SetScheduleSettings(scan);
                SetScanOptions(scan);
                lblTitle_Text = Resx("JID_MC_TITLE_CUSTOMSCAN_EDIT");
            }
        }

        /// <summary>
        /// Sets baseline schedule values. Except for chkRunOnNextDay_Checked, SetScheduleSettings
        /// overwrites all of them straight after in both branches of SetScan.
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

        private void SetScanOptions(CustomScanModel scan)
        {
        }

        private void FillScanOptions(CustomScanModel scan)
        {
        }

        /// <summary>
        /// Translates a model's schedule into UI form. It converts the 24-hour stored time into
        /// hour, minute and AM/PM, and it keeps the day-of-week and day-of-month controls
        /// consistent with the schedule type.
        /// </summary>
        private void SetScheduleSettings(CustomScanModel settings)
        {
            chkShcedularEnabled_Checked = settings.IsScheduled;
            lstRunScanBasis_SelectedValue = ScheduleTypeFromDA(settings.ScheduleType);
            DateTime now = DateTime.Now;
            // Only the list matching the schedule type gets the stored Day. The other list is
            // filled from today, so switching the type in the UI shows a current date instead of a
            // leftover value.
            switch (settings.ScheduleType)
            {
                case TaskScheduleType.Weekly:
                    // Clamped into 0 to 6; for example, a stored Day of 9 becomes "6" and -1
                    // becomes "0".
                    lstDayOfWeek_Value = Math.Max(0, Math.Min(6, settings.Day)).ToString();
                    lstDayOfMonth_Value = now.Day;
                    break;
                case TaskScheduleType.Monthly:
                    // Clamped into 1 to 31; for example, a stored Day of 0 becomes 1.
                    lstDayOfMonth_Value = Math.Max(1, Math.Min(31, settings.Day));
                    lstDayOfWeek_Value = ((int)now.DayOfWeek).ToString();
                    break;
                default:
                    lstDayOfMonth_Value = now.Day;
                    lstDayOfWeek_Value = ((int)now.DayOfWeek).ToString();
                    break;
            
            }
            // Example: Hour 15 and Minute 5 give today at 15:05, so "hh" yields "03"
            // (spnHour_Value 3), the minute is 5, and the period is "PM". Hour 0 gives an hour of
            // 12 and "AM".
            DateTime startTimeDate = DateTime.Today.Add(new TimeSpan(settings.Hour, settings.Minute, 0));
            spnHour_Value = int.Parse(startTimeDate.ToString("hh"));
            spnMinute_Value = startTimeDate.Minute;
            // Invariant culture guarantees "AM" or "PM", matching the values that FillScanSchedule
            // parses back with the same culture.
            lstPeriod_Value = startTimeDate.ToString("tt", CultureInfo.InvariantCulture);
            chkDoNotRunOnBattery_Checked = settings.DoNotRunOnBatteryPower;
            lstRunScanVisibility_Value = ScanVisibilityTypeFromDA(settings.VisibilityType);
        }

        /// <summary>
        /// The reverse of SetScheduleSettings: it writes the UI schedule values into the given
        /// model and converts the 12-hour clock back to 24-hour.
        /// </summary>
        private void FillScanSchedule(CustomScanModel settings)
        {
            settings.IsScheduled = chkShcedularEnabled_Checked;
            settings.ScheduleType = ScheduleTypeToDA(lstRunScanBasis_SelectedValue);
            // Day is written only for weekly and monthly schedules; for other types this method
            // leaves the model's Day unchanged.
            switch(settings.ScheduleType)
            {
                case TaskScheduleType.Weekly:
                    // Expects the digit string produced by SetScheduleSettings or InitializeUI; a
                    // value that is not an integer would make int.Parse throw.
                    settings.Day = int.Parse(lstDayOfWeek_Value);
                    break;
                case TaskScheduleType.Monthly:
                    settings.Day = lstDayOfMonth_Value;
                    break;
            }
            // Example: hour 3, minute 5 and "PM" build "03:05 PM", which parses to 15:05. An hour
            // of 12 with "AM" parses to 00:xx. The "hh" pattern accepts only 1 to 12, so any other
            // hour makes ParseExact throw FormatException, which this method does not catch.
            DateTime startTime = DateTime.ParseExact(spnHour_Value.ToString("00") + ":" + spnMinute_Value.ToString("00") + " " + lstPeriod_Value, "hh:mm tt", CultureInfo.InvariantCulture);
            // "HH" formats on the 24-hour clock, so the 15:05 example stores Hour 15.
            settings.Hour = int.Parse(startTime.ToString("HH"));
            settings.Minute = startTime.Minute;
            settings.DoNotRunOnBatteryPower = chkDoNotRunOnBattery_Checked;
            settings.VisibilityType = ScanVisibilityTypeToDA(lstRunScanVisibility_Value);
        }

        /// <summary>
        /// Logon and any unlisted type both appear as "Startup", so saving such a scan stores
        /// SystemStartup, because ScheduleTypeToDA has no mapping back to Logon.
        /// </summary>
        private string ScheduleTypeFromDA(TaskScheduleType daType)
        {
            switch(daType)
            {
                case TaskScheduleType.SystemStartup:
                    return "Startup";
                case TaskScheduleType.Daily:
                    return "Daily";
                case TaskScheduleType.Weekly:
                    return "Weekly";
                case TaskScheduleType.Monthly:
                    return "Monthly";
                case TaskScheduleType.Logon:
                    return "Startup";
                default:
                    return "Startup";
            }
        }

        /// <summary>
        /// Any unrecognised key, including null, falls back to SystemStartup.
        /// </summary>
        private TaskScheduleType ScheduleTypeToDA(string uiType)
        {
            switch(uiType)
            {
                case "Startup":
                    return TaskScheduleType.SystemStartup;
                case "Daily":
                    return TaskScheduleType.Daily;
                case "Weekly":
                    return TaskScheduleType.Weekly;
                case "Monthly":
                    return TaskScheduleType.Monthly;
                default:
                    return TaskScheduleType.SystemStartup;
            }
        }

        /// <summary>
        /// Unknow, Background and any unlisted value all appear as "Background".
        /// </summary>
        private string ScanVisibilityTypeFromDA(TaskVisibilityType vType)
        {
            switch(vType)
            {
                case TaskVisibilityType.Unknow:
                    return "Background";
                case TaskVisibilityType.Background:
                    return "Background";
                case TaskVisibilityType.LaunchedMaximized:
                    return "Maximized";
                case TaskVisibilityType.LaunchedMinimized:
                    return "Minimized";
                default:
                    return "Background";
            }
        }

        /// <summary>
        /// Any unrecognised key, including null, falls back to Background.
        /// </summary>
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
                default:
                    return TaskVisibilityType.Background;
            }
        }

        /// <summary>
        /// Builds the step sequence each time the view is shown. When InteractivityVM reports IsWSA
        /// the Options step is left out; otherwise Options comes after Schedule. It then resets to
        /// the first step and clears the warning and error panels.
        /// </summary>
        public override void PrepareToShow()
        {
            pnlWarning_Visible = false;
            Steps = InteractivityVM.Instance.IsWSA
                ? new WizardStep[]
                {
                    WizardStep.NameAndPath,
                    WizardStep.Schedule,
                }
                : new WizardStep[]
                {
                    WizardStep.NameAndPath,
                    WizardStep.Schedule,
                    WizardStep.Options,
                };
            // Steps[0] is NameAndPath in both sequences.
            SetWizardStep(Steps[0]);
            pnlErrror_Visible = false;
        }

        /// <summary>
        /// Shows only the panel for the given step. Save appears on the last step and Next on the
        /// others; Cancel appears on the first step and Back on the others. For example, with two
        /// steps the first shows Next and Cancel, and the second shows Save and Back.
        /// </summary>
        private void SetWizardStep(WizardStep step)
        {
            _currentWizardStep = step;
            pnlNameAndPaths_Visible = step == WizardStep.NameAndPath;
            pnlOptions_Visible = step == WizardStep.Options;
            pnlSchedule_Visible = step == WizardStep.Schedule;
            btnSave_Visible = Steps.Last() == step;
            btnNext_Visible = !btnSave_Visible;
            btnCancel_Visible = Steps.First() == step;
            btnBack_Visible = !btnCancel_Visible;
        }

        /// <summary>
        /// Keeps derived visibility flags in step with the properties they depend on.
        /// </summary>
        private void CustomScansAddEditVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(lstPaths))
            {
                // A null list counts as empty, so the "no items" panel shows.
                pnlNoItems_Visible = (lstPaths?.Count ?? 0) == 0;
                // Any change to the paths hides an error shown earlier, such as the empty-paths
                // message.
                pnlErrror_Visible = false;
            }
            if (e.PropertyName == nameof(lstRunScanBasis_SelectedValue))
            {
                lstDayOfWeek_Visible = lstRunScanBasis_SelectedValue == "Weekly";
                lstDayOfMonth_Visible = lstRunScanBasis_SelectedValue == "Monthly";
                // Startup schedules have no time of day, so the time panel is shown for every
                // other key.
                pnlTimeOfDay_Visible = lstRunScanBasis_SelectedValue != "Startup";
            }
        }

        #endregion

        #region Dropping

        /// <summary>
        /// Dropped paths go through the same handling as browsed ones.
        /// </summary>
        public void AddFromDrop(string[] e)
        {
            AddPaths(e);
        }

        /// <summary>
        /// Logs the error and shows a warning panel with a fixed drag-failed message; the error
        /// text itself is not shown to the user.
        /// </summary>
        public void AddFromDropFailed(string error)
        {
            Logger.Instance.Warn(error);
            pnlWarning_Visible = true;
            lblWarning_Text = Resx("JID_MC_MSG_EXCLUSIONS_DRAG_FAILED");
        }

        #endregion

        #region Paths

        /// <summary>
        /// Resolves the raw inputs through PathsHelper and adds each resolved path that is not
        /// already listed. It then shows a warning if any inputs failed. A null or empty array does
        /// nothing.
        /// </summary>
        private void AddPaths(string[] e)
        {
            try
            {
                if (e?.Count() > 0)
                {
                    // Item1 holds key/value pairs whose values are the paths to add, and Item2
                    // lists the inputs that failed.
                    Tuple<List<KeyValuePair<string, string>>, List<string>> result = PathsHelper.ResolvePaths(e, true, false);
                    string[] newPaths = result.Item1.Select(kv => kv.Value).ToArray();
                    int fails = result.Item2.Count;
                    foreach (string p in newPaths)
                    {
                        AddPath(p);
                    }

                    if (fails > 0)
                    {
                        pnlWarning_Visible = true;
                        // The singular message is used only when exactly one path was supplied and
                        // it failed. For example, dropping 3 paths with 1 failure uses the plural
                        // format with 1 and 3.
                        if (fails == 1 && e.Count() == 1)
                        {
                            lblWarning_Text = Resx("JID_MC_MSG_THREAT_EXCLUSIONS_ADD_FAILED_1");
                        }
                        else
                        {
                            lblWarning_Text = Resx("JID_MC_MSG_THREAT_EXCLUSIONS_ADD_FAILED_X", fails, e.Count());
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged but not shown, and any paths added before the exception
                // stay in the list.
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Skips a path already present, compared by exact string equality on Path. lstPaths must
        /// already exist, which SetScan ensures.
        /// </summary>
        private void AddPath(string path)
        {
            var found = lstPaths.Any(r => r.Path == path);
            if (!found)
            {
                lstPaths.Add(new CustomScanPathModel { Path = path, DisplayPath = Utils.GetTruncatedPathString(path, 65) });
            }
        }

        /// <summary>
        /// The argument is cast with "as", so an object of another type is passed on as null.
        /// </summary>
        internal void RemovePath(object path)
        {
            lstPaths.Remove(path as CustomScanPathModel);
        }

        /// <summary>
        /// The null-conditional operator makes this a no-op before SetScan has created the list.
        /// </summary>
        internal void RemoveAll()
        {
            lstPaths?.Clear();
        }

        /// <summary>
        /// Opens the browse dialog; chosen paths come back through VmBrowse_AddPaths.
        /// </summary>
        internal void Browse()
        {
            vmBrowse.Show(true, null);
        }

        #endregion

        #region WizardManagment

        /// <summary>
        /// Only the name-and-paths step has rules; the Options and Schedule steps always pass.
        /// </summary>
        private bool ValidateStep()
        {
            switch(_currentWizardStep)
            {
                case WizardStep.NameAndPath:
                    return ValidateNameAndPath();
                case WizardStep.Options:
                    return true;
                case WizardStep.Schedule:
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Checks, in this order, for a blank name, a duplicate name and an empty path list. It
        /// stops at the first failure and puts the matching message in lblError_Text for Next to
        /// display.
        /// </summary>
        private bool ValidateNameAndPath()
        {
            if (string.IsNullOrEmpty(txtScanName_Text?.Trim()))
            {
                lblError_Text = Resx("JID_MC_ERROR_CUSTOM_SCANS_ADDEDIT_NAME_EMPTY");
                return false;
            }

            // When editing, an unchanged name (compared without trimming) skips the duplicate
            // check, so the scan is not rejected for clashing with its own entry in _names.
            if (_current == null || txtScanName_Text != _current.Name)
            {
                // Both sides are trimmed before a case-sensitive comparison, so "Scan 1 " counts
                // as a duplicate of "Scan 1".
                if (_names.Any(n => n.Trim() == txtScanName_Text.Trim()))
                {
                    lblError_Text = Resx("JID_MC_ERROR_CUSTOM_SCANS_ADDEDIT_NAME_EXISTS");
                    return false;
                }
            }

            // A null list and an empty list are both rejected.
            if (lstPaths == null || lstPaths.Count == 0)
            {
                lblError_Text = Resx("JID_MC_ERROR_CUSTOM_SCANS_ADDEDIT_PATHS_EMPTY");
                return false;
            }

            return true;
        }

        #endregion

        #region AddEditPageActions

        /// <summary>
        /// Builds a new model rather than changing _current. The ID is kept when editing and a new
        /// GUID is created when adding. The schedule and options are filled in, the model is raised
        /// through ScanSaved, and the view hides.
        /// </summary>
        internal void SaveScan()
        {
            CustomScanModel newScan = new CustomScanModel()
            {
                ID = _current != null ? _current.ID :  Guid.NewGuid().ToString(),
                Name = txtScanName_Text,
                IsScheduled = false,
                Paths = lstPaths.Select(p => p.Path).ToList()
            };

            // Must run after the initializer, because it overwrites the IsScheduled value set
            // there with the checkbox state.
            FillScanSchedule(newScan);
            FillScanOptions(newScan);
            // The sender is passed as null; handlers receive the scan only through the event
            // argument.
            ScanSaved?.Invoke(null, newScan);
            Hide();
        }

        /// <summary>
        /// Validates the current step and either shows the error panel or moves to the next step in
        /// Steps.
        /// </summary>
        internal void Next()
        {
            if (!ValidateStep())
            {
                pnlErrror_Visible = true;
            }
            else
            {
                pnlErrror_Visible = false;
                try
                {
                    // On the last step the index goes past the end of the array, and the resulting
                    // exception is caught below, so the wizard stays where it is.
                    var nextStep = Steps[Array.IndexOf(Steps, _currentWizardStep) + 1];
                    SetWizardStep(nextStep);
                }
                catch
                {
                    // skip
                }
            }
        }

        /// <summary>
        /// Moves to the previous step in Steps; on the first step the index becomes -1, the
        /// exception is caught below, and the step does not change.
        /// </summary>
        internal void Back()
        {
            try
            {
                var prevStep = Steps[Array.IndexOf(Steps, _currentWizardStep) - 1];
                SetWizardStep(prevStep);
            }
            catch
            {
                // skip
            }
        }

        /// <summary>
        /// Hides the view without raising ScanSaved. The wizard only ever builds new models, so
        /// _current is left as it was.
        /// </summary>
        internal void Cancel()
        {
            Hide();
        }

        #endregion

        #endregion
    }
}
