/*
 * Tells whether a path is, or lies under, the Recycle Bin by asking the Windows shell for the
 * item's class ID. isFolderRecycleBin turns a path into an item ID list and binds to its parent
 * IShellFolder. It then reads the SHDESCRIPTIONID for the last item and compares its clsid with
 * the Recycle Bin CLSID. isFolderContainsRecycleBin repeats that test for the path and each of its
 * ancestors. Both methods log their steps and turn any exception into false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Jalvivik.Common {
    public class RecycleBin {
        #region Interop
        [Flags()]
        private enum SHGDFIL : int {
            SHGDFIL_FINDDATA = 0x1,
            SHGDFIL_NETRESOURCE = 0x2,
            /// <summary>
            /// Value 3 asks SHGetDataFromIDList to fill an SHDESCRIPTIONID rather than find or
            /// network data.
            /// </summary>
            SHGDFIL_DESCRIPTIONID = 0x3
        }

        [DllImport("shell32.dll", EntryPoint = "SHParseDisplayName", ExactSpelling = true)]
        private static extern void SHParseDisplayName([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr bindingContext, out IntPtr pidl, uint sfgaoIn, out uint psfgaoOut);

        [DllImport("shell32.dll")]
        private static extern int SHBindToParent(IntPtr lpifq, [In()] ref Guid riid, out IntPtr ppv, out IntPtr pidlLast);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHGetDataFromIDList(IntPtr psf, IntPtr pidl, SHGDFIL nFormat, out SHDESCRIPTIONID pv, int cb);

        /// <summary>
        /// Field order and types follow the shell's SHDESCRIPTIONID, a DWORD followed by a CLSID,
        /// because the shell writes straight into this memory. Its marshalled size is passed as cb.
        /// </summary>
        private struct SHDESCRIPTIONID {
            public UInt32 dwDescriptionId;
            public Guid clsid;
        }

        private static Guid IID_IShellFolder = new Guid("{000214E6-0000-0000-C000-000000000046}");
        private static Guid CLSID_RecycleBin = new Guid("{645FF040-5081-101B-9F08-00AA002F954E}");
        #endregion

        #region Public methods
        public static bool isFolderRecycleBin(string folder) {
            bool isrb = false;
            try {
                int hr = 0;
                IntPtr pidlFQ;
                IntPtr pidl;
                uint sfgao;

                SHParseDisplayName(folder, IntPtr.Zero, out pidlFQ, 0, out sfgao);
                Logger.Instance.Trace("SHParseDisplayName for folder " + folder);

                if (pidlFQ != IntPtr.Zero) {
                    IntPtr psf = IntPtr.Zero;
                    // Yields the parent folder's IShellFolder and pidl, the last item's ID
                    // relative to that parent. SHGetDataFromIDList needs the two as a pair.
                    hr = SHBindToParent(pidlFQ, ref RecycleBin.IID_IShellFolder, out psf, out pidl);
                    Logger.Instance.Trace("SHBindToParent for folder " + folder + " returned:" + hr.ToString());

                    // HRESULTs of zero or above mean success, matching the SUCCEEDED test.
                    if (hr >= 0) {
                        SHDESCRIPTIONID pv;
                        hr = SHGetDataFromIDList(psf, pidl, SHGDFIL.SHGDFIL_DESCRIPTIONID, out pv, Marshal.SizeOf(typeof(SHDESCRIPTIONID)));
                        Logger.Instance.Trace("SHGetDataFromIDList for folder " + folder + " returned:" + hr.ToString());

                        if (hr >= 0) {
                            Logger.Instance.Trace("SHGetDataFromIDList for folder " + folder + ". pv.clsid:" + pv.clsid.ToString());

                            if (pv.clsid == RecycleBin.CLSID_RecycleBin) {
                                isrb = true;
                            }

                            Logger.Instance.Trace("SHGetDataFromIDList for folder " + folder + ((isrb) ? " is RecycleBin." : " is not RecycleBin"));
                        }
                    }
                }
            }
            catch (Exception ex) {
                Logger.Instance.Error("Exception - ", ex, false);
                isrb = false;
            }

            return isrb;
        }

        /// <summary>
        /// Walks from folder up to the root and stops at the first match. For C:\a\b it tests
        /// C:\a\b, then C:\a, then C:\, whose Parent is null. FullName resolves a relative path
        /// against the current directory.
        /// </summary>
        public static bool isFolderContainsRecycleBin(string folder) {
            bool isrb = false;

            try {
                if (string.IsNullOrEmpty(folder)) {
                    // Null or empty input is thrown here and caught below, so the method logs it
                    // and returns false.
                    throw new ArgumentNullException("isFolderContainsRecycleBin - folder cannot be null or empty.");
                }

                DirectoryInfo d = new DirectoryInfo(folder);
                isrb = isFolderRecycleBin(d.FullName);

                while (!isrb && d.Parent != null) {
                    isrb = isFolderRecycleBin(d.Parent.FullName);
                    d = d.Parent;
                }
            }
            catch (Exception ex) {
                Logger.Instance.Error("Exception - ", ex, false);
                isrb = false;
            }

            Logger.Instance.Trace("isFolderContainsRecycleBin for folder " + folder + ((isrb) ? " Contains RecycleBin." : " Does not Contain RecycleBin."));
            return isrb;
        }

        #endregion
    }
}
