using Jalvivik.ManagementConsole.VM.Settings;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Navigation entry of the page; its view model is created on demand, or taken from the main
    /// window view model when dynamic views are off.
    /// </summary>
    public class SettingsPageView : BaseView
    {
        protected override BaseVM NavigationVM => ViewNavigation.MainWindowVM.vmSettingsPage;

        public SettingsPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            // BuildTabs below casts the page view model back to SettingsPageVM. If the cast fails
            // or no view model exists yet, the call does nothing.
            CreateFunc = parentVM => new SettingsPageVM(parentVM);
        }

        /// <summary>
        /// Builds the settings tabs on the page's view model.
        /// </summary>
        public void BuildTabs()
        {
            (NVM as SettingsPageVM)?.BuildTabs();
        }
    }
}
