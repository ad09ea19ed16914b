using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using Jalvivik.Common;
using Jalvivik.MessangerTng.WPF.WebBrowserHandler;
using Jalvivik.ObjectModule;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Jalvivik.MessangerTng.WPF.Views
{
    /// <summary>
    /// Puts the browser a window shows pages in into its panel: WebView2 where its runtime is
    /// installed, else the WPF WebBrowser; the handler gets the messenger's proxy credentials.
    /// </summary>
    internal static class BrowserHost
    {
        /// <summary>
        /// This always returns a handler, because any failure in the WebView2 path falls back to
        /// the WPF browser. The host's previous child is replaced either way.
        /// </summary>
        public static async Task<WebBrowserHandlerBase> CreateAsync(Decorator host)
        {
            WebBrowserHandlerBase handler;
            try
            {
                // Throws WebView2RuntimeNotFoundException when the runtime is not installed.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
                WebView2 webView = new WebView2();
                // The control is put in the panel before it is initialised; on any failure the
                // catch replaces it with a WebBrowser.
                host.Child = webView;
                // The install folder is not writable for the user, so the browser data goes to
                // the user's temp folder.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "Jalvivik.Messanger"));
                await webView.EnsureCoreWebView2Async(environment);
                handler = new WebView2BrowserHandler(webView);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("WebView2 is not available, the WPF browser is used - " + ex.Message, false);
                WebBrowser browser = new WebBrowser();
                host.Child = browser;
                handler = new WpfWebBrowserHandler(browser);
            }

            // Proxy settings are applied to whichever browser was chosen, before the caller
            // navigates.
            ProxyHelper.GetMessengerTDProxySettings(out bool useProxy, out string proxyAddress, out string username, out string password);
            handler.ApplyProxySettings(useProxy, proxyAddress, username, password);
            return handler;
        }
    }
}
