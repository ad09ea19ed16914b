using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Welcome page: takes the folder picked in the browser.
    /// </summary>
    public class WelcomePageSelectFolderCommand : ICommand
    {
        private readonly WelcomePageVM vm;

        public WelcomePageSelectFolderCommand(WelcomePageVM _obj)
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
            // The command parameter is not passed on, so any folder value bound to it never
            // reaches SelectFolder.
            this.vm.SelectFolder();
        }
    }
}
