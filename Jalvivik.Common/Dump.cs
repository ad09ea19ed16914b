/*
 * Writes a full-memory minidump of the current process to path through dbghelp's
 * MiniDumpWriteDump. When dbghelp or its entry point can't be loaded, or the call returns false, a
 * text summary goes to the same path instead. Returns false, after logging, only when some other
 * exception escapes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalvivik.Common
{
    /// <summary>
    /// Dumps the running process: a minidump through dbghelp on Windows; elsewhere a text dump
    /// (process, threads, modules, the caller's stack) in the same file.
    /// </summary>
    public static class Dump
    {
        /// <summary>
        /// The MINIDUMP_TYPE flag that includes all accessible process memory.
        /// </summary>
        private const int MiniDumpWithFullMemory = 0x2;

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, int processId, IntPtr hFile, int dumpType,
            IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        public static bool MiniDumpToFile(string path)
        {
            try
            {
                Process self = Process.GetCurrentProcess();
                try
                {
                    // FileMode.Create truncates any earlier file, and FileShare.None keeps other
                    // openers out while the dump is written.
                    using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        if (MiniDumpWriteDump(self.Handle, self.Id, file.SafeFileHandle.DangerousGetHandle(), MiniDumpWithFullMemory,
                                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    // no dbghelp: text dump below
                }

                var text = new StringBuilder();
                text.AppendLine($"Process: {self.ProcessName} ({self.Id}), started {self.StartTime:o}, working set {self.WorkingSet64}");
                text.AppendLine($"Threads: {self.Threads.Count}");
                foreach (ProcessModule module in self.Modules)
                {
                    text.AppendLine($"Module: {module.FileName}");
                }

                // Environment.StackTrace covers only the calling thread; other threads are
                // counted, not traced.
                text.AppendLine("Stack:").AppendLine(Environment.StackTrace);
                // WriteAllText overwrites whatever a failed minidump call left in the file.
                File.WriteAllText(path, text.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                return false;
            }
        }
    }
}
