/*
 * Runs a fix-all remediation and shows its progress. PrepareToShow resets the UI, builds one
 * Waiting issue per remediation of each unsecured feature, and then StartSecureNow runs a
 * background worker that creates a FixAllScanClient and starts its scan. Scan events arrive in
 * _client_ScanEventReported, which updates the progress text and the status of one issue at a
 * time, and records overall success in _bSecureResult. When the worker completes, the completion
 * handler turns that flag and any issue errors into the final Success or Failure display. If a run
 * is requested while the worker is busy, _retry makes the completion handler reset the UI and
 * start a new run instead.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.Net.Scanners;
using Jalvivik.ManagementConsole.VM;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    public class SecureNowPageVM : BaseVM, IDisposable
    {
        /// <summary>
        /// Every change in this class assigns a new list here, because the setter raises a change
        /// notice only when the reference differs.
        /// </summary>
        private List<SecureNowIssue> _Issues;
        public List<SecureNowIssue> Issues { get { return _Issues; } set { if (value != _Issues) { _Issues = value; NotifyPropertyChanged("Issues"); } } }

        #region Fields

        string _progress_percentage;
        string _progress_status;
        string _progress_text;
        string _txtRemediationDisplay_Text;
        string _txtDisplayMessage_Text;
        string _txtErrorMessage_Text;
        string _txtRemediationTitle_Text;

        /// <summary>
        /// Replaced on each DoWork and kept so that PrepareToHide and StartSecureNow can stop it
        /// listening.
        /// </summary>
        FixAllScanClient _client;

        /// <summary>
        /// Set when a run is requested while the worker is busy, then read and cleared by the
        /// completion handler, which starts the new run.
        /// </summary>
        bool _retry;

        ICommand _btnBackToHomePage_Click;

        private readonly BackgroundWorker SecureNowWorker;
        
        /// <summary>
        /// Null until a Success status event arrives, and once it is true every later scan event is
        /// ignored; InitializeUI puts it back to null.
        /// </summary>
        private bool? _bSecureResult;

        #endregion

        #region Properties

        public string progress_percentage { get { return _progress_percentage; } set { if (value != _progress_percentage) { _progress_percentage = value; NotifyPropertyChanged("progress_percentage"); } } }
        /// <summary>
        /// In this class the status takes Pending, Seeking, Working, Success or Failure, and
        /// progress_text holds a percentage only while Working.
        /// </summary>
        public string progress_status { get { return _progress_status; } set { if (value != _progress_status) { _progress_status = value; NotifyPropertyChanged("progress_status"); } } }
        public string progress_text { get { return _progress_text; } set { if (value != _progress_text) { _progress_text = value; NotifyPropertyChanged("progress_text"); } } }
        public string txtRemediationDisplay_Text { get { return _txtRemediationDisplay_Text; } set { if (value != _txtRemediationDisplay_Text) { _txtRemediationDisplay_Text = value; NotifyPropertyChanged("txtRemediationDisplay_Text"); } } }
        public string txtDisplayMessage_Text { get { return _txtDisplayMessage_Text; } set { if (value != _txtDisplayMessage_Text) { _txtDisplayMessage_Text = value; NotifyPropertyChanged("txtDisplayMessage_Text"); } } }
        public string txtErrorMessage_Text { get { return _txtErrorMessage_Text; } set { if (value != _txtErrorMessage_Text) { _txtErrorMessage_Text = value; NotifyPropertyChanged("txtErrorMessage_Text"); } } }
        public string txtRemediationTitle_Text { get { return _txtRemediationTitle_Text; } set { if (value != _txtRemediationTitle_Text) { _txtRemediationTitle_Text = value; NotifyPropertyChanged("txtRemediationTitle_Text"); } } }
        public ICommand btnBackToHomePage_Click { get { return _btnBackToHomePage_Click; } set { _btnBackToHomePage_Click = value; } }

        #endregion

        public SecureNowPageVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            _btnBackToHomePage_Click = new SecureNowBackToHomePageCommand(this);

            // One worker instance serves every run, and each new run calls RunWorkerAsync on it
            // again.
            SecureNowWorker = new BackgroundWorker();
            SecureNowWorker.DoWork += SecureNowWorker_DoWork;
            SecureNowWorker.RunWorkerCompleted += SecureNowWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Turns the outcome of the run into the final display, or restarts the run when _retry is
        /// set, in which case no outcome is shown.
        /// </summary>
        void SecureNowWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            txtRemediationDisplay_Text = "";
            txtRemediationTitle_Text = "";
            txtDisplayMessage_Text = "";

            // A Success status arrived, yet the result is still reported as Failure if any issue
            // recorded an error, and then every issue not Fixed is marked Failed.
            if (_bSecureResult == true && !_retry)
            {
                progress_status = "Success";
                progress_text = "";

                if (Issues.Any(i => !string.IsNullOrEmpty(i.IssueError)))
                {
                    progress_status = "Failure";
                    txtRemediationDisplay_Text = Resx("JID_MCD_LABEL_SECURE_NOW_REMEDIATION_ISSUES_NOT_FIXED");
                    txtErrorMessage_Text = Resx("JID_MCD_ERROR_SECURE_NOW_SOME_ISSUES_NOT_FIXED");

                    // The copy only makes the Issues setter raise a change notice, because the
                    // items themselves are shared and changed in place.
                    var issues = new List<SecureNowIssue>();
                    issues.AddRange(Issues);

                    foreach(var item in issues)
                    {
                        if(item.IssueStatus != SecureNowIssueStatus.Fixed)
                        {
                            item.IssueStatus = SecureNowIssueStatus.Failed;
                        }
                    }

                    Issues = issues;
                }
                else
                {
                    txtRemediationDisplay_Text = Resx("JID_MCD_LABEL_SECURE_NOW_REMEDIATION_ISSUES_FIXED");
                }
            }
            else if (!_retry)
            {
                // No Success status arrived. If a Failure status event already set an error text,
                // the issues were failed there; otherwise each issue is failed here and a generic
                // error is shown.
                progress_status = "Failure";
                progress_text = "";
                txtRemediationDisplay_Text = Resx("JID_MCD_LABEL_SECURE_NOW_REMEDIATION_ISSUES_NOT_FIXED");

                //make sure some error displayed
                if (string.IsNullOrEmpty(txtErrorMessage_Text))
                {
                    var issues = new List<SecureNowIssue>();
                    issues.AddRange(Issues);

                    foreach (var item in issues)
                    {
                        item.IssueStatus = SecureNowIssueStatus.Failed;
                    }

                    Issues = issues;

                    txtErrorMessage_Text = Resx("JID_MC_ERROR_UNKNOWN");
                }
            }

            if(_retry)
            {
                // The reset must come first so that _bSecureResult is null again, or every event
                // of the new run would be dropped.
                InitializeUI();

                SecureNowWorker.RunWorkerAsync();
                _retry = false;
            }
        }

        /// <summary>
        /// Each run gets a fresh client and subscription, and its events go to
        /// _client_ScanEventReported.
        /// </summary>
        void SecureNowWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _client = new FixAllScanClient();
            _client.ScanEventReported += _client_ScanEventReported;

            // Start running scans asynchronously
            _client.PerformScan();
        }

        void _client_ScanEventReported(ScanEvent scanEvent)
        {
            // Once success is recorded, late events can no longer change the issues or the
            // progress.
            if (_bSecureResult != null)
            {
                return;
            }

            // Monitor all the events and update GUI.
            if (scanEvent.EventType == ScanEventType.Status)
            {
                // Only Success sets the flag. After a Failure status it stays null, so later
                // events are still handled and the completion handler reports Failure.
                if (scanEvent.Result == ScanResult.Success)
                {
                    _bSecureResult = true;
                }
                else if (scanEvent.Result == ScanResult.Failure)
                {
                    // Setting this text also stops the completion handler from putting in the
                    // generic error.
                    txtErrorMessage_Text = scanEvent.Message;

                    //set all working issue to failed
                    var issues = new List<SecureNowIssue>();
                    issues.AddRange(Issues);

                    foreach(var issue in issues)
                    {
                        issue.IssueStatus = SecureNowIssueStatus.Failed;    
                    }
                    
                    Issues = issues;
                }
            }

            if (scanEvent.EventType == ScanEventType.Data)
            {
                var issue = (string)scanEvent.Data[FixAllScanClient.DATAKEY_FIXALL_CURRENT_ISSUE];
                var featureType = (FeatureType)scanEvent.Data[FixAllScanClient.DATAKEY_FIXALL_CURRENT_FEATURE];                
                var remediationDisp = (string)scanEvent.Data[FixAllScanClient.DATAKEY_FIXALL_REMEDIATION_DISP];
                var message = scanEvent.Message;
                // The status counts as Completed whenever the completion key is present, whatever
                // its value, and a completed issue becomes Fixed only when result equals
                // Result.Succeeded.
                var status = scanEvent.Data.ContainsKey(FixAllScanClient.DATAKEY_FIXALL_REMEDIATION_COMPLETE) ? Status.Completed : Status.Running;
                var result = String.Empty;

                if (scanEvent.Data.ContainsKey(FixAllScanClient.DATAKEY_FIXALL_REMEDIATION_RESULT))
                {
                    result = (string)scanEvent.Data[FixAllScanClient.DATAKEY_FIXALL_REMEDIATION_RESULT];
                }

                var errorMessage = (string)scanEvent.Data[FixAllScanClient.DATAKEY_FIXALL_ERROR_MESSAGE];
                var percent = scanEvent.ScanPercentage.ToString();

                // Events are matched on both key and feature type, and events for issues not in
                // the list are ignored.
                var currentIssue = Issues.FirstOrDefault(i => i.IssueID == issue && i.FeatureType == featureType);
                if(currentIssue == null)
                {
                    return;
                }

                //no update
                if (currentIssue.IssueStatus == SecureNowIssueStatus.Fixed || currentIssue.IssueStatus == SecureNowIssueStatus.Failed)
                {
                    return;
                }

                //skipped other issue is working
                if (Issues.Where(i => i != currentIssue).Any(i => i.IssueStatus == SecureNowIssueStatus.Working))
                {
                    return;
                }

                txtRemediationTitle_Text = remediationDisp + ":";
                // With a limit of 60, a longer message keeps 28 characters from each end around
                // "...", which gives 59 characters.
                txtDisplayMessage_Text = Utils.GetTruncatedPathString(message, 60);
                txtRemediationDisplay_Text = remediationDisp + "...";

                progress_percentage = string.IsNullOrEmpty(percent) ? "0" : percent;

                // Examples: Running at 0 gives Waiting and "Seeking", Running at 45 gives Working
                // and "45%", and Completed with Succeeded gives Fixed and "Success".
                var newIssueStatus = DAStatusToUIStatus(status, result, progress_percentage);

                if (newIssueStatus == SecureNowIssueStatus.Failed)
                {
                    progress_status = "Failure";
                    progress_text = "";
                }
                else if (newIssueStatus == SecureNowIssueStatus.Fixed)
                {
                    progress_status = "Success";
                    progress_text = "";
                }
                else if (progress_percentage != "0")
                {
                    progress_status = "Working";
                    progress_text = progress_percentage + "%";
                }
                else
                {
                    progress_status = "Seeking";
                    progress_text = "";
                }

                // The issue receiving events shows as in progress even at 0%, and from then on the
                // check above blocks events for the other issues.
                if (newIssueStatus == SecureNowIssueStatus.Waiting)
                {
                    newIssueStatus = SecureNowIssueStatus.Working;
                }

                //need to update issue
                if (currentIssue.IssueStatus != newIssueStatus)
                {
                    // IssueID must parse as a RemediationCommand, or Enum.Parse throws.
                    currentIssue.IssueTitle = RemediationUtils.GetRemediationAction((RemediationCommand)Enum.Parse(typeof(RemediationCommand), currentIssue.IssueID), currentIssue.FeatureType);
                    currentIssue.IssueStatus = newIssueStatus;

                    if (newIssueStatus == SecureNowIssueStatus.Failed)
                    {
                        currentIssue.IssueError = errorMessage;
                    }
                    else
                    {
                        currentIssue.IssueError = null;
                    }

                    // A new list is assigned so that the view is notified of the changed item.
                    var issues = new List<SecureNowIssue>();
                    issues.AddRange(Issues);

                    Issues = issues;
                }
            }
        }

        void IDisposable.Dispose()
        {
        }

        /// <summary>
        /// Stops the client of the current run from listening, if a run has started.
        /// </summary>
        public override void PrepareToHide()
        {
            _client?.StopListening();
        }

        public override void PrepareToShow()
        {
            InitializeUI();
            InteractivityVM.Instance.ResolveApplicationState(); //GetReport latest status

            // Each remediation of each unsecured feature becomes one issue; for example, features
            // with 2 and 1 remediations give 3 issues, all Waiting.
            var issues = InteractivityVM.Instance.UnsecuredFeatures.SelectMany(f => f.Value.RemediationList, (f, r) => new SecureNowIssue()
                {
                    IssueID = r.Key.ToString(),
                    IssueStatus = SecureNowIssueStatus.Waiting,
                    IssueTitle = r.Value.Text,
                    FeatureType = f.Key
                }).ToList();

            Issues = issues;

            // Any exception from starting is discarded, so the page still shows the Waiting list.
            try
            {
                StartSecureNow();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A busy worker is never started twice. Instead _retry is set and the client stops
        /// listening, and the completion handler starts the new run.
        /// </summary>
        private void StartSecureNow()
        {
            if (SecureNowWorker.IsBusy)
            {
                _retry = true;
                _client.StopListening(); //stop lisetning
                return;
            }

            SecureNowWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Clears the error and remediation label, resets progress to 0 and Pending, and nulls the
        /// outcome flag so that new events are handled.
        /// </summary>
        private void InitializeUI()
        {
            txtErrorMessage_Text = "";
            txtRemediationDisplay_Text = "";

            progress_percentage = "0";

            progress_status = "Pending";

            _bSecureResult = null;
        }

        /// <summary>
        /// Running maps to Working when progress is not "0" and to Waiting when it is, while
        /// Completed maps to Fixed only for Result.Succeeded and to Failed otherwise.
        /// </summary>
        private SecureNowIssueStatus DAStatusToUIStatus(string status, string result, string progress)
        {
            if (status == Status.Running)
            {
                if (progress != "0")
                {
                    return SecureNowIssueStatus.Working;
                }
                else
                {
                    return SecureNowIssueStatus.Waiting;
                }
            }
            else if (status == Status.Completed)
            {
                if (result == Result.Succeeded)
                {
                    return SecureNowIssueStatus.Fixed;
                }
                else //failed||not more needed
                {
                    return SecureNowIssueStatus.Failed;
                }
            }

            // Any other status counts as Waiting.
            return SecureNowIssueStatus.Waiting;
        }

        internal void BackToHomePage()
        {
            ViewNavigation.MainWindow.vmHomePage.Show();
        }
    }
}
