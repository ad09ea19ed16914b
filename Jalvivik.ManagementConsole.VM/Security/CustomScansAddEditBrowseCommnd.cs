using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Opens the browse dialog to add paths to the edited scan. Always executable.
    /// </summary>
    public class CustomScansAddEditBrowseCommnd : ICommand
    {
        private readonly CustomScansAddEditVM vm;

        public CustomScansAddEditBrowseCommnd(CustomScansAddEditVM _obj)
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
            vm.Browse();
        }
    }
}
