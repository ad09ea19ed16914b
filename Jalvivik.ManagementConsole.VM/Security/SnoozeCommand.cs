/*
 * Snooze button command: BaseCommand runs ExecuteWithAuthorization, which calls
 * SnoozeVM.SnoozeNow.
 */
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class SnoozeCommand : BaseCommand
    {
        private readonly SnoozeVM vm;

        public SnoozeCommand(SnoozeVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.SnoozeNow();
        }
    }
}
