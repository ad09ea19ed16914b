using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Starts the one-off custom scan with the paths listed on the page. Always executable.
    /// </summary>
    public class CustomScanPageScanCommand : ICommand
    {
        private readonly CustomScanPageVM vm;

        public CustomScanPageScanCommand(CustomScanPageVM _obj)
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
            vm.StartScan();
        }
    }
}
