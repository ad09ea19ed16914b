using Jalvivik.ManagementConsole.VM.FamilyProtection;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Navigation entry of the page; its view model is created on demand, or taken from the main
    /// window view model when dynamic views are off.
    /// </summary>
    public class FamilyProtectionPageView : BaseView
    {
        /// <summary>
        /// The main window view model holds this instance, and the old navigation shows it instead
        /// of calling CreateFunc.
        /// </summary>
        protected override BaseVM NavigationVM => ViewNavigation.MainWindowVM.vmFamilyProtectionPage;

        public FamilyProtectionPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            // Each call builds a new page view model under the parent view model it is given.
            CreateFunc = parentVM => new FamilyProtectionPageVM(parentVM);
        }
    }
}
