/*
 * Runs the control-center Windows service. It hosts WCF service types and forwards service control
 * events (start, stop, pause, continue, session change, shutdown and power) to a single Controller
 * instance. When started with command-style arguments it instead acts as a one-shot command-line
 * client: it sends scan, update or deactivate requests over a local named pipe, or writes registry
 * and route-file settings itself. In fast startup mode, a suspend event suspends the controller
 * and empties the working set. A later resume first runs an early-resume step and starts a grace
 * timer, and the full resume happens when that timer expires. The suspended flag, the suspend
 * time, the resumed flag and the timer are shared by the power handler and the timer thread, and
 * they are guarded by locking on the instance.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Jalvivik.Common;
using Jalvivik.Common.Service;
using Jalvivik.ControlCenter.Net;
using Jalvivik.ControlCenterSrv;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using FeatureType = Jalvivik.ObjectModule.Net.FeatureType;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;

#endregion


namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// The base-class hooks whose names start with an underscore are overridden here. Each one
    /// except the custom-command hook wraps its work in try/catch and only logs failures, so an
    /// exception from the controller is written to the log and not passed back to the service host.
    /// </summary>
    public class CntlSrvCommonService : CommonWCFServiceHost
    {
        #region Fields
        /// <summary>
        /// Set once in _OnStart from CommonHelper.IsFastStartupMode. When it is false, power events
        /// skip the controller suspend, early resume and grace timer, and _Dispose skips StopTimer.
        /// </summary>
        bool _fastStartupMode = false;
        /// <summary>
        /// True from a fast-startup suspend until the grace timer runs the full resume. It is read
        /// and written through Suspended under the instance lock.
        /// </summary>
        bool _suspended = false;
        /// <summary>
        /// Stamped each time Suspended is set to true. It is used only to log how many seconds the
        /// service stayed suspended.
        /// </summary>
        DateTime _suspendTime = DateTime.Now;
        /// <summary>
        /// Set by the first resume power event after a suspend and cleared by the next suspend. For
        /// one wake Windows may send both ResumeAutomatic and ResumeSuspend, and this flag lets
        /// only the first of them run early resume and notify consoles.
        /// </summary>
        bool _resumed = false;

        /// <summary>
        /// The one controller that every service event is forwarded to. It is created with the
        /// instance, so it also exists when the process only runs a command-line command.
        /// </summary>
        Controller _manager = new Controller();
        /// <summary>
        /// Grace interval in milliseconds, read from the registry in _OnStart with 240000 (240
        /// seconds) passed as the fallback. It sets the delay between early resume and full resume.
        /// </summary>
        uint _resumeGraceTime;
        /// <summary>
        /// Created by StartTimer and set to null by StopTimer. It only exists while a fast-startup
        /// resume waits out its grace interval.
        /// </summary>
        System.Timers.Timer _timer;
        /// <summary>
        /// Passed as the can-stop argument to SetServiceConfig by every constructor; nothing in
        /// this class changes it from false.
        /// </summary>
        bool m_canStop = false;
        #endregion

        #region FastStartup
        /// <summary>
        /// Stops and drops the timer under the instance lock. When no timer exists it only logs. It
        /// is called by suspend, by resume before a restart, by the timer's own Elapsed handler and
        /// by _Dispose.
        /// </summary>
        void StopTimer()
        {
            lock (this)
            {
                try
                {
                    if (_timer != null)
                        _timer.Stop();
                    // Clearing the reference lets the next StartTimer create a fresh timer and
                    // turns a repeated StopTimer call into a log line only.
                    _timer = null;
                    Logger.Instance.Trace("(FASTSTARTUP Timer) Idle timer destroyed.");
                }
                catch (Exception exp)
                {
                    Logger.Instance.Error("StopTimer Error - " + exp.Message);
                }
            }
        }

        /// <summary>
        /// Creates and starts a new timer whose interval is in milliseconds. It does not stop an
        /// existing timer, so the resume path calls StopTimer just before it.
        /// </summary>
        void StartTimer(double interval)
        {
            try
            {
                lock (this)
                {
                    _timer = new System.Timers.Timer(interval);
                    // System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by
                    // default. The handler ends with StopTimer, which makes the grace period fire
                    // only once.
                    _timer.Elapsed += _timer_Elapsed;
                    _timer.Start();
                    Logger.Instance.Trace("(FASTSTARTUP Timer) Idle timer started: " + interval.ToString());
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("StartTimer Error - " + exp.Message);
            }
        }
        #endregion

        #region Properties
        public bool Resumed
        {
            get
            {
                // Locked accessors let the power-event thread and the timer thread see each
                // other's writes. C# locks are re-entrant, so these getters also work when called
                // inside an existing lock(this).
                lock (this)
                    return _resumed;
            }

            set
            {
                lock (this)
                    _resumed = value;
            }
        }
        public bool Suspended
        {
            get
            {
                lock (this)
                    return _suspended;
            }
            set
            {
                lock (this)
                {
                    _suspended = value;
                    // Only a switch to true stamps the time, under the same lock, so SuspendTime
                    // always belongs to the latest suspend. Setting false leaves the old time in
                    // place.
                    if (value == true)
                        _suspendTime = DateTime.Now;
                }
            }
        }
        public DateTime SuspendTime
        {
            get
            {
                lock (this)
                    return _suspendTime;
            }
            set
            {
                lock (this)
                    _suspendTime = value;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Every constructor registers the service under the control-center name with the same
        /// settings. The overloads that take host types also wrap each type in a WCF ServiceHost
        /// and add it to the inherited _hostedServices list.
        /// </summary>
        public CntlSrvCommonService() : base()
        {
            Logger.Instance.Trace("CntlSrvCommonService");
            SetServiceConfig(GlobalVar.CNTLCTRS_SRV_NAME, true, m_canStop, "Application");
        }
        public CntlSrvCommonService(string serviceName, Type hostType) : base()
        {

            Logger.Instance.Trace("CntlSrvCommonService1");
            SetServiceConfig(GlobalVar.CNTLCTRS_SRV_NAME, true, m_canStop, "Application");
            _hostedServices.Add(new ServiceHost(hostType));
        }
        public CntlSrvCommonService(string serviceName, Type[] hostTypes) : base()
        {
            Logger.Instance.Trace("CntlSrvCommonService2");
            SetServiceConfig(GlobalVar.CNTLCTRS_SRV_NAME, true, m_canStop, "Application");
            foreach (var hosteType in hostTypes)
            {
                // One ServiceHost is added per type, in array order; an empty array adds none.
                _hostedServices.Add(new ServiceHost(hosteType));
            }
        }
        #endregion

        #region Service Events
        /// <summary>
        /// Either runs a one-shot command and returns, or starts the service proper. Starting means
        /// reading the grace time, marking the watchdog as running, detecting fast startup mode and
        /// starting the controller.
        /// </summary>
        public override void _OnStart(string[] args)
        {
            try
            {
                
                Logger.Instance.Trace("Service event: OnStart");

                // Handle command line commands.
                if (args != null && (args.Any(x => x.ToLower().Contains("scan")) ||
                    args.Any(x => x.ToLower().Contains("update")) ||
                    args.Any(x => x.ToLower().Contains("deactivate")) ||
                    args.Any(x => x.ToLower().Contains("onccuninstall")) ||
                    args.Any(x => x.ToLower().Contains("disablesigupdate")) ||
                    args.Any(x => x.ToLower().Contains("enablesigupdate"))))
                {
                    // Matching is a case-insensitive substring test over every argument, so
                    // '/ScanNow' matches 'scan'. On this path the watchdog, the grace time and the
                    // controller are never touched.
                    HandleCommand(args);
                    return;
                }

                _resumeGraceTime = RegHelper.GetDwordValue(GlobalVar.AntiVirusRootKey, GlobalVar.IdleTimeDelta, 240000);

                // Update WD. 
                WatchDog.SetWatchDog(GlobalVar.CNTLCTRS_SRV_NAME, WatchDog.WatchType.Running);

                // Must be set before power events arrive, because _OnPowerEvent branches on it;
                // nothing else assigns it.
                _fastStartupMode = CommonHelper.IsFastStartupMode();
                // Any exception here, including one from the registry read or the watchdog, is
                // only logged, and _OnStart returns normally.
                _manager.OnStart(null);
            }
            catch (Exception exc)
            {

                Logger.Instance.Error("CntlSrvCommonService OnStart - " + exc.Message);
            }
        }

        /// <summary>
        /// Marks the watchdog as stopped before asking the controller to stop. The two lists are
        /// handed to Controller.OnStop and cleared in finally, whether or not it threw.
        /// </summary>
        public override void _OnStop()
        {
            List<Thread> l_mems = new List<Thread>();
            List<Task> l_sub_tasks = new List<Task>();

            try
            {
                // Stop all started management service instances.
                Logger.Instance.Trace("Service event: OnStop.");
                WatchDog.SetWatchDog(GlobalVar.CNTLCTRS_SRV_NAME, WatchDog.WatchType.Stopped);
                _manager.OnStop(l_mems, l_sub_tasks);
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("CntlSrvCommonService OnStop - " + exc.Message);
            }
            finally
            {
                l_mems?.Clear();
                l_sub_tasks?.Clear();
            }
        }

        /// <summary>
        /// Pause and continue map straight to the controller's suspend and resume. They do not use
        /// the fast-startup flags or the timer that power events use.
        /// </summary>
        public override void _OnPause()
        {
            try
            {
                Logger.Instance.Trace("Service event: OnPause.");
                _manager.OnSuspend();
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("CntlSrvCommonService OnPause - " + exc.Message);
            }
        }

        public override void _OnContinue()
        {
            try
            {
                Logger.Instance.Trace("Service event: OnContinue.");
                _manager.OnResume();
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("CntlSrvCommonService OnContinue - " + exc.Message);
            }
        }

        /// <summary>
        /// Custom commands are only logged; no command number changes behaviour.
        /// </summary>
        public override void _OnCustomCommand(int command)
        {
            Logger.Instance.Trace("Service event: OnCustomCommand : " + command.ToString());
        }

        public override void _OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                Logger.Instance.Trace("Service event: OnSessionChange : " + changeDescription.Reason.ToString());
                
                // The controller's session handling runs on a thread-pool task so that this
                // handler returns at once. Its exceptions are caught and logged inside the task,
                // because the outer catch cannot see them.
                var _ = Task.Factory.StartNew(() =>
                {
                    try
                    {
                    _manager.OnSessionChange(changeDescription);
                    }
                    catch (Exception faskInnerExp)
                    {
                        Logger.Instance.Error("Service event: OnSessionChange Error - " + faskInnerExp.Message);
                    }
                });

                // The unlock notification is sent right away, so consoles may hear of the resume
                // before the controller task has finished.
                if (changeDescription.Reason == SessionChangeReason.SessionUnlock)
                {
                    // Notify the management console about the resume.                   
                    ExManagementConsoleServices.NotifyConsoles(new string[] { ManagementConsoleServices.onSecCenterResume });
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("CntlSrvCommonService OnSessionChange - " + exc.Message);
            }
        }

        public override void _OnShutdown()
        {
            try
            {
                Logger.Instance.Trace("Service event: OnShutdown.");
                WatchDog.SetWatchDog(GlobalVar.CNTLCTRS_SRV_NAME, WatchDog.WatchType.Stopped);
                List<Thread> l_mems = new List<Thread>();
                List<Task> l_sub_tasks = new List<Task>();
                // Takes the same steps as _OnStop, except that these lists are not cleared
                // afterwards.
                _manager.OnStop(l_mems, l_sub_tasks);
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("CntlSrvCommonService OnShutdown - " + exc.Message);
            }
        }

        /// <summary>
        /// Runs when the grace interval after an early resume ends. If the service is still marked
        /// suspended, the controller gets its full resume and the flag is cleared. The timer is
        /// then destroyed either way.
        /// </summary>
        void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Logger.Instance.Warn(string.Format("(**) It is Idle timer time, Was suspended for: {0} seconds, _suspended flag: {1}", 
                (DateTime.Now - SuspendTime).TotalSeconds.ToString(), this.Suspended));

            if (this.Suspended)
            {
                // The lock keeps the full resume from overlapping the controller suspend or early
                // resume, which the power handler runs under the same lock.
                lock (this)
                {
                    Logger.Instance.Warn("(FASTSTARTUP Timer) _timer_Elapsed - Manager is resumming after " +
                        ((DateTime.Now - SuspendTime).TotalSeconds.ToString()) + " seconds...");
                    _manager.OnResume();
                }

                // Clearing the flag makes later resume events skip the timer and early resume
                // until the next suspend sets it again.
                this.Suspended = false;
            }

            StopTimer();
        }

        /// <summary>
        /// Returns true on every path, including after a logged exception. When no user is logged
        /// in, nothing but the trace line runs.
        /// </summary>
        public override bool _OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            try
            {
                Logger.Instance.Trace(string.Format("Service event: OnPowerEvent:{0} ,IsAnyUserLogged:{1} ,Suspended:{2}, Resumed:{3}",
                    powerStatus, CommonHelper.IsAnyUserLogged(), this.Suspended, this.Resumed));


                // Handle system power status. Only notify the service to perform suspend / resume tasks if a user is logged in.
                // Otherwise, it's up to the session change event to call the service.                
                if (CommonHelper.IsAnyUserLogged())
                {
                    // Suspend path: LastResumeTime is reset to MinValue. In fast startup mode, the
                    // timer is stopped and, unless the service is already suspended, the flag is
                    // set, the controller is suspended and the working set is emptied. Resumed is
                    // cleared in every mode.
                    if (powerStatus == PowerBroadcastStatus.Suspend)
                    {
                        // This mark will assist AutoUpdate to deceide if the local SystemWatchDogService event we handle
                        // is due to a Wake event or Suspend event.
                        CommonHelper.LastResumeTime = DateTime.MinValue;
                        if (_fastStartupMode)
                        {
                            StopTimer(); // NOTE: We must stop the timer that was maybe activated in 'ResumeSuspend' power state.
                            if (!Suspended)
                            {
                                Logger.Instance.Warn("(FASTSTARTUP CC) _OnPowerEvent - Enter Suspend stat.");
                                this.Suspended = true;
                                lock (this)
                                {
                                    _manager.OnSuspend();
                                    Thread.Sleep(250);
                                    try
                                    {
                                        Logger.Instance.Warn("(FASTSTARTUP CC) _OnPowerEvent - will Empty Working Set...");
                                        // Has its own try/catch, so a failure here is logged
                                        // without skipping the closing log line or leaving the
                                        // lock early.
                                        Marshaling.EmptyWorkingSet(System.Diagnostics.Process.GetCurrentProcess().Handle);
                                        Logger.Instance.Warn("(FASTSTARTUP CC) _OnPowerEvent -Working Set was cleared.");
                                    }
                                    catch (Exception empEx)
                                    {
                                        Logger.Instance.Error("_OnPowerEvent Error - " + empEx.Message);
                                    }

                                    Logger.Instance.Warn("(FASTSTARTUP CC) _OnPowerEvent - Manager is suspended.");
                                }
                            }
                            else
                            {
                                Logger.Instance.Warn("(FASTSTARTUP CC) _OnPowerEvent - ALREADY in suspend stat...");
                            }
                        }
                        // Cleared outside fast startup mode too, so every wake after a suspend
                        // with a logged-in user sends one resume notification.
                        this.Resumed = false;
                    }
                    else if (powerStatus == PowerBroadcastStatus.ResumeSuspend ||
                       powerStatus == PowerBroadcastStatus.ResumeAutomatic)
                    {
                        // This mark will assist AutoUpdate to deceide if the local SystemWatchDogService event we handle
                        // is due to a Wake event or Suspend event.
                        CommonHelper.LastResumeTime = DateTime.Now;
                        // Example: a fast-startup suspend sets Suspended. ResumeAutomatic then
                        // finds Resumed false and Suspended true, restarts the timer for 240000 ms
                        // and runs early resume. A ResumeSuspend that follows sees Resumed true
                        // and skips both blocks. 240 seconds later the timer runs the full resume.
                        if (_fastStartupMode && !Resumed)
                        {
                            Logger.Instance.Warn("(FASTSTARTUP CC) _OnPowerEvent - Enter " + powerStatus + " stat, Suspended = " + this.Suspended);
                            try
                            {
                                // Without a recorded suspend there is nothing to resume, so
                                // neither the timer nor early resume starts.
                                if (Suspended)
                                {
                                    StopTimer(); // NOTE:- Just to be sure...
                                    // The uint grace time becomes the double interval the timer
                                    // takes; 240000 becomes 240000.0 milliseconds.
                                    StartTimer(Convert.ToDouble(_resumeGraceTime));

                                    lock (this)
                                    {
                                        Logger.Instance.Warn("(FASTSTARTUP CC) _OnPowerEvent - Earlly resuming features...");
                                        _manager.OnEarlyResume();
                                    }
                                }
                            }
                            catch (Exception timerExp)
                            {
                                Logger.Instance.Error("(FASTSTARTUP CC) _OnPowerEvent timer error - " + timerExp.Message);
                            }
                        }

                        // Resumed is set before notifying, so only the first resume event of a
                        // wake sends onSecCenterResume.
                        if (!Resumed)
                        {
                            Logger.Instance.Trace("(FASTSTARTUP CC) Will notify consoles with ResumeSuspend 'onSecCenterResume'...");

                            this.Resumed = true;
                            // Notify the management console about the resume.                   
                            ExManagementConsoleServices.NotifyConsoles(new string[] { ManagementConsoleServices.onSecCenterResume });
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("CntlSrvCommonService OnPowerEvent - " + exc.Message);
            }
            return true;
        }

        public override void _Dispose(bool disposing)
        {
            try
            {
                Logger.Instance.Trace("Service event: _Dispose : " + disposing.ToString());
                // Only fast startup mode ever starts the timer, so only then is it stopped here.
                if (_fastStartupMode)
                    StopTimer();
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("CntlSrvCommonService Dispose - " + exc.Message);
            }
        }
        #endregion

        #region Public
        /// <summary>
        /// Submit an antivirus scan request for the passed paths.
        /// </summary>
        /// <param name="args"></param>
        void ScanNow(string[] args)
        {
            try
            {
                Console.WriteLine("Accepted scan command.");

                // Connects as a client over a local named pipe with the binding configuration
                // named NetPipeBindingControlCenter. The authentication behaviour is added before
                // CreateChannel, which opens the factory.
                using (ChannelFactory<IFeaturesService> channelFactory =
                    new ChannelFactory<IFeaturesService>(
                    new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    // Add client authentication to message protocol
                    channelFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    IFeaturesService featuresService = channelFactory.CreateChannel();
                    if (featuresService == null)
                        throw new InvalidOperationException("Failed creating Features channel");

                    // /scannow /paths:vbd-0; /output:"c:\file.txt" /nowait
                    // /scannow /paths:c:\1;d:\ /output:"c:\file.txt" /nowait
                    var output = args[4].Replace("\"", "").Substring(1);
                    // Arguments are read by fixed position. Index 4 gives the output path with
                    // every quote removed and its first character dropped. Index 2 gives the path
                    // list with its first character dropped, split on ';'. Fewer than five
                    // arguments throw, and the catch below reports the error.
                    var rawPaths = args[2].Substring(1).Split(';');
                    var unique_items = new List<string>();
                    var path = String.Empty;
                    foreach (var ph in rawPaths)
                    {
                        path = ph;
                        path = path.Replace("\"", "");
                        // Just add single dot to folder
                        if (path.Length >= 2 && path.ElementAt(1) == ':')
                        {
                            // A bare drive gets a double backslash appended, and a drive with one
                            // backslash gets one more. So 'd:' and 'd:\' both become 'd:\\' (four
                            // characters), while 'c:\1' is longer and stays as it is. An empty
                            // piece from a trailing ';' is added unchanged.
                            if (path.Length == 2)
                                path += @"\\";
                            else if (path.Length == 3)
                                path += @"\";
                        }

                        unique_items.Add(path);
                    }

                    if (unique_items.Count() == 0)
                    {
                        Console.WriteLine($"Error - Cannot scan, " +
                            $"Requested items does not seem to be valid files or folders.");
                        Logger.Instance.Error($"Error - Cannot scan, " +
                            $"Requested items are not valid folders or files.");
                    }

                    // A fresh GUID names this request; it is passed to the service and also stored
                    // in the packet.
                    var channelID = Guid.NewGuid().ToString();
                    Console.WriteLine($"Requesting Scan, paths-{string.Join(",", unique_items)}, channelID-{channelID}, Putput file path: {output}");
                    AVScanRequestPacket packet = new AVScanRequestPacket(channelID);
                    packet.SetShellScanMode();
                    packet.AddBooleanValue(Protocol.CommandScanner.IsCommandScanner, true);
                    packet.AddValue(Protocol.CommandScanner.OutputFilePath, output);
                    packet.SetScanPaths(unique_items.ToList());
                    // The packet is sent as JSON. A false return becomes an exception, so the
                    // single catch both logs the failure and prints it to the console.
                    if (!featuresService.ScanNow(FeatureType.AntiVirusFeature, channelID, packet.ToJson()))
                    {
                        throw new InvalidOperationException($"Failed, Check if {GlobalVar.BRAND_NAME} Security Center service is running.");
                    }
                    Console.WriteLine("Scan command submitted successfully.");
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error($"Scan command submission error: {exp.Message} ,  " +
                    $"Check if '{GlobalVar.BRAND_NAME} Security Center service' is running");
                Console.WriteLine($"Scan command submission error: {exp.Message} ,  " +
                    $"Check if '{GlobalVar.BRAND_NAME} Security Center service' is running");
            }
        }

        /// <summary>
        /// Update AV signatures or product.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="waitFinish"></param>
        void UpdateNow(FeatureType type, bool waitFinish)
        {
            try
            {
                Console.WriteLine("Accepted update command.");

                using (ChannelFactory<IFeaturesService> channelFactory =
                    new ChannelFactory<IFeaturesService>(
                    new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    // Add client authentication to message protocol
                    channelFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    IFeaturesService featuresService = channelFactory.CreateChannel();
                    if (featuresService == null)
                        throw new InvalidOperationException("Failed creating Features channel");

                    var channelID = Guid.NewGuid().ToString();
                    Console.WriteLine($"Requesting Update, ChannelID-{channelID}");
                    // A false return is turned into an exception and reported like a connection
                    // failure.
                    if (!featuresService.UpdateNow(type, channelID, true))
                    {
                        throw new InvalidOperationException($"Failed, Check if {GlobalVar.BRAND_NAME} Security Center service is running.");
                    }
                    Console.WriteLine("Update command submitted successfully.");
                    // When waiting, the 5-second sleep gives the service time to launch the
                    // updater. The loop then waits for every process named Updater and queries the
                    // list again after each round, so instances started in the meantime are also
                    // awaited. It ends when none remain.
                    if (waitFinish)
                    {
                        Thread.Sleep(5000);
                        List<System.Diagnostics.Process> inprocesses = null;
                        while ((inprocesses = System.Diagnostics.Process.GetProcessesByName("Updater").ToList()) != null && inprocesses?.Count > 0)
                        {
                            Console.WriteLine($"Waiting for {inprocesses?.Count} update instance(s) to complete...");
                            inprocesses.ForEach(x => x.WaitForExit());
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error($"Update command submission error: {exp.Message} ,  " +
                    $"Check if '{GlobalVar.BRAND_NAME} Security Center service' is running");
                Console.WriteLine($"Update command submission error: {exp.Message} ,  " +
                    $"Check if '{GlobalVar.BRAND_NAME} Security Center service' is running");
            }
        }

        /// <summary>
        /// Uninstall primary product (SESC, Firewall, Prevention).
        /// </summary>
        /// <param name="productType"></param>
        void Deactivate(ProductType productType)
        {
            try
            {
                Console.WriteLine($"Accepted Deactivate {productType} command.");

                using (ChannelFactory<IFeaturesService> channelFactory =
                    new ChannelFactory<IFeaturesService>(
                    new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    // Add client authentication to message protocol
                    channelFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    IFeaturesService featuresService = channelFactory.CreateChannel();
                    if (featuresService == null)
                        throw new InvalidOperationException("Failed creating Features channel");

                    // Firewall maps to DeactivateFireWall, Prevention to DeactivatePrevention, and
                    // any other product type to ProductSuiteFeature, so UnknownFeature is never
                    // sent.
                    FeatureType featureType = FeatureType.UnknownFeature;
                    if (productType == ProductType.Firewall)
                        featureType = FeatureType.DeactivateFireWall;
                    else if (productType == ProductType.Prevention)
                        featureType = FeatureType.DeactivatePrevention;
                    else featureType = FeatureType.ProductSuiteFeature;

                    Console.WriteLine($"Requesting Deactivate {productType}, featureType:{featureType}...");
                    // UnInstall's boolean result is the only success signal; false is thrown and
                    // reported by the catch.
                    if (!featuresService.UnInstall(featureType))
                    {
                        throw new InvalidOperationException($"Failed, Check if {GlobalVar.BRAND_NAME} Security Center service is running.");
                    }
                    Console.WriteLine("Deactivate command executed successfully.");
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error($"Deactivate command submission error: {exp.Message} ,  " +
                    $"Check if '{GlobalVar.BRAND_NAME} Security Center service' is running");
                Console.WriteLine($"Deactivate command submission error: {exp.Message} ,  " +
                    $"Check if '{GlobalVar.BRAND_NAME} Security Center service' is running");
            }
        }
        /// <summary>
        /// Handle command line passed arguments.
        /// </summary>
        /// <param name="args"></param>
        void HandleCommand(string[] args)
        {
            // Checks run in a fixed order and the first match wins: scan, then update, then
            // deactivate, then the three local actions. For example, arguments containing both
            // 'scan' and 'updatesigs' only start a scan.
            try
            {
                // Handle scan command.
                if (args.Any(x => x.ToLower().Contains("scan")))
                {
                    ScanNow(args);
                    return;
                }

                // Handle update signatures command.
                if (args.Any(x => x.ToLower().Contains("updatesigs")) || args.Any(x => x.ToLower().Contains("updateproduct")))
                {
                    // 'updatesigs' selects the AntiVirusFeature update and wins if both words
                    // appear. Waiting is the default unless some argument contains 'nowait'.
                    var type = args.Any(x => x.ToLower().Contains("updatesigs")) ? FeatureType.AntiVirusFeature : FeatureType.ProductSuiteFeature;
                    UpdateNow(type, !args.Any(x => x.ToLower().Contains("nowait")));
                    return;
                }
                // Handle deactivate command.
                if (args.Any(x => x.ToLower().Contains("deactivate")))
                {
                    // The product name is the third argument with its slashes removed, parsed
                    // case-sensitively by Enum.Parse. '/Firewall' gives ProductType.Firewall, and
                    // an unknown name throws ArgumentException into the catch below.
                    var productType = (ProductType)Enum.Parse(typeof(ProductType), args[2].Replace("/", ""));
                    Deactivate(productType);
                    return;
                }

                // These three actions only change local state and open no pipe: deleting the route
                // file, or writing Protection.Off or Protection.On to the updater on/off registry
                // value.
                if (args.Any(x => x.ToLower().Contains("onccuninstall")))
                {
                    Logger.Instance.Trace("Performing the Control Center uninstall tasks now...");
                    ObjectModule.RouteTable.Router.DeleteRouteFile();
                }
                // Handle disabling the the AV update manually from CC
                else if (args.Any(x => x.ToLower().Contains("disablesigupdate")))
                {
                    Logger.Instance.Trace("Disabling the av signatures update");
                    RegHelper.SetDwordValue(GlobalVar.SchedulerRootKey, GlobalVar.UpdaterOnOffRegVal, Protection.Off);
                }
                // Handle enabling the the AV update manually from CC
                else if (args.Any(x => x.ToLower().Contains("enablesigupdate")))
                {
                    Logger.Instance.Trace("Enabling the av signatures update");
                    RegHelper.SetDwordValue(GlobalVar.SchedulerRootKey, GlobalVar.UpdaterOnOffRegVal, Protection.On);
                }
                else
                {
                    // Reached by arguments that passed the filter in _OnStart but match no handler
                    // here, such as one containing only 'update'. The exception is logged together
                    // with the joined arguments.
                    throw new ArgumentException("HandleCommand - Unknown command.");
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error($"Command line error: {exc.Message} ," +
                    $" args: {string.Join(",", args) ?? "Null"}");
            }
        }

        #endregion


    }
}
