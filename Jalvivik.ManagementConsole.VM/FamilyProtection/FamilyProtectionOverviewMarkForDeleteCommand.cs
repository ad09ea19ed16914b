using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Asks to confirm deleting the chosen profile (one at a time).
    /// </summary>
    public class FamilyProtectionOverviewMarkForDeleteCommand : ICommand
    {
        private readonly FamilyProtectionOverviewVM vm;

        public FamilyProtectionOverviewMarkForDeleteCommand(FamilyProtectionOverviewVM _obj)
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

        /// <summary>
        /// Text that is not a number throws here, so the existing marks stay as they were. A null
        /// parameter becomes 0, which matches no listed profile.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            // The parameter is the profile's ID (a number, or its text form as the tiles hold it).
            vm.MarkForDelete(Convert.ToInt32(parameter));
        }
    }
}
