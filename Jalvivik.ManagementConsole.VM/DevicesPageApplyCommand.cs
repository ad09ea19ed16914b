/*
 * Forwards Execute to Apply on the DevicesPageVM passed to the constructor and ignores the
 * parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Saves the edited device.
    /// </summary>
    public class DevicesPageApplyCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageApplyCommand(DevicesPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Subscriptions are dropped, since CanExecute is always true and never changes, so the
        /// bound control stays enabled.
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
            vm.Apply();
        }
    }
}
