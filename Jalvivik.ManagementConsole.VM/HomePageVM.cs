/*
 * Backs the console's home page. It picks which suite layout to show from the current product,
 * refreshes the secure-now status and message panels, routes navigation keys and tile clicks to
 * other main-window pages, and lets the user fill, change or clear quick-action tiles. Show is the
 * shared path for both PrepareToShow and PrepareToRefreshExt. Quick-action edits go through a
 * modal HomeQuickActionModalVM. Its Apply handler writes the pick into the shared
 * InteractivityVM.Instance.DashboardItems list and saves that list in the MCSettingsPacket policy
 * before the dashboard and side menu are rebuilt. HomePageNavigateCommand only forwards its
 * parameter to Navigate.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM.Home;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Dashboards;
using Jalvivik.ObjectModule.DynamicFeatures;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ManagementConsole.Net;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.ManagementConsole.VM.Performance;
using Jalvivik.ManagementConsole.VM.Vulnerability;
using Jalvivik.ManagementConsole.VM.Backup;
using Jalvivik.ManagementConsole.VM.FamilyProtection;
using Jalvivik.ObjectModule.Packets.Policies;

namespace Jalvivik.ManagementConsole.VM
{
    public class HomePageVM : BaseVM, IDisposable
    {

        #region Properties

        /// <summary>
        /// Backing list for Menu, read only when no HomePageView is attached; see the getter.
        /// </summary>
        private List<Object> _menu;
        public List<Object> Menu
        {
            get
            {
                // When the attached view is a HomePageView, its own Menu wins. The setter still
                // updates the backing field and raises the notification, but the getter keeps
                // returning the view's list while that view is attached.
                HomePageView v = View as HomePageView;
                if (v != null)
                    return v.Menu;
                return _menu;
            }
            set
            {
                if (value != _menu)
                {
                    _menu = value;
                    NotifyPropertyChanged("Menu");
                }
            }
        }

        private readonly ICommand _btnNavigate_Click;
        /// <summary>
        /// Bound to navigation buttons; executing it calls Navigate with the button's command
        /// parameter.
        /// </summary>
        public ICommand btnNavigate_Click { get { return _btnNavigate_Click; } }

        public HomePageMessageVM vmHomePageMessage { get; set; }

        /// <summary>
        /// The quick-action picker while it is open. AddQuickAction sets it, and its Apply and
        /// Cancel handlers set it back to null.
        /// </summary>
        public HomeQuickActionModalVM vmQuickActionAdd;

        private SuiteTypeEnum _currentSuiteType;
        public SuiteTypeEnum CurrentSuiteType
        {
            get
            {
                return _currentSuiteType;
            }
            set
            {
                if (value != _currentSuiteType)
                {
                    _currentSuiteType = value;
                    NotifyPropertyChanged("CurrentSuiteType");
                }
            }
        }

        private bool _isSMB;
        public bool IsSMB
        {
            get
            {
                return _isSMB;
            }
            set
            {
                if (value != _isSMB)
                {
                    _isSMB = value;
                    NotifyPropertyChanged("IsSMB");
                }
            }
        }

        private SecureNowStatusVM _vmSecureNowStatus;
        public SecureNowStatusVM vmSecureNowStatus
        {
            get { return _vmSecureNowStatus; }
            set
            {
                if (value != _vmSecureNowStatus)
                {
                    _vmSecureNowStatus = value;
                    NotifyPropertyChanged("vmSecureNowStatus");
                }
            }
        }

        #endregion

        /// <summary>
        /// Both child panels are created here, so Show can use vmHomePageMessage without a null
        /// check.
        /// </summary>
        public HomePageVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _btnNavigate_Click = new HomePageNavigateCommand(this);
            vmHomePageMessage = new HomePageMessageVM(this);
            // The secure-now status panel (issues, Secure Now and the scan buttons) of the home.
            vmSecureNowStatus = new SecureNowStatusVM(this);
        }

        public override void InitializePage()
        {
            base.InitializePage();
        }

        /// <summary>
        /// Refresh and first show share Show. A refresh passes its parameter on to the message
        /// panel, and this method always reports success.
        /// </summary>
        public override bool PrepareToRefreshExt(object param)
        {
            Show(param);
            return true;
        }

        public override void PrepareToShow()
        {
            Show(null);
        }

        /// <summary>
        /// Brings the page up to date in a fixed order: the SMB flag and suite type from the shared
        /// InteractivityVM, then the secure-now panel, then the message panel. Each panel is
        /// refreshed if it is already selected and shown otherwise. param reaches only the message
        /// panel's refresh; the other calls ignore it.
        /// </summary>
        public void Show(object param)
        {
            // Copied from the shared InteractivityVM on every show, so the flag follows changes
            // made elsewhere.
            IsSMB = InteractivityVM.Instance.IsSMB;

            // With dynamic menus, any tile left in edit mode is taken out of it, so reopening the
            // page shows no tile still being edited.
            if (InteractivityVM.Instance.DynamicMenus)
            {
                CurrentSuiteType = SuiteTypeEnum.Dynamic;

                if (Menu != null)
                    foreach (Object o in Menu)
                    {
                        QuickActionButtonVM qab = o as QuickActionButtonVM;
                        if (qab != null)
                            qab.IsEditing = false;
                    }
            }
            else
            {
                // The checks run in order and the first match wins. The two stand-alone product
                // types are tested before the FeaturesMgr family checks, so a
                // BackupStandAloneProduct becomes BackupSA even if a later check would also match
                // it. A product matching none becomes Invalid.
                Product p = InteractivityVM.Instance.Products.CurrentProduct;
                if (p.ProductType == ProductType.BackupStandAloneProduct)
                    CurrentSuiteType = SuiteTypeEnum.BackupSA;
                else if (p.ProductType == ProductType.TuneupStandAloneProduct)
                    CurrentSuiteType = SuiteTypeEnum.TuneupSA;
                else if (FeaturesMgr.IsAMProduct(p))
                    CurrentSuiteType = SuiteTypeEnum.AntiVirus;
                else if (FeaturesMgr.IsISPProduct(p))
                    CurrentSuiteType = SuiteTypeEnum.ISP;
                else if (FeaturesMgr.IsPremiumProduct(p))
                    CurrentSuiteType = SuiteTypeEnum.Premium;
                else if (FeaturesMgr.IsPremiumNoTuneupProduct(p))
                    CurrentSuiteType = SuiteTypeEnum.PremiumNoTuneup;
                else if (FeaturesMgr.IsUnlimitedProduct(p))
                    CurrentSuiteType = SuiteTypeEnum.Unlimited;
                else if (FeaturesMgr.IsPremiumProduct(p))
                    CurrentSuiteType = SuiteTypeEnum.Premium;
                else if (FeaturesMgr.IsUltimateProduct(p))
                    CurrentSuiteType = SuiteTypeEnum.Ultimate;
                else
                    CurrentSuiteType = SuiteTypeEnum.Invalid;

            }

            //------------Refresh Logic for secure now status------------
            if (vmSecureNowStatus?.IsSelected == true)
            {
                // Comparing with true sends a null panel to the else branch, where the
                // null-conditional call does nothing.
                vmSecureNowStatus?.Refresh();
            }
            else
            {
                vmSecureNowStatus?.Show(true, null);
            }
            //------------Refresh Logic for secure now status------------

            if (vmHomePageMessage.IsSelected)
                vmHomePageMessage.RefreshEx(param);
            else
                vmHomePageMessage.Show(true);
        }

        void IDisposable.Dispose()
        {
        }

        /// <summary>
        /// Maps a navigation key to a main-window page and shows that page. The parameter is cast
        /// to string, and a key not listed here shows nothing.
        /// </summary>
        internal void Navigate(object param)
        {
            string suiteType = (string)param;
            switch (suiteType)
            {
                case "Security":
                    ViewNavigation.MainWindow.vmSecurityPage.Show(null);
                    break;
                case "Devices":
                    ViewNavigation.MainWindow.vmDevicesPage.Show(null);
                    break;
                case "Performance":
                    ViewNavigation.MainWindow.vmPerformancePage.Show(null);
                    break;
                case "Vulnerability":
                    ViewNavigation.MainWindow.vmVulnerabilityPage.Show(null);
                    break;
                case "Family":
                    ViewNavigation.MainWindow.vmFamilyProtectionPage.Show(null);
                    break;
                case "WebSecurity":
                    ViewNavigation.MainWindow.vmWebSecurityPage.Show(null);
                    break;
                case "Backup":
                    ViewNavigation.MainWindow.vmBackupPage.Show(null);
                    break;
                case "Support":
                    ViewNavigation.MainWindow.vmHelpPage.Show(null);
                    break;
            }
        }

        /// <summary>
        /// Stores a view list built elsewhere; it is only read back through the getter when no
        /// HomePageView is attached.
        /// </summary>
        internal void BuildHomePageMenu(List<Object> views)
        {
            Menu = views;
        }

        /// <summary>
        /// Opens the quick-action picker for one tile. showNotEntitled is handed to the picker when
        /// PerformQuickAction finds the tile's feature unlicensed. The Apply and Cancel handlers
        /// capture action, so they end edit mode on the same tile that opened the picker.
        /// </summary>
        public void AddQuickAction(QuickActionButtonVM action, bool showNotEntitled = false)
        {
            vmQuickActionAdd = new HomeQuickActionModalVM(this, showNotEntitled);
            vmQuickActionAdd.Apply += (sender, e) =>
            {
                // Resolves to the private overload taking the picked QuickActionAction, which
                // rewrites and saves the tile's slot. Dashboard items are then reloaded and the
                // side menu rebuilt, so the new choice appears.
                AddQuickAction(action, vmQuickActionAdd.SelectedAction);
                (ViewNavigation.MainWindow.NVM as MainWindowVM).HideViewModal();
                vmQuickActionAdd = null;
                action.IsEditing = false;
                InteractivityVM.Instance.UpdateDashboardItems();
                ViewNavigation.MainWindow.BuildSideMenu(false);
            };
            vmQuickActionAdd.Cancel += (sender, e) =>
            {
                (ViewNavigation.MainWindow.NVM as MainWindowVM).HideViewModal();
                // Cancel only closes the picker and ends edit mode; nothing is saved.
                vmQuickActionAdd = null;
                action.IsEditing = false;
            };
            // ShowModal runs on the picker before the main window displays it as its view modal.
            vmQuickActionAdd.ShowModal();
            (ViewNavigation.MainWindow.NVM as MainWindowVM).ShowViewModal(vmQuickActionAdd);
        }

        /// <summary>
        /// Handles a click on a home tile whose parameter may be a view, a view model or a
        /// quick-action button. The three type tests are independent, so an object matching more
        /// than one type would be handled by each matching branch.
        /// </summary>
        public void HomePageButton_Click(object param)
        {
            BaseView view = param as BaseView;
            if (view != null)
            {
                view.Show(null);
            }

            BaseVM vm = param as BaseVM;
            if (vm != null)
            {
                vm.Show(true);
            }

            QuickActionButtonVM action = param as QuickActionButtonVM;
            if (action != null)
            {
                // A slot whose feature is UnknownFeature is empty, which is how DeleteQuickAction
                // leaves it. Clicking an empty slot opens the picker instead of running an action.
                if (action.Item.FeatureType == FeatureType.UnknownFeature)
                {
                    AddQuickAction(action);
                }
                else
                {
                    PerformQuickAction(action);
                }
            }
        }

        /// <summary>
        /// Runs a filled tile's action. For each feature, the current product must list it in
        /// EntitledFeatures; if not, the picker opens with showNotEntitled set to true and nothing
        /// runs. Otherwise item.Action, stored as a number, is cast to that feature's event enum
        /// and matched, and values not listed do nothing.
        /// </summary>
        private void PerformQuickAction(QuickActionButtonVM action)
        {
            DashboardItem item = action.Item;
            Product p = InteractivityVM.Instance.Products.CurrentProduct;

            if (item.FeatureType == FeatureType.AntiVirusFeature)
            {
                if (!p.EntitledFeatures.Contains(FeatureType.AntiVirusFeature))
                {
                    AddQuickAction(action, true);
                    return;
                }
                else
                {
                    // Scan tiles show the scan page and pass a callback that starts the scan when
                    // ShowExt invokes it. SmartScan starts "Full", QuickAll starts "QuickV2" and
                    // QuickRunning starts "Quick".
                    switch ((SecurityEvent)item.Action)
                    {
                        case SecurityEvent.Scan_SmartScan:
                            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage.ShowExt(null, () => (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage.StartScan("Full"));
                            break;
                        case SecurityEvent.Scan_QuickAll:
                            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage.ShowExt(null, () => (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage.StartScan("QuickV2"));
                            break;
                        case SecurityEvent.Scan_QuickRunning:
                            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage.ShowExt(null, () => (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmScanPage.StartScan("Quick"));
                            break;
                        case SecurityEvent.Scan_Custom:
                            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmCustomScans.Show(true);
                            break;
                        case SecurityEvent.History_View:
                            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmHistoryPage.ShowExt("history", null);
                            break;
                        case SecurityEvent.Quarantine_View:
                            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmQuarantinePage.Show(true);
                            break;
                    }
                }
            }

            if (item.FeatureType == FeatureType.TuneupFeature)
            {
                if (!p.EntitledFeatures.Contains(FeatureType.TuneupFeature))
                {
                    AddQuickAction(action, true);
                    return;
                }
                else
                {
                    // Here the scan is started first and its page shown afterwards, the reverse of
                    // the security tiles.
                    switch ((PerformanceEvent)item.Action)
                    {
                        case PerformanceEvent.ScanPerformance_Scan:
                            (ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM).vmScan.Scan();
                            (ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM).vmScan.Show(true);
                            break;
                        case PerformanceEvent.History_View:
                            (ViewNavigation.MainWindow.vmPerformancePage.NVM as PerformancePageVM).vmReports.ShowExt("History", null);
                            break;
                    }
                }
            }

            if (item.FeatureType == FeatureType.VulnerabilityFeature)
            {
                if (!p.EntitledFeatures.Contains(FeatureType.VulnerabilityFeature))
                {
                    AddQuickAction(action, true);
                    return;
                }
                else
                {
                    switch ((VulnerabilityEvent)item.Action)
                    {
                        case VulnerabilityEvent.Scan:
                            (ViewNavigation.MainWindow.vmVulnerabilityPage.NVM as VulnerabilityPageVM).vmScan.Scan();
                            (ViewNavigation.MainWindow.vmVulnerabilityPage.NVM as VulnerabilityPageVM).vmScan.Show(true);
                            break;
                        case VulnerabilityEvent.Report_View:
                            (ViewNavigation.MainWindow.vmVulnerabilityPage.NVM as VulnerabilityPageVM).vmReports.ShowExt("History", null);
                            break;
                    }
                }
            }

            if (item.FeatureType == FeatureType.BackupFeature)
            {
                if (!p.EntitledFeatures.Contains(FeatureType.BackupFeature))
                {
                    AddQuickAction(action, true);
                    return;
                }
                else
                {
                    switch ((BackupRestoreEvent)item.Action)
                    {
                        // Backup_Start shows the backup-now page first, then starts the backup.
                        case BackupRestoreEvent.Backup_Start:
                            (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmBackupNow.Show(true);
                            (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmBackupNow.StartBackup();
                            break;
                        case BackupRestoreEvent.Restore_Start:
                            BackupDataAccess bda = new BackupDataAccess();
                            // If a restore is already running, the restore-now page is started
                            // with an empty item list and BackupDataAccess's current destination
                            // folder, then shown. Otherwise the plain restore page is shown.
                            if (bda.IsRestoreRunning())
                            {
                                (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmRestoreNow.StartRestore(new System.Collections.Generic.List<Backup.RestoreItemModel>(), bda.GetRestoreDestinationFolder());
                                (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmRestoreNow.Show(true);
                            }
                            else
                            {
                                (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmRestore.Show(true);
                            }
                            break;
                        case BackupRestoreEvent.History_View:
                            (ViewNavigation.MainWindow.vmBackupPage.NVM as BackupPageVM).vmReports.ShowExt("History", null);
                            break;
                    }
                }
            }

            if (item.FeatureType == FeatureType.myKidsFeature)
            {
                if (!p.EntitledFeatures.Contains(FeatureType.myKidsFeature))
                {
                    AddQuickAction(action, true);
                    return;
                }
                else
                {
                    // Compared as integers because item.Action holds the number and the event
                    // belongs to another enum; only the reports action is handled.
                    if ((int)item.Action == (int)ParantelControlEvent.UserVisitedReports)
                        (ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM).vmOverview.ShowExt("Reports", null);
                }
            }
        }

        /// <summary>
        /// Only sets the flag. The tile stays in edit mode until Cancel, the picker's handlers or a
        /// dynamic-menu Show clear it.
        /// </summary>
        public void QuickAction_MarkForEdit(QuickActionButtonVM action)
        {
            action.IsEditing = true;
        }

        public void QuickAction_Edit(QuickActionButtonVM action)
        {
            AddQuickAction(action);
        }

        /// <summary>
        /// Clears and saves the slot, then reloads dashboard items and rebuilds the side menu, as
        /// the picker's Apply path does.
        /// </summary>
        public void QuickAction_Delete(QuickActionButtonVM action)
        {
            DeleteQuickAction(action);
            InteractivityVM.Instance.UpdateDashboardItems();
            ViewNavigation.MainWindow.BuildSideMenu(false);
        }

        public void QuickAction_Cancel(QuickActionButtonVM action)
        {
            action.IsEditing = false;
        }

        #region Add/Edit/Delete AddActions
        /// <summary>
        /// Writes the picked feature, action and name into the tile's dashboard item and saves all
        /// items. The stored MCSettingsPacket is read first, so its other settings are written back
        /// unchanged. Its DashboardItems becomes a copy of the shared list in the same order, so
        /// each tile keeps its slot. The matching item is changed in place, so the shared list
        /// already holds the new values before the save.
        /// </summary>
        private void AddQuickAction(QuickActionButtonVM currentAction, QuickActionAction action)
        {
            FeaturesDataAccess fda = new FeaturesDataAccess();
            MCSettingsPacket packet = fda.GetPolicies<MCSettingsPacket>(ExManagementConsoleServices.GetProductFeature(), ObjectModule.Protocol.ControlCenter.SubTypMCSettings);
            var list = new List<DashboardItem>();

            foreach (DashboardItem item in InteractivityVM.Instance.DashboardItems)
            {
                if (item == currentAction.Item)
                {
                    item.FeatureType = action.Feature;
                    item.Action = action.Action;
                    item.Name = action.Name;
                }
                list.Add(item);
            }

            packet.DashboardItems = list;
            fda.SetPolicies(ExManagementConsoleServices.GetProductFeature(), packet);
        }

        /// <summary>
        /// Same read, copy and save as the add path. The matching item is instead reset to
        /// UnknownFeature, action -1 and no name, which HomePageButton_Click treats as an empty
        /// slot.
        /// </summary>
        private void DeleteQuickAction(QuickActionButtonVM currentAction)
        {
            FeaturesDataAccess fda = new FeaturesDataAccess();
            MCSettingsPacket packet = fda.GetPolicies<MCSettingsPacket>(ExManagementConsoleServices.GetProductFeature(), ObjectModule.Protocol.ControlCenter.SubTypMCSettings);
            var list = new List<DashboardItem>();

            foreach (DashboardItem item in InteractivityVM.Instance.DashboardItems)
            {
                if (item == currentAction.Item)
                {
                    item.FeatureType = FeatureType.UnknownFeature;
                    item.Action = -1;
                    item.Name = null;
                }
                list.Add(item);
            }

            packet.DashboardItems = list;
            fda.SetPolicies(ExManagementConsoleServices.GetProductFeature(), packet);
        }
        #endregion
    }

    /// <summary>
    /// Always-enabled command that hands its parameter to HomePageVM.Navigate. Its
    /// CanExecuteChanged drops handlers, so it never signals a change.
    /// </summary>
    public class HomePageNavigateCommand : ICommand
    {
        private readonly HomePageVM _vm;

        #region Implementation of ICommand

        public HomePageNavigateCommand(HomePageVM vm)
        {
            _vm = vm;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            _vm.Navigate(parameter);
        }

        #endregion
    }
}
