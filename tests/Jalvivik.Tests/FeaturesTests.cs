using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ControlCenter.Net;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.TaskSchedular;
using Xunit;
using Protocol = Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.Tests
{
    // Feature jobs driven through the service's FeaturesService, as the console's WCF calls reach it.
    public class FeaturesTests : IClassFixture<FeaturesTests.Started>
    {
        // One service for the class, started as the service program starts it (the entitlement, here the
        // product's default trial, is loaded before the features) and stopped at the end.
        public class Started : IDisposable
        {
            public readonly FeaturesService Service;

            public Started()
            {
                TestEnv.Init();
                Environment.SetEnvironmentVariable("FIREWALL_STATE_FILE", Path.Combine(TestEnv.Root, "firewall-profiles.txt"));
                Directories.Init(false);
                EntitlementMgr.Load(true);
                Service = new FeaturesService();
                Service.OnStart();
            }

            public void Dispose()
            {
                Service.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        readonly FeaturesService _service;

        public FeaturesTests(Started started)
        {
            _service = started.Service;
        }

        // Opens a queue as its reader (the engine for ODListener, the service's IpcManager for ControlCenterHigh).
        static SMIPC OpenQueue(string name, uint size, BlockingCollection<string> received)
        {
            var queue = new SMIPC();
            Assert.True(queue.Create2(SMIPC.Endpoint.Server, name, size, (channel, data) => received.Add(data)));
            return queue;
        }

        static List<string> Subtypes(BlockingCollection<string> received)
        {
            var subtypes = new List<string>();
            string packet;
            while (received.TryTake(out packet, 1000))
                subtypes.Add(GenericPacket.GetPacketEx(packet).subtype);
            return subtypes;
        }

        [Fact]
        public void FirewallProfiles_ReportTheirOwnStateAndFollowASwitch()
        {
            Assert.Equal(Protection.On, _service.GetProtectionStatus(FeatureType.PublicWindowsFirewallFeature));

            Assert.True(_service.SetProtectionStatus(FeatureType.PrivateWindowsFirewallFeature, Protection.Off));
            Assert.Equal(Protection.Off, _service.GetProtectionStatus(FeatureType.PrivateWindowsFirewallFeature));
            Assert.Equal(Protection.On, _service.GetProtectionStatus(FeatureType.PublicWindowsFirewallFeature));
            Assert.Contains(_service.IsSecured(FeatureType.PrivateWindowsFirewallFeature).RemediationList, r => r.Key == RemediationCommand.WindowsFirewallProtectionWarning);

            // "Fix now" (SecureProductNow runs SecureNow on each unsecured feature) turns the profile back on.
            Assert.True(_service.GetFeature(_service.FeatureToType(FeatureType.PrivateWindowsFirewallFeature)).SecureNow());
            Assert.Equal(Protection.On, _service.GetProtectionStatus(FeatureType.PrivateWindowsFirewallFeature));
            Assert.DoesNotContain(_service.IsSecured(FeatureType.PrivateWindowsFirewallFeature).RemediationList, r => r.Key == RemediationCommand.WindowsFirewallProtectionWarning);
        }

        [Fact]
        public void AntiVirusPolicy_SetIsReadBackAndTheEngineIsTold()
        {
            var engine = new BlockingCollection<string>();
            using (OpenQueue(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, engine))
            {
                var request = new List<string> { Protocol.AVScanner.SubTypeROIScheduledTask };
                var task = new TaskSchedularSetting(_service.GetPolicies(FeatureType.AntiVirusFeature, request)[0]);
                var flipped = task.Enabled == Protection.On ? Protection.Off : Protection.On;
                task.Enabled = flipped;

                Assert.True(_service.SetPolicies(FeatureType.AntiVirusFeature, new List<string> { task.ToJson() }));

                Assert.Equal(flipped, new TaskSchedularSetting(_service.GetPolicies(FeatureType.AntiVirusFeature, request)[0]).Enabled);
                Assert.Contains(Protocol.Generic.OnSettingsChangeRequest, Subtypes(engine));
            }
        }

        // The product's own trial, as the service loads it at start: AV, tune-up and VPN are entitled for its
        // days (trial and grace), and nothing is activated, so backup still asks for activation.
        [Fact]
        public void DefaultTrial_EntitlesItsFeaturesForItsDaysWithoutActivation()
        {
            string reason;
            Assert.True(_service.IsEntitled(FeatureType.AntiVirusFeature, null, out reason));
            foreach (var comp in new[] { EntitlementComp.AM, EntitlementComp.PT, EntitlementComp.VPN })
            {
                Assert.True(EntitlementMgr.IsEntitled(ProductType.SuiteProduct, comp, "test", false, out reason));
                Assert.True(EntitlementMgr.GetDaysToExpiration(ProductType.SuiteProduct, comp, out int days, out bool alerted));
                Assert.Equal(EntitlementDef.TrialPriodDaysDefaultVal + EntitlementDef.GraceExpirationDays, days);
            }
            Assert.False(EntitlementMgr.IsActivated(ProductType.SuiteProduct, EntitlementComp.CO));
        }

        // The console's schedule page names its policy ManualScanScheduler: it is the AV feature's full-scan
        // task. When the scheduler hands the task back, the scan passes the licence check on the trial and is
        // answered from there (the engine's services are not running here), not "not entitled".
        [Fact]
        public void ScanSchedule_SetFromTheConsole_FiresAScanPastTheTrialLicence()
        {
            var request = new List<string> { Protocol.AVScanner.SubTypeFullScanScheduledTask };
            var task = new TaskSchedularSetting(_service.GetPolicies(FeatureType.ManualScanScheduler, request)[0]);
            task.Type = TaskScheduleType.Daily;
            task.Enabled = Protection.On;
            _service.SetPolicies(FeatureType.ManualScanScheduler, new List<string> { task.ToJson() });
            var stored = new TaskSchedularSetting(_service.GetPolicies(FeatureType.AntiVirusFeature, request)[0]);
            Assert.Equal(TaskScheduleType.Daily, stored.Type);

            var engine = new BlockingCollection<string>();
            var console = new BlockingCollection<string>();
            using (OpenQueue(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, engine))
            using (OpenQueue(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, console))
            {
                _service.GetFeature(_service.FeatureToType(FeatureType.ManualScanScheduler))
                    .OnSchedulerNotify(new RunTaskArgs(stored.TaskID, CBType.SendTaskScheduler, stored));

                string answer;
                Assert.True(console.TryTake(out answer, 5000));
                Assert.False(GenericPacket.GetPacketEx(answer).NotEntitled);
                Assert.Equal(0, engine.Count);
            }
        }

        // /deactivate /Firewall and /Prevention reach the suite's deactivation, which is refused (the licence
        // server refuses it; here no cloud runs).
        [Fact]
        public void Deactivate_FirewallAndPrevention_ReachTheSuiteDeactivation()
        {
            Assert.False(_service.UnInstall(FeatureType.DeactivateFireWall));
            Assert.False(_service.UnInstall(FeatureType.DeactivatePrevention));
        }
    }
}
