/*
 * Reads and writes the antivirus scanner's policies as serialized packet strings, each tagged with
 * a subtype. GetPolicies collects one string per requested subtype from registry getters, the task
 * scheduler store, the display settings and the stored custom scan snapshot. SetPolicies parses
 * each incoming packet with one shared GenericPacket and dispatches on its subtype to registry
 * trees, saved scheduled tasks, a file, the exclusion call or the engine's settings. For several
 * settings it keeps a remembered "before" value and pushes a product event when a new packet
 * changes it. The "before" fields and _storedCustomScanTasks are shared state guarded by
 * lock(this), and engine settings are read and written under wsaGetSetSettingsLocker. After every
 * packet is applied, SetPolicies may stop snooze, then calls OnSettingsChange and reports a secure
 * status change.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.AppsMgr;
using static Jalvivik.ObjectModule.AVUtils;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.ConsoleDisplaySettings;
using Jalvivik.ObjectModule.Features;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.SMB.Policies;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.TODO;
using Jalvivik.ObjectModule.WSA;
using System;
using System.Collections.Generic;
using System.IO;
using Jalvivik.ObjectModule.Common;
using System.Linq;
using Jalvivik.Gateway.Events2;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Jalvivik.Features
{
    public partial class AntiVirusFeature : BaseFeature
    {
        /// <summary>
        /// A null request returns every subtype's policy except the custom scan snapshot. Otherwise
        /// only the named ones are returned. The output order follows these checks, not the
        /// request. For example, asking for [SubTypeExcludedFiles, SubTypeScannerPolicy] yields the
        /// scanner settings first and the files second. Unknown names are ignored, and a name
        /// listed twice is still added once, because each check only tests Contains.
        /// </summary>
        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            List<string> policies = new List<string>();

            if ((requestedPolicies == null) || (requestedPolicies.Contains(AVScanner.SubTypeScannerPolicy)))
                policies.Add(GetScannerSettings());

            if ((requestedPolicies == null) || (requestedPolicies.Contains(AVScanner.SubTypeExcludedExtensions)))
                policies.Add(GetExtensionTreeExclusions());

            if ((requestedPolicies == null) || (requestedPolicies.Contains(AVScanner.SubTypeExcludedFiles)))
                policies.Add(GetFilesTreeExclusions());

            if ((requestedPolicies == null) || (requestedPolicies.Contains(AVScanner.SubTypeExcludedDirectories)))
                policies.Add(GetDirectoryTreeExclusions());

            if ((requestedPolicies == null) || (requestedPolicies.Contains(AVScanner.SubTypeFullScanScheduledTask)))
                policies.Add(TaskSchedularSetting.GetTaskJsonByID(Schedular.AVSFullScanScheduledID));

            if ((requestedPolicies == null) || (requestedPolicies.Contains(AVScanner.SubTypeROIScheduledTask)))
                policies.Add(TaskSchedularSetting.GetTaskJsonByID(Schedular.AVROIReportScheduledID));

            if ((requestedPolicies == null) || (requestedPolicies.Contains(AVScanner.SubTypeExcludedCamMicDetector)))
                policies.Add(GetCamMicExclusions());

            if ((requestedPolicies == null) || (requestedPolicies.Contains(SubTypeDisplaySettingPolicy)))
                policies.Add(ConsoleDisplaySettings.Load());

            // The snapshot is left out of a null request and is returned only when it is named
            // explicitly.
            if (requestedPolicies != null && requestedPolicies.Contains(AVScanner.SubTypeCustomScanSnapshot))
            {
                // SetPolicies replaces the contents of _storedCustomScanTasks under the same lock,
                // so this read never sees a half-replaced snapshot.
                lock (this)
                {
                    policies.Add(_storedCustomScanTasks.ToJson());
                }
                
            }

            return policies;
        }

        /// <summary>
        /// Returns false for a null list, for an unknown subtype or for an exception reaching the
        /// outer catch. In those cases the packets already handled stay applied. res is only
        /// cleared by the registry writes and deletes, the scanner-settings branch and
        /// OnSettingsChange. Saves of scheduled tasks, display settings, imports and exclusions do
        /// not change it.
        /// </summary>
        public override bool SetPolicies(List<string> policies)
        {
            bool res = true;
            // Set only by the scanner-policy branch, and passed to _onSecureStatusChange after the
            // loop.
            bool isDetectActionChanged = false;
            try
            {
                if (policies == null)
                {
                    Logger.Instance.Error("Null AVC policies.");
                    return false;
                }

                // One packet object is reused for every policy. GetPacket loads each policy string
                // into it before its subtype is tested.
                var genericPacket = new GenericPacket();
                string tree = string.Empty;
                foreach (var policy in policies)
                {
                    genericPacket.GetPacket(policy);

                    // The ROI report task is parsed from the same policy string by its own
                    // scheduler object and saved under the TaskID found in the packet. No event is
                    // pushed for it.
                    if (genericPacket.subtype == AVScanner.SubTypeROIScheduledTask)
                    {
                        var schedular = new AVTaskSchedularSetting(AVScanner.ODType, AVScanner.SubTypeROIScheduledTask, AVScanner.AVPoliciesChannelID);
                        schedular.GetPacket(policy);
                        schedular.Save(schedular.TaskID);

                        genericPacket.Reset();
                        schedular.Reset();
                        continue;
                    }
                    if (genericPacket.subtype == SubTypeDisplaySettingPolicy)
                    {
                        ConsoleDisplaySettings.Save(policy);
                        continue;
                    }
                    // A snapshot replaces all custom scans: the current tasks are deleted, the new
                    // ones are saved, and the stored packet is overwritten, all under lock(this).
                    if (genericPacket.subtype == AVScanner.SubTypeCustomScanSnapshot)
                    {
                        lock (this)
                        {
                            // The tasks to delete come from the packet GetCustomScansPacket
                            // returns, not from _storedCustomScanTasks.
                            var currentTasks = new TaskSchedularCustomScanSettings<AVTaskSchedularSetting>(GetCustomScansPacket().ToJson());
                            if (currentTasks.CustomScansSnapshot != null)
                            {
                                foreach (var task in currentTasks.CustomScansSnapshot)
                                {
                                    task.Delete();
                                }
                            }

                            var schedulerRequestor = new AVTaskSchedularSetting();  
                            var newTasks = new TaskSchedularCustomScanSettings<AVTaskSchedularSetting>(policy);
                            foreach (var task in newTasks.CustomScansSnapshot)
                            {
                                var customScanTask = (TaskSchedularSetting)task;
                                customScanTask.Save(customScanTask.TaskID, false);
                            }

                            
                            // The clone keeps the old tasks after the stored packet is
                            // overwritten. It is used for the count comparison and for carrying
                            // running channel IDs over.
                            var previousStoredCustomScanTasks = _storedCustomScanTasks.Clone(); //to keep running channel ID of tasks that are running
                            _storedCustomScanTasks.GetPacket(newTasks.ToJson());

                            
                            
                            // Only the counts are compared. For example, 3 tasks before and 2
                            // after pushes UserDeletedCustomScanTask. Swapping one task for
                            // another keeps the count equal and pushes no event.
                            if (previousStoredCustomScanTasks.CustomScansSnapshot.Count > _storedCustomScanTasks.CustomScansSnapshot.Count)
                            {
                                EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserDeletedCustomScanTask.ToString());
                            }
                            else if (previousStoredCustomScanTasks.CustomScansSnapshot.Count < _storedCustomScanTasks.CustomScansSnapshot.Count)
                            {
                                EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserAddedCustomScanTask.ToString());
                            }

                            foreach (var task in _storedCustomScanTasks.CustomScansSnapshot)
                            {
                                // Tasks are matched by TaskID. A task new to the snapshot keeps
                                // whatever RunningChannelID the parsed packet gave it.
                                var matchingPreviousTask = previousStoredCustomScanTasks.CustomScansSnapshot.FirstOrDefault(x => x.TaskID == task.TaskID );
                                if (matchingPreviousTask != null)
                                {
                                    task.RunningChannelID = matchingPreviousTask.RunningChannelID;
                                }
                            }
                            
                            // The scheduler is signalled once, after every task has been deleted
                            // and saved.
                            schedulerRequestor.RequestSignal();
                            newTasks.CustomScansSnapshot.Clear();
                            newTasks.Reset();
                        }
                        continue;
                    }
                    // The full-scan task compares its enabled state before and after, to push an
                    // enable or disable event, and then saves the task.
                    if (genericPacket.subtype == AVScanner.SubTypeFullScanScheduledTask)
                    {
                        var schedular = new AVTaskSchedularSetting(AVScanner.ODType, AVScanner.SubTypeFullScanScheduledTask, AVScanner.AVPoliciesChannelID);
                        schedular.GetPacket(policy);

                        try
                        {
                            lock (this)
                            {
                                // On the first such packet, the baseline is read from the stored
                                // task through IsEnabled. Later packets compare against the value
                                // this block remembered last time.
                                if (_schedularEnabledBefore == null)
                                {
                                    _schedularEnabledBefore = TaskSchedularSetting.IsEnabled(schedular.TaskID);
                                }

                                string schedularEnabledAfter = schedular.Enabled;

                                // For example, Off before and On after pushes
                                // UserEnabledSchedular. Equal values, or any other pair, push
                                // nothing.
                                if ((_schedularEnabledBefore == Protection.Off) && (schedularEnabledAfter == Protection.On))
                                {
                                    EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserEnabledSchedular.ToString());
                                }

                                if ((_schedularEnabledBefore == Protection.On) && (schedularEnabledAfter == Protection.Off))
                                {
                                    EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserDisabledSchedular.ToString());
                                }

                                _schedularEnabledBefore = schedularEnabledAfter;
                            }
                        }
                        catch
                        {

                        }
                        // The save runs whether or not the event block above threw, because that
                        // catch swallows every exception.
                        schedular.Save(schedular.TaskID);
                        genericPacket.Reset();
                        schedular.Reset();
                        continue;
                    }

                    // Importing a cloud policy writes scanner values to the registry, rebuilds the
                    // directory exclusion tree and saves any imported scheduler. It pushes no
                    // event and leaves res unchanged.
                    if (genericPacket.subtype == Protocol.ControlCenter.SubTypeImportCloudPolicy)
                    {

                        Dictionary<string, int> rvalues, avpTask;
                        AVTaskSchedularSetting schedular;
                        // The packet's value is split into scanner DWORD values, directory
                        // exclusions with their masks, and a scheduler. Any of these may come back
                        // null.
                        SecurityPolicy.ImportAMSettings(genericPacket.GetValue(Protocol.ControlCenter.SubTypeValue, ""), out rvalues, out avpTask, out schedular);
                        // Each imported value is written as a DWORD under the scanner root key.
                        if (rvalues != null)
                            foreach (var r in rvalues)
                                RegHelper.SetDwordValue(GlobalVar.AntiVirusScannerRootKey, r.Key, r.Value);
                        // excluded files
                        foreach (var removeEx in RegHelper.GetKeyIntValues(GlobalVar.AntiVirusExcludedDirectoryTree))
                        {
                            // The stored DWORD is read as an AVExcludeMask, with 0 passed as the
                            // default.
                            var tp = (AVExcludeMask)RegHelper.GetDwordValue(GlobalVar.AntiVirusExcludedDirectoryTree, removeEx.Key, 0);
                            // don't delete items not in our list - might be external settings
                            if (!tp.HasFlag(AVExcludeMask.AtpInjectionExclusion))
                                RegHelper.DeleteRegistryValue(GlobalVar.AntiVirusExcludedDirectoryTree, removeEx.Key, true);
                        }
                        // add mask to prevent them from being deleted
                        if (avpTask != null)
                            foreach (var r in avpTask)
                                RegHelper.SetDwordValue(GlobalVar.AntiVirusExcludedDirectoryTree, r.Key, r.Value);

                        // Both dictionaries are cleared after their values have been written.
                        rvalues?.Clear();
                        avpTask?.Clear();

                        // A scheduler is saved only when the import produced one.
                        if (schedular != null)
                            schedular.Save(schedular.TaskID);
                        continue;
                    }

                    // The remaining subtypes map to a registry tree. The cam/mic subtype has no
                    // tree and leaves this empty.
                    tree = string.Empty; ;
                    if (genericPacket.subtype == AVScanner.SubTypeScannerPolicy)
                        tree = GlobalVar.AntiVirusScannerRootKey;
                    else if (genericPacket.subtype == AVScanner.SubTypeExcludedDirectories)
                        tree = GlobalVar.AntiVirusExcludedDirectoryTree;
                    else if (genericPacket.subtype == AVScanner.SubTypeExcludedExtensions)
                        tree = GlobalVar.AntiVirusExcludedExtensionTree;
                    else if (genericPacket.subtype == AVScanner.SubTypeExcludedFiles)
                        tree = GlobalVar.AntiVirusExcludedFilesTree;
                    else if (genericPacket.subtype != AVScanner.SubTypeExcludedCamMicDetector)
                    {
                        // Returning here skips the snooze check, OnSettingsChange and the status
                        // report, while policies earlier in the list stay applied.
                        Logger.Instance.Error("AntivirusFeature: Unknown packet's sub type:" + policy);
                        return false;
                    }
                    
                    // The event is pushed before the exclusions are written, so it is sent even if
                    // the write later fails.
                    if (tree == GlobalVar.AntiVirusExcludedDirectoryTree)
                    {
                        EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserChangedMalwareExclusions.ToString());
                    }
                    else if (genericPacket.subtype == AVScanner.SubTypeExcludedCamMicDetector)
                    {
                        EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserChangedPrivacyExclusions.ToString());
                    }

                    //work around for the file size and line lenght of the cam mic detection file to avoid reg size limitation
                    if (genericPacket.subtype == AVScanner.SubTypeExcludedCamMicDetector)
                    {
                        lock (this)
                        {
                            // The ExcludedApps value, or an empty string when absent, overwrites
                            // the whole file at AppsMgr.dbPath, so the list is not limited by
                            // registry value size.
                            File.WriteAllText(AppsMgr.dbPath, genericPacket.GetValue("ExcludedApps", ""));
                        }

                        genericPacket.Reset();
                        continue;
                    }

                    // excluded directories
                    if (genericPacket.subtype == AVScanner.SubTypeExcludedDirectories)
                    {
                        // Each remaining key is a path, and its value is converted to a
                        // WSAExcludeItemType through Convert.ToInt32. A value that cannot be
                        // converted throws, and the outer catch then makes the call return false.
                        var items = new List<CDLPExcludeItem>();
                        // The add-on flag (ExcludeFromScan, shell exclusions) is no path.
                        foreach (var itm in genericPacket.GetAllValues().Where(x => x.Key != AddOnPolicyPacketFlag))
                        {

                            items.Add(new CDLPExcludeItem
                            {
                                path = itm.Key,
                                itemType = (WSAExcludeItemType)Convert.ToInt32(itm.Value)
                            });
                        }
                        // The result of adding the exclusions is discarded, so a failure here does
                        // not change res. An add-on packet adds to the engine's list, as a report's
                        // exclusion does; the settings' list replaces it.
                        _addExcludedItems("'AVFeature-SetPolicies'", items, genericPacket.GetBooleanValue(AddOnPolicyPacketFlag, false), TimeSpan.FromMinutes(2), out var _);
                        continue;
                    }
                    // The packet's key/value pairs are the full new list for the files or
                    // extensions tree.
                    var allValues = genericPacket.GetAllValues();

                    // excluded files and extensions: the packet holds the whole visible list, so a
                    // visible value it no longer names is removed; hidden ones stay.
                    if (tree == GlobalVar.AntiVirusExcludedFilesTree || tree == GlobalVar.AntiVirusExcludedExtensionTree)
                    {
                        // For example, say the stored values are a.exe without the Invisible flag
                        // and b.exe with it, and the packet names only c.exe. Then a.exe is
                        // deleted, b.exe is kept, and c.exe is written.
                        foreach (var stored in RegHelper.GetKeyIntValues(tree))
                        {
                            if (!allValues.ContainsKey(stored.Key) && !((AVExcludeMask)Convert.ToInt32(stored.Value)).HasFlag(AVExcludeMask.Invisible))
                                res &= RegHelper.DeleteRegistryValue(tree, stored.Key);
                        }
                        // Every value in the packet is written, including those already stored.
                        // Any failed delete or write clears res.
                        res &= RegHelper.SetKeyIntValues(allValues, tree);
                        genericPacket.Reset();
                        continue;
                    }

                    // Scanner policy: the engine's current settings are fetched, five sections are
                    // replaced from the packet, and the result is written back. Along the way,
                    // events are pushed for each changed setting.
                    if (genericPacket.subtype == AVScanner.SubTypeScannerPolicy)
                    {
                        WSASettings newSettings = null;
                        try
                        {
                            // The locker is held from the fetch to the write, so another get/set
                            // under it cannot slip in between them.
                            lock (wsaGetSetSettingsLocker)
                            {
                                // A null result throws into the catch below, which clears res and
                                // logs "NULL" for the settings.
                                newSettings = _getWSASettings($"{_featureType}.SetPolicies()", wsaSettingsTimeSpan);
                                if (newSettings == null)
                                    throw new Exception("_getWSASettings returned null");

                                // This stays empty unless the packet is parsed. The cache update
                                // below is skipped while it is empty.
                                string realTimeScanEnabled = "";

                                lock (this)
                                {
                                    // Each "before" value is read from the engine only while it is
                                    // still null. After the first packet it comes from the last
                                    // applied packet instead.
                                    if (_onAccessEnabledBefore == null)
                                    {
                                        _onAccessEnabledBefore = Convert.ToBoolean(newSettings.scanSettings[AVScannerPolicyPacketCDLP.EnbleRealTimeStr]) ? Protection.On : Protection.Off;
                                    }
                                    if (_detectionActionBefore == null)
                                    {
                                        _detectionActionBefore = (ScanDetectionAction)(Convert.ToInt32(newSettings.scanSettings[AVScannerPolicyPacketCDLP.DetectionActionStr]));
                                    }
                                    if (_sliderValBefore == null)
                                    {
                                        _sliderValBefore = (SettingsSliderMode)(Convert.ToInt32(newSettings.uiSettings[AVScannerPolicyPacketCDLP.SettingsSliderModeStr]));
                                    }
                                    if (_heuristicsEnabledBefore == null)
                                    {
                                        // The heuristics value is read in its own try, so a
                                        // missing or unconvertible entry leaves it null. The
                                        // heuristics events are then skipped for this packet.
                                        try
                                        {
                                            _heuristicsEnabledBefore = Convert.ToBoolean(newSettings.heuristics[AVScannerPolicyPacketCDLP.HeuristicsStr]);
                                        }
                                        catch
                                        {
                                        }
                                    }


                                    // The same policy string is parsed again as a scanner packet,
                                    // to reach its typed sections.
                                    var genericPacketCDLP = new AVScannerPolicyPacketCDLP();
                                    genericPacketCDLP.GetPacket(policy);

                                    // Only these five sections are replaced. Any other members of
                                    // the fetched settings object are sent back as they were
                                    // fetched.
                                    newSettings.scanSettings = genericPacketCDLP.WSASettings.scanSettings;
                                    newSettings.shields = genericPacketCDLP.WSASettings.shields;
                                    newSettings.heuristics = genericPacketCDLP.WSASettings.heuristics;
                                    newSettings.uiSettings = genericPacketCDLP.WSASettings.uiSettings;
                                    newSettings.privacy = genericPacketCDLP.WSASettings.privacy;
                                    realTimeScanEnabled = (genericPacketCDLP.scanSettings.RealTimeShieldsEnabled) ? Protection.On : Protection.Off;
                                    // The removable-drive setting is mirrored to the registry
                                    // before _setWSASettings runs, so it is written even if the
                                    // set fails.
                                    RegHelper.SetDwordValue(GlobalVar.AntiVirusScannerRootKey, GlobalVar.ProtectUSBRegVal, newSettings.scanSettings[AVScannerPolicyPacketCDLP.EnableRemovableDriveScanStr]);

                                    // Turning real-time scanning on clears the protection-disabled
                                    // state in ProtectionStatusAlerter and pushes
                                    // UserEnabledAutoScan. The reverse transition below does the
                                    // opposite.
                                    if (_onAccessEnabledBefore == Protection.Off && realTimeScanEnabled == Protection.On)
                                    {
                                        ProtectionStatusAlerter.SetProtectionEnabled(_featureType);
                                        EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserEnabledAutoScan.ToString());
                                    }

                                    if (_onAccessEnabledBefore == Protection.On && realTimeScanEnabled == Protection.Off)
                                    {
                                        ProtectionStatusAlerter.SetProtectionDisabled(_featureType);
                                        EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserDisabledAutoScan.ToString());
                                    }

                                    // The event name has two underscores, and each ReplaceFirst
                                    // fills the first one left. For example, with before X and new
                                    // Y, and no underscore in X, this yields
                                    // UserChangedDetectionActionFromXToY.
                                    if (_detectionActionBefore != null && _detectionActionBefore != genericPacketCDLP.scanSettings.DetectAction)
                                    {
                                        isDetectActionChanged = true;
                                        var eventString = SecurityEvent.UserChangedDetectionActionFrom_To_.ToString();
                                        eventString = CommonHelper.ReplaceFirst(eventString, "_", _detectionActionBefore.ToString());
                                        eventString = CommonHelper.ReplaceFirst(eventString, "_", genericPacketCDLP.scanSettings.DetectAction.ToString());
                                        EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, eventString);
                                    }

                                    // The slider event is built the same way as the
                                    // detection-action one, from the before and new slider modes.
                                    var scanSliderVal = genericPacketCDLP.SettingsSliderMode;
                                    if (_sliderValBefore != null && _sliderValBefore != scanSliderVal)
                                    {
                                        var eventString = SecurityEvent.UserChangedSettingsSliderFrom_To_.ToString();
                                        eventString = CommonHelper.ReplaceFirst(eventString, "_", _sliderValBefore.ToString());
                                        eventString = CommonHelper.ReplaceFirst(eventString, "_", scanSliderVal.ToString());
                                        EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, eventString);
                                    }

                                    // Both heuristics events need a known baseline, so no event is
                                    // pushed while the baseline is null.
                                    if (_heuristicsEnabledBefore != null && _heuristicsEnabledBefore == false && genericPacketCDLP.heuristics.Enabled == true)
                                    {
                                        EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserEnabledHeuristicsScan.ToString());
                                    }

                                    if (_heuristicsEnabledBefore != null && _heuristicsEnabledBefore == true && genericPacketCDLP.heuristics.Enabled == false)
                                    {
                                        EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserDisabledHeuristicsScan.ToString());
                                    }

                                    // Unlike the other baselines, the privacy baseline is not read
                                    // from the engine here. While it is null, no privacy event is
                                    // pushed and only its value is recorded below.
                                    if (TODO.EnableCamMicDetector)
                                    {
                                        if (_privacyEnabledBefore != null && _privacyEnabledBefore == false && genericPacketCDLP.privacy.Enabled == true)
                                        {
                                            EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserEnabledPrivacyProtection.ToString());
                                        }

                                        if (_privacyEnabledBefore != null && _privacyEnabledBefore == true && genericPacketCDLP.privacy.Enabled == false)
                                        {
                                            EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.UserDisabledPrivacyProtection.ToString());
                                        }
                                    }

                                    // The baselines move to the packet's values before
                                    // _setWSASettings returns, so a failed set still becomes the
                                    // baseline for the next comparison.
                                    _onAccessEnabledBefore = realTimeScanEnabled;
                                    _detectionActionBefore = genericPacketCDLP.scanSettings.DetectAction;
                                    _sliderValBefore = genericPacketCDLP.SettingsSliderMode;
                                    _heuristicsEnabledBefore = genericPacketCDLP.heuristics.Enabled;
                                    _privacyEnabledBefore = genericPacketCDLP.privacy.Enabled;
                                }

                                // The merged settings are written while wsaGetSetSettingsLocker is
                                // still held.
                                res &= _setWSASettings($"{_featureType}.SetPolicies()", newSettings, wsaSettingsTimeSpan);

                                if (res)
                                {
                                    // The cached real-time state changes only after a successful
                                    // write, and only under _realTimeLocker.
                                    if (!string.IsNullOrEmpty(realTimeScanEnabled))
                                    {
                                        lock (_realTimeLocker)
                                        {
                                            _realTimeScanEnabled = string.Copy(realTimeScanEnabled);
                                        }
                                    }
                                }
                                    
                                else
                                    Logger.Instance.Error($"{_featureType}.SetPolicies() - _setWSASettings failed");

                            }

                        }
                        catch (Exception e)
                        {
                            // An exception here is logged together with the settings and the loop
                            // goes on. Note that res is cleared in this case.
                            res = false;
                            // The log line includes the settings serialized by NewtonsoftHelper,
                            // or "NULL" when the fetch gave nothing.
                            Logger.Instance.Error($"{_featureType}.SetPolicies() - WSA Get/Set policies error:{e.Message}, settings:{(newSettings == null ? "NULL" : NewtonsoftHelper.SerializesObject(newSettings))}", true);
                        }

                        genericPacket.Reset();
                        continue;
                    }

                    genericPacket.Reset();
                }
                // This check runs once, after every policy has been applied, so it sees the final
                // protection state. The snooze thread's own real-time off is no user's.
                if (GetProtectionStatus() == Protection.Off && System.Threading.Thread.CurrentThread != _snoozeThread)
                {
                    StopSnooze(5);
                }
                // Runs once, after all packets. A false result clears res even when every policy
                // applied.
                res &= OnSettingsChange();
                // Receives isDetectActionChanged, which is true only if some scanner packet in
                // this call changed the detection action.
                _onSecureStatusChange(this.ToString(), false, isDetectActionChanged, true);
                return res;
            }
            catch (Exception e)
            {
                // Changes made before the exception stay in place. The after-loop steps are
                // skipped, and the call returns false.
                Logger.Instance.Error("Error SetPolicies - " + e.Message);
            }
            return false;
        }
    }
}
