namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Navigation entry of the page; its view model is created on demand, or taken from the main
    /// window view model when dynamic views are off.
    /// </summary>
    public class IdentityProtectionPageView : BaseView
    {
        /// <summary>
        /// The page exists only with dynamic views: the main window view model of the old
        /// navigation holds no such page.
        /// </summary>
        protected override BaseVM NavigationVM => null;

        /// <summary>
        /// NavigationVM is null, so this page has no instance in the main window view model.
        /// </summary>
        public IdentityProtectionPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            // With no navigation instance, this function is the only source of the page view
            // model.
            CreateFunc = parentVM => new IdentityProtectionPageVM(parentVM);
        }
    }
}
