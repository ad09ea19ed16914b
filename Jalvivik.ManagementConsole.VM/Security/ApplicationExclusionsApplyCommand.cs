/*
 * Apply button command for application exclusions: BaseCommand calls ExecuteWithAuthorization,
 * which hands off to the view model's ApplyExecute.
 */
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ApplicationExclusionsApplyCommand : BaseCommand
    {
        private readonly ApplicationExclusionsVM vm;

        public ApplicationExclusionsApplyCommand(ApplicationExclusionsVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.ApplyExecute();
        }
    }
}
