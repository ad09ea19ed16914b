/*
 * Tests the gateway managers against a local HTTP stub process that one xUnit class fixture starts
 * for the whole test class. The fixture finds a free loopback port and publishes the base URL
 * through the JALVIVIK_CloudBaseUrl environment variable. It then launches CloudStub.exe under
 * mono, waits for its readiness line and switches on the connectivity flags. Each test drives a
 * manager (devices, events, private policies, parental reports, commands, entitlement) and then
 * queries the stub's "_stub/..." endpoints to see what actually arrived. The environment variable
 * is process-wide state, so the events test redirects it and puts it back in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.DAL;
using Jalvivik.Features;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Packets.Devices;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SMB.Policies;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.Web;
using Newtonsoft.Json.Linq;
using Xunit;
using static Jalvivik.ObjectModule.CloudEvents.Events;

namespace Jalvivik.Tests
{
    /// <summary>
    /// Runs the cloud stand-in (CloudStub.exe) on a free 127.0.0.1 port for the gateway tests and
    /// points the gateway's base address at it.
    /// </summary>
    public class CloudStubFixture : IDisposable
    {
        /// <summary>
        /// The child stub process, with standard output redirected so the constructor can wait for
        /// its readiness line; Dispose stops and releases it.
        /// </summary>
        private readonly Process _stub;
        public readonly string BaseUrl;

        public CloudStubFixture()
        {
            TestEnv.Init();
            // Binding to port 0 makes the OS choose an unused loopback port; the listener is
            // stopped at once so the stub can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = string.Format("http://127.0.0.1:{0}/", port);
            // Set before the stub starts and before any manager runs; tests read BaseUrl later to
            // restore this value after pointing it elsewhere.
            Environment.SetEnvironmentVariable("JALVIVIK_CloudBaseUrl", BaseUrl);

            _stub = Process.Start(new ProcessStartInfo("mono", "CloudStub.exe " + port)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            // Skips output lines until the readiness line appears; ReadLine returns null when the
            // stub's output closes, for example if it exited, and the assertion below then fails
            // the fixture.
            while ((line = _stub.StandardOutput.ReadLine()) != null && !line.StartsWith("CloudStub listening"))
            {
            }
            Assert.NotNull(line);

            // Turns on the device, entitlement and config-request switches that the tests below
            // exercise.
            Directories.Init(false);
            LocalConfig.Connectivity.DevicesOn = true;
            LocalConfig.Connectivity.EntitlementOn = true;
            LocalConfig.Connectivity.RequestConfigUpdateOn = true;
        }

        /// <summary>
        /// A GET uses DownloadString and ignores body, while any other verb uploads body with that
        /// method; a new WebClient is created and disposed on each call.
        /// </summary>
        public string Call(string method, string path, string body = null)
        {
            using (WebClient client = new WebClient())
            {
                return method == "GET" ? client.DownloadString(BaseUrl + path) : client.UploadString(BaseUrl + path, method, body);
            }
        }

        /// <summary>
        /// Reads what the stub recorded for one kind of traffic: Received("events") fetches BaseUrl
        /// + "_stub/events" and returns its "Results" member, and the cast throws if that member is
        /// not a JSON array.
        /// </summary>
        public JArray Received(string what)
        {
            return (JArray)JObject.Parse(Call("GET", "_stub/" + what))["Results"];
        }

        /// <summary>
        /// The shutdown request may fail if the stub is already gone, so its error is swallowed;
        /// after a 5-second wait for exit the process is killed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Call("GET", "_stub/shutdown");
            }
            catch (Exception) { }
            if (!_stub.WaitForExit(5000))
            {
                _stub.Kill();
            }
            _stub.Dispose();
        }
    }

    public class GatewayTests : IClassFixture<CloudStubFixture>
    {
        private readonly CloudStubFixture _cloud;

        /// <summary>
        /// xUnit builds a new instance for each test but hands every instance the same fixture, so
        /// the stub and its recorded traffic are shared across these tests.
        /// </summary>
        public GatewayTests(CloudStubFixture cloud)
        {
            TestEnv.Init();
            _cloud = cloud;
        }

        [Fact]
        public void Devices_RecordIsSentAndReadBack()
        {
            // The local device record is loaded, given an extra detail, posted with the product ID
            // as both identifiers and fetched back; the name check shows the stored record is this
            // machine's own.
            Assert.True(DevicesMgr.Load());
            Device local = NewtonsoftHelper.DeserializeObject<Device>(DevicesMgr.GetLocalDevice(false));
            local.AddDetail("OSName", "TestOS");

            Assert.True(DevicesMgr.Post(GlobalVar.ProductID, GlobalVar.ProductID, local.ToJson()).IsSuccess);

            Web web = DevicesMgr.Get(GlobalVar.ProductID, GlobalVar.ProductID);
            Device back = DevicesMgr.ParseSingleDevice(web.Response);
            Assert.NotNull(back);
            Assert.Equal(GlobalVar.ProductID, back.DeviceID);
            Assert.Equal(Environment.MachineName, back.Name);
            Assert.Equal("TestOS", back.GetDetail("OSName"));
        }

        // The cloud names a PC "PCSecure": the list of PCs holds the other machines it knows, with their type.
        [Fact]
        public void Devices_ListOfPCsHoldsTheCloudsOtherDevices()
        {
            // A GUID suffix keeps the device ID unique, so the Single below matches exactly this
            // record even though the shared stub keeps earlier posts.
            string other = "OtherPC-" + Guid.NewGuid().ToString("N");
            _cloud.Call("POST", "devices", new JObject { { "DeviceId", other }, { "Name", "Kitchen laptop" } }.ToString());

            Devices list = DevicesMgr.Parse(DevicesMgr.List(GlobalVar.ProductID, DeviceType.PCSecure, true, 50, 1), false);
            // Single throws if the list holds none or several entries with this ID.
            Assert.Equal(DeviceType.PCSecure, list.DevicesList.Single(d => d.DeviceID == other).DeviceType);
        }

        // Another PC of the tune-up suite reports statistics for its vulnerability scan but none for its
        // tune-up: the devices page shows the vulnerability scan's own report, which says protected.
        [Fact]
        public void Devices_OverviewOfAFeatureWithStatistics_IsItsOwnReport()
        {
            // LastSyncDate is written in round-trip "o" format with the current UTC time.
            var device = new Device { DeviceID = "OtherPC", Name = "Kitchen laptop", LastSyncDate = DateTime.UtcNow.ToString("o") };
            device.SuiteTypes = SuiteTypeTag.TuneupSA.ToString();
            device.Statistics = new Dictionary<FeatureType, FeatureStatistics>
            {
                { FeatureType.VulnerabilitySAFeature, new FeatureStatistics { Type = FeatureType.VulnerabilitySAFeature, Status = new FeatureStatus(true, FeatureType.VulnerabilitySAFeature) } }
            }.SerializesObject();

            // The device packet holds one device, so Single takes its entry and Value is its
            // per-feature overview.
            var overview = OverviewStatGate.GetDeviceOverviewStats(new DevicePacket(device), 90, out _).Single().Value;
            Assert.True(overview[FeatureType.VulnerabilitySAFeature].deviceReport.Protected);
        }

        [Fact]
        public void Events_QueuedAreDeliveredOnceAndRequeuedWhenTheUploadFails()
        {
            EventsMgr2.OnStart();
            // Other test classes in this process push into the same static queue: send what they left
            // first, then count at the stub only the events with this test's own activity id.
            EventsMgr2.SubmitProductEvents();
            string id = "gw-test-" + Guid.NewGuid().ToString("N");
            // Filters the stub's recorded events down to this test's activity id; the
            // null-conditional skips recorded entries that have no "event" member.
            Func<JToken[]> mine = () => _cloud.Received("events").Where(e => (string)e["event"]?["activityId"] == id).ToArray();
            // Two identical pushes: the assertions below expect them to arrive as one delivered
            // record whose count is 2.
            EventsMgr2.PushProductEvent(ProductType.SuiteProduct, EventComponentID.ControlCenter, EventFeatureID.Devices, id);
            EventsMgr2.PushProductEvent(ProductType.SuiteProduct, EventComponentID.ControlCenter, EventFeatureID.Devices, id);

            // Cloud unreachable: nothing is lost, the batch goes back to the queue.
            Environment.SetEnvironmentVariable("JALVIVIK_CloudBaseUrl", "http://127.0.0.1:1/");
            try
            {
                Assert.False(EventsMgr2.SubmitProductEvents());
            }
            finally
            {
                // Restored in finally so a failed assertion cannot leave later tests pointed at
                // the unreachable address.
                Environment.SetEnvironmentVariable("JALVIVIK_CloudBaseUrl", _cloud.BaseUrl);
            }
            Assert.Empty(mine());

            // With the stub reachable again, the requeued batch is delivered on this submit.
            Assert.True(EventsMgr2.SubmitProductEvents());
            Assert.Equal(2, (int)Assert.Single(mine())["event"]["count"]);

            // Delivered events left the queue: a second submit sends nothing again.
            Assert.True(EventsMgr2.SubmitProductEvents());
            Assert.Single(mine());
        }

        [Fact]
        public void PolicySync_StoresWhatTheServerHoldsAndSkipsWhenUpToDate()
        {
            // The server-side policy carries id "pp-42", version "7" and a telemetry submit
            // interval of 123, which the assertions below check after the sync.
            string policy = new JObject
            {
                { "id", "pp-42" },
                { "type", "PrivatePolicy" },
                { "attributes", new JObject
                    {
                        { "version", "7" },
                        { "telemetry", new JObject { { "enabled", true }, { "submitIntervalMin", 123 } } },
                        { "malwareEvents", new JObject { { "enabled", true }, { "resubmitIntervalMin", 60 } } },
                        { "webFilteringEvents", new JObject { { "enabled", false }, { "submitIntervalMin", 60 }, { "reportDurationDays", 14 }, { "maxItems", 180 }, { "chunkSize", 20 } } },
                        { "webFilteringScanner", new JObject { { "eventsAggregationIntervalSec", 30 } } },
                        { "policies", new JObject { { "enabled", true }, { "requestIntervalMin", 420 } } }
                    }
                }
            }.ToString();
            // Stores the policy at the stub under this product's ID and the PrivatePolicy type,
            // where the sync will fetch it.
            _cloud.Call("PUT", "_stub/policies/" + GlobalVar.ProductID + "/PrivatePolicy", policy);

            // What the service's Controller does with a private policy update.
            RequestConfigClientMgr.onConfigUpdate onUpdate = (type, content) =>
            {
                // Save runs only when Import accepts the content, so content that cannot be
                // imported is never written.
                if (type == "PrivatePolicy" && PrivatePolicy.Import(content) != null)
                {
                    PrivatePolicy.Save(content);
                }
            };
            // The update event is static, so the handler is removed in finally to keep it from
            // firing during other tests.
            RequestConfigClientMgr._onConfigUpdate += onUpdate;
            try
            {
                string msg;
                Assert.True(RequestConfigClientMgr.SyncPrivatePolicies(out msg), msg);
                string version, id;
                Assert.True(PrivatePolicy.GetVersionID(out version, out id));
                Assert.Equal("pp-42", id);
                Assert.Equal("7", version);
                Assert.Equal(123, PrivatePolicy.Load().TelemetrySubmitIntervalMin);

                // The stored version now matches the server's, so a second sync reports false.
                Assert.False(RequestConfigClientMgr.SyncPrivatePolicies(out msg));
            }
            finally
            {
                RequestConfigClientMgr._onConfigUpdate -= onUpdate;
            }
        }

        // Parental control's summary report, handed the scheduler's callback as FeaturesService does for
        // an entitled feature: built from the history rows with the shipped templates, one mail per kid.
        [Fact]
        public void ParentalControlReport_FromHistoryRows_ReachesTheMailEndpoint()
        {
            var feature = new MyKidsFeature();
            Assert.True(feature.OnStart());
            List<string> policies = feature.GetPolicies(new List<string> { Protocol.MyKids.SubTypeUsers, Protocol.MyKids.SubTypeUserRules });
            var users = new myKidsUserCollectionPolicyPacket(policies[0]);
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N"), site = Guid.NewGuid().ToString("N") + ".example";
            // The new user ID is offset by the current kid count: with three kids already present
            // it is 903.
            int id = 900 + users.GetKidsListCollection().Count;
            users.UpdateKid(new MyKidsUserInfo { UserID = id, Name = "Reported kid", IsWindowsUser = true, WindowsUsername = sid });
            // The updated user list is written back together with the unchanged rules packet.
            feature.SetPolicies(new List<string> { users.ToJson(), new myKidsRulesCollectionPolicyPacket(policies[1]).ToJson() });
            feature.SetProtectionStatus(Protection.On);

            // A row as the web filter writes it: the kid visited the site 4 times.
            int now = CommonHelper.DateTimeToTimeT(DateTime.Now);
            CommonDAL.ExecuteNonQueryWithParams(Path.Combine(Directories.GetMyKidsPluginFolder(), @"Databases\MyKids.db"),
                "INSERT INTO HttpFltHistory (From_time, To_time, UserID, SID, Domain, Occurrences_Count, CategoryGroups, Action, Reason) VALUES (@time, @time, @id, @sid, @domain, 4, 'Education', 2, 8)",
                new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("@time", now.ToString()), new KeyValuePair<string, string>("@id", id.ToString()), new KeyValuePair<string, string>("@sid", sid), new KeyValuePair<string, string>("@domain", site) });

            // Simulates the scheduler firing the parental-control task; the mail is sent
            // asynchronously, so the loop below polls the stub for it.
            feature.OnSchedulerNotify(new RunTaskArgs(Protocol.Schedular.MyKidsScheduledID, CBType.SendTaskScheduler, null));

            JToken mail = null;
            // Checks up to 40 times with a 250 ms sleep after each miss, about 10 seconds in all,
            // matching the mail by the unique site name.
            for (int i = 0; i < 40 && mail == null; i++, Thread.Sleep(250))
            {
                mail = _cloud.Received("mails").FirstOrDefault(m => ((string)m["mail"]["body"]).Contains(site));
            }
            Assert.NotNull(mail);
            string body = (string)mail["mail"]["body"];
            Assert.Contains("Reported kid", body);
            // No "$$" sequence may remain in the body, so every template placeholder of that form
            // was filled in.
            Assert.DoesNotContain("$$", body);
        }

        // An unknown command from the cloud is passed over: the interval update after it in the same response is applied.
        [Fact]
        public void Commands_AfterAnUnknownOneStillRun()
        {
            // Both commands are queued at the stub before any request is made: the interval update
            // goes to its own endpoint and the unknown command to the general one.
            _cloud.Call("POST", "_stub/commands/" + GlobalVar.ProductID + "/interval", "{\"CurrentInterval\": 77}");
            _cloud.Call("POST", "_stub/commands/" + GlobalVar.ProductID, "{\"Command\": \"NoSuchCommand\"}");
            // The brand flag is saved here and restored in finally so the override does not leak
            // into later tests.
            bool wsaMode = LocalConfig.wsaMode;
            LocalConfig.wsaMode = false; // the brand whose commands are on, read when CommandsMgr is first used
            LocalConfig.Connectivity.CommandsOn = true;
            try
            {
                // Requests the interval update, then fetches commands; the stored interval must
                // end up as 77 even though the unknown command also arrives.
                CommandsMgr.RequestIntervalUpdate();
                CommandsMgr.GetCommands(ProductType.SuiteProduct);
            }
            finally
            {
                LocalConfig.wsaMode = wsaMode;
            }
            Assert.Equal(77, Jalvivik.ObjectModule.Common.Commands.Commands.Load().currentInterval);
        }

        [Fact]
        public void Entitlement_IsRefused()
        {
            string err;
            // The stub refuses entitlement requests, so both Sync and Deactivate return false; the
            // stub records each refused request's path, and one must start with /deactivate/
            // followed by the product ID.
            Assert.False(EntitlementMgr.Sync(true, out err));
            Assert.False(EntitlementMgr.Deactivate(ProductType.SuiteProduct));
            Assert.Contains(_cloud.Received("refused"), r => ((string)r["path"]).StartsWith("/deactivate/" + GlobalVar.ProductID));
        }
    }
}
