using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Error page primary button: closes the error page (with the reboot choice).
    /// </summary>
    public class ErrorPageFinishCommand : ICommand
    {
        private readonly ErrorPageVM vm;

        public ErrorPageFinishCommand(ErrorPageVM _obj)
        {
            // No null check here. A null view model fails only when the button is pressed.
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
            // The command parameter is ignored, so nothing from the button reaches Finish.
            this.vm.Finish();
        }
    }
}
