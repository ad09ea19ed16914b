using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Deletes the chosen profile and its rules.
    /// </summary>
    public class FamilyProtectionOverviewDeleteCommand : ICommand
    {
        private readonly FamilyProtectionOverviewVM vm;

        public FamilyProtectionOverviewDeleteCommand(FamilyProtectionOverviewVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Handlers are never kept, so the view is never told to query CanExecute again, and the
        /// delete button stays enabled the whole time.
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
        /// A null parameter converts to 0. No listed profile has ID "0" because UserID 0 is
        /// filtered out, so Edit then throws from First.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            // The parameter is the profile's ID (a number, or its text form as the tiles hold it).
            vm.Delete(Convert.ToInt32(parameter));
        }
    }
}
