using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Welcome page support e-mail link.
    /// </summary>
    public class WelcomePageSupportEmailCommand : ICommand
    {
        private readonly WelcomePageVM vm;

        public WelcomePageSupportEmailCommand(WelcomePageVM _obj)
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
            // Any parameter is ignored. SupportEmail runs on each Execute because CanExecute never
            // returns false.
            this.vm.SupportEmail();
        }
    }
}
