using System;
using System.Windows.Input;

namespace Jalvivik.WebInstaller.VM
{
    /// <summary>
    /// Close command that always runs and forwards to the view model; it never raises
    /// CanExecuteChanged, so add and remove do nothing.
    /// </summary>
    public class MainWindowCloseCommand : ICommand
    {
        private readonly MainWindowVM vm;

        public MainWindowCloseCommand(MainWindowVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.CloseExecute();
        }
    }
}
