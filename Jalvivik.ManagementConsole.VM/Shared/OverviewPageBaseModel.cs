/*
 * Builds the state shown on a feature overview page from a string-keyed attribute dictionary. The
 * protected constructor deserializes the notification-center report lines and turns the first into
 * a HomePageNotificationModel. That model's click command sends a page event and then calls
 * RemediationHelper.RemediateAction. The constructor also derives Status, RecommendedAction and
 * the running-scan list. Running scans come from a virtual parser that derived models override,
 * and RunningScanModel describes one such scan.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Home;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ManagementConsole.VM.Helpers;

namespace Jalvivik.ManagementConsole.VM.Shared
{
    #region Running Scans Model
    public class RunningScanModel : BaseModel
    {
        private string _name;
        private string _id;

        public string Name
        {
            get { return _name; }
            set
            {
                if (value != _name)
                {
                    _name = value;
                    this.NotifyPropertyChanged("Name");
                }
            }
        }
        public string ID
        {
            get { return _id; }
            set
            {
                if (value != _id)
                {
                    _id = value;
                    this.NotifyPropertyChanged("ID");                   
                }
            }
        }

        /// <summary>
        /// Visibility, ScanMode and data raise no change notifications, and ScanMode can be set
        /// only inside this assembly.
        /// </summary>
        public TaskVisibilityType Visibility { get; set; }

        public object data;
        public int ScanMode { get; internal set; }
    }
    #endregion
    public class OverviewPageBaseModel : BaseModel
    {
        private OverviewPageStatus _status;
        private string _recommendedAction;
        private HomePageNotificationModel _notification;
        private List<RunningScanModel> _runningScans;
        private bool _pnlRunningScans_Visible;

        public OverviewPageStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                if (value != _status)
                {
                    _status = value;
                    this.NotifyPropertyChanged("Status");
                }
            }
        }

        public string RecommendedAction
        {
            get
            {
                return _recommendedAction;
            }
            set
            {
                if (value != _recommendedAction)
                {
                    _recommendedAction = value;
                    this.NotifyPropertyChanged("RecommendedAction");
                }
            }
        }

        public HomePageNotificationModel Notification
        {
            get
            {
                return _notification;
            }
            set
            {
                if (value != _notification)
                {
                    _notification = value;
                    this.NotifyPropertyChanged("Notification");
                }
            }
        }

        public List<RunningScanModel> RunningScans
        {
            get
            {
                return _runningScans;
            }
            set
            {
                if (value != _runningScans)
                {
                    _runningScans = value;
                    this.NotifyPropertyChanged("RunningScans");
                }
            }
        }

        public bool pnlRunningScans_Visible
        {
            get
            {
                return _pnlRunningScans_Visible;
            }
            set
            {
                if (value != _pnlRunningScans_Visible)
                {
                    _pnlRunningScans_Visible = value;
                    this.NotifyPropertyChanged("pnlRunningScans_Visible");
                }
            }
        }

        /// <summary>
        /// Returns null here, which hides the running-scans panel; derived models override it to
        /// parse the snapshot. The base constructor calls it, so an override runs before the
        /// derived constructor body.
        /// </summary>
        protected virtual List<RunningScanModel>  GetRunningScansFrom(string runningScanJson)
        {
            return null;
        }

        /// <summary>
        /// Expects a non-null attributes dictionary; a missing report-line key leaves lines null.
        /// </summary>
        protected OverviewPageBaseModel(Dictionary<string, string> attributes)
        {
            List<ReportLineNotificationCenter> lines = null;
            string linesData;
            if (attributes.TryGetValue(GlobalVar.OverviewPagesAttributes.reportLineNotificationCenter, out linesData))
            {
                lines = linesData.DeserializeObject<List<ReportLineNotificationCenter>>();
            }
            HomePageNotificationModel notification = null;
            if (lines != null && lines.Count > 0)
            {
                // Only the first report line becomes the notification; the rest affect only
                // Status.
                notification = HomePageNotificationModel.FromDA(lines.FirstOrDefault(), null, new RelayCommand<HomePageNotificationModel>((HomePageNotificationModel model) =>
                {
                    var action = $"{SecurityEvent.UserClickedOverviewNotification_Button}";
                    // Every underscore in the event name is replaced by the feature name without
                    // spaces plus the command name. For a feature name "My Feature" and command
                    // Scan, "UserClickedOverviewNotification_Button" becomes
                    // "UserClickedOverviewNotificationMyFeatureScanButton".
                    action = action.Replace("_", $"{RemediationUtils.GetFeatureName(model.Feature).Replace(" ", string.Empty)}{model.RemediationCommand.ToString()}");                  
                    new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Pages, action);
                    // The event is sent before the remediation runs.
                    RemediationHelper.RemediateAction(model);
                }));
            }
            Status = StatusFrom(attributes, lines);
            Notification = notification;
            // Null when there are no lines.
            RecommendedAction = lines?.FirstOrDefault()?.Text;
            RunningScans = attributes.ContainsKey(GlobalVar.OverviewPagesAttributes.runningScansSnapshot) ? GetRunningScansFrom(attributes[GlobalVar.OverviewPagesAttributes.runningScansSnapshot]) : null;
            // A null list compares as false, so the panel shows only when at least one scan is
            // present.
            pnlRunningScans_Visible = RunningScans?.Count > 0 ? true : false;
        }

        /// <summary>
        /// A missing isSecured gives None. Exactly "False" (the string form of false, compared
        /// case-sensitively) gives NotProtected. Any other value gives Warning when lines has items
        /// and Protected when lines is null or empty; for example, "True" with two lines gives
        /// Warning.
        /// </summary>
        public static OverviewPageStatus StatusFrom(Dictionary<string, string> attributes, List<ReportLineNotificationCenter> lines)
        {
            string isSecured;
            if (attributes.TryGetValue(GlobalVar.OverviewPagesAttributes.isSecured, out isSecured))
            {
                if (isSecured == $"{false}")
                {
                    return OverviewPageStatus.NotProtected;
                }
                else
                {
                    if (lines?.Count > 0)
                    {
                        return OverviewPageStatus.Warning;
                    }
                    else
                    {
                        return OverviewPageStatus.Protected;
                    }
                }
            }
            return OverviewPageStatus.None;
        }
    }
}
