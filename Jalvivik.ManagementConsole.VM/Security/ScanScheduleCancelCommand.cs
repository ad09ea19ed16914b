/*
 * Binds the schedule page's cancel button to ScheduleVM.Cancel; always enabled, parameter ignored.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Drops the unsaved schedule changes. Always executable.
    /// </summary>
    public class ScanScheduleCancelCommand : ICommand
    {
        /// <summary>
        /// The schedule view model this command acts on, fixed at construction.
        /// </summary>
        private readonly ScheduleVM vm;

        public ScanScheduleCancelCommand(ScheduleVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// True even when nothing has been changed.
        /// </summary>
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
