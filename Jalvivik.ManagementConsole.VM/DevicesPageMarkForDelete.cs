using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Asks to confirm deleting the chosen device (the parameter is its ID).
    /// </summary>
    public class DevicesPageMarkForDelete : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageMarkForDelete(DevicesPageVM _obj)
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
            // The parameter's string form is the device ID. A null parameter throws here, before
            // MarkForDelete clears the other marks.
            vm.MarkForDelete(parameter.ToString());
        }
    }
}
