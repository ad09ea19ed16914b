using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Error page support e-mail link.
    /// </summary>
    public class ErrorPageSupportEmailCommand : ICommand
    {
        private readonly ErrorPageVM vm;

        public ErrorPageSupportEmailCommand(ErrorPageVM _obj)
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
            // The parameter is ignored. SupportEmail takes no argument, so any address comes from
            // the view model.
            this.vm.SupportEmail();
        }
    }
}
