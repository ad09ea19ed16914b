/*
 * Shows each packet's notification in one WPF NotificationWindow, which the constructor creates on
 * the application dispatcher and sets as the application's main window. ToastNotification records
 * the packet and sends IPM packets to IPMHandler. Other packets are registered, their content is
 * built and cast to a view model chosen by packet type and subtype, and HandleNotification queues
 * the display on the dispatcher. The current toast lives in _currentToastNotification under
 * lock(this). It is cleared, with OnNotificationCompleted signaled, when the toast's OnDone fires,
 * when ToastNotification throws, or when TryDestroyCurrentNotification hides a toast whose
 * priority matches.
 */
using Jalvivik.Common;
using Jalvivik.EventViewer.Handlers;
using Jalvivik.EventViewer.wpf.model;
using System;
using System.Configuration;
using Jalvivik.ObjectModule;
using System.Windows;
using Jalvivik.EventViewer.wpf.viewmodel;
using CommonHelper = Jalvivik.Common.CommonHelper;
using Jalvivik.EventViewer.wpf.viewmodel.Common;

namespace Jalvivik.EventViewer
{
    /// <summary>
    /// This notification window will use WPF instead of win10 API
    /// </summary>
    public class WPFToast : BaseEvtViewer
    {
        //keep a single instance of the notification window
        private NotificationWindow _notificationWindow = null;
        /// <summary>
        /// Null means nothing is showing, so TryDestroyCurrentNotification has nothing to remove;
        /// set before display is queued and reset to null when the toast ends.
        /// </summary>
        private WpfToastNotification _currentToastNotification = null;
        /// <summary>
        /// Read from AppSettings on every access; a missing or unparsable value gives false, e.g.
        /// "True" gives true and "yes" gives false.
        /// </summary>
        private bool UseLayoutRounding => 
            bool.TryParse(ConfigurationManager.AppSettings["UseLayoutRounding"], out var parsedUseLayoutRounding) ? parsedUseLayoutRounding : false;

        #region Constructors

