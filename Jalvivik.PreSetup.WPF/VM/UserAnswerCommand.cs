using System;
using System.Windows.Input;

namespace Jalvivik.PreSetup.WPF.VM
{
    /// <summary>
    /// Command of the ask-user panel: the accept button passes True, the decline button False.
    /// The answer releases the flow waiting in InteractivityVM.
    /// </summary>
    public class UserAnswerCommand : ICommand
    {
        private readonly MainWindowVM _vm;

        public UserAnswerCommand(MainWindowVM vm)
        {
            _vm = vm;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // Shares FinishCommand's parsing. A bool, or "true" in any case, accepts; anything
            // else declines.
            _vm.UserAnswer(FinishCommand.IsAccepted(parameter));
        }
    }
}
