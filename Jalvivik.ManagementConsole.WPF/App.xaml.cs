using System;
using System.Linq;
using System.Windows;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM;
using Jalvivik.ObjectModule;

namespace Jalvivik.ManagementConsole.WPF
{
    /// <summary>
    /// Start of the console. A second instance only forwards its arguments to the running one
    /// through the console queue and exits. The first instance starts the queue watcher, hands the
    /// commands it receives to InteractivityVM, shows the main window and loads the first page.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                // Instances are counted by the product's queue name, so each product type keeps
                // its own single instance.
                string queueName = ExManagementConsoleServices.ProductToQueueName(ExManagementConsoleServices.ProductType);
                if (ProcessHelper.GetNumberOfRunningInstances(queueName) > 1)
                {
                    Logger.Instance.Trace("Console already running - forwarding: " + string.Join(" ", e.Args));
                    ExManagementConsoleServices.NotifyConsoleOnce(ExManagementConsoleServices.ProductType, e.Args, null, e.Args);
                    // Shutdown does not end this method, so the return keeps the rest of startup
                    // from running in the forwarding instance.
                    Shutdown();
                    return;
                }

                ResourceMgr.Instance.Init();
                ResourceMgr.Instance.AddManagementConsoleResource();

                ExManagementConsoleServices.StartServerWatcher();
                ExManagementConsoleServices._exManagementConsoleServicesHandler +=
                    (cmdType, data, extraArgs) => InteractivityVM.Instance.ExecuteCommand(cmdType, data, extraArgs);
                // The Shutdown event may be raised off the UI thread, so the call is queued on the
                // dispatcher.
                InteractivityVM.Instance.Shutdown += (sender, args) => Dispatcher.BeginInvoke(new Action(Shutdown));

                MainWindow = new MainWindow();
                MainWindow.Show();

                // The arguments go through the same parse as a second instance's; "FirstLoad" makes
                // the command resolve the application state and build the menu.
                ExManagementConsoleServices.ExecuteArgs(e.Args, e.Args.Concat(new[] { "FirstLoad" }).ToArray());
            }
            catch (Exception ex)
            {
                // Any startup failure is logged with its message only and closes the application.
                Logger.Instance.Error("Error - " + ex.Message);
                Shutdown();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // This also runs when a second instance exits after forwarding, where no watcher was
            // started, so StopServerWatcher must accept that case.
            ExManagementConsoleServices.StopServerWatcher();
            base.OnExit(e);
        }
    }
}
