/*
 * Gates actions behind sign-in. AuthorizationVM passes an authenticated user and any action name
 * not in its policy list. Otherwise it starts the main window's login prompt on a background task
 * and blocks until LoggedIn or DeclinedLogIn is called or twenty minutes pass. Action names are a
 * prefix plus a runtime type name, such as "Command." plus the command class, matched against the
 * list set by the constructor or SetAuthorizationPolicies. BaseCommand routes Execute through this
 * check, so subclasses put their work in ExecuteWithAuthorization.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    public class AuthorizationVM
    {
        /// <summary>
        /// Both events are recreated for each prompt; LoggedIn and DeclinedLogIn signal whichever
        /// pair is current and do nothing before the first prompt.
        /// </summary>
        private AutoResetEvent _loggedIn;
        private AutoResetEvent _declinedLoggedIn;
        private IEnumerable<string> _actions;

        public AuthorizationVM()
        {
        }

        public AuthorizationVM(IEnumerable<string> actions)
        {
            _actions = actions;
        }

        public void SetAuthorizationPolicies(IEnumerable<string> actions)
        {
            _actions = actions;
        }

        /// <summary>
        /// LoginVM is always allowed so that the login view itself can be shown. Other views are
        /// checked as "Show." plus the class name, e.g. "Show.MyAccountVM".
        /// </summary>
        public bool Authorize(BaseVM vm)
        {
            if(vm is LoginVM)
            {
                return true;
            }

            return Authorize(actionName: "Show." + vm.GetType().Name);
        }

        public bool Authorize(string actionName = null, string loginMessage = null, EventFeatureID eventFeatureID = EventFeatureID.Unknown)
        {
            // An authenticated account passes every check, whatever the action name.
            if (InteractivityVM.Instance.AccountInfo != null && InteractivityVM.Instance.AccountInfo.Authenticated)
            {
                return true;
            }

            // A null or empty name always prompts; a named action prompts only if it is in the
            // policy list.
            if (string.IsNullOrEmpty(actionName) || RequiresAuthorization(actionName))
            {
                lock (this)
                {
                    _loggedIn = new AutoResetEvent(false);
                    _declinedLoggedIn = new AutoResetEvent(false);

                    new System.Threading.Tasks.Task(() =>
                    {
                        ((MainWindowVM)ViewNavigation.MainWindow.NVM).Login(loginMessage ?? string.Empty, eventFeatureID);
                    }).Start();

                    // The calling thread blocks here for up to twenty minutes while the prompt is
                    // started from the task.
                    return WaitForLoginPrompt();
                }
            }
            else
            {
                return true;
            }

        }

        public void Authorize(string actionName, Action performAction, EventFeatureID eventFeatureID = EventFeatureID.Unknown, Action performFailed = null, string message = null)
        {
            // The check and both callbacks run on a new task. The caller therefore returns at
            // once, and performAction or performFailed runs off the calling thread.
            new System.Threading.Tasks.Task(() =>
            {
                if (Authorize(actionName, message, eventFeatureID))
                {
                    performAction?.Invoke();
                }
                else
                {
                    Logger.Instance.Trace("Failed to authenticate: " + actionName);
                    performFailed?.Invoke();
                }
            }).Start();
        }

        /// <summary>
        /// Uses the "View." prefix, so a policy entry must be listed under that name to gate this
        /// path for a view.
        /// </summary>
        public void Authorize(BaseVM vm, Action performAction, Action performFailed = null)
        {
            Authorize(actionName: "View." + vm.GetType().Name, performAction: performAction, performFailed: performFailed);
        }

        public void Authorize(BaseCommand cmd, Action performAction, Action performFailed = null)
        {
            Authorize("Command." + cmd.GetType().Name, performAction, performFailed: performFailed);
        }

        public void Authorize(Action performAction, Action performFailed = null)
        {
            Authorize(string.Empty, performAction, performFailed: performFailed);
        }

        private bool RequiresAuthorization(string actionName)
        {
            // A null policy list means nothing is listed: the null-conditional yields null, and
            // null == true is false.
            return _actions?.Contains(actionName) == true;
        }

        private bool WaitForLoginPrompt()
        {
            // WaitAny returns 0 only when _loggedIn is signalled. A decline returns 1 and a
            // timeout returns WaitHandle.WaitTimeout, and both give false.
            return WaitHandle.WaitAny(new WaitHandle[] { _loggedIn, _declinedLoggedIn }, new TimeSpan(0, 20, 0)) == 0;
        }

        public void LoggedIn()
        {
            _loggedIn?.Set();
        }

        public void DeclinedLogIn()
        {
            _declinedLoggedIn?.Set();
        }
    }

    /// <summary>
    /// CanExecute is always true and CanExecuteChanged ignores subscribers. Execute checks
    /// "Command." plus the runtime type name and, if allowed, runs ExecuteWithAuthorization on a
    /// background task.
    /// </summary>
    public class BaseCommand : ICommand
    {

        public virtual event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public virtual bool CanExecute(object parameter)
        {
            return true;
        }

        public virtual void Execute(object parameter)
        {
            InteractivityVM.Instance.Authorization.Authorize(this, () =>
            {
                ExecuteWithAuthorization(parameter);
            });
        }

        public virtual void ExecuteWithAuthorization(object parameter)
        {
        }


    }
}
