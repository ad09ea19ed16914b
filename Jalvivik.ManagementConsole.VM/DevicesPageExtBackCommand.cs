/*
 * Forwards Execute to ExtGoBack on the DevicesPageVM it was built with; the parameter is not used.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Leaves the edit form of the device shown.
    /// </summary>
    public class DevicesPageExtBackCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageExtBackCommand(DevicesPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Empty accessors: with CanExecute always true there is no state change to report, so
        /// handlers are dropped.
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
            vm.ExtGoBack();
        }
    }
}
