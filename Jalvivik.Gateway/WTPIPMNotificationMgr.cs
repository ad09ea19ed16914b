/*
 * Turns in-product message (IPM) JSON into a notification-center entry for "ui" items and into a
 * modal dialog or tray popup for "modal"/"tray" items. When no user session is active, the chosen
 * dialog item is written to a file instead, and LoadAndShowStoredIPMs later reads and deletes such
 * files and passes them back to Show as cached items. Each item handled is reported through
 * WSABridgeAPIs as Received or Failed. Named events coordinate with whatever process displays the
 * dialog: the shutdown event is signalled to close one already on screen and polled to see a new
 * one come up. _lock serialises all of this, including those waits.
 */
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Messages.Types;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Jalvivik.ObjectModule.WSAIPMs;
using Jalvivik.ObjectModule.CloudEvents;
using Jalvivik.Common;
using static Jalvivik.Common.Marshaling;
using Jalvivik.Gateway.Entitlement;

namespace Jalvivik.Gateway
{
    public static class WTPIPMNotificationMgr
    {
        /// <summary>
        /// Held for the whole of Show and around reading and deleting stored files, so only one IPM
        /// is processed at a time.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Named-event names built from the WTP feature, handed to the message that is pushed so
        /// the displaying side can enforce a single instance and listen for shutdown.
        /// </summary>
        private static string _trayModalSingleInstanceEvent = CommonHelper.GetMessengerSingleInstanceEventName(FeatureType.WTP + "_SHOW_TRAYMODAL_IPM");
        private static string _trayModelShutDownEvent = CommonHelper.GetMessengerSingleInstanceEventName(FeatureType.WTP + "_SHUTDOWN_TRAY_MODAL_IPM");

        /// <summary>
        /// Treats uint.MaxValue from the session lookup as "no active session"; any other id allows
        /// display.
        /// </summary>
        static bool _canShow()
        {
            uint sessionID = Common.EnumerateRDUsers.GetActiveSessionID2("localhost", true);
            if (sessionID == uint.MaxValue)
            {
                Common.Logger.Instance.Warn("WTPIPMNotificationMgr _canShow - No Active session is available, cannot show notification.");
                return false;
            }
            Common.Logger.Instance.Trace("WTPIPMNotificationMgr _canShow - Yes");
            return true;
        }

        /// <summary>
        /// Loads and shows stored Tray/Modal IPMs if any exists
        /// </summary>
        public static int LoadAndShowStoredIPMs(string by)
        {
            // Counts stored files found and passed to Show, not IPMs actually shown; e.g. two
            // existing files give 2 even if Show then stores one again.
            int loadAndShowStoredIPMsAttempts = 0;
            try
            {
                Common.Logger.Instance.Warn("WTPIPMNotificationMgr LoadAndShowStoredIPMs - invoked by:" + by + ".");

                if (_canShow())
                {
                    List<string> files = new List<string>();
                    files.Add(Path.Combine(Common.Directories.GetAntiVirusDataBaseFolder(), "WTPIPM_ShowModalIPM.json"));
                    files.Add(Path.Combine(Common.Directories.GetAntiVirusDataBaseFolder(), "WTPIPM_ShowTrayIPM.json"));
                    // This is the path Show writes to when it cannot display; the other two names
                    // are only read and deleted here.
                    files.Add(Path.Combine(Common.Directories.GetAntiVirusDataBaseFolder(), "WTPIPM_" + Common.GlobalVar.ShowSingleInstanceTrayModalIPM + ".json"));

                    string json = "";
                    DateTime creationTime;
                    foreach (string file in files)
                    {
                        if (File.Exists(file))
                        {
                            lock (_lock)
                            {
                                json = File.ReadAllText(file);
                                // The file's creation time becomes the arrival time passed to
                                // Show, so the message carries the time it was stored rather than
                                // the time of replay.
                                creationTime = File.GetCreationTime(file);
                                Common.Logger.Instance.Warn($"WTPIPMNotificationMgr LoadAndShowStoredIPMs - Showing stored notification file:{file}, json:{json}, creationTime:{creationTime}");
                                // Deleting before Show means a stored IPM is tried once; if Show
                                // fails or stores it again, only that new file remains.
                                File.Delete(file);
                            }
                            Show(json, true, creationTime);
                            loadAndShowStoredIPMsAttempts++;
                        }
                    }
                    if (loadAndShowStoredIPMsAttempts == 0)
                    {
                        Common.Logger.Instance.Warn("WTPIPMNotificationMgr LoadAndShowStoredIPMs - No stored Tray/Modal IPM notifications to show.");
                    }
                }
                else
                {
                    Common.Logger.Instance.Warn("WTPIPMNotificationMgr LoadAndShowStoredIPMs - Cannot show.");
                }
            }
            catch (Exception err)
            {
                Common.Logger.Instance.Error("WTPIPMNotificationMgr LoadAndShowStoredIPMs Error : " + err.Message);
            }
            return loadAndShowStoredIPMsAttempts;
        }

