/*
 * Calls MessageV2VM.CamMicSettings and ignores the command parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Opens the privacy exclusion settings from the camera/microphone card.
    /// </summary>
    public class MessageV2CamMicSettingsCommand : ICommand
    {
        #region Private members

        private readonly MessageV2VM vm;

        #endregion

        #region Constructor

        public MessageV2CamMicSettingsCommand(MessageV2VM _obj)
        {
            vm = _obj;
        }

        #endregion

        #region ICommand interface

        /// <summary>
        /// CanExecute always returns true, so there is never a change to signal. The empty
        /// accessors drop any handler the view adds, and the link stays enabled.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.CamMicSettings();
        }

        #endregion
    }
}
