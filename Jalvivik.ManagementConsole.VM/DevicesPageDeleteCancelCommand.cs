/*
 * Forwards Execute to DeleteCancel on the DevicesPageVM it was built with, passing the parameter
 * as a string.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Withdraws the delete confirmation of the chosen device.
    /// </summary>
    public class DevicesPageDeleteCancelCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageDeleteCancelCommand(DevicesPageVM _obj)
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
            // The parameter must not be null, or ToString throws NullReferenceException; any other
            // value is turned into its text.
            vm.DeleteCancel(parameter.ToString());
        }
    }
}
