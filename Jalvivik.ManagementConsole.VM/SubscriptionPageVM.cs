/*
 * A view-mode page model with no state or behaviour of its own.
 */
namespace Jalvivik.ManagementConsole.VM
{
    public class SubscriptionPageVM : BaseVM
    {
        public SubscriptionPageVM(BaseVM parent) : base(parent, ViewMode.View) { }
    }
}
