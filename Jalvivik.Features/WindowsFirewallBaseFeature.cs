/*
 * Wraps one Windows Firewall network profile as a product feature; _featureType selects private,
 * public or domain, and each status query or change goes to the matching WindowsFirewall call.
 * SetProtectionStatus keeps the last known state so it can push a user-enabled or user-disabled
 * product event when the state flips, then switches the profile and raises the secure-status
 * callback. IsSecured turns the installed, protection and service state into remediation commands,
 * and SecureNow acts on those commands in order. SetPolicies applies an imported cloud policy
 * through SetProtectionStatus. Scan, update, report and item operations throw
 * NotSupportedException.
 */
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.CloudEvents;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.Common;
using Jalvivik.Features;
using Jalvivik.Gateway.Events2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;

namespace Jalvivik.Features
{
    public class WindowsFirewallBaseFeature : BaseFeature
    {
        /// <summary>
        /// Last known protection status string; null until the first SetProtectionStatus call,
        /// which seeds it from the live profile state.
        /// </summary>
        string _firewallEnabledBefore;

        public override bool OnStart(object privateData = null)
        {
            // Sets the inherited hosting-service list to MpsSvc, the Windows Firewall service
            // name; no other start work is done.
            _hostingServices = new List<string>() { "MpsSvc" };

            return true;
        }

        public override bool OnStop(List<Thread> threads, List<Task> tasks)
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

        public override bool OnSuspend()
        {
            return true;
        }

        public override void OnSchedulerNotify(RunTaskArgs args)
        {
        }

        public override bool IsInstalled()
        {
            // Installation depends only on the Windows firewall being present, not on any product
            // component.
            return WindowsFirewall.IsInstalled();
        }


        public override bool IsEntitled(string data, out string reason)
        {
            reason = string.Empty;
            // Always entitled, with an empty reason.
            return true;
        }

        public override string GetDescription()
        {
            // Example: the brand name without spaces followed by the feature type name, such as
            // the brand name followed by PrivateWindowsFirewallFeature.
            return GlobalVar.BRAND_NAME_NO_SPACES + _featureType.ToString();
        }

        public override bool OnEntitlementStatusChange()
        {
            return true;
        }

        public override bool OnSettingsChange()
        {
            return true;
        }

        public override bool UnInstall()
        {
            // Removal is not offered; callers must expect this exception.
            throw new NotSupportedException();
        }

        public override bool Configure(string data)
        {
            // Configuration data is ignored and reported as not applied.
            return false;
        }

        public override bool Install(string channelid, out string errorMsg)
        {
            // The firewall is part of Windows: it is never installed by the product.
            errorMsg = string.Empty;
            throw new NotSupportedException();
        }

        public override string GetProperties(bool refresh)
        {
            return string.Empty;
        }

        public override string GetProtectionStatus()
        {
            // Each profile reports Off when its WindowsFirewall check returns false and On
            // otherwise.
            if (_featureType == FeatureType.PrivateWindowsFirewallFeature)
            {
                if (!WindowsFirewall.IsPrivateNetworkEnabled())
                {
                    return Jalvivik.ObjectModule.Protection.Off;
                }

                return Jalvivik.ObjectModule.Protection.On;
            }
            else if (_featureType == FeatureType.PublicWindowsFirewallFeature)
            {
                if (!WindowsFirewall.IsPublicNetworkEnabled())
                {
                    return Jalvivik.ObjectModule.Protection.Off;
                }

                return Jalvivik.ObjectModule.Protection.On;
            }
            else if (_featureType == FeatureType.DomainWindowsFirewallFeature)
            {
                if (!WindowsFirewall.IsDomainNetworkEnabled())
                {
                    return Jalvivik.ObjectModule.Protection.Off;
                }

                return Jalvivik.ObjectModule.Protection.On;
            }
            
            // Any other feature type yields an empty string, which IsSecured treats as not On and
            // GetWarnings treats as not Off.
            return string.Empty;
        }

        public override string GetSecuredProtectionStatus()
        {
            // Reports Off regardless of the profile state.
            return ObjectModule.Protection.Off;
        }

