/*
 * BackupItemModel is one row of the backup selection list, and its IsSelected is the only property
 * that raises change notifications. BackupSettingsModel holds those rows together with a
 * select-all checkbox and quota labels. The list setter hooks item and collection changes so that
 * each change re-raises the lstBackupitems notification, and the model's own PropertyChanged
 * handler answers it by recomputing the select-all state and the checkbox visibility. Setting
 * chkSelectAll_Checked works the other way, pushing the value into every row and replacing the
 * collection. CalculateQuota turns the Used and Quota fields into text labels and a usage ratio.
 */
using System.ComponentModel;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;

namespace Jalvivik.ManagementConsole.VM.Backup
{
    public class BackupItemModel : BaseModel
    {
        public string DisplayPath { get; set; }
        public string Path { get; set; }
        public string Amount { get; set; }
        public string Size { get; set; }
        private bool _isSelected;
        /// <summary>
        /// This notification is what ObservableItemCollection can pass on to BackupSettingsModel
        /// when a single row's checkbox changes.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    NotifyPropertyChanged(nameof(IsSelected));
                }
            }
        }
        public bool IsAdded { get; set; }
        public long SizeBytes { get; set; }
        public bool IsFolder { get; set; }
    }
    public class BackupSettingsModel : BaseModel
    {
        /// <summary>
        /// Read by CalculateQuota; these are plain fields without notification, so they must be set
        /// before CalculateQuota runs for the labels to reflect them.
        /// </summary>
        public long Used;
        public long Quota;

        private ObservableItemCollection<BackupItemModel> _lstBackupitems;
        private bool _chkSelectAll_Checked;

        private float _usedPercentage;

        private float _estimatedPercentage;

        private string _lblUsed_Text;

        private string _lblQuota_Text;

        private string _lblEstimated_Text;

        private string _lblAvailable_Text;

        private bool _isUsedHigh;

        private bool _chkCheckAll_Visible;

        public bool IsUsedHigh
        {
            get { return _isUsedHigh; }
            set
            {
                if (value != _isUsedHigh)
                {
                    _isUsedHigh = value;
                    NotifyPropertyChanged("IsUsedHigh");
                }
            }
        }

        public string lblUsed_Text
        {
            get { return _lblUsed_Text; }
            set
            {
                if (value != _lblUsed_Text)
                {
                    _lblUsed_Text = value;
                    NotifyPropertyChanged("lblUsed_Text");
                }
            }
        }

        public string lblQuota_Text
        {
            get { return _lblQuota_Text; }
            set
            {
                if (value != _lblQuota_Text)
                {
                    _lblQuota_Text = value;
                    NotifyPropertyChanged("lblQuota_Text");
                }
            }
        }

        public string lblEstimated_Text
        {
            get { return _lblEstimated_Text; }
            set
            {
                if (value != _lblEstimated_Text)
                {
                    _lblEstimated_Text = value;
                    NotifyPropertyChanged("lblEstimated_Text");
                }
            }
        }

        public string lblAvailable_Text
        {
            get { return _lblAvailable_Text; }
            set
            {
                if (value != _lblAvailable_Text)
                {
                    _lblAvailable_Text = value;
                    NotifyPropertyChanged("lblAvailable_Text");
                }
            }
        }

        public float UsedPercentage
        {
            get { return _usedPercentage; }
            set
            {
                if (value != _usedPercentage)
                {
                    _usedPercentage = value;
                    NotifyPropertyChanged("UsedPercentage");
                }
            }
        }

        public float EstimatedPercentage
        {
            get { return _estimatedPercentage; }
            set
            {
                if (value != _estimatedPercentage)
                {
                    _estimatedPercentage = value;
                    NotifyPropertyChanged("EstimatedPercentage");
                }
            }
        }

        /// <summary>
        /// The setter never writes _chkSelectAll_Checked itself: assigning the new list raises
        /// lstBackupitems, and the handler then sets the field from whether all rows are selected.
        /// With no rows, the change is ignored.
        /// </summary>
        public bool chkSelectAll_Checked
        {
            get { return _chkSelectAll_Checked; }
            set
            {
                if (value != _chkSelectAll_Checked)
                {
                    if (_lstBackupitems == null || _lstBackupitems.Count == 0)
                    {
                        return;
                    }

                    // The rows are copied out, the old collection is cleared and the same row
                    // objects are placed in a fresh collection, so the list setter runs and hooks
                    // the new instance.
                    BackupItemModel[] lst = new BackupItemModel[_lstBackupitems.Count];
                    _lstBackupitems.CopyTo(lst, 0);
                    _lstBackupitems.Clear();

                    foreach (var item in lst)
                    {
                        item.IsSelected = value;
                    }

                    lstBackupitems = new ObservableItemCollection<BackupItemModel>(lst);
                }
            }
        }

        public bool chkCheckAll_Visible
        {
            get => _chkCheckAll_Visible;
            set
            {
                if (_chkCheckAll_Visible != value)
                {
                    _chkCheckAll_Visible = value;
                    NotifyPropertyChanged(nameof(chkCheckAll_Visible));
                }
            }
        }

        public ObservableItemCollection<BackupItemModel> lstBackupitems
        {
            get { return _lstBackupitems; }
            set
            {
                // Each new collection gets handlers that re-raise this property's notification on
                // item or membership changes, which keeps select-all in step with the individual
                // checkboxes.
                if(value != _lstBackupitems)
                {
                    _lstBackupitems = value;
                    NotifyPropertyChanged(nameof(lstBackupitems));
                    if (_lstBackupitems != null)
                    {
                        _lstBackupitems.ItemChanged += (sender, e) => NotifyPropertyChanged(nameof(lstBackupitems));
                        _lstBackupitems.CollectionChanged += (sender, e) => NotifyPropertyChanged(nameof(lstBackupitems));
                    }
                }
            }
        }

        public BackupSettingsModel() : base()
        {
            PropertyChanged += BackupSettingsModel_PropertyChanged;
        }

        /// <summary>
        /// update chkSelectAll_Checked if all of the items are selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BackupSettingsModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // With no rows the checkbox is hidden; otherwise it is shown and select-all follows
            // whether every row is selected, so three rows with one cleared give false.
            if (e.PropertyName == nameof(lstBackupitems))
            {
                if (lstBackupitems == null || lstBackupitems.Count == 0)
                {
                    chkCheckAll_Visible = false;
                    NotifyPropertyChanged(nameof(chkCheckAll_Visible)); //forces rebind
                    return;
                }
                if (!chkCheckAll_Visible)
                {
                    _chkCheckAll_Visible = true;
                    NotifyPropertyChanged(nameof(chkCheckAll_Visible));
                }
                bool selectAllChecked = lstBackupitems.All(q => q.IsSelected);
                if (selectAllChecked != _chkSelectAll_Checked)
                {
                    // The backing field is written directly because the public setter would push
                    // the value into every row and rebuild the list.
                    _chkSelectAll_Checked = selectAllChecked;
                    NotifyPropertyChanged(nameof(chkSelectAll_Checked));
                }
            }
        }
        /// <summary>
        /// The labels come from BytesToUnitDescription; available space is floored at 0 and the
        /// used ratio is capped at 1. Example: Used 3 GiB of a 4 GiB Quota gives 1 GiB available
        /// and 0.75, while Used 5 GiB of 4 GiB gives 0 available and 1.
        /// </summary>
        internal void CalculateQuota()
        {
            lblQuota_Text = DirectoryHelper.BytesToUnitDescription(Quota, true);
            lblUsed_Text = DirectoryHelper.BytesToUnitDescription(Used, true);

            lblAvailable_Text = DirectoryHelper.BytesToUnitDescription((Quota - Used) < 0 ? 0 : (Quota - Used), true);
            UsedPercentage = ((float)Used / (float)Quota) > 1 ? 1 : ((float)Used / (float)Quota);

        }
    }
}
