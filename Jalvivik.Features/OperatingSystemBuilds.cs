using System;
using Jalvivik.Common;

namespace Jalvivik.Features
{
    /// <summary>
    /// Windows build checks read from the registry, because Environment.OSVersion reports an older
    /// version to processes without a compatibility manifest.
    /// </summary>
    public static class OperatingSystemBuilds
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const int Build24H2 = 26100;

        /// <summary>True on Windows 11 24H2 (build 26100) and later; false off Windows or when the build cannot be read.</summary>
        public static bool Is24H2OrHigher()
        {
            try
            {
                // The registry key exists only on the Windows NT platform.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return false;

                int build;
                // A missing or non-numeric value fails to parse and yields false. For example,
                // 22631 gives false, while 26100 and 26120 give true.
                return int.TryParse(RegHelper.GetValue(CurrentVersionKey, "CurrentBuildNumber", string.Empty), out build) && build >= Build24H2;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("OperatingSystemBuilds Is24H2OrHigher Error - " + ex.Message);
            }

            return false;
        }
    }
}
