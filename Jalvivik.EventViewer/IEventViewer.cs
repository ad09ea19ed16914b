/*
 * Declares the contract for deciding on, building, showing and closing toast notifications, and
 * the enums for notification kind and rendering back end.
 */
using Jalvivik.ObjectModule;

namespace Jalvivik.EventViewer
{
    public interface IEventViewer
    {
        bool ShouldToastThisNotification(GenericPacket packet);
        bool IsChannelNotificationDisplayed(string channelID, string priority);
        /// <summary>
        /// The built notification comes out as object, and toastType selects whether a Windows 10
        /// toast or a WPF one is built.
        /// </summary>
        bool BuildNotification(GenericPacket packet, out object notification, ToastNotificationType toastType);
        bool ToastNotification(GenericPacket packet);
        bool OnNotificationCompleted();
        bool TryDestroyCurrentNotification(string priority);
        bool Close();
    }

    public enum NotificationType
    {
        InformationSimple,
        Information,
        AskUser
    }

    public enum ToastNotificationType
    {
        ToastWindows10,
        Wpf
    }
}
