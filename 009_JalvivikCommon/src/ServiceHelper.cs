using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Jalvivik.Common.Net35;

namespace Jalvivik.Common
{
    /// <summary>Windows services over System.ServiceProcess; every failure is logged and answered false / empty.</summary>
    public class ServiceHelper
    {
        private static readonly Dictionary<string, int> StartModes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boot", 0 }, { "System", 1 }, { "Automatic", 2 }, { "Manual", 3 }, { "Disabled", 4 }
        };

        public static bool IsInstalled(string serviceName)
        {
            return Exports.IsInstalled(serviceName);
        }

        public static bool AreInstalled(IEnumerable<string> serviceNames)
        {
            return serviceNames.All(IsInstalled);
        }

        public static string GetStatus(string serviceName)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    return service.Status.ToString();
                }
            }
            catch (Exception ex)
            {
                return "Error - " + ex.Message;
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
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        if (service.Status != ServiceControllerStatus.StartPending)
                        {
                            service.Start(args ?? new string[0]);
                        }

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
            return serviceNames.Aggregate(true, (ok, name) => StartService(name, timeoutSeconds) & ok);
        }

        public static bool StopService(string serviceName, int timeoutSeconds = 30)
        {
            return Exports.StopService(serviceName, timeoutSeconds);
        }

        /// <summary>Stops the suite's own services that are installed and running.</summary>
        public static bool StopProductServices(int timeoutSeconds)
        {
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

            return RegHelper.SetDwordValue(GlobalVar.ServicesRootKey + @"\" + serviceName, "Start", start);
        }

        public static void GetServiceDetailes(string serviceName, out bool isInstalled, out string startMode, out string serviceType, out string status)
        {
            isInstalled = IsInstalled(serviceName);
            startMode = GetServiceStartMode(serviceName);
            status = GetStatus(serviceName);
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
