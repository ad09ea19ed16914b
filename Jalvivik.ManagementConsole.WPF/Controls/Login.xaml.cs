/*
 * Code-behind for a login control. It loads the XAML layout and moves keyboard focus to the email
 * box whenever that box's visibility changes. When the loading panel becomes visible, it lets any
 * process bring a window to the foreground.
 */
using System.Windows;
using System.Windows.Controls;
using Jalvivik.ManagementConsole.VM.Controls;
using System.Runtime.InteropServices;

namespace Jalvivik.ManagementConsole.WPF.Controls
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : UserControl
    {
        /// <summary>
        /// Win32 import; passing -1 grants foreground-window permission to any process rather than
        /// to one process id.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);
        public Login()
        {
            InitializeComponent();
        }


        #region Private Methods

        private void txtLoginPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        private void txtEmail_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            txtEmail.Focus();
        }

        private void pnlLoadingPortal_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Only the change to visible grants the permission, and a failure in the native
                // call is swallowed by the empty catch.
                if ((bool)e.NewValue)
                {
                    AllowSetForegroundWindow(-1);
                }
            }
            catch
            { }
        }
    }
}
