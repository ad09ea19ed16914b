/*
 * Hosts the backup section. The constructor creates the seven child view models with this page as
 * their parent. It groups Backup Now, Restore Now and Restore under ViewSelector, and groups
 * overview, settings, reports and schedule under TopMenu, which also receives ViewSelector. The
 * overview is set as the landing page. Selecting the page while ViewSelector has no chosen view
 * shows the overview instead of setting the base selection. PrepareToShow hides the top menu
 * unless more than one of its views is visible.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using System;
using System.Linq;

namespace Jalvivik.ManagementConsole.VM.Backup
{
    public class BackupPageVM : BaseVM
    {
        #region properties
        public BackupOverviewVM vmOverview { get; set; }
        public BackupSettingsVM vmSettings { get; set; }
        public BackupReportsVM vmReports { get; set; }
        public BackupRestoreVM vmRestore { get; set; }
        public BackupScheduleVM vmSchedule { get; set; }
        public BackupNowVM vmBackupNow { get; set; }
        public BackupRestoreNowVM vmRestoreNow { get; set; }
        private ViewSelectorVM _viewSelector;
        public ViewSelectorVM ViewSelector
        {
            get { return _viewSelector; }
            set
            {
                if (value != _viewSelector)
                {
                    _viewSelector = value;
                    NotifyPropertyChanged("ViewSelector");
                }
            }
        }

        private ViewSelectorVM _TopMenu;
        public ViewSelectorVM TopMenu
        {
            get { return _TopMenu; }
            set
            {
                if (value != _TopMenu)
                {
                    _TopMenu = value;
                    NotifyPropertyChanged("TopMenu");
                }
            }
        }

        private bool _TopMenu_Visible;
        public bool TopMenu_Visible
        {
            get
            {
                return _TopMenu_Visible;
            }
            set
            {
                if (value != _TopMenu_Visible)
                {
                    _TopMenu_Visible = value;
                    NotifyPropertyChanged("TopMenu_Visible");
                }
            }
        }

        public override bool IsSelected
        {
            get { return base.IsSelected; }
            set
            {
                // In the select-with-no-view case, base.IsSelected is not set here. Deselecting,
                // or selecting while a view is already chosen, goes to the base setter.
                if (value && this.ViewSelector.SelectedView == null)
                {
                    this.vmOverview.Show(true, null);
                }
                else
                {
                    base.IsSelected = value;
                }
            }
        }
        #endregion

        #region constructor and methods
        public BackupPageVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            vmOverview = new BackupOverviewVM(this);
            vmSettings = new BackupSettingsVM(this);
            vmReports = new BackupReportsVM(this);
            vmRestore = new BackupRestoreVM(this);
            vmSchedule = new BackupScheduleVM(this);
            vmBackupNow = new BackupNowVM(this);
            vmRestoreNow = new BackupRestoreNowVM(this);

            // ViewSelector has to exist before TopMenu is built, because TopMenu takes it as its
            // second argument; in the reverse order null would be passed.
            this.ViewSelector = new ViewSelectorVM(this, null, new BaseVM[] { this.vmBackupNow, this.vmRestoreNow, this.vmRestore });
            this.TopMenu = new ViewSelectorVM(this,
                          this.ViewSelector,
                          new BaseVM[] { 
                                          this.vmOverview, this.vmSettings, this.vmReports, vmSchedule});
            this.LandingPage = vmOverview;
        }
        public override void PrepareToShow()
        {
            // For example, if only the overview is visible the count is 1 and the menu is hidden;
            // with two or more visible views it is shown.
            TopMenu_Visible = TopMenu.Views.Count(v => v.IsVisible) > 1;
        }
        #endregion
    }
}
