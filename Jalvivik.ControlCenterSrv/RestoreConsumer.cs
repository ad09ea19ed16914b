/*
 * Parses each restore event into a reused response packet under a lock and acts only on the
 * response sub-type. Completed responses go to the database queue, clear the SecureNow properties,
 * record the last-restore time on success and, for a latched SecureNow session, signal
 * SecureNowEvent. Running responses update the SecureNow message, running flag and progress. Every
 * packet of the restore type is then offered to subscribed clients, and those not naming another
 * channel also go to the control center SecureNow channel. A restore shared folder type selects
 * RestoreFeature, and every other type selects RestoreSAFeature.
 */
using System;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using System.Threading;
using static Jalvivik.ObjectModule.Protocol;
using RemediationCommand = Jalvivik.ObjectModule.Net.RemediationCommand;
using System.ServiceProcess;
using System.Management;
using System.Windows.Forms;
using Jalvivik.Features;

namespace Jalvivik.ControlCenterSrv
{
    public class RestoreConsumer : EventConsumerBase
    {
        // Set() stores the Controller; the consumers use it as such.
        protected new Controller _object => (Controller)base._object;

        #region Fields
        bool _deliverToConsumers = true;
        /// <summary>
        /// The shared packet is reused for each event. Reset at the start clears the previous
        /// event's fields, which is why the handler runs under the lock.
        /// </summary>
        RestoreResponsePacket restoreResponsePacket = new RestoreResponsePacket();
        /// <summary>
        /// Only a completed response sets this, and the finally block clears it, so each refresh
        /// belongs to exactly one event.
        /// </summary>
        bool _shouldRefreshSecureStatus = false;
        /// <summary>
        /// Latches when a packet arrives on the restore SecureNow channel. Only a completed
        /// response from this consumer's own channel clears it and sets SecureNowEvent.
        /// </summary>
        Boolean _secureNowWaiting = false;

        #endregion

        #region Ctor
        public RestoreConsumer()
            : base()
        {

        }
        #endregion

