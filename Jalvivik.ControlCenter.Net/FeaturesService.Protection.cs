/*
 * Answers the control-center client's feature and product requests. Nearly every public method
 * rejects UnknownFeature, resolves the feature object through GetFeature(FeatureToType(feature))
 * and passes the call on to it. GetProperties turns a product's own report into a JSON
 * PropertiesPacket, adding entitlement, menu, tile, logo, activation and access-right data.
 * GetPolicies returns the feature's policies and, when a notifications snapshot is requested,
 * appends a JSON notification-center snapshot. SecureProductNow runs SecureNow over the unsecured
 * features on a background task kept in _secureAllTask. The notification error and warning
 * counters and _privatePolicy are read or written under lock(this).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using Jalvivik.Common;
using Jalvivik.Features;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.DynamicFeatures;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.NotificationCenter;
using Jalvivik.ObjectModule.Packets.Policies;
using static Jalvivik.ObjectModule.Protocol;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using Jalvivik.ObjectModule.SMB.Policies;
using Jalvivik.ObjectModule.Features;

namespace Jalvivik.ControlCenter.Net
{
    using ControlCenter = Jalvivik.ObjectModule.Protocol.ControlCenter;

    public partial class FeaturesService : IFeaturesService, IBaseProduct
    {
        /// <summary>
        /// Builds the properties JSON for one product. It maps the product to its product-level
        /// feature, asks that feature for a report, loads the report into a PropertiesPacket and
        /// then overwrites or adds fields. It throws ArgumentException for UnknownProduct, for any
        /// other product type it does not support, and when the feature returns no report. Any
        /// exception is logged and rethrown.
        /// </summary>
        public string GetProperties(ProductType productType, bool refresh, int callerPID)
        {
            List<ReportLine> products = null;
            List<ReportLine> features = null;

            try
            {
                // Stays false when the process lookup fails, for example when the caller has
                // already exited, so that caller is handled as a normal client.
                var IsScanViewer = false;
                // check if instance is from ScanViewer
                try
                {
                    // Process.ProcessName carries no extension, so the extension is stripped from
                    // the configured viewer name and both sides are lowercased before comparing.
                    IsScanViewer = Process.GetProcessById(callerPID).ProcessName.ToLower() == Path.GetFileNameWithoutExtension(GlobalVar.ScanViewerName).ToLower();
                }
                catch(Exception ex)
                {
                    Logger.Instance.Error($"GetProperties Error determining IsScanViewer instance, err:{ex.Message}");
                }

                Logger.Instance.Trace($"GetProperties - FeatureService.GetProperties Invoked, product{productType}, refresh:{refresh}, callerPID:{callerPID}, scanViewerInstance:{IsScanViewer}");

                // Checked before the mapping so that Unknown gets its own error message instead of
                // the generic unsupported-product one.
                if (productType == ProductType.UnknownProduct)
                {
                    throw new ArgumentException("GetProperties - Product cannot be Unknown");
                }

                // Only suite, standalone tuneup and standalone backup products are supported, and
                // each maps to its product-level feature.
                FeatureType feature = FeatureType.UnknownFeature;
                if (productType == ProductType.SuiteProduct)
                    feature = FeatureType.ProductSuiteFeature;
                else if (productType == ProductType.TuneupStandAloneProduct)
                    feature = FeatureType.ProductTuneupFeature;
                else if (productType == ProductType.BackupStandAloneProduct)
                    feature = FeatureType.ProductBackupFeature;
                else
                {
                    Logger.Instance.Error($"GetProperties - Unsupported product: {productType}");
                    throw new ArgumentException(String.Format("product '{0}' is not supported", productType));
                }

                var report = String.Empty;
                // A failure in GetFeature or in the feature's GetProperties is logged and
                // swallowed, which leaves report empty. The caller then sees the ArgumentException
                // below, not the original exception.
                try
                {
                    report = this.GetFeature(FeatureToType(feature)).GetProperties(refresh);
                }
                catch (Exception)
                {
                    Logger.Instance.Error($"GetProperties - feature '{feature}' is not supported");
                }

                if (String.IsNullOrEmpty(report))
                {
                    throw new ArgumentException(String.Format("feature '{0}' is not supported", feature));
                }

                if (feature != FeatureType.ProductSuiteFeature 
                    && feature != FeatureType.ProductTuneupFeature
                    && feature != FeatureType.ProductBackupFeature)
                {
                    return report;
                }

                // The packet is filled from the feature's report first, so every assignment after
                // this point takes precedence over values in the report.
                var packet = new PropertiesPacket();
                packet.GetPacket(report);
                packet.BackupSDKType = _backupSDKType;
                packet.WSAMode = LocalConfig.wsaMode;

                var productsInfo = new Products
                {
                    CurrentProductType = productType,
                    EntitledProducts = ProductMgr.Instance.GetProducts()
                };
                Logger.Instance.Trace($"GetProperties - FeatureService.GetProperties - Product:{productsInfo.CurrentProduct.SerializesObject()}, EntitledFeatures:{productsInfo.CurrentProduct?.EntitledFeatures.SerializesObject()}");

                var current = productsInfo.CurrentProduct;

                // When no entitled product matches the requested type, a placeholder Product
                // carrying the overall brand name is used. The error is logged as fatal but not
                // thrown, so the rest of the packet is still built.
                if (current == null)
                {
                    Logger.Instance.Fatal($"GetProperties - Product is null, productType:{productType}, products:{productsInfo.SerializesObject()}", true);

                    current = new Product()
                    {
                        ProductType = productType,
                        BrandName = GlobalVar.OVERALL_BRAND_NAME,
                        ProductName = GlobalVar.OVERALL_BRAND_NAME,
                        Description = GlobalVar.OVERALL_BRAND_NAME
                    };
                }

                packet.Products = productsInfo;

                //GetVisibility flavors
                var elementPolicy = _getUIElementPolicy(current, out var mcSettings);
                // The policy is added only when _getUIElementPolicy returns one. mcSettings, which
                // comes out of the same call, decides the number of user dashboards below.
                if (elementPolicy != null)
                    packet.AddValue("UIElementPolicy", elementPolicy.SerializesObject());

                // The menu and home-page lists are set only when the product has at least one
                // entitled feature. With a null or empty list the packet keeps whatever the report
                // supplied.
                if (current.EntitledFeatures?.Count > 0)
                {
                    if (LocalConfig.Connectivity.DevicesOn)
                    {
                        // DeviceFeature is appended to a copy of the list, so
                        // current.EntitledFeatures itself is left unchanged.
                        packet.LeftMenuBarDisplayFeatures = new List<FeatureType>(current.EntitledFeatures) { FeatureType.DeviceFeature };
                    }
                    else
                    {
                        packet.LeftMenuBarDisplayFeatures = current.EntitledFeatures;
                    }

                    // Dashboards count only when settings exist and support them. Otherwise there
                    // are zero.
                    var userDashboards = mcSettings != null && mcSettings.SupportUserDashboards ? mcSettings.NumberOfUserDashboards : 0;
                    var homePageFeatures = new List<FeatureType>(current.EntitledFeatures);
                    // Pads the home page to an even tile count. The EmptyTile goes after the
                    // entitled features and before the dashboards. For example, 5 features and 2
                    // dashboards make 7, so the order becomes 5 features, EmptyTile, then 2
                    // UserDashboard tiles, for 8 in all. With 4 features and no dashboards nothing
                    // is added.
                    if ((current.EntitledFeatures.Count + userDashboards) % 2 != 0)
                    {
                        homePageFeatures.Add(FeatureType.EmptyTile);
                    }
                    // Repeat(0, n).Select yields n UserDashboard entries. When n is 0 nothing is
                    // added.
                    homePageFeatures.AddRange(Enumerable.Repeat(0, userDashboards).Select(x => FeatureType.UserDashboard));
                    packet.HomePageDisplayFeatures = homePageFeatures;
                }

                // ScanViewer callers get neither the unsecured nor the alerted feature lists.
                if (!IsScanViewer)
                {
                    packet.UnSecuredFeatures = _getUnsecuredFeatures(productType);
                    packet.AlertedFeatures = _getAlertedFeatures(productType);
                }

                //server time simulation packets start
                if (EntitlementMgr.ServerTime != DateTime.MinValue)
                {
                    // A known server time (anything other than MinValue) is preferred over the
                    // local clock, so simulated server time carries through to the displayed
                    // quarter.
                    packet.CEYearQuarter = "CE " + EntitlementMgr.ServerTime.GetYearQuarter();
                }
                else
                {
                    packet.CEYearQuarter = "CE " + DateTime.Now.GetYearQuarter();
                }
                //server time simulation packets end 

                //UI specific props
                packet.ShowdAntiVirusSignatureUpdate = false;
                //Product logo path
                var path = "";
                // wsaMode overrides the product type. For suite products the checks run in order,
                // AM, ISP, Premium or PremiumNoTuneup, Ultimate, Unlimited, and the first match
                // wins. An unrecognized suite is logged and given the ultimate logo.
                if (LocalConfig.wsaMode)
                {
                    path = "logo-install-secureanywhere.png";
                }
                else if (productType == ProductType.SuiteProduct)
                {
                    if (FeaturesMgr.IsAMProduct(current))
                    {
                        path = "logo-install-av.png";
                    }
                    else if (FeaturesMgr.IsISPProduct(current))
                    {
                        path = "logo-install-isp.png";
                    }
                    else if (FeaturesMgr.IsPremiumProduct(current) || FeaturesMgr.IsPremiumNoTuneupProduct(current))
                    {
                        path = "logo-install-premium.png";
                    }
                    else if (FeaturesMgr.IsUltimateProduct(current))
                    {
                        path = "logo-install-ultimate.png";
                    }
                    else if (FeaturesMgr.IsUnlimitedProduct(current))
                    {
                        path = "logo-install-unlimited.png";
                    }
                    else
                    {
                        Logger.Instance.Error("GetProperties - FeatureService.GetProperties - Unknown suite product, failling back to ultimate", true);
                        path = "logo-install-ultimate.png";
                    }
                }
                else if (productType == ProductType.BackupStandAloneProduct)
                {
                    path = "logo-install-backup.png";
                }
                else if (productType == ProductType.TuneupStandAloneProduct)
                {
                    path = "logo-install-pctuneup.png";
                }
                // If the assets folder cannot be resolved the error is ignored and
                // ProductLogoImagePath stays unset. The brand logo below follows the same rule.
                try
                {
                    packet.ProductLogoImagePath = Path.Combine(Directories.GetAssetsFolder(), path);
                }
                catch
                {
                }

                try
                {
                    packet.BrandLogoImagePath = Path.Combine(Directories.GetAssetsFolder(), "HeaderLogoConsole.png");
                }
                catch
                {
                }

                packet.DynamicFeaturesEnabled = LocalConfig.Instance.DynamicFeatures;

                // ScanViewer callers are reported as activated without asking EntitlementMgr.
                if (IsScanViewer)
                {
                    packet.AddBooleanValue(Protocol.ControlCenter.IsActivated, true);
                }
                else
                {
                    packet.AddBooleanValue(Protocol.ControlCenter.IsActivated, EntitlementMgr.IsActivated(productType, EntitlementMgr.ProductToKeyFeature(productType)));
                }

                // SMB products become ViewOnly only when a private policy exists and its
                // PoliciesEnabled is true. A null policy, or false, gives Full. The read uses the
                // same lock(this) as the notification counters.
                if (current.IsSmb)
                {
                    bool? policiesEnabled = new bool?(false);
                    lock (this)
                    {
                        policiesEnabled = _privatePolicy?.PoliciesEnabled;
                    }
                    packet.AddIntValue(ControlCenter.RoleBasedAccessRights, policiesEnabled != true ? (int)Jalvivik.ObjectModule.RoleBased.RoleBased.AccessRight.Full : (int)Jalvivik.ObjectModule.RoleBased.RoleBased.AccessRight.ViewOnly);
                }
                else
                {
                    packet.AddIntValue(ControlCenter.RoleBasedAccessRights, (int)Jalvivik.ObjectModule.RoleBased.RoleBased.AccessRight.Full);
                }

                var result = packet.ToJson();
                Logger.Instance.Trace($"GetProperties - FeatureService.GetProperties : Packet = {result}");

                return result;
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception with its stack trace after it has
                // been logged.
                Logger.Instance.Error($"GetProperties - FeatureService.GetProperties Error - {ex.Message}");
                throw;
            }
            finally
            {
                // Each Clear is wrapped on its own, so nothing thrown during cleanup can replace
                // the exception or result of the try block.
                try
                {
                    products?.Clear();
                }
                catch (Exception)
                {
                }
                try
                {
                    features?.Clear();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Single-feature methods follow one pattern: UnknownFeature raises ArgumentException, and
        /// otherwise the call goes to the object resolved by GetFeature(FeatureToType(feature)).
        /// </summary>
        public string GetProtectionStatus(FeatureType feature)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).GetProtectionStatus();
        }

        /// <summary>
        /// channelid and command are passed through to the feature unchanged.
        /// </summary>
        public bool ExecuteRemediationCommand(FeatureType feature, string channelid, RemediationCommand command)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).ExecuteRemediationCommand(channelid, command);
        }

        /// <summary>
        /// The timeout is passed to the feature's Snooze as is, in milliseconds as the parameter
        /// name states.
        /// </summary>
        public bool Snooze(FeatureType feature, int millsecondsTimeout)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).Snooze(millsecondsTimeout);
        }

        /// <summary>
        /// PrivacyShield is handled by a new PrivacyShieldFeature that is given _avFeature,
        /// bypassing GetFeature. Every other feature goes through the usual delegation.
        /// </summary>
        public bool SetProtectionStatus(FeatureType feature, string status)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }
            if (feature == FeatureType.PrivacyShield)
            {
                var fp = new PrivacyShieldFeature();
                return fp.SetProtectionStatus(this._avFeature, status);
            }

            return this.GetFeature(FeatureToType(feature)).SetProtectionStatus(status);
        }

        public bool IsUpToDate(FeatureType feature)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).IsUpToDate();
        }

        /// <summary>
        /// Returns the feature's own FeatureStatus unchanged.
        /// </summary>
        public FeatureStatus IsSecured(FeatureType feature)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).IsSecured();
        }

        /// <summary>
        /// Returns true at once, and the work runs on a background task. While an earlier task is
        /// still running, the request is logged and ignored but still returns true. Inside the
        /// task, start is announced with the current unsecured list, SecureNow is called on each
        /// feature in turn, and completion is announced.
        /// </summary>
        public bool SecureProductNow(ProductType productType, string channelID)
        {
            if (_secureAllTask?.IsCompleted == false)
            {
                Logger.Instance.Warn($"SecureProductNow - willl ignore request since other task is still running.", false);
                return true;
            }

            _secureAllTask = Task.Factory.StartNew(() =>
            {
                var result = true;
                var packet = new SecureNowPacket(Type: ControlCenter.Type, 
                                                    Subtype: ControlCenter.SubTypeFixNowResponse, 
                                                    ChannelID: channelID.ToString(), 
                                                    featureType: FeatureType.UnknownFeature);

                // The unsecured list is fetched inside the task, so it reflects state when the
                // task runs rather than when the request arrived.
                var unSecured = this._getUnsecuredFeatures(productType);
                packet.NotifySecureNowStarted(unSecured.Features);

                foreach (var f in unSecured.Features)
                {
                    // Checked before each feature, so a stop leaves the remaining features
                    // unattempted, though completion is still announced below.
                    if (_stopped)
                    {
                        break;
                    }

                    // A failure in one feature is logged and marks result false, and the loop
                    // continues with the next feature.
                    try
                    {
                        // With &=, result stays false once any feature has reported false.
                        result &= this.GetFeature(FeatureToType(f)).SecureNow();
                    }
                    catch (Exception ex)
                    {
                        result = false;
                        Logger.Instance.Error($"SecureProductNow Error - {ex.Message}, FeatureType:{f}");
                    }
                }

                // Sent whether or not every feature succeeded or the loop was stopped, and it
                // always reports 100.
                packet.NotifySecureNowCompleted("JID_FixNowCompleted", "100", false);

            });

            return true;
        }

        /// <summary>
        /// Returns the feature's own timestamp. This method applies no conversion.
        /// </summary>
        public DateTime GetLastSecureTime(FeatureType feature)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).GetLastSecureTime();
        }

        public DateTime GetLastUpdateTime(FeatureType feature)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).GetLastUpdateTime();
        }

        /// <summary>
        /// Returns the feature's policies. When requestedPolicies contains either
        /// notifications-snapshot subtype and the feature is product-level, a JSON
        /// notification-center snapshot is also appended. A null requestedPolicies skips the
        /// snapshot and is passed to the feature as is.
        /// </summary>
        public List<string> GetPolicies(FeatureType feature, List<string> requestedPolicies)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            var policies = this.GetFeature(FeatureToType(feature)).GetPolicies(requestedPolicies);

            if (requestedPolicies != null && (requestedPolicies.Contains(Protocol.ControlCenter.SubTypeNotificationsSnapshot) ||
                requestedPolicies.Contains(Protocol.ControlCenter.SubTypeNotificationsSnapshotRequestedByMangementConsole)))
            {
                var startTime = DateTime.Now;
                Logger.Instance.Trace("FeatureService GetPolicies[SubTypeNotificationsSnapshot]: Request for SubTypeNotificationsSnapshot...");
                if (feature == FeatureType.ProductSuiteFeature ||
                    feature == FeatureType.ProductBackupFeature ||
                    feature == FeatureType.ProductTuneupFeature)
                {
                    // The reverse of the product-to-feature mapping in GetProperties.
                    var productType = ProductType.UnknownProduct;
                    if (feature == FeatureType.ProductSuiteFeature)
                    {
                        productType = ProductType.SuiteProduct;
                    }
                    else if (feature == FeatureType.ProductBackupFeature)
                    {
                        productType = ProductType.BackupStandAloneProduct;
                    }
                    else if (feature == FeatureType.ProductTuneupFeature)
                    {
                        productType = ProductType.TuneupStandAloneProduct;
                    }

                    if (productType != ProductType.UnknownProduct)
                    {
                        var packet = new NotificationCenterPacket();
                        var notificationCenterSnapshot = new NotificationCenterSnapshot();
                        var notificationCenterSnapshotBySeverity = new NotificationCenterSnapshotBySeverity();
                        var userNotificationLevel = CommonHelper.GetNotificationsLevel();
                        var notificationsLevelOff = false;

                        // Severities cascade. When errors exist the snapshot is errors only, and
                        // warnings and tips are never fetched. Otherwise warnings form the
                        // snapshot, and tips are appended to them or stand alone when there are no
                        // warnings. With neither, the fresh empty snapshot is kept.
                        var current = _getFeaturesErrors(productType);
                        notificationCenterSnapshotBySeverity.notifications[ReportSeverity.High] = NotificationCenter.Instance.GetErrorsSnapshot(productType, current);//errors
                        
                        if (notificationCenterSnapshotBySeverity.notifications[ReportSeverity.High].reportLinesNotifications.Count > 0)
                        {
                            notificationCenterSnapshot = notificationCenterSnapshotBySeverity.notifications[ReportSeverity.High];
                        }
                        else
                        {
                            var warnings = _getFeaturesWarnings(productType);
                            notificationCenterSnapshotBySeverity.notifications[ReportSeverity.Medium] = NotificationCenter.Instance.GetWarnningsSnapshot(productType, warnings);//warnings
                            if (notificationCenterSnapshotBySeverity.notifications[ReportSeverity.Medium].reportLinesNotifications.Count > 0)
                            {
                                notificationCenterSnapshot = notificationCenterSnapshotBySeverity.notifications[ReportSeverity.Medium];
                            }

                            var tips = _getFeaturesTips(productType);
                            notificationCenterSnapshotBySeverity.notifications[ReportSeverity.Tooltip] = NotificationCenter.Instance.GetTipsSnapshot(productType, tips);//tips
                            if (notificationCenterSnapshotBySeverity.notifications[ReportSeverity.Tooltip].reportLinesNotifications.Count > 0)
                            {
                                if (notificationCenterSnapshotBySeverity.notifications[ReportSeverity.Medium].reportLinesNotifications.Count > 0)
                                {
                                    // The tips go into the same object that is stored as the
                                    // Medium entry, so that entry grows as well.
                                    notificationCenterSnapshot.reportLinesNotifications.AddRange(
                                        notificationCenterSnapshotBySeverity.notifications[ReportSeverity.Tooltip].reportLinesNotifications);
                                }
                                else
                                {
                                    notificationCenterSnapshot = notificationCenterSnapshotBySeverity.notifications[ReportSeverity.Tooltip];
                                }
                            }
                        }

                        // At level "high" only High and Medium lines are kept, which removes the
                        // tips merged in above.
                        if (userNotificationLevel == "high")
                        {
                            notificationCenterSnapshot.reportLinesNotifications.RemoveAll(x => x.Severity != ReportSeverity.High &&
                                                                                               x.Severity != ReportSeverity.Medium);
                        }

                        // Times are assigned first, and then lines are sorted newest first.
                        // Transactional lines are moved to the front, keeping their relative
                        // order. For example, A(t3), B(t2, transactional), C(t1) sorts to A,B,C
                        // and ends as B,A,C.
                        NotificationCenter.Instance.AssignNotificationsTime(notificationCenterSnapshot);
                        notificationCenterSnapshot.reportLinesNotifications = notificationCenterSnapshot.reportLinesNotifications.OrderByDescending(x => x.Time).ToList();
                        var transactionals = notificationCenterSnapshot.reportLinesNotifications.Where(x => x.Transactional)?.ToList();
                        
                        if (transactionals != null && transactionals.Count > 0)
                        {
                            notificationCenterSnapshot.reportLinesNotifications.RemoveAll(x=>x.Transactional);
                            notificationCenterSnapshot.reportLinesNotifications.InsertRange(0, transactionals);
                        }

                        // True only when notifications are not "off" and the management-console
                        // subtype was requested. It is passed to Save and later decides whether
                        // PresentTime is stamped.
                        notificationsLevelOff = userNotificationLevel != "off" && requestedPolicies.Contains(Protocol.ControlCenter.SubTypeNotificationsSnapshotRequestedByMangementConsole);
                        NotificationCenter.Instance.Save(productType, notificationCenterSnapshot, notificationsLevelOff);

                        // An empty list becomes the you-are-secured snapshot. A list holding only
                        // tips keeps its lines but takes the secured title and subtitle.
                        if (notificationCenterSnapshot.reportLinesNotifications.Count == 0)
                        {
                            notificationCenterSnapshot = NotificationCenter.Instance.GetYouAreSecuredSnapshot(productType);
                        }
                        else if (notificationCenterSnapshot.reportLinesNotifications.Where(x=>x.Severity == ReportSeverity.High || x.Severity == ReportSeverity.Medium).Any() == false)
                        {
                            var youAreSecured = NotificationCenter.Instance.GetYouAreSecuredSnapshot(productType);
                            notificationCenterSnapshot.title = youAreSecured.title;
                            notificationCenterSnapshot.subTitle = youAreSecured.subTitle;
                        }
                        
                        // At level "off" every line is dropped. The disabled-notifications tip is
                        // added only if GetTipsSnapshot returns it. nonNotify counts the High and
                        // Medium lines that were dropped, and it adds the enable-notifications
                        // hint when the list stays empty.
                        if (userNotificationLevel == "off")
                        {
                            var nonNotify = notificationCenterSnapshot.reportLinesNotifications.Where(x => x.Severity == ReportSeverity.Medium || x.Severity == ReportSeverity.High).Count();
                            notificationCenterSnapshot.reportLinesNotifications.Clear();
                            //the following will add tip: Notifications are disabled
                            var notiDisabledTipID = ReportLineNotificationCenter.GetNotificationID(feature, NotificationBuilder.NotificationID.NotificationsDisabledTip);
                            var notiDisabledTip = NotificationBuilder.FeatureTipsMessages.GetNotificationsDisabledTip(productType,
                                                                                                                    feature,
                                                                                                                    notiDisabledTipID,
                                                                                                                    ResourceMgr.Instance.GetStringValue("JID_NotificationsTitle"),
                                                                                                                    ResourceMgr.Instance.GetStringValue("JID_NotificationsDisabledTooltip"));
                            var notiDisabledMessage = NotificationCenter.Instance.GetTipsSnapshot(productType, new List<ReportLineNotificationCenter> { notiDisabledTip });
                            var notiDisabledInList = notiDisabledMessage.reportLinesNotifications.Where(x => x.ID == notiDisabledTipID)?.ToList();
                            
                            if (notiDisabledInList != null && notiDisabledInList.Count > 0)
                            {
                                notificationCenterSnapshot.reportLinesNotifications.Add(notiDisabledInList.ElementAt(0));
                            }

                            if (notificationCenterSnapshot.reportLinesNotifications.Count == 0 && nonNotify > 0)
                            {
                                notificationCenterSnapshot.subTitle += "\r\n" + ResourceMgr.Instance.GetStringValue("JID_EnableNotificationToFixIssues");
                            }
                        }

                        // Counted after all filtering, so these match the lines actually returned.
                        var totalNotificationErrros = notificationCenterSnapshot.reportLinesNotifications.Where(x => x.Severity == ReportSeverity.High).Count();
                        var toalNotificationWarnings = notificationCenterSnapshot.reportLinesNotifications.Where(x => x.Severity == ReportSeverity.Medium).Count();

                        var _iscoreInterface = false;
                        // Compares against the counts kept from the previous snapshot and stores
                        // the new ones in a single locked step, so concurrent calls see a
                        // consistent pair.
                        lock (this)
                        {
                            _iscoreInterface = _totalNotificationErrros != totalNotificationErrros || _toalNotificationWarnings != toalNotificationWarnings;
                            _totalNotificationErrros = totalNotificationErrros;
                            _toalNotificationWarnings = toalNotificationWarnings;
                        }

                        // A change in either count forces a secure-status notification on the
                        // feature. Errors, including a failed cast to BaseFeature, are ignored.
                        if (_iscoreInterface)
                        {
                            try
                            {
                                ((BaseFeature)this.GetFeature(FeatureToType(feature)))._onSecureStatusChange("GetPolicies-SubTypeNotificationsSnapshot", false, force: true);
                            }
                            catch { }
                        }
                        
                        // Stamps lines not yet presented with one shared time. This happens after
                        // Save but before serialization, so the stamps appear only in the returned
                        // JSON and on these line objects.
                        if (notificationsLevelOff)
                        {
                            var newOnes = notificationCenterSnapshot.reportLinesNotifications.Where(x => x.PresentTime == DateTime.MinValue)?.ToList();
                            if (newOnes != null && newOnes.Count > 0)
                            {
                                var time = DateTime.Now;
                                newOnes.ForEach(x => x.PresentTime = time);
                            }
                        }
                        // The snapshot JSON is appended after the feature's own policies.
                        packet.NotificationCenterSnapshot = notificationCenterSnapshot;
                        policies.Add(packet.ToJson());
                        var endTime = DateTime.Now;
                        Logger.Instance.Trace($"FeatureService GetPolicies[SubTypeNotificationsSnapshot]: Notification snapshot has been assigned to policy, operation lasted:{(endTime - startTime).TotalSeconds} seconds, changed:{_iscoreInterface}");
                    }
                }
            }

            return policies;
        }

        /// <summary>
        /// Passes the policies to the feature. For the suite feature ProxyHelper.OnSettingsChange
        /// then runs whatever SetPolicies returned, and that result is returned unchanged.
        /// </summary>
        public bool SetPolicies(FeatureType feature, List<string> policies)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Invalid Unknown feature.");
            }

            var result = this.GetFeature(FeatureToType(feature)).SetPolicies(policies);
            if (feature == FeatureType.ProductSuiteFeature)
            {
                ProxyHelper.OnSettingsChange();
            }

            return result;
        }

        /// <summary>
        /// Returns the feature's bool result. The feature decides whether the scan runs in the
        /// background.
        /// </summary>
        public bool ScanNow(FeatureType feature, string channelid, string data)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).ScanNow(channelid, data);
        }

        /// <summary>
        /// Returns the feature's ReportLineEx rather than a bool, with the same channelid and data
        /// as ScanNow.
        /// </summary>
        public ReportLineEx ScanNowSync(FeatureType feature, string channelid, string data)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).ScanNowSync(channelid, data);
        }

        /// <summary>
        /// channelid and data are forwarded to the feature without interpretation.
        /// </summary>
        public bool SetScanActions(FeatureType feature, string channelid, string data)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).SetScanActions(channelid, data);
        }

        /// <summary>
        /// Uses its own prefixed message for Unknown, unlike the neighboring methods.
        /// </summary>
        public SecureNowProperties GetSecureNowProperties(FeatureType feature)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("GetSecureNowProperties - Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).GetSecureNowProperties();
        }

        /// <summary>
        /// Cancellation is keyed by channelid, which is passed to the feature unchanged.
        /// </summary>
        public bool CancelScanNow(FeatureType feature, string channelid)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException("Feature cannot be Unknown");
            }

            return this.GetFeature(FeatureToType(feature)).CancelScanNow(channelid);
        }
    }
}
