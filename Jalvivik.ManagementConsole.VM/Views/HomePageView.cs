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

        private List<object> _menu;
        /// <summary>
        /// The home page menu: the feature pages followed by the quick-action buttons. The home
        /// page view model reads it from here while this view is attached.
        /// </summary>
        public List<object> Menu
        {
            get { return _menu; }
            set
            {
                // The reference check means assigning the same list again raises no notification,
                // and neither does editing the list in place.
                if (value != _menu)
                {
                    _menu = value;
                    NotifyPropertyChanged("Menu");
                }
            }
        }

        public void BuildHomePageMenu(List<object> views)
        {
            // The list is stored as given and is not copied.
            Menu = views;
        }
    }
}
