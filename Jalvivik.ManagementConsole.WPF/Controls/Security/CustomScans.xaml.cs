/*
 * Code-behind for the custom scans control; its constructor only loads the XAML-defined layout and
 * adds no further behaviour.
 */
namespace Jalvivik.ManagementConsole.WPF.Controls.Security
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using Jalvivik.ManagementConsole.Net;

    /// <summary>
    /// Interaction logic for CustomScans.xaml
    /// </summary>
    public partial class CustomScans : UserControl
    {
        public CustomScans()
        {
            InitializeComponent();
        }
    }
}
