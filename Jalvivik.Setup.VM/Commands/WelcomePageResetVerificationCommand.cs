using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Welcome page: asks a new verification question.
    /// </summary>
    public class WelcomePageResetVerificationCommand : ICommand
    {
        private readonly WelcomePageVM vm;

        public WelcomePageResetVerificationCommand(WelcomePageVM _obj)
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
            // Each Execute asks the view model for a new question. The command parameter plays no
            // part and may be null.
            this.vm.ResetVerificationQuestion();
        }
    }
}
