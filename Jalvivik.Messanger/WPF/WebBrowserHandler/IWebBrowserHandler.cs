/*
 * Declares the pieces a WPF web browser host works with: a flags enum of browser host UI options,
 * managed imports of two COM interfaces, a delegate for navigation completion, and the
 * IWebBrowserHandler contract with three events and three commands. The COM declarations use
 * PreserveSig, so failures come back as HRESULT integers instead of exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Jalvivik.Messanger.WPF.WebBrowserHandler
{
    /// <summary>
    /// Each member is a single bit meant to be combined with OR. The values skip from 0x00004000 to
    /// 0x00010000, so no member uses 0x00008000.
    /// </summary>
    [Flags]
    public enum HostUIFlags
    {
        DIALOG = 0x00000001, // This browser instance is showing a dialog box.
        DISABLE_HELP_MENU = 0x00000002, // Disable host help menu
        NO3DBORDER = 0x00000004, // No 3D border
        SCROLL_NO = 0x00000008, // Suppress scroll bar
        DISABLE_SCRIPT_INACTIVE = 0x00000010, // Disable processing of scripts
        OPENNEWWIN = 0x00000020,
        DISABLE_OFFSCREEN = 0x00000040,
        FLAT_SCROLLBAR = 0x00000080,
        DIV_BLOCKDEFAULT = 0x00000100,
        ACTIVATE_CLIENTHIT_ONLY = 0x00000200, // Activate when client HTMLWindow is activated only
        OVERRIDEBEHAVIORFACTORY = 0x00000400,
        CODEPAGELINKEDFONTS = 0x00000800,
        URL_ENCODING_DISABLE_UTF8 = 0x00001000,
        URL_ENCODING_ENABLE_UTF8 = 0x00002000,
        ENABLE_FORMS_AUTOCOMPLETE = 0x00004000,
        ENABLE_INPLACE_NAVIGATION = 0x00010000,
        IME_ENABLE_RECONVERSION = 0x00020000,
        THEME = 0x00040000,
        NOTHEME = 0x00080000,
        NOPICS = 0x00100000,
        NO3DOUTERBORDER = 0x00200000,
        DISABLE_EDIT_NS_FIXUP = 0x00400000, // Disable "www" and ".com" additions
        LOCAL_MACHINE_ACCESS_CHECK = 0x00800000, // Only allow access to explicit hosts
        DISABLE_UNTRUSTEDPROTOCOL = 0x01000000,
        HOST_NAVIGATES = 0x02000000,
        ENABLE_REDIRECT_NOTIFICATION = 0x04000000,
        USE_WINDOWLESS_SELECTCONTROL = 0x08000000,
        USE_WINDOWED_SELECTCONTROL = 0x10000000,
        ENABLE_ACTIVEX_INACTIVATE_MODE = 0x20000000,
        DPI_AWARE = 0x40000000
    }
    /// <summary>
    /// Within this namespace this name hides System.IServiceProvider, which the file also imports,
    /// so code here resolves to the COM interface unless the name is fully qualified.
    /// </summary>
    [ComImport, Guid("6d5140c1-7436-11ce-8034-00aa006009fa")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(false)]
    public interface IServiceProvider
    {
        /// <summary>
        /// Method order and signatures must match the COM vtable, since ComImport interfaces are
        /// called by slot. The out value is a raw interface pointer, not a managed object.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.I4)]
        int QueryService(
         ref Guid guidService,
         ref Guid riid,
         out IntPtr ppvObject);
    }

    [ComImport, Guid("79EAC9D0-BAF9-11CE-8C82-00AA004BA90B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(false)]
    public interface IAuthenticate
    {
        /// <summary>
        /// The window handle, username and password are passed by reference as raw pointers, so an
        /// implementation fills them with unmanaged values rather than managed strings.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.I4)]
        int Authenticate(
            ref IntPtr phwnd,
            ref IntPtr pszUsername,
            ref IntPtr pszPassword);
    }    public delegate void NavigationCompleteEventHandler(Uri uri, int requestedWidth, int requestedHeight);

    public interface IWebBrowserHandler
    {
        // Events to subscribe to
        event EventHandler NavigationFailed;

        event EventHandler RequestedClose;

        event NavigationCompleteEventHandler NavigationComplete;
        void ApplyProxySettings();
        void Navigate(string url, string additionalHeaders);
        void Resize(Int32 width, Int32 height);
    }
}
