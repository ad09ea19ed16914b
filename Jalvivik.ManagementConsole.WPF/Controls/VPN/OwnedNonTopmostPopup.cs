/*
 * Keeps a WPF popup tied to its hosting window and out of the always-on-top layer. Once the base
 * class has opened the popup, OnOpened finds the hosting window and the popup's own native handle.
 * It then makes the popup an owned window of the host, and after that drops it out of the topmost
 * z-order band through the user32 imports. SetWindowLongPtrSafe picks the import that matches the
 * process bitness.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace Jalvivik.ManagementConsole.WPF.Controls.VPN
{
    public class OwnedNonTopmostPopup : Popup
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int X, int Y,
            int cx, int cy,
            uint uFlags);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(
            IntPtr hWnd,
            int nIndex,
            int dwNewLong);

        /// <summary>
        /// SetWindowLongPtr is exported only by 64-bit user32, so the 32-bit SetWindowLong is
        /// declared separately and SetWindowLongPtrSafe chooses between them.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(
            IntPtr hWnd,
            int nIndex,
            IntPtr dwNewLong);

        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        private const int GWL_HWNDPARENT = -8;
        /// <summary>
        /// These flags are combined in OnOpened so that SetWindowPos changes only the z-order band:
        /// the window is not moved, resized or activated, and the owner's place in the z-order is
        /// left alone.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_NOOWNERZORDER = 0x0200;

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            Window owner = Window.GetWindow(this);
            // Without a hosting window or content there is nothing to attach to, so the popup
            // keeps the window settings WPF gave it.
            if (owner == null || Child == null)
                return;

            IntPtr ownerHwnd = new WindowInteropHelper(owner).Handle;

            // The child's presentation source is the popup's own window, not the owner's, because
            // popup content is hosted in a separate HwndSource.
            var source = (HwndSource)PresentationSource.FromVisual(Child);
            if (source == null || source.Handle == IntPtr.Zero)
                return;

            IntPtr popupHwnd = source.Handle;

            // 1. Assign owner window
            SetWindowLongPtrSafe(popupHwnd, GWL_HWNDPARENT, ownerHwnd);

            // 2. Remove topmost band explicitly
            SetWindowPos(
                popupHwnd,
                HWND_NOTOPMOST,
                0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE |
                SWP_NOACTIVATE | SWP_NOOWNERZORDER);
        }

        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process; in a 32-bit process a handle fits in 32 bits, so
        /// ToInt32 loses nothing.
        /// </summary>
        private static void SetWindowLongPtrSafe(IntPtr hWnd, int nIndex, IntPtr newValue)
        {
            if (IntPtr.Size == 8)
                SetWindowLongPtr64(hWnd, nIndex, newValue);
            else
                SetWindowLong32(hWnd, nIndex, newValue.ToInt32());
        }
    }

}
