// Stand-in for the WinRT enum Windows.UI.Notifications.ToastDismissalReason (Windows SDK
// metadata, not served here).
namespace Windows.UI.Notifications
{
    public enum ToastDismissalReason
    {
        UserCanceled = 0,
        ApplicationHidden = 1,
        TimedOut = 2,
    }
}
