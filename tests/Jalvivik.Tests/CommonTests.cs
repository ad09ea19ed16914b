using System;
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Text;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Xunit;

namespace Jalvivik.Tests
{
    // The queues that carry packets between the service and the engines, and the packets the features save to disk.
    public class CommonTests
    {
        public CommonTests()
        {
            TestEnv.Init();
        }

        // A stand-in that plays a Windows service announces it with its process id; it counts as running while that process lives.
        [Fact]
        public void ServiceHelper_APlayedServiceRunsWhileItsProcessLives()
        {
            string name = "Played" + Guid.NewGuid().ToString("N");
            string file = Path.Combine(ServiceHelper.GetPlayedServicesFolder(), name);
            Directory.CreateDirectory(ServiceHelper.GetPlayedServicesFolder());
            Assert.False(ServiceHelper.IsRunning(name));

            File.WriteAllText(file, Process.GetCurrentProcess().Id.ToString());
            Assert.True(ServiceHelper.AreRunning(new[] { name }));
            Assert.True(ServiceHelper.IsInstalled(name));

            File.WriteAllText(file, int.MaxValue.ToString());
            Assert.False(ServiceHelper.IsRunning(name));
            File.Delete(file);
        }

        [Fact]
        public void WriteOnceW_FromAnotherProcess_ReachesTheReaderUntilItCloses()
        {
            string queue = "TestQueue" + Guid.NewGuid().ToString("N");
            var received = new BlockingCollection<Tuple<string, string>>();
            var reader = new SMIPC();
            Assert.True(reader.Create2(SMIPC.Endpoint.Server, queue, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, (ch, data) => received.Add(Tuple.Create(ch, data))));
            try
            {
                Assert.Equal(0, RunWriter(queue, "channel42", "ScanID", "1234"));
                Assert.True(received.TryTake(out Tuple<string, string> got, 10000));
                Assert.Equal("channel42", got.Item1);
                var packet = new GenericPacket(got.Item2);
                Assert.Equal(Protocol.ControlCenter.SubTypeOperation, packet.subtype);
                Assert.Equal("1234", packet.GetValue("ScanID"));
            }
            finally
            {
                reader.Close();
            }

            // Once no live process holds the queue, a write fails as on a missing shared-memory queue.
            Assert.Equal(1, RunWriter(queue, "channel43", "ScanID", "5678"));
            Assert.False(new GenericPacket("T", "S", "C").WriteOnceW("NoSuchQueue" + Guid.NewGuid().ToString("N"), 1024, "C"));
        }

        private static int RunWriter(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QueueWriter.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false
            };
            foreach (string name in new[] { "JALVIVIK_InstallFolder", "JALVIVIK_DataFolder", "JALVIVIK_SMIPCFolder", "MONO_IOMAP" })
            {
                psi.EnvironmentVariables[name] = Environment.GetEnvironmentVariable(name);
            }

            using (Process p = Process.Start(psi))
            {
                if (!p.WaitForExit(20000))
                {
                    p.Kill();
                    return -1;
                }

                return p.ExitCode;
            }
        }

        [Fact]
        public void Save_Encrypted_ReadsBackThroughLoadAndIsNotPlainText()
        {
            string path = Path.Combine(TestEnv.Root, Guid.NewGuid().ToString("N") + ".pkt");
            var packet = new GenericPacket(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeOperation, "ch1");
            packet.AddValue("ItemPath", @"C:\Users\me\secret-file.txt");
            Assert.True(packet.Save(path, true));

            string onDisk = File.ReadAllText(path);
            Assert.DoesNotContain("secret-file", onDisk);
            Assert.DoesNotContain("ItemPath", onDisk);

            GenericPacket loaded = GenericPacket.Load(path, true);
            Assert.Equal(@"C:\Users\me\secret-file.txt", loaded.GetValue("ItemPath"));
            Assert.Equal("ch1", loaded.channelid);
            Assert.False(File.Exists(path));

            // A plain packet is not taken for an encrypted one.
            Assert.True(packet.Save(path, false));
            Assert.Null(GenericPacket.Load(path, true));
        }

