/*
 * Holds helpers that build short, localized status strings for a remediation command.
 * GetRemediationReason and GetRemediationAction return the feature name and a message joined by
 * the shared separator. GetRemediationTitle returns only the message. RemoveSeperator takes such a
 * joined string apart again. GetFeatureName resolves display names here and in the CDLP helpers,
 * using a forced name when one is given and otherwise the resource key "JID_" plus the enum name.
 */
using Jalvivik.ObjectModule.Net;
using System;

namespace Jalvivik.ObjectModule
{
    public class RemediationUtils
    {
        /// <summary>
        /// Public and mutable, and shared by the builders below and RemoveSeperator. Changing it
        /// changes how strings are both joined and split.
        /// </summary>
        public static string _seperator = ": ";
        /// <summary>
        /// Returns the text after the first separator. For a joined string this is the message
        /// part, as long as the feature name itself contains no separator.
        /// </summary>
        public static string RemoveSeperator(string src)
        {
            try
            {
                if (src.Contains(_seperator))
                {
                    // Example: "Backup: Perform backup" has the separator at index 6. Adding its
                    // length of 2 gives 8, so the method returns "Perform backup".
                    return src.Substring(src.IndexOf(_seperator) + _seperator.Length);
                }
            }
            catch (Exception)
            {
            }
            // Reached when there is no separator, and also when src is null, because Contains
            // throws and the empty catch swallows the exception. In that case null comes back.
            return src;
        }
        /// <summary>
        /// A non-empty forcedName wins unchanged. Otherwise the key is built from the enum name,
        /// for example TuneupFeature resolves the key JID_TuneupFeature.
        /// </summary>
        public static string GetFeatureName(FeatureType featureType, string forcedName = "")
        {
            if (!string.IsNullOrEmpty(forcedName))
            {
                return forcedName;
            }
            return ResourceMgr.Instance.GetStringValue("JID_" + featureType.ToString(), "");
        }

