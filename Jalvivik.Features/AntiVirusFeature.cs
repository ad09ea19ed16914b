/*
 * Lets the control side of an antivirus feature drive a separate scanner through JSON packets, and
 * gathers the exclusion, schedule and license data it sends. Most requests follow one order:
 * register an AsyncData entry in _asyncManager under a channel ID, send the packet to a named
 * queue or through SetPolicies, wait with a timeout, read the first reply, and remove the entry in
 * a finally block. Exclusion lists come from registry keys, a JSON apps file, the scanner itself
 * or *.taskdb files, and each becomes a GenericPacket. License notices, IPM display and app export
 * run on tasks that are started and not awaited.
 */
using Jalvivik.Common;
using Jalvivik.Features.Common.AVFeature;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.AppsMgr;
using static Jalvivik.ObjectModule.AVUtils;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.WSA;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.Features
{
    public partial class AntiVirusFeature : BaseFeature
    {
        private bool _oneHourDeletedExpiredQuarnatineDone = false;

        private int _pendingRebootCount = 0;

        protected bool _isWin10 = false;

        private const int _maxItemsInQurantinePacket = 50;

        public bool ProductUpdateCompleted { get => _productUpdateCompleted; set => _productUpdateCompleted = value; }
        /// <summary>
        /// Starts a background task that reads the AM entitlement for _productType and tells both
        /// the AM scanner and the program-access scanner whether the product is licensed, which is
        /// the negation of expired. It returns true at once, before the task has run, so the result
        /// says nothing about delivery.
        /// </summary>
        private bool _notifyScannerWithLicStatus()
        {
            new Task(() =>
            {
                bool isExpired = EntitlementMgr.IsExpired(_productType, EntitlementComp.AM);
                new EntitlmentStatusPacket().NotifyAMScanner(!isExpired);
                new EntitlmentStatusPacket().NotifyProgramAccessScanner(!isExpired);
            }).Start();
            return true;
        }

        /// <summary>
        /// Writes a default full-scan request, as UTF-8 JSON, to schedualedScanTaskConfig.notReady
        /// in the databases folder, and only when that file is absent, so an existing file is never
        /// overwritten. Returns true when the file already exists or was written, and false after
        /// logging when any step throws.
        /// </summary>
        private bool _createSchedualedScanTaskConfig()
        {
            try
            {
                string confFile = Path.Combine(Directories.GetDatabasesFolder(), @"schedualedScanTaskConfig.notReady");
                if (!File.Exists(confFile))
                {
                    AVScanRequestPacket packet = new AVScanRequestPacket(Schedular.AVSFullScanScheduledID);
                    packet.SetFullScanMode();
                    packet.SetShellScanMode();
                    List<String> scanPath = new List<string>() { @"Add your path here" };
                    packet.SetScanPaths(scanPath);
                    File.WriteAllBytes(confFile, Encoding.UTF8.GetBytes(packet.ToJson()));                    
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Creates the weekly full-scan scheduled task under Schedular.AVSFullScanScheduledID only
        /// when no task with that ID exists. An existing task is left untouched and still counts as
        /// success. Returns false only when checking or creating throws.
        /// </summary>
        private bool _createDefaultScheduledTask()
        {
            try
            {
                if (!TaskSchedularSetting.IsTaskExists(Schedular.AVSFullScanScheduledID))
                {
                    AVTaskSchedularSetting task = new AVTaskSchedularSetting(AVScanner.ODType, AVScanner.SubTypeFullScanScheduledTask, AVScanner.AVPoliciesChannelID);
                    // The first run is placed _recommendedscheduledScanIntervalDays days ahead,
                    // and only its Day and Hour are passed on, with minute 0. For example, the
                    // 14th at 09:30 with an interval of 7 gives day 21, hour 9, minute 0.
                    DateTime fulLScanTriggered = DateTime.Now.ToLocalTime().AddDays(_recommendedscheduledScanIntervalDays);
                    task.CreateTask(true, ResourceMgr.Instance.GetValue("JID_ScheduledScan"), Jalvivik.ObjectModule.Protocol.Schedular.AVSFullScanScheduledID, Jalvivik.ObjectModule.Protection.On, TaskScheduleType.Weekly, TaskVisibilityType.LaunchedMaximized, fulLScanTriggered.Day, fulLScanTriggered.Hour, 0, true, true, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Shows stored IPMs for a session on a background task. After a fixed 5-second delay it
        /// checks whether a user is logged on to sessionID, passing 15000 to that check. Only then
        /// does it call LoadAndShowStoredIPMs with the caller tag; otherwise it logs a warning. The
        /// method returns before either happens.
        /// </summary>
        public void ExLoadAndShowStoredIPMs(string by, uint sessionID)
        {

            Logger.Instance.Trace($"ExLoadAndShowStoredIPMs invoked by:{by}, sessionID:{sessionID}");
            new Task(() =>
            {
                Thread.Sleep(5000);
                if (CommonHelper.IsAnyUserLogged((int)sessionID, 15000))
                {
                    Logger.Instance.Trace($"ExLoadAndShowStoredIPMs - User is logged.");
                    WTPIPMNotificationMgr.LoadAndShowStoredIPMs(by);
                }
                else
                {
                    Logger.Instance.Warn($"ExLoadAndShowStoredIPMs - no user is logged.");
                }

            }).Start();
        }
        public AVRebootRequiredMgr AVRebootRequiredMgr;

        // the instance of the report (it collects the data)
        private ROIReport _roiReport = null;

        private bool _productUpdateCompleted = false;

        public WscSubFeature _wscSubFeature;

        public int InitialUpdateRecoveriesCount;

        private string _onAccessEnabledBefore;

        private ScanDetectionAction? _detectionActionBefore;

        private SettingsSliderMode? _sliderValBefore;

        private bool? _heuristicsEnabledBefore;

        private bool? _privacyEnabledBefore;

        private string _schedularEnabledBefore;

        /// <summary>
        /// Current real-time protection state as a Protection string (On, Snooze or Off).
        /// GetScannerSettings writes it under _realTimeLocker and reads the old value so that a
        /// snooze is kept.
        /// </summary>
        private string _realTimeScanEnabled;

        /// <summary>
        /// The getter hands out a fresh list copied under the instance lock, so callers can
        /// enumerate it while scans change. The setter stores the given list itself, so later edits
        /// the caller makes to that list show through.
        /// </summary>
        public List<RunningScanData> RunningScansData
        {
            get
            {
                List<RunningScanData> runningScans = null;
                lock (this)
                {
                    runningScans = new List<RunningScanData>(_runningScansData);
                }
                return runningScans;
            }
            set
            {
                lock (this)
                {
                    _runningScansData = value;
                }
            }
        }

        /// <summary>
        /// Asks the scanner to exclude each path in Items with the given mask. The request goes as
        /// an add-on policy packet through SetPolicies, then the method waits up to 30 seconds on
        /// SettingsChangeResponseChannelID for the reply. The returned value reflects only
        /// SetPolicies: a timeout and an exception are both logged, and neither turns the result
        /// false.
        /// </summary>
        public bool ExcludeFromScan(List<string> Items, AVExcludeMask mask, bool createTmpFileIfMissing)
        {
            bool result = true;
            AsyncData asyncData = null;
            List<string> tempFiles = new List<string>();
            try
            {
                asyncData = new AsyncData(AVScanner.SettingsChangeResponseChannelID);
                _asyncManager.Create(asyncData);
                List<KeyValuePair<string, string>> excludeValues = new List<KeyValuePair<string, string>>();
                foreach (string item in Items)
                {
                    // Each key is "Item_" followed by the path, and each value is the mask's
                    // integer. So a path excluded with a mask whose integer is 3 becomes the pair
                    // ("Item_" + path, "3").
                    excludeValues.Add(new KeyValuePair<string, string>("Item_" + item, ((int)mask).ToString()));
                    // With createTmpFileIfMissing, a missing path is first recorded and then
                    // created as an empty file, so it exists while the scanner handles the
                    // exclusion. A path that already exists, including a repeat of one created
                    // earlier in this loop, is not recorded and so is never deleted.
                    if (createTmpFileIfMissing && !File.Exists(item))
                    {
                        tempFiles.Add(item);
                        try
                        {
                            File.Create(item).Dispose();
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error($"AntiVirusFeature ExcludeFromScan - Failed to create temporary file:{item}, Error:{ex.Message}");
                            // Creation failed, so the path is dropped from tempFiles, and the
                            // finally block will not try to delete a file this method did not
                            // make.
                            tempFiles.RemoveAll(x => x == item);
                        }
                    }
                }
                AVExcludeScanPacket excludePacket = new AVExcludeScanPacket();
                excludePacket.AddShellExtPacketListValues(excludeValues);
                excludePacket.AddBooleanValue(Jalvivik.ObjectModule.Protocol.AddOnPolicyPacketFlag, true);
                result &= SetPolicies(new List<string>() { excludePacket.ToJson() });
                if (result)
                {
                    Logger.Instance.Trace($"AntiVirusFeature ExcludeFromScan - Waiting for scanner response, channelID:{AVScanner.SettingsChangeResponseChannelID}...");
                    bool responded = asyncData.Wait(new TimeSpan(0, 0, 30));
                    Logger.Instance.Trace($"AntiVirusFeature ExcludeFromScan - Received scanner response, channelID:{AVScanner.SettingsChangeResponseChannelID}...");
                    if (!responded)
                    {
                        Logger.Instance.Error($"AntiVirusFeature ExcludeFromScan - Failed waiting on Async data , channelID:{AVScanner.SettingsChangeResponseChannelID}", true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"AntiVirusFeature ExcludeFromScan - Error {ex.Message}");
            }
            finally
            {
                // Runs after success, failure or exception alike. The response entry is dropped
                // and every empty file created above is deleted again; a failed delete is logged
                // and the loop moves on.
                _asyncManager?.Remove(AVScanner.SettingsChangeResponseChannelID);
                foreach (string tempFile in tempFiles)
                {
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"AntiVirusFeature ExcludeFromScan - Failed to deleted temporary file:{tempFile}, Error:{ex.Message}");
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Starts a background task that runs the Jalvivik utility with the appssnapshot command,
        /// then returns before the utility finishes. GlobalVar._any_ selects the system apps
        /// database; any other value is treated as a user SID and selects that user's apps
        /// database.
        /// </summary>
        public void ExportApps(string sid, bool respondCallerWhenReady)
        {
            new Task(() =>
            {
                Logger.Instance.Trace($"ExportApps Invoked, sid:{sid}, respondCallerWhenReady:{respondCallerWhenReady}");
                string appsDbPath = sid != GlobalVar._any_ ? AppsMgr.dbUserApps(sid) : AppsMgr.dbCCSystemApps;
                string utilityPath = Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.JalvivikUtilityExName);
                // Argument order is: the command, sid, the number 7, the database path placed
                // between two GlobalVar._slash values, and the respondCallerWhenReady flag as
                // text.
                string arguments = string.Format("appssnapshot {0} {1} {2}{3}{4} {5}", sid, 7, GlobalVar._slash, appsDbPath, GlobalVar._slash, respondCallerWhenReady);
                // In the system case the utility runs as a privileged process. For a user it runs
                // in that user's context, found through the PID of the explorer process belonging
                // to the SID.
                if (sid == GlobalVar._any_)
                {
                    int exitCode;
                    ProcessHelper.ExecutePrivilegedProcessEx(utilityPath, arguments, -1, out exitCode, true, 60);
                }
                else
                {
                    int explorerPid = ProcessHelper.SIDToExplorerPID(sid);
                    int exitCode;
                    ProcessHelper.ExecuteAsLoggedUserEx(utilityPath, arguments, -1, out exitCode, true, 60, explorerPid);
                }
                Logger.Instance.Trace($"ExportApps, sid:{sid}, Completed");
            }).Start();
        }

        /// <summary>
        /// Turns every value of a registry key, read as name to integer string, into one
        /// GenericPacket with the given type, subtype and channel, and returns its JSON. When
        /// excludeInvisible is set, entries whose integer, read as an AVExcludeMask, has the
        /// Invisible flag are left out. Because of the short-circuit, values are parsed only in
        /// that case. Any exception, such as a value Convert.ToInt32 cannot parse, is logged and
        /// yields an empty string.
        /// </summary>
        public static string ReadAVSettings(string regKey, string packetType, string packetSubType, string channelID, bool excludeInvisible = false)
        {
            try
            {
                Dictionary<string, string> values = RegHelper.GetKeyIntValues(regKey);
                GenericPacket stat = new GenericPacket();
                stat.Set(packetType, packetSubType, channelID);
                foreach (KeyValuePair<string, string> value in values)
                {
                    if (!excludeInvisible || !((AVExcludeMask)Convert.ToInt32(value.Value)).HasFlag(AVExcludeMask.Invisible))
                    {
                        stat.AddValue(value.Key, value.Value);
                    }
                }
                return stat.ToJson();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - ", ex, false);
                return string.Empty;
            }
        }

        #region ScannerSettings 

        /// <summary>
        /// Fetches the WSA settings with wsaSettingsTimeSpan and updates the real-time state from
        /// their enableRealTime entry. The settings are returned in a scanner policy packet marked
        /// Succeeded. A null result or any exception returns the packet marked Failed, with no
        /// settings attached.
        /// </summary>
        public string GetScannerSettings()
        {
            AVScannerPolicyPacketCDLP scannerPolicies = new AVScannerPolicyPacketCDLP();
            try
            {
                WSASettings wsaScanSettings = _getWSASettings($"{_featureType}.GetScannerSettings()", wsaSettingsTimeSpan);
                if(wsaScanSettings == null)
                {
                    throw new Exception("_getWSASettings returned null");
                }

                bool enableRealTime = Convert.ToBoolean(wsaScanSettings.scanSettings["enableRealTime"]);

                // The real-time flag and the returned settings are set under the same lock that
                // other readers of the flag use. Real-time off keeps a snooze.
                lock (_realTimeLocker)
                {
                    // Worked cases: enableRealTime true gives On whatever the old state. False
                    // with an old Snooze gives Snooze again. False with an old On or Off gives
                    // Off.
                    _realTimeScanEnabled = enableRealTime ? Jalvivik.ObjectModule.Protection.On : Jalvivik.ObjectModule.Protection.IsSnooze(_realTimeScanEnabled) ? Jalvivik.ObjectModule.Protection.Snooze : Jalvivik.ObjectModule.Protection.Off;
                    scannerPolicies.WSASettings = wsaScanSettings;
                    scannerPolicies.Result = Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                scannerPolicies.Result = Result.Failed;
                Logger.Instance.Error($"{_featureType}.GetScannerSettings() - WSAGetSettings policies error:{ex.Message}");
            }
            return scannerPolicies.ToJson();
        }

        /// <summary>
        /// Asks the scanner for its directory exclusions over the OD listener queue on a fresh GUID
        /// channel, waiting up to five minutes. The reply's ExcludeDump list becomes a packet that
        /// maps each path to its item type as an integer. A failed send, a timeout, an error result
        /// or an exception is logged and leads to the same packet with no values, so an empty list
        /// and a failed request give the same JSON.
        /// </summary>
        private string GetDirectoryTreeExclusions()
        {
            var Guid_string = Guid.NewGuid().ToString();
            List<CDLPExcludeItem> items = new List<CDLPExcludeItem>();
            try
            {
                GenericPacket reqPacket = new GenericPacket(AVScanner.ODType, AVScanner.SubTypeGetExcludeRequest, Guid_string);
                AsyncData asyncData = new AsyncData(reqPacket.channelid);
                _asyncManager.Create(asyncData);
                if (reqPacket.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, reqPacket.channelid))
                {
                    Logger.Instance.Trace($"AntiVirusFeature GetDirectoryTreeExclusions - channelid:{reqPacket.channelid}, Waiting for response...");
                    // Whether a reply came is judged by reading the entry again after the wait and
                    // checking it for data, not by the wait's return value.
                    asyncData.Wait(new TimeSpan(0, 5, 0));
                    asyncData = _asyncManager.TryGetValue(reqPacket.channelid);
                    if (asyncData != null && asyncData.ListData?.Count() > 0)
                    {
                        GenericPacket response = GenericPacket.GetPacketEx(asyncData.ListData.ElementAt(0));
                        if(response.Result == Result.Succeeded)
                        {
                            items = NewtonsoftHelper.DeserializeObject<List<CDLPExcludeItem>>(response.GetValue("ExcludeDump", ""), true, false);
                            Logger.Instance.Trace($"AntiVirusFeature GetDirectoryTreeExclusions - {items?.Count} excluded items recieved");
                        }
                        else
                        {
                            Logger.Instance.Error($"AntiVirusFeature GetDirectoryTreeExclusions - Scanner returned error.");
                        }
                    }
                }
                else
                {
                    Logger.Instance.Error($"AntiVirusFeature GetDirectoryTreeExclusions - Failed to send packet , channelid:{reqPacket.channelid}");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"AntiVirusFeature GetDirectoryTreeExclusions Error - Error:{ex.Message}");
            }
            finally
            {
                _asyncManager.Remove(Guid_string);
            }
            GenericPacket stat = new GenericPacket();
            stat.Set(AVScanner.ODType, AVScanner.SubTypeExcludedDirectories, AVScanner.AVPoliciesChannelID);
            // items is null here only if the deserializer returned null; the packet then goes out
            // with no values.
            if(items != null)
                foreach (var item in items)
                {
                   stat.AddValue(item.path, ((int)item.itemType).ToString());
                }
            var strExe = stat.ToJson();
            return strExe;
        }

        /// <summary>
        /// Reads the camera and microphone app exclusions from AppsMgr.dbPath and drops expired
        /// entries and desktop apps whose binary is gone. The remaining JSON is returned in an
        /// ExcludedApps value. A missing or unreadable file leaves the data empty. The cleaned list
        /// goes only into the packet, and the file on disk is not rewritten here.
        /// </summary>
        public string GetCamMicExclusions()
        {
            // Load from File
            string data = string.Empty;
            // The file read takes the same instance lock as RunningScansData, and only the read
            // itself is inside it. A read error is swallowed, so data stays empty.
            lock (this)
            {
                if (File.Exists(AppsMgr.dbPath))
                {
                    try
                    {
                        data = File.ReadAllText(AppsMgr.dbPath);
                    }
                    catch
                    {
                    }
                }
            }
            List<AppExcludeItem> items = NewtonsoftHelper.DeserializeObject<List<AppExcludeItem>>(data, true, false);
            // ExpirationTime -1 means no expiry. Any other value is converted with
            // TimeTToDateTime, and the item is dropped once now is no longer earlier than that
            // time, so an expiry exactly equal to now already removes it. Only DesktopApp entries
            // are checked on disk.
            if (items?.Count > 0)
            {
                // Remove Expired items
                int removedExpired = items.RemoveAll(x => (x.ExpirationTime != -1) && !(DateTime.Compare(DateTime.Now, CommonHelper.TimeTToDateTime(x.ExpirationTime, false)) < 0));
                // Remove non-existing binaries
                int removedNonExisting = items.RemoveAll(x => x.Type == AppType.DesktopApp && !File.Exists(x.Path));
                // Refresh the data if items were removed
                if (removedExpired > 0 || removedNonExisting > 0)
                {
                    // Re-serialized only when something was removed. Otherwise, including when the
                    // list is empty or null, the original file text is passed through unchanged.
                    data = NewtonsoftHelper.SerializesObject(items);
                }
            }
            // Prepare Packet
            GenericPacket stat = new GenericPacket();
            stat.Set(AVScanner.ODType, AVScanner.SubTypeExcludedCamMicDetector, AVScanner.AVPoliciesChannelID);
            // Add packet values
            stat.AddValue("ExcludedApps", data);
            return stat.ToJson();
        }
        /// <summary>
        /// Builds a snapshot of the stored custom scan tasks. Each *.taskdb file in the databases
        /// folder is taken oldest creation time first, and those whose name without extension
        /// parses as a GUID are loaded by that name. A task is kept only when Load succeeds and it
        /// is a custom scan task. An exception during enumeration is logged, and the snapshot
        /// gathered so far is returned.
        /// </summary>
        private TaskSchedularCustomScanSettings<AVTaskSchedularSetting> GetCustomScansPacket()
        {
            TaskSchedularCustomScanSettings<AVTaskSchedularSetting> stat = new TaskSchedularCustomScanSettings<AVTaskSchedularSetting>(AVScanner.ODType, AVScanner.SubTypeCustomScanSnapshot, Schedular.AVSCustomScanScheduledID);
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(Directories.GetDatabasesFolder());
                FileSystemInfo[] files = dirInfo.GetFileSystemInfos("*.taskdb").OrderBy(f => f.CreationTime).ToArray();
                string datebaseName = string.Empty;
                if (files != null)
                {
                    foreach (FileSystemInfo file in files)
                    {
                        AVTaskSchedularSetting sched = new AVTaskSchedularSetting();
                        datebaseName = Path.GetFileNameWithoutExtension(file.FullName);
                        try
                        {
                            Guid.Parse(datebaseName);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        if (sched.Load(datebaseName) && sched.IsCustomScanTask)
                        {
                            stat.CustomScansSnapshot.Add(sched);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"AntiVirusFeature.GetCustomScansPacket - Error:{ex.Message}");
            }
            return stat;
        }

        /// <summary>
        /// Finds the first task with TaskID in _storedCustomScanTasks. With readOnly, the caller
        /// gets a new AVTaskSchedularSetting built from the stored task's JSON, so changing it
        /// leaves the stored one alone. Without readOnly, the stored object itself is returned. No
        /// match, or any exception, gives null.
        /// </summary>
        public AVTaskSchedularSetting GetStoredTaskByTaskID(string TaskID,bool readOnly)
        {
            try
            {                
                var foundedSchedule = _storedCustomScanTasks.CustomScansSnapshot.Where(x => x.TaskID == TaskID).FirstOrDefault();
                if (foundedSchedule != null && readOnly)
                    return new AVTaskSchedularSetting(foundedSchedule.ToJson());

                return foundedSchedule;

            }
            catch
            {
                return null;
            }
        }

        private string GetExtensionTreeExclusions()
        {
            return ReadAVSettings(GlobalVar.AntiVirusExcludedExtensionTree, AVScanner.ODType, AVScanner.SubTypeExcludedExtensions, AVScanner.AVPoliciesChannelID, true);
        }


        private string GetFilesTreeExclusions()
        {
            return ReadAVSettings(GlobalVar.AntiVirusExcludedFilesTree, AVScanner.ODType, AVScanner.SubTypeExcludedFiles, AVScanner.AVPoliciesChannelID, true);
        }
        #endregion

        #region Learning Resources

        /// <summary>
        /// Asks over the control-center high queue whether a scan viewer for packet.TaskID and its
        /// scan mode is still running and should show itself, waiting up to 15 seconds for a reply.
        /// The outcome is written back into packet: Succeeded only when a reply arrives with
        /// Succeeded. Otherwise it stays Failed and gets the JID_RequestedScanNoLongerRunning2
        /// message.
        /// </summary>
        public void RequestShowYourSelf(OperationPacket packet)
        {
            GenericPacket reqShowPacket = null;
            GenericPacket respShowPacket = null;
            try
            {
                // Set to Failed first, so that a failed send, a timeout, missing data or an
                // exception all end as Failed without further assignments.
                packet.Result = Result.Failed;

                //First create packet
                reqShowPacket = new GenericPacket(AVScanner.ODType, Jalvivik.ObjectModule.Protocol.SubTypeRequestShowYourSelf2, Guid.NewGuid().ToString());

                //Add Canview task uin to packet
                reqShowPacket.AddValue("TaskID", packet.TaskID);

                //Add Canview scan type
                reqShowPacket.AddIntValue("ScanMode", (int)packet.AVScanMode);
                Logger.Instance.Trace($"ExecuteOperation Execute {packet.operarionID}, ChannelID:{reqShowPacket.channelid} - Checking if we need to ask an existing can viewer to show himself, TaskID:{packet.TaskID}, channelid:{reqShowPacket.channelid}");
                AsyncData asyncData = new AsyncData(reqShowPacket.channelid);
                _asyncManager.Create(asyncData);
                //Write packet to service module
                bool recievedBySM = reqShowPacket.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, reqShowPacket.channelid);
                Logger.Instance.Trace($"ExecuteOperation Execute {packet.operarionID}, ChannelID:{reqShowPacket.channelid}, TaskID:{packet.TaskID} - Waiting for RequestShowYourSelf response... sent:{recievedBySM}");

                if (recievedBySM)
                {
                    //Wait for response from AVScaner
                    asyncData.Wait(new TimeSpan(0, 0, 15));
                    Logger.Instance.Trace($"ExecuteOperation Execute {packet.operarionID}, ChannelID:{reqShowPacket.channelid}, TaskID:{packet.TaskID} - Waiting for RequestShowYourSelf completed.");

                    asyncData = _asyncManager.TryGetValue(reqShowPacket.channelid);
                    if (asyncData != null && asyncData.ListData?.Count() > 0)
                    {
                        respShowPacket = GenericPacket.GetPacketEx(asyncData.ListData.ElementAt(0));
                        Logger.Instance.Trace($"ExecuteOperation Execute {packet.operarionID}, ChannelID:{reqShowPacket.channelid} - Response value for RequestShowYourSelf for TaskID:{packet.TaskID} is:{respShowPacket.Result}");

                        if (respShowPacket.Result == Result.Succeeded)
                        {
                            //The proccess is exist and running
                            Logger.Instance.Trace($"ExecuteOperation Execute {packet.operarionID}, ChannelID:{reqShowPacket.channelid} - Scan viewer is running for this TaskID:{packet.TaskID}");
                            packet.Result = Result.Succeeded;
                        }
                        else
                        {
                            //The proccess is not running in the desktop                            
                            Logger.Instance.Warn($"ExecuteOperation Execute {packet.operarionID}, ChannelID:{reqShowPacket.channelid} - Scan viewer for this TaskId:{packet.TaskID} is not running");
                            packet.Result = Result.Failed;
                        }
                    }
                    else
                    {
                        Logger.Instance.Error($"ExecuteOperation Execute {packet.operarionID}, ChannelID:{reqShowPacket.channelid} - No data was received for TaskID:{packet.TaskID}");
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"AntiVirusFeature ScanNow - channelid:{packet.channelid}, Error handling RequestShowYourSelf:{ex.Message}");
            }
            finally
            {
                //Delete the packet form our queue
                if (reqShowPacket != null)
                {
                    _asyncManager.Remove(reqShowPacket.channelid);
                }
                if (respShowPacket != null)
                {
                    respShowPacket.Reset();
                }
            }
            if (packet.Result == Result.Failed)
            {
                packet.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_RequestedScanNoLongerRunning2", "");
            }
        }

        #endregion

        private bool _bInitialLearnningScanKicked = false;

        /// <summary>
        /// Reports whether camera and microphone privacy protection is on. It gives false at once
        /// when EnableCamMicDetector is off; otherwise it returns the privacy flag from the first
        /// scanner policy that GetPolicies returns. No policy, or any exception, gives false.
        /// </summary>
        private bool _isPrivacyEnabled()
        {
            try
            {
                if (!ObjectModule.TODO.TODO.EnableCamMicDetector)
                    return false;

                List<string> resPolicies = GetPolicies(new List<string>() { AVScanner.SubTypeScannerPolicy });
                if (resPolicies != null && resPolicies.Count > 0)
                {
                    AVScannerPolicyPacketCDLP privacyEnabled = new AVScannerPolicyPacketCDLP();
                    privacyEnabled.GetPacket(resPolicies[0]);
                    return privacyEnabled.privacy.Enabled;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"{_featureType} OnStart - Failed to get privacy policy, Error:{ex.Message}");
            }
            return false;
        }
    }
}
