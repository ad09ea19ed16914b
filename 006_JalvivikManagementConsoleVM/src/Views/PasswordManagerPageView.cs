namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Navigation entry of the page; its view model is created on demand, or taken from the main
    /// window view model when dynamic views are off.
    /// </summary>
    public class PasswordManagerPageView : BaseView
    {
        protected override BaseVM NavigationVM => ViewNavigation.MainWindowVM.vmPasswordManagerPage;

        public PasswordManagerPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            CreateFunc = parentVM => new PasswordManagerPageVM(parentVM);
        }
    }
}
