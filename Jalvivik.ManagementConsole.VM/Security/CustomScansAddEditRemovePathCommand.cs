using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Removes the path row given as the parameter from the edited scan. Always executable.
    /// </summary>
    public class CustomScansAddEditRemovePathCommand : ICommand
    {
        private readonly CustomScansAddEditVM vm;

        public CustomScansAddEditRemovePathCommand(CustomScansAddEditVM _obj)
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
            // The parameter is forwarded unchanged, and RemovePath removes nothing when it is not
            // a CustomScanPathModel.
            vm.RemovePath(parameter);
        }
    }
}