        public WPFToast()
        {
            // Creation is posted to the dispatcher, so the constructor returns before the window
            // exists. HandleNotification posts to the same dispatcher with the same default
            // priority, so a display queued later runs after this creation.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (null == _notificationWindow)
                {
                    _notificationWindow = new NotificationWindow()
                    {
                        UseLayoutRounding = UseLayoutRounding
                    };
                    Application.Current.MainWindow = _notificationWindow;
                }
            }));
        }

        #endregion

        #region BaseEvtViewer
        public override bool ToastNotification(GenericPacket packet)
        {
            object content = null;
            Logger.Instance.Trace(string.Format("Packet ID:'{0}', Priority:'{1}', Data:{2}", packet.PacketShortID, packet.Priority, packet.ToJson()));

            try
            {
                lock (this)
                {
                    // _packet comes from the base class and is written under lock(this) because
                    // TryDestroyCurrentNotification reads its priority under the same lock.
                    _packet = packet;
                }

                // IPM packets skip the WPF window: IPMHandler gets the same expiration, and
                // completion is signaled at once because no toast stays open here.
                if (packet.UseIPM)
                {
                    IPMHandler.Handle(packet, GetMessageExpiration(packet));
                    OnNotificationCompleted();
                    return true;
                }

                // Called before BuildNotification, so the packet is registered even when building
                // then fails or yields no content.
                PushNotification(_packet.PacketShortID, _packet);

                // A false return is treated as an error and goes to the catch block; a true return
                // with null content means an unsupported packet and is handled just below.
                if (!BuildNotification(packet, out content, ToastNotificationType.Wpf))
                {
                    throw new InvalidOperationException("BuildNotification failed");
                }

                // This path returns false without signaling completion or clearing
                // _currentToastNotification, unlike the exception path.
                if (content == null)
                {
                    Logger.Instance.Warn($"The notification for the packet {packet.ToJson()} is not supported");
                    return false;
                }

                var messageDuration = GetMessageExpiration(packet);

                object model = null;
                // Each cast throws InvalidCastException if BuildNotification produced another
                // type, which lands in the catch block; a packet matching no branch leaves model
                // null.
                if (packet.IsTypeOf(Protocol.AVScanner.PGAType))
                    model = (AvcNotificationModel)content;
                else if (packet.IsTypeOf(Protocol.AVScanner.ODType) || packet.IsTypeOf(Protocol.AVScanner.RTType) || packet.IsTypeOf(Protocol.AVScanner.DSType) || packet.IsTypeOf(Protocol.NetFilter.MalPlgType))
                {
                    // In the scanner family, conclude packets get ConcludeScanNotificationModel
                    // when MalwaresDetected is above zero (e.g. 3) and GenericNotificationModel
                    // when it is 0 or missing; subtypes other than response and conclude get
                    // MalwareNotificationModel.
                    if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeScannerResponse))
                    {
                        // A scanner response with ScanMode 6 and a Failed result uses the generic
                        // model; any other mode or result uses the scan model.
                        if (packet.GetIntValue("ScanMode", 0) == 6 && packet.Result == Protocol.Result.Failed)
                        {
                            model = (GenericNotificationModel)content;
                        }
                        else
                        {
                            model = (GenericScanNotificationModel)content;
                        }
                    }                        
                    else if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeConcludeScanPacket))
                        model = (packet.GetIntValue("MalwaresDetected", 0) > 0) ? (ConcludeScanNotificationModel)content : (GenericNotificationModel)content;
                    else
                        model = (MalwareNotificationModel)content;
                }
                else if (packet.IsSubTypeOf(Protocol.Updater.SubTypeAVSigUpdate) || packet.IsSubTypeOf(Protocol.Updater.SubTypeProductUpdate) || packet.IsSubTypeOf(Protocol.GenericNotification.SubTypeNotify))
                    model = (GenericNotificationModel)content;
                else if (packet.IsTypeOf(Protocol.ShellScanner.Type))
                    model = (GenericNotificationModel)content;

                if (null == model)
                {
                    throw new InvalidOperationException("Do not know how to display this notification");
                }

                // ExpirationTime here takes the duration itself, not an absolute time.
                WpfToastNotification toastNotification = new WpfToastNotification(null)
                {
                    Content = model,
                    Priority = _packet.Priority,
                    ExpirationTime = messageDuration,
                };

                lock (this)
                {
                    // Published before display is queued, so a TryDestroyCurrentNotification call
                    // arriving meanwhile can find it.
                    _currentToastNotification = toastNotification;
                }

                // Returns once display is queued, so true below means only that it was queued, not
                // shown.
                HandleNotification(toastNotification);
                // In automated test mode, if the packet asks for it, a DWORD of 1 is written under
                // the product root key, named by the packet's DevBuildToastID value.
                if (AutoTestsMgr.Enabled && packet.GetBooleanValue(Protocol.DevBuildToastMsg, false))
                {
                    RegHelper.SetDwordValue(GlobalVar.ProductRootKey, packet.GetValue(Protocol.DevBuildToastID, ""), 1);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure above, including bad casts and both InvalidOperationExceptions,
                // signals completion and clears the current toast before false is returned.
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
        /// Does nothing and reports success; the window is kept.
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

                    // Plain string comparison: only a toast whose packet priority equals the
                    // requested one is removed.
                    if (_packet.Priority != priority)
                    {
                        return false; //should not destroy
                    }

                    // With no window yet, execution falls through to return false. Otherwise
                    // hiding is only queued, so true means the request was posted; the queued
                    // action reads _packet again when it runs.
                    if (null != _notificationWindow)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {

                                Logger.Instance.Warn(string.Format("The current notification has {0} priority - it will be destroyed", _packet.Priority));
                                _notificationWindow.HideNotification();
                                Logger.Instance.Warn(string.Format("The current {0} priority notification was destroyed", _packet.Priority));
                                // Completion is signaled and the current toast cleared right after
                                // hiding, on the UI thread.
                                OnNotificationCompleted();
                                _currentToastNotification = null;
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error("Error -", ex);
                            }
                        }));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error -", ex);
            }
            return false;
        }
        #endregion

        #region Privates     
        /// <summary>
        /// Everything that touches the window runs inside one dispatcher action, on the UI thread.
        /// </summary>
        private void HandleNotification(WpfToastNotification notification)
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Attached before ShowNotification, so the completion handler is in place
                        // before the toast can finish.
                        notification.OnDone += (s, e) =>
                        {
                            OnNotificationCompleted();
                            lock (this)
                            {
                                _currentToastNotification = null;
                            }
                        };
                        // DateTime.Now is already local, so ToLocalTime leaves the value
                        // unchanged.
                        notification.ActivationTime = DateTime.Now.ToLocalTime();
                        Logger.Instance.Trace($"The notification will be displayed by WPF toast notification manager");
                        _notificationWindow.ShowNotification(notification.Content, notification);
                    }
                    catch (Exception ex)
                    {
                        // Failures inside the queued action are only logged; completion is not
                        // signaled and _currentToastNotification stays set.
                        Logger.Instance.Error("Error -", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                // This outer catch covers only posting the action, not running it.
                Logger.Instance.Error("Error -", ex);
            }
        }
        #endregion
    }
}
