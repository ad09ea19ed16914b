/*
 * Starts the messenger's WPF application. It picks a language from the command line, the installed
 * setting or a default, loads that language's resource file, and can listen on a named event for
 * an outside request to shut down. Unhandled exceptions are logged and end the application. Unless
 * an argument turns the check off, a second running instance makes this one exit with an error
 * code. The view model then decides whether a main or a login window is built. On exit, the view
 * model is told first, then the event handle is released, the background wait is cancelled and the
 * resources are unloaded.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static Jalvivik.Common.GlobalVar;

namespace Jalvivik.Messanger.WPF
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Cancelled in OnExit, so the background task blocked in WaitForShutdownCommand wakes up
        /// and returns without closing any window.
        /// </summary>
        readonly CancellationTokenSource cancelWaitForShutdownCommandSource = new CancellationTokenSource();



        private void Application_Startup(object sender, StartupEventArgs e)
        {


            var strTrace = $"Application is starting..., args: {string.Join(" ", e?.Args)}";
            Logger.Instance.Trace(strTrace);
            // Language order: the forced argument first, then the installed language, then
            // LangHelper.DefaultLang, with a warning logged.
            var lang = SetupArgs.GetForcedLang(e.Args);
            if (string.IsNullOrEmpty(lang))
            {
                lang = LangHelper.GetInstalledLanguge();
                if( string.IsNullOrEmpty(lang) )
                {
                    lang = LangHelper.DefaultLang;
                    Logger.Instance.Warn($"No forced lang and no installed lang, fallback to default lang:{lang}", true);
                }
            }
            // The resource file sits in a folder named after the language, next to the executable,
            // as "<exe folder>\<lang>\resource_mc.json".
            var pp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(CommonHelper.GetSelfName()), $@"{lang}\resource_mc.json");
            ResourceMgr.Instance.AddResource(pp);

            if (SetupArgs.SupportShutdown(e.Args)|| SetupArgs.Contains( SetupArgs.shutdownMessageDialog, e.Args ) )
            {
                RegisterToShutdownCommand(e.Args);
            }

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;

            // A duplicate instance exits here, before TLS setup and view model loading, with
            // ErrorCodes._errorServiceAlreadyRunning as its exit code.
            if (!SetupArgs.NoSingleInstacneCheck(e.Args) && CommonHelper.IsOtherInstanceRunning())
            {
                Logger.Instance.Warn($"Will exit since other process is already running.", false);
                Application.Current.Shutdown(GlobalVar.ErrorCodes._errorServiceAlreadyRunning);
                return;
            }
            CommonHelper.SetTLSProperties();

            // FirstLoad takes two callbacks. The first builds MainWindow and the second builds
            // LoginWindow, each on the dispatcher, using the data context it is given. If
            // FirstLoad returns false, the application shuts down.
            if(!VM.InteractivityVM.Instance.FirstLoad(e.Args, dataContext =>
            {
                Dispatcher.Invoke( DispatcherPriority.Normal, new ThreadStart( () => { Jalvivik.Messanger.WPF.MainWindow mainWindow = new MainWindow(); mainWindow.DataContext = dataContext; })  );
            }, dataContext =>
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() => { Jalvivik.Messanger.WPF.LoginWindow loginWindow = new LoginWindow(); loginWindow.DataContext = dataContext; }));
            }))
            {
                Shutdown();
            }
        }




        protected void RegisterToShutdownCommand( string[] args )
        {
            // The event is chosen in this order: a name given with the shutdownMessageDialog
            // argument creates that event; otherwise an existing REQUEST_STOP_MESSENGER event is
            // opened, or created if it is absent. A failed creation is only logged, and then no
            // listener starts.
            string strEventHandle = SetupArgs.GetArgValue(args, SetupArgs.shutdownMessageDialog );
            if (!string.IsNullOrEmpty(strEventHandle))
                eventShutdownCommand = Events.CreateNamedEvent(strEventHandle);

            if ( eventShutdownCommand==null && !EventWaitHandle.TryOpenExisting(GlobalVar.REQUEST_STOP_MESSENGER, out eventShutdownCommand ) )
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
            if (eventShutdownCommand != null)
            {
                // The wait blocks its thread, so it runs on the thread pool and not on the UI
                // thread.
                Task.Run(() => {
                    WaitForShutdownCommand(cancelWaitForShutdownCommandSource.Token);
                }, cancelWaitForShutdownCommandSource.Token);
            }
            

            
        }
        protected void WaitForShutdownCommand(CancellationToken cancelWaitForShutdownCommand)
        {
            if( eventShutdownCommand==null)
            {
                return;
            }
            // WaitAny returns 0 when the shutdown event is signalled and 1 when OnExit cancels the
            // token; only 0 leads to closing the window.
            var groupExited = WaitHandle.WaitAny(new WaitHandle[] { eventShutdownCommand , cancelWaitForShutdownCommand.WaitHandle});
            if (groupExited == 0)
            {
                // This runs on a background thread, so the window must be closed through the
                // dispatcher.
                Dispatcher.Invoke ( DispatcherPriority.Normal, new ThreadStart( () => { MainWindow.Close();  } )  );
            }
        }



        protected override void OnExit(ExitEventArgs e)
        {
            VM.InteractivityVM.Instance.ApplicationClosing();

            if (eventShutdownCommand != null)
            {
                // The field is cleared only if both Close and Dispose completed without throwing.
                bool bSuccess = true;
                try
                {
                    eventShutdownCommand?.Close();
                }
                catch (Exception)
                {
                    bSuccess = false;
                }
                try
                {
                    eventShutdownCommand?.Dispose();
                }
                catch (Exception)
                {
                    bSuccess = false;
                }
                if (bSuccess)
                {
                    eventShutdownCommand = null;
                }
            }
            cancelWaitForShutdownCommandSource.Cancel();
            ResourceMgr.Instance.DeInit();

        }

        /// <summary>
        /// The exception is logged and the application shuts down.
        /// </summary>
        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Instance.Error(e.Exception, false);
            Shutdown();
        }

        /// <summary>
        /// Exceptions from any thread of the domain are logged here, and then Shutdown is
        /// requested.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Instance.Error(e.ExceptionObject, false);
            Shutdown();
        }

        /// <summary>
        /// Set by RegisterToShutdownCommand, read by the waiting task, and released in OnExit.
        /// </summary>
        private EventWaitHandle eventShutdownCommand = null;
    }
}
