/*
 * Code-behind for a reusable schedule-settings control that exposes its state as dependency
 * properties. Each property is a registered DependencyProperty with a default value. Each is
 * wrapped by a CLR property that only calls GetValue and SetValue, so the control's XAML and its
 * host can bind to or style them. The constructor just loads the XAML. No change callbacks or
 * coercion are registered, so values are stored exactly as given.
 */
using System.Windows;
using System.Windows.Controls;
using Jalvivik.ManagementConsole.VM.Controls;


namespace Jalvivik.ManagementConsole.WPF.DataTemplates
{
    /// <summary>
    /// Interaction logic for SchedulePageTemplate.xaml
    /// </summary>
    public partial class SchedulePageTemplate : UserControl
    {
        #region Custom Dependecy Property
        /// <summary>
        /// WPF bindings and styles set the value through SetValue directly and skip these wrappers,
        /// so logic placed in a setter would not run for bound changes.
        /// </summary>
        public string SelectedDayOfWeek
        {
            get { return (string)GetValue(SelectedDayOfWeekProperty); }
            set { SetValue(SelectedDayOfWeekProperty, value); }
        }

        /// <summary>
        /// The day of week is held as a string with default "0", not as a number or a DayOfWeek
        /// value.
        /// </summary>
        public static readonly DependencyProperty SelectedDayOfWeekProperty =
            DependencyProperty.Register("SelectedDayOfWeek", typeof(string), typeof(SchedulePageTemplate), new PropertyMetadata("0"));

        public int ScheduleFrequency
        {
            get { return (int)GetValue(ScheduleFrequencyProperty); }
            set { SetValue(ScheduleFrequencyProperty, value); }
        }

        /// <summary>
        /// Defaults to 0; with no validation or coercion registered, any int is accepted.
        /// </summary>
        public static readonly DependencyProperty ScheduleFrequencyProperty =
            DependencyProperty.Register("ScheduleFrequency", typeof(int), typeof(SchedulePageTemplate), new PropertyMetadata(0));

        public bool IsScheduleScan
        {
            get { return (bool)GetValue(IsScheduleScanProperty); }
            set { SetValue(IsScheduleScanProperty, value); }
        }

        /// <summary>
        /// False until a binding or setter supplies a value.
        /// </summary>
        public static readonly DependencyProperty IsScheduleScanProperty =
            DependencyProperty.Register("IsScheduleScan", typeof(bool), typeof(SchedulePageTemplate), new PropertyMetadata(false));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Default heading used when the host sets no title.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(SchedulePageTemplate), new PropertyMetadata("Schedule Scan"));

        public bool ShowSaveBatteryOption
        {
            get { return (bool)GetValue(ShowSaveBatteryOptionProperty); }
            set { SetValue(ShowSaveBatteryOptionProperty, value); }
        }

        /// <summary>
        /// Defaults to false; a host must set it to true to turn the option on.
        /// </summary>
        public static readonly DependencyProperty ShowSaveBatteryOptionProperty =
            DependencyProperty.Register("ShowSaveBatteryOption", typeof(bool), typeof(SchedulePageTemplate), new PropertyMetadata(false));

        public bool IsSaveBatteryMode
        {
            get { return (bool)GetValue(IsSaveBatteryModeProperty); }
            set { SetValue(IsSaveBatteryModeProperty, value); }
        }

        public static readonly DependencyProperty IsSaveBatteryModeProperty =
            DependencyProperty.Register("IsSaveBatteryMode", typeof(bool), typeof(SchedulePageTemplate), new PropertyMetadata(false));

        public int Hour
        {
            get { return (int)GetValue(HourProperty); }
            set { SetValue(HourProperty, value); }
        }

        /// <summary>
        /// Hour and Minute both default to 0 and accept any int, since no range check is
        /// registered.
        /// </summary>
        public static readonly DependencyProperty HourProperty =
            DependencyProperty.Register("Hour", typeof(int), typeof(SchedulePageTemplate), new PropertyMetadata(0));

        public int Minute
        {
            get { return (int)GetValue(MinuteProperty); }
            set { SetValue(MinuteProperty, value); }
        }

        public static readonly DependencyProperty MinuteProperty =
            DependencyProperty.Register("Minute", typeof(int), typeof(SchedulePageTemplate), new PropertyMetadata(0));

        public string TimeOfDay
        {
            get { return (string)GetValue(TimeOfDayProperty); }
            set { SetValue(TimeOfDayProperty, value); }
        }
        /// <summary>
        /// The time-of-day marker is stored as a string, with default "AM".
        /// </summary>
        public static readonly DependencyProperty TimeOfDayProperty =
            DependencyProperty.Register("TimeOfDay", typeof(string), typeof(SchedulePageTemplate), new PropertyMetadata("AM"));

        public bool ShowNotifyIfDetectedOption
        {
            get { return (bool)GetValue(ShowNotifyIfDetectedOptionProperty); }
            set { SetValue(ShowNotifyIfDetectedOptionProperty, value); }
        }

        /// <summary>
        /// Defaults to false, like the battery option, so the host turns it on explicitly.
        /// </summary>
        public static readonly DependencyProperty ShowNotifyIfDetectedOptionProperty =
            DependencyProperty.Register("ShowNotifyIfDetectedOption", typeof(bool), typeof(SchedulePageTemplate), new PropertyMetadata(false));

        public bool NotifyIfDetectedChecked
        {
            get { return (bool)GetValue(NotifyIfDetectedCheckedProperty); }
            set { SetValue(NotifyIfDetectedCheckedProperty, value); }
        }

        public static readonly DependencyProperty NotifyIfDetectedCheckedProperty =
            DependencyProperty.Register("NotifyIfDetectedChecked", typeof(bool), typeof(SchedulePageTemplate), new PropertyMetadata(false));

        public string NotifyIfDetectedOptionText
        {
            get { return (string)GetValue(NotifyIfDetectedOptionTextProperty); }
            set { SetValue(NotifyIfDetectedOptionTextProperty, value); }
        }

        /// <summary>
        /// The default is string.Empty rather than null, so text bindings start with an empty
        /// string.
        /// </summary>
        public static readonly DependencyProperty NotifyIfDetectedOptionTextProperty =
            DependencyProperty.Register("NotifyIfDetectedOptionText", typeof(string), typeof(SchedulePageTemplate), new PropertyMetadata(string.Empty));

        #endregion

        public SchedulePageTemplate()
        {
            InitializeComponent();
        }

    }
}
