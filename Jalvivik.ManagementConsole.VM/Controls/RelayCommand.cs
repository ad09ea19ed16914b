/*
 * Wraps a required action and an optional predicate as a WPF command; with no predicate it is
 * always enabled, and a null action throws at construction.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Controls
{
    /// <summary>
    /// Command that runs the given action; CanExecute asks the optional predicate.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// CommandManager raises RequerySuggested when it detects changes such as user input, so
        /// CanExecute is re-queried without this command raising anything.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
