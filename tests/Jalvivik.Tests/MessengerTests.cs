/*
 * Tests the messenger's start and its reporting of user actions against FakeMessagesService, a WCF
 * service that the test class hosts in its own process. The fixture is shared by every test in the
 * class, while the constructor stores the web message "ipm-1" and the scan-report card "v2-1"
 * again before each test. Load calls the messenger singleton's FirstLoad and reports which window
 * model it chose. The last test runs the service's controller in a separate domain, picks up the
 * protection card it queued, hands that card to the fake service, and then drives it through the
 * messenger.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ControlCenterSrv;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.MessangerTng.VM;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Messages.Types;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.TaskSchedular;
using Xunit;

namespace Jalvivik.Tests
{
    /// <summary>
    /// The service's MessagesService as the messenger sees it: prepared messages by ID, and the
    /// user actions the messenger reports.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FakeMessagesService : IMessagesService, IDisposable
    {
        /// <summary>
        /// Answers for GetMessage by message ID; an ID missing here makes GetMessage return null.
        /// </summary>
        public readonly Dictionary<string, InProductMessage> Messages = new Dictionary<string, InProductMessage>();
        public readonly Dictionary<string, InProductMessageV2> MessagesV2 = new Dictionary<string, InProductMessageV2>();
        /// <summary>
        /// Every message passed to ReportUserActionsV2, in call order; tests clear it before the
        /// action they check.
        /// </summary>
        public readonly List<InProductMessageV2> Reported = new List<InProductMessageV2>();
        /// <summary>
        /// Counts GetMessage and GetMessageV2 calls only, so a test can prove that the service was
        /// not asked.
        /// </summary>
        public int Calls;
        private readonly ServiceHost _host;

        public FakeMessagesService()
        {
            // Hosting this instance requires InstanceContextMode.Single, as set on the class; the
            // endpoint address is the configured ControlCenterBaseAddress with "MessagesService"
            // added.
            _host = new ServiceHost(this);
            _host.AddServiceEndpoint(typeof(IMessagesService), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue },
                ConfigurationManager.AppSettings["ControlCenterBaseAddress"] + "MessagesService");
            _host.Open();
        }

        public void Dispose() => _host.Close();

        public InProductMessage GetMessage(string messageID) { Calls++; return Messages.TryGetValue(messageID, out var m) ? m : null; }
        public InProductMessageV2 GetMessageV2(string messageID, int callerProcessID) { Calls++; return MessagesV2.TryGetValue(messageID, out var m) ? m : null; }
        public bool ReportUserActionsV2(InProductMessageV2 message) { Reported.Add(message); return true; }
        public bool DeleteMessageV2(string messageID) => true;
        public bool ShowMessage(string messageID) => true;
        public bool SetMessageResult(string messageID, MessageResult messageResult) => true;
        public string List(string nodeId, ProductType productType) => null;
        public List<string> RequestMessage(ProductType productType, MessageRequestType messageType) => null;
    }

    public class MessengerTests : IClassFixture<FakeMessagesService>
    {
        private readonly FakeMessagesService _service;

        public MessengerTests(FakeMessagesService service)
        {
            TestEnv.Init();
            _service = service;
            // The fixture outlives each test, so these entries are written again every time and
            // overwrite anything an earlier test changed.
            _service.Messages["ipm-1"] = new InProductMessage { MessageId = "ipm-1", Content = "https://127.0.0.1/ipm?id=1", DialogWidth = 600, DialogHeight = 400 };
            var report = new ShowScanReportIPM();
            report.UIItems = new List<UIItem>
            {
                new UIItem { ID = ActionID.DontShowNextTime, Text = "Don't show again" },
                new UIItem { ID = ActionID.ViewScanReport, Text = "View report" },
                new UIItem { ID = ActionID.Dismiss, Text = "Dismiss", Selected = true },
            };
            _service.MessagesV2["v2-1"] = new InProductMessageV2 { ID = "v2-1", EventType = EventType.ShowScanReport, DialogTitle = "Scan", Message = "1 threat was removed", PrivateData = report.ToJson() };
        }

        /// <summary>Runs the messenger's start as App does, returning which window it would load.</summary>
        private static (bool ok, object main, object login, object v2) Load(params string[] args)
        {
            object main = null, login = null, v2 = null;
            // InteractivityVM.Instance is the same object on every call in this domain, so each
            // Load calls FirstLoad again on it. Only the callback for the window it picks sets a
            // value; the others stay null.
            bool ok = InteractivityVM.Instance.FirstLoad(args, vm => main = vm, vm => login = vm, vm => v2 = vm, name => { }, out int exitCode);
            // A zero exit code is expected even when FirstLoad returns false, as it does for the
            // unknown ID.
            Assert.Equal(0, exitCode);
            return (ok, main, login, v2);
        }

        [Fact]
        public void ServiceArgumentsSelectTheMessageKind()
        {
            // A message dialog is told by its arguments alone: the service is not asked.
            int calls = _service.Calls;
            var dialog = Load("showMessageDialog", "Scan finished", "noSIcheck");
            var dialogVm = Assert.IsType<MainWindowVM>(dialog.main);
            Assert.True(dialogVm.pnlMessage_Visible);
            Assert.Equal("Scan finished", dialogVm.lblMessage_Text);
            Assert.Equal(calls, _service.Calls);

            // A message ID the service knows as a web message: the main window's browser page.
            var ipm = Load("ipm-1", "noSIcheck");
            var ipmVm = Assert.IsType<MainWindowVM>(ipm.main);
            Assert.True(ipm.ok && ipmVm.pnlBrowser_Visible);
            Assert.Equal("https://127.0.0.1/ipm?id=1", ipmVm.browserMessage_Source);
            Assert.Null(ipm.v2);

            // Unknown as a web message, known as a V2 card: the card window with its panel.
            var v2 = Load("v2-1", "noSIcheck");
            Assert.True(v2.ok);
            Assert.Null(v2.main);
            Assert.True(Assert.IsType<MessageV2VM>(v2.v2).pnlShowScanReport_Visible);

            // Known to neither: nothing is shown and the start fails.
            var unknown = Load("nobody", "noSIcheck");
            Assert.False(unknown.ok);
            Assert.True(unknown.main == null && unknown.login == null && unknown.v2 == null);
        }

        [Fact]
        public void V2CardUserActionIsReportedToService()
        {
            var vm = Assert.IsType<MessageV2VM>(Load("v2-1", "noSIcheck").v2);
            bool closed = false;
            vm.CloseWindowRequest += (s, e) => closed = true;
            _service.Reported.Clear();

            // The command parameter names the clicked button; the expected result is a single
            // report with that item selected and Dismiss cleared, followed by a request to close
            // the window.
            vm.btnScanReport_Click.Execute("ViewReport");

            InProductMessageV2 sent = Assert.Single(_service.Reported);
            Assert.Equal("v2-1", sent.ID);
            List<UIItem> items = new ShowScanReportIPM(sent.PrivateData).UIItems;
            Assert.True(items.Single(i => i.ID == ActionID.ViewScanReport).Selected);
            Assert.False(items.Single(i => i.ID == ActionID.Dismiss).Selected);
            Assert.True(closed);
        }

        /// <summary>
        /// The service's side in a domain of its own (its entitlement and message queue are static), on the suite with
        /// every feature (its SuiteTypes): web threat protection was turned off six days ago; the service's resources
        /// and trial are loaded and the scheduler's six-hour tick reaches the controller, whose check asks the
        /// antivirus subscription (AM) of the trial.
        /// </summary>
        private static void PushEnableProtectionCard()
        {
            // Both times are set to six days ago, before the scheduler tick that is meant to raise
            // the alert.
            long then = DateTime.Now.AddDays(-6).Ticks;
            RegHelper.SetValue(GlobalVar.MalwarePluginRootKey, "ProtectionStatusAlerter", NewtonsoftHelper.SerializesObject(
                new ProtectionStatusAlerter(FeatureType.MalwarePluginFeature) { LastDisableTime = then, LastAlertTime = then }));
            RegHelper.SetValue(GlobalVar.ProductRootKey, "SuiteTypes", "tdults");
            try
            {
                // The resources, directories and entitlement are loaded before the tick, since the
                // controller's check reads the trial's subscription.
                ResourceMgr.Instance.Init();
                Directories.Init(false);
                EntitlementMgr.Load(true);
                new Controller().OnSchedulerNotify(new RunTaskArgs(Protocol.Schedular.SchedularChannelID, CBType.SIX_HOURS_TIMER, null));
                InProductMessageV2 card = MessagesMgr.GetMessagesByEventTypeV2(EventType.ShowEnableProtection).FirstOrDefault(m => m.FeatureType == FeatureType.MalwarePluginFeature);
                // The card goes back as a JSON string, so only a string crosses the domain
                // boundary; null means no card was queued for this feature.
                AppDomain.CurrentDomain.SetData("card", card == null ? null : NewtonsoftHelper.SerializesObject(card));
            }
            finally
            {
                // Clean-up removes the suite setting and re-enables protection, so other tests do
                // not see disabled protection.
                RegHelper.DeleteRegistryValue(GlobalVar.ProductRootKey, "SuiteTypes");
                ProtectionStatusAlerter.SetProtectionEnabled(FeatureType.MalwarePluginFeature);
            }
        }

        [Fact]
        public void EnableProtectionCardFromTheService_IsShownAndItsEnableIsReported()
        {
            // No extra settings are given and the default helper is the entry; the domain exists
            // only to keep the service's static entitlement and queue apart from this one.
            AppDomain domain = InstallerTests.InDomain(new Dictionary<string, string>(), new Dictionary<string, object>(), PushEnableProtectionCard);
            string json = (string)domain.GetData("card");
            // The domain is unloaded before the assertions, so a missing card still leaves no
            // domain behind.
            AppDomain.Unload(domain);
            Assert.NotNull(json);
            var card = NewtonsoftHelper.DeserializeObject<InProductMessageV2>(json);
            // Storing the card in the fake service lets the messenger fetch it by ID, as it would
            // from the real service.
            _service.MessagesV2[card.ID] = card;

            var vm = Assert.IsType<MessageV2VM>(Load(card.ID, "noSIcheck").v2);
            Assert.True(vm.pnlEnableProtection_Visible);
            // The button text must match the card's own EnableProtection item, and must not be
            // empty.
            Assert.Equal(new ShowEnableProtectionIPM(card.PrivateData).UIItems.Single(i => i.ID == ActionID.EnableProtection).Text, vm.btnEnableProtection_Text);
            Assert.False(string.IsNullOrEmpty(vm.btnEnableProtection_Text));

            _service.Reported.Clear();
            vm.btnEnableProtection_Click.Execute("EnableProtection");
            InProductMessageV2 sent = Assert.Single(_service.Reported);
            Assert.Equal(EventType.ShowEnableProtection, sent.EventType);
            Assert.True(new ShowEnableProtectionIPM(sent.PrivateData).UIItems.Single(i => i.ID == ActionID.EnableProtection).Selected);
        }
    }
}
