/*
 * Holds the state of a setup window for WPF binding: visibility flags and texts, each raising
 * PropertyChanged, which the Show methods set to switch between an ask-user panel, a progress
 * panel and finish panels. Messages come from the InteractivityVM singleton, and main-button
 * captions come from app settings read once in the constructor, optionally translated through
 * ResourceMgr. The user's answers go back to InteractivityVM through Finish and UserAnswer, and
 * CloseNow raises Close. Most methods catch exceptions and log them through Logger instead of
 * throwing.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Jalvivik.Common.Net35;

namespace Jalvivik.PreSetup.WPF.VM
{
    public class MainWindowVM : INotifyPropertyChanged
    {
        /// <summary>
        /// These are the config keys for the three main-button captions; each default is used only
        /// when reading or resolving its key throws, for example when the key is absent.
        /// </summary>
        private const string MAINBUTTON_NAME_SUCCESS_KEY = "MainButtonName_Success";
        private const string MAINBUTTON_NAME_SUCCESS_DEFAULT = "Finish";
        private const string MAINBUTTON_NAME_REBOOT_KEY = "MainButtonName_Reboot";
        private const string MAINBUTTON_NAME_REBOOT_DEFAULT = "Continue";
        private const string MAINBUTTON_NAME_ERROR_KEY = "MainButtonName_Error";
        private const string MAINBUTTON_NAME_ERROR_DEFAULT = "Close";

        /// <summary>
        /// These are resolved once in the constructor and stay null if it fails before reaching
        /// them; the Show methods copy them into btnMainButton_Text.
        /// </summary>
        private readonly string MAINBUTTON_NAME_SUCCESS;
        private readonly string MAINBUTTON_NAME_REBOOT;
        private readonly string MAINBUTTON_NAME_ERROR;

        //****** DINAMIC PROPERTIES ******

        private string _lblHeader_Text;
        /// <summary>
        /// Every bindable property follows the same pattern: the setter stores the value and raises
        /// PropertyChanged only when it differs, so repeated Show calls with the same state cause
        /// no binding updates.
        /// </summary>
        public string lblHeader_Text
        {
            get => _lblHeader_Text;
            set
            {
                if (value != _lblHeader_Text)
                {
                    _lblHeader_Text = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _lblAskUserMessage_Text;
        public string lblAskUserMessage_Text
        {
            get => _lblAskUserMessage_Text;
            set
            {
                if (value != _lblAskUserMessage_Text)
                {
                    _lblAskUserMessage_Text = value;
                    NotifyPropertyChanged();
                }
            }
        }

        
        private string _lblProgressTitle_Text;
        public string lblProgressTitle_Text
        {
            get => _lblProgressTitle_Text;
            set
            {
                if (value != _lblProgressTitle_Text)
                {
                    _lblProgressTitle_Text = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _lblProgressSubTitle_Text;

        public string lblProgressSubTitle_Text
        {
            get => _lblProgressSubTitle_Text;
            set
            {
                if (value != _lblProgressSubTitle_Text)
                {
                    _lblProgressSubTitle_Text = value;
                    NotifyPropertyChanged();
                }
            }
        }


        private string _lblFinishMessage_Text;
        public string lblFinishMessage_Text
        {
            get => _lblFinishMessage_Text;
            set
            {
                if (value != _lblFinishMessage_Text)
                {
                    _lblFinishMessage_Text = value;
                    NotifyPropertyChanged();
                }
            }
        }


        private string _btnMainButton_Text;
        public string btnMainButton_Text
        {
            get => _btnMainButton_Text;
            set
            {
                if (value != _btnMainButton_Text)
                {
                    _btnMainButton_Text = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ShowRebootRequired and ShowError always show the main button, and ShowSuccess shows it
        /// only when asked for a close button.
        /// </summary>
        private bool _btnMainButton_Visible;
        public bool btnMainButton_Visible
        {
            get => _btnMainButton_Visible;
            set
            {
                if (value != _btnMainButton_Visible)
                {
                    _btnMainButton_Visible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _pnlProgress_Visible;
        public bool pnlProgress_Visible
        {
            get => _pnlProgress_Visible;
            set
            {
                if (value != _pnlProgress_Visible)
                {
                    _pnlProgress_Visible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ShowSuccess chooses between pnlFinish_Visible and pnlFinishWithButton_Visible; the
        /// reboot and error states set only the latter and leave this one as it was.
        /// </summary>
        private bool _pnlFinish_Visible;
        public bool pnlFinish_Visible
        {
            get => _pnlFinish_Visible;
            set
            {
                if (value != _pnlFinish_Visible)
                {
                    _pnlFinish_Visible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _pnlFinishWithButton_Visible;
        public bool pnlFinishWithButton_Visible
        {
            get => _pnlFinishWithButton_Visible;
            set
            {
                if (value != _pnlFinishWithButton_Visible)
                {
                    _pnlFinishWithButton_Visible = value;
                    NotifyPropertyChanged();
                }
            }
        }


        private bool _pnlAskUser_Visible;
        public bool pnlAskUser_Visible
        {
            get => _pnlAskUser_Visible;
            set
            {
                if (value != _pnlAskUser_Visible)
                {
                    _pnlAskUser_Visible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        
        private bool _btnClose_Visible;
        public bool btnClose_Visible
        {
            get => _btnClose_Visible;
            set
            {
                if (value != _btnClose_Visible)
                {
                    _btnClose_Visible = value;
                    NotifyPropertyChanged();
                }
            }
        }




        //****** COMMANDS ******
        private readonly System.Windows.Input.ICommand _btnFinish_Click;
        /// <summary>
        /// Both commands are created once in the constructor with a reference to this view model
        /// and have no setter, so bindings always read the same instance.
        /// </summary>
        public System.Windows.Input.ICommand btnFinish_Click
        {
            get => _btnFinish_Click;
        }

        private readonly System.Windows.Input.ICommand _btnUserAnswer_Click;
        public System.Windows.Input.ICommand btnUserAnswer_Click
        {
            get => _btnUserAnswer_Click;
        }


        /// <summary>
        /// The steps run in order inside one try block: if an earlier step throws, the later ones
        /// are skipped, the header and captions stay unset and the error is only logged, so the
        /// object is still created.
        /// </summary>
        public MainWindowVM(string header)
        {
            try
            {
                // Buttons Clicks commands
                _btnFinish_Click = new FinishCommand(this);
                _btnUserAnswer_Click = new UserAnswerCommand(this);

                // VARIABLES
                lblHeader_Text = header;
                
                // Get App Settings
                MAINBUTTON_NAME_SUCCESS = GetAppSetting(MAINBUTTON_NAME_SUCCESS_KEY, MAINBUTTON_NAME_SUCCESS_DEFAULT);
                MAINBUTTON_NAME_REBOOT = GetAppSetting(MAINBUTTON_NAME_REBOOT_KEY, MAINBUTTON_NAME_REBOOT_DEFAULT);
                MAINBUTTON_NAME_ERROR = GetAppSetting(MAINBUTTON_NAME_ERROR_KEY, MAINBUTTON_NAME_ERROR_DEFAULT); 


            }
            catch (Exception exc)
            {
                Logger.Instance.Error("Error – " + exc, false);
            }
        }



        /// <summary>
        /// This only turns the ask panel on and fills its message from InteractivityVM; the other
        /// panels keep whatever visibility they had.
        /// </summary>
        public void ShowAskUser()
        {
            try
            {
                // Visibility
                pnlAskUser_Visible = true;

                lblAskUserMessage_Text = InteractivityVM.Instance._askUserMessage;
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("Error – " + exc, false);
            }
        }

        /// <summary>
        /// Hides the ask panel and the plain finish panel and shows progress with the given texts;
        /// pnlFinishWithButton_Visible and the buttons are not touched.
        /// </summary>
        public void ShowProgress(string title, string subtitle)
        {
            try
            {
                // Visibility
                pnlAskUser_Visible = false;
                pnlProgress_Visible = true;
                pnlFinish_Visible = false;

                //Texts
                lblProgressTitle_Text = title;
                lblProgressSubTitle_Text = subtitle;
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("Error – " + exc, false);
            }
        }

        /// <summary>
        /// Shows the finish-with-button layout with the reboot message and the configured reboot
        /// caption, for example "Continue" when the setting cannot be read.
        /// </summary>
        public void ShowRebootRequired()
        {
            try
            {
                // Visibility
                pnlAskUser_Visible = false;
                pnlProgress_Visible = false;
                pnlFinishWithButton_Visible = true;
                btnClose_Visible = true;

                lblFinishMessage_Text = InteractivityVM.Instance._msgReboot;

                btnMainButton_Visible = true;
                btnMainButton_Text = MAINBUTTON_NAME_REBOOT;    
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("Error – " + exc, false);
            }
             
        }

        public void ShowSuccess(bool bShowCloseButton)
        {
            try
            {
                // Visibility
                pnlAskUser_Visible = false;
                pnlProgress_Visible = false;

                // With true, pnlFinishWithButton, the close button and the main button show and
                // pnlFinish hides; with false, only pnlFinish shows and both buttons hide.
                pnlFinish_Visible = !bShowCloseButton;
                pnlFinishWithButton_Visible = bShowCloseButton;

                btnClose_Visible = bShowCloseButton;

                lblFinishMessage_Text = InteractivityVM.Instance._msgSuccess;

                btnMainButton_Visible = bShowCloseButton;
                // The caption is set even when the button stays hidden.
                btnMainButton_Text = MAINBUTTON_NAME_SUCCESS;   
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("Error – " + exc, false);
            }
        }

        /// <summary>
        /// Uses the same layout as ShowRebootRequired, with the error message and the error caption
        /// instead.
        /// </summary>
        public void ShowError()
        {
            try
            {
                // Visibility
                pnlAskUser_Visible = false;
                pnlProgress_Visible = false;
                pnlFinishWithButton_Visible = true;
                btnClose_Visible = true;

                lblFinishMessage_Text = InteractivityVM.Instance._msgError;

                btnMainButton_Visible = true;
                btnMainButton_Text = MAINBUTTON_NAME_ERROR;      
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("Error – " + exc, false);
            }
        }

        public event EventHandler Close;
        /// <summary>
        /// Raises Close for its subscribers; with none it does nothing, and an exception thrown by
        /// a handler is logged rather than passed on.
        /// </summary>
        public void CloseNow()
        {
            try
            {
                Close?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("Error – " + exc, false);
            }
        }

        /// <summary>
        /// Returns the raw setting unless it is wrapped in $$ marks, in which case those marks are
        /// removed and the rest is looked up through ResourceMgr.
        /// </summary>
        private string GetAppSetting(string key, string defaultValue)
        {
            try
            {
                // An absent key yields null here, so the StartsWith call throws and the catch
                // returns defaultValue.
                string tmp = ConfigurationManager.AppSettings[key];

                if (tmp.StartsWith("$$") && tmp.EndsWith("$$"))
                {
                    // Replace removes every occurrence of $$, not just the outer ones:
                    // "$$BtnDone$$" becomes the lookup key "BtnDone".
                    string tmpValue = ResourceMgr.GetValue(tmp.Replace("$$", String.Empty));

                    // If the lookup gives nothing, the wrapped text such as "$$BtnDone$$" is
                    // returned unchanged rather than the default.
                    return (String.IsNullOrEmpty(tmpValue)) ? tmp : tmpValue;
                }
                else
                {
                    return tmp;
                }
            }
            catch (Exception) { return defaultValue; }
        }

        /// <summary>
        /// Forwards the answer to InteractivityVM and logs any exception from it.
        /// </summary>
        internal void Finish(bool bAccepted)
        {
            try
            {
                InteractivityVM.Instance.Finish(bAccepted);
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("Error – " + exc, false);
            }
        }

        /// <summary>
        /// Unlike Finish, this has no try block, so exceptions from InteractivityVM reach the
        /// caller.
        /// </summary>
        internal void UserAnswer(bool bAccepted)
        {
            InteractivityVM.Instance.UserAnswer(bAccepted);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters pass no argument; the
        /// null-conditional call skips raising the event when nothing is subscribed.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
