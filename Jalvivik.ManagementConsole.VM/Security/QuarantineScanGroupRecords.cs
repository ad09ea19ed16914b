/*
 * Holds quarantine rows grouped by scan. Each QuarantineScanGroupRecords carries a header, an
 * expandable list of QuarantinedItemRecord rows and a three-state checkbox kept in step with its
 * rows in both directions. Setting the group's IsChecked to true or false copies the value into
 * every row. A row change recomputes the group state as all, none or some. A flag raised during
 * the copy downward keeps the two directions from feeding into each other.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using System.ComponentModel;
using System.Linq;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class QuarantineScanGroupRecords : BaseModel
    {
        private bool? _isChecked;
        private bool _showDetails;
        private Jalvivik.ManagementConsole.VM.Shared.ReportInfoLine _header;

        private ObservableItemCollection<QuarantinedItemRecord> _listQuarantineRecords;
        /// <summary>
        /// True only while the IsChecked setter pushes its value into the rows, so the row handler
        /// skips recounting during that loop.
        /// </summary>
        private bool _parentCheckboxIsChecking;

        public string ID { get; set; }
        public bool? IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                // A null that arrives while the group is checked becomes false, so a checked
                // tri-state box goes straight to unchecked instead of indeterminate. The
                // indeterminate state is only ever set by the row handler.
                if (value == null && _isChecked == true) value = false;
                if (value == _isChecked)
                    return;

                _isChecked = value;

                // A null value is stored without touching the rows, because the indeterminate
                // state only describes a mix of row values.
                if (_listQuarantineRecords != null && _isChecked != null)
                {
                    // Without the flag, each row assignment would trigger a recount in the middle
                    // of the loop. With three rows, checking the first would set _isChecked to
                    // null, and the next _isChecked.Value would throw.
                    _parentCheckboxIsChecking = true;
                    foreach (var item in _listQuarantineRecords)
                        item.IsChecked = _isChecked.Value;
                    _parentCheckboxIsChecking = false;
                }
                NotifyPropertyChanged("IsChecked");
            }
        }
        public bool ShowDetails
        {
            get
            {
                return _showDetails;
            }
            set
            {
                if (value != _showDetails)
                {
                    _showDetails = value;
                    NotifyPropertyChanged("ShowDetails");
                }
            }
        }

        public Jalvivik.ManagementConsole.VM.Shared.ReportInfoLine Header
        {
            get
            {
                return _header;
            }
            set
            {
                if (_header != value)
                {
                    _header = value;
                    NotifyPropertyChanged("Header");
                }
            }
        }

        public ObservableItemCollection<QuarantinedItemRecord> listQuarantineRecords
        {
            get
            {
                return _listQuarantineRecords;
            }
            set
            {
                if (value != _listQuarantineRecords)
                {
                    _listQuarantineRecords = value;

                    if (_listQuarantineRecords != null)
                    {
                        // Only the newly assigned collection gets this handler. It recounts the
                        // checked rows after each row change that happens outside the parent's
                        // loop.
                        _listQuarantineRecords.ItemChanged +=
                            delegate (object sender, PropertyChangedEventArgs e)
                            {
                                if (_parentCheckboxIsChecking)
                                    return;

                                // Example: 0 of 3 checked gives false, 3 of 3 gives true and 2 of
                                // 3 gives null. The field is written directly instead of through
                                // IsChecked, so the recomputed value is not copied back into the
                                // rows.
                                var checkedInnerItems = _listQuarantineRecords.Count(i => i.IsChecked);
                                if (checkedInnerItems == 0)
                                {
                                    _isChecked = false;
                                    NotifyPropertyChanged("IsChecked");
                                    return;
                                }

                                _isChecked = (_listQuarantineRecords.Count == checkedInnerItems) ? (bool?)true : null;
                                NotifyPropertyChanged("IsChecked");
                            };
                    }
                    NotifyPropertyChanged("listQuarantineRecords");
                }
            }
        }
    }

    public class QuarantinedItemRecord : BaseModel
    {
        public string ID { get; set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                // Notifies only on a real change, so when the parent loop assigns a row the value
                // it already has, that row raises nothing.
                if (value != _isChecked)
                {
                    _isChecked = value;
                    NotifyPropertyChanged("IsChecked");
                }
            }
        }
        /// <summary>
        /// This property and the ones after it are plain auto-properties, so a later change to them
        /// is not announced to bindings.
        /// </summary>
        public string Date { get; set; }
        public bool IsLowLevel { get; set; }
        public bool IsMediumLevel { get; set; }
        public bool IsHighLevel { get; set; }
        public string ThreatLevelDesc { get; set; }
        public string ThreatName { get; set; }
        public string ThreatCategory { get; set; }
        public string ThreatCategoryFull { get; set; }
        public string FileName { get; set; }
        public string Location { get; set; }
        public bool IsUserAction { get; set; }
        public bool IsScannerAction { get; set; }
        public string Tooltip { get; set; }
        public Jalvivik.ManagementConsole.VM.Shared.ReportInfoLine Description { get; set; }

        public ReportLineItemV2 report { get; set; }

        public string Path { get; set; }

        public string Time { get; set; }
        public System.Windows.Input.ICommand btnViewInner_Click { get; set; }
    }

    public class QuarantineAction
    {
        public string Action { get; set; }
        public string Description { get; set; }
        private System.Windows.Input.ICommand _btnAction_Click;
        public System.Windows.Input.ICommand btnAction_Click 
        {
            get { return _btnAction_Click; }
            set { _btnAction_Click = value; } 
        }

        public override string ToString()
        {
	        // Any display that falls back to ToString shows Description rather than Action.
	        return Description;
        }
    }
}
