/*
 * Acts as a LiveCharts tooltip whose markup binds to the control itself. The chart sets Data
 * through IChartTooltip, the setter raises PropertyChanged for "Data", and because DataContext is
 * the control, bindings on Data refresh.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LiveCharts;
using LiveCharts.Wpf;
using Jalvivik.ManagementConsole.VM;


namespace Jalvivik.ManagementConsole.WPF.Controls.ROI
{
    /// <summary>
    /// Interaction logic for WebFltToolTip.xaml
    /// </summary>
    public partial class WebFltToolTip : UserControl, IChartTooltip, INotifyPropertyChanged
    {
        private TooltipData _data;
        public event PropertyChangedEventHandler PropertyChanged;


        #region public properties
        public TooltipData Data
        {
            get { return _data; }
            set
            {
                _data = value;
                // The string must match the property name, or bindings on Data will not refresh.
                OnPropertyChanged("Data");
            }
        }
        /// <summary>
        /// A plain auto-property that raises no notification, so bindings to it see only the value
        /// present when they first read it.
        /// </summary>
        public TooltipSelectionMode? SelectionMode { get; set; }
        #endregion //public properties


        #region protected methods

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion protected methods


        #region constructor
        public WebFltToolTip()
        {
            InitializeComponent();
            DataContext = this;
        }
        #endregion constructor

    }
}
