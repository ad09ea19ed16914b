/*
 * Error control whose two click handlers pass the support web address and the support mail address
 * to ProcessHelper.ExecuteProcess, each with an empty second argument.
 */
using Jalvivik.Common;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.ManagementConsole.WPF
{
    /// <summary>
    /// Interaction logic for ErrorPage.xaml
    /// </summary>
    public partial class ErrorPage : UserControl
    {
        public ErrorPage()
        {
            InitializeComponent();
        }

        private void SupportSite_Click(object sender, RoutedEventArgs e)
        {
            // Launching goes through the shared helper rather than calling Process.Start directly.
            ProcessHelper.ExecuteProcess("http://support.vendor.example", "");
        }

        private void SupportEmail_Click(object sender, RoutedEventArgs e)
        {
            ProcessHelper.ExecuteProcess("mailto:support@vendor.example", "");
        }
    }
}
