/*
 * Wraps the update-now view model given at construction in a command whose execution calls its
 * UpdateHistoryCommand and ignores the parameter.
 */
namespace Jalvivik.ManagementConsole.VM.Settings
{
    /// <summary>
    /// Opens the update history.
    /// </summary>
    public class UpdateNow_UpdateHistoryCommand : BaseCommand
    {
        private readonly UpdateNowVM vm;

        public UpdateNow_UpdateHistoryCommand(UpdateNowVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.UpdateHistoryCommand();
        }
    }
}
