/*
 * Turns each backup event's JSON into a reused response packet and acts on its sub-type under a
 * lock, so events are handled one at a time. Add-to-policy requests merge files and folders into
 * the stored backup policy and post a notice. Backup requests start a scan on a pool task.
 * Response packets update SecureNow state, the database queue and the last-backup registry value.
 * Any packet not returned early is then pushed to subscribed clients, and those not naming another
 * channel also go to the control center SecureNow channel. A latch flag carries SecureNow state
 * across events, while the refresh flag is cleared after each one.
 */
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using System.Threading.Tasks;
using System.Threading;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Backup;
using static Jalvivik.ObjectModule.Protocol;
using RemediationCommand = Jalvivik.ObjectModule.Net.RemediationCommand;
using Jalvivik.Features;
using Jalvivik.ObjectModule.Features;

namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// All work happens in OnNewEvent, and the fields below keep state between calls, so one
    /// instance serves a whole stream of backup events.
    /// </summary>
    public class BackupConsumer : EventConsumerBase
    {
        // Set() stores the Controller; the consumers use it as such.
        protected new Controller _object => (Controller)base._object;

        #region Fields
        bool _deliverToConsumers = true;
        /// <summary>
        /// A single packet instance is parsed anew for each event. Reset at the start of every call
        /// clears what the previous event left, which is why the whole handler runs under the lock.
        /// </summary>
        BackupResponsePacket backupResponsePacket = new BackupResponsePacket();
        /// <summary>
        /// Only a completed response sets this, and the finally block clears it, so a refresh
        /// happens for that event alone and never carries into the next one.
        /// </summary>
        bool _shouldRefreshSecureStatus = false;
        /// <summary>
        /// Latches true when a packet arrives on the backup SecureNow channel and stays true across
        /// later events. It is cleared, and SecureNowEvent is set, only by a completed response
        /// without OtherChannelID.
        /// </summary>
        Boolean _secureNowWaiting = false;

        #endregion


        #region Ctor
        public BackupConsumer()
            : base()
        {

        }
        #endregion

        #region Overrides
        public override void OnNewEvent(EventItem eventItem)
        {
            BaseFeature feature;
            try
            {
                // Locking the instance keeps two events from parsing into the shared packet at
                // once.
                lock (this)
                {
                    backupResponsePacket.Reset();
                    backupResponsePacket.GetPacket(eventItem._data);
                    if (!backupResponsePacket.IsTypeOf(Protocol.Backup.Type))
                    {
                        Logger.Instance.Error("Invalid packet type : " + backupResponsePacket.type);
                        return;
                    }

                    // A saved packet holds only the path of a packet stored on disk. The stored
                    // packet is loaded, decrypted when ReservedContentEncrypted is true, and
                    // parsed over the current one. Replacing eventItem._data means ScanNow and the
                    // error log see the full JSON rather than the stub. If Load returns null, the
                    // stub is handled as is.
                    if (backupResponsePacket.IsSavedPacket)
                    {
                        Logger.Instance.Trace("BackupConsumer - This is saved packet:" + backupResponsePacket.GetValue(Protocol.ReservedSavedPacketFilePath));
                        GenericPacket packet = GenericPacket.Load(backupResponsePacket.GetValue(Protocol.ReservedSavedPacketFilePath), backupResponsePacket.GetBooleanValue(Protocol.ReservedContentEncrypted, false), true);
                        if (packet != null)
                        {
                            eventItem._data = packet.ToJson();
                            backupResponsePacket.GetPacket(eventItem._data);
                        }
                    }

                    // Packets naming another channel skip the SecureNow bookkeeping, the auto-test
                    // record and the extra push to the control center SecureNow channel below.
                    bool isOtherChannelID = !string.IsNullOrEmpty(backupResponsePacket.OtherChannelID);

                    // This is checked only while not already waiting, so a later packet on a
                    // different channel cannot drop the latch; only a completed response clears
                    // it.
                    if (!_secureNowWaiting)
                    {
                        _secureNowWaiting = backupResponsePacket.channelid == Protocol.Backup.SecureNowChannelID;

                        if (_secureNowWaiting)
                        {
                            Logger.Instance.Warn("BackupConsumer - This is a SecureNow session.");
                        }
                    }

                    // Merges shell-selected items into the backup policy and returns early, so
                    // these requests are never pushed to clients and never refresh secure status.
                    if (backupResponsePacket.IsSubTypeOf(Protocol.Backup.BackupAddToPolicyRequest))
                    {
                        List<string> folders = NewtonsoftHelper.DeserializeObject<List<string>>(backupResponsePacket.GetValue("Folders"));
                        List<string> files = NewtonsoftHelper.DeserializeObject<List<string>>(backupResponsePacket.GetValue("Files"));

                        Jalvivik.ObjectModule.Features.BaseFeature backupFeature = null;
                        // An unset feature type defaults to the plain backup feature, and any
                        // other type picks the SA feature.
                        backupResponsePacket.ScanFeatureType = (backupResponsePacket.ScanFeatureType == FeatureType.UnknownFeature) ? FeatureType.BackupFeature : backupResponsePacket.ScanFeatureType;
                        if (backupResponsePacket.ScanFeatureType == FeatureType.BackupFeature)
                        {
                            backupFeature = (BackupFeature)_object._featureWcfService.GetFeature(typeof(BackupFeature));
                        }
                        else
                        {
                            backupFeature = (BackupSAFeature)_object._featureWcfService.GetFeature(typeof(BackupSAFeature));
                        }

                        // A null feature yields null policies, so the block below is skipped and
                        // no notice is sent.
                        List<string> policies = backupFeature?.GetPolicies(new List<string>() { Protocol.Backup.SubTypeBackupPolicy });

                        if (policies?.Count > 0)
                        {

                            var backupPolicy = BackupPolicyPacket.GetBackupProperties(policies);
                            if (backupPolicy != null)
                            {
                                var filesMerged = backupPolicy.MergeFiles(files, backupPolicy.Files);
                                var foldersMerged = backupPolicy.MergeFolders(folders, backupPolicy.Folders);
                                // Starts true so that when nothing new was merged, the user still
                                // gets the "already in policy" notice. It becomes false or null
                                // only if SetPolicies runs and fails or the feature is null. For
                                // example, with files unchanged and one new folder, SetPolicies
                                // runs and, when it returns true, the "added" string is shown.
                                bool? updated = true;

                                if (filesMerged || foldersMerged)
                                {
                                    updated = backupFeature?.SetPolicies(new List<string>() { BackupPolicyPacket.ToJson(backupPolicy) });
                                }

                                if (updated == true)
                                {
                                    var closeTaskManagerPacket = ObjectModule.GenericNotification.BuildControlCenterRequest(
                                        filesMerged | foldersMerged ?
                                        ResourceMgr.Instance.GetStringValue("JID_ShellItemsAddedToBackupPolicy", "") :
                                        ResourceMgr.Instance.GetStringValue("JID_ShellItemsAddedToBackupPolicyExists", ""), EventViewerIconType.Ok);
                                    // The notice is written once to the high-priority control
                                    // center queue under a fresh GUID, so each notice gets its own
                                    // name.
                                    closeTaskManagerPacket.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName,
                                        Protocol.SMQueues.ControlCenterHighQueueSizeBytes
                                        , Guid.NewGuid().ToString());
                                }
                            }
                        }
                        return;
                    }
                    else if (backupResponsePacket.IsSubTypeOf(Protocol.Backup.SubTypeBackupRequest))
                    {
                        Logger.Instance.Trace("BackupConsumer - Request for backup: " + eventItem._data);
                        feature = null;
                        backupResponsePacket.ScanFeatureType = (backupResponsePacket.ScanFeatureType == FeatureType.UnknownFeature) ? FeatureType.BackupFeature : backupResponsePacket.ScanFeatureType;
                        if (backupResponsePacket.ScanFeatureType == FeatureType.BackupFeature)
                        {
                            feature = (BackupFeature)_object._featureWcfService.GetFeature(typeof(BackupFeature));
                        }
                        else
                        {
                            feature = (BackupSAFeature)_object._featureWcfService.GetFeature(typeof(BackupSAFeature));
                        }
                        // The scan runs on a pool task, so the lock is released right away instead
                        // of being held for the whole scan. The lambda captures the local feature
                        // and the event, and exceptions thrown inside it do not reach the catch
                        // below.
                        Task.Factory.StartNew(() =>
                        {
                            feature?.ScanNow(eventItem._channelid, eventItem._data);
                        });
                        return;
                    }
                    else if(backupResponsePacket.IsSubTypeOf(Protocol.Backup.SubTypeBackupResponse))
                    {
                        if (backupResponsePacket.Status == Protocol.Status.Completed)
                        {
                            BaseFeature backupFeature = null;
                            string lastTimeRegKeyName = "";
                            // Unlike the request branches, an UnknownFeature type is not defaulted
                            // here, so it selects the SA feature.
                            if (backupResponsePacket.ScanFeatureType == FeatureType.BackupFeature)
                            {
                                backupFeature = (BackupFeature)_object._featureWcfService.GetFeature(typeof(BackupFeature));
                                lastTimeRegKeyName = ((BackupBase)backupFeature).LastBackTimeRegKeyName;
                            }
                            else
                            {
                                backupFeature = (BackupSAFeature)_object._featureWcfService.GetFeature(typeof(BackupSAFeature));
                                lastTimeRegKeyName = ((BackupBase)backupFeature).LastBackTimeRegKeyName;
                            }

                            // Clearing happens before the SecureNowEvent signal further down, so
                            // whatever waits on that event sees the properties already reset.
                            if (!isOtherChannelID)
                                backupFeature?.SecureNowProperties?.Clear();
                            _object._databaseQueue.Push(backupResponsePacket);
                            if (backupResponsePacket.ResultSucceeded)
                            {
                                // Only a successful result moves the last-backup time, which is
                                // stored as the current local time in ticks under the feature's
                                // own key name.
                                RegHelper.SetLongValue(GlobalVar.BackupRootKey, lastTimeRegKeyName, DateTime.Now.ToLocalTime().Ticks);
                            }

                            // The database push and registry write come before this point, so
                            // whoever wakes on SecureNowEvent sees them done. The latch is cleared
                            // first so the next SecureNow packet can set it again.
                            if (!isOtherChannelID && _secureNowWaiting)
                            {
                                _secureNowWaiting = false;
                                Thread.Sleep(200);
                                backupFeature?.SecureNowEvent.Set();
                            }

                            _shouldRefreshSecureStatus = true;

                            if ((!isOtherChannelID) && AutoTestsMgr.Enabled)
                            {
                                AutoTestsMgr.RecrodScanResult(FeatureType.BackupFeature, NewtonsoftHelper.SerializesObject(backupResponsePacket));
                            }
                        }
                        else if (backupResponsePacket.Status == Protocol.Status.Running)
                        {
                            Jalvivik.ObjectModule.Features.BaseFeature backupFeature = null;
                            if (backupResponsePacket.ScanFeatureType == FeatureType.BackupFeature)
                            {
                                backupFeature = (BackupFeature)_object._featureWcfService.GetFeature(typeof(BackupFeature));
                            }
                            else
                            {
                                backupFeature = (BackupSAFeature)_object._featureWcfService.GetFeature(typeof(BackupSAFeature));
                            }

                            if (!isOtherChannelID)
                            {
                                // Marks the packet's channel as running on every progress packet
                                // from this consumer's own channel.
                                backupFeature.SecureNowProperties.SetRunning(backupResponsePacket.channelid, true);
                                // The message is set only while empty, so the first running packet
                                // picks the on-demand or scheduled text, and later packets keep it
                                // until Clear runs on completion.
                                if (string.IsNullOrEmpty(backupFeature.SecureNowProperties.Msg))
                                {
                                    if (backupResponsePacket.BackupType == BackupType.ON_DEMAND)
                                    {
                                        backupFeature.SecureNowProperties.Msg =
                                            ResourceMgr.Instance.GetStringValue("JID_BackupIsRunningNow", "");
                                    }
                                    else
                                    {
                                        backupFeature.SecureNowProperties.Msg =
                                            ResourceMgr.Instance.GetStringValue("JID_ScheduledBackupIsRunningNow", "");
                                    }
                                }

                                if (!string.IsNullOrEmpty(backupResponsePacket.Progress))
                                {
                                    try
                                    {
                                        // A value that is not a whole number, such as "45%",
                                        // throws and is ignored, leaving the last good progress in
                                        // place; "45" sets 45.
                                        backupFeature.SecureNowProperties.Progress = Convert.ToInt32(backupResponsePacket.Progress);
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                    }                    

                    // For client delivery, the feature type is copied from the scan type and the
                    // MakeProtection remediation is attached; the title is always built for the
                    // backup feature type.
                    if (_deliverToConsumers)
                    {
                        backupResponsePacket.FeatureType = backupResponsePacket.ScanFeatureType;
                        backupResponsePacket.RemediationCommand = RemediationCommand.MakeProtection;
                        backupResponsePacket.RemediationTitle = RemediationUtils.GetRemediationTitle(RemediationCommand.MakeProtection, FeatureType.BackupFeature);

                        // The first copy goes out on the packet's own channel, and only if a
                        // client with the security token subscribes to it.
                        if (_object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, backupResponsePacket.channelid))
                        {
                            _object._clientCallbacksWcfService.Push(backupResponsePacket.ToJson(), backupResponsePacket.Priority);
                        }

                        if (!isOtherChannelID)
                        {
                            // A second copy goes to the control center SecureNow channel when a
                            // client listens there and the packet was not already on it. Channelid
                            // is rewritten only after the first push, so that copy kept the
                            // original channel. The rewritten id stays in the shared packet until
                            // the next Reset.
                            if (backupResponsePacket.channelid != Protocol.ControlCenter.SecureNowChannelID
                            && _object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, Protocol.ControlCenter.SecureNowChannelID))
                            {
                                backupResponsePacket.channelid = Protocol.ControlCenter.SecureNowChannelID;
                                _object._clientCallbacksWcfService.Push(backupResponsePacket.ToJson(), backupResponsePacket.Priority);
                            }
                        }
                    }

                    // Reached only after a completed response, including one from another channel;
                    // the feature is looked up again by scan type.
                    if (_shouldRefreshSecureStatus)
                    {
                        Jalvivik.ObjectModule.Features.BaseFeature backupFeature = null;
                        if (backupResponsePacket.ScanFeatureType == FeatureType.BackupFeature)
                        {
                            backupFeature = (BackupFeature)_object._featureWcfService.GetFeature(typeof(BackupFeature));
                        }
                        else
                        {
                            backupFeature = (BackupSAFeature)_object._featureWcfService.GetFeature(typeof(BackupSAFeature));
                        }

                        backupFeature?._onSecureStatusChange("BackupConsumer", false, true, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in parsing or handling is logged with the raw event data, or "Empty"
                // when it is null, and the event is dropped.
                Logger.Instance.Error(string.Format("BackupConsumer Error - {0}, data:{1}", ex.Message, eventItem._data ?? "Empty"));
            }
            finally
            {
                // This runs on every exit path, including the early returns, so the refresh flag
                // never leaks into the next event.
                _shouldRefreshSecureStatus = false;
            }
        }

        #endregion
    }
}
