using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jalvivik.Common;
using Jalvivik.ControlCenterSrv;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Packets.AVPackets;
using Xunit;

namespace Jalvivik.Tests
{
    // A scan request reaches the engine (stand-in process) on its queue, and the engine's detection
    // comes back to the service's IpcManager/EventManager as the ODAVScanner stream AVScannerConsumer reads.
    public class AvEngineTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so TestEnv.Init runs before
        /// every test.
        /// </summary>
        public AvEngineTests()
        {
            TestEnv.Init();
        }

        [Fact]
        public void ScanRequest_FolderWithEicarFile_DetectionReachesTheServiceAndQuarantineMovesTheFile()
        {
            // A fresh folder per run keeps files from earlier runs out of the counts. Because the
            // infected file sits in a subfolder, the scan has to descend into it to reach the
            // expected ScannedCount of 2.
            string folder = Path.Combine(TestEnv.Root, "AvScan" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "clean.txt"), "nothing to see");
            string infected = Path.Combine(folder, "sub", "eicar.com");
            // The two literals join into the EICAR test string, which the engine must report as
            // malware.
            File.WriteAllText(infected, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD" + "-ANTIVIRUS-TEST-FILE!$H+H*");

            // The service's side as the Controller joins it: queues -> IpcManager -> EventManager -> stream by type.
            var events = new BlockingCollection<EventItem>();
            var ipc = new IpcManager();
            var eventManager = new Jalvivik.EventManager.EventManager();
            Assert.True(eventManager.OnStart());
            // The stream is registered before the engine starts, so the scan's packets find the
            // callback already in place.
            Assert.True(eventManager.RegisterEventStreamByType(Protocol.AVScanner.ODType, events.Add));
            Assert.True(ipc.OnStart());
            ipc.Set(eventManager);
            Process engine = StartEngine();
            try
            {
                // What AntiVirusFeature.ScanNow writes once its entitlement and service checks pass.
                var request = new AVScanRequestPacket(Guid.NewGuid().ToString());
                request.SetShellScanMode();
                request.SetScanPaths(new List<string> { folder });
                // The request's channelid is what every packet of its answer must carry, as the
                // loop below checks on each event.
                Assert.True(request.WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, request.channelid));

                AVMalwareDetectPacket detect = null;
                AVConcludeScanPacket conclude = null;
                // Loops until the conclude packet arrives. At most one detect packet may come
                // before it, and packets of other subtypes are read and dropped.
                while (conclude == null)
                {
                    Assert.True(events.TryTake(out EventItem item, 15000), "no conclude packet from the engine");
                    Assert.Equal(request.channelid, item._channelid);
                    var packet = new GenericPacket(item._data);
                    if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeMalwareDetectPacket))
                    {
                        Assert.Null(detect);
                        detect = new AVMalwareDetectPacket(item._data);
                    }
                    else if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeConcludeScanPacket))
                    {
                        conclude = AVConcludeScanPacket.GetPacketEx(item._data);
                    }
                }

                Assert.NotNull(detect);
                Assert.Equal(infected, detect.ItemPath);
                Assert.Equal(AVUtils.ScanMode.scanModeShellScan, detect.ScanMode);
                // One detection out of two scanned files: clean.txt and sub/eicar.com.
                Assert.Equal(1, conclude.MalwaresDetected);
                Assert.Equal(2, conclude.ScannedCount);
                Assert.Equal(Protocol.Result.Succeeded, conclude.Result);

                // Quarantine the detection: the file leaves its folder and the answer names its quarantine id.
                var quarantine = new AVQuarantineRequestPacket(AVQuarantineRequestPacket.QMRequestType.Quarantine, Guid.NewGuid().ToString());
                // The quarantine request names the file by the DetectionID the engine gave it in
                // the detect packet.
                quarantine.SetIDsToManage(new List<string> { detect.DetectionID });
                Assert.True(quarantine.WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, quarantine.channelid));
                // Progress packets come through the low queue and may still arrive after the conclude packet.
                AVQuarantineResponsePacket response;
                // Every event is parsed as a quarantine response, but only one whose subtype is
                // the quarantine response ends the loop; other packets are dropped.
                do
                {
                    Assert.True(events.TryTake(out EventItem answer, 15000), "no quarantine response");
                    response = new AVQuarantineResponsePacket(answer._data);
                }
                while (!response.IsSubTypeOf(Protocol.AVScanner.SubTypeQuarantineResponse));

                Assert.Equal(quarantine.channelid, response.channelid);
                Assert.Equal(Protocol.Status.Completed, response.Status);
                // Exactly one id comes back, and it is the name the file takes inside the
                // quarantine folder, as checked below.
                List<string> ids = response.GetQurantineIDs();
                Assert.Single(ids);
                Assert.False(File.Exists(infected));
                Assert.True(File.Exists(Path.Combine(Directories.GetAntiVirusQuarantineFolder(), ids[0])));
            }
            finally
            {
                // Closing the engine's standard input comes first. If it has not exited within 5 s
                // it is killed, so it never outlives the test.
                engine.StandardInput.Close();
                if (!engine.WaitForExit(5000))
                {
                    engine.Kill();
                }

                engine.Dispose();
                ipc.OnStop(new List<Thread>(), new List<Task>());
                eventManager.OnStop(new List<Thread>(), new List<Task>());
            }
        }

        /// <summary>
        /// Starts AvEngineStub.exe from the test's output folder under mono and waits up to 15 s
        /// for its first output line. A missing line, a null line (the engine exited) or any other
        /// text fails the assertion.
        /// </summary>
        internal static Process StartEngine()
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AvEngineStub.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The engine gets the same install, data and SM IPC folders as this process, so both
            // sides use the same queues and quarantine folder that the test checks.
            foreach (string name in new[] { "JALVIVIK_InstallFolder", "JALVIVIK_DataFolder", "JALVIVIK_SMIPCFolder", "MONO_IOMAP" })
            {
                psi.EnvironmentVariables[name] = Environment.GetEnvironmentVariable(name);
            }

            Process engine = Process.Start(psi);
            Task<string> ready = engine.StandardOutput.ReadLineAsync();
            Assert.True(ready.Wait(15000) && ready.Result != null && ready.Result.StartsWith("AvEngineStub listening"), "engine stand-in did not start");
            return engine;
        }
    }
}
