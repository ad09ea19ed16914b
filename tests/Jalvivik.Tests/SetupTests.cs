using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Jalvivik.ObjectModule.Setup;
using Jalvivik.Setup.VM;
using Xunit;

namespace Jalvivik.Tests
{
    /// <summary>
    /// Issue 16: the setup engine's choice of setup type and the welcome page's verification question.
    /// </summary>
    public class SetupTests
    {
        public SetupTests()
        {
            TestEnv.Init();
        }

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
            string dir = Path.GetDirectoryName(typeof(SetupMgr).Assembly.Location);
            var cases = (string[])AppDomain.CurrentDomain.GetData("cases");
            var results = new string[cases.Length / 2];
            for (int i = 0; i < results.Length; i++)
            {
                File.WriteAllText(Path.Combine(dir, "prop.json"), cases[2 * i]);
                try
                {
                    results[i] = SetupMgr.Get(cases[2 * i + 1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).GetType().Name;
                }
                catch (Exception ex)
                {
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
                AppDomain.Unload(domain);
                File.Delete(Path.Combine(dir, "prop.json"));
            }
        }

        [Fact]
        public void VerificationAcceptsTheRightAnswerAndFailsAfterThreeWrongOnes()
        {
            InteractivityVM setup = InteractivityVM.Instance;
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var finished = (AutoResetEvent)typeof(InteractivityVM).GetField("_waitWelcomePageToFinish", flags).GetValue(setup);
            FieldInfo verified = typeof(InteractivityVM).GetField("_verifed", flags);

            var page = new WelcomePageVM();
            page.btnGetNewVerificationQuestion.Execute(null);
            VerificationQA qa = page.VerificationQA;
            qa.Answer = (int.Parse(qa.Question1) + int.Parse(qa.Question2)).ToString();
            page.btnConfirmVerification_Click.Execute(null);
            Assert.True(finished.WaitOne(0));
            Assert.True((bool)verified.GetValue(setup));

            page = new WelcomePageVM();
            page.btnGetNewVerificationQuestion.Execute(null);
            for (int i = 0; i < 3; i++)
            {
                Assert.False(finished.WaitOne(0));
                qa = page.VerificationQA;
                qa.Answer = (int.Parse(qa.Question1) + int.Parse(qa.Question2) + 1).ToString();
                page.btnConfirmVerification_Click.Execute(null);
                if (i < 2)
                {
                    Assert.True(page.pnlVerificationError_Visible);
                }
            }
            Assert.True(finished.WaitOne(0));
            Assert.False((bool)verified.GetValue(setup));
        }
    }
}
