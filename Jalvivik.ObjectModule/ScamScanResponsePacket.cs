/*
 * Read-side view of a scam scan response. Each property reads a named packet value with a default,
 * or parses the ScanOutputJson string again on every access. There are two sources of verdict: the
 * packet subtype drives the description text and the report button, while IsSafe, IsPotentialScam
 * and IsScam compare Score with the ScamStatus numbers. Display helpers turn UIFileType into a
 * path, an extension or a localized label. The sending constructor builds a failed, undetermined
 * response from the request's values.
 */
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Jalvivik.ObjectModule.ScamDetector;

namespace Jalvivik.ObjectModule
{
    public class ScamScanResponsePacket : GenericPacket
    {
        public int Score { get { return GetIntValue("Score", -1); } }
        public ScamRetCode ScamScanRetCode {
            get { 
                // An int cast to an enum is not range-checked, so a missing value comes back as
                // (ScamRetCode)-1, not ScamUnknown. The catch only covers exceptions thrown while
                // reading the value.
                try { return (ScamRetCode) GetIntValue("ScamScanRetCode", -1); }
                catch (Exception ex) 
                { 
                    Logger.Instance.Error("ScamScanResponsePacket ScamScanRetCode property: ScamScanRetCode: " + ex.Message, ex);
                    return ScamRetCode.ScamUnknown; 
                } 
            } 
        }
        public int ScanTimeInt { get { return GetIntValue("CreationTime", 0); } }
        public DateTime ScanTime { get { return CommonHelper.TimeTToDateTime(GetIntValue("CreationTime", 0), false); } }
        public string ScanOutputJson { get { return GetValue("ScanOutputJson", "{}"); } }
        public string ItemPath { get { return GetValue("ItemPath", ""); } }
        public UIFileType UIFileType { get { return (UIFileType) GetIntValue("UIFileType", (int) UIFileType.Unknown); } }
        public int FileSizeBytes { get { return GetIntValue("FileSizeBytes", -1); } }
        public int ScanTimeSec { get { return GetIntValue("ScanTimeSec", -1); } }
        public string ErrorTitle { get { return GetValue("ErrorTitle", ""); } }
        /// <summary>
        /// Depends only on the subtype, and all three verdicts below are false when it is true.
        /// </summary>
        public bool IsUndetermined { get { return subtype == Protocol.Scam.SubTypeUnknownScanResponse; } }
        /// <summary>
        /// Score 1 counts as safe, 2 as a potential scam, and 3 or more as a scam. A missing score
        /// reads as -1, which also counts as safe unless the response is undetermined.
        /// </summary>
        public bool IsSafe { get { return !IsUndetermined && Score < (int) ScamStatus.PotentialScam; } }
        public bool IsPotentialScam { get { return !IsUndetermined && Score == (int) ScamStatus.PotentialScam; } }
        public bool IsScam { get { return !IsUndetermined && Score >= (int) ScamStatus.Scam; } }
        public string ObjectPathDescription 
        { 
            get {
                try
                {
                    // These sources have a real path to show; copied content has none, so a
                    // localized label stands in.
                    if (UIFileType == UIFileType.FilePath || UIFileType == UIFileType.DraggedText
                        || UIFileType == UIFileType.DraggedImage)
                    {
                        return ItemPath;
                    }
                    if (UIFileType == UIFileType.CopiedText)
                    {
                        return ResourceMgr.Instance.GetStringValue("JID_SCAM_CopiedText", "");
                    }
                    if (UIFileType == UIFileType.CopiedImage)
                    {
                        return ResourceMgr.Instance.GetStringValue("JID_SCAM_CopiedImage", "");
                    }
                    // Any other value, including Unknown (0, the default when the key is missing),
                    // goes to the catch, which logs it and returns the unknown label.
                    throw new ArgumentException(string.Format("Unknown UIFileType:{0}", UIFileType));
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("ScamScanResponsePacket ObjectPathDescription - Exception:" + e.Message + "...");
                    return ResourceMgr.Instance.GetStringValue("JID_SCAM_Unknown", "");
                }
            }
        }
        public string ObjectPathExtension
        {
            get {
                try
                {
                    if (UIFileType == UIFileType.FilePath || UIFileType == UIFileType.DraggedText
                        || UIFileType == UIFileType.DraggedImage)
                    {
                        // GetExtension returns an empty string for a path without an extension.
                        return System.IO.Path.GetExtension(ItemPath); 
                    }
                    if (UIFileType == UIFileType.CopiedText)
                    {
                        return ".CopiedText";
                    }
                    if (UIFileType == UIFileType.CopiedImage)
                    {
                        return ".CopiedImage";
                    }
                    throw new ArgumentException(string.Format("Unknown UIFileType:{0}", UIFileType));
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("ScamScanResponsePacket ObjectPathExtension - Exception:" + e.Message + "...");
                    // The leading dot keeps the fallback in the same form as the fixed extensions
                    // above.
                    return "." + ResourceMgr.Instance.GetStringValue("JID_SCAM_Unknown", "");
                }
            }
        }

