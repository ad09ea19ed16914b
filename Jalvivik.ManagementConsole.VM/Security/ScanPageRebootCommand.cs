/*
 * Forwards a reboot click to ScanPageVM.RebootRequest through a command that is never disabled.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Asks for the reboot the scan's remediation needs. Always executable.
    /// </summary>
    public class ScanPageRebootCommand : ICommand
    {
        /// <summary>
        /// Set once in the constructor; a null view model only fails when Execute runs.
        /// </summary>
        private readonly ScanPageVM vm;

        public ScanPageRebootCommand(ScanPageVM _obj)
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
        /// Nothing is asked here before RebootRequest; the parameter is ignored.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            vm.RebootRequest();
        }
    }
}
