/*
 * Cloud telemetry vocabulary. Top-level enums give the event type, platform and UI location. The
 * static Events class nests one enum per feature area, plus component and feature ID enums that
 * tag where an event came from. Nothing here holds state or logic: callers pick a member to
 * describe an event, and IAccountService.Login takes an Events.EventFeatureID. Member values are
 * implicit and follow declaration order, so only appending keeps earlier numbers stable. One name
 * can appear in several nested enums, such as UserVisitedOverViewPage, but each is a separate type
 * with its own value.
 */
namespace Jalvivik.ObjectModule.CloudEvents
{
    /// <summary>
    /// Invalid is 0, so default(eventType) or an unset field reads as Invalid; the real kinds count
    /// up from MalwareDetect at 1 to Stream at 7.
    /// </summary>
    public enum eventType
    {
        Invalid = 0,
        MalwareDetect,
        MalwareNames,
        TuneupNames,
        VulnerabilityNames,
        ProductActivity,
        TuneupDetect,
        Stream
    }

    /// <summary>
    /// Zero is reserved for Invalid here too, with Windows at 1 through Android at 4.
    /// </summary>
    public enum Platform
    {
        Invalid = 0,
        Windows,
        Mac,
        iOS,
        Android
    }

    /// <summary>
    /// UI, Tray and Modal are 1, 2 and 3, leaving 0 as Invalid.
    /// </summary>
    public enum WSAEventLocation
    {
        Invalid = 0,
        UI,
        Tray,
        Modal
    }

    /// <summary>
    /// Holds nothing but nested enums, so callers write Events.SecurityEvent.UserInitiatedQuickScan
    /// and the like; the class name is part of every reference.
    /// </summary>
    public static class Events
    {

        #region ManagementConsoleEvent
        /// <summary>
        /// The management console events.
        /// </summary>
        public enum ManagementConsoleEvent
        {
            /// <summary>
            /// Unlike the top-level enums, the nested event enums have no sentinel:
            /// UserOpendedTheConsole is 0, so an uninitialized ManagementConsoleEvent reads as this
            /// event rather than as none. The same holds for every nested enum here except
            /// EventComponentID and EventFeatureID.
            /// </summary>
            UserOpendedTheConsole,
            UserOpendedTheConsoleFromTray,
            UserOpendedTheConsoleFromShurtcut,
            UserOpendedTheConsoleFromSetupLauncher,
            ConsoleOpenedByRunOnceRegistry,
            UserClosedTheConsole,
            UserVisitedAboutPage,
            UserClickedFixAll,
            UserVisitedSupportPage,
            UserVisitedSubscriptionPage,
            UserVisitedAccountPage,
            UserVisitedSettingsPage
        }
        #endregion

        #region TrayEvent
        /// <summary>
        /// The tray events.
        /// </summary>
        public enum TrayEvent
        {
            /// <summary>
            /// UserClickedHome is 0 and UserClickedMySubscription, the last, is 4.
            /// </summary>
            UserClickedHome,
            UserClickedUpdate,
            UserClickedSuspend,
            UserClickedQuickScan,
            UserClickedMySubscription
        }
        #endregion

