/*
 * Code-behind for the side menu control; the constructor only loads the XAML, leaving behavior to
 * markup and bindings.
 */
using System.Windows;
using System.Windows.Controls;
using Jalvivik.ManagementConsole.VM.Controls;
using System.Windows.Threading;

namespace Jalvivik.ManagementConsole.WPF.Controls
{
    /// <summary>
    /// Interaction logic for SideMenu.xaml
    /// </summary>
    public partial class SideMenu : UserControl
    {
        public SideMenu()
        {
            InitializeComponent();
        }
    }
}
