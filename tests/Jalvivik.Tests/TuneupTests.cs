using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ControlCenter.Net;
using Jalvivik.ControlCenterSrv;
using Jalvivik.Features;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Tuneup;
using Jalvivik.ObjectModule.Reports;
using Jalvivik.ObjectModule.Reports.Tuneup;
using Jalvivik.ObjectModule.Tuneup;
using Newtonsoft.Json.Linq;
using Xunit;
using Protocol = Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.Tests
{
    // Tune-up and vulnerability scans with the request the console builds, run behind the licence check
    // (the feature's own _scanNow: ScanNow first asks for an activated licence, which the default trial is
    // not). The engine (libtuneupstub.so) reports the result for the scan's channel on the control center's
    // queue; TuneupConsumer takes it into the feature's history, which the console reads through FeaturesService.
    public class TuneupTests : IClassFixture<TuneupTests.Started>
    {
        // One service for the class, its data folders made first as the service program's start makes them.
        public class Started : IDisposable
        {
            public readonly FeaturesService Service;

            public Started()
            {
                TestEnv.Init();
                Directories.Init();
                Service = new FeaturesService();
                Service.OnStart();
            }

            public void Dispose()
            {
                Service.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        readonly FeaturesService _service;
        readonly string _junk = Path.Combine(TestEnv.Root, "TuneupJunk" + Guid.NewGuid().ToString("N"));

        public TuneupTests(Started started)
        {
            _service = started.Service;
            Directory.CreateDirectory(Path.Combine(_junk, "sub"));
            Environment.SetEnvironmentVariable("TUNEUP_JUNK_DIR", _junk);
            // The session token the engine gave the feature before, kept as the feature keeps it.
            Assert.True(CryptoHelperOnce.EncryptW(Guid.NewGuid().ToString("N"), out string token));
            RegHelper.SetValue(GlobalVar.TuneupRootKey, GlobalVar.SessionToken, token);
        }

        // The completed scanner response the engine sent for the scan's channel, and the report it names;
        // the response is then handed to the service's TuneupConsumer as the queue hands it on.
        Tuple<TuneupScanResponsePacket, JObject> Run(FeatureType featureType, TuneupScanMode mode)
        {
            bool vulnerability = featureType == FeatureType.VulnerabilityFeature;
            var policies = _service.GetPolicies(featureType, new List<string> { vulnerability ? Protocol.Tuneup.SubTypeVulnerabilityPolicy : Protocol.Tuneup.SubTypeTuneupPolicy });
            var request = new TuneupScanRequestPacket(Protocol.Tuneup.ScanNowChannelID) { FeatureType = featureType };
            request.SetScanProperties(vulnerability ? TuneupPolicyPacket.GetVulnerabilityScanProperties(policies) : TuneupPolicyPacket.GetTuneupScanProperties(policies));
            request.ScanMode = mode;
            request.ScanType = TuneupScanType.OnDemandTuneupScan;

            var console = new BlockingCollection<string>();
            var controller = new Controller { _featureWcfService = _service };
            var consumer = new TuneupConsumer();
            consumer.Set(controller);
            using (var queue = new SMIPC())
            {
                Assert.True(controller._databaseQueue.OnStart());
                Assert.True(queue.Create2(SMIPC.Endpoint.Server, Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, (channel, data) => console.Add(data)));
                typeof(TuneupBase).GetMethod("_scanNow", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service.GetFeature(_service.FeatureToType(featureType)), new object[] { request.ToJson() });
                try
                {
                    while (console.TryTake(out string data, 10000))
                    {
                        var response = new TuneupScanResponsePacket();
                        response.GetPacket(data);
                        if (response.IsSubTypeOf(Protocol.Tuneup.SubTypeScannerResponse) && response.StatusCompleted)
                        {
                            Assert.Equal(Protocol.Tuneup.ScanNowChannelID, response.channelid);
                            var report = JObject.Parse(File.ReadAllText(response.GetValue("ScanReport")));
                            consumer.OnNewEvent(new EventItem(Protocol.Tuneup.Type, response.channelid, EventPriority.High, data));
                            return Tuple.Create(response, report);
                        }
                    }
                }
                finally
                {
                    controller._databaseQueue.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
                }
            }
            throw new Xunit.Sdk.XunitException("no completed scanner response for the scan's channel");
        }

        Reporter.HistoryItem History(FeatureType featureType, string scanId)
        {
            return _service.GetFullReport(featureType, "0").Select(x => NewtonsoftHelper.DeserializeObject<Reporter.HistoryItem>(x)).Single(x => x.ChannelID == scanId);
        }

        TuneupScanReport ScanReport(FeatureType featureType, string scanId)
        {
            return NewtonsoftHelper.DeserializeObject<TuneupScanReport>(_service.GetScanReport(featureType, scanId).Single());
        }

        [Fact]
        public void Scan_JunkFolder_ReportsFileCountAndSizeAndLandsInHistory()
        {
            File.WriteAllBytes(Path.Combine(_junk, "a.tmp"), new byte[100]);
            File.WriteAllBytes(Path.Combine(_junk, "sub", "b.log"), new byte[250]);

            var result = Run(FeatureType.TuneupFeature, TuneupScanMode.Scan);

            Assert.Equal(Protocol.Result.Succeeded, result.Item1.Result);
            Assert.Equal(FeatureType.TuneupFeature, result.Item1.GetFeatureType());
            Assert.Equal(2, (int)result.Item2.SelectToken("scan.junkFiles.summary.numberFound"));
            Assert.Equal(350, (int)result.Item2.SelectToken("scan.junkFiles.summary.bytesFound"));
            Assert.Equal(2, History(FeatureType.TuneupFeature, result.Item1.ScanID).DetectedCount);
            TuneupScanReport stored = ScanReport(FeatureType.TuneupFeature, result.Item1.ScanID);
            Assert.Equal(TuneupScanMode.Scan, stored.Mode);
            Assert.Equal(2, stored.Stats.statistics.performance.itemsDetected);
            Assert.Equal(2, stored.DetailedReport.reports.Single().Properties.Count);
            Assert.True(File.Exists(Path.Combine(_junk, "a.tmp")));
        }

        [Fact]
        public void Clean_JunkFolder_RemovesTheFilesAndReportsWhatItFreed()
        {
            File.WriteAllBytes(Path.Combine(_junk, "c.tmp"), new byte[300]);
            File.WriteAllBytes(Path.Combine(_junk, "sub", "d.log"), new byte[700]);

            var result = Run(FeatureType.TuneupFeature, TuneupScanMode.Clean);

            Assert.Empty(Directory.GetFiles(_junk, "*", SearchOption.AllDirectories));
            TuneupScanReport stored = ScanReport(FeatureType.TuneupFeature, result.Item1.ScanID);
            Assert.Equal(TuneupScanMode.Clean, stored.Mode);
            Assert.Equal(2, stored.Stats.statistics.performance.itemsFixed);
            Assert.Equal(2, History(FeatureType.TuneupFeature, result.Item1.ScanID).DetectedCount);
        }

        // The vulnerability page builds its request from the vulnerability policy the feature creates; the
        // engine then runs the installed-software check (no junk counted) and the console's vulnerability
        // page and history take the result as theirs.
        [Fact]
        public void VulnerabilityScan_RequestFromItsPolicy_IsReportedToTheVulnerabilityPageAndHistory()
        {
            File.WriteAllBytes(Path.Combine(_junk, "e.tmp"), new byte[10]);

            var result = Run(FeatureType.VulnerabilityFeature, TuneupScanMode.Scan);

            Assert.Equal(FeatureType.VulnerabilityFeature, result.Item1.GetFeatureType());
            Assert.Equal(0, result.Item1.ScanStatistics.statistics.performance.itemsDetected);
            Assert.Empty((JArray)result.Item2.SelectToken("scan.recommendations.softwareUpdates"));
            Assert.Equal(0, History(FeatureType.VulnerabilityFeature, result.Item1.ScanID).DetectedCount);
            Assert.True(File.Exists(Path.Combine(_junk, "e.tmp")));
        }

        // The console's tune-up summary counts the files the stored scans found and the cleans removed in one
        // unit: a scan and a clean of the same 5 files give 5 found and 5 fixed.
        [Fact]
        public void ScanAndClean_AreCountedInTheTuneupSummary()
        {
            Func<int, long> total = i => NewtonsoftHelper.DeserializeObject<TuneupQuickReportItem>(_service.GetQuickReport(FeatureType.TuneupFeature, "0")[i]).TotalItems;
            long reported = total(0), cleaned = total(1);
            for (int i = 0; i < 5; i++)
            {
                File.WriteAllBytes(Path.Combine(_junk, "f" + i + ".tmp"), new byte[20]);
            }

            Run(FeatureType.TuneupFeature, TuneupScanMode.Scan);
            Run(FeatureType.TuneupFeature, TuneupScanMode.Clean);

            Assert.Equal(reported + 5, total(0));
            Assert.Equal(cleaned + 5, total(1));
        }

        // A successful SecureNow scan whose answer carries no scan statistics (so no detailed report) still
        // releases the SecureNow step, which waits for it with the event its start made.
        [Fact]
        public void SecureNowScanCompletedWithoutStats_SignalsSecureNow()
        {
            var consumer = new TuneupConsumer();
            consumer.Set(new Controller { _featureWcfService = _service });
            var feature = _service.GetFeature(typeof(TuneupFeature));
            feature.SecureNowEvent = new AutoResetEvent(false);
            var result = new TuneupScanResponsePacket(Protocol.Tuneup.SecureNowChannelID, "") { Result = Protocol.Result.Succeeded, Val = "2" };

            consumer.OnNewEvent(new EventItem(Protocol.Tuneup.Type, result.channelid, EventPriority.High, result.ToJson()));

            Assert.True(feature.SecureNowEvent.WaitOne(0));
        }

        [Fact]
        public void ScanNow_InvalidScanType_IsAnsweredWithAnError()
        {
            var console = new BlockingCollection<string>();
            using (var queue = new SMIPC())
            {
                Assert.True(queue.Create2(SMIPC.Endpoint.Server, Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, (channel, data) => console.Add(data)));
                var request = new TuneupScanRequestPacket(Guid.NewGuid().ToString()) { FeatureType = FeatureType.TuneupFeature, ScanType = TuneupScanType.Invalid };

                Assert.True(_service.ScanNow(FeatureType.TuneupFeature, request.channelid, request.ToJson()));

                Assert.True(console.TryTake(out string answer, 5000));
                var response = GenericPacket.GetPacketEx(answer);
                Assert.Equal(request.channelid, response.channelid);
                Assert.Equal(Protocol.Status.Completed, response.Status);
                Assert.Equal(Protocol.Result.Failed, response.Result);
            }
        }
    }
}
