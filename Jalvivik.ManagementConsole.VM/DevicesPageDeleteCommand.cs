/*
 * Forwards Execute to Delete on its DevicesPageVM, with the parameter turned into text by
 * ToString.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Deletes the chosen device (the parameter is its ID).
    /// </summary>
    public class DevicesPageDeleteCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageDeleteCommand(DevicesPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Never raises the event; the command is always enabled, so subscriptions are simply
        /// dropped.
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
            // A null parameter throws here.
            vm.Delete(parameter.ToString());
        }
    }
}
