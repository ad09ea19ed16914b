using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Jalvivik.Utility.WPF
{
    /// <summary>
    /// The start of Jalvivik.Utility, which the suite runs with a verb (in the logged-in user's
    /// session where the verb reads that user's settings):
    ///   delete_folder "&lt;folder&gt;" &lt;pid&gt;  waits for process pid to end, then deletes the folder (DirectoryHelper)
    ///   backup_policy &lt;regKey&gt;         writes the user's default backup folders, comma separated, to regKey\BackupPolicy (BackupMgr)
    ///   toast_status &lt;regKey&gt;          writes the user's toast setting (1 on, 0 off) to regKey\ToastEnabled (EventViewerQueue)
    /// The exit code is 0 when the verb did its work. The class holds no WPF type, so the verbs run
    /// where WPF does not.
    /// </summary>
    public static class App
    {
        private const int _waitForCallerMs = 60000;
        private const string _toastSettingsKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PushNotifications";

        [STAThread]
        public static int Main(string[] args)
        {
            Logger.Instance.Trace("Jalvivik.Utility started, args: " + string.Join(" ", args ?? new string[0]));
            try
            {
                string verb = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
                switch (verb)
                {
                    case "delete_folder":
                        return DeleteFolder(Arg(args, 1), Arg(args, 2));
                    case "backup_policy":
                        return BackupPolicy(Arg(args, 1));
                    case "toast_status":
                        return ToastStatus(Arg(args, 1));
                    default:
                        Logger.Instance.Error("Jalvivik.Utility - unknown verb: " + verb);
                        return 1;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return 1;
        }

        private static string Arg(string[] args, int index)
        {
            return args.Length > index ? args[index].Trim('"') : string.Empty;
        }

        private static int DeleteFolder(string folder, string pid)
        {
            int processId;
            if (int.TryParse(pid, out processId))
            {
                // The caller may still run from the folder: its end frees the files. It is not
                // this process's child, so its end is polled for.
                Stopwatch sw = Stopwatch.StartNew();
                while (!HasExited(processId) && sw.ElapsedMilliseconds < _waitForCallerMs)
                {
                    Thread.Sleep(200);
                }
            }

            for (int attempt = 0; attempt < 10; attempt++)
            {
                if (DirectoryHelper.DeleteAll(folder, true))
                {
                    Logger.Instance.Trace("delete_folder - deleted " + folder);
                    return 0;
                }

                Thread.Sleep(1000);
            }

            return 1;
        }

        private static bool HasExited(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    return process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        private static int BackupPolicy(string regKey)
        {
            var folders = new List<string>();
            foreach (Environment.SpecialFolder special in new[] { Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments,
                Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos })
            {
                string folder = Environment.GetFolderPath(special);
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder) && !folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                {
                    folders.Add(folder);
                }
            }

            Logger.Instance.Trace("backup_policy - " + string.Join(",", folders));
            return RegHelper.SetValue(regKey, GlobalVar.BackupPolicyRegVal, string.Join(",", folders)) ? 0 : 1;
        }

        private static int ToastStatus(string regKey)
        {
            // Windows keeps the user's switch for all toasts here; absent means on.
            uint enabled = RegHelper.GetDwordValue(_toastSettingsKey, "ToastEnabled", 1) != 0 ? 1u : 0u;
            Logger.Instance.Trace("toast_status - ToastEnabled:" + enabled);
            return RegHelper.SetDwordValue(regKey, "ToastEnabled", enabled) ? 0 : 1;
        }
    }
}
