using Jalvivik.ManagementConsole.VM.Backup;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Navigation entry of the page; its view model is created on demand, or taken from the main
    /// window view model when dynamic views are off.
    /// </summary>
    public class BackupPageView : BaseView
    {
        /// <summary>
        /// Read only while ViewNavigation.ENABLED is false.
        /// </summary>
        protected override BaseVM NavigationVM => ViewNavigation.MainWindowVM.vmBackupPage;

        public BackupPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            // After a Hide the model is dropped, so the next Show builds a new BackupPageVM.
            CreateFunc = parentVM => new BackupPageVM(parentVM);
        }
    }
}
