namespace Jalvivik.ManagementConsole.VM.Security
{
    /// <summary>
    /// Saves the edited custom scan, after the authorization check.
    /// </summary>
    public class CustomScansAddEditSaveCommand : BaseCommand
    {
        private readonly CustomScansAddEditVM vm;

        public CustomScansAddEditSaveCommand(CustomScansAddEditVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// SaveScan does not validate. Save shows only on the last step, which is reached through
        /// Next.
        /// </summary>
        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.SaveScan();
        }
    }
}
