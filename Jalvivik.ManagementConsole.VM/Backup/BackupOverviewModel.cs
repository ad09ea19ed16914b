/*
 * Holds the values a backup overview view binds to: a chart percentage, a quota warning flag,
 * name/value text pairs for quota, used and available space, and a list of report lines. Only
 * chartStats_Percentage, WarningQuota and lstInfoLines raise change notifications, so changes to
 * the other properties after the view has read them are not announced.
 */
using Jalvivik.ManagementConsole.VM.Shared;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace Jalvivik.ManagementConsole.VM.Backup
{
    public class BackupOverviewModel : BaseModel
    {

        #region Private propertys 
        List<ReportInfoLine> _lstInfoLines;
        double _chartStats_Percentage;
        bool _warningQuota;
        public double chartStats_Percentage
        {
            get { return _chartStats_Percentage; }
            set
            {
                // Exact comparison, so setting the same value raises no notification.
                if (this._chartStats_Percentage != value)
                {
                    this._chartStats_Percentage = value;
                    NotifyPropertyChanged("chartStats_Percentage");
                }
            }
        }
        #endregion

        public bool WarningQuota
        {
            get { return _warningQuota; }
            set
            {
                if (this._warningQuota != value)
                {
                    this._warningQuota = value;
                    NotifyPropertyChanged("WarningQuota");
                }
            }
        }

        public string QuotaName { get; set; }
        public string QuotaValue { get; set; }
        public string UsedName { get; set; }
        public string UsedValue { get; set; }
        public string AvailableName { get; set; }
        public string AvailableValue { get; set; }
        public bool AvailableLow { get; set; }

        public List<ReportInfoLine> lstInfoLines
        {
            get { return _lstInfoLines; }
            set
            {
                // This compares references, so items changed inside the same list raise no
                // notification; assign a new list to refresh.
                if (value != this._lstInfoLines)
                {
                    this._lstInfoLines = value;
                    NotifyPropertyChanged("lstInfoLines");
                }
            }
        }
    }
}
