/*
 * Passes the clicked summary line, cast to ReportEntry, to SecurityHistoryVM.ShowSummaryDetails;
 * the command is always enabled.
 */
using System;
using System.Windows.Input;
using Jalvivik.ObjectModule.Reports;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Opens the entries behind one summary line. Always executable.
    /// </summary>
    public class SecurityHistoryShowSummaryDetailsCommand : ICommand
    {
        private readonly SecurityHistoryVM vm;

        public SecurityHistoryShowSummaryDetailsCommand(SecurityHistoryVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Enabled even for rows that are not ReportEntry objects.
        /// </summary>
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The as cast never throws: a null parameter or any other type reaches ShowSummaryDetails
        /// as null.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            vm.ShowSummaryDetails(parameter as ReportEntry);
        }
    }
}
