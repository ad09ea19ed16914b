/*
 * Carries one WPF notification's content, its activation time and display duration. Done raises
 * OnDone (with null event args) so owners learn the notification has closed.
 */
using System;

namespace Jalvivik.EventViewer
{
    public class WpfToastNotification
    {
        public delegate void OnDoneHandler(object sender, EventArgs args);
        public event OnDoneHandler OnDone;

        public WpfToastNotification(object content = null)
        {
            Content = content;
        }

        public string Priority { get; set; }

        public object Content { get; set; }

        public DateTime ActivationTime { get; set; }

        public TimeSpan ExpirationTime { get; set; }

        public void Done()
        {
            if (OnDone != null)
            {
                OnDone(this, null);
            }
        }
    }
}
