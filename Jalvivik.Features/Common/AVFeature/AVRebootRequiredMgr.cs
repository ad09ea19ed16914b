/*
 * Keeps a running count of antivirus detections that need a reboot, and launches the separate
 * messenger program to prompt for a reboot when that count has grown. Both Report overloads add to
 * the count under a lock on this instance and then raise the owning feature's secure-status
 * callback; only the packet overload also stores the time of the first such detection in the
 * registry. SupressPendingRebootDBEvents later compares that stored time with
 * CommonHelper.GetUpTime, and when the stored time is older it deletes the value and sends a
 * database-store packet. After its first call that does not throw, it returns false at once.
 * PromptRebootRequiredIPM remembers which count it last showed, so the same count is never
 * prompted twice.
 */
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Packets.AVPackets;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.Common;
using System;
using System.Threading.Tasks;
using System.IO;
using System.Threading;

namespace Jalvivik.Features.Common.AVFeature
{
    public class AVRebootRequiredMgr
    {
        /// <summary>
        /// Owning feature; it may be null, and the null-conditional calls then skip the status
        /// callback.
        /// </summary>
        AntiVirusFeature _avFeature;

        /// <summary>
        /// Value of _pendingRebootCount when a prompt was last launched; a new prompt is launched
        /// only while the two differ.
        /// </summary>
        int _pendingRebootShownCount;
        /// <summary>
        /// Total of reboot-requiring detections reported to this instance; only the Report
        /// overloads change it, always under the lock.
        /// </summary>
        int _pendingRebootCount;

        /// <summary>
        /// Set once SupressPendingRebootDBEvents has reached a decision, so the registry is read at
        /// most once per instance unless that call throws.
        /// </summary>
        bool _shouldNotMonitor = false;

        /// <summary>
        /// Registry value holding the DateTime ticks of the first detection that needed a reboot; a
        /// read default of -1 means the value is absent.
        /// </summary>
        const string _regValueName = "PendingRebootFirstEventTime";

        public AVRebootRequiredMgr(AntiVirusFeature avFeature)
        {
            _avFeature = avFeature;
        }

        //  Called to Report self detected reboot required.
        public void Report(int count)
        {
            // The same lock guards the counter in every member, so reads through
            // PendingRebootCount never see a half-done update.
            lock (this)
            {
                _pendingRebootCount += count;
                Logger.Instance.Warn(string.Format("AVRebootRequiredMgr Report - Reboot required count:{0}", _pendingRebootCount));
            }
            // Raised outside the lock and re-reads the count through PendingRebootCount, so the
            // text can already include a report made by another thread in between.
            _avFeature?._onSecureStatusChange(string.Format("ReportRebootRequired-{0}", PendingRebootCount), false, false, false);
        }

