/*
 * Runs the trusted networks list's removal prompt and its scroll-on-sort behaviour. The remove
 * handlers set the prompt's data context to the row item, or to null for remove-all, fill in the
 * prompt text, show the overlay and place it with RepositionOverlay. The dismiss handlers hide the
 * overlay, and so does any change to the current view model's Model property. Sorting queues a
 * scroll of the exclusion list back to its top.
 */
using Jalvivik.ManagementConsole.VM.VPN;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Jalvivik.CustomControls.WPF;

namespace Jalvivik.ManagementConsole.WPF.Controls.VPN
{
    public partial class VpnTrustedNetworks : UserControl
    {
        public VpnTrustedNetworks()
        {
            InitializeComponent();

            this.DataContextChanged += VpnTrustedNetworks_DataContextChanged;
        }

        private void VpnTrustedNetworks_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The prompt follows the view model shown; one that is replaced stops reporting here.
            if (e.OldValue is VPNTrustedNetworksVM oldVm)
            {
                oldVm.PropertyChanged -= Vm_PropertyChanged;
            }
            if (e.NewValue is VPNTrustedNetworksVM newVm)
            {
                newVm.PropertyChanged += Vm_PropertyChanged;
            }
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(VPNTrustedNetworksVM.Model))
            {
                // The hide is queued on the dispatcher, so it runs on the UI thread after the
                // notification returns. A call with null, null binds to the MouseButtonEventArgs
                // overload as the more specific type, and both overloads only hide the overlay.
                this.Dispatcher.BeginInvoke(new Action(() =>
                    promptRemoveDismiss(null, null)));
            }
        }

        void Sort(object sender, RoutedEventArgs e)
        {
            // The scroll is queued rather than run inline, so it happens after the sort handling
            // returns; if no ScrollViewer is found, the null-conditional skips it.
            this.Dispatcher.BeginInvoke(new Action(() =>
                FindDescendant<ScrollViewer>(listExclusion)?.ScrollToTop()));
        }

        /// <summary>
        /// Searches depth-first below root (root itself is not tested) and returns the first match
        /// in child order, or null when none exists.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
                return null;

            int count = VisualTreeHelper.GetChildrenCount(root);

            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);

                if (child is T t)
                    return t;

                var result = FindDescendant<T>(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement btn = (FrameworkElement)sender;
            // The row item becomes the prompt's data context so the confirming control acts on
            // that one entry; remove-all uses null instead.
            promptRemove.DataContext = btn.DataContext;

            txtPrompt.Text = new MarkupExtensions.Resx() { ID = "JID_MC_TOOLTIP_VPN_TRUSTED_NETWORK_REMOVE" }.ProvideValue(null) as string;

            overlayRemove.Visibility = Visibility.Visible;
            RepositionOverlay(btn);
        }
        private void btnRemoveAll_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement btn = (FrameworkElement)sender;
            promptRemove.DataContext = null;

            txtPrompt.Text = new MarkupExtensions.Resx() { ID = "JID_MC_TOOLTIP_VPN_TRUSTED_NETWORK_REMOVE_ALL" }.ProvideValue(null) as string;

            overlayRemove.Visibility = Visibility.Visible;
            RepositionOverlay(btn);
        }

        /// <summary>
        /// Places the overlay above the anchor and slightly to its right, using a fixed popup
        /// height of 70. For a button at (200, 300) in Root coordinates, x = 209 and y = 300 - 70 +
        /// 12 = 242. The anchor must be a descendant of Root or TransformToAncestor throws.
        /// </summary>
        private void RepositionOverlay(FrameworkElement anchor)
        {
            // Position of the clicked button relative to Root
            var pos = anchor.TransformToAncestor(Root)
                 .Transform(new Point(0, 0));

            double popupHeight = 70;

            double x = pos.X+ 9;
            double y = pos.Y - popupHeight + 12 ;

            OverlayTransform.X = x;
            OverlayTransform.Y = y;
        }

        private void promptRemoveDismiss(object sender, RoutedEventArgs e)
        {
            // Hidden rather than Collapsed, so the overlay keeps its layout slot while invisible.
            overlayRemove.Visibility = Visibility.Hidden;
        }

        private void promptRemoveDismiss(object sender, MouseButtonEventArgs e)
        {
            overlayRemove.Visibility = Visibility.Hidden;
        }
    }
}
