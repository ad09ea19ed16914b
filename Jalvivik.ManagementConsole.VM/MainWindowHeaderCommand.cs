using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Header buttons (Minimize, Close, About, Login, Logout, Home, Account, Settings, Support); the parameter names the button.
    /// </summary>
    public class MainWindowHeaderCommand : ICommand
    {
        private readonly MainWindowVM _vm;

        public MainWindowHeaderCommand(MainWindowVM vm)
        {
            _vm = vm;
        }

        /// <summary>
        /// Add and remove do nothing, so the command never signals a CanExecute change.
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
            // A parameter that is not a string, or names no known button, does nothing.
            _vm.HeaderCommand(parameter);
        }
    }
}
