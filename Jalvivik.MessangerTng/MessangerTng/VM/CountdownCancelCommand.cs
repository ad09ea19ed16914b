/*
 * Sends the countdown dialog's cancel action to MainWindowVM.CountdownCancel and ignores the
 * command parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Cancels the shutdown or restart of the countdown dialog.
    /// </summary>
    public class CountdownCancelCommand : ICommand
    {
        #region Private members

        private readonly MainWindowVM vm;

        #endregion

        #region Constructor

        public CountdownCancelCommand(MainWindowVM _obj)
        {
            vm = _obj;
        }

        #endregion

        #region ICommand interface

        /// <summary>
        /// CanExecute always returns true, so there is never a change to signal. The empty
        /// accessors drop any handler the view adds.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.CountdownCancel();
        }

        #endregion
    }
}
