/*
 * Binds a report button to ScanPageVM.ShowReport as an always-enabled command with an ignored
 * parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Shows the report of the finished scan. Always executable.
    /// </summary>
    public class ScanPageReportCommand : ICommand
    {
        private readonly ScanPageVM vm;

        public ScanPageReportCommand(ScanPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Handlers are discarded; the button's enabled state never has to be re-read.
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
            vm.ShowReport();
        }
    }
}
