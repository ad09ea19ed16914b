/*
 * Binds a GenericNotificationModel and lets its single button close the notice through
 * NotificationActions.Run.
 */
using Jalvivik.EventViewer.wpf.model;
using Jalvivik.EventViewer.wpf.viewmodel.Common;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.EventViewer.wpf.view
{
    /// <summary>
    /// Interaction logic for GenericNotification.xaml: shows the GenericNotificationModel given as its data context.
    /// </summary>
    public partial class GenericNotification : UserControl
    {
        public GenericNotification(object model)
        {
            InitializeComponent();
            DataContext = model;
        }

        private GenericNotificationModel Model => (GenericNotificationModel)DataContext;

        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            // For "dismiss" the packet is neither parsed nor acted on; the hosting
            // NotificationWindow is only hidden.
            NotificationActions.Run(this, "dismiss", Model.Packet);
        }
    }
}
