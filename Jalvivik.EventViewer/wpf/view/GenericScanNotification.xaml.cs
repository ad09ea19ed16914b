/*
 * Binds a GenericScanNotificationModel and maps its buttons to the "pause"/"resume" and "cancel"
 * toast actions, which NotificationActions.Run sends to the scan's packet off the UI thread.
 */
using Jalvivik.EventViewer.wpf.model;
using Jalvivik.EventViewer.wpf.viewmodel.Common;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.EventViewer.wpf.view
{
    /// <summary>
    /// Interaction logic for GenericScanNotification.xaml: shows the GenericScanNotificationModel given as its data context.
    /// </summary>
    public partial class GenericScanNotification : UserControl
    {
        public GenericScanNotification(object model)
        {
            InitializeComponent();
            DataContext = model;
        }

        private GenericScanNotificationModel Model => (GenericScanNotificationModel)DataContext;

        private void PauseResume_Click(object sender, RoutedEventArgs e)
        {
            // When Paused is true this sends "pause", and when it is false it sends "resume"; for
            // example, a running scan's model has Paused true, so the click pauses that scan.
            NotificationActions.Run(this, Model.Paused ? "pause" : "resume", Model.Packet);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The "cancel" action reaches NotifySecurityCenterToCancelScan with this notice's
            // packet, and the notice is hidden at the same time.
            NotificationActions.Run(this, "cancel", Model.Packet);
        }
    }
}
