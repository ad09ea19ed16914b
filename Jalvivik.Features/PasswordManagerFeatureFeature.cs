/*
 * Plugs a password-manager feature into the BaseFeature host. OnStart records the feature type,
 * product type and entitlement component in inherited fields. IsSecured builds its status from
 * that stored feature type, and IsEntitled hands off to the base entitlement check. GetStatistics
 * is the one member that assembles data, and it does so only for device requests. The remaining
 * lifecycle hooks report success without doing work, and the alert, warning and tip queries return
 * null rather than empty lists.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Jalvivik.Common;
using Jalvivik.DAL;

using Jalvivik.ObjectModule.Features;
using Jalvivik.Gateway;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Entitlement;

namespace Jalvivik.Features
{
    /// <summary>
    /// Holds no fields of its own; all state lives in the inherited _featureType, _productType and
    /// _entitlementComp set during OnStart.
    /// </summary>
    public class PasswordManagerFeatureFeature : BaseFeature
    {
        #region Overrides of BaseFeature

        public override bool CancelScanNow(string channelid)
        {
            throw new NotImplementedException();
        }

        public override bool CancelUpdateNow(string channelid)
        {
            throw new NotImplementedException();
        }

        public override bool Configure(string data)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteInSecuredItems(List<string> ids, string data)
        {
            throw new NotImplementedException();
        }

        public override bool ExecuteRemediationCommand(string channelid, RemediationCommand command)
        {
            throw new NotImplementedException();
        }

        public override string GetDescription()
        {
            throw new NotImplementedException();
        }

        public override List<string> GetFullReport(string data)
        {
            throw new NotImplementedException();
        }

        public override List<string> GetHistoryRecords(string data)
        {
            throw new NotImplementedException();
        }

        public override List<string> GetInSecuredItems(string data)
        {
            throw new NotImplementedException();
        }

        public override DateTime GetLastSecureTime()
        {
            throw new NotImplementedException();
        }

        public override DateTime GetLastUpdateTime()
        {
            throw new NotImplementedException();
        }

        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            throw new NotImplementedException();
        }

        public override string GetProperties(bool refresh)
        {
            throw new NotImplementedException();
        }

        public override string GetProtectionStatus()
        {
            throw new NotImplementedException();
        }

        public override List<string> GetQuickReport(string data)
        {
            throw new NotImplementedException();
        }

        public override List<string> GetScanDetectionReport(string detectionID, string caller)
        {
            throw new NotImplementedException();
        }

        public override List<string> GetScanReport(string channelid)
        {
            throw new NotImplementedException();
        }

        public override string GetSecuredProtectionStatus()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds a statistics snapshot for the host. Only a type equal to GlobalVar.Device fills
        /// anything in; any other type gets a FeatureStatistics with its default values.
        /// </summary>
        public override FeatureStatistics GetStatistics(string type, string data)
        {
            FeatureStatistics fsstatistics = new FeatureStatistics();
            try
            {
                // The comparison is exact string equality, so a differently cased device type
                // falls through to the unfilled result.
                if (type == GlobalVar.Device)
                {
                    fsstatistics.Type = FeatureType.PasswordManagerFeature;
                    // Both timestamps are pinned to DateTime.MinValue because this feature has no
                    // update or secure history to report.
                    fsstatistics.LastUpdateTime = DateTime.MinValue;
                    fsstatistics.LastSecureTime = DateTime.MinValue;
                    // Status comes from IsSecured, so it reflects whatever _featureType OnStart
                    // stored; if OnStart has not run, it reflects the base default.
                    fsstatistics.Status = IsSecured();
                    fsstatistics.OverviewData = new List<string>();

                    // A disabled feature replaces Status with a BASE-typed status built with true,
                    // and returns before ROI is assigned, so ROI keeps its default in that case.
                    if (IsDisabled())
                    {
                        fsstatistics.Status = new FeatureStatus(true, FeatureType.BASE);
                        return fsstatistics;
                    }

                    // ROI is the serialized form of an empty string rather than a real
                    // return-on-investment payload.
                    fsstatistics.ROI = NewtonsoftHelper.SerializesObject("");
                }// end type is devices
            }
            catch (Exception exp)
            {
                // Any exception is logged only by message; the partly filled snapshot is still
                // returned below, so callers never see the failure.
                Logger.Instance.Error($"Error - {exp.Message}");
            }

            return fsstatistics;
        }

        public override object GetTelemetryStatistics(string type, string data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns null, not an empty list, so callers must null-check before iterating.
        /// </summary>
        public override List<string> IsAlerted()
        {
            return null;
        }
        /// <summary>
        /// Returns null, not an empty list, so callers must null-check before iterating.
        /// </summary>
        public override List<ReportLineNotificationCenter> GetWarnings()
        {
            return null;
        }
        /// <summary>
        /// Returns null, not an empty list, so callers must null-check before iterating.
        /// </summary>
        public override List<ReportLineNotificationCenter> GetTips()
        {
            return null;
        }
        /// <summary>
        /// Passes the data straight to the base entitlement check; reason comes back exactly as
        /// that check sets it.
        /// </summary>
        public override bool IsEntitled(string data, out string reason)
        {
            return _isEntitled(data, out reason);
        }

        /// <summary>
        /// Always reports installed, so the host treats this feature as present without checking
        /// anything on disk.
        /// </summary>
        public override bool IsInstalled()
        {
            return true;
        }

        /// <summary>
        /// Wraps the stored feature type in a new FeatureStatus on every call; no status is cached
        /// between calls.
        /// </summary>
        public override FeatureStatus IsSecured()
        {
            return new FeatureStatus(_featureType);
        }

        public override bool IsUpToDate()
        {
            throw new NotImplementedException();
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

        /// <summary>
        /// Scheduler callbacks are accepted and ignored.
        /// </summary>
        public override void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        public override bool OnSettingsChange()
        {
            return true;
        }

        /// <summary>
        /// privateData is ignored. These three assignments must happen before IsSecured or
        /// GetStatistics is used, because both read the inherited fields set here.
        /// </summary>
        public override bool OnStart(object privateData = null)
        {
            _featureType = FeatureType.PasswordManagerFeature;
            _productType = ProductType.SuiteProduct;
            _entitlementComp = EntitlementComp.PWDMGR;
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

        public override bool RestoreInSecuredItems(List<string> ids, string data)
        {
            throw new NotImplementedException();
        }

        public override bool ResumeScanNow(string channelid)
        {
            throw new NotImplementedException();
        }

        public override bool ScanNow(string channelid, string data)
        {
            throw new NotImplementedException();
        }

        public override ReportLineEx ScanNowSync(string channelid, string data)
        {
            throw new NotImplementedException();
        }

        public override bool SecureNow()
        {
            throw new NotImplementedException();
        }

        public override bool SetPolicies(List<string> policies)
        {
            throw new NotImplementedException();
        }

        public override bool SetProtectionStatus(string status)
        {
            throw new NotImplementedException();
        }

        public override bool SetScanActions(string channelid, string data)
        {
            throw new NotImplementedException();
        }

        public override bool Snooze(int millsecondsTimeout)
        {
            throw new NotImplementedException();
        }

        public override bool SuspendScanNow(string channelid)
        {
            throw new NotImplementedException();
        }

        public override bool Install(string channelid, out string errorMsg)
        {
            throw new NotImplementedException();
        }

        public override bool UnInstall()
        {
            throw new NotImplementedException();
        }

        public override bool UpdateNow(string channelid, bool manualUpdate)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Session changes such as logon or lock are ignored.
        /// </summary>
        public override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            
        }

        #endregion
    }
}
