/*
 * Exposes MainWindowVM.CloseReportV2Execute as an always-enabled command that ignores its
 * parameter.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Hides the report shown in the V2 report panel.
    /// </summary>
    public class MainWindowReportV2CloseCommand : ICommand
    {
        /// <summary>
        /// Set once by the constructor; a null view model only throws when Execute is called.
        /// </summary>
        private readonly MainWindowVM _vm;

        public MainWindowReportV2CloseCommand(MainWindowVM vm)
        {
            _vm = vm;
        }

        /// <summary>
        /// Handlers are dropped; nothing ever raises this event.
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
            _vm.CloseReportV2Execute();
        }
    }
}
