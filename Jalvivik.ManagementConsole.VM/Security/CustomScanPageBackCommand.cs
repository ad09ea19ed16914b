using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Leaves the one-off custom scan page for the security overview. Always executable.
    /// </summary>
    public class CustomScanPageBackCommand : ICommand
    {
        private readonly CustomScanPageVM vm;

        public CustomScanPageBackCommand(CustomScanPageVM _obj)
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
            vm.Back();
        }
    }
}
