/*
 * Shows packet notifications as Windows toasts built from XML. ToastNotification records the
 * packet and sends IPM packets to IPMHandler. For other packets it builds toast XML and wraps it
 * in a ToastNotification with a group, an absolute expiration and the packet's short ID as its
 * tag, wires Dismissed, Activated and Failed, and shows it through a lazily created ToastNotifier.
 * The handlers turn button arguments into user actions and signal completion on activation,
 * failure or non-app dismissal. TryDestroyCurrentNotification hides the toast synchronously when
 * priorities match, and the ApplicationHidden dismissal that follows is ignored.
 */
using Jalvivik.Common;
using Jalvivik.EventViewer.Handlers;
using Jalvivik.EventViewer.wpf.viewmodel;
using Jalvivik.ObjectModule;
using System;
using System.Diagnostics;
using System.Windows;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using CommonHelper = Jalvivik.Common.CommonHelper;
using Jalvivik.EventViewer.wpf.model;
using Windows.UI;

namespace Jalvivik.EventViewer
{
    public class Win10Toast : BaseEvtViewer
    {

        #region Fields
        /// <summary>
        /// Set under lock(this) before Show; cleared by each event handler, by the catch block and
        /// by TryDestroyCurrentNotification.
        /// </summary>
        private ToastNotification _currentToastNotification = null;
        /// <summary>
        /// Created from the first non-IPM packet's viewer app ID, which is then used for all later
        /// toasts.
        /// </summary>
        private ToastNotifier _toastNotifier = null;
        #endregion

