using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Jalvivik.Common.Net35;

namespace Jalvivik.Common
{
    /// <summary>
    /// Starting processes and finding them by name and session, over System.Diagnostics.Process.
    /// Where no separate user session can be entered (Mono off Windows), "as the logged user" and
    /// "privileged" start the process in the caller's own session.
    /// A wait of 0 returns right after the start, -1 waits for the exit; the exit code is given
    /// only when the process was waited for.
    /// </summary>
    public class ProcessHelper
    {
        public static bool ExecuteProcess(string path, string args, int timeout = 0, ProcessWindowStyle windowStyle = ProcessWindowStyle.Hidden)
        {
            return Exports.ExecuteProcess(path, args, timeout, windowStyle);
        }

        public static bool ExecuteProcess(string path, string args, out int exitCode, int timeout = -1, ProcessWindowStyle windowStyle = ProcessWindowStyle.Hidden)
        {
            return Exports.ExecuteProcess(path, args, out exitCode, timeout, windowStyle);
        }

        /// <summary>Runs the process to its end (or timeout) and gives its exit code and console output.</summary>
        public static bool ExecuteProcess(string path, string args, out int exitCode, out string output, int timeout = -1)
        {
            List<string> lines;
            bool exited = ExecuteProcess(path, args, out exitCode, out lines, timeout);
            // Lines from stdout and stderr are joined in arrival order; no output gives an empty
            // string.
            output = string.Join(Environment.NewLine, lines);
            return exited;
        }

