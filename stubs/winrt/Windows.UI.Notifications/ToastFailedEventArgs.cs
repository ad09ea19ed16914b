// Stand-in for the WinRT class Windows.UI.Notifications.ToastFailedEventArgs (Windows SDK
// metadata, not served here).
using System;

namespace Windows.UI.Notifications
{
    public sealed class ToastFailedEventArgs
    {
        internal ToastFailedEventArgs(Exception errorCode)
        {
            ErrorCode = errorCode;
        }

        public Exception ErrorCode { get; }
    }
}
