/*
 * Exercises the backup feature and the backup and restore clients end to end under xUnit. Each
 * test builds its own objects but shares the process environment that TestEnv.Init prepares. The
 * round-trip test also sets process-wide environment variables and starts a child process, and
 * undoes both in its finally block. Answers come back over SMIPC queues that the tests open as
 * servers. Their callbacks push each raw packet string into a BlockingCollection, which the tests
 * drain with timeouts so a missing answer fails the test instead of hanging it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Jalvivik.BackupRestore;
using Jalvivik.Common;
using Jalvivik.Features;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Restore;
using Newtonsoft.Json;
using Xunit;

namespace Jalvivik.Tests
{
    // Backup and restore run with the provider replacement (stubs/sosdk) and the cloud stand-in. The product's
    // licence check refuses a backup started as the console does; the round trip starts behind that check.
    public class BackupTests
    {
        /// <summary>
        /// A static constructor runs once, before the class is first used, so TestEnv.Init runs
        /// once for all tests here rather than once per test.
        /// </summary>
        static BackupTests()
        {
            TestEnv.Init();
        }

        // "Back up now" from the console (FeaturesService.ScanNow -> BackupBase.ScanNow) is refused by the licence check.
        [Fact]
        public void BackupNow_WithoutLicence_AnswersNotEntitled()
        {
            var feature = new BackupFeature();
            feature.OnStart(new RestoreFeature());
            var console = new BlockingCollection<string>();
            using (var queue = new SMIPC())
            {
                // The server end of the console's high queue must exist before ScanNow, or the
                // refusal packet has no reader; if Create2 fails, the test stops before sending
                // anything.
                Assert.True(queue.Create2(SMIPC.Endpoint.Server, Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, (c, data) => console.Add(data)));
                var policy = new BackupPolicy();
                policy.Folders.Add(new BackupPolicy.FolderItem { Path = TestEnv.Root, Selected = true });
                // A fresh Guid channel lets the answer be matched to this request alone.
                var channel = Guid.NewGuid().ToString();
                var request = new BackupRequestPacket(channel);
                request.SetBackupPolicies(policy);

                // A true return only means the request was taken; the refusal arrives later as a
                // packet on the queue, not as this return value.
                Assert.True(feature.ScanNow(channel, request.ToJson()));

                string answer;
                // TryTake waits up to 5000 ms and returns false if no packet arrives, which fails
                // the assertion.
                Assert.True(console.TryTake(out answer, 5000));
                var response = GenericPacket.GetPacketEx(answer);
                Assert.Equal(channel, response.channelid);
                Assert.True(response.NotEntitled);
            }
        }

        // On the Infrascale SDK (the install's SDKType 1) the start refreshes the overview and ROI cache: the refresh
        // is counted, and one that got no figures is retried on the scheduler's ticks.
        [Fact]
        public void InfraScaleBackup_Start_RefreshesTheCache()
        {
            var feature = new BackupFeature();
            // The private field is declared on BaseFeature, so it is looked up on that type and
            // set before OnStart, which is the step the test expects to act on it; if the field is
            // renamed, GetField returns null and SetValue throws.
            typeof(BaseFeature).GetField("_backupSDKType", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(feature, BackupSDKType.InfraScale);
            feature.OnStart(new RestoreFeature());
            // SpinUntil polls for up to 20 s and returns false on timeout; any non-zero attempt
            // count passes, whether or not figures came back.
            Assert.True(SpinWait.SpinUntil(() => feature.OverviewPageAttempts != 0, 20000));
        }

        // The console's backup selection is kept in the install folder's Backup\Databases, which the service's start makes
        // (Directories.Init): the backup feature reads back what it saved.
        [Fact]
        public void BackupSelection_SavedFromTheConsole_IsReadBack()
        {
            // Init runs first so the folder that SetPolicies writes into exists.
            Directories.Init();
            var feature = new BackupFeature();
            var policy = new BackupPolicy();
            policy.Folders.Add(new BackupPolicy.FolderItem { Path = Path.Combine(TestEnv.Root, "Selected"), Selected = true });

            Assert.True(feature.SetPolicies(new List<string> { BackupPolicyPacket.ToJson(policy) }));

            // Single requires exactly one folder in what is read back, so a lost or duplicated
            // folder fails here.
            var back = BackupPolicyPacket.GetBackupProperties(feature.GetPolicies(new List<string> { Protocol.Backup.SubTypeBackupPolicy }));
            Assert.Equal(Path.Combine(TestEnv.Root, "Selected"), back.Folders.Single().Path);
        }

        // Behind the licence check: the clients BackupBase and RestoreBase hand their jobs to, signed in at the
        // backup provider (the cloud stand-in) with the SDK replacement's store. A folder is backed up (a missing
        // file is reported), listed, and restored into another folder as it was.
        [Fact]
        public void BackupListAndRestore_BehindTheLicenceCheck_RestoresTheFolderAsItWas()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own root
            // folder.
            var root = Path.Combine(TestEnv.Root, "Backup." + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(root, "Docs");
            // This file is never created; selecting it in the policy is what makes the backup
            // report a missing file.
            var missing = Path.Combine(root, "gone.txt");
            var destination = Path.Combine(root, "Restored");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "first file");
            File.WriteAllText(Path.Combine(source, "b.txt"), "second file");
            var big = new byte[70 * 1024];
            // The fixed seed 25 makes the bytes the same on every run; at 70 KiB this file is the
            // largest of the three, which the FilesSize check below relies on.
            new Random(25).NextBytes(big);
            File.WriteAllBytes(Path.Combine(source, "c.bin"), big);
            // Points the SDK replacement's store into this run's root; it is cleared again in
            // finally.
            Environment.SetEnvironmentVariable("SOSSDK_STORE_FOLDER", Path.Combine(root, "Store"));

            // Binding to port 0 lets the OS pick a free port; the listener is stopped so the child
            // process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Standard output is redirected so the test can wait for the child's ready line before
            // using the port.
            var cloud = Process.Start(new ProcessStartInfo("mono", "CloudStub.exe " + port)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The old value is kept so finally can put it back.
            var oldCloud = Environment.GetEnvironmentVariable("JALVIVIK_CloudBaseUrl");
            var backupClient = new InfraScaleBackupClient();
            var restoreClient = new InfraScaleRestoreClient();
            var console = new BlockingCollection<string>();
            var events = new BlockingCollection<string>();
            var high = new SMIPC();
            var low = new SMIPC();
            try
            {
                // ReadLine blocks until the child prints its first line; it returns null if the
                // child exits silently, and then StartsWith fails.
                Assert.StartsWith("CloudStub listening", cloud.StandardOutput.ReadLine());
                Environment.SetEnvironmentVariable("JALVIVIK_CloudBaseUrl", "http://127.0.0.1:" + port + "/");
                // Two queues: the high one carries the console's answers (the restore completion
                // below), and the low one carries events (the missing-file report).
                Assert.True(high.Create2(SMIPC.Endpoint.Server, Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, (c, data) => console.Add(data)));
                Assert.True(low.Create2(SMIPC.Endpoint.Server, Protocol.SMQueues.ControlCenterLowQueueName, Protocol.SMQueues.ControlCenterLowQueueSizeBytes, (c, data) => events.Add(data)));
                Assert.True(backupClient.OnStart(ProductType.SuiteProduct));
                Assert.True(restoreClient.OnStart(ProductType.SuiteProduct));

                var policy = new BackupPolicy();
                policy.Folders.Add(new BackupPolicy.FolderItem { Path = source, Selected = true });
                policy.Files.Add(new BackupPolicy.FileItem { Path = missing, Selected = true });
                var backupRequest = new BackupRequestPacket(Guid.NewGuid().ToString());
                backupRequest.SetBackupPolicies(policy);
                string error;
                Assert.True(backupClient.ScanNow(policy, backupRequest, out error), error);
                string packet;
                var reported = false;
                // Packets for other channels, or without the missing path in DisplayMsg, are taken
                // and dropped; the loop ends at the first match or after 5 s with no packet.
                while (!reported && events.TryTake(out packet, 5000))
                {
                    var p = GenericPacket.GetPacketEx(packet);
                    reported = p.channelid == backupRequest.channelid && p.GetValue(Protocol.Result.DisplayMsg, "").Contains(missing);
                }
                Assert.True(reported);

                // The listing key is the machine name, a backslash, and the source path without
                // its leading slash, with slashes turned into backslashes: on host "HOST", source
                // "/tmp/r/Docs" becomes "HOST\tmp\r\Docs".
                var folder = Environment.MachineName + "\\" + source.TrimStart('/').Replace('/', '\\');
                var listed = JsonConvert.DeserializeObject<List<RestoreItem>>(restoreClient.GetRecoveryItems(folder));
                // Names are cut from the backslash paths and sorted, so only the three written
                // files may be listed and the missing file must not appear.
                Assert.Equal(new[] { "a.txt", "b.txt", "c.bin" }, listed.Select(x => Path.GetFileName(x.Path.Replace('\\', '/'))).OrderBy(x => x));
                Assert.Equal(70 * 1024, listed.Max(x => x.FilesSize));

                // With IncludePath false, the files are expected under destination\Docs: the
                // folder's last segment is kept but not the path above it.
                var restore = new RestorePolicy
                {
                    Items = new[] { new RestoreItem { Path = folder, IsFolder = true } },
                    RestoreDestination = destination,
                    IncludePath = false
                };
                var restoreRequest = new RestoreRequestPacket(Guid.NewGuid().ToString());
                restoreRequest.SetRestorePolicies(restore);
                // The files are compared as soon as ScanNow returns, so the test expects the
                // restore to be written by then.
                Assert.True(restoreClient.ScanNow(restore, restoreRequest, out error), error);
                foreach (var name in new[] { "a.txt", "b.txt", "c.bin" })
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(source, name)), File.ReadAllBytes(Path.Combine(destination, "Docs", name)));
                }
                // Exactly three files across all subfolders, so nothing extra is restored.
                Assert.Equal(3, Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Length);

                // The restore's completion is the last packet the clients write: read the queues empty.
                var completed = false;
                while (!completed && console.TryTake(out packet, 5000))
                {
                    var p = GenericPacket.GetPacketEx(packet);
                    completed = p.channelid == restoreRequest.channelid && p.Status == Protocol.Status.Completed;
                }
                Assert.True(completed);
                // Leftover event packets are drained until a second passes with nothing new.
                while (events.TryTake(out packet, 1000))
                {
                }
            }
            finally
            {
                // The clients are stopped before their queues are closed.
                backupClient.OnStop(null, null);
                restoreClient.OnStop(null, null);
                high.Close();
                low.Close();
                Environment.SetEnvironmentVariable("JALVIVIK_CloudBaseUrl", oldCloud);
                // Setting a variable to null removes it from the process.
                Environment.SetEnvironmentVariable("SOSSDK_STORE_FOLDER", null);
                // Kill on a process that has already exited throws InvalidOperationException,
                // hence the check; Dispose releases the process handle either way.
                if (!cloud.HasExited)
                    cloud.Kill();
                cloud.Dispose();
            }
        }
    }
}
