// Stand-in for the WinRT class Windows.UI.Notifications.ToastDismissedEventArgs (Windows SDK
// metadata, not served here).
namespace Windows.UI.Notifications
{
    public sealed class ToastDismissedEventArgs
    {
        internal ToastDismissedEventArgs(ToastDismissalReason reason)
        {
            Reason = reason;
        }

        public ToastDismissalReason Reason { get; }
    }
}
