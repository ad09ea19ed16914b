using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.VM.VPN
{
    /// <summary>
    /// Wi-Fi protection reports: the networks the VPN feature detected, trusted or connected to in
    /// the report period, newest first.
    /// </summary>
    public class VPNWifiReportsVM : BaseVM
    {
        /// <summary>
        /// Replaced as a whole, never changed in place, so the view only updates when a new list is
        /// assigned.
        /// </summary>
        private List<WifiReportRecord> _listReports;
        public List<WifiReportRecord> listReports
        {
            get { return _listReports; }
            set
            {
                if (_listReports != value)
                {
                    _listReports = value;
                    NotifyPropertyChanged("listReports");
                    // pnlNoRecords_Visible is computed from the list and nothing else raises its
                    // change, so it must be notified here.
                    NotifyPropertyChanged("pnlNoRecords_Visible");
                }
            }
        }

        public bool pnlNoRecords_Visible
        {
            // A null list counts as empty, so the panel also shows before the first load.
            get { return _listReports == null || _listReports.Count == 0; }
        }

        /// <summary>
        /// A link of a report line; its parameter is the link's target (for example the Windows
        /// location settings page).
        /// </summary>
        public ICommand bntAction_Click { get; set; }
        public ICommand btnRefresh_Click { get; set; }

        public VPNWifiReportsVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            bntAction_Click = new RelayCommand<string>((target) =>
            {
                // A null or empty target does nothing.
                if (!string.IsNullOrEmpty(target))
                {
                    CommonHelper.OpenURLAsLoggedUser(target);
                }
            });
            btnRefresh_Click = new RelayCommand(() => Refresh());
        }

        public override void PrepareToShow()
        {
            try
            {
                // "0" asks for the default report period.
                listReports = RecordsFrom(new FeaturesDataAccess().GetFullReport(FeatureType.VPNFeature, "0"));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                // A failed load clears the previous lines, so the view shows the no-records panel
                // instead of old data.
                listReports = new List<WifiReportRecord>();
            }
        }

        /// <summary>
        /// The service answers one JSON string holding the report lines; anything else gives an
        /// empty list.
        /// </summary>
        public static List<WifiReportRecord> RecordsFrom(List<string> fullReport)
        {
            // Only the first string is read; any further entries are ignored.
            var json = fullReport?.FirstOrDefault();
            if (string.IsNullOrEmpty(json))
            {
                return new List<WifiReportRecord>();
            }
            // A null result is treated as no lines.
            var lines = json.DeserializeObject<List<ReportLineEx2>>() ?? new List<ReportLineEx2>();
            // OrderByDescending is stable, so lines with equal times keep the order the service
            // sent.
            return lines.OrderByDescending(l => l.Time).Select(l => WifiReportRecord.From(l)).ToList();
        }
    }
}
