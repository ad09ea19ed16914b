/*
 * Binds a ConcludeScanNotificationModel and maps its Details and Dismiss buttons to the
 * "view-details" and "dismiss" toast actions, which NotificationActions.Run applies to the model's
 * packet.
 */
using Jalvivik.EventViewer.wpf.model;
using Jalvivik.EventViewer.wpf.viewmodel.Common;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.EventViewer.wpf.view
{
    /// <summary>
    /// Interaction logic for ConcludeScanNotification.xaml: shows the ConcludeScanNotificationModel given as its data context.
    /// </summary>
    public partial class ConcludeScanNotification : UserControl
    {
        public ConcludeScanNotification(object model)
        {
            InitializeComponent();
            DataContext = model;
        }

        /// <summary>
        /// The data context is cast on every access, so a model of another type makes a click throw
        /// InvalidCastException.
        /// </summary>
        private ConcludeScanNotificationModel Model => (ConcludeScanNotificationModel)DataContext;

        private void Details_Click(object sender, RoutedEventArgs e)
        {
            NotificationActions.Run(this, "view-details", Model.Packet);
        }

        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            // With "dismiss", NotificationActions.Run starts no task and does not parse the
            // packet, so this button only hides the notice.
            NotificationActions.Run(this, "dismiss", Model.Packet);
        }
    }
}
