/*
 * Writes timestamped, tagged lines for the running process to a per-process log file through one
 * static Logger, which is created when the class is first used. The public helpers choose a level
 * and tag and pass them to WriteLog. WriteLog filters by CurrentLogLevel, builds the line with
 * FormatHeader and, for an exception, DumpException. It then appends the line through WriteToFile
 * while holding a named mutex built from the process name. The first accepted entry is preceded by
 * a header block describing the assembly, machine and user. Failures fall back to small rescue
 * files instead of throwing, and callers get back the log path or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

// LogLevel and LogTag stand in namespace Jalvivik.Common so that the Jalvivik.Common callers and
// this logger share one enum each; code in Jalvivik.Common.Net35 still sees them unqualified.
namespace Jalvivik.Common
{
    /// <summary>
    /// WriteLog compares values numerically: a message passes only when neither level is Disabled
    /// and its level is not above CurrentLogLevel. No member has the value 1; SetLoggerProperties
    /// turns 1 or any other unknown number into Disabled.
    /// </summary>
    public enum LogLevel
    {
        Disabled = 0,
        High = 2,
        Verbose = 3
    }
    /// <summary>
    /// Each entry prints the tag's name exactly as declared, so the enum names here are the text
    /// that appears in the file.
    /// </summary>
    public enum LogTag
    {
        Debug = 0,
        Trace,
        Warning,
        Error,
        Fatal,
        // Tags the suite's callers write; logged like Trace unless noted in LogTagLevel.
        Info,
        ImportantInfo,
        Success,
        Cached,
        UI,
        OperationSucceeded,
        OperationFailed,
        BillingRenewal,
        Subscription_Expired_AutoRenewal_Notification,
        Subscription_NearExpiration_AutoRenewalOff_Notification,
        Subscription_Entitled__YES,
        Subscription_Entitled__NO,
        _NULL   // writes nothing
    }
}

namespace Jalvivik.Common.Net35
{
    /// <summary>
    /// Instance is the one instance. The state used for writing (path, mutex, counters, header
    /// flag) is static, while the level and file name are instance fields.
    /// </summary>
    public class Logger
    {
        #region Constants
                
        /// <summary>
        /// Rollover happens once the file reaches 10,485,760 bytes. Because the size is checked
        /// only every FileSizeMonitorThreshhold writes, a file can grow past this in between.
        /// </summary>
        private const int MaxAllowedLogFileSizeBytes = 10 * 1024 * 1024;   //10 MByte

        private const LogLevel DefaultLogLevel = LogLevel.Verbose;
        private const LogTag DefaultLogTag = LogTag.Trace;

        private const string Dot = ".";
        private const string DotHistoryDot = ".history.";
        private const string LogFileExtension = ".log";

        private const string ExceptionMessage = "Message: ";
        private const string ExceptionRootType = "Exception root Exception type: ";
        private const string ExceptionSource = "Source: ";
        private const string DebugLogLevel = "DebugLogLevel";
        private const string ExceptionStackTrace = "Stack Trace: ";
        private const string ExceptionTargetSite = "Target Site: ";
        private const string ExceptionOuterData = "--------- Outer Exception Data ---------";
        private const string ExceptionInnerData = "--------- Inner Exception Data ---------";

        private const string X86Architecture = "x86";
        private const string X64Architecture = "x64";

        private const string LoggerHeader =
            "Logger Started by : {0}:\r\n" +
            "\tAssembly Version     : {1}\r\n" +
            "\tFile Version         : {2}\r\n" +
            "\tpeKind               : {3}\r\n" +
            "\tmachine              : {4}\r\n" +
            "\tUTC Offset           : {5}\r\n" +
            "\tOS Architecture      : {6}\r\n" +
            "\tProcess Architecture : {7}\r\n" +
            "\tSessionID            : {8}\r\n" +
            "\tUserName             : {9}";

        private const string ProcessThreadStart = " [";
        private const string Colon = ":";
        private const string ProcessThreadEnd = "] ";
        private const string Hyphens = "-";
        private const string SpacedHyphens = " - ";
        private const string Space = " ";
        private const string LeftSlash = "\\";
        private const string Quotes = "\"";
        /// <summary>
        /// Init appends the process name to this prefix and then replaces every backslash,
        /// including the one here, with a hyphen, so the final mutex name contains no backslash.
        /// </summary>
        private const string MutexPreffixName = @"Global\MMS-SCRIPT_MUTEX:";
        private const string UnknownMethodName = "UnknownMethodName";
        private const string ErrorMessage = "Message function ERROR: ";
        #endregion

        #region Global Vars
        /// <summary>
        /// Created once in Init and never disposed. If Init throws before creating it, LockFile
        /// fails on null and every write ends in the rescue files.
        /// </summary>
        private static Mutex mutex = null;
        /// <summary>
        /// Set under locker by the first entry that passes the level filter, so the header appears
        /// once per process, not once per file after a rollover.
        /// </summary>
        private static bool assemblyVersionLogged = false;
        /// <summary>
        /// The size is checked when FileWriteCount is a multiple of this value. RestrictFileSize
        /// raises it to ulong.MaxValue - 1 after a failed rename, which effectively ends the
        /// checks.
        /// </summary>
        private static ulong FileSizeMonitorThreshhold = 200;
        private static ulong FileWriteCount = 0;
        private static String logFilePath;
        private static String logFileDirectory;
        private string logFileName;
        private static int maxTagLength = 0;
        /// <summary>
        /// Static fields initialize in textual order, so Init runs inside this initializer before
        /// locker and timeFormat are assigned. Init must not rely on them; a rescue line written
        /// from Init formats its time with a null pattern, which gives the general date format.
        /// </summary>
        private static Logger logger = new Logger();
        private static object locker = new object();
        private LogLevel currentLogLevel = LogLevel.Verbose;
        /// <summary>
        /// Yields the sortable pattern, which produces the same year-first ISO 8601 text in every
        /// culture.
        /// </summary>
        private static String timeFormat = new CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name).DateTimeFormat.SortableDateTimePattern;
        /// <summary>
        /// Only Init assigns this field, to false; while it is false, WriteLog drops Debug-tagged
        /// messages.
        /// </summary>
        private static bool debug = false;
        #endregion
        #region Constructor

        /// <summary>
        /// The constructor is private, so the static logger field holds the only instance.
        /// </summary>
        private Logger()
        {
            Init();
        }

        public static Logger Instance => logger;

        /// <summary>
        /// Writes go through SetLoggerProperties, which keeps only High or Verbose and turns any
        /// other value, Disabled included, into Disabled.
        /// </summary>
        public LogLevel CurrentLogLevel
        {
            get
            {
                lock (locker)
                {
                    return currentLogLevel;
                }
            }
            set
            {
                lock (locker)
                {
                    SetLoggerProperties((int) value);
                }
            }
        }

        /// <summary>
        /// The setter redirects later entries to CommonLogFolder plus the exact name given, with no
        /// .log, timestamp or id added, and creates the folder if it is missing. The mutex keeps
        /// the name Init gave it, derived from the process name.
        /// </summary>
        public String LogFileName
        {
            get
            {
                lock (locker)
                {
                    return logFileName;
                }
            }
            set
            {
                lock (locker)
                {
                    logFileName = value;
                    if (!Directory.Exists(CommonLogFolder))
                    {
                        Directory.CreateDirectory(CommonLogFolder);
                    }

                    logFileDirectory = CommonLogFolder;
                    logFilePath = Path.Combine(logFileDirectory, logFileName);
                }
            }
        }

        /// <summary>
        /// Both folders end in the process name, so each executable gets its own subfolder. The
        /// path is recomputed on every read.
        /// </summary>
        private static string CommonLogFolder => Path.Combine(Directories.GetLoggerRootFolder(),
            Process.GetCurrentProcess().ProcessName);

        private static string StoredDataLogFolder => Path.Combine(Directories.GetStoredDataLogFolder(),
            Process.GetCurrentProcess().ProcessName);

        #endregion
        #region Public methods

        /// <summary>
        /// Returns the same block DumpException adds to a log entry, starting with a line break. A
        /// null exception gives an empty string.
        /// </summary>
        public static string GetExceptionStringDump(Exception ex)
        {
            if (ex == null)
            {
                return string.Empty;
            }

            StringBuilder b = new StringBuilder();
            DumpException(b, ex);
            return b.ToString();
        }

        /// <summary>
        /// Takes the level as given, so unlike the overload below it neither maps the tag through
        /// LogTagLevel nor skips _NULL.
        /// </summary>
        public string Write(object message, LogLevel logLevel, LogTag logTag)
        {
            return WriteLog(message, null, logLevel, logTag);
        }

        /// <summary>
        /// The tag decides the level. For example, Warning maps to High and passes when
        /// CurrentLogLevel is High, while Success maps to Verbose and is dropped at that setting.
        /// </summary>
        public string Write(LogTag logTag, object message, bool assert = false)
        {
            if (logTag == LogTag._NULL)
            {
                return String.Empty;
            }

            return WriteLog(message, null, LogTagLevel(logTag), logTag, assert);
        }

        /// <summary>
        /// Five tags count as High; every other tag, including the billing and subscription ones,
        /// is Verbose.
        /// </summary>
        private static LogLevel LogTagLevel(LogTag logTag)
        {
            switch (logTag)
            {
                case LogTag.Warning:
                case LogTag.Error:
                case LogTag.Fatal:
                case LogTag.ImportantInfo:
                case LogTag.OperationFailed:
                    return LogLevel.High;
                default:
                    return LogLevel.Verbose;
            }
        }


        /// <summary>
        /// Error, Fatal and Warn write at High, so they survive a High setting. The overloads that
        /// take an exception append its dump after the message.
        /// </summary>
        public string Error(object message, bool assert = false)
        {
            return WriteLog(message, null, LogLevel.High, LogTag.Error, assert);
        }

        public string Error(object message, Exception rootException, bool assert = false)
        {
            return WriteLog(message, rootException, LogLevel.High, LogTag.Error, assert);
        }

        public string Fatal(object message, bool assert = false)
        {
            return WriteLog(message, null, LogLevel.High, LogTag.Fatal, assert);
        }

        public string Fatal(object message, Exception rootException, bool assert = false)
        {
            return WriteLog(message, rootException, LogLevel.High, LogTag.Fatal, assert);
        }

        public string Warn(object message, bool assert = false)
        {
            return WriteLog(message, null, LogLevel.High, LogTag.Warning, assert);
        }


        /// <summary>
        /// Trace and Debug write at Verbose. Debug entries are also dropped while debug is false.
        /// </summary>
        public string Trace(object message)
        {
            return WriteLog(message, null, LogLevel.Verbose, LogTag.Trace);
        }

        public string Debug(object message)
        {
            return WriteLog(message, null, LogLevel.Verbose, LogTag.Debug);
        }


        /// <summary>
        /// WaitOne with no timeout blocks until the mutex is owned and returns true, so the timed
        /// wait runs only if the first wait returns false. An AbandonedMutexException still gives
        /// this thread ownership, so the write goes on and ReleaseFile frees the mutex.
        /// </summary>
        private static void LockFile()
        {
            try
            {
                if (!mutex.WaitOne())
                {
                    mutex.WaitOne(1200);
                }
            }
            catch (AbandonedMutexException)
            {
                // the mutex isn't release, so no need to do anything
            }
        }

        /// <summary>
        /// ReleaseMutex throws ApplicationException when this thread does not own the mutex; it is
        /// swallowed so releasing never fails a write.
        /// </summary>
        private static void ReleaseFile()
        {
            try
            {
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        /// <summary>
        /// Scans the stack from the frame index given by caller and returns the first method whose
        /// reflected type's full name differs, ignoring case, from logger.ToString(), which is
        /// Logger's full type name. The result has the form Type:Method. Starting at 4 skips the
        /// innermost frames, and the name test skips any remaining Logger frames, such as the
        /// helper the caller used. Any failure, for example a frame with no reflected type, gives
        /// UnknownMethodName.
        /// </summary>
        private static string MethodName(MethodCallerName caller = MethodCallerName.Caller)
        {
            try
            {
                String methodName = UnknownMethodName;
                StackFrame[] stackFrames = new StackTrace().GetFrames();
                String loggerClassName = logger.ToString();

                for (int index = (int) caller; index < stackFrames.Length; ++index)
                {
                    if (
                        !stackFrames[index].GetMethod().ReflectedType.FullName.Equals(loggerClassName,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        methodName = stackFrames[index].GetMethod().ReflectedType.Name + Colon +
                                     stackFrames[index].GetMethod().Name;
                        break;
                    }
                }

                return methodName;
            }
            catch (Exception)
            {
                return UnknownMethodName;
            }
        }

        /// <summary>
        /// These values are stack frame indices passed to MethodName.
        /// </summary>
        private enum MethodCallerName
        {
            Caller = 4,
            ParentCaller = 5
        }

        /// <summary>
        /// Builds "time [thread:process] Tag&lt;pad&gt; - Type:Method : message". With maxTagLength
        /// 7, Error gets two padding spaces, while a longer tag such as OperationSucceeded makes
        /// the loop bound negative and gets none. Type:Method is added only at Verbose. No newline
        /// is appended here; WriteToFile adds it.
        /// </summary>
        private static void FormatHeader(StringBuilder outBuff, String message, LogLevel currentLogLevel, LogTag logTag)
        {
            outBuff.Append(DateTime.Now.ToString(timeFormat));
            outBuff.Append(ProcessThreadStart);
            outBuff.Append(Thread.CurrentThread.ManagedThreadId.ToString());
            outBuff.Append(Convert.ToString(Colon));
            outBuff.Append(Process.GetCurrentProcess().Id.ToString());
            outBuff.Append(ProcessThreadEnd);

            outBuff.Append(logTag.ToString());

            for (int i = 0; i < maxTagLength - logTag.ToString().Length; ++i)
            {
                outBuff.Append(Space);
            }

            outBuff.Append(SpacedHyphens);

            if (currentLogLevel == LogLevel.Verbose)
            {
                outBuff.Append(MethodName() + Space + Colon + Space);
            }

            if (message != null)
            {
                outBuff.Append(message);
            }
        }

        /// <summary>
        /// Writes the outer exception, then walks InnerException and adds one space of indent per
        /// level, so the second inner exception's labels start with two spaces. Only the label
        /// lines are indented; multi-line values such as stack traces keep their own line breaks.
        /// </summary>
        private static void DumpException(StringBuilder outBuff, Exception ex)
        {
            var identation = new StringBuilder(String.Empty);

            outBuff.AppendLine(); //Be sure it starting from a new line.
            outBuff.Append(identation);
            outBuff.AppendLine(ExceptionOuterData);

            WriteExceptionInfo(outBuff, identation, ex);
            while ((ex = ex.InnerException) != null)
            {
                identation.Append(Space);
                outBuff.Append(identation);
                outBuff.AppendLine(ExceptionInnerData);
                WriteExceptionInfo(outBuff, identation, ex);
            }
        }

        /// <summary>
        /// Each label is always written, but its value and the following line break only when the
        /// value is not null. A null Source therefore puts the Source and Stack Trace labels on one
        /// line. For TargetSite only the method name is written.
        /// </summary>
        private static void WriteExceptionInfo(StringBuilder outBuff, StringBuilder ident, Exception ex)
        {
            if (ex == null)
            {
                return;
            }

            outBuff.Append(ident);
            outBuff.Append(ExceptionMessage);

            if (ex.Message != null)
            {
                outBuff.AppendLine(ex.Message);
            }

            outBuff.Append(ident);
            outBuff.Append(ExceptionRootType);

            if (ex.GetType() != null)
            {
                outBuff.AppendLine(ex.GetType().FullName);
            }

            outBuff.Append(ident);
            outBuff.Append(ExceptionSource);

            if (ex.Source != null)
            {
                outBuff.AppendLine(ex.Source);
            }

            outBuff.Append(ident);
            outBuff.Append(ExceptionStackTrace);

            if (ex.StackTrace != null)
            {
                outBuff.AppendLine(ex.StackTrace);
            }

            outBuff.Append(ident);
            outBuff.Append(ExceptionTargetSite);

            if (ex.TargetSite != null)
            {
                outBuff.AppendLine(ex.TargetSite.Name);
            }
        }

        /// <summary>
        /// Returns TimeSpan text such as 02:00:00 or -05:00:00 for the local offset at this moment,
        /// so daylight saving is reflected.
        /// </summary>
        private static string GetUTCOffset()
        {
            var utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
            return utcOffset.ToString();
        }

        /// <summary>
        /// Describes the assembly that contains Logger, using its first module, not the entry
        /// executable. Both architecture fields come from IntPtr.Size, so both report the process
        /// bitness: 8 gives x64, anything else x86. Any failure gives an empty string, leaving only
        /// the header line's prefix.
        /// </summary>
        private static string GetLogHeader()
        {
            try
            {
                //Fill header values
                Assembly exeAssembly = Assembly.GetExecutingAssembly();
                Module m = exeAssembly.GetModules()[0];

                //Get EXE file version
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(exeAssembly.Location);

                PortableExecutableKinds peKind;
                ImageFileMachine imageFileMachine;
                m.GetPEKind(out peKind, out imageFileMachine);

                string result = string.Format(LoggerHeader, m.FullyQualifiedName, exeAssembly.GetName().Version.ToString(),
                    fileVersion.ProductVersion, peKind.ToString(), imageFileMachine.ToString(), GetUTCOffset(),
                    (IntPtr.Size == 8) ? X64Architecture : X86Architecture,
                    (IntPtr.Size == 8) ? X64Architecture : X86Architecture,
                    Process.GetCurrentProcess().SessionId.ToString(),
                    Environment.UserName);

                return result;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
        #endregion
        #region Private Class Methods

        /// <summary>
        /// Appends msg plus a newline to newFilePath, or to logFilePath when none is given, while
        /// holding the mutex. RestrictFileSize runs before the release, so no other holder writes
        /// during a rename. On success it returns logFilePath even when newFilePath was written; on
        /// an exception it returns an empty string and sets error.
        /// </summary>
        private static string WriteToFile(string msg, out string error, string newFilePath = "")
        {
            bool lockAcquired = false;

            error = String.Empty;
            try
            {
                LockFile();
                // Set only after LockFile returns, so an exception from LockFile skips
                // ReleaseFile.
                lockAcquired = true;

                using (StreamWriter sw = new StreamWriter(string.IsNullOrEmpty(newFilePath) ? logFilePath : newFilePath, true))
                {
                    sw.Write(msg + Environment.NewLine);
                    sw.Flush();
                }

                RestrictFileSize();
            }
            catch (Exception ex)
            {
                error += "WriteToFile exception: " + ex.Message;
                return String.Empty;
            }
            finally
            {
                if (lockAcquired)
                {
                    ReleaseFile();
                }
            }

            return logFilePath;
        }

        /// <summary>
        /// Writes the same line to two new randomly named files: one in the application base
        /// directory and one named Rescue_… in CommonLogFolder. Every call creates fresh files, and
        /// the inner overload catches its own errors, so the second file is tried even if the first
        /// fails.
        /// </summary>
        private static void WriteRescueLog(String message, Exception rootException)
        {
            try
            {
                WriteRescueLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetRandomFileName() + LogFileExtension), message, rootException);
                if (!Directory.Exists(CommonLogFolder))
                {
                    Directory.CreateDirectory(CommonLogFolder);
                }

                WriteRescueLog(Path.Combine(CommonLogFolder, "Rescue_" + Path.GetRandomFileName() + LogFileExtension), message, rootException);
            }
            catch (Exception)
            {
                //no big deal
            }
        }

        /// <summary>
        /// Writes one line: the time, " - ", the message (empty when null) and, if present, only
        /// the top-level exception message, without stack trace or inner exceptions.
        /// </summary>
        private static void WriteRescueLog(string filePath, string message, Exception rootException)
        {
            try
            {
                var str = DateTime.Now.ToString(timeFormat) + SpacedHyphens + (message ?? String.Empty);
                if (rootException != null)
                {
                    str += SpacedHyphens + rootException.Message;
                }

                using (StreamWriter sw = new StreamWriter(filePath, true))
                {
                    sw.Write(str + Environment.NewLine);
                    sw.Flush();
                }
            }
            catch (Exception)
            {
                //no big deal
            }
        }

        /// <summary>
        /// Enforces max allowed log file size. Call can force size change or set interval for size check. 
        /// </summary>
        private static void RestrictFileSize(bool force = false)
        {
            try
            {
                // reduce file size inspection frequency
                if (!force)
                {
                    // The counter is incremented before the test, so with the default of 200 the
                    // 200th, 400th, and later non-forced calls check the size. Forced calls
                    // neither test nor count.
                    if ((FileWriteCount += 1) % FileSizeMonitorThreshhold != 0)
                        return;
                }

                FileInfo logFile = null;
                try
                {
                    logFile = new FileInfo(logFilePath);
                    // A missing file throws here and ends the check as quietly as a small one
                    // does.
                    if (logFile.Length < MaxAllowedLogFileSizeBytes)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    return; // log file inspection error, no need to log this error (nowhere to write it)
                }

                //rename file from "filename"  to "filename.N"
                String newLogFilePath = String.Empty;

                // Picks the lowest unused number. With App.log and App.log.1 present, the file
                // becomes App.log.2, and the next write creates a fresh App.log.
                for (int index = 1; ; index++)
                {
                    newLogFilePath = logFilePath + Dot + index;
                    if (!File.Exists(newLogFilePath))
                    {
                        try
                        {
                            logFile.MoveTo(newLogFilePath);
                        }
                        catch (Exception)
                        {
                            // If the rename fails, a rename at the next reboot is requested
                            // through Marshaling.MoveFileEx, and size checks effectively stop, so
                            // the move is not attempted again on every 200th write.
                            Marshaling.MoveFileEx(logFilePath, newLogFilePath, Marshaling.MoveFileFlags.DelayUntilReboot);
                            FileSizeMonitorThreshhold = ulong.MaxValue - 1; // disable checks for file size
                        }
                        // The loop breaks whether or not the move succeeded, so it never goes past
                        // the first free index.
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // just swallow
            }
        }

        /// <summary>
        /// Sets the tag padding width, chooses the log folder and path from the process name,
        /// creates the mutex, and forces a size check so an oversized file from an earlier run is
        /// rolled over first. Any exception goes to the rescue files with a lone hyphen as the
        /// message, and fields not yet set keep their defaults.
        /// </summary>
        private void Init()
        {
            try
            {
                String fileSuffix = String.Empty;

                // The widest tag name sets the padding in FormatHeader so messages line up; for
                // the current tags, "Warning" at 7 characters is the widest.
                // Only the five level tags set the padding; the longer caller tags are not padded.
                foreach (LogTag tag in Enum.GetValues(typeof (LogTag)).Cast<LogTag>().Where(t => t <= LogTag.Fatal))
                {
                    maxTagLength = Math.Max(maxTagLength, tag.ToString().Length);
                }

                logFileName = Process.GetCurrentProcess().ProcessName;
                // True when the process name equals, ignoring case, the extension-less file name
                // of any of these GlobalVar names.
                var setupWithTimestamp = new List<String>
                {
                    GlobalVar.SetupAppName,
                    GlobalVar.PreSetupAppName,
                    GlobalVar.WebInstallerAppName,
                    GlobalVar.INSTALLER_BIN_NAME,
                    GlobalVar.UtilityAppName
                }.Any(s => Path.GetFileNameWithoutExtension(s).Equals(logFileName, StringComparison.OrdinalIgnoreCase));
                if (setupWithTimestamp)
                {
                    if (!Directory.Exists(StoredDataLogFolder))
                    {
                        Directory.CreateDirectory(StoredDataLogFolder);
                    }

                    logFileDirectory = StoredDataLogFolder;
                    try
                    {
                        // Produces hyphen-separated twelve-hour time, an underscore, then
                        // day-month-year, so each run of a setup process gets its own file.
                        fileSuffix = $"{System.DateTime.Now.ToLocalTime():hh-mm-ss-tt_dd-MM-yyyy}";
                    }
                    catch (Exception)
                    {

                        // no big deal
                    }

                }
                else
                {
                    if (!Directory.Exists(CommonLogFolder))
                    {
                        Directory.CreateDirectory(CommonLogFolder);
                    }

                    logFileDirectory = CommonLogFolder;
                }

                // Exactly one suffix rule applies, in this order: a timestamp for setup processes,
                // the session id when this executable's name matches GlobalVar.EventViewerName,
                // the process id when Exports.IsScanViewerInstance is true, and otherwise none.
                if (!string.IsNullOrEmpty(fileSuffix))
                {
                    // for setup app add timestamp
                    logFilePath = Path.Combine(logFileDirectory, logFileName) +
                                  "_" + fileSuffix + LogFileExtension;
                }
                else if (Path.GetFileName(Exports.GetSelfName()).ToLower() == GlobalVar.EventViewerName.ToLower())
                {
                    // The session id follows the name without a separator, e.g. session 2 gives
                    // <name>2.log, so each session has its own file.
                    logFilePath = Path.Combine(logFileDirectory, logFileName) +
                                   Process.GetCurrentProcess().SessionId.ToString() + LogFileExtension;
                }
                else if (Exports.IsScanViewerInstance)
                {

                    // The process id gives each instance its own file.
                    logFilePath = Path.Combine(logFileDirectory, logFileName) +
                                  Process.GetCurrentProcess().Id.ToString() + LogFileExtension;

                }
                else
                {
                    logFilePath = Path.Combine(logFileDirectory, logFileName) + LogFileExtension;
                }

                // The mutex is keyed by logFileName only, so processes with the same name share it
                // even when their file names differ by suffix.
                var mutexName = (MutexPreffixName + logFileName).Replace(LeftSlash, Hyphens);
                // initiallyOwned is false, so no thread holds the mutex until LockFile waits on
                // it.
                mutex = new Mutex(false, mutexName);

                debug = false;

                RestrictFileSize(force: true);
            }
            catch (Exception ex)
            {
                WriteRescueLog(Hyphens, ex);
            }
        }

        /// <summary>
        /// While debug is false, Debug-tagged messages are dropped but still return logFilePath,
        /// which looks like a successful write. ToString is deferred into a delegate so that a null
        /// message or a throwing ToString is caught in the other overload and logged as
        /// ErrorMessage plus the exception text.
        /// </summary>
        private string WriteLog(object message, Exception rootException, LogLevel logLevel, LogTag logTag, bool assert = false)
        {
            if (logTag == LogTag.Debug && !debug)
            {
                return logFilePath;
            }

            return WriteLog(() => message.ToString(), rootException, logLevel, logTag, assert);
        }

        /// <summary>
        /// Filters, formats and writes one entry. Returns the path, or an empty string when the
        /// entry is filtered out or fails; it does not throw to the caller.
        /// </summary>
        private string WriteLog(Func<string> message, Exception rootException, LogLevel logLevel, LogTag logTag, bool assert = false)
        {
            String debugInfo = String.Empty;
            string str = null;
            StringBuilder sb = null;

            try
            {
                lock (locker)
                {
                    // With CurrentLogLevel High (2), a Verbose (3) request is dropped and a High
                    // request is kept; at Verbose both pass.
                    if (currentLogLevel == LogLevel.Disabled || logLevel == LogLevel.Disabled || logLevel > currentLogLevel)
                    {
                        return String.Empty;
                    }

                    //Print version info
                    if (!assemblyVersionLogged)
                    {
                        // The header is formatted with the Trace tag and the current level, so at
                        // Verbose the header line also names the calling method.
                        StringBuilder tmpstr = new StringBuilder();
                        FormatHeader(tmpstr, GetLogHeader(), currentLogLevel, LogTag.Trace);
                        debugInfo = Environment.NewLine + tmpstr + Environment.NewLine;
                        // The flag is set inside the lock, but the header text is written later
                        // outside it, so another thread's entry may reach the file first.
                        assemblyVersionLogged = true;
                    }
                }

                sb = new StringBuilder();

                if (!String.IsNullOrEmpty(debugInfo))
                {
                    sb.Append(debugInfo);
                }

                try
                {
                    // The message text is produced outside the lock, so a slow ToString does not
                    // block other threads' level checks.
                    str = message.Invoke();
                }
                catch (Exception ex)
                {
                    str = ErrorMessage + ex.Message;
                }

                // currentLogLevel is read without the lock here; it only decides whether the
                // method name is shown.
                FormatHeader(sb, str, currentLogLevel, logTag);

                if (rootException != null)
                {
                    DumpException(sb, rootException);
                }

                string operationError = string.Empty;
                string logPath = WriteToFile(sb.ToString(), out operationError);
                if (string.IsNullOrEmpty(logPath))
                {
                    // The retry target is the primary path with .log appended again, e.g.
                    // App.log.log, written under the same mutex. Success still returns the primary
                    // path.
                    logPath = WriteToFile(sb.ToString(), out operationError, logFilePath + LogFileExtension );
                    if (string.IsNullOrEmpty(logPath))
                    {
                        // Thrown only to reach the catch below, which writes the entry to rescue
                        // files.
                        throw new InvalidOperationException("Failed '" + operationError + "' writing to: " + logFilePath);
                    }
                }
                return logPath;
            }
            catch (Exception ex)
            {
                // Rescues the most complete text available: the formatted entry, else the raw
                // message, else the exception's own message.
                if (sb != null)
                {
                    WriteRescueLog(sb.ToString(), ex);
                }
                else if (str != null)
                {
                    WriteRescueLog(str, ex);
                }
                else
                {
                    WriteRescueLog(ex.Message, ex);
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Sets Verbose through SetLoggerProperties, and the catch path sets the same level.
        /// </summary>
        private void GetConnectorLogLevel()
        {
            try
            {
                int logLevel = (int) LogLevel.Verbose;

                SetLoggerProperties(logLevel);
            }
            catch (Exception)
            {
                currentLogLevel = LogLevel.Verbose;
            }
        }

        /// <summary>
        /// Keeps only High (2) and Verbose (3); Disabled, 1 or any other number disables logging.
        /// The CurrentLogLevel setter calls this while holding locker.
        /// </summary>
        private void SetLoggerProperties(int logLevel)
        {
            if (logLevel == (int) LogLevel.High || logLevel == (int) LogLevel.Verbose)
            {
                currentLogLevel = (LogLevel) logLevel;
            }
            else
            {
                currentLogLevel = LogLevel.Disabled;
            }
        }
        #endregion
    }
}
