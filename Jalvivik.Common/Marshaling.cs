/*
 * Wraps kernel32 and psapi calls so that each first tries the native function and answers from
 * managed code only when the library or its entry point cannot be loaded. The ini-file pair falls
 * back to the nested IniFile reader and writer, and EmptyWorkingSet falls back to false. The other
 * helpers use managed APIs directly: the registry for the .NET release, File.Delete for deletion,
 * RuntimeInformation for architecture, and ProcessHelper.ExecuteAsLoggedUser to start processes
 * without waiting. The ini writer, the registry check and the deletion log their failures and
 * return false, 0 or an error code instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Jalvivik.Common
{
    /// <summary>
    /// Win32 calls of the suite, each falling back to managed code where the Windows library is
    /// missing (Mono off Windows). The calls of Jalvivik.Common.Net35 stand in its Marshaling, from
    /// which this class derives.
    /// </summary>
    public class Marshaling : Net35.Marshaling
    {
        #region kernel32
        /// <summary>
        /// SetLastError lets GetLastError read the Win32 error of these calls right after they
        /// fail.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "WritePrivateProfileStringW")]
        private static extern long _WritePrivateProfileString(string section, string key, string value, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetPrivateProfileStringW")]
        private static extern int _GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);

        [DllImport("psapi.dll", SetLastError = true, EntryPoint = "EmptyWorkingSet")]
        private static extern bool _EmptyWorkingSet(IntPtr hProcess);

        /// <summary>
        /// Only these two load failures mean the native function is unavailable; the wrappers'
        /// filters let any other exception from a native call reach the caller.
        /// </summary>
        private static bool NoWin32(Exception ex)
        {
            return ex is DllNotFoundException || ex is EntryPointNotFoundException;
        }

        /// <summary>Writes key=value into [section] of an ini file; 0 on failure.</summary>
        public static long WritePrivateProfileString(string section, string key, string value, string filePath)
        {
            try
            {
                return _WritePrivateProfileString(section, key, value, filePath);
            }
            catch (Exception ex) when (NoWin32(ex))
            {
                // The managed writer reports only success or failure, so true and false map to 1
                // and 0, matching the native nonzero-on-success result.
                return IniFile.Write(section, key, value, filePath) ? 1 : 0;
            }
        }

        /// <summary>Reads [section] key of an ini file into retVal; returns the length read.</summary>
        public static int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath)
        {
            try
            {
                return _GetPrivateProfileString(section, key, defaultValue, retVal, size, filePath);
            }
            catch (Exception ex) when (NoWin32(ex))
            {
                // A missing file, section or key yields defaultValue, and a null default yields
                // empty text rather than null.
                string value = IniFile.Read(section, key, filePath) ?? defaultValue ?? string.Empty;
                // Keeps at most size - 1 characters, leaving room for the terminator of a native
                // buffer; e.g. size 5 and "abcdefg" store "abcd" and return 4, while a size of 0
                // or less stores nothing.
                if (value.Length > size - 1)
                {
                    value = value.Substring(0, Math.Max(0, size - 1));
                }

                // The buffer is overwritten, not appended to.
                retVal.Clear().Append(value);
                return value.Length;
            }
        }

        public static int GetLastError()
        {
            // Returns the code of the most recent P/Invoke declared with SetLastError on this
            // thread, so call it before any other such call.
            return Marshal.GetLastWin32Error();
        }

        public static bool EmptyWorkingSet(IntPtr hProcess)
        {
            try
            {
                return _EmptyWorkingSet(hProcess);
            }
            catch (Exception ex) when (NoWin32(ex))
            {
                return false;
            }
        }
        #endregion

        /// <summary>The ini format that WritePrivateProfileString keeps: [section] lines followed by key=value lines.</summary>
        private static class IniFile
        {
            /// <summary>
            /// Any header switches inSection on or off, so every block whose header names the
            /// section is searched, and the first matching key in file order wins.
            /// </summary>
            public static string Read(string section, string key, string filePath)
            {
                if (!File.Exists(filePath))
                {
                    return null;
                }

                bool inSection = false;
                foreach (var raw in File.ReadAllLines(filePath))
                {
                    // Trimming lets indented headers and keys match.
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // The name between the brackets is compared as it stands, case ignored, so
                        // spaces inside the brackets are part of the name.
                        inSection = line.Substring(1, line.Length - 2).Equals(section, StringComparison.OrdinalIgnoreCase);
                    }
                    else if (inSection)
                    {
                        int eq = line.IndexOf('=');
                        // eq > 0 skips lines without '=' and lines that start with it; e.g. " Lang
                        // = de " under [Main] gives "de".
                        if (eq > 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                        {
                            return line.Substring(eq + 1).Trim();
                        }
                    }
                }

                return null;
            }

            /// <summary>
            /// Reads the whole file, edits the lines in memory and rewrites every line, so other
            /// sections keep their content and order.
            /// </summary>
            public static bool Write(string section, string key, string value, string filePath)
            {
                try
                {
                    var lines = File.Exists(filePath) ? new System.Collections.Generic.List<string>(File.ReadAllLines(filePath)) : new System.Collections.Generic.List<string>();
                    // Only the first header equal to [section] after trimming is edited.
                    int sectionAt = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
                    if (sectionAt < 0)
                    {
                        lines.Add("[" + section + "]");
                        sectionAt = lines.Count - 1;
                    }

                    // The block runs to the next line starting with '[' or to the end of the file.
                    int end = sectionAt + 1;
                    while (end < lines.Count && !lines[end].Trim().StartsWith("["))
                    {
                        end++;
                    }

                    // The key is sought only inside the block; for an empty section the count end
                    // - sectionAt - 1 is zero, which FindIndex accepts.
                    int keyAt = lines.FindIndex(sectionAt + 1, end - sectionAt - 1,
                        l => l.Contains("=") && l.Substring(0, l.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
                    // A null value deletes the key and does nothing when it is absent; the file is
                    // rewritten either way and the header stays.
                    if (value == null)
                    {
                        if (keyAt >= 0)
                        {
                            lines.RemoveAt(keyAt);
                        }
                    }
                    else if (keyAt >= 0)
                    {
                        // The line is rewritten as key=value without spaces, whatever spacing it
                        // had.
                        lines[keyAt] = key + "=" + value;
                    }
                    else
                    {
                        // A new key goes just before the next header; e.g. [A], x=1, [B] with y=2
                        // becomes [A], x=1, y=2, [B].
                        lines.Insert(end, key + "=" + value);
                    }

                    File.WriteAllLines(filePath, lines);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Error - " + ex.Message);
                    return false;
                }
            }
        }

        public static bool IsShurtcutFilePath(string path)
        {
            // Decides by extension alone, case ignored; the file need not exist, e.g. "a.LNK" is
            // true.
            return !string.IsNullOrEmpty(path) && Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when the installed .NET Framework release (registry "Release") is at least releaseKey.</summary>
        public static bool IsDotNetFrameWorkOrHigherInstalled(int releaseKey)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    // A missing key or value gives false; a value that is not a number throws, and
                    // the catch logs it and returns false.
                    object release = key?.GetValue("Release");
                    return release != null && Convert.ToInt32(release) >= releaseKey;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                return false;
            }
        }

        public static bool ExecuteUnElevatedProcess(string path, string args)
        {
            return ExecuteUnElevatedProcessEx(path, args);
        }

        /// <summary>Starts path in the logged user's session, without waiting.</summary>
        public static bool ExecuteUnElevatedProcessEx(string path, string args)
        {
            int processId;
            // A timeout of 0 returns once the process has started; the out value is not read.
            return ProcessHelper.ExecuteAsLoggedUser(path, args, 0, out processId);
        }

        /// <summary>Deletes the item (at its final path when known); returns 0 or the Win32 error code.</summary>
        public static int _DeleteFileByHandle(string itemPath, string finalPath)
        {
            // finalPath wins when given; itemPath is only the fallback.
            string path = string.IsNullOrEmpty(finalPath) ? itemPath : finalPath;
            try
            {
                // Checked first because File.Delete does not fail for a missing file, so the
                // not-found code would otherwise never be returned.
                if (!File.Exists(path))
                {
                    return ErrorCodes._errorFileNotFound;
                }

                File.Delete(path);
                return ErrorCodes._errorSuccess;
            }
            catch (UnauthorizedAccessException)
            {
                // A read-only file or missing rights raise this exception, mapped to the
                // access-denied code.
                return ErrorCodes._error_ERROR_ACCESS_DENIED;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                // Other failures, such as a file in use, are logged and collapse into one general
                // code.
                return ErrorCodes._generalError;
            }
        }

        public static class ProcessorArchitecture
        {
            public static System.Runtime.InteropServices.Architecture GetProcessorArchitectureEx()
            {
                // The OS architecture can differ from the process's own, e.g. a 32-bit process on
                // a 64-bit OS.
                return RuntimeInformation.OSArchitecture;
            }

            public static string GetProcessorArchitectureDescEx()
            {
                return $"OS:{RuntimeInformation.OSArchitecture}, process:{RuntimeInformation.ProcessArchitecture}";
            }
        }

        public static class ARM
        {
            public static bool IsARMProcessorArchitectureEx()
            {
                var arch = RuntimeInformation.OSArchitecture;
                // Both 32-bit and 64-bit ARM count.
                return arch == Architecture.Arm || arch == Architecture.Arm64;
            }

            public static bool IsCompiledAsARM64Ex()
            {
                // Checks the running process, not the OS, so an x64 build emulated on an ARM64
                // machine gives false.
                return RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
            }
        }

        public static class WSACode
        {
            /// <summary>Starts path in the active user session; false if it could not be started.</summary>
            public static bool WRCreateProcessImpersonateInActiveSession(string path, string args = "")
            {
                int processId;
                return ProcessHelper.ExecuteAsLoggedUser(path, args, 0, out processId);
            }
        }

        /// <summary>
        /// Calls into the WSA bridge (GlobalVar.WRTDBridgeDllName), which ships with the WSA agent.
        /// Where the bridge is not installed every call answers notImplemented / false.
        /// </summary>
        public static class WSABridgeAPIs
        {
            public enum WSABridgeRetCode
            {
                success = 0,
                failed = 1,
                networkProblem = 2,
                keyNotExist = 3,
                opDataParseError = 4,
                notImplemented = 5,
                ResourcesTransferredOk = 6,
                /// <summary>
                /// These aliases share the values 0 and 1 with success and failed, so turning those
                /// values into text can give either name.
                /// </summary>
                ERROR_SUCCESS = success,
                ERROR_OPERATION_FAILED = failed
            }

            /// <summary>
            /// Repeats values 0 to 5 of WSABridgeRetCode and has no counterpart to
            /// ResourcesTransferredOk.
            /// </summary>
            public enum EntitlementRetCode
            {
                success = 0,
                failed = 1,
                networkProblem = 2,
                keyNotExist = 3,
                opDataParseError = 4,
                notImplemented = 5
            }

            private static bool BridgeInstalled()
            {
                // Only checks that the bridge file is present in the install folder; nothing is
                // loaded.
                return File.Exists(Path.Combine(Directories.GetWebrootInstallFolder(), GlobalVar.WRTDBridgeDllName));
            }

            public static WSABridgeRetCode GetURLsBridge(out string jsonURLs, int timeoutMS = 10000)
            {
                jsonURLs = null;
                Logger.Instance.Trace($"WSABridgeAPIs GetURLsBridge - bridge installed:{BridgeInstalled()}");
                return WSABridgeRetCode.notImplemented;
            }

            public static bool GetVPNCredentials(out string vpnCredentialsEncoded)
            {
                vpnCredentialsEncoded = null;
                Logger.Instance.Trace($"WSABridgeAPIs GetVPNCredentials - bridge installed:{BridgeInstalled()}");
                return false;
            }

            public static WSABridgeRetCode SendIPMInteractionEvent(string campaignId, string location, long time, bool transactional, string action, bool async)
            {
                Logger.Instance.Trace($"WSABridgeAPIs SendIPMInteractionEvent - campaign:{campaignId}, location:{location}, action:{action}, bridge installed:{BridgeInstalled()}");
                return WSABridgeRetCode.notImplemented;
            }
        }
    }
}
