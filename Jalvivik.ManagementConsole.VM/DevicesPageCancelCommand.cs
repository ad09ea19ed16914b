/*
 * Forwards Execute to Cancel on the DevicesPageVM it was built with; the command parameter is
 * ignored.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Drops the edits of the device.
    /// </summary>
    public class DevicesPageCancelCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageCancelCommand(DevicesPageVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Always true, so the control stays enabled; the empty CanExecuteChanged accessors match
        /// this, since nothing ever changes.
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
