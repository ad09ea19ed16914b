namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Navigation entry of the page; its view model is created on demand, or taken from the main
    /// window view model when dynamic views are off.
    /// </summary>
    public class HelpPageView : BaseView
    {
        protected override BaseVM NavigationVM => ViewNavigation.MainWindowVM.vmHelpPage;

        public HelpPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            // Each call yields a new HelpPageVM whose parent is the view model the function
            // receives.
            CreateFunc = parentVM => new HelpPageVM(parentVM);
        }
    }
}
