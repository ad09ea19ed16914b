using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Leaves the Secure Now page for Home.
    /// </summary>
    public class SecureNowBackToHomePageCommand : ICommand
    {
        private readonly SecureNowPageVM vm;

        public SecureNowBackToHomePageCommand(SecureNowPageVM _obj)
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
            vm.BackToHomePage();
        }
    }
}
