using System;
using System.ComponentModel;
using System.Windows;
using Jalvivik.Common;
using Jalvivik.MessangerTng.VM;
using Jalvivik.MessangerTng.WPF.WebBrowserHandler;

namespace Jalvivik.MessangerTng.WPF.Views
{
    /// <summary>
    /// The sign-in portal window of LoginVM. The portal's result address, a close address, a
    /// failed navigation, the timeout or the user closing the window each end it; LoginVM
    /// reports the first of them.
    /// </summary>
    public partial class LoginWindow : Window
    {
        private LoginVM _vm;
        private WebBrowserHandlerBase _browser;
        /// <summary>
        /// Set on Closed, so a close request already queued does nothing once the window is gone.
        /// </summary>
        private bool _closed;

        public LoginWindow()
        {
            InitializeComponent();
            DataContextChanged += LoginWindow_DataContextChanged;
            Closing += LoginWindow_Closing;
            Closed += (s, e) => _closed = true;
        }

        private void LoginWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _vm = DataContext as LoginVM;
            if (_vm == null)
            {
                return;
            }

            _vm.CloseWindowRequest += Vm_CloseWindowRequest;
            // The window shows itself here, once its view model arrives; App only creates it.
            WindowPlacement.ShowCentered(this);
            NavigateAsync();
        }

        private async void NavigateAsync()
        {
            try
            {
                _browser = await BrowserHost.CreateAsync(pnlBrowser);
                _browser.NavigationCompleted += Browser_NavigationCompleted;
                _browser.NavigationFailed += Browser_NavigationFailed;
                // A page asking to close is handled like a close request from the view model.
                _browser.RequestClose += () => Vm_CloseWindowRequest(this, EventArgs.Empty);
                // The bearer token goes with every request of the portal.
                _browser.Navigate(_vm.Url, _vm.AdditionalHeaders);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                // A failure to create the browser counts as a failed navigation, which reports it
                // and closes the window.
                Browser_NavigationFailed();
            }
        }

        private void Browser_NavigationCompleted(WebBrowserHandlerBase browser, Uri uri, int width, int height)
        {
            // The portal ends on an address carrying AUTH_PORTAL_LOGIN_RESULT.
            if (_vm.UrlResult(uri))
            {
                // Resizing is skipped for the result page, since the window is closing.
                Vm_CloseWindowRequest(this, EventArgs.Empty);
                return;
            }

            // A size the page asks for (-1: not given), with 4 around it and 30 for the header.
            if (width != -1)
            {
                // A page asking for 400 x 300 gets a window of 404 x 334.
                Width = width + 4;
            }

            if (height != -1)
            {
                Height = height + 4 + 30;
            }
        }

        private void Browser_NavigationFailed()
        {
            _vm.NavigationFailed();
            Vm_CloseWindowRequest(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reports an abort (or the timeout) unless a result was already reported.
        /// </summary>
        private void LoginWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                _vm?.UserAborted();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        private void Vm_CloseWindowRequest(object sender, EventArgs e)
        {
            // BeginInvoke queues the close so that it runs on the UI thread after the current
            // handler returns. Several requests may queue; _closed makes the later ones do
            // nothing.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_closed)
                {
                    Close();
                }
            }));
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
