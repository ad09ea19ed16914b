using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Error page feature support button; the parameter is the article URL.
    /// </summary>
    public class ErrorPageFeatureSupportCommand : ICommand
    {
        private readonly ErrorPageVM vm;

        public ErrorPageFeatureSupportCommand(ErrorPageVM _obj)
        {
            // No null check here. A null view model fails only later, when the button is pressed.
            this.vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            // Always executable, so no change is ever raised.
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            // Null passes null. Any other object passes its ToString text, so a bound Uri passes
            // its string form.
            this.vm.FeatureSupport(parameter?.ToString());
        }
    }
}
