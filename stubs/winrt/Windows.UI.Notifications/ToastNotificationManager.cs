// Stand-in for the WinRT class Windows.UI.Notifications.ToastNotificationManager (Windows SDK
// metadata, not served here). Beyond CreateToastNotifier it keeps the last toast shown, so a run
// without a desktop can see what would have been on screen: LastShownXml, LastShownTag,
// LastShownApplicationId, and Activate, which clicks one of its actions as the user would.
namespace Windows.UI.Notifications
{
    public static class ToastNotificationManager
    {
        private static readonly object _locker = new object();
        private static ToastNotification _lastShown;

        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }

        public static string LastShownXml { get; private set; }

        public static string LastShownTag { get; private set; }

        public static string LastShownApplicationId { get; private set; }

        /// <summary>
        /// Clicks the action whose "arguments" attribute is given on the last toast shown; false
        /// when no toast was shown or it has already ended.
        /// </summary>
        public static bool Activate(string arguments)
        {
            ToastNotification toast;
            lock (_locker)
            {
                toast = _lastShown;
            }

            return toast != null && toast.Activate(arguments);
        }

        internal static void Record(ToastNotifier notifier, ToastNotification notification)
        {
            lock (_locker)
            {
                _lastShown = notification;
                LastShownXml = notification.Content.GetXml();
                LastShownTag = notification.Tag;
                LastShownApplicationId = notifier.ApplicationId;
            }
        }
    }
}
