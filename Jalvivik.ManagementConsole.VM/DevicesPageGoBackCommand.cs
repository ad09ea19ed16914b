/*
 * Hands each Execute to GoBack on the DevicesPageVM it holds and makes no use of the parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Goes back from a device to the device list.
    /// </summary>
    public class DevicesPageGoBackCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageGoBackCommand(DevicesPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// No subscription is kept, because the enabled state never moves from the true that
        /// CanExecute returns.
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
            vm.GoBack();
        }
    }
}
