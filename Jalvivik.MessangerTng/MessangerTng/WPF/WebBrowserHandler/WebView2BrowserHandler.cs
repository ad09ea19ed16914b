/*
 * Wraps a WebView2 control whose CoreWebView2 must already exist, since the constructor subscribes
 * to its events at once. Navigate resets the authentication state and stores the extra headers,
 * and the request filter adds those headers to every outgoing request. Each response records its
 * URI and any size headers. NavigationCompleted then turns that stored state into a
 * NavigationCompleted or NavigationFailed event. Basic authentication challenges are answered with
 * the stored proxy credentials up to a fixed number of times per navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using Jalvivik.Common;

namespace Jalvivik.MessangerTng.WPF.WebBrowserHandler
{
    public class WebView2BrowserHandler : WebBrowserHandlerBase
    {
        private readonly WebView2 _browser;
        private Dictionary<string, string> _additionalHeaders;


        /// <summary>
        /// The number of challenges answered per Navigate call before further ones are left
        /// unanswered.
        /// </summary>
        private int tryToAuthenticateLimit = 5;
        private int attemptsToAuthenticate = 0;

        private bool lastNavigationSuccess = true;
        private bool reachedAuthLimit = false;
        private bool missingAuthCreds = false;

        private int? height = null;
        private int? width = null;

        public override void ApplyProxySettings(bool useProxy, string proxyAddress, string username, string password)
        {
            _proxyUsername = username;
            _proxyPassword = password;
        }

        public override void Navigate(string url, string additionalHeaders)
        {
            // Only the dictionary overload is supported for this engine; the string form always
            // throws.
            throw new Exception("Use Navigate(Dictionary)");
        }
        public override void Navigate(string url, Dictionary<string, string> additionalHeaders)
        {
            // These resets make the attempt limit and the warning flags apply per navigation
            // rather than for the handler's lifetime.
            attemptsToAuthenticate = 0;
            reachedAuthLimit = false;
            missingAuthCreds = false;
            _browser.CoreWebView2.Navigate(url);
            _additionalHeaders = additionalHeaders;
        }

        public override void Resize(int width, int height)
        {
            // A value of -1 leaves that dimension unchanged, which matches the -1 that completion
            // events report when no size is known.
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
        /// Holds the URI of the most recent response, which the completion handler turns into the
        /// Uri it reports.
        /// </summary>
        string _uri;

        public WebView2BrowserHandler(WebView2 browser)
        {
            _browser = browser;

            // set the header for any webresource requested
            _browser.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            _browser.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
     
            _browser.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;
            _browser.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            _browser.CoreWebView2.DOMContentLoaded += CoreWebView2_DOMContentLoaded;
            

            _browser.CoreWebView2.BasicAuthenticationRequested += CoreWebView2_BasicAuthenticationRequested;
        }

        private void CoreWebView2_BasicAuthenticationRequested(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs e)
        {
            
            // Without both credentials the response is left unset, and the flag lets the
            // completion handler log why proxy authentication failed.
            if (_proxyPassword == null || _proxyUsername == null)
            {
                missingAuthCreds = true;
                return;
            }
            // The counter runs from 0 to 4 across five answered challenges; on the sixth challenge
            // it equals the limit, so reachedAuthLimit is set instead.
            if (attemptsToAuthenticate == tryToAuthenticateLimit)
            {
                reachedAuthLimit = true;
                return;
            }
            attemptsToAuthenticate++;
            e.Response.UserName = _proxyUsername;
            e.Response.Password = _proxyPassword;
        }


        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The filter registered in the constructor matches every resource, so these headers go
            // on sub-resource requests too, replacing any header of the same name.
            foreach (var header in _additionalHeaders)
            {
                e.Request.Headers.SetHeader(header.Key, header.Value);
            }
            // Close detection on the request means RequestClose can fire before the close URL has
            // loaded.
            if (IsURLCloseRequest(new Uri(e.Request.Uri)))
            {
                OnRequestedClose();
            }
        }
        private void Document_ContextMenuShowing(object sender, System.Windows.Forms.HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
        }
        private void CoreWebView2_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            // Close is also checked on the response, so a single close URL can raise RequestClose
            // from both handlers.
            if (IsURLCloseRequest(new Uri(e.Request.Uri)))
            {
                OnRequestedClose();
                return;
            }
            // Every resource's response passes through here, so _uri ends up holding whichever
            // response arrived last.
            _uri = e.Request.Uri;
            try
            {
                // Header names are compared after upper-casing, so "Resize_Browser_Height" also
                // matches.
                string height_tmp = (from h in e.Response.Headers where h.Key.ToUpper() == "RESIZE_BROWSER_HEIGHT" select h.Value).FirstOrDefault();
                string width_tmp = (from h in e.Response.Headers where h.Key.ToUpper() == "RESIZE_BROWSER_WIDTH" select h.Value).FirstOrDefault();

                // Both headers are needed; if only one arrives, the size from an earlier response
                // is kept.
                if (height_tmp != null && width_tmp != null)
                {
                    Logger.Instance.Trace("Server requested page size - " + width_tmp + "X" + height_tmp);
                    // Quotes are stripped before parsing, so a header value of "\"375\"" becomes
                    // 375.
                    height = int.Parse(height_tmp.Replace("\"", ""));
                    width = int.Parse(width_tmp.Replace("\"", ""));
                }

            }
            catch 
            {
                // On any parse failure both values are cleared, so the completion event falls back
                // to -1 for both.
                height = null;
                width = null;
            }
        }

        private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            bool ignoreError = false;
            // A cancelled navigation whose last response URI contains "auth-portal" is counted as
            // a success.
            if(e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled && _uri != null && _uri.Contains("auth-portal"))
            {
                ignoreError = true;
            }
            // For a proxy-authentication error with neither flag set, no event is raised for this
            // completion. When a flag is set, the code falls through and reports a failure.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.ValidProxyAuthenticationRequired)
            {
                if(reachedAuthLimit)
                {
                    Logger.Instance.Warn("Note: Reached authentication attempt limit", false);
                }
                else if(missingAuthCreds)
                {
                    Logger.Instance.Warn("Note: missing authentication credentials", false);
                }
                else
                {
                    return;
                }
            }

            lastNavigationSuccess = e.IsSuccess || ignoreError;
            
            

            if (!lastNavigationSuccess)
            {
                Logger.Instance.Warn("Navigation Failed: " + e.WebErrorStatus.ToString(), false);
                OnNavigationFailed();
            }
            else
            {
                // A missing size is passed on as -1, which Resize treats as "leave unchanged".
                OnNavigationComplete(new Uri(_uri), width ?? -1, height ?? -1);
            }

        }
        private void CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {

        }
    }
}
