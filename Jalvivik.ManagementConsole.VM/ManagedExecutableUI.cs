/*
 * Pairs a UI element with a command whose Execute reads the element's IsAuthorizationRequired flag
 * at the moment of each click. Without the flag, the wrapped action runs directly. With the flag,
 * the action and the optional failure callback are both handed to the shared authorization flow.
 * ManagedExecutableUI creates this command for itself in its constructor, so a policy that changes
 * the flag later still governs every following click.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    public class MangedExecutableUICommand : ICommand
    {
        private readonly ManagedExecutableUI _ui;
        private readonly Action<object> _toExecute;
        private readonly Action<object> _whenFailed;
        public MangedExecutableUICommand(ManagedExecutableUI ui, Action<object> toExecute, Action<object> whenFailed)
        {
            _toExecute = toExecute;
            _whenFailed = whenFailed;
            _ui = ui;
        }

        /// <summary>Notification about the source changes for CanExecute method is not implemented and not used </summary>
        public virtual event EventHandler CanExecuteChanged { add { } remove { } }
        public virtual bool CanExecute(object parameter) { return true; }
        public virtual void Execute(object parameter)
        {
            // Read on every call, so policies applied after construction take effect.
            if (!_ui.IsAuthorizationRequired)
                _toExecute?.Invoke(parameter);
            else
                InteractivityVM.Instance.Authorization.Authorize(string.Empty, () => { _toExecute?.Invoke(parameter); },
                    ObjectModule.CloudEvents.Events.EventFeatureID.Unknown, () => { _whenFailed?.Invoke(parameter); },
                    BaseVM.Resx("JID_MSG_UNAUTHORIZED_ACTION"));
        }
    }

    public class ManagedExecutableUI : ManagedUIElement
    {
        private ICommand _command;
        public ICommand Command { get => _command; set => SetValue(ref _command, value); }

        public ManagedExecutableUI(Action<object> toExecute, Action<object> whenFailed = null)
        {
            // The command keeps this element, so it can check the element's current authorization
            // flag on each execution.
            Command = new MangedExecutableUICommand(this, toExecute, whenFailed);
        }
    }
}
