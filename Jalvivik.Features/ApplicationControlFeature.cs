/*
 * Exposes application control to the feature host, keeping its protection status, default actions
 * and quick reports in AppControlDAL and passing suspend, resume and settings changes on by
 * signalling named global events. SetProtectionStatus and SetPolicies both finish by notifying
 * secure-status listeners and signalling the settings-change event. IsInstalled checks the hosting
 * service and ProgramAccess.dll in the antivirus folder. IsUpToDate, IsSecured and SecureNow all
 * depend on that check. Policies travel as GenericPacket JSON, one packet per sub type:
 * _getSettings builds them for GetPolicies and SetPolicies parses them back. Many of the remaining
 * overrides throw NotSupportedException or return null, empty or fixed values.
 */
using Jalvivik.Common;
using Jalvivik.Gateway;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Features;
using static Jalvivik.ObjectModule.Protocol;
using RemediationCommand = Jalvivik.ObjectModule.Net.RemediationCommand;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.DAL;
namespace Jalvivik.Features
{
    public class ApplicationControlFeature : BaseFeature
    {
        /// <summary>
        /// Service name that IsInstalled requires to be registered, IsSecured checks is running and
        /// SecureNow starts.
        /// </summary>
        private const string _hostingService = "AMRT";

        /// <summary>
        /// Collects a set of system directories as dictionary keys with empty values; ScanNow
        /// returns this result, which is true whenever none of the folder lookups throws.
        /// </summary>
        private bool _quickScan(string channelid, string data)
        {
            Dictionary<string, string> directories = new Dictionary<string, string>();
            // Dictionary.Add throws on a duplicate key, so the x86 system folder, which can equal
            // the system directory, is set by index instead.
            directories.Add(Environment.SystemDirectory, "");
            directories[Environment.GetFolderPath(Environment.SpecialFolder.SystemX86)] = "";
            directories.Add(RuntimeEnvironment.GetRuntimeDirectory(), "");
            directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SystemApps"), "");
            return true;
        }

