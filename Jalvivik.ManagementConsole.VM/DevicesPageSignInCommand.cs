/*
 * Forwards Execute to SignIn on the DevicesPageVM passed to the constructor; the parameter is
 * ignored.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Signs in to see the account's devices.
    /// </summary>
    public class DevicesPageSignInCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageSignInCommand(DevicesPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Handlers are discarded because CanExecute always returns true, so the command never
        /// changes from enabled.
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
            vm.SignIn();
        }
    }
}
