/*
 * Lazily builds one process-wide MainWindowVM and registers it with ModalView.InitializeModals on
 * first access; every later read returns that same instance.
 */
using Jalvivik.ManagementConsole.VM.Controls;

namespace Jalvivik.ManagementConsole.VM
{
    public sealed class OldNavigation
    {
        private static MainWindowVM _mainWindow;

        public static MainWindowVM MainWindow
        {
            get
            {
                if (_mainWindow == null)
                {
                    _mainWindow = new MainWindowVM();
                    ModalView.InitializeModals(_mainWindow);
                }
                return _mainWindow;
            }
        }
    }
}