        /// <summary>Runs the process to its end (or timeout) and gives its exit code and console output lines.</summary>
        public static bool ExecuteProcess(string path, string args, out int exitCode, out List<string> output, int timeout = -1)
        {
            // Stays -1 unless the process exited within the wait.
            exitCode = -1;
            var lines = new List<string>();
            output = lines;
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(path, args ?? string.Empty)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    // Output and error events arrive on different threads, hence the lock on the
                    // shared list.
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // A negative timeout waits up to int.MaxValue ms, about 24.8 days. 0 only
                    // checks whether the process has already exited.
                    bool exited = process.WaitForExit(timeout < 0 ? int.MaxValue : timeout);
                    if (exited)
                    {
                        // After a timed wait succeeds, this parameterless wait also lets the
                        // redirected readers finish, so lines holds all the output.
                        process.WaitForExit();
                        exitCode = process.ExitCode;
                    }

                    // On timeout this is false and the process keeps running; disposing the
                    // Process object does not end it.
                    return exited;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"ExecuteProcess Error - App: '{path ?? "Null"}', Args: '{args ?? "Null"}', Error: {ex.Message}");
                return false;
            }
        }

        public static bool ExecuteAsLoggedUser(string path, string args, int timeout, out int exitCode, bool withWindow = false,
            int waitForUserLogonSec = 0, CancellationToken cancellationToken = default(CancellationToken), int explorerPid = -1)
        {
            return Start(path, args, timeout, out exitCode, withWindow);
        }

        public static bool ExecuteAsLoggedUserEx(string path, string args, int timeout, out int exitCode, bool withWindow = false,
            int waitForUserLogonSec = 0, int explorerPid = -1, bool fireAndForget = false, bool inheritExecutionLevel = false)
        {
            // fireAndForget uses a wait of 0, so the call returns right after the start and no
            // exit code is waited for.
            return Start(path, args, fireAndForget ? 0 : timeout, out exitCode, withWindow);
        }

        /// <summary>Runs a command line (the program, quoted when it has spaces, then its arguments).</summary>
        public static bool ExecutePrivilegedProcess(string commandLine, int timeout, out int exitCode, bool withWindow = false, int timeoutSec = 0)
        {
            string path, args;
            SplitCommandLine(commandLine, out path, out args);
            return Start(path, args, timeout, out exitCode, withWindow);
        }

        public static bool ExecutePrivilegedProcessEx(string path, string args, int timeout, out int exitCode, bool withWindow = false, int timeoutSec = 0)
        {
            return Start(path, args, timeout, out exitCode, withWindow);
        }

        public static bool ShellExecute(string path, string args, string verb)
        {
            try
            {
                // Verb takes effect only with UseShellExecute; an empty verb runs the default
                // action.
                Process.Start(new ProcessStartInfo(path, args ?? string.Empty) { UseShellExecute = true, Verb = verb ?? string.Empty });
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"ShellExecute Error - App: '{path ?? "Null"}', Args: '{args ?? "Null"}', Error: {ex.Message}");
                return false;
            }
        }

        private static bool Start(string path, string args, int timeout, out int exitCode, bool withWindow)
        {
            return Exports.ExecuteProcess(path, args, out exitCode, timeout, withWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden);
        }

        private static void SplitCommandLine(string commandLine, out string path, out string args)
        {
            string line = (commandLine ?? string.Empty).Trim();
            int end;
            // A quoted program ends at the next quote, e.g. "C:\Program Files\a.exe" -x gives
            // C:\Program Files\a.exe and -x. Without a closing quote, the whole line with its
            // quotes trimmed is the program.
            if (line.StartsWith("\""))
            {
                end = line.IndexOf('"', 1);
                path = end < 0 ? line.Trim('"') : line.Substring(1, end - 1);
                args = end < 0 ? string.Empty : line.Substring(end + 1).Trim();
                return;
            }

            // An unquoted path may hold spaces: it ends after ".exe" when there is one.
            end = line.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // E.g. C:\Program Files\a.exe -x splits after ".exe"; with no ".exe", tool -x splits
            // at the first space. A line ending in ".exe", or with neither ".exe" nor a space, is
            // all program.
            end = end >= 0 ? end + 4 : line.IndexOf(' ');
            path = end < 0 || end >= line.Length ? line : line.Substring(0, end);
            args = end < 0 || end >= line.Length ? string.Empty : line.Substring(end).Trim();
        }

        /// <summary>
        /// The processes of a program, named with or without ".exe" (only that extension is
        /// dropped: "Jalvivik.ManagementConsole" stays whole), or by its path. Off Windows a program
        /// run under Mono is named after the runtime, so there it is found by the exe on its command line.
        /// </summary>
        private static Process[] ByName(string appName)
        {
            string name = Path.GetFileName(appName ?? string.Empty);
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the four characters of ".exe".
                name = name.Substring(0, name.Length - 4);
            }

            // On Windows, or where /proc is missing, the runtime's own name lookup is used.
            // Otherwise every numeric /proc folder is a process id to check.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT || !Directory.Exists("/proc"))
            {
                return Process.GetProcessesByName(name);
            }

            var running = new List<Process>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(folder), out pid) && IsExeOnCommandLine(folder, name))
                {
                    try
                    {
                        // GetProcessById throws ArgumentException when the process has ended.
                        running.Add(Process.GetProcessById(pid));
                    }
                    catch (ArgumentException)
                    {
                        // ended meanwhile
                    }
                }
            }

            return running.ToArray();
        }

        /// <summary>True when the process is the Mono runtime and its first argument after its options is the exe named name.</summary>
        private static bool IsExeOnCommandLine(string procFolder, string name)
        {
            try
            {
                // cmdline holds NUL-separated arguments and args[0] is the runtime. E.g. mono
                // --debug /opt/app/Foo.exe gives /opt/app/Foo.exe as exe, matching the name Foo.
                // The trailing NUL leaves an empty last element, which fails the ".exe" test.
                string[] args = File.ReadAllText(Path.Combine(procFolder, "cmdline")).Split('\0');
                string exe = args.Skip(1).FirstOrDefault(a => !a.StartsWith("-"));
                if (!Path.GetFileName(args[0]).StartsWith("mono") || exe == null || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // With no slash LastIndexOfAny gives -1, so the whole name is kept.
                exe = exe.Substring(exe.LastIndexOfAny(new[] { '/', '\\' }) + 1);
                return exe.Substring(0, exe.Length - 4).Equals(name, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // no access to that process, or it ended
                return false;
            }
        }

        public static int GetNumberOfRunningInstances(string appName)
        {
            try
            {
                return ByName(appName).Length;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                return 0;
            }
        }

        /// <summary>The session ids of the processes named appName.</summary>
        public static int[] GetAppSessionsIDs(string appName, bool distinct)
        {
            try
            {
                // The lazy Select runs in ToArray, inside the try, so a failure reading SessionId
                // is logged and gives an empty array.
                var ids = ByName(appName).Select(p => p.SessionId);
                return (distinct ? ids.Distinct() : ids).ToArray();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                return new int[0];
            }
        }

        public static void LogActiveSessions(string server = "localhost")
        {
            Logger.Instance.Trace($"ProcessHelper LogActiveSessions - {server}: sessions with explorer:{string.Join(",", GetAppSessionsIDs("explorer.exe", true))}, own session:{Process.GetCurrentProcess().SessionId}");
        }

        /// <summary>The user (SID) of the given session: the caller's own when it is the caller's session, else empty.</summary>
        public static string SessionIDToSID(int sessionId)
        {
            try
            {
                // Only the caller's own session can be resolved; any other gives empty.
                return Process.GetCurrentProcess().SessionId == sessionId ? WindowsIdentity.GetCurrent().User?.Value ?? string.Empty : string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>The id of the shell (explorer) process of the session; -1 when none runs.</summary>
        public static int SessionIDToExplorerPID(int sessionId)
        {
            // The first explorer found in that session is taken.
            var explorer = ByName("explorer").FirstOrDefault(p => p.SessionId == sessionId);
            return explorer?.Id ?? -1;
        }

        public static int SIDToExplorerPID(string sid)
        {
            // A sid equal to the caller's own SID gives the explorer of the caller's session; any
            // other gives -1.
            return sid == SessionIDToSID(Process.GetCurrentProcess().SessionId) ? SessionIDToExplorerPID(Process.GetCurrentProcess().SessionId) : -1;
        }
    }
}
