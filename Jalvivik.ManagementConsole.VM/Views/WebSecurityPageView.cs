using Jalvivik.ManagementConsole.VM.WebSecurity;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Navigation entry of the page; its view model is created on demand, or taken from the main
    /// window view model when dynamic views are off.
    /// </summary>
    public class WebSecurityPageView : BaseView
    {
        /// <summary>
        /// The old navigation shows this instance, held by the main window view model.
        /// </summary>
        protected override BaseVM NavigationVM => ViewNavigation.MainWindowVM.vmWebSecurityPage;

        public WebSecurityPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            // Dynamic views create a separate WebSecurityPageVM per call, under the given parent
            // view model.
            CreateFunc = parentVM => new WebSecurityPageVM(parentVM);
        }
    }
}
