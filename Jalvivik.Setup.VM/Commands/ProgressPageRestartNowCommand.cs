using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Progress page: restarts now.
    /// </summary>
    public class ProgressPageRestartNowCommand : ICommand
    {
        private readonly ProgressPageVM vm;

        public ProgressPageRestartNowCommand(ProgressPageVM _obj)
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
            // Always executable, so nothing here keeps a repeated press from calling RestartNow
            // again.
            this.vm.RestartNow();
        }
    }
}
