/*
 * Turns an asynchronous WebClient file download into a blocking call. Download starts the transfer
 * and waits on _waitEvent, which the completed handler sets after recording success or the error
 * text. The progress handler stamps _lastProgressTicks, so the waiting loop can cancel a transfer
 * that has stalled for the request timeout. Download closes the event in its finally, so an
 * instance serves one download.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Cache;
using System.Threading;

namespace Jalvivik.Common
{
    public class DownloadFileEx
    {
        private AutoResetEvent _waitEvent = new AutoResetEvent(false);
        private bool _succedded;
        private string _errorMsg = "_value_not_set";
        private Dictionary<int, bool> _percentLogged = new Dictionary<int, bool>();
        private const int RequestTimeoutMs = 600000; // timeout in milliseconds, 10 minutes
        /// <summary>
        /// Ticks of the last progress report, or of the download start, read by the waiting loop to
        /// measure idle time; Interlocked keeps the 64-bit value whole across the two threads.
        /// </summary>
        private long _lastProgressTicks = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Applies RequestTimeoutMs to every request the client creates, the same limit the idle
        /// check in Download uses.
        /// </summary>
        class WebClientWithTimeout : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest wr = base.GetWebRequest(address);
                wr.Timeout = RequestTimeoutMs;
                return wr;
            }
        }

        /// <summary>
        /// Success needs both no cancellation and no error. The event is set in finally, so
        /// Download wakes even when recording the result throws.
        /// </summary>
        private void Wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                Logger.Instance.Trace($"Completed: {e.UserState}, error:{e?.Error?.Message}, cancled:{e.Cancelled}");

                if (!e.Cancelled && e.Error == null)
                {
                    _succedded = true;
                    _errorMsg = string.Empty;
                }
                else
                {
                    _succedded = false;
                    try
                    {
						// When e.Error is null, string.Copy throws, the catch swallows it, and
						// _errorMsg keeps its earlier value.
						_errorMsg = string.Copy(e.Error.Message);
                    }
                    catch { }
                }
            }
            catch (Exception Ex)
            {
                Logger.Instance.Error("Wc_DownloadFileCompleted Error - ", Ex);
            }
            finally
            {
                try
                {
                    _waitEvent.Set();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Every report refreshes the idle clock, but only multiples of 10 are logged, each once: a
        /// first 20 is logged and stored, a repeated 20 returns early, and 25 is neither logged nor
        /// stored.
        /// </summary>
        private void Wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                Interlocked.Exchange(ref _lastProgressTicks, DateTime.UtcNow.Ticks);
                lock (this)
                {
                    if (_percentLogged.ContainsKey(e.ProgressPercentage)) return;
                }

                if (e.ProgressPercentage % 10 == 0)
                {
                    lock (this)
                    {
                        try
                        {
                            _percentLogged.Add(e.ProgressPercentage, true);
                        }
                        catch { }
                    }
                    Logger.Instance.Trace($"Changed: {e.UserState}, downloaded:{e.BytesReceived} of {e.TotalBytesToReceive} bytes. {e.ProgressPercentage}% completed...");
                }
            }
            catch (Exception Ex)
            {
                Logger.Instance.Error("Wc_DownloadProgressChanged Error - ", Ex);
            }
        }

        public int Download(string url, string filePath, IWebProxy proxy, out string errMsg)
        {
            errMsg = string.Empty;
            try
            {
                Logger.Instance.Trace("DownloadEx - Invoked,url:" + url + ", filePath:" + filePath);
                using (WebClient wc = new WebClientWithTimeout())
                {
                    wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(Wc_DownloadProgressChanged);
                    wc.DownloadFileCompleted += new AsyncCompletedEventHandler(Wc_DownloadFileCompleted); ;
                    wc.Proxy = proxy;
                    // BypassCache makes the file come from the server rather than from a local
                    // cache.
                    wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);

                    Interlocked.Exchange(ref _lastProgressTicks, DateTime.UtcNow.Ticks);
                    wc.DownloadFileAsync(new Uri(url), filePath);
                    // Waits for the completed callback; a transfer with no progress for the
                    // request timeout is cancelled, which also raises the completed callback.
                    while (!_waitEvent.WaitOne(1000))
                    {
                        // If the last report came at time t, the first check after t plus 600000
                        // ms cancels; the unbounded wait then holds until the completed handler
                        // runs.
                        if (new TimeSpan(DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastProgressTicks)).TotalMilliseconds > RequestTimeoutMs)
                        {
                            wc.CancelAsync();
                            _waitEvent.WaitOne();
                            break;
                        }
                    }
                }
                // A failure is raised as an exception carrying _errorMsg, so the catch logs it and
                // copies it into errMsg before the aborted code is returned.
                if (_succedded)
                {
                    Logger.Instance.Trace("DownloadFileEx - Download completed successfully.");
                }
                else
                    throw new Exception(_errorMsg ?? "" );

                return GlobalVar.ErrorCodes._errorSuccess;
            }
            catch (Exception Ex)
            {
                Logger.Instance.Error("DownloadFileEx Failed - Eror:" + Ex.Message + ", url:" + url + ", filePath:" + filePath, false);
                errMsg = Ex.Message;
            }
            finally
            {
                Close();
            }

            return GlobalVar.ErrorCodes._error_ERROR_OPERATION_ABORTED;
        }

        public void Close()
        {
            try
            {
                _waitEvent.Close();
            }
            catch (Exception)
            { }
			
			try
			{
				_waitEvent.Dispose();
			}
			catch (Exception)
			{}

            try
            {
                lock (this)
                {
                    _percentLogged.Clear();
                }
            }
            catch (Exception) { }
        }

    }
}
