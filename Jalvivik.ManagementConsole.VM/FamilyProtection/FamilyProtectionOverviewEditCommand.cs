using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Opens the profile pages of the chosen profile.
    /// </summary>
    public class FamilyProtectionOverviewEditCommand : ICommand
    {
        private readonly FamilyProtectionOverviewVM vm;

        public FamilyProtectionOverviewEditCommand(FamilyProtectionOverviewVM _obj)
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
            // The parameter is the profile's ID (a number, or its text form as the tiles hold it).
            vm.Edit(Convert.ToInt32(parameter));
        }
    }
}
