/*
 * Exposes MainWindowVM.CloseATCReport as a command that is always enabled and ignores its
 * parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Closes the ATC report panel.
    /// </summary>
    public class MainWindowCloseATCReportCommand : ICommand
    {
        /// <summary>
        /// Held without a null check; a null view model fails only when Execute runs.
        /// </summary>
        private readonly MainWindowVM _vm;

        public MainWindowCloseATCReportCommand(MainWindowVM vm)
        {
            _vm = vm;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _vm.CloseATCReport();
        }
    }
}