        public override bool Snooze(int millsecondsTimeout)
        {
            // Snoozing is refused for every timeout.
            return false;
        }

        public override bool SetProtectionStatus(string status)
        {
            var ret = true;

            try
            {
                lock(this)
                {
                    // Seeded once from the live state, so the first call can still tell whether it
                    // turns protection on or off.
                    if(_firewallEnabledBefore == null)
                    {
                        _firewallEnabledBefore = GetProtectionStatus();
                    }
                    
                    // The profile name replaces the underscore in the event name; an unknown
                    // feature type gives "Unknown".
                    var statusName = "Unknown";
                    if (_featureType == FeatureType.PrivateWindowsFirewallFeature)
                    {
                        statusName = "Private";
                    }
                    else if (_featureType == FeatureType.DomainWindowsFirewallFeature)
                    {
                        statusName = "Domain";
                    }
                    else if (_featureType == FeatureType.PublicWindowsFirewallFeature)
                    {
                        statusName = "Public";
                    }

                    if (_firewallEnabledBefore == Protection.Off && status == Protection.On)
                    {
                        // Example: with the stored state Off and status On for the private
                        // profile, UserEnabled_FirewallProtection becomes
                        // UserEnabledPrivateFirewallProtection.
                        EventsMgr2.PushProductEvent(_productType, (EventComponentID)EventComponentID.WindowsFirewallComponent,
                            (EventFeatureID)EventFeatureID.WindowsFirewall, SecurityEvent.UserEnabled_FirewallProtection.ToString().Replace("_", statusName), false);
                    }

                    if (_firewallEnabledBefore == Protection.On && status == Protection.Off)
                    {
                        // Turning protection off clears the cached protection warning for this
                        // feature before pushing the user-disabled event.
                        NotificationCenter.Instance.DeleteNotificationFromCache(_productType, ReportLineNotificationCenter.GetNotificationID(_featureType, RemediationCommand.WindowsFirewallProtectionWarning.ToString()));

                        EventsMgr2.PushProductEvent(_productType, (EventComponentID)EventComponentID.WindowsFirewallComponent,
                            (EventFeatureID)EventFeatureID.WindowsFirewall, SecurityEvent.UserDisabled_FirewallProtection.ToString().Replace("_", statusName), false);
                    }

                    // The requested status is stored before the firewall call below and whatever
                    // that call returns, so the next flip is judged against this request.
                    _firewallEnabledBefore = status;
                }
            }
            catch
            {
            }

            // Any exception in the event bookkeeping above is swallowed, so the profile is still
            // switched.
            if (_featureType == FeatureType.PrivateWindowsFirewallFeature)
            {
                ret &= WindowsFirewall.SetPrivateNetworkStatus((status == Protection.On) ? true : false);
            }
            else if (_featureType == FeatureType.PublicWindowsFirewallFeature)
            {
                ret &= WindowsFirewall.SetPublicNetworkStatus((status == Protection.On) ? true : false);
            }
            else if (_featureType == FeatureType.DomainWindowsFirewallFeature)
            {
                ret &= WindowsFirewall.SetDomainNetworkStatus((status == Protection.On) ? true : false);
            }
            else
            {
                // An unknown feature type changes nothing and returns false.
                ret = false;
            }

            // The callback is raised on every path, including a failed or unknown-type call.
            _onSecureStatusChange(ToString(), false, true, true);
            
            return ret;
        }

        public override bool IsUpToDate()
        {
            // Treated as always up to date, with no update step.
            return true;
        }

