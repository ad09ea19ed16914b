namespace Jalvivik.ManagementConsole.VM.Settings
{
    /// <summary>
    /// Shows the report of the quick scan that follows a signature update.
    /// </summary>
    public class UpdateNow_QuickScanViewReportCommand : BaseCommand
    {
        private readonly UpdateNowVM vm;

        public UpdateNow_QuickScanViewReportCommand(UpdateNowVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            // The parameter plays no part; the report call goes to the shared view model.
            vm.ViewReport();
        }
    }
}
