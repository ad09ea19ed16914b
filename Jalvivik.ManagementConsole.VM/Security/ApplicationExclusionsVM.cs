/*
 * Edits the list of application exclusions, the allow-list entries stored under the AVC feature
 * policy, and exposes the panel and label flags the view binds to. Paths arrive from the browse
 * dialog, from drag-and-drop, or through the add command, and leave through single remove or
 * remove-all. Each add or remove is mirrored into two pending dictionaries keyed by path, and
 * PrepareToSave turns them into update and delete packets sent through FeaturesDataAccess.
 * PrepareToShow must run before editing, because it reloads the list from the stored policy and
 * resets the dictionaries and flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Helpers;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.ApplicationControl;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ApplicationExclusionsVM : BaseVM, IDisposable
    {
        ObservableCollection<ApplicationItem> _applicationPaths;
        ObservableCollection<string> _fileBrowserSelectedPaths;
        /// <summary>
        /// Paths added since the last load or save. UpdateTempDictionaries moves a path out of the
        /// other dictionary before adding it here, so a path sits in only one of the two.
        /// </summary>
        Dictionary<string, ApplicationItem> _addedItemsDictionary;
        /// <summary>
        /// Paths removed since the last load or save; only the ones still present in the stored
        /// policy are sent as deletions.
        /// </summary>
        Dictionary<string, ApplicationItem> _removedItemsDictionary;
        bool _lblChangesSaved_Show;
        bool _pnlBrowse_Visible;
        bool _pnlApplicationExclusions_Visible;
        /// <summary>
        /// Set by RemoveAllExecute and consumed by ApplyExecute, which sends a delete for all items
        /// before saving; PrepareToShow clears it.
        /// </summary>
        bool _isRemoveAll;
        bool _showRecords;
        bool _btnRemoveAllVisible;
        bool _pnlNoItems_Visible;
        bool _changesPending; // Flag to indicate whether a change was detected
        readonly FeaturesDataAccess _da;

        public ICommand BtnBrowseClick { get; set; }

        public ICommand BtnRemoveClick { get; set; }

        public ICommand BtnApplyClick { get; set; }

        public ICommand BtnCancelClick { get; set; }

        public ICommand BtnAddExclusionClick { get; set; }

        public ICommand BtnRefresh_Click { get; set; }

        public ICommand BtnBackFromBrowse { get; set; }

        public ICommand BtnRemoveAllClick { get; set; }

        public ICommand btnWarningOK_Click { get; set; }

        public BrowseVM vmBrowse { get; set; }


        public ApplicationExclusionsVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            // The supported extensions are copied into a new list so that ".lnk" can be appended
            // for the browse dialog only; AddPaths checks resolved paths against the unmodified
            // ATC list.
            List<string> atcSupportedExtensions = new List<string>();
            foreach (string item in CommonHelper.GetATCSupportedExtensions())
            {
                atcSupportedExtensions.Add(item);
            }
            atcSupportedExtensions.Add(".lnk");



            vmBrowse = new BrowseVM(this, ViewMode.Modal, Resx("JID_MC_MSG_APP_EXCLUSION_SELECT_APPS"), "Custom", atcSupportedExtensions);
            // Files picked in the browse dialog come back through this event and follow the same
            // AddPaths route as dropped files.
            vmBrowse.AddPaths += VmBrowse_AddPaths;

            _da = new FeaturesDataAccess();

            BtnRemoveClick = new RelayCommand<ApplicationItem>(RemoveItemExecute);
            BtnApplyClick = new ApplicationExclusionsApplyCommand(this);
            BtnCancelClick = new RelayCommand(CancelExecute);
            BtnBrowseClick = new RelayCommand(BrowseExecute);
            BtnAddExclusionClick = new RelayCommand<ObservableCollection<string>>(AddExclusionExecute, AddExclusionCanExecute);
            BtnRefresh_Click = new RelayCommand(RefreshExecute);
            BtnBackFromBrowse = new RelayCommand(BackFromBrowseExecute);
            BtnRemoveAllClick = new RelayCommand(RemoveAllExecute);
            btnWarningOK_Click = new RelayCommand(() =>
            {
                pnlWarning_Visible = false;
            });

            // Both dictionaries and collections start empty here; PrepareToShow replaces the
            // dictionaries and the exclusion list when the page is shown.
            FileBrowserSelectedPaths = new ObservableCollection<string>();
            _applicationPaths = new ObservableCollection<ApplicationItem>();
            _removedItemsDictionary = new Dictionary<string, ApplicationItem>();
            _addedItemsDictionary = new Dictionary<string, ApplicationItem>();

        }

        public ObservableCollection<ApplicationItem> ApplicationExclusions
        {
            get { return _applicationPaths; }
            set
            {
                _applicationPaths = value;
                NotifyPropertyChanged("ApplicationExclusions");
            }
        }

        private bool _pnlWarning_Visible;
               
        public bool pnlWarning_Visible
        {
            get { return _pnlWarning_Visible; }
            set
            {
                this._pnlWarning_Visible = value;
                NotifyPropertyChanged("pnlWarning_Visible");
            }
        }

        private string _lblWarning_Text;

        public string lblWarning_Text
        {
            get { return _lblWarning_Text; }
            set
            {
                this._lblWarning_Text = value;
                NotifyPropertyChanged("lblWarning_Text");
            }
        }

        public bool pnlBrowse_Visible
        {
            get { return _pnlBrowse_Visible; }
            set
            {
                this._pnlBrowse_Visible = value;
                NotifyPropertyChanged("pnlBrowse_Visible");
            }
        }

        public bool pnlApplicationExclusions_Visible
        {
            get { return _pnlApplicationExclusions_Visible; }
            set
            {
                this._pnlApplicationExclusions_Visible = value;
                NotifyPropertyChanged("pnlApplicationExclusions_Visible");
            }
        }

        public ObservableCollection<string> FileBrowserSelectedPaths
        {
            get { return _fileBrowserSelectedPaths; }
            set
            {
                _fileBrowserSelectedPaths = value;
                NotifyPropertyChanged("FileBrowserSelectedPaths");
            }
        }

        /// <summary>
        /// Shows or hides "Changes saved" message on the view
        /// </summary>
        public bool LblChangesSaved_Show
        {
            get { return _lblChangesSaved_Show; }
            set
            {
                _lblChangesSaved_Show = value;
                NotifyPropertyChanged("LblChangesSaved_Show");
            }
        }

        /// <summary>
        /// Show a grid with a row of existing rules
        /// </summary>
        public bool ShowRecords
        {
            get { return _showRecords; }
            set
            {
                // While changes are pending, a false value is ignored. Any value that gets through
                // also drives BtnRemoveAllVisible and sets the pending flag, even when the value
                // is true.
                if (!value && _changesPending)
                {
                    //When there is nothing to show, do not mark for saving 
                    return;
                }
                BtnRemoveAllVisible = value;
                _showRecords = value;
                _changesPending = true;
                NotifyPropertyChanged("ShowRecords");
            }
        }

        public bool BtnRemoveAllVisible
        {
            get { return _btnRemoveAllVisible; }
            set
            {
                _btnRemoveAllVisible = value;
                NotifyPropertyChanged("BtnRemoveAllVisible");
            }
        }

        public bool pnlNoItems_Visible
        {
            get { return _pnlNoItems_Visible; }
            set
            {
                _pnlNoItems_Visible = value;
                NotifyPropertyChanged("pnlNoItems_Visible");


            }
        }

        /// <summary>
        /// Gets or sets ChangesPending - when settied false, it will set the dependent properties
        /// </summary>
        public bool ChangesPending
        {
            get { return _changesPending; }
            set
            {
                _changesPending = value;
                // Clearing the flag recomputes ShowRecords from the current list and refreshes the
                // title; setting it to true only stores the value and notifies.
                if (!value)
                {
                    ShowRecords = ApplicationExclusions.Any();
                    SetTitle();
                }

                NotifyPropertyChanged("ChangesPending");
            }
        }

        private string _lblTitle_Text;

        public string lblTitle_Text
        {
            get { return _lblTitle_Text; }
            set
            {
                this._lblTitle_Text = value;
                NotifyPropertyChanged("lblTitle_Text");
            }
        }

        /// <summary>
        /// Remove selected item from the list
        /// </summary>
        /// <param name="item">Item clicked in the view</param>
        private void RemoveItemExecute(ApplicationItem item)
        {
            try
            {
                ApplicationExclusions.Remove(item);
                // The dictionaries are passed added-then-removed. A path added earlier in this
                // session leaves the pending-add dictionary, and the path is then recorded as
                // pending removal.
                UpdateTempDictionaries(_addedItemsDictionary, _removedItemsDictionary, item.ApplicationPath, item);

                ShowRecords = ApplicationExclusions.Any();
                SetTitle();
                // The list now differs from what was last saved, so the saved message is hidden.
                LblChangesSaved_Show = false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error - {ex.Message}", false);
            }
        }

        /// <summary>
        /// Activated from the Browse button in Application Exclusions - shows the browse window
        /// </summary>
        private void BrowseExecute()
        {
            vmBrowse.Show(true);
        }

        private void CancelExecute()
        {
            Refresh();
        }

        internal void ApplyExecute()
        {
            try
            {
                // Remove-all goes out as its own delete call before Save. If it throws, the error
                // is only logged, the flag stays set, and Save still runs.
                if (_isRemoveAll)
                {
                    _da.DeleteInSecuredItems(FeatureType.AVCFeature, new List<string> { "-1" }, null);
                    _isRemoveAll = false;
                }

            }
            catch (Exception)
            {
                Logger.Instance.Error("Error - Failed to remove all items", false);
            }

            Save();
        }

        private void AddExclusionExecute(ObservableCollection<string> selectedApps)
        {
            try
            {

                foreach (string appPath in selectedApps)
                {
                    // Paths already in the list are skipped, so choosing an existing exclusion
                    // touches neither dictionary.
                    if (!ApplicationExclusions.Any(app => app.ApplicationPath == appPath))
                    {
                        var appItem = ApplicationItem.GeteAllowedItem(appPath);
                        ApplicationExclusions.Add(appItem);
                        UpdateTempDictionaries(_removedItemsDictionary, _addedItemsDictionary, appPath, appItem);
                        ShowRecords = true;
                        SetTitle();
                    }
                }

                // Returns from the browse panel to the list and empties the selection, leaving
                // AddExclusionCanExecute with nothing to accept.
                pnlBrowse_Visible = false;
                pnlApplicationExclusions_Visible = true;
                FileBrowserSelectedPaths.Clear();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error - {ex.Message}", false);
            }

        }

        /// <summary>
        /// Removes item representing the path, if found, from the passed in removeFromDictionary. adds new item to the passed in dictionary based on the path using default values
        /// </summary>
        /// <param name="dicToRemoveFrom">dictionary that should remove an item, if found</param>
        /// <param name="dicToAdd">dictionary that an item based on the path will be added for use later</param>
        /// <param name="appPath"></param>
        /// <param name="appItem"></param>
        private void UpdateTempDictionaries(Dictionary<string, ApplicationItem> dicToRemoveFrom, Dictionary<string, ApplicationItem> dicToAdd, string appPath, ApplicationItem appItem)
        {
            // Example: path A loaded from the policy is removed, so it goes into the removed
            // dictionary. It is then added back, so the stored item is taken from the removed
            // dictionary and placed in the added dictionary. At save time, A is already in the
            // policy and is filtered out of the additions, so nothing is sent for it.
            if (dicToRemoveFrom.ContainsKey(appPath))
            {
                appItem = dicToRemoveFrom[appPath];
                dicToRemoveFrom.Remove(appPath);
            }

            // Dictionary.Add throws when the path is already in dicToAdd; every caller wraps this
            // call in a try/catch that logs the error.
            dicToAdd.Add(appPath, appItem);
        }

        /// <summary>
        /// Checks if a particualr item that is being added can be added to the list.
        /// </summary>
        /// <param name="selectedPaths">checks whether any items where selected in the list</param>
        /// <returns></returns>
        private bool AddExclusionCanExecute(ObservableCollection<string> selectedPaths)
        {
            // A null selection gives a null count, and comparing null with 0 is false, so both
            // null and empty selections disable the command.
            return selectedPaths?.Count > 0;
        }

        private void RefreshExecute()
        {
            Show(false);
        }

        private void BackFromBrowseExecute()
        {
            pnlBrowse_Visible = false;
            pnlApplicationExclusions_Visible = true;
        }

        private void RemoveAllExecute()
        {
            try
            {
                // The local list and both dictionaries are emptied, so only the flag carries the
                // change to ApplyExecute. Items the user adds after this are tracked again in the
                // added dictionary.
                _isRemoveAll = true;
                ApplicationExclusions.Clear();
                _removedItemsDictionary.Clear();
                _addedItemsDictionary.Clear();
                ShowRecords = false;
                SetTitle();
                LblChangesSaved_Show = false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Error - {ex.Message}", false);
            }

        }

        public override void PrepareToShow()
        {
            // The field is written directly, so the ChangesPending setter does not recompute
            // ShowRecords and the title from the old list before it is reloaded.
            _changesPending = false;
            RetrieveAppList();
            // Fresh dictionaries discard any edits that were never saved before the page was left.
            _addedItemsDictionary = new Dictionary<string, ApplicationItem>();
            _removedItemsDictionary = new Dictionary<string, ApplicationItem>();

            ShowRecords = ApplicationExclusions.Any();
            SetTitle();
            LblChangesSaved_Show = false;
            pnlWarning_Visible = false;
            pnlApplicationExclusions_Visible = true;
            pnlBrowse_Visible = false;
            _isRemoveAll = false;
        }



        private void RetrieveAppList()
        {
            // Reads the first policy of the AVC allow-list subtype, wraps it in a GenericPacket
            // and parses the applications out of its JSON.
            var apps = AVCScannerApplicationsPacket.GetApplications(new GenericPacket(_da.GetPolicies(FeatureType.AVCFeature, new List<string> { Protocol.AVScanner.SubTypeAVCAllowList }).FirstOrDefault()).ToJson());
            // A new collection instance is assigned so that the ApplicationExclusions change
            // notification rebinds the view.
            ApplicationExclusions = new ObservableCollection<ApplicationItem>(apps);
        }

        public override void PrepareToHide()
        {
            // The chained assignment hides both panels at once.
            pnlApplicationExclusions_Visible = pnlBrowse_Visible = false;
            LblChangesSaved_Show = false;
        }

        public override void PrepareToSave()
        {
            // Data access is only touched when something was added or removed; otherwise saving
            // just reloads the list and shows the saved message.
            if (_addedItemsDictionary.Any() || _removedItemsDictionary.Any())
            {
                var policyJson = _da.GetPolicies(FeatureType.AVCFeature, new List<string> { Protocol.AVScanner.SubTypeAVCAllowList }).FirstOrDefault();
                var gPacket = new GenericPacket(policyJson);
                // The stored list is read again at save time, so the packets reflect the policy as
                // it is now rather than as it was when the page was shown.
                var existingAllowedItems = AVCScannerApplicationsPacket.GetApplications(gPacket.ToJson());

                //Skip any items that are already on the list
                var addedItems = new List<ApplicationItem>(_addedItemsDictionary.Values.Where(a => !existingAllowedItems.Any(app => app.ApplicationPath == a.ApplicationPath)));

                var addNewItemPacket = new AVCScannerApplicationsPacket(Jalvivik.ObjectModule.Protocol.AVScanner.SubTypeAVCUpdatedItems, addedItems);

                // Only removals of paths present in the stored policy are sent. Example: with C
                // and D pending removal and only C stored, the delete packet holds just C.
                var removedItems = new List<ApplicationItem>(_removedItemsDictionary.Values.Where(a => existingAllowedItems.Any(app => app.ApplicationPath == a.ApplicationPath)));

                var removeItemPacket = new AVCScannerApplicationsPacket(Jalvivik.ObjectModule.Protocol.AVScanner.SubTypeAVCDeletedItems, removedItems);

                // The update packet and the delete packet are sent together in one SetPolicies
                // call, either of which may carry an empty item list.
                var policies = new List<string>() { addNewItemPacket.ToJson(), removeItemPacket?.ToJson() };
                _da.SetPolicies(FeatureType.AVCFeature, policies);

                _addedItemsDictionary.Clear();
                _removedItemsDictionary.Clear();
            }

            // The list is reloaded after saving, and clearing ChangesPending then recomputes
            // ShowRecords and the title from that reloaded list.
            RetrieveAppList();
            LblChangesSaved_Show = true;
            ChangesPending = false;
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Sets the title depending on the excluded items count
        /// </summary>
        private void SetTitle()
        {
            var count = ApplicationExclusions?.Count ?? 0;

            // The count picks the resource: 0 uses the plain title, 1 uses the singular one, and
            // for example 5 uses the plural title formatted with 5.
            if (count == 0)
                lblTitle_Text = Resx("JID_MC_TITLE_APP_EXCLUSION");
            else if (count == 1)
                lblTitle_Text = Resx("JID_MC_TITLE_APP_EXCLUSION_1");
            else
                lblTitle_Text = Resx("JID_MC_TITLE_APP_EXCLUSION_X", count);

        }

        private void VmBrowse_AddPaths(object sender, IEnumerable<string> e)
        {
            // The event's sequence is turned into an array so that drops and browse selections
            // share one AddPaths signature.
            AddPaths(e.ToArray());
        }

        public void AddFromDrop(string[] e)
        {
            AddPaths(e);
        }

        /// <summary>
        /// Method that handles drag failures showing a message in case of failure
        /// </summary>
        /// <param name="error">Error that happened while dragging</param>
        public void AddFromDropFailed(string error)
        {
            // The specific error only goes to the log; the user sees a fixed drag-failed message.
            Logger.Instance.Warn(error, false);
            pnlWarning_Visible = true;
            lblWarning_Text = Resx("JID_MC_MSG_EXCLUSIONS_DRAG_FAILED");
        }

        /// <summary>
        /// It adds paths to the list
        /// </summary>
        /// <param name="paths">Array of strings that represents the paths</param>
        private void AddPaths(string[] paths)
        {
            try
            {
                var atcSupportedExtensions = CommonHelper.GetATCSupportedExtensions();

                // ResolvePaths yields a pair: the values of Item1 are the resolved paths checked
                // below, and the entries in Item2 are counted as not supported from the start.
                var filteredPaths = PathsHelper.ResolvePaths(paths, true, false);
                var resolvedPaths = filteredPaths.Item1.Select(kv => kv.Value).ToArray();

                var notSupportedFilesCount = filteredPaths.Item2.Count();
                if (paths != null && paths.Count() > 0)
                {
                    foreach (var appPath in resolvedPaths)
                    {
                        string ext = null;
                        // If GetExtension throws, ext stays null and the path is counted as
                        // unsupported below.
                        try { ext = Path.GetExtension(appPath); } catch { }
                        
                        // Extensions are compared after lowercasing both sides, so ".EXE" and
                        // ".exe" match.
                        if (string.IsNullOrEmpty(ext) || !atcSupportedExtensions.Any(appExt => appExt.ToLower() == ext.ToLower()))
                        {
                            notSupportedFilesCount++;
                        }
                        else if (!ApplicationExclusions.Any(app => app.ApplicationPath == appPath))
                        {
                            // New items get the same handling as in AddExclusionExecute: they are
                            // recorded as pending additions and the saved message is hidden.
                            var appItem = ApplicationItem.GeteAllowedItem(appPath);
                            ApplicationExclusions.Add(appItem);
                            UpdateTempDictionaries(_removedItemsDictionary, _addedItemsDictionary, appPath, appItem);
                            ShowRecords = true;
                            SetTitle();
                            LblChangesSaved_Show = false;
                        }
                    }

                    if (notSupportedFilesCount > 0)
                    {
                        pnlWarning_Visible = true;
                        // The singular message is used only when exactly one path was given and it
                        // was rejected. Otherwise, for example, 2 rejected out of 5 given formats
                        // the plural message with 2 and 5.
                        if (notSupportedFilesCount == 1 && paths.Count() == 1)
                        {
                            lblWarning_Text = Resx("JID_MC_LABEL_APP_EXCLUSIONS_NOTSUPPORTED_1");
                        }
                        else
                        {
                            lblWarning_Text = Resx("JID_MC_LABEL_APP_EXCLUSIONS_NOTSUPPORTED_X", notSupportedFilesCount, paths.Count());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, false);
            }
        }
    }
}
