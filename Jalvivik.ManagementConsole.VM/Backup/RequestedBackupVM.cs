/*
 * Extends the backup-now view model for a backup started on request: a notify label shows while it
 * runs, and on completion the label hides and the main window is focused. A close request returns
 * at once if the scan has completed. Otherwise it shows a prompt and blocks the calling thread on
 * an AutoResetEvent until ClosePrompt, reached through the prompt command, stores the answer and
 * signals the event. Two small ICommand classes forward button clicks to Close and ClosePrompt.
 */
using System;
using System.Threading;
using System.Windows.Input;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule;
namespace Jalvivik.ManagementConsole.VM.Backup
{
    public class RequestedBackupVM : BackupNowVM
    {
        private bool _lblNotifyWhenCompletedMessage_Visible;
        private bool _pnlPromptClose_Visible;
        private ICommand _btnCloseWindow_Click;
        private ICommand _btnClosePrompt_Click;
        /// <summary>
        /// A new event is created for each prompt in RequestClose; calling ClosePrompt before any
        /// prompt finds it null.
        /// </summary>
        private AutoResetEvent _closeRequestEvent;
        /// <summary>
        /// ClosePrompt sets this before signalling, so RequestClose reads the answer of the current
        /// prompt.
        /// </summary>
        private bool _allowClose = false;
        public bool lblNotifyWhenCompletedMessage_Visible
        {
            get { return _lblNotifyWhenCompletedMessage_Visible; }
            set
            {
                if (value != _lblNotifyWhenCompletedMessage_Visible)
                {
                    _lblNotifyWhenCompletedMessage_Visible = value;
                    NotifyPropertyChanged();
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
                    NotifyPropertyChanged();
                }
            }
        }
        public ICommand btnCloseWindow_Click
        {
            get => _btnCloseWindow_Click;
            set => _btnCloseWindow_Click = value;
        }
        public ICommand btnClosePrompt_Click
        {
            get => _btnClosePrompt_Click;
            set => _btnClosePrompt_Click = value;
        }

        public RequestedBackupVM(BaseVM parent) : base(parent)
        {
            btnCloseWindow_Click = new RequestedBackupCloseCommand(this);
            btnClosePrompt_Click = new RequestedBackupClosePromptCommand(this);
            BackupWorker.RunWorkerCompleted += BackupWorker_RunWorkerCompleted;
        }
        private void BackupWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            lblNotifyWhenCompletedMessage_Visible = false;
            (ViewNavigation.MainWindow.NVM as MainWindowVM).FocusMainWindow();
        }
        public void StartBackup(BackupRequestPacket req = null)
        {
            lblNotifyWhenCompletedMessage_Visible = true;
            base.StartBackup(req);
        }
        /// <summary>
        /// Returns false while a prompt is already showing, so a second request never waits on a
        /// new event. The wait ends only when ClosePrompt runs on another thread. On yes the scan
        /// is aborted and the prompt is left visible; on no the prompt is hidden.
        /// </summary>
        public bool RequestClose()
        {
            if (pnlPromptClose_Visible) return false;
            if (_backupClient != null && _backupClient.CurrentScanStatus == ScanStatus.Completed)
                return true;

            _closeRequestEvent = new AutoResetEvent(false);
            pnlPromptClose_Visible = true;
            _closeRequestEvent.WaitOne();
            if (_allowClose)
                _backupClient?.AbortScan();
            else
                pnlPromptClose_Visible = false;
            return _allowClose;
        }
        internal void Close()
        {
            InteractivityVM.Instance.RequestShutdown();
        }
        internal void ClosePrompt(bool answer)
        {
            _allowClose = answer;
            _closeRequestEvent.Set();
        }

    }
    public class RequestedBackupCloseCommand : ICommand
    {
        private readonly RequestedBackupVM vm;

        public RequestedBackupCloseCommand(RequestedBackupVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Handlers are discarded; CanExecute is constant, so there is never a change to raise.
        /// </summary>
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
            vm.Close();
        }
    }
    public class RequestedBackupClosePromptCommand : ICommand
    {
        private readonly RequestedBackupVM vm;

        public RequestedBackupClosePromptCommand(RequestedBackupVM _obj)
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
            // bool.Parse accepts only "true" or "false", in any letter case, so "True" closes and
            // "False" keeps waiting. Any other text throws, and a null parameter fails on
            // ToString.
            vm.ClosePrompt(bool.Parse(parameter.ToString()));
        }
    }
}