        #region Security Event
        /// <summary>
        /// The security events
        /// </summary>
        public enum SecurityEvent
        {
            /// <summary>
            /// Values run from 0 to 68: the 56 members down to
            /// UserClickedOverviewNotification_Button take 0 to 55, and
            /// ATCRemoveAllItemsFromSecurityCenter continues at 56.
            /// </summary>
            UserVisitedOverViewPage,
            UserInitiatedQuickScan,
            UserInitiatedLearningScan,
            UserInitiatedSystemScan,
            UserInitiatedCustomScan,
            UserInitiatedShellScan,
            UserInitiatedFullScan,
            ScheduledScanInitiated,
            UserSuspendedTheScanner,
            UserEnabledAutoScan,
            UserDisabledAutoScan,
            UserDisabledApplicationControl,
            UserEnabledApplicationControl,
            UserDisabledPrivacyProtection,
            UserEnabledPrivacyProtection,
            UserEnabledWebShieldNetworkInterceptionProtection,
            UserDisabledWebShieldNetworkInterceptionProtection,
            UserEnabledWebShieldBrowserExtensionProtection,
            UserDisabledWebShieldBrowserExtensionProtection,
            UserEnabledWebShieldBrowserExtensionShowSafetySearchEnginesRating,
            UserDisabledWebShieldBrowserExtensionShowSafetySearchEnginesRating,
            UserEnabledWebShieldBrowserExtensionAntiPhishingProtection,
            UserDisabledWebShieldBrowserExtensionAntiPhishingProtection,
            UserEnabledWebShieldBrowserExtensionMaliciousWebsitesProtection,
            UserDisabledWebShieldBrowserExtensionMaliciousWebsitesProtection,
            UserDisabledPowerShellExploitProtection,
            UserEnabledAdsBlocker,
            UserDisabledAdsBlocker,
            UserEnabledPowerShellExploitProtection,
            UserDisabled_FirewallProtection,
            UserEnabled_FirewallProtection,
            UserClickedScansHelp,
            UserRestoredFromQuarantine,
            UserDeletedFromQuarantine,
            UserChangedMalwareExclusions,
            UserChangedAppsExclusions,
            UserChangedPrivacyExclusions,
            /// <summary>
            /// The underscores are part of the identifier, so any text built with ToString()
            /// carries them exactly as written.
            /// </summary>
            UserChangedDetectionActionFrom_To_,
            UserChangedSettingsSliderFrom_To_,
            UserEnabledSchedular,
            UserDisabledSchedular,
            ROIReportPresentedToUser_,
            UserVisitedPIESummaryReport,
            UserVisitedSummaryReport,
            UserVisitedHistoryReport,
            UserVisitedQuarantinePage,
            HiddenProcessMalware,
            HiddenFileMalware,
            UserAddedCustomScanTask,
            UserDeletedCustomScanTask,
            UserVisitedURLCategoriesReport,
            UserExcludedDomainFromWebProtection,
            UserEnabledHeuristicsScan,
            UserDisabledHeuristicsScan,
            NetworkIntercetorBrowser,
            UserClickedOverviewNotification_Button,
            // Named by the callers that raise these events.
            ATCRemoveAllItemsFromSecurityCenter,
            /// <summary>
            /// CommandLineScanRequested is 57 and SelectedTargetsScanRequested, the last, is 68;
            /// inserting any member above either one renumbers it.
            /// </summary>
            CommandLineScanRequested,
            History_View,
            InlineScanRequested,
            OverviewOfflineHelp,
            OverviewToReporting,
            QLD_VMSharePointNotRepairable,
            Quarantine_View,
            Scan_Custom,
            Scan_QuickAll,
            Scan_QuickRunning,
            Scan_SmartScan,
            SelectedTargetsScanRequested
        }
        #endregion

        #region PerformanceEvent
        /// <summary>
        /// The performance events
        /// </summary>
        public enum PerformanceEvent
        {
            /// <summary>
            /// UserVisitedOverViewPage is 0 here just as in SecurityEvent and VulnerabilityEvent,
            /// so a bare number does not say which area an event belongs to; only the enum type
            /// does.
            /// </summary>
            UserVisitedOverViewPage,
            UserInitiatedScan,
            UserInitiatedCleanupScan,
            PerformanceIssuesFixed,
            PerformanceIssuesReported,
            UserEnabledSchedular,
            UserDisabledSchedular,
            ScheduledScanInitiated,
            ScheduledCleanupScanInitiated,
            UserVisitedSummaryReport,
            UserVisitedHistoryReport,
            UserClickedOverviewNotification_Button,
            UserChangedScanActionFrom_To_,
            // Named by the callers that raise these events.
            CompletedOnDemand,
            /// <summary>
            /// CompletedScheduled is 14, following CompletedOnDemand at 13, and
            /// ScanPerformance_Scan ends the list at 20.
            /// </summary>
            CompletedScheduled,
            History_View,
            PerformanceStartedFullClean,
            PerformanceStartedFullScan,
            PerformanceStartedQuickClean,
            PerformanceStartedQuickScan,
            ScanPerformance_Scan
        }
        #endregion

        #region VulnerabilityEvent
        /// <summary>
        /// The vulnerability events
        /// </summary>
        public enum VulnerabilityEvent
        {
            /// <summary>
            /// The members follow PerformanceEvent's pattern, but UserVisitedShowAppsReport sits at
            /// 9, so from there on the shared names are one higher. For example,
            /// UserChangedScanActionFrom_To_ is 13 here and 12 in PerformanceEvent, so mapping
            /// between the two must go by name, not by number.
            /// </summary>
            UserVisitedOverViewPage,
            UserInitiatedScan,
            UserInitiatedCleanupScan,
            VulnerabilityIssuesFixed,
            VulnerabilityIssuesReported,
            UserEnabledSchedular,
            UserDisabledSchedular,
            ScheduledScanInitiated,
            ScheduledCleanupScanInitiated,
            UserVisitedShowAppsReport,
            UserVisitedSummaryReport,
            UserVisitedHistoryReport,
            UserClickedOverviewNotification_Button,
            UserChangedScanActionFrom_To_,
            // Named by the callers that raise these events.
            CompletedOnDemand,
            CompletedScheduled,
            Report_View,
            Scan,
            VulnerabilityStartedClean,
            VulnerabilityStartedQuickClean,
            VulnerabilityStartedQuickScan,
            VulnerabilityStartedScan
        }
        #endregion

