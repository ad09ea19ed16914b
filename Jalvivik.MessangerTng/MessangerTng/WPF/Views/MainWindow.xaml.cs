using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Jalvivik.Common;
using Jalvivik.MessangerTng.VM;
using Jalvivik.MessangerTng.WPF.WebBrowserHandler;

namespace Jalvivik.MessangerTng.WPF.Views
{
    /// <summary>
    /// The window of MainWindowVM: an in-product message page, or the reboot, message and
    /// countdown dialogs. It shows itself once it is given its view model.
    /// </summary>
    public partial class MainWindow : Window
    {
        private MainWindowVM _vm;
        private WebBrowserHandlerBase _browser;
        private bool _closed;
        /// <summary>
        /// Set only for corner placement, so a maximised window is not moved when its size changes.
        /// </summary>
        private bool _inCorner;

        public MainWindow()
        {
            InitializeComponent();
            DataContextChanged += MainWindow_DataContextChanged;
            SizeChanged += MainWindow_SizeChanged;
            Closed += (s, e) => _closed = true;
        }

        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _vm = DataContext as MainWindowVM;
            if (_vm == null)
            {
                return;
            }

            _vm.CloseWindowRequest += Vm_CloseWindowRequest;

            if (_vm.pnlBrowser_Visible && _vm.wndBrowser_Width == -1 && _vm.wndBrowser_Height == -1)
            {
                // The page was given the screen's size (see MainWindowVM.Show), so it fills it.
                WindowState = WindowState.Maximized;
                Show();
            }
            else
            {
                // A page slides in as the message asks; a dialog unless noSlideAnimation was given.
                WindowPlacement.ShowInCorner(this, _vm.pnlBrowser_Visible ? _vm.bSlideAnimation : !_vm.DisableAnimation);
                // This is set only after ShowInCorner returns, so size changes during the first
                // layout and the slide do not move the window.
                _inCorner = true;
            }

            if (_vm.pnlBrowser_Visible)
            {
                // Navigation starts after the window has been shown.
                NavigateAsync(_vm.browserMessage_Source);
            }
        }

        private async void NavigateAsync(string url)
        {
            try
            {
                _browser = await BrowserHost.CreateAsync(pnlBrowser);
                _browser.NavigationCompleted += Browser_NavigationCompleted;
                // A failed navigation is reported, but this window does not close itself because
                // of it.
                _browser.NavigationFailed += () => _vm.NavigationFailed();
                _browser.RequestClose += () => Vm_CloseWindowRequest(this, EventArgs.Empty);
                // No extra headers go with the request.
                _browser.Navigate(url, new Dictionary<string, string>());
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                _vm.NavigationFailed();
            }
        }

        /// <summary>
        /// A page may ask for its size (-1: not given); the window keeps 4 around it and 30 for the
        /// header, as MainWindowVM.Show sizes it.
        /// </summary>
        private void Browser_NavigationCompleted(WebBrowserHandlerBase browser, Uri uri, int width, int height)
        {
            if (width != -1)
            {
                // A page asking for 600 x 400 makes the window 604 x 434.
                _vm.wndBrowser_Width = width;
                _vm.wndMain_Width = width + 4;
            }

            if (height != -1)
            {
                _vm.wndBrowser_Height = height;
                _vm.wndMain_Height = height + 4 + 30;
            }
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_inCorner)
            {
                // Without this, a page asking for a new size would grow the window past the work
                // area's edge.
                WindowPlacement.KeepInCorner(this);
            }
        }

        /// <summary>
        /// The view model asks from the timer's thread too, so the close goes through the dispatcher.
        /// </summary>
        private void Vm_CloseWindowRequest(object sender, EventArgs e)
        {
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
