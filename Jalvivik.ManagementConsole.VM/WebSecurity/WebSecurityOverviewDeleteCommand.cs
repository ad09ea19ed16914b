using Jalvivik.ObjectModule.MyKids;

namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    /// <summary>
    /// Deletes the profile given as the parameter (its row or its user ID), after the
    /// authorization check.
    /// </summary>
    public class WebSecurityOverviewDeleteCommand : BaseCommand
    {
        private readonly WebSecurityOverviewVM vm;

        public WebSecurityOverviewDeleteCommand(WebSecurityOverviewVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            var profile = parameter as MyKidsDashboardReport;
            // Any other parameter must be the text of an integer ID. int.Parse throws otherwise,
            // and a null parameter throws at ToString.
            vm.DeleteProfile(profile != null ? profile.UserID : int.Parse(parameter.ToString()));
        }
    }
}
