using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using Jalvivik.BackupRestore;
using Jalvivik.Common;
using Jalvivik.Features;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Restore;
using Xunit;

namespace Jalvivik.Tests
{
    // Backup and restore run with the provider replacement (stubs/sosdk) and the cloud stand-in. A backup
    // account comes with a paid licence, which the cloud stand-in refuses: the clients must then leave the
    // store and the restore destination untouched. (A full backup/restore round trip needs that account.)
    public class BackupTests
    {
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
                Assert.True(queue.Create2(SMIPC.Endpoint.Server, Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, (c, data) => console.Add(data)));
                var policy = new BackupPolicy();
                policy.Folders.Add(new BackupPolicy.FolderItem { Path = TestEnv.Root, Selected = true });
                var channel = Guid.NewGuid().ToString();
                var request = new BackupRequestPacket(channel);
                request.SetBackupPolicies(policy);

                Assert.True(feature.ScanNow(channel, request.ToJson()));

                string answer;
                Assert.True(console.TryTake(out answer, 5000));
                var response = GenericPacket.GetPacketEx(answer);
                Assert.Equal(channel, response.channelid);
                Assert.True(response.NotEntitled);
            }
        }

        [Fact]
        public void BackupAndRestore_WithoutABackupAccount_StoreAndRestoreNothing()
        {
            var root = Path.Combine(TestEnv.Root, "Backup." + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(root, "Docs");
            var store = Path.Combine(root, "Store");
            var destination = Path.Combine(root, "Restored");
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(source, "a.txt"), "first file");
            File.WriteAllText(Path.Combine(source, "b.txt"), "second file");
            Environment.SetEnvironmentVariable("SOSSDK_STORE_FOLDER", store);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var cloud = Process.Start(new ProcessStartInfo("mono", "CloudStub.exe " + port)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var oldCloud = Environment.GetEnvironmentVariable("JALVIVIK_CloudBaseUrl");
            try
            {
                Assert.StartsWith("CloudStub listening", cloud.StandardOutput.ReadLine());
                Environment.SetEnvironmentVariable("JALVIVIK_CloudBaseUrl", "http://127.0.0.1:" + port + "/");

                var policy = new BackupPolicy();
                policy.Folders.Add(new BackupPolicy.FolderItem { Path = source, Selected = true });
                var backupRequest = new BackupRequestPacket(Guid.NewGuid().ToString());
                backupRequest.SetBackupPolicies(policy);
                string error;
                Assert.False(new InfraScaleBackupClient().ScanNow(policy, backupRequest, out error));
                Assert.Equal("JID_AuthenticationFailed", error);
                Assert.False(Directory.Exists(store) && Directory.GetFiles(store, "*", SearchOption.AllDirectories).Length > 0);

                var restore = new RestorePolicy
                {
                    Items = new[] { new RestoreItem { Path = Environment.MachineName + "\\" + source.TrimStart('/').Replace('/', '\\'), IsFolder = true } },
                    RestoreDestination = destination,
                    IncludePath = false
                };
                var restoreRequest = new RestoreRequestPacket(Guid.NewGuid().ToString());
                restoreRequest.SetRestorePolicies(restore);
                Assert.False(new InfraScaleRestoreClient().ScanNow(restore, restoreRequest, out error));
                Assert.Equal("JID_AuthenticationFailed", error);
                Assert.Empty(Directory.GetFileSystemEntries(destination));
            }
            finally
            {
                Environment.SetEnvironmentVariable("JALVIVIK_CloudBaseUrl", oldCloud);
                Environment.SetEnvironmentVariable("SOSSDK_STORE_FOLDER", null);
                if (!cloud.HasExited)
                    cloud.Kill();
                cloud.Dispose();
            }
        }
    }
}
