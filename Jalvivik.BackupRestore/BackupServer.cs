/*
 * Gathers backup account details, last-backup times and history reports for the local machine. It
 * does this by combining a local backup agent, reached over a named pipe through the SDK client,
 * with two SOAP services for account management and entity monitoring. A single instance is
 * created, and OnStart must run first because it builds both SOAP channels and sets the ready flag
 * that every query checks. Account properties come from signing in to the agent and are cached.
 * Their EntityId and Login then drive the monitoring-service history queries.
 * GetHistoryEventsForAccount turns raw events into LocalHistoryEvent JSON, which the report
 * methods parse again to total or format. Most failures are logged and turned into null, an empty
 * string or a default result instead of being thrown.
 */
using Newtonsoft.Json;
using Jalvivik.BackupRestore;
using Jalvivik.BackupRestore.AccountManagementService;
using Jalvivik.BackupRestore.EntityMonitoringService;
using Jalvivik.Common;
using Jalvivik.Gateway;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Reports;
using SOS.SDK;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
// The account and monitoring services both define these names; the agent SDK and the monitoring service are the ones used here.
using EventBackupType = Jalvivik.BackupRestore.EntityMonitoringService.EventBackupType;
using EventFilter = Jalvivik.BackupRestore.EntityMonitoringService.EventFilter;
using GetAccountInfoRequest = SOS.SDK.Contracts.DataContracts.Requests.GetAccountInfoRequest;
using GetAccountInfoResponse = SOS.SDK.Contracts.DataContracts.Responses.GetAccountInfoResponse;
using GetHistoryEventsRequest = Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsRequest;

namespace Jalvivik.BackupRestore;
/// <summary>
/// The only IBaseProduct lifecycle hooks that change state are OnStart and OnStop; the suspend and
/// resume hooks do nothing.
/// </summary>
public class BackupServer : IBaseProduct
{
    #region cons

