/*
 * Code-behind for the web protection exclusion control; its constructor only loads the
 * XAML-defined layout and adds no further behaviour.
 */
namespace Jalvivik.ManagementConsole.WPF.Controls.Security.Settings
{
    using System.Windows;
    using System.Windows.Controls;
    using Jalvivik.ManagementConsole.Net;

    /// <summary>
    /// Interaction logic for WebProtectionExclusion.xaml
    /// </summary>
    public partial class WebProtectionExclusion : UserControl
    {
        public WebProtectionExclusion()
        {
            InitializeComponent();
        }
    }
}
