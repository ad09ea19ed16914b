/*
 * Sends a support request made of an email, subject and description, optionally after collecting a
 * log archive first. SubmitRequest drives the whole flow on the calling thread. When logs are
 * wanted, it starts a Collector on a BackgroundWorker and blocks on an AutoResetEvent that the
 * worker's completion handler sets. Collector callbacks record the archive path and raise fixed
 * progress steps. The form and any archive are then posted through an Uploader, whose progress is
 * forwarded too. Listeners learn status only through EventReported, and each path that raises
 * events ends with a Completed status.
 */
using Jalvivik.Common;
using Jalvivik.LogCollection;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

namespace Jalvivik.ManagementConsole.Net
{
    public class SupportRequestSender
    {
        private readonly string _email;
        private readonly string _subject;
        private readonly string _description;
        /// <summary>
        /// When false, SubmitRequest skips collection entirely and posts only the form fields.
        /// </summary>
        private readonly bool _collectLogs;

        /// <summary>
        /// There is one worker per sender, and CollectLogs refuses to start while it is still busy,
        /// so a sender runs at most one collection at a time.
        /// </summary>
        readonly BackgroundWorker collectorWorker;
        /// <summary>
        /// Created anew in each SubmitRequest that collects logs, before the worker is started, so
        /// the completion handler always has an event to set.
        /// </summary>
        private AutoResetEvent _waitLogCollection;
        /// <summary>
        /// Set only by Collector_OnWorkCompleted; while it is null or empty the request is posted
        /// without an attachment.
        /// </summary>
        private string _logFilePath;
        public event SupportRequestReport EventReported;

        public SupportRequestSender(string email, string subject, string description, bool collectLogs)
        {
            _email = email;
            _subject = subject;
            _description = description;
            _collectLogs = collectLogs;
            collectorWorker = new BackgroundWorker();
            collectorWorker.WorkerReportsProgress = true;
            collectorWorker.WorkerSupportsCancellation = true;
            collectorWorker.DoWork += collector_DoWork;
            collectorWorker.RunWorkerCompleted += collector_RunWorkerCompleted;
        }

        /// <summary>
        /// Runs when DoWork returns, whatever the outcome, including the early return for a null
        /// collector, so the waiting SubmitRequest is always released.
        /// </summary>
        private void collector_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _waitLogCollection.Set();
        }

        /// <summary>
        /// Maps the collector's stage events to progress reports and then runs it. The percentages
        /// rise in the order the handlers are listed (15, 25, 68, 89, 92, 95), between the 0 that
        /// SubmitRequest sends before starting and the 100 it sends after the wait. The
        /// start-of-stage handlers do nothing.
        /// </summary>
        void collector_DoWork(object sender, DoWorkEventArgs e)
        {
            var collector = e.Argument as Collector;
            if (collector == null)
                return;

            var worker = sender as BackgroundWorker;
            collector.OnWorkCompleted += Collector_OnWorkCompleted;
            collector.OnStartCollectingFiles += delegate { };
            collector.OnEndCollectingFiles += delegate
            {
                if (EventReported != null)
                {
                    EventReported(SupportRequestStatus.CollectingLogs, 15, "JID_MC_MESSAGE_SUPPORT_REQUEST_COLLECTING_LOGS");
                }
            };
            collector.OnStartExportingRegistryEntries += delegate { };
            collector.OnEndExportingRegistryEntries += delegate
            {
                if (EventReported != null)
                {
                    EventReported(SupportRequestStatus.CollectingLogs, 25, "JID_MC_MESSAGE_SUPPORT_REQUEST_COLLECTING_LOGS");
                }
            };
            collector.OnStartCollectingRunningProcesses += delegate { };
            collector.OnEndCollectingRunningProcesses += delegate
            {
                if (EventReported != null)
                {
                    EventReported(SupportRequestStatus.CollectingLogs, 68, "JID_MC_MESSAGE_SUPPORT_REQUEST_COLLECTING_LOGS");
                }
            };
            collector.OnStartCollectingServiceStatus += delegate { };
            collector.OnEndCollectingServiceStatus += delegate
            {
                if (EventReported != null)
                {
                    EventReported(SupportRequestStatus.CollectingLogs, 89, "JID_MC_MESSAGE_SUPPORT_REQUEST_COLLECTING_LOGS");
                }
            };
            collector.OnDeletingTempFolder += delegate
            {
                if (EventReported != null)
                {
                    EventReported(SupportRequestStatus.CollectingLogs, 92, "JID_MC_MESSAGE_SUPPORT_REQUEST_COLLECTING_LOGS");
                }
            };
            collector.OnStartCompression += delegate { };
            collector.OnEndCompression += delegate
            {
                if (EventReported != null)
                {
                    EventReported(SupportRequestStatus.CollectingLogs, 95, "JID_MC_MESSAGE_SUPPORT_REQUEST_COLLECTING_LOGS");
                }
            };
            collector.OnWorkCancelled += delegate { };

            collector.Start(worker, true);
            e.Cancel = true;
        }

        /// <summary>
        /// Joins the folder and file name reported by the collector, e.g. folder C:\Logs and name
        /// a.zip give C:\Logs\a.zip, which PostSupportRequestWebClient later attaches.
        /// </summary>
        private void Collector_OnWorkCompleted(object sender, string logFolderPath, string logFileName)
        {
            _logFilePath = Path.Combine(logFolderPath, logFileName);
        }

