/*
 * Defines the common contract for the browser wrappers below. Callers set proxy credentials,
 * navigate and resize, and subscribe to three events. Subclasses raise those events through the
 * protected On helpers. They use IsURLCloseRequest to decide when a page is asking the host to
 * close. A completed navigation reports the page's requested size, with -1 meaning no size.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Controls;
using Jalvivik.Common;

namespace Jalvivik.MessangerTng.WPF.WebBrowserHandler
{
    public delegate void NavigationCompleteDelegate(WebBrowserHandlerBase browser,Uri uri, int width, int height);
    public delegate void RequestedCloseDelegate();
    public delegate void NavigationFailedDelegate();

    public abstract class WebBrowserHandlerBase
    {
        public event NavigationCompleteDelegate NavigationCompleted;
        public event RequestedCloseDelegate RequestClose;
        public event NavigationFailedDelegate NavigationFailed;
        protected string _proxyUsername;
        protected string _proxyPassword;
        protected bool _closing;

        /// <summary>
        /// Only the credentials are stored here; useProxy and proxyAddress are not used by this
        /// base version.
        /// </summary>
        public virtual void ApplyProxySettings(bool useProxy,string proxyAddress, string username,string password)
        {
            _proxyUsername = username;
            _proxyPassword = password;

        }
        public abstract void Navigate(string url, string additionalHeaders);
        public abstract void Navigate(string url, Dictionary<string,string> additionalHeaders);
        public abstract void Resize(int width, int height);


        protected void OnNavigationComplete(Uri uri, int width, int height)
        {
            // The null check skips raising the event when nothing has subscribed; the other two
            // helpers follow the same pattern.
            if (NavigationCompleted != null)
            {
                NavigationCompleted(this, uri, width, height);
            }
        }

        protected void OnRequestedClose()
        {
            if (RequestClose != null)
            {
                RequestClose();
            }
        }

        protected void OnNavigationFailed()
        {
            if (NavigationFailed != null)
            {
                NavigationFailed();
            }
        }

        protected bool IsURLCloseRequest(Uri uri)
        {
            return uri.AbsoluteUri.EndsWith("#close",StringComparison.OrdinalIgnoreCase) || uri.Scheme.Equals("clientapp",StringComparison.OrdinalIgnoreCase);
        }
    }
}
