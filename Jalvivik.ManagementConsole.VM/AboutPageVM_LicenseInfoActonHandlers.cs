/*
 * Two WPF commands that forward button clicks on the About page's license information to an
 * AboutPageVM. One passes the command parameter to the view model's Action method, and the other
 * calls RefreshLicenseInfo. Neither can be disabled, and neither raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM
{
    public class AboutPageLicenseInfoActionCommand : ICommand
    {
        private readonly AboutPageVM vm;

        public AboutPageLicenseInfoActionCommand(AboutPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Empty accessors drop any subscriber, so the view never re-queries CanExecute, which
        /// always returns true anyway.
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
            // A null parameter makes ToString() throw here, so the binding has to supply one.
            vm.Action(parameter.ToString());
        }
    }
    public class AboutPageLicenseInfoRefreshCommand : ICommand
    {
        private readonly AboutPageVM vm;

        public AboutPageLicenseInfoRefreshCommand(AboutPageVM _obj)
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
            vm.RefreshLicenseInfo();
        }
    }
}
