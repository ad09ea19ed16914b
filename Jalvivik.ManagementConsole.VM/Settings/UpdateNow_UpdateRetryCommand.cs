/*
 * Wraps the update-now view model given at construction in a command whose execution calls its
 * UpdateRetryCommand, with the parameter unused.
 */
namespace Jalvivik.ManagementConsole.VM.Settings
{
    /// <summary>
    /// Runs the last update again.
    /// </summary>
    public class UpdateNow_UpdateRetryCommand : BaseCommand
    {
        private readonly UpdateNowVM vm;

        public UpdateNow_UpdateRetryCommand(UpdateNowVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.UpdateRetryCommand();
        }
    }
}
