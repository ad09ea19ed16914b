/*
 * Cancel command for ThreatSettingsVM's custom settings: Execute calls CustomSettingsCancel and
 * ignores the parameter. CanExecute always returns true, and the empty event accessors mean
 * CanExecuteChanged is never raised.
 */
using System;
using System.Windows.Input;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ThreatSettingsCustomSettingsCancelCommand : ICommand
    {
        private readonly ThreatSettingsVM vm;

        public ThreatSettingsCustomSettingsCancelCommand(ThreatSettingsVM _obj)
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
            vm.CustomSettingsCancel();
        }
    }
}
