using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Welcome page: checks the answer to the verification question.
    /// </summary>
    public class WelcomePageConfirmVerificationCommand : ICommand
    {
        private readonly WelcomePageVM vm;

        public WelcomePageConfirmVerificationCommand(WelcomePageVM _obj)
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
            // The command parameter is ignored. A null view model given to the constructor is not
            // rejected there and only throws here.
            this.vm.ConfirmVerification();
        }
    }
}
