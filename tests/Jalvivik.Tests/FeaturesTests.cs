using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ControlCenter.Net;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.TaskSchedular;
using Xunit;
using Protocol = Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.Tests
{
    // Feature jobs driven through the service's FeaturesService, as the console's WCF calls reach it.
    public class FeaturesTests : IClassFixture<FeaturesTests.Started>
    {
        // One service for the class, started as the service program starts it and stopped at the end.
        public class Started : IDisposable
        {
            public readonly FeaturesService Service;

            public Started()
            {
                TestEnv.Init();
                Environment.SetEnvironmentVariable("FIREWALL_STATE_FILE", Path.Combine(TestEnv.Root, "firewall-profiles.txt"));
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

        // The scan request reaches the engine only past the licence check; the licence stand-in refuses,
        // so the console is answered "not entitled" and the engine queue stays empty.
        [Fact]
        public void AntiVirusScanNow_WithoutLicenceAnswersNotEntitledAndSendsNothingToTheEngine()
        {
            var engine = new BlockingCollection<string>();
            var console = new BlockingCollection<string>();
            using (OpenQueue(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, engine))
            using (OpenQueue(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, console))
            {
                var channel = Guid.NewGuid().ToString();
                var scan = new AVScanRequestPacket(channel);
                scan.SetQuickScanV2Mode();

                _service.ScanNow(FeatureType.AntiVirusFeature, channel, scan.ToJson());

                string answer;
                Assert.True(console.TryTake(out answer, 5000));
                var response = GenericPacket.GetPacketEx(answer);
                Assert.Equal(channel, response.channelid);
                Assert.True(response.NotEntitled);
                Assert.Equal(0, engine.Count);
            }
        }

        // A feature's answer is the text of its resource key, from the English resources the service loads at its start.
        [Fact]
        public void ExecuteActions_NothingToDelete_AnswersInEnglish()
        {
            Assert.True(ResourceMgr.Instance.Init());

            var answer = _service.ExecuteActions(FeatureType.AntiVirusFeature, new List<RequestActionItem>
            {
                new RequestActionItem("1", "no-scan", "no-detection", "Delete it", RequestedAction.Delete)
            });

            string text = Assert.Single(answer).ReportLine.Text;
            Assert.False(string.IsNullOrEmpty(text));
            Assert.Equal(ResourceMgr.Instance.GetValue("JID_NoMoreItemsToDelete"), text);
        }
    }
}
