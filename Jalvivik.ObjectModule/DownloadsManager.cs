/*
 * Keeps a process-wide table of downloads keyed by a caller-chosen string; each entry bundles a
 * task, its Downloader, a manual-reset event and installer results. An entry starts with one
 * reference; GetCopy adds one and Remove drops one. Only the removal that reaches zero signals the
 * event, waits for the task, releases the handle and deletes the entry. Cancel stops the download
 * and wakes waiters without touching the count, so every reference still needs its own Remove.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Jalvivik.Common;


namespace Jalvivik.ObjectModule
{
	public static class DownloadsManager
	{
        /// <summary>
        /// Each method holds this lock for its whole body, including the task waits, so one call
        /// can stall other callers for up to 1 or 1.6 seconds.
        /// </summary>
        public static Object downloaderLocker = new object();
        public static Dictionary<string, DownloaderObject> downloaders =
            new Dictionary<string, DownloaderObject>();

        public class DownloaderObject
        {
            public Task task = null;
            public Downloader downloader = null;
            /// <summary>
            /// Manual reset: once Set it stays signalled, releasing every current and later waiter
            /// until it is reset.
            /// </summary>
            public EventWaitHandle eventResetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            /// <summary>
            /// Starts at 1, so whoever creates an entry already holds one reference and must call
            /// Remove once to release it.
            /// </summary>
            public int refCount = 1;
            public int installerExitCode;
            public bool installerReturnCode;
            public string lastMessage;
            public DownloaderObject()
            {
                installerExitCode =  -1;
                installerReturnCode = false;
            }
        }
        /// <summary>
        /// For an unknown key it returns false and creates nothing.
        /// </summary>
        public static bool GetCopy(string key)
        {
            try
            {
                lock (downloaderLocker)
                {
                    if (!downloaders.ContainsKey(key))
                        return false;
                    downloaders[key].refCount++;
                    return true;
                }
            }
            catch (Exception excp)
            {
                Jalvivik.Common.Logger.Instance.Error("DownloadsManager GetCopy Error:" + excp.Message + ", key:" + key, false);
            }
            return false;
        }
        /// <summary>
        /// Returns the Downloader's own Cancel result, or false for an unknown key or an exception.
        /// The entry and its count stay in place.
        /// </summary>
        public static bool Cancel(string key)
        {
            bool ret = false;
            try
            {
                lock (downloaderLocker)
                {
                    if (!downloaders.ContainsKey(key))
                        return false;
                    ret = downloaders[key].downloader.Cancel();
                    try
                    {
                        downloaders[key].eventResetEvent.Set();
                    }
                    catch { }
                    if (downloaders[key].task != null)
                    {
                        try
                        {
                            downloaders[key].task.Wait(1000);// 1 second, wait cancel jobs exit
                        }
                        catch { }
                    }
                }
            }
            catch (Exception excp)
            {
                Jalvivik.Common.Logger.Instance.Error("DownloadsManager CancelDownload Error:" + excp.Message + ", key:" + key, false);
            }
            return ret;
        }
        /// <summary>
        /// Remove removes the Downloaderobject, pointed by the key, from the dictionary.
        /// 
        /// if key not found, no need to call this function, or return false.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="notifyIfInUse">if TRUE, an event will be send out such that DownloadAndInstall can finish, but
        /// the object will not be deleted, e.g., for cancel, or TRUE for remove.</param>
        /// <returns></returns>
        public static bool Remove(string key, bool notifyIfInUse = false)
        {
            bool ret = false;
            try
            {
                lock (downloaderLocker)
                {
                    if (!downloaders.ContainsKey(key))
                        return false;
                    downloaders[key].refCount--;
                    if (downloaders[key].refCount == 0)
                    {
                        try
                        {
                            downloaders[key].eventResetEvent.Set();
                        }
                        catch { }
                        if (downloaders[key].task != null)
                        {
                            try
                            {
                                downloaders[key].task.Wait(1600);
                            }
                            catch { }
                            downloaders[key].task = null;
                        }
                        try
                        {
                            downloaders[key].eventResetEvent.Close();// close file descriptor.
                        }
                        catch { }
                        try
                        {
                            downloaders[key].eventResetEvent.Dispose();// close handler
                        }
                        catch { }
                        // Cleared after disposal so the entry no longer points at a disposed
                        // handle.
                        downloaders[key].eventResetEvent = null;
                        try
                        {
                            downloaders.Remove(key);
                        }
                        catch { }
                    }
                    else
                    {
                        if (notifyIfInUse)
                        {
                            try
                            {
                                downloaders[key].eventResetEvent.Set();
                            }
                            catch { }
                        }
                    }
                    ret = true;
                } // lock
            }
            catch (Exception excp)
            {
                Jalvivik.Common.Logger.Instance.Error("DownloadsManager Remove Error:" + excp.Message + ", key:" + key, false);
            }
            return ret;
        }
    }
}
