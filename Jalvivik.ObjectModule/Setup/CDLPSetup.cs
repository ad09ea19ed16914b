using System;

namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// Return codes of the security agent setup and the text hints for the message IDs that the
    /// agent bridge and the entitlement calls report. Each hint is the resource "JID_" + the name.
    /// </summary>
    public static class CDLPSetup
    {
        public enum WSASetupRetCode
        {
            SUCCESS = 0,
            FAILURE = 1,
            NOTSUPPORTED = 2
        }

        public enum WSABridgeFailTextHint
        {
            WSABridgeNotInstalled = 1,
            WSABridgeNotRunning = 2,
            WSABridgeNoConnection = 3,
            WSABridgeNotActivated = 4
        }

        public enum EntitlementFailTextHint
        {
            EntitlementInvalidKeyCode = 1,
            EntitlementExpired = 2,
            EntitlementNoSeatsLeft = 3,
            EntitlementNoConnection = 4
        }

        public static string GetWSABridgelTextHint(WSABridgeFailTextHint hint)
        {
            // Undefined bridge IDs always fall back to the generic hint, so they get that hint
            // instead of an empty string.
            return _getHint(typeof(WSABridgeFailTextHint), hint, true);
        }

        /// <summary>
        /// An ID without a hint gives an empty string, or with useGenericHint the generic hint.
        /// </summary>
        public static string GetEntitlemenTextHint(EntitlementFailTextHint hint, bool useGenericHint)
        {
            return _getHint(typeof(EntitlementFailTextHint), hint, useGenericHint);
        }

        private static string _getHint(Type enumType, object hint, bool useGenericHint)
        {
            // Both enums start at 1, so the default value 0, or any cast-in number without a name,
            // counts as undefined. IsDefined needs hint to be of enumType, which both callers
            // pass.
            if (!Enum.IsDefined(enumType, hint))
            {
                return useGenericHint ? ResourceMgr.Instance.GetStringValue("JID_GetWelsaRelInternalErrorInternalError", "") : string.Empty;
            }
            // The resource key comes from the member name: EntitlementExpired gives
            // "JID_EntitlementExpired".
            return ResourceMgr.Instance.GetStringValue("JID_" + hint.ToString(), "");
        }
    }
}
