/*
 * Turns a file-system path bound from the UI into an icon image for display. Convert casts the
 * bound value to string and passes it to GetLogoImageSource. That method asks the Windows shell
 * for the file's large icon, copies it into a frozen WPF bitmap and releases the native icon
 * handle. A null path or a failure along the way yields the default image from the assets folder
 * instead. The nested Win32 class and SHFILEINFO struct hold the interop used for the lookup, and
 * conversion back is not supported.
 */
using System;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.Windows.Interop;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalvivik.ManagementConsole.WPF.Converters
{
    public class AppPathToIconConverter : IValueConverter
    {
        /// <summary>
        /// Computed once, when the type is first used, from the assets folder; each fallback path
        /// loads this file.
        /// </summary>
        public static string DEFAULT_LOGO_PATH = Path.Combine(Common.Directories.GetAssetsFolder(), "file-default.png");

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        internal static extern int ExtractIconEx(string stExeFileName, int nIconIndex,
        ref IntPtr phiconLarge, ref IntPtr phiconSmall, int nIcons);

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cast sits outside the helper's try, so a non-string value throws
            // InvalidCastException, while null passes through as a null string.
            return GetLogoImageSource((string)value);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way converter: a binding that pushes a value back gets NotSupportedException.
            throw new NotSupportedException();
        }
       
        
        private ImageSource GetLogoImageSource(string path)
        {
            ImageSource img = null;

            try
            {
                var localPath = path;
                // A null path goes straight to the default image without any shell call.
                if (localPath == null) return BitmapFrame.Create(new Uri(DEFAULT_LOGO_PATH));

                // get LARGE icon from file
                if (img == null)
                {
                    try
                    {

                        IntPtr hImgLarge = IntPtr.Zero;

                        SHFILEINFO shinfo = new SHFILEINFO();
                        var ext = "";
                        try
                        {
                            // Lower-casing makes the font check case-insensitive, e.g. "Arial.TTF"
                            // gives ".ttf"; if extraction throws, ext stays empty and the file
                            // takes the non-font branch.
                            ext = Path.GetExtension(localPath).ToLower();
                        }
                        catch { }
                        // Attributes stay zero when the path is missing or cannot be read.
                        FileAttributes fileAttributes = 0;
                        try
                        {
                            fileAttributes = File.GetAttributes(localPath);
                        }
                        catch { }
                        // For font files, SHGFI_USEFILEATTRIBUTES makes the shell derive the icon
                        // from the name and the supplied attributes instead of opening the file
                        // itself.
                        if (ext == ".ttf" || ext == ".otf" || ext == ".ttc" || ext == ".fon" || ext == ".compositefont")
                        {
                            hImgLarge = Win32.SHGetFileInfo(localPath,
                                                (uint)fileAttributes,
                                                ref shinfo,
                                                (uint)Marshal.SizeOf(shinfo),
                                                Win32.SHGFI_USEFILEATTRIBUTES | Win32.SHGFI_ICON | Win32.SHGFI_LARGEICON);
                        }
                        else
                        {
                            hImgLarge = Win32.SHGetFileInfo(localPath,
                                (uint)fileAttributes,
                                ref shinfo,
                                (uint)Marshal.SizeOf(shinfo),
                                Win32.SHGFI_ICON | Win32.SHGFI_LARGEICON);
                        }
                        // Copies the icon the shell placed in shinfo.hIcon into a WPF bitmap. A
                        // failure here or earlier in this block leaves img null, so the default
                        // image is used below.
                        img = Imaging.CreateBitmapSourceFromHIcon(
                              System.Drawing.Icon.FromHandle(shinfo.hIcon).Handle,
                              System.Windows.Int32Rect.Empty,
                              System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                        img.Freeze();
                        // The bitmap is an independent copy, so the native icon can be destroyed
                        // once the copy is frozen.
                        Win32.DestroyIcon(shinfo.hIcon);
                    }
                    catch
                    {
                    }
                }

                // default icon
                if (img == null) img = BitmapFrame.Create(new Uri(DEFAULT_LOGO_PATH));
            }
            catch
            {
                // The outer catch covers failures outside the icon lookup block.
                img = BitmapFrame.Create(new Uri(DEFAULT_LOGO_PATH));
            }

            // Freezing makes the image immutable and usable from threads other than the one that
            // created it.
            img.Freeze();

            return img;
        }

        private static string GetFilePathIfExists(string path)
        {
            string filePath = null;

            try
            {
                filePath = new Uri(path).LocalPath;
            }
            catch
            { }

            if (filePath == null
                || (!File.Exists(filePath)
                && !Directory.Exists(filePath)))
                filePath = null;

            return filePath;
        }

        /// <summary>
        /// P/Invoke declarations and flag constants for the shell, common-controls and user32
        /// calls; the SHGFI_ flags are combined with bitwise OR into the uFlags argument.
        /// </summary>
        internal class Win32
        {
            public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
            public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

            [DllImport("shell32.dll")]
            internal static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

            public const uint SHGFI_TYPENAME = 0x000000400;
            public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;

            [DllImport("shell32.dll", CharSet = CharSet.Auto)]
            internal static extern int ExtractIconEx(string stExeFileName, int nIconIndex,
                ref IntPtr phiconLarge, ref IntPtr phiconSmall, int nIcons);

            [DllImport("comctl32.dll", SetLastError = true)]
            internal static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, int flags);
            internal const uint SHGFI_SYSICONINDEX = 0x4000;
            internal const int ILD_TRANSPARENT = 1;

            internal const uint SHGFI_ICON = 0x000000100;
            internal const uint SHGFI_LARGEICON = 0x000000000;
            internal const uint SHGFI_SMALLICON = 0x000000001;

            [DllImport("user32.dll")]
            internal static extern bool DestroyIcon(IntPtr hIcon);

            [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
            internal static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);
        }
        /// <summary>
        /// Managed layout of the shell's SHFILEINFO output structure; the fixed-size string fields
        /// let Marshal.SizeOf return the size passed as cbSizeFileInfo.
        /// </summary>
        internal struct SHFILEINFO
        {
            /// <summary>
            /// Icon handle filled by SHGetFileInfo when SHGFI_ICON is requested; the caller owns it
            /// and releases it with DestroyIcon.
            /// </summary>
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };
    }
}
