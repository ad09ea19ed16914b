/*
 * Code-behind for a user control that only loads its markup; it defines no properties, state or
 * handlers.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.ManagementConsole.WPF.Controls.Home
{
    /// <summary>
    /// Interaction logic for HomePage_SABackup.xaml
    /// </summary>
    public partial class HomePage_SABackup : UserControl
    {
        public HomePage_SABackup()
        {
            InitializeComponent();
        }
    }
}
