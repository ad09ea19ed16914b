/*
 * Lets the user drag the window with the left mouse button, and lets a MainWindowVM set as its
 * data context ask it to minimize or close through events. Those events may be raised on any
 * thread, so each handler queues the window change on the window's dispatcher.
 */
using Jalvivik.Utility.VM;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Jalvivik.Utility.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.DataContextChanged += MainWindow_DataContextChanged;
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
        }

        private void MainWindowGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held down, so presses of other buttons
            // are ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Null, or a context of any type other than MainWindowVM, leaves the window with no
            // view model events hooked.
            var vm = this.DataContext as MainWindowVM;
            if (vm == null)
                return;
            vm.CloseWindow += Vm_CloseWindow;
            vm.MinimizeWindow += Vm_MinimizeWindow;
        }

        private void Vm_BringToFront(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                this.WindowState = WindowState.Normal;
                this.Activate();
            }));
        }

        private void Vm_MinimizeWindow(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                this.WindowState = WindowState.Minimized;
            }));
        }

        private void Vm_CloseWindow(object sender, EventArgs e)
        {
            // BeginInvoke queues the close on the UI thread and returns at once, so the thread
            // raising the event does not wait for the window to close.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                this.Close();
            }));
        }
    }
}
