/*
 * Wraps FamilyProtectionProfileSettingsVM.Apply in a WPF command, so a bound button runs the view
 * model's save step. Apply itself declines to save while a blocking panel flag is set.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    public class FamilyProtectionProfileSettingsApplyCommand : ICommand
    {
        private readonly FamilyProtectionProfileSettingsVM vm;

        public FamilyProtectionProfileSettingsApplyCommand(FamilyProtectionProfileSettingsVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Handlers are dropped, so the command never asks for CanExecute again and the button
        /// stays enabled.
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
            vm.Apply();
        }
    }
}
