/*
 * Shows the backup policy's folders and files as a list of BackupItemModel rows with size
 * statistics, and lets the user remove rows or add paths from the browse view, a drop or
 * filePaths. The list is written back to the policy on save. PrepareToShow builds a new
 * BackupSettingsModel, subscribes to its changes and fills it from BackupDataAccess. Every command
 * casts Model back to that type, so PrepareToShow has to run first. A pending-changes flag, shared
 * by the load, add, remove and save paths, decides when the empty-list panel may appear.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Backup
{
    public class BackupSettingsVM : BaseVM
    {
        private bool _pnlNoQuotaInformation_Visible;
        private ObservableCollection<string> _filePaths;
        private bool _pnlBackupSettings_Visible;
        private bool _pnlBrowse_Visible;
        private bool _pnlWarning_Visible;
        private string _lblWarning_Text;
        private bool _pnlNoItems_Visible;
        /// <summary>
        /// Most paths write this field directly, which raises no notification; only the
        /// ChangesPending setter triggers the empty-panel recheck in
        /// BackupSettingsVM_PropertyChanged.
        /// </summary>
        private bool _changesPending;

        public bool pnlBackupSettings_Visible
        {
            get { return _pnlBackupSettings_Visible; }
            set
            {
                if (value != _pnlBackupSettings_Visible)
                {
                    _pnlBackupSettings_Visible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool pnlBrowse_Visible
        {
            get { return _pnlBrowse_Visible; }
            set
            {
                if (value != _pnlBrowse_Visible)
                {
                    _pnlBrowse_Visible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public ObservableCollection<string> filePaths
        {
            get { return _filePaths; }
            set
            {
                if (value != _filePaths)
                {
                    _filePaths = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public bool pnlNoQuotaInformation_Visible
        {
            get { return _pnlNoQuotaInformation_Visible; }
            set
            {
                if (_pnlNoQuotaInformation_Visible != value)
                {
                    _pnlNoQuotaInformation_Visible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Unlike the three properties above, this setter and the three below raise PropertyChanged
        /// even when the value is unchanged.
        /// </summary>
        public bool pnlWarning_Visible
        {
            get => _pnlWarning_Visible;
            set
            {
                _pnlWarning_Visible = value;
                NotifyPropertyChanged();
            }
        }

        public string lblWarning_Text
        {
            get => _lblWarning_Text;
            set
            {
                _lblWarning_Text = value;
                NotifyPropertyChanged();
            }
        }

        public bool pnlNoItems_Visible
        {
            get => _pnlNoItems_Visible;
            set
            {
                _pnlNoItems_Visible = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Setting this through the property, as PrepareToSave does with false, is what makes
        /// BackupSettingsVM_PropertyChanged recompute the empty panel from the current list.
        /// </summary>
        public bool ChangesPending
        {
            get => _changesPending;
            set
            {
                _changesPending = value;
                NotifyPropertyChanged();
            }
        }
        public ICommand BtnRemoveClick { get; set; }
        public ICommand BtnRemoveAllClick { get; set; }
        public ICommand btnBrowse_Click { get; set; }
        public ICommand btnBackFromBrowse_Click { get; set; }
        public ICommand btnAddFilesFolders_Click { get; set; }
        public ICommand btnCancel_Click { get; set; }
        public ICommand btnSave_Click { get; set; }
        public ICommand btnWarningOK_Click { get; set; }

        public BrowseVM vmBrowse { get; set; }

        public BackupSettingsVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            vmBrowse = new BrowseVM(this, ViewMode.Modal, Resx("JID_MC_MSG_BACKUP_SELECT_FILES_FOLDERS"));
            // The browse view reports chosen paths through this event, which feeds the same
            // AddPaths routine used by drops and the add button.
            vmBrowse.AddPaths += VmBrowse_AddPaths;
            BtnRemoveClick = new RelayCommand<BackupItemModel>(RemoveItemExecute);
            BtnRemoveAllClick = new RelayCommand(RemoveAllExecute);
            btnBrowse_Click = new RelayCommand(BrowseExecute);
            btnBackFromBrowse_Click = new RelayCommand(BackFromBrowseExecute);
            // The add button is enabled only while filePaths holds at least one entry; a null
            // collection counts as empty.
            btnAddFilesFolders_Click = new RelayCommand(AddFilesFoldersExecute, AddFilesFoldersCanExecute);
            btnCancel_Click = new RelayCommand(CancelExecute);
            btnSave_Click = new RelayCommand(SaveExecute);
            btnWarningOK_Click = new RelayCommand(() => { pnlWarning_Visible = false; });
            // The view model listens to its own changes so that a save, which sets ChangesPending
            // to false, can refresh the empty panel.
            PropertyChanged += BackupSettingsVM_PropertyChanged;
        }

        private void VmBrowse_AddPaths(object sender, IEnumerable<string> e)
        {
            AddPaths(e.ToArray());
        }

        public override void InitializePage()
        {
            base.InitializePage();
            pnlBrowse_Visible = false;
            pnlBackupSettings_Visible = true;
        }

        public override void PrepareToShow()
        {
            var BackupSettingsModel = new BackupSettingsModel();
            Model = BackupSettingsModel;

            // Each call builds a fresh model and clears the flag without notification, so the
            // first list notification afterwards may show the empty panel for the loaded list.
            _changesPending = false;
            BackupSettingsModel.PropertyChanged += Model_PropertyChanged;

            var backupDataAccess = new BackupDataAccess();
            var accountStatus = backupDataAccess.GetAccountStatus();
            var policies = backupDataAccess.GetPolicies();
            // A null account status only hides the quota figures below, but a null policy set is
            // an error, because every row comes from it.
            if (policies == null) { throw new Exception("BackupDataAccess.GetPolicies returned null"); }


            var rows = new List<BackupItemModel>();
            // Folders are read first, then files. A row's IsFolder comes from which policy list it
            // was read from, and IsSelected is copied from the policy entry.
            foreach (var folder in policies.Folders)
            {
                // GetPathStats is called once per path. Its first value is shown as the Amount
                // text, and its second, a byte count, feeds both the formatted Size and SizeBytes.
                var stats = new FeaturesDataAccess().GetPathStats(FeatureType.BackupFeature, folder.Path);
                var size = stats.Item1;
                var size2 = stats.Item2;
                var containsHidden = stats.Item3;
                rows.Add(new BackupItemModel()
                {
                    DisplayPath = CommonHelper.GetTruncatedPathString(folder.Path, 45),
                    Path = folder.Path,
                    Amount = size.ToString(),
                    Size = DirectoryHelper.BytesToUnitDescription(size2, true),
                    SizeBytes = size2,
                    IsSelected = folder.Selected,
                    IsFolder = true
                });
            }
            foreach (var file in policies.Files)
            {
                var stats = new FeaturesDataAccess().GetPathStats(FeatureType.BackupFeature, file.Path);
                var size = stats.Item1;
                var size2 = stats.Item2;
                var containsHidden = stats.Item3;
                rows.Add(new BackupItemModel()
                {
                    DisplayPath = CommonHelper.GetTruncatedPathString(file.Path, 45),
                    Path = file.Path,
                    Amount = size.ToString(),
                    Size = DirectoryHelper.BytesToUnitDescription(size2, true),
                    SizeBytes = size2,
                    IsSelected = file.Selected,
                    IsFolder = false
                });
            }

            // The list is assigned only after all rows are built, so the model receives it in a
            // single assignment.
            BackupSettingsModel.lstBackupitems = new ObservableItemCollection<BackupItemModel>(rows);
            if (accountStatus != null)
            {
                BackupSettingsModel.Quota = accountStatus.AccountSize;
                BackupSettingsModel.Used = accountStatus.UsedSpace;
                BackupSettingsModel.IsUsedHigh = accountStatus.IsUsedHigh;
                BackupSettingsModel.CalculateQuota();
            }
            pnlNoQuotaInformation_Visible = (accountStatus == null);
        }

        /// <summary>
        /// Reacts only to changes of lstBackupitems. The empty panel can appear only on a
        /// notification that arrives while _changesPending is false, such as the load after
        /// PrepareToShow, and each notification then sets the flag. Later removals or a Remove All
        /// therefore keep the panel hidden until a save resets ChangesPending. For example, loading
        /// zero rows shows the panel, but Remove All on a two-row list does not.
        /// </summary>
        private void Model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BackupSettingsModel.lstBackupitems))
            {
                if (Model is BackupSettingsModel model)
                {
                    pnlNoItems_Visible = (model.lstBackupitems?.Count ?? 0) == 0 && !_changesPending;
                    _changesPending = true;
                }
            }
        }

        /// <summary>
        /// After a save sets ChangesPending to false, the empty panel follows the saved list: it is
        /// visible exactly when the list has no rows or is null.
        /// </summary>
        private void BackupSettingsVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ChangesPending))
            {
                if (Model is BackupSettingsModel model && ChangesPending == false)
                {
                    pnlNoItems_Visible = (model.lstBackupitems?.Count ?? 0) == 0;
                }
            }
        }

        public override void PrepareToSave()
        {
            // Model must already be the BackupSettingsModel set by PrepareToShow.
            var model = Model as BackupSettingsModel;

            var backupDataAccess = new BackupDataAccess();
            // The current policy is read again, so every field other than the two lists keeps its
            // stored value.
            var policies = backupDataAccess.GetPolicies();
            if (policies == null) { throw new Exception("BackupDataAccess.GetPolicies returned null"); }

            // Rows are split by IsFolder into the file and folder lists, with Selected taken from
            // IsSelected.
            policies.Files = model.lstBackupitems.Where(i => !i.IsFolder).Select(i =>
                new BackupPolicy.FileItem() { Path = i.Path, Selected = i.IsSelected }).ToList();
            policies.Folders = model.lstBackupitems.Where(i => i.IsFolder).Select(i =>
                new BackupPolicy.FolderItem() { Path = i.Path, Selected = i.IsSelected }).ToList();

            backupDataAccess.SetPolicies(policies);
            // This runs only after SetPolicies returns, so a write that throws leaves
            // ChangesPending unchanged.
            ChangesPending = false;
        }

        private void RemoveItemExecute(BackupItemModel item)
        {
            if (Model is BackupSettingsModel model)
            {
                // The flag is raised before the removal, so any list notification sees pending
                // edits and keeps the empty panel hidden.
                _changesPending = true;
                model.lstBackupitems.Remove(item);
            }
        }

        private void RemoveAllExecute()
        {
            if (Model is BackupSettingsModel model)
            {
                _changesPending = true;
                // Assigning a new collection to lstBackupitems, rather than clearing it, touches
                // the member that Model_PropertyChanged watches.
                model.lstBackupitems = new ObservableItemCollection<BackupItemModel>();
            }
        }

        private void BrowseExecute()
        {
            vmBrowse.Show();
        }

        private void BackFromBrowseExecute()
        {
            pnlBrowse_Visible = false;
            pnlBackupSettings_Visible = true;
        }

        private void AddFilesFoldersExecute()
        {
            // Only reachable through the command while filePaths is non-empty, because of
            // AddFilesFoldersCanExecute.
            AddPaths(filePaths.ToArray());
        }

        private bool AddFilesFoldersCanExecute()
        {
            return filePaths != null && filePaths.Count > 0;
        }

        private void CancelExecute()
        {
            // Delegates to the base Refresh; this code writes nothing to the policy.
            Refresh();
        }

        private void SaveExecute()
        {
            Save();
        }

        public void AddFromDrop(String[] e, Action<Action> dispatcher)
        {
            AddPaths(e, dispatcher);
        }

        /// <summary>
        /// Logs the drop error, then shows the warning panel with a fixed resource message;
        /// btnWarningOK_Click hides it again.
        /// </summary>
        public void AddFromDropFailed(String error)
        {
            Logger.Instance.Warn(error, false);
            pnlWarning_Visible = true;
            lblWarning_Text = Resx("JID_MC_MSG_EXCLUSIONS_DRAG_FAILED");
        }

        private void AddPaths(String[] e, Action<Action> dispatcher = null)
        {
            var paths = e;
            var model = Model as BackupSettingsModel;
            // The work runs inside ShowProgress with a calculating message.
            ShowProgress(() =>
            {
                List<BackupItemModel> newItems = new List<BackupItemModel>();
                foreach (var path in paths)
                {
                    // A path is skipped when a row already holds exactly the same string, compared
                    // with ordinal, case-sensitive string equality. Only new paths are measured,
                    // and they start selected. For example, rows A and B plus paths B and C give
                    // A, B, C, and only C is measured.
                    if (!model.lstBackupitems.Any(bi => bi.Path == path))
                    {
                        long size;
                        long size2;
                        bool containsHidden;
                        var stats = new FeaturesDataAccess().GetPathStats(FeatureType.BackupFeature, path);
                        size = stats.Item1;
                        size2 = stats.Item2;
                        containsHidden = stats.Item3;

                        newItems.Add(new BackupItemModel()
                        {
                            Path = path,
                            DisplayPath = CommonHelper.GetTruncatedPathString(path, 45),
                            Amount = size.ToString(),
                            Size = DirectoryHelper.BytesToUnitDescription(size2, true),
                            SizeBytes = size2,
                            IsSelected = true,
                            IsFolder = containsHidden
                        });
                    }
                }
                // Existing and new rows are copied into one list and assigned as a new collection
                // in one step, instead of being added to the current collection one by one.
                var newListItems = new List<BackupItemModel>();
                newListItems.AddRange(model.lstBackupitems);
                newListItems.AddRange(newItems);
                // The flag is set before the assignment, so the list notification keeps the empty
                // panel hidden.
                _changesPending = true;
                model.lstBackupitems = new ObservableItemCollection<BackupItemModel>(newListItems);
            }, Resx("JID_MC_MSG_BACKUP_CALCULAING"));
            // Switches the browse panel back to the settings panel.
            BackFromBrowseExecute();
        }
    }
}
