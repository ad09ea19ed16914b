/*
 * A WPF command that passes its parameter to VisitAction on the MessageV2VM it was built with; it
 * can always run and never raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Opens the address given as the parameter (the card's visit link).
    /// </summary>
    public class MessageV2VisitCommand : ICommand
    {
        #region Private members

        private readonly MessageV2VM vm;

        #endregion

        #region Constructor

        public MessageV2VisitCommand(MessageV2VM _obj)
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
            // The as cast turns a parameter that is not a string into null instead of throwing, so
            // VisitAction must cope with null.
            vm.VisitAction(parameter as string);
        }

        #endregion
    }
}
