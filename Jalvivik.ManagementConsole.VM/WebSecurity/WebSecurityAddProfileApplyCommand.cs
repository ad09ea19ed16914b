namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    /// <summary>
    /// Saves the new profile, after the authorization check.
    /// </summary>
    public class WebSecurityAddProfileApplyCommand : BaseCommand
    {
        private readonly WebSecurityAddProfileVM vm;

        public WebSecurityAddProfileApplyCommand(WebSecurityAddProfileVM _obj)
        {
            // The view model is set once here and has no null check. A null argument fails only
            // when the command runs.
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.Apply();
        }
    }
}
