/*
 * Builds the DeviceReport objects behind a device's home page card and its per-feature overview
 * pages, all from one Device record whose Statistics, Banners and Entitlement fields hold JSON.
 * Each builder calls GetStatistics, which parses the per-feature FeatureStatistics map again on
 * every call, and picks one entry by FeatureType. It then turns that entry's Status,
 * LastSecureTime, OverviewData and ROI strings into localized ReportLines, string-valued
 * AdditionalActions flags and quota chart data. GetHomePageDataRouter chooses the home-page
 * builder from config and ProductType. Builders log their own exceptions and return the report
 * built so far.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.Common.Brands;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SMBEvents;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ObjectModule.Devices
{
    /// <summary>
    /// Wraps one Device held in _device, which either constructor or the Device setter assigns.
    /// Every builder reads the device's name, image and statistics at call time, so replacing the
    /// device changes what later calls report.
    /// </summary>
    public class DevicePacket : GenericPacket
    {
        /// <summary>
        /// Caps how many remediation bullets an overview lists before the rest collapse into one
        /// "additional issue(s)" line. With 5 remediations and none skipped, 3 bullets are shown
        /// and the footer reports 2.
        /// </summary>
        private const int _maxRequiredIssuesToShow = 3;
        private Device _device;
        /// <summary>
        /// AdditionalActions key that exposes a registration banner's ButtonAction to the UI. The
        /// tune-up paths write the same key as a literal string rather than through this field.
        /// </summary>
        private static string _activateButtonKeyName = "activationButtonAction";
        /// <summary>
        /// AdditionalActions key holding "True" or "False", the text that bool interpolation
        /// produces. It tells the UI whether to offer a backup-now button, and readers parse it
        /// back with Convert.ToBoolean.
        /// </summary>
        private static string _backupButtonKeyName = "showBackupNowButton";
        /// <summary>
        /// Chooses which home-page builder runs for a product and returns its report. The global
        /// DynamicFeatures switch is checked first and sends every product to
        /// GetAllFeaturesHomePageData. Otherwise ProductType picks a builder, and the
        /// suggestOtherFeatureTips value each builder produces is discarded. Any failure inside the
        /// try, including the entitlement check, is logged and yields the empty report created at
        /// the start. The caller therefore gets an empty card rather than an exception.
        /// </summary>
        public DeviceReport GetHomePageDataRouter(Product product)
        {
            // Logs the whole product as JSON before any check, so the trace shows the input even
            // when the method later fails.
            Logger.Instance.Trace($"GetHomePageDataRouter invoked: {NewtonsoftHelper.SerializesObject(product)}");
            DeviceReport report = new DeviceReport();
            try
            {
                // An empty entitlement list is treated like a null one. The exception thrown here
                // is caught by this method's own catch, so the caller receives an empty
                // DeviceReport and an error is logged.
                if (product.EntitledFeatures == null || product.EntitledFeatures.Count == 0)
                {
                    throw new ArgumentNullException($"entitledFeatures cannot be null or empty");
                }

                // With this config flag on, ProductType is not examined here. Every product type
                // goes to the combined builder, including types the branches below would reject.
                if (LocalConfig.Instance.DynamicFeatures)
                {
                    report = GetAllFeaturesHomePageData(product);
                }
                else if (product.ProductType == ProductType.SuiteProduct)
                {
                    // Both suite variants get the same anti-virus home page. A suite product
                    // matching neither check keeps the empty DeviceReport, and nothing is logged.
                    if (ObjectModule.DynamicFeatures.FeaturesMgr.IsAMProduct(product))
                    {
                        report = GetHomePageData(FeatureType.AntiVirusFeature, out bool suggestOtherFeatureTips);
                    }
                    else if (ObjectModule.DynamicFeatures.FeaturesMgr.IsISPProduct(product))
                    {
                        report = GetHomePageData(FeatureType.AntiVirusFeature, out bool suggestOtherFeatureTips);
                    }
                }
                else if (product.ProductType == ProductType.TuneupStandAloneProduct)
                {
                    // Stand-alone tune-up and backup products each have their own builder. Each
                    // builder also produces a suggestOtherFeatureTips flag, which this router does
                    // not pass on.
                    report = GetStandAloneTuneupHomePageData(out bool suggestOtherFeatureTips);
                }
                else if (product.ProductType == ProductType.BackupStandAloneProduct)
                {
                    report = GetStandAloneBackupHomePageData(out bool suggestOtherFeatureTips);
                }
                else
                {
                    // Caught just below, so an unknown product type produces an empty report and
                    // an error log that names the type.
                    throw new Exception($"Unsupported product type:{product.ProductType}");
                }
               
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetHomePageDataRouter Error {e.Message}, productType:{product.ProductType}", true);
            }
            return report;
        }

        /// <summary>
        /// Builds a static description for the identity protection overview: a tooltip line and a
        /// button line that opens the configured portal URL. The report carries no device name, no
        /// image and no Protected value; it is the same for every device.
        /// </summary>
        public DeviceReport IdentityProtectionOverViewData(FeatureType featureType, bool forRemoteDevice = false)
        {
            DeviceReport report = new DeviceReport();
            try
            {


                // For the NordeVik brand nothing is added, and the report comes back with no
                // lines.
                if (!Brands.IsBrand(Brands.NordeVik))
                {
                    report.ReportLines.Add(new ReportLine { Text = "Identity Protection helps you safeguard your personal information by providing proactive alerts to threats to your identity and 24/7 US based full service remediation support.", Severity = ReportSeverity.Tooltip });
                    // The empty-text line exists only to carry the button. ShowButton, ButtonName
                    // and ButtonAction tell the UI to render it as the portal link.
                    report.ReportLines.Add(new ReportLine { Text = "", Severity = ReportSeverity.None, ShowButton = true, ButtonName = "Online Portal", ButtonAction = URLs.IdentityProtectionURL });
                    return report;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"IdentityProtectionOverViewData Error :{e.Message}");
            }
            return report;
        }
        /// <summary>
        /// Same shape as IdentityProtectionOverViewData, with three lines: a tooltip, a descriptive
        /// line and the portal button line. Like that method, it builds no device-specific content.
        /// </summary>
        public DeviceReport PasswordManagerOverViewData(FeatureType featureType, bool forRemoteDevice = false)
        {
            DeviceReport report = new DeviceReport();
            try
            {

                // Same brand check as the identity protection overview: for the excluded brand no
                // lines are added, and the empty report falls through to the final return.
                if (!Brands.IsBrand(Brands.NordeVik))
                {
                    report.ReportLines.Add(new ReportLine { Text = "Store all your passwords and notes in your vault, where they can be organized and easily accessible in the future.", Severity = ReportSeverity.Tooltip });
                    report.ReportLines.Add(new ReportLine { Text = "Save a password on one device and it’s instantly available on every device. Your LastPass account is backed up and synced across all your devices, so you have access no matter where you are.", Severity = ReportSeverity.None });
                    report.ReportLines.Add(new ReportLine { Text = "", Severity = ReportSeverity.None, ShowButton = true, ButtonName = "Online Portal", ButtonAction = URLs.PasswordManagerURL });
                    return report;
                }

            }
            catch (Exception e)
            {
                Logger.Instance.Error($"PasswordManagerOverViewData Error :{e.Message}");
            }
            return report;
        }
        /// <summary>
        /// Builds the stand-alone backup home card from the BackupSAFeature statistics. It first
        /// offers a registration prompt taken from the licence banner. Failing that, it offers a
        /// never-backed-up prompt when the feature is secured but has no backup time yet. If
        /// neither applies, it returns a card with no lines and sets suggestOtherFeatureTips, so
        /// the caller can show tips for other features instead.
        /// </summary>
        public DeviceReport GetStandAloneBackupHomePageData(out bool suggestOtherFeatureTips)
        {
            DeviceReport report = new DeviceReport();
            suggestOtherFeatureTips = false;
            try
            {
                FeatureStatistics currntBackupFeature = null;

                // Seeded as "False" so the Convert.ToBoolean read further down always finds the
                // key, whichever branches ran.
                report.AdditionalActions.Add(_backupButtonKeyName, $"{false}");
                // TryGetValue leaves the out variable null when the feature key is absent. The
                // null-conditional skips the lookup entirely if GetStatistics returns null.
                GetStatistics()?.TryGetValue(FeatureType.BackupSAFeature, out currntBackupFeature);
                if (currntBackupFeature == null)
                {
                    // A missing feature is only logged. The banner step below then fails into its
                    // empty catch and the secured check is skipped. The method therefore returns
                    // the card with name, image and Protected = true, with suggestOtherFeatureTips
                    // set.
                    Logger.Instance.Warn($"GetStandAloneBackupHomePageData - {currntBackupFeature}", true);
                }
                report.Name = _device.Name;
                report.ImageUrl = _device.ImageURL;
                report.Protected = true;
                try
                {
                    // OverviewData[0] holds the backup feature's common overview JSON. Any failure
                    // here, whether no entry, bad JSON or null statistics, is swallowed by the
                    // empty catch, and the method moves on to the never-backed-up check.
                    Backup.OverviewCommonData currentOverviewBackupCommon = NewtonsoftHelper.DeserializeObject<Backup.OverviewCommonData>(currntBackupFeature.OverviewData.ElementAt(0));
                    // The registration banner is recognised by its first line: a visible button
                    // whose label equals the localized "Register" string and that has a non-empty
                    // action. A banner whose button has any other label is ignored here.
                    if (currentOverviewBackupCommon.licBanner?.Count() > 0 &&
                        currentOverviewBackupCommon.licBanner.ElementAt(0).ShowButton &&
                        currentOverviewBackupCommon.licBanner.ElementAt(0).ButtonName == ResourceMgr.Instance.GetStringValue("JID_Register", "") &&
                        !string.IsNullOrEmpty(currentOverviewBackupCommon.licBanner.ElementAt(0).ButtonAction))
                    {
                        // The indexer adds the activation key, since only the backup-button key
                        // was seeded. The returned card has three get-started lines, and the
                        // backup button stays "False".
                        report.AdditionalActions[_activateButtonKeyName] = currentOverviewBackupCommon.licBanner.ElementAt(0).ButtonAction;
                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_LetsGetStarted", ""), "", ReportSeverity.None, false));
                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_RegisterBackupFirst", ""), "", ReportSeverity.None, false));
                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_BeforeBackingupData", ""), "", ReportSeverity.None, false));
                        return report;
                    }

                }
                catch (Exception)
                {
                }
                // The backup button is offered only when the feature reports itself secured while
                // LastSecureTime has never happened. That means protection is set up but no backup
                // has run.
                if (currntBackupFeature != null && currntBackupFeature.Status.IsSecured)
                {
                    if (currntBackupFeature.LastSecureTime.HasNeverHappened())
                    {
                        report.AdditionalActions[_backupButtonKeyName] = $"{true}";
                    }
                }
                // Parses the "True"/"False" text written above. With no button to show, no lines
                // are added and the caller is told to suggest other features.
                if (!Convert.ToBoolean(report.AdditionalActions[_backupButtonKeyName]))
                {
                    suggestOtherFeatureTips = true;
                    return report;
                }
                // Three prompt lines for a secured but never-backed-up device. The first carries
                // Low severity so the card is flagged; the other two are plain text.
                report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_NeverBackedUp", ""), "", ReportSeverity.Low, false));
                report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ProtectYourSensativeData"), "", ReportSeverity.None, false));
                report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_RunBackupToday", ""), "", ReportSeverity.None, false));
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetStandAloneBackupHomePageData Error - {e.Message}");
            }
            return report;
        }

        /// <summary>
        /// Returns the VPN feature's overview as raw key/value pairs: OverviewData[0] is parsed as
        /// a string dictionary and copied whole into AdditionalActions. No report lines, name or
        /// image are set, so the UI reads everything from AdditionalActions. A missing feature
        /// returns a default report after a warning.
        /// </summary>
        public DeviceReport GetVPNOverviewData(FeatureType featureType, bool forRemoteDevice = false)
        {
            DeviceReport report = new DeviceReport();
            try
            {
                FeatureStatistics currntBackupFeature = null;
                GetStatistics()?.TryGetValue(featureType, out currntBackupFeature);
                if (currntBackupFeature == null)
                {
                    Logger.Instance.Warn($"GetVPNOverviewData - {featureType} Missing.");
                    return report;
                }
                Dictionary<string, string> conninfo = null;
                // A parse failure or a missing entry is replaced by an empty dictionary, which
                // leaves AdditionalActions empty. The installed = "False" fallback below applies
                // only when the helper returns null without throwing.
                try { conninfo = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(currntBackupFeature.OverviewData.ElementAt(0)); } catch { conninfo = new Dictionary<string, string>(); }
                if (conninfo != null)
                {
                    // Copies into a new dictionary so the report does not share the parsed
                    // instance.
                    report.AdditionalActions = new Dictionary<string, string>(conninfo);
                }
                else
                {
                    report.AdditionalActions = new Dictionary<string, string>()
                    {
                        {"installed",$"{false}"}
                    };
                }
                return report;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetVPNOverviewData Error - {e.Message}");
            }
            return report;
        }

        /// <summary>
        /// Anti-virus home card for callers that don't need the tips flag. It builds the same
        /// report the router builds for suite products.
        /// </summary>
        public DeviceReport GetAVHomePageData()
        {

            return GetHomePageData(FeatureType.AntiVirusFeature, out bool suggestOtherFeatureTips);
        }
        /// <summary>
        /// Reads a typed value from a string dictionary for the three types the backup code uses:
        /// string, bool and int. A missing key, a failed conversion or a null dictionary ends in
        /// the fallback: -1 for int, and default(T) otherwise (false for bool, null for string).
        /// For example, "True" gives true and "42" gives 42. "abc" read as int logs a
        /// FormatException and gives -1. Any other T with a present key also returns default(T).
        /// </summary>
        private static T GetStatValue<T>(Dictionary<string, string> dic, string key)
        {
            try
            {
                if (dic.ContainsKey(key))
                {
                    // The double cast through object lets a generic method return a value whose
                    // type was checked at run time. It performs no conversion, so each branch must
                    // match T exactly.
                    if (typeof(T) == typeof(string))
                    {
                        return (T)(object)dic[key];
                    }
                    if (typeof(T) == typeof(bool))
                    {
                        return (T)(object)Convert.ToBoolean(dic[key]);
                    }
                    if (typeof(T) == typeof(int))
                    {
                        return (T)(object)Convert.ToInt32(dic[key]);
                    }
                }
            }
            catch (Exception e)
            {
                // Conversion failures are logged together with the key. The method then falls to
                // the type-based fallback below rather than rethrowing.
                Logger.Instance.Error($"GetStatValue Error , key:{key}, Error:{e.Message}", true);
            }
            if (typeof(T) == typeof(int))
            {
                // Int callers get -1 rather than 0 for missing or bad values. The backup code's ">
                // 0" checks skip such values just as they skip zero.
                return (T)(object)-1;
            }
            return default(T);
        }


        /// <summary>
        /// Backup overview page. There are three paths: the simplified integration (pass the
        /// device's actions through), the stand-alone Milero SDK (detailed state from
        /// AdditionalActions), and every other SDK (last-backup time, quota chart and ROI).
        /// </summary>
        public DeviceReport GetBackupOverviewData(FeatureType featureType, bool forRemoteDevice = false)
        {
            DeviceReport report = new DeviceReport();
            try
            {
                FeatureStatistics currntBackupFeature = null;
                // Looks up the requested feature type, so the same method serves both the suite
                // and the stand-alone backup features.
                GetStatistics()?.TryGetValue(featureType, out currntBackupFeature);
                if (currntBackupFeature == null)
                {
                    // With no statistics for the feature, the report has no name, no image and no
                    // lines.
                    Logger.Instance.Warn($"GetBackupOverviewData - {featureType} Missing.");
                    return report;
                }
                report.Name = _device.Name;
                report.ImageUrl = _device.ImageURL;
                bool serviceIsPaused = false;
                bool restoreIsPaused = false;
                bool installed = true;
                bool accountInGracePeriod = false;
                bool isReady = false;
                // Set by the not-protected branches below. When true, it skips the detailed
                // running, paused and quota lines.
                bool isErrorState = false;
                bool accountOverQuota = false;
                Backup.OverviewCommonData currentOverviewBackupCommon = null;
                // A missing or unparseable OverviewData entry becomes a new OverviewCommonData.
                // The code below can rely on a non-null object but must still handle null
                // AdditionalActions.
                try { currentOverviewBackupCommon = NewtonsoftHelper.DeserializeObject<Backup.OverviewCommonData>(currntBackupFeature.OverviewData.ElementAt(0)); } catch { currentOverviewBackupCommon = new Backup.OverviewCommonData(); }
                // Stays UnknownSDK unless the device reports a backupSDKType, so devices without
                // it take the generic, non-Milero path.
                ObjectModule.Backup.BackupSDKType asb = ObjectModule.Backup.BackupSDKType.UnknownSDK;
                if (currentOverviewBackupCommon.AdditionalActions != null && currentOverviewBackupCommon.AdditionalActions.ContainsKey("backupSDKType"))
                {
                    // The device sends the SDK type as a numeric string. A non-numeric value
                    // throws, and the outer catch returns the report with only name and image
                    // filled in.
                    asb = (ObjectModule.Backup.BackupSDKType)Convert.ToInt32(currentOverviewBackupCommon.AdditionalActions["backupSDKType"]);
                }
                // The simplified integration returns before any status line is built. The UI gets
                // the device's AdditionalActions verbatim, or installed = "False" when the device
                // sent none, and Protected keeps its default.
                if (LocalConfig.SimplifiedSAMileroIntegrarion)
                {
                    report.AdditionalActions = null;
                    if (currentOverviewBackupCommon.AdditionalActions != null)
                    {
                        report.AdditionalActions = new Dictionary<string, string>(currentOverviewBackupCommon.AdditionalActions);
                    }
                    else
                    {
                        report.AdditionalActions = new Dictionary<string, string>()
                    {
                        {"installed",$"{false}"}
                    };
                    }
                    return report;
                }

                // These flags exist only for the stand-alone Milero SDK. For other SDKs they
                // keep their initial values (installed = true, everything else false).
                if (asb == ObjectModule.Backup.BackupSDKType.StandAloneMilero)
                {
                    serviceIsPaused = GetStatValue<bool>(currentOverviewBackupCommon.AdditionalActions, "serviceIsPaused");
                    restoreIsPaused = GetStatValue<bool>(currentOverviewBackupCommon.AdditionalActions, "restoreIsPaused");
                    // GetStatValue<bool> returns false for a missing key. A device that omits
                    // installed or isReady is therefore treated as not installed or not ready, and
                    // so not protected.
                    installed = GetStatValue<bool>(currentOverviewBackupCommon.AdditionalActions, "installed");
                    // Counts as a grace period when the device sent nothing but its SDK type. A
                    // dictionary holding only backupSDKType has Count 1 and sets this true; any
                    // additional key makes it false.
                    accountInGracePeriod = currentOverviewBackupCommon.AdditionalActions?.Count == 1 && currentOverviewBackupCommon.AdditionalActions.ContainsKey("backupSDKType");
                    isReady = GetStatValue<bool>(currentOverviewBackupCommon.AdditionalActions, "isReady");
                    accountOverQuota = GetStatValue<bool>(currentOverviewBackupCommon.AdditionalActions, "accountOverQuota");
                }
                
                //expired account to display account date
                bool accountInGracePeriodToDisplayDate = currntBackupFeature.Status.RemediationList.Count == 1 && currntBackupFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Renew).Any() && currntBackupFeature.Status.DaysToExpiration > 0 && currntBackupFeature.Status.DaysToExpiration != int.MaxValue;
                // Every SDK type other than StandAloneMilero is judged only on IsSecured and the
                // grace-period case.
                if (asb != ObjectModule.Backup.BackupSDKType.StandAloneMilero)
                {
                    if (currntBackupFeature.Status.IsSecured || accountInGracePeriodToDisplayDate)
                    {
                        report.Protected = true;
                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_Protected", ""), "", ReportSeverity.Normal, false));
                    }
                    else
                    {
                        report.Protected = false;
                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_NotProtected", ""), "", ReportSeverity.High, false));
                    }
                }
                else if (accountInGracePeriodToDisplayDate || (currntBackupFeature.Status.IsSecured && !serviceIsPaused && installed && isReady && !accountInGracePeriod
                    && !restoreIsPaused && !accountOverQuota))
                {
                    // StandAloneMilero counts as protected in the grace-period case. Otherwise it
                    // is protected only when secured and every device flag is healthy: service not
                    // paused, installed, ready, not waiting for events, restore not paused and not
                    // over quota.
                    report.Protected = true;
                    report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_Protected", ""), "", ReportSeverity.Normal, false));
                }
                else
                {
                    // The first matching cause picks the single status line, in this priority
                    // order: over quota, not ready, waiting for events, not installed with the
                    // service running, not installed while paused. For example, isReady false
                    // together with accountOverQuota true shows only the quota lines. A device
                    // that is merely paused matches none of these and gets no line here; the
                    // detailed section describes the pause.
                    report.Protected = false;
                    if (accountOverQuota)
                    {
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_BackupStopped")}", "", ReportSeverity.High, false));
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_BackupStorageExceeded")}", "", ReportSeverity.Bullet, false));
                        isErrorState = true;
                    }
                    else if (!isReady)
                    {
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_MileroNotReady", "")}", "", ReportSeverity.Low, false));
                        isErrorState = true;
                    }
                    else if (accountInGracePeriod)
                    {
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_WaitingForMileroEvents", "")}", "", ReportSeverity.Low, false));
                        isErrorState = true;
                    }
                    else if (!serviceIsPaused && !installed)
                    {
                        // Not installed with the service running is the only cause that leaves
                        // isErrorState false. The detailed section below therefore still runs and
                        // adds the not-installed hint.
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_NotProtected", "")}", "", ReportSeverity.High, false));
                    }
                    else if (!installed)
                    {
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_NotInstalledGeneral", "")}", "", ReportSeverity.Normal, false));
                        isErrorState = true;
                    }
                }
                if (!currntBackupFeature.Status.IsSecured)
                {
                    int i = 0;
                    // Lists remediations as bullets whenever the feature is not secured, for any
                    // SDK type. Renew is skipped while days remain before expiry, and the loop
                    // stops once _maxRequiredIssuesToShow bullets are listed.
                    foreach (KeyValuePair<RemediationCommand, ReportLine> rp in currntBackupFeature.Status.RemediationList)
                    {
                        if (rp.Key != RemediationCommand.Renew || (currntBackupFeature.Status.DaysToExpiration <= 0))
                        {
                            report.ReportLines.Add(new ReportLine(RemediationUtils.RemoveSeperator(rp.Value.Text), "", ReportSeverity.Bullet, false));
                            if (++i >= _maxRequiredIssuesToShow)
                            {
                                break;
                            }
                        }
                    }
                    // The footer counts the whole list minus the bullets shown. For example, 5
                    // entries with none skipped show 3 bullets and then "additional issues" with
                    // 2. Exactly 4 entries use the singular string with 1.
                    if (currntBackupFeature.Status.RemediationList.Count() > _maxRequiredIssuesToShow)
                    {
                        if (currntBackupFeature.Status.RemediationList.Count() == _maxRequiredIssuesToShow + 1)
                        {
                            report.ReportLines.Add(new ReportLine(string.Format(ResourceMgr.Instance.GetStringValue("JID_AdditionalIssue", ""), currntBackupFeature.Status.RemediationList.Count() - i), "", ReportSeverity.Bullet, false));
                        }
                        else
                        {
                            report.ReportLines.Add(new ReportLine(string.Format(ResourceMgr.Instance.GetStringValue("JID_AdditionalIssues", ""), currntBackupFeature.Status.RemediationList.Count() - i), "", ReportSeverity.Bullet, false));
                        }
                    }
                }
                // From here to the return, only the stand-alone Milero SDK is handled. The
                // generic path below is never reached for it.
                if (asb == ObjectModule.Backup.BackupSDKType.StandAloneMilero)
                {
                    // The detailed section runs only when the status block above found no error
                    // cause.
                    if (!isErrorState)
                    {
                        // With no device actions there is nothing to describe. This return also
                        // skips the duplicate removal and the severity sort at the end of the
                        // branch.
                        if (currentOverviewBackupCommon.AdditionalActions == null || currentOverviewBackupCommon.AdditionalActions.Count == 0)
                        {
                            return report;
                        }
                        // A not-installed device reaches this point in two cases. Either the
                        // not-installed-and-running branch left isErrorState false, or the renewal
                        // grace period marked the device protected.
                        if (!installed)
                        {
                            report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_MileroIsNotInstalled", "")}", "", ReportSeverity.Low, false));
                        }
                        else
                        {
                            bool backupIsRunning = GetStatValue<bool>(currentOverviewBackupCommon.AdditionalActions, "backupIsRunning");
                            bool restoreIsRunning = GetStatValue<bool>(currentOverviewBackupCommon.AdditionalActions, "restoreIsRunning");
                            // Counts arrive from the device as strings. A missing or non-numeric
                            // count reads as -1 and so fails every "> 0" test below.
                            int readyCount = GetStatValue<int>(currentOverviewBackupCommon.AdditionalActions, "filesWaitingForBackup");
                            int restorePendingCount = GetStatValue<int>(currentOverviewBackupCommon.AdditionalActions, "restorePendingCount");
                            string restorePct = GetStatValue<string>(currentOverviewBackupCommon.AdditionalActions, "restorePctComplete");
                            // While a backup runs, a blinking line names the file count, using the
                            // singular string for exactly 1, and a running backup with 0 files
                            // adds nothing. When no backup is running, the waiting-files line is
                            // always added with the count as read.
                            if (backupIsRunning)
                            {
                                if (readyCount > 0)
                                {
                                    if (readyCount == 1)
                                    {
                                        report.ReportLines.Add(new ReportLine { Text = ResourceMgr.Instance.GetStringValue("JID_BackingUpOneFile", ""), HighlightedText = readyCount.ToString(), Severity = ReportSeverity.Normal, Blink = true });
                                    }
                                    else
                                    {
                                        report.ReportLines.Add(new ReportLine { Text = ResourceMgr.Instance.GetTokendStringValue("JID_BackingUpXFiles", new List<string> { readyCount.ToString() }), HighlightedText = readyCount.ToString(), Severity = ReportSeverity.Normal, Blink = true });
                                    }
                                }
                            }
                            else
                            {
                                report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue("JID_FilesWaitingForBackup", new List<string> { readyCount.ToString() })}", readyCount.ToString(), ReportSeverity.Normal, false));
                            }
                            // Restore mirrors backup, except that an idle restore adds a waiting
                            // line only when files are pending.
                            if (restoreIsRunning)
                            {
                                if (restorePendingCount > 0)
                                {
                                    if (restorePendingCount == 1)
                                    {
                                        report.ReportLines.Add(new ReportLine { Text = ResourceMgr.Instance.GetStringValue("JID_RestoringOneFile", ""), HighlightedText = restorePendingCount.ToString(), Severity = ReportSeverity.Normal, Blink = true });
                                    }
                                    else
                                    {
                                        report.ReportLines.Add(new ReportLine { Text = ResourceMgr.Instance.GetTokendStringValue("JID_RestoringUpXFiles", new List<string> { restorePendingCount.ToString() }), HighlightedText = restorePendingCount.ToString(), Severity = ReportSeverity.Normal, Blink = true });
                                    }
                                }
                            }
                            else if (restorePendingCount > 0)
                            {
                                report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue("JID_FilesWaitingForRestore", new List<string> { restorePendingCount.ToString() })}", restorePendingCount.ToString(), ReportSeverity.Normal, false));
                            }
                        // With restore paused and a positive pause length, a resume-time line is
                        // added. For example, 30 minutes from a local 10:00 gives 10:30, described
                        // by FutureTimeDesc. The pending-restore line here can repeat text already
                        // added above when restore is idle; the grouping at the end keeps one
                        // copy.
                        if (restoreIsPaused)
                            {
                                int restorePausedMinutes = GetStatValue<int>(currentOverviewBackupCommon.AdditionalActions, "restorePausedMinutes");
                                if (restorePausedMinutes > 0)
                                {
                                    DateTime dt = DateTime.Now;
                                    dt = dt.ToLocalTime();
                                    string wakeup = OMCommon.FutureTimeDesc(dt.AddMinutes(restorePausedMinutes), false);
                                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue("JID_PausedRestoreWillResume", new List<string> { wakeup.ToString() })}", wakeup, ReportSeverity.MediumPaused, false));
                                }
                                if (restorePendingCount > 0)
                                {
                                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue("JID_FilesWaitingForRestore", new List<string> { restorePendingCount.ToString() })}", restorePendingCount.ToString(), ReportSeverity.Normal, false));
                                }
                            }
                            // With the backup service paused, a usable schedule gives the next
                            // start time. Without one, the device's pausedMinutes gives a resume
                            // time, as for a paused restore.
                            if (serviceIsPaused)
                            {
                                string scheduleInfoJson = GetStatValue<string>(currentOverviewBackupCommon.AdditionalActions, "scheduleInfo");
                                bool sheduleInfoFound = false;
                                Backup.ScheduleInfo scheduleObj = null;
                                if (!string.IsNullOrEmpty(scheduleInfoJson))
                                {

                                    try {scheduleObj = NewtonsoftHelper.DeserializeObject<Backup.ScheduleInfo>(scheduleInfoJson); } catch {
                                        
                                    }
                                    // A schedule counts only if it parsed, is not RunNoSchedule
                                    // and has both finish fields set. A parse failure is swallowed
                                    // and leaves scheduleObj null.
                                    if (scheduleObj != null && scheduleObj.ScheduleType != (int)Backup.BackupScheduleType.RunNoSchedule
                                        && !string.IsNullOrEmpty(scheduleObj.FinishHour) && !string.IsNullOrEmpty(scheduleObj.FinishMinute))
                                    {
                                        sheduleInfoFound = true;
                                    }
                                }
                                if (sheduleInfoFound)
                                {
                                    DateTime today = DateTime.Now;
                                    // The next time is built from the schedule's start hour and
                                    // minute on today's date and shown as 12-hour text with the
                                    // AM/PM designator upper-cased. For example, StartHour 14 and
                                    // StartMinute 5 give "02:05 PM". An hour outside 0–23 makes
                                    // the DateTime constructor throw to the outer catch.
                                    DateTime futureDate = new DateTime(today.Year, today.Month, today.Day, scheduleObj.StartHour, scheduleObj.StartMinute, 0);
                                    // UseFinishTime only picks the wording, "will start" or "will
                                    // resume"; both use the same start time.
                                    if (!scheduleObj.UseFinishTime)
                                    {
                                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue("JID_NextBackupWillStart", new List<string> { futureDate.ToString("hh:mm tt").ToUpper() ?? "" })}", futureDate.ToString("hh:mm tt").ToUpper(), ReportSeverity.MediumPaused, false));
                                    }
                                    else
                                    {
                                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue("JID_NextBackupWillResume", new List<string> { futureDate.ToString("hh:mm tt").ToUpper() ?? "" })}", futureDate.ToString("hh:mm tt").ToUpper(), ReportSeverity.MediumPaused, false));
                                    }
                                }
                                else
                                {
                                    // Without a usable schedule, a positive pausedMinutes becomes
                                    // a resume time, the same way as the restore pause. Zero or a
                                    // missing value adds nothing.
                                    int pausedMinutes = GetStatValue<int>(currentOverviewBackupCommon.AdditionalActions, "pausedMinutes");
                                    if (pausedMinutes > 0)
                                    {
                                        DateTime dt = DateTime.Now;
                                        dt = dt.ToLocalTime();
                                        string wakeup = OMCommon.FutureTimeDesc(dt.AddMinutes(pausedMinutes), false);
                                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue("JID_PausedBackupWillResume", new List<string> { wakeup.ToString() })}", wakeup, ReportSeverity.MediumPaused, false));
                                    }
                                }

                            }
                            bool backupIsIdle = GetStatValue<bool>(currentOverviewBackupCommon.AdditionalActions, "backupIsIdle");
                            bool scanningIsRunning = GetStatValue<bool>(currentOverviewBackupCommon.AdditionalActions, "scanningIsRunning");
                            // When the backup is idle, scanning or paused, the backup and restore
                            // progress lines are built again. The final grouping removes the
                            // identical texts, so in effect this block adds the backed-up-count
                            // line.
                            if (backupIsIdle || scanningIsRunning || serviceIsPaused)
                            {
                                if (backupIsRunning)
                                {
                                    if (readyCount > 0)
                                    {
                                        if (readyCount == 1)
                                        {

                                            report.ReportLines.Add(new ReportLine { Text = ResourceMgr.Instance.GetStringValue("JID_BackingUpOneFile", ""), HighlightedText = readyCount.ToString(), Severity = ReportSeverity.Normal, Blink = true });
                                        }
                                        else
                                        {
                                            report.ReportLines.Add(new ReportLine { Text = ResourceMgr.Instance.GetTokendStringValue("JID_BackingUpXFiles", new List<string> { readyCount.ToString() }), HighlightedText = readyCount.ToString(), Severity = ReportSeverity.Normal, Blink = true });
                                        }
                                    }
                                }
                                else
                                {
                                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue("JID_FilesWaitingForBackup", new List<string> { readyCount.ToString() })}", readyCount.ToString(), ReportSeverity.Normal, false));
                                }
                                if (restorePendingCount > 0)
                                {
                                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue("JID_FilesWaitingForRestore", new List<string> { restorePendingCount.ToString() })}", restorePendingCount.ToString(), ReportSeverity.Normal, false));
                                }
                                string backedUpCount = GetStatValue<string>(currentOverviewBackupCommon.AdditionalActions, "backedUpCount");
                                string backedUpSize = GetStatValue<string>(currentOverviewBackupCommon.AdditionalActions, "backedUpSize");
                                // The backed-up size must be present as well, although only the
                                // count appears in the line.
                                if (!string.IsNullOrEmpty(backedUpCount) && !string.IsNullOrEmpty(backedUpSize))
                                {
                                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue("JID_FilesBackedUpCount", new List<string> { backedUpCount.ToString() })}", backedUpCount, ReportSeverity.Normal, false));
                                }
                            }

                            string accountSize = GetStatValue<string>(currentOverviewBackupCommon.AdditionalActions, "accountSize");
                            string usedSpace = GetStatValue<string>(currentOverviewBackupCommon.AdditionalActions, "usedSpace");
                            // Builds the quota chart from two byte counts sent as strings.
                            // long.Parse throws on non-numeric text, and the outer catch then
                            // returns the lines built so far without the final grouping and sort.
                            // For example, account 1000 and used 250 give 25 percent used, 75
                            // remaining and 750 bytes available.
                            if (!string.IsNullOrEmpty(accountSize) && !string.IsNullOrEmpty(usedSpace))
                            {


                                KeyValuePair<string, string> accountSizePair = new KeyValuePair<string, string>(ResourceMgr.Instance.GetStringValue("JID_AccountSize", ""), accountSize);
                                KeyValuePair<string, string> usedSpacePair = new KeyValuePair<string, string>(ResourceMgr.Instance.GetStringValue("JID_UsedSpace", ""), usedSpace);
                                report.ChartData.Add(accountSizePair);
                                report.ChartData.Add(usedSpacePair);
                                long account = long.Parse(accountSizePair.Value);
                                long used = long.Parse(usedSpacePair.Value);
                                double percentage = (double)used / (double)account * 100;
                                long availableBytes = (account - used);

                                // IsUsedHigh is computed by AccountStatus from the two sizes. Here
                                // it only sets the colour of the available slice; the near-quota
                                // line follows the device's nearQuota flag instead.
                                bool UsedIsHigh = new Backup.AccountStatus { AccountSize = account, UsedSpace = used }.IsUsedHigh;

                                // Used equal to the account size already counts as exceeded here,
                                // whereas the generic path below requires used to be strictly
                                // larger.
                                if (used >= account)
                                {
                                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_BackupQuotaLimitExceeded", "")}", "", ReportSeverity.High, false));
                                }
                                else if (currentOverviewBackupCommon.AdditionalActions.ContainsKey("nearQuota") && GetStatValue<bool>(currentOverviewBackupCommon.AdditionalActions, "nearQuota"))
                                {
                                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_BackupNearSpaceQuotaLimit", "")}", "", ReportSeverity.High, false));
                                }
                                // Overall describes the whole quota, while Slice and Remainder
                                // split 100 between used and available. Available bytes are
                                // floored at 0 for display, so 1200 used of 1000 shows 0 bytes
                                // available.
                                report.SingleSlicePieChartData = new SingleSlicePieData
                                {
                                    Overall = new SingleSlicePieData.DataPoint { Name = ResourceMgr.Instance.GetStringValue("JID_Quota", ""), Percentage = 1, Severity = SingleSlicePieData.Severity.Normal, Value = DirectoryHelper.BytesToUnitDescription(account, true) },
                                    Slice = new SingleSlicePieData.DataPoint
                                    {
                                        Name = ResourceMgr.Instance.GetStringValue("JID_Used", ""),
                                        Percentage = percentage,
                                        Value = DirectoryHelper.BytesToUnitDescription(used, true),
                                        Severity = SingleSlicePieData.Severity.Low
                                    },
                                    Remainder = new SingleSlicePieData.DataPoint
                                    {
                                        Name = ResourceMgr.Instance.GetStringValue("JID_Available", ""),
                                        Percentage = 100 - percentage,
                                        Value = DirectoryHelper.BytesToUnitDescription(availableBytes <= 0 ? 0 : availableBytes, true),
                                        Severity = UsedIsHigh ? SingleSlicePieData.Severity.High : SingleSlicePieData.Severity.Normal
                                    },
                                };
                            }
                        }
                    }
                    // Remote devices also get the device's own running-job texts. They are
                    // appended after the detailed lines and survive the grouping unless an earlier
                    // line has the same text.
                    if (forRemoteDevice)
                    {


                        if (!string.IsNullOrEmpty(currentOverviewBackupCommon.BackupJobRunning))
                        {
                            report.ReportLines.Add(new ReportLine(currentOverviewBackupCommon.BackupJobRunning, "", ReportSeverity.Normal, false, "", "", true, true));
                        }
                    }
                    if (forRemoteDevice)
                    {
                        if (!string.IsNullOrEmpty(currentOverviewBackupCommon.RestoreJobRunning))
                        {
                            report.ReportLines.Add(new ReportLine(currentOverviewBackupCommon.RestoreJobRunning, "", ReportSeverity.Normal, false, "", "", true, true));
                        }
                    }

                    // Removes lines with duplicate Text, keeping the first. This is how the
                    // repeated progress lines built above collapse to one.
                    report.ReportLines = report.ReportLines
                        .GroupBy(x => x.Text)   // peform grouping
                        .Select(x => x.First()) // select from each group
                        .ToList();
                    // Lines are ordered by descending severity only when none is above High.
                    // OrderByDescending is stable, so lines of equal severity keep their insertion
                    // order. If any line is above High, the order is left as built.
                    if (!report.ReportLines.Any(x => x.Severity > ReportSeverity.High))
                    {
                        report.ReportLines = report.ReportLines.OrderByDescending(o => o.Severity).ToList<ReportLine>();
                    }
                    return report;
                }
                // Start of the generic path. For a remote device with a running backup job, the
                // job text takes the place of the last-backup line.
                if (forRemoteDevice && !string.IsNullOrEmpty(currentOverviewBackupCommon.BackupJobRunning))
                {
                    report.ReportLines.Add(new ReportLine(currentOverviewBackupCommon.BackupJobRunning, "", ReportSeverity.Normal, false, "", "", true, true));
                }
                else if (!currntBackupFeature.LastSecureTime.HasNeverHappened())
                {
                    // The last-backup line becomes High when a Scan remediation is pending and is
                    // Normal otherwise. TimeAgoEx renders the local backup time as a relative
                    // description.
                    ReportSeverity sev = currntBackupFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Scan).Any() ? ReportSeverity.High : ReportSeverity.Normal;
                    string overviewData = OMCommon.TimeAgoEx(currntBackupFeature.LastSecureTime.ToLocalTime());
                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_LastBackup", "")}: {overviewData}", overviewData, sev, false, "", "", true));
                }
                else
                {
                    // The never-backed-up line is Low unless a pending Scan remediation raises it
                    // to High.
                    ReportSeverity sev = currntBackupFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Scan).Any() ? ReportSeverity.High : ReportSeverity.Low;
                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_NeverBackedUp", "")}", "", sev, false));
                }
                if (forRemoteDevice)
                {
                    if (!string.IsNullOrEmpty(currentOverviewBackupCommon.RestoreJobRunning))
                    {
                        report.ReportLines.Add(new ReportLine(currentOverviewBackupCommon.RestoreJobRunning, "", ReportSeverity.Normal, false, "", "", true, true));
                    }
                }
                Backup.AccountStatus accountStatus = null;
                // QuickReport[0] carries the account sizes, and any failure gives a new
                // AccountStatus. The sizes go through ToString and then long.Parse, so ChartData
                // holds the same figures the pie uses.
                try { accountStatus = NewtonsoftHelper.DeserializeObject<Backup.AccountStatus>(currentOverviewBackupCommon.QuickReport.ElementAt(0)); } catch { accountStatus = new Backup.AccountStatus(); }
                KeyValuePair<string, string> accountSize2 = new KeyValuePair<string, string>(ResourceMgr.Instance.GetStringValue("JID_AccountSize", ""), accountStatus.AccountSize.ToString());
                KeyValuePair<string, string> usedSpace2 = new KeyValuePair<string, string>(ResourceMgr.Instance.GetStringValue("JID_UsedSpace", ""), accountStatus.UsedSpace.ToString());
                report.ChartData.Add(accountSize2);
                report.ChartData.Add(usedSpace2);
                long account2 = long.Parse(accountSize2.Value);
                long used2 = long.Parse(usedSpace2.Value);
                // Same split as the Milero chart; for example, 3 GB used of 4 GB gives 75 and
                // 25.
                double percentage2 = (double)used2 / (double)account2 * 100;
                long availableBytes2 = (account2 - used2);
                // On this path IsUsedHigh, not a device flag, drives both the near-quota line and
                // the colour of the available slice.
                bool UsedIsHigh2 = new Backup.AccountStatus { AccountSize = account2, UsedSpace = used2 }.IsUsedHigh;
                report.SingleSlicePieChartData = new SingleSlicePieData
                {
                    Overall = new SingleSlicePieData.DataPoint { Name = ResourceMgr.Instance.GetStringValue("JID_Quota", ""), Percentage = 1, Severity = SingleSlicePieData.Severity.Normal, Value = DirectoryHelper.BytesToUnitDescription(account2, true) },
                    Slice = new SingleSlicePieData.DataPoint
                    {
                        Name = ResourceMgr.Instance.GetStringValue("JID_Used", ""),
                        Percentage = percentage2,
                        Value = DirectoryHelper.BytesToUnitDescription(used2, true),
                        Severity = SingleSlicePieData.Severity.Low
                    },
                    Remainder = new SingleSlicePieData.DataPoint
                    {
                        Name = ResourceMgr.Instance.GetStringValue("JID_Available", ""),
                        Percentage = 100 - percentage2,
                        Value = DirectoryHelper.BytesToUnitDescription(availableBytes2 <= 0 ? 0 : availableBytes2, true),
                        Severity = UsedIsHigh2 ? SingleSlicePieData.Severity.High : SingleSlicePieData.Severity.Normal
                    },
                };
                // ROI is a JSON list whose first entry is shown as the uploaded-file count; the
                // second is read into spaceSaved. Missing entries leave empty strings, and only an
                // exact "0" suppresses the uploaded line.
                List<string> roiReportDatas = NewtonsoftHelper.DeserializeObject<List<string>>(currntBackupFeature.ROI);
                string fileUploaded = string.Empty;
                string spaceSaved = string.Empty;
                try
                {
                    fileUploaded = roiReportDatas.ElementAt(0);
                }
                catch (Exception)
                {
                }
                try
                {
                    spaceSaved = roiReportDatas.ElementAt(1);
                }
                catch (Exception)
                {
                }
                if (fileUploaded != "0")
                {
                    report.ReportLines.Add(new ReportLine($"{string.Format(ResourceMgr.Instance.GetStringValue("JID_FilesUploaded", ""), fileUploaded)}", fileUploaded, ReportSeverity.Normal, false, "", "", true));
                }
                // Being strictly over the account size counts as exceeded. Otherwise a high usage
                // ratio from AccountStatus gives the near-limit warning.
                if (used2 > account2)
                {
                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_BackupQuotaLimitExceeded", "")}", "", ReportSeverity.High, false));
                }
                else if (UsedIsHigh2)
                {
                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_BackupNearSpaceQuotaLimit", "")}", "", ReportSeverity.High, false));
                }
                if (currentOverviewBackupCommon != null)
                {
                    // Device actions are copied only when there is at least one. An empty or null
                    // set leaves the report's AdditionalActions as the report was constructed.
                    int additionalActionsCount = currentOverviewBackupCommon.AdditionalActions?.Count ?? 0;
                    if (additionalActionsCount > 0)
                    {
                        report.AdditionalActions = new Dictionary<string, string>(currentOverviewBackupCommon.AdditionalActions);
                    }
                }
            }

            catch (Exception e)
            {
                Logger.Instance.Error($"GetBackupOverviewData Error - {e.Message}");
            }
            return report;
        }
        /// <summary>
        /// Builds one home card for a product entitled to several features by trying sections in
        /// order: anti-virus, then tune-up and vulnerability, then stand-alone backup. A section
        /// returns as soon as it has something to prompt, such as a pending reboot, a scan never
        /// run, registration, or a backup never made; otherwise goto jumps to the next section.
        /// Paths that run past the backup section, or jump to FuncLabelExit, end with a fresh
        /// report that replaces whatever earlier sections built.
        /// </summary>
        public DeviceReport GetAllFeaturesHomePageData(Product product)
        {
            DeviceReport report = new DeviceReport();
            try
            {
                #region Anti Virus
                // Skipped entirely when the product has no anti-virus entitlement. Control then
                // reaches _exitFuncLabel and the tune-up section.
                if (product.EntitledFeatures.Contains(FeatureType.AntiVirusFeature))
                {
                    try
                    {
                        report.AdditionalActions.Add("showFullScanButton", $"{false}");
                        report.AdditionalActions.Add("showRebootNowButton", $"{false}");
                        FeatureStatistics featureAVStatistics = null;
                        report = new DeviceReport();
                        report.Name = _device.Name;
                        report.ImageUrl = _device.ImageURL;
                        report.Protected = true;
                        // A missing anti-virus entry moves on to the next section instead of
                        // returning an empty card.
                        GetStatistics()?.TryGetValue(FeatureType.AntiVirusFeature, out featureAVStatistics);
                        if (featureAVStatistics == null)
                        {
                            Logger.Instance.Warn($"GetAllFeaturesHomePageData - Feature {FeatureType.AntiVirusFeature} is missing.", true);
                            goto _exitFuncLabel;
                        }
                        // Only the second ROI entry decides the outcome here, and a missing entry
                        // leaves "0". Any other value sets showRebootNowButton and returns two
                        // lines using the pending-reboot strings, singular for exactly "1".
                        List<string> roiReportDatas = NewtonsoftHelper.DeserializeObject<List<string>>(featureAVStatistics.ROI);
                        string threatsDetected = "0";
                        try
                        {
                            roiReportDatas.ElementAt(0);
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            threatsDetected = roiReportDatas.ElementAt(1);
                        }
                        catch (Exception)
                        {
                        }
                        if (threatsDetected != "0")
                        {
                            report.AdditionalActions["showRebootNowButton"] = $"{true}";
                            if (threatsDetected == "1")
                            {
                                report.ReportLines.Add(new ReportLine($"{string.Format(ResourceMgr.Instance.GetStringValue("JID_PendingRebootMalware", ""), threatsDetected)}", "", ReportSeverity.High, false));
                            }
                            else
                            {
                                report.ReportLines.Add(new ReportLine($"{string.Format(ResourceMgr.Instance.GetStringValue("JID_PendingRebootMalwares", ""), threatsDetected)}", "", ReportSeverity.High, false));
                            }
                            report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_RequiresReboot", ""), "", ReportSeverity.None, false));

                            return report;
                        }
                        // As on the other home cards, the full-scan prompt is offered only for a
                        // secured feature that has never been scanned.
                        if (featureAVStatistics != null && featureAVStatistics.Status.IsSecured)
                        {
                            if (featureAVStatistics.LastSecureTime.HasNeverHappened())
                            {
                                report.AdditionalActions["showFullScanButton"] = $"{true}";
                            }
                        }
                        // Without the scan prompt, a secured feature moves on to the tune-up
                        // section. An unsecured one returns the anti-virus card at once, with no
                        // lines.
                        if (!(report.AdditionalActions.ContainsKey("showFullScanButton") && Convert.ToBoolean(report.AdditionalActions["showFullScanButton"])))
                        {
                            if (featureAVStatistics.Status.IsSecured)
                            {
                                goto _exitFuncLabel;
                            }
                            return report;
                        }
                        // Three get-started lines for a secured anti-virus feature that has never
                        // scanned. showFullScanButton is "True" in this report.
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_LetsGetStarted")}", "", ReportSeverity.Tooltip, false));
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_AVNeverScanned", "")}", "", ReportSeverity.None, false));
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_RunScanToday", "")}", "", ReportSeverity.None, false));
                        return report;
                    }
                    catch (Exception e)
                    {
                        // An error in this section is logged, and control falls through the label
                        // into the tune-up section.
                        Logger.Instance.Error($"GetAllFeaturesHomePageData {FeatureType.AntiVirusFeature} Error:{e.Message}", true);
                    }
                }
            // Reached either by goto from the anti-virus section or by falling out of it.
            _exitFuncLabel:
                #endregion
                #region TuneUp & Vuln Scans
                if (
                product.EntitledFeatures.Contains(FeatureType.TuneupFeature) ||
                product.EntitledFeatures.Contains(FeatureType.VulnerabilityFeature) ||

                product.EntitledFeatures.Contains(FeatureType.TuneupSAFeature) ||
                product.EntitledFeatures.Contains(FeatureType.VulnerabilitySAFeature)
                )
                {
                    // Each section starts from a new report, so nothing built by the anti-virus
                    // section carries into a tune-up or backup card.
                    report = new DeviceReport();
                    try
                    {
                        FeatureStatistics featureTuneupStatistics = null;
                        FeatureStatistics featureVulnerabilityStatistics = null;
                        report = new DeviceReport();
                        report.Name = _device.Name;
                        report.ImageUrl = _device.ImageURL;

                        report.Protected = true;
                        report.AdditionalActions.Add("activationButtonAction", "");
                        report.AdditionalActions.Add("showTuneupScanButton", $"{false}");
                        report.AdditionalActions.Add("showVulnerabilityScanButton", $"{false}");
                        // Suite products read the suite feature statistics. Tune-up stand-alone
                        // products read the SA statistics, but entitlement is still checked
                        // against the suite feature names. Any other product type skips to the
                        // backup section.
                        if (product.ProductType == ProductType.SuiteProduct)
                        {
                            if (product.EntitledFeatures.Contains(FeatureType.TuneupFeature))
                            {
                                GetStatistics()?.TryGetValue(FeatureType.TuneupFeature, out featureTuneupStatistics);
                            }
                            if (product.EntitledFeatures.Contains(FeatureType.VulnerabilityFeature))
                            {
                                GetStatistics()?.TryGetValue(FeatureType.VulnerabilityFeature, out featureVulnerabilityStatistics);
                            }
                        }
                        else if (product.ProductType == ProductType.TuneupStandAloneProduct)
                        {
                            if (product.EntitledFeatures.Contains(FeatureType.TuneupFeature))
                            {
                                GetStatistics()?.TryGetValue(FeatureType.TuneupSAFeature, out featureTuneupStatistics);
                            }
                            if (product.EntitledFeatures.Contains(FeatureType.VulnerabilityFeature))
                            {
                                GetStatistics()?.TryGetValue(FeatureType.VulnerabilitySAFeature, out featureVulnerabilityStatistics);
                            }
                        }
                        else
                        {
                            goto _backupSectionLabel;
                        }

                        // The section gives up only when both statistics are missing; with one
                        // present, the code below works with that one.
                        if (featureTuneupStatistics == null && featureVulnerabilityStatistics == null)
                        {
                            Logger.Instance.Warn($"GetStandAloneTuneupHomePageData - {featureTuneupStatistics} , {featureVulnerabilityStatistics} are missing", true);
                            goto _backupSectionLabel;
                        }
                        try
                        {
                            if (featureTuneupStatistics != null)
                            {
                                // OverviewData[1] is a JSON list of licence lines. Its first line
                                // is a registration prompt when it shows a button labelled with
                                // the localized "Register" string and has an action. Any failure
                                // reading it is swallowed, and the scan checks run next.
                                List<ReportLine> currentLicinformation = NewtonsoftHelper.DeserializeObject<List<ReportLine>>(featureTuneupStatistics.OverviewData.ElementAt(1));
                                if (currentLicinformation != null && currentLicinformation.Count()>0 &&
                                    currentLicinformation.ElementAt(0).ShowButton &&
                                    currentLicinformation.ElementAt(0).ButtonName == ResourceMgr.Instance.GetStringValue("JID_Register", "") &&
                                    !string.IsNullOrEmpty(currentLicinformation.ElementAt(0).ButtonAction))
                                {
                                    report.AdditionalActions["activationButtonAction"] = currentLicinformation.ElementAt(0).ButtonAction;
                                    // Stand-alone tune-up products get the register-tune-up
                                    // wording; suite products get the general performance and
                                    // register-product wording.
                                    if (product.ProductType == ProductType.TuneupStandAloneProduct)
                                    {
                                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_LetsGetStarted", ""), "", ReportSeverity.Tooltip, false));
                                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_RegisterTuneupFirst", ""), "", ReportSeverity.None, false));
                                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_BeforeMaximizePerformance", ""), "", ReportSeverity.None, false));
                                    }
                                    else
                                    {
                                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_MaximizePCPerformance")}", "", ReportSeverity.Tooltip, false));
                                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_RegisterYourProduct")}", "", ReportSeverity.None, false));
                                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_RunTuneupVulnerabilityScans")}", "", ReportSeverity.None, false));
                                    }
                                    return report;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Each scan prompt requires its own feature to be secured and never
                        // scanned, and the two flags are set independently.
                        if (featureTuneupStatistics != null && featureTuneupStatistics.Status.IsSecured)
                        {
                            if (featureTuneupStatistics.LastSecureTime.HasNeverHappened())
                            {
                                report.AdditionalActions["showTuneupScanButton"] = $"{true}";
                            }
                        }

                        if (featureVulnerabilityStatistics != null && featureVulnerabilityStatistics.Status.IsSecured)
                        {
                            if (featureVulnerabilityStatistics.LastSecureTime.HasNeverHappened())
                            {
                                report.AdditionalActions["showVulnerabilityScanButton"] = $"{true}";
                            }
                        }
                        bool showTuneupScanButton = report.AdditionalActions.ContainsKey("showTuneupScanButton") && Convert.ToBoolean(report.AdditionalActions["showTuneupScanButton"]);
                        bool showVulnerabilityScanButton = report.AdditionalActions.ContainsKey("showVulnerabilityScanButton") && Convert.ToBoolean(report.AdditionalActions["showVulnerabilityScanButton"]);
                        // With neither prompt, control moves to the backup section, which for
                        // products other than stand-alone backup means the final bare report.
                        if (!showTuneupScanButton && !showVulnerabilityScanButton)
                        {
                            goto _backupSectionLabel;
                        }
                        // When both prompts apply they share one combined card; with only one, the
                        // card names that scan.
                        if (showTuneupScanButton && showVulnerabilityScanButton)
                        {
                            report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_MaximizePCPerformance")}", "", ReportSeverity.Tooltip, false));
                            report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_KeepPCUpToDateWithUpdates")}", "", ReportSeverity.None, false));
                            report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_RunScansToday")}", "", ReportSeverity.None, false));
                            return report;
                        }
                        if (showTuneupScanButton)
                        {
                            report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_TuneupVulNeverScanned")}", "", ReportSeverity.Tooltip, false));
                            report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_RunScanToday", "")}", "", ReportSeverity.None, false));
                            return report;
                        }
                        if (showVulnerabilityScanButton)
                        {
                            report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_KeepPCUpToDateSoftwareUpdates")}", "", ReportSeverity.Tooltip, false));
                            report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_RunScanToday", "")}", "", ReportSeverity.None, false));
                            return report;
                        }
                    }
                    catch (Exception e)
                    {
                        // Logged, then control falls through to the backup section label.
                        Logger.Instance.Error($"GetAllFeaturesHomePageData {FeatureType.TuneupFeature},{FeatureType.VulnerabilityFeature} Error:{e.Message}", true);
                    }
                }
            // Reached by goto from the tune-up section or by falling out of it.
            _backupSectionLabel:
                #endregion
                #region Backup
                if (product.ProductType == ProductType.BackupStandAloneProduct)
                {
                    // Only stand-alone backup products get a backup section. Every other product
                    // skips the whole block, leaves the try and ends at FuncLabelExit.
                    report = new DeviceReport();
                    try
                    {
                        FeatureStatistics currntBackupFeature = null;
                        report = new DeviceReport();
                        report.Name = _device.Name;
                        report.ImageUrl = _device.ImageURL;
                        report.Protected = true;
                        report.AdditionalActions.Add(_backupButtonKeyName, $"{false}");

                        if (product.ProductType == ProductType.SuiteProduct)
                        {
                            if (product.EntitledFeatures.Contains(FeatureType.BackupFeature))
                            {
                                GetStatistics()?.TryGetValue(FeatureType.BackupFeature, out currntBackupFeature);
                            }
                        }
                        else if (product.ProductType == ProductType.BackupStandAloneProduct)
                        {
                            // Entitlement is checked against BackupFeature, while the statistics
                            // are read from the BackupSAFeature entry.
                            if (product.EntitledFeatures.Contains(FeatureType.BackupFeature))
                            {
                                GetStatistics()?.TryGetValue(FeatureType.BackupSAFeature, out currntBackupFeature);
                            }
                        }
                        else
                        {
                            goto FuncLabelExit;
                        }
                        // With no backup statistics, control jumps straight to the final bare
                        // report.
                        if (currntBackupFeature == null)
                        {
                            Logger.Instance.Warn($"GetStandAloneBackupHomePageData - {currntBackupFeature} is missing", true);
                            goto FuncLabelExit;
                        }
                        try
                        {
                            if (currntBackupFeature != null)
                            {
                                // Same registration-banner test as
                                // GetStandAloneBackupHomePageData, reading OverviewData[0];
                                // failures are swallowed.
                                Backup.OverviewCommonData currentOverviewBackupCommon = NewtonsoftHelper.DeserializeObject<Backup.OverviewCommonData>(currntBackupFeature.OverviewData.ElementAt(0));
                                if (currentOverviewBackupCommon.licBanner?.Count() > 0 &&
                                    currentOverviewBackupCommon.licBanner.ElementAt(0).ShowButton &&
                                    currentOverviewBackupCommon.licBanner.ElementAt(0).ButtonName == ResourceMgr.Instance.GetStringValue("JID_Register", "") &&
                                    !string.IsNullOrEmpty(currentOverviewBackupCommon.licBanner.ElementAt(0).ButtonAction))
                                {
                                    report.AdditionalActions[_activateButtonKeyName] = currentOverviewBackupCommon.licBanner.ElementAt(0).ButtonAction;
                                    if (product.ProductType == ProductType.BackupStandAloneProduct)
                                    {
                                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_LetsGetStarted", ""), "", ReportSeverity.Tooltip, false));
                                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_RegisterBackupFirst", ""), "", ReportSeverity.None, false));
                                    }
                                    else
                                    {
                                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_RegisterProductFirst", ""), "", ReportSeverity.Tooltip, false));
                                    }
                                    report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_BeforeBackingupData", ""), "", ReportSeverity.None, false));
                                    return report;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // A secured feature with no backup yet gets the never-backed-up prompt.
                        // Otherwise the card returns with the backup button "False" and no lines.
                        if (currntBackupFeature != null && currntBackupFeature.Status.IsSecured)
                        {
                            if (currntBackupFeature.LastSecureTime.HasNeverHappened())
                            {
                                report.AdditionalActions[_backupButtonKeyName] = $"{true}";
                            }
                        }
                        if (!Convert.ToBoolean(report.AdditionalActions[_backupButtonKeyName]))
                        {
                            return report;
                        }
                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_NeverBackedUp", ""), "", ReportSeverity.Tooltip, false));
                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_ProtectYourSensativeData"), "", ReportSeverity.None, false));
                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_RunBackupToday", ""), "", ReportSeverity.None, false));
                        return report;
                    }
                    catch (Exception e)
                    {
                        // Logged, then the try ends and the method falls to FuncLabelExit.
                        Logger.Instance.Error($"GetAllFeaturesHomePageData {FeatureType.BackupFeature} Error:{e.Message}", true);
                    }
                #endregion
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetAllFeaturesHomePageData Error:{e.Message}", true);
            }
        // Common exit for every path that did not return a section card. The report is rebuilt
        // with only name, image and Protected = true, so AdditionalActions set by earlier sections
        // are dropped. For example, a suite product whose anti-virus, tune-up and vulnerability
        // scans have all run ends here.
        FuncLabelExit:
            report = new DeviceReport();
            report.Name = _device.Name;
            report.ImageUrl = _device.ImageURL;
            report.Protected = true;
            return report;
        }
        /// <summary>
        /// Builds the anti-virus style home card for the given feature. The second ROI entry is
        /// checked first and can produce a reboot prompt. Next, a secured feature that has never
        /// been scanned gets a get-started card with showFullScanButton "True". Otherwise the card
        /// has no lines and suggestOtherFeatureTips is set.
        /// </summary>
        public DeviceReport GetHomePageData(FeatureType feature, out bool suggestOtherFeatureTips)
        {
            DeviceReport report = new DeviceReport();
            suggestOtherFeatureTips = false;
            try
            {
                // Both keys are seeded "False" before any branch, so they exist on every later
                // return and the Convert.ToBoolean read below always finds its key.
                report.AdditionalActions.Add("showFullScanButton", $"{false}");
                report.AdditionalActions.Add("showRebootNowButton", $"{false}");
                FeatureStatistics currntAVFeature = null;
                GetStatistics()?.TryGetValue(feature, out currntAVFeature);
                if (currntAVFeature == null)
                {
                    Logger.Instance.Warn($"GetHomePageData - Feature {feature} is missing.");
                }
                report.Name = _device.Name;
                report.ImageUrl = _device.ImageURL;
                report.Protected = true;
                List<string> roiReportDatas = NewtonsoftHelper.DeserializeObject<List<string>>(currntAVFeature.ROI);
                string threatsDetected = "0";
                try
                {
                    roiReportDatas.ElementAt(0);
                }
                catch (Exception)
                {
                }
                try
                {
                    // Only the second ROI entry is used here; a missing entry leaves "0".
                    threatsDetected = roiReportDatas.ElementAt(1);
                }
                catch (Exception)
                {
                }
                // Any value other than "0" sets showRebootNowButton and returns the reboot lines
                // before any scan check, using the singular string for exactly "1".
                // suggestOtherFeatureTips stays false on this return.
                if (threatsDetected != "0")
                {
                    report.AdditionalActions["showRebootNowButton"] = $"{true}";
                    if (threatsDetected == "1")
                    {
                        report.ReportLines.Add(new ReportLine($"{string.Format(ResourceMgr.Instance.GetStringValue("JID_PendingRebootMalware", ""), threatsDetected)}", "", ReportSeverity.High, false));
                    }
                    else
                    {
                        report.ReportLines.Add(new ReportLine($"{string.Format(ResourceMgr.Instance.GetStringValue("JID_PendingRebootMalwares", ""), threatsDetected)}", "", ReportSeverity.High, false));
                    }
                    report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_RequiresReboot", ""), "", ReportSeverity.None, false));
                    return report;
                }
                string lastFullScan = string.Empty;
                if (currntAVFeature != null && currntAVFeature.Status.IsSecured)
                {
                    if (currntAVFeature.LastSecureTime.HasNeverHappened())
                    {
                        report.AdditionalActions["showFullScanButton"] = $"{true}";
                    }
                }
                // With no scan prompt the card has no lines, and the caller is told to suggest
                // other features.
                if (!Convert.ToBoolean(report.AdditionalActions["showFullScanButton"]))
                {
                    suggestOtherFeatureTips = true;
                    return report;
                }
                report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_LetsGetStarted")}", "", ReportSeverity.None, false));
                report.ReportLines.Add(new ReportLine($"{ ResourceMgr.Instance.GetStringValue("JID_AVNeverScanned", "")}", "", ReportSeverity.None, false));
                report.ReportLines.Add(new ReportLine($"{ ResourceMgr.Instance.GetStringValue ("JID_RunScanToday", "")}", "", ReportSeverity.None, false));
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetHomePageData Error - {e.Message}");
            }
            return report;
        }
        /// <summary>
        /// Parses a JSON device response; every report builder reads from the resulting Device.
        /// </summary>
        public DevicePacket(string response)
        {
            _device = NewtonsoftHelper.DeserializeObject<Device>(response);
        }
        /// <summary>
        /// Wraps a Device that has already been built; all later reads go through _device.
        /// </summary>
        public DevicePacket(Device device)
        {
            _device = device;
        }
        /// <summary>
        /// Read-write access to the wrapped device. Setting it changes what later calls report.
        /// </summary>
        public Device Device
        {
            get { return _device; }
            set { _device = value; }
        }

        /// <summary>
        /// Parses _device.Statistics into a map from feature type to statistics on every call, with
        /// no caching, so each builder works from a fresh object graph. A parse failure is logged
        /// and gives an empty map, so callers see every feature as missing.
        /// </summary>
        public Dictionary<FeatureType, FeatureStatistics> GetStatistics()
        {
            try
            {
                return NewtonsoftHelper.DeserializeObject<Dictionary<FeatureType, FeatureStatistics>>(_device.Statistics);

            }
            catch (Exception e)
            {
                Logger.Instance.Error("DevicePacket GetStatistics Error - " + e.Message);
            }
            return new Dictionary<FeatureType, FeatureStatistics>();
        }
        /// <summary>
        /// Parses the same Banners JSON as GetBanners, but returns null on failure where GetBanners
        /// returns an empty map, so callers must null-check the result.
        /// </summary>
        public Dictionary<FeatureType, ReportLine> GetLicBanner()
        {
            try
            {
                return NewtonsoftHelper.DeserializeObject<Dictionary<FeatureType, ReportLine>>(_device.Banners);

            }
            catch (Exception e)
            {
                Logger.Instance.Error("DevicePacket GetLicBanner Error - " + e.Message);
            }

            return null;
        }
        /// <summary>
        /// Banner line per feature, parsed from the device's Banners JSON; failures are logged and
        /// give an empty map.
        /// </summary>
        public Dictionary<FeatureType, ReportLine> GetBanners()
        {
            try
            {
                return NewtonsoftHelper.DeserializeObject<Dictionary<FeatureType, ReportLine>>(_device.Banners);

            }
            catch (Exception e)
            {
                Logger.Instance.Error("DevicePacket GetBanners Error - " + e.Message);
            }
            return new Dictionary<FeatureType, ReportLine>();
        }

        /// <summary>
        /// Entitlement per component, parsed from the device's Entitlement JSON; failures are
        /// logged and give an empty map.
        /// </summary>
        public Dictionary<EntitlementComp, EntitlementFeature> GetEntitlement()
        {
            try
            {
                return NewtonsoftHelper.DeserializeObject<Dictionary<EntitlementComp, EntitlementFeature>>(_device.Entitlement);

            }
            catch (Exception e)
            {
                Logger.Instance.Error("DevicePacket GetEntitlement Error - " + e.Message);
            }
            return new Dictionary<EntitlementComp, EntitlementFeature>();
        }

        /// <summary>
        /// Read-only alias of the Device property.
        /// </summary>
        public Device Devices
        {
            get { return _device; }
        }
        /// <summary>
        /// Reads one feature's IsSecured flag straight from the statistics JSON without building
        /// FeatureStatistics objects. It returns the flag when it can read it, and false when the
        /// feature key is absent. It returns null when the statistics are empty or when the JSON or
        /// path doesn't fit, for example an entry without Status. The feature is looked up under
        /// the enum value's name.
        /// </summary>
        public bool? IsFeatureSecured(FeatureType featureType)
        {
            try
            {
                if (string.IsNullOrEmpty(Device.Statistics))
                {
                    throw new ArgumentException("DevicePacket IsFeatureSecured : response cannot be null or empty.");
                }
                // DateParseHandling.None keeps date-like strings as plain strings while loading,
                // so only the JSON structure matters for this read.
                JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(Device.Statistics)) { DateParseHandling = DateParseHandling.None };
                JObject hwData = JObject.Load(reader);


                bool isSecured = false;

                if (hwData[featureType.ToString()] != null)
                {
                    // The explicit bool cast throws when Status or IsSecured is missing or not a
                    // boolean. That ends in the warning below and a null result.
                    isSecured = (bool)hwData[featureType.ToString()]["Status"]["IsSecured"];
                }


                return isSecured;
            }
            catch (Exception e)
            {
                Logger.Instance.Warn($"DevicePacket IsFeatureSecured Failed: featureType:{featureType}, Error:{e.Message}, Res:{Device.Statistics ?? "NullOrEmpty"}");

            }
            return null;
        }
        /// <summary>
        /// Each OverviewData string of the family-protection feature becomes one
        /// MyKidsDashboardReport, in order. A missing feature gives an empty list. A parse failure
        /// stops the loop, but entries already added are kept.
        /// </summary>
        public List<MyKidsDashboardReport> GetFamilyProtectionOverviewData()
        {
            var data = new List<MyKidsDashboardReport>();
            try
            {
                FeatureStatistics featureStatistics = null;
                GetStatistics()?.TryGetValue(FeatureType.myKidsFeature, out featureStatistics);
                featureStatistics?.OverviewData?.ForEach(x => data.Add(NewtonsoftHelper.DeserializeObject<MyKidsDashboardReport>(x)));
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return data;
        }


        /// <summary>
        /// Same anti-virus home card as GetAVHomePageData; the tips flag is discarded.
        /// </summary>
        public DeviceReport GetISPHomePageData()
        {

            return GetHomePageData(FeatureType.AntiVirusFeature, out bool suggestOtherFeatureTips);
        }
        /// <summary>
        /// Same anti-virus home card as GetAVHomePageData; the tips flag is discarded.
        /// </summary>
        public DeviceReport GetPremiumNoTuneupHomePageData()
        {

            return GetHomePageData(FeatureType.AntiVirusFeature, out bool suggestOtherFeatureTips);
        }
        /// <summary>
        /// Builds the anti-virus overview: protected status, remediation bullets, last-scan line,
        /// threat and reboot counts from ROI, and for remote devices the current scan text. With
        /// forSMB the same facts are also collected into a telemetry dictionary. At the end the
        /// report's lines are cleared and replaced by that dictionary, serialized under
        /// telemetryReport. A missing anti-virus entry returns an empty report before any telemetry
        /// exists.
        /// </summary>
        public DeviceReport GetSecurityOverviewData(bool forSMB = false, bool forRemoteDevice = false)
        {
            DeviceReport report = new DeviceReport();
            Dictionary<string, object> smbDictionalry = null;
            try
            {


                FeatureStatistics currntAVFeature = null;
                GetStatistics()?.TryGetValue(FeatureType.AntiVirusFeature, out currntAVFeature);
                if (currntAVFeature == null)
                {
                    Logger.Instance.Warn($"GetSecurityOverviewData - Missing.");
                    return report;
                }
                report.Name = _device.Name;
                report.ImageUrl = _device.ImageURL;
                // Every report that gets past the feature check carries a help link for scan
                // types.
                report.AdditionalActions.Add("help_url", SupportArticles.AVScanTypes());
                if (forSMB)
                {
                    smbDictionalry = new Dictionary<string, object>();
                    // Each telemetry value is wrapped with a severity by EventsBuilder; secured
                    // maps to Normal and not secured to High.
                    smbDictionalry.Add("isSecured", EventsBuilder.GetValueSeverityObjAttribute(currntAVFeature.Status.IsSecured, currntAVFeature.Status.IsSecured ? ReportSeverity.Normal : ReportSeverity.High));
                }
                //expired account to display account date
                bool accountInGracePeriodToDisplayDate = currntAVFeature.Status.RemediationList.Count == 1 && currntAVFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Renew).Any() && currntAVFeature.Status.DaysToExpiration > 0 && currntAVFeature.Status.DaysToExpiration != int.MaxValue;
                // Same grace-period rule as the backup overview: a single Renew remediation with a
                // positive day count other than int.MaxValue shows as protected.
                if (currntAVFeature.Status.IsSecured || accountInGracePeriodToDisplayDate)
                {
                    report.Protected = true;
                    report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_Protected", ""), "", ReportSeverity.Normal, false));
                }
                else
                {
                    report.Protected = false;
                    report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_NotProtected", ""), "", ReportSeverity.High, false));
                }
                if (!currntAVFeature.Status.IsSecured)
                {
                    int i = 0;
                    {
                        // Same bullet listing and footer as the other overviews: Renew is hidden
                        // while days remain, at most three bullets are shown, then a count of the
                        // rest.
                        foreach (KeyValuePair<RemediationCommand, ReportLine> rp in currntAVFeature.Status.RemediationList)
                        {
                            if (rp.Key != RemediationCommand.Renew || (currntAVFeature.Status.DaysToExpiration <= 0))
                            {
                                report.ReportLines.Add(new ReportLine(RemediationUtils.RemoveSeperator(rp.Value.Text), "", ReportSeverity.Bullet, false));
                                if (++i >= _maxRequiredIssuesToShow)
                                {
                                    break;
                                }
                            }
                        }
                        if (currntAVFeature.Status.RemediationList.Count() > _maxRequiredIssuesToShow)
                        {
                            if (currntAVFeature.Status.RemediationList.Count() == _maxRequiredIssuesToShow + 1)
                            {
                                report.ReportLines.Add(new ReportLine(string.Format(ResourceMgr.Instance.GetStringValue("JID_AdditionalIssue", ""), currntAVFeature.Status.RemediationList.Count() - i), "", ReportSeverity.Bullet, false));
                            }
                            else
                            {
                                report.ReportLines.Add(new ReportLine(string.Format(ResourceMgr.Instance.GetStringValue("JID_AdditionalIssues", ""), currntAVFeature.Status.RemediationList.Count() - i), "", ReportSeverity.Bullet, false));
                            }
                        }
                    }
                }
                if (forSMB)
                {
                    // Telemetry lists every remediation, not just the three shown. Each is written
                    // as its numeric command value with Bullet severity.
                    smbDictionalry.Add("remediationCount", currntAVFeature.Status.RemediationList.Count());
                    List<Dictionary<string, object>> remediations = new List<Dictionary<string, object>>();
                    foreach (var rem in currntAVFeature.Status.RemediationList)
                    {
                        remediations.Add(new Dictionary<string, object>(EventsBuilder.GetValueSeverityObjAttribute(((int)rem.Key).ToString(), ReportSeverity.Bullet)));
                    }
                    smbDictionalry.Add("remediations", remediations);
                }
                if (currntAVFeature.OverviewData?.Count > 0 && !string.IsNullOrEmpty(currntAVFeature.OverviewData.ElementAt(0)))
                {
                }
                else
                {
                    // The last-scan line and the lastSecureTime telemetry are produced only when
                    // OverviewData has no non-empty first entry. When it has one, that text is
                    // used only for remote devices further down, and telemetry gets no
                    // lastSecureTime.
                    if (!currntAVFeature.LastSecureTime.HasNeverHappened())
                    {
                        ReportSeverity sev = currntAVFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Scan).Any() ? ReportSeverity.High : ReportSeverity.Normal;
                        string overviewData = OMCommon.TimeAgoEx(currntAVFeature.LastSecureTime.ToLocalTime());
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_Scanned", "")}: {overviewData}", overviewData, sev, false, "", "", true));
                        if (forSMB)
                        {
                            // Telemetry receives the scan time as formatted by
                            // CommonHelper.GetRoundtripUTCTime, with the same severity as the
                            // line.
                            smbDictionalry.Add("lastSecureTime", EventsBuilder.GetValueSeverityObjAttribute(Jalvivik.Common.CommonHelper.GetRoundtripUTCTime(currntAVFeature.LastSecureTime.ToLocalTime()), sev));

                        }

                    }
                    else
                    {
                        ReportSeverity sev = currntAVFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Scan).Any() ? ReportSeverity.High : ReportSeverity.Low;
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_NeverFullScanned", "")}", "", sev, false));
                        if (forSMB)
                        {
                            // A device that has never run a full scan reports the configured SMB
                            // "never" value instead of a time.
                            smbDictionalry.Add("lastSecureTime", EventsBuilder.GetValueSeverityObjAttribute(LocalConfig.Instance.SMbEvent_Never_TimeValue(), sev));
                        }
                    }
                }
                List<string> roiReportDatas = null;
                try
                {
                    // ROI is parsed in up to three steps. First it is tried as a JSON list of
                    // strings. If that fails or gives null, it is read as one unsigned number,
                    // giving [number, "0"]. Failing both, it becomes an empty list. For example, a
                    // ROI of "7" yields 7 threats resolved and no pending reboot.
                    roiReportDatas = NewtonsoftHelper.DeserializeObject<List<string>>(currntAVFeature.ROI, false);
                }
                catch
                { roiReportDatas = null; }
                if (roiReportDatas == null)
                {
                    try { roiReportDatas = new List<string>() { Convert.ToUInt32(currntAVFeature.ROI).ToString(), "0" }; } catch { roiReportDatas = null; }
                }
                if (roiReportDatas == null)
                {
                    roiReportDatas = new List<string>();
                }
                // List positions are 0 for threats resolved, 1 for pending reboot and 2 for the
                // report-only flag. Missing positions keep "0", "0" and false.
                string threatsResolved2 = "0";
                string pendingReboot2 = "0";
                bool reportOnly = false;
                try
                {
                    threatsResolved2 = roiReportDatas.ElementAt(0);
                }
                catch (Exception)
                {
                }
                try
                {
                    pendingReboot2 = roiReportDatas.ElementAt(1);
                }
                catch (Exception)
                {
                }
                try
                {
                    reportOnly = Convert.ToBoolean(roiReportDatas.ElementAt(2));
                }
                catch (Exception)
                {
                }
                if (threatsResolved2 != "0")
                {
                    try
                    {
                        // Uses the singular resource for exactly "1" and the plural otherwise,
                        // with the count passed as a token.
                        string output = threatsResolved2 == "1" ? "JID_OneThreatsDetected" : "JID_SomeThreatsDetect";
                        report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetTokendStringValue(output, new List<string> { threatsResolved2.ToString() })}", threatsResolved2, ReportSeverity.Normal, false, "", "", true));
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error($"Error - {e.Message}");
                    }

                }
                if (pendingReboot2 != "0")
                {
                    var strAppend = pendingReboot2 == "1" ? "JID_DisinfectionMalwareReboot" : "JID_DisinfectionMalwaresReboot";
                    // The reboot line is Medium severity, with the count formatted into the
                    // localized string.
                    report.ReportLines.Add(new ReportLine($"{string.Format(ResourceMgr.Instance.GetStringValue(strAppend, ""), pendingReboot2)}", pendingReboot2, ReportSeverity.Medium, false, string.Empty, string.Empty, true));
                }
                if (reportOnly)
                {
                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_ReportOnlyDetectActionWarnning")}", "", ReportSeverity.Medium, false, string.Empty, string.Empty, true));
                }
                if (forSMB)
                {
                    // Convert.ToInt32 throws on a non-numeric count. The outer catch logs it, and
                    // the telemetry serialized at the end then holds only the keys added so far.
                    smbDictionalry.Add("threatsResolved", EventsBuilder.GetValueSeverityObjAttribute(Convert.ToInt32(threatsResolved2), ReportSeverity.Normal));
                    smbDictionalry.Add("pendingReboot", EventsBuilder.GetValueSeverityObjAttribute(pendingReboot2 == "0" ? false : true, pendingReboot2 == "0" ? ReportSeverity.Normal : ReportSeverity.Medium));
                }

                if (forRemoteDevice)
                {
                    // For remote devices, the first OverviewData entry, when present and
                    // non-empty, is shown as the current scanning text.
                    string currentScanningText = string.Empty;
                    try
                    {
                        currentScanningText = currntAVFeature.OverviewData.ElementAt(0);
                    }
                    catch { }
                    if (!string.IsNullOrEmpty(currentScanningText))
                    {
                        report.ReportLines.Add(new ReportLine(currentScanningText, "", ReportSeverity.Normal, false, "", "", false, true));


                    }

                }

            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetSecurityOverviewData Error - {e.Message}");
            }
            // This block also runs after the catch, so an error part way through still sends
            // whatever telemetry was collected. Whenever telemetry is sent, the human-readable
            // lines are dropped.
            if (forSMB && smbDictionalry != null)
            {
                report.ReportLines.Clear();
                report.AdditionalActions.Add("telemetryReport", NewtonsoftHelper.SerializesObject(smbDictionalry));
            }
            return report;
        }

        /// <summary>
        /// Builds the stand-alone tune-up home card from the tune-up and vulnerability SA
        /// statistics. A registration banner in the tune-up OverviewData[1] takes priority. Next,
        /// either feature being secured but never scanned gives a never-scanned card. Otherwise the
        /// card has no lines and suggestOtherFeatureTips is set.
        /// </summary>
        public DeviceReport GetStandAloneTuneupHomePageData(out bool suggestOtherFeatureTips)
        {
            DeviceReport report = new DeviceReport();
            suggestOtherFeatureTips = false;
            try
            {
                FeatureStatistics featureTuneupStatistics = null;
                FeatureStatistics featureVulnerabilityStatistics = null;
                report.AdditionalActions.Add("activationButtonAction", "");
                report.AdditionalActions.Add("showTuneupScanButton", $"{false}");
                report.AdditionalActions.Add("showVulnerabilityScanButton", $"{false}");
                // Statistics are parsed twice here, once per lookup, because GetStatistics doesn't
                // cache.
                GetStatistics()?.TryGetValue(FeatureType.TuneupSAFeature, out featureTuneupStatistics);
                GetStatistics()?.TryGetValue(FeatureType.VulnerabilitySAFeature, out featureVulnerabilityStatistics);
                // A missing feature is only logged. The checks below tolerate null statistics, and
                // when the tune-up entry is absent the banner read falls into its empty catch.
                if (featureTuneupStatistics == null || featureVulnerabilityStatistics == null)
                {
                    Logger.Instance.Warn($"GetStandAloneTuneupHomePageData - {featureTuneupStatistics} , {featureVulnerabilityStatistics}");
                }
                report.Name = _device.Name;
                report.ImageUrl = _device.ImageURL;
                report.Protected = true;
                try
                {
                    // Same registration test as the other home cards, reading the first licence
                    // line from OverviewData[1] of the tune-up statistics.
                    List<ReportLine> currentLicinformation = NewtonsoftHelper.DeserializeObject<List<ReportLine>>(featureTuneupStatistics.OverviewData.ElementAt(1));
                    if (currentLicinformation != null  && currentLicinformation.Count()>0 &&
                        currentLicinformation.ElementAt(0).ShowButton &&
                        currentLicinformation.ElementAt(0).ButtonName == ResourceMgr.Instance.GetStringValue("JID_Register", "") &&
                        !string.IsNullOrEmpty(currentLicinformation.ElementAt(0).ButtonAction))
                    {
                        report.AdditionalActions["activationButtonAction"] = currentLicinformation.ElementAt(0).ButtonAction;

                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_LetsGetStarted", ""), "", ReportSeverity.None, false));
                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_RegisterTuneupFirst", ""), "", ReportSeverity.None, false));
                        report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_BeforeMaximizePerformance", ""), "", ReportSeverity.None, false));
                        return report;
                    }
                }
                catch (Exception)
                {
                }
                if (featureTuneupStatistics != null && featureTuneupStatistics.Status.IsSecured)
                {
                    if (featureTuneupStatistics.LastSecureTime.HasNeverHappened())
                    {
                        report.AdditionalActions["showTuneupScanButton"] = $"{true}";
                    }
                }
                if (featureVulnerabilityStatistics != null && featureVulnerabilityStatistics.Status.IsSecured)
                {
                    if (featureVulnerabilityStatistics.LastSecureTime.HasNeverHappened())
                    {
                        report.AdditionalActions["showVulnerabilityScanButton"] = $"{true}";
                    }
                }
                // With neither scan prompt there are no lines, and the caller may suggest other
                // features.
                if (!Convert.ToBoolean(report.AdditionalActions["showTuneupScanButton"]) && !Convert.ToBoolean(report.AdditionalActions["showVulnerabilityScanButton"]))
                {
                    suggestOtherFeatureTips = true;
                    return report;
                }
                string neverScanReportLine = string.Empty;


                // The same never-scanned text is used whichever of the two scans is pending.
                neverScanReportLine = ResourceMgr.Instance.GetStringValue("JID_TuneupVulNeverScanned", "");


                // The first line is Low severity so the card is flagged; the other two are plain
                // text.
                report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetValue("JID_NeverScanned")}", "", ReportSeverity.Low, false));
                report.ReportLines.Add(new ReportLine(neverScanReportLine, "", ReportSeverity.None, false));
                report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_RunScanToday", ""), "", ReportSeverity.None, false));
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetStandAloneTuneupHomePageData Error - {e.Message}");
            }
            return report;
        }
        /// <summary>
        /// Builds the tune-up overview: an optimized or not-optimized status line, remediation
        /// bullets when not secured, a last-scan line, and issue counts from ROI. For remote
        /// devices, the device's current scan text replaces the last-scan line.
        /// GetVulnerabilityScanOverviewData follows the same steps with protected wording.
        /// </summary>
        public DeviceReport GetTuneupOverviewData(FeatureType featureType, bool forRemoteDevice = false)
        {
            DeviceReport report = new DeviceReport();
            try
            {


                FeatureStatistics currntTuneupFeature = null;
                {
                    GetStatistics()?.TryGetValue(featureType, out currntTuneupFeature);
                }
                if (currntTuneupFeature == null)
                {
                    Logger.Instance.Warn($"GetTuneupOverviewData - {featureType} Missing.");
                    return report;
                }
                report.Name = _device.Name;
                report.ImageUrl = _device.ImageURL;
                // A single Renew remediation with a positive day count other than int.MaxValue
                // shows as optimized. For example, 10 days left gives true, while a second
                // remediation gives false.
                bool accountGracePeriodDescription = currntTuneupFeature.Status.RemediationList.Count == 1 && currntTuneupFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Renew).Any() && currntTuneupFeature.Status.DaysToExpiration > 0 && currntTuneupFeature.Status.DaysToExpiration != int.MaxValue;
                if (currntTuneupFeature.Status.IsSecured || accountGracePeriodDescription)
                {
                    report.Protected = true;
                    report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_Optimized", ""), "", ReportSeverity.Normal, false));
                }
                else
                {
                    report.Protected = false;
                    report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_NotOptimized", ""), "", ReportSeverity.High, false));
                }
                if (!currntTuneupFeature.Status.IsSecured)
                {
                    {
                        int i = 0;
                        {
                            // Lists up to three bullets, skipping Renew while days remain, then a
                            // singular or plural footer with the total count minus the bullets
                            // shown.
                            foreach (KeyValuePair<RemediationCommand, ReportLine> rp in currntTuneupFeature.Status.RemediationList)
                            {
                                if (rp.Key != RemediationCommand.Renew || (currntTuneupFeature.Status.DaysToExpiration <= 0))
                                {
                                    report.ReportLines.Add(new ReportLine(RemediationUtils.RemoveSeperator(rp.Value.Text), "", ReportSeverity.Bullet, false));
                                    if (++i >= _maxRequiredIssuesToShow)
                                    {
                                        break;
                                    }
                                }
                            }
                            if (currntTuneupFeature.Status.RemediationList.Count() > _maxRequiredIssuesToShow)
                            {
                                if (currntTuneupFeature.Status.RemediationList.Count() == _maxRequiredIssuesToShow + 1)
                                {
                                    report.ReportLines.Add(new ReportLine(string.Format(ResourceMgr.Instance.GetStringValue("JID_AdditionalIssue", ""), currntTuneupFeature.Status.RemediationList.Count() - i), "", ReportSeverity.Bullet, false));
                                }
                                else
                                {
                                    report.ReportLines.Add(new ReportLine(string.Format(ResourceMgr.Instance.GetStringValue("JID_AdditionalIssues", ""), currntTuneupFeature.Status.RemediationList.Count() - i), "", ReportSeverity.Bullet, false));
                                }
                            }
                        }
                    }
                }
                // For a remote device, a non-empty OverviewData[0] replaces the last-scan line.
                // Otherwise the line shows the relative scan time, High when a Scan remediation is
                // pending. A never-scanned device gets a line that is Low unless a pending Scan
                // remediation raises it.
                if (forRemoteDevice && currntTuneupFeature.OverviewData?.Count > 0 && !string.IsNullOrEmpty(currntTuneupFeature.OverviewData.ElementAt(0)))
                {
                    report.ReportLines.Add(new ReportLine(currntTuneupFeature.OverviewData.ElementAt(0), "", ReportSeverity.Normal, false, "", "", true, true));
                }
                else if (!currntTuneupFeature.LastSecureTime.HasNeverHappened())
                {
                    ReportSeverity sev = currntTuneupFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Scan).Any() ? ReportSeverity.High : ReportSeverity.Normal;
                    string overviewData = OMCommon.TimeAgoEx(currntTuneupFeature.LastSecureTime.ToLocalTime());
                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_Scanned", "")}: {overviewData}", overviewData, sev, false, "", "", true));
                }
                else
                {
                    ReportSeverity sev = currntTuneupFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Scan).Any() ? ReportSeverity.High : ReportSeverity.Low;
                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_NeverScanned", "")}", "", sev, false));
                }
                // ROI positions are 0 for issues found and 1 for issues fixed. Missing positions
                // leave empty strings, and only an exact "0" suppresses a count line; the singular
                // resource is used for exactly "1".
                List<string> roiReportDatas = NewtonsoftHelper.DeserializeObject<List<string>>(currntTuneupFeature.ROI);
                string IssuesFound = string.Empty;
                string IssuesFixed = string.Empty;
                try
                {
                    IssuesFound = roiReportDatas.ElementAt(0);
                }
                catch (Exception)
                {
                }
                try
                {
                    IssuesFixed = roiReportDatas.ElementAt(1);
                }
                catch (Exception)
                {
                }
                if (IssuesFound != "0")
                {
                    string output = IssuesFound == "1" ? "JID_IssueReported" : "JID_IssuesReported";
                    report.ReportLines.Add(new ReportLine($"{string.Format(ResourceMgr.Instance.GetStringValue(output, ""), IssuesFound)}", IssuesFound, ReportSeverity.Normal, false, "", "", true));
                }
                if (IssuesFixed != "0")
                {
                    string output = IssuesFixed == "1" ? "JID_IssueFixed" : "JID_IssuesFixed";
                    report.ReportLines.Add(new ReportLine($"{ string.Format(ResourceMgr.Instance.GetStringValue(output, ""), IssuesFixed)}", IssuesFixed, ReportSeverity.Normal, false, "", "", true));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetTuneupOverviewData Error - {e.Message}");
            }
            return report;
        }
        /// <summary>
        /// Builds the vulnerability scan overview with the same steps as GetTuneupOverviewData, but
        /// with protected/not-protected wording. A missing feature returns a default report after a
        /// warning.
        /// </summary>
        public DeviceReport GetVulnerabilityScanOverviewData(FeatureType featureType, bool forRemoteDevice = false)
        {
            DeviceReport report = new DeviceReport();
            try
            {
                FeatureStatistics currntVulnerabilityFeature = null;
                GetStatistics()?.TryGetValue(featureType, out currntVulnerabilityFeature);
                if (currntVulnerabilityFeature == null)
                {
                    Logger.Instance.Warn($"GetVulnerabilityScanOverviewData - {featureType} Missing.");
                    return report;
                }
                report.Name = _device.Name;
                report.ImageUrl = _device.ImageURL;
                // Same grace-period rule as the other overviews: one Renew remediation with a
                // positive day count other than int.MaxValue shows as protected.
                bool accountGracePeriodDescription = currntVulnerabilityFeature.Status.RemediationList.Count == 1 && currntVulnerabilityFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Renew).Any() && currntVulnerabilityFeature.Status.DaysToExpiration > 0 && currntVulnerabilityFeature.Status.DaysToExpiration != int.MaxValue;
                if (currntVulnerabilityFeature.Status.IsSecured || accountGracePeriodDescription)
                {
                    report.Protected = true;
                    report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_Protected", ""), "", ReportSeverity.Normal, false));
                }
                else
                {
                    report.Protected = false;
                    report.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_NotProtected", ""), "", ReportSeverity.High, false));
                }
                if (!currntVulnerabilityFeature.Status.IsSecured)
                {
                    {
                        int i = 0;
                        {
                            // Lists up to three bullets, skipping Renew while days remain, then a
                            // footer counting the rest of the whole list.
                            foreach (KeyValuePair<RemediationCommand, ReportLine> rp in currntVulnerabilityFeature.Status.RemediationList)
                            {
                                if (rp.Key != RemediationCommand.Renew || (currntVulnerabilityFeature.Status.DaysToExpiration <= 0))
                                {
                                    report.ReportLines.Add(new ReportLine(RemediationUtils.RemoveSeperator(rp.Value.Text), "", ReportSeverity.Bullet, false));
                                    if (++i >= _maxRequiredIssuesToShow)
                                    {
                                        break;
                                    }
                                }
                            }
                            if (currntVulnerabilityFeature.Status.RemediationList.Count() > _maxRequiredIssuesToShow)
                            {
                                if (currntVulnerabilityFeature.Status.RemediationList.Count() == _maxRequiredIssuesToShow + 1)
                                {
                                    report.ReportLines.Add(new ReportLine(string.Format(ResourceMgr.Instance.GetStringValue("JID_AdditionalIssue", ""), currntVulnerabilityFeature.Status.RemediationList.Count() - i), "", ReportSeverity.Bullet, false));
                                }
                                else
                                {
                                    report.ReportLines.Add(new ReportLine(string.Format(ResourceMgr.Instance.GetStringValue("JID_AdditionalIssues", ""), currntVulnerabilityFeature.Status.RemediationList.Count() - i), "", ReportSeverity.Bullet, false));
                                }
                            }
                        }
                    }
                }
                // A remote device's non-empty OverviewData[0] replaces the last-scan line.
                // Otherwise severity rises to High when a Scan remediation is pending.
                if (forRemoteDevice && currntVulnerabilityFeature.OverviewData?.Count > 0 && !string.IsNullOrEmpty(currntVulnerabilityFeature.OverviewData.ElementAt(0)))
                {
                    report.ReportLines.Add(new ReportLine(currntVulnerabilityFeature.OverviewData.ElementAt(0), "", ReportSeverity.Normal, false, "", "", true, true));
                }
                else if (!currntVulnerabilityFeature.LastSecureTime.HasNeverHappened())
                {
                    ReportSeverity sev = currntVulnerabilityFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Scan).Any() ? ReportSeverity.High : ReportSeverity.Normal;
                    string overviewData = OMCommon.TimeAgoEx(currntVulnerabilityFeature.LastSecureTime.ToLocalTime());
                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_Scanned", "")}: {overviewData}", overviewData, sev, false, "", "", true));
                }
                else
                {
                    ReportSeverity sev = currntVulnerabilityFeature.Status.RemediationList.Where(x => x.Key == RemediationCommand.Scan).Any() ? ReportSeverity.High : ReportSeverity.Low;
                    report.ReportLines.Add(new ReportLine($"{ResourceMgr.Instance.GetStringValue("JID_NeverScanned", "")}", "", sev, false));
                }
                // ROI positions are 0 for issues found and 1 for issues fixed. Only an exact "0"
                // suppresses a line, and the singular resource is used for exactly "1".
                List<string> roiReportDatas = NewtonsoftHelper.DeserializeObject<List<string>>(currntVulnerabilityFeature.ROI);
                string IssuesFound = string.Empty;
                string IssuesFixed = string.Empty;
                try
                {
                    IssuesFound = roiReportDatas.ElementAt(0);
                }
                catch (Exception)
                {
                }
                try
                {
                    IssuesFixed = roiReportDatas.ElementAt(1);
                }
                catch (Exception)
                {
                }
                if (IssuesFound != "0")
                {
                    string output = IssuesFound == "1" ? "JID_IssueReported" : "JID_IssuesReported";
                    report.ReportLines.Add(new ReportLine($"{string.Format(ResourceMgr.Instance.GetStringValue(output, ""), IssuesFound)}", IssuesFound, ReportSeverity.Normal, false, "", "", true));
                }
                if (IssuesFixed != "0")
                {
                    string output = IssuesFixed == "1" ? "JID_IssueFixed" : "JID_IssuesFixed";
                    report.ReportLines.Add(new ReportLine($"{ string.Format(ResourceMgr.Instance.GetStringValue(output, ""), IssuesFixed)}", IssuesFixed, ReportSeverity.Normal, false, "", "", true));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetVulnerabilityScanOverviewData Error - {e.Message}");
            }
            return report;
        }
    }
}
