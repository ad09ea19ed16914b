namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    /// <summary>
    /// Saves the profile's site filters, after the authorization check.
    /// </summary>
    public class WebSecuritySiteFiltersApplyCommand : BaseCommand
    {
        private readonly WebSecuritySiteFiltersVM vm;

        /// <summary>
        /// The command keeps this view model for its whole life, so it must not be null when the
        /// command runs.
        /// </summary>
        public WebSecuritySiteFiltersApplyCommand(WebSecuritySiteFiltersVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Only the save happens here; the profile and rules come from what PrepareToShow loaded.
        /// </summary>
        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.Apply();
        }
    }
}
