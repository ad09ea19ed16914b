using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Jalvivik.Common.Net35
{
    /// <summary>
    /// Win32 calls of this assembly. Jalvivik.Common.Marshaling derives from this class and adds the
    /// suite's others.
    /// </summary>
    public class Marshaling
    {
        /// <summary>
        /// Each value is a MoveFileEx dwFlags bit, so the values may be combined with '|'.
        /// </summary>
        [Flags]
        public enum MoveFileFlags : uint
        {
            ReplaceExisting = 0x1,
            CopyAllowed = 0x2,
            DelayUntilReboot = 0x4,
            WriteThrough = 0x8
        }

        /// <summary>
        /// SetLastError keeps the Win32 error for Marshal.GetLastWin32Error after a false return,
        /// and CharSet.Unicode with the W entry point passes both paths as UTF-16.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "MoveFileExW")]
        private static extern bool _MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// False means either that the move failed or that kernel32 could not be loaded; the return
        /// value does not tell these apart.
        /// </summary>
        public static bool MoveFileEx(string existingFileName, string newFileName, MoveFileFlags flags)
        {
            try
            {
                return _MoveFileEx(existingFileName, newFileName, flags);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // No kernel32 (Mono off Windows): a delayed move cannot be scheduled.
                return false;
            }
        }

        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
