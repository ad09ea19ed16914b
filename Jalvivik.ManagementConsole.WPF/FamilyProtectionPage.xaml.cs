/*
 * Code-behind for a control whose only logic clears its DataContext each time the control is
 * unloaded.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.ManagementConsole.WPF
{
    /// <summary>
    /// Interaction logic for FamilyProtectionPage.xaml
    /// </summary>
    public partial class FamilyProtectionPage : UserControl
    {
        public FamilyProtectionPage()
        {
            // The handler is attached in the constructor, so every instance clears its own
            // context.
            this.Unloaded += new RoutedEventHandler(FamilyProtectionPage_Unloaded);
            InitializeComponent();
        }

        private void FamilyProtectionPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Nulling the context drops the bindings' reference to the view model once the control
            // leaves the visual tree.
            this.DataContext = null;
        }
    }
}
