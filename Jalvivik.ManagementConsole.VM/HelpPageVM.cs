/*
 * View model for the help page. It adds nothing of its own to BaseVM and only passes its parent
 * and ViewMode.View to the base constructor.
 */
using Jalvivik.ManagementConsole.VM.Home;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Dashboards;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ManagementConsole.Net;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.ManagementConsole.VM.Performance;
using Jalvivik.ManagementConsole.VM.Vulnerability;
using Jalvivik.ManagementConsole.VM.Backup;
using Jalvivik.ObjectModule.Packets.Policies;

namespace Jalvivik.ManagementConsole.VM
{
    public class HelpPageVM : BaseVM
    {
        public HelpPageVM(BaseVM parent) : base(parent, ViewMode.View) { }
    }
}
