using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Jalvivik.Common;
using Jalvivik.Messanger.WPF.WebBrowserHandler;
// The COM IServiceProvider the browser asks for IAuthenticate, not System.IServiceProvider.
using IServiceProvider = Jalvivik.Messanger.WPF.WebBrowserHandler.IServiceProvider;

namespace Jalvivik.MessangerTng.WPF.WebBrowserHandler
{
    public class WinFormsBrowserHandler : WebBrowserHandlerBase, IOleClientSite, IServiceProvider, IAuthenticate
    {
        private readonly System.Windows.Forms.WebBrowser _browser;

        /// <summary>
        /// This is the ANSI entry point, so the pointer it receives must be an ANSI string, which
        /// is why callers use StringToCoTaskMemAnsi.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "DeleteUrlCacheEntryA", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool DeleteUrlCacheEntry(IntPtr lpszUrlName);

        public WinFormsBrowserHandler(System.Windows.Forms.WebBrowser browser)
        {
            _browser = browser;
            _browser.IsWebBrowserContextMenuEnabled = false;
            _browser.ScriptErrorsSuppressed = true;
            _browser.Navigating += _browser_Navigating;
            _browser.Navigated += _browser_Navigated;
            _browser.DocumentCompleted += _browser_DocumentCompleted;
            try
            {
                // This handler becomes the control's client site, so the browser asks it
                // (QueryService) for IAuthenticate when a proxy wants credentials.
                (_browser.ActiveXInstance as IOleObject)?.SetClientSite(this);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        public override void Navigate(string url, string additionalHeaders)
        {
            try
            {
                // Removing the cached copy makes the browser fetch the page again; any error from
                // the call is ignored.
                DeleteUrlCacheEntry(Marshal.StringToCoTaskMemAnsi(url));
            }
            catch
            {
            }
            // The header string is passed as given, so it must already be CRLF-separated "Name:
            // value" lines.
            _browser.Navigate(url, null, null, additionalHeaders);
        }

        public override void Navigate(string url, Dictionary<string, string> additionalHeaders)
        {
             try
            {
                DeleteUrlCacheEntry(Marshal.StringToCoTaskMemAnsi(url));
            }
            catch
            {
            }
            
            // The dictionary is flattened into that form, e.g. {A:1, B:2} becomes "A: 1\r\nB: 2".
            _browser.Navigate(url, null, null, string.Join("\r\n", additionalHeaders.Select(kv => kv.Key + ": " + kv.Value).ToArray()));
        }

        public override void Resize(int width, int height)
        {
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
        /// Returning INET_E_DEFAULT_ACTION tells the browser to use its default handling for any
        /// service this handler does not provide.
        /// </summary>
        private const int INET_E_DEFAULT_ACTION = unchecked((int)0x800C0011);
        private const int S_OK = unchecked((int)0x00000000);

        /// <summary>
        /// The same GUID is compared as both the service ID and the interface ID in QueryService.
        /// </summary>
        private Guid IID_IAuthenticate = new Guid("79eac9d0-baf9-11ce-8c82-00aa004ba90b");

        private void Document_ContextMenuShowing(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
        }

        private void AxBrowser_NewWindow(String URL, int Flags, String TargetFrameName, ref object PostData, String Headers, ref bool Processed)
        {
            // Setting Processed tells the control not to open its own window; the URL is handed to
            // CommonHelper.OpenURLAsLoggedUser instead.
            Processed = true;
            CommonHelper.OpenURLAsLoggedUser(URL);
        }

        private void _browser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            // Close is checked on both Navigating and Navigated, so one close URL can raise
            // RequestClose twice.
            if (IsURLCloseRequest(e.Url))
            {
                OnRequestedClose();
            }
        }

        private void _browser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (IsURLCloseRequest(e.Url))
            {
                OnRequestedClose();
            }
        }

        private void _browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Completions of about:blank raise no event at all.
            if (e.Url.ToString() == "about:blank")
            {
                return;
            }
            try
            {
                // The document's own URL is used rather than the event's URL, and it is what the
                // completion event reports.
                Uri currentLocation = ((WebBrowser) sender).Document.Url;

                if (currentLocation.ToString().StartsWith("res://ieframe.dll"))
                {
                    OnNavigationFailed();
                }
                else
                {
                    int width;
                    int height;
                    TryParseSizeFromHtml(((WebBrowser)sender).DocumentText, out width, out height);
                    OnNavigationComplete(currentLocation, width, height);
                    _browser.Focus();
                }
            }
            catch
            {
                // Any exception here, such as a missing Document, is reported as a navigation
                // failure.
                OnNavigationFailed();
            }
        }

        private void TryParseSizeFromHtml(string doc, out int width, out int height)
        {

            // <!-- RESIZE_BROWSER=375X160 -->
            try
            {
                string START_TAG = "<!-- RESIZE_BROWSER=";
                string END_TAG = " -->";
                // Worked example: "<!-- RESIZE_BROWSER=375X160 -->" gives resize "375X160", index
                // 3, w "375" and h "160". If the start tag is absent, s is -1, IndexOf throws, and
                // the catch returns -1 for both values. A lowercase "x" also ends in the catch,
                // because Substring then gets a length of -1.
                int s = doc.IndexOf(START_TAG);
                int e = doc.IndexOf(END_TAG, s);
                string resize = doc.Substring(s + START_TAG.Length, e - s - START_TAG.Length);
                int index = resize.IndexOf("X");
                string w = resize.Substring( 0 , index);
                string h = resize.Substring(index + 1);
                // A part that is not a number becomes 0, not -1, because TryParse writes 0 when it
                // fails.
                int.TryParse(w, out width);
                int.TryParse(h, out height);
            }
            catch
            {
                width = -1;
                height = -1;
            }
        }

        /// <summary>
        /// The IOleClientSite members below do nothing themselves; the site is installed so that
        /// the browser can reach QueryService.
        /// </summary>
        public void SaveObject()
        {
        }

        public void GetMoniker(uint dwAssign, uint dwWhichMoniker, object ppmk)
        {
        }

        public void GetContainer(object ppContainer)
        {
            ppContainer = this;
        }

        public void ShowObject()
        {
        }

        public void OnShowWindow(bool fShow)
        {
        }

        public void RequestNewObjectLayout()
        {
        }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            // Only a request whose service and interface are both IAuthenticate is served;
            // everything else gets the default action.
            if (guidService.CompareTo(IID_IAuthenticate) == 0 && riid.CompareTo(IID_IAuthenticate) == 0)
            {
                // This hands back a COM pointer to the handler's own IAuthenticate implementation.
                ppvObject = Marshal.GetComInterfaceForObject(this, typeof(IAuthenticate));
                return S_OK;
            }
            else
            {
                ppvObject = default(IntPtr);
                return INET_E_DEFAULT_ACTION;
            }
        }

        /// <summary>
        /// The stored proxy credentials are returned as CoTaskMem strings, and a null credential
        /// yields IntPtr.Zero. phwnd is left unchanged.
        /// </summary>
        public int Authenticate(
 ref IntPtr phwnd, ref IntPtr pszUsername, ref IntPtr pszPassword
)
        {

            IntPtr user = Marshal.StringToCoTaskMemAuto(_proxyUsername);
            IntPtr pass = Marshal.StringToCoTaskMemAuto(_proxyPassword);

            pszUsername = user;
            pszPassword = pass;

            return S_OK;

        }
    }
}
