/*
 * Decides which packets become user-visible notifications and delivers them to per-session event
 * viewer processes through a watched-folder queue. For each accepted packet it first makes sure
 * every tray session has a ready viewer. Missing viewers are requested through the tray's launch
 * event, with a wait of up to seven seconds for their ready responses. Before launching viewers on
 * Windows 10 or later, toast support is probed per explorer process and saved to the registry by
 * session. The packet is then tagged with the suite description and written as JSON with its
 * priority, and the delivery time is recorded. A one-minute scheduler callback asks running
 * viewers to terminate once ten minutes pass without a delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using System.IO;

using Jalvivik.DAL;
using Jalvivik.ObjectModule.Packets.AVPackets;
using System.Threading;
using Jalvivik.Gateway.Events2;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Packets;
using TaskSchedular = Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// `_lastEventDateTime` is the state shared between `onNewQueueObject` and `OnSchedulerNotify`;
    /// both take the same lock on this to access it.
    /// </summary>
    public class EventViewerQueue : QueueBase, IBaseProduct
    {
        /// <summary>
        /// Created on the first accepted packet and reused afterwards; it writes into the event
        /// viewer queue folder.
        /// </summary>
        private FoldersWatcherMgr _eventViewerClients;
        /// <summary>
        /// Milliseconds to wait for launched viewers to signal that they are ready.
        /// </summary>
        private const int _waitEventViewerStart = 7000;
        /// <summary>
        /// Starts at construction, so the idle check counts from queue creation until the first
        /// delivery.
        /// </summary>
        private DateTime _lastEventDateTime = DateTime.Now.ToLocalTime();

        #region Private Methods
        private const string _InitValueWPFNotification = "NotSet";
        private const bool _supressShellScanNotifications = true;
        /// <summary>
        /// For each explorer process, runs the utility with toast_status as that process's
        /// logged-on user. It then reads the ToastEnabled value left under the product key (0 when
        /// absent) and copies it to a value named with the process's session id. ToastEnabled is
        /// deleted before each run, so a previous process's result is never read, and deleted again
        /// afterwards.
        /// </summary>
        private void SetToastType()
        {
            
            try
            {
                if(!CommonHelper.IsWindows10OrHigher())
                {
                    return;
                }

                int _exitCode = 0;
                // One pass per explorer process, so two explorer processes in the same session
                // write the same session value, and the last one wins.
                var processes = System.Diagnostics.Process.GetProcessesByName("explorer").Distinct().ToArray();

                foreach (var proc in processes)
                {
                    RegHelper.DeleteRegistryValue(GlobalVar.ProductRootKey, "ToastEnabled", true);
                    ProcessHelper.ExecuteAsLoggedUser(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.JalvivikUtilityName), "toast_status " + GlobalVar.ProductRootKey, -1, out _exitCode, false, 30, default(CancellationToken), proc.Id);
                    uint ToastEnabled = RegHelper.GetDwordValue(GlobalVar.ProductRootKey, "ToastEnabled", 0);
                    Logger.Instance.Trace(string.Format("EventViewerQueue SetToastType - session:{0}, ToastEnabled:{1}", proc, ToastEnabled));
                    RegHelper.DeleteRegistryValue(GlobalVar.ProductRootKey, "ToastEnabled", true);
                    RegHelper.SetDwordValue(GlobalVar.ProductRootKey, GlobalVar.EventViewerSessionIdentifierRegVal + "" + proc.SessionId, ToastEnabled);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SetToastType Error - " + e.Message);
            }
        }

        #endregion

        #region Scheduler
        public void OnSchedulerNotify(RunTaskArgs args)
        {
            // Only the one-minute timer is handled. Example: with the last delivery at minute 0, a
            // tick at minute 10 gives `TotalMinutes` 10, which meets >= 10 and triggers
            // termination; a tick at minute 9 does nothing.
            if (args.CBType == TaskSchedular.CBType.ONE_MIN_TIMER)
            {
                bool noEvents = false;
                lock (this)
                {
                    // Only the read is locked; the viewer lookup and signalling below run outside
                    // the lock.
                    noEvents = (DateTime.Now.ToLocalTime() - _lastEventDateTime).TotalMinutes >= 10;
                }

                if (noEvents)
                {
                    //Check if viewer is still running
                    int[] arrSessions = ProcessHelper.GetAppSessionsIDs(GlobalVar.EventViewerName, true);
                    // Nothing is signalled when no viewer runs. `_lastEventDateTime` is not reset
                    // here, so the check repeats on every tick while viewers stay up.
                    if (arrSessions.Count() > 0)
                    {
                        Logger.Instance.Warn("EventViewerQueue - No new events for more than 10 minutes, terminating " + NewtonsoftHelper.SerializesObject(arrSessions) + " Event Viewers.");
                        foreach (int session in arrSessions)
                            Events.SignalNamedEvent(GlobalVar.REQUEST_TERMINATE_EVENT_VIEWER + session.ToString());
                        Thread.Sleep(1200);
                    }
                }
            }
        }
        #endregion
       
        #region Private Methods

        /// <summary>
        /// Packets bound to an active channel, or with `Protocol.Val` false, are dropped, and so
        /// are cloud-assisted on-demand scans. Malware detections show only for real-time, PGA, DS
        /// and malware-plugin types.
        /// </summary>
        private bool shouldDisplayNotification(GenericPacket packet)
        {
            bool hasChannel = !String.IsNullOrEmpty(packet.GetValue("currentActiveChannelID", ""));
            bool status = packet.GetBooleanValue(Protocol.Val, true);
            if (hasChannel || !status)
                return false; // ignore current active channel (ex.: signup progress)

            
            if (packet.IsTypeOf(Protocol.AVScanner.ODType))
            {
                if(packet.GetIntValue("ScanMode",0) == (int)Jalvivik.ObjectModule.AVUtils.ScanMode.scanModeCloudAssistedScan)
                {
                    return false;
                }
            }

            #region AV shouldDisplayNotification
            if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeMalwareDetectPacket))
            {
                if (packet.IsTypeOf(Protocol.AVScanner.RTType) ||
                    packet.IsTypeOf(Protocol.AVScanner.PGAType) ||
                    packet.IsTypeOf(Protocol.AVScanner.DSType) ||
                    packet.IsTypeOf(Protocol.NetFilter.MalPlgType))
                {
                    bool isPGA = packet.IsEventOf(Protocol.AVScanner.PGAType, Protocol.AVScanner.SubTypeMalwareDetectPacket);
                    if (isPGA)
                    {
                        AVMalwareDetectPacket detection = new AVMalwareDetectPacket(packet.ToJson());
                        // A PGA detection is shown only when `WasDetected` or
                        // `FirstProcessInGroup` is set.
                        if (!detection.WasDetected && !detection.FirstProcessInGroup)
                            return false; // we don't need to show notifications if the file was removed automatically (OD did this, don't notify user)
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (packet.GetIntValue("ScanMode", 0) == (int)Jalvivik.ObjectModule.AVUtils.ScanMode.scanModeScheduledScan &&
                packet.NotEntitled)
            {
                // Reached only for non-detection packets: a not-entitled scheduled scan is dropped
                // here, before the conclude check, whatever its subtype.
                Logger.Instance.Warn($"Scheduled scan packet with such an error is currently ignored: {packet.ToJson()}");
                return false;
            }
            else if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeConcludeScanPacket))
            {
                // Conclude packets from these scan modes do not notify. Other conclude packets,
                // including command scanner ones, return true, because the command scanner check
                // is a sibling branch they never reach.
                int scanMode = packet.GetIntValue("ScanMode", 0);
                if (scanMode == (int)Jalvivik.ObjectModule.AVUtils.ScanMode.scanModeSmartFullScan ||
                    scanMode == (int)Jalvivik.ObjectModule.AVUtils.ScanMode.scanModeSmartQuickScan ||
                    scanMode == (int)Jalvivik.ObjectModule.AVUtils.ScanMode.scanModeFastOneScan ||
                    scanMode == (int)Jalvivik.ObjectModule.AVUtils.ScanMode.scanModeCleanScan || 
                    scanMode == (int)Jalvivik.ObjectModule.AVUtils.ScanMode.scanModeLowDisk)
                {
                    return false;
                }
            }
            else if(packet.GetBooleanValue(Protocol.CommandScanner.IsCommandScanner, false))
            {
                /*command line. (from prdutil)*/
                return false;
            }
            bool hasUseIPM = packet.UseIPM;

            #endregion

            return true;
        }

        /// <summary>
        /// Adds the suite type description as the viewer app id before the packet is serialized for
        /// the viewers.
        /// </summary>
        private void _manipulatePacket(GenericPacket packet)
        {
            string viewerApp = SuiteTypeMgr.Instance.GetSuiteTypeDescription();

            packet.AddValue(Protocol.ControlCenter.ViewerAppID, viewerApp);
        }

        /// <summary>
        /// Compares the number of explorer sessions with the number of viewers whose ready event is
        /// active. For example, 2 sessions with 1 ready viewer logs a warning and returns false.
        /// </summary>
        bool _eventViewersRunning()
        {
            int[] activeSessions = ProcessHelper.GetAppSessionsIDs("explorer.exe", true);
            int runningInstances = Jalvivik.Common.Events.AppSessionsNamedEventActiveCount(GlobalVar.EventViewerName, GlobalVar.EVENT_VIEWER_READY_EVENT, true);

            if(activeSessions.Count() != runningInstances)
            {
                Logger.Instance.Warn($"_eventViewerRunning - Some event viewer instacnes are not running, active sessions:{activeSessions.Count()}, running sessions:{runningInstances}");
            }
            else
            {
                Logger.Instance.Warn($"_eventViewerRunning - All viewer instacnes are already running, active sessions:{activeSessions.Count()}, running sessions:{runningInstances}");
            }

            return activeSessions.Count() == runningInstances;
        }

        /// <summary>
        /// Targets each tray session whose viewer-ready event is inactive. It opens or creates that
        /// session's response event, signals the tray's launch event for the session, then waits on
        /// all response events at once for up to waitMS. Returns false when nothing needs launching
        /// or on error, and true after the wait whether or not it timed out.
        /// </summary>
        bool _startEventViewers(int waitMS)
        {
            Dictionary<int, System.Threading.WaitHandle> eventViewerHandles = new Dictionary<int, System.Threading.WaitHandle>();
            try
            {
                Logger.Instance.Trace("_startEventViewer - Checking if event viewer instances should be launched or not...");

               bool waitResult = true;
                int[] sessions = ProcessHelper.GetAppSessionsIDs(GlobalVar.TrayBinName, true);
                bool createdNew = false;
                EventWaitHandle wait = null;
                foreach (int s in sessions)
                {
                    if (!Jalvivik.Common.Events.IsActive(GlobalVar.EVENT_VIEWER_READY_EVENT + s.ToString())) // launch a new instance?
                    {
                        createdNew = false;
                        // Auto-reset and initially unsignalled. It is created before the tray is
                        // signalled, so a response sent right after launch stays set until the
                        // wait below.
                        wait = new EventWaitHandle(false, EventResetMode.AutoReset, GlobalVar.EVENT_VIEWER_READY_EVENT_RESPONSE + s.ToString(), out createdNew, Events.GetEveryoneSecurityHandle());
                        eventViewerHandles.Add(s, wait);
                    }
                }

                if (eventViewerHandles.Count() == 0)
                {
                    Logger.Instance.Trace(string.Format("_startEventViewer - {0} instances already running, nothing to do.", sessions.Count()));
                    return false;
                }

                Logger.Instance.Trace(string.Format("_startEventViewer - There are {0} event viewer instances to start.", eventViewerHandles.Count()));

                // Toast status is probed only when at least one viewer is about to be launched.
                SetToastType();
                foreach (var item in eventViewerHandles)
                    Events.SignalNamedEvent(GlobalVar.TRAY_LAUNCHEVIEWER_EVENT + item.Key.ToString());

                Logger.Instance.Trace(string.Format("_startEventViewer - Waiting for {0} responses....", eventViewerHandles.Count()));
                // A timeout is only logged; the method still returns true.
                waitResult = System.Threading.WaitHandle.WaitAll(eventViewerHandles.Values.ToArray(), waitMS);
                Logger.Instance.Trace(string.Format("_startEventViewer - Wait for {0} ended with {1}", eventViewerHandles.Count(), waitResult));
                if (waitResult)
                    Thread.Sleep(1200);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);

            }
            finally
            {
                // Close all handles
                foreach (var item in eventViewerHandles)
                {
                    try
                    {
                        // Every response handle is closed and disposed whether the wait succeeded,
                        // timed out or threw.
                        item.Value?.Close();
                    }
                    catch (Exception)
                    {
                        //Ignore exception
                    }

                    try
                    {
                        item.Value?.Dispose();
                    }
                    catch (Exception)
                    {
                        //Ignore exception   
                    }
                }
            }

            return false;
        }

        #endregion

        #region Override Methods
        public override void onNewQueueObject(string data)
        {
            Logger.Instance.Error("Invalid object.");          
        }

        /// <summary>
        /// A packet without `Priority` throws, and the catch logs it. A filtered packet, or one
        /// whose priority does not match the notification level, returns before any viewer work or
        /// timer update. Each delivered packet gets a random short id, runs a viewer check that can
        /// block up to `_waitEventViewerStart`, and is written even if no viewer answered.
        /// </summary>
        public override void onNewQueueObject(GenericPacket packet)
        {
            try
            {
                Logger.Instance.Trace(string.Format("Event Viewer Queue - new data {0} , {1}", packet.subtype, packet.channelid));
                if (string.IsNullOrEmpty(packet.Priority))
                {
                    throw new ArgumentException("Priority field is missing from packet type :" + packet.ToJson());
                }

                if (!shouldDisplayNotification(packet) || !CommonHelper.IsNotificationLevelMatch(packet.subtype, packet.Priority))
                    return;

                if (_eventViewerClients == null)
                    _eventViewerClients = new FoldersWatcherMgr(GlobalVar.EventViewerName, Directories.GetEventViewerQueueFolder());

                // `Path.GetRandomFileName` yields a random 8.3-style name, used here as the
                // packet's short id.
                packet.PacketShortID = Path.GetRandomFileName();

                _startEventViewers(_waitEventViewerStart);

                _manipulatePacket(packet);
                _eventViewerClients?.Write(packet.ToJson(), packet.Priority, Encoding.UTF8, -1, true);
                lock (this)
                {
                    // Reached only after the write call returns, so filtered or failing packets do
                    // not postpone the ten-minute idle shutdown.
                    _lastEventDateTime = DateTime.Now.ToLocalTime();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
        }
        #endregion
    }
}
