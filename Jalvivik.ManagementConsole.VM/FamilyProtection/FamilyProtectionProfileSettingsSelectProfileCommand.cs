/*
 * Turns an avatar pick into a call to FamilyProtectionProfileSettingsVM.SelectProfile, which
 * stores the parameter's string form as the model's profile image source.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    public class FamilyProtectionProfileSettingsSelectProfileCommand : ICommand
    {
        private readonly FamilyProtectionProfileSettingsVM vm;

        public FamilyProtectionProfileSettingsSelectProfileCommand(FamilyProtectionProfileSettingsVM _obj)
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
            // A null parameter throws NullReferenceException here; any other object is passed on
            // as its ToString result.
            vm.SelectProfile(parameter.ToString());
        }
    }
}
