/*
 * Help control whose two click handlers open the support web address and a support mail address by
 * passing each one straight to Process.Start.
 */
using Jalvivik.Common;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.ManagementConsole.WPF
{
    /// <summary>
    /// Interaction logic for HelpPage.xaml
    /// </summary>
    public partial class HelpPage : UserControl
    {
        public HelpPage()
        {
            InitializeComponent();
        }

        private void SupportSite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from starting the handler is caught and dropped, so a failed
                // launch shows no message and leaves the page as it was.
                Process.Start("http://support.vendor.example");
            }
            catch { }
        }

        private void SupportEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("mailto:support@vendor.example");
            }
            catch { }
        }
    }
}
