/*
 * A WPF command that calls VisitLocationPrivacy on the MainWindowVM it was built with; it ignores
 * its parameter, can always run and never raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Opens the location privacy settings from a message dialog.
    /// </summary>
    public class VisitLocationPrivacyCommand : ICommand
    {
        #region Private members

        private readonly MainWindowVM vm;

        #endregion

        #region Constructor

        public VisitLocationPrivacyCommand(MainWindowVM _obj)
        {
            vm = _obj;
        }

        #endregion

        #region ICommand interface

        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.VisitLocationPrivacy();
        }

        #endregion
    }
}
