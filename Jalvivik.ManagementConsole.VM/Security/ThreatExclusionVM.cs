/*
 * Loads the scanner exclusion paths from the antivirus policy into an observable list, lets the
 * user add paths (browse dialog, drop, add command) and remove one or all visible records, and
 * writes the whole list back as a new packet on save. InteractivityVM.Instance.IsWSA, read in
 * PrepareToShow, picks the mode: WSA records carry an allow/block mask and may be hidden, the
 * other mode carries AutoScan and OnDemand flags. Each list or item change re-raises the
 * listThreatExclusions notification, and the class's own PropertyChanged handler derives the
 * title, the empty panel and the pending state from it. The command classes at the end only
 * forward to internal methods here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Helpers;
using Jalvivik.ManagementConsole.VM.Settings;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ThreatExclusionVM : BaseVM, IDisposable
   {
        #region Members

        /// <summary>
        /// Starts true so the list panel shows first; Back and InitializePage set it true again.
        /// </summary>
        private bool _pnlThreatsPage_Visible = true;
        public bool pnlThreatsPage_Visible
        {
            get { return _pnlThreatsPage_Visible; }
            set
            {
                if (value != _pnlThreatsPage_Visible)
                {
                    _pnlThreatsPage_Visible = value;
                    NotifyPropertyChanged("pnlThreatsPage_Visible");
                }
            }
        }

        private bool _pnlBrowse_Visible;
        public bool pnlBrowse_Visible
        {
            get { return _pnlBrowse_Visible; }
            set
            {
                if (value != _pnlBrowse_Visible)
                {
                    _pnlBrowse_Visible = value;
                    NotifyPropertyChanged("pnlBrowse_Visible");
                }
            }
        }

        private ObservableItemCollection<ThreatExclusionRecord> _listThreatExclusions;
        /// <summary>
        /// Each new collection gets its own ItemChanged and CollectionChanged handlers, so later
        /// adds, removes and item edits raise the same notification as a replacement does. Setting
        /// null only notifies.
        /// </summary>
        public ObservableItemCollection<ThreatExclusionRecord> listThreatExclusions
        {
            get { return _listThreatExclusions; }
            set
            {
                if (_listThreatExclusions != value)
                {
                    _listThreatExclusions = value;
                    NotifyPropertyChanged("listThreatExclusions");
                    if (_listThreatExclusions != null)
                    {
                        // bind to ItemChanged since ListItem's properties need to trigger Save to be enabled
                        _listThreatExclusions.ItemChanged += (sender, e) =>
                        {
                            NotifyPropertyChanged("listThreatExclusions");
                        };
                        _listThreatExclusions.CollectionChanged += (sender, e) =>
                         {
                             NotifyPropertyChanged("listThreatExclusions");
                         };

                    }
                }
            }
        }

        /// <summary>
        /// Created once in the constructor; the add and remove commands expect a
        /// ThreatExclusionRecord as their parameter.
        /// </summary>
        readonly ICommand _btnAddThreatExclusionRecord_Click;
        readonly ICommand _btnSaveThreatExclusionRecords_Click;
        readonly ICommand _btnCancelThreatExclusionRecords_Click;
        readonly ICommand _btnRemovedThreatExclusionRecord_Click;

        public ICommand btnAddThreatExclusionRecord_Click
        {
            get { return _btnAddThreatExclusionRecord_Click; }
        }

        public ICommand btnRemovedThreatExclusionRecord_Click
        {
            get { return _btnRemovedThreatExclusionRecord_Click; }
        }

        public ICommand btnSaveThreatExclusionRecords_Click
        {
            get { return _btnSaveThreatExclusionRecords_Click; }
        }
        public ICommand btnCancelThreatExclusionRecords_Click
        {
            get { return _btnCancelThreatExclusionRecords_Click; }
        }

        bool _lblChangesSaved_Show;
        public bool lblChangesSaved_Show
        {
            get { return _lblChangesSaved_Show; }
            set
            {
                if (value != _lblChangesSaved_Show)
                {
                    _lblChangesSaved_Show = value;
                    NotifyPropertyChanged("lblChangesSaved_Show");
                }
            }
        }

        private ManagedExecutableUI _btnSaveThreatExclusionRecords;
        /// <summary>
        /// The constructor writes the backing field directly, so its initial value raises no
        /// notification.
        /// </summary>
        public ManagedExecutableUI btnSaveThreatExclusionRecords
        {
            get { return _btnSaveThreatExclusionRecords; }
            set
            {
                if (value != _btnSaveThreatExclusionRecords)
                {
                    _btnSaveThreatExclusionRecords = value;
                    NotifyPropertyChanged("btnSaveThreatExclusionRecords");
                }
            }
        }


        readonly ICommand _btnBrowse;
        public ICommand btnBrowse
        {
            get { return _btnBrowse; }
        }

        readonly ICommand _btnBackFromBrowse;
        public ICommand btnBackFromBrowse
        {
            get { return _btnBackFromBrowse; }
        }

        public ICommand btnRefresh_Click { get; set; }

        public ICommand btnWarningOK_Click { get; set; }

        public ICommand btnRemoveAll_Click { get; set; }

        public BrowseVM vmBrowse { get; set; }

        private bool _btnRemoveAllVisible;
        /// <summary>
        /// Unlike the setters above, this one notifies even when the value is unchanged.
        /// </summary>
        public bool btnRemoveAllVisible
        {
            get { return _btnRemoveAllVisible; }
            set
            {
                _btnRemoveAllVisible = value;
                NotifyPropertyChanged("btnRemoveAllVisible");
            }
        }

        private bool _pnlNoItems_Visible;
        public bool pnlNoItems_Visible
        {
            get { return _pnlNoItems_Visible; }
            set
            {
                _pnlNoItems_Visible = value;
                NotifyPropertyChanged("pnlNoItems_Visible");
            }
        }

        private bool _changesPending;
        /// <summary>
        /// Setting false, even when already false, makes the PropertyChanged handler recompute the
        /// empty panel. Code that writes _changesPending directly raises nothing.
        /// </summary>
        public bool ChangesPending
        {
            get { return _changesPending; }
            set
            {
                _changesPending = value;
                NotifyPropertyChanged("ChangesPending");
            }
        }

        private bool _pnlWarning_Visible;
        public bool pnlWarning_Visible
        {
            get { return _pnlWarning_Visible; }
            set { _pnlWarning_Visible = value; NotifyPropertyChanged("pnlWarning_Visible"); }
        }

        private string _lblWarning_Text;
        public string lblWarning_Text
        {
            get { return _lblWarning_Text; }
            set { _lblWarning_Text = value; NotifyPropertyChanged("lblWarning_Text"); }
        }

        private string _lblTitle_Text;
        public string lblTitle_Text
        {
            get { return _lblTitle_Text; }
            set { _lblTitle_Text = value; NotifyPropertyChanged("lblTitle_Text"); }
        }

        private bool _pnlWSASettings_Visible;
        public bool pnlWSASettings_Visible
        {
            get { return _pnlWSASettings_Visible; }
            set { _pnlWSASettings_Visible = value; NotifyPropertyChanged("pnlWSASettings_Visible"); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// _isWSA is set in PrepareToShow and decides how GetDA, SaveDA and AddPaths build records;
        /// it is false until then.
        /// </summary>
        bool _isWSA;
        /// <summary>
        /// Set only in WSA mode, in PrepareToShow, and reused by AddPaths as the warning text.
        /// </summary>
        string wsaSupportedExtsErrorMessage;
        public ThreatExclusionVM(BaseVM parent, ViewMode viewMode = ViewMode.View)
            : base(parent, viewMode)
        {
            // The modal browse dialog reports chosen paths through its AddPaths event, which feeds
            // the same AddPaths used for drops.
            vmBrowse = new BrowseVM(this, ViewMode.Modal, Resx("JID_MC_MSG_SCANNER_EXCLUSION_SELECT_FILES_FOLDERS"), "None", null);
            vmBrowse.AddPaths += VmBrowse_AddPaths;

            // Listening to its own notifications lets every listThreatExclusions change update the
            // derived page state.
            PropertyChanged += ThreatExclusionVM_PropertyChanged;

            // The first delegate saves, the second cancels.
            _btnSaveThreatExclusionRecords = new ManagedExecutableUI(
                delegate (object parameter)
                {
                    SaveDA();
                },
                delegate (object p)
                {
                    Cancel();
                }
            );

            _btnAddThreatExclusionRecord_Click = new AddThreatExclusionRecordCommand(this);
            _btnSaveThreatExclusionRecords_Click = new SaveThreatExclusionRecordsCommand(this);
            _btnCancelThreatExclusionRecords_Click = new CancelThreatExclusionRecordsCommand(this);
            _btnRemovedThreatExclusionRecord_Click = new RemoveThreatExclusionRecordsCommand(this);
            // CanExecute also refreshes btnRemoveAllVisible as a side effect.
            btnRemoveAll_Click = new RelayCommand(() => { RemoveAllExecute(); }, () => RemoveAllCanExecute());
            _btnBrowse = new ThreatExclusionBrowseCommand(this);
            _btnBackFromBrowse = new ThreatExclusionBackFromBrowseCommand(this);

            // Calls the inherited Refresh through RefreshExecute.
            btnRefresh_Click = new RelayCommand(() => { RefreshExecute(); });
            // Only hides the panel; lblWarning_Text keeps its last value.
            btnWarningOK_Click = new RelayCommand(() => { pnlWarning_Visible = false; });
        }

        private void VmBrowse_AddPaths(object sender, IEnumerable<string> e)
        {
            AddPaths(e.ToArray());
        }

        private void ThreatExclusionVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(listThreatExclusions))
            {
                // show no custom settings if list is empty
                pnlNoItems_Visible = (listThreatExclusions?.Count(i => i.IsVisible) ?? 0) == 0 && !_changesPending;

                // Written to the field, so no ChangesPending notification follows; any list
                // change, the initial load included, marks the page as changed.
                _changesPending = true;
                lblChangesSaved_Show = false;

                SetTitle();
            }

            // Reached when a save completes; with nothing pending the panel reflects only whether
            // a visible record remains.
            if (e.PropertyName == nameof(ChangesPending) && !ChangesPending)
            {
                // show no custom settings if list is empty
                pnlNoItems_Visible = (listThreatExclusions?.Count(i => i.IsVisible) ?? 0) == 0;
            }
        }

        private void SetTitle()
        {
            // Only visible records count. Example: 3 visible and 1 hidden give count 3, so the _X
            // resource is formatted with 3.
            var count = listThreatExclusions?.Count(i => i.IsVisible) ?? 0;

            switch (count)
            {
                case 0:
                    lblTitle_Text = Resx("JID_MC_TITLE_SCANNER_EXCLUSION"); //count == 0

                    break;
                case 1:
                    lblTitle_Text = Resx("JID_MC_TITLE_SCANNER_EXCLUSION_1"); //count == 1

                    break;
                default:
                    lblTitle_Text = Resx("JID_MC_TITLE_SCANNER_EXCLUSION_X", new object[] { count });
                    break;
            }
        }

        void RefreshExecute()
        {
            Refresh();
        }

        bool RemoveAllCanExecute()
        {
            // The button always stays enabled; the effect is queuing an update of
            // btnRemoveAllVisible. With a null list the comparison null > 0 is false.
            Dispatch(() =>
            {
                btnRemoveAllVisible = listThreatExclusions?.Count(i => i.IsVisible) > 0;
            });

            return true;
        }

        void RemoveAllExecute()
        {
            if (listThreatExclusions == null)
                return;

            // Works on a copy so hidden records survive: with 3 visible and 1 hidden, RemoveAll
            // returns 3 and the new collection holds the 1 hidden record. With nothing visible the
            // list is left as is.
            var items = listThreatExclusions.ToList();
            if (items.RemoveAll(x => x.IsVisible) != 0)  // prevent firing oncollectionchanged, chnaged is invoked in viewmodel foreach removal
            {
                listThreatExclusions = new ObservableItemCollection<ThreatExclusionRecord>(items);
            }
        }

        #endregion

        #region Overrides

        void IDisposable.Dispose() { }

        public override void InitializePage()
        {
            base.InitializePage();

            // Setting null raises the list notification and sets the pending flag; PrepareToShow
            // clears it again before loading.
            listThreatExclusions = null;
            lblChangesSaved_Show = false;
            pnlBrowse_Visible = false;
            pnlThreatsPage_Visible = true;
        }

        public override void PrepareToShow()
        {
            // The mode is read on every show, so GetDA below already uses it.
            pnlWSASettings_Visible = _isWSA = InteractivityVM.Instance.IsWSA;
            if (_isWSA)
            {
                var allExtensions = CommonHelper.GetWSASupportedExcludeExtensions();
                // If any supported pattern contains *.*, GoodExtensions is null instead of the
                // list; AddPaths repeats the same check.
                vmBrowse.GoodExtensions =  allExtensions.Any(s => s.Contains("*.*")) ? null : CommonHelper.GetWSASupportedExcludeExtensions();  
            
                vmBrowse.BadExtensionError = wsaSupportedExtsErrorMessage = Resx("JID_MC_LABEL_EXCLUSIONS_WSA_NOTSUPPORTED_EXT", string.Join(", ", CommonHelper.GetWSASupportedExcludeExtensions()));
                vmBrowse.btnAdd_Text = Resx("JID_MC_BUTTON_SCANNER_EXCLUSION_WSA_ADD");
                vmBrowse.lblInstructions_Text = Resx("JID_MC_MSG_SCANNER_EXCLUSION_SELECT_FILES");
            }

            // Cleared before GetDA so the load's list notification can show the empty panel.
            _changesPending = false;
            pnlWarning_Visible = false;
            GetDA();
            // Called only for its side effect on btnRemoveAllVisible; the result is ignored.
            btnRemoveAll_Click.CanExecute(null);
        }

        void GetDA()
        {
            AVExcludeScanPacket packet = new FeaturesDataAccess().GetPolicies<AVExcludeScanPacket>(FeatureType.AntiVirusFeature, Protocol.AVScanner.SubTypeExcludedDirectories);
            // Throws when no packet comes back; nothing here catches it, and the list keeps its
            // previous value.
            if (packet == null)
            {
                throw new Exception("FeaturesDataAccess.GetPolicies returned null");
            }

            if (_isWSA)
            {
                // Hidden entries stay in the list with IsVisible false and their original mask, so
                // SaveDA writes them back unchanged. Display paths are cut to 65 characters.
                var currentThreatExclusions = packet.GetExcludedWSA().Select(e => new ThreatExclusionRecord
                {
                    Path = e.Key,
                    DisplayPath = CommonHelper.GetTruncatedPathString(e.Key, 65),
                    Allow = e.Value.HasFlag(WSAExcludeItemType.excludeTypeAllow),
                    Block = e.Value.HasFlag(WSAExcludeItemType.excludeTypeBlock),
                    WSAMask = (int)e.Value,
                    IsVisible = !e.Value.HasFlag(WSAExcludeItemType.excludeTypeHidden)
                }
                    ).ToList();
                listThreatExclusions = new ObservableItemCollection<ThreatExclusionRecord>(currentThreatExclusions);
            }
            else
            {
                // Invisible entries are dropped here, so they are not part of the packet SaveDA
                // builds. Display paths are cut to 45 characters.
                var currentThreatExclusions = packet.GetExcluded()
                    .Where(e => !e.Value.HasFlag(AVExcludeMask.Invisible))
                    .Select(e => new ThreatExclusionRecord
                    {
                        Path = e.Key,
                        DisplayPath = CommonHelper.GetTruncatedPathString(e.Key, 45),
                        AutoScan = e.Value.HasFlag(AVExcludeMask.AutoScan),
                        OnDemandScan = e.Value.HasFlag(AVExcludeMask.OnDemand),
                    }
                    ).ToList();
                listThreatExclusions = new ObservableItemCollection<ThreatExclusionRecord>(currentThreatExclusions);
            }

        }

        /// <summary>
        /// Discards edits by calling the inherited Refresh.
        /// </summary>
        internal void Cancel()
        {
            lblChangesSaved_Show = false;
            Refresh();
        }

        internal void SaveDA()
        {
            // Runs through Perform with the saving message; ChangesPending is cleared only in the
            // completion callback passed to Perform.
            Action bwAction = () =>
            {
                AVExcludeScanPacket excludeScanPacket = new AVExcludeScanPacket();
                // The packet holds every record in the list, visible or not.
                foreach (var item in listThreatExclusions)
                {
                    if (_isWSA)
                    {
                        // WSA masks are stored as they are, including the hidden flag of records
                        // loaded hidden.
                        excludeScanPacket.AddIntValue(item.Path, item.WSAMask);
                    }
                    else
                    {
                        // The mask is rebuilt from the two flags only. Example: AutoScan true and
                        // OnDemandScan false give AVExcludeMask.AutoScan alone.
                        AVExcludeMask mask = 0;

                        if (item.AutoScan) mask |= AVExcludeMask.AutoScan;
                        if (item.OnDemandScan) mask |= AVExcludeMask.OnDemand;

                        excludeScanPacket.AddIntValue(item.Path, (int)mask);
                    }
                }
                new FeaturesDataAccess().SetPolicies(FeatureType.AntiVirusFeature, excludeScanPacket);
                lblChangesSaved_Show = true;
            };

            Perform(bwAction, null, Resx("JID_CC_MSG_SAVING"), () => { ChangesPending = false; });
        }

        internal void AddRecord(object recordObject)
        {
            //remove a record that has been marked for removal but not yet removed
            if (recordObject is ThreatExclusionRecord addRecord)
            {
                // Paths compare case-insensitively through ToLower. Example: a hidden record for
                // C:\Temp is removed when c:\temp is added, so the new visible record takes its
                // place.
                var toRemove = listThreatExclusions.FirstOrDefault(r => r.Path.ToLower() == addRecord.Path.ToLower() && !r.IsVisible);

                if (toRemove != null)
                    listThreatExclusions.Remove(toRemove);
            }

            //add a new record
            if (recordObject is ThreatExclusionRecord record && !listThreatExclusions.Any(r => r.Path.ToLower() == record.Path.ToLower()))
            {
                // Display paths are cut to 45 characters here.
                record.DisplayPath = Utils.GetTruncatedPathString(record.Path, 45);

                listThreatExclusions.Add(record);
                lblChangesSaved_Show = false;

                // Set directly, since adding does not go through RemoveAllCanExecute.
                btnRemoveAllVisible = true;
            }
        }


        internal void RemoveRecord(object recordObject)
        {
            if (recordObject is ThreatExclusionRecord)
            {
                // The CollectionChanged handler re-raises the list notification, which marks
                // changes pending and updates the title.
                listThreatExclusions.Remove(recordObject as ThreatExclusionRecord);
                lblChangesSaved_Show = false;
            }
        }

        /// <summary>
        /// Shows the modal dialog; the panel flags are not touched.
        /// </summary>
        internal void Browse()
        {
            vmBrowse.Show();
        }

        internal void Back()
        {
            // Only resets the panel flags.
            pnlThreatsPage_Visible = true;
            pnlBrowse_Visible = false;
        }

        public void AddFromDrop(string[] e)
        {
            AddPaths(e);
        }

        private void AddPaths(string[] paths)
        {
            try
            {
                // With filesOnly set, Item1 holds key/value pairs whose values are the resolved
                // paths, and Item2 the failures, whose count starts the failure total.
                var resolved = PathsHelper.ResolvePaths(paths, filesOnly: true);
                var resolvedDirs = resolved.Item1.Select(kv => kv.Value).ToArray();
                var failedPathsCount = resolved.Item2.Count;

                if (_isWSA)
                {
                    // force adding directories and files only (possibly specific extensions)
                    var allExtensions = CommonHelper.GetWSASupportedExcludeExtensions();
                    // When any supported pattern contains *.*, the extension filter below is
                    // skipped.
                    var isAddingAllFiles = allExtensions.Any(s => s.Contains("*.*"));
                    foreach (var dir in resolvedDirs)
                    {
                        if (!isAddingAllFiles)
                        {
                            string ext = null;
                            try
                            {
                                ext = System.IO.Path.GetExtension(dir); // throws IO exception if the directory path contains wildcards
                            }
                            catch { }

                            // A path with no extension, or whose extension as GetExtension returns
                            // it (e.g. .txt) matches no supported entry case-insensitively, is
                            // counted as failed and skipped.
                            if (string.IsNullOrEmpty(ext) || !allExtensions.Any(appExt => appExt.ToLower() == ext.ToLower()))
                            {
                                failedPathsCount++;
                                continue;
                            }
                        }

                        // New WSA records start allowed and not blocked; AddRecord discards
                        // duplicates.
                        AddRecord(new ThreatExclusionRecord { WSAMask = (int)WSAExcludeItemType.excludeTypeAllow, Path = dir, Allow = true, Block = false });
                    }
                }
                else
                {
                    foreach (var dir in resolvedDirs)
                    {
                        // New records start with both AutoScan and OnDemandScan set.
                        AddRecord(new ThreatExclusionRecord { Path = dir, AutoScan = true, OnDemandScan = true });
                    }

                }

                if (failedPathsCount > 0)
                {
                    pnlWarning_Visible = true;
                    if (_isWSA)
                    {
                        // In WSA mode the extension message is shown whatever caused the failures.
                        lblWarning_Text = wsaSupportedExtsErrorMessage;
                    }
                    else
                    {
                        // The singular message appears only when exactly one path was given and it
                        // failed. Example: 3 paths with 2 failures give the _X message formatted
                        // with 2 and 3.
                        if (failedPathsCount == 1 && paths.Count() == 1)
                            lblWarning_Text = Resx("JID_MC_MSG_THREAT_EXCLUSIONS_ADD_FAILED_1");// failedPathsCount == 1 && paths.Count() == 1
                        else
                            lblWarning_Text = Resx("JID_MC_MSG_THREAT_EXCLUSIONS_ADD_FAILED_X", failedPathsCount, paths.Count());
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; records added before it stay in the list.
                Logger.Instance.Error(ex);
            }
        }

        public void AddFromDropFailed(string error)
        {
            // The error text only goes to the log; the user sees the generic drag message.
            Logger.Instance.Warn(error);
            pnlWarning_Visible = true;
            lblWarning_Text = Resx("JID_MC_MSG_EXCLUSIONS_DRAG_FAILED");
        }

        #endregion
    }


    #region Commands

    /// <summary>
    /// commands for Threat Exclusions page.
    /// </summary>
    public class AddThreatExclusionRecordCommand : ICommand
    {
        readonly ThreatExclusionVM vm;
        public AddThreatExclusionRecordCommand(ThreatExclusionVM _obj) { vm = _obj; }
        /// <summary>
        /// Subscribers are ignored and CanExecute is always true, so this command never disables
        /// its control; the other plain ICommand classes below behave the same way.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter) { return true; }
        /// <summary>
        /// AddRecord ignores any parameter that is not a ThreatExclusionRecord.
        /// </summary>
        void ICommand.Execute(object parameter) { vm.AddRecord(parameter); }
    }

    public class RemoveThreatExclusionRecordsCommand : ICommand
    {
        readonly ThreatExclusionVM vm;
        public RemoveThreatExclusionRecordsCommand(ThreatExclusionVM _obj) { vm = _obj; }
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter) { return true; }
        /// <summary>
        /// RemoveRecord ignores any parameter that is not a ThreatExclusionRecord.
        /// </summary>
        void ICommand.Execute(object parameter) { vm.RemoveRecord(parameter); }
    }

    public class SaveThreatExclusionRecordsCommand : BaseCommand
    {
        readonly ThreatExclusionVM vm;
        public SaveThreatExclusionRecordsCommand(ThreatExclusionVM _obj) { vm = _obj; }
        /// <summary>
        /// Only supplies the SaveDA call; how and when it runs is decided by BaseCommand.
        /// </summary>
        public override void ExecuteWithAuthorization(object parameter) { vm.SaveDA(); }
    }

    public class CancelThreatExclusionRecordsCommand : ICommand
    {
        readonly ThreatExclusionVM vm;
        public CancelThreatExclusionRecordsCommand(ThreatExclusionVM _obj) { vm = _obj; }
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter) { return true; }
        /// <summary>
        /// Hides the saved label and reloads from the policy.
        /// </summary>
        void ICommand.Execute(object parameter) { vm.Cancel(); }
    }

    public class ThreatExclusionBrowseCommand : ICommand
    {
        readonly ThreatExclusionVM vm;
        public ThreatExclusionBrowseCommand(ThreatExclusionVM _obj) { vm = _obj; }
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter) { return true; }
        void ICommand.Execute(object parameter) { vm.Browse(); }
    }

    public class ThreatExclusionBackFromBrowseCommand : ICommand
    {
        readonly ThreatExclusionVM vm;
        public ThreatExclusionBackFromBrowseCommand(ThreatExclusionVM _obj) { vm = _obj; }
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter) { return true; }
        /// <summary>
        /// Resets the panel flags through Back.
        /// </summary>
        void ICommand.Execute(object parameter) { vm.Back(); }
    }
    #endregion
}
