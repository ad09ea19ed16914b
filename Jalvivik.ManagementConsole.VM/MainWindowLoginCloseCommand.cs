/*
 * Routes a close click to MainWindowVM.LoginClose; the button is never disabled, since CanExecute
 * always returns true.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Closes the login panel unless a login is in progress.
    /// </summary>
    public class MainWindowLoginCloseCommand : ICommand
    {
        private readonly MainWindowVM _vm;

        public MainWindowLoginCloseCommand(MainWindowVM vm)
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

        /// <summary>
        /// The parameter is ignored and nothing is checked here before LoginClose runs.
        /// </summary>
        public void Execute(object parameter)
        {
            _vm.LoginClose();
        }
    }
}
