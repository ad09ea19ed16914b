using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Runs the action link of a modal report line (a system action, URL, folder or mail link).
    /// </summary>
    public class MainWindowModalActionComand : ICommand
    {
        private readonly MainWindowVM _vm;

        public MainWindowModalActionComand(MainWindowVM vm)
        {
            _vm = vm;
        }

        /// <summary>
        /// Handlers are dropped, so CanExecute is never queried again.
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
            // A parameter that is not a string becomes null through the cast and is still passed
            // on.
            _vm.ModalAction(parameter as string);
        }
    }
}
