/*
 * Forwards Execute to DevicesReportLineClick on its DevicesPageVM, with the parameter as a string.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Runs the action of a device report line (the parameter).
    /// </summary>
    public class DevicesReportLineClick : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesReportLineClick(DevicesPageVM _obj)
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

        void ICommand.Execute(object parameter)
        {
            // The as cast passes null for a null or non-string parameter instead of throwing,
            // unlike the ToString used by the delete commands.
            vm.DevicesReportLineClick(parameter as string);
        }
    }
}
