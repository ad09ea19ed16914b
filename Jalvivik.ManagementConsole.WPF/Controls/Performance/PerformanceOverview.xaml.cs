/*
 * Code-behind for a performance overview control; the constructor only loads the XAML layout, so
 * all display and behaviour come from markup and bindings.
 */
using Jalvivik.ManagementConsole.VM.Performance;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Jalvivik.ManagementConsole.WPF.Controls.Performance
{
    /// <summary>
    /// Interaction logic for PerformanceOverview.xaml
    /// </summary>
    public partial class PerformanceOverview : UserControl
    {
        public PerformanceOverview()
        {
            InitializeComponent();
        }
    }
}
