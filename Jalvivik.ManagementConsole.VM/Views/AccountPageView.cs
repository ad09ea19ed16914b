namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Navigation entry of the page; its view model is created on demand, or taken from the main
    /// window view model when dynamic views are off.
    /// </summary>
    public class AccountPageView : BaseView
    {
        /// <summary>
        /// Read only while ViewNavigation.ENABLED is false.
        /// </summary>
        protected override BaseVM NavigationVM => ViewNavigation.MainWindowVM.vmAccountPage;

        public AccountPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            // After a Hide the model is dropped, so the next Show builds a new AccountPageVM.
            CreateFunc = parentVM => new AccountPageVM(parentVM);
        }
    }
}
