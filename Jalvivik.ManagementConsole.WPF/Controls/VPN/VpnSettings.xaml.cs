/*
 * Code-behind for the VPN settings view; it only loads the XAML-defined content and has no logic
 * of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.ManagementConsole.WPF.Controls.VPN
{
    /// <summary>
    /// Interaction logic for VpnSettings.xaml
    /// </summary>
    public partial class VpnSettings : UserControl
    {
        public VpnSettings()
        {
            InitializeComponent();
        }
    }
}
