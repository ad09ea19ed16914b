/*
 * Forwards a remove-all click to CustomScansAddEditVM.RemoveAll, with no parameter and no enable
 * condition.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Clears every path of the edited scan. Always executable.
    /// </summary>
    public class CustomScansAddEditRemoveAllCommand : ICommand
    {
        /// <summary>
        /// Readonly, so the command stays tied to the dialog view model it was built with.
        /// </summary>
        private readonly CustomScansAddEditVM vm;

        public CustomScansAddEditRemoveAllCommand(CustomScansAddEditVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// The button stays enabled whatever the path list holds, even when it is empty.
        /// </summary>
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.RemoveAll();
        }
    }
}
