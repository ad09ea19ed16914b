/*
 * Binds a refresh button to SecurityHistoryVM.Refresh through a command that is never disabled.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Reloads the history lists. Always executable.
    /// </summary>
    public class SecuriryHistoryRefreshCommand : ICommand
    {
        private readonly SecurityHistoryVM vm;

        public SecuriryHistoryRefreshCommand(SecurityHistoryVM _obj)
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

        /// <summary>
        /// Repeated clicks each call Refresh; nothing here blocks a second call while one is in
        /// progress.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            vm.Refresh();
        }
    }
}