        #region DevicesEvent
        /// <summary>
        /// The devices events
        /// </summary>
        public enum DevicesEvent
        {
            /// <summary>
            /// Four values, UserVisitedDevicesPage at 0 through UserUpdatedDevice at 3.
            /// </summary>
            UserVisitedDevicesPage,
            UserDeletedDevice,
            UserInvitedDevice_,
            UserUpdatedDevice
        }
        #endregion

        #region PolicyEvent
        /// <summary>
        /// The policy events
        /// </summary>
        public enum PolicyEvent
        {
            /// <summary>
            /// UserConfiguredProxy is 0 and UserChangedNotificationLevelFrom_To_ is 5.
            /// </summary>
            UserConfiguredProxy,
            UserEnabledRestrictMalwareConfig,
            UserDisabledRestrictMalwareConfig,
            UserEnabledRestrictedDevicesConfig,
            UserDisabledRestrictedDevicesConfig,
            UserChangedNotificationLevelFrom_To_
        }
        #endregion

        #region MyAccountEvent
        /// <summary>
        /// The my account events
        /// </summary>
        public enum MyAccountEvent
        {
            /// <summary>
            /// MyAccountLoginSuccess is 5 and MyAccountLoginFailed_ is 6;
            /// UserClickedPasswordManager ends the list at 7.
            /// </summary>
            UserClickedSignIn,
            UserClickedSignOut,
            UserClickedMyAccount,
            UserClickedMyAccountPortal,
            UserClickedMyBackupPortal,
            MyAccountLoginSuccess,
            MyAccountLoginFailed_,
            UserClickedPasswordManager
        }
        #endregion

        #region LicenseEvent
        /// <summary>
        /// The License events
        /// </summary>
        public enum LicenseEvent
        {
            /// <summary>
            /// UserClickedThe_Button is 0, so a default LicenseEvent reads as this member;
            /// BACKGROUND_BANNER_ACTION is 1.
            /// </summary>
            UserClickedThe_Button,
            // Named by the callers that raise these events.
            BACKGROUND_BANNER_ACTION
        }
        #endregion

        #region ContentUpdateEvent
        /// <summary>
        /// The content update events
        /// </summary>
        public enum ContentUpdateEvent
        {
            /// <summary>
            /// Leading and trailing underscores belong to the names: Update_Succeeded is 0,
            /// _UninstallStarted is 2 and _InstallUpgradeCompleted_ is 6.
            /// </summary>
            Update_Succeeded,
            Update_Failed_,
            _UninstallStarted,
            _UninstallError_,
            _UninstallOverallError_,
            _UninstallCompleted_,
            _InstallUpgradeCompleted_,
            // Named by the callers that raise these events.
            ContinuesInstallStatus,
            /// <summary>
            /// These continue after ContinuesInstallStatus at 7, so uninstallUpdaterEx is 8 and
            /// uninstallUpdaterMsi is 9.
            /// </summary>
            uninstallUpdaterEx,
            uninstallUpdaterMsi
        }
        #endregion

        #region ConfigUpdateEvent
        /// <summary>
        /// The Config  update events
        /// </summary>
        public enum ConfigUpdateEvent
        {
            /// <summary>
            /// SucceededUpdating_ is 0 and FailedUpdating_ is 1, so a default value reads as
            /// success.
            /// </summary>
            SucceededUpdating_,
            FailedUpdating_
        }
        #endregion

        #region BackupRestoreEvent

        /// <summary>
        /// The Backup Restore events
        /// </summary>
        public enum BackupRestoreEvent
        {
            /// <summary>
            /// Values run from 0 to 20: ScheduledScanInitiated is 11, UserClickedMyAccountButton is
            /// 15, BACKUPNOW_CAMPAIGN_CLICK is 16 and Restore_Start is 20.
            /// </summary>
            UserVisitedOverViewPage,
            UserInitiatedBackup,
            UserInitiatedShellBackup,
            OutOfQuota,
            AddMoreStoragePromotionDisplayed,
            UserClickedAddMoreStorage,
            UserClickedManageFiles,
            UserClickedHowToFreeSpaceHelp,
            UserInitiatedRestore,
            UserEnabledSchedular,
            UserDisabledSchedular,
            ScheduledScanInitiated,
            UserClickedSignIn,
            UserVisitedSummaryReport,
            UserVisitedHistoryReport,
            UserClickedMyAccountButton,
            // Named by the callers that raise these events.
            BACKUPNOW_CAMPAIGN_CLICK,
            BACKUPNOW_CAMPAIGN_TOOLTIP_DISPLAY,
            Backup_Start,
            History_View,
            Restore_Start
        }
        #endregion

