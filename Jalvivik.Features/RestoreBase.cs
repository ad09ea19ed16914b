/*
 * Runs restore requests for the backup feature and answers the feature host's other queries with
 * fixed values or NotSupportedException. OnStart picks a restore client by backup SDK type, makes
 * sure a policy file exists and caches its text in _policy, which GetPolicies and SetPolicies then
 * share under lock(this). ScanNow validates a request, claims the single restore session in
 * _currentChannelID and hands the work to _scanNow on a task. That task checks the service and
 * SDK, runs the client's restore, releases the session and reports any failure to the
 * control-center queue. Cancellation travels through the SecureNowProperties.Cancled flag, which
 * the client reads before restoring.
 */
using Jalvivik.BackupRestore;
using Jalvivik.Common;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using Jalvivik.ObjectModule.Restore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.Features
{
    public class RestoreBase : BaseFeature
    {
        /// <summary>
        /// Holds the task started by the most recent accepted ScanNow call; each accepted call
        /// replaces it.
        /// </summary>
        private Task _scanTask;
        /// <summary>
        /// Single-session gate, non-empty while a restore owns the session. ScanNow sets it under
        /// lock(this) only when it is empty. It is cleared by the invalid-type branch of ScanNow or
        /// by the ERR1 block of _scanNow, so a second request is refused until the running one
        /// ends.
        /// </summary>
        private string _currentChannelID = string.Empty;
        /// <summary>
        /// Null until OnStart creates an InfraScale or Milero client. It stays null for any other
        /// SDK type, which is why callers here check it or use the null-conditional operator.
        /// </summary>
        private IBaseRestoreClient _restoreClient;
        private AutoResetEvent restoreCompletedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Second copy of the running request, parsed separately from the same JSON in ScanNow; it
        /// is set and cleared under lock(this) together with _currentChannelID.
        /// </summary>
        private RestoreRequestPacket _currentScanReqeust;
        private string _restoreItemsJson = string.Empty;
        /// <summary>
        /// Registry value name for the last restore time. It stays empty until OnStart has created
        /// a client, then holds one of two names chosen by feature type.
        /// </summary>
        private string _lastRestoreTimeRegKeyName = string.Empty;
        /// <summary>
        /// Cached policy JSON text, read and written only under lock(this). It is null until
        /// OnStart loads it. OnStart returns before loading when no restore client is created, so
        /// GetPolicies then returns a list holding null.
        /// </summary>
        private string _policy;

        /// <summary>
        /// Both policy paths are rebuilt from Directories.GetBackupFolder on every read, and both
        /// point into its Databases subfolder.
        /// </summary>
        static private string _restorePolicyFilePath
        {
            get { return System.IO.Path.Combine(System.IO.Path.Combine(Directories.GetBackupFolder(), "Databases"), "RestorePolicy.json"); }
        }

        static private string _saRestorePolicyFilePath
        {
            get { return System.IO.Path.Combine(System.IO.Path.Combine(Directories.GetBackupFolder(), "Databases"), "SARestorePolicy.json"); }
        }

        public string LastRestoreTimeRegKeyName
        {
            get { return _lastRestoreTimeRegKeyName; }
            set { _lastRestoreTimeRegKeyName = value; }
        }

        /// <summary>
        /// Only SuiteProduct maps to RestorePolicy.json; every other product type, standalone
        /// backup included, maps to SARestorePolicy.json.
        /// </summary>
        public static string GetRestorePolicyFilePath(Jalvivik.ObjectModule.Net.ProductType productType)
        {
            return productType == Jalvivik.ObjectModule.Net.ProductType.SuiteProduct ? _restorePolicyFilePath : _saRestorePolicyFilePath;
        }

        /// <summary>
        /// Builds a one-item request for the whole C:\ drive and passes it to ScanNow on the
        /// restore request channel. When GetRestorePolicies gives null nothing is sent, and any
        /// exception is only logged.
        /// </summary>
        private void _demo()
        {
            try
            {
                //generate restore now request
                RestoreItem[] selectedItems = new RestoreItem[]
                {
                    new RestoreItem()
                    {
                        Path = @"C:\",
                        DisplayName = @"MyComputer\C:\",
                        Children = null,
                        FilesCount = 25,
                        FilesSize = 54678,
                        IsFolder = true
                    }
                };

                RestoreRequestPacket request = new RestoreRequestPacket();
                RestorePolicy policy = RestoreRequestPacket.GetRestorePolicies(selectedItems);
                if (policy != null)
                {
                    request.SetRestorePolicies(policy);
                    ScanNow(Jalvivik.ObjectModule.Protocol.Restore.RestoreRequestChannelID, request.ToJson());
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a default policy (overwrite on conflict, include path) only when no policy file
        /// exists, so a file saved earlier by SetPolicies is kept across restarts. Returns false
        /// only when an exception was caught. OnStart ignores the result, and _LoadPolicy then
        /// yields an empty string if the file is still absent.
        /// </summary>
        private bool _generateDefaultRestorePolicy()
        {
            try
            {
                // This is the same path expression that _LoadPolicy and SetPolicies use, so all
                // three work on one file.
                string backupPolicyFilePath = System.IO.Path.Combine(Directories.GetBackupFolder(), "Databases", GetRestorePolicyFilePath(_productType));
                if (System.IO.File.Exists(backupPolicyFilePath))
                    return true;

                RestorePolicy backupPolicy = new RestorePolicy();
                backupPolicy.ConflictResolution = ConflictResolution.Overwrite;
                backupPolicy.IncludePath = true;
                File.WriteAllBytes(backupPolicyFilePath, Encoding.UTF8.GetBytes(NewtonsoftHelper.SerializesObject(backupPolicy)));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns true once the request reaches a client, and false when there is no client or the
        /// call throws.
        /// </summary>
        public override bool CancelScanNow(string channelid)
        {
            bool res = false;
            try
            {
                Logger.Instance.Trace("CancelScanNow requested for " + channelid);
                if (_restoreClient != null)
                {
                    // The shared flag is set before the client is told. That way _scanNow's two
                    // cancel checks and the before-restore callback see the cancel even if the
                    // client call throws.
                    SecureNowProperties.Cancled = true;
                    _restoreClient.CancelScanNow(channelid);
                    res = true;
                }
                else
                {
                    Logger.Instance.Error("CancelScanNow - unable to get handle to _restoreClient");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                res = false;
            }
            return res;
        }

        public override string GetDescription()
        {
            return GlobalVar.BRAND_NAME_NO_SPACES + @"-RestoreFeature";
        }

        /// <summary>
        /// The service checks here only log; the item lookup goes ahead whatever they report.
        /// </summary>
        public override List<string> GetInSecuredItems(string data)
        {
            List<string> strList = new List<string>();
            try
            {
                if (!Jalvivik.Common.ServiceHelper.IsInstalled(SDKServiceName))
                {
                    Logger.Instance.Error("Restore GetInSecuredItems: SDK Service is not installed.");
                }
                else
                {
                    if (!Jalvivik.Common.CommonHelper.EnsureBackupService("Restore GetInSecuredItems", SDKServiceName))
                        Logger.Instance.Error("Restore GetInSecuredItems: SDK Service is not starting.");
                }

                // With no backup SDK the result is a single element holding a serialized empty
                // item list, so callers still get one JSON entry. If a known SDK type left
                // _restoreClient null, the next line throws and the catch returns the empty list.
                if (_backupSDKType == BackupSDKType.UnknownSDK)
                {
                    return new List<string>() { NewtonsoftHelper.SerializesObject(new List<RestoreItem>()) };
                }

                strList.Add(_restoreClient.GetRecoveryItems(data));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return strList;
        }

        /// <summary>
        /// Reads the last secure time from the restore registry root through the base helper.
        /// </summary>
        public override DateTime GetLastSecureTime()
        {
            return _getLastSecureTime(GlobalVar.RestoreRootKey);
        }

        /// <summary>
        /// No update data is kept for restore, so DateTime.MinValue is returned.
        /// </summary>
        public override DateTime GetLastUpdateTime()
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// requestedPolicies is not consulted. Unless an earlier step throws, the result holds the
        /// cached policy text as its single element, and the service checks only log without
        /// stopping the reply.
        /// </summary>
        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            List<string> policiesToReturn = new List<string>();

            try
            {
                if (!Jalvivik.Common.ServiceHelper.IsInstalled(SDKServiceName))
                {
                    Logger.Instance.Error("Restore GetPolicies: SDK Service is not installed.");
                }
                else
                {
                    if (!Jalvivik.Common.CommonHelper.EnsureBackupService("Restore GetPolicies", SDKServiceName))
                        Logger.Instance.Error("Restore GetPolicies: SDK Service is not starting.");
                }

                // Same lock that SetPolicies and OnStart hold when they assign _policy.
                lock (this)
                {
                    policiesToReturn.Add(_policy);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return policiesToReturn;
        }

        /// <summary>
        /// Returns the file text, or an empty string when reading fails for any reason, such as the
        /// file not existing.
        /// </summary>
        private string _LoadPolicy()
        {
            try
            {
                return File.ReadAllText(System.IO.Path.Combine(Directories.GetBackupFolder(), "Databases", GetRestorePolicyFilePath(_productType)), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Only the first element is used and its text is not checked. The file is written before
        /// the cache, so a failed write leaves _policy unchanged. An empty list makes First throw,
        /// which returns false.
        /// </summary>
        public override bool SetPolicies(List<string> policies)
        {
            try
            {
                File.WriteAllBytes(System.IO.Path.Combine(Directories.GetBackupFolder(), "Databases", GetRestorePolicyFilePath(_productType)), Encoding.UTF8.GetBytes(policies.First()));
                lock (this)
                {
                    _policy = policies.First();
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                return false;
            }
        }

        public override string GetSecuredProtectionStatus()
        {
            return Protection.Off;
        }

        /// <summary>
        /// Only the device type fills in values; any other type gets a default FeatureStatistics.
        /// For the device type, Status stays null unless the feature is disabled. Both time fields
        /// report the current time, and the overview data is the shared SecureNowProperties
        /// message.
        /// </summary>
        public override Jalvivik.ObjectModule.FeatureStatistics GetStatistics(string type, string data)
        {
            FeatureStatistics res = new FeatureStatistics();
            if (type == GlobalVar.Device)
            {
                res.Type = this._featureType;
                res.LastUpdateTime = DateTime.Now;
                res.LastSecureTime = DateTime.Now;
                res.Status = null;
                res.OverviewData = new List<string>() { SecureNowProperties.Msg };

                if (IsDisabled())
                {
                    res.Status = new FeatureStatus(true);
                    return res;
                }
            }

            return res;
        }

        public override object GetTelemetryStatistics(string type, string data)
        {
            return null;
        }

        /// <summary>
        /// Three checks run in order, and the first failure returns false with a localized reason.
        /// The suite type must include backup for this product type, the entitlement manager must
        /// grant it, and the product must be activated. An exception returns false with reason left
        /// empty.
        /// </summary>
        public override bool IsEntitled(string data, out string reason)
        {
            string entitlementErrorMsg = string.Empty;
            reason = string.Empty;

            try
            {
                if ((_productType == ProductType.SuiteProduct && !SuiteTypeMgr.Instance.HasSuiteBackupFeature) ||
                    (_productType == ProductType.BackupStandAloneProduct && !SuiteTypeMgr.Instance.HasStandAloneBackup))
                {
                    Logger.Instance.Error("Restore Not Entitled : Suite type not supported.");
                    reason = ResourceMgr.Instance.GetStringValue("JID_NotEntitled");
                    return false;
                }

                // A null data becomes "Anonymous". ScanNow passes null, while the no-SDK paths
                // pass the feature type followed by ":ScanNowSync".
                if (!EntitlementMgr.IsEntitled(_productType, _entitlementComp, data ?? "Anonymous", false, out entitlementErrorMsg))
                {
                    Logger.Instance.Error("Restore Not Entitled : " + entitlementErrorMsg);
                    // The error text from the entitlement manager is used as a resource key here.
                    reason = ResourceMgr.Instance.GetStringValue(entitlementErrorMsg);
                    return false;
                }

                if (!EntitlementMgr.IsActivated(_productType, _entitlementComp))
                {
                    Logger.Instance.Error("Restore Not Entitled : IsActivated = false is not allowed.");
                    reason = ResourceMgr.Instance.GetStringValue("JID_EntActivateToBackup");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }

        public override bool OnEntitlementStatusChange()
        {
            return true;
        }

        public override bool OnSettingsChange()
        {
            return true;
        }

        /// <summary>
        /// Reflects the client's SDK readiness rather than a service install check, and is false
        /// whenever OnStart created no client. Install and _scanNow use it to decide whether to run
        /// the installer.
        /// </summary>
        public override bool IsInstalled()
        {
            if (_restoreClient == null)
                return false;

            return _restoreClient.IsSDKReady();
        }

        public override Jalvivik.ObjectModule.FeatureStatus IsSecured()
        {
            return new FeatureStatus(_featureType);
        }

        /// <summary>
        /// Deleting or restoring items by ID is not offered here; both calls throw.
        /// </summary>
        public override bool DeleteInSecuredItems(List<string> IDs, string data)
        {
            throw new NotSupportedException();
        }

        public override bool RestoreInSecuredItems(List<string> IDs, string data)
        {
            throw new NotSupportedException();
        }

        public override void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        /// <summary>
        /// Early resume is handled exactly like a normal resume.
        /// </summary>
        public override bool OnEarlyResume()
        {
            return OnResume();
        }

        public override bool OnResume()
        {
            _restoreClient?.OnResume();
            return true;
        }

        /// <summary>
        /// Only InfraScale and Milero get a restore client. For any other SDK type
        /// _restoreClient stays null, IsInstalled reports false and no policy is loaded.
        /// </summary>
        public override bool OnStart(object privateData = null)
        {
            if (_backupSDKType == BackupSDKType.InfraScale)
            {
                // The before-restore event is attached through the concrete client type, so both
                // kinds of client report to the same handler.
                _restoreClient = new InfraScaleRestoreClient();
                ((InfraScaleRestoreClient)_restoreClient)._onBeforeRestore += _restoreClient__onBeforeRestore;
            }
            else
               if (_backupSDKType == BackupSDKType.Milero)
            {
                _restoreClient = new MileroRestoreClient();
                ((MileroRestoreClient)_restoreClient)._onBeforeRestore += _restoreClient__onBeforeRestore;
            }
            else
            {
                Logger.Instance.Trace(string.Format("RestreBase OnStart - Do nothing with _backupSDKType = {0}", _backupSDKType));
                return true;
            }

            //start the restore client
            _restoreClient.OnStart(_productType);

            // FeatureType.RestoreFeature uses the regular last-scan value. Every other feature type uses
            // the SA value.
            this.LastRestoreTimeRegKeyName = _featureType == FeatureType.RestoreFeature ? GlobalVar.LastScanTimeRegVal : GlobalVar.LastSAScanTimeRegVal;

            //generate the default policy file.
            _generateDefaultRestorePolicy();

            // If the policy file could not be created or read, the cache holds an empty string.
            lock (this)
            {
                _policy = this._LoadPolicy();
            }

            return true;
        }

        /// <summary>
        /// The client raises this before it restores. cancel mirrors the shared flag that
        /// CancelScanNow sets, so a cancel asked for earlier stops the restore at that point.
        /// </summary>
        private void _restoreClient__onBeforeRestore(object sender, out bool cancel)
        {
            cancel = SecureNowProperties.Cancled;
        }

        /// <summary>
        /// Only the client is stopped here; _scanNow watches the base _stopped flag on its own.
        /// </summary>
        public override bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            _restoreClient?.OnStop(threads, tasks);

            return true;
        }

        public override bool OnSuspend()
        {
            _restoreClient?.OnSuspend();

            return true;
        }

        /// <summary>
        /// This runs only after normal binding has failed. If the failing name is the referenced
        /// SOS.SDK assembly, SOS.SDK.dll is loaded from the SOS backup folder.
        /// </summary>
        private System.Reflection.Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            try
            {
                //This handler is 
                //called only when the common language runtime tries to bind to the assembly and fails.

                //Retrieve the list of referenced assemblies in an array of AssemblyName.
                string strTempAssmbPath = "";

                // Only the part of each name before its first comma, the simple assembly name, is
                // compared. A requested name without a comma gives Substring a negative length,
                // and the catch turns that exception into null.
                Assembly objExecutingAssemblies = Assembly.GetExecutingAssembly();
                AssemblyName[] arrReferencedAssmbNames = objExecutingAssemblies.GetReferencedAssemblies();

                //Loop through the array of referenced assembly names.
                foreach (AssemblyName strAssmbName in arrReferencedAssmbNames)
                {
                    //Check for the assembly names that have raised the "AssemblyResolve" event.
                    if (strAssmbName.FullName.Substring(0, strAssmbName.FullName.IndexOf(",")) == args.Name.Substring(0, args.Name.IndexOf(","))
                        && String.Equals(strAssmbName.Name, "SOS.SDK", StringComparison.OrdinalIgnoreCase))
                    {
                        //Build the path of the assembly from where it has to be loaded.	
                        strTempAssmbPath = System.IO.Path.Combine(Directories.GetSOSBackupFolder(), "SOS.SDK.dll");
                        break;
                    }
                }
                //Load the assembly from the specified path. 					
                return Assembly.LoadFrom(strTempAssmbPath);
            }
            catch (Exception ex)
            {
                // Also reached when no referenced name matches. The path is then empty,
                // Assembly.LoadFrom throws, and null tells the runtime this handler could not
                // resolve the assembly.
                Logger.Instance.Error("Error - " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs one restore session on the task started by ScanNow. Each check either passes or
        /// sets a resource key in errorStringJID and jumps to ERR1, and an exception also lands
        /// there. ERR1 releases the session and stops the keep-alive task, then sends one failure
        /// packet only when res is false. On success nothing more is written from this method.
        /// </summary>
        private void _scanNow(string requestJson)
        {
            RestoreRequestPacket request = null;
            RestorePolicy policy = new RestorePolicy();
            string errorStringJID = string.Empty;
            bool res = false;
            Task taskKeepAlive = null;
            // The token ends the keep-alive loop, and it wakes the loop's wait early when ERR1
            // cancels it.
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;
            string actionErrorMsg = string.Empty;
            try
            {
                request = new RestoreRequestPacket();
                // The JSON comes from ScanNow's already parsed request, so it is parsed a second
                // time here.
                if (!request.GetPacket(requestJson))
                {
                    Logger.Instance.Error("Restore ScanNow: Failed to GetPacket");
                    errorStringJID = "JID_InternalError";
                    goto ERR1;
                }

                request.ScanFeatureType = this._featureType;

                //start the keep alive thread...
                taskKeepAlive = new Task(() => {
                    // Built once, then written to the control-center queue every 30 seconds while
                    // the token is not cancelled, but only in rounds when the SDK service is
                    // running.
                    GenericPacket keepAlive = new GenericPacket(Jalvivik.ObjectModule.Protocol.Restore.Type, Jalvivik.ObjectModule.Protocol.Restore.SubTypeKeepAlive, request.channelid);
                    keepAlive.AddValue("ScanFeatureType", this._featureType.ToString());
                    while (!token.IsCancellationRequested)
                    {
                        if (ServiceHelper.IsRunning(SDKServiceName))
                        {
                            keepAlive.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);
                        }
                        // Waiting on the token's handle instead of sleeping lets cancellation end
                        // the wait at once, so ERR1's five-second wait is normally enough.
                        token.WaitHandle.WaitOne(30 * 1000); //30sec
                    }
                }, token);
                taskKeepAlive.Start();

                //Install if needed
                if (_backupSDKType == BackupSDKType.Milero && !IsInstalled())
                {
                    // errorStringJID is still empty here, so the jump happens only when the
                    // installer gives error text; its boolean result is not used. At ERR1, with no
                    // key set, that text is sent unchanged.
                    InstallBackupFeature(requestJson, this._featureType, out actionErrorMsg);
                    if (!String.IsNullOrEmpty(errorStringJID) || !String.IsNullOrEmpty(actionErrorMsg))
                        goto ERR1;
                }

                // The first packet tells the control center the restore is running and pending;
                // the progress messages below reuse this object.
                RestoreResponsePacket response = new RestoreResponsePacket(request);
                response.Status = Status.Running;
                response.Result = Jalvivik.ObjectModule.Protocol.Result.Pending;
                response.DisplayMessage = ResourceMgr.Instance.GetStringValue("JID_RestoreIsRunningNow");

                //notify controlcenter that restore has started.
                response.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);

                //Get endpoint security policies
                policy = request.GetRestorePolicies();
                // policy starts as a new object but is replaced here, so a null from the request
                // is the only way this check fails.
                if (policy == null)
                {
                    Logger.Instance.Error("Restore ScanNow: Failed to GetRestorePolicies");
                    errorStringJID = "JID_InternalError";
                    goto ERR1;
                }

                // Checked before the service and SDK waits and again just before the restore,
                // since a cancel can arrive during those waits.
                if (SecureNowProperties.Cancled)
                {
                    Logger.Instance.Error("Restore ScanNow: Restore aborted.");
                    errorStringJID = "JID_RestoreAborted";
                    goto ERR1;
                }

                if (_restoreClient == null)
                {
                    Logger.Instance.Error("Restore ScanNow: Failed to start the restoreClient.");
                    errorStringJID = "JID_FaildStartRestoreClient";
                    goto ERR1;
                }

                // Unlike in GetPolicies and GetInSecuredItems, a service that is not installed or
                // will not start ends the session here.
                if (!ServiceHelper.IsInstalled(SDKServiceName))
                {
                    Logger.Instance.Error("Restore ScanNow: SDK Service is not installed.");
                    errorStringJID = "JID_ScannerIsNotInstalled";
                    goto ERR1;
                }

                if (!CommonHelper.EnsureBackupService("Restore ScanNow", SDKServiceName))
                {
                    Logger.Instance.Error("Restore ScanNow: SDK Service is not starting.");
                    errorStringJID = "JID_FeatureSrvNotRunning";
                    goto ERR1;
                }

                {
                    bool waitSucceeded = false;
                    // Up to 90 checks two seconds apart, about three minutes in all. Each
                    // not-ready round sends a progress message with the attempt number, 0 in the
                    // first round and 89 in the last.
                    for (int attempt = 0; attempt < 90; attempt++)
                    {
                        if (_stopped)
                        {
                            // The exception goes to the catch with no key set, so ERR1 reports any
                            // earlier actionErrorMsg or else the internal error text.
                            throw new Exception("The scanner is stopping");
                        }

                        if (!_restoreClient.IsSDKReady())
                        {
                            Logger.Instance.Warn(string.Format("Backup ScanNow: SDK Service is not ready, attempt #{0}", attempt), false);
                            response.DisplayMessage = ResourceMgr.Instance.GetTokendStringValue("JID_WaitingScannerToCompleteWithDots", new List<string>() { attempt.ToString() });
                            response.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);
                            Thread.Sleep(2000);
                            continue;
                        }
                        Logger.Instance.Trace("Backup ScanNow: SDK Service is now ready");
                        waitSucceeded = true;
                        break;
                    }
                    if (!waitSucceeded)
                    {
                        Logger.Instance.Error("Backup ScanNow: SDK core issue.");
                        errorStringJID = "JID_ScannerCoreError";
                        goto ERR1;
                    }
                }

                // On failure the message from ValidateAccount becomes errorStringJID. ERR1 first
                // looks it up as a resource key and sends the text itself when the lookup is
                // empty.
                if (!BackupRestoreMgr.ValidateAccount(this._productType, out actionErrorMsg))
                {
                    Logger.Instance.Trace("Restore ScanNow - AuthenticationFailed");
                    errorStringJID = actionErrorMsg;
                    goto ERR1;
                }

                if (SecureNowProperties.Cancled)
                {
                    errorStringJID = "JID_RestoreAborted";
                    goto ERR1;
                }

                // The client restore runs to completion on this task, and its out parameter
                // replaces errorStringJID.
                res = _restoreClient.ScanNow(policy, request, out errorStringJID);
                if (!res)
                {
                    Logger.Instance.Error("Restore ScanNow: Scan completed with errors.");
                    // With no text from the client, the internal error text goes in here already
                    // resolved. ERR1 looks it up again and falls back to it unchanged when that
                    // lookup returns empty.
                    errorStringJID = String.IsNullOrEmpty(errorStringJID) ? ResourceMgr.Instance.GetStringValue("JID_InternalError") : errorStringJID;
                    goto ERR1;
                }

                // A stop during a successful restore still counts as aborted: res is reset to
                // false so ERR1 sends the failure packet.
                if (_stopped == true)
                {
                    Logger.Instance.Warn("Restore ScanNow: Aborted OnStop.", false);
                    res = false;
                    errorStringJID = "JID_RestoreAborted";
                    goto ERR1;
                }

                Logger.Instance.Trace("Restore ScanNow: Scan completed successfully.");
            }
            catch (Exception ex)
            {
                // The catch sets no key of its own, so the reply uses actionErrorMsg or the
                // internal error text, as traced at ERR1.
                Logger.Instance.Error("Restore ScanNow Error - " + ex.Message);
            }

        ERR1:
            lock (this)
            {
                // The session is released first, so a new ScanNow can be accepted while the
                // keep-alive task is still winding down.
                _currentChannelID = string.Empty;
                _currentScanReqeust = null;
            }

            // Cancel, wait up to five seconds, then dispose. Each step swallows its own exception,
            // so cleanup continues to the reply below.
            if (taskKeepAlive != null)
            {
                try
                {
                    cts?.Cancel();
                }
                catch (Exception) { }

                try
                {
                    taskKeepAlive.Wait(5 * 1000);
                }
                catch (Exception) { }

                try
                {
                    cts?.Dispose();
                }
                catch (Exception) { }

                taskKeepAlive = null;
            }

            // Only failures are answered here. Example: ValidateAccount fails with text T; when
            // looking up T gives an empty string, T itself is sent. With neither a key nor text,
            // the internal error text is sent.
            if (!res && request != null)
            {
                if (!String.IsNullOrEmpty(errorStringJID))
                {
                    actionErrorMsg = ResourceMgr.Instance.GetStringValue(errorStringJID);
                    if (String.IsNullOrEmpty(actionErrorMsg))
                        actionErrorMsg = errorStringJID;
                }
                else if (String.IsNullOrEmpty(actionErrorMsg))
                {
                    actionErrorMsg = ResourceMgr.Instance.GetStringValue("JID_InternalError");
                }

                new RestoreResponsePacket(request, actionErrorMsg).WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);
                // Failures on the secure-now channel also set _secureNowEvent, the same as
                // ScanNow's early failures.
                if (request.channelid == Jalvivik.ObjectModule.Protocol.Restore.SecureNowChannelID)
                {
                    try
                    {
                        _secureNowEvent?.Set();
                    }
                    catch (Exception exx)
                    {
                        Logger.Instance.Error("Restore Signal Error - " + exx.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Validates a restore request and, if it is accepted, starts _scanNow on a task and
        /// returns true at once. A failure found here is written as one response packet to the
        /// control-center queue on channelid, and the write result is returned. An exception
        /// returns false.
        /// </summary>
        public override bool ScanNow(string channelid, string data)
        {
            RestoreRequestPacket request = null;
            RestoreResponsePacket response = null;
            try
            {
                // With no backup SDK, restore means launching the Milero UI with a 30 second
                // limit. Entitlement is still checked first.
                if (_backupSDKType == BackupSDKType.UnknownSDK)
                {
                    string entitlementErrorMsg;
                    if (!IsEntitled($"{this._featureType}:ScanNowSync", out entitlementErrorMsg))
                    {
                        return false;
                    }

                    // The UI launch result is returned directly, and no packet is written on this
                    // path.
                    return CommonHelper.RunMileroUI(30000);
                }

                // Attached before any packet work, so a failed bind of SOS.SDK during parsing or
                // the restore falls back to MyResolveEventHandler.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);

                // request is still null here, so this error packet is built without a parsed
                // request.
                if (string.IsNullOrEmpty(data))
                {
                    Logger.Instance.Error("IsNullOrEmpty data.");
                    response = new RestoreResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                    goto ERR2;
                }

                //parse request
                request = new RestoreRequestPacket(channelid);
                if (!request.GetPacket(data))
                {
                    Logger.Instance.Error("Failed to GetPacket from: " + data);
                    response = new RestoreResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                    goto ERR2;
                }

                request.ScanFeatureType = this._featureType;

                // channelid is checked after parsing, so even this error packet carries the parsed
                // request.
                if (String.IsNullOrEmpty(channelid))
                {
                    Logger.Instance.Error("IsNullOrEmpty channelid.");
                    response = new RestoreResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                    goto ERR2;
                }

                //validate entitlement
                string entitlementRes;
                // Passing null makes IsEntitled check the entitlement as "Anonymous".
                if (!IsEntitled(null, out entitlementRes))
                {
                    Logger.Instance.Error("Not Entitled : " + entitlementRes);
                    // The reason is already localized by IsEntitled, and NotEntitled marks the
                    // reply for the control center.
                    response = new RestoreResponsePacket(request, entitlementRes);
                    response.NotEntitled = true;
                    goto ERR2;
                }

                if (_pendingReboot)
                {
                    response = new RestoreResponsePacket(request, ResourceMgr.Instance.GetValue("JID_FeatureIsPendingReboot"));
                    goto ERR2;
                }

                // Check and claim happen under one lock, so two requests cannot both see an empty
                // _currentChannelID. A busy session refuses other channels and reports the running
                // channel id. A secure-now request leaves response null, so ERR2 writes nothing
                // and the call returns true.
                lock (this)
                {
                    if (!String.IsNullOrEmpty(_currentChannelID))
                    {
                        Logger.Instance.Warn("Restore Now - Another restore session is already running: " + _currentChannelID, false);
                        if (channelid != Jalvivik.ObjectModule.Protocol.Restore.SecureNowChannelID)
                        {
                            response = new RestoreResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_AnotherRestoreSessionRunning"));
                            response.OtherChannelID = _currentChannelID;
                        }
                        goto ERR2;
                    }
                    _currentChannelID = channelid;
                }

                // An invalid restore type releases the session here. After that, only _scanNow's
                // ERR1 block clears _currentChannelID.
                if (request.RestoreType == RestoreType.Invalid)
                {
                    Logger.Instance.Error("_scanNowFailed RestoreType.Invalid is not allowed.");
                    lock (this)
                    {
                        _currentChannelID = string.Empty;
                    }
                    response = new RestoreResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError"));
                    goto ERR2;
                }

                // This copy is parsed from the raw data rather than taken from request, so it does
                // not carry the ScanFeatureType set above.
                lock (this)
                {
                    _currentScanReqeust = new RestoreRequestPacket(channelid);
                    _currentScanReqeust.GetPacket(data); //parse packet
                }

                //send telemetry...
                EventsMgr2.PushProductEvent(_productType, Jalvivik.ObjectModule.CloudEvents.Events.EventComponentID.FeatureScan, Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.BackupRestore, Jalvivik.ObjectModule.CloudEvents.Events.BackupRestoreEvent.UserInitiatedRestore.ToString());

                //warp _scanNow in a task to make sure that ScanNow returned immediately.
                _scanTask = new Task(() => _scanNow(request.ToJson()));
                // ScanNow returns true right after this start. All later outcomes are reported by
                // _scanNow, which gets the request re-serialized with ScanFeatureType set.
                _scanTask.Start();

            // Reached by a jump with response set, except in the busy secure-now case, or by
            // falling through after a successful start with response still null.
            ERR2:
                if (response != null)
                {
                    Logger.Instance.Error("Restore Error - " + request?.ErrorMessage);
                    var res = response.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, channelid);
                    // Early failures on the secure-now channel set _secureNowEvent, the same as
                    // _scanNow does on its failures.
                    if (channelid == Jalvivik.ObjectModule.Protocol.Restore.SecureNowChannelID)
                    {
                        try
                        {
                            _secureNowEvent?.Set();
                        }
                        catch (Exception exx)
                        {
                            Logger.Instance.Error("Restore Scan Now Signal Error - " + exx.Message);
                        }
                    }
                    return res;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Restore  ScanNow Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Supported only when no backup SDK is present; it then checks entitlement and launches
        /// the Milero UI with a 30 second limit. Every other SDK type gets a failed result with
        /// high severity and the unsupported-suite-type text.
        /// </summary>
        public override ReportLineEx ScanNowSync(string channelid, string data)
        {
            ReportLineEx result = new ReportLineEx();
            result.ResultOk = false;

            if (_backupSDKType == BackupSDKType.UnknownSDK)
            {
                string entitlementErrorMsg;
                if (!IsEntitled($"{this._featureType}:ScanNowSync", out entitlementErrorMsg))
                {
                    // entitlementErrorMsg is the localized reason from IsEntitled.
                    result.Text = entitlementErrorMsg;
                    result.Severity = ReportSeverity.High;
                    return result;
                }

                result.ResultOk = CommonHelper.RunMileroUI(30000);
                if (!result.ResultOk)
                {
                    result.Text = ResourceMgr.Instance.GetStringValue("JID_FailedLaunchMilero");
                    result.Severity = ReportSeverity.High;
                }
                return result;
            }
            result.Text = ResourceMgr.Instance.GetStringValue("JID_OperationNotSuiteTypeSupported");
            result.Severity = ReportSeverity.High;
            return result;
        }

        public override bool Install(string channelid, out string errorMsg)
        {
            errorMsg = "";
            // Install runs only for Milero or no SDK, and only when the client does not report
            // the SDK as ready. Every other case returns false with no error text.
            if (_backupSDKType == BackupSDKType.Milero || _backupSDKType == BackupSDKType.UnknownSDK)
            {
                if (!IsInstalled())
                {
                    //we need to reset --milero-was-preinstalled flag
                    if (RegHelper.GetDwordValue(GlobalVar.BackupRootKey, GlobalVar.MileroWasPreInstalled) != 0)
                    {
                        // The log treats a nonzero flag here as a preinstalled copy that was later
                        // removed. The flag is cleared under both the backup and restore roots
                        // before installing.
                        Logger.Instance.Warn(string.Format("{0} Install : MileroWasPreInstalled is turned on => Milero was pre installed and later was uninstalled.", this._featureType), false);
                        RegHelper.SetDwordValue(GlobalVar.BackupRootKey, GlobalVar.MileroWasPreInstalled, 0);
                        RegHelper.SetDwordValue(GlobalVar.RestoreRootKey, GlobalVar.MileroWasPreInstalled, 0);
                    }
                    // The install is driven by a backup request packet on channelid, or on an
                    // empty id when channelid is null. The error text comes from the installer, or
                    // is the internal error text when the installer gives none.
                    if (!InstallBackupFeature((new BackupRequestPacket(channelid ?? "")).ToJson(), this._featureType, out string error))
                    {
                        if (!string.IsNullOrEmpty(error))
                        {
                            errorMsg = error;
                        }
                        else
                        {
                            errorMsg = ResourceMgr.Instance.GetValue("JID_InternalError");
                        }
                        return false;
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The restore feature has no protection switch, update, reports or schedule of its own:
        /// those are the backup feature's, so as there these requests are not served here.
        /// </summary>
        public override string GetProperties(bool refresh)
        {
            return string.Empty;
        }

        /// <summary>
        /// Restore reports protection as off, the same as GetSecuredProtectionStatus.
        /// </summary>
        public override string GetProtectionStatus()
        {
            return Protection.Off;
        }

        public override bool SetProtectionStatus(string status)
        {
            throw new NotSupportedException();
        }

        public override bool Snooze(int millsecondsTimeout)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Nothing is updated for restore, so this returns true.
        /// </summary>
        public override bool IsUpToDate()
        {
            return true;
        }

        /// <summary>
        /// IsSecured never lists an item for restore, so there is nothing to fix.
        /// </summary>
        public override bool SecureNow()
        {
            return true;
        }

        public override bool Configure(string data)
        {
            throw new NotSupportedException();
        }

        public override bool UnInstall()
        {
            throw new NotSupportedException();
        }

        public override bool UpdateNow(string channelid, bool manualUpdate)
        {
            throw new NotSupportedException();
        }

        public override bool CancelUpdateNow(string channelid)
        {
            throw new NotSupportedException();
        }

        public override bool SetScanActions(string channelid, string data)
        {
            throw new NotSupportedException();
        }

        public override bool SuspendScanNow(string channelid)
        {
            throw new NotSupportedException();
        }

        public override bool ResumeScanNow(string channelid)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// History and report requests get empty lists, while IsAlerted, GetWarnings and GetTips
        /// return null, so callers must handle both shapes.
        /// </summary>
        public override List<string> GetHistoryRecords(string data)
        {
            return new List<string>();
        }

        public override List<string> GetScanReport(string channelid)
        {
            throw new NotSupportedException();
        }

        public override List<string> GetScanDetectionReport(string detectionID, string caller)
        {
            throw new NotSupportedException();
        }

        public override List<string> GetQuickReport(string data)
        {
            return new List<string>();
        }

        public override List<string> GetFullReport(string data)
        {
            return new List<string>();
        }

        public override bool ExecuteRemediationCommand(string channelid, RemediationCommand command)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null here, not an empty list.
        /// </summary>
        public override List<string> IsAlerted()
        {
            return null;
        }

        public override List<ReportLineNotificationCenter> GetWarnings()
        {
            return null;
        }

        public override List<ReportLineNotificationCenter> GetTips()
        {
            return null;
        }

        public override void OnSessionChange(SessionChangeDescription changeDescription)
        {
        }
    }
}
