/*
 * Binds a resume button to ScanPageVM.ResumeScan; CanExecute is constant, so the button stays
 * enabled whatever the scan state.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Resumes the paused scan. Always executable.
    /// </summary>
    public class ScanPageResumeCommand : ICommand
    {
        private readonly ScanPageVM vm;

        public ScanPageResumeCommand(ScanPageVM _obj)
        {
            vm = _obj;
        }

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
        /// The parameter is dropped; ResumeScan takes no arguments.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            vm.ResumeScan();
        }
    }
}
