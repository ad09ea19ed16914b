/*
 * Generic WPF command: Execute and CanExecute both run the parameter through Cast before calling
 * the action or the predicate, and a null action throws at construction.
 */
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Controls
{
    /// <summary>
    /// Command that passes its parameter, cast to T, to the given action.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(Cast(parameter));
        }

        public void Execute(object parameter)
        {
            _execute(Cast(parameter));
        }

        /// <summary>
        /// XAML passes CommandParameter as a string; value types are converted from it.
        /// </summary>
        private static T Cast(object parameter)
        {
            if (parameter == null)
            {
                return default(T);
            }
            if (parameter is T typed)
            {
                return typed;
            }
            // Nullable types convert to their underlying type; for example, with T int? and
            // parameter "5", Convert.ChangeType yields 5.
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum && parameter is string name)
            {
                // Enum names are parsed, so "Red" with an enum T gives that member; an unknown
                // name throws ArgumentException.
                return (T)Enum.Parse(target, name);
            }
            // Other values go through Convert.ChangeType, which throws when no conversion exists.
            return (T)Convert.ChangeType(parameter, target);
        }
    }
}
