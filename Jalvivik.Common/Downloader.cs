using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace Jalvivik.Common
{
    /// <summary>Downloads a file over WebClient (through WebProxy when set), reporting progress.</summary>
    public class Downloader
    {
        public delegate void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e);

        /// <summary>
        /// Raised for every progress report, on the thread that runs the WebClient callback.
        /// </summary>
        public event DownloadProgressChanged _downloadProgressChanged;

        public IWebProxy WebProxy { get; set; }

        public bool LogProgress { get; set; } = true;

        /// <summary>True when the last download was cancelled (Cancel) rather than failed.</summary>
        public bool CancledByCaller { get; private set; }

        /// <summary>
        /// Set only while Download runs, so Cancel has something to act on; null otherwise.
        /// </summary>
        private WebClient _client;

        /// <summary>Cancels the download in progress; false when none is running.</summary>
        public bool Cancel()
        {
            if (_client == null || !_client.IsBusy)
                return false;
            // The completed callback then reports Cancelled, so Download returns false with
            // CancledByCaller true.
            _client.CancelAsync();
            return true;
        }

        /// <summary>Downloads url to path; false on failure (logged as an error when lastAttempt, else as a warning).</summary>
        public bool Download(string url, string path, bool lastAttempt = true)
        {
            CancledByCaller = false;
            Exception error = null;
            // Integer division makes -1 / 10 equal 0, so a first report below 10% is not logged. A
            // first report of 10% is logged (1 vs 0).
            int lastPercent = -1;
            DateTime lastProgress = DateTime.Now;
            using (var done = new ManualResetEvent(false))
            using (var client = new WebClient())
            {
                _client = client;
                if (WebProxy != null)
                {
                    client.Proxy = WebProxy;
                }

                client.DownloadProgressChanged += (s, e) =>
                {
                    // The lambdas share these locals with the polling loop below, which runs on
                    // another thread.
                    lastProgress = DateTime.Now;
                    // Logs when the tens digit changes. For example, 19 to 20 logs, while 20 to 25
                    // does not.
                    if (LogProgress && e.ProgressPercentage / 10 != lastPercent / 10)
                    {
                        Logger.Instance.Trace($"Downloader - {url}: {e.ProgressPercentage}%");
                    }

                    lastPercent = e.ProgressPercentage;
                    _downloadProgressChanged?.Invoke(this, e);
                };
                client.DownloadFileCompleted += (s, e) =>
                {
                    CancledByCaller = e.Cancelled;
                    error = e.Error;
                    done.Set();
                };
                try
                {
                    client.DownloadFileAsync(new Uri(url), path);
                    // The request timeout does not apply to an asynchronous download: a transfer
                    // with no progress for 10 minutes is cancelled and counted as failed.
                    while (!done.WaitOne(1000))
                    {
                        if ((DateTime.Now - lastProgress).TotalMinutes >= 10)
                        {
                            client.CancelAsync();
                            done.WaitOne();
                            // A timeout is reported as a failure, not as a caller cancel, even
                            // though it went through CancelAsync.
                            CancledByCaller = false;
                            error = new WebException("Downloader - no data received for 10 minutes.", WebExceptionStatus.Timeout);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    _client = null;
                }
            }

            if (error == null && !CancledByCaller)
            {
                return true;
            }

            string message = $"Downloader - {url} to {path} failed, cancelled:{CancledByCaller}, error:{error?.Message}";
            if (lastAttempt)
            {
                Logger.Instance.Error(message);
            }
            else
            {
                Logger.Instance.Warn(message);
            }

            try
            {
                // Any failure or cancel removes the partial file.
                File.Delete(path);
            }
            catch (Exception)
            {
                // partial file in use
            }

            return false;
        }
    }
}
