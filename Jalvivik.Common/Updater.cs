/*
 * Downloads a product update package, checks that it is signed under one of two brand names, runs
 * it to extract its contents, writes two values into an extracted ini file, can close running
 * management console instances, and then runs the extracted app. Progress, completion and errors
 * are sent as packets tagged with a channel id. Per instance, `_channelid` serves as the busy
 * flag: it is set under `lock(this)` when an update starts and cleared in the `finally` block.
 * While an update runs, a keep-alive task writes a packet every 30 seconds. A progress task sends
 * a percentage every second, built from the message, limit and forced value that the
 * `_setProgress` helpers store under the same lock. Leftover "updater*.import" files in the
 * stored-data temp folder can be replayed into the control-center queue or deleted.
 */
using Jalvivik.Gateway;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.Common
{
    public class Updater
    {
        public Updater() {}

        /// <summary>
        /// Sends progress, completion, error and already-running packets; the progress task only
        /// uses it while holding `lock(this)`.
        /// </summary>
        private readonly UpdaterPacket _updaterPacket = new UpdaterPacket();
        /// <summary>
        /// Channel of the update in progress, where empty means idle; it is checked and set under
        /// `lock(this)` in `UpdateNow2` and cleared only by the call that set it.
        /// </summary>
        private string _channelid = string.Empty;
        /// <summary>
        /// A new source is created for each update; the `finally` block cancels it, disposes it and
        /// sets it to null.
        /// </summary>
        private CancellationTokenSource _source;
        /// <summary>
        /// Starts as `None` and is replaced by each new source's token; `_startProgressUpdater`
        /// passes it to its task and polls it.
        /// </summary>
        private CancellationToken _token = CancellationToken.None;
        /// <summary>
        /// Text that the progress task sends with every percentage.
        /// </summary>
        private string _progressMsg = string.Empty;
        /// <summary>
        /// Ceiling for the progress task's one-per-second automatic increments.
        /// </summary>
        private int _progressLimit;
        /// <summary>
        /// When it is above the progress counter, the next tick jumps the counter to this value;
        /// the task resets it to 0 after every tick.
        /// </summary>
        private int _forcedProgress;

        /// <summary>
        /// Looks up the resource string for the key, using an empty default, and passes it on with
        /// the same limit and forced value.
        /// </summary>
        private void _setProgressByID(string jidMsg, int maxProgress, int forcedProgress = 0)
        {
            _setProgressByMsg(ResourceMgr.Instance.GetStringValue(jidMsg, ""), maxProgress, forcedProgress);
        }

        /// <summary>
        /// Same as `_setProgressByID`, but fills the resource string's token from a one-item list.
        /// </summary>
        private void _setProgressByIDAndToken(string jidMsg, string token, int maxProgress, int forcedProgress = 0)
        {
            _setProgressByMsg(ResourceMgr.Instance.GetTokendStringValue(jidMsg, new List<string> { token }, ""), maxProgress, forcedProgress);
        }

        /// <summary>
        /// Stores all three values under the lock that the progress task holds while it reads them,
        /// so a tick never sees a mix of old and new values.
        /// </summary>
        private void _setProgressByMsg(string msg, int maxProgress, int forcedProgress = 0)
        {
            lock (this)
            {
                _progressMsg = msg;
                _progressLimit = maxProgress;
                _forcedProgress = forcedProgress;
            }

            // A forced value holds the calling thread for 1.5 seconds, which is longer than the
            // progress task's one-second wait. This includes the downloader's progress callback.
            if (forcedProgress != 0)
            {
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Starts a background loop that runs until `_token` is cancelled and sends one progress
        /// packet per tick. A forced jump sends several packets. Any exception ends the loop
        /// silently.
        /// </summary>
        private Task _startProgressUpdater()
        {
            Task task = new Task(() =>
            {
                try
                {
                    int i = 1;
                    var rnd = new Random();
                    while (!_token.IsCancellationRequested)
                    {
                        // Waits up to one second, but returns at once when cancellation is
                        // signalled.
                        _token.WaitHandle.WaitOne(1000);

                        lock (this)
                        {
                            // The first argument is read before `++i`, so the counter rises by one
                            // per tick, is capped at the limit and never goes down. With i=3 and
                            // limit 55: Max(3, Min(4,55)) gives 4. With i=3 and limit 2: Max(3,
                            // Min(4,2)) gives 3. With i=55 and limit 55 it stays at 55.
                            i = Math.Max(i, Math.Min(++i, _progressLimit));
                            if (_token.IsCancellationRequested)
                            {
                                return;
                            }

                            // For a catch-up, every value from i to the forced value is sent, with
                            // random 0–350 ms pauses, while the lock is held. Callers of
                            // `_setProgressByMsg` block until it finishes. Example: i=5 and forced
                            // 55 send 51 packets.
                            if (i < _forcedProgress)
                            {
                                for (int k = i; k <= _forcedProgress; k++)
                                {
                                    if (_token.IsCancellationRequested)
                                    {
                                        return;
                                    }

                                    _updaterPacket.SendProgressPacket(Jalvivik.ObjectModule.Protocol.Updater.SubTypeProductUpdate, _channelid, _progressMsg, k.ToString());
                                    Thread.Sleep(rnd.Next(0, 350));
                                }
                                i = _forcedProgress;
                            }
                            else
                            {
                                _updaterPacket.SendProgressPacket(Jalvivik.ObjectModule.Protocol.Updater.SubTypeProductUpdate, _channelid, _progressMsg, i.ToString());
                            }

                            // Clearing the value makes a jump happen once. A forced value at or
                            // below i is dropped, and i is sent instead.
                            _forcedProgress = 0;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }, _token);
            task.Start();
            return task;
        }

        /// <summary>
        /// Uses a throwaway instance to delete leftover import files; no exception reaches the
        /// caller.
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                Updater updater = new Updater();
                updater.DeleteUpdaterExports();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs one whole update on the given channel. Returns true only when the install step
        /// ended with the success code or the success-with-reboot-required code. Every outcome
        /// packet is sent from the `finally` block, so any early `return false` above still reports
        /// to the UI.
        /// </summary>
        public bool UpdateNow2(ProductType productType, string channelid, CheckProductUpdate.UpdateCheckResponse2 response)
        {
            string tmpFilePath = string.Empty;
            string tmpExePath = string.Empty;
            string tmpMsiPath = string.Empty;
            bool upddateInproc = false;
            string displayMsg = string.Empty;
            // Starts as operation-aborted, so an exit before the package runs is never taken as
            // success.
            int lastError = (int)GlobalVar.ErrorCodes._error_ERROR_OPERATION_ABORTED;
            bool alreadyRunning = false;
            Task taskKeepAlive = null;
            Task taskProgress = null;
            CancellationTokenSource tokenSourceKeepAlive = new CancellationTokenSource();
            var tokenKeepAlive = tokenSourceKeepAlive.Token;
            // Never changed, so both launches of the extracted app get -1 from the conditional
            // below.
            bool closeUIInternally = true;
            try
            {
                // Check and set happen under one lock, so two calls cannot both claim the
                // instance. The `return` still runs `finally`, where `alreadyRunning` sends the
                // already-running packet and leaves the running update's `_channelid` untouched.
                lock (this)
                {
                    if (!string.IsNullOrEmpty(_channelid))
                    {
                        Logger.Instance.Warn("Updater: Other product update is already running, should hook to channel: " + _channelid, false );
                        alreadyRunning = true;
                        return false;
                    }

                    _channelid = channelid;
                }

                // This return comes before either task exists, so `finally` skips stopping them
                // and sends an error packet with the reboot-required text.
                if (SetupHelper.PendingRebootFlag.IsPending(false))
                {
                    Logger.Instance.Warn("Updater: Abort update system is pending reboot.", false);
                    displayMsg = "JID_RebootRequired";
                    return false;
                }

                // Writes the keep-alive packet right away and then every 30 seconds until the
                // `finally` block cancels `tokenKeepAlive`.
                taskKeepAlive = new Task(() =>
                {
                    GenericPacket keepAlivepacket = new GenericPacket(Jalvivik.ObjectModule.Protocol.Updater.Type, Jalvivik.ObjectModule.Protocol.Updater.SubTypeKeepAlive, this._channelid);
                    while (!tokenKeepAlive.IsCancellationRequested)
                    {
                        keepAlivepacket.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, _channelid);
                        tokenKeepAlive.WaitHandle.WaitOne(30000);
                    }
                }, tokenKeepAlive);
                taskKeepAlive.Start();

                // A fresh source is needed because the previous run's `finally` disposed its
                // source and set it to null.
                _source = new CancellationTokenSource();
                _token = _source.Token;
                taskProgress = _startProgressUpdater();

                // A limit of 55 lets the counter creep up to 55 while the download runs.
                _setProgressByIDAndToken("JID_UpdateNameExistsDownload", response.DisplayName, 55, 0);

                // `Path.Combine` with three parts makes a subfolder named by the tick count under
                // a folder "ContentUpdate_", not a single name with the ticks appended.
                string path = Path.Combine(Directories.GetStoredDataTempFolder(), "ContentUpdate_", string.Format("{0}", DateTime.Now.Ticks));
                Directory.CreateDirectory(path);
                tmpFilePath = Path.Combine(path, "ThePackage.exe");
                // When `AppToExecute` is null this is the folder path itself; it is used only when
                // `AppToExecute` is non-empty.
                tmpExePath = Path.Combine(path, response.AppToExecute ?? string.Empty);
                // Extracted ini file that receives the RECORD writes below; its presence also
                // decides the waits after extraction.
                tmpMsiPath = Path.Combine(path, "Root\\Config.ini");

                Logger.Instance.Trace("Updater: Downloading " + response.URL + " to " + tmpFilePath + "...");

                var downloader = new Downloader
                {
                    WebProxy = ProxyHelper.GetWSAProxy()
                };
                if (downloader.WebProxy != null) { Logger.Instance.Warn("Updater: Proxy is enabled", false); }

                // Download percent is halved for both the limit and the forced value, and the
                // forced value is capped at 55. At 40% both are 20. Below 2% the forced value is
                // 0, so there is no sleep. A 100% event is ignored.
                downloader._downloadProgressChanged += ((s, e) =>
                {
                    if (e.ProgressPercentage < 100)
                    {
                        _setProgressByIDAndToken("JID_UpdateNameExistsDownload", response.DisplayName, e.ProgressPercentage / 2, Math.Min(55, e.ProgressPercentage / 2));
                    }
                });


                // First attempt uses the proxy, if one was found. The retry happens only when a
                // proxy was set: it clears the proxy and passes true as the last argument.
                if (!downloader.Download(response.URL, tmpFilePath, false))
                {
                    Logger.Instance.Error(string.Format("Updater: Failed downloading {0} ,trg file path : {1}", response.URL, tmpFilePath), false);

                    if (downloader.WebProxy != null)
                    {
                        Logger.Instance.Warn("Updater: Proxy is enabled, will attempt downloading without a proxy...", false);
                        downloader.WebProxy = null;
                        if (!downloader.Download(response.URL, tmpFilePath, true))
                        {
                            displayMsg = "JID_FailedDownloadUpdates";
                            return false;
                        }

                        Logger.Instance.Warn("Updater: Downloading without a proxy succedded.", false);
                    }
                    else
                    {
                        displayMsg = "JID_FailedDownloadUpdates";
                        return false;
                    }
                }

                // The non-short-circuit `|` runs both signer checks; the package passes if either
                // brand name signed it.
                if (!(CommonHelper.VerifySigner(tmpFilePath, GlobalVar.BRAND_NAME) | CommonHelper.VerifySigner(tmpFilePath, GlobalVar.BRAND_NAME_NO_SPACES)))
                {
                    Logger.Instance.Error(tmpFilePath + " is not signed by '" + GlobalVar.BRAND_NAME + "' or by '" + GlobalVar.BRAND_NAME_NO_SPACES + "'", false);
                    displayMsg = "JID_UpdateInstallFailed";
                    return false;
                }

                Logger.Instance.Trace("Updater: Extracting " + tmpFilePath + "...");
                // Forces the display to 55 and holds the limit there while extraction runs.
                _setProgressByID("JID_ExtractingUpdates", 55, 55);
                // Runs the downloaded package hidden, with `response.Arguments`; its exit code
                // lands in `lastError`.
                if (!ProcessHelper.ExecuteProcess(tmpFilePath, response.Arguments, out lastError, -1, ProcessWindowStyle.Hidden))
                {
                    Logger.Instance.Error(string.Format("Updater: Failed extracting the package, exitCode : {0}.", lastError.ToString()), false);
                    displayMsg = "JID_UpdateInstallFailed";
                    return false;
                }

                // Gives the extracted ini 2 seconds to appear, then 30 more seconds if it is still
                // missing.
                Thread.Sleep(2000);
                if (!File.Exists(tmpMsiPath))
                {
                    Logger.Instance.Warn("Updater: Extract " + tmpFilePath + " completed, will wait..", false);
                    Thread.Sleep(30000);
                }

                // The "_{0}" stays literal in the value written, because `recValue` is only ever
                // an argument to `string.Format`, never a format string.
                string recValue = response.DisplayName + "_{0}";
                // Up to five tries, 10 seconds apart. The loop ends once the first write succeeds,
                // whatever the second write returns. A missing file or failed first write retries.
                // After five failures the update carries on.
                for (int i = 0; i < 5; i++)
                {
                    if (File.Exists(tmpMsiPath))
                    {
                        // `WritePrivateProfileString` returns 0 on failure, which is why
                        // `GetLastError` is logged.
                        if (Marshaling.WritePrivateProfileString("RECORD", Jalvivik.ObjectModule.Protocol.Counter, recValue, tmpMsiPath) == 0L)
                        {
                            Logger.Instance.Error(string.Format("Updater: WritePrivateProfileString-{0} {1} to an existing file: {2} failed, GLE = {3}", i, recValue, tmpMsiPath, Marshaling.GetLastError()), false);
                        }
                        else
                        {
                            Logger.Instance.Trace(string.Format("Updater: WritePrivateProfileString-{0} {1} Succeeded {2}.", i, recValue, tmpMsiPath));
                            if (Marshaling.WritePrivateProfileString("RECORD", Jalvivik.ObjectModule.Protocol.ToolTip, response.Readme, tmpMsiPath) == 0L)
                            {
                                Logger.Instance.Error(string.Format("Updater: WritePrivateProfileString-{0} {1} to an existing file: {2} failed, GLE = {3}", i, response.Readme, tmpMsiPath, Marshaling.GetLastError()), false);
                                break;
                            }
                            else
                            {
                                Logger.Instance.Trace(string.Format("Updater: WritePrivateProfileString-{0} {1} Succeeded {2}.", i, response.Readme, tmpMsiPath));
                                break;
                            }
                        }
                    }
                    else
                    {
                        Logger.Instance.Error(string.Format("Updater: WritePrivateProfileString-{0} : {1} is missing.", i, tmpMsiPath), false);
                    }

                    Thread.Sleep(10000);
                }
                
                // Counts running instances of the three console executables. If any are running,
                // it shows a 30-second warning and waits. It then starts each running executable
                // from the suite install folder with the shutdown argument, waits 2 seconds more,
                // and ignores the results.
                if (response.CloseProductUI)
                {
                    int n1 = CommonHelper.GetNumberOfRunningInstances(GlobalVar.MangementConsoleName);
                    int n2 = CommonHelper.GetNumberOfRunningInstances(GlobalVar.MangementConsoleExeBackupName);
                    int n3 = CommonHelper.GetNumberOfRunningInstances(GlobalVar.MangementConsoleExeTuneupName);
                    int numberOfRunningMCInstancs = n1 + n2 + n3;
                    Logger.Instance.Trace(string.Format("Updater: CloseProductUI is turned on, there are {0} running instances of MC...", numberOfRunningMCInstancs));

                    if (numberOfRunningMCInstancs > 0)
                    {
                        Logger.Instance.Warn("Updater: About to close UI, warn user...", false);
                        displayMsg = ResourceMgr.Instance.GetStringValue("JID_UpdateCloseUI", "");
                        // Fills the warning text's placeholder with the same 30 seconds that the
                        // sleep below waits.
                        displayMsg = displayMsg.Replace("{0}", "30");
                        _setProgressByMsg(displayMsg, 60, 0);
                        System.Threading.Thread.Sleep(30000);
                        Logger.Instance.Warn("Updater: About to close UI - Warn user time completed.", false);

                        List<string> uilist = new List<string>();

                        if (n1 > 0)
                        {
                            uilist.Add(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MangementConsoleName));
                        }
                        if (n2 > 0)
                        {
                            uilist.Add(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MangementConsoleExeBackupName));
                        }
                        if (n3 > 0)
                        {
                            uilist.Add(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MangementConsoleExeTuneupName));
                        }
                        uilist.ForEach(x => ProcessHelper.ExecuteProcess(x, ManagementConsoleServices.shutdownArg, 0, ProcessWindowStyle.Hidden));
                        System.Threading.Thread.Sleep(2000);
                    }
                }

                // Without an app to run, the extraction alone counts as a successful install.
                if (!string.IsNullOrEmpty(response.AppToExecute))
                {
                    // Forces the display to 95 before the extracted app runs.
                    _setProgressByID("JID_UpdateInstalling", 60, 95);

                    // The channel id goes in front of the package's own arguments.
                    string args = "/ChannelID /" + _channelid + " " + response.Arguments;
                    Logger.Instance.Trace("Updater: Executing " + tmpExePath + " with " + args + "...");

                    // `UIRequired` selects the privileged launch; otherwise the app runs hidden.
                    // Either way, its exit code replaces `lastError`.
                    if (response.UIRequired)
                    {
                        if (!ProcessHelper.ExecutePrivilegedProcessEx(tmpExePath, args, (closeUIInternally ? -1 : 0), out lastError, true, 120))
                        {
                            Logger.Instance.Error(string.Format("Updater: Failed running a process, exitCode : {0}.", lastError.ToString()), false);
                            displayMsg = "JID_UpdateInstallFailed";
                            return false;
                        }
                    }
                    else
                    {
                        if (!ProcessHelper.ExecuteProcess(tmpExePath, args, out lastError, (closeUIInternally ? -1 : 0), ProcessWindowStyle.Hidden))
                        {
                            Logger.Instance.Error(string.Format("Updater: Failed ExecuteProcess process, exitCode : {0}.", lastError.ToString()), false);
                            displayMsg = "JID_UpdateInstallFailed";
                            return false;
                        }
                    }
                }
                else
                {
                    lastError = (int)GlobalVar.ErrorCodes._errorSuccess;
                }

                Logger.Instance.Trace(string.Format("Updater:  Update '{0}', exitCode:{1} - '{2}'", response.DisplayName, lastError, response.URL));

                _setProgressByID("JID_UpdateInstalling", 99, 99);
                Logger.Instance.Trace("Updater:  Update '" + response.DisplayName + "', '" + response.URL + "' - installed successfully.");
                // Only success or success-with-reboot marks the update as done. Any other exit
                // code ends with the install-failed message.
                if (lastError == (int)GlobalVar.ErrorCodes._errorSuccess || lastError == (int)GlobalVar.ErrorCodes._errorSuccessRebootRequired)
                {
                    upddateInproc = true;
                }
                else
                {
                    displayMsg = "JID_UpdateInstallFailed";
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Updater: Error - " + e.Message, false);
                displayMsg = "JID_FixNowInternalError";
            }
            finally
            {
                // Stops the keep-alive loop and waits up to 5 seconds for it. Errors are swallowed
                // so the status packet below is always reached.
                if (taskKeepAlive != null)
                {
                    try { tokenSourceKeepAlive?.Cancel(); } catch (Exception) { }
                    try { tokenSourceKeepAlive?.Dispose(); } catch (Exception ) { }
                    try { taskKeepAlive.Wait(5000); } catch (Exception) { }
                }

                // Stops the progress loop the same way. Setting `_source` to null pairs with the
                // fresh source made for the next run.
                if (taskProgress != null) 
                {
                    try { _source?.Cancel(); } catch (Exception) { }
                    try { _source?.Dispose(); } catch (Exception) { }
                    try { taskProgress.Wait(5000); } catch (Exception) { }
                    _source = null;
                }

                // A rejected second call reports on its own channel and names the busy channel. It
                // does not clear `_channelid` or delete files.
                if (alreadyRunning)
                {
                    lock (this)
                    {
                        _updaterPacket.SendAlreadyRunningPacket(Jalvivik.ObjectModule.Protocol.Updater.SubTypeProductUpdate, channelid, _channelid, ResourceMgr.Instance.GetStringValue("JID_AnotherInstanceRunning", ""));
                    }
                }
                else
                {

                    // On success, the message names the product and adds the reboot note if a
                    // reboot is now pending. The packet carries the readme, and leftover import
                    // files are removed.
                    if (upddateInproc)
                    {
                        displayMsg = ResourceMgr.Instance.GetStringValue("JID_JalvivikUpdateInstalled2", "");
                        displayMsg = displayMsg.Replace("{0}", response.DisplayName);
                        if (SetupHelper.PendingRebootFlag.IsPending(false))
                        {
                            displayMsg = displayMsg + "\n" + ResourceMgr.Instance.GetStringValue("JID_RebootRequired", "");
                        }
                        _updaterPacket.SendCompletedPacket(Jalvivik.ObjectModule.Protocol.Updater.SubTypeProductUpdate, _channelid, displayMsg, true, response.Readme);
                        DeleteUpdaterExports();
                    }
                    else
                    {
                        // `displayMsg` holds a resource key set by a failure branch; the
                        // internal-error text is used when it is empty.
                        _updaterPacket.SendErrorPacket(Jalvivik.ObjectModule.Protocol.Updater.SubTypeProductUpdate, _channelid, !string.IsNullOrEmpty(displayMsg) ? ResourceMgr.Instance.GetStringValue(displayMsg, "") : ResourceMgr.Instance.GetStringValue("JID_InternalError", ""));
                    }

                    Logger.Instance.Error("Updater:  Sending update event: " + _updaterPacket.ToJson(), false);

                    lock (this)
                    {
                        // Clearing the channel under the lock frees this instance for the next
                        // update.
                        _channelid = string.Empty;
                    }
                    // Deletes only the downloaded package; the extraction folder stays.
                    if (response != null && response.DeleteFiles)
                    {
                        try { File.Delete(tmpFilePath); } catch (Exception) { }
                    }
                }
            }
            return upddateInproc;
        }

        /// <summary>
        /// Deletes every "updater*.import" file in the stored-data temp folder. Returns true once
        /// the listing succeeds, even if single deletes fail silently. Returns false when listing
        /// throws.
        /// </summary>
        private bool DeleteUpdaterExports()
        {
            try
            {
                lock (this)
                {
                    string[] files = Directory.GetFiles(Directories.GetStoredDataTempFolder(), "updater*.import");
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            if (File.Exists(file))
                            {
                                Logger.Instance.Warn("ProductSuite.DeleteUpdaterResult: Deleteting updater file:" + file, false);
                                try { File.Delete(file); } catch (Exception) { }
                            }
                        }
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ProductSuite.DeleteUpdaterResult Error - " + e.Message, false);
            }
            return false;
        }

        /// <summary>
        /// Replays each "updater*.import" file: reads it as UTF-16, parses it into a packet, writes
        /// it to the control-center queue on the packet's own channel, then deletes it. An
        /// exception stops the remaining files and returns false, leaving the failing file in
        /// place. With no files it returns true.
        /// </summary>
        public bool ImportUpdaterExports()
        {
            Logger.Instance.Trace("Updater ImportUpdaterExports invoked.");
            try
            {
                lock (this)
                {
                    string[] files = Directory.GetFiles(Directories.GetStoredDataTempFolder(), "updater*.import");
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            if (File.Exists(file))
                            {
                                Logger.Instance.Warn("Updater file " + file + " exists, importing...", false);

                                string str = File.ReadAllText(file, System.Text.Encoding.Unicode);

                                GenericPacket req = new GenericPacket(str); 
                                req.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, req.channelid);

                                try { File.Delete(file); } catch (Exception) { }
                                Logger.Instance.Trace("Updater ImportUpdaterExports - Imported:" + str);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ProductSuite.ImportUpdaterExports Error - " + e.Message, false);
            }
            return false;
        }
    }

    /// <summary>
    /// Shared instance created when the type initializes. The constructor is public, and
    /// `_channelid` and `lock(this)` are per instance, so only calls made through the same instance
    /// exclude each other.
    /// </summary>
    public class UpdaterMgr : Updater
    {
        private static readonly UpdaterMgr instance = new UpdaterMgr();

        public UpdaterMgr() {}

        public static UpdaterMgr Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Hides the base method with the same behavior; calls through either type reach the same
        /// code.
        /// </summary>
        public new bool ImportUpdaterExports()
        {
            return base.ImportUpdaterExports();
        }
    }
}
