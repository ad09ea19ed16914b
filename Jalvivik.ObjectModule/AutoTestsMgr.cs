/*
 * Records the results of automated test runs as JSON files under a result folder, and signals
 * named events so a waiting process can pick them up. When Enabled, Init adds one SecurityFeature
 * subfolder per scan mode to the folder list, wipes the previous result tree, recreates the
 * folders and creates a global named mutex. That mutex must exist before any Recrod or Clean
 * method runs, because AquireLock waits on it. Each Recrod method validates the folders, takes the
 * mutex, writes its file, signals an event keyed by its setup type, scan mode or feature type, and
 * releases the mutex. Another process can call CreateEvent with the same key and then WaitEvent on
 * it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.ObjectModule.Setup;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Common;
using System.IO;
using System.IO.Pipes;
using Newtonsoft.Json;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
    public sealed class AutoTestsMgr
    {
        // hard coded result sub folders
        private static List<string> _subFolder = new List<string>()
        { "Setup", "WebFilteringFeature", FeatureType.TuneupFeature.ToString(), FeatureType.VulnerabilityFeature.ToString(), FeatureType.BackupFeature.ToString(), FeatureType.RestoreFeature.ToString() };

        #region static HELPERS

        /// <summary>
        /// Init is the only place that creates _mutex, so it must run before any method that calls
        /// AquireLock.
        /// </summary>
        public static void Init()
        {
            try
            {
                if (Enabled)
                {
                    foreach (AVUtils.ScanMode scanMode in Enum.GetValues(typeof(AVUtils.ScanMode)))
                    {
                        // Adds one path per ScanMode value, in the form SecurityFeature\<mode
                        // name>. ResultFolderPath, MalwareDetectFilePath and
                        // SecurityConcludeScanFilePath combine the same pieces, so these folders
                        // exist before those paths are written.
                        _subFolder.Add(String.Format("SecurityFeature\\{0}", scanMode));
                    }

                    // Cleanup runs before the mutex exists, so it is not guarded by the lock. Its
                    // failures are logged inside it and do not stop the mutex from being created.
                    cleanAndCreateFolders();
                    // The Global\ prefix makes the name visible across sessions, so every process
                    // that runs Init shares one lock. The false argument creates it unowned.
                    _mutex = new Mutex(false, _mutexName);
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("AutoTestsMgr - Init Error:" + exc.Message);
            }
        }

        static bool? _enabled = null;
        /// <summary>
        /// When Args has been set, the answer comes from the command line on every call and nothing
        /// is cached. Otherwise the B4 value returned by OMCommon.ProductTypeToUninstallRegVal for
        /// the suite, backup and tuneup products is checked in that order for the test-build
        /// marker, ignoring case. The first match, or false, is cached in _enabled. An exception is
        /// logged and gives false without caching.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                try
                {
                    // Any non-null Args, even one without the switch, skips the cached product
                    // lookup entirely.
                    if (Args != null)
                    {
                        // use /AutoTest switch to awaken AVSA in all manners and ways. /x2 and  /x3. no need for /t
                        return SetupArgs.Contains(SetupArgs.testBuild, Args) || SetupArgs.Contains("/" + SetupArgs.testBuild, Args);
                    }
                    else if (!_enabled.HasValue)
                    {
                        // do a hard query
                        if (OMCommon.ProductTypeToUninstallRegVal(ProductType.SuiteProduct, "B4", "").ToLower().Contains(SetupArgs.testBuild.ToLower()))
                        {
                            _enabled = true;
                        }
                        else if (OMCommon.ProductTypeToUninstallRegVal(ProductType.BackupStandAloneProduct, "B4", "").ToLower().Contains(SetupArgs.testBuild.ToLower()))
                        {
                            _enabled = true;
                        }
                        else if (OMCommon.ProductTypeToUninstallRegVal(ProductType.TuneupStandAloneProduct, "B4", "").ToLower().Contains(SetupArgs.testBuild.ToLower()))
                        {
                            _enabled = true;
                        }
                        else
                        {
                            _enabled = false;
                        }
                    }

                    return _enabled.Value;
                }
                catch (Exception exc)
                {
                    Logger.Instance.Error("AutoTestsMgr - Enabled exception:" + exc.Message);
                }

                return false;
            }
        }

        static string[] _args = null;
        public static String[] Args
        {
            get { return _args; }
            set { _args = value; }
        }

        static string _eventID = "Global\\DB60B3F8-82BD-4D80-9E18-70B04E48F845";
        /// <summary>
        /// Recursively deletes the whole result tree, recreates its root, and then lets
        /// ValidateResultFolders rebuild the subfolders. The InvalidOperationException thrown on a
        /// failed delete is caught by the outer catch below. It is only logged, and
        /// ValidateResultFolders is skipped.
        /// </summary>
        private static void cleanAndCreateFolders()
        {
            try
            {
                if (Enabled)
                {
                    if (Directory.Exists(Directories.GetAutoTestsResultFolder()))
                    {
                        Console.WriteLine("Cleanning up previous tests leftovers..");

                        try
                        {
                            Directory.Delete(Directories.GetAutoTestsResultFolder(), true);

                            if (!Directory.Exists(Directories.GetAutoTestsResultFolder()))
                            {
                                Directory.CreateDirectory(Directories.GetAutoTestsResultFolder());
                            }
                        }
                        catch (Exception ex)
                        {
                            // 2014-02-19 throw, let the caller resolve this situation.
                            throw new InvalidOperationException("Failed to delete folder:" + Directories.GetAutoTestsResultFolder() + ", Error:" + ex.Message);
                        }
                    }

                    ValidateResultFolders();
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("AutoTestsMgr - cleanAndCreateFolders exception:" + exc.Message);
            }
        }

        // Enabled should've been handled.
        static string _mutexName = @"Global\MutextAutoTests:2EB59696-4021-46BE-BF3B-3138990B1AC5";
        static Mutex _mutex = null;

        // the SUT TestMachines would've been copied automatically (before a test run), so here we are not doing any security check.
        public static string proxyUser = "TheBeatles";
        public static string proxyPWD = "<PROXY_PASSWORD>";
        /// <summary>
        /// Captured once at type initialization, so every path helper below builds on this value.
        /// </summary>
        static string _baseFolder = Directories.GetAutoTestsResultFolder();
        static bool? _validated = null;
        /// <summary>
        /// Make sure the result folders are all exists
        /// </summary>
        public static void ValidateResultFolders()
        {
            try
            {
                if (_validated.HasValue && _validated.Value)
                    return;

                // Creates only the subfolders that are missing under _baseFolder and leaves
                // existing ones as they are, so repeated calls just fill gaps.
                _subFolder.ForEach(x =>
                {
                    if (!Directory.Exists(Path.Combine(_baseFolder, x)))
                    {
                        Directory.CreateDirectory(Path.Combine(_baseFolder, x));
                    }
                });

                if (_validated.HasValue)
                    _validated = true;
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("AutoTestsMgr - validate Error:" + exc.Message);
            }
        }

        /// <summary>
        /// The file name joins both enum names, as Setup\&lt;setupType&gt;.&lt;suiteTage&gt;.json.
        /// Like every path helper, it validates the folders first so the caller can write straight
        /// away.
        /// </summary>
        public static string SetupResultFilePath(SetupType setupType, SuiteTypeTag suiteTage)
        {
            ValidateResultFolders();

            return Path.Combine(_baseFolder, "Setup", String.Format("{0}.{1}.json", setupType, suiteTage));
        }

        public static string ResultFolderPath(AVUtils.ScanMode scanMode)
        {
            ValidateResultFolders();

            return Path.Combine(_baseFolder, "SecurityFeature", String.Format("{0}", scanMode));
        }

        /// <summary>
        /// index has no upper bound. RecrodMalwareDetectionResult starts it at 1, giving
        /// MalwareDetect_1.json, MalwareDetect_2.json and so on.
        /// </summary>
        public static string MalwareDetectFilePath(AVUtils.ScanMode scanMode, int index)
        {
            ValidateResultFolders();

            return Path.Combine(_baseFolder, "SecurityFeature", String.Format("{0}", scanMode), String.Format("MalwareDetect_{0}.json", index));
        }

        public static string SecurityConcludeScanFilePath(AVUtils.ScanMode scanMode)
        {
            ValidateResultFolders();

            return Path.Combine(_baseFolder, "SecurityFeature", String.Format("{0}", scanMode), "ConcludeScan.json");
        }
        public static string FeatureConcludeScanFilePath(FeatureType featureType)
        {
            ValidateResultFolders();

            return Path.Combine(_baseFolder, featureType.ToString(), "scanResult.json");
        }

        /// <summary>
        /// Deletes every file under folder, including those in subfolders, while holding the mutex,
        /// but leaves the directories in place. It returns false if the folder is missing or any
        /// delete throws. Files deleted before the failure stay deleted.
        /// </summary>
        public static bool CleanResultFolderFiles(string folder)
        {
            bool lockObtained = false;
            try
            {
                lockObtained = AquireLock();

                var Files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                if (Files != null && Files.Count() > 0)
                {
                    foreach (string file in Files)
                    {
                        File.Delete(file);
                    }
                }
                return true;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("AutoTestsMgr - CleanResultFolderFiles Error:" + err.Message, true);
            }
            finally
            {
                // Release is skipped when AquireLock returned false, because ReleaseMutex throws
                // for a mutex the thread does not own.
                if (lockObtained)
                    ReleaseLock();
            }
            return false;
        }
        #endregion // end static HELPERS

        /// <summary>
        /// Replaces any earlier result for the same setup type and suite tag. The event keyed by
        /// setupType is signalled only after the write succeeds; on failure the method logs and
        /// returns false without signalling.
        /// </summary>
        public static bool RecrodSetupResult(SetupType setupType, SuiteTypeTag suiteTage, string result)
        {
            bool lockObtained = false;
            try
            {
                ValidateResultFolders();
                lockObtained = AquireLock();

                if (File.Exists(SetupResultFilePath(setupType, suiteTage)))
                {
                    File.Delete(SetupResultFilePath(setupType, suiteTage));
                }
              
                File.WriteAllText(SetupResultFilePath(setupType, suiteTage), result);

                SetEvent(setupType);

                return true;
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("AutoTestsMgr - RecrodSetupResult Error:" + exc.Message);
            }
            finally
            {
                if (lockObtained)
                    ReleaseLock();
            }
            return false;
        }

        public static bool RecrodMalwareDetectionResult(AVUtils.ScanMode scanMode, string result)
        {
            bool lockObtained = false;
            try
            {
                ValidateResultFolders();
                lockObtained = AquireLock();

                // Probes MalwareDetect_1, _2 and so on, and writes to the first free index, so
                // each detection in a scan mode gets its own file. With files 1 and 2 present, the
                // result goes to MalwareDetect_3.json. Holding the mutex keeps two locked writers
                // from choosing the same index.
                for(int ctr=1;;++ctr)
                {
                    if (File.Exists(MalwareDetectFilePath(scanMode, ctr)))
                    { }
                    else
                    {
                        File.WriteAllText(MalwareDetectFilePath(scanMode, ctr), result);
                        break;
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("AutoTestsMgr - RecrodMalwareDetectionResult Error:" + exc.Message);
            }
            finally
            {
                // Signalled in finally, so a waiter wakes even when the write failed and must
                // check the file itself.
                SetEvent(scanMode);

                if (lockObtained)
                    ReleaseLock();
            }
            return false;
        }
        public static bool RecrodConcludeScanResult(AVUtils.ScanMode scanMode, string packet)
        {
            bool lockObtained = false;
            try
            {
                ValidateResultFolders();
                lockObtained = AquireLock();

                // Overwrites ConcludeScan.json, so only the latest conclude result per scan mode
                // is kept.
                File.WriteAllText(SecurityConcludeScanFilePath(scanMode), packet);

                return true;
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("AutoTestsMgr - RecrodConcludeScanResult Error:" + exc.Message);
            }
            finally
            {
                SetEvent(scanMode);

                if (lockObtained)
                    ReleaseLock();
            }
            return false;
        }
        public static bool RecrodScanResult(FeatureType featureType, string result)
        {
            bool lockObtained = false;
            try
            {
                ValidateResultFolders();
                lockObtained = AquireLock();


                // Overwrites scanResult.json in the feature's folder, keeping one result per
                // FeatureType.
                File.WriteAllText(FeatureConcludeScanFilePath(featureType), result);

                return true;
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(String.Format("AutoTestsMgr - RecrodScanResult Error, featureType:{0}, err:{1}", featureType, exc.Message));
            }
            finally
            {
                SetEvent(featureType);

                if (lockObtained)
                    ReleaseLock();
            }
            return false;
        }

        /// for set/wait events
        public static EventWaitHandle CreateEvent(object type)
        {
            // Event names join _eventID and the type's string form with an underscore. CreateEvent
            // and SetEvent must therefore get values that format identically, such as the same
            // enum member.
            return Events.CreateNamedEvent(string.Format("{0}_{1}", _eventID, type));
        }

        public static bool SetEvent(object type)
        {
            return Events.SignalNamedEvent(string.Format("{0}_{1}", _eventID, type));
        }

        /// <summary>
        /// Takes the handle by ref so the caller's variable is set to null afterwards. Errors from
        /// Close and Dispose are ignored, and a null handle does nothing.
        /// </summary>
        public static void DeleteEvent(ref EventWaitHandle Event)
        {
            if (Event == null)
                return;

            try
            {
                Event.Close();
            }
            catch
            {
            }

            try
            {
                Event.Dispose();
            }
            catch
            {
            }

            Event = null;
        }

        /// <summary>
        /// Returns true only if the event is signalled within the timeout. An exception, such as
        /// one from a null handle, is logged and gives false.
        /// </summary>
        public static bool WaitEvent(EventWaitHandle Event, int timeToWaitMillSeconds)
        {
            try
            {
                return Event.WaitOne(timeToWaitMillSeconds);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("AutoTestsMgr WaitEvent Error:" + ex.Message, true);
            }
            return false;
        }

        public static string ManagementConsoleEventID = @"6CCCFAAC-3A9F-45D2-BC2A-327795425971";
        public static bool AquireLock()
        {
            try
            {
                Logger.Instance.Trace("AutoTestsMgr - AquireLock attempting to lock...");

                // A null _mutex because Init never ran ends in a catch below and returns false,
                // so callers skip ReleaseLock. An abandoned mutex is owned here, so it returns true.
                if (!_mutex.WaitOne())
                {
                    Logger.Instance.Trace("AutoTestsMgr - AquireLock failed, will retry with 3 seconds wait time...");

                    if (!_mutex.WaitOne(3000))
                    {
                        Logger.Instance.Error("AutoTestsMgr - AquireLock failed after retry", true);
                    }
                    else
                    {
                        Logger.Instance.Trace("AutoTestsMgr - AquireLock retry succeedded");
                    }
                }
                else
                {
                    Logger.Instance.Trace("AutoTestsMgr - AquireLock succeedded");
                }

                return true;
            }
            catch (AbandonedMutexException ex)
            {
                Logger.Instance.Error("AutoTestsMgr - AquireLock AbandonedMutexException exception:" + ex.Message, true);
                return true;
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("AutoTestsMgr - AquireLock exception:" + exc.Message, true);
                return false;
            }
        }

        /// <summary>
        /// A mutex can only be released by the thread that acquired it. A release from another
        /// thread, or without ownership, throws here and is only logged.
        /// </summary>
        public static void ReleaseLock()
        {
            try
            {
                Logger.Instance.Trace("AutoTestsMgr - ReleaseLock attempting to unlock...");

                _mutex.ReleaseMutex();
                Logger.Instance.Trace("AutoTestsMgr - Unlock succeedded");
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("AutoTestsMgr - Unlock exception:" + exc.Message);
            }
        }
    }
}
