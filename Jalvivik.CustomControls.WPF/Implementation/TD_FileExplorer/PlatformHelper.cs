/*
 * Reports whether the process runs on Windows NT version 6.1, which is Windows 7, or later.
 */
namespace Jalvivik.CustomControls.WPF.Implementation.TD_FileExplorer {
    using System;

    internal static class PlatformHelper {
        internal static bool IsMinWin7 {
            get {
                if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
                    var win7version = new Version(6, 1);
                    // Any later version, such as 6.2 or 10.0, also compares as at least 6.1.
                    if(Environment.OSVersion.Version.CompareTo(win7version) >= 0)
                        return true;
                }
                return false;
            }
        }
    }

}
