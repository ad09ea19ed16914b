/*
 * Gathers warnings, alerts and tips from the product's feature objects and answers status queries
 * over them. Three private collectors choose a feature list in one of two ways. When the
 * DynamicFeatures flag in LocalConfig is set, the list comes from _getApplicableBaseFeatures;
 * otherwise a fixed switch on the product's suite tag picks from the feature fields. Each
 * collector then merges every feature's output into one list. The public members walk the shared
 * _featureDic map of feature type to feature to count unsecured features, check entitlement
 * alerts, gather statistics, fan out settings changes and look up a single feature. Nearly every
 * path catches and logs its own exceptions and returns what it has so far, so callers get partial
 * or default results instead of errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.SMB.Policies;
using Jalvivik.ObjectModule.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Jalvivik.Common;
using Jalvivik.Gateway;
using Jalvivik.Features;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.Gateway.Entitlement;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Jalvivik.ControlCenter.Net
{
    public partial class FeaturesService : Jalvivik.ObjectModule.Net.IFeaturesService, IBaseProduct
    {
        #region Private Methods
        /// <summary>
        /// Collects the warnings of every feature that applies to the product. On the dynamic path,
        /// features come from _getApplicableBaseFeatures with MacUninstall in the trailing list,
        /// and disabled features are skipped. On the fixed path, the switch picks fields by suite
        /// tag and IsDisabled is not consulted. A tag outside the switch leaves features null,
        /// which gives an empty result.
        /// </summary>
        private List<ReportLineNotificationCenter> _getFeaturesWarnings(ProductType productType)
        {
            List<ReportLineNotificationCenter> fWarnings = new List<ReportLineNotificationCenter>();
            try
            {
                List<IBaseFeature> features = null;
                List<ReportLineNotificationCenter> warnings = null;
                if (LocalConfig.Instance.DynamicFeatures)
                {

                    features = _getApplicableBaseFeatures(productType, true, false, false, new List<FeatureType>() {FeatureType.MacUninstall});
                    if (features != null)
                    {
                        foreach (var item in features)
                        {
                            if (item != null)
                            {
                                if (!item.IsDisabled())
                                {
                                    warnings = item.GetWarnings();
                                    // The null-conditional makes a null return count as no
                                    // warnings, so AddRange is never handed null.
                                    if (warnings?.Count > 0)
                                    {
                                        fWarnings.AddRange(warnings);
                                    }
                                }
                            }
                        }
                    }
                    // Null entries inside a feature's list are dropped here because the Where
                    // filter below reads RemediationCommand on each element and would throw on
                    // null.
                    fWarnings.RemoveAll(x => x == null);
                    // Only warnings whose remediation is LaunchCommonAlert take part in the
                    // reduction; a single such warning leaves the list untouched.
                    var _alertedCount = fWarnings.Where(x => x.RemediationCommand == RemediationCommand.LaunchCommonAlert)?.ToList();
                    if (_alertedCount != null && _alertedCount.Count > 1)
                    {
                        // Removes every warning whose ID matches an alerted warning's ID, unless
                        // that ID equals the ID of the first alerted warning. For example, alerted
                        // IDs A, B, A remove every warning with ID B, including non-alerted ones,
                        // and keep all warnings with ID A.
                        fWarnings.RemoveAll(x => _alertedCount.Where(y => y.ID == x.ID && x.ID != _alertedCount.ElementAt(0)?.ID).Any());
                    }
                    // Returning here skips the cleanup at the end. If this path throws, the catch
                    // falls through to that same cleanup with whatever was added before the
                    // failure.
                    return fWarnings;
                }
                // Fixed fallback: map the product to its suite tag and choose feature fields for
                // it.
                SuiteTypeTag productTypeTag = OMCommon.ProductTypeToSuiteTag(productType);
                switch (productTypeTag)
                {
                    case SuiteTypeTag.NapoleonAppsWindows:
                        features = new List<IBaseFeature> { _avFeature, _malwarePlgFeature };
                        break;
                    case SuiteTypeTag.ZenleRenTotalProtection:
                    case SuiteTypeTag.ZenleRenPremium:
                    case SuiteTypeTag.ZenleRenInternetSecurity:
                    case SuiteTypeTag.ZenleRenOne:
                    case SuiteTypeTag.ZenleRenEssential:
                    case SuiteTypeTag.ZenleRenPCEssential:
                        features = new List<IBaseFeature> { _avFeature, _malwarePlgFeature, _privateFireWall, _publicFireWall, _domainFireWall, _tuneupFeature, _vulnerabilityFeature, _backupFeature, _restoreFeature };
                        // Only these two of the six grouped tags also get the VPN,
                        // password-manager and identity-manager features.
                        if ((productTypeTag == SuiteTypeTag.ZenleRenTotalProtection) || (productTypeTag == SuiteTypeTag.ZenleRenOne))
                        {
                            features.Add(_vpnFeature);
                            features.Add(_passwordManagerFeature);
                            features.Add(_identityManagerFeature);
                        }
                        break;
                    case SuiteTypeTag.TuneupSA:
                        features = new List<IBaseFeature> { _tuneupSAFeature, _vulnerabilitySAFeature };
                        break;
                    case SuiteTypeTag.BackupSA:
                        features = new List<IBaseFeature> { _backupSAFeature, _restoreSAFeature };
                        break;
                }
                // Fields that are unset appear as null entries and are skipped by the check below.
                if (features != null)
                {
                    foreach (var item in features)
                    {
                        if (item != null)
                        {
                            warnings = item.GetWarnings();
                            if (warnings?.Count>0)
                            {
                                fWarnings.AddRange(warnings);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends collection; warnings gathered before it are still cleaned and
                // returned below.
                Logger.Instance.Error(string.Format("FeatureService _getFeaturesWarnings - Product:{0}, Error:{1}", productType, ex.Message), true);
            }
            // Applies the same null removal and LaunchCommonAlert reduction as the dynamic path,
            // both to the fixed-tag result and to partial results after an exception.
            fWarnings.RemoveAll(x => x == null);
            var alertedCount = fWarnings.Where(x => x.RemediationCommand == RemediationCommand.LaunchCommonAlert)?.ToList();
            if (alertedCount != null && alertedCount.Count > 1)
            {
                fWarnings.RemoveAll(x => alertedCount.Where(y => y.ID == x.ID && x.ID != alertedCount.ElementAt(0)?.ID).Any());
            }
            return fWarnings;
        }

        /// <summary>
        /// Builds one pair per alerted feature: the feature's type and a list of High-severity
        /// lines, one per message from IsAlerted, each prefixed with the feature's name and ': '.
        /// For example, messages 'a' and 'b' give one pair holding 'Name: a' and 'Name: b'.
        /// Features are chosen as in _getFeaturesWarnings.
        /// </summary>
        private List<KeyValuePair<FeatureType, List<ReportLine>>> _getAlertedFeatures(ProductType productType)
        {
            List<KeyValuePair<FeatureType, List<ReportLine>>> remediationResult = new List<KeyValuePair<FeatureType, List<ReportLine>>>();            
            try
            {
                List<IBaseFeature> features = null;
                if (LocalConfig.Instance.DynamicFeatures)
                {

                    features = _getApplicableBaseFeatures(productType, true, false, false, new List<FeatureType>() { FeatureType.MacUninstall });
                    if (features != null)
                    {
                        // Both locals are reassigned for each feature, so a pair never carries
                        // lines from an earlier feature.
                        List<string> alertedMsgs=null;
                        List<ReportLine> reportLines=new List<ReportLine>();
                        foreach (var item in features)
                        {
                            if (item != null && !item.IsDisabled())
                            {
                                alertedMsgs = item.IsAlerted();
                                if (alertedMsgs != null)
                                {
                                    reportLines = new List<ReportLine>();                                   
                                    foreach (var msg in alertedMsgs)
                                    {
                                        // The cast to BaseFeature is required to read
                                        // _featureType. A feature of another class throws here,
                                        // and the outer catch then ends the whole scan.
                                        reportLines.Add(new ReportLine() { Text = (RemediationUtils.GetFeatureName(((BaseFeature)item)._featureType)+ ": " + msg), Severity=ReportSeverity.High });
                                    }                                    
                                }
                                // A non-null but empty message list is not added, so every
                                // returned pair holds at least one line.
                                if (alertedMsgs?.Count > 0)
                                {
                                    remediationResult.Add(new KeyValuePair<FeatureType, List<ReportLine>>(((BaseFeature)item)._featureType, reportLines));
                                }
                            }
                        }
                    }
                    return remediationResult;
                }
                SuiteTypeTag productTypeTag = OMCommon.ProductTypeToSuiteTag(productType);
                switch (productTypeTag)
                {
                    case SuiteTypeTag.NapoleonAppsWindows:
                        features = new List<IBaseFeature> { _avFeature, _malwarePlgFeature };
                        break;
                    case SuiteTypeTag.ZenleRenTotalProtection:
                    case SuiteTypeTag.ZenleRenPremium:
                    case SuiteTypeTag.ZenleRenInternetSecurity:
                    case SuiteTypeTag.ZenleRenOne:
                    case SuiteTypeTag.ZenleRenEssential:
                    case SuiteTypeTag.ZenleRenPCEssential:
                        features = new List<IBaseFeature> { _avFeature, _malwarePlgFeature, _privateFireWall, _publicFireWall, _domainFireWall, _tuneupFeature, _vulnerabilityFeature, _backupFeature, _restoreFeature };
                        if ((productTypeTag == SuiteTypeTag.ZenleRenTotalProtection) || (productTypeTag == SuiteTypeTag.ZenleRenOne))
                        {
                            features.Add(_vpnFeature);
                            features.Add(_passwordManagerFeature);
                            features.Add(_identityManagerFeature);
                        }
                        break;
                    case SuiteTypeTag.TuneupSA:
                        features = new List<IBaseFeature> { _tuneupSAFeature, _vulnerabilitySAFeature };
                        break;
                    case SuiteTypeTag.BackupSA:
                        features = new List<IBaseFeature> { _backupSAFeature, _restoreSAFeature };
                        break;
                }
                if (features != null)
                {
                    List<string> alertedMsgs = null;
                    List<ReportLine> reportLines = new List<ReportLine>();
                    foreach (var item in features)
                    {
                        // Unlike the dynamic path, disabled features are not filtered out here.
                        if (item != null)
                        {
                            alertedMsgs = item.IsAlerted();
                            if (alertedMsgs != null)
                            {                                
                                reportLines = new List<ReportLine>();
                                foreach (var msg in alertedMsgs)
                                {
                                    reportLines.Add(new ReportLine() { Text = (RemediationUtils.GetFeatureName(((BaseFeature)item)._featureType)+ ": " + msg), Severity=ReportSeverity.High });
                                }
                            }
                            if (alertedMsgs?.Count > 0)
                            {
                                remediationResult.Add(new KeyValuePair<FeatureType, List<ReportLine>>(((BaseFeature)item)._featureType, reportLines));
                            }                             
                        }
                    }
                }
            }
            catch (Exception ex)
            {   
                // On failure, the pairs added before the exception are still returned.
                Logger.Instance.Error(string.Format("FeatureService _getAlertedFeatures - Product:{0}, Error:{1}", productType, ex.Message), false);
            }
            return remediationResult;
        }

        /// <summary>
        /// Collects tips the same way _getFeaturesWarnings collects warnings, with the same two
        /// ways of choosing features. Only nulls are removed; no LaunchCommonAlert reduction
        /// applies to tips.
        /// </summary>
        private List<ReportLineNotificationCenter> _getFeaturesTips(ProductType productType)
        {
            List<ReportLineNotificationCenter> fTips = new List<ReportLineNotificationCenter>();
            try
            {
                List<IBaseFeature> features = null;
                List<ReportLineNotificationCenter> tips = null;
                if (LocalConfig.Instance.DynamicFeatures)
                {

                    features = _getApplicableBaseFeatures(productType, true, false, false, new List<FeatureType>() { FeatureType.MacUninstall});
                    if (features != null)
                    {
                        foreach (var item in features)
                        {
                            if (item != null)
                            {
                                if (!item.IsDisabled())
                                {
                                    tips = item.GetTips();
                                    if (tips?.Count > 0)
                                    {
                                        fTips.AddRange(tips);
                                    }
                                }
                            }
                        }
                    }
                    // Drops null entries that a feature's GetTips list may contain before
                    // returning early.
                    fTips.RemoveAll(x => x == null);
                    return fTips;
                }
                SuiteTypeTag productTypeTag = OMCommon.ProductTypeToSuiteTag(productType);
                switch (productTypeTag)
                {
                    case SuiteTypeTag.NapoleonAppsWindows:
                        features = new List<IBaseFeature> { _avFeature, _malwarePlgFeature };
                        break;
                    case SuiteTypeTag.ZenleRenTotalProtection:
                    case SuiteTypeTag.ZenleRenPremium:
                    case SuiteTypeTag.ZenleRenInternetSecurity:
                    case SuiteTypeTag.ZenleRenOne:
                    case SuiteTypeTag.ZenleRenEssential:
                    case SuiteTypeTag.ZenleRenPCEssential:
                        features = new List<IBaseFeature> { _avFeature, _malwarePlgFeature, _privateFireWall, _publicFireWall, _domainFireWall, _tuneupFeature, _vulnerabilityFeature, _backupFeature, _restoreFeature };
                        if ((productTypeTag == SuiteTypeTag.ZenleRenTotalProtection) || (productTypeTag == SuiteTypeTag.ZenleRenOne))
                        {
                            features.Add(_vpnFeature);
                            features.Add(_passwordManagerFeature);
                            features.Add(_identityManagerFeature);
                        }
                        break;
                    case SuiteTypeTag.TuneupSA:
                        features = new List<IBaseFeature> { _tuneupSAFeature, _vulnerabilitySAFeature };
                        break;
                    case SuiteTypeTag.BackupSA:
                        features = new List<IBaseFeature> { _backupSAFeature, _restoreSAFeature };
                        break;
                }
                if (features != null)
                {
                    foreach (var item in features)
                    {
                        if (item != null)
                        {
                            tips = item.GetTips();
                            // As on the dynamic path, a null or empty list adds nothing.
                            if (tips?.Count > 0)
                            {
                                fTips.AddRange(tips);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("FeatureService _getFeaturesTips - Product:{0}, Error:{1}", productType, ex.Message), true);
            }
            // Cleans the fixed-tag result, and any partial result after an exception, of null
            // entries.
            fTips.RemoveAll(x => x == null);
            return fTips;
        }
        #endregion

        #region IFeatureService Methods
        /// <summary>
        /// Forwards the channel ID, data and ready flag to _asyncManager and returns its boolean
        /// result.
        /// </summary>
        public bool AsyncMgrAdd(string channelID, string data, bool ready)
        {
            return (bool)_asyncManager?.Add(channelID, data, ready);
        }
        
        /// <summary>
        /// Both accessors lock on this instance and go through Clone, so the getter hands back
        /// Clone's result rather than the field. The getter yields null while nothing has been
        /// stored.
        /// </summary>
        public PrivatePolicy PrivatePolicy
        {
            get
            {
                lock (this)
                {
                    return _privatePolicy?.Clone();
                }
            }
            set
            {
                lock (this)
                {
                    _privatePolicy = value.Clone();                    
                }
            }
        }

        /// <summary>
        /// Counts unsecured features in _featureDic that belong to the given product and are not
        /// disabled. It returns true only when both counts end at zero. Each unsecured feature adds
        /// one to either warnings or errors. For a suite product with antivirus, the antivirus
        /// feature's alert messages are also added to the warning count.
        /// </summary>
        public bool IsProductTypeSecured(bool ignoreIfUnderSilentAlert, out int warnningsCount, out int errorsCount, ProductType product)
        {
            // Both out values must be assigned before any path returns, including the exception
            // path.
            warnningsCount = errorsCount = 0;
            var avPendingReboot = false;
            try
            {
                foreach (var item in _featureDic)
                {
                    if ((((BaseFeature)item.Value)._productType == product) && (!item.Value.IsDisabled()))
                    {
                        try
                        {
                            // Applies only when the product is SuiteProduct, the suite reports an
                            // antivirus feature and the current entry is keyed by
                            // AntiVirusFeature. Each alert message counts as one warning.
                            if ((product == ProductType.SuiteProduct) && SuiteTypeMgr.Instance.HasAntiVirusFeature && (item.Key == typeof(AntiVirusFeature)))
                            {
                                var avAlerts = ((AntiVirusFeature)item.Value).IsAlerted();
                                warnningsCount += avAlerts.Count;
                            }
                        }
                        catch (Exception) { }
                        // A failing alert check is swallowed just above, so this IsSecured check
                        // still runs for that feature.
                        FeatureStatus status = item.Value.IsSecured();
                        if (!status.IsSecured)
                        {
                            // With the flag set, an unsecured feature under a silent alert is only
                            // logged and counts toward neither total.
                            if (ignoreIfUnderSilentAlert && status.SilentAlert)
                            {
                                Logger.Instance.Warn("IsProductTypeSecured - Not secured but Ignored since under SilentAlert, Feature = " + status.ToString());
                            }
                            else
                            {
                                // Exactly one of the two counters grows. For example, one
                                // warned-only feature and one failing feature give warnings 1 and
                                // errors 1, and the method returns false.
                                warnningsCount += status.IsWarnedOnly ? 1 : 0;
                                errorsCount += !status.IsWarnedOnly ? 1 : 0;
                            }
                        }
                    }
                }
                if ((warnningsCount + errorsCount) == 0)
                {
                    Logger.Instance.Trace("IsProductTypeSecured - All features are secured.");
                    return true;
                }
                else
                {
                    Logger.Instance.Warn(string.Format("IsProductTypeSecured - Errors:{0}, Warnnings:{1}, avPendingReboot:{2}", errorsCount, warnningsCount, avPendingReboot), false);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // After an exception, the out counts keep whatever was accumulated before it,
                // while the return below still reports secured.
                Logger.Instance.Error("IsProductTypeSecured Error - " + ex.Message, false);
            }
            return true; //so wont cause guiltiness!
        }

        /// <summary>
        /// Convenience overload that discards the two counts and returns only the secured verdict.
        /// </summary>
        public bool IsProductTypeSecured(bool ignoreIfUnderSilnetAlert, ProductType product)
        {
            int warnningsCount = 0;
            int errorsCount = 0;
            return IsProductTypeSecured(ignoreIfUnderSilnetAlert, out warnningsCount, out errorsCount, product);
        }

        /// <summary>
        /// Walks the enabled features in dictionary order and returns true at the first one whose
        /// entitlement component is known, included in the product and alerted. The critical flag
        /// is set from that check.
        /// </summary>
        public bool IsProductTypeAlertedByEntitlement(out bool critical, ProductType product)
        {
            critical = false;
            try
            {
                foreach (var item in _featureDic)
                {
                    if (!item.Value.IsDisabled())
                    {
                        EntitlementComp ec = ((BaseFeature)item.Value)._entitlementComp;
                        // Features whose entitlement component is Unknown are never checked
                        // against entitlement.
                        if (ec != EntitlementComp.Unknown)
                        {
                            if (EntitlementHelper.IsComponentIncludedInProduct(ec, product))
                            {
                                // Each call assigns critical through its out parameter. If nothing
                                // alerts, critical ends with whatever the last call wrote, or
                                // false if no call was made.
                                if (EntitlementMgr.IsAlerted(product, ec, out critical))
                                {
                                    Logger.Instance.Warn(string.Format("IsProductTypeAlertedByEntitlement - Alerted because of '{0}' , Critical: {1}", item.Key.ToString(), critical), false);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("IsProductTypeAlertedByEntitlement Error - " + ex.Message, false);
            }
            // Reached when no feature alerts or when an exception cuts the scan short.
            return false;
        }
        
        /// <summary>
        /// Builds a map from feature type to statistics by asking each enabled feature for its
        /// statistics of the given type. A feature that throws, or returns null, is simply left out
        /// of the map.
        /// </summary>
        public Dictionary<FeatureType, FeatureStatistics> GetFeaturesStatistics(string type)
        {
            Dictionary<FeatureType, FeatureStatistics> returnDic = new Dictionary<FeatureType, FeatureStatistics>();
            string deviceGUID = string.Empty;
            // True only when both the standalone and the suite tuneup are present; only then is
            // the tuneup overview rewritten below.
            bool isCommonProduct = SuiteTypeMgr.Instance.HasStandAloneTuneup && SuiteTypeMgr.Instance.HasSuiteTuneupFeature;
            try
            {
                FeatureStatistics fs = null;
                foreach (var item in _featureDic)
                {
                    try
                    {
                        if (item.Value.IsDisabled())
                        {
                            continue;
                        }
                        if (item.Key == typeof(MyKidsFeature))
                        {//Don't want to open the gate to other features info at once!!!
                            deviceGUID = "7";
                        }
                        // deviceGUID starts empty and changes only when a MyKidsFeature entry is
                        // reached.
                        fs = item.Value.GetStatistics(type, deviceGUID);
                        if (fs != null)
                        {
                            try
                            {
                                if ((item.Key == typeof(TuneupFeature) || item.Key == typeof(TuneupSAFeature)) && isCommonProduct)
                                {//For Tuneup keep 'Last Action' as is!!! - Specific only to Tuneup accross all products!
                                    // Drops the first overview entry before a replacement is
                                    // inserted at the same index.
                                    fs?.OverviewData?.RemoveAt(0); //Removes current Tuneup 'Last Action'
                                    if (item.Key == typeof(TuneupFeature) || item.Key == typeof(TuneupSAFeature))
                                    {//To keep synced with two different Uds keys
                                        // Uses the suite tuneup's SecureNow message when it is
                                        // non-empty and otherwise the standalone one, so both
                                        // tuneup entries show the same first line.
                                        fs.OverviewData.Insert(0, !string.IsNullOrEmpty(_tuneupFeature.SecureNowProperties.Msg) ? _tuneupFeature.SecureNowProperties.Msg : _tuneupSAFeature.SecureNowProperties.Msg);
                                    }
                                    else if (item.Key == typeof(VulnerabilityFeature) || item.Key == typeof(VulnerabilitySAFeature))
                                    {//To keep synced with two different Uds keys
                                        fs.OverviewData.Insert(0, !string.IsNullOrEmpty(_vulnerabilityFeature.SecureNowProperties.Msg) ? _vulnerabilityFeature.SecureNowProperties.Msg : _vulnerabilitySAFeature.SecureNowProperties.Msg);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error("GetFeaturesStatistics Error - " + ex.Message, false);
                            }
                            // Add throws on a second statistics object with the same Type. The
                            // inner catch swallows that, so the first one stays in the map.
                            returnDic.Add(fs.Type, fs);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetFeatureDeviceInfo Error - " + ex.Message, false);
            }
            return returnDic;
        }

        /// <summary>
        /// Returns at once and notifies every feature on a background task. Callers therefore
        /// cannot observe when notification finishes or whether it failed.
        /// </summary>
        public void OnSettingsChange()
        {
            Task.Factory.StartNew(() => 
            {
                try
                {
                    Logger.Instance.Trace("FeatureService.OnSettingsChange");
                    foreach (var item in _featureDic)
                    {
                        // Each feature is notified inside its own try, so one failure does not
                        // stop the rest from being notified.
                        try
                        {
                            ((BaseFeature)item.Value).OnSettingsChange();
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotifyConfigUpdateChange Error - " + ex.Message, false);
                }
            });
        }
        #endregion

        #region IBaseProdcut Methods
        /// <summary>
        /// Looks up the feature registered under the exact given type. It returns null when no
        /// entry exists or the lookup throws, and logs an error in both cases.
        /// </summary>
        public BaseFeature GetFeature(Type type)
        {
            BaseFeature f = null;
            try
            {
                _featureDic.TryGetValue(type, out f);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FeatureService.GetFeature Error - " + ex.Message, false);
            }
            // A missing entry is logged as an error even though the caller only gets null back.
            if (f == null)
            {
                Logger.Instance.Error(string.Format("GetFeature : {0} is null.", type), false);
            }
            return f;
        }
        #endregion
    }
}
