using System;
using System.Linq;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.WebInstaller.setup.Net;

namespace Jalvivik.WebInstaller.VM
{
    /// <summary>
    /// Singleton that drives the installer window and owns the background setup thread; all window
    /// actions go through the delegates handed to FirstLoad.
    /// </summary>
    public sealed class InteractivityVM
    {
        private static volatile InteractivityVM instance;
        private static readonly object syncRoot = new Object();
        private Action<object> _actionMainWindowLoad;
        private Action _actionShutdownApp;
        private Action _actionMainWindowBringToFront;

        private string[] _args;

        private bool _isShuttingDown;

        private BaseWebInstSetup wi;
        private SetupAssests assets;
        private bool _mainWindowLoaded;
        private Thread _taskInstallation;
        private bool _quiet;

        public static InteractivityVM Instance
        {
            get
            {
                // Double-checked lock: the volatile field lets the unlocked first check see a
                // fully built instance, and the second check inside the lock stops two threads
                // both creating one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new InteractivityVM();
                    }
                }

                return instance;
            }
        }

        public MainWindowVM vmMainWindow { get; set; }

        /// <summary>
        /// Read from the setup thread, the close thread and the caller of CloseRequest_MainWindow,
        /// so every access takes the same lock as ShowError and ShowProgress.
        /// </summary>
        public bool IsShuttingDown
        {
            get
            {
                lock (this)
                {
                    return _isShuttingDown;
                }
            }
            set
            {
                lock (this)
                {
                    _isShuttingDown = value;
                }
            }
        }


        public bool FirstLoad(string[] args, Action<Object> actionMainWindowLoad, Action actionMainWindowBringToFront, Action actionShutdownApp)
        {

            // Quiet mode is on when any argument equals "quiet" ignoring case; the whole argument
            // must match, so "-quiet" does not count.
            _quiet = args.Any(arg => arg.ToLower() == "quiet");

            _args = args;

            // In quiet mode the load and bring-to-front actions become no-ops, so errors and
            // progress still update the view model but no window is shown or raised.
            _actionMainWindowLoad = _quiet ? obj => { } : actionMainWindowLoad;
            _actionShutdownApp = actionShutdownApp;
            _actionMainWindowBringToFront = _quiet ? () => { } : actionMainWindowBringToFront;

            vmMainWindow = new MainWindowVM();

            // Setup runs on its own thread so the caller returns at once; CloseRequest_MainWindow
            // later joins this thread.
            _taskInstallation = new Thread(WebInstaller);

            _taskInstallation.Start();
            return true;
        }


        /// <summary>
        /// Order is fixed: OnStart, then the prerequisite check, then OnPerformAction; any failed
        /// step shows its error and stops. OnComplete always runs in finally, even after a failure
        /// or an exception.
        /// </summary>
        private void WebInstaller()
        {
            var result = new SetupResult();
            try
            {
                assets = null;
                wi = new BaseWebInstSetup();

                // The arguments are joined back into one space-separated string, e.g. {"quiet",
                // "x"} becomes "quiet x".
                result = wi.OnStart(string.Join(" ", _args), out assets);

                if (!result.Success)
                {
                    ShowError(result.ErrorTitle, result.ErrorMsg);
                    return;
                }

                // apply the company title and logo asap
                vmMainWindow.ApplyAssets(assets.Title, assets.CompanyLogoPath);

                result = wi.OnCheckPreRequisites();
                if (!result.Success)
                {
                    ShowError(result.ErrorTitle, result.ErrorMsg);
                    return;
                }

                result = wi.OnPerformAction(callback => {
                    // Progress is compared as the exact string "100", so a value such as "100.0"
                    // will not raise the window.
                    if (callback.Progress == "100")
                    {
                        _actionMainWindowBringToFront?.Invoke();
                    }
                    ShowProgress(callback);
                });

                if (!result.Success)
                {
                    ShowError(result.ErrorTitle, result.ErrorMsg);
                }
                // Raised after both success and failure so the final state is in front before the
                // application shuts down.
                _actionMainWindowBringToFront?.Invoke();

                if (result.Success)
                {
                    CloseRequest_WebInstaller();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                try
                {
                    ShowError("", "UNKNOWN_ERROR");
                }
                catch (Exception exception)
                {
                    try
                    {
                        // it is possible that the handle has not been created yet even though it should be
                        Logger.Instance.Error("Failed to show error - " + exception);
                    }
                    catch 
                    {
                    }
                }
            }
            finally
            {
                try
                {
                    wi?.OnComplete();
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Failed to call OnComplete - " + e);
                }
            }
        }


        public void CloseRequest_MainWindow()
        {
            //INFO: this function is only supposed to be called from MAINWINDOW Close Event

            if (IsShuttingDown) return;

            // Runs on a new thread because it blocks on Join until setup ends; the first call sets
            // IsShuttingDown, so later close requests return at once.
            new Thread(() =>
            {
                try
                {
                    IsShuttingDown = true;

                    // The company name gets a trailing colon only when one is present; with no
                    // assets both texts are empty.
                    vmMainWindow.ShowExisting(assets?.CompanyName != null ? assets?.CompanyName + ":" : "", assets?.AbortMessage ?? "");
                    _actionMainWindowBringToFront?.Invoke();
                    wi?.Abort();
                    _taskInstallation.Join();
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Failed to abort or join installation thread - " + e);
                }
                finally
                {
                    try
                    {
                        // In finally, so the application shuts down even if abort or join throws.
                        _actionShutdownApp.Invoke();
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("Failed to shutdown - " + e);
                    }
                }
            }).Start();
        }

        private void CloseRequest_WebInstaller()
        {
            // Skipped when a window close has already started shutdown, so the shutdown action is
            // not invoked twice.
            if (IsShuttingDown) return;

            try
            {
                IsShuttingDown = true;
                _actionShutdownApp.Invoke();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to shutdown - " + e);
            }
        }


        private void ShowError(string title, string errorMessage)
        {
            // Once shutting down, errors are no longer shown, so an abort-caused failure does not
            // cover the abort message.
            if (IsShuttingDown) return;

            lock (this)
            {
                try
                {
                    vmMainWindow.ShowError(title, errorMessage);

                    // The window is loaded lazily on the first error or progress; under the lock
                    // this happens once only.
                    if (!_mainWindowLoaded)
                    {
                        _actionMainWindowLoad.Invoke(vmMainWindow);
                        _mainWindowLoaded = true;
                    }
                    _actionMainWindowBringToFront?.Invoke();
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Failed to show error message - " + e);
                }
            }
        }

        private void ShowProgress(SetupCallBackItem cbi)
        {
            if (IsShuttingDown) return;

            lock (this)
            {
                try
                {
                    vmMainWindow.ShowProgress(cbi);

                    if (!_mainWindowLoaded)
                    {
                        _actionMainWindowLoad.Invoke(vmMainWindow);
                        _mainWindowLoaded = true;
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Failed to show progress - " + e);
                }
            }
        }
    }
}
