/*
 * Maps reason codes to localized text and decides whether a reason counts as a block.
 * IsBlockReason classifies the raw int, and BlockToDescription turns that result into the
 * JID_Denied or JID_Allowed resource string. ReasonMaskToDescription lazily fills a static
 * dictionary from resource keys, each built as "JID_" plus the enum member name. It then looks the
 * reason up and falls back to the JID_NoReason text.
 */
using System;
using System.Linq;
using System.Text;
using Jalvivik.Common;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.MyKids
{
    public class myKidsDescriptors //static check all bloackes
    {

        /// <summary>
        /// Filled once by _setMaps and empty until the first ReasonMaskToDescription call.
        /// </summary>
        static Dictionary<eMyKidsReason, string> _mapReasonDescriptors = new Dictionary<eMyKidsReason, string>();

        /// <summary>
        /// Serializes the current map as a list of "JID_"-prefixed name and text pairs and writes
        /// it as UTF-8 to a fixed file path. The map is written as it stands, which is empty if
        /// _setMaps has not run.
        /// </summary>
        private static void DumpReason()
        {
            var desiredOutput = new List<KeyValuePair<string, string>>();
            foreach (var item in _mapReasonDescriptors) 
            {
                desiredOutput.Add(new KeyValuePair<string, string>("JID_" + item.Key.ToString(), item.Value)); 
            }
            var json = NewtonsoftHelper.SerializesObject(desiredOutput);
            System.IO.File.WriteAllBytes("C:\\work\\v11\\Resources\\EN\\myKidsReason.json", Encoding.UTF8.GetBytes(json));
        }

        private static void _setMaps()
        {
            // The count check makes the fill happen only once per process.
            if (_mapReasonDescriptors.Count() == 0)
            {
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_AppNotAllowed, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_AttemptToBypass, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_BlockAll, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_Category, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_Excluded, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_InternalError, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_InternetTimeExceeded, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_NoInternetMissingFile, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_NoInternetTime, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_ParentSignedIn, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_Safe, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_ScanDisabled, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_UserListAllowed, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_UserListDenied, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_UserNotFound, string.Empty);
                _mapReasonDescriptors.Add(eMyKidsReason.eMyKidsReason_UserRulesNotFound, string.Empty);
                // Values are assigned while iterating a copy, so the dictionary being changed is
                // never the one being enumerated.
                Dictionary<eMyKidsReason, string> copyMapReasons = new Dictionary<eMyKidsReason, string>(_mapReasonDescriptors);
                foreach (var item in copyMapReasons)
                {
                    _mapReasonDescriptors[item.Key] = ResourceMgr.Instance.GetStringValue("JID_" + item.Key.ToString(), string.Empty);
                }
                copyMapReasons.Clear();
                copyMapReasons = null;
            }
        }
        /// <summary>
        /// Only Excluded, Safe, ScanDisabled and UserListAllowed count as not blocked. Every other
        /// value, including ints outside the enum, is a block; for example, the Category reason
        /// returns true.
        /// </summary>
        public static bool IsBlockReason(int reason)
        {
            if (reason == (int)eMyKidsReason.eMyKidsReason_AppNotAllowed) return true;
            if (reason == (int)eMyKidsReason.eMyKidsReason_BlockAll) return true;
            if (reason == (int)eMyKidsReason.eMyKidsReason_Excluded) return false;
            if (reason == (int)eMyKidsReason.eMyKidsReason_Safe) return false;
            if (reason == (int)eMyKidsReason.eMyKidsReason_ScanDisabled) return false;
            if (reason == (int)eMyKidsReason.eMyKidsReason_UserListAllowed) return false;
            return true;
        }
        public static bool IsBlocked(int reason)
        {
            return IsBlockReason(reason); ;
        }

        public static string BlockToDescription(int reason)
        {
            if (IsBlockReason(reason))
                return ResourceMgr.Instance.GetStringValue("JID_Denied", string.Empty);
            return ResourceMgr.Instance.GetStringValue("JID_Allowed", string.Empty);
        }

        /// <summary>
        /// The int is cast straight to a single enum value. A value that is not one of the sixteen
        /// keys throws KeyNotFoundException, which is caught and yields the no-reason text.
        /// </summary>
        public static string ReasonMaskToDescription(int reason)
        {
            _setMaps();
            string noReason = ResourceMgr.Instance.GetStringValue("JID_NoReason", string.Empty);
            try
            {
                return _mapReasonDescriptors[(eMyKidsReason)reason];
            }
            catch(Exception e) {;}

            return noReason;
        }
    }
}
