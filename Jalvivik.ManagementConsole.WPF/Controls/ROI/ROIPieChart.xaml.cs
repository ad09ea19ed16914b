/*
 * Turns a bound list of ROI summary records into a LiveCharts pie chart with one slice per record,
 * plus a total label. Clicking a slice sends its record to a bindable command. Command is read
 * only at click time, so the two properties can be set in any order.
 */
using LiveCharts;
using LiveCharts.Wpf;
using LiveCharts.Configurations;
using Jalvivik.ManagementConsole.VM;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Jalvivik.ManagementConsole.WPF.Controls.ROI
{
    /// <summary>
    /// Interaction logic for ROIPieChart.xaml
    /// </summary>
    public partial class ROIPieChart : UserControl
    {
        /// <summary>
        /// The callback fires only when a different list instance is assigned; adding items to the
        /// same list does not rebuild the chart.
        /// </summary>
        public static readonly DependencyProperty RecordsProperty = DependencyProperty.Register(
            "Records", typeof(List<ROISummaryRecord>), typeof(ROIPieChart), new PropertyMetadata(RecordsChanged));

        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            "Command", typeof(ICommand), typeof(ROIPieChart));

        public List<ROISummaryRecord> Records
        {
            get { return (List<ROISummaryRecord>)GetValue(RecordsProperty); }
            set { SetValue(RecordsProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        private static void RecordsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ROIPieChart obj = (ROIPieChart)d;
            // A null list is treated as empty, giving no slices and a count of 0.
            var items = e.NewValue as List<ROISummaryRecord> ?? new List<ROISummaryRecord>();
            var chartValues = new ChartValues<ROISummaryRecord>(items);

            //map a ChartPoint with the Value property of each ROISummaryRecord entry.
            var mapper = Mappers.Pie<ROISummaryRecord>()
                            .Value(r => double.Parse(r.Value));

            // Registers the mapper globally for ROISummaryRecord, so each Value must parse as a
            // double.
            Charting.For<ROISummaryRecord>(mapper);
            obj.thePieChart.Series = new SeriesCollection();
            obj.thePieChart.Series.AddRange(
                chartValues
                .Select(r =>
                {
                    // Each record gets its own series so each slice can have its own fill;
                    // CategoryID is converted as a brush string, such as a colour name or hex
                    // value.
                    return new PieSeries() { Values = new ChartValues<ROISummaryRecord>() { r }, Fill = (SolidColorBrush)new BrushConverter().ConvertFrom(r.CategoryID), Stroke = new SolidColorBrush(Colors.Gray), StrokeThickness = 1 };
                }));

            // Values must also parse as integers here; "3" and "2" give a total of 5 and the
            // plural label, while a total of 0 or 1 gets the singular one.
            int totalCount = items.Sum(r => int.Parse(r.Value));
            obj.lblCount.Content = totalCount.ToString();
            obj.lblCountPostfix.Content = totalCount > 1 ? Jalvivik.ObjectModule.ResourceMgr.Instance.GetStringValue("JID_MC_LABEL_REPORTER_THREATS") : Jalvivik.ObjectModule.ResourceMgr.Instance.GetStringValue("JID_MC_LABEL_REPORTER_THREAT");
        }

        public ROIPieChart()
        {
            InitializeComponent();
            thePieChart.DataClick += ThePieChart_DataClick;
        }

        private void ThePieChart_DataClick(object sender, ChartPoint chartPoint)
        {
            // Passes the clicked record to the command; nothing happens if no command is bound.
            Command?.Execute(chartPoint.Instance);
        }
    }
}
