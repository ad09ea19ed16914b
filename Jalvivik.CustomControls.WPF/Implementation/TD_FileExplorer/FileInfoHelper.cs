/*
 * Fetches Windows shell icons as WPF ImageSource objects through P/Invoke. Fixed icons come by
 * index from system DLLs via ExtractIconEx, and per-file icons come from SHGetFileInfo, either
 * directly or through the system image list. Every path ends in GetImage(IntPtr), which builds a
 * bitmap from the native icon handle, after which the caller destroys that handle. The per-file
 * methods share one static cache and ask ShortcutHelper whether a path is a shell link before
 * choosing the folder icon or a cache key. GetFileType reads the shell's type name instead of an
 * icon.
 */
namespace Jalvivik.CustomControls.WPF.Implementation.TD_FileExplorer {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    internal static class FileInfoHelper {
        /// <summary>
        /// The folder image is stored under "!!!". The full path is the key for .exe, .ico,
        /// extensionless files and shortcuts, and the lower-case extension is the key for every
        /// other file, so all files of one type reuse one image. Entries are never removed, and the
        /// key does not record whether the image is small or large.
        /// </summary>
        private static readonly IDictionary<string, ImageSource> _Cache =
                        new Dictionary<string, ImageSource>();

        /// <summary>
        /// This is a managed mirror of the native SHFILEINFO. Field order and the fixed string
        /// sizes 260 and 80 must match it, because Marshal.SizeOf of this struct is passed as the
        /// buffer size and the shell writes into it.
        /// </summary>
        internal struct SHFILEINFO {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        internal class Win32 {
            public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
            public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
            public const uint SHGFI_TYPENAME = 0x000000400;
            /// <summary>
            /// With this flag the shell works from the path text and the attributes passed in,
            /// without reading the file, so the path need not exist.
            /// </summary>
            public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;

            [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo")]
            internal static extern IntPtr SHGetFileInfo(
                string pszPath,
                uint dwFileAttributes,
                ref SHFILEINFO psfi,
                uint cbSizeFileInfo,
                uint uFlags);

            internal const uint SHGFI_SYSICONINDEX = 0x4000;
            internal const int ILD_TRANSPARENT = 1;
            internal const uint SHGFI_ICON = 0x000000100;    // get icon
            internal const uint SHGFI_LARGEICON = 0x000000000;    // get large icon
            internal const uint SHGFI_SMALLICON = 0x000000001;    // get small icon

            [DllImport("shell32.dll", EntryPoint = "ExtractIconEx", CharSet = CharSet.Auto)]
            internal static extern int ExtractIconEx(
                string stExeFileName,
                int nIconIndex,
                ref IntPtr phiconLarge,
                ref IntPtr phiconSmall,
                int nIcons);

            [DllImport("comctl32.dll", SetLastError = true)]
            internal static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, int flags);

            [DllImport("user32.dll")]
            internal static extern bool DestroyIcon(IntPtr hIcon);

