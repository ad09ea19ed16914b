/*
 * Hosts a navigation frame that shows the page matching the view model's selected view. When the
 * data context is set, the control treats it as a ViewSelectorVM and subscribes to its property
 * changes. It then navigates to the relative URI that PageURIConverter produces for SelectedView,
 * and later SelectedView changes repeat that navigation on the UI thread. When a page finishes
 * loading, its DataContext is set to the current SelectedView, so each page binds to its own view
 * model. Navigation errors are silently ignored.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Navigation;
using static Jalvivik.ManagementConsole.VM.Utils;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using System.ComponentModel;
using Jalvivik.ManagementConsole.WPF.Converters;


namespace Jalvivik.ManagementConsole.WPF.Controls
{
    /// <summary>
    /// Interaction logic for PageFrame.xaml
    /// </summary>
    public partial class PageFrame : UserControl
    {
        public PageFrame()
        {
            InitializeComponent();

            this.DataContextChanged += new DependencyPropertyChangedEventHandler(PageFrame_DataContextChanged);

            frame.LoadCompleted += new LoadCompletedEventHandler(Frame_LoadCompleted);

        }

        /// <summary>
        /// Pages loaded into a Frame do not inherit the Frame's DataContext, so the selected view
        /// is handed to the page after each load.
        /// </summary>
        void Frame_LoadCompleted(object sender, NavigationEventArgs e)
        {
            var selectedPage = frame.Content as FrameworkElement;

            var vm = this.DataContext as ViewSelectorVM;
            selectedPage.DataContext = vm.SelectedView;
        }

        void PageFrame_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var vm = this.DataContext as ViewSelectorVM;
                vm.PropertyChanged += new PropertyChangedEventHandler(Vm_PropertyChanged);

                // With no selected view yet, no navigation happens; the first page appears once a
                // SelectedView change is raised.
                if (vm.SelectedView != null)
                {
                    IValueConverter pageURIConverter = new PageURIConverter();
                    var uri = pageURIConverter.Convert(vm.SelectedView, null, null, null);
                    frame.NavigationService.Navigate(new Uri(uri.ToString(), UriKind.Relative));
                }
            }
            catch
            { }
        }

        void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The change may be raised off the UI thread, so BeginInvoke queues the navigation on
            // the dispatcher. The property name is checked inside the queued delegate, so each
            // change notification queues one dispatcher call.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate()
            {
                var vm = this.DataContext as ViewSelectorVM;
                    
                if (e.PropertyName == "SelectedView")
                {
                    try
                    {
                        IValueConverter pageURIConverter = new PageURIConverter();
                        var uri = pageURIConverter.Convert(vm.SelectedView, null, null, null);
                        frame.NavigationService.Navigate(new Uri(uri.ToString(), UriKind.Relative));
                    }
                    catch
                    { }
                }
            }
            ));

        }

    }
}
