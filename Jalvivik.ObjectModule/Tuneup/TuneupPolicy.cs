using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// The tune-up (or vulnerability) policy kept in the policy files: the mode scheduled runs use,
    /// the settings slider and the categories to scan.
    /// </summary>
    public class TuneupPolicy
    {
        /// <summary>
        /// ShouldGenerateEmailReport, IsAlertOn and TuneupProperties match these names exactly;
        /// renaming one means settings saved under the old name no longer match.
        /// </summary>
        public const string UpdateVulnerableAppsName = "updateVulnerableApps";
        public const string EmailReportName = "EmailReport";
        public const string AlertName = "Alert";

        public TuneupScanMode ScanMode = TuneupScanMode.Scan;
        public SettingsSliderMode SliderMode = SettingsSliderMode.Recommended;
        public bool Vulnerability;
        public List<TuneupCategoryObject> Properties = new List<TuneupCategoryObject>();

        /// <summary>
        /// Fills the policy with the default categories: the three tune-up areas, or the
        /// vulnerable-applications check for the vulnerability policy. Scheduled runs only scan.
        /// </summary>
        public void BuildDefaultPolicy(ProductType productType, bool vulnerability)
        {
            Vulnerability = vulnerability;
            ScanMode = TuneupScanMode.Scan;
            SliderMode = SettingsSliderMode.Recommended;
            // Each call builds a new list, so a caller still holding the old Properties list keeps
            // the old entries.
            Properties = DefaultCategories(vulnerability);
        }

        public SettingsSliderMode GetSliderVal()
        {
            return SliderMode;
        }

        /// <summary>
        /// Stores the slider; going back to Recommended restores the default categories.
        /// </summary>
        public void SetSliderVal(ProductType productType, SettingsSliderMode sliderMode)
        {
            SliderMode = sliderMode;
            // Any other slider mode leaves the current Properties as they are.
            if (sliderMode == SettingsSliderMode.Recommended)
            {
                Properties = DefaultCategories(Vulnerability);
            }
        }

        /// <summary>
        /// The e-mail report setting; off when the policy has none.
        /// </summary>
        public TuneupCategoryObject ShouldGenerateEmailReport()
        {
            // The fallback is a new object each time and is not added to Properties, so changing
            // its Value stores nothing.
            return Properties?.FirstOrDefault(x => x != null && x.Name == EmailReportName)
                ?? new TuneupCategoryObject { Name = EmailReportName, Value = false };
        }

        /// <summary>
        /// Whether the product alerts the user (opens the console) when the area is not secured;
        /// off when the policy has no such setting.
        /// </summary>
        public bool IsAlertOn()
        {
            // Null entries are skipped. If there are duplicates, the first match wins.
            TuneupCategoryObject alert = Properties?.FirstOrDefault(x => x != null && x.Name == AlertName);
            return alert != null && alert.Value;
        }

        /// <summary>
        /// Only entries with SDKValue set reach the engine. The vulnerability list has no e-mail
        /// entry, so ShouldGenerateEmailReport reports off for it.
        /// </summary>
        private static List<TuneupCategoryObject> DefaultCategories(bool vulnerability)
        {
            if (vulnerability)
            {
                return new List<TuneupCategoryObject>
                {
                    new TuneupCategoryObject { Name = UpdateVulnerableAppsName, Category = ScanCategory.UnknownCategories, Value = true, SDKValue = true, Visible = true },
                    new TuneupCategoryObject { Name = AlertName, Category = ScanCategory.UnknownCategories, Value = true, SDKValue = false, Visible = true }
                };
            }
            // Category entry names come from the enum's ToString, such as "PERFORMANCE", so
            // renaming an enum member renames the setting.
            return new List<TuneupCategoryObject>
            {
                new TuneupCategoryObject { Name = EmailReportName, Category = ScanCategory.UnknownCategories, Value = false, SDKValue = false, Visible = true },
                new TuneupCategoryObject { Name = AlertName, Category = ScanCategory.UnknownCategories, Value = true, SDKValue = false, Visible = true },
                new TuneupCategoryObject { Name = ScanCategory.PERFORMANCE.ToString(), Category = ScanCategory.PERFORMANCE, Value = true, SDKValue = true, Visible = true },
                new TuneupCategoryObject { Name = ScanCategory.SPEED.ToString(), Category = ScanCategory.SPEED, Value = true, SDKValue = true, Visible = true },
                new TuneupCategoryObject { Name = ScanCategory.STABILITY.ToString(), Category = ScanCategory.STABILITY, Value = true, SDKValue = true, Visible = true }
            };
        }
    }
}
