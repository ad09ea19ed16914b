using System;
using System.Windows;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM;

namespace Jalvivik.ManagementConsole.WPF
{
    /// <summary>
    /// The console window: shows the main window view model and carries out the window requests
    /// it raises (minimize, close, bring to front, run an action on the UI thread).
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowVM _vm;

        public MainWindow()
        {
            InitializeComponent();

            // The window subscribes to the shared view model from ViewNavigation, and these
            // handlers are never removed.
            _vm = ViewNavigation.MainWindowVM;
            _vm.MinimizeWindow += (sender, e) => Dispatcher.BeginInvoke(new Action(() => WindowState = WindowState.Minimized));
            _vm.CloseWindow += (sender, e) => Dispatcher.BeginInvoke(new Action(Close));
            _vm.BringToFront += (sender, e) => Dispatcher.BeginInvoke(new Action(BringToFront));
            // Unlike the others, Invoke blocks the raising thread until the action has run. When
            // raised on the UI thread, it runs at once.
            _vm.ExecuteAction += (sender, action) => Dispatcher.Invoke(action);
            DataContext = _vm;
        }

        private void BringToFront()
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Show();
            Activate();
            Focus();
        }

        /// <summary>
        /// Any key or click counts as activity and restarts the idle sign-out countdown.
        /// </summary>
        private void Window_PreviewInput(object sender, InputEventArgs e)
        {
            _vm.ActivityDetected();
        }
    }
}
