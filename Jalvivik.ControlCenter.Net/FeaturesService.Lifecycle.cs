/*
 * Hosts the product's feature objects behind one service, keyed by their concrete class in
 * `_featureDic`, and drives their lifecycle. `OnStart` decides which features exist, from the
 * suite type or all of them in dynamic mode, then subscribes to their status events and starts
 * each one. `OnStop`, `OnSuspend`, `OnEarlyResume`, `OnResume` and `OnSchedulerNotify` fan the
 * same call out to every registered feature. `OnStop` and `OnSuspend` also set the service flags
 * `_ready`, `_stopped` and `_suspended`. The per-feature operations at the end turn a
 * `FeatureType` into a class with `FeatureToType`, look up the instance with `GetFeature`, and
 * forward the call to it.
 */
using Jalvivik.Common;
using Jalvivik.Features;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using TaskSchedular = Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.ControlCenter.Net
{
    public partial class FeaturesService : IFeaturesService, IBaseProduct
    {
        /// <summary>
        /// Maps a `FeatureType` to the feature class that owns it, and that class is the key used
        /// in `_featureDic`. Several values share one owner, so each is routed to the class whose
        /// policy or data it belongs to. For example, `ManualScanScheduler`, `AFD`, `USG`,
        /// `AntiSpam` and `PrivacyShield` all return `typeof(AntiVirusFeature)`, and `WPL` returns
        /// `typeof(MalwarePluginFeature)`. `ProductBackupFeature` returns `ProductBackupSAFeature`,
        /// not `BackupFeature`. A value no branch matches is logged and falls through to the null
        /// at the end.
        /// </summary>
        public Type FeatureToType(FeatureType feature)
        {
            try
            {
                // `UnknownFeature` returns null without logging; only unmatched values reach the
                // error log in the final else.
                if (feature == FeatureType.UnknownFeature)
                    return null;

                else if (feature == FeatureType.ProductSuiteFeature)
                    return typeof(ProductSuiteFeature);

                // /deactivate of the firewall or prevention: both are parts of the suite product.
                else if (feature == FeatureType.DeactivateFireWall || feature == FeatureType.DeactivatePrevention)
                    return typeof(ProductSuiteFeature);

                else if (feature == FeatureType.AntiVirusFeature)
                    return typeof(AntiVirusFeature);

                // The console's scan schedule is the AV feature's full-scan task policy.
                else if (feature == FeatureType.ManualScanScheduler)
                    return typeof(AntiVirusFeature);

                // The console's quarantine list (AFD), update history (WindowsUpdate100) and scan
                // history (USG), and a scan's pause, resume and cancel from a toast (AntiSpam), are
                // the antivirus'.
                else if (feature == FeatureType.AFD || feature == FeatureType.WindowsUpdate100 || feature == FeatureType.USG || feature == FeatureType.AntiSpam)
                    return typeof(AntiVirusFeature);

                // The privacy shield's camera/microphone settings are the privacy section of the AV scanner policy.
                else if (feature == FeatureType.PrivacyShield)
                    return typeof(AntiVirusFeature);

                else if (feature == FeatureType.AVCFeature)
                    return typeof(AntiVirusAVCFeature);

                else if (feature == FeatureType.ApplicationControlFeature)
                    return typeof(ApplicationControlFeature);

                else if (feature == FeatureType.BackupFeature)
                    return typeof(BackupFeature);

                else if (feature == FeatureType.IDTheftFeature)
                    return typeof(IDTheftFeature);

                else if (feature == FeatureType.MalwarePluginFeature)
                    return typeof(MalwarePluginFeature);

                // The security history's site breakdown and app-activity details (WPL) are the
                // web protection plugin's.
                else if (feature == FeatureType.WPL)
                    return typeof(MalwarePluginFeature);

                else if (feature == FeatureType.myKidsFeature)
                    return typeof(MyKidsFeature);

                else if (feature == FeatureType.TuneupFeature)
                    return typeof(TuneupFeature);

                else if (feature == FeatureType.VulnerabilityFeature)
                    return typeof(VulnerabilityFeature);

                else if (feature == FeatureType.PrivateWindowsFirewallFeature)
                    return typeof(PrivateWindowsFirewallFeature);

                else if (feature == FeatureType.PublicWindowsFirewallFeature)
                    return typeof(PublicWindowsFirewallFeature);

                else if (feature == FeatureType.DomainWindowsFirewallFeature)
                    return typeof(DomainWindowsFirewallFeature);

                else if (feature == FeatureType.RestoreFeature)
                    return typeof(RestoreFeature);

                else if (feature == FeatureType.TuneupSAFeature)
                    return typeof(TuneupSAFeature);

                else if (feature == FeatureType.BackupSAFeature)
                    return typeof(BackupSAFeature);

                else if (feature == FeatureType.RestoreSAFeature)
                    return typeof(RestoreSAFeature);

                else if (feature == FeatureType.VulnerabilitySAFeature)
                    return typeof(VulnerabilitySAFeature);

                else if (feature == FeatureType.ProductBackupFeature)
                    return typeof(ProductBackupSAFeature);

                else if (feature == FeatureType.ProductTuneupFeature)
                    return typeof(ProductTuneupSAFeature);

                else if (feature == FeatureType.VPNFeature)
                    return typeof(VPNFeature);

                else if (feature == FeatureType.PasswordManagerFeature)
                    return typeof(PasswordManagerFeatureFeature);

                else if (feature == FeatureType.IdentityManagerFeature)
                    return typeof(IdentityManagerFeature);

                else if (feature == FeatureType.Scam || feature == FeatureType.FT_ScamDetector || feature == FeatureType.ETSScam)
                    return typeof(ScamFeature);

                else
                    Logger.Instance.Error($"Invalid feature - {feature}");

            }
            catch (Exception ex)
            {
                // An exception is logged together with the feature, and the method still ends with
                // a null return.
                Logger.Instance.Error($"FeatureToType Error - {ex.Message}, Feature: {feature}");
            }

            // Null is the result for `UnknownFeature`, for any unmatched value and after an
            // exception, so callers must not assume a type comes back.
            return null;
        }
        /// <summary>
        /// Builds `_featureDic`, wires the event handlers, starts each feature, and sets `_ready`
        /// only once all of that has run. It returns false only if the setup itself throws; a
        /// failure inside one feature's start is logged and does not change the result.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            var rtnVal = true;

            try
            {
                Logger.Instance.Trace("FeatureService OnStart - Invoked.");
                // A throw from the `PrivacyFeatureSupported` getter is swallowed, so
                // `_privayFeatureSupported` keeps its prior value and startup goes on.
                try { _privayFeatureSupported = CommonHelper.PrivacyFeatureSupported; }
                catch { }
                Logger.Instance.Trace(String.Format("_privayFeatureSupported:{0}", _privayFeatureSupported));

                // Reads the DWORD under the backup root key, using 0 when the value is absent, and
                // casts it to `BackupSDKType`.
                _backupSDKType = (BackupSDKType)RegHelper.GetDwordValue(GlobalVar.BackupRootKey, GlobalVar.SDKTypeRegKey, 0);

                // In static mode only the groups the suite type reports are created. In dynamic
                // mode every feature is created and `_enableDisableFeatures` runs afterwards.
                if (!LocalConfig.Instance.DynamicFeatures)
                {
                    // The antivirus group registers five entries: suite, AV, AVC, scam and
                    // application control.
                    if (SuiteTypeMgr.Instance.HasAntiVirusFeature)
                    {
                        _productSuiteFeature = new ProductSuiteFeature();
                        _avFeature = new AntiVirusFeature();
                        _avcFeature = new AntiVirusAVCFeature();

                        _featureDic.Add(_productSuiteFeature.GetType(), _productSuiteFeature);
                        _featureDic.Add(_avFeature.GetType(), _avFeature);
                        _featureDic.Add(_avcFeature.GetType(), _avcFeature);
                        // Scam checks run in the AV engine (AMRT); ScamConsumer hands their results to this feature.
                        _featureDic.Add(typeof(ScamFeature), new ScamFeature());
                        // Application control is part of the AV engine (AMRT) too.
                        _featureDic.Add(typeof(ApplicationControlFeature), new ApplicationControlFeature());
                    }

                    // Partial web filtering registers only the malware plugin; full web filtering
                    // also brings parental control, the three firewall profiles and ID theft.
                    if (SuiteTypeMgr.Instance.HasPartialWebFilteringFeature)
                    {
                        _malwarePlgFeature = new MalwarePluginFeature();

                        _featureDic.Add(_malwarePlgFeature.GetType(), _malwarePlgFeature);
                    }

                    if (SuiteTypeMgr.Instance.HasFullWebFilteringFeature)
                    {
                        _myKidsFeature = new MyKidsFeature();
                        _malwarePlgFeature = new MalwarePluginFeature();
                        _privateFireWall = new PrivateWindowsFirewallFeature();
                        _publicFireWall = new PublicWindowsFirewallFeature();
                        _domainFireWall = new DomainWindowsFirewallFeature();

                        _featureDic.Add(_myKidsFeature.GetType(), _myKidsFeature);
                        _featureDic.Add(_malwarePlgFeature.GetType(), _malwarePlgFeature);
                        _featureDic.Add(_privateFireWall.GetType(), _privateFireWall);
                        _featureDic.Add(_publicFireWall.GetType(), _publicFireWall);
                        _featureDic.Add(_domainFireWall.GetType(), _domainFireWall);
                        // ID theft is hosted by the web filter service (NetFilterSrv), as parental control is.
                        _featureDic.Add(typeof(IDTheftFeature), new IDTheftFeature());
                    }

                    if (SuiteTypeMgr.Instance.HasVPNFeature)
                    {
                        _vpnFeature = new VPNFeature();
                        _featureDic.Add(_vpnFeature.GetType(), _vpnFeature);
                    }

                    if (SuiteTypeMgr.Instance.HasPasswordManagerFeature)
                    {
                        _passwordManagerFeature = new PasswordManagerFeatureFeature();
                        _featureDic.Add(_passwordManagerFeature.GetType(), _passwordManagerFeature);
                    }

                    if (SuiteTypeMgr.Instance.HasIdentityManagerFeature)
                    {
                        _identityManagerFeature = new IdentityManagerFeature();
                        _featureDic.Add(_identityManagerFeature.GetType(), _identityManagerFeature);
                    }

                    // Suite tuneup and vulnerability come as a pair. They are started later with
                    // the same shared tuneup session object.
                    if (SuiteTypeMgr.Instance.HasSuiteTuneupFeature)
                    {
                        _tuneupFeature = new TuneupFeature();
                        _vulnerabilityFeature = new VulnerabilityFeature();

                        _featureDic.Add(_tuneupFeature.GetType(), _tuneupFeature);
                        _featureDic.Add(_vulnerabilityFeature.GetType(), _vulnerabilityFeature);
                    }

                    // `_restoreFeature` is created in the same block as `_backupFeature`, so it
                    // exists whenever backup is started with it as private data.
                    if (SuiteTypeMgr.Instance.HasSuiteBackupFeature)
                    {
                        _backupFeature = new BackupFeature();
                        _restoreFeature = new RestoreFeature();

                        _featureDic.Add(_backupFeature.GetType(), _backupFeature);
                        _featureDic.Add(_restoreFeature.GetType(), _restoreFeature);
                    }

                    // The stand-alone backup trio registers its product, backup and restore
                    // features. `BackupSAFeature` is later started with `_restoreSAFeature`.
                    if (SuiteTypeMgr.Instance.HasStandAloneBackup)
                    {
                        _productBackupSAFeature = new ProductBackupSAFeature();
                        _backupSAFeature = new BackupSAFeature();
                        _restoreSAFeature = new RestoreSAFeature();

                        _featureDic.Add(_productBackupSAFeature.GetType(), _productBackupSAFeature);
                        _featureDic.Add(_backupSAFeature.GetType(), _backupSAFeature);
                        _featureDic.Add(_restoreSAFeature.GetType(), _restoreSAFeature);
                    }

                    if (SuiteTypeMgr.Instance.HasStandAloneTuneup)
                    {
                        _productTuneupSAFeature = new ProductTuneupSAFeature();
                        _tuneupSAFeature = new TuneupSAFeature();
                        _vulnerabilitySAFeature = new VulnerabilitySAFeature();

                        _featureDic.Add(_productTuneupSAFeature.GetType(), _productTuneupSAFeature);
                        _featureDic.Add(_tuneupSAFeature.GetType(), _tuneupSAFeature);
                        _featureDic.Add(_vulnerabilitySAFeature.GetType(), _vulnerabilitySAFeature);
                    }

                    if (SuiteTypeMgr.Instance.HasNone)
                    {
                    }
                }
                else
                {
                    // Dynamic mode instantiates every feature regardless of suite type.
                    // Registration below is in a fixed order, which is also the order of every
                    // later loop over `_featureDic`.
                    _productSuiteFeature = new ProductSuiteFeature();
                    _avFeature = new AntiVirusFeature();
                    _avcFeature = new AntiVirusAVCFeature();
                    _myKidsFeature = new MyKidsFeature();
                    _malwarePlgFeature = new MalwarePluginFeature();
                    _privateFireWall = new PrivateWindowsFirewallFeature();
                    _publicFireWall = new PublicWindowsFirewallFeature();
                    _domainFireWall = new DomainWindowsFirewallFeature();

                    _tuneupFeature = new TuneupFeature();
                    _vulnerabilityFeature = new VulnerabilityFeature();

                    _productBackupSAFeature = new ProductBackupSAFeature();
                    _backupSAFeature = new BackupSAFeature();
                    _restoreSAFeature = new RestoreSAFeature();

                    _productTuneupSAFeature = new ProductTuneupSAFeature();
                    _tuneupSAFeature = new TuneupSAFeature();
                    _vulnerabilitySAFeature = new VulnerabilitySAFeature();

                    _backupFeature = new BackupFeature();
                    _restoreFeature = new RestoreFeature();
                    _vpnFeature = new VPNFeature();
                    _passwordManagerFeature = new PasswordManagerFeatureFeature();
                    _identityManagerFeature = new IdentityManagerFeature();

                    _featureDic.Add(_productSuiteFeature.GetType(), _productSuiteFeature);
                    _featureDic.Add(_avFeature.GetType(), _avFeature);
                    _featureDic.Add(_avcFeature.GetType(), _avcFeature);
                    _featureDic.Add(_malwarePlgFeature.GetType(), _malwarePlgFeature);
                    _featureDic.Add(_privateFireWall.GetType(), _privateFireWall);
                    _featureDic.Add(_publicFireWall.GetType(), _publicFireWall);
                    _featureDic.Add(_domainFireWall.GetType(), _domainFireWall);
                    _featureDic.Add(_myKidsFeature.GetType(), _myKidsFeature);

                    _featureDic.Add(_tuneupFeature.GetType(), _tuneupFeature);
                    _featureDic.Add(_vulnerabilityFeature.GetType(), _vulnerabilityFeature);

                    _featureDic.Add(_productBackupSAFeature.GetType(), _productBackupSAFeature);
                    _featureDic.Add(_backupSAFeature.GetType(), _backupSAFeature);
                    _featureDic.Add(_restoreSAFeature.GetType(), _restoreSAFeature);

                    _featureDic.Add(_backupFeature.GetType(), _backupFeature);
                    _featureDic.Add(_restoreFeature.GetType(), _restoreFeature);

                    _featureDic.Add(_productTuneupSAFeature.GetType(), _productTuneupSAFeature);
                    _featureDic.Add(_tuneupSAFeature.GetType(), _tuneupSAFeature);
                    _featureDic.Add(_vulnerabilitySAFeature.GetType(), _vulnerabilitySAFeature);

                    _featureDic.Add(_vpnFeature.GetType(), _vpnFeature);
                    _featureDic.Add(_passwordManagerFeature.GetType(), _passwordManagerFeature);
                    _featureDic.Add(_identityManagerFeature.GetType(), _identityManagerFeature);
                    _featureDic.Add(typeof(ScamFeature), new ScamFeature());
                    _featureDic.Add(typeof(IDTheftFeature), new IDTheftFeature());
                    _featureDic.Add(typeof(ApplicationControlFeature), new ApplicationControlFeature());

                    // Runs only after every feature has been registered, so it can reach all of
                    // them in `_featureDic`.
                    _enableDisableFeatures();
                }

                Logger.Instance.Trace("Registering to _onSecureStatusChangeEvent, _onReportGeneratedEvent events...");
                // Handlers are attached before any feature's `OnStart`, so status and secure-now
                // events raised during startup already reach this service.
                foreach (var pair in _featureDic)
                {
                    pair.Value._onSecureStatusChangeEvent += new secureStatusChanged(Feature__onSecureStatusChange);
                    pair.Value.SecureNowProperties._onSecureNowChanges += new SecureNowProperties.onSecureNowChanges(SecureNowProperties__onSecureNowChanges);

                }

                Logger.Instance.Trace("Registering to _onEntitlementSync event...");
                // These are static events on the gateway managers, so the subscription is made
                // once per start, not per feature.
                Gateway.Entitlement.EntitlementMgr._onEntitlementSync += new Gateway.Entitlement.EntitlementMgr.onEntitlementSync(EntitlementMgr__onEntitlementSync);
                Gateway.MessagesMgr._onMessagesComplete += new Gateway.MessagesMgr.onMessagesComplete(MessagesMgr__onMessagesComplete);

                Logger.Instance.Trace("Invoking OnStart()...");

                // One session object is created and passed to all four tuneup and vulnerability
                // features, suite and stand-alone, so they share it.
                var sharedData = new ObjectModule.Tuneup.TuneupSharedSessionData();

                var anyStatusChanged = false;

                foreach (var pair in _featureDic)
                {
                    try
                    {
                        // Selects each feature's private data by its key. The tuneup and
                        // vulnerability types get the shared session. `BackupFeature` gets
                        // `_restoreFeature`, `BackupSAFeature` gets `_restoreSAFeature`, and
                        // `AntiVirusFeature` gets `_avcFeature`. All other features start with
                        // none.
                        if (pair.Key == typeof(TuneupFeature) || pair.Key == typeof(TuneupSAFeature) || pair.Key == typeof(VulnerabilityFeature) || pair.Key == typeof(VulnerabilitySAFeature))
                        {
                            pair.Value.OnStart(sharedData);
                        }
                        else if (pair.Key == typeof(BackupFeature))
                        {
                            pair.Value.OnStart(_restoreFeature);
                        }
                        else if (pair.Key == typeof(BackupSAFeature))
                        {
                            pair.Value.OnStart(_restoreSAFeature);
                        }
                        else if (pair.Key == typeof(AntiVirusFeature))
                        {
                            pair.Value.OnStart(_avcFeature);
                        }
                        else
                        {
                            pair.Value.OnStart();
                        }

                        // Binds the feature's `SecureNowProperties` to its own type, so
                        // `_onSecureNowChanges` later reports a type that `FeatureToType` can map
                        // back.
                        pair.Value.SecureNowProperties.SetFeature(pair.Value._featureType);
                        // The OR accumulates across the loop, so a single feature reporting true
                        // is enough to raise the service-wide notification after the loop.
                        anyStatusChanged |= pair.Value._onSecureStatusChange("FeatureService.OnStart", true, false, false);
                    }
                    catch (Exception ex)
                    {
                        // Catching per feature means one feature's failure is logged and the
                        // remaining features are still started and bound.
                        Logger.Instance.Error($"Exception - Feature - '{pair.GetType().ToString()}' - {ex.Message}");
                    }
                }

                // FeatureType.UnknownFeature marks this as a service-wide change rather than one tied to a
                // particular feature.
                if (anyStatusChanged && _onSecureStatusChangeEvent != null)
                    Feature__onSecureStatusChange("FeatureService.OnStart", new FeatureStatus(false, FeatureType.UnknownFeature));

                // Reached only if every step above ran without an outer exception; on failure
                // `_ready` is left unchanged and the method returns false.
                _ready = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FeatureService.OnStart Error - " + ex.Message);
                rtnVal = false;
            }
            return rtnVal;
        }

        /// <summary>
        /// Handles a feature's secure-now change by resolving the feature from its type and
        /// re-evaluating its status. Any failure in the mapping, lookup or call is logged with the
        /// type and message and goes no further.
        /// </summary>
        private void SecureNowProperties__onSecureNowChanges(FeatureType featureType, string message)
        {
            try
            {
                GetFeature(FeatureToType(featureType) as Type)._onSecureStatusChange("SecureNowProperties__onScanChanges", false, true, false);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"FeatureService.SecureNowProperties__onSecureNowChanges Error,featureType:{featureType}, message:{message}, error:{ex.Message}");

            }
        }

        /// <summary>
        /// Shutdown order matters. The flags go first, then the user-logon work is cancelled and
        /// disposed, and its task is handed to the caller's list. Handlers are detached next and
        /// the features stopped last. Features add their own threads and tasks to the same lists,
        /// so the caller can wait on all of them together.
        /// </summary>
        public bool OnStop(List<System.Threading.Thread> threads, List<System.Threading.Tasks.Task> tasks)
        {
            var rtnVal = true;
            try
            {
                _ready = false;
                _stopped = true;

                // Cancel and Dispose are wrapped separately, so a failing Cancel still lets
                // Dispose run; null-conditional calls skip both when no token source was created.
                try { _sourceTokenUserLogon?.Cancel(); }
                catch (Exception) { }

                try { _sourceTokenUserLogon?.Dispose(); }
                catch (Exception) { }

                tasks?.Add(_onUserLogonTask);

                Logger.Instance.Trace("Unregistering events...");
                // Unsubscribing before stopping keeps status events raised by features that are
                // shutting down from reaching this service. A new delegate instance removes the
                // old one because delegates compare equal on target and method.
                foreach (var pair in _featureDic)
                {
                    pair.Value._onSecureStatusChangeEvent -= new secureStatusChanged(Feature__onSecureStatusChange);
                    pair.Value.SecureNowProperties._onSecureNowChanges -= new SecureNowProperties.onSecureNowChanges(SecureNowProperties__onSecureNowChanges);

                }

                Logger.Instance.Trace("Stopping features...");
                // Each feature is stopped in its own try, so one failure does not stop the rest
                // from shutting down.
                foreach (var pair in _featureDic)
                {
                    try
                    {
                        pair.Value.OnStop(threads, tasks);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"Exception - Feature - '{pair.GetType().ToString()}' - {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                rtnVal = false;
            }
            return rtnVal;
        }

        /// <summary>
        /// Forwards the early-resume call to every feature, logging and skipping any that throw.
        /// Unlike `OnResume`, it leaves `_suspended` untouched.
        /// </summary>
        public bool OnEarlyResume()
        {
            var rtnVal = true;
            try
            {
                Logger.Instance.Trace($"Resuming Early features...");
                foreach (var pair in _featureDic)
                {
                    try
                    {
                        pair.Value.OnEarlyResume();
                    }
                    catch(Exception ex)
                    {
                        Logger.Instance.Error($"OnEarlyResume Exception - Feature - '{pair.GetType()}' - {ex.Message}");
                    }
                }
                Logger.Instance.Trace($"OnEarlyResume Completed.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("OnEarlyResume Error - " + ex.Message);
                rtnVal = false;
            }
            return rtnVal;
        }

        public bool OnResume()
        {
            var rtnVal = true;
            try
            {
                // Cleared before the features resume, so the service already counts as running
                // while they come back.
                _suspended = false;

                Logger.Instance.Trace($"Resuming features...");
                foreach (var pair in _featureDic)
                {
                    try
                    {
                        pair.Value.OnResume();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"OnResume Exception - Feature - '{pair.GetType()}' - {ex.Message}");
                    }
                }
                Logger.Instance.Trace($"OnResume Completed.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("OnResume Error - " + ex.Message);
                rtnVal = false;
            }
            return rtnVal;
        }

        public bool OnSuspend()
        {
            var rtnVal = true;
            try
            {
                // Set before the features are suspended, so the service reports itself suspended
                // while the loop runs.
                _suspended = true;

                Logger.Instance.Trace($"Suspending features...");
                foreach (var pair in _featureDic)
                {
                    try
                    {
                        pair.Value.OnSuspend();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"Exception - Feature - '{pair.GetType().ToString()}' - {ex.Message}");
                    }
                }

                Logger.Instance.Trace($"Completed.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                rtnVal = false;
            }
            return rtnVal;
        }

        /// <summary>
        /// Forwards a scheduler callback to every feature not marked disabled. A
        /// security-status-refresh callback also triggers product updates in the background, and a
        /// WSC notify callback pushes the AV status to Windows Security Center.
        /// </summary>
        public void OnSchedulerNotify(RunTaskArgs args)
        {
            try
            {
                IBaseFeature feature = null;

                foreach (var pair in _featureDic)
                {
                    try
                    {
                        // `feature` is set before the disabled check, so the error log below names
                        // the feature that threw.
                        feature = pair.Value;
                        if (feature.IsDisabled())
                            continue;

                        pair.Value.OnSchedulerNotify(args);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"FeatureService OnSchedulerNotify.Feature:{feature}, args CB Type:{args.CBType}, Error - {ex.Message}");
                    }
                }

                // `_productUpdatesRunning` keeps a second refresh callback from starting another
                // update run while one is still in progress; the task clears it when done.
                if (!_productUpdatesRunning && args.CBType == TaskSchedular.CBType.SECUIRITY_STATUS_REFRESH)
                {
                    _productUpdatesRunning = true;

                    // `new Task(...).Start()` queues the work on the thread pool, so this method
                    // returns without waiting for the updates.
                    new System.Threading.Tasks.Task(() =>
                    {
                        if (SuiteTypeMgr.Instance.HasAntivirusOrSuite)
                        {
                            _avFeature?.UpdateNow(Protocol.Schedular.SchedularChannelID, false);
                            _productSuiteFeature?.UpdateNow(Protocol.Schedular.SchedularChannelID, false);
                            // `ProductUpdateCompleted` is set on the AV feature only after both
                            // the AV and suite `UpdateNow` calls have returned.
                            if (_avFeature != null)
                                _avFeature.ProductUpdateCompleted = true;
                        }

                        if (SuiteTypeMgr.Instance.HasStandAloneBackup)
                        {
                            _productBackupSAFeature?.UpdateNow(Protocol.Schedular.SchedularChannelID, false);
                        }

                        if (SuiteTypeMgr.Instance.HasStandAloneTuneup)
                        {
                            _productTuneupSAFeature?.UpdateNow(Protocol.Schedular.SchedularChannelID, false);
                        }

                        _productUpdatesRunning = false;
                    }).Start();
                }

                // The WSC notification goes through the AV feature's WSC sub-feature, and only
                // when the suite type includes antivirus.
                if(args.CBType == TaskSchedular.CBType.NOTIFY_WSC)
                {
                    Logger.Instance.Trace("FeatureService OnSchedulerNotif - Request to update Windows Security Center.");
                    if (SuiteTypeMgr.Instance.HasAntiVirusFeature)
                        _avFeature?._wscSubFeature.NotifyStatusChange("CBType.NOTIFY_WSC");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FeatureService OnSchedulerNotify Error - ", ex);
            }
        }

        /// <summary>
        /// Returns false when nothing is subscribed to `_ondatabaseStoreRequest`. Otherwise it
        /// wraps the packet string in a `GenericPacket` and returns the handler's result. Note that
        /// the handler takes the sender before the feature.
        /// </summary>
        public bool DatabaseStore(FeatureType feature, string sender, string packet, int timeoutMillSeconds)
        {
            if (_ondatabaseStoreRequest == null)
                return false;
            return _ondatabaseStoreRequest(sender, feature, new GenericPacket(packet), timeoutMillSeconds);

        }
        /// <summary>
        /// Succeeds when an instance is registered for the feature's owning class. For example,
        /// pinging `DeactivateFireWall` checks for `ProductSuiteFeature`. `UnknownFeature` is
        /// rejected with `ArgumentException` rather than returning false.
        /// </summary>
        public bool Ping(FeatureType feature)
        {
            if (feature == FeatureType.UnknownFeature) throw new ArgumentException("Feature cannot be Unknown");
            var f = GetFeature(FeatureToType(feature));
            if (f == null)
            {
                Logger.Instance.Error($"Ping feature {feature} failed.");
            }
            return f != null;
        }


        /// <returns>True if feature is installed</returns>
        public bool IsInstalled(FeatureType feature)
        {
            // Same rule as the other per-feature calls: `UnknownFeature` throws, and any other
            // value is mapped to its class and answered by that feature's `IsInstalled`.
            if (feature == FeatureType.UnknownFeature) throw new ArgumentException("Feature cannot be Unknown");
            var f = GetFeature(FeatureToType(feature));
            return f.IsInstalled();
        }

        /// <summary>
        /// `reason` is first set to empty and is then replaced by whatever the feature's
        /// `IsEntitled` writes to it.
        /// </summary>
        public bool IsEntitled(FeatureType feature, string data, out string reason)
        {
            reason = string.Empty;
            if (feature == FeatureType.UnknownFeature) throw new ArgumentException("Feature cannot be Unknown");
            return GetFeature(FeatureToType(feature)).IsEntitled(data, out reason);
        }
        /// <summary>
        /// Rejects `UnknownFeature`, then forwards the entitlement change to the owning feature and
        /// returns its result.
        /// </summary>
        public bool OnEntitlementStatusChange(FeatureType feature)
        {
            if (feature == FeatureType.UnknownFeature) throw new ArgumentException("Feature cannot be Unknown");
            return GetFeature(FeatureToType(feature)).OnEntitlementStatusChange();
        }

        /// <summary>
        /// Returns the owning feature's description; `UnknownFeature` throws `ArgumentException`.
        /// </summary>
        public string GetDescription(FeatureType feature)
        {
            if (feature == FeatureType.UnknownFeature) throw new ArgumentException("Feature cannot be Unknown");
            return GetFeature(FeatureToType(feature)).GetDescription();
        }


        /// <summary>
        /// `error` starts empty and is overwritten by the feature's `Install`, which gets the
        /// caller's channel id.
        /// </summary>
        public bool Install(FeatureType feature, string channelid, out string error)
        {
            error = "";
            if (feature == FeatureType.UnknownFeature) throw new ArgumentException("Feature cannot be Unknown");
            return GetFeature(FeatureToType(feature)).Install(channelid, out error);
        }
        /// <summary>
        /// Forwards the uninstall to the feature that owns the type. It goes by class, so asking
        /// for `AFD` reaches the antivirus feature.
        /// </summary>
        public bool UnInstall(FeatureType feature)
        {
            if (feature == FeatureType.UnknownFeature) throw new ArgumentException("Feature cannot be Unknown");
            return GetFeature(FeatureToType(feature)).UnInstall();
        }

        /// <summary>
        /// Passes the configuration data unchanged to the owning feature's `Configure` and returns
        /// its result.
        /// </summary>
        public bool Configure(FeatureType feature, string data)
        {
            if (feature == FeatureType.UnknownFeature) throw new ArgumentException("Feature cannot be Unknown");
            return GetFeature(FeatureToType(feature)).Configure(data);
        }
    }
}