        public override FeatureStatus IsSecured()
        {
            var secureStatus = new FeatureStatus(_featureType);
            try
            {
                // A missing firewall adds only FeatureIsNotInstalled; the protection and service
                // checks are skipped.
                if (!IsInstalled())
                {
                    //  Not installed - cannot fix it automatically.
                    secureStatus.Add(RemediationCommand.FeatureIsNotInstalled);
                }
                else
                {
                    if (GetProtectionStatus() != Jalvivik.ObjectModule.Protection.On)
                    {
                        secureStatus.Add(RemediationCommand.WindowsFirewallProtectionWarning);
                    }

                    // The service check is added only when the inherited
                    // _supportStartServiceRemediation flag allows that remediation.
                    if (_supportStartServiceRemediation && !WindowsFirewall.IsRunning())
                    {
                        //  Not running:
                        secureStatus.Add(RemediationCommand.ProtectionServiceNotRunning);
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the status is still logged and returned with the commands added
                // so far.
                Logger.Instance.Error("Exception - ", ex);
            }

            LogIT(GetType(), secureStatus);

            return secureStatus;
        }

        public override bool SecureNow()
        {
            var channelid = Jalvivik.ObjectModule.Protocol.WindowsFirewall.SecureNowChannelID;

            //  No concurrency allowed.
            if (SecureNowProperties.Running)
            {
                Logger.Instance.Warn("SecureNow is already running.");
                return true;
            }

            SecureNowPacket packet = null;

            try
            {
                // Marked as running before any work; the finally block clears it on every path,
                // including the early return below.
                SecureNowProperties.SetRunning(channelid, true);

                packet = new SecureNowPacket(channelid.ToString(), _featureType);

                var fstatus = IsSecured();

                // Not installed cannot be fixed, so a failure notice is sent and no other
                // remediation is tried.
                if (fstatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.FeatureIsNotInstalled).Any())
                {
                    Logger.Instance.Warn("Windows Firewall SecureNow - Not installed, Cannot fix this issue.");
                    packet.NotifyRemediationFailed("JID_FeatureNotInstalled", RemediationCommand.FeatureIsNotInstalled, true);
                    return true;
                }

                if (fstatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.ProtectionServiceNotRunning).Any())
                {
                    Logger.Instance.Trace("Windows Firewall SecureNow - Starting the service...");
                    packet.NotifyRemediationRunning("JID_FixNowStartScanner", "0", RemediationCommand.ProtectionServiceNotRunning);
                    // Success needs both the start call, given 20, to succeed and the service to
                    // be running when checked afterwards.
                    if (WindowsFirewall.StartService(20) && WindowsFirewall.IsRunning())
                    {
                        packet.NotifyRemediationCompleted("JID_FixNowAvSrvRunningNow", RemediationCommand.ProtectionServiceNotRunning);
                    }
                    else
                    {
                        packet.NotifyRemediationFailed("JID_FixNowAvSrvRunningNow", RemediationCommand.ProtectionServiceNotRunning);
                    }
                }

                if (fstatus.RemediationList.Where(kvp => kvp.Key == RemediationCommand.WindowsFirewallProtectionWarning).Any())
                {
                    Logger.Instance.Trace("Windows Firewall SecureNow  - Turnning protection ON.");
                    packet.NotifyRemediationRunning("JID_FixNowTurnProtIsOn", "0", RemediationCommand.WindowsFirewallProtectionWarning);
                    // The result of SetProtectionStatus is ignored; the live status read
                    // afterwards decides between completed and failed.
                    SetProtectionStatus(Jalvivik.ObjectModule.Protection.On);
                    if (GetProtectionStatus() == Jalvivik.ObjectModule.Protection.On)
                    {
                        packet.NotifyRemediationCompleted("JID_FixNowTurnProtIsOn", RemediationCommand.WindowsFirewallProtectionWarning);
                    }
                    else
                    {
                        packet.NotifyRemediationFailed("JID_FixNowProtOnFailed", RemediationCommand.WindowsFirewallProtectionWarning);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
            finally
            {
                SecureNowProperties.Clear();
            }

            // Returns true on every path; outcomes reach the caller only through the packet
            // notices.
            return true;
        }

        public override DateTime GetLastSecureTime()
        {
            // DateTime.MinValue is returned because no secure or update time is tracked.
            return DateTime.MinValue;
        }

        public override DateTime GetLastUpdateTime()
        {
            return DateTime.MinValue;
        }

        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            // Reading policies is not supported; only SetPolicies is implemented.
            throw new NotSupportedException();
        }

        public override bool SetPolicies(List<string> policies)
        {
            bool ret = false;

            // A null list fails at once; an empty list also ends with false.
            if (policies == null)
            {
                Logger.Instance.Error("Null policies.");
                return ret;
            }

            foreach (var policy in policies)
            {
                // Only cloud-policy import packets are read; other policies are skipped.
                if(GenericPacket.IsSubType(policy, Jalvivik.ObjectModule.Protocol.ControlCenter.SubTypeImportCloudPolicy))
                {
                    var packet = new GenericPacket();
                    packet.GetPacket(policy);
                    bool privateNw = true;
                    bool publicNw = true;
                    bool firewallSettingExists = false;
                    bool adminPrivateNw = true;
                    bool adminPublicNw = true;
                    bool adminDomainNw = true;
                    bool adminDomainNwExists = true;

                    // The policy value is parsed into per-profile admin flags, and
                    // firewallSettingExists reports whether it has firewall settings.
                    ObjectModule.SMB.Policies.SecurityPolicy.ImportWebProtectionSettings(packet.GetValue(Jalvivik.ObjectModule.Protocol.ControlCenter.SubTypeValue, ""), out privateNw, out publicNw, out adminPrivateNw, out adminPublicNw, out adminDomainNw, out firewallSettingExists, out adminDomainNwExists);

                    if(firewallSettingExists)
                    {
                        bool enabled = true;
                        if (_featureType == FeatureType.PrivateWindowsFirewallFeature)
                        {
                            // Only the admin flag for this feature's profile decides the new
                            // state.
                            enabled = adminPrivateNw;
                        }
                        else if (_featureType == FeatureType.PublicWindowsFirewallFeature)
                        {
                            enabled = adminPublicNw;
                        }
                        else if (_featureType == FeatureType.DomainWindowsFirewallFeature)
                        {
                            enabled = adminDomainNw;
                        }
                        else
                        {
                            Logger.Instance.Error("WindowsFirewallBaseFeature Importing Cloud Security Policy Error.");
                            // An unknown feature type stops at the first firewall policy and
                            // returns false.
                            return ret;
                        }

                        Logger.Instance.Warn($"WindowsFirewallBaseFeature Importing Cloud Security Policy: _featureType{_featureType}, enabled:{enabled}");
                        // The first policy that has firewall settings decides the result; later
                        // policies in the list are not read.
                        return SetProtectionStatus((enabled) ? Protection.On : Protection.Off);
                    }
                    else
                    {
                        Logger.Instance.Warn("WindowsFirewallBaseFeature Importing Cloud Security Policy: firewallSettingExists = false and ignored.");
                    }
                }
                
            }

            // False when no policy had firewall settings.
            return ret;
        }

        public override bool ScanNow(string channelid, string data)
        {
            // Scanning, updating, reports and item management do not apply to the firewall and all
            // throw.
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

        public override FeatureStatistics GetStatistics(string type, string data)
        {
            // No statistics are kept, so null is returned.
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

        public override bool DeleteInSecuredItems(List<string> ids, string data)
        {
            throw new NotSupportedException();
        }

        public override bool RestoreInSecuredItems(List<string> ids, string data)
        {
            throw new NotSupportedException();
        }

        public override bool ExecuteRemediationCommand(string channelid, RemediationCommand command)
        {
            throw new NotSupportedException();
        }

        public override List<string> IsAlerted()
        {
            // No alert list is produced, so null is returned.
            return null;
        }

        public override List<ReportLineNotificationCenter> GetWarnings()
        {
            List<ReportLineNotificationCenter> ret = null;

            // A warning is built only when the profile is Off; otherwise, including the empty
            // status of an unknown type, the result is null rather than an empty list.
            if (GetProtectionStatus() == Jalvivik.ObjectModule.Protection.Off)
            {
                ret = new List<ReportLineNotificationCenter>();
                ret.Add(NotificationBuilder.FeatureWarning.GetEnableProtectionWarningNotification(_productType, _featureType, "", -1));
            }
            return ret;
        }

        public override List<ReportLineNotificationCenter> GetTips()
        {
            // No tips are offered, so null is returned.
            return null;
        }
        /// <summary>
        /// Session changes need no handling.
        /// </summary>
        public override void OnSessionChange(SessionChangeDescription changeDescription)
        {
        }
    }
}
