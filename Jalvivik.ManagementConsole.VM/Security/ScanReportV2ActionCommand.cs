using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Runs the threat action the report line passes as the parameter. Always executable.
    /// </summary>
    public class ScanReportV2ActionCommand : ICommand
    {
        private readonly ScanReportV2VM vm;

        public ScanReportV2ActionCommand(ScanReportV2VM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Handlers are discarded because CanExecute never changes, so there is never anything to
        /// raise.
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
            // Returns at once, because Action does its work on a worker task.
            vm.Action(parameter);
        }
    }
}
