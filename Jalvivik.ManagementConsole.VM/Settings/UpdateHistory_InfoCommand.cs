namespace Jalvivik.ManagementConsole.VM.Settings
{
    /// <summary>
    /// Opens the link of an update history line (the parameter).
    /// </summary>
    public class UpdateHistory_InfoCommand : BaseCommand
    {
        private readonly UpdateHistoryVM vm;

        public UpdateHistory_InfoCommand(UpdateHistoryVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            // A parameter that is not a string is passed on as null after the as cast.
            vm.UpdateHistoryInfo(parameter as string);
        }
    }
}