        public string GetScamLevelDescription {
            get
            {
                if (subtype == Protocol.Scam.SubTypeUnknownScanResponse)
                {
                    return ResourceMgr.Instance.GetStringValue("JID_SCAM_Undetermined", "");
                }
                if (subtype == Protocol.Scam.SubTypeSafeScanResponse)
                {                    
                    // GetMimeType returns either a non-empty string or "", so ToLower has a value
                    // to work on here.
                    if (GetMimeType.ToLower().StartsWith(TextMimeType))
                    {
                        return ResourceMgr.Instance.GetStringValue("JID_SCAM_TextSafe", "");
                    }
                    return ResourceMgr.Instance.GetStringValue("JID_SCAM_ProbablySafe", "");
                }
                if (subtype == Protocol.Scam.SubTypePotentialScamScanResponse)
                {
                    return ResourceMgr.Instance.GetStringValue("JID_SCAM_UseCaution", "");
                }
                if (subtype == Protocol.Scam.SubTypeScamScanResponse)
                {
                    if (GetMimeType.ToLower().StartsWith(TextMimeType))
                    {
                        return ResourceMgr.Instance.GetStringValue("JID_SCAM_TextScam", "");
                    }
                    return ResourceMgr.Instance.GetStringValue("JID_SCAM_ProbablyScam", "");
                }
                Logger.Instance.Error("ScamScanResponsePacket GetScamLevelDescription - Unknown SubType:" + subtype);
                return ResourceMgr.Instance.GetStringValue("JID_SCAM_Undetermined", "");
            }
        }
        private string GetMimeType
        {
            get
            {
                // The MIME type from the scan JSON wins; otherwise a channel equal to "text", in
                // any case, is treated as plain text; otherwise the result is "".
                string wsaMimeType = GetWSAMimeType;
                string scannerChannel = GetScamScannerChannel;
                Logger.Instance.Trace("ScamScanResponsePacket GetMimeType - wsa:" + wsaMimeType + ", scanner:" + scannerChannel);
                if (!string.IsNullOrEmpty(wsaMimeType))
                {
                    return wsaMimeType;
                }
                else if (!string.IsNullOrEmpty(scannerChannel) && scannerChannel.ToLower() == "text")
                {
                    return "text/plain";
                }
                return "";
            }
        }
        public string GetWSAMimeType
        {
            get
            {
                // ScanOutputJson defaults to "{}", so a packet without scan output still reaches
                // ReadValue with an empty object.
                if (!string.IsNullOrEmpty(ScanOutputJson))
                {
                    return NewtonsoftHelper.Scam.ReadValue(ScanOutputJson, "data", "mime");
                }
                return "";
            }
        }
        public string GetScamScannerChannel
        {
            get
            {
                if (!string.IsNullOrEmpty(ScanOutputJson))
                {
                    return NewtonsoftHelper.Scam.ReadValue(ScanOutputJson, "data.scan", "channel");
                }
                return "";
            }
        }
        public bool ShowScanReportButton
        {
            get
            {
                if (subtype == Protocol.Scam.SubTypeUnknownScanResponse)
                {
                    return false;
                }
                if (subtype == Protocol.Scam.SubTypeSafeScanResponse)
                {
                    // A safe result offers the report only when the scan JSON lists at least one
                    // recommendation or factor; each of these reads parses the JSON again.
                    return (Recommendations.Count > 0 || Factors.Count > 0);
                }
                if (subtype == Protocol.Scam.SubTypePotentialScamScanResponse)
                {
                    return true;
                }
                if (subtype == Protocol.Scam.SubTypeScamScanResponse)
                {
                    return true;
                }
                Logger.Instance.Error("ScamScanResponsePacket ShowScanReportButton - Unknown SubType:" + subtype);
                return false;
            }
        }
        public List<string> Recommendations 
        {
            get
            {
                if(!string.IsNullOrEmpty(ScanOutputJson))
                {                
                    return NewtonsoftHelper.Scam.ReadDescriptions(ScanOutputJson, "data.recommendations.items");
                }
                return new List<string>();
            }
        }
        public List<string> Factors 
        {
            get
            {
                if(!string.IsNullOrEmpty(ScanOutputJson))
                {                
                    return NewtonsoftHelper.Scam.ReadDescriptions(ScanOutputJson, "data.factors.items");
                }
                return new List<string>();
            }
        }
        public string ScamSDKScanID { 
            get 
            {
                if(!string.IsNullOrEmpty(ScanOutputJson))
                { 
                    return NewtonsoftHelper.Scam.ReadValue(ScanOutputJson, "data.scan", "id");
                }
                return "";               
            }
        }
        /// <summary>
        /// Matched as a lower-cased prefix, so a value such as "text/plain; charset=utf-8" also
        /// counts as text.
        /// </summary>
        private static readonly string TextMimeType = "text/plain";

        public ScamScanResponsePacket()
        {
            //Construction for packets received
        }
        // Construction for packets sent
        public ScamScanResponsePacket(GenericPacket requestPacket, string title, string error)
        {
            // Copies every request value first, so that items such as ItemPath and UIFileType
            // carry over. The calls below then override type, subtype, result and status with the
            // failure values.
            SetAllValues(requestPacket.GetAllValues());
            Set(Protocol.Scam.Type, Protocol.Scam.SubTypeUnknownScanResponse, channelid);
            Priority = Protocol.Priority.High;
            Result = Protocol.Result.Failed;
            ErrorMessage = error;
            // Read back through the ErrorTitle property.
            AddValue("ErrorTitle", title);
            Status = Protocol.Status.Completed;
        }
    }
}
