/*
 * Tests three installer parts by running them against a tiny helper exe that is compiled once in
 * the static constructor. The helper writes all its arguments to the file named first and exits
 * with the number given second, so each test learns what was run, and with which arguments, by
 * reading that file. The pre-setup and web-installer tests run their view model inside a fresh
 * AppDomain built by InDomain, with appSettings merged into a copy of the test config. Each job
 * reports its results back through SetData, and the domain is unloaded after the assertions. The
 * queued-command test works directly on the machine registry key.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Jalvivik.Common;
using Jalvivik.InstallSrv;
using Microsoft.Win32;
using Xunit;
using PreSetupVM = Jalvivik.PreSetup.WPF.VM.InteractivityVM;
using WebInstallerVM = Jalvivik.WebInstaller.VM.InteractivityVM;

namespace Jalvivik.Tests
{
    /// <summary>
    /// The installer service's queued commands, the pre-setup's run of its two programs and
    /// the web installer's download. The programs they run are one tiny managed exe built here:
    /// "helper.exe FILE CODE ..." writes its arguments to FILE and exits with CODE.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Scratch folder for the helper exe, the per-domain config files and the marker files that
        /// the helper writes.
        /// </summary>
        private static readonly string Dir = Path.Combine(TestEnv.Root, "Installers");
        internal static readonly string Helper = Path.Combine(Dir, "helper.exe");

        /// <summary>
        /// Runs once before any test in this class, and also before MessengerTests calls InDomain,
        /// so helper.exe exists by the time any domain needs it.
        /// </summary>
        static InstallerTests()
        {
            TestEnv.Init();
            Directory.CreateDirectory(Dir);
            // The source is one line: a[0] is the file to write, the whole argument list joined by
            // spaces is its text, and int.Parse(a[1]) is the exit code, so "helper.exe X 5" writes
            // "X 5" to X and exits with 5.
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Helper };
            CompilerResults built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class P { static int Main(string[] a) { System.IO.File.WriteAllText(a[0], string.Join(\" \", a)); return int.Parse(a[1]); } }");
            // Fails the static constructor and therefore every test in the class, with the first
            // compiler error, rather than letting tests run without the exe.
            if (built.Errors.HasErrors)
            {
                throw new InvalidOperationException("helper.exe: " + built.Errors[0]);
            }
        }

        /// <summary>
        /// Runs job in a new AppDomain as the program would run: its entry assembly is an exe (helper.exe,
        /// or a copy of it given as entry, which the programs take for their own file) and its appSettings
        /// hold the given values. Data goes in and out through the domain's GetData/SetData.
        /// </summary>
        internal static AppDomain InDomain(Dictionary<string, string> settings, Dictionary<string, object> data, CrossAppDomainDelegate job, string entry = null)
        {
            var doc = new XmlDocument();
            // Starts from the running test config so the new domain keeps its other settings, such
            // as the ControlCenterBaseAddress that the service code reads.
            doc.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // the test config may already hold an appSettings section (a second one would break the whole config)
            XmlNode appSettings = doc.DocumentElement.SelectSingleNode("appSettings") ?? doc.DocumentElement.AppendChild(doc.CreateElement("appSettings"));
            foreach (var pair in settings)
            {
                XmlElement add = doc.CreateElement("add");
                add.SetAttribute("key", pair.Key);
                add.SetAttribute("value", pair.Value);
                appSettings.AppendChild(add);
            }
            // Each call gets its own file name, so domains created one after another never read
            // each other's settings.
            string config = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".config");
            doc.Save(config);
            // ApplicationBase is the test folder, so the new domain resolves the product
            // assemblies from the same place as the tests.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("job", null, setup);
            foreach (var pair in data)
            {
                domain.SetData(pair.Key, pair.Value);
            }
            // Running the exe first makes it the domain's entry assembly before the job runs; with
            // the arguments shown, the helper writes to Dir\entry and returns 0.
            domain.ExecuteAssembly(entry ?? Helper, new[] { Path.Combine(Dir, "entry"), "0" });
            // The job runs synchronously inside the domain; the caller reads its results with
            // GetData and must unload the returned domain itself.
            domain.DoCallBack(job);
            return domain;
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the time runs out, then checks once more
        /// so a condition that became true at the deadline still counts; with the default 15 s that
        /// is about 150 polls, and it returns false on timeout.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// Writes an unsigned command line, the helper with a marker path, into the company run key
        /// and expects the service to move it to a "bad_" value without running it.
        /// </summary>
        [Fact]
        public void InstallServiceRenamesAnUnsignedQueuedCommandBad()
        {
            // Using ticks in the name keeps the value and its marker file apart from any left by
            // an earlier run.
            string name = "RunOnce_" + DateTime.UtcNow.Ticks;
            string marker = Path.Combine(Dir, name);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GlobalVar.CompanyRunRootKey))
            {
                key.SetValue(name, "\"" + Helper + "\" \"" + marker + "\" 0");
            }
            try
            {
                new Executer().executeCommands();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GlobalVar.CompanyRunRootKey))
                {
                    Assert.Null(key.GetValue(name));
                    Assert.Contains(Helper, (string)key.GetValue("bad_" + name));
                }
                // No marker file means the helper was never started.
                Assert.False(File.Exists(marker));
            }
            finally
            {
                // CreateSubKey is used here, so the cleanup still works if the key is missing; the
                // false arguments keep DeleteValue from throwing for a value that does not exist.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GlobalVar.CompanyRunRootKey))
                {
                    key.DeleteValue(name, false);
                    key.DeleteValue("bad_" + name, false);
                }
            }
        }

        private static void PreSetupJob()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            var closed = new ManualResetEventSlim();
            var preSetup = new PreSetupVM();
            // The arguments are the second program's output file and exit code 0; the test later
            // waits for that file to appear. The result of FirstLoad goes back to the caller as
            // "loaded".
            domain.SetData("loaded", preSetup.FirstLoad(new[] { (string)domain.GetData("second"), "0" }, vm => { }));
            // The handler is attached after FirstLoad returns, so a Close raised during FirstLoad
            // itself would not set the event.
            preSetup.vmMainWindow.Close += (s, e) => closed.Set();
            // it closes on success; on failure it shows its error and sets the failed code
            WaitFor(() => closed.IsSet || Environment.ExitCode == GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED);
            domain.SetData("closed", closed.IsSet);
            // The exit code travels back as a plain int before it is cleared below.
            domain.SetData("exitCode", Environment.ExitCode);
            // Environment.ExitCode belongs to the process, not to the AppDomain, so it is cleared
            // here so that later tests and the test runner do not see the failure code.
            Environment.ExitCode = 0;
        }

        /// <summary>Runs the pre-setup with its prerequisite exiting with exitCode; returns (closed, exit code).</summary>
        private static Tuple<bool, int> RunPreSetup(string exitCode, string first, string second)
        {
            // PathToExecuteArgs makes the prerequisite write the file named first and exit with
            // exitCode; PathToExecuteOnSuccess names the helper as the second program, which gets
            // its arguments through FirstLoad in the job.
            AppDomain domain = InDomain(new Dictionary<string, string>
            {
                { "PathToExecute", "{CurrentLocation}/helper.exe" }, { "PathToExecuteArgs", "\"" + first + "\" " + exitCode },
                { "AskUser", "" }, { "Title", "t" }, { "Subtitle", "s" }, { "SuccessMessage", "ok" }, { "ErrorMessage", "err" },
                { "RebootMessage", "r" }, { "RebootMessageNoPathToExecuteOnSuccess", "r" },
                { "PathToExecuteOnSuccess", Helper }, { "SuccessMessageDelayInSeconds", "0" }, { "Header", "h" },
                { "CounterLable", "c" }
            }, new Dictionary<string, object> { { "second", second } }, PreSetupJob);
            try
            {
                Assert.True((bool)domain.GetData("loaded"));
                return Tuple.Create((bool)domain.GetData("closed"), (int)domain.GetData("exitCode"));
            }
            finally
            {
                // The domain is unloaded even when an assertion fails, so each test leaves no
                // running domain behind.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void PreSetupRunsTheSetupAfterItsPrerequisiteSucceeds()
        {
            string first = Path.Combine(Dir, "pre1"), second = Path.Combine(Dir, "setup1");
            Tuple<bool, int> result = RunPreSetup("0", first, second);
            Assert.True(result.Item1);
            Assert.Equal(GlobalVar.ErrorCodes._errorSuccess, result.Item2);
            Assert.True(File.Exists(first));
            // The second program may still be running when the pre-setup window closes, so the
            // test polls for its file instead of checking once.
            Assert.True(WaitFor(() => File.Exists(second)));
        }

        [Fact]
        public void PreSetupStopsWhenItsPrerequisiteFails()
        {
            string first = Path.Combine(Dir, "pre2"), second = Path.Combine(Dir, "setup2");
            Tuple<bool, int> result = RunPreSetup("5", first, second);
            Assert.False(result.Item1);
            Assert.Equal(GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED, result.Item2);
            Assert.True(File.Exists(first));
            // Half a second gives a wrongly started second program time to write its file before
            // its absence is asserted.
            Thread.Sleep(500);
            Assert.False(File.Exists(second));
        }

        private static void WebInstallerJob()
        {
            var shutdown = new ManualResetEventSlim();
            var progress = new List<string>();
            // Instance is reached inside the job's fresh domain, so each test gets its own copy
            // and no state is left from an earlier test.
            WebInstallerVM web = WebInstallerVM.Instance;
            // The last callback is the shutdown hook; setting the event is how the job learns that
            // the download and run have finished.
            web.FirstLoad(new[] { "quiet" }, o => { }, () => { }, () => shutdown.Set());
            web.vmMainWindow.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "progress_percentage")
                {
                    lock (progress)
                    {
                        progress.Add(web.vmMainWindow.progress_percentage);
                    }
                }
            };
            // Waits at most 15 s; true means the installer reached its shutdown callback.
            AppDomain.CurrentDomain.SetData("shutdown", shutdown.Wait(15000));
            // The progress values are joined with commas so that they cross back as one string;
            // the test splits them again.
            AppDomain.CurrentDomain.SetData("progress", string.Join(",", progress));
            AppDomain.CurrentDomain.SetData("final", web.vmMainWindow.progress_percentage);
        }

        [Fact]
        public void WebInstallerDownloadsThePackageWithProgressAndRunsIt()
        {
            // Binding to port 0 lets the system pick a free loopback port, which is released at
            // once for HttpListener to use.
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            string url = "http://127.0.0.1:" + port + "/pkg/";
            string marker = Path.Combine(Dir, "web");
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // Serves exactly one request with the helper's bytes as the package, whatever path
                // was asked for under the prefix.
                new Thread(() =>
                {
                    try
                    {
                        HttpListenerContext ctx = server.GetContext();
                        byte[] package = File.ReadAllBytes(Helper);
                        // Setting the length lets the installer know the total size, which it
                        // needs in order to report progress up to "100".
                        ctx.Response.ContentLength64 = package.Length;
                        ctx.Response.OutputStream.Write(package, 0, package.Length);
                        ctx.Response.Close();
                    }
                    catch (HttpListenerException)
                    {
                    }
                }) { IsBackground = true }.Start();

                AppDomain domain = InDomain(new Dictionary<string, string> { { "PackageUrl", url + "setup.exe" }, { "PackageArgs", "\"" + marker + "\" 0" } },
                    new Dictionary<string, object>(), WebInstallerJob);
                try
                {
                    Assert.True((bool)domain.GetData("shutdown"));
                    Assert.Equal("100", (string)domain.GetData("final"));
                    Assert.Contains("100", ((string)domain.GetData("progress")).Split(','));
                    // The helper writes its whole command line to the marker, so the flag that the
                    // installer adds appears next to the PackageArgs values.
                    Assert.Contains(SetupArgs.executedByWebInstaller, File.ReadAllText(marker));
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
        }

        [Fact]
        public void WebInstallerRunsAPackageServedWithoutItsLength()
        {
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            string url = "http://127.0.0.1:" + port + "/pkg/";
            string marker = Path.Combine(Dir, "web-chunked");
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                new Thread(() =>
                {
                    try
                    {
                        HttpListenerContext ctx = server.GetContext();
                        byte[] package = File.ReadAllBytes(Helper);
                        // Chunked sending leaves out Content-Length, so the installer cannot know
                        // the size in advance; this test checks only that the package still runs.
                        ctx.Response.SendChunked = true;
                        ctx.Response.OutputStream.Write(package, 0, package.Length);
                        ctx.Response.Close();
                    }
                    catch (HttpListenerException)
                    {
                    }
                }) { IsBackground = true }.Start();

                AppDomain domain = InDomain(new Dictionary<string, string> { { "PackageUrl", url + "setup.exe" }, { "PackageArgs", "\"" + marker + "\" 0" } },
                    new Dictionary<string, object>(), WebInstallerJob);
                try
                {
                    Assert.True((bool)domain.GetData("shutdown"));
                    Assert.True(File.Exists(marker));
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
        }
    }
}
