using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IPC.Client.Lib;
using IPC.Client.Lib.Models;
using IPC.Core.Enums;
using IPC.Core.Models;
using Jalvivik.Common;
using Jalvivik.ControlCenter.Net;
using Jalvivik.Features;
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

        // The console's VPN page polls the VPN overview; it answers with the VPN's status (the
        // feature enabled, as a suite with the VPN has it).
        [Fact]
        public void VPNOverview_AnswersTheVPNStatus()
        {
            var vpn = _service.GetFeature(typeof(VPNFeature));
            bool disabled = vpn._disabled;
            vpn._disabled = false;
            try
            {
                var overview = _service.GetOverviewData(FeatureType.VPNFeature);

                Assert.Equal(VPNManager.VpnStatus.ToString(), overview[GlobalVar.OverviewPagesAttributes.VPN.vpnStatus]);
            }
            finally
            {
                vpn._disabled = disabled;
            }
        }

        // The VPN app installed where the VPN feature looks for it (Program Files; under Mono the
        // environment names it) is the one VPNManager starts: it comes up hidden and answers its pipe.
        [Fact]
        public void VPNApp_InstalledWhereTheFeatureLooksIsStartedByTheManager()
        {
            string folder = Path.Combine(TestEnv.Root, "ProgramFiles", "PureVPN");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VpnAppStub.exe"), Path.Combine(folder, GlobalVar.PureVPNAppName), true);
            File.WriteAllText(Path.Combine(folder, "IPC.Client.Lib.dll"), "");
            File.WriteAllText(Path.Combine(folder, "IPC.Core.dll"), "");
            Environment.SetEnvironmentVariable("ProgramFiles", Path.GetDirectoryName(folder));
            Environment.SetEnvironmentVariable("VPNAPP_LOCATIONS", "de:Germany:Berlin");
            // A pipe of this test's own, apart from other runs on the machine.
            string sdkPipe = ClientPipe.PipeName;
            ClientPipe.PipeName = "VPNAppPipe." + System.Diagnostics.Process.GetCurrentProcess().Id;
            Environment.SetEnvironmentVariable("VPNAPP_PIPE", ClientPipe.PipeName);
            var pipe = new ClientPipe();
            try
            {
                Assert.True(CommonHelper.IsBrandPureVPNInstalled() && CommonHelper.IsBrandPureVPNIPCLibrariesAvailable());
                Assert.True(VPNManager.LaunchVPNApp("noUI"));

                var answers = new BlockingCollection<string>();
                pipe.MessageReceived += (s, e) => answers.Add(e.Message);
                for (int i = 0; i < 3 && !pipe.IsConnected; i++)
                {
                    pipe.ConnectAsync(false).Wait();
                }
                Assert.True(pipe.IsConnected, "the VPN app did not open its pipe");
                Assert.True(pipe.SendEncryptedMessage(IPCCommands.GetCurrentStatus, "status", null));
                string answer;
                Assert.True(answers.TryTake(out answer, 5000));
                var status = answer.DeserializeObject<IpcStatusLogger>().Data.DeserializeObject<AppStatus>();
                Assert.Equal(IPC.Client.Lib.Enums.AppState.Minimized, status.AppState);
            }
            finally
            {
                pipe.SendEncryptedMessage(IPCCommands.ShutDownApplication, "end", null);
                pipe.ClosePipe();
                Environment.SetEnvironmentVariable("ProgramFiles", null);
                Environment.SetEnvironmentVariable("VPNAPP_LOCATIONS", null);
                Environment.SetEnvironmentVariable("VPNAPP_PIPE", null);
                ClientPipe.PipeName = sdkPipe;
                Directory.Delete(folder, true);
            }
        }
    }
}
