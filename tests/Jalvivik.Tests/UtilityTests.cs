/*
 * Starts the product's helper programs as child processes under Mono with a verb and arguments,
 * and checks their exit codes and their effects on folders made under TestEnv.Root. One delete
 * test builds its command in a second AppDomain and reads the result back through domain data. The
 * constructor's TestEnv.Init call makes sure the environment variables for the data folders are
 * set before any product class reads them. The log collector is run in-process and its zip archive
 * is checked.
 */
using Jalvivik.Common;
using Jalvivik.LogCollection;
using Jalvivik.ObjectModule.AppsMgr;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Jalvivik.Tests
{
    /// <summary>
    /// The helper programs the service starts with verbs (Jalvivik.Utility, JalvivikUtilityEx), run as
    /// processes under Mono, and the support log collector.
    /// </summary>
    public class UtilityTests
    {
        /// <summary>
        /// Folder of the test assemblies, where the built helper executables are copied beside
        /// them.
        /// </summary>
        private static readonly string _bin = AppDomain.CurrentDomain.BaseDirectory;

        public UtilityTests()
        {
            TestEnv.Init();
        }

        /// <summary>
        /// Quotes the executable path and passes args unchanged. Any env entries are written over
        /// the inherited environment of the child process. A run longer than 20 s kills the child
        /// and throws TimeoutException, so a hung helper fails the test instead of blocking it.
        /// </summary>
        private static int RunMono(string exe, string args, IDictionary<string, string> env = null)
        {
            // UseShellExecute must be false for psi.EnvironmentVariables to reach the child
            // process.
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false };
            if (env != null)
            {
                foreach (var kv in env)
                {
                    psi.EnvironmentVariables[kv.Key] = kv.Value;
                }
            }

            using (Process p = Process.Start(psi))
            {
                if (!p.WaitForExit(20000))
                {
                    p.Kill();
                    throw new TimeoutException(exe + " " + args);
                }
                return p.ExitCode;
            }
        }

        private static string NewDir(string name)
        {
            // The GUID suffix gives each call its own folder, so repeated or overlapping tests
            // never share one.
            string dir = Path.Combine(TestEnv.Root, "Utility", name + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void DeleteFolder_WaitsForTheCallerThenDeletesTheFolder()
        {
            string dir = NewDir("del");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "a.txt"), "x");
            using (Process caller = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
            {
                var sw = Stopwatch.StartNew();
                // The verb is followed by the quoted folder and the caller's process id. The
                // utility is expected to return only after that process has ended, which the
                // HasExited and 500 ms checks below confirm.
                int rc = RunMono(Path.Combine(_bin, "Jalvivik.Utility.exe"), $"delete_folder \"{dir}\" {caller.Id}");

                Assert.Equal(0, rc);
                Assert.True(caller.HasExited && sw.ElapsedMilliseconds >= 500);
            }
            Assert.False(Directory.Exists(dir));
        }

        /// <summary>
        /// Runs inside the domain made by InstallerTests.InDomain. It exchanges values only through
        /// domain data: it reads "dir" and stores the success flag, the command and its argument
        /// string for the test to read back.
        /// </summary>
        private static void DeleteFolderCommand()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            domain.SetData("made", DirectoryHelper.GetDeleteFolderCommand((string)domain.GetData("dir"), out string command, out string arg));
            domain.SetData("command", command);
            domain.SetData("arg", arg);
        }

        [Fact]
        public void DelayedDelete_TheCopiedUtilityDeletesTheFolder()
        {
            string dir = NewDir("delayed");
            File.WriteAllText(Path.Combine(dir, "a.txt"), "x");
            // Removes any leftover stored-data temp folder, so the command is built from a fresh
            // one.
            if (Directory.Exists(Directories.GetStoredDataTempFolder()))
            {
                Directory.Delete(Directories.GetStoredDataTempFolder(), true);
            }
            // built where the product's assemblies lie (the test domain runs shadow copies of them)
            AppDomain domain = InstallerTests.InDomain(new Dictionary<string, string>(), new Dictionary<string, object> { { "dir", dir } }, DeleteFolderCommand);
            try
            {
                Assert.True((bool)domain.GetData("made"));
                string command = (string)domain.GetData("command"), arg = (string)domain.GetData("arg");
                // The command is a copy of the utility placed directly in the stored-data temp
                // folder, not the one in _bin.
                Assert.Equal(Directories.GetStoredDataTempFolder(), Path.GetDirectoryName(command));
                // The argument's last space-separated token is replaced: everything up to and
                // including the last space is kept, then the sleeping caller's id is appended. For
                // example, "x \"/d\" 4321" becomes "x \"/d\" " plus caller.Id.
                using (Process caller = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
                {
                    // the command as the setup hands it on, waiting for a caller that ends instead of this process
                    Assert.Equal(0, RunMono(command, arg.Substring(0, arg.LastIndexOf(' ') + 1) + caller.Id));
                }
                Assert.False(Directory.Exists(dir));
            }
            finally
            {
                // Unloading in finally releases the second domain even when an assertion above
                // fails.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void ResolvePaths_WritesPairsBackTheWayFeaturesServiceReadsThem()
        {
            string dir = NewDir("resolve");
            var requested = new List<string> { Path.Combine(dir, "a.txt"), Path.Combine(dir, "tool.exe") };
            string tempPath = Path.Combine(dir, "ResolveLinksPaths_x.json");
            File.WriteAllText(tempPath, NewtonsoftHelper.SerializesObject(requested));

            // The temp file path is wrapped on both sides in GlobalVar._slash. The utility reads
            // the requested list from that file and writes its answer back into the same file.
            int rc = RunMono(Path.Combine(_bin, "JalvivikUtilityEx.exe"), $"ResolvePaths S-1-5-21-1 {GlobalVar._slash}{tempPath}{GlobalVar._slash} False");

            var resList = NewtonsoftHelper.DeserializeObject<List<KeyValuePair<string, string>>>(File.ReadAllText(tempPath));
            Assert.Equal(0, rc);
            // plain paths are not shortcuts: each comes back as itself, in input order
            Assert.Equal(requested, resList.Select(x => x.Key));
            Assert.Equal(requested, resList.Select(x => x.Value));
        }

        [Fact]
        public void Collector_WritesArchiveHoldingTheProductLogs()
        {
            // Writes a log line so the product log folder has current output for the collector to
            // pick up.
            Logger.Instance.Trace("UtilityTests collector marker");
            string logs = Jalvivik.Common.Net35.Directories.GetLoggerRootFolder();
            string target = NewDir("collector");
            // the shape of Databases/collectorsettings.json that SupportRequestSender reads
            string json = NewtonsoftHelper.SerializesObject(new
            {
                CollectorTargetFolder = target,
                GlobalFileExtensions = new[] { ".log", ".txt" },
                Folders = new[] { new { Path = logs, TargetFolderName = "Product" } },
            });
            var collector = new Collector(NewtonsoftHelper.DeserializeObject<CollectorSettings>(json, true, false));
            string archive = null;
            // The event gives the archive's folder and file name. If it never fires, archive stays
            // null, and the assertion after Start fails.
            collector.OnWorkCompleted += (s, folder, name) => archive = Path.Combine(folder, name);

            collector.Start(null, true);

            Assert.NotNull(archive);
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                // Backslashes are turned into slashes so the "Product/" target-folder prefix
                // matches whichever separator the archive uses.
                Assert.Contains(zip.Entries, e => e.FullName.Replace('\\', '/').Contains("Product/") && e.Name.EndsWith(".log"));
            }
        }

        /// <summary>
        /// Two fake packages are made under a fake ProgramFiles\WindowsApps, each declaring one
        /// device capability. ProgramW6432 points the helper there, and a request for Camera alone
        /// must return only the webcam package.
        /// </summary>
        [Fact]
        public void AppsSnapshot_LoadsPrivacyLibraryAndListsOnlyAppsWithTheCapability()
        {
            string programFiles = NewDir("ProgramFiles");
            string[] caps = { "webcam", "internetClient" };
            foreach (string cap in caps)
            {
                string pkg = Path.Combine(programFiles, "WindowsApps", $"Test.{cap}_1.0.0.0_x64__pub{cap}");
                Directory.CreateDirectory(pkg);
                File.WriteAllText(Path.Combine(pkg, "AppxManifest.xml"),
                    "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
                    $"<Identity Name=\"Test.{cap}\" Publisher=\"CN=Test\" Version=\"1.0.0.0\" />" +
                    $"<Properties><DisplayName>{cap} app</DisplayName><PublisherDisplayName>Test</PublisherDisplayName><Logo>logo.png</Logo></Properties>" +
                    $"<Capabilities><DeviceCapability Name=\"{cap}\" /></Capabilities></Package>");
            }
            string file = Path.Combine(programFiles, "snapshot.json");
            // AppsMgr looks for Privacy\Jalvivik.Privacy.dll beside the entry program: the build's bin folder holds both
            string exe = Path.GetFullPath(Path.Combine(_bin, "..", "..", "..", "bin", "JalvivikUtilityEx.exe"));

            // The capability filter is passed as the enum's numeric short value, followed by the
            // output file and a False flag.
            int rc = RunMono(exe, $"appssnapshot S-1-5-21-1 {(short)AppCapability.Camera} \"{file}\" False",
                new Dictionary<string, string> { { "ProgramW6432", programFiles } });

            Assert.Equal(0, rc);
            List<AppItem> apps = NewtonsoftHelper.DeserializeObject<List<AppItem>>(File.ReadAllText(file), true, false);
            AppItem app = Assert.Single(apps);
            // IDFamilyName begins with the package folder's name part "Test.webcam", followed by
            // the underscore before the version.
            Assert.StartsWith("Test.webcam_", app.IDFamilyName);
            Assert.Equal(AppCapability.Camera, app.Capabilities);
            Assert.Equal(AppType.SystemApp, app.Type);
        }
    }
}
