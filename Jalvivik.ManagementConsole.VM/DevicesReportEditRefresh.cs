/*
 * Forwards Execute to DeviceEditRefresh on its DevicesPageVM, so the bound control triggers the
 * re-read; the parameter is unused.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Reads the device shown again.
    /// </summary>
    public class DevicesReportEditRefresh : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesReportEditRefresh(DevicesPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Empty accessors: the always-true CanExecute leaves nothing to signal.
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
            vm.DeviceEditRefresh();
        }
    }
}
