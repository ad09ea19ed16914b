/*
 * Finds the Windows console session id through kernel32, falling back to the current process's
 * session where that import can't be loaded, and optionally traces it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Jalvivik.Common
{
    /// <summary>User sessions of the machine.</summary>
    public static class EnumerateRDUsers
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>The session of the console user (off Windows: the caller's own session).</summary>
        public static uint GetActiveSessionID2(string server, bool logIt = false)
        {
            uint sessionId;
            try
            {
                // With no session attached to the console, the API returns 0xFFFFFFFF, which is
                // passed on unchanged.
                sessionId = WTSGetActiveConsoleSessionId();
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                sessionId = (uint)Process.GetCurrentProcess().SessionId;
            }

            if (logIt)
            {
                // server only labels this trace line.
                Logger.Instance.Trace($"GetActiveSessionID2 - {server}: {sessionId}");
            }

            return sessionId;
        }
    }
}
