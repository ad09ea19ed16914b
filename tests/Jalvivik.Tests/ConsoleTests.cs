/*
 * Drives the management console's view models and argument handling without a window. Packet
 * builds a properties packet, and Resolve feeds it by reflection to the private
 * ResolveApplicationState of the InteractivityVM singleton, so each Resolve overwrites state that
 * later menu checks read. Parse subscribes a handler to the static
 * _exManagementConsoleServicesHandler event, runs each command line through ExecuteArgs and
 * unsubscribes in finally, collecting each (command type, data, extra arguments) tuple the handler
 * receives. The other tests build single view models on ViewNavigation.MainWindowVM and wait for
 * PropertyChanged or check returned models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM;
using Jalvivik.ManagementConsole.VM.FamilyProtection;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ManagementConsole.VM.VPN;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.WebFiltering;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Xunit;

namespace Jalvivik.Tests
{
    // The console's start without a window or the pipe: ExecuteCommand resolves the application
    // state from the service's properties packet, and the state builds the side menu.
    public class ConsoleTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so TestEnv.Init runs before every test in this
        /// class.
        /// </summary>
        public ConsoleTests()
        {
            TestEnv.Init();
        }

        /// <summary>
        /// With withProduct false, EntitledProducts stays empty while the current type is still the
        /// suite, which the state test expects to resolve to MissingProduct; the left menu always
        /// names antivirus and backup.
        /// </summary>
        private static PropertiesPacket Packet(bool withProduct)
        {
            var products = new Products { CurrentProductType = ProductType.SuiteProduct };
            if (withProduct)
            {
                products.EntitledProducts.Add(new Product { ProductType = ProductType.SuiteProduct, EntitledFeatures = { FeatureType.AntiVirusFeature, FeatureType.BackupFeature } });
            }
            return new PropertiesPacket
            {
                Products = products,
                LeftMenuBarDisplayFeatures = new List<FeatureType> { FeatureType.AntiVirusFeature, FeatureType.BackupFeature },
                HomePageDisplayFeatures = new List<FeatureType>(),
                UnSecuredFeatures = new UnSecuredFeatures(),
            };
        }

        private static void Resolve(PropertiesPacket packet)
        {
            // The method is found by name with instance and non-public flags; if it is renamed,
            // GetMethod returns null and the call throws, and an exception inside it comes back
            // wrapped in TargetInvocationException.
            typeof(InteractivityVM).GetMethod("ResolveApplicationState", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(InteractivityVM.Instance, new object[] { packet });
        }

        // Runs command lines through ExManagementConsoleServices.ExecuteArgs and collects what reaches the handler.
        private static List<Tuple<ExManagementConsoleServices.ArgCmdType, string, string[]>> Parse(params string[][] commandLines)
        {
            var got = new List<Tuple<ExManagementConsoleServices.ArgCmdType, string, string[]>>();
            ExManagementConsoleServices.ExManagementConsoleServicesHandler handler = (cmdType, data, extraArgs) => got.Add(Tuple.Create(cmdType, data, extraArgs));
            // Because the event is static, the handler is removed in finally so a failing parse
            // cannot leave it firing in later tests.
            ExManagementConsoleServices._exManagementConsoleServicesHandler += handler;
            try
            {
                foreach (var args in commandLines)
                {
                    // The second argument is the same line with "FirstLoad" appended:
                    // {"AntiVirusFeature", file} becomes {"AntiVirusFeature", file, "FirstLoad"},
                    // which the extra-arguments check below looks for.
                    ExManagementConsoleServices.ExecuteArgs(args, args.Concat(new[] { "FirstLoad" }).ToArray());
                }
            }
            finally
            {
                ExManagementConsoleServices._exManagementConsoleServicesHandler -= handler;
            }
            return got;
        }

        // The first instance's own arguments take the parse a second instance's forwarded ones take: the
        // event viewer's scan report and the scan viewers' request files become their commands.
        [Fact]
        public void ExecuteArgs_GivesTheCommandOfEachCommandLine()
        {
            var scan = new AVScanRequestPacket("channel");
            scan.SetQuickScanV2Mode();
            // The request is saved as an encrypted file, and its returned path goes on the command
            // line as a scan viewer would pass it.
            string scanFile = CommonHelper.SaveEncryptedFile(scan.ToJson(), "RequestPerformScan");
            string backupFile = CommonHelper.SaveEncryptedFile(new BackupRequestPacket("channel").ToJson(), "RequestPerformScan");

            // The last, empty command line is expected to give Unknown; the exact four-item
            // comparison below requires one handler call per line, in order.
            var got = Parse(new[] { "show_av_scan_report", "id7", "AntiVirusFeature" },
                            new[] { "AntiVirusFeature", scanFile },
                            new[] { "BackupFeature", backupFile },
                            new string[0]);

            Assert.Equal(new[] { ExManagementConsoleServices.ArgCmdType.ShowAVScanReport, ExManagementConsoleServices.ArgCmdType.RequestPerformScan,
                                 ExManagementConsoleServices.ArgCmdType.RequestPerformBackup, ExManagementConsoleServices.ArgCmdType.Unknown }, got.Select(g => g.Item1).ToArray());
            Assert.Contains("id7", got[0].Item2);
            Assert.Contains("FirstLoad", got[0].Item3);
            // The handler's data is the request JSON, so parsing it back shows the quick V2 scan
            // mode survived the trip through the file.
            Assert.Equal(AVUtils.ScanMode.scanModeQuickV2, AVScanRequestPacket.GetRequestPacket(got[1].Item2, Protocol.RequestedByManagementConsole).ScanMode);
            Assert.Equal(Protocol.Backup.SubTypeBackupRequest, BackupRequestPacket.GetRequestPacket(got[2].Item2, Protocol.RequestedByManagementConsole).subtype);
            // Reading the request file removes it; only the scan file is checked.
            Assert.False(System.IO.File.Exists(scanFile));
        }

        // The console's watcher reads the queue named after its exe, where the service's client for a
        // console of that name writes (ExManagementConsoleServices.StartClients).
        [Fact]
        public void ServerWatcher_ReceivesWhatTheClientForItsExeWrites()
        {
            // The handler runs on the watcher's thread, so a BlockingCollection carries the
            // command to the test thread.
            var got = new System.Collections.Concurrent.BlockingCollection<ExManagementConsoleServices.ArgCmdType>();
            ExManagementConsoleServices.ExManagementConsoleServicesHandler handler = (cmdType, data, extraArgs) => got.Add(cmdType);
            ExManagementConsoleServices._exManagementConsoleServicesHandler += handler;
            // The client writes under the product common root's Queues folder, named after the
            // self name without its extension: a self name such as xunit.console.exe gives
            // Queues\xunit.console.
            var client = new FolderWatcher(WatcherType.WatcherTypeClient, System.IO.Path.Combine(Directories.GetProductCommonRootFolder(), "Queues",
                System.IO.Path.GetFileNameWithoutExtension(CommonHelper.GetSelfName())));
            try
            {
                // The server watcher starts before the client, so the folder has a reader before
                // the write.
                Assert.True(ExManagementConsoleServices.StartServerWatcher());
                Assert.True(client.OnStart(null));
                var packet = new GenericPacket(Protocol.Generic.Type, Protocol.Generic.SubTypeArgs, Guid.NewGuid().ToString());
                // An Args packet whose value is showSubscription is expected to map to
                // ShowSubscriptionPage.
                packet.AddValue(Protocol.Generic.SubTypeArgs, ManagementConsoleServices.showSubscription);
                Assert.True(client.Write(packet.ToJson(), Protocol.Priority.High, System.Text.Encoding.UTF8, true));

                ExManagementConsoleServices.ArgCmdType cmdType;
                Assert.True(got.TryTake(out cmdType, 10000));
                Assert.Equal(ExManagementConsoleServices.ArgCmdType.ShowSubscriptionPage, cmdType);
            }
            finally
            {
                // Teardown runs in reverse: client, then server watcher, then the handler.
                client.OnStop(null, null);
                ExManagementConsoleServices.StopServerWatcher();
                ExManagementConsoleServices._exManagementConsoleServicesHandler -= handler;
            }
        }

        [Fact]
        public void ResolveApplicationState_BuildsSideMenuFromPacket_AndMissingProductWithoutOne()
        {
            Resolve(Packet(true));
            Assert.Equal(ApplicationState.OK, InteractivityVM.Instance.ApplicationState);
            var main = ViewNavigation.MainWindowVM;
            // The top menu is the home page followed by one page per left-menu feature in packet
            // order (antivirus to security, backup to backup); ToArray comparison makes order and
            // count matter.
            Assert.Equal(new BaseVM[] { main.vmHomePage, main.vmSecurityPage, main.vmBackupPage }, main.TopMenu.Views.ToArray());
            Assert.Equal(new BaseVM[] { main.vmSubscriptionPage, main.vmSettingsPage, main.vmHelpPage }, main.BottomMenu.Views.ToArray());

            // The same singleton is resolved again; this second call replaces the state the first
            // one set.
            Resolve(Packet(false));
            Assert.Equal(ApplicationState.MissingProduct, InteractivityVM.Instance.ApplicationState);
        }
        // Every page the menus open has its built view (/<Page>.xaml, as the frame's PageURIConverter
        // names it), and every view a page's selector switches to is named by a built template.
        [Fact]
        public void MenuPages_AndTheViewsTheySelect_HaveBuiltViews()
        {
            var packet = Packet(true);
            // Nine features here, so the count check below expects 10 top pages: the home page
            // plus one per feature.
            packet.LeftMenuBarDisplayFeatures = new List<FeatureType> { FeatureType.SelfDefense, FeatureType.WebSecurity, FeatureType.FT_ScamDetector,
                FeatureType.VCP, FeatureType.PerformanceService, FeatureType.BackupService, FeatureType.DataGuard, FeatureType.VPNFeature, FeatureType.DeviceFeature };
            Resolve(packet);
            var main = ViewNavigation.MainWindowVM;
            var baml = new Dictionary<string, string>();
            // g.resources holds the assembly's compiled XAML, keyed by lower-case paths ending in
            // .baml.
            using (var reader = new System.Resources.ResourceReader(typeof(BaseVM).Assembly.GetManifestResourceStream("Jalvivik.ManagementConsole.g.resources")))
            {
                foreach (System.Collections.DictionaryEntry e in reader)
                {
                    // Each entry is read up to 1 << 24 bytes (16 MiB), fewer if shorter, and
                    // decoded as UTF-8 only so that type names inside the binary can be found by
                    // substring search.
                    baml[(string)e.Key] = System.Text.Encoding.UTF8.GetString(new System.IO.BinaryReader((System.IO.Stream)e.Value).ReadBytes(1 << 24));
                }
            }
            // Distinct keeps a page that appears in several menus from being checked twice.
            var pages = main.TopMenu.Views.Concat(main.BottomMenu.Views).Concat(main.ViewSelector.Views).Distinct().ToList();
            Assert.Equal(10, main.TopMenu.Views.Count);
            foreach (var page in pages)
            {
                // The expected key drops "VM" from the type name and lower-cases it: a page type
                // VPNPageVM must have "vpnpage.baml".
                Assert.True(baml.ContainsKey(page.GetType().Name.Replace("VM", "").ToLowerInvariant() + ".baml"), page.GetType().Name);
                // Pages without a ViewSelector property, or whose value is not a ViewSelectorVM,
                // give null and skip the inner loop.
                var selector = page.GetType().GetProperty("ViewSelector")?.GetValue(page) as Jalvivik.ManagementConsole.VM.Controls.ViewSelectorVM;
                foreach (var view in selector?.Views ?? Enumerable.Empty<BaseVM>())
                {
                    Assert.True(baml["datatemplates/pagetemplates.baml"].Contains(view.GetType().FullName), page.GetType().Name + " > " + view.GetType().Name);
                }
            }
        }

        // Scan report page: the report the service returns becomes a header split at its
        // highlight, threat lines with their action lists, and a single global action button.
        [Fact]
        public void ScanReportFrom_SplitsHighlightAndOffersTheLinesActions()
        {
            // Action lists go into ReportLine as serialized JSON strings.
            var two = new List<RequestActionItem> { new RequestActionItem { Text = "Quarantine" }, new RequestActionItem { Text = "Ignore" } }.SerializesObject();
            var one = new List<RequestActionItem> { new RequestActionItem { Text = "Fix all" } }.SerializesObject();
            var report = new ReportLineItemV2();
            // The first line becomes the header, split at its highlight "3" into "Scan found ",
            // "3" and " threats".
            report.Lines.Add(new ReportLine("Scan found 3 threats", "3", ReportSeverity.High, true));
            // Two actions on a threat line are expected to show a list and hide the single button.
            report.Lines.Add(new ReportLine("Trojan in c:\\a.exe", "", ReportSeverity.High, true, "Act", two));
            // One action on the global line is expected to give a button whose parameter carries
            // that action's text.
            report.Actions = new ReportLine("All threats", "", ReportSeverity.High, true, "Fix", one);

            var model = ScanReportV2Model.From(report, null);

            Assert.Equal(new[] { "Scan found ", "3", " threats" }, new[] { model.Header.lblPreHighlighted_Text, model.Header.lblHighlighted_Text, model.Header.lblPostHighlighted_Text });
            // Single proves the header line is not repeated among the threat lines.
            var threat = Assert.Single(model.Lines);
            Assert.True(threat.lstActions_Visible);
            Assert.False(threat.btnAction_Visible);
            Assert.Equal(new[] { "Quarantine", "Ignore" }, threat.lstActions.Select(a => a.Text).ToArray());
            Assert.True(model.Actions.btnAction_Visible);
            Assert.Equal("Fix all", Assert.IsType<ReportLineActionInfo>(model.Actions.btnAction_Parameter).Text);
        }

        // VPN Wi-Fi reports: the service's JSON lines, newest first, with the network name and
        // link tokens highlighted; no answer gives an empty list.
        [Fact]
        public void WifiRecordsFrom_OrdersNewestFirstAndHighlightsNetwork()
        {
            var old = new ReportLineEx2 { Text = "Joined HomeNet", HighlightedText = "HomeNet", Time = new DateTime(2024, 1, 1) };
            var last = new ReportLineEx2 { Text = "Unsafe CafeWifi, {fix}", HighlightedText = "CafeWifi", Severity = ReportSeverity.High, Time = new DateTime(2024, 2, 1) };
            // The token "{fix}" is given the kind "link" and the text "Protect".
            last.TokensProperties.Add(Tuple.Create("{fix}", "link", "Protect"));

            // The input is one string holding the whole serialized list, as one answer would.
            var records = VPNWifiReportsVM.RecordsFrom(new List<string> { new List<ReportLineEx2> { old, last }.SerializesObject() });

            // February's record comes before January's: newest first.
            Assert.Equal(new[] { last.Time, old.Time }, records.Select(r => r.Time).ToArray());
            // Only the network name and the token are highlighted, in text order.
            Assert.Equal(new[] { "CafeWifi", "{fix}" }, records[0].Message.Runs.Where(r => r.IsHighlighted).Select(r => r.Text).ToArray());
            // The newer line is High severity, so each of its runs is marked severe.
            Assert.True(records[0].Message.Runs.All(r => r.IsSevere));
            // An empty answer list gives an empty result rather than an exception.
            Assert.Empty(VPNWifiReportsVM.RecordsFrom(new List<string>()));
        }

        // A save that fails (the service does not answer the profile page's Apply) ends the page's
        // saving state, so a later Apply can save again.
        [Fact]
        public void Apply_WhoseSaveFails_EndsSaving()
        {
            var vm = new FamilyProtectionProfileSettingsVM(ViewNavigation.MainWindowVM);
            var ended = new System.Threading.ManualResetEventSlim();
            // The event is set only when Saving changes and is now false, that is, when the save
            // ends.
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == "Saving" && !vm.Saving) ended.Set(); };

            // No service answers this Apply, so the save is expected to fail.
            vm.btnApply_Click.Execute(null);

            Assert.True(ended.Wait(10000));
            // A failed save also clears WaitingForSave, so a later Apply is not blocked.
            Assert.False(vm.WaitingForSave);
        }

        // Family site filters: a rule loads into the page (hidden categories not listed), sites
        // are added once, and storing keeps hidden categories and old sites' stored values.
        [Fact]
        public void SiteFilters_LoadAndStoreKeepHiddenCategoriesAndStoredSites()
        {
            var rule = new MyKidsRule();
            rule.SiteFilters.CategoriesGroups.Add(new URLCategoryGroupItem { name = "Games", visible = true });
            rule.SiteFilters.CategoriesGroups.Add(new URLCategoryGroupItem { name = "Hidden", visible = false, enabled = true });
            rule.SiteFilters.CustomSitesAllowed = new Dictionary<string, int> { { "kept.com", 500 } };
            rule.SiteFilters.CustomSitesBlocked = new Dictionary<string, int> { { "bad.com", 7 } };
            var vm = new FamilyProtectionSiteFiltersVM(ViewNavigation.MainWindowVM);

            vm.Load(rule);
            // Only the visible category is listed on the page.
            Assert.Equal("Games", Assert.Single(vm.LstWebsiteCategories).Name);
            // Blocked and allowed sites appear together in one list.
            Assert.Equal(new[] { "bad.com", "kept.com" }, vm.LstSpecificWebsites.Select(w => w.URL).ToArray());
            vm.LstWebsiteCategories[0].IsEnabled = true;
            vm.chkBlockAllSites_Checked = true;
            // The surrounding spaces are trimmed and the name is lower-cased, so this site is
            // stored as "new.com" with value 0.
            Assert.True(vm.AddWebsite(" New.com ", false));
            // A site already listed is refused, so it is not added twice.
            Assert.False(vm.AddWebsite("kept.com", false));
            vm.Store(rule);

            Assert.True(rule.SiteFilters.BlockAllSites);
            // The old sites keep their stored values (500 and 7), and only the new site gets 0.
            Assert.Equal(new Dictionary<string, int> { { "kept.com", 500 } }, rule.SiteFilters.CustomSitesAllowed);
            Assert.Equal(new Dictionary<string, int> { { "bad.com", 7 }, { "new.com", 0 } }, rule.SiteFilters.CustomSitesBlocked);
            var mask = rule.SiteFilters.FilterCategoriesMask.DeserializeObject<List<URLCategoryGroupItem>>();
            // Games is enabled through the page, and Hidden keeps its enabled flag although the
            // page never listed it.
            Assert.Equal(new[] { true, true }, mask.Select(c => c.enabled).ToArray());
        }

        // Back up a request that holds no policy: the screen hides before any run made its client, a
        // second start while the first run is in its worker is queued, and the worker's failure is
        // shown as a failed backup.
        [Fact]
        public void BackupNow_OfARequestWithoutPolicy_StartedTwice_ShowsTheFailure()
        {
            var vm = new Jalvivik.ManagementConsole.VM.Backup.BackupNowVM(ViewNavigation.MainWindowVM);
            var failed = new System.Threading.ManualResetEventSlim();
            // A change to pnlBackFromScanControls_Visible is taken as the sign that the run has
            // finished.
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == "pnlBackFromScanControls_Visible") failed.Set(); };

            // Hiding is done before any StartBackup, so no run has made its client yet.
            vm.PrepareToHide();
            vm.StartBackup(new BackupRequestPacket("channel"));
            // This second start comes while the first run is still in its worker, so it is queued
            // instead of starting another.
            vm.StartBackup(new BackupRequestPacket("channel"));

            Assert.True(failed.Wait(10000));
            Assert.Equal("Failure", vm.progress_status);
        }
    }
}
