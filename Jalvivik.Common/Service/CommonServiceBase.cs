/*
 * Wraps ServiceBase so that subclasses override plain _On* hooks instead of the service callbacks
 * themselves. Each lifecycle override forwards to its hook. Start, stop, pause and continue run
 * their hook between _requestAdditionalTime.Start and Stop, so the Service Control Manager keeps
 * granting more time while the hook works. After _OnStart returns, the stop-request listener is
 * armed. SetServiceConfig is called by the named constructor, or by a subclass that uses the
 * parameterless one. It sets the name, the event log and the accepted controls, and installs a
 * process-wide crash handler that logs, writes a minidump and exits.
 */
using Jalvivik.Common;
using System;
using System.IO;
using System.ServiceProcess;

namespace Jalvivik.Common.Service
{
    public class CommonServiceBase : ServiceBase
    {
        /// <summary>
        /// Set to true by the /W switch in CommonServiceEntry.
        /// </summary>
        public bool _shouldWaitForDebugger;
        /// <summary>
        /// When true, both Dispose and OnShutdown skip the ServiceBase implementation after their
        /// hook has run.
        /// </summary>
        private bool _shouldIgnoreBaseDispose;

        public virtual void _OnStart(string[] args) { }
        public virtual void _OnStop() { }
        public virtual void _OnPause() { }
        public virtual void _OnContinue() { }
        public virtual void _OnCustomCommand(int command) { }
        public virtual void _OnSessionChange(SessionChangeDescription changeDescription) { }
        public virtual void _OnShutdown() { }
        public virtual bool _OnPowerEvent(PowerBroadcastStatus powerStatus) => true;
        public virtual void _Dispose(bool disposing) { }

        /// <summary>
        /// Must run before a CommonServiceEntry is built, because that class copies ServiceName in
        /// its constructor. Each call adds another UnhandledException subscription, so calling it
        /// twice makes the crash handler run twice.
        /// </summary>
        public void SetServiceConfig(string serviceName,
                                                bool shouldIgnoreBaseDispose = false,
                                                bool canStop = true,
                                                string logName = "Application")
        {
            Logger.Instance.Trace(("CommonServiceBase"));
            this.ServiceName = serviceName;
            this.EventLog.Log = logName;

            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            // With pause and continue not accepted, the SCM does not send those controls, so
            // OnPause and OnContinue are reached only if a subclass turns this flag on.
            this.CanPauseAndContinue = false;
            this.CanShutdown = true;
            this.CanStop = canStop;

            this._shouldIgnoreBaseDispose = shouldIgnoreBaseDispose;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Leaves the service unconfigured, so the subclass must call SetServiceConfig itself.
        /// </summary>
        public CommonServiceBase() : base() { }
        public CommonServiceBase(string serviceName,
                                                bool shouldIgnoreBaseDispose = false,
                                                bool canStop = true,
                                                string logName = "Application") : base()
        {
            SetServiceConfig(serviceName, shouldIgnoreBaseDispose, canStop, logName);
        }
        protected override void OnStart(string[] args)
        {
            Logger.Instance.Trace(("Service started."));

            // _OnStart runs inline on this thread; meanwhile the background task extends the
            // start-pending window every 250 ms until Stop signals it.
            _requestAdditionalTime.Start(this);
            _OnStart(args);
            _requestAdditionalTime.Stop(this);
            // Armed only after _OnStart has returned, so a stop request can end the service only
            // once startup work is done.
            _listenOnStopRequests.Start(this);

            base.OnStart(args);
        }

        protected override void OnStop()
        {
            Logger.Instance.Trace(("Service stopped."));

            _requestAdditionalTime.Start(this);
            _OnStop();
            _requestAdditionalTime.Stop(this);
            base.OnStop();
        }

        protected override void OnPause()
        {
            _requestAdditionalTime.Start(this);
            _OnPause();
            _requestAdditionalTime.Stop(this);
            base.OnPause();
        }

        protected override void OnContinue()
        {
            _requestAdditionalTime.Start(this);
            _OnContinue();
            _requestAdditionalTime.Stop(this);
            base.OnContinue();
        }


        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            _OnSessionChange(changeDescription);
            base.OnSessionChange(changeDescription);
        }

        protected override void OnCustomCommand(int command)
        {
            _OnCustomCommand(command);
            base.OnCustomCommand(command);
        }

        /// <summary>
        /// The hook runs first, so subclasses release their own resources before the component's
        /// disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _Dispose(disposing);

            if (!_shouldIgnoreBaseDispose)
                base.Dispose(disposing);
        }

        protected override void OnShutdown()
        {
            _OnShutdown();
            if (!_shouldIgnoreBaseDispose)
                base.OnShutdown();
        }

        /// <summary>
        /// The base implementation is not called; the hook's return value, true by default, is the
        /// answer to the power request.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) => _OnPowerEvent(powerStatus);

        /// <summary>
        /// Any failure while logging, dumping or exiting is swallowed, so the handler itself never
        /// throws. The dump file name uses DateTime.Now.Ticks, so successive crashes get distinct
        /// files. Environment.Exit(0) ends the process with code 0 right after the dump.
        /// </summary>
        protected virtual void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = e.ExceptionObject as Exception;

                Logger.Instance.Error(("CurrentDomain_UnhandledException :"), ex);

                Dump.MiniDumpToFile(Path.Combine(Directories.GetStoredDataFolder(), "Dump_" + DateTime.Now.Ticks + ".dmp"));

                Environment.Exit(0);
            }
            catch (Exception)
            {


            }
        }
    }
}
