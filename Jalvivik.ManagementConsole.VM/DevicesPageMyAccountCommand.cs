/*
 * Forwards Execute to MyAccount on its DevicesPageVM; the command holds no state beyond that view
 * model and ignores the parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Opens the account page online.
    /// </summary>
    public class DevicesPageMyAccountCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageMyAccountCommand(DevicesPageVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Always enabled; no CanExecuteChanged event is ever raised.
        /// </summary>
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.MyAccount();
        }
    }
}
