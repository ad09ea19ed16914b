/*
 * Drives the restore screen. PrepareToShow first checks restore entitlement, then loads the
 * top-level restore items from BackupDataAccess into a tree of RestoreItemModel and attaches
 * expand and selection handlers to each root. Expanding a node whose children have not been
 * fetched loads them on a background task; entries are grouped by path and the newest file version
 * of each is kept. RestoreNow validates the destination folder, gathers the selected items
 * recursively and hands them to the parent page's restore-now view. Browse, Select and Back open
 * and close a folder-picker panel that fills the destination text from filePaths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule.Restore;
using Jalvivik.ManagementConsole.VM.Controls;
using System.Threading.Tasks;

namespace Jalvivik.ManagementConsole.VM.Backup
{
    public class BackupRestoreVM : BaseVM
    {
        /// <summary>
        /// Root nodes of the restore tree, rebuilt on every PrepareToShow; only these roots get the
        /// expand and selection handlers, and deeper nodes are reached through Children.
        /// </summary>
        private ObservableCollection<RestoreItemModel> _lstRestoreItems;
        private string _txtDestinationFolder_Text;
        private string _lblError_Text;
        private bool _lblError_Visible;
        private bool _pnlBrowse_Visible;
        /// <summary>
        /// Paths offered by the folder picker; Select takes only the first entry.
        /// </summary>
        private ObservableCollection<string> _filePaths;
        private bool _pnlRestoreFolder_Visible;
        private bool _pnlNotEntitled_Visible;
        private bool _pnlNoFilesToRestore_Visible;
        public string txtDestinationFolder_Text
        {
            get => _txtDestinationFolder_Text;
            set
            {
                if (value != _txtDestinationFolder_Text)
                {
                    _txtDestinationFolder_Text = value;
                    NotifyPropertyChanged(nameof(txtDestinationFolder_Text));
                }
            }
        }
        public ObservableCollection<RestoreItemModel> lstRestoreItems
        {
            get => _lstRestoreItems;
            set
            {
                if (value != _lstRestoreItems)
                {
                    _lstRestoreItems = value;
                    NotifyPropertyChanged(nameof(lstRestoreItems));
                }
            }
        }
        public string lblError_Text
        {
            get => _lblError_Text;
            set
            {
                if (value != _lblError_Text)
                {
                    _lblError_Text = value;
                    NotifyPropertyChanged(nameof(lblError_Text));
                }
            }
        }
        public bool lblError_Visible
        {
            get => _lblError_Visible;
            set
            {
                if (value != _lblError_Visible)
                {
                    _lblError_Visible = value;
                    NotifyPropertyChanged(nameof(lblError_Visible));
                }
            }
        }

        public bool pnlBrowse_Visible
        {
            get => _pnlBrowse_Visible;
            set
            {
                if (value != _pnlBrowse_Visible)
                {
                    _pnlBrowse_Visible = value;
                    NotifyPropertyChanged(nameof(pnlBrowse_Visible));
                }
            }
        }

        public ObservableCollection<string> filePaths
        {
            get => _filePaths;
            set
            {
                if (value != _filePaths)
                {
                    _filePaths = value;
                    NotifyPropertyChanged(nameof(filePaths));
                }
            }
        }

        public bool pnlNoFilesToRestore_Visible
        {
            get => _pnlNoFilesToRestore_Visible;
            set
            {
                if (value != _pnlNoFilesToRestore_Visible)
                {
                    _pnlNoFilesToRestore_Visible = value;
                    NotifyPropertyChanged(nameof(pnlNoFilesToRestore_Visible));
                }
            }
        }

        public bool pnlRestoreFolder_Visible
        {
            get => _pnlRestoreFolder_Visible;
            set
            {
                if(value != _pnlRestoreFolder_Visible)
                {
                    _pnlRestoreFolder_Visible = value;
                    NotifyPropertyChanged(nameof(pnlRestoreFolder_Visible));
                }
            }
        }

        public bool pnlNotEntitled_Visible
        {
            get => _pnlNotEntitled_Visible;
            set
            {
                if(value != _pnlNotEntitled_Visible)
                {
                    _pnlNotEntitled_Visible = value;
                    NotifyPropertyChanged(nameof(pnlNotEntitled_Visible));
                }
            }
        }
        public ICommand btnRestoreNow_Click { get; set; }
        public ICommand btnBrowse_Click { get; set; }
        public ICommand btnSelect_Click { get; set; }
        public ICommand btnBack_Click { get; set; }
        public ICommand CheckBox_Checked { get; set; }
        public BackupRestoreVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            btnRestoreNow_Click = new RelayCommand(RestoreNow);
            btnBrowse_Click = new RelayCommand(Browse);
            // SelectCanExcecute is the can-execute check, so Select stays disabled while filePaths
            // is null or empty.
            btnSelect_Click = new RelayCommand(Select, SelectCanExcecute);
            btnBack_Click = new RelayCommand(Back);            
            CheckBox_Checked = new RelayCommand(CheckboxChecked);
        }

        private void CheckboxChecked()
        {
            
        }

        private void Browse()
        {
            pnlBrowse_Visible = true;
        }

        private void Select()
        {
            txtDestinationFolder_Text = this.filePaths.FirstOrDefault();
            pnlBrowse_Visible = false;
        }

        private bool SelectCanExcecute()
        {
            return (this.filePaths != null && this.filePaths.Count > 0);
        }
        private void Back()
        {
            // An open folder picker is closed first, so Back only leaves the page when the picker
            // is already hidden.
            if (pnlBrowse_Visible)
            {
                pnlBrowse_Visible = false; 
                return;
            }
            (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmOverview.Show(true, null);
        }
        
        private void RestoreNow()
        {

            // Checks run in order, destination folder first and then the selection; each failure
            // shows a resource string in the error label and returns before anything is stored or
            // started. Item_PropertyChanged hides the label again once a selection exists.
            if (!DirectoryHelper.ValidateDirectory(txtDestinationFolder_Text))
            {
                lblError_Visible = true;
                lblError_Text = Resx("JID_MC_ERROR_RESTORE_DESTINATION_FOLDER_INVALID");
                return;
            }

            List<RestoreItemModel> SelectedItems = this.GetSelectedItems();
            if (SelectedItems == null || SelectedItems.Count == 0)
            {
                lblError_Visible = true;
                lblError_Text = Resx("JID_MC_ERROR_RESTORE_ITEMS_NOT_SELECTED");
                return;
            }

            // The destination folder is passed to BackupDataAccess before the restore view is
            // shown, and the restore then starts with the same items and folder.
            BackupDataAccess da = new BackupDataAccess();
            da.SetDestinationFolder(txtDestinationFolder_Text);

            (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmRestoreNow.Show(true, null);
            (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmRestoreNow.StartRestore(SelectedItems, this.txtDestinationFolder_Text);
        }

        /// <summary>
        /// Walks every root with GetSelectedItemImp and returns a flat list; a null tree gives an
        /// empty list, never null.
        /// </summary>
        private List<RestoreItemModel> GetSelectedItems()
        {
            if (lstRestoreItems == null)
            {
                return (new List<RestoreItemModel>());
            }
            List<RestoreItemModel> lst = new List<RestoreItemModel>();
            foreach (RestoreItemModel item in lstRestoreItems)
            {
                GetSelectedItemImp(item, lst);
            }
            return lst;
        }

        /// <summary>
        /// A selected node is taken whole when Children is null or empty, or when no child has
        /// IsLoading false; otherwise, and for unselected or indeterminate (null) nodes, the walk
        /// descends into the children. Example: a checked folder whose only child has IsLoading
        /// true is added itself, while after loading its children are examined one by one.
        /// </summary>
        private void GetSelectedItemImp(RestoreItemModel item, List<RestoreItemModel> lst)
        {
            if (item.IsSelected.HasValue
                && item.IsSelected.Value)
            {
                if (item.Children == null
                    || item.Children.Count(c => c.IsLoading == false) == 0)
                {
                    lst.Add(item);
                    return;
                }
            }
            // An unselected node with no children ends the walk here.
            if (item.Children == null
                || item.Children.Count == 0)
            {
                return;
            }

            foreach (RestoreItemModel childItem in item.Children)
            {
                GetSelectedItemImp(childItem, lst);
            }
        }

        /// <summary>
        /// A single child with a null Path marks a node whose real children have not been fetched;
        /// any other shape means the node was already loaded, so nothing is requested.
        /// </summary>
        private void Item_RestoreItemExpanded(object sender, EventArgs e)
        {
            RestoreItemModel expandedItem = (sender as RestoreItemModel);
            if (expandedItem.Children != null
                && expandedItem.Children.Count == 1
                && expandedItem.Children[0].Path == null)
            {
                // fetch child item versions
                BackupDataAccess da = new BackupDataAccess();

                // The fetch runs on a started Task that is not awaited; a null or empty result
                // sets IsFaulted and leaves the existing Children in place.
                var tsk = new Task(() =>
                {
                    var lstRestoreItems = da.GetRestoreItem(expandedItem.Path);
                    if (lstRestoreItems == null || lstRestoreItems.Count == 0)
                    {
                        IsFaulted = true;
                        return;
                    }

                    List<RestoreItemModel> lst = new List<RestoreItemModel>();
                    // unique grouping by path, prefering newest child
                    foreach (var childItem in lstRestoreItems[0].Children.GroupBy(x => x.Path, (key, g) => g.OrderByDescending(e1 => e1.FileVersion == null ? DateTime.MinValue : e1.FileVersion.CreatedAt).First()))
                    {
                        // New children copy the expanded node's IsSelected, so its checked state
                        // carries over to the loaded children; folders get no SelectedFileVersion.
                        lst.Add(new RestoreItemModel()
                        {
                            DisplayName = RestoreItemModel.PathToDisplayName(childItem.DisplayName),
                            FilesCount = childItem.FilesCount,
                            FilesSize = childItem.FilesSize,
                            Path = childItem.Path,
                            IsFolder = childItem.IsFolder,
                            Children = new ObservableCollection<RestoreItemModel>(RestoreItemModel.ConstructChildrenFromDA(childItem)),
                            IsSelected = expandedItem.IsSelected,
                            SelectedFileVersion = childItem.IsFolder ? null : childItem.FileVersion,
                            FileVersionsAvailable = lstRestoreItems[0].Children
                                                                      .Where(i => i.Path == childItem.Path)
                                                                      .Select(i => i.FileVersion)
                                                                      .OrderByDescending(fv => fv == null ? DateTime.MinValue : fv.CreatedAt)
                        });
                    }

                    // update Children with new version data
                    expandedItem.Children = new ObservableCollection<RestoreItemModel>(lst);
                });
                tsk.Start();
            }
        }
        /// <summary>
        /// The panels and the list are reset before loading so that a repeated show starts fresh.
        /// When restore is not entitled, the not-entitled panel replaces the folder panel and
        /// lblError_Text carries the reason, although lblError_Visible stays false.
        /// </summary>
        public override void PrepareToShow()
        {
            pnlNoFilesToRestore_Visible = false;  
            lblError_Visible = false;
            pnlBrowse_Visible = false;
            pnlRestoreFolder_Visible = true;
            lstRestoreItems = null;
            pnlNotEntitled_Visible = false;

            BackupDataAccess da = new BackupDataAccess();

            if(!da.IsRestoreEntitled(out string message))
            {
                pnlNotEntitled_Visible = true;
                pnlRestoreFolder_Visible = false;
                lblError_Text = message;
                return;
            }

            // An authenticated account passes "*" as the device id to GetRestoreItem and any other
            // case passes null; BackupDataAccess decides what each value means.
            string installedOnDeviceId = null;
            if (InteractivityVM.Instance.AccountInfo != null && InteractivityVM.Instance.AccountInfo.Authenticated)
            {
                installedOnDeviceId = "*";
            }
            var restoreItems = da.GetRestoreItem(installedOnDeviceId);
            txtDestinationFolder_Text = da.GetRestoreDestinationFolder();

            // A null result aborts with an exception, while an empty list falls through to the
            // no-files panel below.
            if (restoreItems == null)
            {
                throw new Exception("BackupDataAccess.GetRestoreItem returned null or empty.");
            }

            List<RestoreItemModel> lst = new List<RestoreItemModel>();
            foreach (var restoreItem in restoreItems)
            {
                // Each returned entry becomes a root marked IsMachine, with a Note built from its
                // file count and size and with children built by ConstructChildrenFromDA.
                lst.Add(new RestoreItemModel()
                {
                    DisplayName = RestoreItemModel.PathToDisplayName(restoreItem.DisplayName),
                    Note = RestoreItemModel.ConstructRestoreItemNote(restoreItem.FilesCount, restoreItem.FilesSize),
                    FilesCount = restoreItem.FilesCount,
                    FilesSize = restoreItem.FilesSize,
                    IsFolder = restoreItem.IsFolder,
                    Path = restoreItem.Path,
                    IsMachine = true,
                    Children = new ObservableCollection<RestoreItemModel>(RestoreItemModel.ConstructChildrenFromDA(restoreItem))
                });
            }

            lstRestoreItems = new ObservableCollection<RestoreItemModel>(lst);

            // Handlers are attached only to the roots, after the new collection has been assigned.
            foreach (RestoreItemModel item in lstRestoreItems)
            {
                item.RestoreItemExpanded += new EventHandler(Item_RestoreItemExpanded);
                item.PropertyChanged += new PropertyChangedEventHandler(Item_PropertyChanged);
            }

            if (lstRestoreItems == null || lstRestoreItems.Count == 0)
            {
                pnlNoFilesToRestore_Visible = true;
                pnlRestoreFolder_Visible = false;
            }
        }

        /// <summary>
        /// Root checkboxes behave as one-of-many: checking a root, or leaving it indeterminate
        /// (null counts as true here), unchecks every other root. The error label is hidden when
        /// the new selection yields at least one item, but it is never shown from here.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                RestoreItemModel item = (sender as RestoreItemModel);
                if (item.IsSelected ?? true)
                {
                    foreach (RestoreItemModel restoreItem in lstRestoreItems.Where(i => i != item))
                    {
                        restoreItem.IsSelected = false;
                    }
                }

                List<RestoreItemModel> SelectedItems = this.GetSelectedItems();

                if( SelectedItems != null && SelectedItems.Count > 0)
                {
                    lblError_Visible = false;
                }
            }
        }
        
    }
}
