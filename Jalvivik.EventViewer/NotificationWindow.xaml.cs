/*
 * Hosts one notification view at a time in a borderless WPF window anchored to the bottom-right of
 * the desktop work area. ShowNotification picks the view from the model's exact runtime type,
 * shows the window and starts a 200 ms timer. Each tick compares the current time with the active
 * notification's activation time plus its expiration span. HideNotification stops the timer,
 * signals the notification as done through Done, clears the view and hides the window. It runs on
 * expiry or on any mouse click.
 */
using Jalvivik.ObjectModule;
using Jalvivik.EventViewer.wpf.model;
using Jalvivik.EventViewer.wpf.view;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Jalvivik.Common;

namespace Jalvivik.EventViewer
{
    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : Window
    {
        public object DateTimeNow { get; private set; }

        public NotificationWindow()
        {
            InitializeComponent();
            SizeChanged += NotificationWindow_SizeChanged;
            // The 200 ms interval bounds how late an expired notification can disappear.
            _dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = new TimeSpan(0, 0, 0, 0, 200) };
            _dispatcherTimer.Tick += OnTimerTick;
        }

        /// <summary>
        /// Re-anchors the window whenever its size changes, keeping an 8-pixel margin from the work
        /// area. For example, a right edge of 1920 and a width of 360 give Left = 1920 - 360 - 8 =
        /// 1552.
        /// </summary>
        private void NotificationWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var desktopWorkingArea = SystemParameters.WorkArea;
            this.Left = desktopWorkingArea.Right - this.ActualWidth - 8;
            this.Top = desktopWorkingArea.Bottom - this.ActualHeight - 8;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var desktopWorkingArea = System.Windows.SystemParameters.WorkArea;
            this.Left = desktopWorkingArea.Right - this.ActualWidth - 8;
            this.Top = desktopWorkingArea.Bottom - this.ActualHeight - 8;
        }

        /// <summary>
        /// Replaces any current view with the one for content and remembers notification so the
        /// timer can expire it. Returns false if an exception is thrown, for example when content
        /// is null.
        /// </summary>
        public bool ShowNotification(object content, WpfToastNotification notification)
        {
            try
            {
                _activeNotification = notification;
                GridCtrl.Children.Clear();

                // Matching uses the exact type, so a subclass of a model does not match. Content
                // of any other type leaves the grid empty.
                if (content.GetType() == typeof(MalwareNotificationModel))
                {
                    GridCtrl.Children.Add(new MalwareNotification(content));
                }
                else if (content.GetType() == typeof(GenericNotificationModel))
                {
                    GridCtrl.Children.Add(new wpf.view.GenericNotification(content));
                }
                else if (content.GetType() == typeof(GenericScanNotificationModel))
                {
                    GridCtrl.Children.Add(new GenericScanNotification(content));
                }
                else if (content.GetType() == typeof(ConcludeScanNotificationModel))
                {
                    GridCtrl.Children.Add(new ConcludeScanNotification(content));
                }
                else if (content.GetType() == typeof(AvcNotificationModel))
                {
                    GridCtrl.Children.Add(new AvcNotification(content));
                }

                // Topmost keeps the window above others. The timer is started only if it is not
                // already running, so a second call during display does not restart it.
                this.Topmost = true;
                Show();
                if (!_dispatcherTimer.IsEnabled)
                {
                    _dispatcherTimer.Start();
                }
                return true;
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error -", e, false);
            }
            return false;
        }

        private void OnTimerTick(object sender, EventArgs args)
        {
            if (_activeNotification == null)
            {
                return;
            }

            var ts = DateTime.Now.ToLocalTime();

            // With activation at 10:00:00 and expiration of 5 s, the first tick at or after
            // 10:00:05 hides the window.
            var et = _activeNotification.ActivationTime + _activeNotification.ExpirationTime;
            if (et <= ts)
            {
                HideNotification();
            }
        }

        /// <summary>
        /// Done runs before the reference is cleared, so OnDone handlers still receive the finished
        /// notification as sender.
        /// </summary>
        public void HideNotification()
        {
            try
            {
                _dispatcherTimer.Stop();
                if (_activeNotification != null)
                {
                    _activeNotification.Done();
                    _activeNotification = null;
                }

                GridCtrl.Children.Clear();
                Hide();
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error -", e, false);
            }
        }

        /// <summary>
        /// Either mouse button dismisses the window immediately, without waiting for expiry.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideNotification();
        }

        private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            HideNotification();
        }

        private DispatcherTimer _dispatcherTimer;

        private WpfToastNotification _activeNotification;
    }
}
