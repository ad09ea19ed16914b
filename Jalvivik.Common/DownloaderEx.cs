/*
 * Downloads a URL to a local file through WebRequest, reading the response on a callback thread.
 * DownloadIT creates the request, the wait event and the output file, starts BeginGetResponse and
 * polls every 250 ms. GetData streams the body in chunks into the file, updates the shared
 * progress object, raises _downloadProgressChanged and finally sets the event. The shared Error
 * flag and _lastReceivedTime carry the outcome and the idle clock between the two threads.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Jalvivik.Common
{
    public class DownloaderEx
    {

        /// <summary>
        /// One instance is reused for every raise during a download, so handlers receive the same
        /// object while its fields change.
        /// </summary>
        public class ProgressChangedEventArgs
        {
            public int ProgressPercentage;
            public long BytesReceived;
            public long Downloadsize;
            public bool Error;
        }

        private AutoResetEvent _waitEvent;
        private WebRequest _request;
        private Stream _localStream;
        private ProgressChangedEventArgs _downloadExProgressChangedEventArgs = new ProgressChangedEventArgs();

        private DateTime _lastReceivedTime = DateTime.Now;
        
        public delegate void DownloadProgressChanged(object sender, ProgressChangedEventArgs e);
        public event DownloadProgressChanged _downloadProgressChanged;

        public bool DownloadIT(string url, string path)
        {
            try
            {
                Logger.Instance.Trace("DownloadIT - Request to download " + url + " to " + path);
                // A fresh object per call restarts BytesReceived at 0 and clears Error.
                _downloadExProgressChangedEventArgs = new ProgressChangedEventArgs();
                lock (this)
                {
                    _lastReceivedTime = DateTime.Now;
                }
                _request = WebRequest.Create(url);

                // A timeout above 180000 ms (3 minutes) is kept; a smaller one is raised, so a
                // default of 100000 becomes 180000.
                _request.Timeout = Math.Max(_request.Timeout, 180000);

                // The event and the local file are created before BeginGetResponse, so the
                // callback always finds them set. Set is null-guarded in the callback.
                _waitEvent = new AutoResetEvent(false);
                try
                {
                    File.Delete(path);
                }
                catch (Exception) { }

                _localStream = File.Create(path);

                _request.BeginGetResponse(new AsyncCallback(GetData), _request);
                // The loop ends when the event is set or the callback sets Error; between waits, 5
                // minutes without data ends the call with false, and the finally then aborts the
                // request.
                while(!_downloadExProgressChangedEventArgs.Error)
                {
                    var completed = _waitEvent.WaitOne(250);
                    if (completed) break;
                    //We have to check last time received.
                    lock (this)
                    {
                        // Fails after 5 minutes with no data. The time counts from
                        // the start of the call until the first chunk arrives.
                        if ((DateTime.Now - _lastReceivedTime).TotalMinutes >= 5)
                        {
                            Logger.Instance.Error("DownloadIT - timeout.");
                            return false;
                        }
                    }
                }

                Logger.Instance.Trace($"DownloadIT - Completed, _downloadExProgressChangedEventArgs.Error = {_downloadExProgressChangedEventArgs.Error}");
                // True only when GetData finished without setting Error.
                return !_downloadExProgressChangedEventArgs.Error;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("DownloadIT Error - ", e);
            }
            finally
            {
                // Runs on success, timeout and exception alike: the request is aborted and the
                // event and file are closed. After a timeout GetData may still be running, and its
                // later write or Set then throws and is caught there.
                try
                {
                    _request?.Abort();
                }
                catch (Exception) { }

                try
                {
                    _waitEvent?.Close();
                }
                catch (Exception) { }

                try
                {
                    _localStream?.Close();
                }
                catch (Exception) { }

            }
            return false;
        }

        /// <summary>
        /// Can be called from another thread while DownloadIT waits. An abort during the transfer
        /// makes GetData fail and set Error and the event, so DownloadIT returns false.
        /// </summary>
        public void Abort() 
        {
            try
            {
                _request?.Abort();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Completion callback of BeginGetResponse, run on another thread. It reads the body in
        /// 5120-byte chunks until Read returns 0, stamping _lastReceivedTime, updating progress and
        /// writing each chunk. It then checks the total length and raises the event one final time.
        /// </summary>
        private void GetData(IAsyncResult result)
        {
            HttpWebResponse response = null;
            Stream input = null;
            try
            {
                response = (HttpWebResponse)((WebRequest)result.AsyncState).EndGetResponse(result);           // reading buffer from server response
                input = response.GetResponseStream();
                byte[] buffer = new byte[5120]; // reading buffer
                int amount = 0;                                                 // amount read each time reading

                // ContentLength is -1 when the server sends no length.
                _downloadExProgressChangedEventArgs.Downloadsize = response.ContentLength;

                while ((amount = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (this)
                    {
                        _lastReceivedTime = DateTime.Now;
                    }
                    if (_downloadProgressChanged != null)
                    {
                        _downloadExProgressChangedEventArgs.BytesReceived += amount;
                        // A ContentLength of -1 (unknown) leaves the percentage unchanged. For
                        // example, 2560 of 10240 bytes gives 25.
                        if (_downloadExProgressChangedEventArgs.Downloadsize > 0)
                            _downloadExProgressChangedEventArgs.ProgressPercentage = (int)((Convert.ToInt64(_downloadExProgressChangedEventArgs.BytesReceived * 100)) / _downloadExProgressChangedEventArgs.Downloadsize);
                        // Handlers run on this callback thread before the chunk is written, so a
                        // slow handler holds up reading and writing.
                        _downloadProgressChanged.Invoke(this, _downloadExProgressChangedEventArgs);
                    }
                    Logger.Instance.Trace($"GetData: Downloadsize:{_downloadExProgressChangedEventArgs.Downloadsize}, BytesReceived:{_downloadExProgressChangedEventArgs.BytesReceived}, ProgressPercentage:{_downloadExProgressChangedEventArgs.ProgressPercentage}");

                    _localStream.Write(buffer, 0, amount);
                }
                // A length mismatch marks the download failed; an unknown length (-1) is not
                // compared.
                if (_downloadExProgressChangedEventArgs.Downloadsize < 0 || _downloadExProgressChangedEventArgs.Downloadsize == _downloadExProgressChangedEventArgs.BytesReceived)
                {
                    Logger.Instance.Trace("GetData: Download completed.");
                }
                else
                {
                    Logger.Instance.Error($"GetData: Download size error: {_downloadExProgressChangedEventArgs.Downloadsize} != {_downloadExProgressChangedEventArgs.BytesReceived}");
                    _downloadExProgressChangedEventArgs.Error = true;
                }

                if (_downloadProgressChanged != null)
                {
                    _downloadProgressChanged.Invoke(this, _downloadExProgressChangedEventArgs);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("GetData Error - ", e);
                // Any failure, including an aborted request or a closed file, sets Error and
                // notifies handlers once; an exception from a handler here is swallowed.
                _downloadExProgressChangedEventArgs.Error = true;
                if (_downloadProgressChanged != null)
                {
                    try
                    {
                        _downloadProgressChanged.Invoke(this, _downloadExProgressChangedEventArgs);
                    }
                    catch (Exception) { }
                }
                
            }
            finally
            {
                try
                {
                    if (response != null)
                        response.Close();
                }
                catch (Exception) { }

                try
                {
                    if (input != null)
                        input.Close();
                }
                catch (Exception) { }

                try
                {
                    // Wakes DownloadIT; the null check and the catch cover an event already closed
                    // by DownloadIT's finally.
                    _waitEvent?.Set();
                }
                catch (Exception) { }
            }
        }

    }
}
