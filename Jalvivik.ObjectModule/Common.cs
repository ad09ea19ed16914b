/*
 * Shared contracts for the product's features: delegates for storage requests and status events,
 * the status, report and exclusion enums, and the interfaces that products, features and
 * categories implement. IBaseProduct carries the lifecycle: start, stop with the threads and tasks
 * to end, suspend, resume and scheduler notifications. IBaseFeature adds the full feature surface,
 * from install and entitlement through scans, updates, reports and remediation. IBaseCategory adds
 * a secured check that fills reasons per key. A second namespace holds the allow and deny list
 * model for application control.
 */
using System;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Backup;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ServiceProcess;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.AppsMgr;

namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// Signature for storage requests: a sender name, the feature, the packet, and a timeout in
    /// milliseconds.
    /// </summary>
    public delegate bool databaseStorRequest(string sender, FeatureType feature, GenericPacket packet, int timeoutMillSeconds);
    public delegate void secureStatusChanged(object sender, FeatureStatus secureArgs);
    public delegate void entitlementStatusChanged(object sender, object data);

    public enum ProtectionStatus
    {
        Off = 0,
        On = 1,
        Snooze = 2,
    }

    public enum WatcherType
    {
        WatcherTypeClient = 0,
        WatcherTypeServer,
        WatcherTypeInvalid
    }

    public enum SecStatusChangedCallReason
    {
        ScanCompleted = 0,
        MalwareDetect = 1,
        SigUpdateCompleted = 2,
        ProductUpdateCompleted = 3,
        EntitlementStatusChanged = 4,
        SecureStatusChange = 5,
    }

    public interface IBaseProduct
    {
        bool OnStart(object privateData = null);
        bool OnStop(List<Thread> threads, List<Task> tasks);
        bool OnEarlyResume();
        bool OnResume();
        bool OnSuspend();
        void OnSchedulerNotify(RunTaskArgs args);
    }

    /// <summary>
    /// Besides IBaseProduct's lifecycle, it exposes a status event and methods that mostly take a
    /// channel id or a data string and return bool, strings or lists.
    /// </summary>
    public interface IBaseFeature : IBaseProduct
    {
        event secureStatusChanged _onSecureStatusChangeEvent;

        bool IsInstalled();

        bool IsEntitled(string data, out string reason);

        bool OnEntitlementStatusChange();

        bool OnSettingsChange();

        string GetDescription();

        bool Install(string channelid ,out string errorMsg);

        bool UnInstall();

        bool Configure(string data);

        string GetProperties(bool refresh);

        string GetProtectionStatus();

        string GetSecuredProtectionStatus();

        bool Snooze(int millsecondsTimeout);

        bool SetProtectionStatus(string status);

        bool IsUpToDate();

        FeatureStatus IsSecured();

        List<string> IsAlerted();

        List<ReportLineNotificationCenter> GetWarnings();

        List<ReportLineNotificationCenter> GetTips();

        bool SecureNow();

        DateTime GetLastSecureTime();

        DateTime GetLastUpdateTime();

        bool ExecuteRemediationCommand(string channelid, RemediationCommand command);

        List<string> GetPolicies(List<string> requestedPolicies);

        bool SetPolicies(List<string> policies);

        bool ScanNow(string channelid, string data);

        ReportLineEx ScanNowSync(string channelid, string data);

        bool SetScanActions(string channelid, string data);

        SecureNowProperties GetSecureNowProperties();

        bool CancelScanNow(string channelid);

        bool SuspendScanNow(string channelid);

        bool ResumeScanNow(string channelid);

        bool UpdateNow(string channelid, bool manualUpdate);

        bool CancelUpdateNow(string channelid);

        List<string> GetHistoryRecords(string data);

        List<string> GetScanReport(string channelid);

        List<string> GetScanDetectionReport(string detectionID, string caller);

        List<string> GetQuickReport(string data);

        List<string> GetFullReport(string data);

        FeatureStatistics GetStatistics(string type, string data);

        object GetTelemetryStatistics(string type, string data);

        List<string> GetInSecuredItems(string data);

        bool DeleteInSecuredItems(List<string> ids, string data);

        bool RestoreInSecuredItems(List<string> ids, string data);

        List<ResponseActionItem> ExecuteActions(List<RequestActionItem> actions);

        bool IsDisabled();

        void OnSessionChange(SessionChangeDescription changeDescription);

        void OnControllerReady();
    }
    
    public interface IBaseCategory : IBaseProduct
    {
        bool IsSecured(Dictionary<string, List<string>> reason);
    }

    public delegate void RunTaskHandler(object sender, RunTaskArgs args);

    /// <summary>
    /// Each member after unknown is a single bit (1, 2, 4, 8, 16), so values can be OR-ed even
    /// without [Flags]; allow with file path is 0x11.
    /// </summary>
    public enum WSAExcludeItemType : int
    {
        excludeTypeUnknown = 0x00,
        excludeTypeAllow = 0x01,
        excludeTypeBlock = 0x02,
        excludeTypeMonitor = 0x04,
        excludeTypeHidden = 0x8,
        excludeTypeFilePath = 0x10,
    };

    /// <summary>
    /// Declaration order sets the numbers, from None 0 and Normal 1 up to Invalid 9, so inserting a
    /// member shifts every later value.
    /// </summary>
    public enum ReportSeverity
    {
        None = 0,
        Normal,
        Low,
        Medium,
        High,
        Bullet,
        BulletIdented,
        Tooltip,
        MediumPaused,
        Invalid
    };

    public enum ReportTimeFormat
    {
        Unknown = 0,
        DateOnly,
        DateTime,
        None
    };

    public enum ReportLineFormat
    {
        Unknown = 0,
        IconTextHighLightedTextButton,
        TextIconHighLightedTextButton,
        TwoColumns,
        TextBold,
        LinkSubTextLink
    };

    public enum ButtonAction
    {
        Unknown = 0,
        Refresh,
        RenewNow
    }

    public enum EventPriority
    {
        Low = 0,
        High = 1,
    }

    public enum EventViewerIconType
    {
        Ok = 0,
        Attention = 1,
        Error = 2,
    }

    /// <summary>
    /// Flag bits that combine: AutoScan | OnDemand is 3, and None is 0.
    /// </summary>
    [Flags]
    public enum AVExcludeMask : int
    {
        None = 0,
        AutoScan = 1 << 0,
        OnDemand = 1 << 1,
        Invisible = 1 << 2,
        AtpInjectionExclusion = 1 << 3,
        att_EXCLUDE_ATC_MONITORING = 1 << 4
    }
}

