/*
 * Lets the secure-now page's back button call SecureNowPageVM.BackToHomePage through a command
 * that is never disabled.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Leaves the secure-now page for the home page.
    /// </summary>
    public class SecureNowBackToHomePageCommand : ICommand
    {
        private readonly SecureNowPageVM _vm;

        public SecureNowBackToHomePageCommand(SecureNowPageVM vm)
        {
            _vm = vm;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Constant true, so the event accessors can discard subscribers without leaving a stale
        /// enabled state.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _vm.BackToHomePage();
        }
    }
}
