/*
 * Drives a scan page opened on request. It shows a "notify when completed" label while a scan
 * runs. When the background scan worker finishes, it hides that label and brings the main window
 * forward. It also decides whether the window may close: RequestClose runs on the UI thread and,
 * when a scan is unfinished or disinfection is deferred, shows a prompt panel and blocks on an
 * event until ClosePrompt stores the answer and releases it. Close asks the shared interactivity
 * object whether the main window may close before requesting shutdown.
 */
using System.Windows.Input;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using System.ComponentModel;
using System.Threading;

namespace Jalvivik.ManagementConsole.VM.Security
{
    #region ScanPageVM
    public class RequestedScanPageVM : ScanPageVM
    {
        #region fields
        private bool _pnlQuarantine_Visible;
        private bool _lblNotifyWhenCompletedMessage_Visible;
        private bool _pnlPromptClose_Visible;
        private ICommand _btnCloseWindow_Click;
        private ICommand _btnClosePrompt_Click;
        #endregion

        #region ctor
        /// <summary>
        /// Both commands are built around this instance. The completion handler is attached once
        /// here, so it fires after every scan this page's worker completes.
        /// </summary>
        public RequestedScanPageVM(BaseVM parent, ViewMode viewMode) : base(parent, viewMode)
        {
            btnCloseWindow_Click = new RequestedScanPageCloseCommand(this);
            btnClosePrompt_Click = new RequestedScanPageClosePromptCommand(this);

            this.ScanWorker.RunWorkerCompleted += ScanWorker_RunWorkerCompleted;
        }
        #endregion

        #region public
        public bool pnlQuarantine_Visible
        {
            get { return _pnlQuarantine_Visible; }
            set
            {
                if (value != _pnlQuarantine_Visible)
                {
                    _pnlQuarantine_Visible = value;
                    this.NotifyPropertyChanged("pnlQuarantine_Visible");
                }
            }
        }

        public bool lblNotifyWhenCompletedMessage_Visible
        {
            get { return _lblNotifyWhenCompletedMessage_Visible; }
            set
            {
                if (value != _lblNotifyWhenCompletedMessage_Visible)
                {
                    _lblNotifyWhenCompletedMessage_Visible = value;
                    this.NotifyPropertyChanged("lblNotifyWhenCompletedMessage_Visible");
                }
            }
        }

        public bool pnlPromptClose_Visible
        {
            get { return _pnlPromptClose_Visible; }
            set
            {
                if (value != _pnlPromptClose_Visible)
                {
                    _pnlPromptClose_Visible = value;
                    this.NotifyPropertyChanged("pnlPromptClose_Visible");
                }
            }
        }

        public ICommand btnCloseWindow_Click
        {
            get { return _btnCloseWindow_Click; }
            set { _btnCloseWindow_Click = value; }
        }

        public ICommand btnClosePrompt_Click
        {
            get { return _btnClosePrompt_Click; }
            set { _btnClosePrompt_Click = value; }
        }

        /// <summary>
        /// Shows the label before delegating so it stays visible for the whole run;
        /// ScanWorker_RunWorkerCompleted clears it.
        /// </summary>
        public void StartScan(string scanType, Shared.RunningScanModel model = null)
        {
            lblNotifyWhenCompletedMessage_Visible = true;
            base.StartScan(scanType, model);
        }
        #endregion

        #region private
        /// <summary>
        /// The event args are not inspected, so this runs the same way whether the scan succeeded,
        /// failed or was cancelled.
        /// </summary>
        private void ScanWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            lblNotifyWhenCompletedMessage_Visible = false;

            MainWindowVM mainVM = ViewNavigation.MainWindow.NVM as MainWindowVM;
            mainVM.FocusMainWindow();
        }
        #endregion

        #region internal
        internal void Close()
        {
            if (InteractivityVM.Instance.MainWindow_CanClose())
            {
                InteractivityVM.Instance.RequestShutdown();
            }
        }
        #endregion

        #region extra mile
        /// <summary>
        /// Created anew by each RequestClose that has to prompt, and signalled by ClosePrompt.
        /// </summary>
        AutoResetEvent _closeRequestEvent;
        /// <summary>
        /// Written by ClosePrompt before the event is set, so the waiting RequestClose reads the
        /// new answer.
        /// </summary>
        bool _allowClose;

        /// <summary>
        /// Returns true to let the window close, checking in order: with the report tab selected it
        /// closes at once; while the prompt is already shown, a second request is refused; a
        /// completed scan with no deferred disinfection closes without asking; anything else asks
        /// the user.
        /// </summary>
        public bool RequestClose()
        {
            if (ScanReport.IsSelected)
            {
                return true; //close
            }
            if (pnlPromptClose_Visible)
            {
                return false; //do not close
            }
            if (!this._disinfectLater && this._scanclient != null && this._scanclient.CurrentScanStatus == ScanStatus.Completed)
            {
                return true; // good to close 
            }

            _closeRequestEvent = new AutoResetEvent(false);
            this.pnlPromptClose_Visible = true;
            // Blocks the calling thread until ClosePrompt sets the event.
            _closeRequestEvent.WaitOne();//<-wait in ui thread
            if (_allowClose)
            {
                // Closing is allowed, so any running scan is stopped first; the null-conditional
                // covers a page that never created a scan client.
                this._scanclient?.AbortScan();            
            }
            else
            {
                // Only a refusal hides the panel again, which lets a later close request prompt
                // anew.
                this.pnlPromptClose_Visible = false;
            }
            return _allowClose;
        }

        /// <summary>
        /// Must follow a RequestClose that reached the prompt, because before that
        /// _closeRequestEvent is null and Set would throw.
        /// </summary>
        internal void ClosePrompt(bool answer)
        {
            _allowClose = answer;
            _closeRequestEvent.Set();
        }

        #endregion
    }
    #endregion
}
