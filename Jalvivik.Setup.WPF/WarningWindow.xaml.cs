/*
 * Shows a configurable, draggable warning dialog. Callers set the title, message, link texts and
 * lnkArticleUrl as properties. These are copied into the labels on each activation, so they must
 * be set before the window is shown or activated again. The link span is shown only when a
 * non-empty URL was given, and clicking the link opens the address through
 * CommonHelper.OpenURLAsLoggedUser.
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
    /// Interaction logic for WarningWindow.xaml
    /// </summary>
    public partial class WarningWindow : Window
    {
        string _link = null;

        public string lnkArticleUrl
        {
            set
            {
                // A null or empty value clears _link, which hides the link span on the next
                // activation. Any earlier NavigateUri is left on the hyperlink.
                if (string.IsNullOrEmpty(value))
                {
                    _link = null;
                }
                else
                {
                    _link = value;
                    // A non-empty value must be absolute, or the Uri constructor throws.
                    lnkArticle.NavigateUri = new Uri(value);
                }
            }
        }

        public string WarningTitle { get; set; }
        public string WarningMessage { get; set; }

        // link texts
        public string PrelinkDescription { get; set; }

        public string linkDescription { get; set; }

        public string PostlinkDescription { get; set; }

        public WarningWindow()
        {
            InitializeComponent();

            Activated += WarningWindow_Activated;
        }

        private void WarningWindow_Activated(object sender, EventArgs e)
        {
            Topmost = false;

            lblTitle.Content = WarningTitle;
            lblContent.Text = WarningMessage;
            // The visibility test checks _link rather than the link texts, so empty descriptions
            // still show the span whenever a URL is set.
            if (!string.IsNullOrEmpty(_link))
            {
                spanLink.Visibility = Visibility.Visible;
                lblLinkDescPre.Text = PrelinkDescription;
                lblLinkDesc.Text = linkDescription;
                lblLinkDescPost.Text = PostlinkDescription;
            }
            else
            {
                spanLink.Visibility = Visibility.Collapsed;
            }
        }

        private void MainWindowGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Warning_Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            CommonHelper.OpenURLAsLoggedUser(e.Uri.AbsoluteUri);
        }
    }
}
