/*
 * Forwards Execute to SelectProfile on its DevicesPageVM, passing the parameter as the untyped
 * object it arrives as.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Picks the device's picture (the parameter is the image path).
    /// </summary>
    public class DevicesPageSelectProfileCommand : ICommand
    {
        private readonly DevicesPageVM vm;

        public DevicesPageSelectProfileCommand(DevicesPageVM _obj)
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
            // Any check or conversion of the image path, including a null parameter, is left to
            // SelectProfile.
            vm.SelectProfile(parameter);
        }
    }
}
