using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// The tune-up (or vulnerability) policy kept in the policy files: the mode scheduled runs use,
    /// the settings slider and the categories to scan.
    /// </summary>
    public class TuneupPolicy
    {
        public const string UpdateVulnerableAppsName = "updateVulnerableApps";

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
            if (sliderMode == SettingsSliderMode.Recommended)
            {
                Properties = DefaultCategories(Vulnerability);
            }
        }

        private static List<TuneupCategoryObject> DefaultCategories(bool vulnerability)
        {
            if (vulnerability)
            {
                return new List<TuneupCategoryObject>
                {
                    new TuneupCategoryObject { Name = UpdateVulnerableAppsName, Category = ScanCategory.UnknownCategories, Enabled = true, Visible = true }
                };
            }
            return new List<TuneupCategoryObject>
            {
                new TuneupCategoryObject { Name = ScanCategory.PERFORMANCE.ToString(), Category = ScanCategory.PERFORMANCE, Enabled = true, Visible = true },
                new TuneupCategoryObject { Name = ScanCategory.SPEED.ToString(), Category = ScanCategory.SPEED, Enabled = true, Visible = true },
                new TuneupCategoryObject { Name = ScanCategory.STABILITY.ToString(), Category = ScanCategory.STABILITY, Enabled = true, Visible = true }
            };
        }
    }
}
