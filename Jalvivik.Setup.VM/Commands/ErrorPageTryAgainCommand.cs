using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Error page retry button.
    /// </summary>
    public class ErrorPageTryAgainCommand : ICommand
    {
        private readonly ErrorPageVM vm;

        public ErrorPageTryAgainCommand(ErrorPageVM _obj)
        {
            // No null check here. A null view model surfaces only when retry is pressed.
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
            // The parameter is ignored, and the retry takes no input from the button.
            this.vm.TryAgain();
        }
    }
}
