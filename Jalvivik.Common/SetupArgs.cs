/*
 * Names the setup program's command-line switches and answers questions about a given argument
 * collection. Each method passes the collection and one token to the inherited _Contains, or to
 * _GetArgValue for switches that carry a value. The collection type is a generic T that is handed
 * through unchanged. Most no* checks also return true for noAnyCheck, so that one switch turns all
 * of them off at once. The nested CDLP class handles arguments from a WSA-initiated install and
 * rewrites them into the list passed to the new install.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.Common
{
    public class SetupArgs : ArgsHelper
    {
        public static string testBuild = "TestBuild";
        public static string badTestBuild = "BadTestBuild";
        public static string devBuild = "DevBuild";
        /// <summary>
        /// Each build-flavor predicate tests exactly one of the three tokens above it.
        /// </summary>
        public static bool IsTestPackage<T>(T args)
        {
            return _Contains(args, testBuild);
        }
        public static bool IsBadTestPackage<T>(T args)
        {
            return _Contains(args, badTestBuild);
        }
        public static bool IsDebugPackage<T>(T args)
        {
            return _Contains(args, devBuild);
        }

        public static string argsFilePath = "argsFilePath";
        public static string shellExecuteReEntry = "shellExecuteReEntry";
        public static string executedByRunRegistry = "executedByRunRegistry";
        public static string executedByMSI = "byMSI";
        public static string externalPropFile = "ExternalPropFile";
        public static string ActivationCode = "activationCode";
        public static string forceActCodeArg = "forceActCodeArg";
        public static string quiet = "quiet";
        public static string upgradedInstaller = "upgradedInstaller";
        public static string executedByWebInstaller = "executedByWebInstaller";
        public static string webInstallerPreSetup = "WebInstallerPreSetup";
        public static string skipWelcomePage = "skipWelcomePage";
        public static string noAnyCheck = "noAnyCheck";
        public static string noInstallUpgradeCheck = "noUpgradeCheck";
        public static string noAlreadyInstallCheck = "noAlreadyInstalledCheck";
        public static string noSingleInstacneCheck = "noSIcheck";
        public static string noPkgUpgradeCheck = "noPkgUpgrade";
        public static string noCompetitorsCheck = "noCompCheck";
        public static string noPreRequisitesCheck = "noPreReqCheck";
        public static string skipVPNSetup = "skipVPNSetup";
        public static string vpnWithUI = "vpnWithUI";

        /// <summary>
        /// Matches autoPortalLaunch, which is declared further down. Method bodies can use any
        /// static field regardless of declaration order.
        /// </summary>
        public static bool IsAuthPortalLaunch<T>(T args)
        {
            return _Contains(args, autoPortalLaunch);
        }
        public static bool IsExternalPropFile<T>(T args)
        {
            return _Contains(args, externalPropFile);
        }

        public static bool IsExecutedByMSI<T>(T args)
        {
            return _Contains(args, executedByMSI);
        }
        /// <summary>
        /// Matches "quiet", which is a different switch from silentSetup ("silent").
        /// WSAArgsToTDArgs bases its welcome-page choice on this one.
        /// </summary>
        public static bool IsQuietSetup<T>(T args)
        {
            return _Contains(args, quiet);
        }

        /// <summary>
        /// Takes the token first and the arguments second, the reverse of _Contains and
        /// GetArgValue.
        /// </summary>
        public static bool Contains<T>(string arg, T args)
        {
            return _Contains(args, arg);
        }
        public static string silentSetup = "silent";
        public static string continuesSetup = "continuesSetup";
        /// <summary>
        /// Both the dash and slash forms of uninstall are accepted, and IsUninstall checks each
        /// one.
        /// </summary>
        public static string uninstallSetup1 = "-uninstall";
        public static string uninstallSetup2 = "/uninstall";
        public static string upgrade = "upgrade";
        public static string onTop = "OnTop";
        public static string continuesUpgrade = "continuesUpgrade";

        public static string showUpdateRebootDialog = "showUpdateRebootDialog";
        public static string showMessageDialog = "showMessageDialog";
        public static string messageDialogSubTitle = "messageDialogSubTitle";
        public static string shutdownMessageDialog = "shutdownMessageDialog";
        public static string forcedNodeID = "forcedNodeID";
        public static string welcometitle = "welcometitle";
        public static string forcedLang = "forcedLang";
        public static string counter = "counter";
        public static string supportShutdown = "supportShutdown";
        public static string autoPortalLaunch = "autoPortalLaunch";
        public static string messengerTitle = "messengerTitle";
        public static string limitRunTimeSeconds = "limitRunTimeSeconds";
        public static string limitRunTimeCountdown = "limitRunTimeCountdown";
        public static string showShutownCounter = "showShutownCounter";
        public static string showRestartCounter = "showRestartCounter";
        public static string supportCancelButton = "supportCancelButton";
        public static string laterInstall = "LaterInstall";
        public static string showLaterInstallWrnDlg = "showLaterInstallWrnDlg";
        public static string noSlideAnimation = "noSlideAnimation";
        public static string MicrosoftStore = "MicrosoftStore";
        public static string RequestInstallSrvExecuteNow = "RequestInstallSrvExecuteNow";
        public static string ReportSeverity = "ReportSeverity";
        public static string appendSuportContact = "appendSuportContact";
        public static string appendVisitLocationPrivacySettings = "appendVisitLocationPrivacySettings";

        /// <summary>
        /// Nested class for installs launched from WSA. Its members call the inherited _Contains
        /// and use outer tokens such as onTop and forcedLang directly.
        /// </summary>
        public static class CDLP
        {
            /// <summary>
            /// Private, so callers test it only through InstalledByWSA and the two upgrade
            /// predicates built on it.
            /// </summary>
            private static string installedByWSA = "InstalledByWSA";

            public static string WSAUpgrade = "WSAUpgrade";
            public static string WSAUpgradeToWTP = "WSAUpgradeToWTP";

            public static bool KeepWSA<T>(T args)
            {
                return _Contains(args, keepWSA);
            }
            public static bool SkipWSASetup<T>(T args)
            {
                return _Contains(args, skipWSASetup);
            }
            public static bool InstalledByWSA<T>(T args)
            {
                return _Contains(args, installedByWSA);
            }
            public static bool IsWSAUpgradeSetup<T>(T args)
            {
                // Requires both InstalledByWSA and WSAUpgrade; WSAUpgrade alone returns false.
                return InstalledByWSA(args) && _Contains(args, WSAUpgrade);
            }
            public static bool IsAutoActivate<T>(T args)
            {
                return _Contains(args, AutoActivate);
            }
            public static bool IsWRActivationCodeExpired<T>(T args)
            {
                return _Contains(args, WRActivationCodeExpired);
            }
            public static string AutoActivate = "AutoActivate";
            public static string WRActivationCodeExpired = "WRActivationCodeExpired";
            public static string WRActivationCode = "-WRActivationCode=";
            public static string WRTDLocation = "-WRTDLocation=";

            public static string keepWSA = "KeepWSA";
            public static string skipWSASetup = "skipWSASetup";
            public static string noOptimizationScan = "noOptimizationScan";
            public static bool NoOptimizationScan<T>(T args)
            {
                return _Contains(args, noOptimizationScan);
            }
            public static bool IsWSAUpgradeToWTPSetup<T>(T args)
            {
                // Like IsWSAUpgradeSetup but for WSAUpgradeToWTP. When both upgrade tokens appear,
                // WSAArgsToTDArgs tests the WSAUpgrade branch first and takes it.
                return InstalledByWSA(args) && _Contains(args, WSAUpgradeToWTP);
            }

            /// <summary>
            /// Mapping the args that we got from WSA to ones that will be issued on the new install to TD.
            /// </summary>
            /// <param name="wsaArgs">Arguments to install TD upon calling from WSA</param>
            public static string[] WSAArgsToTDArgs(string[] wsaArgs)
            {
                // Returns the input unchanged when it is null or empty, or when an exception is
                // caught and logged. Otherwise it returns a new array, and the caller's array is
                // not modified.
                try
                {
                    if (wsaArgs == null || wsaArgs.Count() == 0)
                        return wsaArgs;

                    string[] TDArgs = new string[0];
                    if (wsaArgs != null)
                    {
                        Logger.Instance.Trace("WSAArgsToTDArgs - input:" + NewtonsoftHelper.SerializesObject(wsaArgs));
                        TDArgs = new string[wsaArgs.Length];
                        // Copying first puts the appended switches in a separate array, so wsaArgs
                        // keeps its original contents.
                        wsaArgs.CopyTo(TDArgs, 0);

                        if (IsWSAUpgradeSetup(wsaArgs))
                        {
                            Logger.Instance.Trace("WSAArgsToTDArgs - This is 'WTP upgrade to WTP' (=On Top)");
                            string currentLang = LangHelper.GetInstalledLanguge("");
                            // Carries over the installed language, falling back to
                            // LangHelper.DefaultLang when the lookup returns null or empty.
                            currentLang = string.IsNullOrEmpty(currentLang) ? LangHelper.DefaultLang : currentLang;

                            // Order matters here: the language value sits directly after the
                            // forcedLang token.
                            List<string> addedArgs = new List<string>() {
                            onTop,
                            skipWelcomePage,
                            noAnyCheck,
                            forcedLang,
                            currentLang
                        };

                            // Example: ["InstalledByWSA", "WSAUpgrade"] grows from 2 to 7 entries.
                            // The loop fills indices 2 to 6 with OnTop, skipWelcomePage,
                            // noAnyCheck, forcedLang and the language.
                            Array.Resize(ref TDArgs, TDArgs.Length + addedArgs.Count);
                            int index = 0;
                            foreach (string arg in addedArgs)
                                TDArgs[wsaArgs.Count() + index++] = arg;
                        }
                        else if(IsWSAUpgradeToWTPSetup(wsaArgs))
                        {
                            Logger.Instance.Trace("WSAArgsToTDArgs - This is 'WSA upgrade to WTP'");
                            // This path always uses the default language rather than the installed
                            // one, and it does not add onTop.
                            string currentLang = LangHelper.DefaultLang;

                            List<string> addedArgs = new List<string>() {
                            skipWelcomePage,
                            noAnyCheck,
                            forcedLang,
                            currentLang
                        };

                            // skipWelcomePage stays only when quiet is present. For example,
                            // ["InstalledByWSA", "WSAUpgradeToWTP"] grows from 2 to 5 entries with
                            // noAnyCheck, forcedLang and DefaultLang. With "quiet" added, it grows
                            // from 3 to 7 entries, with skipWelcomePage first.
                            if (!IsQuietSetup(wsaArgs))
                            {
                                Logger.Instance.Trace($"WSAArgsToTDArgs - This is NOT silent 'WSA upgrade to WTP', removing the {skipWelcomePage} argument");
                                addedArgs.RemoveAll(x => x == skipWelcomePage);
                            }

                            Array.Resize(ref TDArgs, TDArgs.Length + addedArgs.Count);
                            int index = 0;
                            foreach (string arg in addedArgs)
                                TDArgs[wsaArgs.Count() + index++] = arg;

                        }
                        // When neither upgrade branch matched, the returned array is an unchanged
                        // copy of the input.
                        Logger.Instance.Trace("WSAArgsToTDArgs - output:" + NewtonsoftHelper.SerializesObject(TDArgs));
                        return TDArgs;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("SetupMgr WSAArgsToTDArgs : Error:" + ex.Message, true);
                }
                return wsaArgs;
            }

        }

        public static bool IsUninstall<T>(T args)
        {
            // Returns true for either the "-uninstall" or the "/uninstall" spelling.
            return _Contains(args, uninstallSetup1) || _Contains(args, uninstallSetup2);
        }
        public static bool IsUpgradeSetup<T>(T args)
        {
            return _Contains(args, upgrade);
        }
        public static bool IsOnTopSetup<T>(T args)
        {
            return _Contains(args, onTop);
        }
        public static bool IsContinuesUpgradeSetup<T>(T args)
        {
            return _Contains(args, continuesUpgrade);
        }
        public static bool NoAlreadyInstalledCheck<T>(T args)
        {
            // Like every no* check below, this returns true for its own token or for noAnyCheck.
            return _Contains(args, noAlreadyInstallCheck) || _Contains(args, noAnyCheck);
        }
        public static bool SilentSetup<T>(T args)
        {
            return _Contains(args, silentSetup);
        }
        public static bool ContinuesSetup<T>(T args)
        {
            return _Contains(args, continuesSetup);
        }

        public static bool NoInstallUpgradeCheck<T>(T args)
        {
            return _Contains(args, noInstallUpgradeCheck) || _Contains(args, noAnyCheck);
        }
        public static bool NoPkgUpgradeCheck<T>(T args)
        {
            return _Contains(args, noPkgUpgradeCheck) || _Contains(args, noAnyCheck);
        }
        public static bool NoCompCheck<T>(T args)
        {
            return _Contains(args, noCompetitorsCheck) || _Contains(args, noAnyCheck);
        }          
        public static bool ShouldSkipWelcomePage<T>(T args)
        {
            // Unlike the no* checks, noAnyCheck does not count here; only skipWelcomePage skips
            // the welcome page.
            return _Contains(args, skipWelcomePage);
        }
        public static bool NoSingleInstacneCheck<T>(T args)
        {
            return _Contains(args, noSingleInstacneCheck) || _Contains(args, noAnyCheck);
        }

        public static bool NoPreRequisitesCheck<T>(T args)
        {
            return _Contains(args, noPreRequisitesCheck) || _Contains(args, noAnyCheck);
        }
        
        public static bool SkipVPNSetup<T>(T args)
        {
            // skipVPNSetup is not implied by noAnyCheck.
            return _Contains(args, skipVPNSetup);
        }

        public static bool VPNWithUI<T>(T args) { 
            return _Contains(args, vpnWithUI);
        }

        public static bool ShowUpdateRebootDialog<T>(T args)
        {
            return _Contains(args, showUpdateRebootDialog);
        }

        public static bool IsForcedNodeID<T>(T args)
        {
            return _Contains(args, forcedNodeID);
        }

        public static string GetForcedNodeID<T>(T args)
        {
            // Reads the value given for forcedNodeID through _GetArgValue; IsForcedNodeID above
            // only tests whether the token is present.
            return _GetArgValue(args, forcedNodeID);
        }

        public static bool IsForcedWelcomeTitle<T>(T args)
        {
            return _Contains(args, welcometitle);
        }
        public static string GetForcedWelcomeTitle<T>(T args)
        {
            return _GetArgValue(args, welcometitle);
        }

        public static string GetForcedCounter<T>(T args)
        {
            // counter has no presence predicate, so callers read its value directly.
            return _GetArgValue(args, counter);
        }
        public static string GetArgValue<T>(T args, string arg)
        {
            // Public entry to _GetArgValue for any token. It takes the arguments first, unlike
            // Contains.
            return _GetArgValue(args, arg);
        }

        public static bool SupportShutdown<T>(T args)
        {
            return _Contains(args, supportShutdown);
        }


        public static string GetForcedLang<T>(T args)
        {
            // Reads the value for forcedLang, the token that WSAArgsToTDArgs appends together with
            // a language.
            return _GetArgValue(args, forcedLang);
        }

    }

}
