/*
 * Serves as the feature object for the backup stand-alone product, a feature with no scanning
 * engine. Its scan, report, quarantine and install members throw NotSupportedException, and most
 * status members return fixed values. Its real work is exchanging policy packets as JSON.
 * GetPolicies builds the support page, account page, proxy and console settings packets, and
 * SetPolicies stores proxy and console settings and passes proxy changes to the backup client
 * picked by _backupSDKType. OnStart sets the product type, feature type and entitlement component
 * that the policy, entitlement and update methods read, so it must run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading.Tasks;

using System.Threading;


using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.SupportPageCDLP;
using Jalvivik.BackupRestore;
using System.ServiceProcess;
using Jalvivik.ObjectModule.Net;
using System.IO;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway.Events;

using Jalvivik.Common;
using static Jalvivik.ObjectModule.Protocol;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using Jalvivik.ObjectModule.Packets.Policies;
using Jalvivik.ObjectModule.SMB.Policies;
using Jalvivik.ObjectModule.Dashboards;

namespace Jalvivik.Features
{
    public class ProductBackupSAFeature : BaseFeature
    {
        public override List<string> GetHistoryRecords(string data)
        {
            // Only the exact request "for_telemetry_data" yields records. Any other value,
            // including null or empty, returns null.
            if (!string.IsNullOrEmpty(data) && data == "for_telemetry_data")
            {
                // Passes the product type set in OnStart and the request string on to the base
                // helper.
                return _getProductUpdateHistoryRecords(_productType, data);
            }

            return null;
        }

        public override DateTime GetLastSecureTime()
        {
            // Returns a fixed minimum value because the feature keeps no secure or update
            // timestamps of its own.
            return DateTime.MinValue;
        }

        public override DateTime GetLastUpdateTime()
        {
            return DateTime.MinValue;
        }

        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            List<string> policies = new List<string>();

            // Locking the instance makes GetPolicies and SetPolicies on the same object take
            // turns, so a settings read doesn't interleave with a settings write from the same
            // feature.
            lock (this)
            {
                // One try covers all four blocks. A failure in any block is logged and skips the
                // blocks after it, but packets already added are still returned, so the result can
                // be partial.
                try
                {
                    // A null request list means every packet. Otherwise only the named subtypes
                    // are built: a list holding only the proxy subtype gives at most one packet,
                    // and none if no proxy file exists.
                    if (requestedPolicies == null ||
                        requestedPolicies.Contains(Protocol.ControlCenter.SubTypeSupportPagePolicy))
                    {
                        // Each block fetches the product itself, so a request for only one page
                        // still has what it needs.
                        Product product = EntitlementMgr.GetProduct(_productType, false, true);

                        SupportPageCDLPPacket p = new SupportPageCDLPPacket(ProductSupportHelper.BuildTheSupportPage(_productType, product, false));
                        policies.Add(p.ToJson());
                    }

                    if (requestedPolicies == null ||
                        requestedPolicies.Contains(Protocol.ControlCenter.SubTypeAccountPagePolicy))
                    {
                        List<Jalvivik.ObjectModule.ReportLine> licenseInfo = EntitlementMgr.GetLicenseInfoReport(_productType);
                        Product product = EntitlementMgr.GetProduct(_productType, false, true);
                        AccountPageCDLPPacket ap = new AccountPageCDLPPacket(ProductSupportHelper.BuildTheAccountPage(_productType, product, licenseInfo));
                        policies.Add(ap.ToJson());
                    }

                    if (requestedPolicies == null ||
                        requestedPolicies.Contains(Protocol.ControlCenter.SubTypeProxySetting))
                    {
                        // No default proxy packet is made; without the file, the proxy subtype
                        // adds nothing.
                        if (File.Exists(ProxyHelper.ProxyFilePath()))
                        {
                            WSAProxySettingsPacket pPacket = new WSAProxySettingsPacket();
                            pPacket.Proxy = ProxyHelper.Load();
                            policies.Add(pPacket.ToJson());
                        }
                    }

                    if (requestedPolicies == null ||
                        requestedPolicies.Contains(Protocol.ControlCenter.SubTypMCSettings))
                    {
                        // Set only when the packet differs from what is on disk, so the file is
                        // rewritten just when it was missing or had to be filled with
                        // placeholders.
                        bool needToWrite = false;

                        MCSettingsPacket p = new MCSettingsPacket();

                        if (File.Exists(MCSettingsPacket.MCSettingsFilePath(_productType)))
                        {
                            // Reads under the shared policies lock, the same one the write below
                            // and SetPolicies use. The instance lock alone does not guard the file
                            // against other code holding that shared lock.
                            lock (CommonHelper._globalPoliciesLocker)
                                p = NewtonsoftHelper.DeserializeObject<MCSettingsPacket>(File.ReadAllText(MCSettingsPacket.MCSettingsFilePath(_productType)), true, false);
                        }
                        else
                        {
                            // Defaults used when no settings file exists: two dashboard slots,
                            // with support taken from local config.
                            p.NumberOfUserDashboards = 2;
                            p.SupportUserDashboards = Jalvivik.ObjectModule.LocalConfig.SupportUserDashbaord;
                            needToWrite = true;
                        }

                        // Both a new packet and a loaded file with no items get placeholders. For
                        // example, NumberOfUserDashboards = 2 gives two items with Action = -1 and
                        // FeatureType.UnknownFeature.
                        if (p.DashboardItems == null ||
                                p.DashboardItems.Count == 0)
                        {
                            needToWrite = true;
                            // Support is reset from local config even when the file was loaded,
                            // whenever the item list was empty.
                            p.SupportUserDashboards = Jalvivik.ObjectModule.LocalConfig.SupportUserDashbaord;
                            var tmp = new List<Jalvivik.ObjectModule.Dashboards.DashboardItem>();
                            // Add Fake Dashboard.
                            for (var i = 0; i < p.NumberOfUserDashboards; i++)
                            {
                                // Each placeholder carries localized prompt and description text
                                // and an Action of -1, and it names no feature.
                                tmp.Add(new Jalvivik.ObjectModule.Dashboards.DashboardItem
                                {
                                    Action = -1,
                                    FeatureType = FeatureType.UnknownFeature,
                                    Name = ResourceMgr.Instance.GetValue("JID_UserDashboardSelectYourAction"),
                                    Description = ResourceMgr.Instance.GetValue("JID_UserDashboardDesc"),
                                });
                            }

                            p.DashboardItems = tmp;
                        }

                        // Writing the placeholders back means later calls read the same items
                        // instead of building them again.
                        if (needToWrite)
                        {
                            lock (CommonHelper._globalPoliciesLocker)
                                File.WriteAllText(
                                    MCSettingsPacket.MCSettingsFilePath(_productType),
                                    NewtonsoftHelper.SerializesObject(p));
                        }

                        // The packet is returned whether or not it was written.
                        policies.Add(p.ToJson());
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("ProductBackupSAFeature - Error loading - " + ex.Message);
                }
            }

            return policies;
        }

        public override string GetProperties(bool refresh)
        {
            try
            {
                // The properties are passed by MCE and NC. Otherwise, they may not work.
                // For example, Status Bar will be in a wrong position due to there is no PrerequisitesReady and InitialQuickScanDone. 
                PropertiesPacket p = new PropertiesPacket();
                p.PrerequisitesReady = true;
                p.InitialQuickScanDone = true;

                return p.ToJson();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            // An empty string comes back only if building or serializing the packet throws.
            return string.Empty;
        }

        public override string GetSecuredProtectionStatus()
        {
            // Always reports protection off because this feature protects nothing itself.
            return Protection.Off;
        }

        public override FeatureStatistics GetStatistics(string type, string data)
        {
            return null;
        }

        public override object GetTelemetryStatistics(string type, string data)
        {
            return null;
        }

        /// <summary>
        /// Check whether the feature is entitled or not.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        public override bool IsEntitled(string data, out string reason)
        {
            reason = string.Empty;

            // Entitlement is never denied here, and the reason is always empty.
            return true;
        }
        
        public override FeatureStatus IsSecured()
        {
            // Built from the feature type alone, with nothing reported as unsecured.
            return new FeatureStatus(_featureType);
        }

        /// <summary>
        /// Called when the entitlement status is changed, such as modifying license code or license state has been changed.
        /// </summary>
        /// <returns></returns>
        public override bool OnEntitlementStatusChange()
        {
            try
            {
                // Only SMB product types run the check; any other type returns true without doing
                // anything.
                if (LocalConfig.Instance.IsSMBProduct(_productType))
                {
                    bool retVal, allowUse, allowUidMapping, forceRefresh;
                    // These presets never reach the condition, because out arguments must be
                    // assigned by the called method before it returns.
                    retVal = allowUse = allowUidMapping = forceRefresh = true;
                    // Of the four values, only allowUse is read afterwards.
                    EventsMgr.GetPolicyProperties(out allowUse, out allowUidMapping, out retVal, out forceRefresh, _productType);

                    // Keeps the Product Support Information up to date when the user enters a valid license code.
                    if (allowUse && ! EntitlementMgr.IsExpired(_productType, _entitlementComp))
                        EventsMgr.OnEntitlementInfoChange(_productType);
                }

                // Returns true whenever nothing threw, whether or not an event was raised.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ProductBackupSAFeature OnEntitlementStatusChange Error - " + ex.Message);
            }

            // False is returned only after an exception has been logged.
            return false;
        }

        public override bool OnSettingsChange()
        {
            return true;
        }

        public override bool OnEarlyResume()
        {
            return true;
        }

        public override bool OnResume()
        {
            return true;
        }

        public override void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        public override bool OnStart(object privateData = null)
        {
            // SMB 
            _productType = ProductType.BackupStandAloneProduct;
            // These three fields are what the policy, entitlement and update members rely on.
            _featureType = FeatureType.ProductBackupFeature;
            _entitlementComp = ObjectModule.Entitlement.EntitlementComp.CO;

            // Runs after _productType is set, since it generates defaults for that type.
            SupportPagePolicy.GenerateDefault(_productType);

            return true;
        }

        public override bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            return true;
        }

        public override bool OnSuspend()
        {
            return true;
        }

        public override bool UnInstall()
        {
            // Both deactivations run even when the first fails, because each result is stored
            // before they are combined. The method returns true only if both succeed.
            bool ret = EntitlementMgr.Deactivate(_productType);
            bool rv = EventsMgr.Deactivate(_productType);
            return ret && rv;
        }

        public override bool UpdateNow(string channelid, bool manualUpdate)
        {
            // manualUpdate is not passed on, so manual and scheduled requests take the same path.
            return _updateNow(channelid);
        }

        public override List<string> IsAlerted()
        {
            return null;
        }

        public override List<Jalvivik.ObjectModule.ReportLineNotificationCenter> GetWarnings()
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

        /// <summary>
        /// Stores the product-wide settings the console sends: the proxy (kept encrypted, then
        /// handed to the backup client) and the console settings file. Other subtypes are ignored.
        /// </summary>
        public override bool SetPolicies(List<string> policies)
        {
            // A null list is logged and rejected, but an empty list returns true with nothing
            // stored.
            if (policies == null)
            {
                Logger.Instance.Error("Null policies.");
                return false;
            }

            // Starts true. Only a failed proxy save or an exception turns it false, and console
            // settings writes change it only by throwing.
            bool ret = true;

            lock (this)
            {
                try
                {
                    // Policies are handled in list order, and one matching neither subtype is
                    // skipped. An exception ends the loop, so earlier policies stay applied.
                    foreach (var policy in policies)
                    {
                        if (GenericPacket.IsSubType(policy, Protocol.ControlCenter.SubTypeProxySetting))
                        {
                            WSAProxySettingsPacket pPacket = new WSAProxySettingsPacket(policy);
                            // A failed save makes the result false but does not stop the loop, and
                            // the change notice and client update below still run.
                            ret &= ProxyHelper.Save(pPacket.GetStored("proxySettings"));
                            ProxyHelper.OnSettingsChange();
                            _setProxySettings();
                        }
                        else if (GenericPacket.IsSubType(policy, Protocol.ControlCenter.SubTypMCSettings))
                        {
                            // Stored exactly as received. If the item list is empty, GetPolicies
                            // fills in placeholders the next time it reads.
                            MCSettingsPacket p = new MCSettingsPacket(policy);
                            lock (CommonHelper._globalPoliciesLocker)
                                File.WriteAllText(
                                    MCSettingsPacket.MCSettingsFilePath(_productType),
                                    NewtonsoftHelper.SerializesObject(p));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(string.Format("{0} SetPolicies Error - {1}", _featureType, ex.Message));
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// The product feature has no engine of its own, so it is always installed and up to date;
        /// scans, reports and quarantine belong to the protection features.
        /// </summary>
        public override bool IsInstalled()
        {
            return true;
        }

        public override bool IsUpToDate()
        {
            return true;
        }

        public override string GetDescription()
        {
            // Joins the brand constant and the enum name, giving the brand text followed by
            // ProductBackupFeature.
            return GlobalVar.BRAND_NAME_NO_SPACES + _featureType.ToString();
        }

        public override string GetProtectionStatus()
        {
            return Protection.Off;
        }

        public override bool SetProtectionStatus(string status)
        {
            // Protection can't be switched, so any requested status is refused.
            return false;
        }

        public override bool Snooze(int millsecondsTimeout)
        {
            return false;
        }

        /// <summary>
        /// Nothing to repair: IsSecured never reports an item for the product feature.
        /// </summary>
        public override bool SecureNow()
        {
            return true;
        }

        public override bool Configure(string data)
        {
            return false;
        }

        public override bool Install(string channelid, out string errorMsg)
        {
            errorMsg = string.Empty;
            throw new NotSupportedException();
        }

        public override bool ExecuteRemediationCommand(string channelid, RemediationCommand command)
        {
            throw new NotSupportedException();
        }

        public override bool ScanNow(string channelid, string data)
        {
            throw new NotSupportedException();
        }

        public override ReportLineEx ScanNowSync(string channelid, string data)
        {
            throw new NotSupportedException();
        }

        public override bool SetScanActions(string channelid, string data)
        {
            throw new NotSupportedException();
        }

        public override bool CancelScanNow(string channelid)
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
        /// Cancels the product update that UpdateNow started.
        /// </summary>
        public override bool CancelUpdateNow(string channelid)
        {
            // Cancels through the base helper, using the product and feature types set in OnStart.
            return BaseFeatureCancelDownload(_productType, _featureType);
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
            throw new NotSupportedException();
        }

        public override List<string> GetFullReport(string data)
        {
            throw new NotSupportedException();
        }

        public override List<string> GetInSecuredItems(string data)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteInSecuredItems(List<string> ids, string data)
        {
            throw new NotSupportedException();
        }

        public override bool RestoreInSecuredItems(List<string> ids, string data)
        {
            throw new NotSupportedException();
        }

        private void _setProxySettings()
        {
            // Exactly one backup SDK client applies its proxy settings. The MileroCloud type
            // only logs a trace, and any other type does nothing.
            if (_backupSDKType == ObjectModule.Backup.BackupSDKType.InfraScale)
            {
                // A new client instance is created for each call, and the return skips the later
                // checks.
                new InfraScaleBackupClient().SetProxySettings();
                return;
            }

            if (_backupSDKType == ObjectModule.Backup.BackupSDKType.Milero)
            {
                new MileroBackupClient().SetProxySettings();
                return;
            }

            // StandAloneMilero gets only a trace line. Any value other than these three falls
            // through with nothing done.
            if (_backupSDKType == ObjectModule.Backup.BackupSDKType.StandAloneMilero)
            {
                Logger.Instance.Trace(string.Format("{0} SetPolicies(proxy) - Do nothing with _backupSDKType = {1}", _featureType, _backupSDKType));
            }
        }
    }
}
