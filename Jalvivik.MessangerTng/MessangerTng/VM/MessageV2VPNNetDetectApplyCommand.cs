/*
 * A WPF command that hands every execution to the MessageV2VM it was built with by calling
 * VpnNetDetectApply; the command parameter is ignored.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Applies the VPN choice on an untrusted network (connect, or report the choice).
    /// </summary>
    public class MessageV2VPNNetDetectApplyCommand : ICommand
    {
        #region Private members

        private readonly MessageV2VM vm;

        #endregion

        #region Constructor

        public MessageV2VPNNetDetectApplyCommand(MessageV2VM _obj)
        {
            vm = _obj;
        }

        #endregion

        #region ICommand interface

        /// <summary>
        /// CanExecute is constantly true, so no change is ever raised and the add and remove
        /// accessors simply drop handlers.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.VpnNetDetectApply();
        }

        #endregion
    }
}
