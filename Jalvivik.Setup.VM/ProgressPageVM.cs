/*
 * Drives the setup progress page through bindable properties that raise change notifications.
 * PrepareToShow loads branding and titles from InteractivityVM.Instance.SetupAssets and starts a
 * 7-second timer that cycles through the progress message pairs. SetupCallbackHandler turns each
 * status callback into a progress state, a percentage text and a message, and on completion stops
 * the timer and calls ProgressPage_Complete. PerformActionFinished then either closes setup, shows
 * the restart countdown screen, or shows the standard finish controls. Button commands and the
 * reboot combo route back into the internal methods, which hand the actual restart and close to
 * InteractivityVM.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Jalvivik.Common;
using Jalvivik.ObjectModule.Setup;
using System.Timers;
using System.ComponentModel;
using System.Windows.Input;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Holds every value the page binds to, plus the timer, the message list and the reboot
    /// captions shared between its methods.
    /// </summary>
    public class ProgressPageVM : BaseVM
    {
        // Assets.
        #region Assets ViewModel
        private string _imgBrand_Source;
        /// <summary>
        /// This setter pattern is repeated by the bindable properties below. It stores the value
        /// and calls NotifyPropertyChanged with the property's own name only when the value
        /// differs, so reassigning an equal value sends nothing. The string must match the property
        /// name exactly or bound controls will not refresh.
        /// </summary>
        public string imgBrand_Source
        {
            get { return _imgBrand_Source; }
            set
            {
                if (value != _imgBrand_Source)
                {
                    _imgBrand_Source = value;
                    NotifyPropertyChanged("imgBrand_Source");
                }
            }
        }

        private string _imgProductHeader_Source;
        public string imgProductHeader_Source
        {
            get { return _imgProductHeader_Source; }
            set
            {
                if (value != _imgProductHeader_Source)
                {
                    _imgProductHeader_Source = value;
                    NotifyPropertyChanged("imgProductHeader_Source");
                }
            }
        }

        private string _imgProductFooter_Source;
        public string imgProductFooter_Source
        {
            get { return _imgProductFooter_Source; }
            set
            {
                if (value != _imgProductFooter_Source)
                {
                    _imgProductFooter_Source = value;
                    NotifyPropertyChanged("imgProductFooter_Source");
                }
            }
        }
        #endregion

        //Visibilty controls for areas of the page.
        #region Page Controls
        private bool _pnlFinishControls_Visible;
        /// <summary>
        /// Turned on only by the standard finish path of PerformActionFinished. PrepareToShow,
        /// ShowRestartScreen and HideFinishControls turn it off.
        /// </summary>
        public bool pnlFinishControls_Visible
        {
            get { return _pnlFinishControls_Visible; }
            set
            {
                if (value != _pnlFinishControls_Visible)
                {
                    _pnlFinishControls_Visible = value;
                    NotifyPropertyChanged("pnlFinishControls_Visible");
                }
            }
        }

        private bool _pnlFinishRebootControls_Visible;
        /// <summary>
        /// Shows the restart countdown area. It is set true only in ShowRestartScreen and is
        /// cleared by PrepareToShow, the standard finish path and HideFinishControls.
        /// </summary>
        public bool pnlFinishRebootControls_Visible
        {
            get { return _pnlFinishRebootControls_Visible; }
            set
            {
                if (value != _pnlFinishRebootControls_Visible)
                {
                    _pnlFinishRebootControls_Visible = value;
                    NotifyPropertyChanged("pnlFinishRebootControls_Visible");
                }
            }
        }

        private bool _btnPostponeReboot_Visible;
        /// <summary>
        /// Copied from RebootProperties.allowUserToModify. PostponeReboot hides it again when it
        /// swaps the button for the minutes combo.
        /// </summary>
        public bool btnPostponeReboot_Visible
        {
            get { return _btnPostponeReboot_Visible; }
            set
            {
                if (value != _btnPostponeReboot_Visible)
                {
                    _btnPostponeReboot_Visible = value;
                    NotifyPropertyChanged("btnPostponeReboot_Visible");
                }
            }
        }

        private bool _comboSelectReboot_Visible;
        /// <summary>
        /// Made visible by PostponeReboot. It is hidden again once a minute value is chosen or the
        /// restart is aborted.
        /// </summary>
        public bool comboSelectReboot_Visible
        {
            get { return _comboSelectReboot_Visible; }
            set
            {
                if (value != _comboSelectReboot_Visible)
                {
                    _comboSelectReboot_Visible = value;
                    NotifyPropertyChanged("comboSelectReboot_Visible");
                }
            }
        }

        private bool _comboSelectRebootCancelReboot_Visible;
        /// <summary>
        /// Copied from RebootProperties.allowUserToCancel in ShowRestartScreen.
        /// </summary>
        public bool comboSelectRebootCancelReboot_Visible
        {
            get { return _comboSelectRebootCancelReboot_Visible; }
            set
            {
                if (value != _comboSelectRebootCancelReboot_Visible)
                {
                    _comboSelectRebootCancelReboot_Visible = value;
                    NotifyPropertyChanged("comboSelectRebootCancelReboot_Visible");
                }
            }
        }

        private int _comboSelectReboot_Value;
        /// <summary>
        /// Changes are handled in ProgressPageVM_PropertyChanged: 0 or more means minutes to wait
        /// and -1 means cancel. The field starts at 0 and equal values are ignored, so assigning 0
        /// first, or the same value twice, raises no notification and does not reset the timer.
        /// </summary>
        public int comboSelectReboot_Value
        {
            get { return _comboSelectReboot_Value; }
            set
            {
                if (value != _comboSelectReboot_Value)
                {
                    _comboSelectReboot_Value = value;
                    NotifyPropertyChanged("comboSelectReboot_Value");
                }
            }
        }

        private bool _btnRestartNow_Visible;
        /// <summary>
        /// Set true when the restart screen opens and false once the restart is aborted.
        /// </summary>
        public bool btnRestartNow_Visible
        {
            get { return _btnRestartNow_Visible; }
            set
            {
                if (value != _btnRestartNow_Visible)
                {
                    _btnRestartNow_Visible = value;
                    NotifyPropertyChanged("btnRestartNow_Visible");
                }
            }
        }

        private bool _btnRestartClose_Visible;
        /// <summary>
        /// Becomes visible only in RestartAborted. Its command ends up in RestartClose.
        /// </summary>
        public bool btnRestartClose_Visible
        {
            get { return _btnRestartClose_Visible; }
            set
            {
                if (value != _btnRestartClose_Visible)
                {
                    _btnRestartClose_Visible = value;
                    NotifyPropertyChanged("btnRestartClose_Visible");
                }
            }
        }

        private bool _pnlProgressMessages_Visible;
        /// <summary>
        /// Shown when the page is prepared and hidden as soon as a callback reports success or
        /// failure.
        /// </summary>
        public bool pnlProgressMessages_Visible
        {
            get { return _pnlProgressMessages_Visible; }
            set
            {
                if (value != _pnlProgressMessages_Visible)
                {
                    _pnlProgressMessages_Visible = value;
                    NotifyPropertyChanged("pnlProgressMessages_Visible");
                }
            }
        }

        #endregion

        #region LabelVMs
        private string _lblTitle_Text;
        public string lblTitle_Text
        {
            get { return _lblTitle_Text; }
            set
            {
                if (value != _lblTitle_Text)
                {
                    _lblTitle_Text = value;
                    NotifyPropertyChanged("lblTitle_Text");
                }
            }
        }

        private string _lblProgressTitle;
        /// <summary>
        /// Has three writers: ApplyAssets sets it from the setup type, every callback overwrites it
        /// with DisTitle, and ShowRestartScreen replaces it with the reboot message.
        /// </summary>
        public string lblProgressTitle
        {
            get { return _lblProgressTitle; }
            set
            {
                if (value != _lblProgressTitle)
                {
                    _lblProgressTitle = value;
                    NotifyPropertyChanged("lblProgressTitle");
                }
            }
        }

        private string _txtDisplayMsg_Text;
        /// <summary>
        /// Has three writers: callback DisMsg text, the countdown text from RestartTimerTick, and
        /// the cancel message from RestartAborted. The last one written wins.
        /// </summary>
        public string txtDisplayMsg_Text
        {
            get { return _txtDisplayMsg_Text; }
            set
            {
                if (value != _txtDisplayMsg_Text)
                {
                    _txtDisplayMsg_Text = value;
                    NotifyPropertyChanged("txtDisplayMsg_Text");
                }
            }
        }

        /// <summary>
        /// Starts as "Pending". This class assigns Working, Seeking, Success, Failure,
        /// WorkingNoProgress or SuccessSmall.
        /// </summary>
        private string _progress_status = "Pending";
        public string progress_status
        {
            get { return _progress_status; }
            set
            {
                if (value != _progress_status)
                {
                    _progress_status = value;
                    NotifyPropertyChanged("progress_status");
                }
            }
        }

        private string _progress_text;
        /// <summary>
        /// Holds the percentage followed by "%" only in the Working state and is empty in every
        /// other state.
        /// </summary>
        public string progress_text
        {
            get { return _progress_text; }
            set
            {
                if (value != _progress_text)
                {
                    _progress_text = value;
                    NotifyPropertyChanged("progress_text");
                }
            }
        }

        private string _progress_percentage;
        /// <summary>
        /// Raw percentage string from the callback. Null or empty input is stored as "0".
        /// </summary>
        public string progress_percentage
        {
            get { return _progress_percentage; }
            set
            {
                if (value != _progress_percentage)
                {
                    _progress_percentage = value;
                    NotifyPropertyChanged("progress_percentage");
                }
            }
        }

        private string _lblProgressMessageTitle_Text;
        /// <summary>
        /// Title and body of the current progress message, taken from the Key and Value of the same
        /// list entry.
        /// </summary>
        public string lblProgressMessageTitle_Text
        {
            get { return _lblProgressMessageTitle_Text; }
            set
            {
                if (value != _lblProgressMessageTitle_Text)
                {
                    _lblProgressMessageTitle_Text = value;
                    NotifyPropertyChanged("lblProgressMessageTitle_Text");
                }
            }
        }

        private string _lblProgressMessageBody_Text;
        public string lblProgressMessageBody_Text
        {
            get { return _lblProgressMessageBody_Text; }
            set
            {
                if (value != _lblProgressMessageBody_Text)
                {
                    _lblProgressMessageBody_Text = value;
                    NotifyPropertyChanged("lblProgressMessageBody_Text");
                }
            }
        }

        private string _lblOnCompleteMessage_Text;
        /// <summary>
        /// Chooses between the reboot and non-reboot completion text from the assets, depending on
        /// ShowRebootButton.
        /// </summary>
        public string lblOnCompleteMessage_Text
        {
            get { return _lblOnCompleteMessage_Text; }
            set
            {
                if (value != _lblOnCompleteMessage_Text)
                {
                    _lblOnCompleteMessage_Text = value;
                    NotifyPropertyChanged("lblOnCompleteMessage_Text");
                }
            }
        }
        #endregion

        #region CheckVMs/VisibilityVMs

        private bool _chkShouldReboot_Checked;
        /// <summary>
        /// Besides notifying, it swaps the primary button caption between the two captions stored
        /// by PerformActionFinished. That swap happens only while the checkbox is visible, so those
        /// captions and the visibility must be set before this property.
        /// </summary>
        public bool chkShouldReboot_Checked
        {
            get { return _chkShouldReboot_Checked; }
            set
            {
                if (value != _chkShouldReboot_Checked)
                {
                    _chkShouldReboot_Checked = value;
                    // When the checkbox is hidden, the caption is set directly by
                    // PerformActionFinished instead.
                    if (chkShouldReboot_Visible)
                    {
                        btnPrimaryButton_Text = value ? _btnPrimaryButton_RebootChecked : _btnPrimaryButton_RebootUnchecked;
                    }
                    NotifyPropertyChanged("chkShouldReboot_Checked");
                }
            }
        }

        private bool _chkShouldReboot_Visible;
        public bool chkShouldReboot_Visible
        {
            get { return _chkShouldReboot_Visible; }
            set
            {
                if (value != _chkShouldReboot_Visible)
                {
                    _chkShouldReboot_Visible = value;
                    NotifyPropertyChanged("chkShouldReboot_Visible");
                }
            }
        }

        private bool _chkShouldLaunchApp_Checked;
        /// <summary>
        /// Its value is passed to ProgressPage_Close by Finish.
        /// </summary>
        public bool chkShouldLaunchApp_Checked
        {
            get { return _chkShouldLaunchApp_Checked; }
            set
            {
                if (value != _chkShouldLaunchApp_Checked)
                {
                    _chkShouldLaunchApp_Checked = value;
                    NotifyPropertyChanged("chkShouldLaunchApp_Checked");
                }
            }
        }

        private bool _chkShouldLaunchApp_Visible;
        public bool chkShouldLaunchApp_Visible
        {
            get { return _chkShouldLaunchApp_Visible; }
            set
            {
                if (value != _chkShouldLaunchApp_Visible)
                {
                    _chkShouldLaunchApp_Visible = value;
                    NotifyPropertyChanged("chkShouldLaunchApp_Visible");
                }
            }
        }

        private string _chkShouldLaunchApp_Text;
        public string chkShouldLaunchApp_Text
        {
            get { return _chkShouldLaunchApp_Text; }
            set
            {
                if (value != _chkShouldLaunchApp_Text)
                {
                    _chkShouldLaunchApp_Text = value;
                    NotifyPropertyChanged("chkShouldLaunchApp_Text");
                }
            }
        }

        private string _btnPrimaryButton_Text;
        /// <summary>
        /// Receives either a stored reboot caption through chkShouldReboot_Checked or
        /// PrimaryButtonName directly.
        /// </summary>
        public string btnPrimaryButton_Text
        {
            get { return _btnPrimaryButton_Text; }
            set
            {
                if (value != _btnPrimaryButton_Text)
                {
                    _btnPrimaryButton_Text = value;
                    NotifyPropertyChanged("btnPrimaryButton_Text");
                }
            }
        }

        private string _chkReboot_Text;
        public string chkReboot_Text
        {
            get { return _chkReboot_Text; }
            set
            {
                if (value != _chkReboot_Text)
                {
                    _chkReboot_Text = value;
                    NotifyPropertyChanged("chkReboot_Text");
                }
            }
        }
        #endregion

        // Commands.
        private readonly ICommand _btnFinish_Click;
        /// <summary>
        /// The four commands are created once in the constructor with a reference to this view
        /// model and cannot be replaced.
        /// </summary>
        public ICommand btnFinish_Click
        {
            get { return _btnFinish_Click; }
        }

        private readonly ICommand _btnRestartNow_Click;
        public ICommand btnRestartNow_Click
        {
            get { return _btnRestartNow_Click; }
        }

        private readonly ICommand _btnPostponeReboot_Click;
        public ICommand btnPostponeReboot_Click
        {
            get { return _btnPostponeReboot_Click; }
        }

        private readonly ICommand _btnRestartClose_Click;
        public ICommand btnRestartClose_Click
        {
            get { return _btnRestartClose_Click; }
        }

        // Private Members.
        private SetupType _setupType;
        /// <summary>
        /// Created in PrepareToShow and stopped on a Succeeded or Failed callback, so PrepareToShow
        /// must run before any final callback. With no SynchronizingObject set, Elapsed runs on a
        /// thread-pool thread.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Key is the message title and Value the body, taken from assets.ProgressMsgs.
        /// </summary>
        private List<KeyValuePair<string, string>> _progressMessages;
        /// <summary>
        /// Index of the next message to show. It wraps back to 0 after the last entry.
        /// </summary>
        int currentMessageIndex = 0;
        /// <summary>
        /// Captions for the checked and unchecked reboot checkbox, stored by PerformActionFinished
        /// and read by the chkShouldReboot_Checked setter.
        /// </summary>
        private string _btnPrimaryButton_RebootChecked;
        private string _btnPrimaryButton_RebootUnchecked;
        /// <summary>
        /// Saved by ShowRestartScreen so that RestartAborted can show it after a cancel.
        /// </summary>
        private string _userCancelRestartMessage;

		/// <summary>
		/// The view model subscribes to its own PropertyChanged so that a new combo selection,
		/// which arrives only as a property set, can trigger the restart timer or the cancel.
		/// </summary>
		public ProgressPageVM() 
        {
            _btnFinish_Click = new ProgressPageFinishCommand(this);
            _btnRestartNow_Click = new ProgressPageRestartNowCommand(this);
            _btnPostponeReboot_Click = new ProgressPagePostponeRebootCommand(this);
            _btnRestartClose_Click = new ProgressPageRestartCloseCommand(this);

            this.PropertyChanged += ProgressPageVM_PropertyChanged;
        }

        /// <summary>
        /// Reacts only to comboSelectReboot_Value. Choosing 15 calls ResetRestartTimer(15) and
        /// hides the combo, choosing -1 cancels the restart and switches the UI to the aborted
        /// state, and any other negative value does nothing.
        /// </summary>
        void ProgressPageVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "comboSelectReboot_Value")
            {
                if (comboSelectReboot_Value >= 0) // >=0 == MINUTES CHOSEN. -1 == Cancel.
                {
                    InteractivityVM.Instance.ResetRestartTimer(comboSelectReboot_Value);
                    comboSelectReboot_Visible = false;
                }
                else if (comboSelectReboot_Value == -1) // cancel
                {
                    // Cancel Restart.
                    InteractivityVM.Instance.CancelRestart();

                    //update UI
                    RestartAborted();
                }
            }
		}
	
		/// <summary>
		/// ApplyAssets runs first because it fills _progressMessages, which the immediate handler
		/// call just below reads. Calling the handler directly shows the first message at once
		/// instead of after the first 7-second wait.
		/// </summary>
		public override void PrepareToShow()
		{
            ApplyAssets();
            
			//set the display (hide or show) of the different groups
			pnlFinishControls_Visible = false;
            pnlFinishRebootControls_Visible = false;
            btnPostponeReboot_Visible = false;
            comboSelectReboot_Visible = false;

            pnlProgressMessages_Visible = true;
            _timer = new Timer();
            _timer.Interval = 7000; // 7s
            _timer.Elapsed += _timer_Elapsed;
            // The handler ignores its arguments, so passing nulls is fine.
            _timer_Elapsed(null, null);
            _timer.Start();
		}

        /// <summary>
        /// Called for each progress update. The percentage, status, message and title are rewritten
        /// every time, and only a Succeeded or Failed result ends the message cycling.
        /// </summary>
        public void SetupCallbackHandler(SetupCallBackItem callback) // -- Progress Updating
        {
            // Parse string values and set UX.
            progress_percentage = string.IsNullOrEmpty(callback.Progress) ? "0" : callback.Progress;

            //Translate DA status codes and Progress percentage into status code for UI.
            string uiStatus = DAStatusToUIStatus(callback.Status, callback.Result, callback.Progress);
            // Only the Failed and Succeeded results of DAStatusToUIStatus are used here; the other
            // states are decided from the raw progress string below.
            if (uiStatus == "Failed")
            {
                progress_status = "Failure";
                this.progress_text = "";
            }
            else if (uiStatus == "Succeeded")
            {
                progress_status = "Success";
                this.progress_text = "";
            }
            else if (callback.Progress != "0")
            {
                // Tests callback.Progress itself, not progress_percentage. For example, a Progress
                // of "40" with any status other than Completed gives Working and "40%", and a null
                // Progress also lands here and gives "0%".
                progress_status = "Working";
                this.progress_text = progress_percentage + "%";
            }
            else
            {
                // Reached only when Progress is exactly "0" and the status is not Completed.
                progress_status = "Seeking";
                this.progress_text = "";
            }

            // Overwrites the title that ApplyAssets chose from the setup type.
            txtDisplayMsg_Text = callback.DisMsg;
            lblProgressTitle = callback.DisTitle;

            // Success and failure take the same steps here: stop the cycling, hide the message
            // panel, and let InteractivityVM move on through ProgressPage_Complete.
            if (uiStatus == "Succeeded")
            {
                _timer.Stop();
                pnlProgressMessages_Visible = false; // don't show the progress message during finish.
                var assets = InteractivityVM.Instance.SetupAssets;
                InteractivityVM.Instance.ProgressPage_Complete();
            }
            else if (uiStatus == "Failed")
            {
                _timer.Stop();
                pnlProgressMessages_Visible = false; // don't show the progress message during finish.
                InteractivityVM.Instance.ProgressPage_Complete();
            }
        }

        /// <summary>
        /// Decides which finish screen to show. CloseSetup takes priority over everything, then
        /// enabled reboot properties, and otherwise the standard finish controls.
        /// </summary>
        public void PerformActionFinished(SetupResult result, SetLaunchAppProperties launchApp)
        {
            // Passes the reboot flag and the launch selection straight to ProgressPage_Close and
            // skips all page updates.
            if (result.CloseSetup == true)
            {
                Logger.Instance.Warn("PerformActionFinished - Requestd to close setup.", false);
                InteractivityVM.Instance.ProgressPage_Close(result.ShowRebootButton, launchApp.selected);
                return; //DONE WITH METHOD IF result.CloseSetup IS TRUE
            }

            // A null RebootProperties or one with enabled false falls through to the standard
            // page.
            if (result.RebootProperties != null && result.RebootProperties.enabled == true)
            {
                ShowRestartScreen(result);
            }
            else //STANDARD INSTALL FINISHING PAGE
            {
                pnlFinishRebootControls_Visible = false;
                pnlFinishControls_Visible = true;
                var assets = InteractivityVM.Instance.SetupAssets;

                // These captions must be stored before chkShouldReboot_Checked is set below,
                // because its setter reads them.
                _btnPrimaryButton_RebootChecked = result.PrimaryButtonName;
                _btnPrimaryButton_RebootUnchecked = result.RebootIgnoredPrimaryButtonName;

                // Visible is set before Checked so that the setter's visibility test passes; for
                // example, with ShowRebootButton true the caption becomes PrimaryButtonName. The
                // swap happens only if Checked actually changes, since equal values are ignored.
                // With ShowRebootButton false, both are false and the caption is set directly on
                // the next lines.
                chkShouldReboot_Visible = result.ShowRebootButton;
                chkShouldReboot_Checked = result.ShowRebootButton;
                if (!result.ShowRebootButton)
                {
                    btnPrimaryButton_Text = result.PrimaryButtonName;
                }

                if (result.ShowRebootButton)
                {
                    lblOnCompleteMessage_Text = assets.OnCompleteRebootMessage;
                }
                else
                {
                    lblOnCompleteMessage_Text = assets.OnCompleteMessage;
                }

                // Copies the launch-app selection, visibility and text straight from launchApp.
                chkShouldLaunchApp_Checked = launchApp.selected;
                chkShouldLaunchApp_Visible = launchApp.show;
                chkShouldLaunchApp_Text = launchApp.text;
            }
        }

        /// <summary>
        /// Switches to the countdown layout and reads every restart option from
        /// result.RebootProperties, so the caller has already checked that it is not null.
        /// </summary>
        private void ShowRestartScreen(SetupResult result)
        {
            this.pnlFinishRebootControls_Visible = true;
            this.pnlFinishControls_Visible = false;
            this.btnRestartNow_Visible = true;

            // The reboot message replaces the progress title, and the cancel message is kept for
            // RestartAborted.
            lblProgressTitle = result.RebootProperties.message;
            _userCancelRestartMessage = result.RebootProperties.userCancelMessage;
            btnPostponeReboot_Visible = result.RebootProperties.allowUserToModify;
            comboSelectRebootCancelReboot_Visible = result.RebootProperties.allowUserToCancel;

            progress_status = "WorkingNoProgress"; //progress_status new state.
        }

        /// <summary>
        /// Builds the countdown text from secondsLeft using the hours, minutes and seconds
        /// components of a TimeSpan. Hours is only a component, so a whole day or more is dropped.
        /// For example, 3725 gives 1h 2m 5s and takes the first branch with (1, 2), so the seconds
        /// are not shown. 3605 gives 1h 0m 5s and uses the hours-and-seconds key with (1, 5). A
        /// value of 0 matches no branch and leaves the text unchanged.
        /// </summary>
        public void RestartTimerTick(int secondsLeft)
        {
            TimeSpan t = TimeSpan.FromSeconds(secondsLeft);
            int hrs = t.Hours;
            int min = t.Minutes;
            int sec = t.Seconds;

            //xhrs:ymin.
            if (hrs > 0 && min > 0)
            {
                // The first branch needs both hours and minutes; a zero minute count falls through
                // to the hours-and-seconds key.
                txtDisplayMsg_Text = Resx("JID_SETUP_MSG_REBOOT_COUNTDOWN_TEMP_XHRS_XMIN", hrs, min);
            }
            //xhrs:zsec
            else if (hrs > 0)
            {
                txtDisplayMsg_Text = Resx("JID_SETUP_MSG_REBOOT_COUNTDOWN_TEMP_XHRS_XSEC", hrs, sec);
            }
            //ymins:zsecs -- 1 min 5 sec; 5 min 20 secs; 8 mins, 1 sec; etc.
            else if (min > 1 && sec > 1) // XMINS XSECS
            {
                // From here on hours are 0, and separate keys give singular wording for exactly
                // one minute or one second.
                txtDisplayMsg_Text = Resx("JID_SETUP_MSG_REBOOT_COUNTDOWN_TEMP_XMIN_XSEC", min, sec);
            }
            else if (min > 1 && sec == 1) //XMINS 1 SEC
            {
                txtDisplayMsg_Text = Resx("JID_SETUP_MSG_REBOOT_COUNTDOWN_TEMP_XMIN_1SEC", min);
            }
            else if (min > 1 && sec == 0) // XMINS
            {
                txtDisplayMsg_Text = Resx("JID_SETUP_MSG_REBOOT_COUNTDOWN_TEMP_XMIN", min);
            }
            //1min:zsecs -- let's make Singular. 
            else if (min == 1 && sec > 1) // 1 MIN XSECS
            {
                txtDisplayMsg_Text = Resx("JID_SETUP_MSG_REBOOT_COUNTDOWN_TEMP_1MIN_XSEC", sec);
            }
            else if (min == 1 && sec == 1) // 1 MIN 1 SECS
            {
                txtDisplayMsg_Text = Resx("JID_SETUP_MSG_REBOOT_COUNTDOWN_TEMP_1MIN_1SEC");
            }
            else if (min == 1 && sec == 0) // 1 MIN.
            {
                txtDisplayMsg_Text = Resx("JID_SETUP_MSG_REBOOT_COUNTDOWN_TEMP_1MIN");
            }
            //Xsecs
            else if (min == 0 && sec > 1) // XSECS
            {
                txtDisplayMsg_Text = Resx("JID_SETUP_MSG_REBOOT_COUNTDOWN_TEMP_XSEC", sec);
            }
            else if (min == 0 && sec == 1) // 1 SEC
            {
                txtDisplayMsg_Text = Resx("JID_SETUP_MSG_REBOOT_COUNTDOWN_TEMP_1SEC");
            }
        }

        /// <summary>
        /// Only delegates; the restart itself is done by InteractivityVM.
        /// </summary>
        internal void RestartNow()
        {
            InteractivityVM.Instance.RestartNow();
        }

        /// <summary>
        /// Replaces the postpone button with the minutes combo. The choice made there is handled by
        /// ProgressPageVM_PropertyChanged.
        /// </summary>
        internal void PostponeReboot()
        {
            btnPostponeReboot_Visible = false;
            comboSelectReboot_Visible = true;
        }

        /// <summary>
        /// Runs after CancelRestart. It hides the restart and combo controls, shows the close
        /// button with the stored cancel message, and sets SuccessSmall as the status.
        /// </summary>
        private void RestartAborted()
        {
            btnRestartNow_Visible = false;
            comboSelectReboot_Visible = false;
            btnRestartClose_Visible = true;
            txtDisplayMsg_Text = _userCancelRestartMessage;
            progress_status = "SuccessSmall"; //THIS WILL SHOW "success" after restart canceled.
        }

        /// <summary>
        /// Closes without a reboot or an app launch.
        /// </summary>
        internal void RestartClose()
        {
            InteractivityVM.Instance.ProgressPage_Close(false, false);
        }

        /// <summary>
        /// Hides both the standard and the restart finish areas together.
        /// </summary>
        public void HideFinishControls()
        {
            pnlFinishControls_Visible = false;
            pnlFinishRebootControls_Visible = false;
        }

        /// <summary>
        /// If SetupAssets is null, it returns before setting anything, leaving _progressMessages
        /// null. _timer_Elapsed then swallows the resulting exception, so no progress messages are
        /// shown.
        /// </summary>
        private void ApplyAssets()
        {
            SetupAssests assets = InteractivityVM.Instance.SetupAssets;
            if (assets == null)
            {
                return;
            }
            
            // Page Title.
            imgBrand_Source = assets.CompanyLogoPath;
            imgProductHeader_Source = assets.ProductLogoHeaderPath;
            imgProductFooter_Source = assets.ProductLogoFooterPath;
            lblTitle_Text = assets.PerformActionTitle;

             _setupType = assets.SetupType;
            _progressMessages = assets.ProgressMsgs;

            // The title key follows the setup type, and Custom shares the default key with any
            // unlisted type.
            switch (_setupType)
            {
                case SetupType.Install:
                    {
                        lblProgressTitle = Resx("JID_SETUP_TITLE_INSTALL_STATUS");
                        break;
                    }
                case SetupType.Uninstall:
                    {
                        lblProgressTitle = Resx("JID_SETUP_TITLE_UNINSTALL_STATUS");
                        break;
                    }
                case SetupType.Upgrade:
                    {
                        lblProgressTitle = Resx("JID_SETUP_TITLE_UPGRADE_STATUS");
                        break;
                    }
                case SetupType.Custom:
                    {
                        lblProgressTitle = Resx("JID_SETUP_TITLE_PROGRESS_STATUS");
                        break;
                    }
                default:
                    {
                        lblProgressTitle = Resx("JID_SETUP_TITLE_PROGRESS_STATUS");
                        break;
                    }
            }

			chkReboot_Text = Resx("JID_SETUP_CHK_REBOOT");
        }

        /// <summary>
        /// Shows the entry at currentMessageIndex and then advances it. With 3 messages the order
        /// is 0, 1, 2, 0, and with 1 message it stays at 0. A null or empty list throws inside the
        /// try and the empty catch skips the update.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                lblProgressMessageTitle_Text = _progressMessages[currentMessageIndex].Key;
                lblProgressMessageBody_Text = _progressMessages[currentMessageIndex].Value;

                //Go to zero, or increment.
                currentMessageIndex = ((currentMessageIndex + 1) == _progressMessages.Count) ? 0 : (currentMessageIndex + 1);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Maps the status, result and progress strings to Working, Waiting, Succeeded or Failed,
        /// comparing against Status and Result from the statically imported Protocol.
        /// </summary>
        private string DAStatusToUIStatus(string status, string result, string progress)
        {
            // IF We're running, we're either waiting or running.
            if (status == Status.Running)
            {
                // While running, any progress other than the exact string "0" counts as Working.
                if (progress != "0")
                {
                    //We're updating progress percentance.
                    return ("Working");
                }
                else
                {
                    //We're waiting for something to happen. 
                    return ("Waiting");
                }
            }
            else if (status == Status.Completed)
            {
                // A completed status with any result other than Succeeded is reported as Failed.
                if (result == Result.Succeeded)
                {
                    return ("Succeeded");
                }
                else
                {
                    return ("Failed");
                }
            }
            else
            {
                // Any status that is neither Running nor Completed is treated as Waiting.
                return ("Waiting");
            }
        }

        /// <summary>
        /// Hands the current reboot and launch checkbox states to ProgressPage_Close.
        /// </summary>
        internal void Finish()
        {
            InteractivityVM.Instance.ProgressPage_Close(chkShouldReboot_Checked, chkShouldLaunchApp_Checked);
        }
    }

    /// <summary>
    /// Plain data holder pairing a language code with its description.
    /// </summary>
    public class SupportedLanguage
    {
        public string LanguageCode { get; set; }
        public string LanguageDesc { get; set; }
    }
}
