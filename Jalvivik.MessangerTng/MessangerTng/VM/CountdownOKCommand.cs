/*
 * Sends the countdown dialog's OK action to MainWindowVM.CountdownOK and ignores the command
 * parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Lets the countdown dialog close and the shutdown or restart go ahead.
    /// </summary>
    public class CountdownOKCommand : ICommand
    {
        #region Private members

        private readonly MainWindowVM vm;

        #endregion

        #region Constructor

        public CountdownOKCommand(MainWindowVM _obj)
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
            vm.CountdownOK();
        }

        #endregion
    }
}
