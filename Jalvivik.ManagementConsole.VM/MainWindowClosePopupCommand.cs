/*
 * Exposes MainWindowVM.ClosePopup as a command for a close button; CanExecute is always true and
 * the parameter is unused.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Closes the report modal and the login and account panels.
    /// </summary>
    public class MainWindowClosePopupCommand : ICommand
    {
        private readonly MainWindowVM _vm;

        public MainWindowClosePopupCommand(MainWindowVM vm)
        {
            _vm = vm;
        }

        /// <summary>
        /// Empty accessors drop every subscriber, which is fine since the enabled state never
        /// changes.
        /// </summary>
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
            _vm.ClosePopup();
        }
    }
}
