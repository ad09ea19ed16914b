/*
 * Wraps FamilyProtectionProfileSettingsVM.Cancel in a WPF command; running it calls the view
 * model's Refresh.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    public class FamilyProtectionProfileSettingsCancelCommand : ICommand
    {
        private readonly FamilyProtectionProfileSettingsVM vm;

        public FamilyProtectionProfileSettingsCancelCommand(FamilyProtectionProfileSettingsVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Subscriptions are discarded, and CanExecute is fixed at true, so the command never
        /// reports a change.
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
            vm.Cancel();
        }
    }
}
