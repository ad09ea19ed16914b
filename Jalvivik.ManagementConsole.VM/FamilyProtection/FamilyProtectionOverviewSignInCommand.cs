using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Signs in to see the profiles: the full sign-in when no account is known, else the password check.
    /// </summary>
    public class FamilyProtectionOverviewSignInCommand : ICommand
    {
        private readonly FamilyProtectionOverviewVM vm;

        public FamilyProtectionOverviewSignInCommand(FamilyProtectionOverviewVM _obj)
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
            // SignIn can return before the password check ends, because that check runs as a
            // background task. Its outcome shows only through the panels.
            vm.SignIn();
        }
    }
}
