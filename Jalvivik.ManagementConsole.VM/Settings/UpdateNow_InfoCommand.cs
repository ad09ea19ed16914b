namespace Jalvivik.ManagementConsole.VM.Settings
{
    /// <summary>
    /// Opens the link of the update message (the parameter).
    /// </summary>
    public class UpdateNow_InfoCommand : BaseCommand
    {
        private readonly UpdateNowVM vm;

        public UpdateNow_InfoCommand(UpdateNowVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            // A non-string parameter becomes null through the as cast instead of throwing.
            vm.UpdateInfo(parameter as string);
        }
    }
}
