/*
 * Decides from command-line switches whether the executable installs or removes itself as a
 * service, runs under the Service Control Manager, or runs as a console debug session. The
 * constructor snapshots the service instance's name and metadata. HandleServiceEntry then parses
 * the switches and takes one of three paths: it calls InstallService, calls ServiceBase.Run, or
 * calls _OnStart directly and may loop in RunDebugInConsole until the user types stop.
 */
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace Jalvivik.Common.Service
{
    public class CommonServiceEntry
    {
        /// <summary>
        /// Gives the process a console window, so debug output and command input work even when it
        /// was not started from one.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        private CommonServiceBase _serviceInstance;
        private string _svcDescription = "UnNamed Service";
        private string[] _svcDependencies;
        private string _svcName;
        private bool _allowDesktopInteract;

        public CommonServiceEntry(CommonServiceBase serviceInstance,
                                                string[] svcDependencies,
                                                string svcDescription,
                                                bool allowServiceToInteractWithDesktop = false)
        {
            _serviceInstance = serviceInstance;
            // Read once here, so SetServiceConfig must already have set the name on the instance.
            _svcName = _serviceInstance.ServiceName;
            // A null list stays null and is passed through unchanged to the installer.
            if (svcDependencies != null)
                _svcDependencies = svcDependencies;

            if (svcDescription != null)
                _svcDescription = svcDescription;

            _allowDesktopInteract = allowServiceToInteractWithDesktop;
        }

        /// <summary>
        /// Switches are compared case-insensitively. With "/d /w", the debugger-wait flag is set, a
        /// console opens, _OnStart is called and the command loop starts. "/COMMAND" stops parsing
        /// at once and returns right after _OnStart, without the loop. "/i" or "/u" install or
        /// uninstall and return before anything runs, even if debug switches came first.
        /// </summary>
        public void HandleServiceEntry(IEnumerable<string> args)
        {
            bool _shouldRunInDebug = false;
            bool _noSvcComms = false;
            foreach (string arg in args)
            {
                // Run in debug mode
                if (arg.ToUpper() == ("/D"))
                {
                    _shouldRunInDebug = true;
                }
                // Allow user to debug manually inside Console
                else if (arg.ToUpper() == ("/COMMAND"))
                {
                    _noSvcComms = _shouldRunInDebug = true;
                    break;
                }
                else if (arg.ToUpper() == ("/W"))
                {
                    _serviceInstance._shouldWaitForDebugger = true;
                }
                // Install/Uninstall the service
                else if (arg.ToUpper() == ("/I") || arg.ToUpper() == ("/U"))
                {
                    // "/U" maps to isUninstall true; any other match in this branch is "/I".
                    InstallService(arg.ToUpper() == ("/U") ? true : false);
                    return;
                }
            }

            // Relative paths then resolve against the executable's folder rather than the
            // directory the process was started in.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (_shouldRunInDebug)
            {
                AllocConsole();
                Console.Title = _svcName;
                // Calling the hook directly bypasses OnStart, so neither the additional-time
                // requests nor the stop-request listener run in debug mode.
                this._serviceInstance._OnStart((string[])args);

                if (!_noSvcComms)
                {
                    RunDebugInConsole(_serviceInstance);
                }
            }
            else
            {
                // Blocks while the service runs under the Service Control Manager.
                ServiceBase.Run(_serviceInstance);
            }
        }

        /// <summary>
        /// Always registers the service with automatic start, pointing at this executable's path.
        /// It returns the result from CommonServiceStatusControl, or logs and returns false if any
        /// step throws.
        /// </summary>
        public bool InstallService(bool isUninstall)
        {
            try
            {
                bool success = true;
                string srvStartCommand = Application.ExecutablePath;

                if (isUninstall)
                {
                    success = CommonServiceStatusControl.UninstallService(srvStartCommand,
                                                                         _svcName,
                                                                         _svcDescription,
                                                                         _svcDependencies,
                                                                         ServiceStartMode.Automatic);
                }
                else
                {
                    success = CommonServiceStatusControl.InstallService(srvStartCommand,
                                                                            _svcName,
                                                                            _svcDescription,
                                                                            _svcDependencies,
                                                                            ServiceStartMode.Automatic, _allowDesktopInteract);

                    // Runs after the install, so an event-log source named like the service is
                    // removed even if the install registered one.
                    if (System.Diagnostics.EventLog.SourceExists(_svcName))
                    {
                        System.Diagnostics.EventLog.DeleteEventSource(_svcName);
                    }

                    Console.WriteLine("Please use 'net start \"{0}\"' command to start the service.", _svcName);
                }
                Logger.Instance.Trace(string.Format("Request to '{0}' the service completed with '{1}'", isUninstall ? "Delete" : "Install", success.ToString()));
                return success;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(("Error - " + ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Typing "stop" or "q" in any letter case stops the instance and ends the loop. Any other
        /// input, including an empty line, waits one second and prompts again.
        /// </summary>
        public static void RunDebugInConsole(ServiceBase svcInstance)
        {
            Console.WriteLine("Debugging...");
            while (true)
            {
                Console.Write("Enter a Command: ");
                // ReadLine gives null once input has ended (no terminal): keep running as with no command.
                string strCommandToExec = Console.ReadLine() ?? string.Empty;

                if (strCommandToExec.ToLower() == "stop" || strCommandToExec.ToLower() == "q")
                {
                    Console.Write("Stopping Service...");
                    svcInstance.Stop();
                    break;
                }
                else
                    Thread.Sleep(1000);
            }
        }
    }
}
