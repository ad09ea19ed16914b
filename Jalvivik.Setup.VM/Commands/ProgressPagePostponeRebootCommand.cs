using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Progress page: shows the choice of a later reboot.
    /// </summary>
    public class ProgressPagePostponeRebootCommand : ICommand
    {
        private readonly ProgressPageVM vm;

        public ProgressPagePostponeRebootCommand(ProgressPageVM _obj)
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
            // CanExecute stays true, so the button is enabled whatever the progress state.
            this.vm.PostponeReboot();
        }
    }
}
