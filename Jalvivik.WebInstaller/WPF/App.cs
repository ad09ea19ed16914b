/*
 * Starts the installer UI by handing control to InteractivityVM.FirstLoad with three callbacks:
 * one shows the main window, one brings it back to the front, and one shuts the application down.
 * Each callback runs its work on the UI thread through Dispatcher.Invoke, so it can be called from
 * other threads. If FirstLoad returns false, the application shuts down at once.
 */
using Jalvivik.WebInstaller.VM;
using System;
using System.Windows;
using System.Windows.Threading;
using Jalvivik.Common;

namespace Jalvivik.WebInstaller.WPF
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until the show callback runs, so the restore callback does nothing before
        /// then.
        /// </summary>
        private MainWindow windowMain = null;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Logger.Instance.Trace($"Application_Startup, args: { string.Join(" ", e?.Args)}");
            Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;

            if (!InteractivityVM.Instance.FirstLoad(e.Args,

                (dataContext) =>
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, new System.Threading.ThreadStart(() =>
                    {
                        // Topmost is set at creation and cleared right after Show, which brings
                        // the new window to the front without pinning it there.
                        windowMain = new MainWindow()
                        {
                            Topmost = true,
                            DataContext = dataContext
                        };
                        windowMain.Show();
                        windowMain.Topmost = false;
                    }));
                    return;
                },
                () =>
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, new System.Threading.ThreadStart(() =>
                    {
                        if (windowMain != null)
                        {
                            windowMain.WindowState = WindowState.Normal;
                            windowMain.Activate();
                        }
                    }));
                    return;
                },
                () =>
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, new System.Threading.ThreadStart(() =>
                    {
                        Shutdown();
                    }));
                    return;
                }))
            {
                Shutdown();
            }
        }

        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Only logs; Handled is not set, so WPF's default handling still follows.
            Logger.Instance.Error(e.Exception, false);
        }
    }
}
