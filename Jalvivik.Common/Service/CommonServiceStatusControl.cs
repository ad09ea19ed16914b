/*
 * Static helpers that query, start, stop, install and remove Windows services by name. Status
 * comes from ServiceController and the description from WMI. Install and uninstall build the same
 * TransactedInstaller around CommonServiceInstaller, pointed at the executable by an /assemblypath
 * context parameter. Start, stop, install and uninstall log failures and return false instead of
 * throwing, while the two query helpers fall back to fixed strings.
 */
using Jalvivik.Common;
using System;
using System.Collections;
using System.Configuration.Install;
using System.Management;
using System.ServiceProcess;

namespace Jalvivik.Common.Service
{
    public static class CommonServiceStatusControl
    {
        /// <summary>
        /// Returns the ServiceControllerStatus name, such as "Running" or "Stopped".
        /// ServiceController throws InvalidOperationException when no service has that name, and
        /// that case maps to "Not Installed".
        /// </summary>
        public static string GetServiceStatus(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    return sc.Status.ToString();
                }
            }
            catch (InvalidOperationException)
            {
                return "Not Installed";
            }
        }
        public static string GetServiceDescription(string serviceName)
        {
            string description = "Unknown";

            // The name is placed between single quotes in the WMI object path.
            ManagementObject mgmtObj = new ManagementObject(string.Format("Win32_Service.Name='{0}'", serviceName));

            try
            {
                // Get loads the instance's properties; any failure here, such as no matching
                // service, leaves the result as "Unknown".
                mgmtObj.Get();
                description = mgmtObj["Description"] == null ? "Unknown" : mgmtObj["Description"].ToString();
            }
            catch { }

            return description;
        }
        /// <summary>
        /// Only issues the start request and returns; it does not wait for the service to reach
        /// Running. A null args uses the argument-less Start.
        /// </summary>
        public static bool StartService(string serviceName, string[] args)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    if (args == null)
                        sc.Start();
                    else
                        sc.Start(args);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("Unable to start service '{0}'", serviceName), ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Like StartService, it returns once the stop request is sent, without waiting for
        /// Stopped.
        /// </summary>
        public static bool StopService(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    sc.Stop();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("Unable to stop service '{0}'", serviceName), ex);
                return false;
            }
            return true;
        }

        public static bool InstallService(string svcExePath,
                                                    string svcName,
                                                    string svcDescription,
                                                    string[] svcDependencies,
                                                    ServiceStartMode svcStartType,
                                                    bool allowServiceToInteractWithDesktop = false)
        {
            try
            {
                var transactedInstaller = GetTransactedInstaller(svcExePath, svcName, svcDescription, svcDependencies, svcStartType);

                // Clears an existing event-log source named like the service before the transacted
                // install runs.
                if (System.Diagnostics.EventLog.SourceExists(svcName))
                {
                    System.Diagnostics.EventLog.DeleteEventSource(svcName);
                }
                // The empty Hashtable is the saved-state dictionary that the install step fills.
                transactedInstaller.Install(new Hashtable());

                if (allowServiceToInteractWithDesktop)
                {
                    // Allow service to interact with Desktop and bypass security issue in 'Vista' and 'Win7'
                    using (var soRegister = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svcName, true))
                    {
                        // 256 is 0x100, the interactive-process bit of the service's Type value,
                        // and OR-ing keeps the existing type bits. If the key or the value is
                        // missing, nothing changes and the install still reports success.
                        if (soRegister != null && soRegister.GetValue("Type") != null)
                            soRegister.SetValue("Type", (int)soRegister.GetValue("Type") | 256);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("Unable to install service '{0}'", svcName), ex);
                return false;
            }
            return true;
        }

        public static bool UninstallService(string svcExePath,
                                                    string svcName,
                                                    string svcDesription,
                                                    string[] svcDependecies,
                                                    ServiceStartMode startType)
        {
            try
            {
                // Built the same way as for install, so it targets the same service name.
                var transactedInstaller = GetTransactedInstaller(svcExePath, svcName, svcDesription, svcDependecies, startType);

                // No saved state from the install is supplied to the uninstall step.
                transactedInstaller.Uninstall(null);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("Unable to un-install service '{0}'", svcName), ex);
                return false;
            }
            return true;
        }

        private static TransactedInstaller GetTransactedInstaller(string svcExePath,
                                                                    string svcName,
                                                                    string svcDescription,
                                                                    string[] svcDependecies,
                                                                    ServiceStartMode startType)
        {

            var processInstaller = new TransactedInstaller();
            var cwcServiceInstaller = new CommonServiceInstaller(svcName, svcDescription, svcDependecies, startType);

            processInstaller.Installers.Add(cwcServiceInstaller);
            // The installer reads the service binary path from this assemblypath parameter. An
            // InstallContext with a null log path writes no log file.
            string path = string.Format("/assemblypath={0}", svcExePath);
            string[] cmdLine = { path };
            var Context = new InstallContext(null, cmdLine);
            processInstaller.Context = Context;

            return processInstaller;
        }

    }
}
