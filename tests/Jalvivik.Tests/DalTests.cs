/*
 * Checks that the antivirus and product data layers store packets and answer their queries. Each
 * test writes packets through the DAL's own methods and reads them back through the report,
 * attribute and history methods. The constructor deletes both database files first, so no test
 * sees rows left by another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.DAL;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.AVPackets.Reports;
using Jalvivik.ObjectModule.Reports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalvivik.Tests
{
    /// <summary>The DAL's jobs through its own API, each on fresh AmReports.db / JalvivikEvents.db files.</summary>
    public class DalTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test and each one
        /// starts without either database file.
        /// </summary>
        public DalTests()
        {
            TestEnv.Init();
            // File.Delete does not throw when the file is missing, so the first run, with no
            // database yet, passes too.
            DeleteDb(CommonDAL.AntiVirusDataBaseFilePath);
            DeleteDb(CommonDAL.ProductDataBaseFilePath);
        }

        /// <summary>The DAL writes its paths with '\\'; the file stands under the local separator.</summary>
        internal static void DeleteDb(string dbPath)
        {
            // For example, a path written with backslashes becomes a slash-separated path on a
            // system whose separator is '/'.
            File.Delete(dbPath.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>A real-time detection packet as the scanner sends it.</summary>
        internal static GenericPacket Detection(string scanId, string detectionId)
        {
            // The channel id passed here is the scan id, which GetScanReport and the
            // pending-reboot queries look up later.
            var p = new GenericPacket(Protocol.AVScanner.RTType, Protocol.AVScanner.SubTypeMalwareDetectPacket, scanId);
            p.AddValue("DetectionID", detectionId);
            p.AddValue("ItemPath", "/tmp/eicar.com");
            // CreationTime is stored as seconds since the Unix epoch, so the quick report's day
            // window (7 days below) includes this packet.
            p.AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            p.AddIntValue("MalwaresDetected", 1);
            p.AddIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeOnAccess);
            return p;
        }

        [Fact]
        public void Detection_ShowsInScanReportQuickReportAndRoi()
        {
            // StorePacket returns false when the row is not written, so each test asserts on it
            // before querying.
            Assert.True(AntiVirusDAL.StorePacket(Detection("scan-1", "det-1")));

            List<string> report = AntiVirusDAL.GetScanReport("scan-1");
            // The report holds two strings for one detection; the second carries the detection as
            // the first entry of its "lines" array.
            Assert.Equal(2, report.Count);
            Assert.Equal("det-1", (string)JObject.Parse(report[1]).SelectToken("lines[0].DetectionID"));

            var entries = JsonConvert.DeserializeObject<List<ReportEntry>>(AntiVirusDAL.GetQuickReport(new ReportFilterData { DurationDays = 7 }).Single());
            // Only the entry whose ScanModes include on-access is checked, and it must count
            // exactly the one detection stored above.
            Assert.Equal(1, entries.Single(e => e.ScanModes.Contains(AVUtils.ScanMode.scanModeOnAccess)).Count);
            Assert.Equal(1, AntiVirusDAL.GetRoi(7));
        }

        [Fact]
        public void UserAction_UpdatesRow_AndReportedFlagEndsDelivery()
        {
            Assert.True(AntiVirusDAL.StorePacket(Detection("scan-2", "det-2")));
            // The user action is recorded on the row found by detection id; the test then reads it
            // back both as the DBAttribute flag and as the packet's own fields.
            Assert.True(AntiVirusDAL.UpdatePacketsWithUserAction(new List<string> { "det-2" },
                new ActionHistoryItem { ActionTaken = RequestedAction.Quarantine, Text = "q", Time = DateTime.UtcNow }, true));

            var packet = AntiVirusDAL.GetDetectionPacketAndAttribute("det-2", out DBAttribute attribute);
            Assert.True(attribute.HasFlag(DBAttribute.UserAppliedActions));
            Assert.True(packet.Quarantined);
            Assert.Single(packet.UserActionsHistory);

            // After the action the detection is still undelivered; setting the MalwareReported
            // attribute alone removes it from the list.
            Assert.Single(AntiVirusDAL.GetUndeliveredMalwareEvents());
            AntiVirusDAL.UpdateAttribute(new List<KeyValuePair<string, DBAttribute>> { new KeyValuePair<string, DBAttribute>("det-2", DBAttribute.MalwareReported) }, false);
            Assert.Empty(AntiVirusDAL.GetUndeliveredMalwareEvents());
        }

        // A remediation scan that cleans an item which needed a reboot ends the pending reboot.
        [Fact]
        public void RemediationScanResult_ClearsThePendingReboot()
        {
            var detection = Detection("scan-3", "det-3");
            detection.RebootRequired = true;
            Assert.True(AntiVirusDAL.StorePacket(detection));
            // The conclude packet on the same channel ends scan-3, after which the reboot-required
            // detection appears in the pending list.
            Assert.True(AntiVirusDAL.StorePacket(new GenericPacket(Protocol.AVScanner.RTType, Protocol.AVScanner.SubTypeConcludeScanPacket, "scan-3")));
            Assert.Contains("det-3", AntiVirusDAL.GetPendingRebootDetections());

            // Same detection id on a new scan, so the remediation result refers to the earlier row
            // through SourceScanID.
            var remediated = Detection("scan-4", "det-3");
            remediated.AddBooleanValue("RemediateScan", true);
            remediated.AddBooleanValue("ScanInvokedByRemediationScanAPI", true);
            remediated.AddValue("SourceScanID", "scan-3");
            Assert.True(AntiVirusDAL.StorePacket(remediated));
            Assert.DoesNotContain("det-3", AntiVirusDAL.GetPendingRebootDetections());
        }

        [Fact]
        public void ProductEvent_ShowsInUpdateHistory_OnlyUnderItsSubtype()
        {
            var update = new UpdaterPacket();
            update.SetHeader(Protocol.Updater.Type, Protocol.Updater.SubTypeAVSigUpdate, "upd-1");
            update.AddBooleanValue(Protocol.Val, true);
            // Updater packets go to the product database, not the antivirus one, which is why the
            // path is passed explicitly.
            Assert.True(ProductDAL.StorePacket(update, CommonDAL.ProductDataBaseFilePath));

            List<string> history = ProductDAL.GetAVUpdateHistoryEvents("");
            // The history strings are whole packets, so the channel id written in SetHeader is
            // parsed back out.
            Assert.Equal("upd-1", new GenericPacket(history.Single()).channelid);
            // The AV signature update subtype must not leak into the product update history.
            Assert.Empty(ProductDAL.GetProductUpdateHistoryEvents(""));
        }
    }
}
