/*
 * Empty base for model classes; it adds nothing to NotifyPropertyChangedImp beyond a public
 * parameterless constructor.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using static Jalvivik.ObjectModule.Protocol.ControlCenter;
using Jalvivik.ObjectModule.UIPolicy;

namespace Jalvivik.ManagementConsole.VM
{
    public class BaseModel : NotifyPropertyChangedImp
    {
        public BaseModel()
        {
        }
    }
}
