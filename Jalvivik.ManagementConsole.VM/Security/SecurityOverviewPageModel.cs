/*
 * Turns the string attribute dictionary from FeaturesDataAccess.GetOverviewData into a bindable
 * model for the security overview page, adding threat and scan-schedule texts to what
 * OverviewPageBaseModel reads. Running scans arrive as JSON and are mapped to RunningScanModel
 * items whose display name comes from their scan mode.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.AVUtils;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.TaskSchedular;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class SecurityOverviewPageModel : OverviewPageBaseModel
    {
        string _threatsDetected;
        public string ThreatsDetected
        {
            get => _threatsDetected;
            set
            {
                if (value != _threatsDetected)
                {
                    _threatsDetected = value;
                    NotifyPropertyChanged(nameof(ThreatsDetected));
                }
            }
        }

        string _lastScheduledScan;
        public string LastScheduledScan
        {
            get => _lastScheduledScan;
            set
            {
                if (value != _lastScheduledScan)
                {
                    _lastScheduledScan = value;
                    NotifyPropertyChanged(nameof(LastScheduledScan));
                }
            }
        }

        string _nextScheduledScan;
        public string NextScheduledScan
        {
            get => _nextScheduledScan;
            set
            {
                if (value != _nextScheduledScan)
                {
                    _nextScheduledScan = value;
                    NotifyPropertyChanged(nameof(NextScheduledScan));
                }
            }
        }
        /// <summary>
        /// The base constructor gets the same dictionary first. The indexer throws
        /// KeyNotFoundException if threatsHandledSoFar, lastOnDemandScan or nextScheduledScan is
        /// absent, so all three keys must be present.
        /// </summary>
        protected SecurityOverviewPageModel(Dictionary<string, string> attributes) : base(attributes)
        {
            ThreatsDetected = attributes[GlobalVar.OverviewPagesAttributes.Security.threatsHandledSoFar];
            LastScheduledScan = attributes[GlobalVar.OverviewPagesAttributes.lastOnDemandScan];
            NextScheduledScan = attributes[GlobalVar.OverviewPagesAttributes.nextScheduledScan];
        }
        /// <summary>
        /// This is the public entry point, since the constructor is protected.
        /// </summary>
        public static SecurityOverviewPageModel From(Dictionary<string, string> attributes)
        {
            return new SecurityOverviewPageModel(attributes);
        }

        public void StartMonitoring(Action<SecurityOverviewPageModel> callback)
        {
        }

        /// <summary>
        /// The JSON must hold a list; if it deserializes to null, the query's Select throws
        /// ArgumentNullException. An empty list gives no running scans.
        /// </summary>
        protected override List<RunningScanModel> GetRunningScansFrom(string runningScanJson)
        {
            return (from scan in (NewtonsoftHelper.DeserializeObject<List<RunningScanData>>(runningScanJson)) select From(scan)).ToList();
        }

        public static RunningScanModel From(RunningScanData scan)
        {
            // ScanMode is stored as an int, which is why ScanIsExternal casts ScanMode values
            // before comparing. The visible name is resolved here, once per scan.
            return new RunningScanModel() { 
                Name = ScanModeToRunningScanName(scan.ScanMode, scan.Name), 
                ID=scan.ScanID,
                Visibility = scan.VisibilityType,
                ScanMode = (int)scan.ScanMode
            };
        }

        public static string ScanModeToRunningScanName(ScanMode mode, string name)
        {
            // Only custom scans pass their own name to Resx as an argument, so a custom scan named
            // Docs gets the custom-scan label built with Docs. The other listed modes use fixed
            // labels, and any unlisted mode falls through to the default label.
            switch (mode)
            {
                case ScanMode.scanModeSystemScan:
                    return BaseVM.Resx("JID_MC_LABEL_RUNNING_SCAN_SYSTEM_SCAN");
                case ScanMode.scanModeFullScan:
                    return BaseVM.Resx("JID_MC_LABEL_RUNNING_SCAN_FULL_SCAN");
                case ScanMode.scanModeCustomScan:
                    return BaseVM.Resx("JID_MC_LABEL_RUNNING_SCAN_CUSTOM_SCAN", name);
                case ScanMode.scanModeShellScan:
                    return BaseVM.Resx("JID_MC_LABEL_RUNNING_SCAN_SHELL_SCAN");
                case ScanMode.scanModeScheduledScan:
                    return BaseVM.Resx("JID_MC_LABEL_RUNNING_SCAN_SCHEDULED_SCAN");
                case ScanMode.scanModeQuickScan:
                    return BaseVM.Resx("JID_MC_LABEL_RUNNING_SCAN_QUICK_SCAN");
                case ScanMode.scanModeLearningScan:
                    return BaseVM.Resx("JID_MC_LABEL_RUNNING_SCAN_LEARNING_SCAN");
            }
            return BaseVM.Resx("JID_MC_LABEL_RUNNING_SCAN_DEFAULT");
        }
    }
}
