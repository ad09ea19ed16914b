/*
 * Forwards a button press to the overview's Add method. CanExecute always returns true and
 * subscriptions to CanExecuteChanged are dropped, so the button is never disabled.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Opens the add-profile page.
    /// </summary>
    public class FamilyProtectionOverviewAddCommand : ICommand
    {
        private readonly FamilyProtectionOverviewVM vm;

        public FamilyProtectionOverviewAddCommand(FamilyProtectionOverviewVM _obj)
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
            vm.Add();
        }
    }
}
