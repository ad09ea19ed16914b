/*
 * Wires the add/edit dialog's back button to CustomScansAddEditVM.Back via an always-enabled
 * command.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Returns the add/edit dialog to its previous step. Always executable.
    /// </summary>
    public class CustomScansAddEditBackCommand : ICommand
    {
        private readonly CustomScansAddEditVM vm;

        public CustomScansAddEditBackCommand(CustomScansAddEditVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Back receives no argument, so the step to return to depends only on the view model's own
        /// state.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            vm.Back();
        }
    }
}
