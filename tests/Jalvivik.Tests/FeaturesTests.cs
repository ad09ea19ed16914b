using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ControlCenter.Net;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.ScamDetector;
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

        // Parental control on a new install: the feature's start makes its config folders and the web
        // category defaults, so a profile the console adds from those defaults is saved and read back.
        [Fact]
        public void ParentalControl_ProfileAddedOnANewInstallIsReadBack()
        {
            Func<string, string> get = sub => _service.GetPolicies(FeatureType.myKidsFeature, new List<string> { sub }).First(p => GenericPacket.IsSubType(p, sub));
            var users = new myKidsUserCollectionPolicyPacket(get(Protocol.MyKids.SubTypeUsers));
            var rules = new myKidsRulesCollectionPolicyPacket(get(Protocol.MyKids.SubTypeUserRules));
            var kid = new MyKidsUserInfo { UserID = -1, Name = "Kid", Category = eMyKidsUserCategory.eMyKidsUserCategory_Kid, IsWindowsUser = true, WindowsUsername = "S-1-5-21-" + Guid.NewGuid().ToString("N") };
            Assert.True(new MyKidsManager(users, rules, new myKidsCategoriesMapPacket(get(Protocol.MyKids.SubTypeCategoriesMap))).CreateUser(kid, -1));
            MyKidsRule rule = rules.GetRulesCollection()[kid.UserID];
            rule.SiteFilters.CustomSitesBlocked["games.example"] = 0;
            rule.TimeLimits.WeeklyAllowedTime = 600;
            rules.UpdateRule(rule);

            // Without the web filter service running the settings change is not sent, but the data is saved.
            _service.SetPolicies(FeatureType.myKidsFeature, new List<string> { users.ToJson(), rules.ToJson() });

            Assert.Contains(new myKidsUserCollectionPolicyPacket(get(Protocol.MyKids.SubTypeUsers)).GetKidsListCollection(), u => u.WindowsUsername == kid.WindowsUsername);
            MyKidsRule back = new myKidsRulesCollectionPolicyPacket(get(Protocol.MyKids.SubTypeUserRules)).GetRulesCollection()[kid.UserID];
            Assert.Contains("games.example", back.SiteFilters.CustomSitesBlocked.Keys);
            Assert.Equal(600, back.TimeLimits.WeeklyAllowedTime);
            Assert.Contains(back.SiteFilters.CategoriesGroups, g => g.enabled);
        }

        // The console names the scam feature FT_ScamDetector (check) and ETSScam (history): both reach
        // ScamFeature, which refuses the check without a licence and answers the history.
        [Fact]
        public void ScamConsoleCalls_ReachTheScamFeature()
        {
            string channel = Guid.NewGuid().ToString();
            var request = new ScamScanRequestPacket(channel, Protocol.RequestedByManagementConsole);
            request.ScamItems = new List<ScamItem> { new ScamItem { path = Path.Combine(TestEnv.Root, "scam.txt"), deleteAfterScan = false } };

            ReportLineEx answer = _service.ScanNowSync(FeatureType.FT_ScamDetector, channel, request.ToJson());

            Assert.False(answer.ResultOk);
            Assert.False(NewtonsoftHelper.DeserializeObject<ScamScanResult>(answer.Text).Success);
            var filter = new ScamReportFilter { scanResultFilter = new ScanResultFilter { Safe = true, PotentialScam = true, Scam = true, Unknown = true } };
            Assert.Contains("scamQuickReport", Assert.Single(_service.GetFullReport(FeatureType.ETSScam, NewtonsoftHelper.SerializesObject(filter))));
        }

        // ID theft (hosted by the web filter service) and application control (part of the AV engine)
        // answer the console; neither is installed here, so each asks to be.
        [Fact]
        public void IdTheftAndApplicationControl_Answer()
        {
            Assert.NotNull(_service.GetProtectionStatus(FeatureType.IDTheftFeature));
            Assert.Contains(_service.IsSecured(FeatureType.IDTheftFeature).RemediationList, r => r.Key == RemediationCommand.Install);
            Assert.Contains(_service.IsSecured(FeatureType.ApplicationControlFeature).RemediationList, r => r.Key == RemediationCommand.SecureNowAndReinstall);
        }
    }
}
