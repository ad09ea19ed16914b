using System.Linq;
using System.Runtime.InteropServices;

namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// The scan switches handed to the tune-up engine (marshalled as a plain structure, one BOOL per
    /// switch) and stored as JSON in the scan request ("Properties").
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TuneupProperties
    {
        /// <summary>
        /// Field order and BOOL marshalling fix the native layout at four 4-byte BOOLs, 16 bytes;
        /// adding or reordering fields changes what the engine reads.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool scanPerformance;
        [MarshalAs(UnmanagedType.Bool)] public bool scanSpeed;
        [MarshalAs(UnmanagedType.Bool)] public bool scanStability;
        [MarshalAs(UnmanagedType.Bool)] public bool updateVulnerableApps;

        /// <summary>
        /// Takes the switches from the engine categories (SDKValue) that are on in the policy.
        /// </summary>
        public void GetScanProperties(TuneupPolicy policy)
        {
            // All switches are cleared first, so a null policy, or one with no matching entries,
            // yields every switch off.
            scanPerformance = scanSpeed = scanStability = updateVulnerableApps = false;
            if (policy == null || policy.Properties == null)
            {
                return;
            }
            foreach (TuneupCategoryObject item in policy.Properties.Where(x => x != null && x.SDKValue && x.Value))
            {
                switch (item.Category)
                {
                    case ScanCategory.PERFORMANCE: scanPerformance = true; break;
                    case ScanCategory.SPEED: scanSpeed = true; break;
                    case ScanCategory.STABILITY: scanStability = true; break;
                    default:
                        // An uncategorised entry is recognised only by its exact name.
                        if (item.Name == TuneupPolicy.UpdateVulnerableAppsName)
                        {
                            updateVulnerableApps = true;
                        }
                        break;
                }
            }
        }
    }
}