        public void Report(AVMalwareDetectPacket packet)
        {
            try
            {
                lock (this)
                {
                    // A packet with MalwaresDetected of 0 still counts as one reboot; a packet
                    // with 3 adds 3.
                    _pendingRebootCount += (packet.MalwaresDetected == 0) ? 1 : packet.MalwaresDetected;
                    // Only the first detection's time is stored; later detections leave it in
                    // place until SupressPendingRebootDBEvents deletes it.
                    if(RegHelper.GetLongValue(GlobalVar.AntiVirusRootKey, _regValueName, -1) == -1)
                    {
                        RegHelper.SetLongValue(GlobalVar.AntiVirusRootKey, _regValueName, DateTime.Now.Ticks);
                    }
                    Logger.Instance.Warn(string.Format("AVRebootRequiredMgr Report - DetectionID:{0}, Reboot required count:{1}", packet.DetectionID, _pendingRebootCount));
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Error("AVRebootRequiredMgr Report Error - " + ex.Message);
            }
            // Raised even when the registry work threw, since the catch above only logs.
            _avFeature?._onSecureStatusChange(string.Format("ReportRebootRequired-{0}", PendingRebootCount), false, false, false);
        }

        public bool SupressPendingRebootDBEvents()
        {
            bool modified = false;
            try
            {
                lock (this)
                {
                    if(_shouldNotMonitor)
                    {
                        return false;
                    }

                    var regTicks = RegHelper.GetLongValue(GlobalVar.AntiVirusRootKey, _regValueName, -1);
                    // No stored time means nothing to suppress, so checking stops for the rest of
                    // this instance's life.
                    if (regTicks == -1)
                    {
                        _shouldNotMonitor = true;
                        return false;
                    }

                    // When the GetUpTime result is not later than the stored first-detection time,
                    // the value is kept and checking stops.
                    if (CommonHelper.GetUpTime()  <= new DateTime(regTicks))
                    {
                        _shouldNotMonitor = true;
                        return false;
                    }

                    //  remove reg and supress DB events but keep the registry events.
                    RegHelper.DeleteRegistryValue(GlobalVar.AntiVirusRootKey, _regValueName, true);

                    _shouldNotMonitor = true;
                    // The finally block runs before this return leaves the method, so the suppress
                    // packet is sent first.
                    modified = true;
                    return true;
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Error("AVRebootRequiredMgr SupressPendingRebootDBEvents Error - " + ex.Message);
            }
            finally
            {
                //  This will notify GW to supress db events
                if (modified)
                {
                    // The packet is tagged with a fresh Guid string; an exception while building
                    // or storing it is not caught by the catch above and leaves the method.
                    var packet = new GenericPacket(Database.Type, Database.SubTypeSupressRebootRequired, Guid.NewGuid().ToString());

                    NetHelper.DatabaseStore(FeatureType.AntiVirusFeature, "AVRebootRequiredMgr", packet.ToJson(), 0);
                }
            }

                // Reached only when the try block threw; every other path returns from inside the
                // lock.
                return false;
        }

        public int PendingRebootCount
        {
            get
            {
                lock(this)
                {
                    return _pendingRebootCount;
                }
            }
        }

        public void PromptRebootRequiredIPM()
        {
            try
            {
                lock (this)
                {
                    // Cheap check before creating a task; it is repeated inside the task because
                    // the count can change in between.
                    if (_pendingRebootShownCount == _pendingRebootCount)
                        return;
                }

                //  Calling in a thread.
                var thread = new Task(() =>
                {
                    try
                    {
                        var cmdline = string.Empty;
                        // The lock is held across the messenger wait and launch, so Report,
                        // PendingRebootCount and IsPendingReboot block until this finishes.
                        lock (this)
                        {
                            if (_pendingRebootShownCount == _pendingRebootCount)
                                return;

                            // Marked as shown before launching, so a failed launch is not retried
                            // until the count changes again.
                            _pendingRebootShownCount = _pendingRebootCount;

                            // A count of 1 uses the singular resource string and any other count
                            // the plural one; the count fills placeholder {0}.
                            if (_pendingRebootCount == 1)
                            {
                                cmdline += string.Format(ResourceMgr.Instance.GetStringValue("JID_IPMPendingRebootMsg", ""), _pendingRebootCount);
                            }
                            else
                            {
                                cmdline += string.Format(ResourceMgr.Instance.GetStringValue("JID_IPMPendingRebootsMsg", ""), _pendingRebootCount);
                            }

                            // The message is wrapped in GlobalVar._slash and placed after the
                            // three messenger switches.
                            cmdline = SetupArgs.supportShutdown + " " +
                                        SetupArgs.noSlideAnimation + " " +
                                        SetupArgs.showUpdateRebootDialog + " " +

                                        GlobalVar._slash + cmdline + GlobalVar._slash;

                            if (Events.IsActive(GlobalVar.REQUEST_STOP_MESSENGER))
                            {
                                Logger.Instance.Trace("AVRebootRequiredMgr PromptRebootRequiredIPM - Messenger already running, closing it...");
                                Events.SignalNamedEvent(GlobalVar.REQUEST_STOP_MESSENGER);
                                int stop = 0;
                                // Example: the loop sleeps at most nine times for 250 ms, about
                                // 2.25 s, then launches anyway even if the event is still active.
                                while (Events.IsActive(GlobalVar.REQUEST_STOP_MESSENGER) && (++stop < 10))
                                { Thread.Sleep(250); }
                            }

                            Logger.Instance.Trace("AVRebootRequiredMgr PromptRebootRequiredIPM - Showing IPM: " + cmdline);

                            // The messenger runs as the logged-in user; its process output value
                            // is discarded.
                            ProcessHelper.ExecuteAsLoggedUserEx(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName), cmdline, 0, out _);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("AVRebootRequiredMgr PromptRebootRequiredIPM Error[1] - " + ex.Message);
                    }
                });
                // The method returns as soon as the task starts; failures inside the task are
                // logged as Error[1], failures creating it as Error[2].
                thread.Start();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("AVRebootRequiredMgr PromptRebootRequiredIPM Error[2] - " + ex.Message);
            }
        }

        public bool IsPendingReboot()
        {
            try
            {
                lock (this)
                {
                    if (_pendingRebootCount > 0)
                    {
                        Logger.Instance.Warn(string.Format("AVRebootRequiredMgr IsPendingReboot - {0}", _pendingRebootCount));
                    }

                    // Any nonzero count returns true, but the warning is logged only for a
                    // positive count.
                    return (_pendingRebootCount != 0);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("AVRebootRequiredMgr IsPendingReboot Error - " + ex.Message);
            }
            // Reached only when the locked block threw.
            return false;
        }
    }
}
