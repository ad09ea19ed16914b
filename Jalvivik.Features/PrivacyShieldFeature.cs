/*
 * Presents the privacy shield as a feature whose installation and on/off switch both depend on the
 * antivirus component rather than on code of its own. Installation is judged from the hosting
 * service named in _primaryHostingService plus a module file in the antivirus folder. The on/off
 * state is written by fetching the antivirus scanner policy, changing its privacy flag and sending
 * the whole policy back. Nearly every other override either returns a fixed value (true, false,
 * null, empty or MinValue) or throws NotSupportedException, so callers must treat those as no-ops
 * or be ready for the exception.
 */
using System;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protection;
using static Jalvivik.ObjectModule.Protocol;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.DAL;

namespace Jalvivik.Features
{
    public class PrivacyShieldFeature : BaseFeature
    {
        /// <summary>
        /// Sets the type, product and entitlement fields that IsSecured and the error log in
        /// SetProtectionStatus read; OnStart assigns the same values again.
        /// </summary>
        public PrivacyShieldFeature() : base()
        {
            _featureType = FeatureType.PrivacyShield;
            _productType = ProductType.SuiteProduct;
            _entitlementComp = EntitlementComp.Unknown;
        }

        public override string GetDescription()
        {
            // Joins the brand constant and a fixed suffix with a hyphen, so the description
            // contains no spaces.
            return $"{GlobalVar.BRAND_NAME_NO_SPACES}-PrivacyShield";
        }

        public override FeatureStatistics GetStatistics(string type, string data)
        {
            // Statistics, telemetry, tips, warnings and alerts all return null rather than empty
            // objects or lists, so any caller that reads or iterates them needs a null check.
            return null;
        }

        public override object GetTelemetryStatistics(string type, string data)
        {
            return null;
        }

        public override List<ReportLineNotificationCenter> GetTips()
        {
            return null;
        }

        public override List<ReportLineNotificationCenter> GetWarnings()
        {
            return null;
        }

        public override List<String> IsAlerted()
        {
            return null;
        }

        public override bool IsEntitled(string data, out string reason)
        {
            // Passes both arguments straight to _isEntitled, so the result and reason are whatever
            // that helper produces.
            return _isEntitled(data, out reason);
        }

        public override bool IsInstalled()
        {
            // If the hosting service is absent, the file is never checked and the result is false.
            if (!ServiceHelper.IsInstalled(_primaryHostingService))
            {
                return false;
            }

            // check for CDLP module being present
            // Note: does not have to be running
            string avFolder = Directories.GetAntiVirusFolder();
            // Both conditions must hold for true: the service is installed and this file exists
            // inside the antivirus folder.
            string antimalwareDLLPath = Path.Combine(avFolder, "AMSDK.dll");

            return File.Exists(antimalwareDLLPath);
        }

        public override FeatureStatus IsSecured()
        {
            // Builds a new status on every call and marks the feature secured whether or not the
            // privacy flag is on.
            return new FeatureStatus
            {
                FeatureType = _featureType,
                IsSecured = true
            };
        }

        public override bool IsUpToDate()
        {
            return true;
        }

        public override bool OnEarlyResume()
        {
            return true;
        }

        public override bool OnEntitlementStatusChange()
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

        public override void OnSessionChange(SessionChangeDescription changeDescription)
        {
        }

        public override bool OnSettingsChange()
        {
            return true;
        }

