/*
 * Backs a screen that edits the list of apps excluded from camera and microphone detection.
 * ExclusionsExecute loads the list from the AntiVirus feature policy into an observable
 * collection. Records are then added from the browse dialog, from dropped paths or from the Store
 * apps modal, and removed singly or all at once; SaveDA writes the whole list back through
 * SetPolicies. The view model listens to its own PropertyChanged event, so replacing or changing
 * the collection recomputes the title, the Remove All button, the empty-list panel and the
 * filtered view. The type filter ("All", "Desktop", "Store") only sets IsVisible on each record;
 * hidden records are still saved.
 */
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.ObjectModule.AppsMgr;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM.Controls;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ManagementConsole.Net;
using System.Windows;
using Jalvivik.ManagementConsole.VM.Shared;

namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Owns the editable exclusion collection and the flags bound to the page, and is the target
    /// that the command classes below forward to.
    /// </summary>
    public class CamMikeExclusionsVM : BaseVM, IDisposable
    {
        #region Properties

        /// <summary>
        /// Evaluated on every read, so it only refreshes when a listThreatExclusions notification
        /// is followed by a lstVisibleExclusions notification, which the PropertyChanged handler
        /// raises.
        /// </summary>
        public IEnumerable<CamMicExclusionRecord> lstVisibleExclusions => listThreatExclusions?.Where(app => app.IsVisible);

        private ObservableItemCollection<CamMicExclusionRecord> _listThreatExclusions;
        public ObservableItemCollection<CamMicExclusionRecord> listThreatExclusions
        {
            get => _listThreatExclusions;
            set
            {
                if (_listThreatExclusions != value)
                {
                    _listThreatExclusions = value;
                    NotifyPropertyChanged(nameof(listThreatExclusions));
                    if (_listThreatExclusions != null)
                    {
                        // Item edits and adds or removes inside the collection are re-raised as a
                        // change of the whole property, so CamMicExclusionsVM_PropertyChanged runs
                        // for each one. Handlers are attached to each new collection assigned
                        // here.
                        _listThreatExclusions.ItemChanged += (sender, e) => NotifyPropertyChanged(nameof(listThreatExclusions));
                        _listThreatExclusions.CollectionChanged += (sender, e) => NotifyPropertyChanged(nameof(listThreatExclusions));
                    }
                }
            }
        }

        private bool _lblChangesSaved_Show = false;
        public bool lblChangesSaved_Show
        {
            get => _lblChangesSaved_Show;
            set
            {
                if (value != _lblChangesSaved_Show)
                {
                    _lblChangesSaved_Show = value;
                    NotifyPropertyChanged(nameof(lblChangesSaved_Show));
                }
            }
        }

        private bool _btnRemoveAllVisible = false;
        public bool btnRemoveAllVisible
        {
            get => _btnRemoveAllVisible;
            set
            {
                // Raises a notification even when the value is unchanged, as do the other plain
                // setters below.
                _btnRemoveAllVisible = value;
                NotifyPropertyChanged(nameof(btnRemoveAllVisible));
            }
        }

        private string _lstAppTypes_Value = null;
        /// <summary>
        /// Selected type filter; "All", "Desktop" and "Store" are the values the filtering code
        /// tests, and any other value, null included, leaves every record hidden when the filter is
        /// applied.
        /// </summary>
        public string lstAppTypes_Value
        {
            get => _lstAppTypes_Value;
            set
            {
                _lstAppTypes_Value = value;
                NotifyPropertyChanged(nameof(lstAppTypes_Value));
            }
        }

        private bool _pnlNoItems_Visible = false;
        public bool pnlNoItems_Visible
        {
            get => _pnlNoItems_Visible;
            set
            {
                _pnlNoItems_Visible = value;
                NotifyPropertyChanged(nameof(pnlNoItems_Visible));
            }
        }

        private bool _changesPending = false;
        /// <summary>
        /// Its setter notifies, but the PropertyChanged handler and ExclusionsExecute write
        /// _changesPending directly, which skips that notification.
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

        private bool _pnlWarning_Visible = false;
        public bool pnlWarning_Visible
        {
            get => _pnlWarning_Visible;
            set
            {
                _pnlWarning_Visible = value;
                NotifyPropertyChanged(nameof(pnlWarning_Visible));
            }
        }

        private string _lblWarning_Text = null;
        public string lblWarning_Text
        {
            get => _lblWarning_Text;
            set
            {
                _lblWarning_Text = value;
                NotifyPropertyChanged(nameof(lblWarning_Text));
            }
        }

        private string _lblTitle_Text = null;
        public string lblTitle_Text
        {
            get => _lblTitle_Text;
            set
            {
                _lblTitle_Text = value;
                NotifyPropertyChanged(nameof(lblTitle_Text));
            }
        }

        private ManagedExecutableUI _BtnApply = null;
        /// <summary>
        /// Apply button model whose first delegate saves and whose second reloads the stored
        /// policy.
        /// </summary>
        public ManagedExecutableUI BtnApply
        {
            get { return _BtnApply; }
            set
            {
                if (value != _BtnApply)
                {
                    _BtnApply = value;
                    NotifyPropertyChanged(nameof(BtnApply));
                }
            }
        }
        #endregion Properties

        #region ICommands

        private readonly ICommand _btnAddThreatExclusionRecord_Click = null;
        public ICommand btnAddThreatExclusionRecord_Click => _btnAddThreatExclusionRecord_Click;

        private readonly ICommand _btnRemovedThreatExclusionRecord_Click = null;
        public ICommand btnRemovedThreatExclusionRecord_Click => _btnRemovedThreatExclusionRecord_Click;

        private readonly ICommand _btnSaveThreatExclusionRecords_Click = null;
        public ICommand btnSaveThreatExclusionRecords_Click => _btnSaveThreatExclusionRecords_Click;

        private readonly ICommand _btnCancelThreatExclusionRecords_Click = null;
        public ICommand btnCancelThreatExclusionRecords_Click => _btnCancelThreatExclusionRecords_Click;

        private readonly ICommand _btnBrowse = null;
        public ICommand btnBrowse => _btnBrowse;

        public ICommand btnRefresh_Click { get; set; }

        private readonly ICommand _btnAdd_Click = null;
        public ICommand btnAdd_Click => _btnAdd_Click;

        public ICommand btnWarningOK_Click { get; set; }

        public ICommand btnRemoveAll_Click { get; set; }

        public BrowseVM vmBrowse { get; set; }

        /// <summary>
        /// Set only while the Store apps modal is open; its Apply and Cancel handlers reset it to
        /// null.
        /// </summary>
        public PrivacyStoreAppsModalVM vmStoreApps;
        #endregion ICommands

        #region Methods

        public CamMikeExclusionsVM(BaseVM parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            // The browse dialog is limited to the same supported extensions that AddPaths later
            // checks.
            vmBrowse = new BrowseVM(this, ViewMode.Modal, Resx("JID_MC_LABEL_PRIVACY_SELECT_APPS"), "Custom", CommonHelper.GetATCSupportedExtensions());
            vmBrowse.AddPaths += VmBrowse_AddPaths;

            // Subscribing to its own event keeps all derived UI state in one handler instead of in
            // each setter.
            this.PropertyChanged += CamMicExclusionsVM_PropertyChanged;
            _BtnApply = new ManagedExecutableUI(param =>
            {
                SaveDA();
            }, param =>
            {
                Cancel();
            });
            _btnAddThreatExclusionRecord_Click = new AddCamMicExclusionRecordCommand(this);
            _btnSaveThreatExclusionRecords_Click = new SaveCamMicExclusionRecordsCommand(this);
            _btnCancelThreatExclusionRecords_Click = new CancelCamMicExclusionRecordsCommand(this);
            _btnRemovedThreatExclusionRecord_Click = new RemoveCamMicExclusionRecordsCommand(this);
            btnRemoveAll_Click = new RelayCommand(RemoveAllExecute);
            _btnBrowse = new CamMicExclusionBrowseCommand(this);
            btnRefresh_Click = new RelayCommand(RefreshExecute);
            _btnAdd_Click = new RelayCommand<string>(SelectAppsExecute);
            // Dismissing the warning only hides the panel; the text stays until the next warning
            // replaces it.
            btnWarningOK_Click = new RelayCommand(() => pnlWarning_Visible = false);

        }

        private void VmBrowse_AddPaths(object sender, IEnumerable<string> e)
        {
            // Browse results arrive without a dispatcher, so each AddRecord runs directly.
            this.AddPaths(e.ToArray());
        }

        /// <summary>
        /// Runs AddPaths under the progress indicator and passes the dispatcher along, so every
        /// AddRecord call is handed to it rather than run in place.
        /// </summary>
        public void AddFromDrop(string[] e, Action<Action> dispatcher)
        {
            ShowProgress(() =>
            {
                AddPaths(e, dispatcher);
            }, Resx("JID_MC_MSG_PROCESSING"));
        }

        /// <summary>
        /// Logs the drop error and shows a generic drag failure warning instead of the raw message.
        /// </summary>
        public void AddFromDropFailed(string error)
        {
            Logger.Instance.Warn(error);
            pnlWarning_Visible = true;
            lblWarning_Text = Resx("JID_MC_MSG_EXCLUSIONS_DRAG_FAILED");
        }

        /// <summary>
        /// Asks the AppsMgr feature for a snapshot of system apps with camera or microphone
        /// capability for the current interactive user's SID. The request packet is sent as JSON,
        /// the first response string is parsed back into a packet, and each app becomes an
        /// exclusion record sorted by DisplayName.
        /// </summary>
        private List<CamMicExclusionRecord> GetSystemApps()
        {
            FeaturesDataAccess featDA = new FeaturesDataAccess();

            var packet = new SystemAppsSnapshotPacket();
            var authorizedSID = InteractivityVM.Instance.SID;
            packet.SetRequest(authorizedSID, AppCapability.Camera | AppCapability.Mic);

            string json = featDA.GetPolicies(FeatureType.AppsMgr, new List<string> { packet.ToJson() })[0];

            SystemAppsSnapshotPacket sysPacket = new SystemAppsSnapshotPacket();
            sysPacket.GetPacket(json);

            // Each system app is wrapped in an AppExcludeItem built with true, true and -1 before
            // becoming a record.
            return sysPacket.SystemApps.Select(app => new CamMicExclusionRecord(new AppExcludeItem(app, true, true, -1))).OrderBy(a => a.DisplayName).ToList();
        }

        /// <summary>
        /// Sorts each resolved path into a system app, matched by family name, or a file with a
        /// supported extension, and counts everything else as unsupported. Any exception is logged,
        /// so a failure partway through leaves the records added so far.
        /// </summary>
        private void AddPaths(string[] paths, Action<Action> dispatcher = null)
        {
            try
            {
                var list = CommonHelper.GetATCSupportedExtensions();

                // Item1 holds the resolved entries, whose values are the app paths; Item2 holds
                // the paths that could not be resolved, which start the unsupported count.
                var tuple = Helpers.PathsHelper.ResolvePaths(paths, false, true);
                var appPaths = tuple.Item1.Select(kv => kv.Value).ToArray();
                int unsupportedPathsCount = tuple.Item2.Count;

                List<CamMicExclusionRecord> systemApps = null;
                // The system app snapshot is requested only when some path is not a file URI,
                // since only those paths are matched against it.
                if (appPaths.Any(p => !Helpers.PathsHelper.IsUriFile(p)))
                {
                    systemApps = GetSystemApps();
                }

                if (paths != null && paths.Count() > 0)
                {
                    foreach (var appPath in appPaths)
                    {
                        bool isFile = false;
                        try
                        {
                            // A path that Uri cannot parse throws, leaves isFile false, and is
                            // then treated as a possible system app shortcut.
                            isFile = new Uri(appPath).IsFile;
                        }
                        catch
                        {

                        }

                        if (!isFile)
                        {
                            // Matches on the family ID taken from the shortcut target; when no
                            // snapshot was fetched, systemApps is null and the path counts as
                            // unsupported.
                            var sysApp = systemApps?.FirstOrDefault(app => (app.FamilyName == AppsMgr.GetFamiliyIDFromShortcutTarget(appPath)));
                            if (sysApp == null)
                            {
                                unsupportedPathsCount++;
                            }
                            else
                            {
                                // A Store app is hidden only while the filter is "Desktop", so a
                                // new record matches the current filter without reapplying it.
                                sysApp.IsVisible = lstAppTypes_Value != "Desktop";
                                if (dispatcher != null)
                                    dispatcher(() => AddRecord(sysApp));
                                else
                                    AddRecord(sysApp);
                            }
                        }
                        else
                        {
                            string ext = null;
                            try
                            {
                                ext = Path.GetExtension(appPath);
                            }
                            catch
                            { }

                            // The extension check ignores case: "APP.EXE" matches a listed ".exe".
                            // A missing extension, or one that Path.GetExtension rejects, counts
                            // as unsupported.
                            if (string.IsNullOrEmpty(ext) || !list.Any(appExt => appExt.ToLower() == ext.ToLower()))
                            {
                                unsupportedPathsCount++;
                            }
                            else
                            {

                                var record = new CamMicExclusionRecord(appPath, true, true);
                                // A file record is hidden only while the filter is "Store".
                                record.IsVisible = lstAppTypes_Value != "Store";
                                if (dispatcher != null)
                                    dispatcher(() => AddRecord(record));
                                else
                                    AddRecord(record);
                            }
                        }
                    }

                    if (unsupportedPathsCount != 0)
                    {
                        pnlWarning_Visible = true;

                        // The single-item message is used only when one path was given and it
                        // failed. Otherwise the message gets both counts; for example, 3 dropped
                        // paths with 2 failures gives (2, 3). The total counts the input paths,
                        // not the resolved ones.
                        if (unsupportedPathsCount == 1 && paths.Count() == 1)
                            lblWarning_Text = Resx("JID_MC_LABEL_PRIVACY_EXCLUSIONS_NOTSUPPORTED_1");
                        else
                            lblWarning_Text = Resx("JID_MC_LABEL_PRIVACY_EXCLUSIONS_NOTSUPPORTED_X", unsupportedPathsCount, paths.Count());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }
        /// <summary>
        /// Central reaction to property changes; the order of the branches matters because a list
        /// change both recomputes panels and marks changes as pending.
        /// </summary>
        private void CamMicExclusionsVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(listThreatExclusions))
            {

                // Remove All is offered when at least one record is not IsHidden; with a null list
                // the comparison is false, so the button is hidden.
                btnRemoveAllVisible = listThreatExclusions?.Where(x => x.IsHidden == false)?.ToList().Count > 0 ? true : false;
                // The empty panel is computed before _changesPending is set, so it can show only
                // when nothing was pending at the moment of this change.
                pnlNoItems_Visible = (listThreatExclusions?.Where(x => x.IsHidden == false)?.ToList().Count ?? 0) == 0 && !_changesPending ? true : false;

                // Any list change, including the assignment made while loading, marks changes as
                // pending.
                _changesPending = true;

                NotifyPropertyChanged(nameof(lstVisibleExclusions));

                SetTitle();
            }
            // After a save clears ChangesPending, the empty panel depends only on whether any
            // record is not IsHidden.
            if (e.PropertyName == nameof(ChangesPending) && !ChangesPending)
            {
                pnlNoItems_Visible = (listThreatExclusions?.Where(x => x.IsHidden == false)?.ToList().Count ?? 0) == 0 ? true : false;
            }
            // Any list change, or a change named chkEnableCamDetector_Checked, hides the "changes
            // saved" label.
            if (e.PropertyName == nameof(listThreatExclusions) || e.PropertyName == "chkEnableCamDetector_Checked")
            {
                lblChangesSaved_Show = false;
            }
            if (e.PropertyName == nameof(lstAppTypes_Value))
            {
                if (listThreatExclusions == null)
                    return;

                // Reapplies the filter to each record. IsVisible changes are not followed by a
                // lstVisibleExclusions notification here, so the filtered view updates once the
                // collection raises its item changed event.
                foreach (var app in listThreatExclusions)
                {
                    app.IsVisible = lstAppTypes_Value == "All" ||
                        (lstAppTypes_Value == "Desktop" && !app.IsStoreApp) ||
                        (lstAppTypes_Value == "Store" && app.IsStoreApp);
                }
            }
        }
        private void SetTitle()
        {
            // Counts records that pass the filter, so the title reflects the filtered view, not
            // the full list. For example, 2 Desktop and 3 Store apps under "Store" give the plural
            // message with 3.
            int appCount = listThreatExclusions?.Count(app => app.IsVisible) ?? 0;
            switch (appCount)
            {

                case 0:
                    lblTitle_Text = Resx("JID_MC_MSG_PRIVACY_SELECT_APPS");
                    break;
                case 1:
                    lblTitle_Text = Resx("JID_MC_MSG_PRIVACY_SELECT_APPS_1");
                    break;
                default:
                    lblTitle_Text = Resx("JID_MC_MSG_PRIVACY_SELECT_APPS_X", appCount);
                    break;
            }
        }

        private void RefreshExecute()
        {
            ExclusionsExecute();
        }

        /// <summary>
        /// "Desktop" opens the file browser through the browse command; "Store" opens the Store
        /// apps modal. Any other parameter does nothing.
        /// </summary>
        private void SelectAppsExecute(string parameter)
        {
            if (parameter == "Desktop")
            {
                btnBrowse.Execute(null);
            }

            if (parameter == "Store")
            {
                vmStoreApps = new PrivacyStoreAppsModalVM(this);
                vmStoreApps.Apply += (sender, e) =>
                {
                    // Selected apps must be added before vmStoreApps is cleared, because
                    // AddFromStoreExecute reads its list.
                    AddFromStoreExecute();
                    (ViewNavigation.MainWindow.NVM as MainWindowVM).HideViewModal();
                    vmStoreApps = null;
                };
                vmStoreApps.Cancel += (sender, e) =>
                {
                    (ViewNavigation.MainWindow.NVM as MainWindowVM).HideViewModal();
                    vmStoreApps = null;
                };
                vmStoreApps.ShowModal();

                (ViewNavigation.MainWindow.NVM as MainWindowVM).ShowViewModal(vmStoreApps);
            }
        }

        /// <summary>
        /// Reloads the stored exclusions and replaces the whole collection, which discards local
        /// edits. Refreshing is reset after both the success path and the error path.
        /// </summary>
        private void ExclusionsExecute()
        {

            // Cleared before the collection is assigned, so the assignment below can show the
            // empty panel for an empty policy.
            _changesPending = false;
            Refreshing = true;

            ShowProgress(() =>
            {
                try
                {
                    FeaturesDataAccess fda = new FeaturesDataAccess();

                    var packet = fda.GetPolicies<AVExcludeScanPacket>(FeatureType.AntiVirusFeature, Protocol.AVScanner.SubTypeExcludedCamMicDetector);
                    if(packet == null) 
                    {
                        // A null packet is turned into an exception so that it takes the same
                        // logging and IsFaulted path as any other load failure.
                        throw new Exception("FeaturesDataAccess.GetPolicies returned null");
                    }

                    listThreatExclusions = new ObservableItemCollection<CamMicExclusionRecord>(packet.GetCamMicExcluded2().Select(a => new CamMicExclusionRecord(a)).ToList());
                    lblChangesSaved_Show = false;
                    // Resetting the filter to "All" makes the handler set IsVisible on every
                    // loaded record.
                    lstAppTypes_Value = "All";
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex);
                    IsFaulted = true;
                }
                Refreshing = false;
            }, Resx("JID_MC_MSG_LOADING"));
        }

        private void VisitMSPrivacyExecute()
        {
            CommonHelper.VisitMSPrivacy();
        }

        private void RemoveAllExecute()
        {

            // Keeps only the IsHidden records and assigns a new collection, which counts as a list
            // change and marks changes as pending. A null list throws here.
            listThreatExclusions = new ObservableItemCollection<CamMicExclusionRecord>(listThreatExclusions.Where(x => x.IsHidden)?.ToList());

        }

        void IDisposable.Dispose()
        {

        }

        /// <summary>
        /// Clearing the list runs the change handler with a null collection, which hides Remove All
        /// and sets the title to zero apps.
        /// </summary>
        public override void InitializePage()
        {
            base.InitializePage();

            listThreatExclusions = null;

            lblChangesSaved_Show = false;
        }

        /// <summary>
        /// Hides any earlier warning before reloading, so a stale warning does not show over fresh
        /// data.
        /// </summary>
        public override void PrepareToShow()
        {
            pnlWarning_Visible = false;
            GetDA();
        }

        private void GetDA()
        {
            ExclusionsExecute();
        }

        /// <summary>
        /// Cancel is a reload of the stored policy; unsaved additions and removals are lost.
        /// </summary>
        internal void Cancel()
        {
            lblChangesSaved_Show = false;
            ExclusionsExecute();
        }

        /// <summary>
        /// Saves every record, including those hidden by the type filter or marked IsHidden, under
        /// the camera and microphone exclusion subtype. Clearing ChangesPending goes through its
        /// setter, so the handler recomputes the empty panel before the saved label is shown.
        /// </summary>
        internal void SaveDA()
        {
            FeaturesDataAccess fda = new FeaturesDataAccess();

            // Threat Exclusion Records (managed)
            var tepacket = new AVExcludeScanPacket();
            tepacket.subtype = Protocol.AVScanner.SubTypeExcludedCamMicDetector;
            tepacket.AddCamMicExcluded2(listThreatExclusions.Select(x => x.ToAppExcludeItem()).ToList());

            fda.SetPolicies(FeatureType.AntiVirusFeature, new GenericPacket[] { tepacket });
            ChangesPending = false;
            lblChangesSaved_Show = true;
        }

        /// <summary>
        /// Ignores null or other object types. A record is a duplicate when its Path matches, or
        /// when it has a non-empty FamilyName that matches, so a Store app cannot be added twice
        /// under different paths. Assumes the collection is not null.
        /// </summary>
        internal void AddRecord(object recordObject)
        {
            CamMicExclusionRecord record = (recordObject as CamMicExclusionRecord);

            if (record != null)
            {
                if (!listThreatExclusions.Any(r => r.Path == record.Path || (!string.IsNullOrEmpty(record.FamilyName) && r.FamilyName == record.FamilyName)))
                {
                    listThreatExclusions.Add(record);
                    lblChangesSaved_Show = false;
                }
            }
        }

        /// <summary>
        /// Removes by reference through the collection's Remove; an argument of another type is
        /// ignored.
        /// </summary>
        internal void RemoveRecord(object recordObject)
        {
            CamMicExclusionRecord record = (recordObject as CamMicExclusionRecord);

            if (record != null)
            {
                listThreatExclusions.Remove(record);
                lblChangesSaved_Show = false;
            }
        }

        internal void Browse()
        {
            vmBrowse.Show(true);
        }

        /// <summary>
        /// Adds each selected Store app and applies the same visibility rule as AddPaths; AddRecord
        /// drops any app already listed.
        /// </summary>
        internal void AddFromStoreExecute()
        {
            foreach (var record in vmStoreApps.listStoreApps.Where(app => app.IsSelected))
            {
                record.IsVisible = lstAppTypes_Value != "Desktop";
                AddRecord(record);
            }
        }

        #endregion Methods
    }

    /// <summary>
    /// Forwards its parameter to AddRecord. It is always enabled, and CanExecuteChanged stores no
    /// handlers.
    /// </summary>
    public class AddCamMicExclusionRecordCommand : ICommand
    {
        private readonly CamMikeExclusionsVM vm;

        public AddCamMicExclusionRecordCommand(CamMikeExclusionsVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.AddRecord(parameter);
        }

    }

    /// <summary>
    /// Forwards its parameter to RemoveRecord; it is always enabled.
    /// </summary>
    public class RemoveCamMicExclusionRecordsCommand : ICommand
    {
        private readonly CamMikeExclusionsVM vm;

        public RemoveCamMicExclusionRecordsCommand(CamMikeExclusionsVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.RemoveRecord(parameter);
        }

    }
    /// <summary>
    /// Unlike the other commands, it derives from BaseCommand and saves inside its
    /// ExecuteWithAuthorization override.
    /// </summary>
    public class SaveCamMicExclusionRecordsCommand : BaseCommand
    {
        private readonly CamMikeExclusionsVM vm;

        public SaveCamMicExclusionRecordsCommand(CamMikeExclusionsVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.SaveDA();
        }

    }
    /// <summary>
    /// Reloads the stored list through Cancel; always enabled.
    /// </summary>
    public class CancelCamMicExclusionRecordsCommand : ICommand
    {
        private readonly CamMikeExclusionsVM vm;

        public CancelCamMicExclusionRecordsCommand(CamMikeExclusionsVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.Cancel();
        }

    }
    /// <summary>
    /// Opens the browse dialog, whose results come back through the AddPaths event wired in the
    /// view model constructor.
    /// </summary>
    public class CamMicExclusionBrowseCommand : ICommand
    {
        private readonly CamMikeExclusionsVM vm;

        public CamMicExclusionBrowseCommand(CamMikeExclusionsVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.Browse();
        }
    }

    /// <summary>
    /// Record with scan flags and a mutually exclusive Allow/Block pair that is mirrored into
    /// WSAMask bits.
    /// </summary>
    public class ThreatExclusionRecord : BaseModel
    {
        public string Path { get; set; }

        public string DisplayPath { get; set; }

        private bool _autoScan = false;
        public bool AutoScan
        {
            get => _autoScan;
            set
            {
                if (value != _autoScan)
                {
                    _autoScan = value;
                    NotifyPropertyChanged(nameof(AutoScan));
                }
            }
        }

        private bool _onDemandScan = false;
        public bool OnDemandScan
        {
            get => _onDemandScan;
            set
            {
                if (value != _onDemandScan)
                {
                    _onDemandScan = value;
                    NotifyPropertyChanged(nameof(OnDemandScan));
                }
            }
        }

        private bool _allow = false;
        /// <summary>
        /// Setting Allow also sets the Block field to the opposite value and raises both
        /// notifications. Writing the field, not the property, keeps the two setters from calling
        /// each other. Both start false, and setting either to false while it is false does
        /// nothing.
        /// </summary>
        public bool Allow
        {
            get { return _allow; }
            set
            {
                if (value != _allow)
                {
                    _allow = value;
                    NotifyPropertyChanged(nameof(Allow));

                    // alternates w/ Block
                    _block = !value;
                    NotifyPropertyChanged(nameof(Block));

                    //update WSA flag
                    UpdateWSAFlag();
                }
            }
        }

        private bool _block = false;
        /// <summary>
        /// Mirror of Allow: Block true forces Allow false and updates the mask the same way.
        /// </summary>
        public bool Block
        {
            get { return _block; }
            set
            {
                if (value != _block)
                {
                    _block = value;
                    NotifyPropertyChanged(nameof(Block));

                    // alternates w/ Allow
                    _allow = !value;
                    NotifyPropertyChanged(nameof(Allow));

                    //update WSA flag
                    UpdateWSAFlag();
                }
            }
        }

        /// <summary>
        /// WSA mask as flag value.
        /// </summary>
        public int WSAMask { get; set; }

        /// <summary>
        /// Keeps exactly one of bit 0 (allow) and bit 1 (block) set and leaves the other bits
        /// unchanged. For example, a mask of 6 (0110) becomes 5 (0101) on allow, and 5 becomes 6 on
        /// block.
        /// </summary>
        private void UpdateWSAFlag()
        {
            if (_allow)
            {
                //WSA Path Allow = 1
                WSAMask &= ~2;    //clr 0010
                WSAMask |= 1;     //set 0001
            }
            else
            {
                //WSA Path Block = 2
                WSAMask &= ~1;    //clr 0001
                WSAMask |= 2;     //set 0010
            }
        }

        /// <summary>
        /// New records start visible; the exclusions view model changes this to apply its type
        /// filter.
        /// </summary>
        public bool IsVisible { get; set; } = true;
    }

}
