/*
 * Reports antivirus state to Windows Security Center by running a tool, cawsc2.exe in the
 * antivirus folder, with command-line switches. On Windows 10 or later, each command is written as
 * a packet to a shared command queue; otherwise it runs locally as a hidden process. Status and
 * license changes go through NotifyWindowsSecurityCenter on a thread-pool item, which picks
 * switches from entitlement data. Sub-status calls only queue command lines, and a background task
 * started in OnStart sends them every five seconds until OnStop cancels its token. Both paths lock
 * on the instance. LocalConfig.DisableWSCIntegration makes command execution and the notify
 * methods return true without sending anything.
 */
using Jalvivik.Common;
using Jalvivik.DAL;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.Features
{
    public class WscSubFeature : AntiVirusFeature
    {
        /// <summary>
        /// Set in OnStart; empty until then.
        /// </summary>
        private string _toolPath = string.Empty;
        /// <summary>
        /// Copied from entitlement on each notification; when true, it forces a follow-up expired
        /// report.
        /// </summary>
        private bool _expired;
        /// <summary>
        /// Evaluated once at construction; when false, the sub-status methods return true without
        /// queuing anything.
        /// </summary>
        private bool is19H1Build = CommonHelper.Is19H1OrHigher();
        /// <summary>
        /// Pending sub-status command lines, guarded by lock(this): the Notify*Substatus methods
        /// add to it and the drain loop empties it.
        /// </summary>
        private List<string> _subStatusCmdList = new List<string>();
        private Task _subStatusExecutionTask;

        /// <summary>
        /// Created in OnStart; OnStop cancels it and then disposes it.
        /// </summary>
        private CancellationTokenSource _sourceToken;
        /// <summary>
        /// Replaced by the source's token in OnStart before the drain task starts.
        /// </summary>
        private CancellationToken _token = CancellationToken.None;

        /// <summary>
        /// Keeps the ignored-command warning to the first occurrence per instance.
        /// </summary>
        private bool _ignoredCommandLogged = false;
        private bool _ignoredNotifySettingChangeLogged = false;
        /// <summary>
        /// Loops for the feature's lifetime. Each pass waits up to five seconds or until
        /// cancellation, then under the lock removes duplicate lines and sends each remaining one
        /// remotely. For example, three queued lines with two equal send two commands. An error in
        /// one pass is logged and the loop continues; only cancellation or an outer exception ends
        /// it.
        /// </summary>
        private void _executeSubStatusTasks()
        {
            try
            {
                while (!_token.IsCancellationRequested)
                {
                    _token.WaitHandle.WaitOne(5000);
                    // Cancellation also wakes the wait early, so this check stops the loop without
                    // one last send.
                    if (_token.IsCancellationRequested)
                    {
                        break;
                    }

                    try
                    {
                        lock (this)
                        {
                            // Distinct keeps the first occurrence of each line, so send order
                            // follows queue order.
                            _subStatusCmdList = _subStatusCmdList.Distinct().ToList();
                            if (_subStatusCmdList.Count() > 0)
                            {
                                _subStatusCmdList.ForEach(x => { _executeRemoteProcess(_toolPath, x); });
                                // Commands are not retried: the list is cleared whatever each send
                                // returned.
                                _subStatusCmdList.Clear();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("_executeSubStatusTasks inner Error - " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_executeSubStatusTasks Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the hosting service, types and tool path, then sends an initial status
        /// notification. Exceptions are swallowed and the result is always true.
        /// </summary>
        public override bool OnStart(object privateData = null)
        {
            try
            {
                _hostingServices = new List<string> { "WRSVC" };
                _productType = ProductType.SuiteProduct;
                _featureType = FeatureType.WscIntegrationSubFeature;
                _entitlementComp = EntitlementComp.AM;
                _isWin10 = CommonHelper.IsWindows10OrHigher();
                _toolPath = Path.Combine(Directories.GetAntiVirusFolder(), "cawsc2.exe");

                NotifyStatusChange("WscSubFeature.OnStart");

                // The token must be stored before the task starts, or the loop would wait on
                // CancellationToken.None and never be cancelled.
                _sourceToken = new CancellationTokenSource();
                _token = _sourceToken.Token;
                _subStatusExecutionTask = Task.Factory.StartNew(() => { _executeSubStatusTasks(); });
            }
            catch (Exception)
            {

            }

            return true;
        }

        /// <summary>
        /// Cancelling wakes the drain loop's wait. The task is added to the caller's list, which
        /// may be null, so the host can wait on it.
        /// </summary>
        public override bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            try
            {
                _sourceToken?.Cancel();
            }
            catch (Exception)
            {
            }

            try
            {
                _sourceToken?.Dispose();
            }
            catch (Exception)
            {
            }

            tasks?.Add(_subStatusExecutionTask);
            return true;
        }

        /// <summary>
        /// Starts no process itself. It packs the tool path and arguments into a command packet
        /// with a fresh GUID channel ID and writes it to the AMRT command listener queue, returning
        /// the result of the write. An exception is logged and gives false.
        /// </summary>
        private bool _executeRemoteProcess(string cmd, string args)
        {
            try
            {
                if (LocalConfig.DisableWSCIntegration)
                {
                    if (!_ignoredCommandLogged)
                    {
                        Logger.Instance.Warn("[JUST ONCE] Request to execute remote command is ignored per configuration: " + cmd + ", " + args);
                        _ignoredCommandLogged = true;
                    }

                    return true;
                }

                Logger.Instance.Trace("Request to execute remote command: " + cmd + ", " + args);

                GenericPacket packet = new GenericPacket();
                packet.Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeWindowsSecurityCenterCommand, Guid.NewGuid().ToString());
                packet.AddValue("cmd", cmd);
                packet.AddValue("args", args);
                return (packet.WriteOnceW(Protocol.SMQueues.AMRTCmdListenerQueueName, Protocol.SMQueues.AMRTCmdListenerQueueSizeBytes, packet.channelid));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_executeRemoteProcess Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs the tool directly as a hidden process with a timeout of 60000 and returns
        /// ProcessHelper's result; it is used when the system is not Windows 10 or later.
        /// </summary>
        private bool _executeLocalProcess(string cmd, string args)
        {
            if (LocalConfig.DisableWSCIntegration)
            {
                Logger.Instance.Trace("Request to execute tool command is ignored per configuration: " + cmd + ", " + args);
                return true;
            }

            return ProcessHelper.ExecuteProcess(cmd, args, timeout: 60000, windowStyle: System.Diagnostics.ProcessWindowStyle.Hidden);
        }

        /// <summary>
        /// Maps the stored status to the word used in the switch. If the hosting services are not
        /// all running, the word is Off whatever is stored. An unrecognised status throws inside
        /// the try, is logged and gives an empty string, which leaves an empty segment in the
        /// switch text.
        /// </summary>
        private string GetTextuallProtectionStatus()
        {
            try
            {
                if (!ServiceHelper.AreRunning(_hostingServices))
                {
                    return "Off";
                }

                string status = GetProtectionStatus();
                if (status == Protection.On) {
                    return "On";
                } else if (status == Protection.Off) {
                    return "Off";
                } else if (status == Protection.Snooze) {
                    return "Snooze";
                } else {
                    throw new InvalidOperationException("unknow status : " + status);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Reports up to date unconditionally.
        /// </summary>
        public override bool IsUpToDate()
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_isUpdateSecured Exception - ", ex);
            }
            return false;
        }

        /// <summary>
        /// Gives lowercase "true" or "false" for the switch; "false" is also returned on error.
        /// </summary>
        private string GetTextualIsUpToDate()
        {
            try
            {
                bool isUpToDate = IsUpToDate();
                return isUpToDate.ToString().ToLower();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error -" + ex.Message);
            }
            return "false";
        }

        /// <summary>
        /// For example: "/updatestatus /AVPlus /On /true /&lt;AMRT.exe version&gt; /&lt;suite
        /// description&gt;". An empty string is returned if building it throws.
        /// </summary>
        private string _getUpdateStatusSwitch()
        {
            try
            {
                return string.Format("/updatestatus /AVPlus /{0} /{1} /{2} /{3}",
                            GetTextuallProtectionStatus(),
                            GetTextualIsUpToDate(),
                            CommonHelper.GetFileVersion(Path.Combine(Directories.GetAntiVirusFolder(), "AMRT.exe"), false),
                            SuiteTypeMgr.Instance.GetSuiteTypeDescription());
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error -" + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// For example, 3 gives "/NotifyNearExpiry /AVPlus /3".
        /// </summary>
        private string _getNearExpirationSwitch(int daysToExpiration)
        {
            return string.Format("/NotifyNearExpiry /AVPlus /{0}", daysToExpiration.ToString());
        }

        /// <summary>
        /// Puts Expired in place of the protection word and looks up the suite description by the
        /// AntiVirus tag instead of the current suite.
        /// </summary>
        private string _getExpiredSwitch()
        {
            return  string.Format("/updatestatus /AVPlus /Expired /{0} /{1} /{2}",
                            GetTextualIsUpToDate(),
                            CommonHelper.GetFileVersion(Path.Combine(Directories.GetAntiVirusFolder(), "AMRT.exe"), false),
                            SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(SuiteTypeTag.AntiVirus));
        }

        /// <summary>
        /// Only queues the line and returns true; the drain loop sends it within about five
        /// seconds. Errors are logged and give false.
        /// </summary>
        public bool NotifyScanSubstatus(string by, string subStatus)
        {
            if (LocalConfig.DisableWSCIntegration)
            {
                return true;
            }

            Logger.Instance.Warn("NotifyScanSubstatus invoked by " + by + " with: " + subStatus);
            try
            {
                if (!is19H1Build)
                {
                    return true;
                }

                lock (this)
                {
                    string cmd = "/UpdateScanSubStatus /AVPlus /" + subStatus + " /" + SuiteTypeMgr.Instance.GetSuiteTypeDescription();
                    _subStatusCmdList.Add(cmd);
                }

                return true;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotifyScanSubstatus Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Same as NotifyScanSubstatus except for the command verb and the log text.
        /// </summary>
        public bool NotifyUpdateSubstatus(string by, string subStatus)
        {
            if (LocalConfig.DisableWSCIntegration)
            {
                return true;
            }

            Logger.Instance.Warn("NotifyUpdateSubstatus invoked by " + by + " with: " + subStatus);
            try
            {
                if (!is19H1Build)
                {
                    return true;
                }

                lock (this)
                {
                    string cmd = "/UpdateUpdateSubStatus /AVPlus /" + subStatus + " /" + SuiteTypeMgr.Instance.GetSuiteTypeDescription();
                    _subStatusCmdList.Add(cmd);
                }

                return true;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotifyUpdateSubstatus Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Same as the other sub-status methods, but the invocation is logged only on the first
        /// call.
        /// </summary>
        public bool NotifySettingsSubstatus(string by, string subStatus)
        {
            if (LocalConfig.DisableWSCIntegration)
            { 
                return true;
            }

            if(!_ignoredNotifySettingChangeLogged)
            {
                Logger.Instance.Warn("[JUST ONCE] NotifySettingsSubstatus invoked by " + by + " with: " + subStatus);
                _ignoredNotifySettingChangeLogged = true;
            }

            try
            {
                if (!is19H1Build)
                {
                    return true;
                }

                lock (this)
                {
                    string cmd = "/UpdateSettingsSubStatus /AVPlus /" + subStatus + " /" + SuiteTypeMgr.Instance.GetSuiteTypeDescription();
                    _subStatusCmdList.Add(cmd);
                }

                return true;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NotifyWindowsSecurityCenterSubStatus Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns true at once: the work runs on the thread pool, so the caller never sees whether
        /// the tool command succeeded. The lock serialises this work with the sub-status queue.
        /// </summary>
        public bool NotifyWindowsSecurityCenter(string by)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    lock (this)
                    {
                        EntitlementFeature entitlementFeature = EntitlementMgr.GetFeature(_productType, EntitlementComp.AM, "WscSubFeature.NotifyLicenseChange", false);
                        // Without an entitlement feature, nothing is sent.
                        if (entitlementFeature == null)
                        {
                            Logger.Instance.Error("NotifyWindowsSecurityCenter - NULL feature.");

                            return;
                        }

                        _expired = entitlementFeature.isExpired;

                        string switches = string.Empty;
                        if (_isWin10)
                        {
                            // Near-expiry branch. The registry value keeps the last day count that
                            // was reported successfully, so each count is sent once. For example,
                            // with 3 days left and a stored "3", it returns without sending. With
                            // "ok" stored, it sends the near-expiry switch and stores "3"
                            // afterwards.
                            if (!entitlementFeature.isExpired && entitlementFeature.daysToExpiration <= 5)
                            {
                                if (RegHelper.GetValue(GlobalVar.AntiVirusRootKey, "WSCdaysToExpirationReported", "ok") == entitlementFeature.daysToExpiration.ToString())
                                {
                                    return;
                                }

                                switches = _getNearExpirationSwitch(entitlementFeature.daysToExpiration);
                            }
                            else if (entitlementFeature.isExpired && entitlementFeature.daysToExpiration >= -2)
                            {
                                RegHelper.SetValue(GlobalVar.AntiVirusRootKey, "WSCdaysToExpirationReported", "ok");
                                switches = _getExpiredSwitch();
                            }
                            else
                            {
                                RegHelper.SetValue(GlobalVar.AntiVirusRootKey, "WSCdaysToExpirationReported", "ok");
                                switches = _getUpdateStatusSwitch();
                            }
                        }
                        else
                        {
                            switches = _getUpdateStatusSwitch();
                        }

                        bool succeeded = false;

                        if (_isWin10)
                        {
                            succeeded = _executeRemoteProcess(_toolPath, switches);
                        }
                        else
                        {
                            succeeded = _executeLocalProcess(_toolPath, switches);
                        }

                        if (succeeded && switches.Contains("NotifyNearExpiry"))
                        {
                            RegHelper.SetValue(GlobalVar.AntiVirusRootKey, "WSCdaysToExpirationReported", entitlementFeature.daysToExpiration.ToString());
                        }

                        // If the license is expired but the switches chosen were not the expired
                        // ones, the expired switch is sent as a second command. This happens, for
                        // example, at -10 days or below Windows 10. The trace line then shows only
                        // this second set of switches.
                        if (_expired && !switches.Contains("/Expired"))
                        {
                            switches = _getExpiredSwitch();
                            if (_isWin10)
                            {
                                succeeded = _executeRemoteProcess(_toolPath, switches);
                            }
                            else
                            {
                                succeeded = _executeLocalProcess(_toolPath, switches);
                            }
                        }

                        Logger.Instance.Trace(string.Format("NotifyLicenseChange notified by '{0}' with : {1}", by == null ? "NULL" : by, switches));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Error NotifyWindowsSecurityCenter - " + ex.Message);
                }
            });
            return true;
        }

        /// <summary>
        /// The by argument is not passed on; NotifyWindowsSecurityCenter receives this method's own
        /// name as the caller.
        /// </summary>
        public bool NotifyStatusChange(string by)
        {
            if (LocalConfig.DisableWSCIntegration)
            {
                return true;
            }

            NotifyWindowsSecurityCenter("WscSubFeature.NotifyStatusChange");
            return true;
        }
    }
}
