/*
 * Maps the kind of a tune-up scan to a localized display name taken from the resource manager.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;

namespace Jalvivik.ObjectModule.Tuneup
{
    public class Helper
    {
        /// <summary>
        /// Chooses one of four resource keys from two switches: vulnerability or performance, and
        /// on-demand or not. Any scan type other than OnDemandTuneupScan takes the scheduled key.
        /// For example, vulnerability true with OnDemandTuneupScan reads
        /// JID_RunningVulnerabilityScan.
        /// </summary>
        public static string GetScanDisplayName(TuneupScanMode scanMode, TuneupScanType scanType, bool vulnerability)
        {
            string scanName = "";

            if (vulnerability)
            {
                if (scanType == TuneupScanType.OnDemandTuneupScan)
                {
                    scanName = ResourceMgr.Instance.GetStringValue("JID_RunningVulnerabilityScan", "");
                }
                else // scheduled
                {
                    scanName = ResourceMgr.Instance.GetStringValue("JID_RunningScheduledVulnerabilityScan", "");
                }
            }
            else
            {
                if (scanType == TuneupScanType.OnDemandTuneupScan)
                {
                    scanName = ResourceMgr.Instance.GetStringValue("JID_RunningPerformanceScan", "");
                }
                // scheduled
                else
                {
                    scanName = ResourceMgr.Instance.GetStringValue("JID_RunningScheduledPerformanceScan", "");
                }
            }

            // The lookup passes an empty default, so a missing key falls through to the fixed
            // placeholder.
            if (string.IsNullOrEmpty(scanName))
            {
                return "_Unknown_Scan_";
            }

            return scanName;
        }

    }
}
