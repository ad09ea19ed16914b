/*
 * Code-behind for a web protection settings control; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.ManagementConsole.WPF.Controls.Security.Settings
{
    /// <summary>
    /// Interaction logic for WebProtection.xaml
    /// </summary>
    public partial class WebProtection : UserControl
    {
        public WebProtection()
        {
            InitializeComponent();
        }
    }
}
