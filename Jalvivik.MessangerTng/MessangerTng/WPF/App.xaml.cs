/*
 * Starts and stops the WPF messenger client. Startup picks a UI language, loads its resource
 * strings, installs unhandled-exception handlers and passes InteractivityVM.Instance.FirstLoad
 * four callbacks: three build the main, login or message window and one registers a named shutdown
 * event later. A named event can be registered at startup or through that callback, and a
 * background task then waits on it and closes the main window when it is signalled. OnExit
 * notifies the view model, releases the event handle, cancels the waiting task and de-initializes
 * resources.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Jalvivik.ObjectModule;
using Jalvivik.Common;
using Jalvivik.MessangerTng.VM;
using Jalvivik.MessangerTng.WPF.Views;
using System.IO;

namespace Jalvivik.MessangerTng.WPF
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Named event that asks the app to close; set by RegisterToShutdownCommand, waited on by
        /// WaitForShutdownCommand and released in OnExit. The fourth FirstLoad callback skips
        /// registration when it is already set.
        /// </summary>
        private EventWaitHandle eventShutdownCommand;

        /// <summary>
        /// Gets a value indicating whether [use layout rounding].
        /// </summary>
        /// <value><c>true</c> if [use layout rounding]; otherwise, <c>false</c>.</value>
        private bool UseLayoutRounding
        {
            get
            {
                bool useLayoutRounding = false;
                // A missing key or text that is not a boolean, such as "yes", fails TryParse and
                // yields false; "True" or "true" yields true.
                return bool.TryParse(ConfigurationManager.AppSettings["UseLayoutRounding"], out useLayoutRounding) ? useLayoutRounding : false;
            }
        }

        /// <summary>
        /// Handles the Startup event of the Application control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="StartupEventArgs" /> instance containing the event data.</param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Logger.Instance.Trace("Application is starting..., args: " + String.Join(" ", e?.Args));

            // Language order: a forced value from the arguments, then the installed language, then
            // LangHelper.DefaultLang with a warning. For a value L, resources load from
            // L\resource_mc.json beside the executable.
            string lang = e.Args.GetForcedLang();
            if (String.IsNullOrEmpty(lang))
            {
                lang = LangHelper.GetInstalledLanguge();
                if (String.IsNullOrEmpty(lang))
                {
                    lang = LangHelper.DefaultLang;
                    Logger.Instance.Warn("No forced lang and no installed lang, fallback to default lang:" + lang);
                }
            }
            //to initialize resource strings
            ResourceMgr.Instance.AddResource(Path.Combine(Path.GetDirectoryName(CommonHelper.GetSelfName()), $"{lang}\\resource_mc.json"));

            // Registration happens here only when the arguments ask for it; otherwise the view
            // model may request it later through the fourth callback.
            if (e.Args.SupportShutdown() || SetupArgs.Contains(SetupArgs.shutdownMessageDialog, e.Args))
            {
                RegisterToShutdownCommand(e.Args);
            }

            // Handlers are attached before FirstLoad, so a failure while building windows is
            // logged and ends the app.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            CommonHelper.SetTLSProperties();

            int exitCode;
            // Each callback builds its window through Dispatcher.Invoke, which blocks until it has
            // run on the UI thread, whatever thread FirstLoad calls it from.
            if (!InteractivityVM.Instance.FirstLoad(e.Args,
                new Action<object>(dataContext =>
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    // The main and login windows are created and bound here but not shown; only
                    // the message window calls Show.
                    MainWindow mainWindow = new MainWindow();
                    mainWindow.DataContext = dataContext;
                    mainWindow.UseLayoutRounding = UseLayoutRounding;
                }))),
                new Action<object>(dataContext =>
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    LoginWindow loginWindow = new LoginWindow();
                    loginWindow.DataContext = dataContext;
                    loginWindow.UseLayoutRounding = UseLayoutRounding;
                }))),
                new Action<Object>(dataContext =>
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    MessageV2Window messageWindow = new MessageV2Window()
                    {
                        DataContext = dataContext,
                        UseLayoutRounding = UseLayoutRounding
                    };
                    messageWindow.Show();
                }))),
                new Action<string>(shutdownNamedEventName =>
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    if (this.eventShutdownCommand != null) return;
                    RegisterToShutdownCommand(null, shutdownNamedEventName);
                }))), out exitCode))
            {
                // A false result from FirstLoad ends the app with the exit code it returned.
                Shutdown(exitCode);
            }
        }

        /// <summary>
        /// Registers to shutdown command.
        /// </summary>
        protected void RegisterToShutdownCommand(String[] args, String force = null)
        {
            // An explicit name passed as force wins over the name given in the arguments.
            string shutdownEventName = force ?? args.GetArgValue(SetupArgs.shutdownMessageDialog);
            if (!String.IsNullOrEmpty(shutdownEventName))
                eventShutdownCommand = Events.CreateNamedEvent(shutdownEventName);

            // With no name, or if creating it returned null, the shared stop-messenger event is
            // opened or else created; a creation failure is only logged and no waiter starts.
            if (this.eventShutdownCommand == null && !EventWaitHandle.TryOpenExisting(GlobalVar.REQUEST_STOP_MESSENGER, out eventShutdownCommand))
            {
                try
                {
                    eventShutdownCommand = Events.CreateNamedEvent(GlobalVar.REQUEST_STOP_MESSENGER);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Failed to create named event 'stop messenger'. " + ex, false);
                }
            }

            // The waiter runs on a pool thread and can be released through the token cancelled in
            // OnExit.
            if (this.eventShutdownCommand != null)
                Task.Run(new Action(() => this.WaitForShutdownCommand(this.cancelWaitForShutdownCommandSource.Token)), this.cancelWaitForShutdownCommandSource.Token);
        }

        /// <summary>
        /// Cancelled in OnExit so a waiter that is still blocked can return.
        /// </summary>
        private readonly CancellationTokenSource cancelWaitForShutdownCommandSource = new CancellationTokenSource();

        /// <summary>
        /// Waits for shutdown command.
        /// </summary>
        protected void WaitForShutdownCommand(CancellationToken cancelWaitForShutdownCommand)
        {
            if (this.eventShutdownCommand == null) return;

            WaitHandle[] waitHandles = new WaitHandle[2] { eventShutdownCommand, cancelWaitForShutdownCommand.WaitHandle };
            // WaitAny returns the index of the signalled handle: 0 is the shutdown event, 1 is
            // cancellation, which returns without closing anything.
            if (WaitHandle.WaitAny(waitHandles) == 0)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    // The close has to run on the UI thread, so it is sent through the dispatcher
                    // from the waiting thread.
                    this.MainWindow.Close();
                }));
            }
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Application.Exit" /> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.Windows.ExitEventArgs" /> that contains the event data.</param>
        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Instance.Trace("Closing with exit code: " + e.ApplicationExitCode);
            InteractivityVM.Instance.ApplicationClosing();

            if (eventShutdownCommand != null)
            {
                // The field is cleared only when both Close and Dispose succeed; an exception from
                // either is swallowed and leaves the handle in place.
                bool closed = true;
                try { eventShutdownCommand?.Close(); }
                catch (Exception) { closed = false; }
                try { eventShutdownCommand?.Dispose(); }
                catch (Exception) { closed = false; }
                if (closed) eventShutdownCommand = null;
            }
            // Cancelling wakes a waiter still blocked in WaitAny at index 1, so its thread ends
            // without touching the closing window.
            this.cancelWaitForShutdownCommandSource.Cancel();

            ResourceMgr.Instance.DeInit();
        }

        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Dispatcher exceptions are logged and the app shuts down; the exception is not marked
            // handled here.
            Logger.Instance.Error(e.Exception);
            Shutdown();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Exceptions from any thread of the domain are logged before the app is asked to shut
            // down.
            Logger.Instance.Error(e.ExceptionObject);
            Shutdown();
        }
    }
}