            [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
            internal static extern int SHGetKnownFolderPath(
                [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
                uint dwFlags,
                IntPtr hToken,
                out string pszPath);
        }

        /// <summary>
        /// These wrappers pass a DLL and an icon index to GetImage(string, int, bool), and only the
        /// folder image is cached.
        /// </summary>
        internal static ImageSource GetComputerImage(bool large) {
            return GetImage("shell32.dll", 15, large);
        }
        internal static ImageSource GetFavoritesImage(bool large) {
            return GetImage("shell32.dll", 43, large);
        }
        internal static ImageSource GetFolderImage(bool large) {
            // The folder entry is stored under "!!!" whatever size was asked for, so the first
            // call fixes the size. After GetFolderImage(true), a later GetFolderImage(false)
            // returns the large image.
            if(_Cache.ContainsKey("!!!")) return _Cache["!!!"];
            var source = GetImage("shell32.dll", 4, large);
            _Cache.Add("!!!", source);
            return source;
        }
        internal static ImageSource GetNetworkNeighborhoodImage(bool large) {
            return GetImage("shell32.dll", 17, large);
        }
        internal static ImageSource GetWarningImage(bool large) {
            return GetImage("user32.dll", 1, large);
        }
        internal static ImageSource GetQuestionImage(bool large) {
            return GetImage("user32.dll", 2, large);
        }
        internal static ImageSource GetErrorImage(bool large) {
            return GetImage("user32.dll", 3, large);
        }
        internal static ImageSource GetInformationImage(bool large) {
            return GetImage("user32.dll", 4, large);
        }
        internal static ImageSource GetLibrariesImage(bool large) {
            return GetImage("imageres.dll", 202, large);
        }
        private static ImageSource GetImage(string file, int index, bool large) {
            var smallIconPtr = IntPtr.Zero;
            var largeIconPtr = IntPtr.Zero;
            // Asking for one icon fills both the large and the small handle for that index. Both
            // are destroyed once the requested one has been turned into an image.
            Win32.ExtractIconEx(file, index, ref largeIconPtr, ref smallIconPtr, 1);
            ImageSource image;
            if(large)
                image = GetImage(largeIconPtr);
            else
                image = GetImage(smallIconPtr);
            Win32.DestroyIcon(largeIconPtr);
            Win32.DestroyIcon(smallIconPtr);
            return image;
        }

        internal static ImageSource GetSmallImage(string filename, bool useCache, bool bForceDirectory = false)
        {
            try
            {

                var attribs = FileAttributes.Normal;
                // The extension is lower-cased, so "a.TXT" and "b.txt" share the ".txt" key, and a
                // name without an extension gives an empty string. Any exception in this method,
                // including a missing file in GetAttributes, ends in the catch and yields null.
                var ext = Path.GetExtension(filename).ToLower();
                if (useCache)
                {
                    if (_Cache.ContainsKey(filename))
                        return _Cache[filename];
                    if (_Cache.ContainsKey(ext))
                        return _Cache[ext];

                    // Attributes are read only on the cached path. Without useCache, attribs stays
                    // Normal and the directory check is skipped.
                    attribs = File.GetAttributes(filename);
                    // With bForceDirectory true, a directory gets the folder icon without the COM
                    // lookup in IsShortcut.
                    if ((attribs & FileAttributes.Directory) == FileAttributes.Directory && (bForceDirectory || !ShortcutHelper.IsShortcut(filename)))
                    {
                        if (_Cache.ContainsKey("!!!")) return _Cache["!!!"];
                        var folderImage = GetFolderImage(false);
                        folderImage.Freeze();
                        // This uses the indexer rather than Add because GetFolderImage has already
                        // stored this key, and Add would throw on the duplicate.
                        _Cache["!!!"] = folderImage;
                        return folderImage;
                    }
                }

                var shinfoSmall = new SHFILEINFO();
                IntPtr hImgSmall; //the handle to the system image list
                // For these font extensions, the attributes (the real ones, or Normal without the
                // cache) go with SHGFI_USEFILEATTRIBUTES so the shell does not open the file.
                // Other files are passed without that flag.
                if (ext == ".ttf" || ext == ".otf" || ext == ".ttc" || ext == ".fon" || ext == ".compositefont")
                    //fix for previewing fonts
                    hImgSmall = Win32.SHGetFileInfo(
                        filename,
                        (uint)attribs,
                        ref shinfoSmall,
                        (uint)Marshal.SizeOf(shinfoSmall),
                        Win32.SHGFI_SMALLICON | Win32.SHGFI_ICON | Win32.SHGFI_USEFILEATTRIBUTES
                    );
                else
                    hImgSmall = Win32.SHGetFileInfo(
                        filename,
                        (uint)attribs,
                        ref shinfoSmall,
                        (uint)Marshal.SizeOf(shinfoSmall),
                        Win32.SHGFI_SMALLICON | Win32.SHGFI_ICON
                    );
                // The icon comes back in shinfoSmall.hIcon, and the call's return value is not
                // used. Freeze fails on a null image, which the catch turns into a null result
                // with nothing cached.
                var result = GetImage(shinfoSmall.hIcon);
                result.Freeze();
                Win32.DestroyIcon(shinfoSmall.hIcon);
                if (useCache)
                {
                    // For example, "C:\tools\app.exe" is cached under its full path so each such
                    // file keeps its own image. "C:\docs\a.txt" is stored under ".txt" and served
                    // for every later .txt file.
                    if (ext == ".exe" || ext == ".ico" || ext == string.Empty || ShortcutHelper.IsShortcut(filename))
                        _Cache.Add(filename, result);
                    else
                        _Cache.Add(ext, result);
                }
                return result;
            }
            catch
            {
                return null;
            }
        }

        internal static ImageSource GetLargeImage(string filename, bool useCache)
        {
            // Unlike GetSmallImage, this method has no try block, so a missing path makes
            // File.GetAttributes throw to the caller.
            var ext = Path.GetExtension(filename).ToLower();
            if (useCache)
            {
                if (_Cache.ContainsKey(filename))
                    return _Cache[filename];
                if (_Cache.ContainsKey(ext))
                    return _Cache[ext];

                var attribsC = File.GetAttributes(filename);
                if ((attribsC & FileAttributes.Directory) == FileAttributes.Directory && !ShortcutHelper.IsShortcut(filename))
                {
                    if (_Cache.ContainsKey("!!!")) return _Cache["!!!"];
                    // The folder branch asks for the small folder image and shares the "!!!" entry
                    // with GetSmallImage.
                    var result = GetFolderImage(false);
                    _Cache["!!!"] = result;
                    return result;
                }
            }
            var shinfo = new SHFILEINFO();
            // Passing Normal attributes with SHGFI_USEFILEATTRIBUTES means the icon is chosen from
            // the name alone, even when the cache path found the real attributes. The result is
            // not frozen.
            var hImg = Win32.SHGetFileInfo(
                filename,
                Win32.FILE_ATTRIBUTE_NORMAL,
                ref shinfo,
                (uint)Marshal.SizeOf(shinfo),
                Win32.SHGFI_ICON | Win32.SHGFI_LARGEICON | Win32.SHGFI_USEFILEATTRIBUTES
            ); //get large icon
            var resultOut = GetImage(shinfo.hIcon);
            Win32.DestroyIcon(shinfo.hIcon);
            if (useCache)
            {
                if (ext == ".exe" || ext == ".ico" || ext == string.Empty || ShortcutHelper.IsShortcut(filename))
                    _Cache.Add(filename, resultOut);
                else
                    _Cache.Add(ext, resultOut);
            }
            return resultOut;
        }

        /// <summary>
        /// Any exception while building the bitmap gives null, so callers can get null back when
        /// the handle holds no usable icon.
        /// </summary>
        private static ImageSource GetImage(IntPtr hIcon) {
            try {
                return Imaging.CreateBitmapSourceFromHIcon(
                    System.Drawing.Icon.FromHandle(hIcon).Handle,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()
                );
            }
            catch {
                return null;
            }
        }

        internal static ImageSource GetImage(string filename, bool useCache) {
            var ext = Path.GetExtension(filename).ToLower();
            if(useCache) {
                if(_Cache.ContainsKey(filename))
                    return _Cache[filename];
                if(_Cache.ContainsKey(ext))
                    return _Cache[ext];

                var attribsC = File.GetAttributes(filename);
                if((attribsC & FileAttributes.Directory) == FileAttributes.Directory && !ShortcutHelper.IsShortcut(filename)) {
                    if(_Cache.ContainsKey("!!!")) return _Cache["!!!"];
                    var result = GetFolderImage(false);
                    _Cache["!!!"] = result;
                    return result;
                }
            }
            var shinfo = new SHFILEINFO();

            // These flags ask for the system image list handle and an index, rather than an icon
            // handle. ImageList_GetIcon then draws entry shinfo.iIcon into a new icon with a
            // transparent background.
            const uint flags = Win32.SHGFI_SYSICONINDEX | Win32.SHGFI_USEFILEATTRIBUTES | Win32.SHGFI_SMALLICON;
            var hList = Win32.SHGetFileInfo(
                filename,
                Win32.FILE_ATTRIBUTE_NORMAL,
                ref shinfo,
                (uint)Marshal.SizeOf(shinfo),
                flags); //get image list index, not bitmap handle
            var hIcon = Win32.ImageList_GetIcon(hList, shinfo.iIcon, Win32.ILD_TRANSPARENT);

            var resultOut = GetImage(hIcon);
            Win32.DestroyIcon(hIcon);
            Win32.DestroyIcon(hList);
            if(useCache) {
                if(ext == ".exe" || ext == ".ico" || ext == string.Empty || ShortcutHelper.IsShortcut(filename))
                    _Cache.Add(filename, resultOut);
                else
                    _Cache.Add(ext, resultOut);
            }
            return resultOut;
        }

        /// <summary>
        /// Returns the shell's type name for the file, such as the text in Explorer's Type column.
        /// With Normal attributes and SHGFI_USEFILEATTRIBUTES it depends only on the name, and the
        /// call's result is not checked.
        /// </summary>
        internal static string GetFileType(string filename) {
            var shinfo = new SHFILEINFO();
            Win32.SHGetFileInfo(
                filename,
                Win32.FILE_ATTRIBUTE_NORMAL,
                ref shinfo,
                (uint)Marshal.SizeOf(shinfo),
                Win32.SHGFI_TYPENAME | Win32.SHGFI_USEFILEATTRIBUTES
            );
            return shinfo.szTypeName;
        }
    }
}
