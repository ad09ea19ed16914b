/*
 * Forwards Execute to Edit on its DevicesPageVM; the parameter goes over as the raw object, so no
 * null check or ToString happens here.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Opens the chosen device (the parameter is its ID).
    /// </summary>
    public class DevicesPageEditCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageEditCommand(DevicesPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Nothing to signal: CanExecute is fixed at true.
        /// </summary>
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
            vm.Edit(parameter, false);
        }
    }
}
