/*
 * Defines the command-line tokens that are sent to and read by the management console, and both
 * halves of that exchange. Launcher methods start the console executable from the suite install
 * folder with a token plus any values. Predicate methods let the started console test its own
 * arguments for a token through the inherited _Contains. Launchers with show set start the console
 * through ExecuteAsLoggedUserEx, while the hidden case uses ExecuteProcess. The three report
 * predicates with an out parameter also return the whole argument array serialized, so values such
 * as a channel id reach the report page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
namespace Jalvivik.Common
{
    public class ManagementConsoleServices : ArgsHelper
    {
        #region ManagmentConsole API for App

        /// <summary>
        /// Every launcher uses this method. It returns the ProcessHelper result, which the public
        /// launchers discard. Arguments are joined with single spaces and no quoting, so a value
        /// that contains a space reaches the console as separate tokens. For example, token
        /// "show_subs" with channel "c1" and feature "f1" becomes the command line "show_subs c1
        /// f1".
        /// </summary>
        private static bool ExecuteConsoleWithArgs(string consoleName, bool elevated, bool show, int waitMilliSeconds, params string[] args)
        {
            Logger.Instance.Trace($"ExecuteConsoleWithArgs - Will invoke the {consoleName} console with:elevated:{elevated}, show:{show}, waitMilliSeconds:{waitMilliSeconds}, args:{string.Join(" ", args)}, username:{Environment.UserName}");
            if (args == null)
                return false;

            // Visible launches go through ExecuteAsLoggedUserEx; its out value is not used here.
            if (show)
            {
                int _ = 0;
                return ProcessHelper.ExecuteAsLoggedUserEx(Path.Combine(Directories.GetSuiteInstallFolder(), consoleName),
                                                    string.Join(" ", args), waitMilliSeconds, out _, show);
            }

            // This line is reached only when show is false, so the window style chosen here is
            // always Hidden.
            return ProcessHelper.ExecuteProcess(Path.Combine(Directories.GetSuiteInstallFolder(), consoleName),
                                                string.Join(" ", args), waitMilliSeconds, show ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden);
        }

        /// <summary>
        /// Uses GlobalVar.MangementConsoleName as the executable. The two report launchers near the
        /// end call ExecuteConsoleWithArgs directly so they can pick a different executable.
        /// </summary>
        private static bool ExecuteWithArgs(bool elevated, bool show, int waitMilliSeconds, params string[] args)
        {

            return ExecuteConsoleWithArgs(GlobalVar.MangementConsoleName, elevated, show, waitMilliSeconds, args);
        }

        /// <summary>
        /// Tokens are public mutable statics. The sending and the receiving process each read their
        /// own copy, so a changed value must match on both ends or the predicate stops recognizing
        /// the launch.
        /// </summary>
        public static string openMinimized = "open_minimized";
        public static string showSnoozeArg = "show_snooze";
        public static string showAVScanReport = "show_av_scan_report";
        public static string showVulnerabilityReport = "show_vulnerability_report";
        public static string showPerformanceReport = "show_performance_report";
        public static string showAVHistoryReport = "show_av_history_report";
        public static string renew = "show_renew";
        public static string secureStatusChanged = "secure_status_changed";
        public static string updateAvSigNow = "updateAvSigNow";
        public static string updateProduct = "updateProductOnly";
        public static string showAVROIReport = "showAVROIReport";
        public static string onSecCenterStart = "secCenterStart";
        public static string launchMaximized = "launchMaximized";
        public static string showReportMessages = "showReportMessages";
        public static string showApplicationExclusions = "show_avc_allow_list";
        public static string showAVReporterScheduler = "show_av_reporter_scheduler";
        public static string shutdownArg = "shutdown";
        public static string onSecCenterResume = "security_center_resumed";
        public static string showPrivacyExclusion = "showPrivacyExclusion";
        public static string showThreatExclusion = "show_threat_exclusion";
        /// <summary>
        /// Filled from the six fields above at type initialization, which works because static
        /// initializers run in declaration order. Reassigning one of those fields later leaves this
        /// array unchanged.
        /// </summary>
        private static readonly string[] argsAll = new[] { openMinimized, showSnoozeArg, showAVScanReport,
                                                            showAVHistoryReport, renew, secureStatusChanged };
        /// <summary>
        /// Returns true when at least one of the six argsAll tokens appears. A null or empty array
        /// returns false before any lookup. Tokens outside argsAll, such as show_home or
        /// updateAvSigNow, do not count.
        /// </summary>
        public static bool IsArgSupported(string[] args)
        {
            if (args == null || args.Count() == 0)
                return false;
            foreach (string item in argsAll)
            {
                if (_Contains(args, item))
                    return true;
            }

            return false;
        }

        public static string showHome = "show_home";
        public static string showSubscription = "show_subs";
        public static string performAVQuickScan = "PerformAVQuickScan";
        public static string showQuarantinePage = "showQuarantinePage";

        public static string executedByTray = "requestedByTray";
        public static string executedByShurtcut = "requestedByShurtcut";
        public static string executedBySetupLauncher = "executedBySetupLauncher";
        public static string showAVHistoryReportPage = "showAVHistoryReportPage";

        /// <summary>
        /// Tests a different set of nine tokens from argsAll. It adds updateAvSigNow,
        /// launchMaximized, showReportMessages and showApplicationExclusions, and it leaves out
        /// secureStatusChanged.
        /// </summary>
        public static bool IsSingleInstancesCommand(string[] args)
        {
            return _Contains(args, updateAvSigNow) || _Contains(args, openMinimized) || _Contains(args, showSnoozeArg)
                || _Contains(args, showAVScanReport) || _Contains(args, showAVHistoryReport) || _Contains(args, renew) ||
                _Contains(args, launchMaximized) || _Contains(args, showReportMessages) || _Contains(args, showApplicationExclusions);
        }

        /// <summary>
        /// Receiving side of NotifySecCenterStarted, which sends this token to a hidden console.
        /// </summary>
        public static bool OnSecCenterStart(string[] args)
        {
            return _Contains(args, onSecCenterStart);
        }
        public static bool OnSecCenterResume(string[] args)
        {
            return _Contains(args, onSecCenterResume);
        }

        public static bool UpdateAVSigNow(string[] args)
        {
            return _Contains(args, updateAvSigNow);
        }

        public static bool UpdateProductNow(string[] args)
        {
            return _Contains(args, updateProduct);
        }

        public static bool ShowAVROIReport(string[] args)
        {
            return _Contains(args, showAVROIReport);
        }

        public static bool ShowSecurityScheduleReport(string[] args)
        {
            return _Contains(args, showAVReporterScheduler);
        }

        public static bool OpenMinimized(string[] args)
        {
            return _Contains(args, openMinimized);
        }

        public static bool ShowSnooze(string[] args)
        {
            return _Contains(args, showSnoozeArg);
        }


        public static bool ShowPrivacyExclusion(string[] args)
        {
            return _Contains(args, showPrivacyExclusion);
        }

        public static bool ShowThreatExclusions(string[] args)
        {
            return _Contains(args, showThreatExclusion);
        }

        /// <summary>
        /// data stays empty unless the token is present; then it holds the serialized whole array,
        /// token included. For example, a launch from ShowAVScanReport("c1", "f1") gives the
        /// strings "show_av_scan_report", "c1" and "f1". A serialization failure is swallowed, so
        /// the method can return true with empty data.
        /// </summary>
        public static bool ShowAVScanReport(string[] args, out string data)
        {
            data = string.Empty;
            bool ret = _Contains(args, showAVScanReport);
            if (ret)
            {
                try
                {
                    data = NewtonsoftHelper.SerializesObject(args);
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }


        /// <summary>
        /// Same contract as ShowAVScanReport. The matching launcher sends only the token and a
        /// channel id, so data carries those two strings.
        /// </summary>
        public static bool ShowVulnerabilityReport(string[] args, out string data)
        {
            data = string.Empty;
            bool ret = _Contains(args, showVulnerabilityReport);
            if (ret)
            {
                try
                {
                    data = NewtonsoftHelper.SerializesObject(args);
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// Same contract as the other two report predicates, and it is paired with the
        /// ShowPerformanceReport launcher that takes a channel id and a standAlone flag.
        /// </summary>
        public static bool ShowPerformanceReport(string[] args, out string data)
        {
            data = string.Empty;
            bool ret = _Contains(args, showPerformanceReport);
            if (ret)
            {
                try
                {
                    data = NewtonsoftHelper.SerializesObject(args);
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }


        public static bool ShowQuarantinePage(string[] args)
        {
            return _Contains(args, showQuarantinePage);
        }

        public static bool ShowAVHistoryReportsPage(string[] args)
        {
            return _Contains(args, showAVHistoryReportPage);
        }

        public static bool PerformAVQuickScan(string[] args)
        {
            return _Contains(args, performAVQuickScan);
        }

        public static bool ShowAVHistoryReport(string[] args)
        {
            return _Contains(args, showAVHistoryReport);
        }

        public static bool Renew(string[] args)
        {
            return _Contains(args, renew);
        }

        public static bool SecureStatusChanged(string[] args)
        {
            return _Contains(args, secureStatusChanged);
        }

        public static bool LaunchMaximized(string[] args)
        {
            return _Contains(args, launchMaximized);
        }

        public static bool ShowReportMessages(string[] args)
        {
            return _Contains(args, showReportMessages);
        }

        public static bool ShowApplicationExclusions(string[] args)
        {
            return _Contains(args, showApplicationExclusions);
        }

        public static bool ShowHome(string[] args)
        {
            return _Contains(args, showHome);
        }

        /// <summary>
        /// Predicate counterpart of the launcher overload below. It checks only for the token and
        /// ignores any values that follow it.
        /// </summary>
        public static bool ShowSubscription(string[] args)
        {
            return _Contains(args, showSubscription);
        }

        //TRAY Console command API
        public static void ShowSubscription(string channelid, string featureType)
        {
            // Sends show_subs followed by the channel and feature values to a visible console.
            ExecuteWithArgs(false, true, 0, ManagementConsoleServices.showSubscription, channelid, featureType);
        }

        public static void ShowAVScanReport(string channelid, string featureType)
        {
            // Launcher for the ShowAVScanReport predicate with its out data. The channel and
            // feature values travel as extra arguments and end up in that data.
            ExecuteWithArgs(false, true, 0, ManagementConsoleServices.showAVScanReport, channelid, featureType);
        }

        public static void ShowApplicationsExclusion()
        {
            // Each parameterless launcher here sends exactly one token to a visible console and
            // ignores whether the start succeeded.
            ExecuteWithArgs(false, true, 0, showApplicationExclusions);
        }
        public static void ShowAvReporterScheduler()
        {
            ExecuteWithArgs(false, true, 0, showAVReporterScheduler);
        }

        public static void ShowQuarantinePage()
        {
            ExecuteWithArgs(false, true, 0, showQuarantinePage);
        }

        public static void ShowAVHistoryReportPage()
        {
            ExecuteWithArgs(false, true, 0, showAVHistoryReportPage);
        }

        public static bool ExecutedByTray(string[] args)
        {
            return _Contains(args, executedByTray);
        }

        public static bool ExecutedByShurtcut(string[] args)
        {
            return _Contains(args, executedByShurtcut);
        }

        public static bool ExecutedBySetupLauncher(string[] args)
        {
            return _Contains(args, executedBySetupLauncher);
        }

        public static void NotifySecCenterStarted()
        {
            // The only launcher that passes show as false, so the console starts hidden through
            // ExecuteProcess instead of ExecuteAsLoggedUserEx.
            ExecuteWithArgs(false, false, 0, onSecCenterStart);
        }

        public static void ShowRenew()
        {
            ExecuteWithArgs(false, true, 0, renew);
        }

        public static void LaunchMaximized()
        {
            // This void overload sends launchMaximized; the bool overload above tests for it on
            // the receiving side.
            ExecuteWithArgs(false, true, 0, launchMaximized);
        }

        public static bool ShutdownConsole(string[] args)
        {
            return _Contains(args, shutdownArg);
        }

        public static void ShowPrivacyExclusion()
        {
            ExecuteWithArgs(false, true, 0, showPrivacyExclusion);
        }


        public static void ShowThreatExclusion()
        {
            ExecuteWithArgs(false, true, 0, showThreatExclusion);
        }

        public static void UpdateProductOnly()
        {
            ExecuteWithArgs(false, true, 0, updateProduct);
        }

        public static void ShowVulnerabilityReport(string channelid, bool standAlone)
        {
            // standAlone selects MangementConsoleExeTuneupName instead of the default console
            // executable. Formatting with "{0}" passes the chosen name through unchanged. The
            // receiver reads the channel id from the data of ShowVulnerabilityReport(args, out
            // data).
            ExecuteConsoleWithArgs(string.Format("{0}", standAlone ? GlobalVar.MangementConsoleExeTuneupName : GlobalVar.MangementConsoleName), false, true, 0, ManagementConsoleServices.showVulnerabilityReport, channelid);
        }

        public static void ShowPerformanceReport(string channelid, bool standAlone)
        {
            // Same executable choice as ShowVulnerabilityReport; the receiver is
            // ShowPerformanceReport(args, out data).
            ExecuteConsoleWithArgs(string.Format("{0}", standAlone ? GlobalVar.MangementConsoleExeTuneupName : GlobalVar.MangementConsoleName), false, true, 0, ManagementConsoleServices.showPerformanceReport, channelid);
        }

        public static string autoTestMode = "autoTestMode";
        public static bool AutoTestMode(string[] args)
        {
            return _Contains(args, autoTestMode);
        }

        public static string showVpnSettings = "showVpnSettings";
        /// <summary>
        /// Sender and receiver for the VPN settings page share this one field, so both see the same
        /// token value.
        /// </summary>
        public static void ShowVPNSettings()
        {
            ExecuteWithArgs(false, true, 0, showVpnSettings);
        }

        public static bool ShowVPNSettingsCommand(string[] args)
        {
            return _Contains(args, showVpnSettings);
        }
        #endregion
    }
}
