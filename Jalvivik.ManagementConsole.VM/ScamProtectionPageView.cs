/*
 * Navigation view for the scam protection section: it points navigation at the main window's page
 * VM and builds a ScamProtectionPageVM from a parent VM on demand.
 */
using Jalvivik.ManagementConsole.VM.ScamProtection;
using System.Resources;

namespace Jalvivik.ManagementConsole.VM
{
    public class ScamProtectionPageView : BaseView
    {
        protected override BaseVM NavigationVM => ViewNavigation.MainWindowVM.vmScanProtectionPage;

        public ScamProtectionPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            CreateFunc = (BaseVM parentVM) => new ScamProtection.ScamProtectionPageVM(parentVM);
        }
    }
}
