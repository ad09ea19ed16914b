/*
 * Calls MessageV2VM.AskUpdateTimePickTimeExecute.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Reports the update time picked in the hours list.
    /// </summary>
    public class MessageV2AskUpdateTimePickTimeCommand : ICommand
    {
        #region Private members

        private readonly MessageV2VM vm;

        #endregion

        #region Constructor

        public MessageV2AskUpdateTimePickTimeCommand(MessageV2VM _obj)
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
            // The parameter is ignored, so the picked time is not passed through this command.
            vm.AskUpdateTimePickTimeExecute();
        }

        #endregion
    }
}
