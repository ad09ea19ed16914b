/*
 * Switches a report control between its record views and its empty-state panels based on the bound
 * Records list. Each assignment of Records runs RecordsChanged, which shows either the two
 * no-records panels or the two records panels. The same callback sets both show-bars checkboxes
 * from ShowBarsCheckBox, which is read nowhere else.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Jalvivik.ManagementConsole.VM;

namespace Jalvivik.ManagementConsole.WPF.Controls.ROI
{
    /// <summary>
    /// Interaction logic for WebFltROI.xaml
    /// </summary>
    public partial class WebFltROI : UserControl
    {
        #region dependency properties

        public static readonly DependencyProperty RecordsProperty =
            DependencyProperty.Register(nameof(Records), typeof(List<ROISummaryRecord>), typeof(WebFltROI), new PropertyMetadata(RecordsChanged));

        public List<ROISummaryRecord> Records { get { return (List<ROISummaryRecord>)GetValue(RecordsProperty); } set { SetValue(RecordsProperty, value); } }


        public static readonly DependencyProperty ShowBarsProperty =
            DependencyProperty.Register(nameof(ShowBars), typeof(bool), typeof(WebFltROI), new PropertyMetadata(ShowBarsChanged));

        public bool ShowBars { get { return (bool)GetValue(ShowBarsProperty); } set { SetValue(ShowBarsProperty, value); } }


        /// <summary>
        /// Registered without metadata, so it defaults to false and the checkboxes stay collapsed
        /// unless a host sets it.
        /// </summary>
        public static readonly DependencyProperty ShowBarsCheckBoxProperty =
            DependencyProperty.Register(nameof(ShowBarsCheckBox), typeof(bool), typeof(WebFltROI));

        public bool ShowBarsCheckBox { get { return (bool)GetValue(ShowBarsCheckBoxProperty); } set { SetValue(ShowBarsCheckBoxProperty, value); } }


        #endregion //dependency properties


        #region dependency property callbacks
        private static void RecordsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var records = e.NewValue as List<ROISummaryRecord>;

            var ctrl = (WebFltROI)d;

            // A null list and an empty list are treated alike: both count as zero records, so
            // assigning null shows the empty-state panels.
            var noRecords = (records?.Count ?? 0) == 0;

            // Chained assignments keep the plain panel and the Bars panel of each kind in the same
            // state, and the next line always sets the record panels to the opposite of the
            // no-records panels.
            ctrl.pnlBarsNoRecords.Visibility = ctrl.pnlNoRecords.Visibility = noRecords ? Visibility.Visible : Visibility.Collapsed;
            ctrl.pnlBarsRecords.Visibility = ctrl.pnlRecords.Visibility = noRecords ? Visibility.Collapsed : Visibility.Visible;

            // The checkboxes are collapsed while there are no records and follow ShowBarsCheckBox
            // again once there are.
            if (noRecords)
            {
                ctrl.chkPieShowBars.Visibility = ctrl.chkBarsShowBars.Visibility = Visibility.Collapsed;
            }
            else
            {
                // ShowBarsCheckBox is only read here, so changing it later leaves the checkboxes
                // unchanged until Records is assigned again; set it before Records.
                ctrl.chkPieShowBars.Visibility = ctrl.chkBarsShowBars.Visibility = ctrl.ShowBarsCheckBox ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private static void ShowBarsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion //dependency property callbacks



        public WebFltROI()
        {
            InitializeComponent();
        }

    }
}