        #region BaseEvtViewer
        public override bool ToastNotification(GenericPacket packet)
        {
            Logger.Instance.Trace(string.Format("Packet ID:'{0}', Priority:'{1}', Data:{2}", packet.PacketShortID, packet.Priority, packet.ToJson()));

            try
            {
                lock (this)
                {
                    // Stored under lock(this) because TryDestroyCurrentNotification compares its
                    // priority under the same lock.
                    _packet = packet;
                }

                // IPM packets bypass the toast, and completion is signaled immediately.
                if (packet.UseIPM)
                {
                    IPMHandler.Handle(packet, GetMessageExpiration(packet));
                    OnNotificationCompleted();
                    return true;
                }

                // Registered under the same short ID later set as the toast Tag, which
                // Toast_Activated passes to TryGetNotification.
                PushNotification(_packet.PacketShortID, _packet);
                object content;
                if (!BuildNotification(packet, out content, ToastNotificationType.ToastWindows10))
                {
                    throw new InvalidOperationException("BuildNotification failed");
                }

                if (content == null)
                {
                    Logger.Instance.Warn($"The notification for the packet {packet.ToJson()} is not supported");
                    return false;
                }

                XmlDocument document = new XmlDocument();
                // The content must be a toast XML string; malformed XML makes LoadXml throw, which
                // goes to the catch block.
                document.LoadXml(content as String);
                var toastNotification = new ToastNotification(document);
                toastNotification.Group = GlobalVar.BRAND_NAME;

                var messageDuration = GetMessageExpiration(packet);
                // The duration becomes an absolute local time, e.g. a 30-second duration at
                // 10:00:00 expires at 10:00:30.
                toastNotification.ExpirationTime = DateTimeOffset.Now.LocalDateTime.Add(messageDuration);
                Logger.Instance.Trace(string.Format("Expiration times: {0}, {1}", messageDuration.TotalMilliseconds, toastNotification.ExpirationTime.ToString()));

                toastNotification.Tag = packet.PacketShortID;

                // Handlers are attached before Show, so no event is raised unobserved.
                toastNotification.Dismissed += Toast_Dismissed;
                toastNotification.Activated += Toast_Activated;
                toastNotification.Failed += Toast_Failed;

                if (_toastNotifier == null)
                {
                    // Created only after a toast is built, so a current toast never exists without
                    // a notifier; TryDestroyCurrentNotification depends on this.
                    _toastNotifier = ToastNotificationManager.CreateToastNotifier(packet.GetValue(Protocol.ControlCenter.ViewerAppID, ""));
                }

                lock (this)
                {
                    _currentToastNotification = toastNotification;
                }

                _toastNotifier.Show(toastNotification);
                if (AutoTestsMgr.Enabled && packet.GetBooleanValue(Protocol.DevBuildToastMsg, false))
                {
                    RegHelper.SetDwordValue(GlobalVar.ProductRootKey, packet.GetValue(Protocol.DevBuildToastID, ""), 1);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including bad XML, signals completion and clears the current toast
                // before false is returned.
                Logger.Instance.Error("Error -", ex);
                OnNotificationCompleted();
                lock (this)
                {
                    _currentToastNotification = null;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing and reports success.
        /// </summary>
        public override bool Close()
        {
            return true;
        }

        public override bool TryDestroyCurrentNotification(string priority)
        {
            try
            {
                lock (this)
                {
                    if ((null == _currentToastNotification) || (null == _packet))
                    {
                        return false; //nothing to do
                    }

                    // Only a toast whose packet priority equals the requested string is removed.
                    if (_packet.Priority != priority)
                    {
                        return false; //should not destroy
                    }

                    Logger.Instance.Warn(string.Format("The current '{0}' priority notification will be destroyed", _packet.Priority));
                    // Hides synchronously while holding the lock. The system then reports an
                    // ApplicationHidden dismissal, which Toast_Dismissed ignores, so completion is
                    // signaled once, here.
                    _toastNotifier.Hide(_currentToastNotification);
                    Logger.Instance.Warn(string.Format("The current '{0}' priority notification was destroyed, will now call OnNotificationCompleted...", _packet.Priority));
                    OnNotificationCompleted();
                    _currentToastNotification = null;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " +ex.Message);
            }
            return false;
        }
        #endregion

        #region Event Handlers
        private void Toast_Dismissed(ToastNotification sender, ToastDismissedEventArgs args)
        {
            // User dismissal or timeout signals completion and clears the toast; ApplicationHidden
            // comes only from TryDestroyCurrentNotification, which has already done both.
            if (args.Reason != ToastDismissalReason.ApplicationHidden)
            {
                //signal OnNotificationCompleted
                Logger.Instance.Trace("Notification timeout ellapsed");
                OnNotificationCompleted();
                lock (this)
                {
                    _currentToastNotification = null;
                }
            }
            else
            {
                Logger.Instance.Trace("Notification was hidden");
            }
        }

        /// <summary>
        /// The finally block runs on every path, so every activation, including early returns and
        /// unrecognized arguments, signals completion and clears the toast.
        /// </summary>
        private void Toast_Activated(ToastNotification sender, object args)
        {
            try
            {
                if (null == args)
                {
                    Logger.Instance.Error("Toast_Activated with null");
                    return;
                }

                String channelid = String.Empty;
                GenericPacket packet = null;
                // Without a Tag the packet stays null and the channel ID empty, and the
                // user-action handlers receive null; a tag whose packet is not found ends the
                // handler early.
                if (null != sender.Tag)
                {
                    packet = TryGetNotification(sender.Tag);
                    if (null == packet)
                    {
                        Logger.Instance.Warn($"Toast_Activated: packet {sender.Tag} was not found in dictionary");
                        return;
                    }
                    channelid = packet.channelid;
                }

                // Arguments is the activation string carried by the toast XML, matched exactly
                // below; any value not listed falls through with no action.
                ToastActivatedEventArgs _args = args as ToastActivatedEventArgs;
                Logger.Instance.Trace($"The toast with channelid {channelid} was activated: Button \"{_args.Arguments}\" was clicked on, tag = {sender.Tag}");

                if (_args.Arguments.Equals("reboot-now"))
                {
                    CommonHelper.Restart(20, "");
                    return;
                }
                if (_args.Arguments.Equals("view-details"))
                {
                    UserActionHandlers.OnViewMalwareDetails(packet);
                    return;
                }
                if (_args.Arguments.Equals("allow"))
                {
                    Logger.Instance.Trace("ALLOW");
                    UserActionHandlers.OnAVCAllow(packet);
                    return;
                }
                if (_args.Arguments.Equals("view-lists"))
                {
                    Logger.Instance.Trace("VIEW LISTS");
                    UserActionHandlers.OnAVCViewLists(packet);
                    return;
                }
                if (_args.Arguments.Equals("pause"))
                {
                    Logger.Instance.Trace("PAUSE");
                    UserActionHandlers.NotifySecurityCenterToPauseScan(packet);
                    return;
                }
                if (_args.Arguments.Equals("resume"))
                {
                    Logger.Instance.Trace("RESUME");
                    UserActionHandlers.NotifySecurityCenterToResumeScan(packet);
                    return;
                }
                if (_args.Arguments.Equals("cancel"))
                {
                    Logger.Instance.Trace("CANCEL");
                    UserActionHandlers.NotifySecurityCenterToCancelScan(packet);
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " +ex.Message);
            }
            finally
            {
                // Reached after every return above and after errors, so completion is never
                // skipped on activation.
                OnNotificationCompleted();
                lock (this)
                {
                    _currentToastNotification = null;
                }
            }
        }

        /// <summary>
        /// A toast that fails to show still signals completion and clears the current toast, so the
        /// next one is not blocked by it.
        /// </summary>
        private void Toast_Failed(ToastNotification sender, ToastFailedEventArgs args)
        {
            Logger.Instance.Error($"Error - toast failed: {args?.ErrorCode}");
            OnNotificationCompleted();
            lock (this)
            {
                _currentToastNotification = null;
            }
        }
        #endregion
    }
}
