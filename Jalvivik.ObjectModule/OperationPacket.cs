using Jalvivik.Common;
using Jalvivik.ObjectModule.WSA;
using System;
using System.Collections.Generic;
using Jalvivik.ObjectModule.CloudEvents;
using static Jalvivik.ObjectModule.CloudEvents.Events;

namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// A request the console, the messenger or the setup hands to the service's
    /// FeaturesService.ExecuteOperation (and the answer it gets back). Every field travels as a
    /// packet value, so the request and the reply are plain packet JSON.
    /// </summary>
    public class OperationPacket : GenericPacket
    {
        /// <summary>
        /// Named as FeaturesService.ExecuteOperation handles them; the values travel as numbers.
        /// </summary>
        public enum OperationID
        {
            /// <summary>
            /// Members travel as their numbers, so inserting or reordering them changes what the
            /// other side reads; add new ones at the end. Unknown must stay 0, the getter's
            /// fallback.
            /// </summary>
            Unknown,
            ShowWindow,
            LaunchVPNMainWindow,
            CancelVPNConnectAttempt,
            LaunchWindowsServices,
            GetUrls,
            EntitlementKey_CheckValidity,
            Entitlement_RefreshStateNow,
            CheckforupdatesNow,
            GetResolvedLinksApps,
            GetPathStats,
            ExecuteFeatureCommand,
            SendEvent,
            HardCodedURLs,
            ReinstallInbox,
            GetFileToUploadRequest,
            UploadFileManual,
            DisableSelfProtect,
            WIN10_WIDGETS,
            WIDGET
        }

        /// <summary>
        /// A telemetry event the console asks the service to push.
        /// </summary>
        public class EventData
        {
            public EventComponentID EventComponentID { get; set; }
            public EventFeatureID EventFeatureID { get; set; }
            public string EventID { get; set; }
        }

        /// <summary>
        /// A user interaction with an in-product message, passed on to the WSA bridge.
        /// </summary>
        public class WSAEventData
        {
            public string campaign_id { get; set; }
            public WSAEventLocation location { get; set; }
            public EventAction action { get; set; }
            public bool transactional { get; set; }
            public bool isWTPCloudRenewMessage { get; set; }
        }

        /// <summary>
        /// Key of the operation number within the packet values.
        /// </summary>
        private const string OperationIDKey = "OperationID";

        public OperationPacket() { }

        public OperationPacket(string json)
        {
            GetPacket(json);
        }

        /// <summary>
        /// A new operation request on its own channel, ready to be queued to the service.
        /// </summary>
        public OperationPacket(OperationID operationID)
        {
            // Type and subtype mark this as a control-center operation; the third value is a new
            // GUID for each request.
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeOperation, Guid.NewGuid().ToString());
            operarionID = operationID;
        }

        /// <summary>
        /// A missing key reads as Unknown; a stored number outside the enum is cast without a check
        /// and comes back as that number.
        /// </summary>
        public OperationID operarionID
        {
            get { return (OperationID)GetIntValue(OperationIDKey, (int)OperationID.Unknown); }
            set { AddIntValue(OperationIDKey, (int)value); }
        }

        #region Request values
        public string TaskID
        {
            get { return GetValue("TaskID"); }
            set { AddValue("TaskID", value); }
        }

        public AVUtils.ScanMode AVScanMode
        {
            // A missing value reads as scanModeUnknown.
            get { return (AVUtils.ScanMode)GetIntValue("AVScanMode", (int)AVUtils.ScanMode.scanModeUnknown); }
            set { AddIntValue("AVScanMode", (int)value); }
        }

        public List<string> ServiceList
        {
            get { return _getObject<List<string>>("ServiceList"); }
            set { _setObject("ServiceList", value); }
        }

        public string Keycode
        {
            get { return GetValue("Keycode"); }
            set { AddValue("Keycode", value); }
        }

        public string SID
        {
            get { return GetValue("SID"); }
            set { AddValue("SID", value); }
        }

        public bool UseElevation
        {
            // Absent boolean values read as false.
            get { return GetBooleanValue("UseElevation", false); }
            set { AddBooleanValue("UseElevation", value); }
        }

        public List<string> RequestedLinksApps
        {
            get { return _getObject<List<string>>("RequestedLinksApps"); }
            set { _setObject("RequestedLinksApps", value); }
        }

        public bool ResolveSystemAppsToFamilyID
        {
            get { return GetBooleanValue("ResolveSystemAppsToFamilyID", false); }
            set { AddBooleanValue("ResolveSystemAppsToFamilyID", value); }
        }

        public string RequestedPathStats
        {
            get { return GetValue("RequestedPathStats"); }
            set { AddValue("RequestedPathStats", value); }
        }

        public List<EventData> EventsData
        {
            get { return _getObject<List<EventData>>("EventsData"); }
            set { _setObject("EventsData", value); }
        }

        public List<WSAEventData> WSAEventsData
        {
            get { return _getObject<List<WSAEventData>>("WSAEventsData"); }
            set { _setObject("WSAEventsData", value); }
        }
        #endregion

        #region Reply values
        /// <summary>
        /// True when the operation failed for a reason that may pass (network); the caller may
        /// try again.
        /// </summary>
        public bool RetryOperation
        {
            get { return GetBooleanValue("RetryOperation", false); }
            set { AddBooleanValue("RetryOperation", value); }
        }

        public GetURLs URLs
        {
            get { return _getObject<GetURLs>("URLs"); }
            set { _setObject("URLs", value); }
        }

        /// <summary>
        /// The renewal link of the URLs the service returned (GetUrls), or empty.
        /// </summary>
        public string RenewURL
        {
            get { return _getAccountUrl(GetURLsHelper.renewUrl); }
        }

        /// <summary>
        /// The my-account link of the URLs the service returned (GetUrls), or empty.
        /// </summary>
        public string AccountURL
        {
            get { return _getAccountUrl(GetURLsHelper.myAccountLoginUrlStr); }
        }

        public Dictionary<string, string> HardCodedURLs
        {
            // Never null: a missing or unreadable value reads as an empty dictionary, which is not
            // stored back.
            get { return _getObject<Dictionary<string, string>>("HardCodedURLs") ?? new Dictionary<string, string>(); }
            set { _setObject("HardCodedURLs", value); }
        }

        public List<KeyValuePair<string, string>> ResolvedLinksApps
        {
            get { return _getObject<List<KeyValuePair<string, string>>>("ResolvedLinksApps"); }
            set { _setObject("ResolvedLinksApps", value); }
        }

        /// <summary>
        /// Bytes, directories and whether elevation was needed, for RequestedPathStats.
        /// </summary>
        public Tuple<long, long, bool> ResolvePathStats
        {
            get { return _getObject<Tuple<long, long, bool>>("ResolvePathStats"); }
            set { _setObject("ResolvePathStats", value); }
        }

        public int WSAReturnedMessageID
        {
            // -1 is read when the reply has no such value.
            get { return GetIntValue(Protocol.WSA.WSAReturnedMessageID, -1); }
            set { AddIntValue(Protocol.WSA.WSAReturnedMessageID, value); }
        }

        public int WSAOperationReturnedValue
        {
            get { return GetIntValue(Protocol.WSA.WSAOperationReturnedValue, -1); }
            set { AddIntValue(Protocol.WSA.WSAOperationReturnedValue, value); }
        }
        #endregion

        /// <summary>
        /// Each read deserializes a fresh object from the stored JSON, so changing a returned list
        /// or dictionary does not change the packet; assign it back to store it.
        /// </summary>
        private T _getObject<T>(string key) where T : class
        {
            string json = GetValue(key);
            // A missing or empty value gives null without trying to deserialize.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                return NewtonsoftHelper.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                // Bad JSON is logged and treated like a missing value, so the caller sees only
                // null.
                Logger.Instance.Error("OperationPacket - Error reading " + key + ": " + ex.Message);
            }
            return null;
        }

        private void _setObject(string key, object value)
        {
            // A null value removes the key, so the getter later returns null rather than parsing a
            // stored JSON null.
            if (value == null)
            {
                RemoveValue(key);
                return;
            }
            AddValue(key, NewtonsoftHelper.SerializesObject(value));
        }

        private string _getAccountUrl(string name)
        {
            // URLs is deserialized anew on each call.
            GetURLs urls = URLs;
            // A null URLs, a null account map or a missing name all give empty, so RenewURL and
            // AccountURL are never null.
            if (urls?.account != null && urls.account.TryGetValue(name, out string url))
            {
                // A name present with a null link also gives empty.
                return url ?? string.Empty;
            }
            return string.Empty;
        }
    }
}