        /// <summary>
        /// Builds one policy packet for the given sub type and returns its JSON. An unknown sub
        /// type gives the JSON of a packet that was never Set. Any exception is logged and becomes
        /// an empty string, which GetPolicies still adds to its list.
        /// </summary>
        private string _getSettings(string subType)
        {
            try
            {
                GenericPacket packet = new GenericPacket();
                if (subType == AVScanner.SubTypeAppContrlGlobalSett)
                {
                    // The subtype set here is the field SetPolicies switches on when the packet
                    // comes back.
                    packet.Set(AVScanner.ODType, AVScanner.SubTypeAppContrlGlobalSett, AVScanner.AppControlPoliciesChannelID);
                    // The global packet carries three named values; SetPolicies reads back only
                    // the status and the default action, not the PUA action.
                    packet.AddValue("ProgramAccessStatus", AppControlDAL.GetProtectionStatus());
                    packet.AddValue("ProgramAccessDefaultAction", AppControlDAL.GetDefaultAction());
                    packet.AddValue("ProgramAccessPUADefaultAction", AppControlDAL.GetDefaultPUAAction());

                }
                else if (subType == AVScanner.SubTypeAppContrlAllowedList)
                {
                    packet.Set(AVScanner.ODType, AVScanner.SubTypeAppContrlAllowedList, AVScanner.AppControlPoliciesChannelID);
                    List<KeyValuePair<string, string>> allowedListRules = null;
                    packet.AddListValues(allowedListRules);
                }
                else if (subType == AVScanner.SubTypeAppContrlDeniedList)
                {
                    packet.Set(AVScanner.ODType, AVScanner.SubTypeAppContrlDeniedList, AVScanner.AppControlPoliciesChannelID);
                    List<KeyValuePair<string, string>> deniedListRules = null;
                    packet.AddListValues(deniedListRules);
                }
                return packet.ToJson();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - ", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets only the type fields used elsewhere: the feature type given to FeatureStatus in
        /// IsSecured, and the product and entitlement component. No thread is started, and the
        /// result is always true.
        /// </summary>
        public override bool OnStart(object privateData = null)
        {
            _productType = ProductType.SuiteProduct;
            _featureType = FeatureType.ApplicationControlFeature;
            _entitlementComp = EntitlementComp.Unknown;
            return true;
        }

        /// <summary>
        /// StopSnooze is called with 5, and the snooze thread is added to the caller's thread list.
        /// </summary>
        public override bool OnStop(List<System.Threading.Thread> threads, List<Task> tasks)
        {
            StopSnooze(5);
            threads.Add(_snoozeThread);
            return true;
        }

        public override bool OnEarlyResume()
        {
            return true;
        }

        /// <summary>
        /// Resume is not handled in this process: the result is whether signalling the named event
        /// succeeded.
        /// </summary>
        public override bool OnResume()
        {
            return Jalvivik.Common.Events.SignalNamedEvent("Global\\PGA_REQ_RESUME");
        }

        /// <summary>
        /// Suspend works the same way as OnResume, with a different event name.
        /// </summary>
        public override bool OnSuspend()
        {
            return Jalvivik.Common.Events.SignalNamedEvent("Global\\PGA_REQ_SUSPEND");
        }

        public override void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        /// <summary>
        /// Installed requires both the registered hosting service and ProgramAccess.dll in the
        /// antivirus folder; if either is missing, the result is false.
        /// </summary>
        public override bool IsInstalled()
        {
            if (!ServiceHelper.IsInstalled(_hostingService))
                return false;

            if (!File.Exists(Path.Combine(Directories.GetAntiVirusFolder(), "ProgramAccess.dll")))
                return false;

            return true;
        }

        /// <summary>
        /// No entitlement check is made: reason is cleared and true is returned for any data.
        /// </summary>
        public override bool IsEntitled(string data, out string reason)
        {
            reason = string.Empty;
            
            return true;
        }

        public override bool OnEntitlementStatusChange()
        {
            return true;
        }

        /// <summary>
        /// Signals the same named event as SetProtectionStatus; SetPolicies calls this once after
        /// all packets are applied.
        /// </summary>
        public override bool OnSettingsChange()
        {
            return Jalvivik.Common.Events.SignalNamedEvent("Global\\PROGRAM_ACCESS_ONCHNAGE_EVENT");
        }

        public override string GetDescription()
        {
            return GlobalVar.BRAND_NAME_NO_SPACES + "-ApplicationControlFeature";
        }

        public override bool UnInstall()
        {
            throw new NotSupportedException();
        }

        public override bool Configure(string data)
        {
            throw new NotSupportedException();
        }

        public override string GetProperties(bool refresh)
        {
            return string.Empty;
        }

        /// <summary>
        /// The value from the DAL is compared against Protection.On by IsSecured and SecureNow.
        /// </summary>
        public override string GetProtectionStatus()
        {
            return AppControlDAL.GetProtectionStatus();
        }

        /// <summary>
        /// Reports Protection.Off whatever the DAL holds.
        /// </summary>
        public override string GetSecuredProtectionStatus()
        {
            return Protection.Off;
        }

        /// <summary>
        /// Exceptions from StartSnooze are logged and become false, so the caller gets a result
        /// instead of an exception.
        /// </summary>
        public override bool Snooze(int millsecondsTimeout)
        {
            try
            {
                return StartSnooze(millsecondsTimeout);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - ", ex);
                return false;
            }
        }

        /// <summary>
        /// A null status returns false before the store is touched. After a successful DAL write,
        /// status listeners are notified first, then the named event is signalled and its result
        /// returned. A failed write returns false with no notification.
        /// </summary>
        public override bool SetProtectionStatus(string status)
        {
            if (status == null)
                return false;

            if (AppControlDAL.SetProtectionStatus(status))
            {
                _onSecureStatusChange(ToString(), false, false, false);
                return Jalvivik.Common.Events.SignalNamedEvent("Global\\PROGRAM_ACCESS_ONCHNAGE_EVENT");
            }

            return false;
        }

        /// <summary>
        /// Up to date means only installed; no version is compared.
        /// </summary>
        public override bool IsUpToDate()
        {
            if (!IsInstalled())
                return false;

            return true;
        }

        /// <summary>
        /// Collects remediation commands. A missing install gives only the reinstall command,
        /// because the status and service checks need an installed feature. Otherwise turn-on is
        /// added when the status is not On, and start-service when that remediation is supported
        /// and the service is stopped. For example, installed, Off and stopped with support enabled
        /// gives two commands. After an exception, the commands gathered so far are still logged
        /// and returned.
        /// </summary>
        public override FeatureStatus IsSecured()
        {
            FeatureStatus featureStatus = new FeatureStatus(_featureType);
            try
            {
                if (!IsInstalled()) //Installed
                {
                    featureStatus.Add(RemediationCommand.SecureNowAndReinstall);
                }
                else
                {
                    if (GetProtectionStatus() != Protection.On)
                    {
                        featureStatus.Add(RemediationCommand.EnableTurnOnOff);
                    }

                    if (_supportStartServiceRemediation)
                    {
                        if (!ServiceHelper.IsRunning(_hostingService))
                        {
                            featureStatus.Add(RemediationCommand.StartService);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - ", ex);
            }

            LogIT(GetType(), featureStatus);

            return featureStatus;
        }

        /// <summary>
        /// Starts the service if it is stopped, then turns protection on if it is not On. Once the
        /// feature is installed, it returns true; the results of the start and of
        /// SetProtectionStatus do not change the result.
        /// </summary>
        public override bool SecureNow()
        {
            if (!IsInstalled())
            {
                Logger.Instance.Warn("Cannot secure since feature is not installed.");
                return false;
            }

            if (!ServiceHelper.IsRunning(_hostingService))
            {
                // The 20 is passed straight to ServiceHelper.StartService.
                ServiceHelper.StartService(_hostingService, 20);
            }

            if (GetProtectionStatus() != Protection.On)
            {
                // Going through SetProtectionStatus, not the DAL directly, also notifies listeners
                // and signals the change event.
                SetProtectionStatus(Protection.On);
            }

            return true;
        }

        /// <summary>
        /// No secure time is tracked; DateTime.MinValue is returned.
        /// </summary>
        public override DateTime GetLastSecureTime()
        {
            return DateTime.MinValue;
        }

        public override DateTime GetLastUpdateTime()
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// A null request means all three sub types. Otherwise only the listed sub types are built,
        /// always in the order global, allowed, denied, whatever order the request uses. For
        /// example, [denied, global] returns [global JSON, denied JSON]. Unknown names in the
        /// request are ignored.
        /// </summary>
        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            List<string> policies = new List<string>();

            if (requestedPolicies == null || requestedPolicies.Contains(AVScanner.SubTypeAppContrlGlobalSett))
            {
                policies.Add(_getSettings(AVScanner.SubTypeAppContrlGlobalSett));
            }

            if (requestedPolicies == null || requestedPolicies.Contains(AVScanner.SubTypeAppContrlAllowedList))
            {
                policies.Add(_getSettings(AVScanner.SubTypeAppContrlAllowedList));
            }

            if (requestedPolicies == null || requestedPolicies.Contains(AVScanner.SubTypeAppContrlDeniedList))
            {
                policies.Add(_getSettings(AVScanner.SubTypeAppContrlDeniedList));
            }

            return policies;
        }

        /// <summary>
        /// A null list returns false with nothing applied. Each JSON policy is parsed into one
        /// reused packet and routed by subtype, and unknown subtypes are logged and skipped. The
        /// result is only the signal result from OnSettingsChange, so DAL write results inside the
        /// loop do not affect it. Listeners are notified and the event is signalled even when the
        /// list is empty.
        /// </summary>
        public override bool SetPolicies(List<string> policies)
        {
            if (policies == null)
            {
                Logger.Instance.Error("Null policies.");
                return false;
            }

            GenericPacket packet = new GenericPacket();
            foreach (string policy in policies)
            {

                packet.GetPacket(policy);

                if (packet.subtype == AVScanner.SubTypeAppContrlGlobalSett)
                {
                    // A missing value reaches the DAL as an empty string.
                    string antivirusStatus = packet.GetValue("ProgramAccessStatus", string.Empty);
                    AppControlDAL.SetProtectionStatus(antivirusStatus);

                    string defaultAction = packet.GetValue("ProgramAccessDefaultAction", string.Empty);
                    AppControlDAL.SetDefaultAction(defaultAction);
                }
                else if (packet.subtype == AVScanner.SubTypeAppContrlAllowedList)
                {
                    List<KeyValuePair<string, string>> rules = packet.GetAllListValues();
                }
                else if (packet.subtype == AVScanner.SubTypeAppContrlDeniedList)
                {
                    List<KeyValuePair<string, string>> rules = packet.GetAllListValues();
                }
                else
                {
                    Logger.Instance.Error("ApplicationControlFeature: Unknown packet's sub type:" + policy);
                }

                // Reset before the next policy is parsed, so values from one packet don't carry
                // into the next.
                packet.Reset();
            }

            bool ret = OnSettingsChange();
            _onSecureStatusChange(ToString(), false, false, false);
            return ret;
        }


        public override bool ScanNow(string channelid, string data)
        {
            return _quickScan(channelid, data);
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

        /// <summary>
        /// data must hold a whole number of hours. Null or any text Int32.Parse rejects is logged
        /// and gives an empty list; for example, "24" passes 24 to AppControlDAL.GetQuickReport.
        /// </summary>
        public override List<string> GetQuickReport(string data)
        {
            int hours = 0;
            try
            {
                hours = Int32.Parse(data);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error -" + ex.Message);
                return new List<string>();
            }
            return AppControlDAL.GetQuickReport(hours);
        }

        /// <summary>
        /// No statistics are kept; callers receive null.
        /// </summary>
        public override FeatureStatistics GetStatistics(string type, string data)
        {
            return null;
        }

        public override object GetTelemetryStatistics(string type, string data)
        {
            return null;
        }

        public override List<string> GetInSecuredItems(string data)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteInSecuredItems(List<string> IDs, string data)
        {
            throw new NotSupportedException();
        }

        public override bool RestoreInSecuredItems(List<string> IDs, string data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Application control is part of the engine (installed with it) and reports only through
        /// GetQuickReport; its scan is the quick scan that ScanNow starts.
        /// </summary>
        public override bool Install(string channelid, out string errorMsg)
        {
            // An out parameter must be assigned before the method leaves, even by a throw.
            errorMsg = string.Empty;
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

        public override List<string> GetFullReport(string data)
        {
            throw new NotSupportedException();
        }

        public override bool ExecuteRemediationCommand(string channelid, Jalvivik.ObjectModule.Net.RemediationCommand command)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Alerts, warnings and tips return null rather than empty lists, so callers must check for
        /// null.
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
