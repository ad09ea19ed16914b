/*
 * Holds the shared scan enums: object types, scan modes and statuses, malware categories, threat
 * levels and action flags. Static helpers classify a scan mode or an action bitmask and turn enum
 * values into localized text through ResourceMgr resource keys. Each text helper takes either the
 * enum or its number as a string; the enum overload converts to a decimal string and delegates, so
 * parsing, switching and the unknown fallback live in one place. Parse errors are logged and
 * become an unknown text. ScanStatusDisplayStr is the exception: it returns fixed member names and
 * a fixed error word.
 */
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// Helper classes and functions for Anti-virus operations
    /// </summary>
    public static class AVUtils
    {
        /// <summary>
        /// Kinds of scanned object; no helper in this class reads it.
        /// </summary>
        public enum ObjectType
        {
            objectTypeUnknown = 0,
            objectTypeFile = 1,
            objectTypeBootsector = 2,
            objectTypeProcess = 3,
            objectTypeRegkey = 4,
            objectTypeCookie = 5,
            objectTypeMime = 6,
            objectTypeStream = 7,
            objectTypeURL = 8,
        };

        /// <summary>
        /// ScanModeAsText parses a decimal string straight into this enum, so a stored number maps
        /// to whichever member holds that value, and renumbering a member changes how existing
        /// numbers are read. Only modes 0 through 12 get their own text or feature type below;
        /// every mode from 13 up falls to the default branches.
        /// </summary>
        public enum ScanMode
        {
            scanModeUnknown = 0,
            scanModeQuickScan = 1,
            scanModeSystemScan = 2,
            scanModeFullScan = 3,
            scanModeScheduledScan = 4,
            scanModeCustomScan = 5,
            scanModeShellScan = 6,
            scanModeURLScan = 7,
            scanModeDownloadScan = 8,
            scanModeCamMicScan = 9,
            scanModeApplicationControl = 10,
            scanModeOnAccess = 11,
            scanModeLearningScan = 12,
            // The modes below are named by the scanners, screens and reports that use them.
            scanModeQuickV2 = 13,
            scanModeQuickV2Plus = 14,
            scanModeOptimization = 15,
            scanModeCommandLine = 16,
            scanModeUserDefined = 17,
            scanModeInline = 18,
            scanModeRansomwareStoreWatcher = 19,
            scanModeStorageWatcher = 20,
            scanModeVMOnAccess = 21,
            scanModeScam = 22,
            scanModeRequestQuarantine = 23,
            scanModeAntiRootkit = 24,
            scanModeRemediationFile = 25,
            scanModeAntiRansomware = 26,
            scanModeAppActivity = 27,
            scanModeCleanScan = 28,
            scanModeCloudAssistedScan = 29,
            scanModeFastOneScan = 30,
            scanModeFirewall = 31,
            scanModeGardenWall = 32,
            scanModeLowDisk = 33,
            scanModeSmartFullScan = 34,
            scanModeSmartQuickScan = 35,
            scanModeUnitTest = 36,
            scanModeProgramUpdate = 37,
        };

        /// <summary>
        /// ScanStatusDisplayStr names each of these seven states and treats any other number as an
        /// error.
        /// </summary>
        public enum ScanStatus
        {
            scanStatusUnknown = 0,
            scanStatusRunning = 1,
            scanStatusPaused = 2,
            scanStatusSnoozed = 3,
            scanStatusAborted = 4,
            scanStatusFailed = 5,
            scanStatusCompleted = 6,
        };


        /// <summary>
        /// Detection categories; not read by any helper in this class.
        /// </summary>
        public enum MalwareCategory
        {
            CategoryUnknown = 0,
            Adware = 1,
            Dialer = 2,
            Spam = 3,
            Rootkit = 4,
            Spyware = 5,
            App = 6,
            ArchBomb = 7,
            Cookie = 8,
            Virus = 9,
            MalwareHelperProcess = 10,
            Camera = 11,
            Microphone = 12,
        };

        /// <summary>
        /// Ordered from Safe (1) to Critical (6), with 0 for unknown. Both helpers that read it
        /// send 0 and undefined numbers to their fallback case.
        /// </summary>
        public enum MalwareThreatLevel
        {
            threatLevelUnknown = 0,
            threatLevelSafe = 1,
            threatLevelVeryLow = 2,
            threatLevelLow = 3,
            threatLevelMedium = 4,
            threatLevelHigh = 5,
            threatLevelCritical = 6,
        };

        /// <summary>
        /// Each member is a single distinct bit, so one value records several outcomes at once, for
        /// example Blocked|Cleaned = 0x48. Unknown is bit 0x1 rather than zero, so a value of 0
        /// carries no named action and ObjectActionsAsText renders it as an empty string.
        /// </summary>
        [Flags]
        public enum ObjectActionFlags
        {
            objectActionUnknown                     = 0x00000001,
            objectActionNoActionTaken               = 0x00000002, // scanned, no action taken
            objectActionAskUserRemediation          = 0x00000004, // scanned, ask user, no action taken yet
            objectActionCleaned                     = 0x00000008, // scanned and cleaned
            objectActionDeleted                     = 0x00000010, // scanned and deleted
            objectActionQuarantined                 = 0x00000020, // was quarantined
            objectActionBlocked                     = 0x00000040, // scanned and blocked
            objectActionStillInfected               = 0x00000080, // was remediated but still infected
            objectActionRebootRequired              = 0x00000100, // remediated after a system reboot
            objectActionManualCleanRequired         = 0x00000200, // remediated manually
            objectActionPasswordProtected           = 0x00000400, // password protected
            objectActionAutoRemediation             = 0x00000800, // from online scan - scan/action is done instantly and remediation is done instantly 
            objectActionQuarantinedimported         = 0x00001000,  // missing quarantined files after fresh installation
        };
        public enum ScanDetectionAction
        { 
            DetectionActionUnknown = 0,
            DetectionActionRemediate=1,
            DetectionActionAskUser=2,
        }
        /// <summary>
        /// Folds six levels into four severities: VeryLow and Low share Low, and High and Critical
        /// share High. Unknown (0) and any undefined number come out as Normal, the same as Safe,
        /// so the result cannot tell safe from unrecognised.
        /// </summary>
        static public ReportSeverity ThreatLevelToReportSeverity(MalwareThreatLevel level)
        {
            switch (level)
            {
                case MalwareThreatLevel.threatLevelSafe:
                    return ReportSeverity.Normal;
                case MalwareThreatLevel.threatLevelVeryLow:
                case MalwareThreatLevel.threatLevelLow:
                    return ReportSeverity.Low;
                case MalwareThreatLevel.threatLevelMedium:
                    return ReportSeverity.Medium;
                case MalwareThreatLevel.threatLevelHigh:
                case MalwareThreatLevel.threatLevelCritical:
                    return ReportSeverity.High;
                default:
                    return ReportSeverity.Normal;
            }
        }

        /// <summary>
        /// True only when Blocked is set and neither Quarantined nor Deleted is; other bits do not
        /// matter. Blocked|Cleaned (0x48) gives true, Blocked|Quarantined (0x60) gives false, and 0
        /// gives false.
        /// </summary>
        public static bool OnlyBlockActionApplied(ObjectActionFlags actions)
        {
            return ((actions & ObjectActionFlags.objectActionQuarantined) != ObjectActionFlags.objectActionQuarantined
                && (actions & ObjectActionFlags.objectActionDeleted) != ObjectActionFlags.objectActionDeleted
                && (actions & ObjectActionFlags.objectActionBlocked) == ObjectActionFlags.objectActionBlocked);
        }

        /// <summary>
        /// Looks at two bits only: true if either AskUserRemediation or NoActionTaken is set. So
        /// NoActionTaken|Quarantined (0x22) returns true, while Quarantined alone (0x20) returns
        /// false.
        /// </summary>
        public static bool IsMalwareReportedOnly(ObjectActionFlags actions)
        {   // was reported only: not quarantined, not deleted
            return ((actions & ObjectActionFlags.objectActionAskUserRemediation) == ObjectActionFlags.objectActionAskUserRemediation
                || (actions & ObjectActionFlags.objectActionNoActionTaken) == ObjectActionFlags.objectActionNoActionTaken);
        }
        /// <summary>
        /// Extension method; true for exactly seven modes: System, Quick, Learning, Full, Shell,
        /// Custom and Scheduled. HasConcludeScanPacket tests the same seven, so adding a mode to
        /// one list and not the other makes them disagree.
        /// </summary>
        public static bool IsOnDemandType(this ScanMode mode)
        {
            return (mode == ScanMode.scanModeSystemScan ||
                mode == ScanMode.scanModeQuickScan ||
                mode == ScanMode.scanModeLearningScan ||
                mode == ScanMode.scanModeFullScan ||
                mode == ScanMode.scanModeShellScan ||
                mode == ScanMode.scanModeCustomScan ||
                mode == ScanMode.scanModeScheduledScan 
                );
        }
        /// <summary>
        /// Only CamMicScan counts, and it is not among the on-demand modes.
        /// </summary>
        public static bool IsPrivacyType(ScanMode mode)
        {
            return (mode == ScanMode.scanModeCamMicScan );
        }
        /// <summary>
        /// OnAccess, URL, Download and all modes from 13 up return false here.
        /// </summary>
        public static bool HasConcludeScanPacket(ScanMode scanMode)
        {
            return scanMode == ScanMode.scanModeCustomScan
                || scanMode == ScanMode.scanModeFullScan
                || scanMode == ScanMode.scanModeSystemScan
                || scanMode == ScanMode.scanModeQuickScan
                || scanMode == ScanMode.scanModeLearningScan
                || scanMode == ScanMode.scanModeScheduledScan
                || scanMode == ScanMode.scanModeShellScan;
        }
        /// <summary>
        /// threatLevelHigh becomes "5" and resolves to the JID_High resource.
        /// </summary>
        public static String ThreatLevelDesc(MalwareThreatLevel level)
        {
            return ThreatLevelDesc(((int)level).ToString());
        }
        /// <summary>
        /// Parses the string as an unsigned number and picks a resource key. "4" gives JID_Medium,
        /// while "0", "9" and any other number outside 1–6 give JID_Unknown. A null string converts
        /// to 0 and also reads as unknown. A non-numeric or negative string such as "-1" makes
        /// Convert.ToUInt32 throw; the catch logs it and the JID_Unknown lookup after it runs.
        /// </summary>
        public static String ThreatLevelDesc(string level)
        {
            string _tlDesc = "JID_Unknown";
            try
            {
                MalwareThreatLevel _enumLevel = (MalwareThreatLevel)(int)Convert.ToUInt32(level);
                switch (_enumLevel)
                {
                    case MalwareThreatLevel.threatLevelSafe:
                        _tlDesc = "JID_Safe";
                        break;
                    case MalwareThreatLevel.threatLevelVeryLow:
                        _tlDesc = "JID_VeryLow";
                        break;
                    case MalwareThreatLevel.threatLevelLow:
                        _tlDesc = "JID_Low";
                        break;
                    case MalwareThreatLevel.threatLevelMedium:
                        _tlDesc = "JID_Medium";
                        break;
                    case MalwareThreatLevel.threatLevelHigh:
                        _tlDesc = "JID_High";
                        break;
                    case MalwareThreatLevel.threatLevelCritical:
                        _tlDesc = "JID_Critical";
                        break;
                    default:
                        _tlDesc = "JID_Unknown";
                        break;
                }
                // Returned inside the try, so a lookup failure is also caught, and JID_Unknown is
                // looked up once more below.
                return ResourceMgr.Instance.GetStringValue(_tlDesc);
            }
            catch (System.Exception excp)
            {
                Jalvivik.Common.Logger.Instance.Error("AVUtils ThreatLevelDesc: level:" + level + ", Error - " + excp.Message, false);
            }
            //unknown levels
            return ResourceMgr.Instance.GetStringValue("JID_Unknown");
        }
        /// <summary>
        /// Passes the mode's number as a string, so key choice, the import flag and error logging
        /// stay in the string overload.
        /// </summary>
        public static String ScanModeAsText(this ScanMode scanMode, bool importQurantineScan = false)
        {
            return ScanModeAsText(((int)scanMode).ToString(), importQurantineScan);
        }
        /// <summary>
        /// Extension on string, so a stored number such as "3".ScanModeAsText() works too. A true
        /// importQurantineScan ignores the mode and returns the import text before any parsing.
        /// Otherwise a parse failure leaves _scanMode at JID_Unknown, and the lookup after the
        /// catch still runs. A null string converts to 0 and reads as scanModeUnknown.
        /// </summary>
        public static String ScanModeAsText(this string scanMode, bool importQurantineScan = false)
        {
            string _scanMode = "JID_Unknown";
            try
            {
                if (importQurantineScan)
                {
                    return ResourceMgr.Instance.GetStringValue("JID_CC_ImportQurantineScanName");
                }
                ScanMode _enumScanMode = (ScanMode)System.Convert.ToInt32(scanMode);
                switch (_enumScanMode)
                {
                    // Key names do not track member names here: scanModeSystemScan reads
                    // JID_QuickScan and scanModeQuickScan reads JID_QuickScanV2.
                    case ScanMode.scanModeSystemScan:
                        _scanMode = "JID_QuickScan";
                        break;
                    case ScanMode.scanModeQuickScan:
                        _scanMode = "JID_QuickScanV2";
                        break;
                    case ScanMode.scanModeLearningScan:
                        _scanMode = "JID_OptimizationScan";
                        break;
                    case ScanMode.scanModeFullScan:
                        _scanMode = "JID_FullScan";
                        break;
                    case ScanMode.scanModeCustomScan:
                        _scanMode = "JID_CustomScan";
                        break;
                    case ScanMode.scanModeShellScan:
                        _scanMode = "JID_ShellScan";
                        break;
                    case ScanMode.scanModeScheduledScan:
                        _scanMode = "JID_ScheduledScan";
                        break;
                    case ScanMode.scanModeOnAccess:
                        _scanMode = "JID_OnAccessScan";
                        break;
                    case ScanMode.scanModeApplicationControl:
                        _scanMode = "JID_ApplicationControlScan";
                        break;
                    case ScanMode.scanModeURLScan:
                        _scanMode = "JID_WebFilteringScan";
                        break;
                    case ScanMode.scanModeDownloadScan:
                        _scanMode = "JID_DownloadScan";
                        break;
                    case ScanMode.scanModeCamMicScan:
                        _scanMode = "JID_PrivacyScan";
                        break;
                    // scanModeUnknown (0) maps to the all-modes text; only numbers with no case,
                    // such as 13 or 99, reach JID_Unknown.
                    case ScanMode.scanModeUnknown:
                        _scanMode = "JID_ScanMode_All";
                        break;
                    default:
                        _scanMode = "JID_Unknown";
                        break;
                }
            }
            catch (Exception excp)
            {
                Jalvivik.Common.Logger.Instance.Error("AVUtils ScanMode: scanMode:" + scanMode + ", Error - " + excp.Message, false);
            }
            return ResourceMgr.Instance.GetStringValue(_scanMode);
        }
        /// <summary>
        /// Builds a comma-separated list of localized action names. Names follow the order of the
        /// checks below, not bit order: StillInfected|Cleaned (0x88) lists the Infected text before
        /// the Disinfected text. AutoRemediation and QuarantinedImported appear only with
        /// forInternalLogging, and then as fixed English phrases. For display, a mask holding only
        /// those bits therefore yields an empty string. Any exception is logged and the result is
        /// the JID_Unknown text.
        /// </summary>
        public static String ObjectActionsAsText(
            AVUtils.ObjectActionFlags actions,
            bool filterDuplications = false, bool forInternalLogging = false)
        {
            string tmp;
            try {
                List<String> _actions = new List<String>();
                // A local copy, so the filtering below leaves the value the catch logs untouched.
                ObjectActionFlags _flags = actions;
                // Two overlapping pairs are reduced first: AskUser wins over NoActionTaken, and
                // Deleted wins over Quarantined. Example: 0x36
                // (NoActionTaken|AskUser|Deleted|Quarantined) becomes 0x14, which lists ask-user
                // and then deleted.
                if (filterDuplications)
                {
                    // filter out the duplicated ACT_No_action_taken, if ACT_Ask_user, ACT_No_action_taken and ACT_Ask_user both in BitArr
                    if (((_flags & ObjectActionFlags.objectActionNoActionTaken) == ObjectActionFlags.objectActionNoActionTaken
                        && (_flags & ObjectActionFlags.objectActionAskUserRemediation) == ObjectActionFlags.objectActionAskUserRemediation))
                    {
                        _flags = _flags & ~ObjectActionFlags.objectActionNoActionTaken;
                    }
                    if (((_flags & ObjectActionFlags.objectActionDeleted) == ObjectActionFlags.objectActionDeleted
                        && (_flags & ObjectActionFlags.objectActionQuarantined) == ObjectActionFlags.objectActionQuarantined))
                    {
                        _flags = _flags & ~ObjectActionFlags.objectActionQuarantined; // if Deleted, Quarantine UI disabled
                    }
                }
                // Unknown is an ordinary bit here, so it is listed alongside any other set bits.
                if ((_flags & ObjectActionFlags.objectActionUnknown) == ObjectActionFlags.objectActionUnknown)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_Unknown"));
                }
                if ((_flags & ObjectActionFlags.objectActionNoActionTaken) == ObjectActionFlags.objectActionNoActionTaken)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_NoActionTaken"));
                }
                if ((_flags & ObjectActionFlags.objectActionAskUserRemediation) == ObjectActionFlags.objectActionAskUserRemediation)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_AskUserRemediation"));
                }
                if ((_flags & ObjectActionFlags.objectActionStillInfected) == ObjectActionFlags.objectActionStillInfected)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_Infected"));
                }
                if ((_flags & ObjectActionFlags.objectActionCleaned) == ObjectActionFlags.objectActionCleaned)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_Disinfected"));
                }
                if ((_flags & ObjectActionFlags.objectActionDeleted) == ObjectActionFlags.objectActionDeleted)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_Deleted"));
                }
                if ((_flags & ObjectActionFlags.objectActionBlocked) == ObjectActionFlags.objectActionBlocked)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_Blocked"));
                }
                if ((_flags & ObjectActionFlags.objectActionQuarantined) == ObjectActionFlags.objectActionQuarantined)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_Quarantined"));
                }
                if ((_flags & ObjectActionFlags.objectActionRebootRequired) == ObjectActionFlags.objectActionRebootRequired)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_RebootRequiredAction"));
                }
                if ((_flags & ObjectActionFlags.objectActionManualCleanRequired) == ObjectActionFlags.objectActionManualCleanRequired)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_ManualCleanupRequired"));
                }
                if ((_flags & ObjectActionFlags.objectActionPasswordProtected) == ObjectActionFlags.objectActionPasswordProtected)
                {
                    _actions.Add(ResourceMgr.Instance.GetStringValue("JID_PasswordProtected"));
                }
                if (forInternalLogging)
                {
                    if ((_flags & ObjectActionFlags.objectActionAutoRemediation) == ObjectActionFlags.objectActionAutoRemediation)
                    {
                        _actions.Add("Threat detected and remediated");
                    }

                    if ((_flags & ObjectActionFlags.objectActionQuarantinedimported) == ObjectActionFlags.objectActionQuarantinedimported)
                    {
                        _actions.Add("Imported quarantine object");
                    }
                }
                // The separator goes only between entries; an empty mask returns "" rather than
                // the unknown text.
                String _aResult = "";
                foreach (String _action in _actions)
                {
                    if (!String.IsNullOrEmpty(_aResult))
                    {
                        _aResult += ", ";
                    }
                    _aResult += _action;
                }
                return _aResult;
            }
            catch (System.Exception excp)
            {
                Jalvivik.Common.Logger.Instance.Error(string.Format("AVUtils ThreatAction: status:{0}, Error - {1}", actions, excp.Message), false);
            }
            return ResourceMgr.Instance.GetStringValue("JID_Unknown");
        }
        /// <summary>
        /// Returns the member's own name as plain text, not a localized resource. The int parameter
        /// shares its name with the ScanStatus enum, which is why the case labels spell the type
        /// out in full. A number outside 0–6 throws in the default branch; the catch logs it and
        /// "OperationError" is returned.
        /// </summary>
        public static String ScanStatusDisplayStr(int ScanStatus)
        {
            string ScanStatusStr = string.Empty;
            try
            {
                ScanStatus currScanStatus = (ScanStatus)(ScanStatus);
                switch (currScanStatus)
                {
                    case ObjectModule.AVUtils.ScanStatus.scanStatusUnknown:
                        ScanStatusStr = "scanStatusUnknown";
                        break;
                    case ObjectModule.AVUtils.ScanStatus.scanStatusRunning:
                        ScanStatusStr = "scanStatusRunning";
                        break;
                    case ObjectModule.AVUtils.ScanStatus.scanStatusPaused:
                        ScanStatusStr = "scanStatusPaused";
                        break;
                    case ObjectModule.AVUtils.ScanStatus.scanStatusSnoozed:
                        ScanStatusStr = "scanStatusSnoozed";
                        break;
                    case ObjectModule.AVUtils.ScanStatus.scanStatusAborted:
                        ScanStatusStr = "scanStatusAborted";
                        break;
                    case ObjectModule.AVUtils.ScanStatus.scanStatusFailed:
                        ScanStatusStr = "scanStatusFailed";
                        break;
                    case ObjectModule.AVUtils.ScanStatus.scanStatusCompleted:
                        ScanStatusStr = "scanStatusCompleted";
                        break;
                    default:
                        throw new Exception(string.Format("Unsupported scan status:{0}", currScanStatus));
                }
                return ScanStatusStr;
            }
            catch (Exception excp)
            {
                Jalvivik.Common.Logger.Instance.Error(string.Format("AVUtils ScanStatusDisplayStr: ScanStatus:{0}, Error - {1}", ScanStatus, excp.Message), true);
            }
            return "OperationError";
        }
        /// <summary>
        /// The eleven modes from 1 to 12 other than URL scan map to the anti-virus feature, and URL
        /// scan alone maps to the malware-plugin feature. Everything else, including
        /// scanModeUnknown and every mode from 13 up, maps to UnknownFeature.
        /// </summary>
        public static Jalvivik.ObjectModule.Net.FeatureType ScanModeToFeatureType(AVUtils.ScanMode scanMode)
        {
            switch(scanMode)
            {
                case ScanMode.scanModeQuickScan:
                case ScanMode.scanModeSystemScan:
                case ScanMode.scanModeFullScan:
                case ScanMode.scanModeScheduledScan:
                case ScanMode.scanModeCustomScan:
                case ScanMode.scanModeShellScan:
                case ScanMode.scanModeDownloadScan:
                case ScanMode.scanModeCamMicScan:
                case ScanMode.scanModeApplicationControl:
                case ScanMode.scanModeOnAccess:
                case ScanMode.scanModeLearningScan:
                    return Jalvivik.ObjectModule.Net.FeatureType.AntiVirusFeature;
                case ScanMode.scanModeURLScan:
                    return Jalvivik.ObjectModule.Net.FeatureType.MalwarePluginFeature;
                default:
                    return Jalvivik.ObjectModule.Net.FeatureType.UnknownFeature;
            }
        }
        /// <summary>
        /// Plain data holder with no constructor, so ScanPaths and the strings start null and the
        /// numeric fields zero until assigned.
        /// </summary>
        public class RunningScanData
        {
            public String Name;
            public int ScanStartTime;
            public ScanMode ScanMode;
            public ScanStatus ScanStatus;
            public String ScanID;
            public Common.TaskVisibilityType VisibilityType;
            public UInt32 ScanProgress;
            public List<string> ScanPaths;
        }
    }
}
