/*
 * Lets the scan page's back button call ScanPageVM.BackFromScan through an always-enabled command.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Leaves the scan page. Always executable.
    /// </summary>
    public class ScanPageBackFromScan : ICommand
    {
        private readonly ScanPageVM vm;

        public ScanPageBackFromScan(ScanPageVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Returns true whatever the scan state, so the command never blocks the click.
        /// </summary>
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.BackFromScan();
        }
    }
}
