/*
 * Upgrades a legacy suite in place: most setup stages just return the base result, and
 * OnCheckCompetitors and OnCheckNewerVersion force it to not-ok. OnPerformAction does the work. A
 * pool thread rewrites the setup arguments so setup continues after the reboot. It then exports
 * the legacy node id through the legacy uninstaller and checks it against the guid in the legacy
 * entitlement.xml. Last, it silently uninstalls the legacy build and keeps its setup log.
 * Meanwhile the calling thread sends randomized progress through the callback until an auto-reset
 * event shows the worker is done, then counts down to a reboot and reports the final status. The
 * worker writes _args, _extraArgs and _rebootRequired, which later stages read.
 */
using Microsoft.Win32;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Setup;
using static Jalvivik.ObjectModule.SetupHelper;
using Jalvivik.Gateway;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Jalvivik.Setup.SetupFeatures
{
    public class CUSuiteInstall : BaseSetup
    {
        /// <summary>
        /// Parses only the first line of the file as XML, so the document must sit on one line.
        /// Returns the value of the first element in document order whose local name is "guid",
        /// ignoring its namespace. Returns an empty string when there is no such element and null
        /// when reading or parsing throws; callers treat both as "no id" through IsNullOrEmpty.
        /// </summary>
        string _getNodeIDFromEntitlement(string xmlEntitlementPath)
        {
            try
            {
                var docEnt = XDocument.Parse(File.ReadAllLines(xmlEntitlementPath)[0]);
                foreach (var node in docEnt.DescendantNodes())
                {
                    if (node is XElement)
                    {
                        XElement element = (XElement)node;
                        if (element.Name.LocalName.Equals("guid"))
                        {
                            Logger.Instance.Trace("_getNodeIDFromEntitlement - " + element.Value.ToString());
                            return element.Value.ToString();
                        }
                    }
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_getNodeIDFromEntitlement Error - " + ex.Message);
            }

            return null;
        }

        public CUSuiteInstall(SuiteTypeTag suiteType, string lang, SetupProperties setupPropertie) : base()
        {
            _setupProperties = setupPropertie.Clone();
        }

        /// <summary>
        /// Always starts as SetupType.Upgrade whatever the arguments; args go through unchanged to
        /// the base _onStart.
        /// </summary>
        public override SetupResult OnStart(string args, out SetupAssests setupAssests)
        {
            return _onStart(SetupType.Upgrade, args, out setupAssests, null);
        }

        public override SetupResult OnCheckPreRequisites()
        {
            Logger.Instance.Trace($"OnCheckPreRequisites - Invoked.");

            return _getSetupResult();
        }

        /// <summary>
        /// The out parameters are assigned before the result is built, so every return leaves them
        /// as null and InstalledType.None.
        /// </summary>
        public override SetupResult OnCheckCompetitors(Action<SetupCallBackItem> CallBack, out List<object> data, out InstalledType installedType)
        {
            Logger.Instance.Trace($"OnCheckCompetitors - Invoked.");
            data = null;
            installedType = InstalledType.None;

            var result = _getSetupResult();
            result.ResultOk = false;
            return result;
        }

        public override SetupResult OnUninstallCompetitors(List<object> data, Action<SetupCallBackItem> CallBack)
        {
            Logger.Instance.Trace($"OnUninstallCompetitors - Invoked.");

            return _getSetupResult();
        }

        public override SetupResult OnCheckNewerVersion(Action<SetupCallBackItem> CallBack)
        {
            Logger.Instance.Trace($"OnCheckNewerVersion - Invoked.");

            SetupResult result = _getSetupResult();
            result.ResultOk = false;

            return result;
        }

        public override SetupResult OnPerformAction(Action<SetupCallBackItem> CallBack)
        {
            var result = _getSetupResult();

            var setupCallBackItem = new SetupCallBackItem();
            // The worker sets this once when it finishes; the wait loop below ends when WaitAny
            // returns index 0.
            EventWaitHandle progressEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

            try
            {
                Logger.Instance.Trace("OnPerformAction - Invoked");

                setupCallBackItem.Progress = "0";
                setupCallBackItem.Result = Result.Pending;
                setupCallBackItem.Status = Status.Running;
                setupCallBackItem.ErrMsg = "";
                setupCallBackItem.DisTitle = "Do not turn off your computer";
                setupCallBackItem.DisMsg = "Upgrading Ardentis Shield...";
                // Sends the first "Pending/Running" update at 0% before the worker is queued.
                CallBack(setupCallBackItem);

                Logger.Instance.Warn($"Upgrade - Progress delay time: {_progressUninstallDelay}");
                ThreadPool.QueueUserWorkItem(state =>
                {
                    Logger.Instance.Warn($"Upgrade thread is running...");
                    // Set at the start of the worker, so it is already true when the event is
                    // signalled; it goes back to false only when the result is not ok.
                    _rebootRequired = true;

                    Logger.Instance.Trace($"Removing '{SetupArgs.upgrade}' from '{_args}'...");
                    // If ReplaceArg leaves nothing, the argument text is removed by plain string
                    // replacement instead, which can still leave an empty string.
                    var newArgs = ArgsHelper.ReplaceArg<string>(_args, SetupArgs.upgrade, null).Trim();
                    if (!string.IsNullOrEmpty(newArgs))
                    {
                        _args = newArgs;
                    }
                    else
                    {
                        Logger.Instance.Error($"Error stripping '{SetupArgs.upgrade}' from '{_args}'...reverting back to {_args}");
                        _args = _args.Replace(SetupArgs.upgrade, "").Trim();
                    }
                    Logger.Instance.Trace($"After Removing '{SetupArgs.upgrade}', _args:'{_args}'");

                    // Replaces any earlier _extraArgs; these flags drive the continued run after
                    // the reboot, and the forced node id may be appended below.
                    _extraArgs = $"{SetupArgs.continuesUpgrade} {SetupArgs.welcometitle} JID_WelcomeForcedTitle {SetupArgs.noAnyCheck} {SetupArgs.skipWelcomePage}";

                    Logger.Instance.Warn($"Attempting to export legacy nodeid...");
                    //-export_nodeid
                    ProcessHelper.ExecuteProcess(_getFriendllyUninstaller(), "-export_nodeid", -1, ProcessWindowStyle.Hidden);
                    var importedNodeID = _getImportedNodeID();
                    try
                    {
                        //legacy entitlement.xml
                        var installPath = RegHelper.GetValue(@"SOFTWARE\ComputerAssociates\eTrust Suite Personal", "Path", "");
                        if (!string.IsNullOrEmpty(installPath))
                        {
                            var entFilePath = Path.Combine(installPath, "entitlement.xml");
                            if (File.Exists(entFilePath))
                            {
                                //check for nodeid in the legacy entitlement.xml for comparison
                                var entXmlFilePath = Path.GetTempFileName();
                                File.Copy(entFilePath, entXmlFilePath, true);
                                Logger.Instance.Trace($"NodeVerifier - Path:{entXmlFilePath}");
                                var entNodeID = _getNodeIDFromEntitlement(entXmlFilePath);
                                try { File.Delete(entXmlFilePath); } catch(Exception) {}
                                if (!string.IsNullOrEmpty(entNodeID))
                                {
                                    Logger.Instance.Trace($"NodeVerifier - import:{importedNodeID}, entXml:{entNodeID}");
                                    // The comparison ignores case. It counts as a mismatch when no
                                    // id was imported or the ids differ.
                                    if (string.IsNullOrEmpty(importedNodeID) || (entNodeID.ToLower() != importedNodeID.ToLower()))
                                    {
                                        Logger.Instance.Error($"NodeVerifier - Nodes mismatch, import:{importedNodeID}, entXml:{entNodeID}");
                                        AnalyticsMgr.SendEvent(_productType, $"CU10TO11_UPGRADE3_NODEMISMATCH-{importedNodeID}-{entNodeID}", false);
                                        
                                        // Only a missing imported id is replaced, for example ""
                                        // with the entitlement guid "abc"; when both exist and
                                        // differ, the imported id is kept and only the event is
                                        // sent.
                                        if (string.IsNullOrEmpty(importedNodeID) && !string.IsNullOrEmpty(entNodeID))
                                        {
                                            Logger.Instance.Warn($"NodeVerifier - importedNodeID assigned with entNodeID.");
                                            importedNodeID = entNodeID;
                                            AnalyticsMgr.SendEvent(_productType, $"CU10TO11_UPGRADE3_NODEMISMATCH_RECOVERD-{entNodeID}", false);
                                        }
                                    }
                                    else
                                        Logger.Instance.Trace($"NodeVerifier - Nodes identical, import:{importedNodeID}, entXml:{entNodeID}");
                                }
                                else
                                    Logger.Instance.Warn($"NodeVerifier - Error retrieving nodeid from entitlement.xml.");
                            }
                            else
                                Logger.Instance.Warn($"NodeVerifier - ent file is missing:{entFilePath}");
                        }
                        else
                            Logger.Instance.Warn($"NodeVerifier - Error retrieving entitlement.xml file path.");
                    }
                    catch(Exception ex)
                    {
                        // Any failure in this check is logged and ignored, so the uninstall below
                        // still runs.
                        Logger.Instance.Error($"NodeVerifier - Error - {ex.Message}");
                    }

                    // The forced node id flag is passed on only when some id is known.
                    if (!string.IsNullOrEmpty(importedNodeID))
                        _extraArgs = $"{_extraArgs} {SetupArgs.forcedNodeID} {importedNodeID}";

                    Logger.Instance.Warn($"Attempting to uninstall legacy build...");
                    // The export and the entitlement read come before this call because both rely
                    // on the legacy install's uninstaller and registry path.
                    ProcessHelper.ExecuteProcess(_getFriendllyUninstaller(), "-silent_uninstall", -1, ProcessWindowStyle.Hidden);

                    try
                    {
                        // Keeps the legacy setup log under a LegacySetup subfolder of the log
                        // folder; any failure here is swallowed.
                        var srcLoc = Path.Combine(Directories.GetLegacyStoredDataFolder(), @"setup", @"setup.log");
                        try { Directory.CreateDirectory(Path.Combine(Directories.GetStoredDataLogFolder(), "LegacySetup")); } catch (Exception) { }
                        File.Copy(srcLoc, Path.Combine(Directories.GetStoredDataLogFolder(), "LegacySetup", "setup.log"), true);
                    }
                    catch(Exception)
                    {}

                    Logger.Instance.Warn($"upgrade thread completed.");

                    progressEvent?.Set();
                });


                Logger.Instance.Trace($"OnPerformAction - Waiting for upgrade to complete...");
                // Each wait lasts a random 0 to tmpProgress ms. When it times out, progress goes
                // up by one and is capped at 70, so the bar stalls at 70 until the worker signals.
                // From 35 (70 / 2) onward the limit becomes 4000 ms. For example, with a 1000 ms
                // delay the steps average about 500 ms until 35, then about 2 s.
                long currentProgress = 1;
                var random = new Random();
                int tmpProgress = _progressUninstallDelay;
                int MaxProgress = 70;
                while (true)
                {
                    // The delay is read again on every pass under the instance lock, so a change
                    // made elsewhere under the same lock takes effect on the next wait.
                    lock (this)
                    {
                        tmpProgress = _progressUninstallDelay;
                        if (currentProgress >= (MaxProgress / 2))
                        {
                            tmpProgress = 4000;
                        }
                    }

                    if (WaitHandle.WaitAny(new[] { progressEvent }, random.Next(0, tmpProgress)) == 0)
                        break;

                    lock (this)
                    {
                        currentProgress = Math.Min(++currentProgress, MaxProgress);
                        setupCallBackItem.Progress = currentProgress.ToString();
                        setupCallBackItem.DisMsg = "Updating Ardentis Shield...";
                        CallBack(setupCallBackItem);
                    }
                }

                Logger.Instance.Trace($"OnPerformAction -Will now warn user we're about to restart.");
                lock (this)
                {
                    // First fills the bar from the current value to 70 at 500 ms per step. Then it
                    // counts 70 to 99 at 2 s per step. The message reads (100 - i) * 2 seconds, so
                    // 60 seconds at 70 down to 2 seconds at 99, about one minute in all.
                    for (long i = currentProgress; i <= MaxProgress; i++)
                    {
                        setupCallBackItem.Progress = i.ToString();
                        CallBack(setupCallBackItem);
                        Thread.Sleep(500);
                    }
                    setupCallBackItem.DisTitle = "Update will auto resume after reboot";
                    int sleepSeconds = 2;
                    for (long i = MaxProgress; i <= 99; i++)
                    {
                        setupCallBackItem.DisMsg = $"Rebooting in {((100 - i) * sleepSeconds)} seconds...";
                        setupCallBackItem.Progress = i.ToString();
                        CallBack(setupCallBackItem);
                        Thread.Sleep(1000 * sleepSeconds);
                    }
                }

                Logger.Instance.Trace($"OnPerformAction - Upgrade completed.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("OnPerformAction Errror - " + ex.Message);
                // Any exception replaces the prepared result with an unknown error, which leads to
                // the "Close" button below.
                result = SetupResult.GetUnknownError(_setupType, false, ex);
            }

            // Setting and closing are each wrapped so that a failure here cannot stop the result
            // from being finished.
            try { progressEvent?.Set(); } catch (Exception) { }
            try { progressEvent?.Close(); } catch (Exception) { }

            // These reboot flags, and the pending reboot flag, are set whether the action
            // succeeded or not.
            result.ShowRebootButton = true;
            result.NeedsContinuesSetup = result.RebootDontAskUser = true;
            PendingRebootFlag.Set($"OnPerformUninstallAction");

            // On success the worker has already set _rebootRequired before signalling, so the
            // button becomes "Continue". "Finish" is replaced in that case.
            if (result.ResultOk)
            {
                Logger.Instance.Trace("OnPerformAction - Result Ok");
                result.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonFinish");
                if (_rebootRequired)
                {
                    result.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonContinue");
                }
            }
            else
            {
                Logger.Instance.Error("OnPerformAction - Result Not Ok");
                result.PrimaryButtonName = ResourceMgr.Instance.GetValue("JID_ButtonClose");
                _rebootRequired = false;
            }

            try
            {
                AnalyticsMgr.SendEvent(_productType, $"CU10TO11_UPGRADE_UNINSTALL-{result.ResultOk}", false);

                // The final message and Result depend on ErrMsg, not on result.ResultOk.
                setupCallBackItem.Progress = "100";
                if (!string.IsNullOrEmpty(setupCallBackItem.ErrMsg))
                    setupCallBackItem.DisMsg = "Upgrade failed.";
                else
                    setupCallBackItem.DisMsg = "Rebooting now...";

                CallBack(setupCallBackItem);
                // Holds the 100% message for 1.5 s before the completed status is sent.
                Thread.Sleep(1500);
                setupCallBackItem.Status = Status.Completed;
                if (!string.IsNullOrEmpty(setupCallBackItem.ErrMsg))
                    setupCallBackItem.Result = Result.Failed;
                else
                    setupCallBackItem.Result = Result.Succeeded;
                CallBack(setupCallBackItem);
            }
            catch(Exception ex)
            {
                Logger.Instance.Error($"OnPerformAction Error 2 - {ex.Message}");
            }

            // Records the outcome in _performActionResult for the stages that follow.
            _performActionResult.ResultOk = result.ResultOk;
            Logger.Instance.Trace($"OnPerformAction - Completed.");

            return result;
        }

        /// <summary>
        /// Completion and the continued-setup request are handled entirely by the base helpers.
        /// </summary>
        public override SetupResult OnComplete(bool rebootingNow)
        {
            return _onComplete(rebootingNow);
        }

        public override SetupResult onRequestContinuesSetup(bool install)
        {
            return _onRequestContinuesSetup(install);
        }

    }
}
