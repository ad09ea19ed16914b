/*
 * Binds a remove-all button to CustomScanPageVM.RemoveAll; the command's parameter is ignored.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Clears every path from the one-off custom scan. Always executable.
    /// </summary>
    public class CustomScanPageRemoveAllCommand : ICommand
    {
        private readonly CustomScanPageVM vm;

        public CustomScanPageRemoveAllCommand(CustomScanPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Implemented explicitly, so these members are reached only through an ICommand reference,
        /// which is how WPF bindings call them.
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
            vm.RemoveAll();
        }
    }
}
