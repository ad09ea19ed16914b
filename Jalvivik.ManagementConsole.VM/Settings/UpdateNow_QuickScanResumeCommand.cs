namespace Jalvivik.ManagementConsole.VM.Settings
{
    /// <summary>
    /// Resumes the paused quick scan that follows a signature update.
    /// </summary>
    public class UpdateNow_QuickScanResumeCommand : BaseCommand
    {
        private readonly UpdateNowVM vm;

        public UpdateNow_QuickScanResumeCommand(UpdateNowVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            // The command parameter is ignored; only the view model given at construction is used.
            vm.QuickScanResume();
        }
    }
}
