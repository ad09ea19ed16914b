/*
 * Serves a feature's overview statistics as a string map, hands Windows session-change events to
 * the product's features, and runs a delayed logon check that can open the tune-up management
 * console. GetOverviewData looks a feature up by type, reads the first overview JSON string from
 * its statistics and deserializes it. OnSessionChange notifies each feature in the list, then on
 * logon, for stand-alone tune-up only, starts one background task. That task waits for the service
 * to become ready, checks tune-up and vulnerability status, and limits alerts by timestamps kept
 * in the registry. OnControllerReady shows stored messages in the active session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using global::Jalvivik.Features;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using Jalvivik.ObjectModule.SMB.Policies;
using NewtonsoftHelper = global::Jalvivik.Common.NewtonsoftHelper;
using BaseFeature = global::Jalvivik.ObjectModule.Features.BaseFeature;
using FeatureType = global::Jalvivik.ObjectModule.Net.FeatureType;

namespace Jalvivik.ControlCenter.Net
{
    public partial class FeaturesService : Jalvivik.ObjectModule.Net.IFeaturesService, Jalvivik.ObjectModule.IBaseProduct
    {
        /// <summary>
        /// Starts every listed product type at a count of zero; no other code in this part reads or
        /// changes it.
        /// </summary>
        private Dictionary<Jalvivik.ObjectModule.Net.ProductType, int> _dicFeaturesCount = new Dictionary<Jalvivik.ObjectModule.Net.ProductType, int>() { { ProductType.SuiteProduct, 0 },
            { ProductType.BackupStandAloneProduct, 0 }, { ProductType.TuneupStandAloneProduct, 0 } };

        /// <summary>
        /// Base number of days that must pass between logon alerts; the delayed logon task adds
        /// GlobalVar.SecureIntervalFactorDays to it.
        /// </summary>
        private readonly double _scanFixIntervalDays = 7;
        /// <summary>
        /// Stays None until the first logon creates _sourceTokenUserLogon; the logon task reads
        /// this field to wait and to check for cancellation.
        /// </summary>
        private CancellationToken _tokenUserLogon = CancellationToken.None;
        // Every feature here is a BaseFeature; callers use its members (SecureNowProperties, _featureType...).
        private Dictionary<Type, BaseFeature> _featureDic = new Dictionary<Type, BaseFeature>();
        private static PrivatePolicy _privatePolicy = null;

        /// <summary>
        /// Public and static, so every instance and any outside caller share one manager.
        /// </summary>
        public static AsyncDataManager _asyncManager = new AsyncDataManager();

        public Dictionary<string, string> GetOverviewData(FeatureType feature)
        {
            Dictionary<string, string> retVal = null;
            try
            {
                // Unknown is rejected by throwing ArgumentException, but the general catch below
                // logs it, so the caller gets an empty map, not an exception.
                if (feature == FeatureType.UnknownFeature)
                {
                    throw new ArgumentException("Feature cannot be Unknown");
                }
                else if (feature == FeatureType.BackupFeature || feature == FeatureType.RestoreFeature ||
                    feature == FeatureType.TuneupFeature || feature == FeatureType.VulnerabilityFeature ||
                    feature == FeatureType.VPNFeature || feature == FeatureType.AntiVirusFeature)
                {
                    // Only the six listed feature types get here; FeatureToType maps the enum to
                    // the key type used for the lookup.
                    var fs = GetFeature(FeatureToType(feature));
                    // A disabled feature (as every one is on a new install until it is entitled)
                    // reports no overview data: the answer is then the empty map.
                    String overviewData = fs.GetStatistics(GlobalVar.Device.ToString(), "").OverviewData?.FirstOrDefault();
                    if (overviewData != null)
                    {
                        // Only the first entry of OverviewData is read; any further entries are
                        // ignored.
                        retVal = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(overviewData, true);
                    }
                }
                else
                {
                    // Only this exception type is rethrown to the caller; every other failure ends
                    // in the empty-map return.
                    throw new NotImplementedException(string.Format("Function is not implemented for feature {0}", feature));
                }
            }
            catch (NotImplementedException nie)
            {
                Logger.Instance.Error(String.Format("GetOverviewData Error - FeatureType:{0}, Error:{1}", feature, nie.Message), true);
                throw;
            }
            catch (Exception ex)
            {

                Logger.Instance.Error(String.Format("GetOverviewData Error - FeatureType:{0}, Error:{1}", feature, ex.Message), true);
            }
            // Callers never get null: a missing overview, a null deserialization result or a
            // logged error all produce a new empty dictionary.
            return retVal == null ? new Dictionary<string, string>() : retVal;
            
        }

        public void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                Logger.Instance.Trace(String.Format("FeatureService - OnSessionChange invoked, changeDescription:{0}, sessionID:{1}", changeDescription.Reason, changeDescription.SessionId));
                // A suspended service drops the event entirely, logon handling included.
                if (_suspended)
                {
                    Logger.Instance.Warn("FeatureService.OnSessionChange: Ignored since engine is suspended.");
                    return;
                }

                // The product type is fixed to SuiteProduct, so the static branch always starts
                // from that product's suite tag.
                Jalvivik.ObjectModule.Net.ProductType productType = ProductType.SuiteProduct;
                  
                //Call Dynanmic Object or porudct type-specific objects
                List<IBaseFeature> featureList = null;
                if (Jalvivik.ObjectModule.LocalConfig.Instance.DynamicFeatures)
                {
                    // With dynamic features on, the feature list comes from
                    // _getApplicableBaseFeatures, and only entries that are non-null and not
                    // disabled are notified.
                    featureList = _getApplicableBaseFeatures(productType, true, false, false, new List<FeatureType>() { FeatureType.TuneupFeature });
                    if (featureList != null)
                    {
                        // This count is for the trace line only; the loop below applies the same
                        // filter.
                        var featureAvailCnt = featureList.Where(x => (x != null && !x.IsDisabled())).Count();
                        Logger.Instance.Trace(String.Format("FeatureService - OnSessionChange, Will notify {0} features with changeDescription:{1}, sessionID:{2}...", featureAvailCnt, changeDescription.Reason, changeDescription.SessionId));
                        foreach (var feat in featureList)
                        {
                            if (feat != null && !feat.IsDisabled())
                            {
                                feat.OnSessionChange(changeDescription);
                            }
                        }
                    }
                }
                else
                {
                    SuiteTypeTag suiteTypeTag = OMCommon.ProductTypeToSuiteTag(productType);

                    switch (suiteTypeTag)
                    {
                        case SuiteTypeTag.AntiVirus:
                            // The feature fields may be null, so each list can hold nulls; the
                            // loop below skips them.
                            featureList = new List<IBaseFeature>() { _avFeature, _malwarePlgFeature };
                            break;
                        case SuiteTypeTag.Basic:
                        case SuiteTypeTag.Essential:
                        case SuiteTypeTag.Malware:
                        case SuiteTypeTag.ISS:
                        case SuiteTypeTag.Premium:
                        case SuiteTypeTag.Ultimate:
                            featureList = new List<IBaseFeature>() { _avFeature, _malwarePlgFeature, _privateFireWall, _publicFireWall, _domainFireWall, _tuneupFeature, _vulnerabilityFeature, _backupFeature,
                                _restoreFeature };
                            // Only Premium and Ultimate add the VPN, password-manager and
                            // identity-manager features to the common list.
                            if (suiteTypeTag == SuiteTypeTag.Ultimate || suiteTypeTag == SuiteTypeTag.Premium)
                            {
                                featureList.Add(_vpnFeature);
                                featureList.Add(_passwordManagerFeature);
                                featureList.Add(_identityManagerFeature);
                            }
                            break;
                        case SuiteTypeTag.TuneupSA:
                            featureList = new List<IBaseFeature>() { _tuneupSAFeature, _vulnerabilitySAFeature };
                            break;
                        case SuiteTypeTag.BackupSA:
                            featureList = new List<IBaseFeature>() { _backupSAFeature, _restoreSAFeature };
                            break;

                        // An unmatched tag leaves featureList null, so nothing is notified, but
                        // logon handling below still runs.
                        default:
                            break;
                    }

                    if (featureList != null)
                    {
                        var featureAvailCnt = featureList.Where(x => (x != null && !x.IsDisabled())).Count();
                        Logger.Instance.Trace(String.Format("FeatureService - OnSessionChange, Will notify {0} feature with changeDescription:{1}, sessionID:{2}...", featureAvailCnt, changeDescription.Reason, changeDescription.SessionId));
                        foreach (var feat in featureList)
                        {
                            // Unlike the dynamic path, this loop does not check IsDisabled, so
                            // disabled features are notified too, while the logged count includes
                            // only enabled ones.
                            if (feat != null)
                            {
                                feat.OnSessionChange(changeDescription);
                            }
                        }
                    }
                }

                if (changeDescription.Reason == SessionChangeReason.SessionLogon)
                {
                    // The delayed logon check runs only when a stand-alone tune-up product is
                    // present.
                    if (!SuiteTypeMgr.Instance.HasStandAloneTuneup)
                    {
                        return;
                    }

                    // With no earlier task, ?. gives null and null == false is false, so the code
                    // goes on; Wait(0) returns false only while the previous task is still
                    // running.
                    if (_onUserLogonTask?.Wait(0) == false)
                    {
                        Logger.Instance.Warn("FeatureService.OnSessionChange: - Will ignore event since other task is still running.");
                        return;
                    }

                    // The lock keeps two logon events that arrive together from creating two token
                    // sources; once created, the same token serves every later logon task.
                    lock (this)
                    {
                        //to guarantee one time initializatoin
                        if (_sourceTokenUserLogon == null)
                        {
                            _sourceTokenUserLogon = new CancellationTokenSource();
                            _tokenUserLogon = _sourceTokenUserLogon.Token;
                        }
                    }
                    // Every exception is caught and logged inside the task, so the task always
                    // finishes normally, and the Wait(0) check above cannot throw from a faulted
                    // task.
                    _onUserLogonTask = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            int attemptCnt = 0;
                            // Because of the pre-increment, attemptCnt reaches 60 on the sixtieth
                            // check, so there are at most 59 waits of 3 seconds, about 177 seconds
                            // in all; WaitOne returns early if the token is cancelled.
                            while (!_tokenUserLogon.IsCancellationRequested && !_ready && (++attemptCnt) < 60)
                            {
                                _tokenUserLogon.WaitHandle.WaitOne(3000);
                                Logger.Instance.Warn(String.Format("FeatureService.OnSessionChange: - FeatureService is not yet ready...Attempt #{0}", attemptCnt));
                            }
                            // The loop ends on readiness, cancellation or running out of attempts,
                            // so all three are checked again, along with _stopped, before any
                            // feature is queried.
                            if (_stopped || !_ready || _tokenUserLogon.IsCancellationRequested)
                            {
                                Logger.Instance.Warn(String.Format("FeatureService.OnSessionChange: - Aborted, {0},{1},{2}", _stopped, _ready, _tokenUserLogon.IsCancellationRequested));
                                return;
                            }
                            var shouldAlertTuneup = false;
                            var shouldAlertVulnerability = false;

                            // A policy's alert flag is read only for a feature that reports itself
                            // unsecured; a secured feature never triggers an alert.
                            var tuneupStatus = _tuneupSAFeature.IsSecured();
                            if (!tuneupStatus.IsSecured)
                            {
                                shouldAlertTuneup = Jalvivik.ObjectModule.Packets.Tuneup.TuneupPolicyPacket.GetTuneupPolicy(_tuneupSAFeature.GetPolicies(new List<string>() { Jalvivik.ObjectModule.Protocol.Tuneup.SubTypeTuneupPolicy })).IsAlertOn();
                            }
                            var vulnrabilityStatus = _vulnerabilitySAFeature.IsSecured();
                            if (!vulnrabilityStatus.IsSecured)
                            {
                                shouldAlertVulnerability = Jalvivik.ObjectModule.Packets.Tuneup.TuneupPolicyPacket.GetVulnerabilityPolicy(_vulnerabilitySAFeature.GetPolicies(new List<string>() { Jalvivik.ObjectModule.Protocol.Tuneup.SubTypeVulnerabilityPolicy })).IsAlertOn();
                            }
                            Logger.Instance.Trace(String.Format("FeatureService.OnSessionChange: tuneup.IsSecured:{0}, shouldAlertTuneup:{1}, vulnrability.IsSecured:{2},  shouldAlertVulnerability:{3}",
                                    tuneupStatus.IsSecured, shouldAlertTuneup, vulnrabilityStatus.IsSecured, shouldAlertVulnerability));

                            // No alerts on fresh installation for 7 days before 1st alert
                            if (shouldAlertTuneup || shouldAlertVulnerability)
                            {
                                // The last alert time falls back to the install time, and that
                                // falls back to DateTime.MaxValue ticks; with neither value
                                // stored, now minus MaxValue gives negative days, so no alert is
                                // shown.
                                var lastTuneupAlertTime = RegHelper.GetLongValue(GlobalVar.TuneupRootKey, GlobalVar.LastAlertTimeRegVal, RegHelper.GetLongValue(GlobalVar.TuneupRootKey, GlobalVar.InstallTimeRegVal, DateTime.MaxValue.Ticks));
                                var lastVulnerabilityAlertTime = RegHelper.GetLongValue(GlobalVar.VulnerabilityRootKey, GlobalVar.LastAlertTimeRegVal, RegHelper.GetLongValue(GlobalVar.VulnerabilityRootKey, GlobalVar.InstallTimeRegVal, DateTime.MaxValue.Ticks)); ;
                                var nowTime = DateTime.Now.ToLocalTime();
                                var intervalFactorDays = GlobalVar.SecureIntervalFactorDays;
                                // For example, if SecureIntervalFactorDays were 2, the threshold
                                // is 9 days: a last alert 10 days ago passes, one 8 days ago does
                                // not.
                                var tuneupIntervalOk = (nowTime - new DateTime(lastTuneupAlertTime)).TotalDays >= (_scanFixIntervalDays + intervalFactorDays);
                                var vulnerabilityIntervalOk = (nowTime - new DateTime(lastVulnerabilityAlertTime)).TotalDays >= (_scanFixIntervalDays + intervalFactorDays);
                                // Both intervals must have passed even when only one feature wants
                                // an alert, so one console launch covers both features.
                                if (tuneupIntervalOk && vulnerabilityIntervalOk)
                                {
                                    Logger.Instance.Warn(String.Format("FeatureService.OnSessionChange: SA Tuneup is alerted, will launch console...lastTuneupAlertTime:{0}, lastVulnerabilityAlertTime:{1}", new DateTime(lastTuneupAlertTime), new DateTime(lastVulnerabilityAlertTime)));
                                    //Will wait for 60 seconds or cancellation whichever comes first
                                    int procId;
                                    // Runs the console as the logged-on user with the shared logon
                                    // token, so cancelling it ends the wait early.
                                    ProcessHelper.ExecuteAsLoggedUser(System.IO.Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MangementConsoleExeTuneupName), ManagementConsoleServices.launchMaximized, 0, out procId, true, 60, _tokenUserLogon);
                                    if (shouldAlertTuneup)
                                    {
                                        // Only the feature that asked for the alert gets a new
                                        // timestamp; the other keeps its old one.
                                        RegHelper.SetLongValue(GlobalVar.TuneupRootKey, GlobalVar.LastAlertTimeRegVal, nowTime.Ticks);
                                    }
                                    if (shouldAlertVulnerability)
                                    {
                                        RegHelper.SetLongValue(GlobalVar.VulnerabilityRootKey, GlobalVar.LastAlertTimeRegVal, nowTime.Ticks);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error("FeatureService.OnSessionChange Error - " + ex.Message);
                        }
                   });
                }
            }
            catch (Exception ex)
            {
                // Any failure while dispatching or starting the logon task is logged as a warning
                // and not rethrown to the service host.
                Logger.Instance.Warn("FeatureService.OnUserLogon Error - " + ex.Message);
            }
        }

        public void OnControllerReady()
        {
            try
            {
                Logger.Instance.Trace("FeatureService.OnControllerReady - Invoked.");
                // Load and show IPM
                if (_avFeature != null)
                {
                    // uint.MaxValue means no active session was found, and then no stored messages
                    // are shown.
                    uint activeSessId = EnumerateRDUsers.GetActiveSessionID2("localhost");
                    if (activeSessId != uint.MaxValue)
                    {
                        _avFeature.ExLoadAndShowStoredIPMs("FeatureService.OnControllerReady", activeSessId);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FeatureService.OnControllerReady Error - " + ex.Message, true);
            }
        }
    }
}
