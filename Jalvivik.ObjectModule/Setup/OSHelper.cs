using System;

namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// Windows version checks of the setup's pre-requisites (Windows 7 = 6.1, Windows 8.1 = 6.3).
    /// Any other platform gives false.
    /// </summary>
    public static class OSHelper
    {
        public static bool IsWindows7OrGreater()
        {
            return _isWindowsVersionOrGreater(6, 1);
        }

        public static bool IsWindows81OrGreater()
        {
            return _isWindowsVersionOrGreater(6, 3);
        }

        private static bool _isWindowsVersionOrGreater(int major, int minor)
        {
            OperatingSystem os = Environment.OSVersion;
            // Version(6, 1) has no build part, so any 6.1 build such as 6.1.7601 compares as
            // greater or equal, while 6.0 fails.
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(major, minor);
        }
    }
}
