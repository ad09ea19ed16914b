/*
 * Passes the bound command parameter, cast to ActionID, to MessageV2VM.AskUpdateTimeExecute.
 */
using System;
using System.Windows.Input;
using Jalvivik.ObjectModule.Messages;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Reports the update time button given as the parameter (its ActionID).
    /// </summary>
    public class MessageV2AskUpdateTimeCommand : ICommand
    {
        #region Private members

        private readonly MessageV2VM vm;

        #endregion

        #region Constructor

        public MessageV2AskUpdateTimeCommand(MessageV2VM _obj)
        {
            vm = _obj;
        }

        #endregion

        #region ICommand interface

        /// <summary>
        /// CanExecute always returns true, so no change is ever signalled, and added handlers are
        /// dropped.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            // The direct cast from object throws InvalidCastException for a parameter of any other
            // type.
            vm.AskUpdateTimeExecute((ActionID)parameter);
        }

        #endregion
    }
}
