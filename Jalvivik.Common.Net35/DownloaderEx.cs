/*
 * Downloads a URL into a local file and blocks the caller until a background read finishes, fails
 * or stalls. DownloadIT opens the target file and starts an asynchronous request. The callback
 * GetData copies the response into the file in 5 KB chunks, updates one shared progress object,
 * raises the progress event and finally signals an AutoResetEvent. DownloadIT polls that event
 * every 250 ms and checks a stall timestamp that both threads update under lock(this). The
 * request, file stream, event and progress object are instance fields that each call replaces, so
 * overlapping calls on one instance would share them.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Jalvivik.Common.Net35
{
    public class DownloaderEx
    {
        /// <summary>
        /// One instance is reused for a whole download and mutated in place before each event
        /// raise. Its Error flag is also what DownloadIT polls to end its wait early.
        /// </summary>
        public class ProgressChangedEventArgs
        {
            public int ProgressPercentage;
            public long BytesReceived;
            public long Downloadsize;
            public bool Error;
        }
        public delegate void DownloadProgressChanged(object sender, ProgressChangedEventArgs e);

        /// <summary>
        /// Raised from GetData, not on the thread that called DownloadIT.
        /// </summary>
        public event DownloadProgressChanged _downloadProgressChanged;

        /// <summary>
        /// GetData's finally sets this whatever the outcome, and DownloadIT closes it when it
        /// returns.
        /// </summary>
        private AutoResetEvent _waitEvent;
        private ProgressChangedEventArgs _downloadExProgressChangedEventArgs = new ProgressChangedEventArgs();

        private WebRequest _request;
        private Stream _localStream;
        private DateTime _lastReceivedTime = DateTime.Now;

        /// <summary>
        /// Returns true only when GetData ran to the end without setting Error, and false on a
        /// stall, an exception or a size mismatch. The file at path is deleted and recreated first,
        /// so a failed download can leave a partial or empty file.
        /// </summary>
        public bool DownloadIT(string url, string path)
        {
            try
            {
                Logger.Instance.Trace("DownloadIT - Request to download " + url + " to " + path);
                // A fresh object keeps an Error left by an earlier call from ending this call's
                // wait loop at once.
                _downloadExProgressChangedEventArgs = new ProgressChangedEventArgs();
                lock (this)
                {
                    _lastReceivedTime = DateTime.Now;
                }
                _request = WebRequest.Create(url);
                // Raises the timeout to at least 180000 ms and keeps any larger value. For
                // example, the usual 100000 ms default becomes 180000.
                _request.Timeout = Math.Max(_request.Timeout, 180000);
                _waitEvent = new AutoResetEvent(false);
                // A failed delete is ignored because File.Create below truncates an existing file
                // anyway.
                try { File.Delete(path); } /*lgtm [cs/empty-catch-block]*/ catch (Exception) { }
                // The stream must be open before the request starts, since GetData writes to it
                // from the callback.
                _localStream = File.Create(path);

                /* async */_request.BeginGetResponse(new AsyncCallback(GetData), _request);

                // The loop ends when the event is signalled or as soon as GetData sets Error,
                // whichever comes first.
                while (!_downloadExProgressChangedEventArgs.Error && (!_waitEvent.WaitOne(250)))
                {
                    lock (this)
                    {
                        // The stall limit is five minutes since the last chunk arrived, or since
                        // the start of the call if none has, so a slow but steady download never
                        // times out.
                        if ((DateTime.Now - _lastReceivedTime).TotalMinutes >= 5)
                        {
                            Logger.Instance.Error("DownloadIT - timeout.");
                            return false;
                        }
                    }
                }
                Logger.Instance.Trace(string.Format("DownloadIT - Completed, _downloadExProgressChangedEventArgs.Error = {0}",
                    _downloadExProgressChangedEventArgs.Error));
                return !_downloadExProgressChangedEventArgs.Error;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("DownloadIT Error - ", e);
            }
            finally
            {
                // The finally block also runs on the timeout return, so the request is aborted and
                // the file closed while GetData may still be reading.
                try { _request?.Abort(); } /*lgtm [cs/empty-catch-block]*/ catch (Exception) { }
                try { _waitEvent?.Close(); } /*lgtm [cs/empty-catch-block]*/ catch (Exception) { }
                try { _localStream?.Close(); } /*lgtm [cs/empty-catch-block]*/ catch (Exception) { }
            }
            return false;
        }
        /// <summary>
        /// Aborting the pending request makes its response call or read fail, so GetData sets Error
        /// and DownloadIT's wait ends.
        /// </summary>
        public void Abort() { try { _request?.Abort(); /*lgtm [cs/empty-catch-block]*/} catch (Exception){} }

        private void GetData(IAsyncResult result)
        {
            HttpWebResponse response = null;
            Stream remoteStream = null;
            try
            {
                response = (HttpWebResponse)((WebRequest)result.AsyncState).EndGetResponse(result);
                remoteStream = response.GetResponseStream();

                var buffer = new byte[1024 * 5];
                var length = 0;
                // ContentLength is -1 when the server sends no length. In that case the percentage
                // is never computed and stays 0.
                _downloadExProgressChangedEventArgs.Downloadsize = response.ContentLength;
                while ((length = remoteStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (this)
                    {
                        _lastReceivedTime = DateTime.Now;
                    }
                    _downloadExProgressChangedEventArgs.BytesReceived += length;
                    if (_downloadProgressChanged != null)
                    {
                        if (_downloadExProgressChangedEventArgs.Downloadsize > 0)
                            _downloadExProgressChangedEventArgs.ProgressPercentage = (int)((Convert.ToInt64(_downloadExProgressChangedEventArgs.BytesReceived * 100)) / _downloadExProgressChangedEventArgs.Downloadsize);
                        // An exception thrown by a handler here jumps to the catch block and marks
                        // the download as failed.
                        _downloadProgressChanged(this, _downloadExProgressChangedEventArgs);
                    }
                    Logger.Instance.Trace(string.Format("GetData: Downloadsize:{0}, BytesReceived:{1}, ProgressPercentage:{2}",
                        _downloadExProgressChangedEventArgs.Downloadsize, _downloadExProgressChangedEventArgs.BytesReceived,
                        _downloadExProgressChangedEventArgs.ProgressPercentage));
                    // The chunk is written after the event, so a handler sees a byte count that is
                    // not yet in the file.
                    _localStream.Write(buffer, 0, length);
                }
                // When ContentLength is known, success requires the received byte count to equal
                // it exactly. Any mismatch sets Error, so DownloadIT returns false.
                if (_downloadExProgressChangedEventArgs.Downloadsize < 0 || _downloadExProgressChangedEventArgs.Downloadsize == _downloadExProgressChangedEventArgs.BytesReceived)
                {
                    Logger.Instance.Trace("GetData: Download completed.");
                }
                else
                {
                    Logger.Instance.Error(string.Format("GetData: Download size error: {0} != {1}",
                        _downloadExProgressChangedEventArgs.Downloadsize, _downloadExProgressChangedEventArgs.BytesReceived));
                    _downloadExProgressChangedEventArgs.Error = true;
                }

                if (_downloadProgressChanged != null) { _downloadProgressChanged(this, _downloadExProgressChangedEventArgs); }
            }

            catch (Exception e)
            {
                Logger.Instance.Error("GetData Error - ", e);
                _downloadExProgressChangedEventArgs.Error = true;
                // Unlike the raises above, a handler exception here is swallowed so that the
                // finally block still signals the wait.
                if (_downloadProgressChanged != null) { try { _downloadProgressChanged(this, _downloadExProgressChangedEventArgs); } catch (Exception) { } }
            }
            finally
            {
                try { if (response != null) { response.Close(); } } catch (Exception) { }
                try { if (remoteStream != null) { remoteStream.Close(); } } catch (Exception) { }
                // The set comes last, so DownloadIT wakes only after Error holds its final value.
                try { _waitEvent?.Set(); } /*lgtm [cs/empty-catch-block]*/ catch (Exception){}
            }
        }

    }
}
