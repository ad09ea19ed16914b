// Stand-in for the WinRT class Windows.UI.Notifications.ToastNotifier (Windows SDK metadata, not
// served here): shows a toast by recording it with ToastNotificationManager (there is no shell to
// draw it) and times its popup out; Hide dismisses it as the application did.
using System;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotifier
    {
        internal ToastNotifier(string applicationId)
        {
            ApplicationId = applicationId;
        }

        internal string ApplicationId { get; }

        public void Show(ToastNotification notification)
        {
            if (notification == null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            ToastNotificationManager.Record(this, notification);
            notification.StartPopup();
        }

        public void Hide(ToastNotification notification)
        {
            if (notification == null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            notification.End(ToastDismissalReason.ApplicationHidden);
        }
    }
}
