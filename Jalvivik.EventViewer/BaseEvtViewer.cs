/*
 * Keeps the shared machinery for notification viewers: a keyed store of pending packets, the
 * choice of how long a notification stays on screen, the routing of each packet to the handler
 * that builds its notification, and the completion path. Subclasses set _packet to the packet
 * being shown and implement ToastNotification, Close and TryDestroyCurrentNotification. When a
 * notification finishes, OnNotificationCompleted raises _onNotificationCompleteEvent with the
 * current packet, then resets and clears _packet and drops its store entry by short ID. Store
 * operations and the _packet checks run under a lock on the instance.
 */
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.EventViewer
{
    public abstract class BaseEvtViewer : IEventViewer
    {
        /// <summary>
        /// Completion callback signature; the packet argument is the viewer's current _packet at
        /// completion time, which can be null.
        /// </summary>
        public delegate void onNotificationComplete(object sender, GenericPacket packet);

        /// <summary>
        /// Raised by OnNotificationCompleted before _packet is cleared; the manager subscribes here
        /// to learn that the shown notification is done and it may take the next one.
        /// </summary>
        public event onNotificationComplete _onNotificationCompleteEvent;
        /// <summary>
        /// Static, so every viewer instance shares one dictionary, and each constructor call
        /// replaces it with a new empty one.
        /// </summary>
        private static Dictionary<string, GenericPacket> _packetsDic;
        /// <summary>
        /// The notification currently on screen: set by subclasses, read by
        /// IsChannelNotificationDisplayed and GetMessageExpiration, and set back to null on
        /// completion.
        /// </summary>
        protected GenericPacket _packet;

        public BaseEvtViewer()
        {
            _packetsDic = new Dictionary<string, GenericPacket>();
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate or null key and the catch swallows it, so a second
        /// packet under an existing key is dropped and the first one kept.
        /// </summary>
        protected void PushNotification(string key, GenericPacket value)
        {
            try
            {
                lock (this)
                {
                    _packetsDic.Add(key, value);
                }
            }
            catch (Exception i_ex)
            {
                // ignore;
            }
        }

        /// <summary>
        /// Returns null when the key is absent (TryGetValue leaves retVal null) or when the lookup
        /// throws, so callers cannot tell the two apart.
        /// </summary>
        protected GenericPacket TryGetNotification(string key)
        {
            GenericPacket retVal = null;
            try
            {
                lock (this)
                {
                    _packetsDic.TryGetValue(key, out retVal);
                }
            }
            catch (Exception i_ex)
            {
                // ignore;
            }

            return retVal;
        }

        /// <summary>
        /// Removing a key that is not present does nothing; a null key throws inside and is
        /// swallowed.
        /// </summary>
        protected void RemoveNotification(string key)
        {
            try
            {
                lock (this)
                {
                    _packetsDic.Remove(key);
                }
            }
            catch (Exception i_ex)
            {
                // ignore;
            }
        }

        /// <summary>
        /// The base time comes from the priority of _packet, not of the argument; the argument only
        /// selects the override. Example: a malware-detect packet with ScanMode SCAN_ON_EXEC gets
        /// ExtendedHighPriorityDisTimeSec whatever the current priority.
        /// </summary>
        protected TimeSpan GetMessageExpiration(GenericPacket packet)
        {
            TimeSpan retExpTime = (_packet.Priority == Protocol.Priority.High) ?
                TimeSpan.FromSeconds(Properties.Settings.Default.HighPriorityDisTimeSec) :
                TimeSpan.FromSeconds(Properties.Settings.Default.LowPriorityDisTimeSec);

            if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeScannerResponse))
            {
                // A missing ScanMode reads as SCAN_AUTO, which matches neither quick nor memory
                // mode, so the priority-based time stands.
                int scanMode = packet.GetIntValue("ScanMode", (int)EnumScanMode.SCAN_AUTO);
                if ((scanMode == (int)EnumScanMode.SCAN_QUICK) ||
                    (scanMode == (int)EnumScanMode.SCAN_MEMORY))
                {
                    retExpTime = TimeSpan.FromSeconds(Properties.Settings.Default.ExtendedHighPriorityDisTimeSec);
                }
            }
            else if(packet.IsSubTypeOf(Protocol.AVScanner.SubTypeMalwareDetectPacket))
            {
                int scanMode = packet.GetIntValue("ScanMode", (int)EnumScanMode.SCAN_AUTO);
                // Modes not listed here keep the priority-based time chosen above.
                switch (scanMode)
                {
                    case (int)EnumScanMode.SCAN_ON_OPEN:
                    case (int)EnumScanMode.SCAN_ON_EXEC:
                    case (int)EnumScanMode.SCAN_MSG_PIPES:
                        retExpTime = TimeSpan.FromSeconds(Properties.Settings.Default.ExtendedHighPriorityDisTimeSec);
                        break;
                }
            }

            Logger.Instance.Trace($"Expiration time: {retExpTime.TotalSeconds}");
            return retExpTime;
        }

        /// <summary>
        /// True only when a notification is showing and both its channel ID and its priority equal
        /// the arguments (ordinal string comparison via ==).
        /// </summary>
        public bool IsChannelNotificationDisplayed(string channelID, string priority)
        {
            lock (this)
            {
                try
                {
                    if ((_packet != null) && (_packet.channelid == channelID) && (_packet.Priority == priority))
                    {
                        return true;
                    }
                }
                catch (Exception i_ex)
                {
                    // ignore;
                }
            }

            return false;
        }

        public bool ShouldToastThisNotification(GenericPacket packet)
        {
            return true;
        }

        /// <summary>
        /// The type tests run in order and the first match wins. The result is the builder's
        /// result, true with notification left null for an unrecognised packet, and false when any
        /// builder throws.
        /// </summary>
        public bool BuildNotification(GenericPacket packet, out object notification, ToastNotificationType toastType)
        {
            notification = null;
            try
            {
                if (packet.IsTypeOf(AVScanner.PGAType))
                {
                    return ProgramAccessHandler.BuildNotification(packet, out notification, toastType);
                }
                else if (packet.IsTypeOf(AVScanner.ODType) ||
                        packet.IsTypeOf(AVScanner.RTType) ||
                        packet.IsTypeOf(AVScanner.DSType) ||
                        packet.IsTypeOf(NetFilter.MalPlgType))
                {
                    return AntiVirusHandler.BuildNotification(packet, out notification, toastType);
                }
                else if (packet.IsTypeOf(ShellScanner.Type))
                {
                    return AntiVirusHandler.BuildShellExcludeNotification(packet, out notification, toastType);
                }
                else if (packet.IsTypeOf(Protocol.GenericNotification.Type))
                {
                    // The icon is taken from the packet's IconType field and is Ok when the field
                    // is absent.
                    EventViewerIconType iconType = (EventViewerIconType)packet.GetIntValue(Protocol.GenericNotification.IconType, (int)EventViewerIconType.Ok);
                    return HandlersCommon.BuildGenericNotification(packet, GlobalVar.BRAND_NAME, packet.DisplayMessage, iconType, out notification, toastType);
                }
                else if (packet.IsSubTypeOf(Protocol.Updater.SubTypeAVSigUpdate) || packet.IsSubTypeOf(Protocol.Updater.SubTypeProductUpdate))
                {
                    // Update packets are matched by subtype, not type, and titled from the
                    // JID_UpdateCompleted resource string.
                    return HandlersCommon.BuildGenericNotification(packet, ResourceMgr.Instance.GetStringValue("JID_UpdateCompleted", ""), packet.DisplayMessage, EventViewerIconType.Ok, out notification, toastType);
                }
                else
                {
                    // Unknown packets are logged and reported as handled, with no notification
                    // built.
                    Logger.Instance.Warn($"Unhandled packet ?: {packet.ToJson()}");
                    return true;
                }
            }
            catch (Exception i_ex)
            {
                Logger.Instance.Error($"Error -{i_ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// The event fires before _packet is reset, so handlers get the still-filled packet; the
        /// store entry is removed after the lock is released, using the short ID captured inside
        /// it.
        /// </summary>
        public bool OnNotificationCompleted()
        {
            try
            {
                string packetID = string.Empty;

                Logger.Instance.Trace($"Completing the notification for packet {(_packet != null ? _packet.PacketShortID : "NULL")}");

                lock (this)
                {
                    if (_onNotificationCompleteEvent != null)
                    {
                        _onNotificationCompleteEvent(this, _packet);
                    }
                    else
                    {
                        Logger.Instance.Error("_onNotificationCompleteEvent is NULL");
                    }

                    if (_packet != null)
                    {
                        packetID = _packet.PacketShortID;
                        _packet.Reset();
                        _packet = null;
                    }
                }

                RemoveNotification(packetID);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Shows the packet; on true the manager waits for the completion event before taking the
        /// next packet, on false it moves on at once.
        /// </summary>
        public abstract bool ToastNotification(GenericPacket packet);

        public abstract bool Close();

        /// <summary>
        /// The manager calls this with Low when a high-priority packet arrives, and with High when
        /// a newer packet from the same channel is queued.
        /// </summary>
        public abstract bool TryDestroyCurrentNotification(string priority);
    }
}
