/*
 * Hosts the setup UI and reacts to its MainWindowVM view model. Once a view model is assigned, its
 * PropertyChanged is watched. When pnlWelcomePage_Visible or pnlErrorPage_Visible changes, the
 * window re-reads the flag on the dispatcher and, if it is true, builds a fresh page control bound
 * to the matching child view model. Window_Loaded wires the view model's CloseWindow,
 * MinimizeWindow and BringToFront events to window actions, also queued through the dispatcher so
 * they can be raised from a non-UI thread. A left-button press on the grid drags the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using Jalvivik.Setup.VM;
using Jalvivik.Setup.WPF.Controls;

namespace Jalvivik.Setup.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            this.InitializeComponent();

            // listen of DataContext assignment.
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(MainWindow_DataContextChanged);

        }

        private void TD_ProductHeader_Click(object sender, RoutedEventArgs e)
        {

        }

        private void MainWindowGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left mouse button held down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MainWindowVM ctx = (this.DataContext as MainWindowVM);
            // BeginInvoke queues the action on the UI thread at Normal priority and returns at
            // once, so the raiser does not wait for the window to close.
            ctx.CloseWindow += (s1, e1) => { this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(() => { this.Close(); })); };
            ctx.MinimizeWindow += (s2, e2) => { this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(() => { this.WindowState = WindowState.Minimized; })); };
            ctx.BringToFront += (s2, e2) => {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(() =>
                {
                    // The window is restored from Minimized before Activate so that it is visible
                    // when brought forward.
                    this.WindowState = WindowState.Normal; this.Activate();
                })); };
        }

        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            (this.DataContext as MainWindowVM).PropertyChanged += Vm_PropertyChanged;
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "pnlWelcomePage_Visible")
            {
                // The flag is read again inside the queued action, so the page loads only if it is
                // still true when the dispatcher runs; a change to false leaves the current page
                // in place.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(() =>
                {
                    if ((this.DataContext as MainWindowVM).pnlWelcomePage_Visible)
                    {
                        LoadPage_WelcomePage();
                    }
                }));
            }
            if (e.PropertyName == "pnlErrorPage_Visible")
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(() =>
                {
                    if ((this.DataContext as MainWindowVM).pnlErrorPage_Visible)
                    {
                        LoadPage_ErrorPage();
                    }
                }));
            }
        }

        private void LoadPage_WelcomePage()
        {
            MainWindowVM vmmain = this.DataContext as MainWindowVM;
            WelcomePage Page = new WelcomePage();
            Page.DataContext = vmmain.vmWelcomePage;
            // Clearing first keeps at most one page in the grid, and each time the flag turns on,
            // the page is replaced by a new instance bound to the current vmWelcomePage.
            this.gridWelcomePage.Children.Clear();
            gridWelcomePage.Children.Add(Page);
        }

        private void LoadPage_ErrorPage()
        {
            MainWindowVM vmmain = this.DataContext as MainWindowVM;
            ErrorPage Page = new ErrorPage();
            Page.DataContext = vmmain.vmErrorPage;
            // The same replace-on-show rule applies here, with vmErrorPage.
            this.gridErrorPage.Children.Clear();
            gridErrorPage.Children.Add(Page);
        }
    }
}
