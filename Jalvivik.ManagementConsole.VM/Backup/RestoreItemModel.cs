/*
 * Defines a tree node used to choose items to restore. ConstructChildrenFromDA turns a data-access
 * RestoreItem into child nodes recursively. It merges entries that share a path into one node that
 * defaults to the newest version and lists every version, and it adds an IsLoading placeholder
 * when a folder's children are not known yet. Selection is tri-state: setting true or false pushes
 * down to loaded children, and a child's change is folded back up as true, false or null for
 * mixed. Expanding a node raises RestoreItemExpanded, which parents relay upward for children
 * wired through the Children setter.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.Restore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
namespace Jalvivik.ManagementConsole.VM.Backup 
{
    public class RestoreItemModel:BaseModel
    { 
        /// <summary>
        /// Formats with group separators and no decimals; for example, 1200 becomes "1,200" under
        /// an English culture.
        /// </summary>
        public string FileCountDisplay { get { return string.Format("{0:n0}", this.FilesCount); } }
        public string SizeDisplay { get { return Jalvivik.Common.DirectoryHelper.SOS_BytesToUnitDescription(FilesSize); } }
        public long FilesCount { get; set; }
        public long FilesSize { get; set; }
        public string DisplayName { get; set; }
        public string Path { get; set; }
        public bool IsFolder { get; set; }
        public bool IsMachine { get; set; }
        private FileVersionContract _selectedFileVersion;
        public FileVersionContract SelectedFileVersion
        {
            get
            {
                return _selectedFileVersion;
            }
            set
            {
                if (value != _selectedFileVersion)
                {
                    _selectedFileVersion = value;
                    NotifyPropertyChanged("SelectedFileVersion");
                }
            }
        }
        public IEnumerable<FileVersionContract> FileVersionsAvailable { get; set; }
        /// <summary>
        /// Version choices appear only when more than one version exists. Count() enumerates the
        /// sequence on every read, and from ConstructChildrenFromDA that sequence is an unevaluated
        /// query over the parent's entries.
        /// </summary>
        public bool FileVersionsShow { get { return FileVersionsAvailable != null && FileVersionsAvailable.Count() > 1; } }
        private bool _fileVersionsShowOptions;
        public bool FileVersionsShowOptions 
        { 
            get
            { 
                return _fileVersionsShowOptions;
            }
            set
            { 
                if (value != _fileVersionsShowOptions)
                {
                    _fileVersionsShowOptions = value;
                    NotifyPropertyChanged("FileVersionsShowOptions");
                }
            }
        }



        private bool _isExpended;
        private bool? _isSelected;

        public event EventHandler RestoreItemExpanded;

        private ObservableCollection<RestoreItemModel> _children;
        /// <summary>
        /// Wiring happens only on assignment, and only for non-placeholder children, so
        /// placeholders neither affect the parent's selection nor relay expansion. Items added
        /// later to the same collection instance are not wired.
        /// </summary>
        public ObservableCollection<RestoreItemModel> Children
        {
            get
            {
                return _children;
            }
            set
            {
                if (value != _children)
                {
                    _children = value;
                    if (_children != null && _children.Count > 0)
                    {
                        foreach (RestoreItemModel child in Children.Where(c => c.IsLoading == false))
                        {
                            child.RestoreItemExpanded += Child_RestoreItemExpanded1;
                            child.PropertyChanged += Child_PropertyChanged;
                        }
                    }
                    NotifyPropertyChanged("Children");
                }
            }
        }

        public ICommand btnShowOtherVersions_Click { get; set; }
        public ICommand btnHideOtherVersions_Click { get; set; }

        public RestoreItemModel()
        {
            this.IsSelected = false;
            this.btnShowOtherVersions_Click = new RelayCommand(ShowOtherVersions);
            this.btnHideOtherVersions_Click = new RelayCommand(HideOtherVersions);
        }
        void ShowOtherVersions()
        { 
            this.FileVersionsShowOptions = true;
        }
        /// <summary>
        /// Resets the choice to the first available version, which ConstructChildrenFromDA orders
        /// newest first, then closes the options.
        /// </summary>
        void HideOtherVersions()
        {
            if (this.FileVersionsAvailable != null && this.FileVersionsAvailable.Count() > 0)
            {
                this.SelectedFileVersion = FileVersionsAvailable.First();
            }
            this.FileVersionsShowOptions = false;
        }
        /// <summary>
        /// Recomputes this node's state from its loaded children. It writes _isSelected directly,
        /// so the result is not pushed back down to the children. For example, with three children
        /// where two are false, checking one gives null, and checking all three gives true. A null
        /// child makes the parent null without scanning. The notification is raised even when the
        /// value is unchanged, and it lets this node's own parent recompute in the same way.
        /// </summary>
        private void Child_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                RestoreItemModel rm = sender as RestoreItemModel;
                if (rm.IsSelected == null)
                {
                    _isSelected = null;
                    NotifyPropertyChanged("IsSelected");
                }
                else
                { 
                    if (rm.IsSelected.Value)
                    { 
                        if(Children.Where(c => c.IsLoading == false).All(c => c.IsSelected.HasValue && c.IsSelected.Value == true))
                        {
                            _isSelected = true;
                        }
                        else
                        {
                            _isSelected = null;
                        }
                        NotifyPropertyChanged("IsSelected");
                    }
                    else
                    {
                        if (Children.Where(c => c.IsLoading == false).All(c => c.IsSelected.HasValue && c.IsSelected.Value == false))
                        {
                            _isSelected = false;
                        }
                        else
                        {
                            _isSelected = null;
                        }
                        NotifyPropertyChanged("IsSelected");
                    }
                }
            }
        }

        private void Child_RestoreItemExpanded1(object sender, EventArgs e)
        {
            if (RestoreItemExpanded != null)
                RestoreItemExpanded(sender, e);
        }

        public string Note { get; set; } 

        public bool? IsSelected
        {
            get
            {
                return _isSelected;
            }
            // Setting null only stores the value and raises no notification. For true or false,
            // this node's handler is detached from each loaded child while the value is copied, so
            // the child's notification does not recompute this node partway through. The child
            // setters recurse through the subtree. A notification is raised only when Children is
            // non-null, and an empty collection counts as non-null.
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    if (Children != null && _isSelected.HasValue)
                    {
                        foreach (RestoreItemModel child in Children.Where(c => c.IsLoading == false))
                        {
                            child.PropertyChanged -= Child_PropertyChanged;
                            child.IsSelected = _isSelected;
                            child.PropertyChanged += Child_PropertyChanged;
                        }
                        NotifyPropertyChanged("IsSelected");
                    }
                }
                
            }
        }
        public bool IsExpanded
        {
            get
            {
                return _isExpended;
            }
            // The expansion event is raised only when opening, with this node as sender, and
            // before the property notification; collapsing raises no event.
            set
            {
                if (value != _isExpended)
                {
                    _isExpended = value;
                    if (_isExpended)
                    {
                        if (RestoreItemExpanded != null)
                            RestoreItemExpanded(this, null);
                    }
                    NotifyPropertyChanged("IsExpanded");
                }
            }
        }

        public bool IsLoading { get; set; }

        /// <summary>
        /// Placeholder nodes have no Path, so they are never selectable.
        /// </summary>
        public bool IsSelectable
        {
            get
            {
                return this.Path != null;
            }
        }

        /// <summary>
        /// For example, 1200 files give "[1,200 Files  &lt;size&gt; Size]". A count of 0 or 1 gives
        /// only "[&lt;size&gt; Size]".
        /// </summary>
        public static string ConstructRestoreItemNote(long filesCount, long filesSize)
        {
            if (filesCount > 1)
                return "[" + string.Format("{0:n0}", filesCount) + " Files  " + Jalvivik.Common.DirectoryHelper.SOS_BytesToUnitDescription(filesSize) + " Size]";
            return "[" + Jalvivik.Common.DirectoryHelper.SOS_BytesToUnitDescription(filesSize) + " Size]";
        }



        /// <summary>
        /// Returns an empty list when ri has no files and is not a folder. When it qualifies but
        /// its children are null or empty, the result is a single IsLoading placeholder, so an
        /// empty folder also shows one. Otherwise there is one node per distinct Path, each built
        /// recursively from the chosen entry.
        /// </summary>
        public static List<RestoreItemModel> ConstructChildrenFromDA(RestoreItem ri)
        {
            List<RestoreItemModel> cm = new List<RestoreItemModel>();
            {
                if (ri.FilesCount != 0 || ri.IsFolder == true)
                {
                    if (ri.Children == null || ri.Children.Count == 0)
                    {
                        cm.Add(new RestoreItemModel { IsLoading = true });
                    }
                    else
                    {
                        // For each path, the entry with the latest FileVersion.CreatedAt is kept,
                        // and entries without a version sort as DateTime.MinValue. For example,
                        // versions of a.txt created at 10:00 and 12:00 yield one node from the
                        // 12:00 entry that lists both versions newest first. The node's children
                        // come only from the kept entry, and folders get no selected version.
                        foreach (var item in ri.Children.GroupBy(
                                   x => x.Path,
                            (key, g) => g.OrderByDescending(e1 => e1.FileVersion == null ? DateTime.MinValue : e1.FileVersion.CreatedAt)
                                               .First()))
                        {
                            cm.Add(new RestoreItemModel
                            {
                                DisplayName = PathToDisplayName(item.DisplayName),
                                FilesCount = item.FilesCount,
                                FilesSize = item.FilesSize,
                                Path = item.Path,
                                IsFolder = item.IsFolder,
                                Children = new ObservableCollection<RestoreItemModel>(RestoreItemModel.ConstructChildrenFromDA(item)),
                                SelectedFileVersion = item.IsFolder || item.FileVersion==null ? null : item.FileVersion,
                                FileVersionsAvailable = ri.Children.Where(i => i.Path == item.Path).Select(i => i.FileVersion).OrderByDescending(fv => fv == null ? DateTime.MinValue : fv.CreatedAt)
                            });
                        }
                    }
                }
            }
            return cm;
        }

        /// <summary>
        /// Keeps the text after the last backslash: "C:\Docs\a.txt" gives "a.txt", and a trailing
        /// backslash gives an empty string. A path without a backslash is returned unchanged.
        /// </summary>
        public static string PathToDisplayName(string path)
        {
            if (path.Contains("\\"))
                return path.Remove(0, path.LastIndexOf("\\") + 1);
            else
                return path;
        }
    }
}