        #region Overrides
        public override void OnNewEvent(EventItem eventItem)
        {
            try
            {
                // Serializes events, since all of them parse into the same packet.
                lock (this)
                {
                    restoreResponsePacket.Reset();
                    restoreResponsePacket.GetPacket(eventItem._data);
                    // Wrong-type packets are logged and dropped before any state changes, and the
                    // finally block still clears the refresh flag.
                    if (!restoreResponsePacket.IsTypeOf(Protocol.Restore.Type))
                    {
                        Logger.Instance.Error("Invalid packet type : " + restoreResponsePacket.type);
                        return;
                    }

                    // A packet that names another channel leaves the SecureNow state, the
                    // auto-test record and the extra SecureNow push untouched.
                    bool isOtherChannelID = !string.IsNullOrEmpty(restoreResponsePacket.OtherChannelID);

                    if (!_secureNowWaiting)
                    {
                        _secureNowWaiting = restoreResponsePacket.channelid == Protocol.Restore.SecureNowChannelID;

                        if (_secureNowWaiting)
                        {
                            Logger.Instance.Warn("RestoreConsumer - This is a SecureNow session.");
                        }
                    }


                        // Other sub-types skip straight to delivery, so they still reach
                        // subscribed clients.
                        if (restoreResponsePacket.IsSubTypeOf(Protocol.Restore.SubTypeRestoreResponse))
                        {
                            if (restoreResponsePacket.Status == Protocol.Status.Completed)
                            {
                                Jalvivik.ObjectModule.Features.BaseFeature restoreFeature = null;
                                string lastTimeRegKeyName = "";
                                if (restoreResponsePacket.ScanFeatureType == FeatureType.RestoreSharedFolder)
                                {
                                    restoreFeature = (RestoreFeature)_object._featureWcfService.GetFeature(typeof(RestoreFeature));
                                    lastTimeRegKeyName = ((RestoreBase)restoreFeature).LastRestoreTimeRegKeyName;
                                }
                                else
                                {
                                    restoreFeature = (RestoreSAFeature)_object._featureWcfService.GetFeature(typeof(RestoreSAFeature));
                                    lastTimeRegKeyName = ((RestoreBase)restoreFeature).LastRestoreTimeRegKeyName;
                                }
                                // Every completed response is pushed to the database queue,
                                // whether or not it names another channel.
                                _object._databaseQueue.Push(restoreResponsePacket);

                                if (!isOtherChannelID)
                                    restoreFeature?.SecureNowProperties?.Clear();

                                if (restoreResponsePacket.ResultSucceeded)
                                {
                                    // Only a successful result updates the last-restore time,
                                    // stored as current local-time ticks under the feature's key
                                    // name.
                                    RegHelper.SetLongValue(GlobalVar.RestoreRootKey, lastTimeRegKeyName, DateTime.Now.ToLocalTime().Ticks);
                                }

                                // The 200 ms pause follows the database push, the clear and the
                                // registry write, so a thread woken by SecureNowEvent finds them
                                // done. The latch is cleared first so a new session can set it.
                                if (!isOtherChannelID && _secureNowWaiting)
                                {
                                    _secureNowWaiting = false;
                                    Thread.Sleep(200);
                                    restoreFeature?.SecureNowEvent.Set();
                                }

                                _shouldRefreshSecureStatus = true;

                                if ((!isOtherChannelID) && AutoTestsMgr.Enabled)
                                {
                                    AutoTestsMgr.RecrodScanResult(FeatureType.RestoreSharedFolder, NewtonsoftHelper.SerializesObject(restoreResponsePacket));
                                }
                            }
                            else if (restoreResponsePacket.Status == Protocol.Status.Running)
                            {
                                Jalvivik.ObjectModule.Features.BaseFeature restoreFeature = null;
                                if (restoreResponsePacket.ScanFeatureType == FeatureType.RestoreSharedFolder)
                                {
                                    restoreFeature = (RestoreFeature)_object._featureWcfService.GetFeature(typeof(RestoreFeature));
                                }
                                else
                                {
                                    restoreFeature = (RestoreSAFeature)_object._featureWcfService.GetFeature(typeof(RestoreSAFeature));
                                }

                                if (!isOtherChannelID)
                                {
                                    // The message is set only while empty, so it keeps the text
                                    // from the first running packet until Clear runs on
                                    // completion.
                                    if (string.IsNullOrEmpty(restoreFeature.SecureNowProperties.Msg))
                                    {
                                        restoreFeature.SecureNowProperties.Msg = ResourceMgr.Instance.GetStringValue("JID_RestoreIsRunningNow", "");
                                    }

                                    if (restoreFeature != null)
                                    {
                                        restoreFeature.SecureNowProperties?.SetRunning(restoreResponsePacket.channelid, true);
                                    }

                                    if (!string.IsNullOrEmpty(restoreResponsePacket.Progress))
                                    {
                                        try
                                        {
                                            // Non-numeric progress such as "30%" throws and is
                                            // swallowed, keeping the previous value; "30" stores
                                            // 30.
                                            restoreFeature.SecureNowProperties.Progress = Convert.ToInt32(restoreResponsePacket.Progress);
                                        }
                                        catch (Exception) { }
                                    }
                                }
                            }
                        }

                    // Delivery attaches the MakeProtection remediation and a title built for the
                    // restore shared folder type, whatever the scan type.
                    if (_deliverToConsumers)
                    {
                        restoreResponsePacket.FeatureType = restoreResponsePacket.ScanFeatureType;
                        restoreResponsePacket.RemediationCommand = RemediationCommand.MakeProtection;
                        restoreResponsePacket.RemediationTitle = RemediationUtils.GetRemediationTitle(RemediationCommand.MakeProtection, FeatureType.RestoreSharedFolder);

                        if (_object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, restoreResponsePacket.channelid))
                        {
                            _object._clientCallbacksWcfService.Push(restoreResponsePacket.ToJson(), restoreResponsePacket.Priority);
                        }

                        if (!isOtherChannelID)
                        {
                            // After the first push on the original channel, the id is rewritten to
                            // the control center SecureNow channel for a second copy, and it stays
                            // rewritten in the shared packet until the next Reset.
                            if (restoreResponsePacket.channelid != Protocol.ControlCenter.SecureNowChannelID
                            && _object._clientCallbacksWcfService.IsSubscribed(GlobalVar.TD_SECURITY_TOKEN, Protocol.ControlCenter.SecureNowChannelID))
                            {
                                restoreResponsePacket.channelid = Protocol.ControlCenter.SecureNowChannelID;
                                _object._clientCallbacksWcfService.Push(restoreResponsePacket.ToJson(), restoreResponsePacket.Priority);
                            }
                        }
                    }

                    if (_shouldRefreshSecureStatus)
                    {
                        Jalvivik.ObjectModule.Features.BaseFeature feature = null;
                        if (restoreResponsePacket.ScanFeatureType == FeatureType.RestoreSharedFolder)
                        {
                            feature = (RestoreFeature)_object._featureWcfService.GetFeature(typeof(RestoreFeature));
                        }
                        else
                        {
                            feature = (RestoreSAFeature)_object._featureWcfService.GetFeature(typeof(RestoreSAFeature));
                        }
                        // Called only after a completed response, on the feature chosen by the
                        // same scan-type rule as above.
                        feature?._onSecureStatusChange("RestoreConsumer", false, false, false);
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures anywhere in the handler are logged with the raw data, or "Empty" if it
                // is null, and the event is dropped.
                Logger.Instance.Error(string.Format("RestoreConsumer Error - {0}, data:{1}", ex.Message, eventItem._data ?? "Empty"));
            }
            finally
            {
                // This runs on every exit, including the early return for a wrong type.
                _shouldRefreshSecureStatus = false;
            }
        }

        #endregion
    }
}
