using System;
using System.IO;

namespace Jalvivik.Tests
{
    /// <summary>
    /// One data, install and queue folder for the whole test run, set before any product class reads them.
    /// Every test class calls TestEnv.Init() first.
    /// </summary>
    public static class TestEnv
    {
        /// <summary>
        /// The process id keeps concurrent test runs in separate folders.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "JalvivikTests." + System.Diagnostics.Process.GetCurrentProcess().Id);

        static TestEnv()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("JALVIVIK_InstallFolder", AppDomain.CurrentDomain.BaseDirectory);
            Environment.SetEnvironmentVariable("JALVIVIK_DataFolder", Path.Combine(Root, "ProgramData"));
            Environment.SetEnvironmentVariable("JALVIVIK_SMIPCFolder", Path.Combine(Root, "SMIPC"));
            // Makes Mono's file paths ignore case and accept backslashes.
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        }

        /// <summary>
        /// Empty on purpose: a call is enough to run the static constructor once.
        /// </summary>
        public static void Init() { }
    }
}
