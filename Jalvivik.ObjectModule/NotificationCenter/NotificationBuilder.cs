/*
 * Builds ReportLineNotificationCenter entries for a notification center. It covers subscription
 * expiry, feature errors and warnings, scan and detection results, tips and campaign messages.
 * Each builder is a static method in a nested class that fills one object initializer. Titles,
 * texts and button labels come from ResourceMgr or CDLPRemediationUtils. Most IDs come from
 * ReportLineNotificationCenter.GetNotificationID with a suffix that is a NotificationID constant,
 * a command name or a fresh GUID. Builders log caught exceptions and mostly return null, and
 * GetRefreshSubscriptionNotification calls the subscription builders only to borrow their titles.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.AVPackets;
using Jalvivik.ObjectModule.SupportPageCDLP;
using Jalvivik.ObjectModule.Tuneup;
using Jalvivik.ObjectModule.WSAIPMs;
using Jalvivik.ObjectModule.WTPIPMs;
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.NotificationCenter
{
    /// <summary>
    /// Holds no instance state: all builders are static members of nested classes. The only shared
    /// data are the static fields below, which the nested builders read without any locking.
    /// </summary>
    public class NotificationBuilder
    {
        /// <summary>
        /// Lifetime in days for scan and detection result notifications. Those builders pass it to
        /// DateTime.Now.AddDays, so a result built now expires eight days later, unless its builder
        /// picks DateTime.MaxValue for an unresolved outcome.
        /// </summary>
        private static readonly double _scanDetectionExpirationDays = 8.0;

        private static int _tuneupTipDaysAfterInstall = 5;
        /// <summary>
        /// Static, process-wide value with no range check. A set from any caller changes it for
        /// every later reader, and zero or negative values are stored as given.
        /// </summary>
        public static int TuneupTipDaysAfterInstall
        {
            get { return _tuneupTipDaysAfterInstall; }
            set { _tuneupTipDaysAfterInstall = value; }
        }

        private static int _vulnerabilityTipDaysAfterInstall = 4;
        /// <summary>
        /// Same pattern as TuneupTipDaysAfterInstall: a static backing field behind an unchecked
        /// getter and setter, so all callers share one value.
        /// </summary>
        public static int VulnerabilityTipDaysAfterInstall
        {
            get { return _vulnerabilityTipDaysAfterInstall; }
            set { _vulnerabilityTipDaysAfterInstall = value; }
        }

        /// <summary>
        /// Fixed identifiers that builders pass as suffixes to GetNotificationID or, for
        /// RefreshSubscription, use directly as the ID. They are public static fields without
        /// readonly, so an assignment changes the ID that every later notification of that kind
        /// receives.
        /// </summary>
        public static class NotificationID
        {
            public static string SecurityScanTip = "4FD73454-8724-45F5-A40D-0B4E45D27AB5";
            public static string SecurityPendingRebootWarn = "79D33288-F752-4A48-B3E8-C261D0E595DA";
            public static string FirstOptimizationScanStarted = "B62D6C7E-523C-4C92-8658-6570EB376A1D";
            public static string FirstOptimizationScanCompleted = "C47A9D64-2E17-4B53-B335-E4034BCD64DB";

            public static string TuneupScanTip = "BC6A5254-EE00-4303-9989-B2D4FE708ADC";
            public static string VulnerabilityScanTip = "C2442597-A6B0-4277-A46F-B1A0FEF7636B";

            public static string NotificationsDisabledTip = "D671DFDE-15E7-466D-AC44-289D29B93DE3";
            public static string SubscriptionNearExpiration = "D6EB48C4-B58F-4BE6-A623-1F720870D18F";
            public static string SubscriptionExpiredExpiration = "5F279701-B549-4147-99E1-1637A5C341AD";
            /// <summary>
            /// Used as the whole ID in GetRefreshSubscriptionNotification, with no feature prefix,
            /// so the refresh prompt carries this same ID whatever feature type it is built for.
            /// </summary>
            public static string RefreshSubscription = "48C467BF-9AF2-4E64-B109-8FB682DC7D20";
        }

        /// <summary>
        /// Builds subscription-expiry notifications. Both builders offer a Renew button, put the
        /// renewal URL in ExtraData and the day count in PrivateData. They differ in title wording,
        /// severity and expiry.
        /// </summary>
        public class Subscription
        {
            /// <summary>
            /// Builds the warning for a subscription with dayToExpiration days left. The ID suffix
            /// is fixed, so for a given feature type every call yields the same ID regardless of
            /// the day count.
            /// </summary>
            public static ReportLineNotificationCenter GetNearExpirationNotification(ProductType productType, FeatureType featureType, int dayToExpiration)
            {
                try
                {
                    var subtitle = "";
                    var highlighted = "";
                    // Zero and one get dedicated texts, and every other value, including
                    // negatives, uses the tokenized X-days text with the number inserted. For
                    // example, 5 gives the X-days title with token "5" and highlight "5", while -2
                    // gives that same text with "-2".
                    if (dayToExpiration == 0)
                    {
                        subtitle = ResourceMgr.Instance.GetValue("JID_SubscriptionExpiredToday");
                        highlighted = ResourceMgr.Instance.GetValue("JID_Today");
                    }
                    else if (dayToExpiration == 1)
                    {
                        subtitle = ResourceMgr.Instance.GetStringValue("JID_SubscriptionExpiresTomorrow");
                        highlighted = ResourceMgr.Instance.GetStringValue("JID_Tomorrow");
                    }
                    else
                    {
                        subtitle = ResourceMgr.Instance.GetTokendStringValue("JID_SubscriptionWillExpireInXDays", new List<string> { dayToExpiration.ToString() });
                        highlighted = dayToExpiration.ToString();
                    }

                    // UIRenewSubscription is read once, and its URL goes to ExtraData, with null
                    // or empty mapped to "". If the property itself returned null, reading URL
                    // would throw and the method would log and return null.
                    var FM = ProductSupportHelper.UIRenewSubscription;
                    // Severity and expiry hinge on the same comparison with
                    // LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity. Were that
                    // setting 3, a value of 5 gives Medium severity and an expiry two days from
                    // now. A value of 3, 1 or 0 gives High severity and an ExpirationTime of
                    // DateTime.MaxValue.
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, NotificationBuilder.NotificationID.SubscriptionNearExpiration),
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.Renew,
                        Severity = dayToExpiration > LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity ? ReportSeverity.Medium : ReportSeverity.High,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.Renew, featureType),
                        ButtonAction = RemediationCommand.Renew.ToString(),
                        Title = subtitle,
                        SubTitle = "",
                        Text = ResourceMgr.Instance.GetTokendStringValue("JID_SubscriptionExpiredText", new List<string> { OMCommon.ProductTypeToProductName(productType, "Unknown") }),
                        HighlightedText = highlighted,
                        ExpirationTime = dayToExpiration > LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity ? DateTime.Now.AddDays(2) : DateTime.MaxValue,
                        PrivateData = dayToExpiration.ToString(),
                        ExtraData = !string.IsNullOrEmpty(FM.URL) ? FM.URL : ""
                    };
                }
                catch (Exception ex)
                {
                    // Every exception from resource lookups, helper calls or the initializer is
                    // caught here, and only its message is logged. The method then falls through
                    // to return null, the failure result shared by all builders in this file
                    // except isWTPIPMNotification and WTPIPMMessages.GetNotification.
                    Logger.Instance.Error("NotificationBuilder GetNearExpirationNotification Error:" + ex.Message);
                }
                // Null is the only failure signal, so callers must check for it and cannot tell
                // which step failed.
                return null;
            }

            /// <summary>
            /// Builds the notice for a subscription that has already expired. Unlike the
            /// near-expiration builder, severity is always High and HighlightedText is empty.
            /// ExpirationTime is not set, so it keeps whatever default ReportLineNotificationCenter
            /// gives it.
            /// </summary>
            public static ReportLineNotificationCenter GetExpiredNotification(ProductType productType, FeatureType featureType, int dayToExpiration)
            {
                try
                {
                    // Zero days selects the expired-today text, and every other value, positive or
                    // negative, gets the generic expired text.
                    var subtitle = dayToExpiration == 0
                        ? ResourceMgr.Instance.GetValue("JID_SubscriptionExpiredToday")
                        : ResourceMgr.Instance.GetStringValue("JID_SubscriptionExpired");

                    // Same URL handling as the near-expiration builder: the URL or "" goes to
                    // ExtraData.
                    var FM = ProductSupportHelper.UIRenewSubscription;
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, NotificationBuilder.NotificationID.SubscriptionExpiredExpiration),
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.Renew,
                        Severity = ReportSeverity.High,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.Renew, featureType),
                        ButtonAction = RemediationCommand.Renew.ToString(),
                        Title = subtitle,
                        SubTitle = "",
                        Text = ResourceMgr.Instance.GetTokendStringValue("JID_SubscriptionExpiredText", new List<string> { OMCommon.ProductTypeToProductName(productType, "Unknown") }),
                        HighlightedText = "",
                        PrivateData = dayToExpiration.ToString(),
                        ExtraData = !string.IsNullOrEmpty(FM.URL) ? FM.URL : ""
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetExpiredNotification Error:" + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Builds high-severity error notifications whose title, text and button label all come
        /// from CDLPRemediationUtils for the given command and feature.
        /// </summary>
        public class FeatureError
        {
            /// <summary>
            /// An expirationInDays of exactly -1.0 is the never-expires sentinel and maps to
            /// DateTime.MaxValue. Any other value, including 0 or other negatives, is added to
            /// DateTime.Now, so 0 expires at once and 1.5 expires 36 hours after creation. A value
            /// large enough to overflow DateTime makes AddDays throw. A null privateData makes
            /// string.Copy throw. Either way the method ends by logging and returning null.
            /// </summary>
            public static ReportLineNotificationCenter GetErrorNotification(ProductType productType, FeatureType featureType, RemediationCommand remediationCommand, double expirationInDays = -1.0d, string privateData = "")
            {
                try
                {
                    // The ID suffix is the command name, so two errors for the same feature and
                    // command share an ID, while different commands on one feature get distinct
                    // IDs. InstallService is the only command for which the button is hidden.
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, remediationCommand.ToString()),
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = remediationCommand,
                        Severity = ReportSeverity.High,
                        ShowButton = remediationCommand != RemediationCommand.InstallService,
                        ButtonName = CDLPRemediationUtils.GetButtonName(remediationCommand, featureType),
                        ButtonAction = remediationCommand.ToString(),
                        Title = CDLPRemediationUtils.GetTitle(remediationCommand, featureType),
                        SubTitle = "",
                        Text = CDLPRemediationUtils.GetText(remediationCommand, featureType),
                        HighlightedText = "",
                        ExpirationTime = expirationInDays == -1.0d ? DateTime.MaxValue : DateTime.Now.AddDays(expirationInDays),
                        PrivateData = string.Copy(privateData)
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetErrorNotification Error:" + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Builds medium-severity warnings about feature state: not running, outdated scan, pending
        /// reboot, protection disabled, not installed, and detection set to ask the user.
        /// </summary>
        public class FeatureWarning
        {
            /// <summary>
            /// Uses the StartService command name as the ID suffix, giving one ID per feature type
            /// for this warning. No ExpirationTime is set. string.Copy throws on a null
            /// privateData, which ends in a logged error and a null result.
            /// </summary>
            public static ReportLineNotificationCenter GetFeatureNotRunningWarningNotification(ProductType productType, FeatureType featureType, string privateData)
            {
                try
                {
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, RemediationCommand.StartService.ToString()),
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.StartService,
                        Severity = ReportSeverity.Medium,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.StartService, featureType),
                        ButtonAction = RemediationCommand.StartService.ToString(),
                        Title = CDLPRemediationUtils.GetTitle(RemediationCommand.StartService, featureType),
                        SubTitle = "",
                        Text = CDLPRemediationUtils.GetText(RemediationCommand.StartService, featureType),
                        HighlightedText = "",
                        PrivateData = string.Copy(privateData)
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetFeatureNotRunningWarningNotification Error:" + ex.Message);
                }
                return null;
            }

            /// <summary>
            /// scanFixIntervalDays feeds the expiry: the interval plus
            /// GlobalVar.SecureIntervalFactorDays plus two more days. For an interval of 7 and a
            /// factor of 3, the warning expires 12 days after creation. Clicking its Scan button
            /// dismisses it.
            /// </summary>
            public static ReportLineNotificationCenter GetOutdatedScanWarnningNotification(ProductType productType, FeatureType featureType, double scanFixIntervalDays)
            {
                try
                {
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, RemediationCommand.Scan.ToString()),
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.Scan,
                        Severity = ReportSeverity.Medium,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.Scan, featureType),
                        ButtonAction = RemediationCommand.Scan.ToString(),
                        Title = CDLPRemediationUtils.GetTitle(RemediationCommand.Scan, featureType),
                        SubTitle = "",
                        Text = CDLPRemediationUtils.GetText(RemediationCommand.Scan, featureType),
                        HighlightedText = "",
                        ExpirationTime = DateTime.Now.AddDays(scanFixIntervalDays + GlobalVar.SecureIntervalFactorDays + 2),
                        OnButtonClickDismissNotification = true
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetOutdatedScanWarnningNotification Error:" + ex.Message);
                }
                return null;
            }

            /// <summary>
            /// message is used unchanged as Text, and pendingRebootCount becomes the highlighted
            /// text, so a count of 0 shows "0" rather than an empty highlight.
            /// </summary>
            public static ReportLineNotificationCenter GetRebootRequiredWarningNotification(ProductType productType, FeatureType featureType, string message, int pendingRebootCount)
            {
                try
                {
                    // The suffix joins the RebootNow command name and the
                    // SecurityPendingRebootWarn constant with an underscore. This gives an ID
                    // distinct from an error built by GetErrorNotification with RebootNow, whose
                    // suffix is the command name alone.
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, RemediationCommand.RebootNow.ToString() + "_" + NotificationBuilder.NotificationID.SecurityPendingRebootWarn),
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.RebootNow,
                        Severity = ReportSeverity.Medium,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.RebootNow, featureType),
                        ButtonAction = RemediationCommand.RebootNow.ToString(),
                        Title = CDLPRemediationUtils.GetTitle(RemediationCommand.RebootNow, featureType),
                        SubTitle = "",
                        Text = message,
                        HighlightedText = pendingRebootCount.ToString(),
                        OnButtonClickDismissNotification = true
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetRebootRequiredWarningNotification Error:" + ex.Message);
                }
                return null;
            }

            /// <summary>
            /// Uses the same expiry rule as GetErrorNotification: exactly -1.0 means
            /// DateTime.MaxValue, and any other value is added to now. privateData is assigned
            /// directly, so unlike the not-running warning a null value does not throw here.
            /// </summary>
            public static ReportLineNotificationCenter GetEnableProtectionWarningNotification(ProductType productType, FeatureType featureType, string privateData = "", double expirationInDays = -1.0d)
            {
                try
                {
                    var warning = (ReportLineNotificationCenter)null;
                    warning = new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, RemediationCommand.Enable.ToString()), // Every time when turned on and off, notification will be added and removed
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.Enable,
                        Severity = ReportSeverity.Medium,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.Enable, featureType),
                        ButtonAction = RemediationCommand.Enable.ToString(),
                        Title = CDLPRemediationUtils.GetTitle(RemediationCommand.Enable, featureType),
                        SubTitle = "",
                        Text = CDLPRemediationUtils.GetText(RemediationCommand.Enable, featureType),
                        HighlightedText = "",
                        ExpirationTime = expirationInDays == -1.0d ? DateTime.MaxValue : DateTime.Now.AddDays(expirationInDays),
                        PrivateData = privateData
                    };
                    //Location
                    if (!string.IsNullOrEmpty(privateData) && privateData == GlobalVar.MicrosoftSettingsCommand.Location)
                    {
                        // When privateData equals the location settings command, the generic
                        // Enable texts are overwritten with the location-services button name,
                        // title and message. The ID, command and button action stay Enable, and
                        // the generic texts are still computed first.
                        warning.ButtonName = ResourceMgr.Instance.GetStringValue("JID_EnableLoctionServicesButtonName");
                        warning.Title = ResourceMgr.Instance.GetStringValue("JID_EnableLocationServicesTitle");
                        warning.Text = ResourceMgr.Instance.GetStringValue("JID_EnableLocationServicesMsg");
                    }
                    // Returns the same object whether or not the location texts replaced the
                    // generic ones.
                    return warning;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetEnableProtectionWarningNotification Error:" + ex.Message);
                }
                return null;
            }

            /// <summary>
            /// Builds the not-installed warning with the InstallService command, button and texts.
            /// Its ID suffix is the Enable command name, so for a given feature it gets the same ID
            /// as GetEnableProtectionWarningNotification.
            /// </summary>
            public static ReportLineNotificationCenter GetNotInstalledWarningNotification(ProductType productType, FeatureType featureType)
            {
                try
                {
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, RemediationCommand.Enable.ToString()), // Every time when turned on and off, notification will be added and removed
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.InstallService,
                        Severity = ReportSeverity.Medium,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.InstallService, featureType),
                        ButtonAction = RemediationCommand.InstallService.ToString(),
                        Title = CDLPRemediationUtils.GetTitle(RemediationCommand.InstallService, featureType),
                        SubTitle = "",
                        Text = CDLPRemediationUtils.GetText(RemediationCommand.InstallService, featureType),
                        HighlightedText = "",
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetNotInstalledWarningNotification Error:" + ex.Message);
                }
                return null;
            }

            /// <summary>
            /// Builds a text-only warning: no button, an empty title and
            /// RemediationCommand.Invalid, with the text taken from the report-only detection
            /// resource. The fixed suffix gives one ID per feature type.
            /// </summary>
            public static ReportLineNotificationCenter GetDetectionActionIsAskUserWarningNotification(ProductType productType, FeatureType featureType)
            {
                try
                {
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, "DetectionActionIsAskUser"), // Every time when turned on and off, notification will be added and removed
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.Invalid,
                        Severity = ReportSeverity.Medium,
                        ShowButton = false,
                        ButtonName = "",
                        ButtonAction = "",
                        Title = "",
                        SubTitle = "",
                        Text = ResourceMgr.Instance.GetStringValue("JID_ReportOnlyDetectActionWarnning"),
                        HighlightedText = "",
                        OnButtonClickDismissNotification = false,
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetRebootRequiredWarningNotification Error:" + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Builds result notifications for antivirus scans, real-time detections and tune-up or
        /// vulnerability scans. They all set RestrictedByQueueSize and
        /// DeletableFromCacheWhenDismissed, use the DateTime time format and dismiss on button
        /// click.
        /// </summary>
        public class ScanCompleted
        {
            public static ReportLineNotificationCenter GetOnDemandScanStarted(ProductType productType, FeatureType featureType, AVUtils.ScanMode scanMode)
            {
                try
                {
                    // Only the learning scan mode gets a started notice. Any other mode returns
                    // null without logging, the same value a failure produces, so callers cannot
                    // tell the two apart.
                    if (scanMode != AVUtils.ScanMode.scanModeLearningScan)
                    {
                        return null;
                    }
                    // The fixed FirstOptimizationScanStarted suffix gives one ID per feature type.
                    // ShowButton is false, yet the button name and action are still filled in for
                    // ViewScanReport.
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, NotificationBuilder.NotificationID.FirstOptimizationScanStarted),
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.ViewScanReport,
                        Severity = ReportSeverity.Normal,
                        ShowButton = false,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.ViewScanReport, featureType),
                        ButtonAction = RemediationCommand.ViewScanReport.ToString(),
                        PrivateData = "", // Not display threat count
                        ExtraData = "", // not threat notification type, will be used for filtering on UI.
                        Title = ResourceMgr.Instance.GetStringValue("JID_OptimizationScanRunning"),
                        SubTitle = "",
                        Text = ResourceMgr.Instance.GetStringValue("JID_OptimizationWillNotifyWhenScanCompletes"),
                        HighlightedText = "",
                        TimeFormat = ReportTimeFormat.DateTime,
                        RestrictedByQueueSize = true,
                        ExpirationTime = DateTime.Now.AddDays(NotificationBuilder._scanDetectionExpirationDays),
                        DeletableFromCacheWhenDismissed = true,
                        OnButtonClickDismissNotification = true
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetOnDemandScanStarteddScanCompletedWarnNormalNotification Error: " + ex.Message, false);
                }
                return null;
            }

            /// <summary>
            /// Builds the completion notice for an on-demand scan from its conclude packet. The ID
            /// and title depend on whether it was the learning scan. Severity depends on whether
            /// anything is still infected, and the text on the detected count together with that
            /// infection state.
            /// </summary>
            public static ReportLineNotificationCenter GetOnDemandScanCompletedWarnNormalNotification(ProductType productType, FeatureType featureType, AVConcludeScanPacket concludeScanPacket)
            {
                try
                {
                    var notificationId = "";
                    var title = "";
                    // A learning scan uses the fixed FirstOptimizationScanCompleted suffix, so its
                    // completions for one feature share an ID. Any other scan gets a fresh GUID
                    // suffix and therefore a new ID on every call.
                    if (concludeScanPacket._ScanMode == AVUtils.ScanMode.scanModeLearningScan)
                    {
                        notificationId = ReportLineNotificationCenter.GetNotificationID(featureType, NotificationBuilder.NotificationID.FirstOptimizationScanCompleted);
                        title = ResourceMgr.Instance.GetStringValue("JID_OptimizationScanCompleted");
                    }
                    else
                    {
                        notificationId = ReportLineNotificationCenter.GetNotificationID(featureType, System.Guid.NewGuid().ToString());
                        title = ResourceMgr.Instance.GetStringValue("JID_OnDemandScanCompleted");
                    }
                    // Severity rests only on TotalStillInfected: 0 gives Normal and any other
                    // value gives Medium. MalwaresDetected does not enter into it.
                    var severity = concludeScanPacket.TotalStillInfected == 0 ? ReportSeverity.Normal : ReportSeverity.Medium;
                    var subTitle = "";
                    // Both branches split the text three ways: none detected, exactly one, or
                    // more, and the plural texts take the count as a token. For example, a regular
                    // scan with MalwaresDetected 4 and TotalStillInfected 0 gets the
                    // few-threats-resolved text with token "4", Normal severity, highlight "4" and
                    // a visible button.
                    if (concludeScanPacket._ScanMode == AVUtils.ScanMode.scanModeLearningScan)
                    {
                        if (concludeScanPacket.MalwaresDetected == 0)
                        {
                            subTitle = ResourceMgr.Instance.GetStringValue("JID_FirstAVScanCompletedNoThreats");
                        }
                        else if (concludeScanPacket.MalwaresDetected == 1)
                        {
                            if (concludeScanPacket.TotalStillInfected > 0)
                            {
                                subTitle = ResourceMgr.Instance.GetStringValue("JID_FirstAVScanCompletedOneMalwareDetected");
                            }
                            else
                            {
                                subTitle = ResourceMgr.Instance.GetStringValue("JID_FirstAVScanCompletedOneMalwareDisinfected");
                            }
                        }
                        else
                        {
                            if (concludeScanPacket.TotalStillInfected > 0)
                            {
                                subTitle = ResourceMgr.Instance.GetTokendStringValue("JID_FirstAVScanCompletedSomeMalwaresDetected", new List<string> { concludeScanPacket.MalwaresDetected.ToString() });
                            }
                            else
                            {
                                subTitle = ResourceMgr.Instance.GetTokendStringValue("JID_FirstAVScanCompletedSomeMalwaresDisinfected", new List<string> { concludeScanPacket.MalwaresDetected.ToString() });
                            }
                        }
                    }
                    else
                    {
                        if (concludeScanPacket.MalwaresDetected == 0)
                        {
                            subTitle = ResourceMgr.Instance.GetStringValue("JID_AVScanCompletedNoThreats");
                        }
                        else if (concludeScanPacket.MalwaresDetected == 1)
                        {
                            if (concludeScanPacket.TotalStillInfected > 0)
                            {
                                subTitle = ResourceMgr.Instance.GetStringValue("JID_OneThreatDetectedByOnDemandScan");
                            }
                            else
                            {
                                subTitle = ResourceMgr.Instance.GetStringValue("JID_OneThreatResolvedByOnDemandScan");
                            }
                        }
                        else
                        {
                            if (concludeScanPacket.TotalStillInfected > 0)
                            {
                                subTitle = ResourceMgr.Instance.GetTokendStringValue("JID_FewThreatsDetectedByOnDemandScan", new List<string> { concludeScanPacket.MalwaresDetected.ToString() });
                            }
                            else
                            {
                                subTitle = ResourceMgr.Instance.GetTokendStringValue("JID_FewThreatsResolvedByOnDemandScan", new List<string> { concludeScanPacket.MalwaresDetected.ToString() });
                            }
                        }
                    }

                    // PrivateData carries the source scan ID for a remediation scan that has one,
                    // and otherwise the packet's channel ID. The button and the highlighted count
                    // appear only when something was detected. Every outcome expires eight days
                    // after creation.
                    return new ReportLineNotificationCenter()
                    {
                        ID = notificationId,
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.ViewScanReport,
                        Severity = severity,
                        ShowButton = concludeScanPacket.MalwaresDetected != 0,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.ViewScanReport, featureType),
                        ButtonAction = RemediationCommand.ViewScanReport.ToString(),
                        PrivateData = concludeScanPacket.RemediateScan && !string.IsNullOrEmpty(concludeScanPacket.SourceScanID) ? concludeScanPacket.SourceScanID : concludeScanPacket.channelid,
                        ExtraData = NotificationExtraData.ThreatDetected.ToString(),
                        Title = title,
                        SubTitle = "",
                        Text = subTitle,
                        HighlightedText = concludeScanPacket.MalwaresDetected > 0 ? concludeScanPacket.MalwaresDetected.ToString() : "",
                        TimeFormat = ReportTimeFormat.DateTime,
                        RestrictedByQueueSize = true, // Can not exceed Queue Size
                        ExpirationTime = DateTime.Now.AddDays(NotificationBuilder._scanDetectionExpirationDays),
                        DeletableFromCacheWhenDismissed = true,
                        OnButtonClickDismissNotification = true
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetOnDemandScanCompletedWarnNormalNotification Error: " + ex.Message, false);
                }
                return null;
            }

            /// <summary>
            /// Builds a notification for one real-time detection packet. ItemStillInfected drives
            /// severity, title, text family and expiry. A still-infected item gives Medium and
            /// DateTime.MaxValue, and a resolved one gives Normal and eight days.
            /// </summary>
            public static ReportLineNotificationCenter GetRealTimeDetectionWarnNotification(ProductType productType, FeatureType featureType, AVMalwareDetectPacket malwareDetectPacket)
            {
                try
                {
                    var subTitle = "";
                    var severity = malwareDetectPacket.ItemStillInfected ? ReportSeverity.Medium : ReportSeverity.Normal;
                    // Any count other than exactly 1, including 0, takes the plural text with the
                    // count inserted. A count of 0 also leaves HighlightedText empty.
                    if (malwareDetectPacket.ItemStillInfected)
                    {
                        if (malwareDetectPacket.MalwaresDetected == 1)
                        {
                            subTitle = ResourceMgr.Instance.GetStringValue("JID_OneThreatDetectedByRealtimeShield");
                        }
                        else
                        {
                            subTitle = ResourceMgr.Instance.GetTokendStringValue("JID_FewThreatsDetectedByRealtimeShield", new List<string> { malwareDetectPacket.MalwaresDetected.ToString() });
                        }
                    }
                    else
                    {
                        if (malwareDetectPacket.MalwaresDetected == 1)
                        {
                            subTitle = ResourceMgr.Instance.GetStringValue("JID_OneThreatResolvedByRealtimeShield");
                        }
                        else
                        {
                            subTitle = ResourceMgr.Instance.GetTokendStringValue("JID_FewThreatsResolvedByRealtimeShield", new List<string> { malwareDetectPacket.MalwaresDetected.ToString() });
                        }
                    }

                    // Each call gets a fresh GUID suffix, so every detection becomes a separate
                    // entry. The packet's ScanID goes to PrivateData, and the button is always
                    // shown.
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, System.Guid.NewGuid().ToString()),
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.ViewScanReport,
                        Severity = severity,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.ViewScanReport, featureType),
                        ButtonAction = RemediationCommand.ViewScanReport.ToString(),
                        PrivateData = malwareDetectPacket.ScanID,
                        ExtraData = NotificationExtraData.ThreatDetected.ToString(),
                        Title = malwareDetectPacket.ItemStillInfected ? ResourceMgr.Instance.GetStringValue("JID_ThreatDetected2") : ResourceMgr.Instance.GetStringValue("JID_ThreatResolved2"),
                        SubTitle = "",
                        Text = subTitle,
                        HighlightedText = malwareDetectPacket.MalwaresDetected > 0 ? malwareDetectPacket.MalwaresDetected.ToString() : "",
                        TimeFormat = ReportTimeFormat.DateTime,
                        RestrictedByQueueSize = true, // Can not exceed Queue Size
                        ExpirationTime = malwareDetectPacket.ItemStillInfected ? DateTime.MaxValue : DateTime.Now.AddDays(NotificationBuilder._scanDetectionExpirationDays),
                        DeletableFromCacheWhenDismissed = true,
                        OnButtonClickDismissNotification = true
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetRealTimeDetectionWarnNotification Error: " + ex.Message, false);
                }
                return null;
            }

            /// <summary>
            /// Builds the completion notice for a tune-up or vulnerability scan from its response
            /// packet alone: the caller supplies no product or feature type.
            /// </summary>
            public static ReportLineNotificationCenter GetTuneupVulnerabilityScanNotification(TuneupScanResponsePacket scanResponsePacket)
            {
                try
                {
                    // StandAlone picks the stand-alone product and feature types, and
                    // VulnerabilityScan picks vulnerability over tune-up. For example, StandAlone
                    // true with VulnerabilityScan false gives TuneupStandAloneProduct and
                    // TuneupSAFeature, and both false gives SuiteProduct and TuneupFeature.
                    var productType = scanResponsePacket.StandAlone ? ProductType.TuneupStandAloneProduct : ProductType.SuiteProduct;
                    var featureType = FeatureType.UnknownFeature;
                    if (scanResponsePacket.VulnerabilityScan)
                    {
                        featureType = scanResponsePacket.StandAlone ? FeatureType.VulnerabilitySAFeature : FeatureType.VulnerabilityFeature;
                    }
                    else
                    {
                        featureType = scanResponsePacket.StandAlone ? FeatureType.TuneupSAFeature : FeatureType.TuneupFeature;
                    }

                    // The title depends only on VulnerabilityScan, while the severity and text
                    // below depend on ScanMode and TotalIssues.
                    var titleText = scanResponsePacket.VulnerabilityScan ? ResourceMgr.Instance.GetStringValue("JID_VulnerabilityScanCompleted") : ResourceMgr.Instance.GetStringValue("JID_PerformanceScanCompleted");
                    var subTitle = "";
                    var severity = ReportSeverity.None;
                    // ScanMode Clean gives Normal severity and the resolved texts, and any other
                    // mode gives Medium and the detected texts. Within each, exactly one issue
                    // uses the singular text, and any other count, including 0, uses the plural
                    // text with the count.
                    if (scanResponsePacket.ScanMode == TuneupScanMode.Clean)
                    {
                        severity = ReportSeverity.Normal;
                        if (scanResponsePacket.VulnerabilityScan)
                        {
                            if (scanResponsePacket.TotalIssues == 1)
                            {
                                subTitle = ResourceMgr.Instance.GetStringValue("JID_OneVulnerabilityIssueResolved");
                            }
                            else
                            {
                                subTitle = ResourceMgr.Instance.GetTokendStringValue("JID_FewVulnerabilityIssuesResolved", new List<string> { scanResponsePacket.TotalIssues.ToString() });
                            }
                        }
                        else
                        {
                            if (scanResponsePacket.TotalIssues == 1)
                            {
                                subTitle = ResourceMgr.Instance.GetStringValue("JID_OneTuneupIssueResolved");
                            }
                            else
                            {
                                subTitle = ResourceMgr.Instance.GetTokendStringValue("JID_FewTuneupIssuesResolved", new List<string> { scanResponsePacket.TotalIssues.ToString() });
                            }
                        }
                    }
                    else
                    {
                        severity = ReportSeverity.Medium;
                        if (scanResponsePacket.VulnerabilityScan)
                        {
                            if (scanResponsePacket.TotalIssues == 1)
                            {
                                subTitle = ResourceMgr.Instance.GetStringValue("JID_OneVulnerabilityIssueDetected");
                            }
                            else
                            {
                                subTitle = ResourceMgr.Instance.GetTokendStringValue("JID_FewVulnerabilityIssuesDetected", new List<string> { scanResponsePacket.TotalIssues.ToString() });
                            }
                        }
                        else
                        {
                            if (scanResponsePacket.TotalIssues == 1)
                            {
                                subTitle = ResourceMgr.Instance.GetStringValue("JID_OneTuneupIssueDetected");
                            }
                            else
                            {
                                subTitle = ResourceMgr.Instance.GetTokendStringValue("JID_FewTuneupIssuesDetected", new List<string> { scanResponsePacket.TotalIssues.ToString() });
                            }
                        }
                    }

                    // Severity decides expiry: Medium results, from non-Clean modes, use
                    // DateTime.MaxValue, and Clean results expire eight days after creation. A
                    // fresh GUID suffix gives every call a new ID, and the packet's channel ID is
                    // stored in PrivateData.
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, System.Guid.NewGuid().ToString()),
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.ViewScanReport,
                        Severity = severity,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.ViewScanReport, featureType),
                        ButtonAction = RemediationCommand.ViewScanReport.ToString(),
                        PrivateData = scanResponsePacket.channelid,
                        ExtraData = NotificationExtraData.ThreatDetected.ToString(),
                        Title = titleText,
                        SubTitle = "",
                        Text = subTitle,
                        HighlightedText = scanResponsePacket.TotalIssues > 0 ? scanResponsePacket.TotalIssues.ToString() : "",
                        TimeFormat = ReportTimeFormat.DateTime,
                        RestrictedByQueueSize = true, // Can not exceed Queue Size
                        ExpirationTime = severity == ReportSeverity.Medium ? DateTime.MaxValue : DateTime.Now.AddDays(NotificationBuilder._scanDetectionExpirationDays),
                        DeletableFromCacheWhenDismissed = true,
                        OnButtonClickDismissNotification = true
                    };
                }
                catch (Exception ex)

                {
                    Logger.Instance.Error("NotificationBuilder GetTuneupVulnerabilityScanNotification Error: " + ex.Message, false);
                }
                return null;
            }
        }

        /// <summary>
        /// Builds tip and message notifications. The two tip builders take their ID, title and text
        /// from the caller and use Tooltip severity.
        /// </summary>
        public class FeatureTipsMessages
        {
            /// <summary>
            /// The caller's id is used verbatim, not passed through GetNotificationID, so the
            /// caller decides whether repeated tips share an ID. Clicking the Scan button dismisses
            /// the tip.
            /// </summary>
            public static ReportLineNotificationCenter GetScanTip(ProductType productType, FeatureType featureType, string id, string title, string message)
            {
                try
                {
                    return new ReportLineNotificationCenter()
                    {
                        ID = id,
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.Scan,
                        Severity = ReportSeverity.Tooltip,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.Scan, featureType),
                        ButtonAction = RemediationCommand.Scan.ToString(),
                        Title = title,
                        SubTitle = "",
                        Text = message,
                        HighlightedText = "",
                        OnButtonClickDismissNotification = true
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetScanTip Error:" + ex.Message);
                }
                return null;
            }

            /// <summary>
            /// Builds a tip with the same shape as GetScanTip, but with the EnableNotifications
            /// command. It sets SupportDismiss and leaves dismiss-on-click at its default.
            /// </summary>
            public static ReportLineNotificationCenter GetNotificationsDisabledTip(ProductType productType, FeatureType featureType, string id, string title, string message)
            {
                try
                {
                    return new ReportLineNotificationCenter()
                    {
                        ID = id,
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.EnableNotifications,
                        Severity = ReportSeverity.Tooltip,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.EnableNotifications, featureType),
                        ButtonAction = RemediationCommand.EnableNotifications.ToString(),
                        Title = title,
                        SubTitle = "",
                        Text = message,
                        HighlightedText = "",
                        SupportDismiss = true,
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetScanTip Error:" + ex.Message);
                }
                return null;
            }

            // In OMFeatureStates.IsScanCompleted, We assume actions' count are not than 1, so we should add a unqiue id in featureType
            public static ReportLineNotificationCenter GetMessage(ProductType productType, FeatureType featureType, string title, string message, string highlightedText)
            {
                // Title, text and highlight come from the caller unchanged. Severity is Normal, no
                // expiry is set, and the entry may be deleted from the cache once dismissed.
                try
                {
                    return new ReportLineNotificationCenter()
                    {
                        ID = ReportLineNotificationCenter.GetNotificationID(featureType, System.Guid.NewGuid().ToString()),
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.ShowMessage,
                        Severity = ReportSeverity.Normal,
                        ShowButton = true,
                        ButtonName = CDLPRemediationUtils.GetButtonName(RemediationCommand.ShowMessage, featureType),
                        ButtonAction = RemediationCommand.Scan.ToString(),
                        Title = title,
                        SubTitle = "",
                        Text = message,
                        HighlightedText = highlightedText,
                        DeletableFromCacheWhenDismissed = true
                    };
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetMessage Error:" + ex.Message);
                }
                return null;
            }
        }

        // WTP Campaign to IPM
        public class WTPIPMMessages
        {
            /// <summary>
            /// Recognizes campaign notifications by an ExtraData equal to
            /// GlobalVar.WTPIMPNotificationMark, the marker that both builders in this class set. A
            /// null ExtraData counts as empty. A null argument throws inside the try and ends as
            /// false.
            /// </summary>
            public static bool isWTPIPMNotification(ReportLineNotificationCenter reportLineNotificationCenter)
            {
                try
                {
                    var extraData = reportLineNotificationCenter.ExtraData ?? "";
                    return extraData == GlobalVar.WTPIMPNotificationMark;
                }
                catch
                {

                }
                return false;
            }
            /// <summary>
            /// Turns a campaign message into a notification. Its ID is the campaign_id as given,
            /// with no feature prefix, and the button label, button URL, tagline and body come
            /// straight from the message.
            /// </summary>
            public static ReportLineNotificationCenter GetNotification(ProductType productType, FeatureType featureType, WSAIPM ipm, int daysToExpiration)
            {
                // Declared outside the try, so a notification already built is still returned if
                // the trace logging after it throws. A failure during construction, such as a null
                // ipm, leaves it null.
                ReportLineNotificationCenter notification = null;
                try
                {
                    // Only a platform name of exactly "tray" reads tray_state, and any other
                    // value, including null, reads agent_state; WTPIPMConvertor maps the chosen
                    // state. The severity then controls dismissal: High turns off both
                    // dismiss-on-click and SupportDismiss, and every other severity turns both on.
                    var severity = ipm.message_platform_name == "tray" ? WTPIPMConvertor.Severity(ipm.tray_state) : WTPIPMConvertor.Severity(ipm.agent_state);

                    // transactional is compared only against "0", so "1", an empty string or null
                    // all count as transactional, which also lifts the queue-size limit.
                    // IsCloudRenewMessage needs three things: transactional, Medium or High
                    // severity, and daysToExpiration at or below the LocalConfig renewal setting.
                    // Were that setting 7, a transactional High message with 5 days left
                    // qualifies, and with 10 days it does not.
                    notification = new ReportLineNotificationCenter()
                    {
                        ID = ipm.campaign_id,
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.ShowMessage,
                        Severity = severity,
                        ShowButton = !string.IsNullOrEmpty(ipm.offer_button),
                        ButtonName = ipm.offer_button,
                        ButtonAction = ipm.button_url,
                        Title = ipm.offer_tagline,
                        SubTitle = "",
                        Text = ipm.offer_body,
                        HighlightedText = "",
                        OnButtonClickDismissNotification = severity != ReportSeverity.High ? true : false,
                        TimeFormat = ReportTimeFormat.None,
                        Transactional = ipm.transactional != "0" ? true : false,
                        RestrictedByQueueSize = ipm.transactional != "0" ? false : true,
                        SupportDismiss = severity != ReportSeverity.High ? true : false,
                        ExtraData = GlobalVar.WTPIMPNotificationMark,
                        IsCloudRenewMessage = ipm.transactional != "0" && (severity == ReportSeverity.Medium || severity == ReportSeverity.High) &&
                                                daysToExpiration <= LocalConfig.EntitlementDaysToExpirationMatchWtpConditionForRenewalIPM
                    };
                    // Serializes the whole notification into the trace log on every successful
                    // build.
                    Logger.Instance.Trace($"NotificationBuilder WTPIPMMessages GetNotification - daysToExpiration:{daysToExpiration}, Created notification: {NewtonsoftHelper.SerializesObject(notification)}");
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder WTPIPMMessages GetNotification Error:" + ex.Message);
                }
                return notification;
            }
        
            /// <summary>
            /// Builds the refresh-entitlement prompt. Severity and dismissibility come from the
            /// caller. Because ExtraData carries the campaign marker, isWTPIPMNotification returns
            /// true for this prompt as well.
            /// </summary>
            public static ReportLineNotificationCenter GetRefreshSubscriptionNotification(ProductType productType, FeatureType featureType, bool dismissible, ReportSeverity severity, EntitlementFeature entFeature)
            {
                try
                {
                    var title = ResourceMgr.Instance.GetStringValue("JID_CC_RefreshSubscriptionStatusTitle");

                    // A null entFeature, or one that is not alerted, keeps the generic title.
                    // Otherwise isExpired picks the expired or near-expiration builder, in the TR
                    // branch and the other branch alike, and daysToExpiration is passed on. Only
                    // the built notification's Title is used, and a null result or empty title
                    // keeps the previous one.
                    if (entFeature != null && entFeature.isAlerted)
                    {
                        if (entFeature.TypeCode == EntitlementTypeCodes.TR)
                        {
                            if (entFeature.isExpired)
                            {
                                var expirationNotif = NotificationBuilder.Subscription.GetExpiredNotification(productType, featureType, entFeature.daysToExpiration);

                                if (!string.IsNullOrEmpty(expirationNotif?.Title))
                                    title = expirationNotif.Title;
                            }
                            else
                            {
                                var nearExpirationNotif = NotificationBuilder.Subscription.GetNearExpirationNotification(productType, featureType, entFeature.daysToExpiration);

                                if (!string.IsNullOrEmpty(nearExpirationNotif?.Title))
                                    title = nearExpirationNotif.Title;
                            }
                        }
                        else if(entFeature.isExpired)
                        {
                            var expirationNotif = NotificationBuilder.Subscription.GetExpiredNotification(productType, featureType, entFeature.daysToExpiration);
                            if (!string.IsNullOrEmpty(expirationNotif?.Title))
                                title = expirationNotif.Title;
                        }
                        else
                        {
                            var nearExpirationNotif = NotificationBuilder.Subscription.GetNearExpirationNotification(productType, featureType, entFeature.daysToExpiration);

                            if (!string.IsNullOrEmpty(nearExpirationNotif?.Title))
                                title = nearExpirationNotif.Title;
                        }
                    }

                    // To avoid double period
                    title = title.Replace(".", "");

                    // The replacement above removes every period in the title, not only a trailing
                    // one. An empty result falls back to the generic refresh title, which is read
                    // again here and so keeps its periods.
                    var refreshNotificationModel = new ReportLineNotificationCenter()
                    {
                        ID = NotificationID.RefreshSubscription,
                        Time = DateTime.Now,
                        FeatureType = featureType,
                        ProductType = productType,
                        RemediationCommand = RemediationCommand.RefreshEntitlement,
                        Severity = severity,
                        ShowButton = true,
                        ButtonName = ResourceMgr.Instance.GetStringValue("JID_CC_Refresh"),
                        ButtonAction = RemediationCommand.RefreshEntitlement.ToString(),
                        Title = string.IsNullOrEmpty(title) ? ResourceMgr.Instance.GetStringValue("JID_CC_RefreshSubscriptionStatusTitle") : title,
                        SubTitle = "",
                        Text = ResourceMgr.Instance.GetStringValue("JID_CC_RefreshSubscriptionStatusMsg"),
                        HighlightedText = "",
                        OnButtonClickDismissNotification = false,
                        TimeFormat = ReportTimeFormat.None,
                        Transactional = true,
                        RestrictedByQueueSize = false,
                        SupportDismiss = dismissible,
                        ExtraData = GlobalVar.WTPIMPNotificationMark,
                    };

                    return refreshNotificationModel;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("NotificationBuilder GetScanTip Error:" + ex.Message);
                }

                return null;
            }
        }
    }
}
