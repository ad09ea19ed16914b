/*
 * Binds a pause button to ScanPageVM.PauseScan; the command neither checks nor passes its
 * parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Pauses the running scan. Always executable.
    /// </summary>
    public class ScanPagePauseCommand : ICommand
    {
        private readonly ScanPageVM vm;

        public ScanPagePauseCommand(ScanPageVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Enabled regardless of whether a scan is running or already paused.
        /// </summary>
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.PauseScan();
        }
    }
}
