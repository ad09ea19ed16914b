using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Progress page finish button.
    /// </summary>
    public class ProgressPageFinishCommand : ICommand
    {
        private readonly ProgressPageVM vm;

        public ProgressPageFinishCommand(ProgressPageVM _obj)
        {
            // No null check here. A null view model surfaces only as an exception on press.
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
