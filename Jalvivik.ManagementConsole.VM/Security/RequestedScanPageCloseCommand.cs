/*
 * Exposes RequestedScanPageVM.Close as a command that is always enabled; the bound parameter is
 * ignored.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Closes the requested-scan window. Always executable.
    /// </summary>
    public class RequestedScanPageCloseCommand : ICommand
    {
        private readonly RequestedScanPageVM vm;

        public RequestedScanPageCloseCommand(RequestedScanPageVM _obj)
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
        /// Unlike the close-prompt command, no parameter is parsed here; Close is called directly.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            vm.Close();
        }
    }
}
