// Stand-in for the WinRT class Windows.UI.Notifications.ToastNotification (Windows SDK metadata,
// not served here): the toast's content, identity, expiry and events. The events are raised by
// the ToastNotifier stand-in, as the Windows shell raises them.
using System;
using System.Threading;
using Windows.Data.Xml.Dom;
using Windows.Foundation;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification
    {
        private Timer _popupTimer;
        private bool _ended;

        public ToastNotification(XmlDocument content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public XmlDocument Content { get; }

        public string Group { get; set; }

        public string Tag { get; set; }

        public DateTimeOffset? ExpirationTime { get; set; }

        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;

        public event TypedEventHandler<ToastNotification, object> Activated;

        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        /// <summary>
        /// The popup stays as long as its duration ("long" toasts 25 s, others 7 s) or until its
        /// expiration time, whichever comes first, then it is dismissed as timed out.
        /// </summary>
        internal void StartPopup()
        {
            TimeSpan popup = TimeSpan.FromSeconds(Content.GetXml().Contains("duration=\"long\"") ? 25 : 7);
            if (ExpirationTime.HasValue && ExpirationTime.Value - DateTimeOffset.Now < popup)
            {
                popup = ExpirationTime.Value - DateTimeOffset.Now;
            }

            _popupTimer = new Timer(s => End(ToastDismissalReason.TimedOut), null, popup < TimeSpan.Zero ? TimeSpan.Zero : popup, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Ends the popup once: a toast already timed out, hidden or activated raises nothing more.
        /// (Failed is raised by the shell when it cannot show a toast; this stand-in always can.)
        /// </summary>
        internal void End(ToastDismissalReason reason)
        {
            if (TryEnd())
            {
                Dismissed?.Invoke(this, new ToastDismissedEventArgs(reason));
            }
        }

        internal bool Activate(string arguments)
        {
            if (!TryEnd())
            {
                return false;
            }

            Activated?.Invoke(this, new ToastActivatedEventArgs(arguments));
            return true;
        }

        private bool TryEnd()
        {
            lock (this)
            {
                if (_ended)
                {
                    return false;
                }
                _ended = true;
                _popupTimer?.Dispose();
                return true;
            }
        }
    }
}
