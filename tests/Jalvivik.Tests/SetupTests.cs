/*
 * Tests for the setup engine. Some run in-process and some in a separate AppDomain made by
 * InstallerTests.InDomain, whose entry assembly can be set to a copied exe. Inputs and results
 * cross the domain boundary through AppDomain.SetData and GetData. The tests write prop.json
 * files, keys under HKLM and copies of helper.exe, and the prop.json files and registry entries
 * are removed in finally blocks. The verification test reaches private fields of the
 * InteractivityVM singleton through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Setup;
using Jalvivik.Setup;
using Jalvivik.Setup.SetupFeatures;
using Jalvivik.Setup.VM;
using Microsoft.Win32;
using Xunit;

namespace Jalvivik.Tests
{
    /// <summary>
    /// The setup engine's choice of setup type and the welcome page's verification question.
    /// Install, upgrade and competitor removal steps, and the continued setup's queue. The
    /// packages and uninstallers they run are InstallerTests' helper.exe ("helper.exe FILE CODE").
    /// </summary>
    public class SetupTests
    {
        public SetupTests()
        {
            TestEnv.Init();
        }

        /// <summary>
        /// Builds the prop.json text with the suite type and language given and a fixed Full build
        /// type.
        /// </summary>
        private static string Prop(string suiteType, string lang)
        {
            return "{\"suitetype\":\"" + suiteType + "\",\"lang\":\"" + lang + "\",\"buildtype\":\"Full\"}";
        }

        /// <summary>
        /// Runs in a domain whose entry assembly is an exe, as in the setup program: for each case
        /// writes prop.json beside Jalvivik.Core.dll, calls SetupMgr.Get and notes the type it chose.
        /// </summary>
        private static void PickSetupTypes()
        {
            // prop.json is written beside the assembly that holds SetupMgr.
            string dir = Path.GetDirectoryName(typeof(SetupMgr).Assembly.Location);
            // cases holds pairs: the prop.json text at an even index and the argument string after
            // it, so there is one result per pair.
            var cases = (string[])AppDomain.CurrentDomain.GetData("cases");
            var results = new string[cases.Length / 2];
            for (int i = 0; i < results.Length; i++)
            {
                File.WriteAllText(Path.Combine(dir, "prop.json"), cases[2 * i]);
                try
                {
                    // The argument string is split on spaces with empty entries removed, so ""
                    // gives an empty argument array. The name of the type SetupMgr.Get returns is
                    // recorded.
                    results[i] = SetupMgr.Get(cases[2 * i + 1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).GetType().Name;
                }
                catch (Exception ex)
                {
                    // A refused case records its exception type name, so every outcome can be
                    // compared as a string in the calling domain.
                    results[i] = ex.GetType().Name;
                }
            }
            AppDomain.CurrentDomain.SetData("results", results);
        }

        [Fact]
        public void SetupArgsAndPropFilePickTheSetupType()
        {
            // the language needs a folder of its name beside the setup's assemblies: the build ships "en"
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Six pairs, traced against the expected list: TuneupSA with no arguments gives
            // TuneupInstaller, TuneupSA with "upgrade" gives MajorUpgradeCU, BackupSA gives
            // BackupInstaller, Premium gives SuiteInstall, Premium with "/uninstall" gives
            // ArgumentException, and Premium in "xx" gives InvalidOperationException.
            string[] cases =
            {
                Prop("TuneupSA", "en"), "", Prop("TuneupSA", "en"), "upgrade", Prop("BackupSA", "en"), "",
                Prop("Premium", "en"), "", Prop("Premium", "en"), "/uninstall", Prop("Premium", "xx"), ""
            };
            AppDomain domain = InstallerTests.InDomain(new Dictionary<string, string>(), new Dictionary<string, object> { { "cases", cases } }, PickSetupTypes);
            try
            {
                // an uninstall that names no product, and a language without its folder, are refused
                Assert.Equal(new[] { "TuneupInstaller", "MajorUpgradeCU", "BackupInstaller", "SuiteInstall", "ArgumentException", "InvalidOperationException" },
                    (string[])domain.GetData("results"));
            }
            finally
            {
                // The domain is unloaded before prop.json is deleted.
                AppDomain.Unload(domain);
                File.Delete(Path.Combine(dir, "prop.json"));
            }
        }

        [Fact]
        public void VerificationAcceptsTheRightAnswerAndFailsAfterThreeWrongOnes()
        {
            InteractivityVM setup = InteractivityVM.Instance;
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // _waitWelcomePageToFinish is an AutoResetEvent, so WaitOne(0) both tests and clears
            // it. The signal from the first page is consumed here, and the loop below starts from
            // an unsignalled event.
            var finished = (AutoResetEvent)typeof(InteractivityVM).GetField("_waitWelcomePageToFinish", flags).GetValue(setup);
            FieldInfo verified = typeof(InteractivityVM).GetField("_verifed", flags);

            var page = new WelcomePageVM();
            page.btnGetNewVerificationQuestion.Execute(null);
            VerificationQA qa = page.VerificationQA;
            // The right answer is the sum of the two question operands.
            qa.Answer = (int.Parse(qa.Question1) + int.Parse(qa.Question2)).ToString();
            page.btnConfirmVerification_Click.Execute(null);
            Assert.True(finished.WaitOne(0));
            Assert.True((bool)verified.GetValue(setup));

            page = new WelcomePageVM();
            page.btnGetNewVerificationQuestion.Execute(null);
            // Each pass first checks that the page has not finished, then answers with the sum
            // plus one, which is wrong every time.
            for (int i = 0; i < 3; i++)
            {
                Assert.False(finished.WaitOne(0));
                qa = page.VerificationQA;
                qa.Answer = (int.Parse(qa.Question1) + int.Parse(qa.Question2) + 1).ToString();
                page.btnConfirmVerification_Click.Execute(null);
                // After the first and second wrong answers the error panel is shown. The third
                // wrong answer ends the page with _verifed false instead.
                if (i < 2)
                {
                    Assert.True(page.pnlVerificationError_Visible);
                }
            }
            Assert.True(finished.WaitOne(0));
            Assert.False((bool)verified.GetValue(setup));
        }

        private static SetupProperties Props()
        {
            return new SetupProperties { SuiteTag = SuiteTypeTag.Premium, Lang = "en", Brand = "NordeVik" };
        }

        [Fact]
        public void PackageExtractionWaitsForThePackageAndTakesItsExitCode()
        {
            string marker = Path.Combine(TestEnv.Root, "extracted");
            // The package in this test is helper.exe, which creates the given file and exits with
            // the given code.
            var package = new InstallMgr(Path.Combine(TestEnv.Root, "Packages"), InstallerTests.Helper, "en", SuiteTypeTag.Premium);
            // the package gets the extraction's arguments, here "FILE CODE"; no newer package is looked for
            Assert.True(package.ExtractIT("\"" + marker + "\" 0 " + SetupArgs.noPkgUpgradeCheck));
            Assert.True(File.Exists(marker));
            // Exit code 2 from the package makes ExtractIT return false.
            Assert.False(package.ExtractIT("\"" + marker + "\" 2 " + SetupArgs.noPkgUpgradeCheck));
        }

        [Fact]
        public void UpgradeEndsOnTheRebootPromptWhateverHappened()
        {
            var upgrade = new MajorUpgradeCU(SuiteTypeTag.Premium, "en", Props());
            // the progress display fails at its first call (the old version stays): the user is still asked to reboot
            int calls = 0;
            // calls++ == 0 holds only on the first call, so only the first progress report throws
            // and later ones do nothing.
            SetupResult result = upgrade.OnPerformAction(progress =>
            {
                if (calls++ == 0)
                {
                    throw new InvalidOperationException("progress");
                }
            });
            Assert.True(result.ResultOk);
            Assert.True(result.ShowRebootButton);
        }

        [Fact]
        public void RemovingAnOlderVersionEndsOnTheRebootPage()
        {
            string marker = Path.Combine(TestEnv.Root, "uninstalled");
            // A single primary package whose uninstaller is helper.exe, told to create the marker
            // and exit with 0.
            var older = new UninstallPkgItem(SetupHelper.PkgName.Root, GlobalVar.PRODUCT_UNINSTALL_ROOT_KEY, GlobalVar.ControlCenterName)
            {
                PrimaryPkg = true,
                UninstallCmd = InstallerTests.Helper,
                UninstallArgs = "\"" + marker + "\" 0"
            };
            // The list holds the package items as objects, and the second argument is passed as
            // null.
            SetupResult result = new SuiteInstall(SuiteTypeTag.Premium, "en", Props()).OnUninstallCompetitors(new List<object> { older }, null);
            Assert.True(File.Exists(marker));
            Assert.True(result.ResultOk);
            Assert.True(result.ShowRebootButton);
        }

        [Fact]
        public void RemovingAnOlderVersionRunsTheUninstallerOfEachOfItsPackages()
        {
            string antiVirus = Path.Combine(TestEnv.Root, "uninstalledAV"), webFilter = Path.Combine(TestEnv.Root, "uninstalledWF");
            var packages = new List<object>();
            foreach (var package in new[] { Tuple.Create(SetupHelper.PkgName.AntiVirus, antiVirus), Tuple.Create(SetupHelper.PkgName.WebFlt, webFilter) })
            {
                // These two items do not set PrimaryPkg; each has its own marker, so both asserts
                // below show that each uninstaller ran.
                packages.Add(new UninstallPkgItem(package.Item1, GlobalVar.PRODUCT_UNINSTALL_ROOT_KEY, GlobalVar.ControlCenterName)
                {
                    UninstallCmd = InstallerTests.Helper,
                    UninstallArgs = "\"" + package.Item2 + "\" 0"
                });
            }
            Assert.True(new SuiteInstall(SuiteTypeTag.Premium, "en", Props()).OnUninstallCompetitors(packages, null).ResultOk);
            Assert.True(File.Exists(antiVirus));
            Assert.True(File.Exists(webFilter));
        }

        private static void RunQuietSetup()
        {
            var ended = new ManualResetEvent(false);
            // Quiet mode, with the prerequisite and install-upgrade checks skipped.
            string[] args = { SetupArgs.quiet, SetupArgs.noPreRequisitesCheck, SetupArgs.noInstallUpgradeCheck };
            // The last callback sets ended when the setup finishes. Whether it came within 60 s is
            // stored for the calling domain.
            InteractivityVM.Instance.FirstLoad(args, null, null, code => ended.Set());
            AppDomain.CurrentDomain.SetData("ended", ended.WaitOne(60000));
        }

        [Fact]
        public void QuietSetupOverAnInstalledVersionRemovesItWithoutAWindow()
        {
            // the setup (a copy of helper.exe) with its packaged uninstaller, and the same version installed;
            // the uninstall string's arguments go to the uninstaller ("FILE CODE")
            string dir = Path.Combine(TestEnv.Root, "QuietSetup");
            string installed = Path.Combine(dir, "Installed");
            // The packaged uninstaller is placed under Externals in the x64 or x86 folder that
            // matches the running OS.
            string externals = Path.Combine(dir, "Externals", Environment.Is64BitOperatingSystem ? "x64" : "x86");
            string marker = Path.Combine(dir, "uninstalled");
            Directory.CreateDirectory(installed);
            Directory.CreateDirectory(externals);
            File.Copy(InstallerTests.Helper, Path.Combine(installed, GlobalVar.ControlCenterName), true);
            File.Copy(InstallerTests.Helper, Path.Combine(dir, "setup.exe"), true);
            File.Copy(InstallerTests.Helper, Path.Combine(externals, "uninstall.exe"), true);
            string prop = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prop.json");
            File.WriteAllText(prop, Prop("Premium", "en"));
            // The registry records the install folder and an uninstall string whose arguments,
            // after the first word, are the marker and exit code 0 that the uninstaller copy
            // receives.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GlobalVar.PRODUCT_UNINSTALL_ROOT_KEY))
            {
                key.SetValue(GlobalVar.InstallLocationRegKey, installed);
                key.SetValue(GlobalVar.UninstallStringRegKey, "uninstall " + marker + " 0");
            }
            // The domain's entry assembly is the copied setup.exe, so the setup looks for its
            // Externals folder beside that copy.
            AppDomain domain = InstallerTests.InDomain(new Dictionary<string, string>(), new Dictionary<string, object>(), RunQuietSetup, Path.Combine(dir, "setup.exe"));
            try
            {
                Assert.True((bool)domain.GetData("ended"));
                Assert.True(File.Exists(marker));
            }
            finally
            {
                AppDomain.Unload(domain);
                // Passing false makes DeleteSubKeyTree skip a key that is already gone instead of
                // throwing.
                Registry.LocalMachine.DeleteSubKeyTree(GlobalVar.PRODUCT_UNINSTALL_ROOT_KEY, false);
                File.Delete(prop);
            }
        }

        private static void QueueContinuedSetup()
        {
            // The continued setup is queued for this domain's own exe (the copied setup.exe) with
            // the arguments "argsFilePath args.txt", and the bool that Create returns is passed
            // back.
            AppDomain.CurrentDomain.SetData("created", SetupHelper.ContinuesInstall.Create(CommonHelper.GetSelfName(), "argsFilePath args.txt"));
        }

        [Fact]
        public void ContinuedSetupIsQueuedForTheCopiedInstallerService()
        {
            // the setup's folder: the setup (a copy of helper.exe), the installer service and the assemblies it loads
            string setupDir = Path.Combine(TestEnv.Root, "SetupFolder");
            Directory.CreateDirectory(setupDir);
            // The installer service and the assemblies it loads are copied into the setup folder
            // so that they can be copied on from there.
            string[] loaded = { GlobalVar.INSTALLER_BIN_NAME, "Jalvivik.Core.dll", "Jalvivik.Common.Net35.dll", "Newtonsoft.Json.dll" };
            foreach (string file in loaded)
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(setupDir, file), true);
            }
            string setup = Path.Combine(setupDir, "setup.exe");
            File.Copy(InstallerTests.Helper, setup, true);
            string[] before;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GlobalVar.CompanyRunRootKey))
            {
                // The value names present before the run let the new RunOnce entry be found with
                // Except.
                before = key.GetValueNames();
            }
            AppDomain domain = InstallerTests.InDomain(new Dictionary<string, string>(), new Dictionary<string, object>(), QueueContinuedSetup, setup);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GlobalVar.CompanyRunRootKey))
            {
                // SingleOrDefault gives null if no new value or more than one was added, and the
                // null check in finally avoids deleting nothing.
                string name = key.GetValueNames().Except(before).SingleOrDefault();
                try
                {
                    Assert.True((bool)domain.GetData("created"));
                    Assert.StartsWith("RunOnce_", name);
                    // The run entry holds the quoted setup path followed by the arguments given to
                    // Create.
                    Assert.Equal("\"" + setup + "\" argsFilePath args.txt", (string)key.GetValue(name));
                    // The service copy's folder name is the brand name, an underscore, and the
                    // part of the value name after "RunOnce_", under InstSrv in the stored data
                    // folder.
                    string copy = Path.Combine(Directories.GetStoredDataFolder(), "InstSrv", GlobalVar.BRAND_NAME_NO_SPACES + "_" + name.Substring("RunOnce_".Length));
                    Assert.All(loaded, file => Assert.True(File.Exists(Path.Combine(copy, file)), file));
                }
                finally
                {
                    AppDomain.Unload(domain);
                    if (name != null)
                    {
                        key.DeleteValue(name, false);
                    }
                }
            }
        }
    }
}