        /// <summary>
        /// Returns true only when the post came back with HTTP 200; if collection could not be
        /// started, it returns false without attempting to post.
        /// </summary>
        public bool SubmitRequest()
        {
            if (_collectLogs)
            {
                if (EventReported != null)
                {
                    EventReported(SupportRequestStatus.CollectingLogs, 0, "JID_MC_MESSAGE_SUPPORT_REQUEST_COLLECTING_LOGS");
                }
                _waitLogCollection = new AutoResetEvent(false);
                if (CollectLogs())
                {
                    _waitLogCollection.WaitOne();
                    if (EventReported != null)
                    {
                        EventReported(SupportRequestStatus.CollectingLogs, 100, "JID_MC_MESSAGE_SUPPORT_REQUEST_LOGS_COLLECTED");
                    }
                }
                else
                {
                    if (EventReported != null)
                    {
                        // Listeners get both failures and then a final Completed, the same closing
                        // status as the other paths.
                        EventReported(SupportRequestStatus.CollectingLogsFailed, 0, "JID_MC_MESSAGE_SUPPORT_REQUEST_LOGS_COLLECTION_FAILED");
                        EventReported(SupportRequestStatus.SendingRequestFailed, 0, "JID_MC_MESSAGE_SUPPORT_REQUEST_REQUEST_SENDING_FAILED");
                        EventReported(SupportRequestStatus.Completed, 0, "JID_MC_MESSAGE_SUPPORT_REQUEST_REQUEST_SENDING_FAILED");
                    }
                    return false;
                }
            }
            if (EventReported != null)
            {
                EventReported(SupportRequestStatus.SendingRequest, 0, "JID_MC_MESSAGE_SUPPORT_REQUEST_SENDING_REQUEST");
            }
            if (PostSupportRequestWebClient())
            {
                if (EventReported != null)
                {
                    EventReported(SupportRequestStatus.SendingRequest, 100, "JID_MC_MESSAGE_SUPPORT_REQUEST_REQUEST_SENT");
                    EventReported(SupportRequestStatus.Completed, 100, "JID_MC_MESSAGE_SUPPORT_REQUEST_REQUEST_SENT");
                }
            }
            else
            {
                if (EventReported != null)
                {
                    EventReported(SupportRequestStatus.SendingRequestFailed, 0, "JID_MC_MESSAGE_SUPPORT_REQUEST_REQUEST_SENDING_FAILED");
                    EventReported(SupportRequestStatus.Completed, 0, "JID_MC_MESSAGE_SUPPORT_REQUEST_REQUEST_SENDING_FAILED");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the form fields plus, when an archive path was recorded, a single file part named
        /// Log, and uploads them. Any non-OK status logs the service's error header value and
        /// returns false; any exception inside the try, including one from that header lookup, is
        /// logged and also returns false.
        /// </summary>
        private bool PostSupportRequestWebClient()
        {
            var uploader = new Jalvivik.Common.Uploader(null);
            var form = new NameValueCollection
            {
                { "From", _email },
                { "Subject", _subject },
                { "Content", _description },
                { "To", "support@helpdesk.example" }
            };

            var files = new Dictionary<string, FileInfo>();
            if (!string.IsNullOrEmpty(_logFilePath))
            {
                files.Add("Log", new FileInfo(_logFilePath));
            }

            try
            {
                uploader.UploadProgressChanged += Uploader_UploadProgressChanged;
                var resp = uploader.Upload("https://support-gateway.example/api/support", new NameValueCollection(), form, files);
                if (resp.HttpStatusCode != HttpStatusCode.OK)
                {
                    Logger.Instance.Error(resp.WebHeaders.GetValues("X-Support-Wall-Error").First());
                }
                return resp.HttpStatusCode == HttpStatusCode.OK;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Forwards only values below 100, because SubmitRequest raises the 100 for sending only
        /// after the status check has passed; a transfer the service rejects therefore never shows
        /// as finished.
        /// </summary>
        private void Uploader_UploadProgressChanged(object sender, int e)
        {
            if (e < 100)
            {
                if (EventReported != null)
                {
                    EventReported(SupportRequestStatus.SendingRequest, e, "JID_MC_MESSAGE_SUPPORT_REQUEST_SENDING_REQUEST");
                }
            }
        }

        /// <summary>
        /// Returns true once the worker has been started, not when collection succeeds; the outcome
        /// is only awaited in SubmitRequest. Returns false if the worker is still busy from an
        /// earlier call, or if the settings cannot be read.
        /// </summary>
        private bool CollectLogs()
        {
            if (collectorWorker.IsBusy)
            {
                Logger.Instance.Error("SupportRequestSender.CollectLogs: CollectorWorker is busy.");
                return false;
            }
            try
            {
                // The settings file sits in a Databases folder beside the executing assembly; any
                // exception from reading or deserializing it is turned into false below.
                string settingsFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Databases", "collectorsettings.json");
                var collector = new Collector(NewtonsoftHelper.DeserializeObject<CollectorSettings>(File.ReadAllText(settingsFile), true, false))
                {
                    // The collector gets the worker as a property and, through RunWorkerAsync, is
                    // itself the DoWork argument that collector_DoWork casts back.
                    Worker = collectorWorker
                };
                collectorWorker.RunWorkerAsync(collector);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                return false;
            }
        }
    }
}
