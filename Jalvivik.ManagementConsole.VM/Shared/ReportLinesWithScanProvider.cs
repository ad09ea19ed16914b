/*
 * Polls scan status every two seconds on a background task and reports a version of a caller-owned
 * report list with one status line per running scan. StartLiscening cancels any earlier poll loop
 * and starts a new one; StopLiscening cancels it. Each poll copies the base list. For each
 * configured feature type it drops any existing line for that scan pair and inserts a blinking
 * line while the scan runs. It raises ScanReportChanged with the copy whenever any line was found
 * or inserted.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.ManagementConsole.VM.Shared
{
    public class ReportLinesWithScanProvider
    {
        /// <summary>
        /// Held by reference and copied on every poll, never modified here, so edits the caller
        /// makes show up on the next poll.
        /// </summary>
        private readonly List<ReportInfoLine> _lstReportLines;
        /// <summary>
        /// Their order sets the order in which new scan lines are appended after the base lines.
        /// </summary>
        private readonly IEnumerable<FeatureType> _featureTypes;

        /// <summary>
        /// Replaced on each StartLiscening; the poll loop only sees the token it was started with.
        /// </summary>
        private CancellationTokenSource ctsMonitorScan;

        /// <summary>
        /// Raised from a thread-pool thread, so UI subscribers must marshal to their own thread.
        /// </summary>
        public event EventHandler<List<ReportInfoLine>> ScanReportChanged;

        public ReportLinesWithScanProvider(List<ReportInfoLine> lstReportLines, params FeatureType[] featureTypes)
        {
            _lstReportLines = lstReportLines;
            _featureTypes = featureTypes;
        }

        public void StartLiscening()
        {
            // Cancels the previous loop first so two loops never poll at once.
            ctsMonitorScan?.Cancel();
            ctsMonitorScan = new CancellationTokenSource();
            RunMonitorTask(ctsMonitorScan.Token);
        }

        public void StopLiscening()
        {
            lock (this)
            {
                ctsMonitorScan?.Cancel();
            }
        }

        private void UpdateReportListWithScanInfos()
        {
            // The running index starts past the last base line, so scan lines with no existing
            // line are appended in feature order.
            List<ReportInfoLine> tmp = new List<ReportInfoLine>(_lstReportLines);
            int tmpIndex = _lstReportLines.Count;
            bool changed = false;

            foreach (FeatureType rt in _featureTypes)
            {
                // Each call takes the insert position left by the previous feature. With three
                // base lines and two running scans, they land at indexes 3 and 4.
                tmp = UpdateReportListWithScanInfo(tmp, rt, tmpIndex, out tmpIndex, out bool tmpChanged);
                // The event also fires while a scan keeps running with the same message, because
                // replacing its line counts as a change.
                changed |= tmpChanged;
            }

            if (changed)
            {
                ScanReportChanged?.Invoke(this, tmp);
            }
        }

        private List<ReportInfoLine> UpdateReportListWithScanInfo(List<ReportInfoLine> tmp, FeatureType featureType, int currentIndex, out int nextIndex, out bool changed)
        {
            ReportInfoLine rilScan = null;
            bool found = false;
            bool runingScan = false;

            FeatureType fixedFeatureType = ExManagementConsoleServices.GetFeatureType(featureType);
            FeatureType relatedFeatureType = GetRelatedFeatureType(fixedFeatureType);
            SecureNowProperties secureNowProperties = GetSecureNowPropetiesWithRelatedProduct(fixedFeatureType, relatedFeatureType);

            // Either feature of a pair matches, so a line for the related product is replaced too.
            ReportInfoLine secureNowReportLine = tmp.FirstOrDefault(r => r.ScanInfoByFeatureType == fixedFeatureType || r.ScanInfoByFeatureType == relatedFeatureType);

            if (secureNowReportLine != null)
            {
                // The new line takes the old line's position, which overrides the running append
                // index.
                currentIndex = tmp.IndexOf(secureNowReportLine);
                found = true;
            }

            if (secureNowProperties != null && secureNowProperties.Running && !string.IsNullOrEmpty(secureNowProperties.DisplayMsg))
            {
                // Built only when there is a non-empty message to show.
                rilScan = new ReportInfoLine() { Severity = "Normal", ScanInfoByFeatureType = fixedFeatureType, lblPreHighlighted_Text = secureNowProperties.DisplayMsg, IconBlink = true };
                runingScan = true;
            }

            if (found)
            {
                // A found line is dropped even when no scan runs, which clears the finished scan's
                // line.
                tmp.RemoveAt(currentIndex);
            }

            if (runingScan)
            {
                tmp.Insert(currentIndex, rilScan);
                nextIndex = currentIndex + 1;
            }
            else
            {
                nextIndex = currentIndex;
            }

            changed = runingScan || found;

            return tmp;
        }

        private FeatureType GetRelatedFeatureType(FeatureType fixedFeatureType)
        {
            // Pairs each suite scan or backup type with its stand-alone counterpart and the
            // reverse; other types map to themselves.
            switch (fixedFeatureType)
            {
                case FeatureType.SuiteNormalScan:
                    return FeatureType.StandAloneNormalScan;
                case FeatureType.SuiteFullScan:
                    return FeatureType.StandAloneFullScan;
                case FeatureType.SuiteCustomScan:
                    return FeatureType.StandAloneCustomScan;
                case FeatureType.StandAloneNormalScan:
                    return FeatureType.SuiteNormalScan;
                case FeatureType.StandAloneFullScan:
                    return FeatureType.SuiteFullScan;
                case FeatureType.StandAloneCustomScan:
                    return FeatureType.SuiteCustomScan;
                case FeatureType.SuiteBackupNow:
                    return FeatureType.StandAloneBackupNow;
                case FeatureType.StandAloneBackupNow:
                    return FeatureType.SuiteBackupNow;
                default:
                    return fixedFeatureType;
            }
        }

        private SecureNowProperties GetSecureNowPropetiesWithRelatedProduct(FeatureType fixedFeatureType, FeatureType relatedFeatureType)
        {
            FeaturesDataAccess fda = new FeaturesDataAccess();
            var secureNowProperties = fda.GetSecureNowProperties(fixedFeatureType);

            // Falls back to the related product only if the first query shows no running scan and
            // that product's feature is present.
            if (!secureNowProperties.Running && IsFeatureAvailable(relatedFeatureType))
            {
                secureNowProperties = fda.GetSecureNowPropertiesForceFeatureType(relatedFeatureType);
            }

            return secureNowProperties;
        }

        private bool IsFeatureAvailable(FeatureType feature)
        {
            switch (feature)
            {
                case FeatureType.SuiteNormalScan:
                    return InteractivityVM.Instance.HasSuiteTuneupFeature;
                case FeatureType.SuiteFullScan:
                    return InteractivityVM.Instance.HasSuiteTuneupFeature;
                case FeatureType.SuiteCustomScan:
                    return InteractivityVM.Instance.HasSuiteBackupFeature;
                case FeatureType.StandAloneNormalScan:
                    return InteractivityVM.Instance.HasStandAloneTuneup;
                case FeatureType.StandAloneFullScan:
                    return InteractivityVM.Instance.HasStandAloneTuneup;
                case FeatureType.StandAloneCustomScan:
                    return InteractivityVM.Instance.HasStandAloneBackup;
                case FeatureType.SuiteBackupNow:
                    return InteractivityVM.Instance.HasSuiteBackupFeature;
                case FeatureType.StandAloneBackupNow:
                    return InteractivityVM.Instance.HasStandAloneBackup;
            }

            // Types outside the switch count as unavailable, so a type mapped to itself is never
            // queried twice.
            return false;
        }

        public void RunMonitorTask(CancellationToken cancellationToken)
        {
            // Task.Run also receives the field's token as it stands at this call, which stops a
            // task cancelled before it starts.
            Task.Run(() =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    UpdateReportListWithScanInfos();
                    // Cancellation is checked only between polls, so a stop can take up to two
                    // seconds to take effect.
                    Thread.Sleep(2000);
                }
            }, ctsMonitorScan.Token);
        }
    }

}
