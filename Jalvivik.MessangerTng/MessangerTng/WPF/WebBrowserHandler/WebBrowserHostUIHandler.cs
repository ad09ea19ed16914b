/*
 * Registers this object as the MSHTML host UI handler of a WPF WebBrowser's document, so the
 * browser asks it for host flags and for whether to show its context menu. The constructor hooks
 * LoadCompleted and also queues one Attach on the dispatcher. Each Attach sets the handler on the
 * current document and, when ScriptErrorsSuppressed is on, sets the browser's ActiveX Silent
 * property through reflection. Flags and IsWebBrowserContextMenuEnabled are read whenever the
 * browser calls back. Most interface members return fixed HRESULTs that leave the browser's own
 * behaviour in place.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using Jalvivik.Common;
using Jalvivik.Messanger.WPF.WebBrowserHandler;

namespace Jalvivik.MessangerTng.WPF.WebBrowserHandler
{
    /// <summary>
    /// Host UI handler of a WPF WebBrowser: once a document has loaded it sets itself as the
    /// document's UI handler, which gives the browser the host flags, and turns off the context
    /// menu and script error dialogs when asked to.
    /// </summary>
    public class WebBrowserHostUIHandler : IDocHostUIHandler
    {
        /// <summary>
        /// HRESULT values returned to MSHTML. Because the interface uses PreserveSig, these ints
        /// are passed through as they are rather than turned into exceptions.
        /// </summary>
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int E_NOTIMPL = unchecked((int)0x80004001);

        private readonly WebBrowser _browser;

        /// <summary>
        /// Copied unchanged into DOCHOSTUIINFO.dwFlags each time the browser calls GetHostInfo.
        /// </summary>
        public HostUIFlags Flags { get; set; }
        /// <summary>
        /// Defaults to true, which returns S_FALSE from ShowContextMenu so the browser shows its
        /// own menu.
        /// </summary>
        public bool IsWebBrowserContextMenuEnabled { get; set; } = true;
        public bool ScriptErrorsSuppressed { get; set; }

        public WebBrowserHostUIHandler(WebBrowser browser)
        {
            _browser = browser ?? throw new ArgumentNullException(nameof(browser));
            // The handler is set on a document, and a navigation brings a new document, so every
            // load attaches again.
            _browser.LoadCompleted += (s, e) => Attach();
            // The page may have loaded already (a Frame hands its browser over after load); this
            // waits until the caller has set the options.
            _browser.Dispatcher.BeginInvoke(new Action(Attach));
        }

        /// <summary>
        /// Safe to run more than once; any failure, including a missing private field, is logged
        /// and the browser keeps working without the handler.
        /// </summary>
        private void Attach()
        {
            try
            {
                // Skipped when no document has loaded yet (Document is null) or the document does
                // not expose ICustomDoc.
                if (_browser.Document is ICustomDoc doc)
                {
                    doc.SetUIHandler(this);
                }

                if (ScriptErrorsSuppressed)
                {
                    // The WPF browser keeps its ActiveX object private; "Silent" turns off its
                    // script error dialogs.
                    object ax = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(_browser);
                    // If the private field is not found, ax is null and the Silent step does
                    // nothing.
                    ax?.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, ax, new object[] { true });
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        #region IDocHostUIHandler

        int IDocHostUIHandler.ShowContextMenu(int dwID, IntPtr ppt, IntPtr pcmdtReserved, IntPtr pdispReserved)
        {
            // S_OK tells the browser the host showed the menu, so none is shown.
            return IsWebBrowserContextMenuEnabled ? S_FALSE : S_OK;
        }

        /// <summary>
        /// Only dwFlags is written; cbSize and the other fields keep the values the browser filled
        /// in.
        /// </summary>
        int IDocHostUIHandler.GetHostInfo(ref DOCHOSTUIINFO pInfo)
        {
            pInfo.dwFlags = (uint)Flags;
            return S_OK;
        }

        /// <summary>
        /// S_FALSE here and in TranslateAccelerator tells the browser that the host did not handle
        /// the call, so its default UI and key handling stay.
        /// </summary>
        int IDocHostUIHandler.ShowUI(int dwID, IntPtr pActiveObject, IntPtr pCommandTarget, IntPtr pFrame, IntPtr pDoc) { return S_FALSE; }
        int IDocHostUIHandler.HideUI() { return S_OK; }
        int IDocHostUIHandler.UpdateUI() { return S_OK; }
        int IDocHostUIHandler.EnableModeless(bool fEnable) { return S_OK; }
        int IDocHostUIHandler.OnDocWindowActivate(bool fActivate) { return S_OK; }
        int IDocHostUIHandler.OnFrameWindowActivate(bool fActivate) { return S_OK; }
        int IDocHostUIHandler.ResizeBorder(IntPtr prcBorder, IntPtr pUIWindow, bool fRameWindow) { return S_OK; }
        int IDocHostUIHandler.TranslateAccelerator(IntPtr lpMsg, IntPtr pguidCmdGroup, uint nCmdID) { return S_FALSE; }
        int IDocHostUIHandler.GetOptionKeyPath(IntPtr pchKey, uint dw) { return S_FALSE; }
        /// <summary>
        /// E_NOTIMPL means no drop target is supplied, and the out pointer is set to zero as COM
        /// requires.
        /// </summary>
        int IDocHostUIHandler.GetDropTarget(IntPtr pDropTarget, out IntPtr ppDropTarget) { ppDropTarget = IntPtr.Zero; return E_NOTIMPL; }
        int IDocHostUIHandler.GetExternal(out IntPtr ppDispatch) { ppDispatch = IntPtr.Zero; return S_FALSE; }
        int IDocHostUIHandler.TranslateUrl(uint dwTranslate, IntPtr pchURLIn, out IntPtr ppchURLOut) { ppchURLOut = IntPtr.Zero; return S_FALSE; }
        int IDocHostUIHandler.FilterDataObject(IntPtr pDO, out IntPtr ppDORet) { ppDORet = IntPtr.Zero; return S_FALSE; }

        #endregion
    }

    // The MSHTML declarations the handler uses.
    [StructLayout(LayoutKind.Sequential)]
    public struct DOCHOSTUIINFO
    {
        /// <summary>
        /// Fields follow the native structure's order and sizes in sequential layout; reordering
        /// them would shift the dwFlags the browser reads.
        /// </summary>
        public uint cbSize;
        public uint dwFlags;
        public uint dwDoubleClick;
        public IntPtr pchHostCss;
        public IntPtr pchHostNS;
    }

    [ComImport, Guid("bd3f23c0-d43e-11cf-893b-00aa00bdce1a")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDocHostUIHandler
    {
        /// <summary>
        /// The members must stay in the native vtable order, because COM calls by slot and not by
        /// name.
        /// </summary>
        [PreserveSig] int ShowContextMenu(int dwID, IntPtr ppt, IntPtr pcmdtReserved, IntPtr pdispReserved);
        [PreserveSig] int GetHostInfo(ref DOCHOSTUIINFO pInfo);
        [PreserveSig] int ShowUI(int dwID, IntPtr pActiveObject, IntPtr pCommandTarget, IntPtr pFrame, IntPtr pDoc);
        [PreserveSig] int HideUI();
        [PreserveSig] int UpdateUI();
        [PreserveSig] int EnableModeless(bool fEnable);
        [PreserveSig] int OnDocWindowActivate(bool fActivate);
        [PreserveSig] int OnFrameWindowActivate(bool fActivate);
        [PreserveSig] int ResizeBorder(IntPtr prcBorder, IntPtr pUIWindow, bool fRameWindow);
        [PreserveSig] int TranslateAccelerator(IntPtr lpMsg, IntPtr pguidCmdGroup, uint nCmdID);
        [PreserveSig] int GetOptionKeyPath(IntPtr pchKey, uint dw);
        [PreserveSig] int GetDropTarget(IntPtr pDropTarget, out IntPtr ppDropTarget);
        [PreserveSig] int GetExternal(out IntPtr ppDispatch);
        [PreserveSig] int TranslateUrl(uint dwTranslate, IntPtr pchURLIn, out IntPtr ppchURLOut);
        [PreserveSig] int FilterDataObject(IntPtr pDO, out IntPtr ppDORet);
    }

    [ComImport, Guid("3050f3f0-98b5-11cf-bb82-00aa00bdce0b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICustomDoc
    {
        /// <summary>
        /// Declared as void without PreserveSig, so a failing HRESULT surfaces as an exception,
        /// which Attach catches.
        /// </summary>
        void SetUIHandler(IDocHostUIHandler pUIHandler);
    }
}
