/*
 * Scrolls the locations list back to the top whenever a VPNOverviewVM data context reports that
 * listLocations changed. The view subscribes to PropertyChanged each time its data context becomes
 * a VPNOverviewVM.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Jalvivik.ManagementConsole.VM.VPN;

namespace Jalvivik.ManagementConsole.WPF.Controls.VPN
{
    /// <summary>
    /// Interaction logic for VpnOverview.xaml
    /// </summary>
    public partial class VpnOverview : UserControl
    {
        public VpnOverview()
        {
            this.InitializeComponent();
            this.DataContextChanged += VpnOverview_DataContextChanged;
        }

        private void VpnOverview_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(DataContext as VPNOverviewVM is VPNOverviewVM vm)
            {
                vm.PropertyChanged += Vm_PropertyChanged;
            }
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(VPNOverviewVM.listLocations))
            {
               // BeginInvoke queues the scroll on the control's dispatcher, so it runs on the UI
               // thread after the current handler returns, even when the view model raises the
               // event from another thread.
               this.Dispatcher.BeginInvoke(new Action(() =>
               {
                   scrollLocations.ScrollToHome();
               }));
            }
        }
    }
}
