/*
 * Turns a list of ROI summary records into pie slices and forwards slice clicks to a bindable
 * command. Assigning Records runs RecordsChanged, which rebuilds the series from scratch with one
 * slice per record, and clicking a slice passes that slice's record to Command.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;
using Jalvivik.ManagementConsole.VM;

namespace Jalvivik.ManagementConsole.WPF.Controls.ROI
{
    /// <summary>
    /// Interaction logic for WebFltPieChart.xaml
    /// </summary>
    public partial class WebFltPieChart : UserControl
    {
        public static readonly DependencyProperty RecordsProperty =
            DependencyProperty.Register(nameof(Records), typeof(List<ROISummaryRecord>), typeof(WebFltPieChart), new PropertyMetadata(RecordsChanged));

        public List<ROISummaryRecord> Records { get { return (List<ROISummaryRecord>)GetValue(RecordsProperty); } set { SetValue(RecordsProperty, value); } }


        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(WebFltPieChart));

        public ICommand Command { get { return (ICommand)GetValue(CommandProperty); } set { SetValue(CommandProperty, value); } }


        private static void RecordsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (WebFltPieChart)d;

            // A null or non-list value returns early, which leaves the previously built slices on
            // screen.
            if (!(e.NewValue is List<ROISummaryRecord> records))
                return;

            var pieRecords = new ChartValues<ROISummaryRecord>(records);

            // Registers a global LiveCharts mapper for the record type, so each record's string
            // Value is parsed as its slice size; "12.5" gives 12.5, and non-numeric text throws.
            Charting.For<ROISummaryRecord>(Mappers.Pie<ROISummaryRecord>().Value(r => double.Parse(r.Value)));

            ctrl.thePieChart.Series = new SeriesCollection();
            // Each record gets its own PieSeries so each slice can have its own fill; CategoryID
            // must be a colour string BrushConverter accepts, such as "#FF8800" or "Red", or the
            // conversion throws.
            ctrl.thePieChart.Series.AddRange(
              pieRecords.Select(r => new PieSeries
              {
                  Values = new ChartValues<ROISummaryRecord> { r },
                  Fill = (SolidColorBrush)new BrushConverter().ConvertFrom(r.CategoryID),
                  Stroke = new SolidColorBrush(Colors.Gray),
                  StrokeThickness = 1
              })
            );

            var total = records.Sum(r => int.Parse(r.Value));
        }

        public WebFltPieChart()
        {
            InitializeComponent();

            thePieChart.DataClick += ThePieChart_DataClick;
        }

        /// <summary>
        /// Instance is the record behind the clicked slice; with no Command bound, the click does
        /// nothing.
        /// </summary>
        private void ThePieChart_DataClick(object sender, ChartPoint chartPoint)
        {
            Command?.Execute(chartPoint.Instance);
        }

    }
}
