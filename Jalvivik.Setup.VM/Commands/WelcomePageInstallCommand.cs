using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Welcome page install (or uninstall) button.
    /// </summary>
    public class WelcomePageInstallCommand : ICommand
    {
        private readonly WelcomePageVM vm;

        public WelcomePageInstallCommand(WelcomePageVM _obj)
        {
            this.vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            // Always executable, so no change is ever raised.
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            // Install is called on every Execute with no guard here, so a repeated invocation
            // reaches the view model twice.
            this.vm.Install();
        }
    }
}
