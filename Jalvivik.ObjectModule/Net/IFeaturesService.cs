/*
 * WCF service contract for per-feature operations. Most operations take a FeatureType naming the
 * feature they target; GetProperties and SecureProductNow take a ProductType instead. Data mostly
 * travels as strings or lists of strings, with a few typed results such as FeatureStatus,
 * ReportLineEx, SecureNowProperties and FeatureStatistics. No operation sets IsOneWay, so every
 * call is request-reply. Even the void OnSessionChange and OnControllerReady make the caller wait
 * for the reply.
 */
using Jalvivik.ObjectModule.Devices;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceProcess;


namespace Jalvivik.ObjectModule.Net
{

    /// <summary>
    /// The IProductSuite Service
    /// </summary>
    [ServiceContract()]
    public interface IFeaturesService : IBaseProduct
    {
        #region Base Feature Methods

        [OperationContract]
        bool DatabaseStore(FeatureType feature, string sender, string packet, int timeoutMillSeconds);

        [OperationContract]
        bool Ping(FeatureType feature);

        [OperationContract]
        bool IsInstalled(FeatureType feature);

        /// <summary>
        /// reason is an out parameter, which WCF sends back in the same reply message as the bool.
        /// </summary>
        [OperationContract]
        bool IsEntitled(FeatureType feature, string data, out string reason);

        [OperationContract]
        bool OnEntitlementStatusChange(FeatureType feature);

        [OperationContract]
        string GetDescription(FeatureType feature);

        /// <summary>
        /// error travels back in the reply alongside the bool, just as reason does for IsEntitled.
        /// </summary>
        [OperationContract]
        bool Install(FeatureType feature, string channelid, out string error);

        [OperationContract]
        bool UnInstall(FeatureType feature);

        [OperationContract]
        bool Configure(FeatureType feature, string data);

        /// <summary>
        /// Takes a ProductType instead of a FeatureType, together with the caller's process ID.
        /// </summary>
        [OperationContract]
        string GetProperties(ProductType product, bool refresh, int callerPID);

        [OperationContract]
        string GetProtectionStatus(FeatureType feature);

        [OperationContract]
        bool Snooze(FeatureType feature, int millsecondsTimeout);

        [OperationContract]
        bool SetProtectionStatus(FeatureType feature, string status);

        #endregion

        #region Protec Methods

        [OperationContract]
        bool ExecuteRemediationCommand(FeatureType feature, string channelid, Net.RemediationCommand command);

        [OperationContract]
        bool IsUpToDate(FeatureType feature);

        /// <summary>
        /// Unlike IsUpToDate, which returns a bool, this returns the richer FeatureStatus type.
        /// </summary>
        [OperationContract]
        FeatureStatus IsSecured(FeatureType feature);

        [OperationContract]
        bool SecureProductNow(ProductType productType, string channelID);

        [OperationContract]
        System.DateTime GetLastSecureTime(FeatureType feature);

        [OperationContract]
        System.DateTime GetLastUpdateTime(FeatureType feature);

        [OperationContract]
        List<string> GetPolicies(FeatureType feature, List<string> requestedPolicies);

        [OperationContract]
        bool SetPolicies(FeatureType feature, List<string> policies);

        /// <summary>
        /// ScanNow replies with only a bool, while ScanNowSync takes the same three arguments and
        /// returns a ReportLineEx in its reply.
        /// </summary>
        [OperationContract]
        bool ScanNow(FeatureType feature, string channelid, string data);

        [OperationContract]
        Jalvivik.ObjectModule.ReportLineEx ScanNowSync(FeatureType feature, string channelid, string data);

        [OperationContract]
        bool SetScanActions(FeatureType feature, string channelid, string data);

        [OperationContract]
        Jalvivik.ObjectModule.SecureNowProperties GetSecureNowProperties(FeatureType feature);

        /// <summary>
        /// CancelScanNow, SuspendScanNow and ResumeScanNow take only the feature and a channelid,
        /// with no data argument.
        /// </summary>
        [OperationContract]
        bool CancelScanNow(FeatureType feature, string channelid);

        [OperationContract]
        bool SuspendScanNow(FeatureType feature, string channelid);

        [OperationContract]
        bool ResumeScanNow(FeatureType feature, string channelid);

        [OperationContract]
        bool UpdateNow(FeatureType feature, string channelid, bool manualUpdate);

        [OperationContract]
        bool CancelUpdateNow(FeatureType feature, string channelid);

        [OperationContract]
        List<string> GetHistoryRecords(FeatureType feature, string data);

        [OperationContract]
        List<string> GetScanReport(FeatureType feature, string channelid);

        [OperationContract]
        List<string> GetScanDetectionReport(FeatureType feature, string detectionID, string caller);

        [OperationContract]
        List<string> GetQuickReport(FeatureType feature, string data);

        [OperationContract]
        List<string> GetFullReport(FeatureType feature, string data);

        [OperationContract]
        Jalvivik.ObjectModule.FeatureStatistics GetStatistics(FeatureType feature, string type, string data);

        [OperationContract]
        List<string> GetInSecuredItems(FeatureType feature, string data);

        /// <summary>
        /// DeleteInSecuredItems and RestoreInSecuredItems both take a list of string IDs plus a
        /// data string.
        /// </summary>
        [OperationContract]
        bool DeleteInSecuredItems(FeatureType feature, List<string> ids, string data);

        [OperationContract]
        bool RestoreInSecuredItems(FeatureType feature, List<string> ids, string data);

        /// <summary>
        /// Takes and returns typed lists of RequestActionItem and ResponseActionItem, where the
        /// neighbouring operations use strings.
        /// </summary>
        [OperationContract]
        List<ResponseActionItem> ExecuteActions(FeatureType feature, List<RequestActionItem> actions);

        [OperationContract]
        List<string> ExecuteOperation(FeatureType feature, string data);

        [OperationContract]
        Dictionary<string, string> GetOverviewData(FeatureType feature);

        /// <summary>
        /// SessionChangeDescription comes from System.ServiceProcess, which is why that namespace
        /// is imported.
        /// </summary>
        [OperationContract]
        void OnSessionChange(SessionChangeDescription changeDescription);

        [OperationContract]
        void OnControllerReady();
        #endregion

    }
}