        /// <summary>
        /// featureType defaults to UnknownFeature, whose name is looked up via the key
        /// JID_UnknownFeature. Most commands ignore the feature type when choosing the message key.
        /// </summary>
        public static string GetRemediationReason(RemediationCommand cmd, FeatureType featureType = FeatureType.UnknownFeature)
        {
            // The switch has no default, so unmatched commands resolve this key.
            string msg = "JID_Unknown";            
            switch (cmd)
            {
                case RemediationCommand.RebootNow:
                    {
                        // AntiVirusFeature gets a scan-specific reboot reason. Every other type
                        // shares the generic reboot message, which GetTitle also uses.
                        if (featureType == FeatureType.AntiVirusFeature)
                        {
                            msg = "JID_ScanRebootRequired";
                        }
                        else
                        {
                            msg = "JID_RemediationRebootIsRequired";
                        }
                        break;
                    }
                case RemediationCommand.Uninstall:
                    {
                        msg = "JID_ReInstallProductRequired";
                        break;
                    }
                case RemediationCommand.Disable:
                    {
                        msg = "JID_ProtectionTurnedOn";
                        break;
                    }
                case RemediationCommand.Enable:
                    {
                        msg = "JID_ProtectionTurnedOff";
                        break;
                    }
                case RemediationCommand.StopSnooze:
                    {
                        msg = "JID_ProtectionIsSuspended";
                        break;
                    }
                case RemediationCommand.InstallService:
                    {
                        msg = "JID_FeatureNotInstalled";
                        break;
                    }
                case RemediationCommand.Renew:
                    {
                        msg = "JID_RemediationSubscriptionExpired";
                        break;
                    }
                case RemediationCommand.Scan:
                    {
                        // Backup features get a "not up to date" message and VPN gets "not
                        // connected". Any other type gets the general scan message.
                        if (featureType == FeatureType.BackupFeature || featureType == FeatureType.BackupSAFeature)
                        {
                            msg = "JID_BackupNotUptoDate";
                        }
                        else if (featureType == FeatureType.VPNFeature)
                        {
                            msg = "JID_NotConnected";
                        }
                        else
                        {
                            msg = "JID_ScanNotUptoDate";
                        }
                        break;
                    }
                case RemediationCommand.StartService:
                    {
                        msg = "JID_FeatureSrvNotRunning";
                        break;
                    }
                case RemediationCommand.Update:
                    {
                        msg = "JID_SignaturesNotUptoDate";
                        break;
                    }
                case RemediationCommand.Launch:
                    {
                        msg = "JID_LaunchComponent";
                        break;
                    }
            }
            // Example: Renew with BackupFeature gives the value of JID_BackupFeature, then ": ",
            // then the value of JID_RemediationSubscriptionExpired.
            return GetFeatureName(featureType, "") + _seperator + ResourceMgr.Instance.GetStringValue(msg, "");
        }
        /// <summary>
        /// Same layout as GetRemediationReason but with verb-style action keys. Unmatched commands
        /// fall back to JID_Unknown, since there is no default case.
        /// </summary>
        public static string GetRemediationAction(RemediationCommand cmd, FeatureType featureType)
        {
            string msg = "JID_Unknown";
            switch (cmd)
            {
                case RemediationCommand.RebootNow:
                    {
                        msg = "JID_RebootYourComputer";
                        break;
                    }
                case RemediationCommand.Uninstall:
                    {
                        msg = "JID_ReUnInstallProductRequired";
                        break;
                    }
                case RemediationCommand.Disable:
                    {
                        msg = "JID_DisableProtection";
                        break;
                    }
                case RemediationCommand.Enable:
                    {
                        msg = "JID_EnableProtection";
                        break;
                    }
                case RemediationCommand.StopSnooze:
                    {
                        msg = "JID_DisableSuspend";
                        break;
                    }
                case RemediationCommand.InstallService:
                    {
                        msg = "JID_InstallScanner";
                        break;
                    }
                case RemediationCommand.Renew:
                    {
                        msg = "JID_RenewSubscription";
                        break;
                    }
                case RemediationCommand.Scan:
                    {
                        if (featureType == FeatureType.BackupFeature || featureType == FeatureType.BackupSAFeature)
                        {
                            msg = "JID_PerformBackup";
                        }
                        else
                        {
                            msg = "JID_PerformScan";
                        }
                        break;
                    }
                case RemediationCommand.StartService:
                    {
                        msg = "JID_StartScanner";
                        break;
                    }
                case RemediationCommand.Update:
                    {
                        msg = "JID_UpdateSignatures";
                        break;
                    }
                case RemediationCommand.Launch:
                    {
                        msg = "JID_LaunchComponent";
                        break;
                    }
            }
            // Builds the feature-name key inline, which gives the same result as GetFeatureName
            // with an empty forced name. No override name can be applied here.
            return ResourceMgr.Instance.GetStringValue("JID_" + featureType.ToString(), "") + _seperator + ResourceMgr.Instance.GetStringValue(msg, "");
        }
        /// <summary>
        /// Returns only a progress-style message with no feature name or separator. The feature
        /// type matters only in the Scan branch.
        /// </summary>
        public static string GetRemediationTitle(RemediationCommand cmd, FeatureType featureType)
        {
            string msg = "JID_Unknown";
            switch (cmd)
            {
                case RemediationCommand.RebootNow:
                    {
                        msg = "JID_Rebooting";
                        break;
                    }
                case RemediationCommand.Uninstall:
                    {
                        msg = "JID_ReUnInstallProductRequired";
                        break;
                    }
                case RemediationCommand.Disable:
                    {
                        msg = "JID_Disabling";
                        break;
                    }
                case RemediationCommand.Enable:
                    {
                        msg = "JID_Enabling";
                        break;
                    }
                case RemediationCommand.StopSnooze:
                    {
                        // StopSnooze shares the Disabling message with Disable.
                        msg = "JID_Disabling";
                        break;
                    }
                case RemediationCommand.InstallService:
                    {
                        msg = "JID_Install";
                        break;
                    }
                case RemediationCommand.Renew:
                    {
                        msg = "JID_Renewing";
                        break;
                    }
                case RemediationCommand.Scan:
                    {
                        // Backup and BackupSA show a backing-up message. All other feature types
                        // show the scanning message.
                        if (featureType == FeatureType.BackupFeature || featureType == FeatureType.BackupSAFeature)
                        {
                            msg = "JID_Backingup";
                        }
                        else
                        {
                            msg = "JID_Scanning";
                        }
                        break;
                    }
                case RemediationCommand.StartService:
                    {
                        msg = "JID_Starting";
                        break;
                    }
                case RemediationCommand.Update:
                    {
                        msg = "JID_Updating";
                        break;
                    }
                case RemediationCommand.Launch:
                    {
                        msg = "JID_Launching";
                        break;
                    }
            }
            // An unmatched command resolves JID_Unknown, the same fallback the other builders use.
            return ResourceMgr.Instance.GetStringValue(msg, "");
        }
    }
}
