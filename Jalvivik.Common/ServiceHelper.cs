/*
 * Answers service questions by first checking whether a program is playing the service, then
 * falling back to the service controller, the registry or Exports. Start modes and descriptions
 * are read and written directly in the service's registry key through RegHelper, with StartModes
 * mapping mode names to the Start DWORD. Batch starts and stops combine results with a
 * non-short-circuit &, so every service is tried.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Jalvivik.Common.Net35;

namespace Jalvivik.Common
{
    /// <summary>
    /// Windows services over System.ServiceProcess; every failure is logged and answered false / empty.
    /// A program that plays a Windows service where there is none (the stand-ins in stubs/) announces it
    /// while it runs: a file named after the service in GetPlayedServicesFolder(), holding the program's
    /// process id. Such a service counts as installed and running for as long as that process lives.
    /// </summary>
    public class ServiceHelper
    {
        /// <summary>
        /// Keys compare case-insensitively, so "manual" is accepted, and the numbers are what the
        /// service's Start registry value holds.
        /// </summary>
        private static readonly Dictionary<string, int> StartModes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boot", 0 }, { "System", 1 }, { "Automatic", 2 }, { "Manual", 3 }, { "Disabled", 4 }
        };

        public static bool IsInstalled(string serviceName)
        {
            // A played service counts as installed without consulting Exports.
            return IsPlayed(serviceName) || Exports.IsInstalled(serviceName);
        }

        public static bool AreInstalled(IEnumerable<string> serviceNames)
        {
            // All stops at the first name that is not installed, and an empty list gives true.
            return serviceNames.All(IsInstalled);
        }

        public static string GetStatus(string serviceName)
        {
            if (IsPlayed(serviceName))
            {
                // Played services report Running whatever the service manager says.
                return ServiceControllerStatus.Running.ToString();
            }

            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    return service.Status.ToString();
                }
            }
            catch (Exception ex)
            {
                // Failures come back as text starting with "Error - " instead of a status, so
                // IsRunning treats them as not running.
                return "Error - " + ex.Message;
            }
        }

        public static string GetPlayedServicesFolder()
        {
            return Path.Combine(Directories.GetProductDataRootFolder(), "PlayedServices");
        }

        /// <summary>True while the program whose id the service's file in GetPlayedServicesFolder() holds runs.</summary>
        private static bool IsPlayed(string serviceName)
        {
            try
            {
                string file = Path.Combine(GetPlayedServicesFolder(), serviceName);
                int processId;
                // A missing file or text that is not a whole number means the service is not
                // played; whitespace around the id is trimmed.
                if (!File.Exists(file) || !int.TryParse(File.ReadAllText(file).Trim(), out processId))
                {
                    return false;
                }

                // GetProcessById throws when no process has that id, and the catch turns that into
                // false.
                using (Process process = Process.GetProcessById(processId))
                {
                    return !process.HasExited;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsRunning(string serviceName)
        {
            return GetStatus(serviceName) == ServiceControllerStatus.Running.ToString();
        }

        public static bool AreRunning(IEnumerable<string> serviceNames)
        {
            return serviceNames.All(IsRunning);
        }

        /// <summary>Starts the service (with its arguments) and waits up to timeoutSeconds for it to run.</summary>
        public static bool StartService(string serviceName, int timeoutSeconds = 30, string[] args = null)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    // A service that is already running returns true at once, and one that is
                    // already starting is waited on without another Start call.
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        if (service.Status != ServiceControllerStatus.StartPending)
                        {
                            service.Start(args ?? new string[0]);
                        }

                        // WaitForStatus throws if the service is not running in time, and the
                        // catch logs that and answers false.
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutSeconds));
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"StartService {serviceName} - Error - {ex.Message}");
                return false;
            }
        }

        public static bool StartServices(IEnumerable<string> serviceNames, int timeoutSeconds = 30)
        {
            // Using & rather than && gives every service a start attempt even after one fails.
            return serviceNames.Aggregate(true, (ok, name) => StartService(name, timeoutSeconds) & ok);
        }

        public static bool StopService(string serviceName, int timeoutSeconds = 30)
        {
            return Exports.StopService(serviceName, timeoutSeconds);
        }

        /// <summary>Stops the suite's own services that are installed and running.</summary>
        public static bool StopProductServices(int timeoutSeconds)
        {
            // Only running services are stopped, so one that is stopped or missing does not spoil
            // the result; with none running the answer is true.
            return new[] { GlobalVar.CNTLCTRS_SRV_NAME, GlobalVar.WATCHER_SRV_NAME, GlobalVar.TDSupportSrvName }
                .Where(IsRunning)
                .Aggregate(true, (ok, name) => StopService(name, timeoutSeconds) & ok);
        }

        public static string GetBinaryPath(string serviceName)
        {
            return Exports.GetBinaryPath(serviceName);
        }

        public static string GetServiceStartMode(string serviceName)
        {
            // The uint.MaxValue default matches no start mode, so a missing Start value yields an
            // empty string, while a Start of 3 gives "Manual".
            uint start = RegHelper.GetDwordValue(GlobalVar.ServicesRootKey + @"\" + serviceName, "Start", uint.MaxValue);
            return StartModes.FirstOrDefault(m => m.Value == start).Key ?? string.Empty;
        }

        /// <summary>Sets the service's start mode ("Automatic", "Manual", "Disabled"...).</summary>
        public static bool SetServiceStartMode(string serviceName, string startMode)
        {
            int start;
            if (!StartModes.TryGetValue(startMode ?? string.Empty, out start))
            {
                Logger.Instance.Error($"SetServiceStartMode {serviceName} - unknown start mode '{startMode}'");
                return false;
            }

            // The path resolves under HKEY_LOCAL_MACHINE unless ServicesRootKey begins with a hive
            // name, and the int is stored as a DWORD.
            return RegHelper.SetDwordValue(GlobalVar.ServicesRootKey + @"\" + serviceName, "Start", start);
        }

        /// <summary>Sets the description the service manager shows for the service.</summary>
        public static bool ChangeDescription(string serviceName, string description)
        {
            return RegHelper.SetValue(GlobalVar.ServicesRootKey + @"\" + serviceName, "Description", description ?? string.Empty);
        }

        public static void GetServiceDetailes(string serviceName, out bool isInstalled, out string startMode, out string serviceType, out string status)
        {
            isInstalled = IsInstalled(serviceName);
            startMode = GetServiceStartMode(serviceName);
            status = GetStatus(serviceName);
            // The service type stays empty when the controller cannot be built or queried.
            serviceType = string.Empty;
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    serviceType = service.ServiceType.ToString();
                }
            }
            catch (Exception)
            {
                // not installed
            }
        }
    }
}
