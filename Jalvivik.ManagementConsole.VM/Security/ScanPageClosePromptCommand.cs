using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Answers the close prompt shown while a scan runs. Always executable.
    /// </summary>
    public class ScanPageClosePromptCommand : ICommand
    {
        private readonly ScanPageVM vm;

        public ScanPageClosePromptCommand(ScanPageVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// CanExecute is constant, so handlers are dropped and the event never fires.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Answers the prompt that BackFromScan waits on. Calling this before any prompt has been
        /// shown throws, because no wait event exists yet.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            // The parameter must convert to the text "True" or "False", or bool.Parse throws.
            vm.ClosePrompt(bool.Parse(parameter.ToString()));
        }
    }
}
