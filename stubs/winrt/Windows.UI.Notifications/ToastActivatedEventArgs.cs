// Stand-in for the WinRT class Windows.UI.Notifications.ToastActivatedEventArgs (Windows SDK
// metadata, not served here): Arguments is the "arguments" attribute of the clicked action.
namespace Windows.UI.Notifications
{
    public sealed class ToastActivatedEventArgs
    {
        internal ToastActivatedEventArgs(string arguments)
        {
            Arguments = arguments;
        }

        public string Arguments { get; }
    }
}
