/*
 * Shows a draggable warning window whose article hyperlink, set through the write-only
 * lnkArticleUrl, is opened with CommonHelper.OpenURLAsLoggedUser when clicked.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Jalvivik.CustomControls.WPF;
using Jalvivik.Common;

namespace Jalvivik.Setup.WPF
{
    /// <summary>
    /// Interaction logic for UACWarningWindow.xaml
    /// </summary>
    public partial class UACWarningWindow : Window
    {
        public string lnkArticleUrl
        {
            set
            {
                // The value must be an absolute URI; null or a relative string makes the Uri
                // constructor throw.
                lnkArticle.NavigateUri = new Uri(value);
            }
        }

        public UACWarningWindow()
        {
            InitializeComponent();

            Activated += UACWarningWindow_Activated;
        }

        private void UACWarningWindow_Activated(object sender, EventArgs e)
        {
            // Topmost is cleared on every activation, so a window that opens on top can fall
            // behind other windows once it has gained focus.
            Topmost = false;
        }

        private void MainWindowGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void UAC_Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            CommonHelper.OpenURLAsLoggedUser(e.Uri.AbsoluteUri);
        }
    }
}
