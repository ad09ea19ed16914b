/*
 * Calls ExtEdit on the DevicesPageVM given at construction whenever the bound control fires; the
 * parameter is ignored.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Opens the edit form of the device shown.
    /// </summary>
    public class DevicesPageExtEditCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageExtEditCommand(DevicesPageVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Fixed at true, so the command is enabled in every state of the page.
        /// </summary>
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.ExtEdit();
        }
    }
}
