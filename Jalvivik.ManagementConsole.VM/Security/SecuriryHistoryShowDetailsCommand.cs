using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Opens the details of one history entry. Always executable.
    /// </summary>
    public class SecuriryHistoryShowDetailsCommand : ICommand
    {
        private readonly SecurityHistoryVM vm;

        public SecuriryHistoryShowDetailsCommand(SecurityHistoryVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// CanExecute never changes, so handlers are not stored and this event never fires.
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
            // The row or its ID may be passed; the feature is then taken from the row in view.
            var record = parameter as SecurityHistoryRecord;
            // A null parameter passes a null ID. The null feature makes ShowDetails look the ID up
            // in the visible list.
            vm.ShowDetails(record != null ? record.RecordID : parameter?.ToString(), null);
        }
    }
}
