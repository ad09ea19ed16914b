/*
 * Handles a click on a dashboard item, a feature plus an integer action code. OnClick first checks
 * that the feature is among the product's entitled features and returns early if it is not. For an
 * entitled feature it reads the action as that feature's event enum. The checks come one after
 * another, and since an item has one FeatureType, at most one block does any work.
 */
using System;
using System.Linq;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.CloudEvents.Events;

namespace Jalvivik.ObjectModule.Dashboards
{
    /// <summary>
    /// Action has no fixed meaning of its own. OnClick reads it as SecurityEvent, PerformanceEvent,
    /// VulnerabilityEvent or BackupRestoreEvent, depending on FeatureType.
    /// </summary>
    public class DashboardItem
    {
        public string Name;
        public string Description;
        public FeatureType FeatureType;
        public int Action;

    }
    public class logic
    {
        /// <summary>
        /// Reads whether each of five features is entitled. Both products and its CurrentProduct
        /// must be non-null, or this throws.
        /// </summary>
        void SuggestAction(Products products)
        {
            {
                var isAntiVirusFeatureEntitled = products.CurrentProduct.EntitledFeatures.Contains(FeatureType.AntiVirusFeature);
                var isTuneupFeatureEntitled = products.CurrentProduct.EntitledFeatures.Contains(FeatureType.TuneupFeature);
                var isVulnerabilityFeatureEntitled = products.CurrentProduct.EntitledFeatures.Contains(FeatureType.VulnerabilityFeature);
                var isBackupFeatureEntitled = products.CurrentProduct.EntitledFeatures.Contains(FeatureType.BackupFeature);
                var ismyKidFeatureEntitled = products.CurrentProduct.EntitledFeatures.Contains(FeatureType.myKidsFeature);
            }
        }

        private void OnClick(DashboardItem dashboardItem)
        {
            // Entitlement comes from a newly built Product rather than one passed in, so results
            // depend on what Product's constructor puts in EntitledFeatures.
            Product currentProduct = new Product();

            if ((dashboardItem.FeatureType == FeatureType.AntiVirusFeature))
            {
                var isAntiVirusFeatureEntitled = currentProduct.EntitledFeatures.Contains(FeatureType.AntiVirusFeature);

                if (!isAntiVirusFeatureEntitled)
                    return;

                // Casting an int to an enum never fails. A value matching none of the listed cases
                // simply leaves the switch.
                switch ((SecurityEvent)dashboardItem.Action)
                {
                    case SecurityEvent.UserInitiatedQuickScan:
                        break;

                    case SecurityEvent.UserInitiatedLearningScan:
                        break;

                    case SecurityEvent.UserInitiatedSystemScan:
                        break;

                    case SecurityEvent.UserInitiatedCustomScan:
                        break;

                    case SecurityEvent.UserInitiatedShellScan:
                        break;

                    case SecurityEvent.UserInitiatedFullScan:
                        break;
                }
            }
            if (dashboardItem.FeatureType == FeatureType.TuneupFeature)
            {
                var isTuneupEntitled = currentProduct.EntitledFeatures.Contains(FeatureType.TuneupFeature);
                if (!isTuneupEntitled)
                    return;

                // The int action is compared against the enum's numeric value, for example
                // (int)PerformanceEvent.UserInitiatedScan.
                if (dashboardItem.Action == (int)PerformanceEvent.UserInitiatedScan)
                {
                }
            }

            if (dashboardItem.FeatureType == FeatureType.VulnerabilityFeature)
            {
                var isVulnerabilityEntitled = currentProduct.EntitledFeatures.Contains(FeatureType.VulnerabilityFeature);
                if (!isVulnerabilityEntitled)
                    return;

                if (dashboardItem.Action == (int)VulnerabilityEvent.UserInitiatedScan)
                {
                }
            }

            if (dashboardItem.FeatureType == FeatureType.BackupFeature)
            {
                if (!currentProduct.EntitledFeatures.Contains(FeatureType.BackupFeature))
                    return;

                // Same cast rule as the security switch: restore and backup are picked by number,
                // and any other value matches no case.
                switch ((BackupRestoreEvent)dashboardItem.Action)
                {
                    case BackupRestoreEvent.UserInitiatedBackup:
                        break;

                    case BackupRestoreEvent.UserInitiatedRestore:
                        break;
                }
            }
            // For this feature only the entitlement check is applied; Action is not read.
            if (dashboardItem.FeatureType == FeatureType.myKidsFeature)
            {
                if (!currentProduct.EntitledFeatures.Contains(FeatureType.myKidsFeature))
                    return;
            }
        }
    }
}
