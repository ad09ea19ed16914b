/*
 * Runs the startup of a WPF setup application. Application_Startup copies the command-line
 * arguments, may replace them with those read from an args file, and loads language resources. It
 * may also show a warning dialog and relaunch itself through the "runas" verb. HandleAutoResume
 * then keeps a single instance through a named event held in _event. When the app was started from
 * the Run registry key without admin rights, it asks for elevation and relaunches itself; when
 * re-entered elevated, it asks the installer service to take over. Otherwise
 * InteractivityVM.FirstLoad gets three callbacks, marshalled to the dispatcher, that show the main
 * window, show the update window or shut down with an exit code.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Configuration;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.Setup.VM;

namespace Jalvivik.Setup.WPF
{
    public partial class App
    {
        private MainWindow _mainWindow;
        /// <summary>
        /// The "Global\" prefix puts the name in the machine-wide kernel namespace, so instances in
        /// other sessions see it too. The rest is built from the brand constant and the
        /// extension-less file name of CommonHelper.GetSelfName, so copies of the program under
        /// other file names use different names.
        /// </summary>
        private static readonly string SHARED_MUTEX_NAME = $"Global\\Mutex_{GlobalVar.BRAND_NAME_NO_SPACES}_{System.IO.Path.GetFileNameWithoutExtension(CommonHelper.GetSelfName())}";
        /// <summary>
        /// While this process holds the single-instance event, it is kept here; CloseEvent releases
        /// it and sets the field back to null.
        /// </summary>
        private EventWaitHandle _event;

        /// <summary>
        /// A missing or unparsable "UseLayoutRounding" app setting gives false; "True" gives true,
        /// while "yes" fails to parse and also gives false.
        /// </summary>
        private bool UseLayoutRounding
        {
            get
            {
                var _useLayoutRounding = false;
                if (bool.TryParse(ConfigurationManager.AppSettings["UseLayoutRounding"], out _useLayoutRounding))
                    return _useLayoutRounding;

                return false;
            }
        }

        /// <summary>
        /// Close and Dispose are tried separately, so a failure in one still lets the other run and
        /// still clears the field. With a null field the method does nothing, so it can be called
        /// more than once.
        /// </summary>
        private void CloseEvent()
        {
            if (_event != null)
            {
                try
                {
                    try
                    {
                        _event.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"CloseEvent: Close Error - {ex.Message}");
                    }

                    try
                    {
                        _event.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"CloseEvent: Dispose Error - {ex.Message}");
                    }

                    // Clearing the field makes later calls, such as the one in Application_Exit
                    // after the relaunch path already ran, skip the release.
                    _event = null;

                    Logger.Instance.Trace("CloseEvent: Event disposed.");
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error($"CloseEvent: Error - {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns _error_ERROR_FATAL_APP_EXIT only after it has itself called Shutdown, and then
        /// the caller must stop. Every other outcome, including an exception caught below, returns
        /// _errorSuccess so that startup goes on.
        /// </summary>
        private int HandleAutoResume(string[] newArgs, string langCode)
        {
            try
            {
                // A non-system, non-admin process started from the Run key outside silent mode
                // waits 20 seconds before the instance check, as the log message explains.
                if (Environment.UserName.ToLower() != "system" && !CommonHelper.IsAdministrator())
                {
                    if (!SetupArgs.SilentSetup(newArgs) && SetupArgs.Contains(SetupArgs.executedByRunRegistry, newArgs))
                    {
                        Logger.Instance.Warn("Application executed by 'Run' registry command, Sleeping 20 seconds, letting system service a chance to take control.");
                        Thread.Sleep(20000);
                        Logger.Instance.Warn("Woke up.");
                    }
                }

                // The instance check runs unless the no-single-instance argument is present. The
                // continues-upgrade argument forces the check even when that argument is there.
                if (!SetupArgs.NoSingleInstacneCheck(newArgs) || SetupArgs.IsContinuesUpgradeSetup(newArgs))
                {
                    // An active event with the shared name means another instance owns it, so this
                    // one shuts down.
                    if (Events.IsActive(SHARED_MUTEX_NAME))
                    {
                        Logger.Instance.Warn("[Event] - Another instance of this application is already running, existing.");
                        Shutdown(GlobalVar.ErrorCodes._errorServiceAlreadyRunning);
                        return GlobalVar.ErrorCodes._error_ERROR_FATAL_APP_EXIT;
                    }

                    // Creating the named event marks this process as the running instance until
                    // CloseEvent is called.
                    _event = Events.CreateNamedEvent(SHARED_MUTEX_NAME);
                    Logger.Instance.Trace("Event engaged.");
                }

                // This uses the same argument test as the sleep above, but without the user-name
                // check.
                if (!SetupArgs.SilentSetup(newArgs) && SetupArgs.Contains(SetupArgs.executedByRunRegistry, newArgs))
                {
                    if (!CommonHelper.IsAdministrator())
                    {
                        Logger.Instance.Warn("Application executed by 'Run' regsitry command and not running as administrator, Promting the Pre-UAC Dialog...");

                        var lnkArticleUrl = URLs.supportUACArticle(langCode);
                        // Display Pre-UAC dialog.
                        var uacWarningWindow = new UACWarningWindow()
                        {
                            lnkArticleUrl = lnkArticleUrl,
                            Topmost = true
                        };
                        // ShowDialog blocks until the user closes the pre-UAC dialog; the event is
                        // released only after that.
                        uacWarningWindow.ShowDialog();
                        // Close event.
                        CloseEvent();
                        // We are here because the application was executed by runOnce regsitry and that the user didn't approve the UAC control that followed.
                        // Therefore we want to get the user UAC approval, which is going to feed elevated with arg=--reentry.
                        Thread.Sleep(100);
                        Logger.Instance.Warn("Application executed by 'Run' regsitry command and not running as administrator, Promting the UAC Dialog...");
                        // The relaunch quotes every argument that contains a space, and doubles a
                        // trailing backslash so it cannot escape the closing quote. For example,
                        // C:\My Dir\ becomes "C:\My Dir\\". The re-entry argument is appended so
                        // the elevated copy takes the branch below. The event was closed first, so
                        // that copy does not find it active and exit.
                        ProcessHelper.ShellExecute(CommonHelper.GetSelfName(), string.Join(" ", newArgs.Select(a => a.Contains(" ") ? "\"" + a + (a.EndsWith("\\") ? "\\" : string.Empty) + "\"" : a)) + " " + SetupArgs.shellExecuteReEntry, "runas");
                        // Shutdown and existing.
                        Shutdown(GlobalVar.ErrorCodes._error_ERROR_ELEVATION_REQUIRED);
                        // Shutdown only queues the exit, so this return code tells
                        // Application_Startup to stop.
                        return GlobalVar.ErrorCodes._error_ERROR_FATAL_APP_EXIT;
                    }

                    // This branch is reached only by an administrator process, because the
                    // non-admin case returned above.
                    if (SetupArgs.Contains(SetupArgs.shellExecuteReEntry, newArgs))
                    {
                        Logger.Instance.Trace("Re-Entry - Application executed by Run regsitry command and user approved UAC prompt, we're running as administrator, continuing...");

                        // The installer service is expected to signal this named event as its
                        // response; the wait below uses it.
                        using (var eve = Events.CreateNamedEvent(GlobalVar.INSTALL_SRV_EXECUTENOW_EVENT))
                        {
                            Logger.Instance.Trace($"Re-Entry - Event created:{eve != null}");

                            if (eve != null)
                            {
                                Logger.Instance.Trace($"Re-Entry - Installer service status, installed:{ServiceHelper.IsInstalled(GlobalVar.INSTALLER_SRV_NAME)}, running:{ServiceHelper.IsRunning(GlobalVar.INSTALLER_SRV_NAME)}");

                                if (ServiceHelper.IsInstalled(GlobalVar.INSTALLER_SRV_NAME))
                                {
                                    Logger.Instance.Trace($"Re-Entry - Stopping {GlobalVar.INSTALLER_SRV_NAME}...");
                                    // The service is stopped and then started again with the
                                    // execute-now request as its start argument.
                                    ServiceHelper.StopService(GlobalVar.INSTALLER_SRV_NAME, 60);

                                    Logger.Instance.Trace($"Re-Entry - Installer service running:{ServiceHelper.IsRunning(GlobalVar.INSTALLER_SRV_NAME)}, Starting {GlobalVar.INSTALLER_SRV_NAME}...");
                                    ServiceHelper.StartService(GlobalVar.INSTALLER_SRV_NAME, 60, new string[] { SetupArgs.RequestInstallSrvExecuteNow });

                                    if (ServiceHelper.IsRunning(GlobalVar.INSTALLER_SRV_NAME))
                                    {
                                        // The single-instance event is released before waiting, so
                                        // from here on Events.IsActive on the shared name no
                                        // longer finds this process.
                                        CloseEvent();

                                        Logger.Instance.Trace("Re-Entry - Waiting for installer service response...");
                                        // WaitAny with a single handle returns 0 if the handle is
                                        // signalled within 10000 ms; on timeout it returns
                                        // WaitHandle.WaitTimeout (258).
                                        var waitCode = WaitHandle.WaitAny(new WaitHandle[] { eve }, 10000);

                                        // Errors from Close and Dispose are swallowed. The handle
                                        // is closed again later in this block and again by the
                                        // using statement, and repeating Dispose on a WaitHandle
                                        // has no effect.
                                        try { if (eve != null) eve.Close(); eve?.Dispose(); } catch (Exception) { }

                                        Logger.Instance.Trace($"Re-Entry - installer service response:{waitCode}");

                                        // If signalled, the service takes over and this process
                                        // exits. On timeout, normal startup goes on without the
                                        // single-instance event.
                                        if (waitCode == 0)
                                        {
                                            Logger.Instance.Trace("Re-Entry - Existing and letting the installer service to kick the installer");
                                            Shutdown(GlobalVar.ErrorCodes._errorServiceAlreadyRunning);
                                            return GlobalVar.ErrorCodes._error_ERROR_FATAL_APP_EXIT;
                                        }
                                        else
                                            Logger.Instance.Warn("Re-Entry - Installer service didn't respond, continuing...");
                                    }
                                    else
                                        Logger.Instance.Warn("Re-Entry - Installer Service is not running, continuing...");
                                }

                                try { if (eve != null) eve.Close(); eve?.Dispose(); } catch (Exception) { }
                            }
                        }
                    }
                }

                return GlobalVar.ErrorCodes._errorSuccess;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"HandleAutoResume Error - {ex.Message}");
            }

            return GlobalVar.ErrorCodes._errorSuccess;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                bool isSystemAccount = Environment.UserName.ToLower() == "system";
                Logger.Instance.Trace($"OnStartup, args: {string.Join(" ", e?.Args)}, Environment.UserName:{Environment.UserName}, System:{isSystemAccount}, IsAdministrator():{CommonHelper.IsAdministrator()}, IsOtherInstanceRunningCount:{CommonHelper.IsOtherInstanceRunning()},IsOtherInstanceRunningEvent:{Events.IsActive(SHARED_MUTEX_NAME)}");

                // base.OnStartup raises Startup, so Application_Startup runs inside this try. Its
                // exceptions end up logged here as warnings, and the application then shuts down.
                base.OnStartup(e);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn($"OnStartup Error - {ex.Message}");
                Shutdown(GlobalVar.ErrorCodes._error_ERROR_FATAL_APP_EXIT);
            }
        }

        /// <summary>
        /// The order matters: arguments are settled first, then resources are loaded, then the
        /// warning path, the auto-resume checks and finally FirstLoad.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Logger.Instance.Trace($"Application_Startup - Application is starting..., args: {string.Join(" ", e?.Args)}");

            // What do we get?
            var args = new string[] { };
            // Arguments are copied so that replacing them leaves e.Args intact.
            // SetupProperties.sLoad and the exit callback still read the original e.Args.
            if (e.Args != null)
            {
                args = new string[e.Args.Length];
                e.Args.CopyTo(args, 0);
            }

            // Check the args file.
            if (SetupArgs.Contains(SetupArgs.argsFilePath, args))
            {
                Logger.Instance.Trace("Application_Startup - args contains args file path, processing...");

                // GetFileArgs receives the args-file path value and the original arguments, and
                // its result replaces the whole array.
                args = SetupHelper.ContinuesInstall.GetFileArgs(SetupArgs.GetArgValue(args, SetupArgs.argsFilePath), e.Args);

                Logger.Instance.Trace($"Application_Startup - New Args: {string.Join(" ", args)}");
            }

            Logger.Instance.Trace("Determining lang:");

            var props = ObjectModule.Setup.SetupProperties.sLoad(e.Args);

            // Resources for every supported language are added first, then the resource for the
            // language chosen in props.
            ResourceMgr.Instance.AddSetupUIResources(LangHelper.GetSupportedLangugeCodes());
            ResourceMgr.Instance.AddSetupUIResource(props.Lang);

            if (SetupArgs.Contains(SetupArgs.showLaterInstallWrnDlg, args))
            {
                Logger.Instance.Warn("Will now show LaterInstall warn dialog, call ProcessHelper.ShellExecute, and exit.");

                var _warningWindow = new WarningWindow();
                _warningWindow.WarningTitle = ResourceMgr.Instance.GetStringValue("JID_SETUP_TITLE_UAC_WARNING");
                _warningWindow.WarningMessage = string.Format(ResourceMgr.Instance.GetValue("JID_UI_UpdatingTwoProducts"), "PC Tune-up", "Internet Security Suite", "PC Tune-up", "Internet Security Suite");
                _warningWindow.ShowDialog();

                Logger.Instance.Warn("LaterInstall warn dialog: User clicked continue.");

                // The warning argument is removed before the relaunch, so the elevated copy does
                // not show the dialog again; the re-entry argument is appended as in
                // HandleAutoResume.
                var newArgs = ArgsHelper.ReplaceArg(args, SetupArgs.showLaterInstallWrnDlg, null);
                ProcessHelper.ShellExecute(CommonHelper.GetSelfName(), string.Join(" ", newArgs.Select(a => a.Contains(" ") ? "\"" + a + (a.EndsWith("\\") ? "\\" : string.Empty) + "\"" : a)) + " " + SetupArgs.shellExecuteReEntry, "runas");
                Shutdown(GlobalVar.ErrorCodes._error_ERROR_ELEVATION_REQUIRED);
                return;
            }

            // Handle auto-resume and user prompt
            if (this.HandleAutoResume(args, props.Lang) == GlobalVar.ErrorCodes._error_ERROR_FATAL_APP_EXIT)
                return;

            // Start the default first load process.
            if (!InteractivityVM.Instance.FirstLoad(args,
                    /* (DataContext) here will be using MainWindowVM */
                    (dataContext) => {
                        // Dispatcher.Invoke runs the work on the UI thread and blocks the calling
                        // thread until it finishes, so FirstLoad may call these callbacks from any
                        // thread.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
                        {
                            // A repeated call reuses the same main window; only the first call
                            // creates it.
                            if (this._mainWindow == null)
                                this._mainWindow = new MainWindow();

                            this._mainWindow.UseLayoutRounding = this.UseLayoutRounding;
                            // Setting Topmost to true around Show brings the window to the front,
                            // and clearing it afterwards stops it from staying above other
                            // windows.
                            this._mainWindow.Topmost = true;
                            this._mainWindow.DataContext = dataContext;
                            this._mainWindow.Show();
                            this._mainWindow.Topmost = false;
                        }));
                    }, 
                    /* (DataContext) here will be using UpdateWindowVM */
                    (dataContext) => {
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
                        {
                            // Unlike the main window, a new update window is created on every
                            // call.
                            var _w = new UpdateWindow();
                            _w.Topmost = true;
                            _w.DataContext = dataContext;
                            _w.UseLayoutRounding = this.UseLayoutRounding;
                            _w.Show();
                            _w.Topmost = false;
                        }));
                    },
                    /* Here will exit with some exit code */
                    (exitCode) => {
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
                        {
                            // When run by MSI, the exit code goes through ErrorCodeToMSIError
                            // first.
                            var exitCode2 = SetupArgs.IsExecutedByMSI(e.Args) ? CommonHelper.ErrorCodeToMSIError(exitCode) : exitCode;

                            Logger.Instance.Trace($"Exiting with exit code = {exitCode2}");

                            Shutdown(exitCode2);
                        }));
                    }))
            {
                // When FirstLoad returns false, the app exits with the code stored in
                // InteractivityVM.
                Logger.Instance.Trace($"Exiting with exit code = {InteractivityVM.Instance.ExitCode}");

                Shutdown(InteractivityVM.Instance.ExitCode);
            }
        }

        /// <summary>
        /// The view model is notified first, then the single-instance event is released, and the
        /// resource manager is torn down last.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Logger.Instance.Trace("Application is existing...");

            InteractivityVM.Instance.ClosingApp();

            CloseEvent();

            ResourceMgr.Instance.DeInit();

            ResourceMgr.Instance.DeInitResources();
        }
    }
}
