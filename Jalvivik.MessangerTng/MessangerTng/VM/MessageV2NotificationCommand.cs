/*
 * Passes the bound link, as a string, to MessageV2VM.NotificationUrlExecute.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Opens the notification's link given as the parameter and reports it.
    /// </summary>
    public class MessageV2NotificationCommand : ICommand
    {
        #region Private members

        private readonly MessageV2VM vm;

        #endregion

        #region Constructor

        public MessageV2NotificationCommand(MessageV2VM _obj)
        {
            vm = _obj;
        }

        #endregion

        #region ICommand interface

        /// <summary>
        /// CanExecute always returns true, so no change is ever signalled and added handlers are
        /// dropped.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            // "as string" gives null for a parameter that is not a string, instead of throwing.
            vm.NotificationUrlExecute(parameter as string);
        }

        #endregion
    }
}
