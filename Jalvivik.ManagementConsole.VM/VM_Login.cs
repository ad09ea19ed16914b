/*
 * Drives the sign-in dialog. LoginVM holds the bound panel flags and text, and three small
 * ICommand classes forward clicks to its Login, SendVerificationCode and ForgotMyPassword.
 * PrepareToShowExt stores the prompt message and the feature ID sent with the request.
 * PrepareToShow then resets the form and picks a disabled, form, loading-portal or portal-message
 * state. Login and SendVerificationCode call AccountDataAccess on a background task and map the
 * returned AccountInfo to an error, a verification-code step, or InteractivityVM.Login followed by
 * closing the dialog.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Windows.Input;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.DynamicFeatures;

namespace Jalvivik.ManagementConsole.VM
{
    public class LoginVM : BaseVM
    {
        /// <summary>
        /// Created once in the constructor and exposed through read-only properties, so the view
        /// always binds to the same command objects.
        /// </summary>
        private readonly ICommand _btnLogin_Click;
        private readonly ICommand _btnForgotMyPassword_Click;
        private readonly ICommand _btnSendVerficationCode_Click;

        /// <summary>
        /// Set from outside before showing; together with LoginPortal it decides which panel
        /// PrepareToShow makes visible.
        /// </summary>
        private bool _AllowLogin;
        private bool _pnlLoginDisabled_Visible;
        private bool _pnlLogin_Visible;
        private bool _pnlForgotMyPassowrd_Visible;
        private bool _pnlLoginError_Visible;
        private bool _pnlVerifictionCode_Visible;
        private bool _pnlLoadingPortal_Visible;
        private bool _lblLoadingPortalMessage_Visible;
        private string _txtEmail_Text;
        private string _txtPassword_Text;
        private bool _btnForgotMyPassword_Visible;
        private bool _pnlNotActivated_Visible;
        private string _lblError_Text;
        private bool _btnLogin_Enabled;
        private string _lblLoginMessage_Text;
        private string _txtVerificationCode_Text;
        private bool _btnSendVerficationCode_Enabled;

        /// <summary>
        /// When true, PrepareToShow skips the email and password form and goes to one of the portal
        /// states.
        /// </summary>
        public bool LoginPortal
        {
            get { return _loginPortal; }
            set
            {
                if (value != _loginPortal)
                {
                    _loginPortal = value;
                    NotifyPropertyChanged("LoginPortal");
                }
            }
        }

        public bool AllowLogin
        {
            get { return _AllowLogin; }
            set
            {
                if (value != _AllowLogin)
                {
                    _AllowLogin = value;
                    NotifyPropertyChanged("AllowLogin");
                }
            }
        }

        public bool btnLogin_Enabled
        {
            get { return _btnLogin_Enabled; }
            set
            {
                if (value != _btnLogin_Enabled)
                {
                    _btnLogin_Enabled = value;
                    NotifyPropertyChanged("btnLogin_Enabled");
                }
            }
        }

        public bool pnlLogin_Visible
        {
            get { return _pnlLogin_Visible; }
            set
            {
                if (value != _pnlLogin_Visible)
                {
                    _pnlLogin_Visible = value;
                    NotifyPropertyChanged("pnlLogin_Visible");
                }
            }
        }

        public bool pnlLoginDisabled_Visible
        {
            get { return _pnlLoginDisabled_Visible; }
            set
            {
                if (value != _pnlLoginDisabled_Visible)
                {
                    _pnlLoginDisabled_Visible = value;
                    NotifyPropertyChanged("pnlLoginDisabled_Visible");
                }
            }
        }

        public bool pnlVerifictionCode_Visible
        {
            get { return _pnlVerifictionCode_Visible; }
            set
            {
                if (value != _pnlVerifictionCode_Visible)
                {
                    _pnlVerifictionCode_Visible = value;
                    NotifyPropertyChanged("pnlVerifictionCode_Visible");
                }
            }
        }

        public bool btnSendVerficationCode_Enabled
        {
            get { return _btnSendVerficationCode_Enabled; }
            set
            {
                if (value != _btnSendVerficationCode_Enabled)
                {
                    _btnSendVerficationCode_Enabled = value;
                    NotifyPropertyChanged("btnSendVerficationCode_Enabled");
                }
            }
        }

        public bool pnlNotActivated_Visible
        {
            get { return _pnlNotActivated_Visible; }
            set
            {
                if (value != _pnlNotActivated_Visible)
                {
                    _pnlNotActivated_Visible = value;
                    NotifyPropertyChanged("pnlNotActivated_Visible");
                }
            }
        }

        public bool pnlLoadingPortal_Visible
        {
            get { return _pnlLoadingPortal_Visible; }
            set
            {
                if (value != _pnlLoadingPortal_Visible)
                {
                    _pnlLoadingPortal_Visible = value;
                    NotifyPropertyChanged("pnlLoadingPortal_Visible");
                }
            }
        }

        public bool lblLoadingPortalMessage_Visible
        {
            get { return _lblLoadingPortalMessage_Visible; }
            set
            {
                if (value != _lblLoadingPortalMessage_Visible)
                {
                    _lblLoadingPortalMessage_Visible = value;
                    NotifyPropertyChanged("lblLoadingPortalMessage_Visible");
                }
            }
        }

        public bool pnlLoginError_Visible
        {
            get { return _pnlLoginError_Visible; }
            set
            {
                if (value != _pnlLoginError_Visible)
                {
                    _pnlLoginError_Visible = value;
                    NotifyPropertyChanged("pnlLoginError_Visible");
                }
            }
        }

        public bool pnlForgotMyPassowrd_Visible
        {
            get { return _pnlForgotMyPassowrd_Visible; }
            set
            {
                if (value != _pnlForgotMyPassowrd_Visible)
                {
                    _pnlForgotMyPassowrd_Visible = value;
                    NotifyPropertyChanged("pnlForgotMyPassowrd_Visible");
                }
            }
        }

        public string txtEmail_Text
        {
            get { return _txtEmail_Text; }
            set
            {
                if (value != _txtEmail_Text)
                {
                    _txtEmail_Text = value;
                    NotifyPropertyChanged("txtEmail_Text");
                }
            }
        }

        public string txtPassword_Text
        {
            get { return _txtPassword_Text; }
            set
            {
                if (value != _txtPassword_Text)
                {
                    _txtPassword_Text = value;
                    NotifyPropertyChanged("txtPassword_Text");
                }
            }
        }

        public bool btnForgotMyPassword_Visible
        {
            get { return _btnForgotMyPassword_Visible; }
            set
            {
                if (value != _btnForgotMyPassword_Visible)
                {
                    _btnForgotMyPassword_Visible = value;
                    NotifyPropertyChanged("btnForgotMyPassword_Visible");
                }
            }
        }

        public string lblError_Text
        {
            get { return _lblError_Text; }
            set
            {
                if (value != _lblError_Text)
                {
                    _lblError_Text = value;
                    NotifyPropertyChanged("lblError_Text");
                }
            }
        }

        public string lblLoginMessage_Text
        {
            get { return _lblLoginMessage_Text; }
            set
            {
                if (value != _lblLoginMessage_Text)
                {
                    _lblLoginMessage_Text = value;
                    NotifyPropertyChanged("lblLoginMessage_Text");
                }
            }
        }

        public string txtVerificationCode_Text
        {
            get { return _txtVerificationCode_Text; }
            set
            {
                if (value != _txtVerificationCode_Text)
                {
                    _txtVerificationCode_Text = value;
                    NotifyPropertyChanged("txtVerificationCode_Text");
                }
            }
        }
        

        public ICommand btnLogin_Click { get { return _btnLogin_Click; } }
        public ICommand btnForgotMyPassword_Click { get { return _btnForgotMyPassword_Click; } }
        public ICommand btnSendVerficationCode_Click { get { return _btnSendVerficationCode_Click; } }

        private bool _loginPortal;
        /// <summary>
        /// Prompt text from PrepareToShowExt. In portal mode a non-empty value shows the message
        /// label instead of logging in at once.
        /// </summary>
        private string _loginMessage;
        /// <summary>
        /// Sent with the login request; PrepareToShowExt sets it to MyAccount unless a tuple
        /// supplies another ID.
        /// </summary>
        private EventFeatureID _eventFeatureID;
        /// <summary>
        /// Set only by a failed attempt that returned a URL. PrepareToShow does not clear it, so it
        /// outlives the attempt that set it.
        /// </summary>
        private string _forgotMyPasswordURL;
        /// <summary>
        /// Taken from a response that asks for a verification code and passed back unchanged to
        /// VerifyCode; cleared on each showing.
        /// </summary>
        private string _privateData;

        public LoginVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _btnLogin_Click = new LoginLoginCommand(this);
            _btnForgotMyPassword_Click = new LoginForgotMyPasswordCommand(this);
            _btnSendVerficationCode_Click = new LoginSendVerficationCodeCommand(this);
        }

        /// <summary>
        /// AllowLogin false shows only the disabled panel, and AllowLogin true with LoginPortal
        /// false shows the form. With LoginPortal true, an empty message shows the loading panel
        /// and logs in at once, while a non-empty message shows the message label and waits for a
        /// click.
        /// </summary>
        public override void PrepareToShow()
        {
            _privateData = null;
            // Cleared here and reassigned at the end, so that a non-empty message equal to the
            // previous one still raises a change notification.
            lblLoginMessage_Text = string.Empty;
            // Email and password are reset to null, so the immediate portal login below sends null
            // credentials.
            txtEmail_Text = null;
            txtPassword_Text = null;
            pnlVerifictionCode_Visible = false;
            pnlNotActivated_Visible = false;
            pnlLoginDisabled_Visible = !AllowLogin;
            pnlLogin_Visible = AllowLogin && !LoginPortal;
            pnlLoadingPortal_Visible = AllowLogin && LoginPortal && string.IsNullOrEmpty(_loginMessage);
            lblLoadingPortalMessage_Visible = AllowLogin && LoginPortal && !string.IsNullOrEmpty(_loginMessage);
            btnForgotMyPassword_Visible = false;
            pnlForgotMyPassowrd_Visible = false;
            pnlLoginError_Visible = false;
            btnLogin_Enabled = true;

            // Only the empty-message portal state starts Login automatically; the other states
            // wait for a click.
            if (pnlLoadingPortal_Visible)
            {
                Login();
            }

            lblLoginMessage_Text = _loginMessage;
        }

        /// <summary>
        /// Accepts a Tuple&lt;string, EventFeatureID&gt;, a plain string (feature ID MyAccount), or
        /// anything else including null (empty message, MyAccount). It then runs PrepareToShow with
        /// those values.
        /// </summary>
        public override void PrepareToShowExt(object param)
        {
            Tuple<string, EventFeatureID> loginMessage = param as Tuple<string, EventFeatureID>;
            if (loginMessage != null)
            {
                _loginMessage = loginMessage.Item1;
                _eventFeatureID = loginMessage.Item2;
            }
            else
            {
                string str = param as string;
                if (str != null)
                {
                    _loginMessage = str;
                    _eventFeatureID = EventFeatureID.MyAccount;
                }
                else
                {
                    _loginMessage = string.Empty;
                    _eventFeatureID = EventFeatureID.MyAccount;
                }
            }

            PrepareToShow();
        }

        public override void PrepareToHide()
        {
            Thread.Sleep(100);
            pnlLogin_Visible = false;
        }

        /// <summary>
        /// Called by the login button and by PrepareToShow's portal state. The button is disabled
        /// before the task starts and stays disabled until the continuation re-enables it.
        /// </summary>
        internal void Login()
        {
            // A click from the portal-message state switches the view to the loading panel before
            // the request goes out.
            if (lblLoadingPortalMessage_Visible)
            {
                lblLoadingPortalMessage_Visible = false;
                pnlLoadingPortal_Visible = true;
            }

            btnLogin_Enabled = false;
            pnlLoginError_Visible = false;

            var task = new System.Threading.Tasks.Task(() =>
            {
                // The progress flag is set inside the task, so it turns on only once the task is
                // running.
                WaitingForProgress = true;
                var accountDataAccess = new Jalvivik.ManagementConsole.Net.AccountDataAccess();
                // Email and password are read from the properties on the worker thread when the
                // task runs.
                AccountInfo accInfo = accountDataAccess.Login(ExManagementConsoleServices.ProductType,
                    GlobalVar.ProductID, _eventFeatureID, txtEmail_Text, txtPassword_Text);

                // A null result is shown as a generic "Internal Error." message.
                if (accInfo == null)
                {
                    lblLoadingPortalMessage_Visible = false;
                    pnlLoginError_Visible = true;
                    lblError_Text = "Internal Error.";
                }
                else if (accInfo.VerificationCodeRequired)
                {
                    // The private data is kept for SendVerificationCode, the form is hidden and
                    // the code panel is shown.
                    _privateData = accInfo.PrivateData;
                    pnlVerifictionCode_Visible = true;
                    pnlLogin_Visible = false;
                }
                else if (!accInfo.Authenticated)
                {
                    // A server error is shown, with the forgot-password button added only if a URL
                    // came back.
                    if (!string.IsNullOrEmpty(accInfo.Error))
                    {
                        lblLoadingPortalMessage_Visible = false;
                        pnlLoginError_Visible = true;
                        lblError_Text = accInfo.Error;
                        if (!string.IsNullOrEmpty(accInfo.ForgotMyPasswordUrl))
                        {                        
                            _forgotMyPasswordURL = accInfo.ForgotMyPasswordUrl;
                            btnForgotMyPassword_Visible = true;
                        }
                    }
                    else if (pnlLoadingPortal_Visible) // From Portal
                    {
                        // A portal attempt that fails without an error message closes the dialog
                        // with true. Outside portal mode, the same result only re-enables the
                        // button.
                        pnlLoginError_Visible = false;
                        ((MainWindowVM)ViewNavigation.MainWindow.NVM).btnLoginClose.Execute(true);
                    }
                }
                else
                {
                    // On success the account is handed to InteractivityVM.Login with the typed
                    // email, and the dialog closes with parameter true.
                    pnlLoginError_Visible = false;
                    InteractivityVM.Instance.Login(txtEmail_Text, accInfo, false);
                    ((MainWindowVM)ViewNavigation.MainWindow.NVM).btnLoginClose.Execute(true);
                }
            });

            // ContinueWith runs once the task ends, whether it completed or threw, so the button
            // and the progress flag are restored either way.
            task.ContinueWith(t =>
                {
                    btnLogin_Enabled = true;
                    WaitingForProgress = false;
                });

            task.Start();

        }

        /// <summary>
        /// Follows the same pattern as Login but sends the typed code with _privateData. The send
        /// button is disabled alongside the login button, and the continuation re-enables both.
        /// </summary>
        internal void SendVerificationCode()
        {
            btnLogin_Enabled = false;
            pnlLoginError_Visible = false;
            btnSendVerficationCode_Enabled = false;

            var task = new System.Threading.Tasks.Task(() =>
            {
                WaitingForProgress = true;
                var accountDataAccess = new Net.AccountDataAccess();
                AccountInfo accInfo = accountDataAccess.VerifyCode(txtVerificationCode_Text, _privateData);
                if (accInfo == null)
                {
                    pnlLoginError_Visible = true;
                    lblError_Text = "Internal Error.";
                }
                else if (accInfo.VerificationCodeRequired)
                {
                    // A further code request replaces _privateData with the newer value, so the
                    // next attempt sends that one.
                    _privateData = accInfo.PrivateData;
                    pnlVerifictionCode_Visible = true;
                }
                else if (!accInfo.Authenticated)
                {
                    // Any non-authenticated result shows the error panel with accInfo.Error as it
                    // stands, including an empty value.
                    pnlLoginError_Visible = true;
                    lblError_Text = accInfo.Error;
                    if (!string.IsNullOrEmpty(accInfo.ForgotMyPasswordUrl))
                    {
                        _forgotMyPasswordURL = accInfo.ForgotMyPasswordUrl;
                        btnForgotMyPassword_Visible = true;
                    }
                }
                else
                {
                    // Success hides the code panel and closes the dialog with a null parameter,
                    // whereas Login passes true.
                    pnlLoginError_Visible = false;
                    pnlVerifictionCode_Visible = false;
                    InteractivityVM.Instance.Login(txtEmail_Text, accInfo, false);
                    ((MainWindowVM)ViewNavigation.MainWindow.NVM).btnLoginClose.Execute(null);
                }
            });

            task.ContinueWith(t =>
            {
                btnLogin_Enabled = true;
                btnSendVerficationCode_Enabled = true;
                WaitingForProgress = false;
            });

            task.Start();
        }

        /// <summary>
        /// Opens the URL saved by a failed attempt through CommonHelper.OpenURLAsLoggedUser; before
        /// any such failure it does nothing.
        /// </summary>
        internal void ForgotMyPassword()
        {
            if (!string.IsNullOrEmpty(_forgotMyPasswordURL))
            {
                CommonHelper.OpenURLAsLoggedUser(_forgotMyPasswordURL);
            }
        }
    }


    /// <summary>
    /// Forwards a click to LoginVM.Login and ignores the parameter. CanExecute is always true and
    /// CanExecuteChanged never notifies. These commands call the view model directly, not through
    /// AuthorizationVM.
    /// </summary>
    public class LoginLoginCommand : ICommand
    {
        private readonly LoginVM vm;

        public LoginLoginCommand(LoginVM _obj)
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

        void ICommand.Execute(object parameter)
        {
            vm.Login();
        }
    }

    /// <summary>
    /// Same adapter shape, forwarding to ForgotMyPassword.
    /// </summary>
    public class LoginForgotMyPasswordCommand : ICommand
    {
        private readonly LoginVM vm;

        public LoginForgotMyPasswordCommand(LoginVM _obj)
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

        void ICommand.Execute(object parameter)
        {
            vm.ForgotMyPassword();
        }
    }

    /// <summary>
    /// Same adapter shape, forwarding to SendVerificationCode.
    /// </summary>
    public class LoginSendVerficationCodeCommand : ICommand
    {
        private readonly LoginVM vm;

        public LoginSendVerficationCodeCommand(LoginVM _obj)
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

        void ICommand.Execute(object parameter)
        {
            vm.SendVerificationCode();
        }
    }
}
