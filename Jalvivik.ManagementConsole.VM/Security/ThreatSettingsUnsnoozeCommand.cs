/*
 * Command whose CanExecute always returns true and whose Execute passes the parameter's string
 * form to the view model's Unsnooze. The CanExecuteChanged accessors discard handlers, so bound
 * controls are never told to re-query.
 */
using System;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ThreatSettingsUnsnoozeCommand : System.Windows.Input.ICommand
    {
        private readonly ThreatSettingsVM vm;

        public ThreatSettingsUnsnoozeCommand(ThreatSettingsVM _obj)
        {
            vm = _obj;
        }

        event EventHandler System.Windows.Input.ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool System.Windows.Input.ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void System.Windows.Input.ICommand.Execute(object parameter)
        {
            // The parameter must be non-null, since calling ToString on null throws
            // NullReferenceException.
            vm.Unsnooze(parameter.ToString());
        }
    }
}
