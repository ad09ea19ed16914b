using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Jalvivik.ManagementConsole.WPF.Controls.ScamProtection
{
    /// <summary>
    /// Preview pictures for the scam scan input: image files are decoded at the requested width;
    /// any other file, or a bare extension, shows the icon the shell associates with its type.
    /// </summary>
    public static class FileThumbnailHelper
    {
        /// <summary>
        /// These are matched against the lower-cased extension, so entries must stay lower case and
        /// keep the leading dot.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".ico" };

        private const uint SHGFI_ICON = 0x100;
        /// <summary>
        /// Large is the zero value, so a large icon is requested by leaving SHGFI_SMALLICON out.
        /// </summary>
        private const uint SHGFI_LARGEICON = 0x0;
        private const uint SHGFI_SMALLICON = 0x1;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// Field order and the fixed string sizes must match the native SHFILEINFO, because
        /// Marshal.SizeOf of this struct is passed as the buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// An image file decoded to 'size' pixels wide, else the file type's large icon.
        /// </summary>
        public static BitmapSource GetFileThumbnail(string path, int size)
        {
            // A path with no extension gives an empty string and falls through to the icon. A null
            // path throws here.
            if (ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.DecodePixelWidth = size;
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }

            // Without SHGFI_USEFILEATTRIBUTES the shell reads the real file, so this branch needs
            // an existing path.
            return GetIcon(path, true, false);
        }

        /// <summary>
        /// The icon of a file type given by its extension ("txt" or ".txt"); no file is needed.
        /// </summary>
        public static BitmapSource GetFileTypeIcon(string extension, bool large)
        {
            // "txt" becomes "file.txt". That name is never opened, because typeOnly adds
            // SHGFI_USEFILEATTRIBUTES.
            return GetIcon("file" + (extension.StartsWith(".") ? extension : "." + extension), large, true);
        }

        private static BitmapSource GetIcon(string path, bool large, bool typeOnly)
        {
            var info = new SHFILEINFO();
            uint flags = SHGFI_ICON | (large ? SHGFI_LARGEICON : SHGFI_SMALLICON) | (typeOnly ? SHGFI_USEFILEATTRIBUTES : 0);
            SHGetFileInfo(path, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info), flags);
            if (info.hIcon == IntPtr.Zero)
                return null;

            try
            {
                var icon = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                icon.Freeze();
                return icon;
            }
            finally
            {
                // The handle belongs to this code and is destroyed even when the conversion
                // throws.
                DestroyIcon(info.hIcon);
            }
        }
    }
}