        public override bool OnStart(object privateData = null)
        {
            // Re-applies the constructor's values, so these fields are reset at start even if they
            // changed after construction; privateData is ignored.
            _featureType = FeatureType.PrivacyShield;
            _productType = ProductType.SuiteProduct;
            _entitlementComp = EntitlementComp.Unknown;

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

        /// <summary>
        /// Set PrivacyShield's ProtectionStatus. That is done by setting
        /// the privacy setting of CDLP's scanner policy via the AntiVirusFeature.
        /// </summary>
        public bool SetProtectionStatus(AntiVirusFeature avFeature, string status)
        {
            // Every exception raised below, including the two argument checks, is caught at the
            // end, logged with the feature type and turned into false, so callers only ever
            // receive a boolean.
            try
            {
                if (string.IsNullOrEmpty(status))
                {
                    throw new ArgumentNullException("status is null or empty");
                }

                if (avFeature == null)
                {
                    throw new ArgumentNullException("avFeature is null");
                }

                // Only the three protection constants are accepted; any other text is logged and
                // rejected before the policy is read.
                if (status != Protection.On && 
                    status != Protection.Off && 
                    status != Protection.Snooze)
                {
                    Logger.Instance.Error($"Invalid status : {status}");
                    return false;
                }

                // Snooze and Off both map to disabled; only On sets the privacy flag to true.
                bool enabled = (status == Protection.On);

                // Requests only the scanner policy subtype; a null or empty answer leads to the
                // exception below and therefore to false.
                List<string> policies = avFeature.GetPolicies(new List<string> { Protocol.AVScanner.SubTypeScannerPolicy});

                if ((policies == null) || (policies.Count == 0))
                {
                    throw new Exception("Cannot determine protection status, will return {Protection.Off}");
                }

                var cdlp = new AVScannerPolicyPacketCDLP();
                // The current policy is loaded first so that all its other settings are kept; only
                // privacy.Enabled changes before it is serialized. Example: status Snooze gives
                // enabled false, so the policy is sent back with privacy disabled.
                cdlp.GetPacket(policies[0]);
                cdlp.privacy.Enabled = enabled;             

                // The antivirus feature's SetPolicies result becomes this method's result, so
                // false can mean either rejected input here or a failed write there.
                return avFeature.SetPolicies(new List<string> { cdlp.ToJson() });
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"{_featureType}_SetProtectionStatus Error - {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// The privacy setting lives in the antivirus scanner policy: it is switched through
        /// SetProtectionStatus(AntiVirusFeature, status), not through this feature alone. The shield
        /// has no engine, scan, update, report or quarantine of its own.
        /// </summary>
        public override string GetProtectionStatus()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This overload has no antivirus feature to act through, so it throws on every call;
        /// callers must use the two-argument overload above.
        /// </summary>
        public override bool SetProtectionStatus(string status)
        {
            throw new NotSupportedException();
        }

        public override string GetSecuredProtectionStatus()
        {
            // Returns Off as a constant, whatever the scanner policy currently holds.
            return Protection.Off;
        }

        public override string GetProperties(bool refresh)
        {
            return string.Empty;
        }

        public override DateTime GetLastSecureTime()
        {
            // MinValue here and in GetLastUpdateTime means no secure or update time is kept for
            // this feature.
            return DateTime.MinValue;
        }

        public override DateTime GetLastUpdateTime()
        {
            return DateTime.MinValue;
        }

        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            // Returns a fresh empty list, never null, while SetPolicies below rejects every input
            // by returning false.
            return new List<string>();
        }

        public override bool SetPolicies(List<string> policies)
        {
            return false;
        }

        /// <summary>
        /// IsSecured always reports secured, so there is nothing to fix.
        /// </summary>
        public override bool SecureNow()
        {
            return true;
        }

        public override bool Snooze(int millsecondsTimeout)
        {
            // Snoozing through this method is refused; a Snooze status passed to
            // SetProtectionStatus(AntiVirusFeature, status) disables privacy instead.
            return false;
        }

        public override bool Install(string channelid, out string errorMsg)
        {
            errorMsg = string.Empty;
            throw new NotSupportedException();
        }

        public override bool UnInstall()
        {
            // From here on, uninstall, configure, remediation, scan, update, history, report and
            // quarantine calls all throw NotSupportedException, as Install does above, so callers
            // must catch it.
            throw new NotSupportedException();
        }

        public override bool Configure(string data)
        {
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

        public override bool UpdateNow(string channelid, bool manualUpdate)
        {
            throw new NotSupportedException();
        }

        public override bool CancelUpdateNow(string channelid)
        {
            throw new NotSupportedException();
        }

        public override List<string> GetHistoryRecords(string data)
        {
            throw new NotSupportedException();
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

        /// <summary>
        /// Service name checked by IsInstalled. It is static and not readonly, so one value is
        /// shared by all instances, and this class or a derived class can reassign it.
        /// </summary>
        protected static string _primaryHostingService = "AMRT";
    }
}
