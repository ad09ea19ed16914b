/*
 * Provides two handlers built on WPF controls. WpfWebBrowserHandler drives a WPF WebBrowser
 * directly. It reports failure when the document URL is an IE error page and otherwise reports
 * success without a size. WpfFrameHandler drives a Frame by setting its Source and ignores any
 * headers. On each load it reads the size from response headers, then applies the host UI settings
 * and close detection to the Frame's WebBrowser content. Both handlers use WebBrowserHostUIHandler
 * to disable the context menu and script errors and to OR in the DPI, help-menu and border flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Navigation;
using Jalvivik.Common;
using Jalvivik.Messanger.WPF.WebBrowserHandler;

namespace Jalvivik.MessangerTng.WPF.WebBrowserHandler
{
     public class WpfWebBrowserHandler : WebBrowserHandlerBase
    {
        private readonly WebBrowser _browser;

        public WpfWebBrowserHandler(WebBrowser browser)
        {
            _browser = browser;
            _browser.Navigated += _browser_Navigated;
            WebBrowserHostUIHandler helper = new WebBrowserHostUIHandler(_browser)
            {
                IsWebBrowserContextMenuEnabled = false,
                ScriptErrorsSuppressed = true
            };

            helper.Flags |= HostUIFlags.DPI_AWARE;
            helper.Flags |= HostUIFlags.DISABLE_HELP_MENU;
            helper.Flags |= HostUIFlags.NO3DBORDER;
        }

        public override void Navigate(string url, string additionalHeaders)
        {
            // Headers are passed as given, so they must be CRLF-separated "Name: value" lines.
            _browser.Navigate(url, null, null, additionalHeaders);
        }

        public override void Navigate(string url, Dictionary<string, string> additionalHeaders)
        {
            // The dictionary is joined the same way, e.g. {A:1} becomes "A: 1".
            _browser.Navigate(url, null, null, string.Join("\r\n" , additionalHeaders.Select(kv => kv.Key + ": " + kv.Value).ToArray()));
        }

        public override void Resize(int width, int height)
        {
            // A value of -1 leaves that dimension unchanged.
            if (width != -1)
            {
                _browser.Width = width;
            }
            
            if (height != -1)
            {
                _browser.Height = height;
            }
        }

        /// <summary>
        /// This class never raises RequestClose, because no handler here calls OnRequestedClose.
        /// </summary>
        private void _browser_Navigated(object sender, NavigationEventArgs e)
        {
            try
            {
                // The document is a COM object read through dynamic; if it is null or has no url,
                // the resulting exception is caught and reported as a failure.
                dynamic document = ((WebBrowser) sender).Document;
                String error = document.url as String;

                if (error!=null && error.StartsWith("res://ieframe.dll"))
                {
                    OnNavigationFailed();
                }
                else
                {
                    // No size is read for this control, so both dimensions are always -1.
                    OnNavigationComplete(e.Uri,-1,-1);
                }
            }
            catch
            {
                OnNavigationFailed();
            }
        }
    }

    public class WpfFrameHandler : WebBrowserHandlerBase
    {
        private readonly Frame _browser;

        public WpfFrameHandler(System.Windows.Controls.Frame browser)
        {
            _browser = browser;
            _browser.NavigationFailed += _browser_NavigationFailed;
            _browser.Navigating += _browser_Navigating;
            _browser.LoadCompleted += _browser_LoadCompleted;
        }

        public override void Navigate(string url, string additionalHeaders)
        {
            // Both overloads ignore the headers, and a relative url throws because the Uri must be
            // absolute.
            _browser.Source = new Uri(url, UriKind.Absolute);
        }

        public override void Navigate(string url, Dictionary<string, string> additionalHeaders)
        {
            _browser.Source = new Uri(url, UriKind.Absolute);
        }

        public override void Resize(int width, int height)
        {
            if (width != -1)
            {
                _browser.Width = width;    
            }
            if(height != -1)
            {
                _browser.Height = height;
            }
        }

        private void _browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if(IsURLCloseRequest(e.Uri))
            {
                OnRequestedClose();
            }
        }

        private void _browser_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            OnNavigationFailed();
            // Marking the event handled keeps WPF from treating the failed navigation as an
            // unhandled error.
            e.Handled = true;
        }

        private void _browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Nothing is reported once _closing is set.
            if (_closing)
                return;
            int height = -1;
            int width = -1;
            try
            {
                // A missing header or WebResponse makes int.Parse or the indexer throw. If the
                // height parses but the width fails, the height keeps its value and the width
                // stays -1.
                height = int.Parse( e.WebResponse.Headers["RESIZE_BROWSER_HEIGHT"]);
                width = int.Parse(e.WebResponse.Headers["RESIZE_BROWSER_WIDTH"]);
            }
            catch
            {
                Jalvivik.Common.Logger.Instance.Warn("Response headers missing dimensions.", false);
            }

            OnNavigationComplete(e.Uri, width, height);
            _browser.Focus();

            // The host UI settings and the Navigated hook are applied to the frame's content as a
            // WebBrowser after each load completes.
            WebBrowserHostUIHandler helper = new WebBrowserHostUIHandler(_browser.Content as WebBrowser)
                {
                    IsWebBrowserContextMenuEnabled = false,
                    ScriptErrorsSuppressed = true
                };

            helper.Flags |= HostUIFlags.DPI_AWARE;
            helper.Flags |= HostUIFlags.DISABLE_HELP_MENU;
            helper.Flags |= HostUIFlags.NO3DBORDER;

            (_browser.Content as WebBrowser).Navigated+=WpfFrameHandler_Navigated;
        }

        /// <summary>
        /// Detects close URLs for navigations inside the hosted content, which the Frame's own
        /// Navigating event handles separately.
        /// </summary>
        private void WpfFrameHandler_Navigated(object sender, NavigationEventArgs e)
        {
            if (IsURLCloseRequest(e.Uri))
            {
                OnRequestedClose();
            }
        }
    }
}
