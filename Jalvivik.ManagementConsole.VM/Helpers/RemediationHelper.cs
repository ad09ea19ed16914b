/*
 * Turns a home-page notification's remediation command into an action: opening a settings page,
 * URL, report or scan view, changing a protection or notification policy, restarting, or running a
 * service operation. RemediateAction switches on notification.RemediationCommand and, for several
 * commands, also on notification.Feature. Commands or features with no matching case do nothing.
 * Page actions go through the shared ViewNavigation.MainWindow and cast each page's NVM to its
 * concrete view model, so that window and its pages must already exist. StartService work runs on
 * a separate task through StartServie, while ReinstallInbox runs inline and writes its outcome
 * back onto the notification.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Backup;
using Jalvivik.ManagementConsole.VM.Home;
using Jalvivik.ManagementConsole.VM.Performance;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.ManagementConsole.VM.VPN;
using Jalvivik.ManagementConsole.VM.Vulnerability;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using RemediationCommand = Jalvivik.ObjectModule.Net.RemediationCommand;
using Jalvivik.ObjectModule.Packets.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalvivik.ObjectModule.Entitlement;

namespace Jalvivik.ManagementConsole.VM.Helpers
{
    /// <summary>
    /// Stateless holder for the remediation dispatch; both of its methods are static.
    /// </summary>
    public class RemediationHelper
    {
        /// <summary>
        /// Execute the required remediation action
        /// </summary>
        /// <param name="notification">Remediation details</param>
        static public void RemediateAction(HomePageNotificationModel notification)
        {
            // Only the ToggleFeature branch uses this instance; the other branches create their
            // own FeaturesDataAccess.
            FeaturesDataAccess da = new FeaturesDataAccess();
            switch (notification.RemediationCommand)
            {
                // Document notifications carry no action here, so the switch simply ends.
                case RemediationCommand.Document:
                    break;
                case RemediationCommand.ToggleFeature:
                    // When PrivateData names the location settings command, the operating system's
                    // location privacy page opens instead of any product feature being changed.
                    if (notification.PrivateData == GlobalVar.MicrosoftSettingsCommand.Location)
                    {
                        CommonHelper.VisitMSPrivacyLocation();
                    }
                    else
                    {
                        // Any other toggle turns protection on for the notification's own feature.
                        da.SetProtectionStatus(notification.Feature, Protection.On);
                    }
                    break;
                case RemediationCommand.OpenBehaviorHandle:
                    {
                        // A get-URLs marker in ExtraData means the address is fetched through
                        // FeaturesDataAccess, and nothing opens when GetUrls returns false.
                        if (FeaturesServiceExtensions.IsGetUrlsOperation(notification.ExtraData))
                        {
                            string WebUr, WebApp;
                            if (new FeaturesDataAccess().GetUrls(out WebUr, out WebApp))
                            {
                                CommonHelper.OpenURLAsLoggedUser(WebUr);
                            }
                        }
                        else
                        {
                            // The case-insensitive "http" prefix also matches "https" addresses.
                            // Anything else, including null or empty ExtraData, falls back to
                            // showing the account page.
                            if (!string.IsNullOrEmpty(notification.ExtraData) && notification.ExtraData.ToLower().StartsWith("http"))
                            {
                                CommonHelper.OpenURLAsLoggedUser(notification.ExtraData);
                            }
                            else
                            {
                                ViewNavigation.MainWindow.vmAccountPage.Show(null, null);
                            }
                        }
                    }
                    break;
                case RemediationCommand.Scan:
                    // Each case shows the feature's page first and then starts its work, so the
                    // scan or backup runs with its view already visible. Patch_Management shares
                    // the vulnerability scan, DataMngmt360 the performance scan and DataBackup360
                    // the backup run; any other feature does nothing.
                    switch (notification.Feature)
                    {
                        // For antivirus, the "Full" scan is started from the callback handed to
                        // ShowExt rather than by a separate call after it.
                        case FeatureType.AntiVirusFeature:
                            {
                                ((SecurityPageVM)ViewNavigation.MainWindow.vmSecurityPage.NVM).vmScanPage.ShowExt(null, () => ((SecurityPageVM)ViewNavigation.MainWindow.vmSecurityPage.NVM).vmScanPage.StartScan("Full"));
                            }
                            break;
                        case FeatureType.TuneupFeature:
                            {
                                ((PerformancePageVM)ViewNavigation.MainWindow.vmPerformancePage.NVM).vmScan.Show(true);
                                ((PerformancePageVM)ViewNavigation.MainWindow.vmPerformancePage.NVM).vmScan.Scan();
                            }
                            break;
                        case FeatureType.VulnerabilityFeature:
                            {
                                ((VulnerabilityPageVM)ViewNavigation.MainWindow.vmVulnerabilityPage.NVM).vmScan.Show(true);
                                ((VulnerabilityPageVM)ViewNavigation.MainWindow.vmVulnerabilityPage.NVM).vmScan.Scan();
                            }
                            break;
                        case FeatureType.BackupFeature:
                            {
                                ((BackupPageVM)ViewNavigation.MainWindow.vmBackupPage.NVM).vmBackupNow.Show(true);
                                ((BackupPageVM)ViewNavigation.MainWindow.vmBackupPage.NVM).vmBackupNow.StartBackup();
                            }
                            break;
                        case FeatureType.Patch_Management:
                            {
                                ((VulnerabilityPageVM)ViewNavigation.MainWindow.vmVulnerabilityPage.NVM).vmScan.Show(true);
                                ((VulnerabilityPageVM)ViewNavigation.MainWindow.vmVulnerabilityPage.NVM).vmScan.Scan();
                            }
                            break;
                        case FeatureType.DataMngmt360:
                            {
                                ((PerformancePageVM)ViewNavigation.MainWindow.vmPerformancePage.NVM).vmScan.Show(true);
                                ((PerformancePageVM)ViewNavigation.MainWindow.vmPerformancePage.NVM).vmScan.Scan();
                            }
                            break;
                        case FeatureType.DataBackup360:
                            {
                                ((BackupPageVM)ViewNavigation.MainWindow.vmBackupPage.NVM).vmBackupNow.Show(true);
                                ((BackupPageVM)ViewNavigation.MainWindow.vmBackupPage.NVM).vmBackupNow.StartBackup();
                            }
                            break;
                    }
                    break;
                case RemediationCommand.OpenStandaloneUI:
                    // Each report view receives a serialized string array that carries
                    // PrivateData, and only the security features add the feature name as a third
                    // element. Features outside these pairs open nothing.
                    switch (notification.Feature)
                    {
                        case FeatureType.AntiVirusFeature:
                        case FeatureType.Anti_Ransomware:
                            {
                                var parameter = new string[] { "viewReport dummy", notification.PrivateData, notification.Feature.ToString() }.SerializesObject();
                                ((SecurityPageVM)ViewNavigation.MainWindow.vmSecurityPage.NVM).vmHistoryPage.ShowExt(parameter);
                            }
                            break;
                        case FeatureType.TuneupFeature:
                        case FeatureType.DataMngmt360:
                            {
                                var parameter = new string[] { "viewReport dummy", notification.PrivateData }.SerializesObject();
                                ((PerformancePageVM)ViewNavigation.MainWindow.vmPerformancePage.NVM).vmReports.ShowExt(parameter);
                            }
                            break;
                        case FeatureType.VulnerabilityFeature:
                        case FeatureType.Patch_Management:
                            {
                                var parameter = new string[] { "viewReport dummy", notification.PrivateData }.SerializesObject();
                                ((VulnerabilityPageVM)ViewNavigation.MainWindow.vmVulnerabilityPage.NVM).vmReports.ShowExt(parameter);
                            }
                            break;
                    }
                    break;
                case RemediationCommand.StartService:
                    // The task is started and not awaited, so RemediateAction returns at once and
                    // any failure inside StartServie is only logged.
                    Task task = new Task(() => { StartServie(notification); });
                    task.Start();
                    break;
                case RemediationCommand.EnableNotifications:
                    // Setting the slider to "all" re-enables every notification level;
                    // FeatureType.UnknownFeature sends the policy without tying it to one feature.
                    new FeaturesDataAccess().SetPolicies(FeatureType.UnknownFeature, new GenericPacket[] { new NotificationsLevelPacket() { SliderMode = "all" } });
                    break;
                case RemediationCommand.FixToggleFeature:
                    // Only atp_inspections is handled here; it opens the VPN page's overview.
                    if (notification.Feature == FeatureType.atp_inspections)
                    {
                        ((VPNPageVM)ViewNavigation.MainWindow.vmVpnPage.NVM).vmOverviewPage.Show(true);
                    }
                    break;
                case RemediationCommand.RebootNow:
                    CommonHelper.Restart(60, BaseVM.Resx("JID_MC_MSG_REBOOT"));
                    break;
                case RemediationCommand.ShowAddRemovePrograms:
                    CommonHelper.OpenAddRemoveProgramsAsLoggedUser();
                    break;
                case RemediationCommand.ContextAction:
                    // The button action opens only when the notification shows its action and the
                    // target starts with "http", compared case-insensitively.
                    if (notification.ShowAction &&
                        !string.IsNullOrEmpty(notification.ButtonAction) &&
                        notification.ButtonAction.ToLower().StartsWith("http"))
                    {
                        CommonHelper.OpenURLAsLoggedUser(notification.ButtonAction);
                    }
                    break;
                case RemediationCommand.ReinstallInbox:
                    {
                        FeaturesDataAccess tmpda = new FeaturesDataAccess();
                        OperationPacket packet = new OperationPacket() { operarionID = OperationPacket.OperationID.ReinstallInbox };
                        // Runs synchronously on the caller's thread and returns the service's
                        // reply messages, of which only the first is read.
                        List<string> messages = tmpda.ExecuteOperation(ExManagementConsoleServices.GetProductFeature(), packet.ToJson());
                        try
                        {
                            // An empty reply makes ElementAt throw. The empty catch swallows that
                            // and any parse error, so no prompt is raised in those cases.
                            GenericPacket gp = new GenericPacket(messages.ElementAt(0));
                            if (gp.Result != Result.Succeeded)
                            {
                                // A failed result surfaces the service's error text as a prompt on
                                // the notification.
                                notification.PromptText = gp.ErrorMessage;
                                notification.IsPrompt = true;
                            }
                        }
                        catch
                        {

                        }
                        // Cleared after the try so the refreshing state ends whether the reply
                        // succeeded, failed or could not be read.
                        notification.IsRefreshing = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Start services
        /// </summary>
        /// <param name="notification">Remediation details</param>
        private static void StartServie(HomePageNotificationModel notification)
        {
            // Every exception, including a deserialization failure, is logged by the catch below,
            // and in that case ShowAction is left unchanged.
            try
            {
                if (!string.IsNullOrEmpty(notification.PrivateData))
                {
                    // PrivateData is expected to hold a JSON array of service names; for example
                    // ["svcA","svcB"] becomes a two-item ServiceList.
                    List<string> services = NewtonsoftHelper.DeserializeObject<List<string>>(notification.PrivateData);
                    if (services != null && services.Count > 0)
                    {
                        FeaturesDataAccess tmpda = new FeaturesDataAccess();
                        OperationPacket packet = new OperationPacket() { operarionID = OperationPacket.OperationID.LaunchWindowsServices, ServiceList = services };
                        // The operation is sent for the notification's own feature, and its reply
                        // is not checked.
                        tmpda.ExecuteOperation(notification.Feature, packet.ToJson());
                    }
                    else
                    {
                        // Reached on a null or empty list; ShowAction is set false so the
                        // notification no longer offers this action.
                        Logger.Instance.Error("Failed to deserialize private data for remediation services", true);
                        notification.ShowAction = false;
                    }
                }
                else
                {
                    // Same outcome when PrivateData itself is null or empty.
                    Logger.Instance.Error("Private data empty for remediation services", true);
                    notification.ShowAction = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to start remediation services, Error:" + ex.Message, true);
            }
        }
    }
}
