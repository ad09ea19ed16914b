/*
 * Window code-behind: a left-button press on the grid drags the window, and any close is
 * redirected to the view model's close command when the data context is a MainWindowVM.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Jalvivik.WebInstaller.VM;

namespace Jalvivik.WebInstaller.WPF
{
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void MainWindowGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Minimize(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (this.DataContext is MainWindowVM)
            {
                var vm = this.DataContext as MainWindowVM;
                // Cancelling hands the decision to btnClose_Click; with any other data context the
                // window closes normally.
                e.Cancel = true;
                vm.btnClose_Click.Execute(null);
            }
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            // Passes through OnClosing, so this ends in the same close command.
            Close();
        }
    }
}
