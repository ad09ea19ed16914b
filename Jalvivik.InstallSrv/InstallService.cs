/*
 * Runs queued installer commands through Executer from inside a Windows service registered under
 * GlobalVar.INSTALLER_SRV_NAME. On start with the execute-now setup argument, it signals an event
 * and, if that succeeds, runs the commands after a one-second pause. On every user logon it clears
 * a pending-reboot registry value and runs the commands on the thread pool. The other hooks only
 * trace the event.
 */
using Jalvivik.Common;
using Jalvivik.Common.Service;
using System;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Jalvivik.InstallSrv
{
    public class InstallService : CommonWCFServiceHost
    {
        /// <summary>
        /// One Executer is shared by the start path and the logon path, which can run on different
        /// threads.
        /// </summary>
        Executer _executer = new Executer();
        public InstallService()
        {
            Logger.Instance.Trace(("InstallService"));
            // Runs after the parameterless base constructor, which leaves the service
            // unconfigured.
            SetServiceConfig(GlobalVar.INSTALLER_SRV_NAME);
        }
        /// <summary>
        /// The service name comes from GlobalVar.INSTALLER_SRV_NAME, whatever serviceName holds.
        /// </summary>
        public InstallService(string serviceName, Type hostType)
        {
            Logger.Instance.Trace("InstallService1");
            SetServiceConfig(GlobalVar.INSTALLER_SRV_NAME);
            _hostedServices.Add(new ServiceHost(hostType));
        }

        public InstallService(string serviceName, Type[] hostTypes)
        {
            Logger.Instance.Trace("InstallService2");
            SetServiceConfig(GlobalVar.INSTALLER_SRV_NAME);
        }
        /// <summary>
        /// Does not call CommonWCFServiceHost._OnStart, so no ServiceHost is opened here. The work
        /// runs on a separate task, so the start callback returns without waiting for the
        /// one-second pause and the command run.
        /// </summary>
        public override void _OnStart(string[] args)
        {
            Logger.Instance.Trace(("Service event: OnStart"
                + ", args:" + (args != null ? String.Join(",", args) : "")));
            if (args != null && SetupArgs.Contains(SetupArgs.RequestInstallSrvExecuteNow, args))
            {
                new Task(() =>
                {
                    Logger.Instance.Trace(("Started with RequestExecuteNow arg"));
                    bool signalResult = Jalvivik.Common.Events.SignalNamedEvent(GlobalVar.INSTALL_SRV_EXECUTENOW_EVENT);
                    Logger.Instance.Trace(string.Format("Signaling running Jalvivik.Setup.exe installer result:{0}", signalResult));
                    // On false the service does not run the commands itself.
                    if (signalResult)
                    {
                        System.Threading.Thread.Sleep(1000);
                        Logger.Instance.Trace(("Exeucting commands now..."));
                        _executer.executeCommands();
                    }
                    else
                    {
                        Logger.Instance.Trace("Signal caller failed, assumming caller will perform the installation.");
                    }
                }
                      ).Start();
            }
        }

        public override void _OnStop()
        {
            Logger.Instance.Trace(("Service event: OnStop."));
        }

        public override void _OnPause()
        {
            Logger.Instance.Trace(("Service event: OnPause."));
        }

        public override void _OnContinue()
        {
            Logger.Instance.Trace(("Service event: OnContinue."));
        }

        public override void _OnCustomCommand(int command)
        {
            Logger.Instance.Trace(("Service event: OnCustomCommand : " + command.ToString()));
        }

        public override void _OnSessionChange(SessionChangeDescription changeDescription)
        {
            Logger.Instance.Trace(("Service event: OnSessionChange : " + changeDescription.Reason.ToString()));
            // Only logon events act; every other reason is only traced.
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {

                Logger.Instance.Trace(("User logged."));

                try
                {
                    RegHelper.DeleteRegistryValue(GlobalVar.RunOnceRootKey,
                                                                GlobalVar.PendingRebootRegKey, true);
                    // An exception inside this work item falls outside the surrounding try. It
                    // reaches the AppDomain handler set by SetServiceConfig, which writes a dump
                    // and exits the process.
                    System.Threading.ThreadPool.QueueUserWorkItem((state) =>
                    {
                        _executer.executeCommands();
                    });

                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(("Error - " + ex.Message));
                }
            }
        }

        public override void _OnShutdown()
        {
            Logger.Instance.Trace(("Service event: OnShutdown."));
        }

        public override bool _OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Logger.Instance.Trace(string.Format
                ("Service event: OnPowerEvent : {0} , IsAnyUserLogged : {1}",
                          powerStatus.ToString()
                        , CommonHelper.IsAnyUserLogged().ToString()));

            // Returning true grants the power request.
            return true;
        }

        /// <summary>
        /// Only traces; with the default flag, the base still disposes the ServiceBase afterward.
        /// </summary>
        public override void _Dispose(bool disposing)
        {
            Logger.Instance.Trace(("Service event: _Dispose : " + disposing.ToString()));
        }
    }
}
