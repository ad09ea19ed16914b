/*
 * Passes the bound parameter, as a string, to MessageV2VM.EnableProtectionExecute.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Reports the enable protection card's action given as the parameter ("EnableProtection" or "Dismiss").
    /// </summary>
    public class MessageV2EnableProtectionCommand : ICommand
    {
        #region Private members

        private readonly MessageV2VM vm;

        #endregion

        #region Constructor

        public MessageV2EnableProtectionCommand(MessageV2VM _obj)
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
            vm.EnableProtectionExecute(parameter as string);
        }

        #endregion
    }
}
