/*
 * Command that, when run, asks the ErrorPageVM it was built with to send its link by email. It
 * ignores its parameter and is always enabled.
 */
using System;
using System.Windows.Input;
using System.Windows;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule;
using Jalvivik.ManagementConsole.VM.Settings;
using Jalvivik.ManagementConsole.VM;

namespace Jalvivik.ManagementConsole.VM
{
    public class ErrorPageEmailCommand : ICommand
    {
        private readonly ErrorPageVM vm;
        public ErrorPageEmailCommand(ErrorPageVM _obj)
        {
            vm = _obj;
        }

        #region ICommand Members

        /// <summary>
        /// Handlers are discarded, so the command never signals a change and bound controls stay
        /// enabled.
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
            vm.EmailLink();
        }

        #endregion
    }
}
