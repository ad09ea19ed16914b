using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Welcome page seat-limit links; the parameter is "Add" or "Manage".
    /// </summary>
    public class WelcomePageOpenUrlCommand : ICommand
    {
        private readonly WelcomePageVM vm;

        public WelcomePageOpenUrlCommand(WelcomePageVM _obj)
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
            // The null-conditional stops a missing parameter from throwing here. OpenUrl then gets
            // null, and other objects arrive as their ToString text.
            this.vm.OpenUrl(parameter?.ToString());
        }
    }
}