        #region MessagesEvent
        /// <summary>
        /// The messages events
        /// </summary>
        public enum MessagesEvent
        {
            /// <summary>
            /// IPMShownToUser_ is 0 and UserClickedWTP_IPM_Button is 4; the members below continue
            /// from FeatureEnableProtection at 5 to Msg_Tuneup_ScheduledScanMissed at 10, with Msg_
            /// at 6.
            /// </summary>
            IPMShownToUser_,
            UserClicked_ScheduledScanDetectonIPM_Button,
            UserClicked_EnableProtectionIPM_Button,
            UserClickedCamMicIPM_Button,
            UserClickedWTP_IPM_Button,
            // Named by the callers that raise these events.
            FeatureEnableProtection,
            Msg_,
            Msg_Security_AlertCamMic_Dismiss,
            Msg_Security_ProtectionOFF,
            Msg_TrayModal_Dismiss,
            Msg_Tuneup_ScheduledScanMissed
        }
        #endregion

        #region CommandEvent
        /// <summary>
        /// This enum has no XML summary, unlike its neighbours.
        /// </summary>
        public enum CommandEvent
        {
            /// <summary>
            /// This is the only member, so it is 0 and equals default(CommandEvent).
            /// </summary>
            CommandReceived_
        }
        #endregion

        #region ParantelControlsEvent
        /// <summary>
        /// The parantel control events
        /// </summary>
        public enum ParantelControlEvent
        {
            /// <summary>
            /// UserVisitedOverViewPage is 0, UserChangedFilterFrom_To_ is 5 and filterBetaVersion
            /// is 6.
            /// </summary>
            UserVisitedOverViewPage,
            UserEnabledProtection,
            UserDisabledProtection,
            UserClickedSignIn,
            UserVisitedReports,
            UserChangedFilterFrom_To_,
            // Named by the callers that raise these events.
            filterBetaVersion
        }
        #endregion

        #region VPNEvent

        /// <summary>
        /// The events related to VPN
        /// </summary>
        public enum VPNEvent
        {
            UserVisitedOverViewPage,
            UserClickedMyAccountButton,
            UserClickedLaunchVPNAppButton,
            UserClickedEnableWifiProtection,
            UserClickedDisableWifiProtection,
            UserClickedConnectButton,
            UserClickedDisConnectButton,
            UserClickedLeaveUnprotected,
            UserClickedVisitLocationServicesFromReport,
            UserVisitedHistoryReport,
            WiFiNetworkDetected,
            WiFiNetworkIsTrusted,
            AccessToLocationServicesIsRequired,

            /// <summary>
            /// The blank line does not restart the count: IPCInitSuccceeded is 13, IPCInitFailed 14
            /// and IPCDisconnected 15, and the two members below are 16 and 17.
            /// </summary>
            IPCInitSuccceeded,
            IPCInitFailed,
            IPCDisconnected,
            // Named by the callers that raise these events.
            GraphTrafficButtonPressed,
            VPNEed2LogonUI2

        }

        #endregion

        #region PasswordManagerEvent

        /// <summary>
        /// The events related to password manager feature
        /// </summary>
        public enum PasswordManagerEvent
        {
            /// <summary>
            /// The same two names as IdentityProtectionEvent, with the same values 0 and 1, but a
            /// separate type, so neither converts to the other without a cast.
            /// </summary>
            UserVisitedOverViewPage,
            UserClickedMyAccountButton
        }

        #endregion

        #region IdentityPEvent

        /// <summary>
        /// The events related to identity protection feature
        /// </summary>
        public enum IdentityProtectionEvent
        {
            /// <summary>
            /// UserVisitedOverViewPage is 0 and UserClickedMyAccountButton is 1, just as in
            /// PasswordManagerEvent.
            /// </summary>
            UserVisitedOverViewPage,
            UserClickedMyAccountButton
        }

        #endregion

