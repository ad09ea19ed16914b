/*
 * Builds the tuneup overview page model from a string-keyed attribute dictionary, copying the
 * issues-found, issues-fixed and on-demand-scan values into change-notifying properties. Instances
 * come from the static From factory because the constructor is protected. The GetRunningScansFrom
 * override deserializes running-scan JSON into RunningScanData items and maps each one through the
 * second From overload into a RunningScanModel.
 */
using Jalvivik.Common;
using static Jalvivik.Common.GlobalVar;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule.Tuneup;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ManagementConsole.VM.Performance
{
    public class PerformanceOverviewPageModel : OverviewPageBaseModel
    {
        private string _issuesFound;
        private string _issuesFixed;
        private string _lastScheduledScan;

        /// <summary>
        /// Each setter stores the value and raises a notification only when the new value differs
        /// from the stored one.
        /// </summary>
        public string IssuesFound { get { return _issuesFound; } set { if (value != _issuesFound) { _issuesFound = value; NotifyPropertyChanged("IssuesFound"); } } }
        public string IssuesFixed { get { return _issuesFixed; } set { if (value != _issuesFixed) { _issuesFixed = value; NotifyPropertyChanged("IssuesFixed"); } } }
        public string LastScheduledScan { get { return _lastScheduledScan; } set { if (value != _lastScheduledScan) { _lastScheduledScan = value; NotifyPropertyChanged("LastScheduledScan"); } } }

        protected PerformanceOverviewPageModel(Dictionary<string, string> attributes) : base(attributes)
        {
            // The Dictionary indexer throws KeyNotFoundException for an absent key, so each of the
            // three keys must be present or construction fails.
            IssuesFound = attributes[OverviewPagesAttributes.Performance.issuesDetected];
            IssuesFixed = attributes[OverviewPagesAttributes.Performance.issuesFixed];
            // LastScheduledScan is filled from the on-demand scan attribute key.
            LastScheduledScan = attributes[OverviewPagesAttributes.lastOnDemandScan];
        }

        public static PerformanceOverviewPageModel From(Dictionary<string, string> attributes)
        {
            return new PerformanceOverviewPageModel(attributes);
        }

        protected override List<RunningScanModel> GetRunningScansFrom(string runningScanJson)
        {
            var runningScan = NewtonsoftHelper.DeserializeObject<List<RunningScanData>>(runningScanJson);
            return runningScan.Select(data => From(data)).ToList();
        }

        public static RunningScanModel From(RunningScanData scan)
        {
            var model = new RunningScanModel();
            model.Name = BaseVM.Resx("JID_MC_LABEL_RUNNING_SCAN_CUSTOM_SCAN", scan.Name);
            model.ID = scan.ScanID;
            model.Visibility = scan.VisibilityType;
            // The scan mode enum is stored as its integer value.
            model.ScanMode = (int)scan.ScanMode;
            // The source RunningScanData is kept on the model alongside the copied fields.
            model.data = scan;
            return model;
        }
    }
}