        /// <summary>
        /// Shows IPMs: "message_platform_name": "ui" goes to the message center, "modal"/"tray" is shown as a modal dialog or tray popup
        /// </summary>
        public static void Show(string json, bool fromCache = false, DateTime? forcedArrivalTime = null)
        {
            try
            {
                lock (_lock)
                {
                    DateTime arrivedTime = forcedArrivalTime ?? DateTime.Now;
                    if (string.IsNullOrEmpty(json) || !NewtonsoftHelper.IsJson(json))
                        throw new ArgumentNullException("json is null or empty");
                    List<Jalvivik.ObjectModule.WSAIPMs.WSAIPM> wsaIpms = NewtonsoftHelper.DeserializeObject<List<Jalvivik.ObjectModule.WSAIPMs.WSAIPM>>(json);
                    if (wsaIpms == null || wsaIpms.Count == 0)
                        throw new ArgumentNullException($"Json is invalid:{json}");
                    bool entRet = EntitlementMgr.GetDaysToExpiration(ProductType.SuiteProduct, EntitlementMgr.ProductToKeyFeature(ProductType.SuiteProduct), out int daysToExpiration, out bool alerted);
                    if (!entRet)
                    {
                        Common.Logger.Instance.Error($"WTPIPMNotificationMgr Show - entRet:{entRet}, alerted:{alerted} -> Setting dayToExpiration from {daysToExpiration} to int.MaxValue to ensure message is not configured as renew IPM");
                        // With no entitlement data, int.MaxValue keeps the value above any renewal
                        // threshold, so a cached cloud renew message is dropped below and the
                        // builder receives a value far from expiry.
                        daysToExpiration = int.MaxValue;
                    }
                    else
                    {
                        Common.Logger.Instance.Trace($"WTPIPMNotificationMgr Show - days to expiration:{daysToExpiration}");
                    }
                    bool canShow = _canShow();
                    Common.Logger.Instance.Trace($"WTPIPMNotificationMgr Show - Request to show IPM:{json}, IsAnyUserLogged:{CommonHelper.IsAnyUserLogged()}, canShow:{canShow}, dayToExpiration:{daysToExpiration}");
                    var uiWsaIpms = wsaIpms.Where(x => x.message_platform_name == "ui").ToList();
                    // Earlier "ui" items in the list get no notification and no event; only the
                    // last one is built and reported.
                    if (uiWsaIpms != null && uiWsaIpms.Count > 0)
                    {
                        Common.Logger.Instance.Trace($"WTPIPMNotificationMgr Show - Found {uiWsaIpms.Count} UI IPMs to show immediately, will show only the last one");
                        var wsaIpm = uiWsaIpms.Last();
                        ReportLineNotificationCenter messageCenterNotification = NotificationBuilder.WTPIPMMessages.GetNotification(ProductType.SuiteProduct, FeatureType.WTP, wsaIpm, daysToExpiration);
                        if (messageCenterNotification != null)
                        {
                            string campaign_id = ReportLineNotificationCenter.GetIDFromNotificationID(messageCenterNotification.ID);
                            // Update success sends Received and failure sends Failed, both at the
                            // Tray location; a null notification sends nothing.
                            if (ObjectModule.NotificationCenter.NotificationCenter.Instance.Update(messageCenterNotification))
                            {
                                Common.Logger.Instance.Trace($"WTPIPMNotificationMgr Show - Sending WSA {WSAEventLocation.Tray} Event:{EventAction.Received}, Campaign_id:{campaign_id}");
                                WSABridgeAPIs.SendIPMInteractionEvent(campaign_id, WSAEventLocation.Tray.ToString(), CommonHelper.DateTimeToTimeT(arrivedTime), messageCenterNotification.Transactional, EventAction.Received.ToString(), true);
                            }
                            else
                            {
                                Common.Logger.Instance.Error($"WTPIPMNotificationMgr Show - Update failed, Sending WSA {WSAEventLocation.Tray} Event:{EventAction.Failed}, Campaign_id:{campaign_id}");
                                WSABridgeAPIs.SendIPMInteractionEvent(campaign_id, WSAEventLocation.Tray.ToString(), CommonHelper.DateTimeToTimeT(arrivedTime), messageCenterNotification.Transactional, EventAction.Failed.ToString(), true);
                            }
                        }
                        // Pause between the notification-center update and any dialog handling
                        // that follows.
                        Thread.Sleep(500);
                    }

                    var trayModalWsaIpms = wsaIpms.Where(x => x.message_platform_name == "modal" || x.message_platform_name == "tray").ToList();
                    if (trayModalWsaIpms != null && trayModalWsaIpms.Count > 0)
                    {
                        Common.Logger.Instance.Trace($"WTPIPMNotificationMgr Show - Found {trayModalWsaIpms.Count} Modal/Tray IPMs to show, will show only the last one");
                        var wsaIpm = trayModalWsaIpms.Last();
                        // Replayed renew messages are dropped once expiry is no longer near; e.g.
                        // with a threshold of 30, 10 days left shows it and 45 days left returns
                        // here. Fresh messages skip this check.
                        if (fromCache && wsaIpm.isCloudRenewMessage && daysToExpiration >= LocalConfig.EntitlementDaysToExpirationMatchWtpConditionForRenewalIPM)
                        {
                            Common.Logger.Instance.Warn($"WTPIPMNotificationMgr Show - Cached IPM is a cloud renew message but daysToExpiration:{daysToExpiration} is greater than the configured threshold:{LocalConfig.EntitlementDaysToExpirationMatchWtpConditionForRenewalIPM}, will ignroe this Tray/Modal IPM.");
                            return;
                        }
                        // Earlier tray/modal items are never displayed but are still reported as
                        // Received; e.g. three items send two events here and the third is shown.
                        if (trayModalWsaIpms.Count > 1)
                        {
                            foreach (var wsaIpm_ in trayModalWsaIpms.Take(trayModalWsaIpms.Count - 1))
                            {
                                string wsaLocation = wsaIpm_.message_platform_name == "tray" ? WSAEventLocation.Tray.ToString() : WSAEventLocation.Modal.ToString();
                                Common.Logger.Instance.Trace($"WTPIPMNotificationMgr Show - Skipped IPMs, Sending 'Received' WSA Event for:" + NewtonsoftHelper.SerializesObject(wsaIpm_));
                                // Any transactional value other than "0", including null, counts
                                // as transactional.
                                WSABridgeAPIs.SendIPMInteractionEvent(wsaIpm_.campaign_id, wsaLocation, CommonHelper.DateTimeToTimeT(arrivedTime), wsaIpm_.transactional != "0" ? true : false, EventAction.Received.ToString(), true);
                            }
                        }
                        ReportLineNotificationCenter messageCenterNotification = NotificationBuilder.WTPIPMMessages.GetNotification(ProductType.SuiteProduct, FeatureType.WTP, wsaIpm, daysToExpiration);
                        string messageCategoryType = wsaIpm.message_platform_name == "modal" ? Common.GlobalVar.ShowModalIPM : Common.GlobalVar.ShowTrayIPM;
                        // With no active session, the chosen item is stored for later instead of
                        // shown. Only one file path is used, so a newer IPM overwrites an older
                        // stored one.
                        if (!canShow)
                        {
                            // Copies the builder's renew flag onto the stored item so the replay
                            // can apply the renewal check above.
                            wsaIpm.isCloudRenewMessage = messageCenterNotification.IsCloudRenewMessage;
                            Common.Logger.Instance.Warn($"WTPIPMNotificationMgr Show - Cannot show {NewtonsoftHelper.SerializesObject(wsaIpm)} notification now, storing it for later display. IsAnyUserLogged:{CommonHelper.IsAnyUserLogged()}, CanShow:{canShow}");
                            File.WriteAllText(Path.Combine(Common.Directories.GetAntiVirusDataBaseFolder(), "WTPIPM_" + Common.GlobalVar.ShowSingleInstanceTrayModalIPM + ".json"), NewtonsoftHelper.SerializesObject(new List<Jalvivik.ObjectModule.WSAIPMs.WSAIPM> { wsaIpm }));
                            // Received is sent on first arrival only, so a replayed IPM is not
                            // reported twice.
                            if (!fromCache)
                            {
                                string campaign_id = wsaIpm.campaign_id;
                                string wsaLocation = wsaIpm.message_platform_name == "tray" ? WSAEventLocation.Tray.ToString() : WSAEventLocation.Modal.ToString();
                                Common.Logger.Instance.Trace($"WTPIPMNotificationMgr Show - Cached IPM, Sending 'Recieved' WSA Event for:" + NewtonsoftHelper.SerializesObject(wsaIpm));
                                WSABridgeAPIs.SendIPMInteractionEvent(campaign_id, wsaLocation, CommonHelper.DateTimeToTimeT(arrivedTime), wsaIpm.transactional != "0" ? true : false, EventAction.Received.ToString(), true);
                            }
                            return;
                        }

                        bool aNotifcationIsBeingShwon = false;
                        if (MessagesMgr.FindIPMByGroupIDV2(Common.GlobalVar.ShowModalIPM) != null)
                        {
                            Common.Logger.Instance.Warn($"WTPIPMNotificationMgr Show - ShowModalIPM is already being shown by other IPM, should shut it down...");
                            aNotifcationIsBeingShwon = true;
                        }
                        if (MessagesMgr.FindIPMByGroupIDV2(Common.GlobalVar.ShowTrayIPM) != null)
                        {
                            Common.Logger.Instance.Warn($"WTPIPMNotificationMgr Show - ShowTrayIPM is already being shown by other IPM, should shut it down...");
                            aNotifcationIsBeingShwon = true;
                        }
                        // A dialog already registered under either group, or a live shutdown
                        // event, is asked to close; the 750 ms pause gives it time before the new
                        // message is pushed.
                        if (aNotifcationIsBeingShwon || Common.Events.IsActive(_trayModelShutDownEvent))
                        {
                            Common.Logger.Instance.Warn($"VWTPIPMNotificationMgr Show - Signaling shut down named event...");
                            bool signaled = Common.Events.SignalNamedEvent(_trayModelShutDownEvent);
                            Common.Logger.Instance.Write(signaled ? LogTag.OperationSucceeded : LogTag.OperationFailed, $"VWTPIPMNotificationMgr Show - Signaling result:{signaled}");
                            Thread.Sleep(750);
                        }
                        // GroupID and Category are both the modal or tray category, matching the
                        // group ids looked up above.
                        var inProducgMessage = new InProductMessageV2
                        {
                            ID = wsaIpm.campaign_id,
                            GroupID = messageCategoryType,
                            EventType = wsaIpm.message_platform_name == "modal" ? EventType.ShowModalIPM : EventType.ShowTrayIPM,
                            Category = messageCategoryType,
                            ProductType = ProductType.SuiteProduct,
                            FeatureType = FeatureType.WTP,
                            DialogTitle = Common.GlobalVar.PRODUCT_NAME,
                            DialogSubtitle = messageCenterNotification.Title,
                            ShowTime = true,
                            Time = arrivedTime,
                            ShowCloseButton = true,
                            Message = messageCenterNotification.Text,
                            Severity = messageCenterNotification.Severity,
                            SingleInstanceNamedEvent = _trayModalSingleInstanceEvent,
                            ShutdownNamedEvent = _trayModelShutDownEvent,
                            Transactional = messageCenterNotification.Transactional,
                            IsCloudRenewMessage = messageCenterNotification.IsCloudRenewMessage
                        };
                        // A URL button is added only when both its label and action are non-empty;
                        // every message gets the ExitSamePID item.
                        if (!string.IsNullOrEmpty(messageCenterNotification.ButtonName) && !string.IsNullOrEmpty(messageCenterNotification.ButtonAction))
                            inProducgMessage.PrivateData = new Jalvivik.ObjectModule.Messages.Types.NotificationIPM { UIItems = new List<Jalvivik.ObjectModule.Messages.UIItem> { new Jalvivik.ObjectModule.Messages.UIItem { ID = ActionID.UrlButtonAction, Text = messageCenterNotification.ButtonName, Data = messageCenterNotification.ButtonAction }, new Jalvivik.ObjectModule.Messages.UIItem { ID = ActionID.ExitSamePID, Text = "" } } }.ToJson();
                        else
                            inProducgMessage.PrivateData = new NotificationIPM { UIItems = new List<Jalvivik.ObjectModule.Messages.UIItem> { new Jalvivik.ObjectModule.Messages.UIItem { ID = ActionID.ExitSamePID, Text = "" } } }.ToJson();

                        MessagesMgr.PushV2(inProducgMessage);

                        string wsaLocation_ = inProducgMessage.EventType == EventType.ShowTrayIPM ? WSAEventLocation.Tray.ToString() : WSAEventLocation.Modal.ToString();
                        Common.Logger.Instance.Trace($"WTPIPMNotificationMgr Show - Sending WSA {wsaLocation_} Event:{EventAction.Received}, Campaign_id:{inProducgMessage.ID}");
                        // Sent right after the push, before the wait below shows whether the
                        // dialog came up.
                        WSABridgeAPIs.SendIPMInteractionEvent(inProducgMessage.ID, wsaLocation_, CommonHelper.DateTimeToTimeT(inProducgMessage.Time), inProducgMessage.Transactional, EventAction.Received.ToString(), true);

                        Common.Logger.Instance.Trace($"VWTPIPMNotificationMgr Show - Waiting for IPM to be shown...");
                        DateTime s = DateTime.Now;
                        int numberOfAttempts = 0;
                        // Polls every 50 ms for up to 5 s until the shutdown event becomes active,
                        // which is read as the dialog being up; about 100 polls at most. With the
                        // earlier sleeps, one call can hold _lock for roughly 7.5 s.
                        while ((DateTime.Now - s).TotalMilliseconds <= 5 * 1000)
                        {
                            if (Common.Events.IsActive(_trayModelShutDownEvent))
                                break;
                            Thread.Sleep(50);
                            numberOfAttempts++;
                            Common.Logger.Instance.Debug($"VWTPIPMNotificationMgr Show - Waiting for IPM to be shown...Number of attempts:{numberOfAttempts}");
                        }
                        bool active = Common.Events.IsActive(_trayModelShutDownEvent);
                        // Extra pause whatever the outcome, still under the lock, before the next
                        // queued Show can run.
                        Thread.Sleep(1200);
                        Common.Logger.Instance.Write(active ? LogTag.OperationSucceeded : LogTag.OperationFailed, $"WTPIPMNotificationMgr Show - Number of attempts:{numberOfAttempts}, IPM Active:{active}, ");
                    }
                }
            }
            catch (Exception err)
            {
                Common.Logger.Instance.Error("WTPIPMNotificationMgr Show Error : " + err.Message + ", json:" + (!string.IsNullOrEmpty(json) ? json : ""));
            }
        }

        /// <summary>
        /// Removes a WTP notification from the notification-center cache by the id built from the
        /// feature and campaign_id; failures are only logged.
        /// </summary>
        public static void Delete(string campaign_id)
        {
            try
            {
                Common.Logger.Instance.Trace("WTPIPMNotificationMgr Show - Request to delete notification with campaign_id:" + campaign_id);
                ObjectModule.NotificationCenter.NotificationCenter.Instance.DeleteNotificationFromCache(ProductType.SuiteProduct, ReportLineNotificationCenter.GetNotificationID(FeatureType.WTP, campaign_id));
            }
            catch (Exception err)
            {
                Common.Logger.Instance.Error("WTPIPMNotificationMgr Delete Error : " + err.Message);
            }
        }
    }
}
