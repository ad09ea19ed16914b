/*
 * Wraps SecureNowStatusVM.SecureNow as an always-enabled command, so a bound button can call it;
 * the parameter is ignored.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Home
{
    /// <summary>
    /// Opens the Secure Now page, which fixes every open issue.
    /// </summary>
    public class SecureNowStatusSecureNowCommand : ICommand
    {
        private readonly SecureNowStatusVM vm;

        public SecureNowStatusSecureNowCommand(SecureNowStatusVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Subscriptions are dropped because CanExecute never changes, so nothing needs to requery
        /// it.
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
            vm.SecureNow();
        }
    }
}
