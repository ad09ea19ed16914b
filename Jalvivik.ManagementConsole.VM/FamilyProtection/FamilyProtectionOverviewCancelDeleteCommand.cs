using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Withdraws the delete confirmation of the chosen profile.
    /// </summary>
    public class FamilyProtectionOverviewCancelDeleteCommand : ICommand
    {
        private readonly FamilyProtectionOverviewVM vm;

        public FamilyProtectionOverviewCancelDeleteCommand(FamilyProtectionOverviewVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Empty accessors: CanExecute never changes, so handlers are neither stored nor raised.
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

        /// <summary>
        /// Convert.ToInt32 maps a null parameter to 0 and throws FormatException on text that is
        /// not a number.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            // The parameter is the profile's ID (a number, or its text form as the tiles hold it).
            vm.CancelDelete(Convert.ToInt32(parameter));
        }
    }
}