        #region NotificationCentreEvent
        /// <summary>
        /// UserClickedDismiss_ is 0, UserClickedDismissAll 1 and UserClicked_Button 2.
        /// </summary>
        public enum NotificationCenterEvent
        {
            UserClickedDismiss_,
            UserClickedDismissAll,
            UserClicked_Button
        }
        #endregion

        public enum EventComponentID
        {
            /// <summary>
            /// Unknown is explicitly 0 and MalwareScanner is 5; the caller-named members continue
            /// from Application at 6 to fGatewayService at 26.
            /// </summary>
            Unknown = 0,
            ManagementConsole,
            ControlCenter,
            Tray,
            Setup,
            MalwareScanner,
            // Named by the callers that raise these events.
            Application,
            BACKUP,
            CTComponent,
            Cloud,
            Endpoint,
            EnforcedSystemEvents,
            EventComponentIDIPM,
            EventComponentID_Account,
            FeatureScan,
            General,
            MSA,
            Messages,
            Milero,
            Plugin,
            SM,
            User,
            VPN,
            VPNUI,
            WRPM,
            WindowsFirewallComponent,
            fGatewayService
        }

        public enum EventFeatureID
        {
            /// <summary>
            /// Unknown gets 0 implicitly as the first member, and VPN is 24; the caller-named block
            /// then runs from CC_GENERAL at 25 to WindowsFirewall at 33.
            /// </summary>
            Unknown,
            Pages,
            Devices,
            GlobalPolicies,
            MyAccount,
            License,
            TrayOperation,
            Install,
            Uninstall,
            ContentUpdate,
            ConfigUpdate,
            Security,
            BackupRestore,
            Performance,
            Vulnerability,
            ParantelControl,
            Messages,
            Commands,
            ATC,
            OnAccess,
            WebShield,
            NotificationCenter,
            PasswordManager,
            IdentityProtection,
            VPN,
            // Named by the callers that raise these events.
            CC_GENERAL,
            EV_FEATURE_ALERTS_SETTINGS,
            FID_SAE,
            LiveActions,
            Scam,
            SystemHealth_ItemDetailsPage,
            TheftProtection,
            WarrantyButton,
            WindowsFirewall
        }

        #region SetupEvent
        /// <summary>
        /// The setup event
        /// </summary>
        public enum SetupEvent
        {
            /// <summary>
            /// SetupOk is 0, so a default SetupEvent reads as success; ERR_INSTALL_UPGRADE is last,
            /// at 27.
            /// </summary>
            SetupOk,
            SetupOkRebootRequired,
            SetupFailedError_,
            SetupPackageWithEmbeddedKeyExpired,
            SetupPackageWithEmbeddedKey,
            MicrosotStoreInstall,
            CompetitorRemovalSucceeded_,
            CompetitorRemovalSucceededRebootRequired_,
            CompetitorRemovalFailed_,
            UserClickedCustomInstall,
            UserClickedCustomUnInstall,
            UserClickedViewEULA,
            UserAbortedSetup,
            ImportNodeID_,
            OnNewerVersionDownloadSucceeded,
            /// <summary>
            /// OnNewerVersionDownloadFailed_ (15) and OnNewerVersionDownloadFailed (16) differ only
            /// by the trailing underscore and are distinct values.
            /// </summary>
            OnNewerVersionDownloadFailed_,
            OnNewerVersionDownloadFailed,
            VPNInstallExitCode_,
            VPNDotNetFrameworkVerNotMatch,
            ARMProcessorNotSupported,
            SelfUninstall,
            OnTopDuringPendingReboot,
            SeatCountExceededDialogShown,
            UserClickedSeatCountExceededAddDevice,
            UserClickedSeatCountExceededManageDevice,
            UserClickedSeatCountExceededEnterNewKeyCode,
            UserClickedSeatCountExceededRetry,
            // Named by the callers that raise these events.
            ERR_INSTALL_UPGRADE
        }
        #endregion

        #region ScamEvent
        /// <summary>
        /// Scam protection telemetry tags; the Scan* names are prefixes that the scan appends its
        /// value to.
        /// </summary>
        public enum ScamEvent
        {
            /// <summary>
            /// ScamProtectionAppVisited is 0 and Cache is 4; the Scan* prefixes run from
            /// ScanRetCode at 5 to ScanScore at 9.
            /// </summary>
            ScamProtectionAppVisited,
            ScamProtectionMobileApp,
            ScamProtectionMobileAppGooglePlayNowClicked,
            ScamProtectionMobileAppAppStoreNowClicked,
            Cache,
            ScanRetCode,
            ScanActualScanTime,
            ScanFile_Size,
            ScanObjectPathExtension,
            ScanScore
        }
        #endregion

    }
}
