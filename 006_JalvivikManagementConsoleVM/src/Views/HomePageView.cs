using System.Collections.Generic;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Navigation entry of the page; its view model is created on demand, or taken from the main
    /// window view model when dynamic views are off.
    /// </summary>
    public class HomePageView : BaseView
    {
        protected override BaseVM NavigationVM => ViewNavigation.MainWindowVM.vmHomePage;

        public HomePageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            CreateFunc = parentVM => new HomePageVM(parentVM);
        }

        /// <summary>
        /// Hands the home page its menu: the feature pages followed by the quick-action buttons.
        /// </summary>
        public void BuildHomePageMenu(List<object> views)
        {
            (NVM as HomePageVM)?.BuildHomePageMenu(views);
        }
    }
}
