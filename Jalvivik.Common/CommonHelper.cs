/*
 * Gathers static helpers that the rest of the suite calls directly; the only shared state they
 * read is the Stop flag, which ends the wait loop in IsAnyUserLogged. The time helpers convert
 * between Unix seconds, local and UTC DateTime values and display strings, and treat any time at
 * or before the Unix epoch as "never". The file, system and link helpers build on RegHelper,
 * ProcessHelper, ServiceHelper, Directories, Exports and Logger. Most of them catch exceptions,
 * log them and return a fallback (an empty string, false or the input). ConvertToLocalTime,
 * GetFileEncoding, CreateTestFile and SaveEncryptedFile let failures reach the caller instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using Jalvivik.Common.Net35;

namespace Jalvivik.Common
{
    /// <summary>The suite's general helpers: times, files, versions, users, brands' apps, links.</summary>
    public static class CommonHelper
    {
        public static readonly object _globalPoliciesLocker = new object();

        /// <summary>Raised when the process stops, so helper loops end.</summary>
        public static bool Stop = false;

        public static DateTime LastResumeTime = DateTime.MinValue;

        /// <summary>
        /// Its Kind is Utc, so subtracting it from ToUniversalTime values, or adding seconds to it,
        /// gives UTC results; it is also the cutoff that HasNeverHappened uses.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Win32NT covers the NT-based Windows versions; any other platform, such as Unix under
        /// Mono, sends the Windows-only helpers down their fallback paths.
        /// </summary>
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        #region Times
        /// <summary>Seconds since 1970-01-01 UTC.</summary>
        public static int DateTimeToTimeT(this DateTime time)
        {
            // The local time is converted to UTC first, so the result does not depend on the time
            // zone; the int cast drops fractional seconds. Example: one day after the epoch gives
            // 86400.
            return (int)(time.ToUniversalTime() - UnixEpoch).TotalSeconds;
        }

        public static DateTime TimeTToDateTime(long timeT, bool toLocalTime = true)
        {
            // Inverse of DateTimeToTimeT: 86400 gives the UTC instant one day after the epoch,
            // which is then shifted to the machine's zone unless toLocalTime is false.
            DateTime utc = UnixEpoch.AddSeconds(timeT);
            return toLocalTime ? utc.ToLocalTime() : utc;
        }

        public static string DateTimeToDisplayFormat(this DateTime time)
        {
            // "g" (short date and time) and "d" below follow the current culture; the month-name
            // pattern below is fixed, but the month name itself comes from the current culture.
            return time.ToString("g");
        }

        public static string DateTimeToDateOnlyDisplayFormat(DateTime time)
        {
            return time.ToString("d");
        }

        public static string DateTimeToMonthNameDisplayFormat(DateTime time)
        {
            return time.ToString("MMMM d, yyyy");
        }

        public static string GetRoundtripUTCTime(DateTime time)
        {
            // The "o" round-trip format keeps the UTC "Z" marker, which ConvertToLocalTime reads
            // back through RoundtripKind.
            return time.ToUniversalTime().ToString("o");
        }

        public static DateTime ConvertToLocalTime(string time)
        {
            // Uses invariant culture with RoundtripKind, so a string with "Z" or an offset is read
            // as that instant before it moves to local time; bad text throws FormatException to
            // the caller.
            return DateTime.Parse(time, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
        }

        public static string ConvertToLocalTimeStr(string time)
        {
            try
            {
                return DateTimeToDisplayFormat(ConvertToLocalTime(time));
            }
            catch (Exception)
            {
                // Text that does not parse is shown as given instead of failing the display.
                return time;
            }
        }

        /// <summary>A feature's last action time (local) in UTC; "never" stays DateTime.MinValue.</summary>
        public static DateTime GetFeatureActionTimeInUTC(DateTime time)
        {
            return HasNeverHappened(time) ? DateTime.MinValue : time.ToUniversalTime();
        }

        public static bool HasNeverHappened(this DateTime time)
        {
            // Uses "at or before" the epoch, so both DateTime.MinValue and a time_t of 0 converted
            // back count as never; the comparison ignores Kind.
            return time <= UnixEpoch;
        }

        public static bool HasNeverHappened(this DateTime? time)
        {
            // A null value counts as never as well.
            return !time.HasValue || HasNeverHappened(time.Value);
        }

        /// <summary>The time the system started.</summary>
        public static DateTime GetUpTime()
        {
            // TickCount holds signed milliseconds since boot and turns negative after about 24.9
            // days. The unchecked cast to uint reads it as 0 to 4294967295 ms, which keeps the
            // span positive up to about 49.7 days of uptime.
            return DateTime.Now - TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount));
        }

        /// <summary>True once the system has run for the feature's "UpTimeMinutes" (10 by default).</summary>
        public static bool IsUpTimeSatisfies(string featureRegKey)
        {
            // Now minus GetUpTime gives back the tick-count span. The minimum is read from the
            // feature's key, with 10 passed as the default. Example: with 10, a machine up 9
            // minutes returns false and one up 12 minutes returns true.
            return DateTime.Now - GetUpTime() >= TimeSpan.FromMinutes(RegHelper.GetDwordValue(featureRegKey, "UpTimeMinutes", 10));
        }
        #endregion

        #region Strings and collections
        public static string ReplaceFirst(this string text, string search, string replace)
        {
            // The search is ordinal; a null text gives -1, so the null is returned unchanged.
            // Example: "a-b-c".ReplaceFirst("-", "+") gives "a+b-c".
            int at = text?.IndexOf(search, StringComparison.Ordinal) ?? -1;
            return at < 0 ? text : text.Substring(0, at) + replace + text.Substring(at + search.Length);
        }

        public static string GetSafeString(string text)
        {
            return text ?? string.Empty;
        }

        public static string GetSafeLogLine(string text)
        {
            // CR and LF become spaces, so one value cannot split a log entry across lines.
            return GetSafeString(text).Replace("\r", " ").Replace("\n", " ");
        }

        public static string ToBase64String(string text)
        {
            // The text is encoded as UTF-8 bytes and then as Base64; null becomes the Base64 of an
            // empty string, which is itself empty.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(GetSafeString(text)));
        }

        public static T GetSafeDictionaryValue<T>(IDictionary<string, string> dictionary, string key, T defaultValue)
        {
            try
            {
                string value;
                // A null dictionary, a missing key or a null value returns the default without
                // logging; only conversion failures reach the warning.
                if (dictionary != null && dictionary.TryGetValue(key, out value) && value != null)
                {
                    // Converts with invariant culture, so "1.5" becomes the double 1.5 whatever
                    // the user's locale. Text that does not convert, such as "abc" to int, throws
                    // into the catch.
                    return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn($"GetSafeDictionaryValue - key:{key}, Error - {ex.Message}");
            }

            return defaultValue;
        }

        /// <summary>The path shortened to maxLength with "..." in its middle.</summary>
        public static string GetTruncatedPathString(string path, int maxLength)
        {
            // The path is returned unchanged when it already fits, or when maxLength is below 5,
            // too short to hold "..." with a character on each side.
            if (string.IsNullOrEmpty(path) || path.Length <= maxLength || maxLength < 5)
            {
                return path;
            }

            // Example: a 20-character path with maxLength 11 keeps 4 leading characters, "...",
            // and the last 11-3-4 = 4 characters, 11 in all. With maxLength 12 the tail takes the
            // odd extra character (4 + 3 + 5).
            int head = (maxLength - 3) / 2;
            return path.Substring(0, head) + "..." + path.Substring(path.Length - (maxLength - 3 - head));
        }

        public static bool IsAboveThreshhold<T>(IEnumerable<T> items, int threshold)
        {
            // Count enumerates the whole sequence; a null sequence is never above the threshold.
            return items != null && items.Count() > threshold;
        }

        public static string RemoveDomainFromAccount(string account)
        {
            int slash = account?.LastIndexOf('\\') ?? -1;
            return slash < 0 ? account : account.Substring(slash + 1);
        }

        /// <summary>Maps an exit code to the MSI result: success, reboot, user cancel, else install failure.</summary>
        public static int ErrorCodeToMSIError(int errorCode)
        {
            switch (errorCode)
            {
                // The two success codes pass through unchanged, so the caller still sees a reboot
                // request; every code not listed becomes a generic install failure.
                case GlobalVar.ErrorCodes._errorSuccess:
                case GlobalVar.ErrorCodes._errorSuccessRebootRequired:
                    return errorCode;
                case GlobalVar.ErrorCodes._error_ERROR_OPERATION_ABORTED:
                    return 1602;
                default:
                    return GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
            }
        }
        #endregion

        #region Files
        public static string GetSelfName()
        {
            return Exports.GetSelfName();
        }

        public static string GetFileVersion(string path, bool logErrors = true)
        {
            try
            {
                // FileVersion is null when the file has no version resource; it becomes an empty
                // string, just as a missing or unreadable file does after the catch.
                return FileVersionInfo.GetVersionInfo(path).FileVersion ?? string.Empty;
            }
            catch (Exception ex)
            {
                if (logErrors)
                {
                    Logger.Instance.Error($"GetFileVersion - {path}, Error - {ex.Message}");
                }

                return string.Empty;
            }
        }

        public static string GetProductFileVersion(string path)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(path).ProductVersion ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"GetProductFileVersion - {path}, Error - {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>The encoding a text file's byte-order mark names; UTF-8 without one.</summary>
        public static Encoding GetFileEncoding(string path)
        {
            using (var reader = new StreamReader(path, Encoding.UTF8, true))
            {
                // Peek forces the first read, which is when the reader checks for a byte-order
                // mark; before that, CurrentEncoding only reports the UTF-8 passed in. A missing
                // file throws to the caller.
                reader.Peek();
                return reader.CurrentEncoding;
            }
        }

        /// <summary>Creates an empty file of that name in the stored-data temp folder; returns its path.</summary>
        public static string CreateTestFile(string fileName)
        {
            string folder = Directories.GetStoredDataTempFolder();
            // CreateDirectory does nothing when the folder already exists; WriteAllText empties an
            // existing file of the same name.
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, fileName);
            File.WriteAllText(path, string.Empty);
            return path;
        }

        /// <summary>Writes the content encrypted (CryptoHelperOnce) to a new file in the stored-data temp folder; returns its path.</summary>
        public static string SaveEncryptedFile(string content, string name)
        {
            string encrypted;
            // Fails by throwing, so a caller never gets a path to a file that was not written.
            if (!CryptoHelperOnce.EncryptW(content, out encrypted))
            {
                throw new InvalidOperationException("SaveEncryptedFile - encryption failed");
            }

            string path = Directories.GetStoredDataTempFileName("_" + name, ".dat");
            File.WriteAllText(path, encrypted, Encoding.UTF8);
            return path;
        }

        /// <summary>MD5 (hex) of the file's content, or of the text when no such file exists.</summary>
        public static string CalculateMD5(string pathOrText)
        {
            using (var md5 = MD5.Create())
            {
                // An existing file is hashed by its contents. Any other string, including the path
                // of a missing file, is hashed by its UTF-8 bytes; null hashes the empty string.
                // The result is 32 lowercase hex characters.
                byte[] hash = File.Exists(pathOrText)
                    ? md5.ComputeHash(File.ReadAllBytes(pathOrText))
                    : md5.ComputeHash(Encoding.UTF8.GetBytes(pathOrText ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>The local target path a shell link (.lnk) points to; the path itself when it cannot be read.</summary>
        public static string ShortcutToTargetPath(string path)
        {
            try
            {
                byte[] lnk = File.ReadAllBytes(path);
                // In the shell link layout, LinkFlags is a 32-bit value at offset 0x14 of the
                // fixed 0x4C-byte header, and the optional sections start right after that header.
                int flags = BitConverter.ToInt32(lnk, 0x14);
                int at = 0x4C;
                if ((flags & 0x1) != 0)
                {
                    // Flag 0x1 means an item ID list comes first; its 2-byte size prefix gives how
                    // far to skip.
                    at += 2 + BitConverter.ToUInt16(lnk, at); // LinkTargetIDList
                }

                if ((flags & 0x2) != 0)
                {
                    // Flag 0x2 means a LinkInfo structure starts here; its field at +0x10 is the
                    // offset, from LinkInfo's start, of the zero-terminated local base path.
                    int localBasePath = at + BitConverter.ToInt32(lnk, at + 0x10);
                    int end = Array.IndexOf(lnk, (byte)0, localBasePath);
                    // Read in the system ANSI code page. When no zero byte ends the path, end is
                    // -1, the length goes negative and the exception falls into the catch.
                    return Encoding.Default.GetString(lnk, localBasePath, end - localBasePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn($"ShortcutToTargetPath - {path}, Error - {ex.Message}");
            }

            // Reached when the link has no LinkInfo or could not be read.
            return path;
        }

        public static bool IsAssemblyStrongNamed(Assembly assembly)
        {
            byte[] key = assembly?.GetName().GetPublicKey();
            // Strong-named means a non-empty public key; a null assembly gives false.
            return key != null && key.Length > 0;
        }

        /// <summary>True when the file carries an Authenticode signature.</summary>
        public static bool IsSigned(string path, bool logErrors = false)
        {
            try
            {
                // CreateFromSignedFile throws for a file without a signature, and the catch turns
                // that into false; the failure is logged only when logErrors is set.
                return X509Certificate.CreateFromSignedFile(path) != null;
            }
            catch (Exception ex)
            {
                if (logErrors)
                {
                    Logger.Instance.Warn($"IsSigned - {path} : {ex.Message}");
                }

                return false;
            }
        }

        /// <summary>True when the file's Authenticode signer's name (its certificate's common name) is the signer.</summary>
        public static bool VerifySigner(string path, string signer)
        {
            try
            {
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                // Both conditions must hold: the certificate chain verifies on this machine, and
                // the certificate's simple name equals signer, ignoring case. Any exception, an
                // unsigned file included, gives false.
                return certificate.Verify() && certificate.GetNameInfo(X509NameType.SimpleName, false).Equals(signer, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn($"VerifySigner - {path} : {ex.Message}");
                return false;
            }
        }

        public static string GeoLocationFilePath()
        {
            return Path.Combine(Directories.GetDatabasesFolder(), "GeoLocation.json");
        }

        public static bool ProductBackupExists(string suiteText)
        {
            return File.Exists(Path.Combine(Directories.GetProductDataFolder(suiteText), "info.json"));
        }

        private static readonly List<string> AtcExtensions = new List<string> { ".exe", ".com", ".scr", ".bat", ".cmd", ".msi", ".ps1", ".vbs", ".js" };

        public static List<string> GetATCSupportedExtensions()
        {
            // Returns a copy, so callers cannot change the shared list.
            return new List<string>(AtcExtensions);
        }

        public static bool IsATCSupportedExtensions(string pathOrExtension)
        {
            string extension = Path.GetExtension(pathOrExtension ?? string.Empty);
            // A path such as "C:\x\a.EXE" yields ".EXE", which matches ignoring case. A string
            // with no dot has an empty extension and is compared whole, so "exe" does not match
            // but ".exe" does.
            return AtcExtensions.Contains(string.IsNullOrEmpty(extension) ? pathOrExtension : extension, StringComparer.OrdinalIgnoreCase);
        }

        public static List<string> GetWSASupportedExcludeExtensions()
        {
            return new List<string> { "*.*" };
        }
        #endregion

        #region System
        public static bool IsWindows10OrHigher()
        {
            return IsWindows && Environment.OSVersion.Version.Major >= 10;
        }

        public static bool Is19H1OrHigher()
        {
            // Requires build 18362 or later on top of major version 10.
            return IsWindows10OrHigher() && Environment.OSVersion.Version.Build >= 18362;
        }

        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static bool PrivacyFeatureSupported => IsWindows10OrHigher();

        public static void GetOSVersionAndCaption(out string osVersion, out string caption)
        {
            osVersion = Environment.OSVersion.Version.ToString();
            caption = Environment.OSVersion.VersionString;
        }

        public static bool IsAdministrator(bool logIt = false)
        {
            bool admin;
            try
            {
                // Any failure to read the current identity counts as not administrator.
                admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                admin = false;
            }

            if (logIt)
            {
                Logger.Instance.Trace($"IsAdministrator - {Environment.UserName}: {admin}");
            }

            return admin;
        }

        /// <summary>
        /// True when a user session with a desktop shell runs (off Windows: the caller's own session),
        /// in the given session when one is given (not -1), waiting up to waitMilliSeconds for it.
        /// </summary>
        public static bool IsAnyUserLogged(int sessionId = -1, int waitMilliSeconds = 0)
        {
            DateTime until = DateTime.Now.AddMilliseconds(waitMilliSeconds);
            while (true)
            {
                // A session running explorer.exe counts as a logged-in user. Session 0 is
                // excluded, and with sessionId -1 any other session qualifies.
                bool logged = !IsWindows || ProcessHelper.GetAppSessionsIDs("explorer.exe", true).Any(id => id != 0 && (sessionId == -1 || id == sessionId));
                // Returns on the first success, at the deadline, or once Stop is raised; a
                // waitMilliSeconds of 0 makes a single check. Example: 2000 ms allows about five
                // checks, 500 ms apart.
                if (logged || DateTime.Now >= until || Stop)
                {
                    return logged;
                }

                System.Threading.Thread.Sleep(500);
            }
        }

        public static bool IsFastStartupMode()
        {
            // Fast startup counts as on only when HiberbootEnabled is exactly 1; a missing value
            // defaults to 0.
            return RegHelper.GetDwordValue(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", 0) == 1;
        }

        public static bool IsLocationServicesEnabled(bool logIt = false)
        {
            string value = RegHelper.GetValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location", "Value", "");
            if (logIt)
            {
                Logger.Instance.Trace($"IsLocationServicesEnabled - consent:'{value}'");
            }

            // Only "Allow", ignoring case, counts as enabled; a missing value defaults to "" and
            // reads as disabled.
            return value.Equals("Allow", StringComparison.OrdinalIgnoreCase);
        }

        public static void SetTLSProperties()
        {
            // The |= adds TLS 1.2 to the protocols already allowed instead of replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public static string GetProcessesInfo(bool withMemory = true)
        {
            try
            {
                // Processes are sorted by name, and the working set is shown in KB (bytes divided
                // by 1024, truncated), for example "svchost(812):10240K".
                return string.Join(", ", Process.GetProcesses().OrderBy(p => p.ProcessName).Select(p =>
                    withMemory ? $"{p.ProcessName}({p.Id}):{p.WorkingSet64 / 1024}K" : $"{p.ProcessName}({p.Id})"));
            }
            catch (Exception ex)
            {
                // Errors come back inside the returned text instead of as an exception.
                return "Error - " + ex.Message;
            }
        }

        public static int GetNumberOfRunningInstances(string appName)
        {
            return ProcessHelper.GetNumberOfRunningInstances(appName);
        }

        public static bool IsOtherInstanceRunning()
        {
            // The count includes this process, so more than 1 means another copy is running.
            return ProcessHelper.GetNumberOfRunningInstances(GetSelfName()) > 1;
        }

        public static bool IsOtherInstanceRunningOnSameSession()
        {
            int session = Process.GetCurrentProcess().SessionId;
            // Counts only this executable's processes in the caller's own session; the caller is
            // one of them, hence more than 1.
            return ProcessHelper.GetAppSessionsIDs(GetSelfName(), false).Count(id => id == session) > 1;
        }

        public static bool IsScanViewerInstance => Exports.IsScanViewerInstance;

        /// <summary>
        /// Compares only the file name of the running executable, ignoring case.
        /// </summary>
        public static bool IsBackupViewerInstance =>
            Path.GetFileName(GetSelfName()).Equals(GlobalVar.BackupScanViewerName, StringComparison.OrdinalIgnoreCase);

        public static bool IsInitialQuickScanDone()
        {
            return RegHelper.GetDwordValue(GlobalVar.AntiVirusRootKey, GlobalVar.InitialQuickScanDoneRegVal, 0) != 0;
        }

        /// <summary>Restarts the machine after the delay (Windows only; elsewhere logged and refused).</summary>
        public static bool Restart(int delaySeconds = 0, string message = "")
        {
            // Example: Restart(60, "Updating") runs shutdown.exe with /r /t 60 /c "Updating"; an
            // empty message leaves /c out.
            return RunShutdown($"/r /t {delaySeconds}" + (string.IsNullOrEmpty(message) ? "" : $" /c \"{message}\""));
        }

        public static bool Shutdown(int delaySeconds = 0)
        {
            return RunShutdown($"/s /t {delaySeconds}");
        }

        private static bool RunShutdown(string args)
        {
            if (!IsWindows)
            {
                Logger.Instance.Warn("Shutdown/restart not done off Windows: shutdown " + args);
                return false;
            }

            return Exports.ExecuteProcess("shutdown.exe", args);
        }

        public static string GetMessengerSingleInstanceEventName(string name)
        {
            // The session id suffix gives each session its own name; for example, "Tray" in
            // session 2 becomes the brand name without spaces, then "_Tray_2".
            return $"{GlobalVar.BRAND_NAME_NO_SPACES}_{name}_{Process.GetCurrentProcess().SessionId}";
        }

        /// <summary>The user's notifications level ("all", "high" or "none"; "all" by default).</summary>
        public static string GetNotificationsLevel()
        {
            return RegHelper.GetValue(GlobalVar.ProductRootKey, "NotificationsLevel", "all");
        }

        public static bool IsNotificationLevel(string level)
        {
            return GetNotificationsLevel().Equals(level, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether a notification of that priority shows under the user's level.</summary>
        public static bool IsNotificationLevelMatch(string subType, string priority)
        {
            // The level is lowered first, so "None" or "HIGH" also match. "high" lets through only
            // priority "high", ignoring case; "all" and any unknown level let everything through.
            switch (GetNotificationsLevel().ToLowerInvariant())
            {
                case "none":
                    return false;
                case "high":
                    return "high".Equals(priority, StringComparison.OrdinalIgnoreCase);
                default:
                    return true;
            }
        }

        public static void SetVPNLogLevel()
        {
            // Copies the logger's current level, as an int, into the VPN key.
            RegHelper.SetDwordValue(GlobalVar.VPNRootKey, "LogLevel", (int)Logger.Instance.CurrentLogLevel);
        }
        #endregion

        #region Links, opened for the user
        public static bool OpenURLAsLoggedUser(string url)
        {
            // The open helpers below hand their target to ProcessHelper.ShellExecute with the
            // "open" verb and return its result.
            return ProcessHelper.ShellExecute(url, "", "open");
        }

        public static bool OpenDirectoryAsLoggedUser(string path)
        {
            return ProcessHelper.ShellExecute(path, "", "open");
        }

        public static bool OpenDefaultMailerAsLoggedUser(string target)
        {
            // A target that lacks the "mailto:" prefix gets it added, so a bare address opens a
            // new message.
            return ProcessHelper.ShellExecute(target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? target : "mailto:" + target, "", "open");
        }

        public static bool OpenAddRemoveProgramsAsLoggedUser()
        {
            return ProcessHelper.ShellExecute("appwiz.cpl", "", "open");
        }

        public static bool VisitMS(string url)
        {
            return OpenURLAsLoggedUser(url);
        }

        public static bool VisitMSPrivacy()
        {
            return OpenURLAsLoggedUser("ms-settings:privacy");
        }

        public static bool VisitMSPrivacyLocation()
        {
            return OpenURLAsLoggedUser(GlobalVar.MicrosoftSettingsCommand.Location);
        }
        #endregion

        #region Other brands' apps
        /// <summary>The VPN app's launcher under Program Files (Mono has no such folder: there the environment variable ProgramFiles names it).</summary>
        public static string GetBrandPureVPNAppLauchPath()
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (string.IsNullOrEmpty(programFiles))
            {
                programFiles = Environment.GetEnvironmentVariable("ProgramFiles") ?? string.Empty;
            }

            return Path.Combine(programFiles, "PureVPN", GlobalVar.PureVPNAppName);
        }

        /// <summary>VPNManager's name for the same VPN app install that the VPN feature checks.</summary>
        public static string GetBrandPelvaTecAppLauchPath()
        {
            return GetBrandPureVPNAppLauchPath();
        }

        public static bool IsBrandPureVPNInstalled()
        {
            return File.Exists(GetBrandPureVPNAppLauchPath());
        }

        public static bool IsBrandPelvaTecInstalled()
        {
            return File.Exists(GetBrandPelvaTecAppLauchPath());
        }

        /// <summary>True when the VPN app's IPC libraries lie beside its launcher.</summary>
        public static bool IsBrandPureVPNIPCLibrariesAvailable(bool logIt = false)
        {
            return IPCLibrariesAvailable(GetBrandPureVPNAppLauchPath(), logIt);
        }

        public static bool IsBrandPelvaTecIPCLibrariesAvailable(bool logIt = false)
        {
            return IPCLibrariesAvailable(GetBrandPelvaTecAppLauchPath(), logIt);
        }

        private static bool IPCLibrariesAvailable(string appPath, bool logIt)
        {
            string folder = Path.GetDirectoryName(appPath);
            // Both libraries must exist in the launcher's folder; the launcher itself is not
            // checked here.
            bool available = new[] { "IPC.Client.Lib.dll", "IPC.Core.dll" }.All(f => File.Exists(Path.Combine(folder, f)));
            if (logIt)
            {
                Logger.Instance.Trace($"IPCLibrariesAvailable - {folder}: {available}");
            }

            return available;
        }

        public static bool IsBrandMileroInstalled(bool logIt = false)
        {
            // Installed means the Milero service is registered with the service manager.
            bool installed = ServiceHelper.IsInstalled(GlobalVar.MileroSRVNAME);
            if (logIt)
            {
                Logger.Instance.Trace($"IsBrandMileroInstalled - {installed}");
            }

            return installed;
        }

        /// <summary>Starts the Milero UI that lies beside its service, waiting up to timeoutMS for it to start.</summary>
        public static bool RunMileroUI(int timeoutMS)
        {
            // Trim('"') strips the quotes that can surround a service's image path; the UI is
            // looked for in that same folder.
            string servicePath = ServiceHelper.GetBinaryPath(GlobalVar.MileroSRVNAME).Trim('"');
            if (string.IsNullOrEmpty(servicePath))
            {
                return false;
            }

            string uiPath = Path.Combine(Path.GetDirectoryName(servicePath), "MileroUI.exe");
            int exitCode;
            // The timeout is passed in whole seconds: 1500 ms becomes 1, and anything under 1000
            // becomes 0. A missing UI file returns false without launching anything.
            return File.Exists(uiPath) && ProcessHelper.ExecuteAsLoggedUser(uiPath, "", 0, out exitCode, true, timeoutMS / 1000);
        }

        public static string GetWebrootServicePath()
        {
            return Path.Combine(Directories.GetWebrootInstallFolder(), "WRSA.exe");
        }

        /// <summary>Makes sure the backup SDK service runs: starts it when installed and stopped.</summary>
        public static bool EnsureBackupService(string by, string serviceName)
        {
            if (!ServiceHelper.IsInstalled(serviceName))
            {
                Logger.Instance.Warn($"{by} - service {serviceName} is not installed");
                return false;
            }

            if (!ServiceHelper.IsRunning(serviceName))
            {
                Logger.Instance.Trace($"{by} - starting service {serviceName}");
                // The start call's result is not used; IsRunning is checked again below, so a
                // failed or still-pending start returns false.
                ServiceHelper.StartService(serviceName, 30);
            }

            return ServiceHelper.IsRunning(serviceName);
        }
        #endregion
    }
}
