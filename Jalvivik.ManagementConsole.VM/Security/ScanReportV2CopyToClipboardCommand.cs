/*
 * Forwards a copy click to ScanReportV2VM.CopyToClipboard via an always-enabled command that
 * ignores its parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Copies the report to the clipboard. Always executable.
    /// </summary>
    public class ScanReportV2CopyToClipboardCommand : ICommand
    {
        private readonly ScanReportV2VM vm;

        public ScanReportV2CopyToClipboardCommand(ScanReportV2VM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Explicit interface members are reachable only through ICommand, which is how bound
        /// buttons invoke them; subscribers are dropped.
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

        void ICommand.Execute(object parameter)
        {
            vm.CopyToClipboard();
        }
    }
}