    /// <summary>
    /// Static field initializers run in textual order, so these two credential fields are set
    /// before _instance is constructed. That order matters because constructing _instance runs the
    /// _entityAuthHeader initializer, which reads them. If they were moved below _instance, the
    /// header would be built from null values.
    /// </summary>
    private static SecureString _entityUser = CryptoHelperOnce.ToSecureString(CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.BackupUser));
    private static SecureString _entityPassword = CryptoHelperOnce.ToSecureString(CryptoHelperOnce.DecryptEncodedWString(GlobalVar.Data.BackupPWD));

    /// <summary>
    /// This is the sole instance, created eagerly during type initialization. The private
    /// constructor below prevents any other instance from being created.
    /// </summary>
    private static readonly BackupServer _instance = new();

    /// <summary>
    /// Only Initialize sets this to true, and only after both channels exist; OnStop sets it back
    /// to false. Every query checks it before touching a channel and throws
    /// InvalidOperationException when it is false. Most queries catch that exception themselves and
    /// log it.
    /// </summary>
    private bool _ready;

    private BackupServer()
    {
    }

    #endregion cons

    #region Public Methods

    /// <summary>
    /// This is the channel proxy created in Initialize. It stays null until OnStart succeeds.
    /// </summary>
    private AccountManagementServiceSoap _accountManagementServiceSoap;

    /// <summary>
    /// The proxy for all history and recovery queries. It is created in Initialize from the same
    /// binding as the account channel.
    /// </summary>
    private EntityMonitoringService.EntityMonitoringServiceSoap _entityMonitoringServiceSoap;

    /// <summary>
    /// This is a lazily filled cache. The first report or last-backup method that finds it null
    /// calls GetBackupAccountProperties(true) and stores the result here. Nothing in this class
    /// resets it, so later calls keep using the same EntityId and Login. If the fetch returns null,
    /// the next call tries again.
    /// </summary>
    private BackupAccountProperties _backupAccountProperties;

    /// <summary>
    /// This header is sent with every monitoring request. It is built once per instance by
    /// converting the two SecureString fields back into plain strings.
    /// </summary>
    private EntityMonitoringService.AuthHeader _entityAuthHeader = new EntityMonitoringService.AuthHeader
    {
        UserName = CryptoHelperOnce.ToPlainString(_entityUser),
        Password = CryptoHelperOnce.ToPlainString(_entityPassword)
    };

    /// <summary>
    /// Callers use this accessor to reach the single instance; OnStart must be called on it before
    /// any query.
    /// </summary>
    public static BackupServer Instance { get { return _instance; } }

    /// <summary>
    /// Returns true even when Initialize fails. In that case the failure only shows up later, as
    /// "Object not ready." errors logged by each query.
    /// </summary>
    public bool OnStart(object privateData = null)
    {
        Initialize();
        return true;
    }

    public bool OnStop(List<Thread> threads, List<Task> tasks)
    {
        // Clearing the flag makes later queries fail fast. The thread and task lists are not
        // touched, and the channel fields stay as they are until a later OnStart replaces them.
        _ready = false;
        return true;
    }

    public bool OnEarlyResume()
    {
        return true;
    }

    public bool OnResume()
    {
        return true;
    }

    public bool OnSuspend()
    {
        return true;
    }

    /// <summary>
    /// Scheduler notifications are accepted and ignored.
    /// </summary>
    public void OnSchedulerNotify(RunTaskArgs args)
    {
    }

    /// <summary>
    /// Any exception here is logged and leaves _ready false. A bad URL or a binding error therefore
    /// shows up only later, when a query refuses to run.
    /// </summary>
    private void Initialize()
    {
        try
        {
            // The resolve handler is registered before any channel is built. That way it is
            // already in place for assembly loads that happen while the channel factories are
            // created.
            AppDomain.CurrentDomain.AssemblyResolve += BackupRestoreCommon.MyResolveEventHandler;
            // The security mode follows the service URLs' scheme (Transport for https, None for
            // http). Both channels share the same binding, which allows messages up to 2097152000
            // bytes (about 2 GB), so large history pages fit.
            var securityMode = new Uri(URLs.AccountManagementServiceUrl).Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None;
            var basicHttpBinding = new BasicHttpBinding(securityMode)
            {
                MaxReceivedMessageSize = 2097152000L,
                MaxBufferSize = 2097152000
            };
            // Both factories reuse the one binding, whose security mode was chosen from the
            // account management URL alone. The monitoring URL must therefore use the same scheme
            // for its channel to be created with that binding.
            var address = new EndpointAddress(URLs.AccountManagementServiceUrl);
            var channelFactory = new ChannelFactory<AccountManagementServiceSoap>(basicHttpBinding, address);
            _accountManagementServiceSoap = channelFactory.CreateChannel(address);
            var address2 = new EndpointAddress(URLs.EntityMonitoringServiceUrl);
            var channelFactory2 = new ChannelFactory<EntityMonitoringService.EntityMonitoringServiceSoap>(basicHttpBinding, address2);
            _entityMonitoringServiceSoap = channelFactory2.CreateChannel(address2);
            // This is set last, so a true flag means both channel proxies were created without an
            // exception.
            _ready = true;
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"Initialize Error - {ex.Message}");
        }
    }

    /// <summary>
    /// Connects the client, subscribes a handler that refreshes the token when it expires, then
    /// signs in with the given token and returns only the Identity. It returns null when the object
    /// is not ready or when connecting or signing in throws. The caller can tell that null apart
    /// from success, but not the reason for it.
    /// </summary>
    public IdentityContract SignInWithServerAuthToken(IInfrascaleClient client, string account, string authenticationToken)
    {
        try
        {
            if (!_ready)
            {
                throw new InvalidOperationException("Object not ready.");
            }

            // A new named-pipe client to the local backup agent is created only when no client is
            // passed, so the caller's own client object is the one that connects and signs in here,
            // and GetBackupAccountProperties calls GetAccountInfo on that connected instance.
            client ??= new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);
            client.Connect();
            // Each call adds one more handler to the client's event. The handler fetches a fresh
            // token from BackupRestoreMgr.Login and signs in again with it. It then passes the
            // token from that sign-in response to UpdateServerAuthToken. This work runs on its own
            // task, so this method's catch block does not cover exceptions thrown there.
            client.ServerAuthTokenExpired += delegate
            {
                Logger.Instance.Trace("SignInWithServerAuthToken ServerAuthTokenExpired event occoured - trying to sign-in again to refresh token");
                Task.Factory.StartNew(delegate
                {
                    var signInResponse = client.SignIn(new SignInRequest
                    {
                        Credentials = new CredentialsContract
                        {
                            Login = account,
                            ServerAuthToken = BackupRestoreMgr.Login()
                        }
                    });
                    Logger.Instance.Trace("SignInWithServerAuthToken ServerAuthTokenExpired event occoured - received a new server auth token");
                    client.UpdateServerAuthToken(new UpdateServerAuthTokenRequest
                    {
                        AccountLogin = account,
                        NewServerAuthToken = signInResponse.ServerAuthToken
                    });
                    Logger.Instance.Trace("SignInWithServerAuthToken ServerAuthTokenExpired event occoured - updated the client with new server auth token");
                });
            };
            // Only the Identity from the response is returned; the server auth token in the
            // sign-in response is not kept by this method.
            return client.SignIn(new SignInRequest
            {
                Credentials = new CredentialsContract
                {
                    Login = account,
                    ServerAuthToken = authenticationToken
                }
            }).Identity;
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"SignInWithServerAuthToken Error - {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// The readiness check sits outside the try block, so when the object is not ready this method
    /// throws to its caller instead of returning null. Otherwise it reuses GetLastBackupStats over
    /// GlobalVar.BackupOverviewOverLastXDays days. The summed item count is narrowed to int, and
    /// the summed size is passed through unchanged. It returns null when the stats are unavailable
    /// or anything throws.
    /// </summary>
    public ROI getROI(ProductType _productType)
    {
        ROI? result = null;

        if (!_ready)
        {
            throw new InvalidOperationException("ROI: Object not ready.");
        }

        try
        {
            if (!_ready)
            {
                throw new InvalidOperationException("Object not ready.");
            }

            ScanStatistics? lastBackupStats = GetLastBackupStats(_productType, GlobalVar.BackupOverviewOverLastXDays);

            if (lastBackupStats == null)
            {
                throw new InvalidOperationException("ROI: GetLastBackupStats Failed");
            }

            result = new ROI();
            result.filesuploaded = (int)lastBackupStats.lastNumberOfItems;
            result.bytesuploaded = lastBackupStats.lastOverallSize;
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"getROI Error - {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// Gets a token from BackupRestoreMgr.Login and the username from
    /// BackupRestoreMgr.GetAccountStatus. It then signs in to the agent through a fresh client and
    /// asks that client for account info. An empty token or a null status returns null directly; a
    /// null identity or any exception also ends in null. The method does not store its result; the
    /// callers assign it to _backupAccountProperties.
    /// </summary>
    public BackupAccountProperties? GetBackupAccountProperties(bool refresh)
    {
        BackupAccountProperties result = new();

        try
        {
            if (!_ready)
            {
                throw new InvalidOperationException("Object not ready.");
            }

            string? userName = string.Empty;

            // A new agent client is created on every call and is not kept once the method returns.
            IInfrascaleClient client = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);
            string authenticationToken = BackupRestoreMgr.Login();
            if (string.IsNullOrEmpty(authenticationToken))
            {
                Logger.Instance.Error("Error retrieving backup auth token from the server");
                return null;
            }

            BackupRestoreMgr.AccountStatus? accountStatusReply = BackupRestoreMgr.GetAccountStatus();

            if (accountStatusReply is null)
            {
                Logger.Instance.Error("Error getting account status from the server");
                return null;
            }

            // The username reported by the server's account status becomes the Login used to sign
            // in to the agent.
            userName = accountStatusReply.Result.Username;

            IdentityContract? identity = SignInWithServerAuthToken(client, userName, authenticationToken);

            if (identity is null)
            {
                throw new Exception("identity is null, Failed to SignInWithServerAuthToken.");
            }

            // The refresh flag is passed straight through; every caller in this class passes true.
            GetAccountInfoResponse? AccountInfoResponse = client.GetAccountInfo(
                new GetAccountInfoRequest
                {
                    Identity = identity,
                    Refresh = refresh
                });

            // Twelve account fields are traced here, but only seven are copied into the result
            // below. The server names and the Exchange and SQL backupset flags are logged only.
            Logger.Instance.Trace($"Login: {AccountInfoResponse.AccountInfo.Login}");
            Logger.Instance.Trace($"SecurityType: {AccountInfoResponse.AccountInfo.SecurityType}");
            Logger.Instance.Trace($"Email: {AccountInfoResponse.AccountInfo.Email}");
            Logger.Instance.Trace($"SendEmailReport: {AccountInfoResponse.AccountInfo.SendEmailReport}");
            Logger.Instance.Trace($"AccountSize: {AccountInfoResponse.AccountInfo.AccountSize}");
            Logger.Instance.Trace($"UsedSpace: {AccountInfoResponse.AccountInfo.UsedSpace}");
            Logger.Instance.Trace($"IsBackupBlockedDueToAccountOverQuota: {AccountInfoResponse.AccountInfo.IsBackupBlockedDueToAccountOverQuota}");
            Logger.Instance.Trace($"CurrentBackupServerName: {AccountInfoResponse.AccountInfo.CurrentBackupServerName}");
            Logger.Instance.Trace($"CurrentUploadServerName: {AccountInfoResponse.AccountInfo.CurrentUploadServerName}");
            Logger.Instance.Trace($"EntityId: {AccountInfoResponse.AccountInfo.EntityId}");
            Logger.Instance.Trace($"HasConfiguredExchangeBackupset: {AccountInfoResponse.AccountInfo.HasConfiguredExchangeBackupset}");
            Logger.Instance.Trace($"HasConfiguredMsSqlBackupset: {AccountInfoResponse.AccountInfo.HasConfiguredMsSqlBackupset}");

            result.AccountSize = AccountInfoResponse.AccountInfo.AccountSize;
            result.Email = AccountInfoResponse.AccountInfo.Email;
            result.EntityId = AccountInfoResponse.AccountInfo.EntityId;
            result.IsBackupBlockedDueToAccountOverQuota = AccountInfoResponse.AccountInfo.IsBackupBlockedDueToAccountOverQuota;
            result.Login = AccountInfoResponse.AccountInfo.Login;
            result.SendEmailReport = AccountInfoResponse.AccountInfo.SendEmailReport;
            result.UsedSpace = AccountInfoResponse.AccountInfo.UsedSpace;
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"GetBackupAccountProperties Error - {ex.Message}");
            return null;
        }
        return result;
    }

    /// <summary>
    /// Despite the method name, it returns one total for the whole window rather than a figure per
    /// day. The window runs from now minus daysInterval days. Missing counts and sizes count as
    /// zero. For example, events of (3 files, 100 bytes), (null, 50) and (2, null) give 5 files and
    /// 150 bytes. The result is a serialized SummaryReport, which still has no BackupHistoryTotals
    /// when the account properties or the events are unavailable.
    /// </summary>
    public string GetHistoryTotalsPerDay(ProductType productType, int daysInterval, string machinename)
    {
        SummaryReport summary = new() { BackupSDKType = BackupSDKType.Milero };

        try
        {
            if (!_ready)
            {
                throw new InvalidOperationException("Object not ready.");
            }

            if (_backupAccountProperties is null)
            {
                _backupAccountProperties = GetBackupAccountProperties(true);
            }
            if (_backupAccountProperties is null)
            {
                Logger.Instance.Warn("GetHistoryTotalsPerDay - Backup account properties is not available, cannot generate this report.");
                return NewtonsoftHelper.SerializesObject(summary);
            }

            // With getLast false the service is asked for one page of up to 5000 events, so at
            // most that many are totalled. The machine name filter is applied only when
            // machinename is non-empty.
            var body = GetHistoryEventsForAccount(false, _backupAccountProperties.EntityId, _backupAccountProperties.Login, DateTime.Now.AddDays(-daysInterval), machinename);

            var historyEvents = SerializationHelper.FromJSON<List<LocalHistoryEvent>>(body);

            if (historyEvents != null)
                {
                    long filesCount = 0;
                    long totalBytesSize = 0;
                    foreach (var historyEvent in historyEvents)
                    {
                        filesCount += historyEvent.UploadedFilesCount ?? 0;
                        totalBytesSize += historyEvent.UploadedFilesSize ?? 0;
                    }
                    summary.BackupHistoryTotals = new HistoryTotals() { TotalBytesCount = totalBytesSize, TotalFilesCount = filesCount };
                }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"GetHistoryTotalsPerDay Error - {ex.Message}");
        }
        return NewtonsoftHelper.SerializesObject(summary);
    }

    /// <summary>
    /// Builds one ScanStatistics row per history event in the last daysBack days, newest ClientDate
    /// first. It skips events of type BackupStarted, GeneralNotification and the two NoProgress
    /// types. Each row gets a severity, a relative-time description, upload totals and, for errors
    /// and warnings, hover text from localized format strings. The rows are returned as JSON. The
    /// list is empty when the account properties are missing or anything throws.
    /// </summary>
    public string GetHistoryReport(ProductType productType, int daysBack, string machinename)
    {
        List<ScanStatistics> historyRows = new();

        try
        {
            if (!_ready)
            {
                throw new InvalidOperationException("Object not ready.");
            }

            if (_backupAccountProperties is null)
            {
                _backupAccountProperties = GetBackupAccountProperties(true);
            }
            if (_backupAccountProperties is null)
            {
                Logger.Instance.Warn("GetHistoryReport - Backup account properties is not available, cannot yet generate this report.");
                return NewtonsoftHelper.SerializesObject(historyRows);
            }
            // The event type strings compared here are enum member names, produced by
            // Convert.ToString in GetHistoryEventsForAccount. Every remaining event needs a
            // ClientDate value, because .Value is read below.
            foreach (LocalHistoryEvent historyEvent in SerializationHelper.FromJSON<List<LocalHistoryEvent>>(GetHistoryEventsForAccount(false, _backupAccountProperties.EntityId, _backupAccountProperties.Login, DateTime.Now.AddDays(-daysBack), machinename)).OrderByDescending((LocalHistoryEvent o) => (o.ClientDate)).Where((LocalHistoryEvent x) => x.EventType != "BackupStarted" && x.EventType != "GeneralNotification" && x.EventType != "NoProgressEvent1" && x.EventType != "NoProgressEvent2"))
            {
                ScanStatistics row = new() { backupSDKType = BackupSDKType.Milero };
                Reporter.GetTimeAgoDescription(historyEvent.ClientDate.Value, out row.TimeDescription, out row.TimeDecimal);
                // Indicator maps Ok to Normal, Warning to Medium and Error to High. Any other text
                // maps to None and gets no hover description.
                row.Severity = historyEvent.Indicator.Equals("Ok") ? ReportSeverity.Normal : (historyEvent.Indicator.Equals("Warning") ? ReportSeverity.Medium : (historyEvent.Indicator.Equals("Error") ? ReportSeverity.High : ReportSeverity.None));
                // Only the Online backup type gets a specific label; every other type is shown as
                // "Other".
                row.EventDescription = (historyEvent.EventBackupType.Equals("Online") ? "Online Backup" : "Other");
                row.Time = historyEvent.ClientDate.Value;
                row.lastNumberOfItems = historyEvent.UploadedFilesCount ?? 0;
                row.lastOverallSize = historyEvent.UploadedFilesSize ?? 0;
                row.EventType = historyEvent.EventType;
                // Hover text is chosen in order. An error with a summary formats the event type
                // and the summary. An error without one formats the event type alone. A warning
                // with ErrorFilesCount 4 formats the event type and 4. A warning with no error
                // files, or a count of zero, formats the event type alone.
                if (historyEvent.Indicator.Equals("Error") && !string.IsNullOrEmpty(historyEvent.BackupSummary))
                {
                    row.HoverDescription = string.Format(ResourceMgr.Instance.GetStringValue("JID_BackupHistoryReportHoverErrorWithSummary"), historyEvent.EventType, historyEvent.BackupSummary);
                }
                else if (historyEvent.Indicator.Equals("Error"))
                {
                    row.HoverDescription = string.Format(ResourceMgr.Instance.GetStringValue("JID_BackupHistoryReportHoverError"), historyEvent.EventType);
                }
                else
                {
                    if (historyEvent.Indicator.Equals("Warning") && historyEvent.ErrorFilesCount.HasValue && historyEvent.ErrorFilesCount.Value > 0)
                    {
                        row.HoverDescription = string.Format(ResourceMgr.Instance.GetStringValue("JID_BackupHistoryReportHoverWarningWithErrorFiles"), historyEvent.EventType, historyEvent.ErrorFilesCount.Value);
                    }
                    else if (historyEvent.Indicator.Equals("Warning"))
                    {
                        row.HoverDescription = string.Format(ResourceMgr.Instance.GetStringValue("JID_BackupHistoryReportHoverWarning"), historyEvent.EventType);
                    }
                }
                historyRows.Add(row);
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"GetHistoryReport Error - {ex.Message}");
        }
        return NewtonsoftHelper.SerializesObject(historyRows);
    }

    /// <summary>
    /// DateTime.MinValue, not null, is the value returned when nothing can be read. The lookup is
    /// limited to events from this machine's name.
    /// </summary>
    public DateTime? GetLastBackupTimeFromCloud()
    {
        DateTime? result = DateTime.MinValue;
        try
        {
            if (!_ready)
            {
                throw new InvalidOperationException("Object not ready.");
            }

            if (_backupAccountProperties is null)
            {
                _backupAccountProperties = GetBackupAccountProperties(true);
                if (_backupAccountProperties is null)
                {
                    Logger.Instance.Warn("GetLastBackupTimeFromCloud - Backup account properties is not available.");
                    return result;
                }
            }

            result = GetLastBackupTimeForEntityID(_backupAccountProperties.EntityId, _backupAccountProperties.Login, Environment.MachineName);
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"GetLastBackupTimeFromCloud Error - {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// Sums uploads only from events where both the count and the size are present. For example,
    /// (10 files, 2000 bytes) and (5 files, null) give 10 items and 2000 bytes, whereas
    /// GetHistoryTotalsPerDay would count 15 files. Time is taken from the first event in the
    /// service's order. With an empty event list, First throws after result was created, so the
    /// method returns zeroed stats instead of null.
    /// </summary>
    public ScanStatistics? GetLastBackupStats(ProductType productType, int daysback)
    {
        ScanStatistics? result = null;
        try
        {
            if (!_ready)
            {
                throw new InvalidOperationException("Object not ready.");
            }

            if (_backupAccountProperties is null)
            {
                _backupAccountProperties = GetBackupAccountProperties(true);
                if (_backupAccountProperties is null)
                {
                    Logger.Instance.Warn("GetLastBackupStats - Backup account properties is not available.");
                    return result;
                }
            }

            var body = GetHistoryEventsForAccount(false, _backupAccountProperties.EntityId, _backupAccountProperties.Login, DateTime.Now.AddDays(-daysback), Environment.MachineName);

            var historyEvents = SerializationHelper.FromJSON<List<LocalHistoryEvent>>(body);
            if (historyEvents != null)
            {
                result = new ScanStatistics();
                foreach (var historyEvent in historyEvents)
                {
                    if (historyEvent.UploadedFilesCount.HasValue && historyEvent.UploadedFilesSize.HasValue)
                    {
                        result.lastNumberOfItems += historyEvent.UploadedFilesCount.Value;
                        result.lastOverallSize += historyEvent.UploadedFilesSize.Value;
                    }
                }
                result.Time = historyEvents.First().ClientDate.Value;
            }

        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"GetLastBackupStats Error - {ex.Message}");
        }
        return result;
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Asks for up to 5000 events of the account with no start date and an end date 7 days ahead,
    /// optionally limited to one machine name. It returns the ClientDate of the first event in the
    /// service's order. EventBackupType and EventType values are set, but their Defined flags are
    /// false. No events, or a null date, make First or Value throw, and the result then stays
    /// DateTime.MinValue.
    /// </summary>
    private DateTime? GetLastBackupTimeForEntityID(int entityID, string account, string machinename)
    {
        DateTime? result = DateTime.MinValue;
        try
        {
            if (!_ready)
            {
                throw new InvalidOperationException("Object not ready.");
            }

            var getHistoryEventsResponse = _entityMonitoringServiceSoap.GetHistoryEvents(new GetHistoryEventsRequest(_entityAuthHeader,
                new GetEntityHistoryEventsRequest()
                {
                    EntityId = entityID,
                    Filter = new EventFilter()
                    {
                        IndicatorFilterDefined = false,
                        FromDateFilterDefined = false,
                        ToDateFilterDefined = true,
                        ToDateFilterValue = DateTime.Now.AddDays(7),
                        AccountNameFilterDefined = true,
                        AccountNameFilterValue = account,
                        AccountTypeFilterIsNotDefined = true,
                        EventBackupTypeFilterDefined = false,
                        EventBackupTypeFilterValue = EventBackupType.Online,
                        EventTypeFilterDefined = false,
                        EventTypeFilterValue = HistoryEventType.BackupCompleted,
                        StatusFilterDefined = true,
                        SystemNameFilterDefined = !string.IsNullOrEmpty(machinename),
                        SystemNameFilterValue = machinename,
                        PageIndex = 1,
                        PageSize = 5000
                    }
                })).GetHistoryEventsResult.HistoryEventsData.First();

            result = getHistoryEventsResponse.ClientDate.Value;

            Logger.Instance.Trace($"GetLastBackupTimeForEntityID LastBackupTime: {result}");
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"GetLastBackupTimeForEntityID Error - {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// Queries one page of events for the account, from fromdate up to a day after now, and copies
    /// each event into a LocalHistoryEvent. Enum fields are turned into strings along the way. The
    /// list is returned as JSON. getLast chooses a page size of 10 instead of 5000. Any failure,
    /// including a null HistoryEventsData throwing in the loop below, is logged and returns an
    /// empty string.
    /// </summary>
    private string GetHistoryEventsForAccount(bool getLast, int entityID, string account, DateTime fromdate, string machinename)
    {
        try
        {
            if (!_ready)
            {
                throw new InvalidOperationException("Object not ready.");
            }

            List<LocalHistoryEvent> result = new();

            var reply = _entityMonitoringServiceSoap.GetHistoryEvents(new GetHistoryEventsRequest(_entityAuthHeader,
                                new GetEntityHistoryEventsRequest()
                                {
                                    EntityId = entityID,
                                    Filter = new EventFilter()
                                    {
                                        IndicatorFilterDefined = false,
                                        FromDateFilterDefined = true,
                                        FromDateFilterValue = fromdate,
                                        ToDateFilterDefined = true,
                                        ToDateFilterValue = DateTime.Now.AddDays(1d),
                                        AccountNameFilterDefined = true,
                                        AccountNameFilterValue = account,
                                        AccountTypeFilterIsNotDefined = (bool?)true,
                                        // Hardcoded filters
                                        EventBackupTypeFilterDefined = false,
                                        EventBackupTypeFilterValue = EventBackupType.Online,
                                        EventTypeFilterDefined = false,
                                        SystemNameFilterDefined = !string.IsNullOrEmpty(machinename),
                                        SystemNameFilterValue = machinename,
                                        StatusFilterDefined = true,
                                        PageIndex = 1,
                                        PageSize = getLast ? 10 : 5000
                                    }
                                })).GetHistoryEventsResult.HistoryEventsData;

            foreach (var item in reply)
            {
                LocalHistoryEvent tempItem = new LocalHistoryEvent();

                tempItem.AccountName = item.AccountName;
                // Convert.ToString on these enum values gives their member names, which
                // GetHistoryReport compares against, for example "Error", "Warning" and "Online".
                tempItem.AccountType = Convert.ToString(item.AccountType);
                tempItem.BackupDuration = item.BackupDuration;
                tempItem.BackupSummary = item.BackupSummary;
                tempItem.ClientDate = item.ClientDate;
                tempItem.Description = item.Description;
                tempItem.EntityId = item.EntityId;
                tempItem.ErrorFilesCount = item.ErrorFilesCount;
                tempItem.ErrorFilesSize = item.ErrorFilesSize;
                tempItem.EventBackupType = Convert.ToString(item.EventBackupType);
                tempItem.EventType = Convert.ToString(item.EventType);
                tempItem.Indicator = Convert.ToString(item.Indicator);
                tempItem.IsScheduled = item.IsScheduled;
                tempItem.JobName = item.JobName;
                tempItem.SystemName = item.SystemName;
                tempItem.TotalFilesCount = item.TotalFilesCount;
                tempItem.TotalFilesSize = item.TotalFilesSize;
                tempItem.UnchangedFilesCount = item.UnchangedFilesCount;
                tempItem.UnchangedFilesSize = item.UnchangedFilesSize;
                tempItem.UploadedFilesCount = item.UploadedFilesCount;
                tempItem.UploadedFilesSize = item.UploadedFilesSize;

                result.Add(tempItem);
            }

            return SerializationHelper.ToJsonDocument(result);
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"GetHistoryEventsForAccount Error - {ex.Message}");
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns the account's recovery events as JSON, using a single page of 10 or 5000 depending
    /// on getLast. Only the account name filter is enabled; the date and system name flags are
    /// false. Any failure is logged and returns an empty string.
    /// </summary>
    public string GetRecoveryHistoryEventsForAccount(bool getLast, int entityID, string account, DateTime fromdate)
    {
        try
        {
            if (!_ready)
            {
                throw new InvalidOperationException("Object not ready.");
            }

            List<LocalHistoryRecoveryEvent> result = new();

            var reply = _entityMonitoringServiceSoap.GetHistoryRecoveryEvents(new GetHistoryRecoveryEventsRequest1(_entityAuthHeader,
                            new GetHistoryRecoveryEventsRequest()
                            {
                                EntityId = entityID,
                                Filter = new HistoryRecoveryEventFilter()
                                {
                                    FromDateFilterDefined = false,
                                    ToDateFilterDefined = false,
                                    AccountNameFilterDefined = true,
                                    AccountNameFilterValue = account,
                                    SystemNameFilterDefined = false,
                                    PageIndex = 1,
                                    PageSize = getLast ? 10 : 5000
                                }
                            })).GetHistoryRecoveryEventsResult.HistoryRecoveryEventsData;

            foreach (var item in reply)
            {
                // Only nine recovery fields are copied. The event type is assigned as is, without
                // the string conversion used for backup history events.
                LocalHistoryRecoveryEvent tempItem = new LocalHistoryRecoveryEvent();

                tempItem.AccountName = item.AccountName;
                tempItem.ClientDate = item.ClientDate;
                tempItem.EntityId = item.EntityId;
                tempItem.SystemName = item.SystemName;
                tempItem.ClientVersion = item.ClientVersion;
                tempItem.HistoryRecoveryEventType = item.HistoryRecoveryEventType;
                tempItem.RecoveryDuration = item.RecoveryDuration;
                tempItem.RecoveryId = item.RecoveryId;
                tempItem.Summary = item.Summary;

                result.Add(tempItem);
            }

            return SerializationHelper.ToJsonDocument(result);
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"GetRecoveryHistoryEventsForAccount Error - {ex.Message}");
        }
        return string.Empty;
    }
    #endregion Private Methods
}