namespace Jalvivik.ObjectModule.ApplicationControl
{
    /// <summary>
    /// AllowList 0 and DenyList 1 follow the default numbering; None is pinned to -1 so it stays
    /// outside that range.
    /// </summary>
    public enum Group : int
    {
        AllowList = 0,
        DenyList,
        /// <summary>
        /// Not on either list yet (a new item).
        /// </summary>
        None = -1
    }

    public class ApplicationItem
    {
        /// <summary>
        /// Both factories build a path-only entry with ID -1, an empty checksum, and UI and Engine
        /// set to 1; only the group differs.
        /// </summary>
        public static ApplicationItem GeteAllowedItem(string appPath)
        {
            return new ApplicationItem(-1, Group.AllowList, appPath, string.Empty, 1 , 1 );
        }

        public static ApplicationItem GeteDeniedItem(string appPath)
        {
            return new ApplicationItem(-1, Group.DenyList, appPath, string.Empty, 1, 1);
        }

        /// <summary>
        /// Sets every property straight from its arguments, with no checks on any value.
        /// </summary>
        public ApplicationItem(int id, Group groupID, string appPath, string appCheckSum, int ui, int engine)
        {
            this.ID = id;
            this.GroupID = groupID;
            this.ApplicationCheckSum = appCheckSum;
            this.ApplicationPath = appPath;
            this.UI = ui;
            this.Engine = engine;
        }

        public int ID { get; set; }

        public Group GroupID { get; set; }

        public string ApplicationCheckSum { get; set; }

        public string ApplicationPath { get; set; }

        public int UI { get; set; }

        public int Engine { get; set; }
    }
}
