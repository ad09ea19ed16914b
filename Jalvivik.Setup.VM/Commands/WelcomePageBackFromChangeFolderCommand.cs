using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Welcome page: back from the folder browser to the custom install panel.
    /// </summary>
    public class WelcomePageBackFromChangeFolderCommand : ICommand
    {
        private readonly WelcomePageVM vm;

        public WelcomePageBackFromChangeFolderCommand(WelcomePageVM _obj)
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
            // The parameter is ignored, and the target panel is chosen by the view model.
            this.vm.BackFromChangeFolder();
        }
    }
}
