/*
 * Backs the custom scan page, where the user gathers files and folders and then starts a scan.
 * Paths arrive from the browse dialog's AddPaths event or from a drop. They are resolved by
 * PathsHelper.ResolvePaths, deduplicated in AddPath and stored in lstPaths. Each change to that
 * list is raised again as a lstPaths property change, which the view model handles itself to
 * update the empty panel, the scan button and the title. PrepareToShow must run before any path is
 * added, because it creates the list that AddPath reads.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Helpers;
using Jalvivik.ManagementConsole.VM.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// One entry of the path list. Path is the full path used for scanning and duplicate checks,
    /// and DisplayPath is its shortened form for the view.
    /// </summary>
    public class CustomScanPath : BaseModel
    {
        public string DisplayPath { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// This class is represents page of custome scan from the security page
    /// </summary>
    public class CustomScanPageVM : BaseVM
    {
        #region Events

        /// <summary>
        /// Raised by StartScan with a new collection of the full paths, not the shortened display
        /// strings.
        /// </summary>
        public event EventHandler<ObservableCollection<string>> CustomScanClicked;

        #endregion Events

        #region Private Members

        private ICommand _btnScanCommand_Click;
        private ICommand _btnBackFromCustomScan_Click;
        private ICommand _btnRemoveAll_Click;
        private ICommand _btnRemovePath_Click;
        private ICommand _btnBrowse_Click;
        private bool _btnScanNow_Enabled;
        private ObservableItemCollection<CustomScanPath> _lstPaths;
        private bool _pnlNoItems_Visible;
        private bool _pnlWarning_Visible;
        private string _lblWarning_Text;
        private string _lblTitle_Text;

        #endregion Private Members

        #region Properties

        public bool btnScanNow_Enabled
        {
            get => this._btnScanNow_Enabled;
            set
            {
                if (value != this._btnScanNow_Enabled)
                {
                    this._btnScanNow_Enabled = value;
                    NotifyPropertyChanged(nameof(btnScanNow_Enabled));
                }
            }
        }

        public ObservableItemCollection<CustomScanPath> lstPaths
        {
            get => this._lstPaths;
            set
            {
                if (this._lstPaths != value)
                {
                    this._lstPaths = value;

                    this.NotifyPropertyChanged(nameof(this.lstPaths));

                    if (this._lstPaths != null)
                    {
                        // Item edits and list changes are both reported as a change of lstPaths
                        // itself, so CustomScanPageVM_PropertyChanged recounts the list after
                        // every add, remove or clear.
                        this._lstPaths.ItemChanged += (sender, e) => { this.NotifyPropertyChanged(nameof(this.lstPaths)); };
                        this._lstPaths.CollectionChanged += (sender, e) => { this.NotifyPropertyChanged(nameof(this.lstPaths)); };
                    }
                }
            }
        }

        public bool pnlNoItems_Visible
        {
            get => this._pnlNoItems_Visible;
            set
            {
                this._pnlNoItems_Visible = value;
                NotifyPropertyChanged(nameof(pnlNoItems_Visible));
            }
        }

        public bool pnlWarning_Visible
        {
            get => this._pnlWarning_Visible;
            set
            {
                this._pnlWarning_Visible = value;
                NotifyPropertyChanged(nameof(pnlWarning_Visible));
            }
        }

        public string lblWarning_Text
        {
            get => this._lblWarning_Text;
            set
            {
                this._lblWarning_Text = value;
                NotifyPropertyChanged(nameof(lblWarning_Text));
            }
        }

        public string lblTitle_Text
        {
            get => this._lblTitle_Text;
            set
            {
                this._lblTitle_Text = value;
                NotifyPropertyChanged(nameof(lblTitle_Text));
            }
        }

        public ICommand btnScanCommand_Click
        {
            get => this._btnScanCommand_Click;
        }

        public ICommand btnBackFromCustomScan_Click
        {
            get => this._btnBackFromCustomScan_Click;
        }

        public ICommand btnRemoveAll_Click
        {
            get => this._btnRemoveAll_Click;
        }

        public ICommand btnRemovePath_Click
        {
            get => this._btnRemovePath_Click;
        }

        public ICommand btnWarningOK_Click { get; set; }
        public ICommand btnBrowse_Click
        {
            get => this._btnBrowse_Click;
        }

        

        #endregion Properties

        #region Public Methods
        public BrowseVM vmBrowse { get; set; }
        public CustomScanPageVM(BaseVM parent, ViewMode viewMode)
                : base(parent, viewMode)
        {
            // The browse dialog is created once and reused. Paths chosen there come back through
            // its AddPaths event, not as a result of Show.
            this.vmBrowse = new BrowseVM(this,
                         ViewMode.Modal,
                         Resx("JID_MC_LABEL_CUSTOM_SCAN_SELECT_PROMPT"),
                         "None",
                         null,
                         null
                         );
            this.vmBrowse.AddPaths += VmBrowse_AddPaths;

            this._btnScanCommand_Click = new CustomScanPageScanCommand(this);
            this._btnBackFromCustomScan_Click = new CustomScanPageBackCommand(this);
            this._btnRemovePath_Click = new CustomScanPageRemovePathCommand(this);
            this._btnRemoveAll_Click = new CustomScanPageRemoveAllCommand(this);
            this._btnBrowse_Click = new CustomScanPageBrowseCommnd(this);
            this.btnWarningOK_Click = new RelayCommand(() => { pnlWarning_Visible = false; });
            // Subscribing to its own PropertyChanged lets every lstPaths notification refresh the
            // empty panel, scan button and title in one place.
            this.PropertyChanged += this.CustomScanPageVM_PropertyChanged;
        }

        private void VmBrowse_AddPaths(object sender, IEnumerable<string> e)
        {
            AddPaths(e.ToArray());
        }

        public override void PrepareToShow()
        {
            this.pnlWarning_Visible = false;
            // Assigning a new empty list goes through the setter. The page therefore starts with
            // the empty panel shown, the scan button disabled and the base title, and paths from a
            // previous visit are dropped.
            this.lstPaths = new ObservableItemCollection<CustomScanPath>();
        }

        internal void StartScan()
        {
            // With a null or empty list no event is raised, so an empty scan is blocked here as
            // well as by the button state.
            if (this.lstPaths == null || this.lstPaths.Count == 0)
                return;

            this.CustomScanClicked?.Invoke(this, new ObservableCollection<string>(this.lstPaths.Select(p => p.Path).ToList()));
        }

        internal void Back()
        {
            ((ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM)).vmOverviewPage.Show(true, null);
        }

        private void CustomScanPageVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.lstPaths))
            {
                // With zero paths the empty panel shows and scanning is disabled. With one or more
                // paths the panel hides and scanning is enabled.
                this.pnlNoItems_Visible = (this.lstPaths?.Count ?? 0) == 0;
                this.btnScanNow_Enabled = this.lstPaths != null && this.lstPaths.Count > 0;
                SetTitle();
            }
        }

        private void SetTitle()
        {
            // The title has three forms: no paths, exactly one, and a count for two or more. For
            // example, three paths pass 3 into the resource text.
            var count = this.lstPaths?.Count() ?? 0;
            if (count == 0)
                this.lblTitle_Text = Resx("JID_MC_PAGE_TITLE_SECURITY_CUSTOM_SCAN");
            else if (count == 1)
                this.lblTitle_Text = Resx("JID_MC_PAGE_TITLE_SECURITY_CUSTOM_SCAN_1");
            else
                this.lblTitle_Text = Resx("JID_MC_PAGE_TITLE_SECURITY_CUSTOM_SCAN_X", count);
        }

        public void AddFromDrop(string[] e)
        {
            AddPaths(e);
        }

        /// <summary>
        /// Called when a drop could not be read. The error text goes only to the log, and the page
        /// shows a fixed warning instead.
        /// </summary>
        public void AddFromDropFailed(string error)
        {
            Common.Logger.Instance.Warn(error, false);

            this.pnlWarning_Visible = true;
            this.lblWarning_Text = Resx("JID_MC_MSG_EXCLUSIONS_DRAG_FAILED");
        }

        private void AddPaths(string[] e)
        {
            try
            {
                var paths = e;
                if (paths != null && paths.Count() > 0)
                {
                    // ResolvePaths returns accepted paths as key-value pairs in Item1, whose
                    // values are added. Rejected paths are in Item2, which only counts toward the
                    // warning.
                    var v = PathsHelper.ResolvePaths(paths, true, false);
                    var goodPaths = v.Item1.Select(kv => kv.Value).ToArray();
                    var invalidPathCount = v.Item2.Count;

                    foreach (var path in goodPaths)
                    {
                        AddPath(path);
                    }

                    if (invalidPathCount != 0)
                    {
                        this.pnlWarning_Visible = true;
                        // The single-item message is used only when exactly one path was dropped
                        // and it failed. Dropping 3 paths with 1 rejected shows the counted
                        // message with 1 and 3.
                        if (invalidPathCount == 1 && paths.Count() == 1)
                        {
                            this.lblWarning_Text = Resx("JID_MC_MSG_THREAT_EXCLUSIONS_ADD_FAILED_1");
                        }
                        else
                        {
                            this.lblWarning_Text = Resx("JID_MC_MSG_THREAT_EXCLUSIONS_ADD_FAILED_X", invalidPathCount, paths.Count());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, including one from AddPath when
                // PrepareToShow has not created the list. Paths added before the exception stay in
                // the list.
                Common.Logger.Instance.Error(ex, false);
            }
        }

        private void AddPath(string path)
        {
            // Duplicates are found by exact, case-sensitive comparison of the full path, so the
            // same path in different letter case is added twice.
            if (!this.lstPaths.Any(r => r.Path == path))
            {
                var newPath =
                    new CustomScanPath()
                    {
                        Path = path,
                        DisplayPath = Utils.GetTruncatedPathString(path, 65)
                    };

                this.lstPaths.Add(newPath);
            }
        }

        internal void RemovePath(object path)
        {
            // An argument that is not a CustomScanPath is passed on as null.
            this.lstPaths.Remove(path as CustomScanPath);
        }

        internal void RemoveAll()
        {  
            // Does nothing before PrepareToShow has created the list.
            this.lstPaths?.Clear();
        }

        internal void Browse()
        {
            // Opens the shared browse dialog. The chosen paths reach this page later through
            // VmBrowse_AddPaths.
            this.vmBrowse.Show(true, null);
        }
        #endregion
    }
}
