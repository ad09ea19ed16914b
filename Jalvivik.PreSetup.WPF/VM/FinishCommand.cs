using System;
using System.Windows.Input;

namespace Jalvivik.PreSetup.WPF.VM
{
    /// <summary>
    /// Command of the finish panel buttons: the main button passes True (finish, or reboot when
    /// one is pending), the close button passes False. Anything that is not True counts as False.
    /// </summary>
    public class FinishCommand : ICommand
    {
        private readonly MainWindowVM _vm;

        public FinishCommand(MainWindowVM vm)
        {
            _vm = vm;
        }

        /// <summary>
        /// CanExecute is always true, so handlers are dropped and no change is ever raised.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _vm.Finish(IsAccepted(parameter));
        }

        internal static bool IsAccepted(object parameter)
        {
            if (parameter is bool accepted)
            {
                return accepted;
            }
            // TryParse ignores case, so "true" and "True" both accept. Null, other strings and
            // other types give false.
            return bool.TryParse(parameter as string, out accepted) && accepted;
        }
    }
}
