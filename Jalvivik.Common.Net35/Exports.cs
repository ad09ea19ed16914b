/*
 * Static helpers for a Windows host: they identify the running executable, start processes, copy a
 * program with the assemblies it loads, and read and write values under HKEY_LOCAL_MACHINE. They
 * also query and stop services, clear folders and create named events that other accounts can
 * open. The methods catch exceptions and usually log them through Logger.Instance. They report
 * failure as false, an empty string or null instead of throwing, so callers must check the
 * returned value. GetBinaryPath is built on GetValue, and CreateNamedEvent on
 * GetEveryoneSecurityHandle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace Jalvivik.Common.Net35
{
    public class Exports
    {
        /// <summary>
        /// Compares only the file name of the entry assembly with both GlobalVar names after
        /// ToLower on each side, so the match ignores case. Any exception gives false.
        /// </summary>
        public static bool IsScanViewerInstance
        {
            get
            {
                try
                {
                    string fileName = Path.GetFileName(GetSelfName().ToLower());
                    return (fileName == GlobalVar.ScanViewerName.ToLower() || fileName == GlobalVar.BackupScanViewerName.ToLower());
                }
                catch (Exception) {/*lgtm [cs/empty-catch-block]*/ }
                return false;
            }
        }

        /// <summary>
        /// Returns the full path of the entry assembly, or an empty string when reading it throws
        /// (for example, when GetEntryAssembly returns null).
        /// </summary>
        public static string GetSelfName()
        {
            try
            {
                return Assembly.GetEntryAssembly().Location;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error GetSelfName - " + e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Convenience overload that discards the exit code.
        /// </summary>
        public static bool ExecuteProcess(string processPath, string args, int waitMilliSeconds = 0, ProcessWindowStyle style = ProcessWindowStyle.Hidden)
        {
            int processExitCode = 0;
            return ExecuteProcess(processPath, args, out processExitCode, waitMilliSeconds, style);
        }

        /// <summary>
        /// Returns true once the process has started, whatever it later exits with and even if the
        /// wait runs out. It returns false only when setup or start throws. A wait of -1 becomes
        /// int.MaxValue milliseconds, 0 does not wait at all, and 5000 waits up to five seconds.
        /// </summary>
        public static bool ExecuteProcess(string processPath, string args, out int processExitCode, int waitMilliSeconds = 0, ProcessWindowStyle style = ProcessWindowStyle.Hidden)
        {
            processExitCode = -1;
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = processPath;
                process.StartInfo.Arguments = args;
                process.StartInfo.WindowStyle = style;
                process.Start();
                bool exited = process.WaitForExit(waitMilliSeconds == -1 ? int.MaxValue : waitMilliSeconds);
                // The exit code is read only when a wait was requested and the process exited
                // within it. With a wait of 0 it stays -1.
                processExitCode = (waitMilliSeconds != 0 && exited) ? process.ExitCode : processExitCode;

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"ExecuteProcess Error - App: '{processPath ?? "Null"}', Args: '{args ?? "Null"}', Error: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Copies a program to targetFile with the build's assemblies it loads: those its
        /// references name (and theirs) that lie beside the program. The .config files go along.
        /// An assembly already copied there, or held open by a running copy, is left as it is.
        /// False when the program could not be copied.
        /// </summary>
        public static bool CopyProgram(string sourceFile, string targetFile)
        {
            try
            {
                // Dependencies are looked up in the program's own folder and placed in the
                // target's folder.
                string sourceFolder = Path.GetDirectoryName(sourceFile);
                string targetFolder = Path.GetDirectoryName(targetFile);
                Directory.CreateDirectory(targetFolder);
                // The program and its .config are overwritten unconditionally. A failure here goes
                // to the outer catch, so the method returns false.
                File.Copy(sourceFile, targetFile, true);
                if (File.Exists(sourceFile + ".config"))
                {
                    File.Copy(sourceFile + ".config", targetFile + ".config", true);
                }
                // Breadth-first walk over the reference graph starting at the program. The set
                // uses a case-insensitive comparer, so each file is queued once and reference
                // cycles end.
                var pending = new System.Collections.Generic.Queue<string>(new[] { sourceFile });
                var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { sourceFile };
                while (pending.Count > 0)
                {
                    // Reflection-only loading reads the assembly's metadata without running its
                    // code.
                    foreach (AssemblyName reference in Assembly.ReflectionOnlyLoadFrom(pending.Dequeue()).GetReferencedAssemblies())
                    {
                        // A reference is followed only if a file named after it with a .dll
                        // extension sits in the source folder. For example, a reference named Foo
                        // maps to sourceFolder\Foo.dll. References that are not found there are
                        // skipped.
                        string file = Path.Combine(sourceFolder, reference.Name + ".dll");
                        // Skips a missing file, or one that Add reports as already seen.
                        if (!File.Exists(file) || !seen.Add(file))
                        {
                            continue;
                        }
                        // Queued so that this assembly's own references are walked later.
                        pending.Enqueue(file);
                        // The .config is attempted beside each DLL, and the File.Exists check
                        // below skips it when absent.
                        foreach (string part in new[] { file, file + ".config" })
                        {
                            string target = Path.Combine(targetFolder, Path.GetFileName(part));
                            try
                            {
                                // A copy that is already there (same size and time) may be in use by
                                // an earlier program copy: it is not written again.
                                if (File.Exists(part) && !(File.Exists(target) && new FileInfo(target).Length == new FileInfo(part).Length
                                    && File.GetLastWriteTimeUtc(target) == File.GetLastWriteTimeUtc(part)))
                                {
                                    File.Copy(part, target, true);
                                }
                            }
                            catch (IOException e)
                            {
                                Logger.Instance.Warn($"CopyProgram - {target} kept as it is: {e.Message}");
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"CopyProgram Error - {sourceFile}: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string if locating the data folder throws.
        /// </summary>
        public static string GetInstallServiceFolder()
        {
            try
            {
                // StoredData\InstSrv under the product's data folder (ProgramData\<ProgramDataFolder>
                // unless the DataFolder setting names another).
                return Path.Combine(Directories.GetStoredDataFolder(), "InstSrv");
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return string.Empty;
        }


        /// <summary>
        /// ServiceName is compared with ==, so the case must match exactly. A failure to list
        /// services also yields false, which callers cannot tell apart from "not installed".
        /// </summary>
        public static bool IsInstalled(string serviceName)
        {
            try
            {
                var service = ServiceController.GetServices()
                            .FirstOrDefault(s => s.ServiceName == serviceName);
                return service != null;
            }
            catch (Exception e)
            {
                Logger.Instance.Warn("Exception - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Writes a string value under HKEY_LOCAL_MACHINE\key and creates the key first. If
        /// creation fails, OpenSubKey returns null and the resulting exception is caught, so the
        /// method returns false. Writing to this hive normally needs administrator rights.
        /// </summary>
        public static bool SetValue(string key, string name, string valueName)
        {
            try
            {
                try { Registry.LocalMachine.CreateSubKey(key); /*lgtm [cs/empty-catch-block]*/ } catch (Exception) { }
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key, true))
                {
                    regKey.SetValue(name, valueName);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn("Exception - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Removes the subkey val and all its descendants under HKEY_LOCAL_MACHINE\key. It returns
        /// false when val does not exist. A missing parent key leads to a null dereference, which
        /// is logged as an error and also returns false.
        /// </summary>
        public static bool DeleteSubKey(string key, string val)
        {
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key, true))
                {
                    if (regKey.OpenSubKey(val) != null)
                    {
                        regKey.DeleteSubKeyTree(val);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error - {e.Message}, key {key ?? "NULL"}, val {val ?? "NULL"}");
            }
            return false;
        }

        /// <summary>
        /// A null, empty or missing folder counts as success. With recursive set, the folder itself
        /// and everything in it are removed, and any failure returns false. Otherwise only the
        /// files directly inside are deleted, the folder and its subfolders are kept, and files
        /// that cannot be deleted are skipped while the method still returns true.
        /// </summary>
        public static bool DeleteAll(string Folder, bool recursive = false)
        {
            try
            {
                if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder)) { return true; }

                if (recursive) { Directory.Delete(Folder, true); return true; }

                try
                {
                    // The recursive case has already returned above, so this search always covers
                    // only the top directory.
                    string[] array = Directory.GetFiles(Folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                    if (array != null && array.Count() > 0)
                    {
                        foreach (string text in array)
                        {
                            try
                            {
                                File.Delete(text);
                            }
                            catch (Exception)
                            { /*lgtm [cs/empty-catch-block]*/}
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Error - " + e.Message);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Exception - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads from HKEY_LOCAL_MACHINE and returns the value's ToString. For example, a DWORD of
        /// 1 returns "1". A missing key or value causes a null dereference, which is caught and
        /// logged as a warning, so the method returns an empty string, as it does for empty
        /// arguments.
        /// </summary>
        public static string GetValue(string key, string valueName)
        {
            try
            {
                if (string.IsNullOrEmpty(key)) { throw new ArgumentException("key is null or empty"); }
                if (string.IsNullOrEmpty(valueName)) { throw new ArgumentException("valueName is null or empty"); }
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    return registryKey.GetValue(valueName).ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(string.Format("Exception - key:{0}, Value:{1}, error:{2}", key ?? "Empty", valueName ?? "Empty", e.Message));
            }
            return string.Empty;
        }

        public static string GetBinaryPath(string serviceName)
        {
            try
            {
                // The value named by InstallPathRegVal is preferred, and ImagePathRegVal is read
                // only when the first lookup returns empty.
                string value = GetValue(@"System\CurrentControlSet\Services\" + serviceName, GlobalVar.InstallPathRegVal);
                return (string.IsNullOrEmpty(value) == false) ? value : GetValue(@"System\CurrentControlSet\Services\" + serviceName, GlobalVar.ImagePathRegVal);
            }
            catch (Exception) {/*lgtm [cs/empty-catch-block]*/ }

            return string.Empty;
        }

        /// <summary>
        /// Returns true only when the service was not already stopped, Stop succeeded and it
        /// reached Stopped within the given seconds. A service that is already stopped returns
        /// false. Timeouts and unknown service names throw inside and are caught, so they also
        /// return false.
        /// </summary>
        public static bool StopService(string serviceName, int seconds)
        {
            try
            {
                if (string.IsNullOrEmpty(serviceName)) { return false; }
                ServiceController serviceController = new ServiceController();
                serviceController.ServiceName = serviceName;
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    try
                    {
                        TimeSpan timeout = new TimeSpan(0, 0, seconds);
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        return true;
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error($"Exception - {serviceName} : {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error - {e.Message}, Srv - {serviceName ?? "NULL"}");
            }
            return false;
        }

        /// <summary>
        /// Grants Everyone and LocalSystem the Synchronize and Modify rights, so processes under
        /// other accounts can wait on the event and also set or reset it. Returns null if building
        /// the rules throws.
        /// </summary>
        public static EventWaitHandleSecurity GetEveryoneSecurityHandle()
        {
            try
            {
                EventWaitHandleSecurity ret = new EventWaitHandleSecurity();

                ret.AddAccessRule(new EventWaitHandleAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                    AccessControlType.Allow));

                ret.AddAccessRule(new EventWaitHandleAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                    AccessControlType.Allow));

                return ret;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Creates the named auto-reset event in the unsignalled state, or opens it if it already
        /// exists. isNew is ignored, so callers cannot tell which happened, and the security
        /// settings apply only when the event is new. Each Set releases one waiter. Returns null on
        /// failure.
        /// </summary>
        public static EventWaitHandle CreateNamedEvent(string eventName)
        {
            EventWaitHandle etWait = null;
            try
            {
                bool isNew = false;
                etWait = new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out isNew, GetEveryoneSecurityHandle());
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"CreateNamedEvent Error - '{eventName ?? "NullOrEmpty"}' , {e.Message}");
            }
            return etWait;
        }
    }
}
