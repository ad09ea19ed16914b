/*
 * Cancel command for WebSecurityAddProfileVM that can always execute and forwards every Execute
 * call to the view model's Cancel method.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    public class WebSecurityAddProfileCancelCommand : ICommand
    {
        private readonly WebSecurityAddProfileVM vm;

        public WebSecurityAddProfileCancelCommand(WebSecurityAddProfileVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Handlers are discarded and the event is never raised, since CanExecute never changes.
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
            vm.Cancel();
        }
    }
}
