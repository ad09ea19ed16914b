/*
 * Code-behind for an update window: a left-button press drags the window, and it closes itself
 * when its UpdateWindowVM data context raises CloseWindow.
 */
using System.Windows.Threading;
using System.Threading;
using Jalvivik.Setup.VM;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Jalvivik.Setup.WPF
{
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();
        }

        private void MainWindowGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// The DataContext must already be set when Loaded fires, and App sets it before Show.
        /// BeginInvoke queues Close on the UI thread without blocking whoever raises the event.
        /// </summary>
        private void MainWindowGrid_Loaded(object sender, RoutedEventArgs e)
        {
            (this.DataContext as UpdateWindowVM).CloseWindow += (s1, e1) => { this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { this.Close(); })); };
        }
    }
}
