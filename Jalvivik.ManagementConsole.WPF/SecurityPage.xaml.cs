/*
 * Code-behind for a control whose only logic sets its DataContext to null whenever the control is
 * unloaded.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM;
using System.Windows;
using System.Windows.Controls;
using VM = Jalvivik.ManagementConsole.VM;

namespace Jalvivik.ManagementConsole.WPF
{
    /// <summary>
    /// Interaction logic for SecurityPage.xaml
    /// </summary>
    public partial class SecurityPage : UserControl
    {
        public SecurityPage()
        {
            // The subscription is made per instance in the constructor.
            this.Unloaded += new RoutedEventHandler(SecurityPage_Unloaded);
            InitializeComponent();
        }

        private void SecurityPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing the context releases the bindings' hold on the view model after the control
            // leaves the visual tree.
            this.DataContext = null;
        }
    }
}