        [Fact]
        public void ProxySettings_SavedEncryptedIntoTheConfigFolderThatInitMakes_LoadBack()
        {
            Directories.Init();
            var proxy = new ProxySettingsWSA { Type = ProxySettingsWSA.ProxyType.Http, Server = "127.0.0.1", Port = 3128 };
            Assert.True(CryptoHelperOnce.EncryptW(proxy.SerializesObject(), out string encrypted));
            Assert.True(ProxyHelper.Save(encrypted));

            ProxySettingsWSA back = ProxyHelper.Load();
            Assert.Equal(ProxySettingsWSA.ProxyType.Http, back.Type);
            Assert.Equal("127.0.0.1", back.Server);
            Assert.Equal(3128, back.Port);
        }

        // A run's own setting, the JALVIVIK_<name> variable, wins over the exe's config (which names a cloud port).
        [Fact]
        public void Setting_FromTheRunsVariable_WinsOverTheConfig()
        {
            string old = Environment.GetEnvironmentVariable("JALVIVIK_CloudBaseUrl");
            try
            {
                Environment.SetEnvironmentVariable("JALVIVIK_CloudBaseUrl", "http://127.0.0.1:12345");
                Assert.Equal("http://127.0.0.1:12345/", URLs.CloudBaseUrl);
            }
            finally
            {
                Environment.SetEnvironmentVariable("JALVIVIK_CloudBaseUrl", old);
            }
        }

        // Under Mono every program's process is named "mono": the second instance of a program, named by its path as
        // the programs name themselves, counts itself and the first once each, so the console's second instance
        // hands its arguments to the first.
        [Fact]
        public void RunningInstances_TheSecondInstanceCountsTwo()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program" + Guid.NewGuid().ToString("N") + ".exe");
            var options = new CompilerParameters(new[] { typeof(ProcessHelper).Assembly.Location }) { GenerateExecutable = true, OutputAssembly = exe };
            Assert.False(new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, "class P { static void Main() { System.Console.WriteLine(" +
                "Jalvivik.Common.ProcessHelper.GetNumberOfRunningInstances(Jalvivik.Common.CommonHelper.GetSelfName())); System.Console.ReadLine(); } }").Errors.HasErrors);
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            Process first = Process.Start(psi), second = null;
            try
            {
                Assert.Equal("1", first.StandardOutput.ReadLine());
                second = Process.Start(psi);
                Assert.Equal("2", second.StandardOutput.ReadLine());
            }
            finally
            {
                first.Kill();
                second?.Kill();
                File.Delete(exe);
            }
        }

        // A product update runs its package only when the publisher signed it: the unsigned test helper is not run.
        [Fact]
        public void ProductUpdate_DoesNotRunAPackageItsPublisherDidNotSign()
        {
            string marker = Path.Combine(TestEnv.Root, "update" + Guid.NewGuid().ToString("N"));
            var response = new Gateway.CheckProductUpdate.UpdateCheckResponse2();
            response.attributes["url"] = new Uri(InstallerTests.Helper).AbsoluteUri;
            response.attributes["arguments"] = "\"" + marker + "\" 0";
            Assert.False(new Updater().UpdateNow2(ObjectModule.Net.ProductType.SuiteProduct, Guid.NewGuid().ToString(), response));
            Assert.False(File.Exists(marker));
        }

        // The service writes a session's queue (the event viewer's, the console's) only where the named program
        // runs. This test run is a program under Mono (e.g. xunit.console.exe): found by the exe on its command
        // line, named without ".exe" as the service names the console.
        [Fact]
        public void SessionQueue_ReachesAProgramRunUnderMono_FoundByItsExeName()
        {
            string app = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
            string baseFolder = Path.Combine(TestEnv.Root, "Queues", "Session" + Guid.NewGuid().ToString("N"));
            var received = new BlockingCollection<string>();
            FolderWatcher server = FoldersWatcherMgr.CreateServer(baseFolder, (priority, data) => received.Add(data));
            Assert.NotNull(server);
            try
            {
                Assert.True(new FoldersWatcherMgr(app, baseFolder).Write("notice", Protocol.Priority.High, Encoding.UTF8));
                Assert.True(received.TryTake(out string data, 10000));
                Assert.Equal("notice", data);
            }
            finally
            {
                server.OnStop(null, null);
            }
        }
    }
}
