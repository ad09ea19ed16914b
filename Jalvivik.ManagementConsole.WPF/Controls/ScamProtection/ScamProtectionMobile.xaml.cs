/*
 * Code-behind for the mobile scam protection control; its constructor only loads the XAML-defined
 * content and adds no behaviour of its own.
 */
namespace Jalvivik.ManagementConsole.WPF.Controls.ScamProtection
{
    using System.Runtime.Remoting.Contexts;
    using System.Windows;
    using System.Windows.Controls;
    using Jalvivik.ManagementConsole.Net;
    using Jalvivik.ManagementConsole.VM.ScamProtection;

    /// <summary>
    /// Interaction logic for ScamProtectionMobile.xaml
    /// </summary>
    public partial class ScamProtectionMobile : UserControl
    {
        public ScamProtectionMobile()
        {
            InitializeComponent();
        }
    }
}
