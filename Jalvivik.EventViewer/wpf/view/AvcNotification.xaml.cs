/*
 * Binds an AvcNotificationModel to the control and turns its two buttons into toast actions for
 * NotificationActions.Run, which hides the notice and runs the action on the model's packet.
 */
using Jalvivik.EventViewer.wpf.model;
using Jalvivik.EventViewer.wpf.viewmodel.Common;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.EventViewer.wpf.view
{
    /// <summary>
    /// Interaction logic for AvcNotification.xaml: shows the AvcNotificationModel given as its data context.
    /// </summary>
    public partial class AvcNotification : UserControl
    {
        public AvcNotification(object model)
        {
            InitializeComponent();
            DataContext = model;
        }

        /// <summary>
        /// The data context is cast on every access, so the constructor's model must be an
        /// AvcNotificationModel or a click throws InvalidCastException.
        /// </summary>
        private AvcNotificationModel Model => (AvcNotificationModel)DataContext;

        private void Allow_Click(object sender, RoutedEventArgs e)
        {
            NotificationActions.Run(this, "allow", Model.Packet);
        }

        private void ViewLists_Click(object sender, RoutedEventArgs e)
        {
            // The action comes from the model's action property rather than a fixed name, so this
            // one button can run whichever argument the model carries.
            NotificationActions.Run(this, Model.action, Model.Packet);
        }
    }
}
