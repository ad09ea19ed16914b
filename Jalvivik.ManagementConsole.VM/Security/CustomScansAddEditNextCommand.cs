using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Moves the add/edit dialog from names and paths to its schedule step. Always executable.
    /// </summary>
    public class CustomScansAddEditNextCommand : ICommand
    {
        private readonly CustomScansAddEditVM vm;

        public CustomScansAddEditNextCommand(CustomScansAddEditVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// CanExecute always returns true, so handlers are ignored and this event is never raised.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.Next();
        }
    }
}
