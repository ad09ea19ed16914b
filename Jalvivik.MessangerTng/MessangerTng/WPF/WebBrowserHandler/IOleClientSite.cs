using System.Runtime.InteropServices;

namespace Jalvivik.MessangerTng.WPF.WebBrowserHandler
{
    /// <summary>
    /// The OLE client site a hosted browser control talks to (WinFormsBrowserHandler is one). The
    /// members stand in the native vtable order; the handler's forms of them are kept.
    /// </summary>
    [ComImport, Guid("00000118-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleClientSite
    {
        /// <summary>
        /// Calls go by vtable slot, so the order of these members must not change and none may be
        /// removed.
        /// </summary>
        void SaveObject();
        void GetMoniker(uint dwAssign, uint dwWhichMoniker, object ppmk);
        void GetContainer(object ppContainer);
        void ShowObject();
        void OnShowWindow(bool fShow);
        void RequestNewObjectLayout();
    }

    /// <summary>
    /// The browser control's OLE object, through which a client site is set; only its first
    /// vtable member is declared.
    /// </summary>
    [ComImport, Guid("00000112-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleObject
    {
        /// <summary>
        /// Calls go by slot, so only members up to the last one called need declaring.
        /// </summary>
        void SetClientSite(IOleClientSite pClientSite);
    }
}
