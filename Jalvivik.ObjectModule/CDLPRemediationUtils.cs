/*
 * Turns a remediation command and a feature type into localized UI strings: a title, a body text
 * and a button caption. Each method picks a resource key with a switch on the command, and
 * sometimes also on the feature type. Title and button keys are then resolved by
 * ResourceMgr.Instance.GetTokendStringValue with one token, the feature name from
 * RemediationUtils.GetFeatureName. Body text is resolved inside each branch. For some features a
 * more specific name is looked up first and passed as the forced name. The methods share no state
 * apart from the ResourceMgr singleton, so they can be called independently and in any order.
 */
using Jalvivik.ObjectModule.Net;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// Static helper with no fields, so every result depends only on the two arguments and the
    /// current resource strings.
    /// </summary>
    public static class CDLPRemediationUtils
    {
        /// <summary>
        /// Builds the title by choosing a key and, for a few command and feature pairs, a
        /// replacement feature name, then doing one tokenized lookup at the end, so every command
        /// resolves through that single call.
        /// </summary>
        public static string GetTitle(RemediationCommand remediationCommand, FeatureType featureType)
        {
            // Stays as the key for commands with no case below, such as ViewScanReport,
            // ShowMessage and EnableNotifications, and is still resolved with the feature-name
            // token.
            string title = "JID_Unknown";
            // Left empty unless a case overrides it, in which case GetFeatureName falls back to
            // the key "JID_" plus the enum name.
            string featureName = "";

            switch (remediationCommand)
            {
                case RemediationCommand.RebootNow:
                    {
                        title = "JID_RemediationRebootIsRequired";
                        break;
                    }
                // Uninstall and InstallService share the same "not installed" title key.
                case RemediationCommand.Uninstall:
                    {
                        title = "JID_FeatureFeatureNotInstalled";
                        break;
                    }
                case RemediationCommand.Disable:
                    {
                        title = "JID_FeatureProtectionTurnedOn";
                        break;
                    }
                case RemediationCommand.Enable:
                    {
                        // Only AntiVirusFeature and VPNFeature get a specific display name here.
                        // Every other feature type keeps the generic name from GetFeatureName.
                        if (featureType == FeatureType.AntiVirusFeature)
                        {
                            featureName = ResourceMgr.Instance.GetStringValue("JID_RealTimeFeatureName", "");
                        }
                        else if (featureType == FeatureType.VPNFeature)
                        {
                            featureName = ResourceMgr.Instance.GetStringValue("JID_WiFiDetectorFeatureName", "");
                        }
                        title = "JID_FeatureProtectionTurnedOff";
                        break;
                    }
                case RemediationCommand.StopSnooze:
                    {
                        title = "JID_FeatureProtectionIsSuspended";
                        break;
                    }
                case RemediationCommand.InstallService:
                    {
                        title = "JID_FeatureFeatureNotInstalled";
                        break;
                    }
                case RemediationCommand.Renew:
                    {
                        title = "JID_RemediationSubscriptionExpired";
                        break;
                    }
                case RemediationCommand.Scan:
                    {
                        // The Standalone (SA) variants share keys with their base feature types. A
                        // VPN "scan" is shown as a not-connected title. Feature types not matched
                        // by any branch get the generic scan title.
                        if (featureType == FeatureType.TuneupFeature || featureType == FeatureType.TuneupSAFeature)
                        {
                            title = "JID_UpdatePerformanceScan";
                        }
                        else if (featureType == FeatureType.VulnerabilityFeature || featureType == FeatureType.VulnerabilitySAFeature)
                        {
                            title = "JID_UpdateVulnerabilityScan";
                        }
                        else if (featureType == FeatureType.BackupFeature || featureType == FeatureType.BackupSAFeature)
                        {
                            title = "JID_BackupNotUptoDate";
                        }
                        else if (featureType == FeatureType.VPNFeature)
                        {
                            title = "JID_FeatureNotConnected";
                        }
                        else
                        {
                            title = "JID_FeatureScanNotUptoDate";
                        }
                        break;
                    }
                case RemediationCommand.StartService:
                    {
                        // Uses the same name overrides as GetText's StartService branch, so the
                        // title and body name the feature the same way.
                        if (featureType == FeatureType.AntiVirusFeature)
                        {
                            featureName = ResourceMgr.Instance.GetStringValue("JID_RealTimeFeatureName", "");
                        }
                        else if (featureType == FeatureType.MalwarePluginFeature)
                        {
                            featureName = ResourceMgr.Instance.GetStringValue("JID_MalwarePluginFeature", "");
                        }
                        title = "JID_FeatureError";
                        break;
                    }
                case RemediationCommand.Update:
                    {
                        title = "JID_FeatureSignaturesNotUptoDate";
                        break;
                    }
                case RemediationCommand.Launch:
                    {
                        title = "JID_LaunchComponent";
                        break;
                    }
                // Unmatched commands fall through with the JID_Unknown key set above.
                default:
                    break;
            }

            // Example: Update with BackupFeature uses key JID_FeatureSignaturesNotUptoDate and the
            // token list holding the value of JID_BackupFeature, because featureName is still
            // empty.
            return ResourceMgr.Instance.GetTokendStringValue(title, new List<string>() { RemediationUtils.GetFeatureName(featureType, featureName) }, "");
        }

        /// <summary>
        /// Returns fully resolved body text. Each branch does its own lookup, because some keys
        /// take the feature-name token and others are plain strings.
        /// </summary>
        public static string GetText(RemediationCommand remediationCommand, FeatureType featureType)
        {
            // There is no default case, so commands such as ViewScanReport, ShowMessage or
            // EnableNotifications return this empty string without any lookup.
            string text = "";
            switch (remediationCommand)
            {
                case RemediationCommand.RebootNow:
                    {
                        // A plain lookup with no token, so the reboot text does not name the
                        // feature.
                        text = ResourceMgr.Instance.GetStringValue("JID_GeneralRebootNowIsRequired", "");
                        break;
                    }
                case RemediationCommand.Uninstall:
                    {
                        text = ResourceMgr.Instance.GetTokendStringValue("JID_FeatureNotInstalledText", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        break;
                    }
                case RemediationCommand.Disable:
                    {
                        text = ResourceMgr.Instance.GetTokendStringValue("JID_GeneralTurnOffIsRequired", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        break;
                    }
                case RemediationCommand.Enable:
                    {
                        // The three firewall profiles use untokenized keys. MalwarePlugin, VPN and
                        // PrivacyShield have their own tokenized texts. Any other feature type
                        // gets the antivirus "turned off" text with its own name as the token.
                        if (featureType == FeatureType.DomainWindowsFirewallFeature)
                        {
                            text = ResourceMgr.Instance.GetStringValue("JID_DomainFirewallNotProtected", "");
                        }
                        else if (featureType == FeatureType.PrivateWindowsFirewallFeature)
                        {
                            text = ResourceMgr.Instance.GetStringValue("JID_PrivateFirewallNotProtected", "");
                        }
                        else if (featureType == FeatureType.PublicWindowsFirewallFeature)
                        {
                            text = ResourceMgr.Instance.GetStringValue("JID_PublicFirewallNotProtected", "");
                        }
                        else if (featureType == FeatureType.MalwarePluginFeature)
                        {
                            text = ResourceMgr.Instance.GetTokendStringValue("JID_WebShieldFeatureTurnedOFFText", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        }
                        else if (featureType == FeatureType.VPNFeature)
                        {
                            text = ResourceMgr.Instance.GetTokendStringValue("JID_WifiDetectorFeatureTurnedOFFText", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        }
                        else if (featureType == FeatureType.PrivacyShield)
                        {
                            text = ResourceMgr.Instance.GetTokendStringValue("JID_PrivacyShieldTurnedOFFText", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        }
                        else
                        {
                            text = ResourceMgr.Instance.GetTokendStringValue("JID_AVFeatureTurnedOFFText", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        }
                        break;
                    }
                case RemediationCommand.StopSnooze:
                    {
                        // Only AntiVirusFeature gets a specific unsuspend text. All other types
                        // share the general one, and both are tokenized with the feature name.
                        if (featureType == FeatureType.AntiVirusFeature)
                        {
                            text = ResourceMgr.Instance.GetTokendStringValue("JID_AVUnsuspendScanIsRequired", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        }
                        else
                        {
                            text = ResourceMgr.Instance.GetTokendStringValue("JID_GeneralUnsuspendScanIsRequired", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        }
                        break;
                    }
                case RemediationCommand.InstallService:
                    {
                        // VPN gets an installation-error text. All others reuse the same
                        // not-installed text as the Uninstall branch.
                        if (featureType == FeatureType.VPNFeature)
                        {
                            text = ResourceMgr.Instance.GetTokendStringValue("JID_VPNInstalltionError", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        }
                        else
                        {
                            text = ResourceMgr.Instance.GetTokendStringValue("JID_FeatureNotInstalledText", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        }
                        break;
                    }
                case RemediationCommand.Renew:
                    {
                        // Uses GetValue, the single-argument accessor, with no token and no
                        // default argument.
                        text = ResourceMgr.Instance.GetValue("JID_SubscriptionExpiredText");
                        break;
                    }
                case RemediationCommand.Scan:
                    {
                        // The checks run in order: Backup, then AntiVirus, then Tuneup, then
                        // Vulnerability. None of these texts is tokenized, so the feature name is
                        // never inserted.
                        if (featureType == FeatureType.BackupFeature || featureType == FeatureType.BackupSAFeature)
                        {
                            text = ResourceMgr.Instance.GetStringValue("JID_BackupScanIsRequired", "");
                        }
                        else if (featureType == FeatureType.AntiVirusFeature)
                        {
                            text = ResourceMgr.Instance.GetStringValue("JID_AVScanIsRequired", "");
                        }
                        else if (featureType == FeatureType.TuneupFeature || featureType == FeatureType.TuneupSAFeature)
                        {
                            text = text = ResourceMgr.Instance.GetStringValue("JID_TuneupScanIsRequired", "");
                        }
                        else if (featureType == FeatureType.VulnerabilityFeature || featureType == FeatureType.VulnerabilitySAFeature)
                        {
                            text = text = ResourceMgr.Instance.GetStringValue("JID_VulnerabilityScanIsRequired", "");
                        }
                        else
                        {
                            text = ResourceMgr.Instance.GetStringValue("JID_GeneralScanIsRequired", "");
                        }
                        break;
                    }
                case RemediationCommand.StartService:
                    {
                        // An empty name lets GetFeatureName fall back to the generic feature name.
                        // Only AntiVirusFeature and MalwarePluginFeature get the specific names
                        // also used by GetTitle.
                        string name = "";
                        if (featureType == FeatureType.AntiVirusFeature)
                        {
                            name = ResourceMgr.Instance.GetStringValue("JID_RealTimeFeatureName", "");
                        }
                        else if (featureType == FeatureType.MalwarePluginFeature)
                        {
                            name = ResourceMgr.Instance.GetStringValue("JID_MalwarePluginFeature", "");
                        }
                        string res = ResourceMgr.Instance.GetTokendStringValue("JID_FeatureErrorNotRunning", new List<string>() { RemediationUtils.GetFeatureName(featureType, name) }, "");
                        text = res;
                        text = res;
                        break;
                    }
                case RemediationCommand.Update:
                    {
                        // Update text is tokenized with the generic feature name and has no
                        // per-feature variants.
                        text = ResourceMgr.Instance.GetTokendStringValue("JID_GeneralUpdateIsRequired", new List<string>() { RemediationUtils.GetFeatureName(featureType, "") }, "");
                        break;
                    }
                case RemediationCommand.Launch:
                    {
                        // A fixed, untokenized text, the same for every feature type.
                        text = ResourceMgr.Instance.GetStringValue("JID_GeneralLaunchMCIsRequired", "");
                        break;
                    }
            }
            return text;
        }

        /// <summary>
        /// Chooses a button key and resolves it with the feature-name token. An empty key is the
        /// only case that skips the lookup.
        /// </summary>
        public static string GetButtonName(RemediationCommand remediationCommand, FeatureType featureType)
        {
            // Unmatched commands keep this non-empty key, so they are still looked up rather than
            // returning the literal at the end.
            string buttonName = "JID_Unknown";
            // Overridden only in the Enable branch, which matches GetTitle's Enable overrides.
            string featureName = "";
            switch (remediationCommand)
            {
                case RemediationCommand.RebootNow:
                    {
                        buttonName = "JID_RebootNowButton";
                        break;
                    }
                case RemediationCommand.Uninstall:
                    {
                        buttonName = "JID_UninstallProduct";
                        break;
                    }
                case RemediationCommand.ViewScanReport:
                    {
                        buttonName = "JID_ViewScanReport";
                        break;
                    }
                // The empty key makes the check below return "_Unknown_" without a resource
                // lookup, unlike unmatched commands.
                case RemediationCommand.ShowMessage:
                    {
                        buttonName = "";
                        break;
                    }
                case RemediationCommand.Disable:
                    {
                        buttonName = "JID_DisableProtection";
                        break;
                    }
                case RemediationCommand.Enable:
                    {
                        if (featureType == FeatureType.AntiVirusFeature)
                        {
                            featureName = ResourceMgr.Instance.GetStringValue("JID_RealTimeFeatureName", "");
                        }
                        else if (featureType == FeatureType.VPNFeature)
                        {
                            featureName = ResourceMgr.Instance.GetStringValue("JID_WiFiDetectorFeatureName", "");
                        }
                        buttonName = "JID_EnableProtection";
                        break;
                    }
                case RemediationCommand.StopSnooze:
                    {
                        buttonName = "JID_DisableSuspend";
                        break;
                    }
                case RemediationCommand.InstallService:
                    {
                        // For VPN the button leads to instructions rather than an installer. All
                        // other features get the install-scanner caption.
                        if (featureType == FeatureType.VPNFeature)
                        {
                            buttonName = "JID_Instructions";
                        }
                        else
                        {
                            buttonName = "JID_InstallScanner";
                        }
                        break;
                    }
                case RemediationCommand.Renew:
                    {
                        buttonName = "JID_RenewSubscription";
                        break;
                    }
                case RemediationCommand.Scan:
                    {
                        // Backup features get a backup caption. All other feature types, VPN
                        // included, get the generic scan caption.
                        if (featureType == FeatureType.BackupFeature || featureType == FeatureType.BackupSAFeature)
                        {
                            buttonName = "JID_PerformBackup";
                        }
                        else
                        {
                            buttonName = "JID_PerformScan";
                        }
                        break;
                    }
                case RemediationCommand.StartService:
                    {
                        buttonName = "JID_StartScanner";
                        break;
                    }
                case RemediationCommand.Update:
                    {
                        buttonName = "JID_UpdateNow";
                        break;
                    }
                case RemediationCommand.Launch:
                    {
                        buttonName = "JID_LaunchManagementConsole";
                        break;
                    }
                case RemediationCommand.EnableNotifications:
                    {
                        buttonName = "JID_EnableNotifications";
                        break;
                    }
                default:
                    break;
            }
            // Example: ShowMessage yields "" and returns "_Unknown_". An unhandled command keeps
            // JID_Unknown and is resolved through the resource manager.
            if (!string.IsNullOrEmpty(buttonName))
            {
                return ResourceMgr.Instance.GetTokendStringValue(buttonName, new List<string>() { RemediationUtils.GetFeatureName(featureType, featureName) }, "");
            }
            else
            {
                return "_Unknown_";
            }
        }
    }
}
