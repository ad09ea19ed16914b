/*
 * Holds the data for one threat row of a scan details list: threat level flags, names, category,
 * the action taken, location, the source report line and a command for the row's view button. Only
 * IsSelected and IsSelectedable raise change notifications, and only when the value actually
 * changes. Every other property is a plain auto-property, so changing it after binding does not
 * refresh the view.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ScanDetailsRecord : BaseModel
    {
        private bool _IsSelected;
        private bool _isSelectedable;

        public bool IsLowLevel { get; set; }
        public bool IsMediumLevel { get; set; }
        public bool IsHighLevel { get; set; }
        public string ThreatLevelDesc { get; set; }
        public string ThreatName { get; set; }
        public string ThreatNameFull { get; set; }
        public string ThreatCategory { get; set; }
        public string ThreatCategoryFull { get; set; }
        public string Action { get; set; }
        public string Location { get; set; }
        public string FullPath { get; set; }
        public string AdditionalInfo { get; set; }
        public ReportInfoLine Description { get; set; }
        public ReportLineItemV2 report { get; set; }
        public ICommand btnViewInner_Click { get; set; }
        public bool IsUserAction { get; set; }
        public bool IsScannerAction { get; set; }      

        /// <summary>
        /// Assigning the current value again raises no PropertyChanged, so bindings are not
        /// refreshed needlessly.
        /// </summary>
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    this.NotifyPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsSelectedable
        {
            get { return _isSelectedable; }
            set
            {
                if (value != _isSelectedable)
                {
                    _isSelectedable = value;
                    this.NotifyPropertyChanged("IsSelectedable");
                }
            }
        }       

        public string Tooltip { get; set; }
    }
}
