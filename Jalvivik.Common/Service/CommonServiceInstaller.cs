/*
 * Builds the installer pair for one service: the process runs as LocalSystem, and the service gets
 * the given start mode, description and dependencies. The display name is GlobalVar.BRAND_NAME
 * plus the service name with every GlobalVar.SrvPrioirtyMark occurrence removed. ServiceName keeps
 * the unchanged name, so the marker stays in the registered key.
 */
using Jalvivik.Common;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Jalvivik.Common.Service
{
    [RunInstaller(true)]
    public class CommonServiceInstaller : Installer
    {
        public CommonServiceInstaller(string svcName, string svcDescription, string[] svcDependecies, ServiceStartMode startType)
        {
            var spInstaller = new ServiceProcessInstaller();
            var sInstaller = new ServiceInstaller();

            spInstaller.Account = ServiceAccount.LocalSystem;
            spInstaller.Username = null;
            spInstaller.Password = null;

            sInstaller.DisplayName = GlobalVar.BRAND_NAME + " " + svcName.Replace(GlobalVar.SrvPrioirtyMark, "");
            sInstaller.Description = svcDescription;
            sInstaller.StartType = startType;
            sInstaller.ServiceName = svcName;
            sInstaller.ServicesDependedOn = svcDependecies;

            Installers.Add(spInstaller);
            Installers.Add(sInstaller);
        }
    }
}
