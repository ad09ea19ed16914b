using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Welcome page: leaves the seat-limit panel to type another activation code.
    /// </summary>
    public class WelcomePageEnterNewCodeCommand : ICommand
    {
        private readonly WelcomePageVM vm;

        public WelcomePageEnterNewCodeCommand(WelcomePageVM _obj)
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
            // The parameter is ignored. Because CanExecute is always true, repeated invocations
            // each reach EnterNewCodeExecute with nothing in between.
            this.vm.EnterNewCodeExecute();
        }
    }
}
