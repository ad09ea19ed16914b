/*
 * Forwards a button press to the status page's PerformanceScan method. CanExecute always returns
 * true and subscriptions to CanExecuteChanged are dropped, so the command is never disabled.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Home
{
    /// <summary>
    /// Opens the performance page and starts its scan.
    /// </summary>
    public class SecureNowStatusPerformanceScanCommand : ICommand
    {
        private readonly SecureNowStatusVM vm;

        public SecureNowStatusPerformanceScanCommand(SecureNowStatusVM _obj)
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
            vm.PerformanceScan();
        }
    }
}
