/*
 * Binds a command to the update history view model passed in, so that executing it asks that view
 * model to refresh.
 */
namespace Jalvivik.ManagementConsole.VM.Settings
{
    /// <summary>
    /// Reads the update history again.
    /// </summary>
    public class UpdateHistory_RefreshHistoryCommand : BaseCommand
    {
        private readonly UpdateHistoryVM vm;

        public UpdateHistory_RefreshHistoryCommand(UpdateHistoryVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// The parameter is ignored.
        /// </summary>
        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.RefresgHistoryCommandRelay();
        }
    }
}
