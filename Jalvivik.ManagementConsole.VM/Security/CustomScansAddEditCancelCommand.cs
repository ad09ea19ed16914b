/*
 * Binds the dialog's cancel button to CustomScansAddEditVM.Cancel; the command is always enabled
 * and ignores its parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Closes the add/edit dialog without saving. Always executable.
    /// </summary>
    public class CustomScansAddEditCancelCommand : ICommand
    {
        private readonly CustomScansAddEditVM vm;

        public CustomScansAddEditCancelCommand(CustomScansAddEditVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Subscriptions are thrown away; with a constant CanExecute there is no change to
        /// announce.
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
            vm.Cancel();
        }
    }
}
