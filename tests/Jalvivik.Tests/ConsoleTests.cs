using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jalvivik.ManagementConsole.VM;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Xunit;

namespace Jalvivik.Tests
{
    // The console's start without a window or the pipe: ExecuteCommand resolves the application
    // state from the service's properties packet, and the state builds the side menu.
    public class ConsoleTests
    {
        public ConsoleTests()
        {
            TestEnv.Init();
        }

        private static PropertiesPacket Packet(bool withProduct)
        {
            var products = new Products { CurrentProductType = ProductType.SuiteProduct };
            if (withProduct)
            {
                products.EntitledProducts.Add(new Product { ProductType = ProductType.SuiteProduct, EntitledFeatures = { FeatureType.SelfDefense, FeatureType.BackupService } });
            }
            return new PropertiesPacket
            {
                Products = products,
                LeftMenuBarDisplayFeatures = new List<FeatureType> { FeatureType.SelfDefense, FeatureType.BackupService },
                HomePageDisplayFeatures = new List<FeatureType>(),
                UnSecuredFeatures = new UnSecuredFeatures(),
            };
        }

        private static void Resolve(PropertiesPacket packet)
        {
            typeof(InteractivityVM).GetMethod("ResolveApplicationState", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(InteractivityVM.Instance, new object[] { packet });
        }

        [Fact]
        public void ResolveApplicationState_BuildsSideMenuFromPacket_AndMissingProductWithoutOne()
        {
            Resolve(Packet(true));
            Assert.Equal(ApplicationState.OK, InteractivityVM.Instance.ApplicationState);
            var main = ViewNavigation.MainWindowVM;
            Assert.Equal(new BaseVM[] { main.vmHomePage, main.vmSecurityPage, main.vmBackupPage }, main.TopMenu.Views.ToArray());
            Assert.Equal(new BaseVM[] { main.vmSubscriptionPage, main.vmSettingsPage, main.vmHelpPage }, main.BottomMenu.Views.ToArray());

            Resolve(Packet(false));
            Assert.Equal(ApplicationState.MissingProduct, InteractivityVM.Instance.ApplicationState);
        }
    }
}
