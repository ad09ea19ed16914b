using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IPC.Client.Lib;
using IPC.Client.Lib.Models;
using IPC.Core.Enums;
using IPC.Core.Models;
using Jalvivik.Common;
using Jalvivik.ControlCenter.Net;
using Jalvivik.DAL;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Features;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.ApplicationControl;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.ScamDetector;
using Jalvivik.ObjectModule.TaskSchedular;
using Xunit;
using Protocol = Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.Tests
{
    // Feature jobs driven through the service's FeaturesService, as the console's WCF calls reach it.
    public class FeaturesTests : IClassFixture<FeaturesTests.Started>
    {
        // One service for the class, started as the service program starts it (the entitlement, here the
        // product's default trial, is loaded before the features) and stopped at the end.
        public class Started : IDisposable
        {
            public readonly FeaturesService Service;

            public Started()
            {
                TestEnv.Init();
                Environment.SetEnvironmentVariable("FIREWALL_STATE_FILE", Path.Combine(TestEnv.Root, "firewall-profiles.txt"));
                Directories.Init(false);
                EntitlementMgr.Load(true);
                Service = new FeaturesService();
                Service.OnStart();
            }

            public void Dispose()
            {
                Service.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        readonly FeaturesService _service;

        public FeaturesTests(Started started)
        {
            _service = started.Service;
        }

        // Opens a queue as its reader (the engine for ODListener, the service's IpcManager for ControlCenterHigh).
        static SMIPC OpenQueue(string name, uint size, BlockingCollection<string> received)
        {
            var queue = new SMIPC();
            Assert.True(queue.Create2(SMIPC.Endpoint.Server, name, size, (channel, data) => received.Add(data)));
            return queue;
        }

        static List<string> Subtypes(BlockingCollection<string> received, string channel = null)
        {
            var subtypes = new List<string>();
            string packet;
            while (received.TryTake(out packet, 1000))
            {
                var got = GenericPacket.GetPacketEx(packet);
                if (channel == null || got.channelid == channel)
                    subtypes.Add(got.subtype);
            }
            return subtypes;
        }

        [Fact]
        public void FirewallProfiles_ReportTheirOwnStateAndFollowASwitch()
        {
            Assert.Equal(Protection.On, _service.GetProtectionStatus(FeatureType.PublicWindowsFirewallFeature));

            Assert.True(_service.SetProtectionStatus(FeatureType.PrivateWindowsFirewallFeature, Protection.Off));
            Assert.Equal(Protection.Off, _service.GetProtectionStatus(FeatureType.PrivateWindowsFirewallFeature));
            Assert.Equal(Protection.On, _service.GetProtectionStatus(FeatureType.PublicWindowsFirewallFeature));
            Assert.Contains(_service.IsSecured(FeatureType.PrivateWindowsFirewallFeature).RemediationList, r => r.Key == RemediationCommand.WindowsFirewallProtectionWarning);

            // "Fix now" (SecureProductNow runs SecureNow on each unsecured feature) turns the profile back on.
            Assert.True(_service.GetFeature(_service.FeatureToType(FeatureType.PrivateWindowsFirewallFeature)).SecureNow());
            Assert.Equal(Protection.On, _service.GetProtectionStatus(FeatureType.PrivateWindowsFirewallFeature));
            Assert.DoesNotContain(_service.IsSecured(FeatureType.PrivateWindowsFirewallFeature).RemediationList, r => r.Key == RemediationCommand.WindowsFirewallProtectionWarning);
        }

        [Fact]
        public void AntiVirusPolicy_SetIsReadBackAndTheEngineIsTold()
        {
            var engine = new BlockingCollection<string>();
            using (OpenQueue(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, engine))
            {
                var request = new List<string> { Protocol.AVScanner.SubTypeROIScheduledTask };
                var task = new TaskSchedularSetting(_service.GetPolicies(FeatureType.AntiVirusFeature, request)[0]);
                var flipped = task.Enabled == Protection.On ? Protection.Off : Protection.On;
                task.Enabled = flipped;

                Assert.True(_service.SetPolicies(FeatureType.AntiVirusFeature, new List<string> { task.ToJson() }));

                Assert.Equal(flipped, new TaskSchedularSetting(_service.GetPolicies(FeatureType.AntiVirusFeature, request)[0]).Enabled);
                Assert.Contains(Protocol.Generic.OnSettingsChangeRequest, Subtypes(engine));
            }
        }

        // The product's own trial, as the service loads it at start: AV, tune-up and VPN are entitled for its
        // days (trial and grace), and nothing is activated, so backup still asks for activation.
        [Fact]
        public void DefaultTrial_EntitlesItsFeaturesForItsDaysWithoutActivation()
        {
            string reason;
            Assert.True(_service.IsEntitled(FeatureType.AntiVirusFeature, null, out reason));
            foreach (var comp in new[] { EntitlementComp.AM, EntitlementComp.PT, EntitlementComp.VPN })
            {
                Assert.True(EntitlementMgr.IsEntitled(ProductType.SuiteProduct, comp, "test", false, out reason));
                Assert.True(EntitlementMgr.GetDaysToExpiration(ProductType.SuiteProduct, comp, out int days, out bool alerted));
                Assert.Equal(EntitlementDef.TrialPriodDaysDefaultVal + EntitlementDef.GraceExpirationDays, days);
            }
            Assert.False(EntitlementMgr.IsActivated(ProductType.SuiteProduct, EntitlementComp.CO));
        }

        // The tune-up component licenses both tune-up features: the trial's PT entitles the vulnerability scan
        // too, so the service does not disable it at start.
        [Fact]
        public void DefaultTrial_TuneupComponentEntitlesTheVulnerabilityFeature()
        {
            var features = EntitlementMgr.GetFeatureTypes(ProductType.SuiteProduct, false, false);

            Assert.Contains(FeatureType.TuneupFeature, features);
            Assert.Contains(FeatureType.VulnerabilityFeature, features);
        }

        // The console's schedule page names its policy ManualScanScheduler: it is the AV feature's full-scan
        // task. When the scheduler hands the task back, the scan passes the licence check on the trial and is
        // answered from there (the engine's services are not running here), not "not entitled".
        [Fact]
        public void ScanSchedule_SetFromTheConsole_FiresAScanPastTheTrialLicence()
        {
            var request = new List<string> { Protocol.AVScanner.SubTypeFullScanScheduledTask };
            var task = new TaskSchedularSetting(_service.GetPolicies(FeatureType.ManualScanScheduler, request)[0]);
            task.Type = TaskScheduleType.Daily;
            task.Enabled = Protection.On;
            _service.SetPolicies(FeatureType.ManualScanScheduler, new List<string> { task.ToJson() });
            var stored = new TaskSchedularSetting(_service.GetPolicies(FeatureType.AntiVirusFeature, request)[0]);
            Assert.Equal(TaskScheduleType.Daily, stored.Type);

            var engine = new BlockingCollection<string>();
            var console = new BlockingCollection<string>();
            using (OpenQueue(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, engine))
            using (OpenQueue(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, console))
            {
                _service.GetFeature(_service.FeatureToType(FeatureType.ManualScanScheduler))
                    .OnSchedulerNotify(new RunTaskArgs(stored.TaskID, CBType.SendTaskScheduler, stored));

                string answer;
                Assert.True(console.TryTake(out answer, 5000));
                Assert.False(GenericPacket.GetPacketEx(answer).NotEntitled);
                Assert.Equal(0, engine.Count);
            }
        }

        // /deactivate /Firewall and /Prevention reach the suite's deactivation, which is refused (the licence
        // server refuses it; here no cloud runs).
        [Fact]
        public void Deactivate_FirewallAndPrevention_ReachTheSuiteDeactivation()
        {
            Assert.False(_service.UnInstall(FeatureType.DeactivateFireWall));
            Assert.False(_service.UnInstall(FeatureType.DeactivatePrevention));
        }

        [Fact]
        public void AntiVirusScanNow_WithoutDataAnswersAnErrorOnItsChannel()
        {
            var console = new BlockingCollection<string>();
            using (OpenQueue(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, console))
            {
                var channel = Guid.NewGuid().ToString();

                _service.ScanNow(FeatureType.AntiVirusFeature, channel, "");

                string answer;
                Assert.True(console.TryTake(out answer, 5000));
                var response = GenericPacket.GetPacketEx(answer);
                Assert.Equal(channel, response.channelid);
                Assert.Equal(Protocol.AVScanner.SubTypeScannerResponse, response.subtype);
                Assert.Equal(Protocol.Result.Failed, response.Result);
            }
        }

        // The console's custom scan page saves its tasks as one snapshot (CustomScanModel.ToDA, CustomScansVM.SaveScan).
        static string SaveCustomScan(FeaturesService service, params string[] paths)
        {
            var task = new AVTaskSchedularSetting(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeCustomScanScheduledTask, Protocol.AVScanner.AVPoliciesChannelID);
            task.CreateTask(false, "Folders", Guid.NewGuid().ToString(), Protection.Off, TaskScheduleType.Daily, ObjectModule.Common.TaskVisibilityType.LaunchedMaximized, 0, 15, 0);
            task.ScanPaths = paths.ToList();
            var snapshot = new TaskSchedularCustomScanSettings<AVTaskSchedularSetting>(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeCustomScanSnapshot, Protocol.Schedular.AVSCustomScanScheduledID);
            snapshot.CustomScansSnapshot = new List<AVTaskSchedularSetting> { task };
            // SetPolicies answers with the engine's answer to the settings change; no engine runs here.
            service.SetPolicies(FeatureType.AntiVirusFeature, new List<string> { snapshot.ToJson() });
            return task.TaskID;
        }

        // ScanNow(custom, TaskID) finds the saved task and hands its folders to the scan viewer in a request file.
        [Fact]
        public void AntiVirusCustomScan_SavedTaskIsFoundAndItsFoldersGoToTheViewer()
        {
            string[] folders = { Path.Combine(TestEnv.Root, "CustomA"), Path.Combine(TestEnv.Root, "CustomB") };
            string taskID = SaveCustomScan(_service, folders);
            string[] before = Directory.GetFiles(Directories.GetStoredDataTempFolder(), "*_RequestPerformScan.dat");

            var request = new AVScanRequestPacket(Guid.NewGuid().ToString()) { TaskID = taskID };
            request.SetCustomScanMode();
            _service.ScanNow(FeatureType.AntiVirusFeature, taskID, request.ToJson());

            string file = Directory.GetFiles(Directories.GetStoredDataTempFolder(), "*_RequestPerformScan.dat").Except(before).Single();
            Assert.Equal(folders, AVScanRequestPacket.GetRequestPacket(GenericPacket.Load(file, true).ToJson(), Protocol.RequestedByManagementConsole).GetScanPaths());
        }

        // A saved snapshot replaces the tasks stored before it: their files are deleted.
        [Fact]
        public void AntiVirusCustomScans_AReplacedTaskIsDeleted()
        {
            string replaced = SaveCustomScan(_service, TestEnv.Root);
            Assert.True(File.Exists(TaskSchedularSetting.GetTaskFilePath(replaced)));

            SaveCustomScan(_service, TestEnv.Root);

            Assert.False(File.Exists(TaskSchedularSetting.GetTaskFilePath(replaced)));
        }

        [Fact]
        public void AntiVirusScanControls_ReachTheEngineOnTheScansChannel()
        {
            var engine = new BlockingCollection<string>();
            using (OpenQueue(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, engine))
            {
                var channel = Guid.NewGuid().ToString();

                Assert.True(_service.SuspendScanNow(FeatureType.AntiVirusFeature, channel));
                Assert.True(_service.ResumeScanNow(FeatureType.AntiVirusFeature, channel));
                Assert.True(_service.CancelScanNow(FeatureType.AntiVirusFeature, channel));

                Assert.Equal(new List<string> { Protocol.ControlCenter.SuspendScanRequest, Protocol.ControlCenter.ResumeScanRequest, Protocol.ControlCenter.StopScanRequest },
                    Subtypes(engine, channel));
            }
        }

        // The definition update and its cancel go to the updater, not to the scanner.
        [Fact]
        public void AntiVirusUpdateNow_AndItsCancelReachTheUpdater()
        {
            var updater = new BlockingCollection<string>();
            var engine = new BlockingCollection<string>();
            using (OpenQueue(Protocol.SMQueues.UpdaterHighQueueName, Protocol.SMQueues.UpdaterQueueSizeBytes, updater))
            using (OpenQueue(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, engine))
            {
                var channel = Guid.NewGuid().ToString();

                Assert.True(_service.UpdateNow(FeatureType.AntiVirusFeature, channel, true));
                Assert.True(_service.CancelUpdateNow(FeatureType.AntiVirusFeature, channel));

                Assert.Equal(new List<string> { Protocol.Updater.SubTypeAVSigUpdateRequest, Protocol.Updater.SubTypeAVSigUpdateCancelRequest }, Subtypes(updater, channel));
                Assert.Empty(Subtypes(engine, channel));
            }
        }

        // A product update asked for while a reboot is pending: the updater answers on the caller's channel.
        [Fact]
        public void ProductUpdate_WhileARebootIsPending_IsAnsweredOnItsChannel()
        {
            var controlCenter = new BlockingCollection<string>();
            using (OpenQueue(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, controlCenter))
            {
                var channel = Guid.NewGuid().ToString();
                Assert.True(SetupHelper.PendingRebootFlag.Set("FeaturesTests"));
                try
                {
                    Assert.False(UpdaterMgr.Instance.UpdateNow2(ProductType.SuiteProduct, channel, new Gateway.CheckProductUpdate.UpdateCheckResponse2()));
                }
                finally
                {
                    SetupHelper.PendingRebootFlag.Delete();
                }

                Assert.Contains(Protocol.Updater.SubTypeProductUpdate, Subtypes(controlCenter, channel));
            }
        }

        // A completed definition update, as the service stores the updater's answer, is in the AV update history.
        [Fact]
        public void AntiVirusHistory_ListsACompletedDefinitionUpdate()
        {
            var update = new UpdaterPacket();
            update.SetHeader(Protocol.Updater.Type, Protocol.Updater.SubTypeAVSigUpdate, Guid.NewGuid().ToString());
            update.Status = Protocol.Status.Completed;
            update.Result = Protocol.Result.Succeeded;
            update.AddBooleanValue(Protocol.Val, true);
            update.AddValue("SigVersion", "7");
            Assert.True(ProductDAL.StorePacket(update, CommonDAL.ProductDataBaseFilePath));

            var history = _service.GetHistoryRecords(FeatureType.AntiVirusFeature, "100").Select(r => new GenericPacket(r)).ToList();
            Assert.Contains(history, r => r.channelid == update.channelid && r.GetValue("SigVersion", "") == "7");
        }

        static GenericPacket Detection(string scanId, string detectionId, bool stillValid)
        {
            var p = new GenericPacket(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeMalwareDetectPacket, scanId);
            p.AddValue("DetectionID", detectionId);
            p.AddValue("ItemPath", "/tmp/eicar.com");
            p.AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            p.AddIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeShellScan);
            p.AddBooleanValue("ItemStillValid", stillValid);
            p.AddIntValue("ObjectActionFlags", (int)AVUtils.ObjectActionFlags.objectActionAskUserRemediation);
            return p;
        }

        // Remediate works only on detections whose file the engine reported as still there (ItemStillValid);
        // the engine's answer to the remediation scan files the quarantine id under the detection, where the
        // quarantine list finds it. (The valid case then stores the user's action through the net.pipe client,
        // which Mono lacks.)
        [Fact]
        public void AntiVirusRemediate_NeedsAValidDetectionAndItsAnswerFilesTheQuarantineId()
        {
            string scanId = Guid.NewGuid().ToString(), detectionId = Guid.NewGuid().ToString();
            Assert.True(AntiVirusDAL.StorePacket(Detection(scanId, detectionId, false)));
            var conclude = new GenericPacket(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeConcludeScanPacket, scanId);
            conclude.AddIntValue("MalwaresDetected", 1);
            Assert.True(AntiVirusDAL.StorePacket(conclude));

            var answer = _service.ExecuteActions(FeatureType.AntiVirusFeature, new List<RequestActionItem> { new RequestActionItem("", scanId, detectionId, "", RequestedAction.Remediate) });
            Assert.Null(answer.Single().RequestExecutePacket);
            Assert.Equal(ReportSeverity.Medium, answer.Single().ReportLine.Severity);

            var quarantined = Detection(Guid.NewGuid().ToString(), detectionId, false);
            quarantined.AddBooleanValue("RemediateScan", true);
            quarantined.AddBooleanValue("ScanInvokedByRemediationScanAPI", true);
            quarantined.AddValue("SourceScanID", scanId);
            quarantined.AddBooleanValue("Quarantined", true);
            quarantined.AddValue("QuarantineID", "q-" + detectionId);
            quarantined.AddIntValue("ObjectActionFlags", (int)AVUtils.ObjectActionFlags.objectActionQuarantined);
            Assert.True(AntiVirusDAL.StorePacket(quarantined));
            Assert.Equal("q-" + detectionId, AntiVirusDAL.DetectionIDToQurantineID(detectionId));
            Assert.Equal(AVUtils.ObjectActionFlags.objectActionQuarantined, AntiVirusDAL.GetDetectionPacketAndAttribute(detectionId, out DBAttribute attribute).ObjectActions);
        }

        // The console's VPN page polls the VPN overview; it answers with the VPN's status (the
        // feature enabled, as a suite with the VPN has it).
        [Fact]
        public void VPNOverview_AnswersTheVPNStatus()
        {
            var vpn = _service.GetFeature(typeof(VPNFeature));
            bool disabled = vpn._disabled;
            vpn._disabled = false;
            try
            {
                var overview = _service.GetOverviewData(FeatureType.VPNFeature);

                Assert.Equal(VPNManager.VpnStatus.ToString(), overview[GlobalVar.OverviewPagesAttributes.VPN.vpnStatus]);
            }
            finally
            {
                vpn._disabled = disabled;
            }
        }

        // "Fix now" as the console sends it, in a domain of its own on the suite with every feature (its SuiteTypes)
        // while the VPN is not connected: the VPN's SecureNow throws, the fix still ends with its completion on the
        // console's channel, and the next "Fix now" is taken.
        private static void SecureNowTwice()
        {
            RegHelper.SetValue(GlobalVar.ProductRootKey, "SuiteTypes", "tdults");
            Directories.Init(false);
            EntitlementMgr.Load(true);
            var service = new FeaturesService();
            var console = new BlockingCollection<string>();
            var completions = new List<string>();
            try
            {
                service.OnStart();
                using (OpenQueue(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, console))
                {
                    for (int i = 0; i < 2; i++)
                    {
                        service.SecureProductNow(ProductType.SuiteProduct, Protocol.ControlCenter.SecureNowChannelID);
                        var packet = new SecureNowPacket();
                        string data;
                        while (!packet.IsRemediationCompleted && console.TryTake(out data, 30000))
                        {
                            packet.Reset();
                            packet.GetPacket(data);
                            if (packet.subtype == Protocol.ControlCenter.SubTypeFixNowResponse && packet.FeatureType == FeatureType.UnknownFeature && !packet.IsRemediationCompleted)
                                AppDomain.CurrentDomain.SetData("unsecured", string.Join(",", packet.UnSecuredFeatures));
                        }
                        if (packet.IsRemediationCompleted)
                            completions.Add(packet.Status);
                        Thread.Sleep(500);
                    }
                }
            }
            finally
            {
                service.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
                RegHelper.DeleteRegistryValue(GlobalVar.ProductRootKey, "SuiteTypes");
                AppDomain.CurrentDomain.SetData("completions", string.Join(",", completions));
            }
        }

        [Fact]
        public void SecureProductNow_WithTheVPNUnsecured_CompletesAndTakesTheNextRequest()
        {
            AppDomain domain = InstallerTests.InDomain(new Dictionary<string, string>(), new Dictionary<string, object>(), SecureNowTwice);
            string unsecured = (string)domain.GetData("unsecured"), completions = (string)domain.GetData("completions");
            AppDomain.Unload(domain);
            Assert.Contains(FeatureType.VPNFeature.ToString(), unsecured.Split(','));
            Assert.Equal(Protocol.Status.Completed + "," + Protocol.Status.Completed, completions);
        }

        // The antivirus' Security Center reporter started in a domain of its own with the integration on (this
        // build's LocalConfig has it off): it tells the reporter (cawsc2) the state under the trial's AM licence.
        private static void StartWscReporter()
        {
            LocalConfig.DisableWSCIntegration = false;
            Directories.Init(false);
            EntitlementMgr.Load(true);
            new WscSubFeature().OnStart();
        }

        [Fact]
        public void WscReporter_IsToldTheLicenceStateAtStart()
        {
            string state = Path.Combine(TestEnv.Root, "wsc-state.txt");
            Environment.SetEnvironmentVariable("WSC_STATE_FILE", state);
            AppDomain domain = InstallerTests.InDomain(new Dictionary<string, string>(), new Dictionary<string, object>(), StartWscReporter);
            try
            {
                for (int i = 0; i < 150 && !File.Exists(state); i++)
                {
                    Thread.Sleep(100);
                }
                string told = File.ReadAllText(state);
                Assert.StartsWith("updatestatus=AVPlus ", told);
                Assert.DoesNotContain("Expired", told);
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("WSC_STATE_FILE", null);
            }
        }

        // The VPN app installed where the VPN feature looks for it (Program Files; under Mono the
        // environment names it) is the one VPNManager starts: it comes up hidden and answers its pipe.
        [Fact]
        public void VPNApp_InstalledWhereTheFeatureLooksIsStartedByTheManager()
        {
            string folder = Path.Combine(TestEnv.Root, "ProgramFiles", "PureVPN");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VpnAppStub.exe"), Path.Combine(folder, GlobalVar.PureVPNAppName), true);
            File.WriteAllText(Path.Combine(folder, "IPC.Client.Lib.dll"), "");
            File.WriteAllText(Path.Combine(folder, "IPC.Core.dll"), "");
            Environment.SetEnvironmentVariable("ProgramFiles", Path.GetDirectoryName(folder));
            Environment.SetEnvironmentVariable("VPNAPP_LOCATIONS", "de:Germany:Berlin");
            // A pipe of this test's own, apart from other runs on the machine.
            string sdkPipe = ClientPipe.PipeName;
            ClientPipe.PipeName = "VPNAppPipe." + System.Diagnostics.Process.GetCurrentProcess().Id;
            Environment.SetEnvironmentVariable("VPNAPP_PIPE", ClientPipe.PipeName);
            var pipe = new ClientPipe();
            try
            {
                Assert.True(CommonHelper.IsBrandPureVPNInstalled() && CommonHelper.IsBrandPureVPNIPCLibrariesAvailable());
                Assert.True(VPNManager.LaunchVPNApp("noUI"));

                var answers = new BlockingCollection<string>();
                pipe.MessageReceived += (s, e) => answers.Add(e.Message);
                for (int i = 0; i < 3 && !pipe.IsConnected; i++)
                {
                    pipe.ConnectAsync(false).Wait();
                }
                Assert.True(pipe.IsConnected, "the VPN app did not open its pipe");
                Assert.True(pipe.SendEncryptedMessage(IPCCommands.GetCurrentStatus, "status", null));
                string answer;
                Assert.True(answers.TryTake(out answer, 5000));
                var status = answer.DeserializeObject<IpcStatusLogger>().Data.DeserializeObject<AppStatus>();
                Assert.Equal(IPC.Client.Lib.Enums.AppState.Minimized, status.AppState);
            }
            finally
            {
                pipe.SendEncryptedMessage(IPCCommands.ShutDownApplication, "end", null);
                pipe.ClosePipe();
                Environment.SetEnvironmentVariable("ProgramFiles", null);
                Environment.SetEnvironmentVariable("VPNAPP_LOCATIONS", null);
                Environment.SetEnvironmentVariable("VPNAPP_PIPE", null);
                ClientPipe.PipeName = sdkPipe;
                Directory.Delete(folder, true);
            }
        }

        // The console's first load asks the suite's properties and home notices of the suite's product
        // feature (the AV feature has no properties): both answer.
        [Fact]
        public void SuiteProperties_AndHomeNotices_ComeFromTheProductSuiteFeature()
        {
            var packet = new PropertiesPacket();
            Assert.True(packet.GetPacket(_service.GetProperties(ProductType.SuiteProduct, false, System.Diagnostics.Process.GetCurrentProcess().Id)));
            Assert.True(packet.PrerequisitesReady);
            Assert.Equal(ProductType.SuiteProduct, packet.Products.CurrentProductType);

            var notices = _service.GetPolicies(FeatureType.ProductSuiteFeature, new List<string> { Protocol.ControlCenter.SubTypeNotificationsSnapshotRequestedByMangementConsole });
            Assert.Contains(notices, n => GenericPacket.GetPacketEx(n).subtype == Protocol.ControlCenter.SubTypeNotificationsSnapshot);
        }

        // The names the console's pages and the toasts send reach the antivirus feature: the
        // quarantine list (AFD), the update history (WindowsUpdate100), the scan history's display
        // settings (USG), and a scan's pause from a toast (AntiSpam), which reaches the engine; the
        // history's site breakdown (WPL) reaches the web protection plugin.
        [Fact]
        public void ConsoleAndToastFeatureNames_ReachTheAntivirus()
        {
            Assert.NotNull(_service.GetInSecuredItems(FeatureType.AFD, null));
            Assert.NotNull(_service.GetHistoryRecords(FeatureType.WindowsUpdate100, "100"));
            Assert.NotEmpty(_service.GetPolicies(FeatureType.USG, new List<string> { Protocol.SubTypeDisplaySettingPolicy }));
            var sites = _service.GetHistoryRecords(FeatureType.WPL, NewtonsoftHelper.SerializesObject(new myKidsReportFilter { TopX = 500, SID = "*", LastDays = 30, DesiredReport = MyKidsReportType.CategoriesBreakdown }));
            Assert.Equal(0, NewtonsoftHelper.DeserializeObject<OverAllURLCategoryBreakDown>(sites.Single()).TotalScanned);

            var engine = new BlockingCollection<string>();
            using (OpenQueue(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, engine))
            {
                Assert.True(_service.SuspendScanNow(FeatureType.AntiSpam, "toast-scan"));
                Assert.Contains(Protocol.ControlCenter.SuspendScanRequest, Subtypes(engine));
            }
        }

        // The security overview page's first call is served from the antivirus' statistics.
        [Fact]
        public void OverviewData_ServesTheAntivirusOverview()
        {
            var av = _service.GetFeature(typeof(Jalvivik.Features.AntiVirusFeature));
            var wasDisabled = av._disabled;
            av._disabled = false;
            try
            {
                Assert.Contains(GlobalVar.OverviewPagesAttributes.Security.threatsHandledSoFar, _service.GetOverviewData(FeatureType.AntiVirusFeature).Keys);
            }
            finally
            {
                av._disabled = wasDisabled;
            }
        }

        // A feature's answer is the text of its resource key, from the English resources the service loads at its start.
        [Fact]
        public void ExecuteActions_NothingToDelete_AnswersInEnglish()
        {
            Assert.True(ResourceMgr.Instance.Init());

            var answer = _service.ExecuteActions(FeatureType.AntiVirusFeature, new List<RequestActionItem>
            {
                new RequestActionItem("1", "no-scan", "no-detection", "Delete it", RequestedAction.Delete)
            });

            string text = Assert.Single(answer).ReportLine.Text;
            Assert.False(string.IsNullOrEmpty(text));
            Assert.Equal(ResourceMgr.Instance.GetValue("JID_NoMoreItemsToDelete"), text);
        }

        // Parental control on a new install: the feature's start makes its config folders and the web
        // category defaults, so a profile the console adds from those defaults is saved and read back.
        [Fact]
        public void ParentalControl_ProfileAddedOnANewInstallIsReadBack()
        {
            Func<string, string> get = sub => _service.GetPolicies(FeatureType.myKidsFeature, new List<string> { sub }).First(p => GenericPacket.IsSubType(p, sub));
            var users = new myKidsUserCollectionPolicyPacket(get(Protocol.MyKids.SubTypeUsers));
            var rules = new myKidsRulesCollectionPolicyPacket(get(Protocol.MyKids.SubTypeUserRules));
            var kid = new MyKidsUserInfo { UserID = -1, Name = "Kid", Category = eMyKidsUserCategory.eMyKidsUserCategory_Kid, IsWindowsUser = true, WindowsUsername = "S-1-5-21-" + Guid.NewGuid().ToString("N") };
            Assert.True(new MyKidsManager(users, rules, new myKidsCategoriesMapPacket(get(Protocol.MyKids.SubTypeCategoriesMap))).CreateUser(kid, -1));
            MyKidsRule rule = rules.GetRulesCollection()[kid.UserID];
            rule.SiteFilters.CustomSitesBlocked["games.example"] = 0;
            rule.TimeLimits.WeeklyAllowedTime = 600;
            rules.UpdateRule(rule);

            // Without the web filter service running the settings change is not sent, but the data is saved.
            _service.SetPolicies(FeatureType.myKidsFeature, new List<string> { users.ToJson(), rules.ToJson() });

            Assert.Contains(new myKidsUserCollectionPolicyPacket(get(Protocol.MyKids.SubTypeUsers)).GetKidsListCollection(), u => u.WindowsUsername == kid.WindowsUsername);
            MyKidsRule back = new myKidsRulesCollectionPolicyPacket(get(Protocol.MyKids.SubTypeUserRules)).GetRulesCollection()[kid.UserID];
            Assert.Contains("games.example", back.SiteFilters.CustomSitesBlocked.Keys);
            Assert.Equal(600, back.TimeLimits.WeeklyAllowedTime);
            Assert.Contains(back.SiteFilters.CategoriesGroups, g => g.enabled);
        }

        // Parental control's settings sent back with its report schedule, as GetPolicies gives both, keep the change.
        [Fact]
        public void ParentalControl_SettingsSentWithTheScheduleAreKept()
        {
            List<string> policies = _service.GetPolicies(FeatureType.myKidsFeature, new List<string> { Protocol.MyKids.SubTypeGlobalSett, Protocol.MyKids.SubTypeScheduledTask });
            var settings = new myKidsGlobalSettingsPolicyPacket(policies[0]);
            string email = Guid.NewGuid().ToString("N") + "@example.com";
            settings.ParentEmailAccount = email;
            policies[0] = settings.ToJson();

            _service.SetPolicies(FeatureType.myKidsFeature, policies);

            Assert.Equal(email, new myKidsGlobalSettingsPolicyPacket(_service.GetPolicies(FeatureType.myKidsFeature, new List<string> { Protocol.MyKids.SubTypeGlobalSett })[0]).ParentEmailAccount);
        }

        // Parental control's settings as the console's pages save them: with HTTPS scanning turned off,
        // turning on "scan all traffic" leaves HTTPS scanning off.
        [Fact]
        public void ParentalControl_ScanAllTrafficKeepsHttpsScanningOff()
        {
            Func<myKidsGlobalSettingsPolicyPacket> get = () => new myKidsGlobalSettingsPolicyPacket(_service.GetPolicies(FeatureType.myKidsFeature, new List<string> { Protocol.MyKids.SubTypeGlobalSett }).First(p => GenericPacket.IsSubType(p, Protocol.MyKids.SubTypeGlobalSett)));
            var settings = get();
            settings.IsSSLEnabled = false;
            _service.SetPolicies(FeatureType.myKidsFeature, new List<string> { settings.ToJson() });
            settings = get();
            settings.ScanAllTraffic = true;
            _service.SetPolicies(FeatureType.myKidsFeature, new List<string> { settings.ToJson() });

            settings = get();
            Assert.True(settings.ScanAllTraffic);
            Assert.False(settings.IsSSLEnabled);
        }

        // The console names the scam feature FT_ScamDetector (check) and ETSScam (history): both reach
        // ScamFeature, which refuses the check without a licence and answers the history.
        [Fact]
        public void ScamConsoleCalls_ReachTheScamFeature()
        {
            string channel = Guid.NewGuid().ToString();
            var request = new ScamScanRequestPacket(channel, Protocol.RequestedByManagementConsole);
            request.ScamItems = new List<ScamItem> { new ScamItem { path = Path.Combine(TestEnv.Root, "scam.txt"), deleteAfterScan = false } };

            ReportLineEx answer = _service.ScanNowSync(FeatureType.FT_ScamDetector, channel, request.ToJson());

            Assert.False(answer.ResultOk);
            Assert.False(NewtonsoftHelper.DeserializeObject<ScamScanResult>(answer.Text).Success);
            var filter = new ScamReportFilter { scanResultFilter = new ScanResultFilter { Safe = true, PotentialScam = true, Scam = true, Unknown = true } };
            Assert.Contains("scamQuickReport", Assert.Single(_service.GetFullReport(FeatureType.ETSScam, NewtonsoftHelper.SerializesObject(filter))));
        }

        // A check the licence refuses leaves the file it names in place, though the request asks to delete it after the scan.
        [Fact]
        public void ScamCheck_RefusedWithoutLicence_KeepsTheNamedFile()
        {
            string channel = Guid.NewGuid().ToString(), file = Path.Combine(TestEnv.Root, channel + ".txt");
            File.WriteAllText(file, "pasted text");
            var request = new ScamScanRequestPacket(channel, Protocol.RequestedByManagementConsole);
            request.ScamItems = new List<ScamItem> { new ScamItem { path = file, deleteAfterScan = true } };

            Assert.False(_service.ScanNowSync(FeatureType.FT_ScamDetector, channel, request.ToJson()).ResultOk);
            Assert.True(File.Exists(file));
        }

        // ID theft (hosted by the web filter service) and application control (part of the AV engine)
        // answer the console; neither is installed here, so each asks to be.
        [Fact]
        public void IdTheftAndApplicationControl_Answer()
        {
            Assert.NotNull(_service.GetProtectionStatus(FeatureType.IDTheftFeature));
            Assert.Contains(_service.IsSecured(FeatureType.IDTheftFeature).RemediationList, r => r.Key == RemediationCommand.Install);
            Assert.Contains(_service.IsSecured(FeatureType.ApplicationControlFeature).RemediationList, r => r.Key == RemediationCommand.SecureNowAndReinstall);
        }

        // The engine stand-in with the service's side joined as the Controller joins it: queues -> IpcManager ->
        // EventManager -> AVScannerConsumer, which hands the engine's answers to the features.
        sealed class JoinedEngine : IDisposable
        {
            readonly System.Diagnostics.Process _engine = AvEngineTests.StartEngine();
            readonly ControlCenterSrv.IpcManager _ipc = new ControlCenterSrv.IpcManager();
            readonly EventManager.EventManager _events = new EventManager.EventManager();

            public JoinedEngine(FeaturesService service)
            {
                Directories.Init();
                var consumer = new ControlCenterSrv.AVScannerConsumer();
                consumer.Set(new ControlCenterSrv.Controller { _featureWcfService = service });
                Assert.True(_events.OnStart());
                Assert.True(_events.RegisterEventStreamByType(Protocol.AVScanner.ODType, consumer.OnNewEvent));
                Assert.True(_ipc.OnStart());
                _ipc.Set(_events);
            }

            public void Dispose()
            {
                _engine.StandardInput.Close();
                if (!_engine.WaitForExit(5000))
                    _engine.Kill();
                _engine.Dispose();
                _ipc.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
                _events.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            }
        }

        AVScannerPolicyPacketCDLP ScannerPolicy(FeatureType feature)
        {
            var policy = new AVScannerPolicyPacketCDLP();
            policy.GetPacket(_service.GetPolicies(feature, new List<string> { Protocol.AVScanner.SubTypeScannerPolicy })[0]);
            Assert.Equal(Protocol.Result.Succeeded, policy.Result);
            return policy;
        }

        // Protection off and on is a scanner setting the engine keeps: it is read back from the engine.
        [Fact]
        public void AntiVirusProtection_OffAndOnAreKeptByTheEngineAndReadBack()
        {
            using (new JoinedEngine(_service))
            {
                foreach (var status in new[] { Protection.Off, Protection.On })
                {
                    Assert.True(_service.SetProtectionStatus(FeatureType.AntiVirusFeature, status));
                    Assert.Equal(status == Protection.On, ScannerPolicy(FeatureType.AntiVirusFeature).scanSettings.RealTimeShieldsEnabled);
                    Assert.Equal(status, _service.GetProtectionStatus(FeatureType.AntiVirusFeature));
                }

                Assert.False(_service.SetProtectionStatus(FeatureType.AntiVirusFeature, "7"));
            }
        }

        // A snooze turns real-time off at the engine and reads "2" while it lasts (a read of the scanner
        // settings keeps it); when it ends, protection is on again.
        [Fact]
        public void AntiVirusSnooze_ReadsSnoozedWhileItLastsThenProtectionReturns()
        {
            using (new JoinedEngine(_service))
            {
                Assert.True(_service.SetProtectionStatus(FeatureType.AntiVirusFeature, Protection.On));
                Assert.True(_service.Snooze(FeatureType.AntiVirusFeature, 4000));
                Assert.True(SpinWait.SpinUntil(() => _service.GetProtectionStatus(FeatureType.AntiVirusFeature) == Protection.Snooze, 3000));
                Assert.False(ScannerPolicy(FeatureType.AntiVirusFeature).scanSettings.RealTimeShieldsEnabled);
                Assert.Equal(Protection.Snooze, _service.GetProtectionStatus(FeatureType.AntiVirusFeature));

                Assert.True(SpinWait.SpinUntil(() => _service.GetProtectionStatus(FeatureType.AntiVirusFeature) == Protection.On, 10000));
                Assert.True(ScannerPolicy(FeatureType.AntiVirusFeature).scanSettings.RealTimeShieldsEnabled);
            }
        }

        // The privacy shield (camera/microphone detection) is the privacy section of the AV scanner policy.
        [Fact]
        public void PrivacyShield_SettingReachesTheScannerPolicyAndReadsBack()
        {
            using (new JoinedEngine(_service))
            {
                foreach (var status in new[] { Protection.Off, Protection.On })
                {
                    Assert.True(_service.SetProtectionStatus(FeatureType.PrivacyShield, status));
                    Assert.Equal(status == Protection.On, ScannerPolicy(FeatureType.PrivacyShield).privacy.Enabled);
                }
            }
        }

        // Files and extensions are kept in the registry, folders by the engine; each reads back.
        [Fact]
        public void AntiVirusExclusions_FileExtensionAndFolderReadBack()
        {
            string file = Path.Combine(TestEnv.Root, Guid.NewGuid() + ".com"), folder = Path.Combine(TestEnv.Root, Guid.NewGuid().ToString());
            var excluded = new Dictionary<string, KeyValuePair<string, int>>
            {
                { Protocol.AVScanner.SubTypeExcludedFiles, new KeyValuePair<string, int>(file, (int)(AVExcludeMask.AutoScan | AVExcludeMask.OnDemand)) },
                { Protocol.AVScanner.SubTypeExcludedExtensions, new KeyValuePair<string, int>(".xyz", (int)AVExcludeMask.OnDemand) },
                { Protocol.AVScanner.SubTypeExcludedDirectories, new KeyValuePair<string, int>(folder, (int)WSAExcludeItemType.excludeTypeAllow) },
            };
            using (new JoinedEngine(_service))
            {
                foreach (var exclusion in excluded)
                {
                    var packet = new AVExcludeScanPacket { subtype = exclusion.Key };
                    packet.AddIntValue(exclusion.Value.Key, exclusion.Value.Value);
                    Assert.True(_service.SetPolicies(FeatureType.AntiVirusFeature, new List<string> { packet.ToJson() }));

                    var readBack = new GenericPacket(_service.GetPolicies(FeatureType.AntiVirusFeature, new List<string> { exclusion.Key })[0]);
                    Assert.Equal(exclusion.Value.Value.ToString(), readBack.GetValue(exclusion.Value.Key, ""));
                }
            }
        }

        // A shell exclusion (AVScannerConsumer) comes as an add-on folder packet: it is added to the folders set before.
        [Fact]
        public void AntiVirusAddOnFolderExclusion_IsAddedToTheFolderList()
        {
            string set = Path.Combine(TestEnv.Root, Guid.NewGuid().ToString()), added = Path.Combine(TestEnv.Root, Guid.NewGuid().ToString());
            using (new JoinedEngine(_service))
            {
                var folders = new AVExcludeScanPacket();
                folders.AddIntValue(set, (int)WSAExcludeItemType.excludeTypeAllow);
                Assert.True(_service.SetPolicies(FeatureType.AntiVirusFeature, new List<string> { folders.ToJson() }));

                var addOn = new AVExcludeScanPacket();
                addOn.AddShellExtPacketListValues(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Item_" + added, "1") });
                addOn.AddBooleanValue(Protocol.AddOnPolicyPacketFlag, true);
                Assert.True(_service.SetPolicies(FeatureType.AntiVirusFeature, new List<string> { addOn.ToJson() }));

                var readBack = new GenericPacket(_service.GetPolicies(FeatureType.AntiVirusFeature, new List<string> { Protocol.AVScanner.SubTypeExcludedDirectories })[0]);
                Assert.Equal(new[] { added, set }.OrderBy(x => x), readBack.GetAllValues().Keys.OrderBy(x => x));
            }
        }

        [Fact]
        public void AtcProtection_FollowsThePolicyAndRefusesAWrongValue()
        {
            foreach (var status in new[] { Protection.Off, Protection.On })
            {
                var policy = new AVCScannerPolicyPacket();
                policy.AddValue(GlobalVar.AVCEnableRegVal, status);
                Assert.True(_service.SetPolicies(FeatureType.AVCFeature, new List<string> { policy.ToJson() }));
                Assert.Equal(status, _service.GetProtectionStatus(FeatureType.AVCFeature));
            }

            Assert.True(_service.SetProtectionStatus(FeatureType.AVCFeature, Protection.On));
            Assert.False(_service.SetProtectionStatus(FeatureType.AVCFeature, "7"));
            Assert.Equal(Protection.On, _service.GetProtectionStatus(FeatureType.AVCFeature));
        }

        // An application in use (held open without sharing) can't be hashed: its exclusion from ATC monitoring is not stored.
        [Fact]
        public void AtcExclusion_OfAnApplicationInUse_Fails()
        {
            string app = Path.Combine(TestEnv.Root, Guid.NewGuid() + ".exe");
            File.WriteAllText(app, "in use");
            using (new FileStream(app, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(new AntiVirusAVCFeature().ExcludeFromScan(new List<string> { app }, AVExcludeMask.att_EXCLUDE_ATC_MONITORING));
        }

        // Once the ATC feature is stopped (the service stops), an update of the VIP applications aborts.
        [Fact]
        public void AtcVipUpdate_AfterTheFeatureStopped_Aborts()
        {
            var feature = new AntiVirusAVCFeature();
            feature.OnStop(new List<Thread>(), new List<System.Threading.Tasks.Task>());
            string app = Path.Combine(TestEnv.Root, Guid.NewGuid() + ".exe");
            File.WriteAllText(app, "vip");
            Assert.False(feature.UpdateVIPApps(new List<string> { app }));
        }

        List<ApplicationItem> AllowList()
        {
            var policy = _service.GetPolicies(FeatureType.AVCFeature, new List<string> { Protocol.AVScanner.SubTypeAVCAllowList }).Single();
            return AVCScannerApplicationsPacket.GetApplications(policy);
        }

        // As the console's application allow list saves: added items in one packet, deleted ones in another.
        [Fact]
        public void AtcAllowList_AddedApplicationsReadBackAndADeletedOneGoes()
        {
            string one = Path.Combine(TestEnv.Root, Guid.NewGuid() + ".exe"), two = Path.Combine(TestEnv.Root, Guid.NewGuid() + ".exe");
            var added = new AVCScannerApplicationsPacket(Protocol.AVScanner.SubTypeAVCUpdatedItems, new List<ApplicationItem> { ApplicationItem.GeteAllowedItem(one), ApplicationItem.GeteAllowedItem(two) });
            Assert.True(_service.SetPolicies(FeatureType.AVCFeature, new List<string> { added.ToJson() }));
            var stored = AllowList().Where(x => x.ApplicationPath == one || x.ApplicationPath == two).ToList();
            Assert.Equal(2, stored.Count);
            Assert.All(stored, x => Assert.Equal(Group.AllowList, x.GroupID));

            var deleted = new AVCScannerApplicationsPacket(Protocol.AVScanner.SubTypeAVCDeletedItems, stored.Where(x => x.ApplicationPath == one).ToList());
            Assert.True(_service.SetPolicies(FeatureType.AVCFeature, new List<string> { deleted.ToJson() }));
            Assert.Equal(new[] { two }, AllowList().Where(x => x.ApplicationPath == one || x.ApplicationPath == two).Select(x => x.ApplicationPath));
        }

        // The console asks with no list on the first load of some pages: every policy of the feature.
        [Fact]
        public void GetPolicies_WithoutAListAnswersEveryPolicy()
        {
            Assert.Equal(3, _service.GetPolicies(FeatureType.AVCFeature, null).Count);
        }
    }
}
