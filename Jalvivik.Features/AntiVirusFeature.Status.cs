using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.WSA;
using Jalvivik.Common;
using IPC;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.AVUtils;
using Jalvivik.DAL;
using System.Linq;
using System.Security.Principal;
using Jalvivik.BackupRestore;
using Jalvivik.ObjectModule.Features;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway;
#if !WPWIN8 && !CONSOLE
using System.ServiceProcess;
#endif
using Jalvivik.ObjectModule;
using Jalvivik.Features.Common.AVFeature;
using TaskSchedular = Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.Features
{
    public partial class AntiVirusFeature : BaseFeature
    {
        public override void OnSchedulerNotify(RunTaskArgs args)
        {
            if (args.CBType == TaskSchedular.CBType.ON_START_UP)
            {
                if (AVRebootRequiredMgr != null)
                {
                    AVRebootRequiredMgr.PromptRebootRequiredIPM();
                }
                if (_roiReport != null)
                {
                    _roiReport.LaunchPendingReport(Protocol.Schedular.AVROIReportScheduledID);
                }
                // perform quick scan if haven't perform initial scan yet
                if (ProductUpdateCompleted && !_bInitialLearnningScanKicked && !CommonHelper.IsInitialQuickScanDone())
                {
                    Logger.Instance.Trace(string.Format("{0} OnSchedulerNotify {1} - [Learnning scan] Kicking learnning scan now...", _featureType, args.CBType));
                    _bInitialLearnningScanKicked = true;

                    AVScanRequestPacket kickLearnningScanPacket = new AVScanRequestPacket(Guid.NewGuid().ToString());
                    kickLearnningScanPacket.SetLearningScanMode();
                    kickLearnningScanPacket.ScanRequestedBy = Protocol.RequestedByAutoQuickScan;
                    kickLearnningScanPacket.VisibilityType = Jalvivik.ObjectModule.Common.TaskVisibilityType.LaunchedMinimized;

                    _b5MinInitialLearnningScanKicked = ScanNow(kickLearnningScanPacket.channelid, kickLearnningScanPacket.ToJson());
                    Logger.Instance.Trace(string.Format("{0} OnSchedulerNotify {1} - [Learnning scan] ScanNow retured:{2}", _featureType, args.CBType, _b5MinInitialLearnningScanKicked));
                }
            }
            if (args.CBType == TaskSchedular.CBType.DISABLE_PROTECTION_TASK_EVENT)
            {
                Logger.Instance.Warn(string.Format("{0} OnSchedulerNotify - Request to disable protection.", _featureType));
                SetProtectionStatus(Protection.Off);
                _wscSubFeature.NotifyStatusChange("AntiVirusFeature.OnDisableProtection");
                _onSecureStatusChange(ToString(), false, true, true);
            }
            else if (args.CBType == TaskSchedular.CBType.ENABLE_PROTECTION_TASK_EVENT)
            {
                Logger.Instance.Warn(string.Format("{0} OnSchedulerNotify - Request to enable protection.", _featureType));
                SetProtectionStatus(Protection.On);
                _wscSubFeature.NotifyStatusChange("AntiVirusFeature.OnEnableProtection");
                _onSecureStatusChange(ToString(), false, true, true);
            }
            if (args.CBType == TaskSchedular.CBType.UPDATE_SECURITY_STATUS)
            {
                // This notification is just to update secure status time, nothing else to do.
                _wscSubFeature.NotifyStatusChange("AntiVirusFeature.OnUpdateSecStatusTime");
            }
            if (args.CBType == TaskSchedular.CBType.ON_START_UP_5_MIN)
            {
                AVRebootRequiredMgr.SupressPendingRebootDBEvents();

                // In case initial quick scan didn't run or finish 
                if (ProductUpdateCompleted && !_b5MinInitialLearnningScanKicked && !CommonHelper.IsInitialQuickScanDone())
                {
                    Logger.Instance.Trace(string.Format("{0} OnSchedulerNotify {1} - [Learnning scan] Kicking learnning scan now...", _featureType, args.CBType));
                    _b5MinInitialLearnningScanKicked = true;

                    AVScanRequestPacket kickLearnningScanPacket = new AVScanRequestPacket(Guid.NewGuid().ToString());
                    kickLearnningScanPacket.SetLearningScanMode();
                    kickLearnningScanPacket.ScanRequestedBy = Protocol.RequestedByAutoQuickScan;
                    kickLearnningScanPacket.VisibilityType = Jalvivik.ObjectModule.Common.TaskVisibilityType.LaunchedMinimized;

                    bool b = ScanNow(kickLearnningScanPacket.channelid, kickLearnningScanPacket.ToJson());
                    Logger.Instance.Trace(string.Format("{0} OnSchedulerNotify {1} - [Learnning scan] ScanNow retured:{2}", _featureType, args.CBType, b));
                }

                // In case we need to import quarantine items that have been left behind from WSA upgrade
                if (RegHelper.GetDwordValue(GlobalVar.AntiVirusRootKey,GlobalVar.WSAToWTPUpgradeNeedsImportQuarantine) != 0 && ServiceHelper.IsRunning("AMRT"))
                {
                    Logger.Instance.Trace(string.Format("{0} OnSchedulerNotify {1} - [ImportQuarantineScan] Needs to import WSA to WTP upgrade quarantine items...", _featureType, args.CBType));
                    AVScanRequestPacket kickImportQuarantinePacket = new AVScanRequestPacket(Guid.NewGuid().ToString());
                    kickImportQuarantinePacket.SetShellScanMode();
                    kickImportQuarantinePacket.SetImportQuarantineScan();
                    kickImportQuarantinePacket.ScanName = ResourceMgr.Instance.GetValue("JID_CC_ImportQurantineScanName");
                    bool b = kickImportQuarantinePacket.WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, kickImportQuarantinePacket.channelid);
                    Logger.Instance.Write(b ? LogTag.Trace : LogTag.Warning, $"{_featureType} OnSchedulerNotify {args.CBType} - [ImportQuarantineScan] WriteOnceW send res:{b}");
                    
                    if (b)
                    {
                        RegHelper.SetDwordValue(GlobalVar.AntiVirusRootKey, GlobalVar.WSAToWTPUpgradeNeedsImportQuarantine, 0);
                    }
                }
            }
            if (args.CBType == TaskSchedular.CBType.SendTaskScheduler && args.Id == Protocol.Schedular.AVROIReportScheduledID)
            {
                if (_roiReport != null)
                {
                    _roiReport.LaunchScheduledReport(args.Id, this);
                }
            }

            if (args.CBType == CBType.TWENTY_FOUR_HOURS_TIMER || (args.CBType == CBType.ONE_HOUR_TIMER && !_oneHourDeletedExpiredQuarnatineDone))
            {
                _oneHourDeletedExpiredQuarnatineDone = true;

                int weeksToKeep = 4;
                lock (wsaGetSetSettingsLocker)
                {
                    WSASettings wsaSettings = _getWSASettings(string.Format("{0}.OnSchedulerNotify()", _featureType), wsaSettingsTimeSpan);
                    if (wsaSettings != null)
                    {
                        try
                        {
                            weeksToKeep = Convert.ToInt32(wsaSettings.scanSettings["quarantineExpirationWeeks"]);
                        }
                        catch
                        {
                        }
                    }
                }

                if (weeksToKeep > 0)
                {
                    AVQuarantineRequestPacket packet = new AVQuarantineRequestPacket(AVQuarantineRequestPacket.QMRequestType.DeleteExpired, Guid.NewGuid().ToString());
                    packet.AddIntValue("QuarantineExpirationWeeks", weeksToKeep);
                    packet.WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, packet.channelid);
                }

                return;
            }

            if (args.CBType == TaskSchedular.CBType.SendTaskScheduler)
            {
                if (args.Id == Protocol.Schedular.AVSFullScanScheduledID ||
                    (args.PrivateData != null && ((TaskSchedular.TaskSchedularSetting)args.PrivateData).subtype == Protocol.AVScanner.SubTypeCustomScanScheduledTask))
                {
                    TaskSchedular.AVTaskSchedularSetting task = TaskSchedular.AVTaskSchedularSetting.GetTaskByID(args.Id);
                    if (SecureNowProperties.Running && !task.IsCustomScanTask)
                    {
                        if (SecureNowProperties.ScanMode == AVUtils.ScanMode.scanModeCustomScan ||
                            SecureNowProperties.ScanMode == AVUtils.ScanMode.scanModeQuickScan ||
                            SecureNowProperties.ScanMode == AVUtils.ScanMode.scanModeFullScan)
                        {
                            Logger.Instance.Warn(string.Format("AntiVirusFeature.OnSchedulerNotify - Other scan already running:{0}", SecureNowProperties.ScanMode));
                            return;
                        }
                    }
                    try
                    {
                        string configFile = Path.Combine(Directories.GetDatabasesFolder(), "schedualedScanTaskConfig.json");
                        if (!File.Exists(configFile))
                        {
                            Logger.Instance.Warn("Time for AV Scheduled Scan has arrived, args.Id:" + args.Id);
                            AVScanRequestPacket packet = new AVScanRequestPacket(Guid.NewGuid().ToString());
                            packet.TaskID = task.TaskID;
                            packet.AddBooleanValue("IsShellSchedular", true);
                            packet.VisibilityType = task.VisibilityType;
                            if (task.VisibilityType != Jalvivik.ObjectModule.Common.TaskVisibilityType.LaunchedMinimized || task.IsCustomScanTask)
                            {
                                if (task.IsCustomScanTask)
                                {
                                    if (!AddCustomScanValues(packet))
                                    {
                                        throw new Exception("AddScheduledCustomScanValues failed");
                                    }
                                }
                                else
                                {
                                    packet.ScanRequestedBy = Protocol.RequestedByShellSchedular;
                                    packet.SetScheduledScanMode();
                                }
                            }
                            else if (task.VisibilityType == Jalvivik.ObjectModule.Common.TaskVisibilityType.LaunchedMinimized)
                            {
                                packet.SetScheduledScanMode();
                            }

                            ScanNow(packet.channelid, packet.ToJson());
                        }
                        else
                        {
                            string json = File.ReadAllText(configFile,  System.Text.Encoding.UTF8);
                            if (String.IsNullOrEmpty(json))
                            {
                                throw new InvalidOperationException("Task file is empty: " + json);
                            }

                            AVScanRequestPacket packet = new AVScanRequestPacket(Guid.NewGuid().ToString());
                            packet.GetPacket(json);
                            Logger.Instance.Warn("AntiVirusFeature.OnSchedulerNotify - Will execute schedualedScanTaskConfig job: " + json);
                            ScanNow(packet.channelid, packet.ToJson());
                        }
                    }
                    catch (Exception ee)
                    {
                        Logger.Instance.Error("AntiVirus.OnSchedulerNotify Error - " + ee.Message, true);
                    }
                }
            }
        }
        #region IFeature
        public override bool IsInstalled()
        {
            if (!ServiceHelper.IsInstalled(_primaryHostingService))
            {
                return false;
            }

            return File.Exists(Path.Combine(Directories.GetAntiVirusFolder(), "AMSDK.dll"));
        }

        public override bool IsEntitled(string data, out string reason)
        {
            return _isEntitled(data, out reason);
        }

        public override bool OnEntitlementStatusChange()
        {
            _notifyScannerWithLicStatus();
            return true;
        }

        public override bool OnSettingsChange()
        {
            GenericPacket packet = new GenericPacket(Protocol.ControlCenter.Type, Protocol.Generic.OnSettingsChangeRequest, Guid.NewGuid().ToString());
            packet.Priority = Protocol.Priority.High;
            bool b = packet.WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, packet.channelid);
            if (!b)
            {
                Logger.Instance.Error(string.Format("{0} OnSettingsChange - Failed to send command to the scanner.", _featureType));
            }
            return b;
        }

        public override string GetDescription()
        {
            return GlobalVar.BRAND_NAME_NO_SPACES + "-AntiVirusFeature";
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

        public override string GetProtectionStatus()
        {
            try
            {
                lock (_realTimeLocker)
                {
                    if (_realTimeScanEnabled != null)
                    {
                        return string.Copy(_realTimeScanEnabled);
                    }
                }

                //at this time the scan daemon is not running
                //read from policy
                List<string> policies = GetPolicies(new List<string> { Protocol.AVScanner.SubTypeScannerPolicy });
                if (policies == null || policies.Count == 0)
                {
                    throw new Exception("Cannot determine protection status, will return {Protection.Off}");
                }
                AVScannerPolicyPacketCDLP apkt = new AVScannerPolicyPacketCDLP();
                apkt.GetPacket(policies[0]);
                return Convert.ToBoolean(apkt.scanSettings.RealTimeShieldsEnabled) ? Protection.On : Protection.Off;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("{0} GetProtectionStatus Error - {1}", _featureType, ex.Message));
                
            }

            Logger.Instance.Error(string.Format("{0}-GetProtectionStatus - Cannot determine protection status, will return {1}", _featureType, Protection.Off), true);
            return Protection.Off;
        }

        public override string GetSecuredProtectionStatus()
        {
            return Protection.Off;
        }

        public override bool Snooze(int millsecondsTimeout)
        {
            try
            {
                if (GetProtectionStatus() == Protection.Off)
                {
                    Logger.Instance.Warn("AntiVirus Feature - Will not snooze since protection is OFF.");
                    return false;
                }

                return StartSnooze(millsecondsTimeout);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Exception - ", e);
                return false;
            }
        }

        public override bool SetProtectionStatus(string status)
        {
            try
            {
                if (string.IsNullOrEmpty(status))
                {
                    Logger.Instance.Error("IsNullOrEmpty status.");
                    return false;
                }

                if (status != Protection.On && status != Protection.Off && status != Protection.Snooze)
                {
                    Logger.Instance.Error("Invalid status : " + status);
                    return false;
                }

                bool b = status == Protection.On;

                List<string> policies = GetPolicies(new List<string> { Protocol.AVScanner.SubTypeScannerPolicy });
                if (policies == null || policies.Count == 0)
                {
                    throw new Exception("Cannot determine protection status, will return {Protection.Off}");
                }
                AVScannerPolicyPacketCDLP apkt = new AVScannerPolicyPacketCDLP();
                apkt.GetPacket(policies[0]);
                apkt.scanSettings.RealTimeShieldsEnabled = b;
                // A snooze is real-time off at the engine and reads "2" until the snooze thread or
                // the user changes it.
                bool res = SetPolicies(new List<string> { apkt.ToJson() });
                if (res && status == Protection.Snooze)
                {
                    lock (_realTimeLocker)
                    {
                        _realTimeScanEnabled = status;
                    }
                }
                return res;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("{0}_SetProtectionStatus Error - {1}", _featureType, ex.Message));
            }

            return false;
        }

        public override bool IsUpToDate()
        {
            /*
             * Never enforce/remediate update, only need to enforce scan
             */
            return true;
        }

        public override FeatureStatus IsSecured()
        {
            FeatureStatus status = new FeatureStatus(_featureType);

            if (!ServiceHelper.AreInstalled(_hostingServices) && ObjectModule.TODO.TODO.DisableAVFeatureErrors)
            {
                return status;
            }
            try
            {
                
                if (_isWin10 && RegHelper.GetDwordValue(GlobalVar.ProductRootKey, GlobalVar.WSC_REM_DISABLE_VAL) == 1)
                {
                    Logger.Instance.Warn("Will set SilentAlert because of WSC_REM_DISABLE_VAL = 1");
                    status.SilentAlert = true;
                }

                status.SecureNowIsRunning = SecureNowProperties.Running;

                if (!ServiceHelper.AreInstalled(_hostingServices))
                {
                    status.Add(RemediationCommand.Install);
                }    
                else
                {
                    if (_supportStartServiceRemediation && !ServiceHelper.AreRunning(_hostingServices))
                    {
                        try
                        {
                            string upgradeOrShutdownSource = "";
                            uint upgradeToBinValue = RegHelper.GetDwordValue(GlobalVar.ProductRootKey, GlobalVar.WTPUpgradeInProgress);
                            if (upgradeToBinValue != 0)
                            {
                                upgradeOrShutdownSource = GlobalVar.WTPUpgradeInProgress + "";
                            }
                            if (upgradeToBinValue == 0)
                            {
                                upgradeToBinValue = RegHelper.GetDwordValue(GlobalVar.ProductRootKey, GlobalVar.WTPShutdownInProgress);
                                if (upgradeToBinValue != 0)
                                {
                                    upgradeOrShutdownSource = GlobalVar.WTPShutdownInProgress + "";
                                }
                            }

                            if(upgradeToBinValue != 0)
                            {
                                DateTime scheduledTime = (DateTime)CommonHelper.TimeTToDateTime((int)upgradeToBinValue, false);
                                double minutesSoFar = (DateTime.Now - scheduledTime).TotalMinutes;
                                if (minutesSoFar >= 35)
                                {
                                    Logger.Instance.Warn(string.Format("{0}.IsSecured - Supress time of service-not-running status has expired, Supress time so far:{1} minutes.", _featureType, minutesSoFar));
                                    RegHelper.SetDwordValue(GlobalVar.ProductRootKey, GlobalVar.WTPUpgradeInProgress, 0);
                                    RegHelper.SetDwordValue(GlobalVar.ProductRootKey, GlobalVar.WTPShutdownInProgress, 0);
                                    status.Add(RemediationCommand.StartService);
                                }
                                else
                                {
                                    Logger.Instance.Warn(string.Format("{0}.IsSecured - Will ignore service-not-running status because of: '{1}', Supress time so far:{2} minutes.", _featureType, upgradeOrShutdownSource, minutesSoFar));
                                }
                            }
                            else
                            {
                                status.Add(RemediationCommand.StartService);
                            }
                        }
                        catch
                        {
                            status.Add(RemediationCommand.StartService);
                        }
                    }

                    int daysToExpiration;
                    bool alerted;

                    bool daysToExp = EntitlementMgr.GetDaysToExpiration(this._productType, _entitlementComp, out daysToExpiration, out alerted);
                    if (daysToExp == true && alerted == true && daysToExpiration <= LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity)
                    {
                        Logger.Instance.Warn(string.Format("{0}.IsSecured - Will set remediation with 'renew' since license has expired or near expiration, days to expiration:{1}, alerted:{2}", _featureType, daysToExpiration, alerted));
                        status.Add(RemediationCommand.Renew);
                        status.DaysToExpiration = daysToExpiration;
                    }

                    string pro_st = GetProtectionStatus();
                    if (Protection.IsOff(pro_st))
                    {
                        status.Add(RemediationCommand.Enable);
                    }
                    else if (Protection.IsSnooze(pro_st))
                    {
                        status.Add(RemediationCommand.DisableSnooze);
                    }

                    if (!_outdatedScanSupportForTuneupVulnerabilityScanOnly && !IsScanSecured())
                    {
                        status.Add(RemediationCommand.AvScanOutdated);
                    }

                    status.RemediationList = status.RemediationList.Distinct().ToList<KeyValuePair<RemediationCommand, ReportLine>>();
                    if (status.RemediationList.Count() == 1)
                    {
                        if (status.RemediationList.ElementAt(0).Key == RemediationCommand.Enable && GetProtectionStatus() == Protection.Snooze)
                        {
                            status.IsWarnedOnly = true;
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Exception - ", e);
            }

            //Solve disappearing when the product is not installed or service didn't run
            //Show remediation when license has expired or near expiration
            try
            {
                if (
                        status.RemediationList.Where(x => x.Key == RemediationCommand.Install).Any()
                    )
                {
                    status.RemediationList.RemoveAll(x => x.Key != RemediationCommand.Install && x.Key != RemediationCommand.Renew);
                }
            }
            catch
            {
            }

            status.Distinct();

            LogIT(GetType(), status);

            if (AVRebootRequiredMgr.IsPendingReboot() || status.IsSecured == false)
            {
                _wscSubFeature.NotifySettingsSubstatus("AntiVirusFeature.IsSecured", status.RemediationList.Any(kvp => kvp.Key == RemediationCommand.Enable) || status.RemediationList.Any(kvp => kvp.Key == RemediationCommand.DisableSnooze) ? Protocol.WSCSubStatus.SubStatusActionNeeded : Protocol.WSCSubStatus.SubStatusNoAction);
                _wscSubFeature.NotifyUpdateSubstatus("AntiVirusFeature.IsSecured", status.RemediationList.Any(kvp => kvp.Key == RemediationCommand.Upgrade) ? Protocol.WSCSubStatus.SubStatusActionNeeded : Protocol.WSCSubStatus.SubStatusNoAction);

                if (AVRebootRequiredMgr.IsPendingReboot() || status.RemediationList.Any(kvp => kvp.Key == RemediationCommand.AvScanOutdated))
                {
                    _wscSubFeature.NotifyScanSubstatus("AntiVirusFeature.IsSecured", Protocol.WSCSubStatus.SubStatusActionNeeded);
                }
                else
                {
                    _wscSubFeature.NotifyScanSubstatus("AntiVirusFeature.IsSecured", Protocol.WSCSubStatus.SubStatusNoAction);
                }
            }
            else
            {
                _wscSubFeature.NotifySettingsSubstatus("AntiVirusFeature.IsSecured", Protocol.WSCSubStatus.SubStatusNoAction);
                _wscSubFeature.NotifyUpdateSubstatus("AntiVirusFeature.IsSecured", Protocol.WSCSubStatus.SubStatusNoAction);
                _wscSubFeature.NotifyScanSubstatus("AntiVirusFeature.IsSecured", Protocol.WSCSubStatus.SubStatusNoAction);
            }

            return status;
        }

        public override bool SecureNow()
        {
            return _secureNowThreadFunc();
        }

        public override DateTime GetLastSecureTime()
        {
            return _getLastSecureTime(GlobalVar.AntiVirusRootKey);
        }

        public override DateTime GetLastUpdateTime()
        {
            return _getLastUpdateTime(GlobalVar.AntiVirusRootKey);
        }

        #endregion
    }
}
