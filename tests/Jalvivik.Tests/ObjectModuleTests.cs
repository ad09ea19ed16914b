/*
 * Tests for four pieces of the object module: packets that keep their fields through a JSON round
 * trip, the resource manager merging JSON resource files, a notification held both in the cache
 * and in the live list being reported once, and the default security policy being written and then
 * imported. The notification and policy tests use process-wide singletons and files, so they call
 * Directories.Init first. The notification test removes its cached entry in a finally block so
 * that the entry does not stay in the shared cache after the test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule.SMB.Policies;
using Xunit;
using static Jalvivik.ObjectModule.CloudEvents.Events;

namespace Jalvivik.Tests
{
    // The packets the console and the service exchange as JSON, and the resources the programs load.
    public class ObjectModuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so TestEnv.Init runs before each test
        /// method.
        /// </summary>
        public ObjectModuleTests()
        {
            TestEnv.Init();
        }

        [Fact]
        public void BackupPolicy_KeepsItsValuesThroughThePolicyJson()
        {
            var policy = new BackupPolicy();
            // One selected folder and one unselected file, so both values of Selected are checked
            // after the round trip.
            policy.Folders.Add(new BackupPolicy.FolderItem { Path = @"C:\Docs", Selected = true });
            policy.Files.Add(new BackupPolicy.FileItem { Path = @"C:\a.txt", Selected = false });

            // The console sends BackupPolicyPacket.ToJson; the service's answer list is read with GetBackupProperties.
            string json = BackupPolicyPacket.ToJson(policy);
            // The list given to GetBackupProperties starts with an unrelated GenericPacket of
            // subtype "other" and puts the policy JSON second, so the values asserted below have
            // to be found past a packet of another kind.
            BackupPolicy back = BackupPolicyPacket.GetBackupProperties(new List<string> { new GenericPacket("x", "other", "c").ToJson(), json });

            Assert.Equal(@"C:\Docs", back.Folders.Single().Path);
            Assert.True(back.Folders.Single().Selected);
            Assert.Equal(@"C:\a.txt", back.Files.Single().Path);
            Assert.False(back.Files.Single().Selected);
        }

        [Fact]
        public void OperationPacket_KeepsItsValuesThroughTheJson()
        {
            var request = new OperationPacket(OperationPacket.OperationID.SendEvent)
            {
                Keycode = "KEY-1",
                EventsData = new List<OperationPacket.EventData>
                {
                    new OperationPacket.EventData { EventComponentID = EventComponentID.ManagementConsole, EventFeatureID = EventFeatureID.Devices, EventID = "ev7" }
                }
            };

            // Building a packet from ToJson output parses it back; channelid is never set here, so
            // the check compares with whatever the request was constructed with.
            var received = new OperationPacket(request.ToJson());
            Assert.Equal(OperationPacket.OperationID.SendEvent, received.operarionID);
            Assert.Equal(request.channelid, received.channelid);
            Assert.Equal("KEY-1", received.Keycode);
            OperationPacket.EventData ev = received.EventsData.Single();
            Assert.Equal(EventComponentID.ManagementConsole, ev.EventComponentID);
            Assert.Equal(EventFeatureID.Devices, ev.EventFeatureID);
            Assert.Equal("ev7", ev.EventID);

            // A second round trip, with the reply fields set on the received packet, checks that
            // ResultSucceeded follows from Result being Succeeded.
            received.Result = Protocol.Result.Succeeded;
            received.DisplayMessage = "done";
            var reply = new OperationPacket(received.ToJson());
            Assert.True(reply.ResultSucceeded);
            Assert.Equal("done", reply.DisplayMessage);
        }

        [Fact]
        public void ResourceMgr_LoadsResourceFiles_LaterFileWinsAndKeysFoldCase()
        {
            string first = Path.Combine(TestEnv.Root, "res_first.json");
            string second = Path.Combine(TestEnv.Root, "res_second.json");
            // Both files define OMT_Dup. The lookups below use lowercase and uppercase forms of
            // OMT_Scan_Title, so they pass only if keys match regardless of case.
            File.WriteAllText(first, "{ \"OMT_Scan_Title\": \"Scanned {0} of {1}\", \"OMT_Dup\": \"first\" }");
            File.WriteAllText(second, "{ \"OMT_Dup\": \"second\" }");

            Assert.True(ResourceMgr.Instance.AddResource(first));
            Assert.True(ResourceMgr.Instance.AddResource(second));
            // A path that does not exist makes AddResource return false.
            Assert.False(ResourceMgr.Instance.AddResource(Path.Combine(TestEnv.Root, "missing.json")));

            Assert.Equal("Scanned {0} of {1}", ResourceMgr.Instance.GetValue("omt_scan_title"));
            // The list items replace {0} and {1} in order: "Scanned {0} of {1}" with "5" and "9"
            // gives "Scanned 5 of 9".
            Assert.Equal("Scanned 5 of 9", ResourceMgr.Instance.GetTokendStringValue("OMT_SCAN_TITLE", new List<string> { "5", "9" }));
            // The second file was added last, so its "second" replaces the first file's "first".
            Assert.Equal("second", ResourceMgr.Instance.GetValue("OMT_Dup"));
            // OMT_None is in neither file, so GetStringValue returns the default passed in.
            Assert.Equal("fallback", ResourceMgr.Instance.GetStringValue("OMT_None", "fallback"));
        }

        // A reboot is pending after a disinfection: the antivirus keeps its warning in the notification
        // center's cache (Update) and lists it among its live warnings, and the console shows it once.
        [Fact]
        public void RebootWarning_CachedAndLive_IsShownOnce()
        {
            Directories.Init();
            // Two notifications from identical calls. The first goes into the cache through
            // Update, and the second is passed as the live list.
            var cached = NotificationBuilder.FeatureWarning.GetRebootRequiredWarningNotification(ProductType.SuiteProduct, FeatureType.AntiVirusFeature, "Reboot", 1);
            var live = NotificationBuilder.FeatureWarning.GetRebootRequiredWarningNotification(ProductType.SuiteProduct, FeatureType.AntiVirusFeature, "Reboot", 1);
            try
            {
                Assert.True(NotificationCenter.Instance.Update(cached));
                var shown = NotificationCenter.Instance.GetWarnningsSnapshot(ProductType.SuiteProduct, new List<ReportLineNotificationCenter> { live });
                // Assert.Single fails if the snapshot returns both the cached and the live entry;
                // the one returned must carry the live notification's ID.
                Assert.Equal(live.ID, Assert.Single(shown.reportLinesNotifications).ID);
            }
            finally
            {
                NotificationCenter.Instance.DeleteNotificationFromCache(ProductType.SuiteProduct, cached.ID);
            }
        }

        // The built-in security policy, written where no policy came from the cloud, is read back by the
        // scanner's and the application control's imports.
        [Fact]
        public void SecurityPolicy_DefaultPolicy_IsWrittenAndImports()
        {
            Directories.Init();
            // The policy file is deleted so that GenerateDefault must write it and the imports
            // read that new file, not one left from an earlier run.
            File.Delete(SecurityPolicy._filePath);
            Assert.True(SecurityPolicy.GenerateDefault());
            string policy = File.ReadAllText(SecurityPolicy._filePath);
            Assert.True(SecurityPolicy.ImportAMSettings(policy, out var am, out _, out _));
            // Each import fills a dictionary keyed by setting name, and the value is compared with
            // the enum member cast to int.
            Assert.Equal((int)AVScannerPolicyPacket.SliderVal.Recommended, am["SliderMode"]);
            Assert.True(SecurityPolicy.ImportATCSettings(policy, out var atc, out _));
            Assert.Equal((int)AVScannerPolicyPacket.AVCThresholdLevel.Recommended, atc["AVCThreshold"]);
        }
    }
}
